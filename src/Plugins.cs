using Microsoft.VisualBasic.FileIO;

namespace NorroVex;

// Los archivos de la carpeta «plugins» de FiveM: el plugin texoverride.asi (con su licencia), que la app pone
// junto a la ropa de servidor y quita cuando ya no queda ninguna puesta.
public static class Plugins
{
    public const string Asi = "texoverride.asi";
    public const string Licencia = "texoverride_LICENCIA.txt";
    // Lo que escribe texoverride.asi en su carpeta: prueba de que ARRANCÓ (lo miro tras abrir FiveM).
    public const string Log = "texoverride.log";
    public const string AbreFiveM = "Abre FiveM y entra al servidor.";
    // La guía paso a paso está en la web.
    public static string Guia => Cuenta.Web + "/guia#reshade-plugins";

    // ¿La pieza va en la carpeta plugins de FiveM?
    public static bool EnPlugins(Pieza p) =>
        p.Rpf == "@fivem" && p.Interna.StartsWith("plugins\\", StringComparison.OrdinalIgnoreCase);

    public static bool EsPlugin(Pieza p) => EnPlugins(p) &&
        (p.Interna.Equals(@"plugins\" + Asi, StringComparison.OrdinalIgnoreCase) ||
         p.Interna.Equals(@"plugins\" + Licencia, StringComparison.OrdinalIgnoreCase));

    // Path.Combine joins the game's folder with its own separator: under Mono a placed path reads
    // ".../FiveM.app/plugins\tex_overrides\x.ytd" (on Windows the Replace changes nothing).
    public static bool EnTexOverrides(string ruta) =>
        ruta.Replace(Path.DirectorySeparatorChar, '\\').Contains(@"\plugins\tex_overrides\", StringComparison.OrdinalIgnoreCase);

    public static string Carpeta(Instalacion i) => Path.Combine(i.Ruta, "plugins");

    // ¿Hay ropa de servidor de la app (en plugins\tex_overrides) puesta en esta instalación?
    private static bool TieneRopa(Instalacion i) =>
        Datos.Inv.Puestas.Any(x => x.Inst == i.Id && EnTexOverrides(x.Ruta));

    // Pone las piezas; devuelve un aviso si el plugin se dejó como estaba (ya estaba y no es de la app).
    public static string Poner(Instalacion inst, Mod m, List<Pieza> ps)
    {
        var dir = Carpeta(inst);
        Directory.CreateDirectory(dir);
        var aviso = "";
        // Sorts the ASI first so that inst.PluginAsi is set before the other pieces are looked at;
        // without this order the licence would be skipped whenever it comes before the plugin.
        foreach (var p in ps.OrderBy(p => !p.Nombre.Equals(Asi, StringComparison.OrdinalIgnoreCase) ? 1 : 0))
        {
            var dest = Path.Combine(dir, p.Nombre);
            var esAsi = p.Nombre.Equals(Asi, StringComparison.OrdinalIgnoreCase);
            // Every piece except the ASI is only placed when the app owns the plugin, so a plugin
            // that was already there never gets a licence from the app next to it.
            if (!esAsi && inst.PluginAsi == null) continue; // sin el plugin de la app, lo demás no se pone
            if (File.Exists(dest))
            {
                // Nunca piso un plugin que ya estaba.
                if (esAsi && inst.PluginAsi == null)
                {
                    aviso = $" Ya tenías {Asi} en la carpeta plugins: lo dejé como estaba.";
                    Datos.Registrar($"{dest} ya estaba (no es de la app): no lo toqué.");
                }
                // An existing file is never overwritten, whether it is the ASI or any other piece;
                // only a foreign ASI produces the warning.
                continue;
            }
            File.Copy(Path.Combine(Datos.CarpetaMod(m), p.Archivo), dest);
            if (esAsi)
            {
                // The stored hash is what Limpiar compares later, so a plugin replaced or updated
                // by someone else is left in place.
                inst.PluginAsi = Rpf.Hash(dest); // para reconocerlo después, al quitarlo
                Datos.Registrar($"Puse el plugin {Asi} en {dir}.");
            }
        }
        // Resets the reference time on every call, so Revisar only accepts a log written after
        // this install.
        inst.PluginDesde = DateTime.UtcNow;
        Datos.Guardar();
        return aviso;
    }

    // Barrido: si una instalación ya NO tiene ropa de servidor puesta, la limpio — borro las carpetas vacías
    // de tex_overrides y, si yo puse el plugin y sigue siendo el mío, lo mando a la papelera.
    public static void Limpiar()
    {
        // Only FiveM installs with no server clothing from the app left are swept; an install that
        // still has some keeps its plugin.
        foreach (var i in Datos.Config.Instalaciones.Where(i => i.EsFiveM && !TieneRopa(i)))
        {
            var ov = Path.Combine(Carpeta(i), "tex_overrides");
            if (Directory.Exists(ov))
                foreach (var d in Directory.GetDirectories(ov, "*", System.IO.SearchOption.AllDirectories).Append(ov)
                             .OrderByDescending(d => d.Length))
                {
                    // Only empty folders are deleted; a folder still in use is left for a later
                    // sweep.
                    try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                    catch (IOException) { } // en uso
                }
            // Clears both markers even when the ASI was changed or is gone, so the app stops
            // treating it as its own.
            if (i.PluginAsi is not null || i.PluginDesde is not null)
            {
                var dest = Path.Combine(Carpeta(i), Asi);
                // Solo quito el ASI si sigue siendo el que yo puse.
                if (i.PluginAsi is not null && File.Exists(dest) && Rpf.Hash(dest) == i.PluginAsi)
                {
                    foreach (var f in new[] { dest, Path.Combine(Carpeta(i), Licencia) }.Where(File.Exists))
                        FileSystem.DeleteFile(f, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    Datos.Registrar($"Saqué el plugin {Asi} de {i.Nombre}: ya no queda ropa de servidor de la app (quedó en la papelera).");
                }
                i.PluginAsi = null; i.PluginDesde = null;
                Datos.Guardar();
            }
        }
    }

    public enum Estado { Nada, Esperando, Arranco, NoArranco }

    public static Estado Revisar(Instalacion inst)
    {
        if (!inst.EsFiveM || !TieneRopa(inst)) return Estado.Nada; // sin ropa de servidor no hay nada que comprobar
        // Without PluginDesde (the plugin was already there or has already been confirmed), the
        // newest server clothing placed is the reference; Max cannot fail here because TieneRopa
        // has just found at least one.
        var desde = inst.PluginDesde ?? Datos.Inv.Puestas.Where(x => x.Inst == inst.Id && EnTexOverrides(x.Ruta)).Max(x => x.Fecha).ToUniversalTime();
        // el texoverride.log lo crea el plugin al arrancar: es la prueba de que cargó
        var log = new FileInfo(Path.Combine(Carpeta(inst), Log));
        // A log older than the reference comes from an earlier session and proves nothing.
        if (log.Exists && log.LastWriteTimeUtc > desde)
        {
            // Confirmed once: PluginDesde is cleared so the message is logged only the first time.
            if (inst.PluginDesde is not null) { inst.PluginDesde = null; Datos.Guardar(); Datos.Registrar($"El plugin {Asi} arrancó en {inst.Nombre}."); }
            return Estado.Arranco;
        }
        var logs = Path.Combine(inst.Ruta, "logs");
        // A CitizenFX log newer than the reference means FiveM has run since then without the
        // plugin writing its log; with no such log, the game simply has not been opened yet.
        return (Directory.Exists(logs) && new DirectoryInfo(logs).EnumerateFiles("CitizenFX_log*").Any(f => f.LastWriteTimeUtc > desde))
            ? Estado.NoArranco
            : Estado.Esperando;
    }

    public static string NoArranco(Instalacion inst) =>
        $"Abriste FiveM, pero el plugin para tu servidor (texoverride) no arrancó: no hay {Log} en la carpeta plugins ({Carpeta(inst)}).\n\n" +
        "Prueba en este orden:\n" +
        "1. Windows: Seguridad de Windows › Control de aplicaciones y navegador › Control inteligente de aplicaciones. Si está activado, bloquea el plugin. Ojo: si lo apagas, no se puede volver a encender sin reinstalar Windows.\n" +
        "2. Tu antivirus (McAfee, Norton, Avast, AVG, Kaspersky…): agrega texoverride.asi a sus exclusiones.\n" +
        "3. Si nada de eso alcanza: instala ReShade para FiveM, que deja funcionando la carpeta plugins. Toca «Ver la guía»: está paso a paso en la web.\n\n" +
        "Después abre FiveM, entra al servidor y toca «Comprobar» en Instalado.";
}
