using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace NorroVex;

/// <summary>
/// Where the app lives once it's installed: its own folder, with shortcuts and an entry in Installed Apps so you can uninstall it.
/// </summary>
public static class Instalada
{
    public const string Editor = "NorroVex";

    private static string? Env(string n) => Environment.GetEnvironmentVariable(n) is { Length: > 0 } v ? v : null;

    /// <summary>The folder where NorroVex lives.</summary>
    public static string Carpeta
    {
        get
        {
            // An environment variable takes precedence over the configured folder; both being
            // unset or empty fall back to PorDefecto.
            string forzada = Env("DALTAVO_PROGRAMAS") ?? Datos.Config.CarpetaApp ?? "";
            return forzada.Length > 0 ? forzada : PorDefecto;
        }
    }

    public static string PorDefecto =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "NorroVex");

    public static string Dentro(string elegida)
    {
        // A path that already ends in a NorroVex folder is used as is, so choosing
        // C:\Apps\NorroVex doesn't become C:\Apps\NorroVex\NorroVex; the name check ignores case.
        return Path.GetFileName(Path.GetFullPath(elegida).TrimEnd('\\')).Equals("NorroVex", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFullPath(elegida).TrimEnd('\\')
            : Path.Combine(Path.GetFullPath(elegida), "NorroVex");
    }

    public static string Exe => Path.Combine(Carpeta, "NorroVex.exe");

    private static string Escritorio =>
        Env("DALTAVO_ESCRITORIO") ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    private static string Inicio =>
        Env("DALTAVO_INICIO") ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    public static string Clave => Env("DALTAVO_DESINSTALAR_CLAVE")
        ?? @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NorroVex";

    public static string AccesoEscritorio => Path.Combine(Escritorio, "NorroVex.lnk");
    public static string AccesoInicio => Path.Combine(Inicio, "NorroVex.lnk");

    private static bool Igual(string? a, string? b)
    {
        // Both paths are made full, trailing backslashes are trimmed and case is ignored, so C:\x\
        // and c:\X match; a null on either side is never equal.
        return a != null && b != null && string.Equals(
            Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Is this copy the installed one itself?</summary>
    public static bool EsLaInstalada(string exe) => Igual(exe, Exe);

    public static bool Hay => File.Exists(Exe);

    public static Version VersionInstalada
    {
        get
        {
            try
            {
                FileVersionInfo i = FileVersionInfo.GetVersionInfo(Exe);
                return new Version(i.FileMajorPart, i.FileMinorPart, i.FileBuildPart);
            }
            catch (Exception)
            {
                // A missing or unreadable exe reads as 0.0.0, lower than any real version.
                return new Version(0, 0, 0);
            }
        }
    }

    private static string Huella(string f)
    {
        using FileStream s = File.OpenRead(f);
        return Convert.ToHexString(SHA256.HashData(s));
    }

    // ---- installing ----

    /// <summary>
    /// Copies the <em>.exe</em> where it lives: it writes it to a <em>.nuevo</em> first, deletes the old one and moves the new one
    /// into its place. Then it creates the shortcuts and the entry in Installed Apps.
    /// </summary>
    public static void Instalar(string desde)
    {
        Directory.CreateDirectory(Carpeta);
        // Running from the installed exe itself, copying onto it would fail on the locked file, so
        // only the shortcuts and registry are refreshed.
        if (!Igual(desde, Exe))
        {
            // Writing to .nuevo first means a failed copy never leaves Exe deleted; only the
            // delete and move after it can leave the folder without the exe.
            string nuevo = Exe + ".nuevo";
            File.Copy(desde, nuevo, true);
            if (File.Exists(Exe))
            {
                File.Delete(Exe);
            }
            File.Move(nuevo, Exe);
        }
        Accesos();
        Registrar();
        if (Datos.Config.Protocolo == true)
        {
            Protocolo.Registrar(Exe);
        }
        Datos.Registrar("Instalé la app en " + Carpeta + " (accesos en el Escritorio y el menú Inicio; se desinstala desde Configuración > Aplicaciones).");
    }

    /// <summary>
    /// Makes sure the entry in Installed Apps matches this version, since the <em>.exe</em> changes from one version to the next.
    /// </summary>
    public static void AlDia()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Clave, true);
            if (key == null)
            {
                return;
            }
            // Registrar runs again only when the stored version differs from the running one, and
            // only if the key already exists, so AlDia never creates the entry for a copy that
            // isn't installed.
            if ((key.GetValue("DisplayVersion") as string) != Actualizador.Actual.ToString())
            {
                Registrar();
            }
        }
        catch (Exception)
        {
            // It's only for Installed Apps, so just leave it like that. I run even when that's broken.
        }
    }

    private static void Registrar()
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(Clave)!;
        key.SetValue("DisplayName", Editor);
        key.SetValue("DisplayIcon", $"\"{Exe}\",0");
        key.SetValue("DisplayVersion", Actualizador.Actual.ToString());
        key.SetValue("Publisher", Editor);
        key.SetValue("InstallLocation", Carpeta);
        key.SetValue("UninstallString", $"\"{Exe}\" --desinstalar");
        key.SetValue("URLInfoAbout", Cuenta.Web);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Size is given in KB as Installed Apps expects, e.g. a 5,242,880 byte exe gives 5120.
        // FileInfo throws if Exe is missing, which Instalar rules out by copying first.
        key.SetValue("EstimatedSize", (int)(new FileInfo(Exe).Length / 1024), RegistryValueKind.DWord);
        // InstallDate is kept from the first install, so refreshing the entry doesn't reset it.
        if (key.GetValue("InstallDate") == null)
        {
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }
    }

    private static void Accesos()
    {
        foreach (string lnk in new[] { AccesoEscritorio, AccesoInicio })
        {
            CrearAcceso(lnk, Exe, "NorroVex: instala mods de GTA V y FiveM");
        }
    }

    /// <summary>Creates a .lnk that opens the <paramref name="destino">destino</paramref> (through COM, .NET has nothing for it).</summary>
    internal static void CrearAcceso(string lnk, string destino, string? descripcion = null)
    {
        if (Ventana.EnMono) return; // Mono has no Windows Shell to make .lnk shortcuts with
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
        IShellLinkW link = (IShellLinkW)new ShellLink();
        link.SetPath(destino);
        link.SetWorkingDirectory(Path.GetDirectoryName(destino)!);
        link.SetIconLocation(destino, 0);
        if (descripcion != null)
        {
            link.SetDescription(descripcion);
        }
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
        // The COM object is released right away instead of waiting for the finalizer; if Save
        // throws it is not released here.
        Marshal.FinalReleaseComObject(link);
    }

    /// <summary>
    /// The path a .lnk points at. <em>null</em> if it doesn't point at anything or it can't read it.
    /// </summary>
    public static string? DestinoAcceso(string lnk)
    {
        if (Ventana.EnMono) return null;
        try
        {
            IShellLinkW link = (IShellLinkW)new ShellLink();
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnk, 0);
            // 520 characters is room for a path of the classic 260-character limit twice over; an
            // empty result is returned as null.
            var sb = new System.Text.StringBuilder(520);
            link.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
            Marshal.FinalReleaseComObject(link);
            return sb.Length > 0 ? sb.ToString() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---- uninstalling ----

    /// <summary>
    /// Uninstalls. I restore the game before deleting the copies (if I don't restore it, the mods are left behind in it).
    /// Returns the messages to show.
    /// </summary>
    public static string Desinstalar(bool restaurar, bool borrarDatos)
    {
        var msgs = new List<string>();
        if (restaurar)
        {
            try
            {
                msgs.Add(Instalador.RestaurarTodo());
            }
            catch (Aviso ex)
            {
                msgs.Add("No pude restaurar el juego: " + ex.Message + " (lo puedes restaurar después con la app, o borrar la carpeta mods).");
            }
        }

        foreach (string lnk in new[] { AccesoEscritorio, AccesoInicio })
        {
            try
            {
                if (File.Exists(lnk))
                {
                    File.Delete(lnk);
                }
            }
            catch (Exception)
            {
                // A shortcut left behind is not a problem.
            }
        }

        // If the link protocol points at me I take it off, if another app took it I leave it alone.
        Registry.CurrentUser.DeleteSubKeyTree(Clave, false);
        string? prot;
        using (var k = Registry.CurrentUser.OpenSubKey(Protocolo.Clave + @"\shell\open\command")) prot = k?.GetValue("") as string;
        // The protocol is removed only when its open command mentions this Exe, so a registration
        // owned by another app survives.
        if (prot != null && prot.Contains(Exe, StringComparison.OrdinalIgnoreCase))
        {
            Protocolo.Quitar();
        }

        if (borrarDatos)
        {
            try
            {
                Directory.Delete(Datos.Carpeta, true);
                msgs.Add("Borré tus datos y las copias.");
            }
            catch (Exception ex)
            {
                msgs.Add("No pude borrar todos tus datos: " + ex.Message);
            }
        }
        else
        {
            Datos.Registrar("Desinstalé la app (tus datos y las copias de los originales quedan en " + Datos.Carpeta + ").");
            msgs.Add("Tus datos y las copias de los originales quedan en " + Datos.Carpeta + ".");
        }

        BorrarCarpeta();
        // Empty messages are skipped, for example when restoring returns "".
        return string.Join("\n", msgs.Where(x => x != ""));
    }

    private static void BorrarCarpeta()
    {
        if (!Directory.Exists(Carpeta))
        {
            return;
        }
        // If I'm on the installed copy I can't delete myself on Windows, I finish by waiting for the process to die;
        // Unix doesn't lock a running exe, so under Mono the folder is deleted right away.
        if (Ventana.EnMono || !Igual(Path.GetDirectoryName(Environment.ProcessPath), Carpeta))
        {
            // Up to 10 tries 300 ms apart, about 3 seconds, for files that are briefly locked;
            // after that it falls through to the console cleanup.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    Directory.Delete(Carpeta, true);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Thread.Sleep(300);
                }
            }
        }
        // A bit after the app closes I clear it out with the console.
        string carpeta = Carpeta;
        // A quote, percent sign or line break in the path would change the cmd command line built
        // below, so in that case the folder is left in place.
        if (carpeta.IndexOfAny(new[] { '"', '%', '\r', '\n' }) >= 0)
        {
            return;
        }
        // The path is quoted and cmd only runs after the ping gives this process about three
        // seconds to exit, so rmdir can remove the folder holding the running exe.
        var limpia = new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"{carpeta}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        Process.Start(limpia);
    }

    // ---- opening the installed copy and cleaning up the loose one ----

    /// <summary>Opens the installed copy, handing it the same arguments, with <em>--actualizada</em> telling it the installed one was freshened.</summary>
    public static void Abrir(IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(Exe) { UseShellExecute = false, WorkingDirectory = Carpeta };
        // Any --actualizada already present is dropped so the installed copy gets it exactly once,
        // added last.
        foreach (string a in args.Where(a => a != "--actualizada"))
        {
            start.ArgumentList.Add(a);
        }
        start.ArgumentList.Add("--actualizada");
        Process.Start(start);
    }

    /// <summary>
    /// Removes the loose copy I launched from now that I'm installed: only if it is the exact copy of what is installed, with
    /// its same hash. A different file stays where it is.
    /// </summary>
    public static void QuitarSuelta(string suelta)
    {
        try
        {
            // Only an existing .exe that isn't the installed path itself is considered, so an
            // empty argument or the installed copy is never deleted.
            if (string.IsNullOrEmpty(suelta) || EsLaInstalada(suelta) || !File.Exists(suelta)
                || !suelta.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // 20 tries 250 ms apart gives the exiting copy about 5 seconds to release its file.
            for (int intento = 0; intento < 20; intento++)
            {
                try
                {
                    // Both hashes are recomputed on each try; an IOException or a denied access
                    // while reading or deleting means the old process still holds the file, and
                    // any other exception stops at the outer catch.
                    if (Huella(suelta) != Huella(Exe))
                    {
                        return; // It's a different thing: somebody else's, I don't touch it.
                    }
                    File.Delete(suelta);
                    Datos.Registrar("Saqué la copia suelta de la app (" + suelta + "): ahora está instalada.");
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Thread.Sleep(250); // the previous one is dying; when it finishes it lets go of the file and I delete it
                }
            }
        }
        catch (Exception)
        {
            // if it can't be removed, the loose copy just stays
        }
    }

    // ---- the Shell shortcuts (there's no .NET for that) ----

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder f, int n, IntPtr fd, int fl);
        void GetIDList(out IntPtr p);
        void SetIDList(IntPtr p);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder s, int n);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string s);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder s, int n);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string s);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder s, int n);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string s);
        void GetHotkey(out short h);
        void SetHotkey(short h);
        void GetShowCmd(out int c);
        void SetShowCmd(int c);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder s, int n, out int i);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string s, int i);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string s, int r);
        void Resolve(IntPtr h, int f);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string s);
    }
}
