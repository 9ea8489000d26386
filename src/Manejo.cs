using CodeWalker.GameFiles;

namespace NorroVex;

/// <summary>
/// El manejo de cada coche, para Cambios: vuelve a poner el del mod si GTA se lo ha cambiado, y quita el manejo de un mod si la cuenta ya no lo tiene.
/// </summary>
public static class Manejo
{
    /// <summary>
    /// Only typed pieces named after the model count, in either the handling or the vehicles meta
    /// form.
    /// </summary>
    private static bool EsMeta(Pieza p, string modelo) => p.Tipo != null
        && (p.Nombre == $"handling_daltavo_{modelo}.meta" || p.Nombre == $"vehicles_daltavo_{modelo}.meta");

    /// <summary>Hay algún mod instalado que traiga el manejo de un coche.</summary>
    public static bool Hay() => Datos.Mods().Any(m => m.Manejo?.Count > 0);

    /// <summary>¿Es del manejo?: el meta de un coche que trae ese mod.</summary>
    public static bool EsDeManejo(Mod m, string archivo) => m.Manejo is { } lista && lista.Any(v => m.Piezas.Any(p => p.Archivo == archivo && EsMeta(p, v.Modelo)));

    /// <summary>Comprueba el manejo de cada mod contra lo que la cuenta tiene, y lo vuelve a poner si GTA se lo ha cambiado; quita el de un mod si la cuenta ya no lo tiene.</summary>
    public static List<string> Comprobar(Cuenta c, Action<string>? estado = null)
    {
        var mods = Datos.Mods().Where(m => m.Manejo?.Count > 0).ToList();
        if (mods.Count == 0) return [];
        // Returns null rather than an empty list, so callers can tell "could not check" apart from
        // "nothing to report".
        if (!c.Conectada) return null!;
        Dictionary<string, Dictionary<string, byte[]>> leídos;
        try { leídos = c.LeerManejo(mods.SelectMany(m => m.Manejo!.Select(v => v.Item)).Distinct()); }
        catch (Exception) { return null!; }                                         // sin poder leerlo no se vuelve a poner, y los otros coches no se dan por hechos
        var avisos = new List<string>();
        foreach (var m in mods)
        {
            // This iterates over a copy because the loop removes entries from m.Manejo when the
            // account no longer has the vehicle.
            foreach (var v in m.Manejo!.ToList())
            {
                // Vehicles missing from the result are skipped untouched. A null entry means the
                // account no longer has that vehicle.
                if (!leídos.TryGetValue(v.Item, out var leído)) continue;
                var piezas = m.Piezas.Where(p => EsMeta(p, v.Modelo)).ToList();
                var suyos = Datos.Inv.Puestas.Where(x => x.Mod == m.Id && piezas.Any(p => p.Archivo == x.Archivo)).ToList();
                try
                {
                    if (leído is null)                              // la cuenta ya no lo tiene: el meta del mod deja de ser el suyo
                    {
                        estado?.Invoke($"Sacando el manejo de {m.Nombre}…");
                        // Restore only runs when something was placed. Otherwise there is nothing
                        // of ours in the game files to undo.
                        if (suyos.Count > 0) Instalador.RestaurarPiezas(m, piezas.Select(p => p.Archivo));      // se vuelve a poner lo que había antes del nuestro
                        // The piece entries are removed here, before GuardarMod persists the mod.
                        foreach (var p in piezas) { File.Delete(Path.Combine(Datos.CarpetaMod(m), p.Archivo)); m.Piezas.Remove(p); }   // y la copia del mod, para que venga el suyo de la próxima vez
                        m.Manejo!.Remove(v);
                        // An empty list is stored as null, so Hay and the filter at the top skip
                        // this mod from now on.
                        if (m.Manejo!.Count == 0) m.Manejo = null;
                        Datos.GuardarMod(m);
                        Datos.Registrar($"Saqué el manejo de NorroVex de \"{m.Nombre}\": tu cuenta ya no lo tiene.");
                        if (suyos.Count > 0) avisos.Add($"Saqué el manejo de NorroVex de tu {m.Nombre}: tu cuenta ya no lo tiene. Queda el del juego.");
                        continue;
                    }
                    // The mod's copy is refreshed first, so Igual below compares the game file
                    // against what the account currently holds.
                    foreach (var p in piezas)                       // el coche sí lo trae: la copia del mod se pone igual que lo que tiene la cuenta
                        if (leído.TryGetValue(p.Nombre, out var bytes))
                        {
                            var ruta = Path.Combine(Datos.CarpetaMod(m), p.Archivo);
                            if (!File.ReadAllBytes(ruta).AsSpan().SequenceEqual(bytes)) File.WriteAllBytes(ruta, bytes);
                        }
                    // Files the user placed by hand are left alone even when they differ.
                    var aMano = Instalador.RevisarCambios().Where(Instalador.PuestoAMano).Select(a => a.Ruta).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var derivados = suyos.Where(x => !aMano.Contains(x.Ruta) && !Igual(x, m)).ToList();     // los puestos que ya no son iguales a los del mod, salvo los puestos a mano
                    if (derivados.Count == 0) continue;
                    estado?.Invoke($"Volviendo a poner el manejo de {m.Nombre}…");
                    // Each differing file is backed up before it is overwritten.
                    foreach (var x in derivados) Copia(x);
                    // Entries are grouped by archive path (ignoring case) and by instance, so each
                    // archive is rewritten once per instance.
                    foreach (var g in derivados.GroupBy(x => (Ruta: x.Ruta.ToLowerInvariant(), x.Inst)))
                    {
                        var inst = Datos.Inst(g.Key.Inst);
                        // When the archive has other pending changes, Reaplicar puts back all of
                        // them. Otherwise only this vehicle's pieces are installed.
                        var cambiado = Instalador.RevisarCambios().FirstOrDefault(a => a.Ruta.Equals(g.First().Ruta, StringComparison.OrdinalIgnoreCase));    // el mismo archivo con otros cambios suyos: el instalador pone el del mod y el resto encima
                        if (cambiado != null) Instalador.Reaplicar(cambiado, estado);
                        else Instalador.Instalar(new Mod { Id = m.Id, Nombre = m.Nombre, Origen = m.Origen, Premium = m.Premium,
                            Piezas = piezas.Where(p => g.Any(x => x.Archivo == p.Archivo)).ToList() }, inst, true, estado, false);
                    }
                    // After reinstalling, the kept originals are dropped. The game's current file
                    // becomes the baseline. A failed delete is ignored, and the reference is still
                    // cleared.
                    foreach (var x in Datos.Inv.Puestas.Where(x => x.Mod == m.Id && piezas.Any(p => p.Archivo == x.Archivo) && x.Original != null))
                    { try { File.Delete(x.Original!); } catch (IOException) { } x.Original = null; }     // purgado al quitarlo, el original pasa a ser el del juego
                    Datos.Guardar();
                    Datos.Registrar($"Volví a poner el manejo de \"{m.Nombre}\" como lo dejó NorroVex (copia del que había en {Path.Combine(Datos.Copias, "manejo")}).");
                    avisos.Add($"Volví a poner el manejo de tu {m.Nombre} como lo dejó NorroVex.");
                }
                catch (Aviso e) { Datos.Registrar($"No pude revisar el manejo de \"{m.Nombre}\": {e.Message}"); avisos.Add($"No pude revisar el manejo de tu {m.Nombre}: {e.Message}"); }
            }
        }
        return avisos;
    }

    private static bool Igual(Puesta x, Mod m)                      // lo que hay en la cuenta con lo que se puso: si GTA lo ha cambiado, se distingue
    {
        // A missing archive counts as different. Copia then saves nothing, but the reinstall still
        // goes ahead.
        if (!File.Exists(x.Ruta)) return false;
        var e = Rpf.Buscar(Rpf.Abrir(x.Ruta), x.Interna);
        return e is not null && Rpf.Leer(e).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(Datos.CarpetaMod(m), x.Archivo)));
    }

    private static void Copia(Puesta x)                             // el manejo de la cuenta, para quedarse el de antes
    {
        if (!File.Exists(x.Ruta)) return;
        var e = Rpf.Buscar(Rpf.Abrir(x.Ruta), x.Interna);
        if (e is null) return;
        var carpeta = Path.Combine(Datos.Copias, "manejo");
        Directory.CreateDirectory(carpeta);
        // Backups get a timestamp to the second, the installation and the inner file name, so
        // older copies and those of other installations are kept.
        File.WriteAllBytes(Path.Combine(carpeta, $"{DateTime.Now:yyyyMMdd_HHmmss}_{x.Inst}_{x.Interna.Split('\\')[^1]}"), Rpf.Leer(e));
    }
}
