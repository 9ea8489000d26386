/*
 * Holds the program's palette, its fonts and some small drawing helpers. The static constructor
 * loads every embedded .ttf resource into both GDI+ and GDI. It then picks each font family from
 * an ordered list of names, falling back to installed fonts and finally to a generic sans serif.
 * The font factories and Px turn design sizes into pixels through the shared Escala factor, which
 * Escalado reads and changes.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;

namespace NorroVex
{
    public static class Tema
    {
        public static readonly Color Fondo = C(0x09090B), Panel = C(0x111114), Tarjeta = C(0x16161A), TarjetaSobre = C(0x1D1D22),
            Borde = C(0x26262B), BordeFuerte = C(0x3F3F46), Rojo = C(0xE5141A), RojoSobre = C(0xFF2A30), RojoClaro = C(0xFF4046),
            RojoFondo = C(0x2A0B0E), Texto = C(0xF4F4F5), Gris = C(0xA1A1AA), GrisOscuro = C(0x71717A);
        /// <summary>Bien/elegido, aviso y cuidado (la misma escala de colores que la web).</summary>
        public static readonly Color Verde = C(0x22C55E), Amarillo = C(0xFBBF24), Naranja = C(0xF97316);

        /// <summary>
        /// Splits 0xRRGGBB into its three bytes with full opacity, e.g. 0xE5141A gives 229, 20, 26.
        /// </summary>
        static Color C(int rgb) => Color.FromArgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);

        [DllImport("gdi32.dll")] static extern IntPtr AddFontMemResourceEx(IntPtr pb, uint cb, IntPtr pdv, ref uint pcFonts);

        /// <summary>
        /// Keeps the embedded fonts for GDI+. Familia searches it before the installed families.
        /// </summary>
        static readonly PrivateFontCollection propias = new PrivateFontCollection();

        static Tema()
        {
            var a = Assembly.GetExecutingAssembly();
            // Each font's bytes are copied into unmanaged memory and registered with the private
            // collection for GDI+. They are also registered with GDI through AddFontMemResourceEx,
            // so text drawn with TextRenderer can use them too.
            foreach (var n in a.GetManifestResourceNames().Where(n => n.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)))
                using (var f = a.GetManifestResourceStream(n))
                {
                    var bytes = new byte[f.Length];
                    f.ReadExactly(bytes);
                    var p = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, p, bytes.Length);
                    propias.AddMemoryFont(p, bytes.Length);
                    uint c = 0;
                    try { AddFontMemResourceEx(p, (uint)bytes.Length, IntPtr.Zero, ref c); } catch (EntryPointNotFoundException) { } // Mono: gdi32 -> libgdiplus
                }
            cond = Familia(new[] { "Barlow Condensed", "Bahnschrift SemiBold Condensed", "Bahnschrift Condensed", "Segoe UI Semibold" });
            condFina = Familia(new[] { "Barlow Condensed SemiBold", "Barlow Condensed Medium", "Bahnschrift SemiBold Condensed", "Segoe UI Semibold" });
            letra = Familia(new[] { "Barlow", "Segoe UI" });
            letraMedia = Familia(new[] { "Barlow Medium", "Segoe UI Semibold" });
        }

        /// <summary>
        /// Tries each name in order, checking the embedded fonts before the installed ones. If none
        /// matches, it returns the generic sans serif.
        /// </summary>
        static FontFamily Familia(string[] nombres)
        {
            foreach (var n in nombres)
                if (propias.Families.FirstOrDefault(x => x.Name == n) is FontFamily p) return p;
                else if (FontFamily.Families.FirstOrDefault(x => x.Name == n) is { } o) return o;
            return FontFamily.GenericSansSerif;
        }

        static readonly FontFamily cond, condFina, letra, letraMedia;
        /// <summary>
        /// True only when the first condensed family resolved to Barlow Condensed, whether embedded
        /// or installed.
        /// </summary>
        public static bool ConBarlow => cond.Name == "Barlow Condensed";
        public static Font Cond(float pt, bool fuerte = true)
        {
            var f = fuerte ? cond : condFina;
            // Bold is used only with Barlow Condensed, and only if that family has a bold style.
            // Points become pixels at 96 DPI times Escala, e.g. 10.5 pt at 1.5 gives 21 px.
            var estilo = f.Name == "Barlow Condensed" && f.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
            return new Font(f, pt * 96f / 72f * Escala, estilo, GraphicsUnit.Pixel);
        }
        /// <summary>Escala de la interfaz. La pone el programa al arrancar y al cambiar de monitor,
        /// por el DPI del monitor.</summary>
        public static float Escala = 1f;
        /// <summary>
        /// Uses the same point-to-pixel conversion as Cond, always in regular style. The media flag
        /// picks the medium family.
        /// </summary>
        public static Font Letra(float pt, bool media = false) => new Font(media ? letraMedia : letra, pt * 96f / 72f * Escala, FontStyle.Regular, GraphicsUnit.Pixel);

        /// <summary>Una medida de diseño (px a 96 DPI), escalada a la actual.</summary>
        public static int Px(float n) => (int)Math.Round(n * Escala);

        public static void Rombo(Graphics g, float cx, float cy, float r, Color c)
        {
            using var b = new SolidBrush(c);
            // Draws a diamond with half-diagonal r centred on (cx, cy), with vertices at the top,
            // right, bottom and left.
            g.FillPolygon(b, new[] { new PointF(cx, cy - r), new PointF(cx + r, cy), new PointF(cx, cy + r), new PointF(cx - r, cy) });
        }

        static Image logo;
        /// <summary>
        /// Loaded from the embedded resource on first use and cached afterwards.
        /// </summary>
        public static Image Logo => logo ??= Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"));
        static Icon icono;
        public static Icon Icono => icono ??= new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("icono.ico"));

        /// <summary>Texto con GDI — más nítido que GDI+ sobre fondos pintados a mano.</summary>
        public static void PintarTexto(Graphics g, string t, Font f, Rectangle r, Color c, TextFormatFlags extra = 0) =>
            TextRenderer.DrawText(g, t, f, r, c, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | extra);

        [DllImport("uxtheme", CharSet = CharSet.Unicode)] public static extern int SetWindowTheme(IntPtr h, string app, string id);
        /// <summary>
        /// Ventana uses this to ask DWM for rounded corners.
        /// </summary>
        [DllImport("dwmapi")] public static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        /// <summary>Estilo oscuro para controles nativos. Se aplica cuando el control ya existe.</summary>
        public static void Oscuro(Control c, string tema = "DarkMode_Explorer") =>
            c.HandleCreated += (_, _) => { try { SetWindowTheme(c.Handle, tema, null); } catch (DllNotFoundException) { } }; // no uxtheme under Mono

        /// <summary>El fondo real de donde está el control: subimos por los padres hasta uno opaco.</summary>
        public static Color FondoDe(Control c)
        {
            // Starts at the parent and skips any colour that is not fully opaque. The control's
            // own colour is never checked, and with no opaque ancestor it returns Fondo.
            for (Control p = c.Parent; p is not null; p = p.Parent)
                if (p.BackColor.A == 255) return p.BackColor;
            return Fondo;
        }
    }
}
