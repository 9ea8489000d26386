using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorroVex;

/// <summary>
/// Toda la mecánica para encontrar GTA V y FiveM: las versiones Legacy y
/// Enhanced, bibliotecas de Steam (con o sin SteamLibrary), Epic, Rockstar,
/// carpetas Games/Juegos en cualquier disco, el registro y los accesos directos.
/// </summary>
public static class Rutas
{
    public const string SinGta = "No encontramos tu GTA V. Toca «Elegir carpeta…» y elige la carpeta que tiene GTA5.exe (la app lee de ahí la clave del juego, como OpenIV).";
    public const string AvisoEnhanced = "Los mods de NorroVex se instalan en el GTA V Legacy. En el Enhanced pueden no funcionar igual.";
    public const string SoloEnhanced = "Encontramos GTA V Enhanced. Los mods se instalan en el GTA V Legacy; si quieres usar el Enhanced, elígelo a mano.";
    public static string FiveMDefecto => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.app");
    static bool EsGta(string d) => !string.IsNullOrEmpty(d) && (File.Exists(Path.Combine(d, "GTA5.exe")) || File.Exists(Path.Combine(d, "gta5_enhanced.exe")));

    public static List<string> BuscarGta(bool enhanced = false)
    {
        var cand = new List<string>();
        var bibliotecas = new List<string>();
        try
        {
            foreach (var disco in Discos())
                bibliotecas.AddRange([disco + @"SteamLibrary", disco + @"Steam",
                    disco + @"Program Files (x86)\Steam", disco + @"Program Files\Steam",
                    disco + @"Games\Steam", disco + @"Games\SteamLibrary", disco + @"Juegos\Steam", disco + @"Juegos\SteamLibrary"]);
        } catch (Exception) { }
        var steam = Steam();
        if (steam != null)
            bibliotecas.Insert(0, steam);
        // Las bibliotecas extra de Steam (en cada biblioteca está su lista).
        foreach (var b in bibliotecas.ToList())
            foreach (var f in new[] { Path.Combine(b, "steamapps", "libraryfolders.vdf"), Path.Combine(b, "config", "libraryfolders.vdf") })
            {
                try
                {
                    if (File.Exists(f))
                        foreach (Match m in Regex.Matches(File.ReadAllText(f), "\"path\"\\s*\"([^\"]+)\""))
                            bibliotecas.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                }
                catch (Exception) { }
            }
        foreach (var b in bibliotecas)
            foreach (var carpeta in new[] { "Grand Theft Auto V", "Grand Theft Auto V Legacy", "Grand Theft Auto V Enhanced" })
                cand.Add(Path.Combine(b, "steamapps", "common", carpeta));
        try
        {
            foreach (var disco in Discos())
                cand.AddRange([disco + @"Program Files\Rockstar Games\Grand Theft Auto V",
                    disco + @"Program Files\Rockstar Games\Grand Theft Auto V Legacy",
                    disco + @"Program Files\Rockstar Games\Grand Theft Auto V Enhanced",
                    disco + @"Program Files\Epic Games\GTAV", disco + @"Rockstar Games\Grand Theft Auto V",
                    disco + @"Games\Rockstar Games\Grand Theft Auto V",
                    disco + @"Games\Grand Theft Auto V", disco + @"Juegos\Grand Theft Auto V", disco + @"Epic Games\GTAV", disco + @"Games\Epic Games\GTAV",
                    disco + @"Grand Theft Auto V", disco + "GTAV", disco + "GTA V"]);
        }
        catch (Exception) { }
        cand.AddRange(DelSistema());
        // Candidates are filtered, then made absolute and stripped of the trailing backslash
        // before Distinct, so "D:\X\" and "d:\x" count as one. Enhanced-only folders are kept only
        // when enhanced is true, and Legacy folders (the ones with GTA5.exe) always come first.
        return cand.Where(p => !string.IsNullOrEmpty(p)).Where(EsGta)
            .Select(p => Path.GetFullPath(p).TrimEnd('\\'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => enhanced || EsLegacy(p))
            .OrderBy(p => EsLegacy(p) ? 0 : 1)
            .ToList();
    }

    /// <summary>
    /// These are kept as replaceable delegates so the registry, Steam and drive lookups can be
    /// swapped out. The entries may contain nulls, and callers filter them out.
    /// </summary>
    public static Func<IEnumerable<string>> DelSistema = () =>
    {
        var s = new List<string>();
        foreach (var p in new[] { @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V", @"SOFTWARE\Rockstar Games\Grand Theft Auto V",
            @"SOFTWARE\WOW6432Node\Rockstar Games\GTAV Enhanced", @"SOFTWARE\Rockstar Games\GTAV Enhanced",
            @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V Enhanced" })
            s.Add(Reg(Registry.LocalMachine, p, "InstallFolder"));
        foreach (var v in new[] { "InstallFolderSteam", "InstallFolderEpic" })
        {
            var p = Reg(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Rockstar Games\GTAV", v);
            // Both the stored folder and its parent are added, so the game is found whether the
            // value points at the game folder or at one level below it.
            if (p != null) { s.Add(p); s.Add(Path.GetDirectoryName(p.TrimEnd('\\'))); }
        }
        // Epic: su lista de manifiestos y su lista de instalados.
        var comunes = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var manifiestos = Path.Combine(comunes, @"Epic\EpicGamesLauncher\Data\Manifests");
        if (Directory.Exists(manifiestos))
            foreach (var m in Directory.GetFiles(manifiestos, "*.item"))
            {
                try
                {
                    var o = JsonDocument.Parse(File.ReadAllText(m)).RootElement;
                    // A manifest without InstallLocation, or with a null DisplayName, throws here.
                    // The catch skips only that file and the loop moves on to the next manifest.
                    if (o.TryGetProperty("DisplayName", out var n) && n.GetString().Contains("Grand Theft Auto V"))
                        s.Add(o.GetProperty("InstallLocation").GetString());
                }
                catch { }
            }
        try
        {
            var instalados = Path.Combine(comunes, @"Epic\UnrealEngineLauncher\LauncherInstalled.dat");
            if (File.Exists(instalados))
            {
                // Every Epic installation is added, not only GTA V. BuscarGta drops the ones
                // without a GTA executable.
                foreach (var en in JsonDocument.Parse(File.ReadAllText(instalados)).RootElement.GetProperty("InstallationList").EnumerateArray())
                    if (en.TryGetProperty("InstallLocation", out var lugar)) s.Add(lugar.GetString());
            }
        }
        catch (Exception) { }
        // Y las entradas de desinstalación de Windows: la carpeta está ahí
        // aunque se quiten los accesos.
        try
        {
            foreach (var raiz in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (var clave = raiz.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                foreach (var sub in clave?.GetSubKeyNames() ?? Array.Empty<string>())
                using (var entrada = clave.OpenSubKey(sub))
                    if ((entrada?.GetValue("DisplayName") as string)?.Contains("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase) ?? false)
                        s.Add(entrada.GetValue("InstallLocation") as string);
            // Y los accesos directos (mirando el destino real del acceso).
            foreach (var lnk in Accesos("Grand Theft Auto").Concat(Accesos("GTA")))
                s.Add(RaizGta(lnk));
        }
        catch (Exception) { }
        return s;
    };

    public static Func<string> Steam = () =>
        Reg(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath")
        ?? Reg(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");

    /// <summary>
    /// Only fixed drives that are ready are searched. Network, removable and empty optical drives
    /// are skipped, and each name ends in a backslash, such as "C:\".
    /// </summary>
    public static Func<IEnumerable<string>> Discos = () =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name);

    /// <summary>
    /// A missing key or value, a non-string value, or a denied access all give null.
    /// </summary>
    static string Reg(RegistryKey raiz, string clave, string valor)
    { try { using var k = raiz.OpenSubKey(clave); return k?.GetValue(valor) as string; } catch { return null; } }

    public static bool EsLegacy(string d) => File.Exists(Path.Combine(d, "GTA5.exe"));

    /// <summary>Carpeta del GTA V o null y por qué: sin la carpeta «update» no
    /// está completa.</summary>
    public static (string carpeta, string aviso) ValidarGta(string elegido)
    {
        var r = RaizGta(elegido);
        if (r == null || !EsGta(r))
            return (null, "Esa carpeta no es la de GTA V: busca la que tiene GTA5.exe.");
        // The update folder is required as well, so a folder holding a copied GTA5.exe without the
        // rest of the game is rejected.
        if (!Directory.Exists(Path.Combine(r, "update")))
            return (null, "En " + r + " está el GTA5.exe, pero falta la carpeta «update»: elige la carpeta completa del GTA V.");
        return (r, null);
    }

    /// <summary>Carpeta de FiveM o null y por qué.</summary>
    public static (string carpeta, string aviso) ValidarFiveM(string elegido)
    {
        var r = RaizFiveM(elegido);
        // Accepts the root only if it has citizen or data. This is stricter than EsRaizFiveM,
        // which would also take CitizenFX.ini alone or a folder named FiveM.app.
        if (r == null || (!Directory.Exists(Path.Combine(r, "citizen")) && !Directory.Exists(Path.Combine(r, "data"))))
            return (null, "Esa carpeta no es la de FiveM: busca la carpeta FiveM.app (normalmente en %LOCALAPPDATA%\\FiveM).");
        return (r, null);
    }

    /// <summary>FiveM con su ruta por defecto existente, o la primera instalación
    /// encontrada; si no, null.</summary>
    public static string BuscarFiveM() =>
        Directory.Exists(FiveMDefecto) ? FiveMDefecto : BuscarFiveMs(4000).FirstOrDefault();

    /// <summary>
    /// Scores the folder's markers and needs at least 2 points. CitizenFX.ini, citizen and the
    /// folder name are worth 2 each, so any one of them is enough, while data, plugins and mods are
    /// worth 1 and need a second marker. A folder holding a GTA executable is never taken for
    /// FiveM.
    /// </summary>
    public static bool EsRaizFiveM(string d) =>
        !string.IsNullOrEmpty(d) && Directory.Exists(d) && !EsGta(d)
        && ((File.Exists(Path.Combine(d, "CitizenFX.ini")) ? 2 : 0)
            + (Directory.Exists(Path.Combine(d, "citizen")) ? 2 : 0)
            + (Directory.Exists(Path.Combine(d, "data")) ? 1 : 0)
            + (Directory.Exists(Path.Combine(d, "plugins")) ? 1 : 0)
            + (Directory.Exists(Path.Combine(d, "mods")) ? 1 : 0)
            + (Path.GetFileName(d.TrimEnd('\\')).Equals("FiveM.app", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(d.TrimEnd('\\')).Equals("FiveM Application Data", StringComparison.OrdinalIgnoreCase) ? 2 : 0)) >= 2;

    /// <summary>La carpeta de FiveM dentro de lo que el usuario ha elegido: sea
    /// ella, sea FiveM Application Data o FiveM.app por debajo, o una de sus
    /// carpetas padre.</summary>
    public static string RaizFiveM(string elegido)
    {
        var d = Carpeta(elegido);
        if (d == null) return null;
        // Walks upward from the chosen folder, and at each level also tries the usual FiveM
        // subfolders. The first folder that passes EsRaizFiveM wins.
        foreach (var arriba in Arriba(d, 4))
            foreach (var raiz in new[] { arriba, Path.Combine(arriba, "FiveM.app"),
                Path.Combine(arriba, "FiveM Application Data"), Path.Combine(arriba, "FiveM", "FiveM.app") })
            {
                if (EsRaizFiveM(raiz))
                    return Path.GetFullPath(raiz).TrimEnd('\\');
            }
        return null;
    }

    /// <summary>La carpeta del GTA V que toca dentro de la elegida.</summary>
    public static string RaizGta(string elegido)
    {
        var d = Carpeta(elegido);
        if (d == null) return null;
        // The elected folder and up to five of its parents are checked before any subfolder, so
        // picking a file deep inside the game (for example under update) still resolves to the
        // game root.
        foreach (var arriba in Arriba(d, 5))
        {
            if (EsGta(arriba)) return arriba;
            // Some installs have only the launcher and the game archives in the folder, so
            // PlayGTAV.exe together with x64a.rpf is accepted even though EsGta would reject it.
            if (File.Exists(Path.Combine(arriba, "PlayGTAV.exe")) && File.Exists(Path.Combine(arriba, "x64a.rpf")))
                return arriba; // el lanzador y los archivos del juego, sin GTA5.exe al lado
        }
        foreach (var debajo in new[] { "Grand Theft Auto V", "GTAV", "Grand Theft Auto V Enhanced" })
        {
            if (EsGta(Path.Combine(d, debajo))) return Path.Combine(d, debajo);
        }
        return null;
    }

    /// <summary>Todo FiveM instalado en este equipo: su ruta por defecto, los
    /// nombres habituales en la raíz de cada disco, el registro de CitizenFX
    /// (protocolo fivem://, desinstalación), los accesos directos del escritorio
    /// y del menú Inicio y los procesos abiertos, con un tope de tiempo.</summary>
    public static List<string> BuscarFiveMs(int topeMs = 4000)
    {
        var reloj = Stopwatch.StartNew();
        // The FiveM folder under LocalApplicationData is a candidate from the start. RaizFiveM
        // then also looks for FiveM.app beneath it.
        var cand = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM") };
        void De(string texto)
        {
            if (texto == null) return;
            // Pulls every drive-letter path out of a registry string, so command lines such as
            // "C:\...\FiveM.exe" "%1" still give a path. A match stops at a quote, a pipe or a
            // wildcard character, and trailing commas and semicolons are trimmed off.
            foreach (Match m in Regex.Matches(texto, @"[A-Za-z]:\\[^""|<>*?\r\n]+"))
                cand.Add(m.Value.Trim().TrimEnd(',', ';'));
        }
        try
        {
            // Los nombres habituales en las raíces de los discos.
            foreach (var disco in Discos())
                foreach (var carpeta in new[] { "FiveM", @"Games\FiveM", @"Juegos\FiveM", @"Program Files\FiveM", @"Program Files (x86)\FiveM", @"FiveM\FiveM" })
                    cand.Add(Path.Combine(disco, carpeta));
        }
        catch (Exception) { }
        try
        {
            // Lo que CitizenFX deja en el registro.
            using (var app = Registry.CurrentUser.OpenSubKey(@"Software\CitizenFX"))
                if (app != null)
                    foreach (var n in app.GetValueNames())
                        De(app.GetValue(n) as string);
            using (var k = Registry.ClassesRoot.OpenSubKey(@"fivem\shell\open\command"))
                De(k?.GetValue("") as string);
            foreach (var raiz in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (var clave = raiz.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                foreach (var sub in clave?.GetSubKeyNames() ?? Array.Empty<string>())
                using (var fivem = clave.OpenSubKey(sub))
                    if ((fivem?.GetValue("DisplayName") as string)?.Contains("FiveM", StringComparison.OrdinalIgnoreCase) ?? false)
                        foreach (var v in new[] { "InstallLocation", "DisplayIcon", "UninstallString" })
                            De(fivem.GetValue(v) as string);
        }
        catch (Exception) { }
        // Accesos directos (escritorio y menú Inicio) y FiveM ya en marcha.
        foreach (var a in Accesos("FiveM"))
        {
            // The time limit is checked between shortcuts. A single slow recursive folder scan
            // inside Accesos is not interrupted.
            if (reloj.ElapsedMilliseconds > topeMs) break;
            cand.Add(a);
        }
        try
        {
            foreach (var p in Process.GetProcesses().Where(p => p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)))
                try { cand.Add(p.MainModule?.FileName); } catch (Exception) { }
        }
        catch (Exception) { }
        var encontradas = new List<string>();
        // RaizFiveM climbs from each candidate, so an executable path inside FiveM.app and the
        // FiveM folder above it both resolve to the same root. The Contains check keeps that root
        // only once.
        foreach (var c in cand.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (reloj.ElapsedMilliseconds > topeMs) break;
            try
            {
                var raiz = RaizFiveM(c);
                if (raiz != null && !encontradas.Contains(raiz, StringComparer.OrdinalIgnoreCase)) encontradas.Add(raiz);
            }
            catch (Exception) { }
        }
        return encontradas;
    }

    /// <summary>Los accesos directos del escritorio y del menú Inicio cuyo
    /// nombre contiene la palabra, con su destino real.</summary>
    static IEnumerable<string> Accesos(string nombre)
    {
        foreach (var raiz in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms }.Select(Environment.GetFolderPath).Where(Directory.Exists))
        {
            string[] lnks;
            try { lnks = Directory.GetFiles(raiz, "*.lnk", SearchOption.AllDirectories); }
            catch (Exception) { continue; }
            foreach (var lnk in lnks.Where(f => Path.GetFileName(f).Contains(nombre, StringComparison.OrdinalIgnoreCase)))
            {
                var destino = Instalada.DestinoAcceso(lnk);
                if (destino != null) yield return destino;
            }
        }
    }

    /// <summary>El GTA V que indica el IVPath del CitizenFX.ini de FiveM, si
    /// existe.</summary>
    public static string GtaDeFiveM(string fivemApp)
    {
        var ini = Path.Combine(fivemApp, "CitizenFX.ini");
        if (!File.Exists(ini)) return null;
        var linea = File.ReadAllLines(ini).FirstOrDefault(x => x.TrimStart().StartsWith("IVPath=", StringComparison.OrdinalIgnoreCase));
        // Split with a limit of 2 keeps any later '=' inside the path. A missing IVPath line gives
        // null, and EsGta turns that into null.
        var gta = linea?.Split('=', 2)[1].Trim().TrimEnd('\\');
        return EsGta(gta) ? gta : null;
    }

    /// <summary>El juego o FiveM abiertos ahora mismo: instalar a mitad rompe
    /// archivos en uso y el mod no arranca.</summary>
    public static string JuegoAbierto()
    {
        // Only process names are read, never modules. FiveM is reported ahead of GTA V only when
        // its process comes first in the list, since any FiveM* name maps to "FiveM" and every
        // other match maps to "GTA V".
        // A process that ends while the list is read has no name any more: it is skipped.
        var p = Process.GetProcesses().Select(x => { try { return x.ProcessName; } catch (InvalidOperationException) { return ""; } })
            .FirstOrDefault(n => n.StartsWith("GTA5", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase) || n.Equals("PlayGTAV", StringComparison.OrdinalIgnoreCase));
        return p == null ? null : (p.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase) ? "FiveM" : "GTA V");
    }

    static IEnumerable<string> Arriba(string d, int n)
    {
        // Yields d itself first, then up to n parent folders, so n = 4 tests at most 5 folders; it
        // stops early at the drive root, where Path.GetDirectoryName returns null.
        for (var i = 0; i <= n && d != null; i++, d = Path.GetDirectoryName(d))
            yield return d;
    }

    /// <summary>La carpeta elegida, venga como venga la ruta (entrecomillada,
    /// con \ final o sin él, con espacios de más o un acceso .lnk).</summary>
    static string Carpeta(string elegido)
    {
        if (string.IsNullOrWhiteSpace(elegido)) return null;
        elegido = elegido.Trim().Trim('"');
        // A .lnk is swapped for its target when the target can be read. Otherwise the .lnk path
        // stays, and the next check turns it into its own folder.
        if (elegido.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(elegido))
            elegido = Instalada.DestinoAcceso(elegido) ?? elegido;
        // A file given directly (for example GTA5.exe) stands for the folder that contains it.
        if (File.Exists(elegido))
            return Path.GetDirectoryName(Path.GetFullPath(elegido));
        return Directory.Exists(elegido) ? Path.GetFullPath(elegido).TrimEnd('\\') : null;
    }
}
