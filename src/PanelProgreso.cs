using System.Runtime.InteropServices;

namespace NorroVex;

// La barra de QUÉ SE ESTÁ HACIENDO (descargar/copiar/restaurar) con el tiempo que lleva y, cuando se
// sabe, el que falta. También pinta el progreso en el icono de la taskbar (ITaskbarList3); si algo falla
// ahí, no cambia nada — la de aquí sigue.
public partial class PanelProgreso : Tarjeta
{
    private readonly Label etapa = new()
    {
        AutoSize = false, Dock = DockStyle.Top, Height = 34, Font = Tema.Cond(17, true),
        ForeColor = Tema.Texto, BackColor = Color.Transparent
    };

    private readonly Label detalle = new()
    {
        AutoSize = false, Dock = DockStyle.Top, Height = 24, Font = Tema.Letra(10.5f), ForeColor = Tema.Gris,
        BackColor = Color.Transparent
    };

    private readonly ProgressBar barra = new()
    {
        Dock = DockStyle.Top, Height = 14, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25,
        Maximum = 1000
    };

    private readonly Label tiempo = new()
    {
        AutoSize = false, Dock = DockStyle.Top, Height = 26, Font = Tema.Letra(10.5f),
        ForeColor = Tema.Gris, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0)
    };

    private readonly Boton cancelar = new("Cancelar", false) { Height = 40, Width = 150, Dock = DockStyle.Right };
    private readonly System.Windows.Forms.Timer reloj = new() { Interval = 1000 };

    private DateTime desde;
    private TimeSpan? falta;   // el «falta» más reciente (lo manda la operación, cuando lo sabe)
    private DateTime faltaDesde; // cuándo llegó, para que la cuenta siga sola entre avisos
    private double? parte;     // la parte del total que va (o null = ¿cuánto falta?) para la barra de la taskbar

    public PanelProgreso()
    {
        Dock = DockStyle.Top;
        Height = 150;
        Padding = new Padding(24, 14, 24, 12);
        Visible = false;
        ColorBorde = Tema.Rojo;
        // Abajo, una fila con el tiempo y el botón Cancelar a la derecha; encima, la barra, el detalle y la etapa.
        var fila = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.Transparent };
        fila.Controls.Add(tiempo);
        tiempo.Dock = DockStyle.Fill;
        fila.Controls.Add(cancelar);
        Controls.Add(fila);
        Controls.Add(barra);
        Controls.Add(detalle);
        Controls.Add(etapa);
        cancelar.Click += (_, _) =>
        {
            Progreso.Cancelar();
            cancelar.Enabled = false;
            cancelar.Text = "Cancelando…";
        };
        reloj.Tick += (_, _) => Pintar();
    }

    public string Etapa => etapa.Text;
    public double? Parte => parte; // null si la operación va sin parte (¿cuánto falta?)

    public void Empezar(string que)
    {
        desde = DateTime.Now;
        falta = null;
        parte = null;
        cancelar.Enabled = true;
        cancelar.Text = "Cancelar";
        etapa.Text = que;
        detalle.Text = "";
        barra.Style = ProgressBarStyle.Marquee;
        Visible = true;
        reloj.Start();
        Pintar();
        // null makes the taskbar bar oscillate until the first Parte arrives.
        Barra.Estado(FindForm(), null); // la barra de la taskbar, «sin parte» (oscila)
    }

    public void Mostrar(Progreso.Estado e)
    {
        etapa.Text = e.Etapa;
        detalle.Text = e.Detalle ?? "";
        parte = e.Parte;
        // A new estimate restarts its own countdown; a step without Parte and without Falta clears
        // the estimate, while a step with Parte keeps the previous one.
        if (e.Falta is { } f) { falta = f; faltaDesde = DateTime.Now; }
        else if (e.Parte is null) falta = null;
        // Scale of 1000 to match Maximum; for example, Parte 0.4567 becomes 456, and anything
        // outside 0..1 is clamped.
        if (e.Parte is { } p) { barra.Style = ProgressBarStyle.Continuous; barra.Value = (int)Math.Clamp(p * 1000, 0, 1000); }
        else barra.Style = ProgressBarStyle.Marquee;
        // Cancel is hidden while installing and at the end.
        cancelar.Visible = !e.Etapa.StartsWith("Instalando") && e.Etapa != "Listo";
        Pintar();
    }

    public void Terminar()
    {
        reloj.Stop();
        Visible = false;
        // 0 is the value that removes the taskbar bar.
        Barra.Estado(FindForm(), 0); // adiós la barra de la taskbar
    }

    private void Pintar()
    {
        var hecho = DateTime.Now - desde;
        // Counts down from the last estimate between updates: 90 s received 30 s ago shows about
        // 60 s.
        var resta = falta is { } f ? f - (DateTime.Now - faltaDesde) : (TimeSpan?)null;
        tiempo.Text = "Lleva " + Corto(hecho) + (parte is { } p ? $" · {p:0%}" : "") +
                      (resta is { } r ? " · Falta ~" + Corto(r < TimeSpan.FromSeconds(5) ? TimeSpan.FromSeconds(5) : r) : "");
        Barra.Estado(FindForm(), parte);
    }

    /// <summary>
    /// Under a minute, at least "1 s"; under an hour, rounded minutes; otherwise hours with one
    /// decimal, for example 5400 s gives "1.5 h".
    /// </summary>
    private static string Corto(TimeSpan t) =>
        t.TotalSeconds < 60 ? $"{Math.Max(1, (int)t.TotalSeconds)} s" :
        t.TotalMinutes < 60 ? $"{(int)Math.Round(t.TotalMinutes)} min" : $"{t.TotalHours:0.#} h";

    // La barra de progreso en el ICONO de la app en la taskbar (la que aparece aunque esté minimizada), por la
    // interfaz COM ITaskbarList3; si falla, se calla y no pasa nada. parte null = oscila (¿cuánto falta?),
    // 0 = sin barra, y si no, la parte que va.
    private static partial class Barra
    {
        private static ITaskbarList3? tb;
        private static bool fallo;

        public static void Estado(Form? f, double? parte)
        {
            // After any failure the COM interface is never tried again; without a handle there is
            // no icon to paint.
            if (f is null || !f.IsHandleCreated || fallo) return;
            try
            {
                if (tb is null)
                {
                    tb = (ITaskbarList3)new TaskbarList();
                    tb.HrInit();
                }
                // Parte exactly 0 is read as "no bar", so a real 0 % is indistinguishable from
                // finishing.
                if (parte is 0) { tb.SetProgressState(f.Handle, 0); return; } // tbpFlagNoProgress: fuera la barra
                if (parte is { } p)
                {
                    tb.SetProgressState(f.Handle, 2); // tbpFlagNormal
                    tb.SetProgressValue(f.Handle, (ulong)(p * 1000), 1000);
                }
                else tb.SetProgressState(f.Handle, 1); // tbpFlagIndeterminate
            }
            catch (Exception)
            {
                fallo = true; // nunca más: si no hay barra de la taskbar, no hay nada que hacer
            }
        }

        /// <summary>
        /// The methods must keep the interface's vtable order; removing or reordering entries would
        /// call the wrong function.
        /// </summary>
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            void HrInit();
            void AddTab(nint h); void DeleteTab(nint h); void ActivateTab(nint h); void SetActiveAlt(nint h);
            void MarkFullscreenWindow(nint h, [MarshalAs(UnmanagedType.Bool)] bool f);
            void SetProgressValue(nint h, ulong hecho, ulong total);
            void SetProgressState(nint h, int estado);
        }

        // La clase COM de la barra de tareas (CLSID_TaskbarList); se pide como ITaskbarList3.
        [ComImport, Guid("56FDF344-FD6D-11D0-958A-006097C9A090")]
        private class TaskbarList { }
    }
}
