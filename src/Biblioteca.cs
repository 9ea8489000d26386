/*
 * Turns dropped paths (loose files, folders, zip/oiv, rar/7z, rpf) into an Analisis that holds
 * temporary copies of each game file, its chosen destination (a Pieza), notes for the user, an
 * optional photo and any manifest metadata. Fuente decides by extension and hands each input to
 * DeZip, DeComprimido, DeRpf, DeLista or Paquete, which can call back into Fuente or DeRpf for
 * nested archives; each extraction writes into its own folder under the analysis's Tmp. Analizar
 * or VehiculoFiveM build the analysis; Guardar then copies the files into the library and calls
 * Limpiar, which is also the cancel path. CambiarEnMod and QuitarDeMod edit an already saved mod,
 * restoring any installed copies first. Exportar and ImportarPack move packs of own mods in and
 * out through a zip carrying daltavo_pack.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorroVex;

/// <summary>Saca los mods y paquetes de lo que le des, los ordena contra la plantilla de tu GTA V y los guarda en tu biblioteca.</summary>
public static class Biblioteca
{
    /// <summary>Analiza lo que le des (archivos, carpetas, .zip, .oiv, .rar, .7z o .rpf) y busca qué reemplaza cada archivo del mod;
    /// si solo hay una opción, la elige.</summary>
    public static Analisis Analizar(IEnumerable<string> rutas, Action<string>? estado)
    {
        // The first input that yields a name sets Nombre; later inputs only add files.
        var a = new Analisis();
        foreach (var r in rutas)
        {
            // Strips a leading "daltavo_" and turns "__" into " + " before single underscores
            // become spaces, so "daltavo_coche__rueda_x.zip" gives "coche + rueda x"; swapping the
            // two replacements would turn "__" into two spaces.
            a.Nombre ??= Regex.Replace(Path.GetFileNameWithoutExtension(r.TrimEnd('\\')), "^daltavo_", "").Replace("__", " + ").Replace('_', ' ');
            // Folder files get a hint path that starts at the dropped folder's own name (dropping
            // ...\Pack gives "Pack\sub\file.ytd"), so the folder name stays available as a lookup
            // hint.
            if (Directory.Exists(r))
                foreach (var f in Directory.GetFiles(r, "*", SearchOption.AllDirectories))
                    Fuente(a, f, Path.GetRelativePath(Path.GetDirectoryName(r.TrimEnd('\\')) ?? r, f), estado);
            else
                Fuente(a, r, Path.GetFileName(r), estado);
        }
        // Only files still without a destination are sent to the index, so packs that already
        // placed everything never trigger Indice.Asegurar.
        var sin = a.Archivos.Where(x => x.Destino == null).ToList();
        if (sin.Count > 0)
        {
            Indice.Asegurar(estado);
            foreach (var x in sin)
            {
                // With exactly one candidate the choice is made automatically; with zero or
                // several, Destino stays null and Guardar refuses until the user picks one.
                x.Opciones = Indice.Candidatos(x.Nombre, x.Pista);
                if (x.Opciones.Count == 1) x.Elegir(x.Opciones[0]);
            }
        }
        // VehiculoFiveM ends with the same call, so both entry points finish the analysis the same
        // way.
        Grupos.Completar(a);
        return a;
    }

    /// <summary>
    /// ¿Es un vehículo suelto sin instalador (solo .yft, .ytd y .meta)? Las armas y la ropa nunca.
    /// </summary>
    public static bool VehiculoSuelto(IEnumerable<string> rutas)
    {
        // Only these three extensions count; a single file of any other type makes the whole drop
        // not a loose vehicle.
        static bool Bruto(string f) => Path.GetExtension(f).ToLowerInvariant() is ".yft" or ".ytd" or ".meta";
        var archivos = rutas.ToList();
        // An empty list, a path that is not an existing file, or any other extension returns false
        // before names are checked.
        if (archivos.Count == 0 || !archivos.All(File.Exists) || !archivos.All(Bruto)) return false;
        // .meta names are dropped from the checks below, so a drop made only of .meta files ends
        // with an empty list and returns false.
        var nombres = archivos.Select(Path.GetFileName).Where(n => !n!.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)).ToList();
        // Names starting with "w_", names containing '^', and anything Grupos.EsRopa flags rule
        // out the whole drop.
        if (nombres.Any(n => n!.StartsWith("w_", StringComparison.OrdinalIgnoreCase) || n.Contains('^') || Grupos.EsRopa(n))) return false;
        // Needs at least one .yft, or a root name that is one of the template's vehicles (for
        // example a lone .ytd for a known vehicle).
        return nombres.Any(n => n!.EndsWith(".yft", StringComparison.OrdinalIgnoreCase) || Rpf.Vehiculos().Contains(Grupos.Raiz(n)));
    }

    /// <summary>
    /// Prepara un vehículo para FiveM: los modelos que ya están en la plantilla van al skin; para los demás se pide
    /// el nombre del vehículo del servidor y van con texoverride a la carpeta plugins de FiveM.
    /// </summary>
    public static Analisis VehiculoFiveM(IEnumerable<string> rutas, Func<string, string?> nombreServidor)
    {
        var archivos = rutas.ToList();
        // The name comes from the first .yft; without one, from the first path, so an empty list
        // throws here.
        var a = new Analisis { Nombre = Path.GetFileNameWithoutExtension(archivos.FirstOrDefault(f => f.EndsWith(".yft", StringComparison.OrdinalIgnoreCase)) ?? archivos[0]) };
        var metas = archivos.Where(f => f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)).ToList();
        var grupos = new List<string>();
        bool servidor = false;
        // Non-meta files are grouped by their Grupos.Raiz root, so a vehicle's .yft, _hi.yft and
        // .ytd are handled together.
        foreach (var g in archivos.Except(metas).GroupBy(f => Grupos.Raiz(Path.GetFileName(f))))
        {
            // Template vehicles keep their file names and go straight to the skin at
            // Rpf.SkinFinal; their root is remembered in grupos for naming the .meta files.
            if (Rpf.Vehiculos().Contains(g.Key)) // coincide con la plantilla: era del modpack
            {
                grupos.Add(g.Key);
                foreach (var f in g)
                {
                    var n = Path.GetFileName(f).ToLowerInvariant();
                    a.Archivos.Add(new Archivo { Origen = a.Copiar(n, File.ReadAllBytes(f)), Nombre = n, Pista = n,
                        Destino = new Pieza { Rpf = "@skin", Interna = Rpf.SkinFinal + "\\" + n, Que = Indice.Amigable(n) + " (FiveM)" } });
                }
                continue;
            }
            // Any other group asks the caller for the server's vehicle name; it is trimmed and
            // lowercased before validation.
            var nuevo = nombreServidor(g.Key)?.Trim().ToLowerInvariant();
            // An empty answer is treated as a cancel: the temp folder is removed and null is
            // returned, so callers must check for null.
            if (string.IsNullOrEmpty(nuevo)) { Limpiar(a); return null!; }
            // Rejects the name before anything is written; "Scout PD" fails on the space,
            // "scoutpd" passes.
            if (!Regex.IsMatch(nuevo, "^[a-z0-9_]+$")) { Limpiar(a); throw new Aviso($"«{nuevo}» no sirve como nombre de vehículo: solo letras, números y _ (por ejemplo scoutpd). No se tocó nada."); }
            servidor = true;
            // Each file is renamed from the group root to the server name through Grupos.Renombrar
            // and lowercased; the original path stays as the data source.
            var lista = g.Select(f => { var n = Path.GetFileName(f); return (Nombre: Grupos.Renombrar(n, g.Key, nuevo).ToLowerInvariant(), Ruta: f); }).ToList();
            // Si falta la versión de alta definición, se usa la normal con ese nombre.
            foreach (var (normal, hd) in new[] { (nuevo + ".yft", nuevo + "_hi.yft"), (nuevo + ".ytd", nuevo + "+hi.ytd") })
                if (lista.All(x => x.Nombre != hd))
                {
                    // For "scoutpd": if no "scoutpd_hi.yft" exists, "scoutpd.yft" is listed a
                    // second time under that name; the texture pair uses "scoutpd+hi.ytd".
                    var baja = lista.FirstOrDefault(x => x.Nombre == normal);
                    // baja is a default tuple when the normal file is missing, so a null Ruta
                    // means no high-detail copy is made.
                    if (baja.Ruta != null) lista.Add((hd, baja.Ruta));
                }
            foreach (var (n, f) in lista)
                a.Archivos.Add(new Archivo { Origen = a.Copiar(n, File.ReadAllBytes(f)), Nombre = n, Pista = n,
                    Destino = new Pieza { Rpf = "@fivem", Interna = "plugins\\tex_overrides\\" + n, Que = n + " (vehículo del servidor, carpeta plugins de FiveM)" } });
        }
        // The plugin and its license are added once, only if at least one group went through the
        // server-name path.
        if (servidor)
        {
            // The plugin bytes come from Rpf.Plugin rather than from the user's files.
            foreach (var (n, que) in new[] { ("texoverride.asi", "Plugin texoverride (carpeta plugins de FiveM)"), ("texoverride_LICENCIA.txt", "Licencia del plugin texoverride") })
                a.Archivos.Add(new Archivo { Origen = a.Copiar(n, Rpf.Plugin(n)), Nombre = n, Pista = n, Destino = new Pieza { Rpf = "@fivem", Interna = "plugins\\" + n, Que = que } });
            a.Notas.Add("Con texoverride solo cambian el modelo y las texturas del vehículo del servidor: el manejo y lo demás siguen siendo los del servidor.");
        }
        // Metas are sorted by the index of the first TiposMeta tag found in the name
        // (handling.meta sorts at 2); names with no known tag sort last at 99.
        foreach (var f in metas.OrderBy(f => Array.FindIndex(TiposMeta, t => Path.GetFileName(f).Contains(t.Tag, StringComparison.OrdinalIgnoreCase)) is >= 0 and var i ? i : 99))
        {
            var n = Path.GetFileName(f).ToLowerInvariant();
            // A name with no known tag gets the default tuple, so tipo is null and the file is
            // skipped with a note.
            var tipo = TiposMeta.FirstOrDefault(t => n.Contains(t.Tag)).Tipo;
            // With no template vehicle there is no skin to carry the metadata, so every .meta is
            // skipped.
            if (grupos.Count == 0) a.Notas.Add($"No uso {n}: con texoverride los .meta (el manejo) no van; el servidor usa los suyos.");
            else if (tipo is null) a.Notas.Add($"No uso {n}: no sé qué tipo de .meta es.");
            else
            {
                // Metas are tied to the first template vehicle: with group "police3",
                // "handling.meta" becomes "police3_handling.meta"; names already holding the root
                // are kept.
                if (!n.Contains(grupos[0])) n = grupos[0] + "_" + n;
                a.Archivos.Add(new Archivo { Origen = a.Copiar(n, File.ReadAllBytes(f)), Nombre = n, Pista = n,
                    Destino = new Pieza { Rpf = "@skin", Interna = "content\\skin.rpf\\" + n, Que = n + " (FiveM)", Tipo = tipo } });
            }
        }
        Grupos.Completar(a);
        return a;
    }

    /// <summary>
    /// Routes one path by extension; pista is the path relative to what the user dropped and later
    /// serves as the lookup hint.
    /// </summary>
    private static void Fuente(Analisis a, string f, string pista, Action<string>? estado)
    {
        var ext = Path.GetExtension(f).ToLowerInvariant();
        // Only the first image found becomes the photo; File.Exists keeps an archive entry name
        // that is not on disk from being read.
        if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp" && File.Exists(f)) { a.Foto ??= File.ReadAllBytes(f); return; }
        // .oiv: un zip por dentro.
        if (ext is ".zip" or ".oiv") { DeZip(a, f, estado); return; }
        // The hint is passed on because DeRpf reads the dlcpacks folder name from it.
        if (ext == ".rpf") { DeRpf(a, f, pista, estado); return; }
        if (ext is ".rar" or ".7z") { DeComprimido(a, f, estado); return; }
        // Recognised game files are copied into the analysis right away, without a destination;
        // Analizar resolves them later.
        if (Indice.ExtMod.Contains(ext)) { a.Archivos.Add(new Archivo { Origen = a.Copiar(Path.GetFileName(f), File.ReadAllBytes(f)), Nombre = Path.GetFileName(f), Pista = pista }); return; }
        // Lo demás no se usa; se avisa salvo que sea un léeme, una imagen o un documento.
        if (!Regex.IsMatch(Path.GetFileName(f), @"^(leeme|readme|license|licencia)|\.(txt|png|jpe?g|webp|gif|url|html?|pdf|md)$", RegexOptions.IgnoreCase))
            a.Notas.Add($"No uso {Path.GetFileName(f)} (no es un archivo del juego).");
    }

    /// <summary>
    /// De un .rar o un .7z extrae lo que contiene con el tar.exe de Windows (bajo Mono, el mismo bsdtar de Debian) a una
    /// carpeta temporal y lo pasa por Fuente.
    /// </summary>
    private static void DeComprimido(Analisis a, string f, Action<string>? estado)
    {
        // Under Mono the system bsdtar is used; on Windows the tar.exe in the system folder, which
        // can read rar and 7z.
        estado?.Invoke($"Abriendo {Path.GetFileName(f)}…");
        // A missing tool ends the analysis with a message telling the user to extract the archive
        // by hand.
        var tar = Ventana.EnMono ? "/usr/bin/bsdtar" : Path.Combine(Environment.SystemDirectory, "tar.exe");
        if (!File.Exists(tar)) throw new Aviso($"Tu Windows no puede abrir {Path.GetExtension(f)}: sácalo con 7-Zip o WinRAR y arrastra la carpeta.");
        // Carpeta temporal con nombre de GUID.
        var tmp = Path.Combine(a.Tmp, "x" + Guid.NewGuid().ToString("N")[..6]); Directory.CreateDirectory(tmp);
        // Arguments go through ArgumentList, so paths with spaces need no quoting.
        using var p = Process.Start(new ProcessStartInfo(tar) { ArgumentList = { "-xf", f, "-C", tmp }, CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true })!;
        // Standard error is read to the end before WaitForExit, because a full redirected pipe
        // would block the child and the wait would never return.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        // Any non-zero exit, as with a corrupt or password-protected archive, stops the whole
        // analysis with a message.
        if (p.ExitCode != 0) throw new Aviso($"No pude abrir {Path.GetFileName(f)} (¿está roto o tiene contraseña?). Sácalo con 7-Zip o WinRAR y arrastra la carpeta.");
        // Extracted files re-enter Fuente with hints relative to the temp folder, so nested
        // archives are opened too.
        foreach (var r in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories)) Fuente(a, r, Path.GetRelativePath(tmp, r), estado);
    }

    /// <summary>Convierte un paquete (.oiv, o .rpf con assembly.xml) en un .rpf para la carpeta mods de FiveM.</summary>
    private static void Paquete(Analisis a, string nombre, IEnumerable<(string E, byte[] B)>? archivos, byte[]? rpf = null)
    {
        // Characters outside letters, digits, space and . ( ) + , - become "_", so "Mi Pack!.oiv"
        // becomes "Mi Pack_.rpf".
        var w = Regex.Replace(Path.GetFileNameWithoutExtension(nombre), @"[^\w .()+,-]", "_").Trim() + ".rpf";
        // Carpeta temporal propia, con nombre de GUID; Limpiar la borra al final.
        var tmp = Path.Combine(a.Tmp, "paq" + Guid.NewGuid().ToString("N")[..6]); var dst = Path.Combine(tmp, w);
        // An existing .rpf is written unchanged; for an .oiv the entry list is packed into a new
        // .rpf by Rpf.Construir.
        if (rpf != null) { Directory.CreateDirectory(tmp); File.WriteAllBytes(dst, rpf); }
        else Rpf.Construir(dst, archivos!);
        // The package always targets the FiveM mods folder under its sanitized name.
        a.Archivos.Add(new Archivo { Origen = dst, Nombre = w, Pista = nombre,
            Destino = new Pieza { Rpf = "@fivem", Interna = "mods\\" + w, Que = Path.GetFileNameWithoutExtension(w) + " (paquete para la carpeta mods de FiveM)" } });
    }

    /// <summary>
    /// Reads a zip or oiv: an exported pack is imported at once, an oiv becomes a package, a web
    /// mod with a file list goes to DeLista, and anything else is scanned entry by entry.
    /// </summary>
    private static void DeZip(Analisis a, string f, Action<string>? estado)
    {
        using var z = ZipFile.OpenRead(f);
        // Importing writes straight to the library; Hecho carries the result message and nothing
        // else in this zip is analysed.
        if (z.GetEntry("daltavo_pack.json") != null) { a.Hecho = ImportarPack(z); return; } // pack exportado con Exportar
        // Un .oiv: un assembly.xml y los archivos dentro de content/.
        if (z.GetEntry("assembly.xml") != null && z.Entries.Any(e => e.FullName.StartsWith("content/", StringComparison.OrdinalIgnoreCase)))
        { Paquete(a, Path.GetFileName(f), z.Entries.Where(e => e.Name != "").Select(e => { using var s = e.Open(); var m = new MemoryStream(); s.CopyTo(m); return (e.FullName, m.ToArray()); }).ToList()); return; }
        // A LEEME.txt whose text, without a UTF-8 BOM, starts with "NorroVex" marks the mod as
        // coming from the web even without a manifest.
        var leeme = z.Entries.FirstOrDefault(e => e.Name.Equals("LEEME.txt", StringComparison.OrdinalIgnoreCase));
        if (leeme != null && new StreamReader(leeme.Open()).ReadToEnd().TrimStart('\uFEFF').StartsWith("NorroVex")) a.Origen = "daltavo";
        // The manifest supplies the name, premium flag, web id, version, grip offsets and handling
        // entries.
        if (z.GetEntry("daltavo.json") is { } mf)
        {
            var d = JsonDocument.Parse(new StreamReader(mf.Open()).ReadToEnd()).RootElement;
            if (d.TryGetProperty("nombre", out var nm)) a.Nombre = nm.GetString();
            // Premium is true for JSON true or any number above zero; strings and other values
            // leave it false.
            if (d.TryGetProperty("premium", out var pr)) a.Premium = pr.ValueKind is JsonValueKind.True || pr.ValueKind is JsonValueKind.Number && pr.GetDouble() > 0;
            if (d.TryGetProperty("id", out var wid) && wid.ValueKind is JsonValueKind.String) a.Web = wid.GetString();
            if (d.TryGetProperty("version", out var wv) && wv.ValueKind is JsonValueKind.String) a.Version = wv.GetString();
            a.Origen = "daltavo"; // con manifiesto el mod es de la web; sin él lo decide el LEEME.
            // agarre y manejo llegan en el mismo manifiesto.
            if (d.TryGetProperty("agarre", out var ag) && ag.ValueKind == JsonValueKind.Array)
                try { a.Agarre = ag.EnumerateArray().Select(x => new AgarreArma { Modelo = x.GetProperty("modelo").GetString(), Desvio = x.GetProperty("desvio").EnumerateArray().Select(v => v.GetDouble()).ToArray() }).Where(x => x.Modelo != null && x.Desvio.Length == 3).ToList(); }
                catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException) { a.Agarre = null; }
            // Only entries with a string item and a model made of lowercase letters, digits and
            // "_" are kept; an empty result is stored as null.
            if (d.TryGetProperty("manejo", out var manejo) && manejo.ValueKind == JsonValueKind.Array)
                a.Manejo = manejo.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object && x.TryGetProperty("item", out var it) && it.ValueKind == JsonValueKind.String && x.TryGetProperty("modelo", out var mo) && mo.ValueKind == JsonValueKind.String && Regex.IsMatch(mo.GetString()!, "^[a-z0-9_]+$"))
                    .Select(x => new ManejoVeh { Item = x.GetProperty("item").GetString(), Modelo = x.GetProperty("modelo").GetString() }).ToList() is { Count: > 0 } l ? l : null;
            // With a file list the manifest says where everything goes, so the generic entry scan
            // below is skipped.
            if (d.TryGetProperty("archivos", out var lst) && lst.ValueKind == JsonValueKind.Array) { DeLista(a, z, lst, estado); return; }
        }
        foreach (var e in z.Entries.Where(e => e.Name != ""))
        {
            var x = Path.GetExtension(e.Name).ToLowerInvariant();
            // The first image in the zip becomes the photo unless an earlier source set one.
            if (x is ".png" or ".jpg" or ".jpeg" or ".bmp") { using var s = e.Open(); var m = new MemoryStream(); s.CopyTo(m); a.Foto ??= m.ToArray(); continue; }
            // These entry types are extracted to their own temporary folder, because DeRpf and
            // nested archives (zip, oiv, rar, 7z) need a real file on disk.
            if (x is ".rpf" or ".zip" or ".oiv" or ".rar" or ".7z" || Indice.ExtMod.Contains(x)) // lo que va dentro de un zip hay que sacarlo a disco aparte para revisarlo
            {
                estado?.Invoke($"Abriendo {e.FullName}…");
                // Temporal propio, que Limpiar borra al final.
                var tmpd = Path.Combine(a.Tmp, "zip" + Guid.NewGuid().ToString("N")[..6]); Directory.CreateDirectory(tmpd);
                // The entry is written under its bare name inside its own fresh folder, so equal
                // names from different zip folders do not collide.
                var p = Path.Combine(tmpd, e.Name); e.ExtractToFile(p);
                // Nested rpf files keep the full entry path as hint so DeRpf can find the dlcpacks
                // folder in it.
                if (x == ".rpf") DeRpf(a, p, e.FullName, estado);
                else if (!Indice.ExtMod.Contains(x)) Fuente(a, p, e.FullName, estado);
                else a.Archivos.Add(new Archivo { Origen = p, Nombre = e.Name, Pista = e.FullName });
                continue;
            }
            // Only unlisted kinds reach here; they have no file on disk, so Fuente only adds or
            // skips the "not a game file" note by name.
            Fuente(a, e.Name, e.FullName, estado);
        }
    }

    /// <summary>
    /// Places each file of a web pack from its manifest entry; a bad entry throws and stops the
    /// whole analysis.
    /// </summary>
    private static void DeLista(Analisis a, ZipArchive z, JsonElement archivos, Action<string>? estado)
    {
        // The pack's own foto.png replaces any photo set earlier.
        if (z.GetEntry("foto.png") is { } fe) { using var s = fe.Open(); var m = new MemoryStream(); s.CopyTo(m); a.Foto = m.ToArray(); }
        foreach (var it in archivos.EnumerateArray())
        {
            // Forward slashes become backslashes so the checks and splits below work on game-style
            // paths.
            var rutaInt = it.GetProperty("ruta_en_juego").GetString()!.Replace('/', '\\');
            var archivo = it.GetProperty("archivo").GetString()!;
            // Any ".." or rooted path rejects the whole pack before anything is extracted.
            if (rutaInt.Contains("..") || archivo.Contains("..") || Path.IsPathRooted(rutaInt)) throw new Aviso("Ese pack tiene rutas raras: no lo instalo.");
            // A listed file that is missing from the zip also stops the import.
            var fuente = z.GetEntry(archivo) ?? throw new Aviso($"Al pack le falta {archivo}: vuelve a pedirlo desde la web.");
            if (it.TryGetProperty("buscar", out var b) && b.ValueKind == JsonValueKind.String) // suelto: lo coloca la app en la pista donde le toca
            {
                using var s = fuente.Open(); var m = new MemoryStream(); s.CopyTo(m);
                // A leading number prefix is removed from the last segment: "3/07_arma.ytd"
                // becomes "arma.ytd".
                var nom = Regex.Replace(archivo.Split('/')[^1], @"^\d+_", "");
                // With "buscar" no destination is set; the given text becomes the hint so Analizar
                // looks up the destination in the player's game.
                a.Archivos.Add(new Archivo { Origen = a.Copiar(nom, m.ToArray()), Nombre = nom, Pista = b.GetString()! });
            }
            else if (it.TryGetProperty("entero", out var en) && en.GetString() == "plugins")
            {
                // El plugin corre dentro del proceso del juego: solo se admite texoverride, su licencia y sus archivos de mod.
                var nom = rutaInt.Split('\\')[^1];
                // Accepted: exactly plugins\texoverride.asi, plugins\texoverride_LICENCIA.txt, or
                // a game-file extension under plugins\tex_overrides\; any other plugin path
                // rejects the pack.
                if ((!rutaInt.Equals("plugins\\texoverride.asi", StringComparison.OrdinalIgnoreCase) && !rutaInt.Equals("plugins\\texoverride_LICENCIA.txt", StringComparison.OrdinalIgnoreCase))
                    && (!rutaInt.StartsWith("plugins\\tex_overrides\\", StringComparison.OrdinalIgnoreCase) || !Indice.ExtMod.Contains(Path.GetExtension(nom).ToLowerInvariant())))
                    throw new Aviso("Ese pack tiene rutas raras: no lo instalo.");
                using var s = fuente.Open(); var m = new MemoryStream(); s.CopyTo(m);
                a.Archivos.Add(new Archivo { Origen = a.Copiar(nom, m.ToArray()), Nombre = nom, Pista = rutaInt,
                    Destino = new Pieza { Rpf = "@fivem", Interna = rutaInt, Que = nom.EndsWith(".asi", StringComparison.OrdinalIgnoreCase) ? "Plugin texoverride (carpeta plugins de FiveM)" : nom.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? "Licencia del plugin texoverride" : nom + " (ropa del servidor, carpeta plugins de FiveM)" } });
            }
            else if (it.TryGetProperty("entero", out var en2) && en2.GetString() is "fivem" or "gta") // paquete suelto: va al rpf solito
            {
                // A whole package must be an .rpf, and one for FiveM must sit under mods\; a "gta"
                // package only needs the .rpf ending.
                if (!rutaInt.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase) || (en2.GetString() == "fivem" && !rutaInt.StartsWith("mods\\", StringComparison.OrdinalIgnoreCase))) throw new Aviso("Ese pack tiene rutas raras: no lo instalo.");
                using var s = fuente.Open(); var m = new MemoryStream(); s.CopyTo(m);
                var nom = rutaInt.Split('\\')[^1];
                a.Archivos.Add(new Archivo { Origen = a.Copiar(nom, m.ToArray()), Nombre = nom, Pista = rutaInt,
                    Destino = new Pieza { Rpf = "@" + en2.GetString(), Interna = rutaInt, Que = en2.GetString() == "fivem" ? Path.GetFileNameWithoutExtension(nom) + " (carpeta mods de FiveM)" : $"{nom} entero ({rutaInt})" } });
            }
            else if (rutaInt.EndsWith(@"\Skin.rpf", StringComparison.OrdinalIgnoreCase))
            {
                // A whole Skin.rpf is extracted to its own folder and split file by file through
                // DeRpf, with the game path as hint.
                var tmp = Path.Combine(a.Tmp, "skin" + Guid.NewGuid().ToString("N")[..6]); Directory.CreateDirectory(tmp);
                var rpf = Path.Combine(tmp, "Skin.rpf"); fuente.ExtractToFile(rpf);
                DeRpf(a, rpf, rutaInt, estado);
            }
            else
            {
                // The path is cut at the first ".rpf\":
                // "x64\dlcpacks\foo\dlc.rpf\x64\models.rpf\a.yft" gives archive
                // "x64\dlcpacks\foo\dlc.rpf" and inner path "x64\models.rpf\a.yft"; i+4 keeps
                // ".rpf" and i+5 skips the backslash.
                var i = rutaInt.IndexOf(".rpf\\", StringComparison.OrdinalIgnoreCase);
                // A path that is not inside any .rpf has no known destination and stops the
                // import.
                if (i < 0) throw new Aviso($"No sé dónde va {archivo} ({rutaInt}).");
                var rpf = rutaInt[..(i + 4)].ToLowerInvariant(); var dentro = rutaInt[(i + 5)..].ToLowerInvariant();
                using var s = fuente.Open(); var m = new MemoryStream(); s.CopyTo(m);
                a.Archivos.Add(new Archivo { Origen = a.Copiar(dentro.Split('\\')[^1], m.ToArray()), Nombre = dentro.Split('\\')[^1], Pista = rutaInt,
                    Destino = new Pieza { Rpf = rpf, Interna = dentro, Que = Indice.Amigable(dentro) } });
            }
        }
        // The count covers the whole analysis, so the note appears only when no earlier source
        // added files either.
        if (a.Archivos.Count == 0) a.Notas.Add("Este pack de la web no trae nada para instalar.");
    }

    /// <summary>
    /// Saca los archivos de un .rpf: un paquete con assembly.xml va entero a la carpeta mods de FiveM; uno de skin, archivo a archivo;
    /// si tu juego tiene el mismo dlc.rpf, solo lo que cambia respecto a él; si no, los archivos de mod quedan para elegir su destino.
    /// </summary>
    private static void DeRpf(Analisis a, string f, string pista, Action<string>? estado)
    {
        estado?.Invoke($"Leyendo {Path.GetFileName(f)}…");
        // The archive is opened once and its entries, keyed by inner path, drive every case below.
        var rpf = Rpf.Abrir(f);
        var archivos = Rpf.Archivos(rpf);
        // assembly.xml without a content\skin.rpf\ part marks a FiveM package, which is kept
        // whole.
        if (archivos.ContainsKey("assembly.xml") && !archivos.Keys.Any(k => k.StartsWith(@"content\skin.rpf\", StringComparison.OrdinalIgnoreCase)))
        { Paquete(a, Path.GetFileName(f), null, File.ReadAllBytes(f)); return; } // paquete para la carpeta mods de FiveM
        if (archivos.Keys.Any(k => k.StartsWith(@"content\skin.rpf\", StringComparison.OrdinalIgnoreCase)))
        {
            // Paquete de skin: el tipo de cada archivo sale del content.xml.
            var tipos = new Dictionary<string, string>();
            // Pairs each filename in content.xml (the part after the "prefix:/") with its
            // fileType; names are lowercased.
            if (archivos.TryGetValue(@"content\skin.rpf\content.xml", out var cxe))
                foreach (Match m in Regex.Matches(Encoding.UTF8.GetString(Rpf.Leer(cxe)), @"<filename>\s*[\w]+:/([^<]+)</filename>\s*<fileType>([^<]+)</fileType>"))
                    tipos[m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Value;
            foreach (var (q, r) in archivos)
            {
                // The package's own manifest files are not carried over.
                if (q is @"assembly.xml" or @"content\skin.rpf\content.xml" or @"content\skin.rpf\setup2.xml") continue;
                var n = q.Split('\\')[^1];
                tipos.TryGetValue(n, out var tp);
                // Entries that content.xml declares as RPF_FILE are skipped.
                if (tp == "RPF_FILE") continue; // los RPF_FILE se quedan fuera
                // The rest go to the skin under their inner path, carrying the content.xml type
                // (null when unlisted).
                a.Archivos.Add(new Archivo { Origen = a.Copiar(n, Rpf.Leer(r)), Nombre = n, Pista = q,
                    Destino = new Pieza { Rpf = "@skin", Interna = q, Que = Indice.Amigable(q) + " (FiveM)", Tipo = tp } });
            }
            return;
        }
        var partes = pista.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var di = Array.FindIndex(partes, p => p.Equals("dlcpacks", StringComparison.OrdinalIgnoreCase));
        var pk = di >= 0 && di + 1 < partes.Length - 1 ? partes[di + 1] : partes.Length >= 2 ? partes[^2] : null;
        var juego = pk == null ? null : $@"update\x64\dlcpacks\{pk.ToLowerInvariant()}\{Path.GetFileName(f).ToLowerInvariant()}";
        var gta = Datos.Config.RutaGta;
        // Comparison needs a configured game path and the same file present in the player's game.
        if (juego != null && !string.IsNullOrEmpty(gta) && File.Exists(Path.Combine(gta, juego)))
        {
            var orig = Rpf.Archivos(Rpf.Abrir(Path.Combine(gta, juego)));
            int vistos = 0;
            foreach (var (q, e) in archivos)
            {
                // Progress is reported every 200 entries so large archives show activity without
                // flooding the status line.
                if (++vistos % 200 == 0) estado?.Invoke($"Comparando con tu juego: {vistos} de {archivos.Count}…");
                var datos = Rpf.Leer(e);
                // An entry counts as changed if the original lacks it, the sizes differ, or the
                // bytes differ; the size test comes first so most equal-looking entries are
                // checked without reading the original.
                if (!orig.TryGetValue(q, out var o) || o.GetFileSize() != e.GetFileSize() || !Rpf.Leer(o).AsSpan().SequenceEqual(datos))
                    a.Archivos.Add(new Archivo { Origen = a.Copiar(q.Split('\\')[^1], datos), Nombre = q.Split('\\')[^1], Pista = juego + @"\" + q,
                        Destino = new Pieza { Rpf = juego, Interna = q, Que = Indice.Amigable(q) } });
            }
            // Like in DeLista, the note needs the whole analysis to be empty, not just this
            // archive.
            if (a.Archivos.Count == 0) a.Notas.Add($"{Path.GetFileName(f)} es igual al de tu juego: no cambia nada.");
            // Only with no original to compare against do the loose game files below reach the
            // index lookup; other entry types are dropped.
            return;
        }
        // Sin original con que comparar: los archivos de mod quedan para elegir su destino.
        foreach (var (q, e) in archivos.Where(x => Indice.ExtMod.Contains(Path.GetExtension(x.Key))))
            a.Archivos.Add(new Archivo { Origen = a.Copiar(q.Split('\\')[^1], Rpf.Leer(e)), Nombre = q.Split('\\')[^1],
                Pista = juego + @"\" + q });
    }

    /// <summary>
    /// Cambia qué reemplaza una parte del mod. Si estaba instalada, se restaura y se vuelve a instalar con el destino nuevo.
    /// </summary>
    public static string CambiarEnMod(Mod m, string raiz, string nueva)
    {
        // Each piece sharing the root gets a throwaway Archivo whose Destino starts as that piece,
        // so Grupos.Cambiar can work on it without touching the mod yet.
        var fs = m.Piezas.Where(p => Grupos.Raiz(p.Nombre) == raiz).Select(p => (Pieza: p, Archivo: new Archivo { Nombre = p.Nombre, Destino = p })).ToList();
        if (fs.Count == 0) throw new Aviso("Eso ya no está en el mod.");
        // The index is only needed when some piece targets a game archive instead of the FiveM
        // skin.
        if (fs.Any(y => y.Pieza.Rpf != "@skin")) Indice.Asegurar(null);
        // Any piece that cannot be placed under the new name cancels the whole change before
        // anything is restored or saved.
        if (Grupos.Cambiar(fs.Select(y => y.Archivo), nueva) is int mal && mal > 0)
            throw new Aviso($"{mal} archivo(s) no tienen lugar en tu juego con ese nombre: no cambié nada.");
        var archivos = fs.Select(t => t.Pieza.Archivo).ToList();
        // Si estaba instalado: primero se restaura y luego se instala con el destino nuevo.
        var insts = Datos.Inv.Puestas.Where(x => x.Mod == m.Id && archivos.Contains(x.Archivo)).Select(x => Datos.Inst(x.Inst)).Where(i => i != null)
            .Select(i => i!).Distinct().ToList();
        // Restoring comes first, while the pieces still point at the old destination, so the
        // backups are put back where they came from.
        if (insts.Count > 0) Instalador.RestaurarPiezas(m, archivos);
        // Only Rpf, Interna and Que are copied back; the stored file name and Tipo stay as they
        // were.
        foreach (var (p, a) in fs) { p.Rpf = a.Destino.Rpf; p.Interna = a.Destino.Interna; p.Que = a.Destino.Que; }
        Datos.GuardarMod(m);
        // Reinstalls into each affected installation a copy of the mod holding only the changed
        // pieces, so the rest of the mod is not touched again.
        foreach (var i in insts) Instalador.Instalar(new Mod { Id = m.Id, Nombre = m.Nombre, Origen = m.Origen, Premium = m.Premium, Piezas = fs.Select(t => t.Pieza).ToList() }, i, true, null);
        var que = Grupos.Que(fs.Select(t => t.Archivo));
        Datos.Registrar($"\"{m.Nombre}\": ahora reemplaza {que} ({fs.Count} archivos){(insts.Count > 0 ? ", cambiado también en " + string.Join(", ", insts.Select(i => i.Nombre)) + "." : ".")}");
        return insts.Count > 0 ? $"Listo: cambié 1 arma en {string.Join(", ", insts.Select(i => i.Nombre))} ({que}). Lo demás quedó igual." : $"Listo: ahora reemplaza {que}.";
    }

    /// <summary>Saca del mod lo que reemplaza una pieza. Si estaba instalado, lo restaura del respaldo.</summary>
    public static string QuitarDeMod(Mod m, string raiz)
    {
        // Every piece whose name shares the root is removed, for example all files of one weapon.
        var ps = m.Piezas.Where(p => Grupos.Raiz(p.Nombre) == raiz).ToList();
        if (ps.Count == 0) throw new Aviso("Eso ya no está en el mod.");
        var que = Grupos.Que(ps.Select(p => new Archivo { Nombre = p.Nombre, Destino = p }));
        // Installed pieces are restored from backup before they are removed, while the mod still
        // knows where they went.
        if (Datos.Inv.Puestas.Any(x => x.Mod == m.Id && ps.Any(p => p.Archivo == x.Archivo)))
            Instalador.RestaurarPiezas(m, ps.Select(p => p.Archivo));
        foreach (var p in ps)
        {
            m.Piezas.Remove(p);
            var ruta = Path.Combine(Datos.CarpetaMod(m), p.Archivo);
            // A stored file is deleted only when no remaining piece points to the same file.
            if (File.Exists(ruta) && !m.Piezas.Any(q => q.Archivo == p.Archivo)) File.Delete(ruta);
        }
        Datos.GuardarMod(m);
        Datos.Registrar($"Saqué {que} de \"{m.Nombre}\" ({ps.Count} archivos).");
        return $"Listo: saqué {que}. Lo demás quedó igual.";
    }

    /// <summary>
    /// Copies an analysis into a new library mod; it needs every file to have a destination and at
    /// least one file.
    /// </summary>
    public static Mod Guardar(Analisis a, string nombre)
    {
        // At most five missing names are listed; web mods get a hint to check the game path, since
        // their destinations come from the player's game.
        var sin = a.Archivos.Where(x => x.Destino == null).Select(x => x.Nombre).ToList();
        if (sin.Count > 0)
            throw new Aviso((a.Web != null ? "No encontré en tu GTA V dónde va: " : "Falta elegir qué reemplaza: ") + string.Join(", ", sin.Take(5)) + (a.Web != null ? ". Revisa que la ruta de tu GTA V en «Rutas» sea la correcta. No se tocó nada." : ""));
        if (a.Archivos.Count == 0) throw new Aviso("Este mod no trae nada para instalar.");
        // An empty or blank name falls back to the analysed name; an empty grip list is stored as
        // null.
        var m = new Mod { Nombre = string.IsNullOrWhiteSpace(nombre) ? a.Nombre : nombre.Trim(), Origen = a.Origen, Premium = a.Premium, Web = a.Web, Version = a.Version, Agarre = a.Agarre is { Count: > 0 } ? a.Agarre : null, Manejo = a.Manejo };
        Directory.CreateDirectory(Datos.CarpetaMod(m));
        // Cada archivo guarda su destino con sus etiquetas; las pistas (y las opciones que no se eligieron) se quedan sin guardar.
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in a.Archivos)
        {
            // File names are unique per mod regardless of case: a second "a.ytd" is stored as
            // "2_a.ytd" and a third as "3_a.ytd".
            var nom = x.Destino!.Nombre; int n = 2;
            while (!usados.Add(nom)) { nom = $"{n}_{x.Destino.Nombre}"; n++; }
            File.Copy(x.Origen, Path.Combine(Datos.CarpetaMod(m), nom));
            // The stored name goes into the Pieza, which is what the mod keeps; the analysis hints
            // are not saved.
            x.Destino.Archivo = nom;
            m.Piezas.Add(x.Destino);
        }
        Datos.GuardarMod(m);
        if (a.Foto != null) Fotos.DeImagen(a.Foto, Fotos.Propia(m));
        // Cleanup comes only after every copy, since Origen points into the temp folder.
        Limpiar(a); // ya está en la biblioteca: fuera lo temporal.
        Datos.Registrar($"Guardé \"{m.Nombre}\" en la biblioteca ({m.Piezas.Count} archivos).");
        return m;
    }

    /// <summary>Borra la carpeta temporal de un análisis; se usa al guardar o al cancelar.</summary>
    public static void Limpiar(Analisis a) { try { if (Directory.Exists(a.Tmp)) Directory.Delete(a.Tmp, true); } catch { } }

    /// <summary>
    /// Writes a zip of the pack's own mods that ImportarPack can read back; mods from the web are
    /// left out and only counted.
    /// </summary>
    public static string Exportar(Pack p, string zip)
    {
        // Ids with no mod in the library are skipped.
        var mods = p.Mods.Select(Datos.ModPorId).Where(m => m != null).Select(m => m!).ToList();
        var propios = mods.Where(m => m.Origen == "propio").ToList();
        if (propios.Count == 0) throw new Aviso("Este pack no tiene mods tuyos para exportar (los de NorroVex no se exportan).");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            var kit = new List<Mod>();
            for (int k = 0; k < propios.Count; k++)
            {
                var m = propios[k];
                var copia = new Mod { Nombre = m.Nombre, Fecha = m.Fecha };
                foreach (var pieza in m.Piezas)
                {
                    // Files go under a folder named by the mod's position ("0/a.ytd", "1/a.ytd"),
                    // so equal file names from different mods do not clash.
                    z.CreateEntryFromFile(Path.Combine(Datos.CarpetaMod(m), pieza.Archivo), $"{k}/{pieza.Archivo}");
                    copia.Piezas.Add(new Pieza { Archivo = $"{k}/{pieza.Archivo}", Rpf = pieza.Rpf, Interna = pieza.Interna, Que = pieza.Que, Tipo = pieza.Tipo });
                }
                kit.Add(copia);
            }
            // The writer is declared inside the zip's block, so it is disposed and flushed before
            // the zip is closed.
            using var t = new StreamWriter(z.CreateEntry("daltavo_pack.json").Open());
            // Piezas and Nombre are serialized with their property names, which are the names
            // ImportarPack reads.
            t.Write(JsonSerializer.Serialize(new { nombre = p.Nombre, mods = kit }, new JsonSerializerOptions { WriteIndented = true }));
        }
        // The count of web mods left out goes into the result message.
        int quitados = mods.Count - propios.Count;
        Datos.Registrar($"Exporté el pack \"{p.Nombre}\" a {zip}.");
        return quitados > 0 ? $"Listo. No incluí {quitados} mod(s) de NorroVex: esos se bajan de la web." : "Listo.";
    }

    /// <summary>Mete un pack .zip: recrea cada mod en la biblioteca y el pack en Mis packs.</summary>
    private static string ImportarPack(ZipArchive z)
    {
        // Reads the manifest that Exportar writes; every mod is recreated as the user's own.
        var d = JsonDocument.Parse(new StreamReader(z.GetEntry("daltavo_pack.json")!.Open()).ReadToEnd()).RootElement;
        var p = new Pack { Nombre = d.GetProperty("nombre").GetString() };
        foreach (var m in d.GetProperty("mods").EnumerateArray())
        {
            var mod = new Mod { Nombre = m.GetProperty("Nombre").GetString(), Origen = "propio" };
            Directory.CreateDirectory(Datos.CarpetaMod(mod));
            foreach (var pp in m.GetProperty("Piezas").EnumerateArray())
            {
                // Each piece is read from its raw JSON and must not contain ".." or a rooted path
                // in any of its three paths; one bad piece stops the import.
                var pieza = JsonSerializer.Deserialize<Pieza>(pp.GetRawText())!;
                if (pieza.Archivo.Contains("..") || pieza.Rpf.Contains("..") || pieza.Interna.Contains("..")
                    || Path.IsPathRooted(pieza.Archivo) || Path.IsPathRooted(pieza.Rpf) || Path.IsPathRooted(pieza.Interna)) throw new Aviso("Ese .zip tiene rutas raras: no lo importo.");
                var nom = pieza.Archivo.Split('/')[^1];
                // The entry is extracted under its last path segment, which becomes the piece's
                // stored file name.
                z.GetEntry(pieza.Archivo)!.ExtractToFile(Path.Combine(Datos.CarpetaMod(mod), nom));
                pieza.Archivo = nom;
                mod.Piezas.Add(pieza);
            }
            Datos.GuardarMod(mod); p.Mods.Add(mod.Id);
        }
        // The pack is added to the saved settings only after all of its mods are written.
        Datos.Config.Packs.Add(p); Datos.Guardar();
        Datos.Registrar($"Importé el pack \"{p.Nombre}\" ({p.Mods.Count} mods).");
        return $"Importé el pack \"{p.Nombre}\" con {p.Mods.Count} mods. Está en \"Mis packs\".";
    }

    // Tipo de un .meta según un texto de su nombre.
    private static readonly (string Tag, string Tipo)[] TiposMeta =
    {
        ("clip", "CLIP_SETS_FILE"), ("vehiclelayouts", "VEHICLE_LAYOUTS_FILE"), ("handling", "HANDLING_FILE"),
        ("vehicles", "VEHICLE_METADATA_FILE"), ("carcols", "CARCOLS_FILE"), ("carvariations", "VEHICLE_VARIATION_FILE"),
    };
}
