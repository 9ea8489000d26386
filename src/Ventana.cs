using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorroVex
{
    /// <summary>Ventana sin marco del programa: barra propia sobre fondo negro y borde fino.
    /// Los cambios de tamaño usan WM_NCHITTEST.</summary>
    public class Ventana : Form
    {
        /// <summary>
        /// Whether the window can be resized, maximized and minimized. When false, Escape closes
        /// it.
        /// </summary>
        protected readonly bool libre;
        const int WM_NCHITTEST = 0x0084, WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 2;
        Form velo;
        [DllImport("user32")] static extern bool ReleaseCapture();
        [DllImport("user32")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        /// <summary>El área a la que encajar una ventana: por defecto la de trabajo de su pantalla.</summary>
        public static Func<Control, Rectangle> Area = c => Screen.FromControl(c).WorkingArea;

        public Panel Barra { get; }
        public Panel Cuerpo { get; }
        public Panel Linea { get; } = new() { Dock = DockStyle.Bottom, Height = 1, BackColor = Tema.Borde };

        /// <summary>altoBarra: alto de la barra de título.</summary>
        public Ventana(string titulo, bool libre, int altoBarra = 44)
        {
            this.libre = libre;
            Text = titulo;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Tema.Fondo;
            ForeColor = Tema.Texto;
            Font = Tema.Letra(10.5f);
            Padding = new Padding(1); // borde del contenido

            DoubleBuffered = true;

            Icon = Tema.Icono;
            KeyPreview = true;

            Cuerpo = new() { Dock = DockStyle.Fill, BackColor = Tema.Fondo };
            Barra = new() { Dock = DockStyle.Top, Height = altoBarra, BackColor = Tema.Fondo };
            Barra.Paint += (_, e) => PintarBarra(e.Graphics);
            // La ventana se arrastra cogiéndola por la barra; doble clic la maximiza o la restaura.
            Barra.MouseDown += (_, e) =>
            {
                // Hands the drag to the system as if the press were on a native caption. The
                // second click of a double click is skipped so DoubleClick still fires.
                if (e.Button == MouseButtons.Left && e.Clicks == 1 && !EnMono) { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); }
            };
            Barra.DoubleClick += (_, _) => { if (libre) WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; };
            var extremos = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, WrapContents = false,
                BackColor = Color.Transparent, Margin = new Padding(0), Padding = new Padding(0)
            };
            if (libre)
            {
                extremos.Controls.Add(new BotonVentana("min", () => WindowState = FormWindowState.Minimized, altoBarra));
                extremos.Controls.Add(new BotonVentana("max", () => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized, altoBarra));
            }
            // Close is added last, so in the right-docked flow panel it ends up as the rightmost
            // button.
            extremos.Controls.Add(new BotonVentana("cerrar", Close, altoBarra));
            Barra.Controls.Add(extremos);
            Barra.Controls.Add(Linea);

            Controls.Add(Cuerpo);
            // Barra is added after Cuerpo so that docking gives the top strip to the bar and fills
            // the rest with the body.
            Controls.Add(Barra);

            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && !libre) Close(); };
        }

        /// <summary>Fracción del área de trabajo que ocupa como mínimo al abrirse.
        /// Solo ventanas libres que se abren en estado normal.</summary>
        public float Parte { get; set; }

        /// <summary>Acota tamaño y posición al área de trabajo. Maximizada no se toca.</summary>
        public void Encajar()
        {
            if (WindowState == FormWindowState.Maximized) return;
            var wa = Area(this);
            // The minimum size is lowered to fit the working area first; otherwise the size clamp
            // below could not go under it.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, wa.Width), Math.Min(MinimumSize.Height, wa.Height));
            int w = Math.Min(Width, wa.Width), h = Math.Min(Height, wa.Height);
            if (w != Width || h != Height) Size = new Size(w, h);
            // A left edge at or below -5000 is skipped, so a window parked far off screen is not
            // pulled back into view.
            if (Left > -5000) Location = new Point(Math.Clamp(Left, wa.Left, Math.Max(wa.Left, wa.Right - Width)),
                                                   Math.Clamp(Top, wa.Top, Math.Max(wa.Top, wa.Bottom - Height)));
        }

        /// <summary>Cuerpo con scroll vertical y pie fijo abajo: así el botón de guardar nunca se sale de la ventana.
        /// Llama a esto antes de añadir más controles al cuerpo.</summary>
        public void Armar(Control contenido, Control pie)
        {
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Tema.Fondo };
            contenido.Dock = DockStyle.Top;
            scroll.Controls.Add(contenido);
            if (pie != null)
            {
                pie.Dock = DockStyle.Bottom;
                pie.BackColor = Tema.Fondo;
                Cuerpo.Controls.Add(pie);
            }
            Cuerpo.Controls.Add(scroll);
            scroll.BringToFront();
            // The height is set from the content's preferred size, then clamped to the screen; if
            // it does not fit, the scroll panel takes over.
            Shown += (_, _) => { Height = Barra.Height + contenido.PreferredSize.Height + (pie?.Height ?? 0) + 4; Encajar(); }; // solo para que quepa; si no, el scroll
        }

        /// <summary>La ventana tiene dueño: se abre como diálogo sobre otra.</summary>
        public bool EsDialogo => Owner != null;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Mono disables the other forms while a dialog runs, and a disabled form ignores Close.
            if (EnMono) velo?.Dispose(); else velo?.Close();
            velo = null;
        }
        protected override void OnLoad(EventArgs e)
        {
            // It only acts as a dialog, with the overlay and without min or max, when the owner is
            // visible and not minimized.
            if (Owner is { Visible: true, WindowState: not FormWindowState.Minimized } duenio)
            {
                // Under Mono, changing it once the handle exists recreates the window and leaves the first one behind.
                if (!EnMono) ShowInTaskbar = false; // el diálogo no aparece en la barra de tareas
                foreach (var fp in Barra.Controls.OfType<FlowLayoutPanel>())
                    foreach (var bv in fp.Controls.OfType<BotonVentana>().Where(b => b.AccessibleName != "Cerrar").ToList())
                        bv.Visible = false;
                Linea.Visible = false;
                velo = new Form // sin marco y negro semitransparente sobre el dueño
                {
                    FormBorderStyle = FormBorderStyle.None, BackColor = Color.Black, Text = "",
                    Opacity = 0.6, ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual, Bounds = duenio.Bounds
                };
                // The overlay is owned by the owner form, so it stays above the owner and below
                // this dialog.
                velo.Show(duenio);
                velo.Click += (_, _) => Activate(); // un clic en el velo devuelve el foco al diálogo
            }
            Escalado.Aplicar(this);

            // El DPI del monitor donde cae la ventana manda sobre el de arranque.
            float d = Escalado.Forzada > 0 ? Escalado.Forzada : Dpi() / 96f;
            // When the window opens on a monitor whose DPI differs from the current scale, every
            // open window is rescaled.
            if (Math.Abs(d - Tema.Escala) > 0.01f) Escalado.Cambiar(d);

            base.OnLoad(e);
            if (libre && Parte > 0 && WindowState == FormWindowState.Normal)
            {
                var wa = Area(this);
                // Height gets 6 extra points of the fraction, capped at the full area. For
                // example, Parte 0.7 on a 1000 px tall area gives at least 760 px.
                int w = Math.Max(Width, (int)(wa.Width * Parte)), h = Math.Max(Height, (int)(wa.Height * Math.Min(1, Parte + 0.06f)));
                if (w != Width || h != Height)
                {
                    Size = new Size(w, h);
                    if (StartPosition is FormStartPosition.CenterScreen or FormStartPosition.CenterParent && Left > -5000)
                        Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
                }
            }
            Encajar();
        }

        /// <summary>Al cambiar de monitor se pasa a la escala del nuevo.</summary>
        // Mono 6.8 WinForms has neither DpiChangedEventArgs/OnDpiChanged nor Control.DeviceDpi: an
        // override naming DpiChangedEventArgs makes the whole type fail to load there. The program's other Mono mends read it too.
        internal static readonly bool EnMono = Type.GetType("Mono.Runtime") != null;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        int DpiNet() => DeviceDpi;                      // only JIT-compiled when called, i.e. never under Mono
        int Dpi() => EnMono ? 96 : DpiNet();
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        /// <summary>Al cambiar de monitor se pasa a la escala del nuevo (WM_DPICHANGED, antes OnDpiChanged).</summary>
        void AlCambiarDpi(int dpiNuevo, RECT sugerido)
        {
            Escalado.Aplicar(this);
            if (Escalado.Forzada <= 0) Escalado.Cambiar(dpiNuevo / 96f);
            if (WindowState == FormWindowState.Normal) Location = new Point(sugerido.Left, sugerido.Top);
            Encajar();
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (EnMono && velo != null) BringToFront(); // Mono leaves the overlay, made after the dialog's window, above it
            Encajar();
        }
        /// <summary>Pinta el logo y el título en la barra.</summary>
        protected virtual void PintarBarra(Graphics g)
        {
            if (EsDialogo) return;
            g.SmoothingMode = SmoothingMode.AntiAlias; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            int alto = Barra.Height;
            // The logo is 18 design pixels shorter than the bar, and then centered vertically.
            int lado = alto - Tema.Px(18);
            g.DrawImage(Tema.Logo, Tema.Px(14), (alto - lado) / 2, lado, lado);
            using var f = Tema.Cond(10.5f, false);
            Tema.PintarTexto(g, Text.ToUpperInvariant(), f, new Rectangle(Tema.Px(22) + lado, 0, Barra.Width - Tema.Px(200), alto), Tema.Gris);
        }

        /// <summary>Sombra de ventana, menú de sistema y botón de minimizar en la barra de tareas;
        /// con dueño se quita WS_EX_APPWINDOW.</summary>
        protected override CreateParams CreateParams
        {
            // Adds the drop shadow class style, plus the system menu and minimize styles. An owned
            // window loses the application-window flag and stays off the taskbar.
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; cp.Style |= 0x000A0000; if (Owner is not null) { cp.ExStyle &= ~0x00040000; } return cp; }
        }

        /// <summary>Esquinas redondeadas donde el sistema lo permite.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int esquina = 2; // DWMWCP_ROUND, Windows 11; en otros sistemas se ignora
            try { Tema.DwmSetWindowAttribute(Handle, 33, ref esquina, 4); } catch { }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The 1 px border drawn here sits over the Padding(1) set in the constructor. When
            // maximized it is painted in the background colour.
            using (var p = new Pen(WindowState == FormWindowState.Maximized ? Tema.Fondo : Tema.BordeFuerte)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
            Barra?.Invalidate(); // el logo y el texto se recolocan a la nueva anchura
        }

        // Cambio de tamaño por los bordes con el mecanismo nativo; el borde fino es solo visual.
        protected override void WndProc(ref Message m)
        {
            // WM_DPICHANGED: handled here instead of in base (as the old OnDpiChanged override, which did not call base).
            if (m.Msg == 0x02E0) { AlCambiarDpi((int)(m.WParam.ToInt64() & 0xFFFF), Marshal.PtrToStructure<RECT>(m.LParam)); m.Result = IntPtr.Zero; return; }
            // The base result is only overridden at the edges, so HTCLIENT in the middle and the
            // bar drag still work.
            base.WndProc(ref m);
            if (m.Msg != WM_NCHITTEST || !libre || WindowState == FormWindowState.Maximized) return;
            // LParam holds signed 16-bit screen coordinates, so monitors to the left of or above
            // the primary one give negative values.
            var p = PointToClient(new Point(unchecked((short)m.LParam.ToInt64()), unchecked((short)(m.LParam.ToInt64() >> 16))));
            int borde = Tema.Px(7);
            bool izq = p.X < borde, der = p.X >= ClientSize.Width - borde, arr = p.Y < borde, aba = p.Y >= ClientSize.Height - borde;
            // Standard hit-test codes: corners are checked before single edges, so a corner wins
            // where two edges overlap.
            int r = arr & izq ? 13 : arr & der ? 14 : aba & izq ? 16 : aba & der ? 17 : izq ? 10 : der ? 11 : arr ? 12 : aba ? 15 : 0;
            if (r != 0) m.Result = (IntPtr)r;
        }
    }

    /// <summary>
    /// A flat title bar button. tipo is "cerrar", "min" or anything else for maximize, and Dialog
    /// code finds the close button by AccessibleName.
    /// </summary>
    class BotonVentana : Control
    {
        readonly string tipo;
        bool sobre;
        public BotonVentana(string tipo, Action accion, int alto)
        {
            this.tipo = tipo; Size = new Size(48, alto); Margin = new Padding(0);
            Cursor = Cursors.Hand; DoubleBuffered = true;
            AccessibleName = tipo == "cerrar" ? "Cerrar" : tipo == "min" ? "Minimizar" : "Maximizar";
            AccessibleRole = AccessibleRole.PushButton;
            Click += (_, _) => accion(); MouseEnter += (_, _) => { sobre = true; Invalidate(); }; MouseLeave += (_, _) => { sobre = false; Invalidate(); };
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(sobre ? (tipo == "cerrar" ? Tema.Rojo : Tema.TarjetaSobre) : Tema.Fondo);
            // The pen width follows the scale, but the 48 px width set in the constructor is left
            // to Escalado to scale.
            using var p = new Pen(sobre ? Color.White : Tema.Gris, 1.2f * Tema.Escala);
            int cx = Width / 2, cy = Height / 2, k = Tema.Px(5);
            if (tipo == "cerrar")
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawLine(p, cx - k, cy - k, cx + k, cy + k);
                g.DrawLine(p, cx + k, cy - k, cx - k, cy + k);
            }
            else if (tipo == "min") g.DrawLine(p, cx - k, cy, cx + k, cy);
            else g.DrawRectangle(p, cx - k, cy - k, 2 * k, 2 * k);
        }
    }
}
