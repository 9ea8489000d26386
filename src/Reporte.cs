/*
 * Builds a JSON diagnostic report of what the app installed and what else sits in each FiveM mods
 * folder, with every path, error message and log line passed through Sin to strip the Windows user
 * name. Juntar makes three passes. The first checks each recorded placement in Datos.Inv.Puestas
 * against its source file in the mod folder. The second uses Ordenar.Leer to collect unplaced
 * items, packages, other files and conflicts. The third opens every top-level .rpf to list skin
 * archive contents and note where weapon files appear. The result is then serialized, shrinking
 * step by step until it fits 300,000 bytes, while estado receives progress messages throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CodeWalker.GameFiles;

namespace NorroVex;

// El reporte: junta lo que hay que saber para ver qué pasa en vez de andar
// mandando capturas sin fin.
public static class Reporte
{
    public const string Aviso = "Con tu reporte se manda solo lo de abajo: la versión de la app, dónde están tu FiveM y tu GTA V (sin tu nombre de usuario de Windows), los mods que instaló la app y sus archivos (nombre, tamaño y una huella corta), lo demás que hay en tus Skin.rpf de FiveM, los choques y las últimas líneas del Registro de la app. No se manda ningún archivo ni nada más de tu PC. Si tocas Cancelar, no se manda nada.";

    // Quita el nombre del usuario de Windows de cualquier texto (troncos, caminos): la
    // ruta C:\Users\<usuario> y el nombre suelto. Lo demás queda igual.
    public static string Sin(string? s, string? usuario = null)
    {
        if (string.IsNullOrEmpty(s)) return s;
        s = Regex.Replace(s, @"[a-z]:\\users\\[^\\/:*?""<>|\r\n]+", "%USERPROFILE%", RegexOptions.IgnoreCase);
        usuario ??= Environment.UserName;
        // Names shorter than three characters are skipped, since they would match too many
        // unrelated words.
        if (usuario.Length < 3) return s;
        // The lookarounds require no word character or % on either side, so user ana turns "ana's
        // log" into "%USERNAME%'s log" but leaves "banana" and "%ana%" alone.
        return Regex.Replace(s, @"(?<![\w%])" + Regex.Escape(usuario) + @"(?![\w%])", "%USERNAME%", RegexOptions.IgnoreCase);
    }

    // La huella de un archivo en 12 letras y números (SHA-256, recortada): sirve para ver,
    // sin mandar los archivos, si dos de ellos son el mismo.
    private static string Corto(byte[] b)
        => Convert.ToHexString(SHA256.HashData(b))[..12].ToLowerInvariant();

    // Lo junta todo. estado avisa en qué anda.
    public static string Juntar(Action<string>? estado = null)
    {
        // Installs are read from the configuration, while placements and the log come from
        // Datos.Inv and Datos.LeerRegistro.
        var c = Datos.Config;

        // ========================= LO QUE INSTALÓ LA APP =========================
        var mods = Datos.Mods().ToDictionary(m => m.Id);

        // Estos los trae el propio mod: no se señalan como cosas que no puso la app.
        static bool Fijo(string k) => k == "assembly.xml" || k == @"content\skin.rpf\content.xml" || k == @"content\skin.rpf\setup2.xml";
        // Typed as object because each section adds different anonymous shapes, including error
        // rows.
        var archivos = new List<object>();
        var otros = new List<object>();
        var choques = new List<object>();
        // Grouping by target path (case-insensitive) opens each archive once for all placements
        // inside it.
        foreach (var g in Datos.Inv.Puestas.GroupBy(x => x.Ruta, StringComparer.OrdinalIgnoreCase))
        {
            estado?.Invoke($"Mirando {Path.GetFileName(g.Key)}…");
            RpfFile? rpf = null; string? err = null;
            try
            {
                // A missing file sets err for every placement in the group. The archive is opened
                // only if some placement targets an inner path, because whole-file placements need
                // no open.
                if (!File.Exists(g.Key)) err = "el archivo ya no está";
                else if (g.Any(x => x.Interna != "")) rpf = Rpf.Abrir(g.Key);
            }
            catch (Exception e) { err = e.Message; }
            foreach (var p in g)
            {
                // A null igual means no comparison could be made, for example because the source
                // is gone; it is not the same as a mismatch.
                long? bytes = null; string? h = null; bool? igual = null;
                string? problema = err;
                try
                {
                    mods.TryGetValue(p.Mod, out var m);
                    // de is the source copy in the mod folder, or null when the mod is no longer
                    // listed or the placement has no source file name.
                    var de = m == null || p.Archivo == null ? null : Path.Combine(Datos.CarpetaMod(m), p.Archivo);
                    // Whole-file placements are compared by length only, not by content.
                    if (p.Interna == "")
                    {
                        if (File.Exists(g.Key))
                        {
                            bytes = new FileInfo(g.Key).Length;
                            if (de != null && File.Exists(de)) igual = new FileInfo(de).Length == bytes;
                        }
                    }
                    else if (rpf != null)
                    {
                        var f = Rpf.Buscar(rpf, p.Interna);
                        if (f == null) problema = "no está dentro del .rpf";
                        else
                        {
                            var b = Rpf.Leer(f);
                            bytes = b.Length; h = Corto(b);
                            // Inner files are compared byte for byte with the source.
                            if (de != null && File.Exists(de)) igual = b.AsSpan().SequenceEqual(File.ReadAllBytes(de));
                        }
                    }
                }
                catch (Exception e) { problema = e.Message; }
                // One row is added per placement even when it failed, with the failure carried in
                // estado.
                archivos.Add(new { inst = NombreInst(p.Inst), ruta = Sin(p.Ruta), interna = p.Interna, mod = p.ModNombre,
                    fecha = p.Fecha.ToString("yyyy-MM-dd HH:mm"), tamanos = bytes, sha = h, igual, estado = Sin(problema) });
            }
        }

        // ========================= LO QUE HAY EN LA CARPETA MODS Y NO PUSO LA APP =========================
        foreach (var fv in c.Instalaciones.Where(i => i.EsFiveM))
        {
            try
            {
                estado?.Invoke($"Mirando la carpeta mods de {fv.Nombre}…");
                // Only entries whose Puesta is null, meaning no placement record covers them, are
                // reported as foreign.
                var lectura = Ordenar.Leer(fv);
                var abiertos = new Dictionary<string, RpfFile>(StringComparer.OrdinalIgnoreCase);
                foreach (var cosa in lectura.Cosas.Where(x => x.Puesta == null))
                {
                    long? bytes = null; string? h = null;
                    try
                    {
                        // Archives are cached by path so each one is opened once per FiveM
                        // install.
                        if (!abiertos.TryGetValue(cosa.Rpf, out var rpf)) abiertos[cosa.Rpf] = rpf = Rpf.Abrir(cosa.Rpf);
                        var f = Rpf.Buscar(rpf, cosa.Interna);
                        if (f != null)
                        {
                            var b = Rpf.Leer(f);
                            bytes = b.Length; h = Corto(b);
                        }
                    }
                    catch { }
                    // A failed read is swallowed, so the row still appears with null size and
                    // hash.
                    otros.Add(new { fivem = fv.Nombre, rpf = Sin(cosa.Rpf), interna = cosa.Interna, tamanos = bytes, sha = h });
                }
                otros.AddRange(lectura.Paquetes.Where(p => p.Puesta == null)
                    .Select(p => new { fivem = fv.Nombre, rpf = Sin(p.Rpf), interna = "", que = p.Que }));
                otros.AddRange(lectura.Otros.Select(o => new { fivem = fv.Nombre, rpf = Sin(o), interna = "" }));
                // Each surplus entry pairs a scrubbed path with an optional detail joined by " |
                // ".
                choques.AddRange(lectura.Choques.Select(ch => new
                {
                    fivem = fv.Nombre, que = ch.Que, porque = Sin(ch.Porque), queda = ch.Queda,
                    sobran = ch.Sobran.Select(s => Sin(s.Item1) + (s.Item2 == "" ? "" : " | " + s.Item2)).ToList()
                }));
            }
            catch (Exception e)
            {
                // Any failure for this install adds one error row and moves on to the next
                // install; rows added before the failure stay.
                otros.Add(new { fivem = fv.Nombre, error = "No pude leer su carpeta mods: " + Sin(e.Message) });
            }
        }

        // ========================= QUÉ HAY DENTRO DE CADA SKIN.RPF =========================
        var skins = new List<(string fivem, string rpf, List<(string ruta, long tam, string? huella, string quien, bool suyo)> filas)>();
        // Holds flat text lines, one per foreign file found in a skin archive, for the sinLaApp
        // section.
        var noApp = new List<string>();
        // Cada archivo que parece de un arma, con dónde está: sirve para ver la misma arma en más de un lugar.
        var vistas = new List<(string fivem, string arma, string rpf, string carpeta, string quien, string archivo)>();
        // Only top-level .rpf files are scanned, sorted by path.
        foreach (var fv in c.Instalaciones.Where(i => i.EsFiveM && Directory.Exists(Path.Combine(i.Ruta, "mods"))))
            foreach (var ruta in Directory.EnumerateFiles(Path.Combine(fv.Ruta, "mods"), "*.rpf", SearchOption.TopDirectoryOnly).OrderBy(f => f))
            {
                Dictionary<string, RpfFileEntry> dentro;
                try
                {
                    estado?.Invoke($"Mirando dentro de {Path.GetFileName(ruta)}…");
                    dentro = Rpf.Archivos(Rpf.Abrir(ruta));
                }
                catch { continue; }    // en uso por FiveM, o corrompido
                var entero = Datos.Inv.Puestas.FirstOrDefault(x => x.Ruta.Equals(ruta, StringComparison.OrdinalIgnoreCase) && x.Interna == "");
                // The first placement recorded for each inner path decides ownership, keyed
                // case-insensitively.
                var suyas = Datos.Inv.Puestas.Where(x => x.Ruta.Equals(ruta, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(x => x.Interna, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                // Only archives that hold content\skin.rpf\ paths, or are named skin.rpf or
                // norrovex.rpf, get per-file rows. Every archive still feeds the weapon sightings.
                var esSkin = dentro.Keys.Any(k => k.StartsWith(@"content\skin.rpf\", StringComparison.OrdinalIgnoreCase))
                    || Path.GetFileName(ruta).ToLowerInvariant() is "skin.rpf" or "norrovex.rpf";
                // Las armas que pone la app en este .rpf, para ver si otro archivo las repite o las nombra.
                var propios = dentro.Keys.Where(k => suyas.ContainsKey(k) || entero != null)
                    .Select(k => ArmaDe(k.Split('\\').Last())).Where(a => a != null).ToHashSet()!;
                var filas = new List<(string ruta, long tam, string? huella, string quien, bool suyo)>();
                // Ordinal ordering gives the same row order on every run.
                foreach (var (k, f) in dentro.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    var n = k.Split('\\').Last();
                    var p = suyas.GetValueOrDefault(k) ?? entero;   // quién lo puso
                    var arma = ArmaDe(n);
                    var quien = p?.ModNombre ?? "no lo puso la app";
                    // The sighting is recorded only when the weapon came from the w_*.ydr/w_*.ytd
                    // fallback in ArmaDe, not from a grip group. The folder is the part before the
                    // last backslash, or (raíz) for entries at the root.
                    if (arma != null && Grupos.AgarreDe(n) == null)
                        vistas.Add((fv.Nombre, arma, Path.GetFileName(ruta), k.Contains('\\') ? k[..k.LastIndexOf('\\')] : "(raíz)", quien, n));
                    if (esSkin)
                    {
                        // tam stays -1 when the read fails, and the per-folder summaries count it
                        // as 0 bytes.
                        long tam = -1; string? sh = null; string? texto = null;
                        try
                        {
                            var b = Rpf.Leer(f);
                            tam = b.Length; sh = Corto(b);
                            // Text is decoded only for foreign .meta/.xml files under 2,000,000
                            // bytes, and is used for the name scan below.
                            if (p == null && b.Length < 2_000_000 && Path.GetExtension(n).ToLowerInvariant() is ".meta" or ".xml")
                                texto = Encoding.UTF8.GetString(b);
                        }
                        catch { }
                        // A foreign file that maps to a weapon the app placed here is marked as a
                        // duplicate; otherwise its text is searched for those weapon names.
                        if (p == null && arma != null && propios.Contains(arma)) quien += " · duplicado de " + arma;
                        else if (texto != null && !Fijo(k))
                        {
                            // A match must not be followed by a letter or digit, so a weapon named
                            // abc matches "abc.ydr" but not "abc2".
                            var nombradas = propios.Where(a => Regex.IsMatch(texto, Regex.Escape(a) + "(?![a-z0-9])", RegexOptions.IgnoreCase)).ToList();
                            if (nombradas.Count > 0) quien += " · nombra a " + string.Join(", ", nombradas);
                        }
                        filas.Add((k, tam, sh, quien, p != null));
                        // Files matched by Fijo are still listed in filas but are left out of
                        // noApp, because the mod itself supplies them.
                        if (p == null && !Fijo(k)) noApp.Add($"{fv.Nombre} › {Path.GetFileName(ruta)} | {k} | {tam} | {sh} | {quien}");
                    }
                }
                // Non-skin archives add no rows, though their weapon sightings were already
                // collected above.
                if (esSkin) skins.Add((fv.Nombre, ruta, filas));
            }

        // La misma arma en más de un lugar del mismo FiveM.
        var repetidas = vistas.GroupBy(x => (x.fivem, x.arma))
            .Where(g => g.Select(x => (x.rpf, x.carpeta, x.quien)).Distinct().Count() > 1)
            .Select(g => (object)new
            {
                // The weapon label appends the name Indice.Amigable gives for weapon.ydr, with any
                // trailing parenthesized part removed.
                fivem = g.Key.fivem,
                arma = g.Key.arma + " (" + Regex.Replace(Indice.Amigable(g.Key.arma + ".ydr"), @" \(.*\)$", "") + ")",
                lugares = g.GroupBy(x => (x.rpf, x.carpeta, x.quien))
                    .Select(l => $"{l.Key.rpf} | {l.Key.carpeta} | {l.Key.quien} | {string.Join(", ", l.Select(x => x.archivo))}").ToList()
            }).ToList();

        // El reporte puede ser enorme (cientos de archivos): se resume hasta que entre en el tope de 300 KB.
        var salida = EnJson(0);
        // Level 0 is the full report, level 1 summarizes skins per folder, and level 2 also cuts
        // lists to 150 and the log to 20 lines. For example, 450 KB at level 0 triggers level 1,
        // and 320 KB there triggers level 2, which is returned even if it is still over the limit.
        for (int nivel = 1; nivel <= 2 && Encoding.UTF8.GetByteCount(salida) > 300_000; nivel++)
            salida = EnJson(nivel);
        return salida;

        // Todo en JSON, más resumido cuanto más alto el nivel.
        string EnJson(int nivel)
        {
            // tope is 700 at levels 0 and 1 and 150 at level 2; the mas* fields report how many
            // rows were left out.
            int tope = nivel < 2 ? 700 : 150;
            return JsonSerializer.Serialize(new
            {
                app = new { version = Actualizador.Actual.ToString(), prueba = false, systemVersion = Environment.OSVersion.Version.ToString(), zona = DateTime.Now.ToString("yyyy-MM-dd HH:mm") },
                instalaciones = c.Instalaciones.Select(i => new
                {
                    nombre = i.Nombre, tipo = i.Tipo, ruta = Sin(i.Ruta), existe = Directory.Exists(i.Ruta),
                    conMods = Directory.Exists(Path.Combine(i.Ruta, "mods")),
                    ejecutable = i.EsFiveM ? null : File.Exists(Path.Combine(i.Ruta, "gta5_enhanced.exe")) ? "Enhanced" : File.Exists(Path.Combine(i.Ruta, "GTA5.exe")) ? "Legacy" : "no se sabe",
                    directo = i.EsFiveM ? null : (bool?)i.Directo,
                    skinModo = i.EsFiveM ? i.SkinModo : null,
                    jugada = i.EsFiveM ? NombreInst(i.Gta) : null,
                    motor = i.EsFiveM ? Sin(Rutas.GtaDeFiveM(i.Ruta)) : null
                }).ToList(),
                gta = Sin(c.RutaGta),
                mods = Datos.Inv.Puestas.GroupBy(x => x.Mod).Select(g =>
                {
                    // m is null when the mod is no longer listed, which aun reports while the
                    // other fields fall back to null.
                    mods.TryGetValue(g.Key, out var m);
                    return new
                    {
                        nombre = g.First().ModNombre, web = m?.Web, version = m?.Version, origen = m?.Origen, premium = m?.Premium, aun = m != null,
                        enCuantos = g.Select(x => NombreInst(x.Inst)).Distinct().ToList(), archivos = g.Count(),
                        ultima = g.Max(x => x.Fecha).ToString("yyyy-MM-dd HH:mm")
                    };
                }).ToList(),
                repetidas = new { dice = "La misma arma está en más de un lugar: el juego la toma por nombre y puede mezclar una con otra (lugar: .rpf | carpeta | de quién es | archivos).", lugares = repetidas },
                sinLaApp = new { dice = "Cosas dentro de tu Skin.rpf que no puso la app (dónde | ruta | tamaño | huella | qué es).", lista = noApp.Take(tope).Select(x => Sin(x)).ToList(), masAbajo = Math.Max(0, noApp.Count - tope) },
                skins = skins.Select(k => new
                {
                    fivem = k.fivem, rpf = Sin(k.rpf), archivos = k.filas.Count,
                    puestoPorLaApp = k.filas.Count(f => f.suyo), quePusoAfuera = k.filas.Count(f => !f.suyo),
                    columnas = nivel == 0 ? "ruta | tamaño | huella | de quién es" : "No entraba todo (el tope es 300 KB): va resumido por carpeta (carpeta | archivos | bytes | de la app | no de la app).",
                    lista = nivel == 0
                        ? k.filas.Select(f => Sin($"{f.ruta} | {f.tam} | {f.huella} | {f.quien}")).ToList()
                        : k.filas.GroupBy(f => f.ruta.Contains('\\') ? f.ruta[..f.ruta.LastIndexOf('\\')] : "(raíz)")
                            .Select(g => Sin($"{g.Key} | {g.Count()} | {g.Sum(f => Math.Max(0L, f.tam))} | {g.Count(f => f.suyo)} | {g.Count(f => !f.suyo)}")).ToList()
                }).ToList(),
                archivos = archivos.Take(tope).ToList(), masArchivos = Math.Max(0, archivos.Count - tope),
                otros = otros.Take(tope).ToList(), masOtros = Math.Max(0, otros.Count - tope),
                choques,
                apartados = Datos.Inv.Apartados.Select(a => new { quien = NombreInst(a.Inst), ruta = Sin(a.Ruta), interna = a.Interna, que = a.Que, motivo = Sin(a.Motivo) }).ToList(),
                registro = Datos.LeerRegistro().TakeLast(nivel < 2 ? 60 : 20).Select(l => Sin(l)).ToList()
            }, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
    }

    /// <summary>
    /// Falls back to the raw id when no install matches it.
    /// </summary>
    internal static string NombreInst(string id) => Datos.Inst(id)?.Nombre ?? id;

    // El arma a la que corresponde un archivo: por el grupo de nombres de Grupos.cs o, si es un
    // w_*.ydr / w_*.ytd, por su arma base.
    internal static string? ArmaDe(string n)
    {
        // The grip group is tried first. Otherwise only names starting with w_ and ending in .ydr
        // or .ytd map to a base weapon; every other name returns null.
        var a = Grupos.AgarreDe(n);
        if (a == null)
        {
            var esArma = n.StartsWith("w_", StringComparison.OrdinalIgnoreCase) && Path.GetExtension(n).ToLowerInvariant() is ".ydr" or ".ytd";
            a = esArma ? Grupos.ArmaBase(n) : null;
        }
        return a;
    }
}
