// Compat48.cs — the shared compat file: .NET 5+ APIs the program uses that neither net48 nor
// Polyfill 11.4.5 supply. C# 14 extension members (LangVersion latest on the .NET 10 SDK).
// Lives in namespace NorroVex on purpose: extension lookup searches the call site's namespace
// before the global `using Polyfills;`, so Split below wins over Polyfill's Split overloads.
#if NETFRAMEWORK
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    /// <summary>.NET Core 3.0+ enum; same member order/values as the real one.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace NorroVex
{
    internal static class Compat48
    {
        // Application.SetHighDpiMode. net48 reads DPI awareness from app.config /
        // app.manifest instead; under Mono there is nothing to do.
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        // FolderBrowserDialog.UseDescriptionForTitle: the net48 dialog has no
        // title to set; the Description is still shown in the dialog body.
        extension(FolderBrowserDialog d)
        {
            public bool UseDescriptionForTitle { get => false; set { } }
        }

        // TextBox.PlaceholderText: EM_SETCUEBANNER on Windows, no-op elsewhere (Mono).
        extension(TextBox tb)
        {
            public string PlaceholderText
            {
                get => "";
                set
                {
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                    void Cue() => SendMessage(tb.Handle, 0x1501 /*EM_SETCUEBANNER*/, (IntPtr)1, value);
                    if (tb.IsHandleCreated) Cue(); else tb.HandleCreated += (_, _) => Cue();
                }
            }
        }
        [DllImport("user32", CharSet = CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        // ControlCollection.AddRange is `params` only since .NET 7.
        public static void AddRange(this Control.ControlCollection c, params Control[] controls) => c.AddRange(controls);

        // TimeSpan.TotalMicroseconds (.NET 7).
        extension(TimeSpan t)
        {
            public double TotalMicroseconds => (double)t.Ticks / 10;
        }

        // Array.Fill (.NET Core 2.0).
        extension(Array)
        {
            public static void Fill<T>(T[] array, T value) { for (int i = 0; i < array.Length; i++) array[i] = value; }
        }

        // PipeOptions.CurrentUserOnly (.NET Core 2.1). net48 rejects unknown flags,
        // so it maps to None: the pipe is no longer limited to the current user.
        extension(PipeOptions)
        {
            public static PipeOptions CurrentUserOnly => PipeOptions.None;
        }

        // StringSplitOptions.TrimEntries (.NET 5). net48's Split throws on the flag value 2, and
        // Polyfill's Split(char, options) passes it straight through, so Split(char, options)
        // is redefined here (found before Polyfill's) and does the trimming itself.
        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }
        public static string[] Split(this string s, char separator, StringSplitOptions options = StringSplitOptions.None)
        {
            if (((int)options & 2) == 0) return s.Split(new[] { separator }, options);
            var parts = s.Split(new[] { separator }, StringSplitOptions.None).Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        // ── Mono runtime (compiles either way; changes behaviour only under Mono) ──
        // Polyfill's Environment.ProcessPath is Process.MainModule.FileName, which under Mono is the
        // host (/usr/bin/mono-sgen), not NorroVex.exe; the app installs, registers and self-updates
        // that path.
        // Declared in NorroVex, so it is found before Polyfill's.
        extension(Environment)
        {
            public static string ProcessPath => Ventana.EnMono
                ? System.Reflection.Assembly.GetEntryAssembly()?.Location
                : System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }
    }
}
#endif
