using System.Drawing.Drawing2D;

namespace NorroVex;

/// Cuadrícula de tarjetas con scroll. Un clic (o el derecho) elige una tarjeta; doble clic la abre.
/// Las tarjetas son hijas directas; el mensaje de vacía es una etiqueta, no una tarjeta.
public class Galeria : FlowLayoutPanel
{
    Label? aviso;

    public event Action<TarjetaFoto>? Abrir;
    /// La tarjeta elegida, o null.
    public TarjetaFoto? Elegida { get; private set; }
    public object? SelectedItem => Elegida?.Dato;

    public Galeria()
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        WrapContents = true;
        BackColor = Tema.Fondo;
        DoubleBuffered = true;
    }

    public void Agregar(TarjetaFoto t)
    {
        t.MouseDown += (_, _) => Elegir(t);
        t.DoubleClick += (_, _) => Abrir?.Invoke(t);
        Controls.Add(t);
    }

    void Elegir(TarjetaFoto? t)
    {
        if (Elegida != null) Elegida.Marcada = false;
        Elegida = t;
        if (t != null) t.Marcada = true;
    }

    /// Vacía la galería y, si hay mensaje, lo muestra en el centro.
    public void Vacia(string? mensaje)
    {
        Controls.Clear();
        if (mensaje is null) return;
        aviso = new Label
        {
            Text = mensaje, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0),
            ForeColor = Tema.Gris, BackColor = Color.Transparent, Font = Tema.Letra(11.5f)
        };
        Controls.Add(aviso);
    }

    protected override void OnControlRemoved(ControlEventArgs e)
    {
        base.OnControlRemoved(e);
        if (e.Control == Elegida) Elegida = null;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        if (aviso?.Parent == this) aviso.Size = ClientSize;
        base.OnLayout(e);
    }
}

/// Una tarjeta de la galería: la foto, la etiqueta encima, el título y las líneas. Se mide en px
/// reales (Escalado no la escala) y se vuelve a medir cuando Escalado le cambia la letra.
public class TarjetaFoto : Control
{
    readonly string titulo, etiqueta;
    readonly string[] lineas;
    Func<string?>? cargar;
    Image foto = Fotos.SinFoto();
    bool sobre, marcada;

    public object Dato { get; }

    /// La elige la galería: se pinta con el borde rojo.
    internal bool Marcada { get => marcada; set { marcada = value; Invalidate(); } }

    public TarjetaFoto(object dato, string titulo, string etiqueta, Func<string?> foto, params string[] lineas)
    {
        Dato = dato;
        this.titulo = titulo;
        this.etiqueta = etiqueta;
        this.lineas = lineas.Where(l => l != "").ToArray();
        cargar = foto;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Margin = new Padding(0, 0, 14, 14);
        Font = Tema.Cond(14f, true);
    }

    int AltoFoto => Tema.Px(250f * Fotos.Alto / Fotos.Ancho);

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Size = new Size(Tema.Px(250), AltoFoto + Tema.Px(80));
    }

    // La foto se busca fuera del hilo de la ventana (puede dibujar el modelo o leer los RPF); mientras, SinFoto.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (cargar is not { } f) return;
        cargar = null;
        Task.Run(() => Leer(f)).ContinueWith(t =>
        {
            if (t.Result is { } img && IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { foto.Dispose(); foto = img; Invalidate(); }));
        });
    }

    /// La imagen leída de sus bytes (el archivo no queda abierto) y encajada como las fotos de la app; null si no hay.
    static Image? Leer(Func<string?> f)
    {
        try
        {
            if (f() is not { } ruta || !File.Exists(ruta)) return null;
            using var src = Image.FromStream(new MemoryStream(File.ReadAllBytes(ruta)));
            return Fotos.Recorte(src);
        }
        catch (Exception) { return null; } // una foto que no se puede sacar se queda en SinFoto, como en Selector
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); sobre = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); sobre = false; Invalidate(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) foto.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(sobre ? Tema.TarjetaSobre : Tema.Tarjeta);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        int alto = AltoFoto, x = Tema.Px(14), ancho = Width - 2 * x;
        g.DrawImage(foto, 1, 1, Width - 2, alto);
        // La etiqueta: roja para lo de la app, gris para lo tuyo.
        using (var fe = Tema.Cond(9.5f, true))
        {
            string t = etiqueta.ToUpperInvariant();
            bool roja = etiqueta is "Premium" or "NorroVex";
            var m = TextRenderer.MeasureText(g, t, fe, Size.Empty, TextFormatFlags.NoPadding);
            var r = new Rectangle(Tema.Px(10), Tema.Px(10), m.Width + Tema.Px(14), m.Height + Tema.Px(6));
            using (var b = new SolidBrush(roja ? Tema.RojoFondo : Tema.Panel)) g.FillRectangle(b, r);
            Tema.PintarTexto(g, t, fe, r, roja ? Tema.RojoClaro : Tema.Gris, TextFormatFlags.HorizontalCenter);
        }
        Tema.PintarTexto(g, titulo.ToUpperInvariant(), Font, new Rectangle(x, alto + Tema.Px(10), ancho, Tema.Px(26)), Tema.Texto);
        using (var fl = Tema.Letra(10f))
            for (int i = 0; i < lineas.Length; i++)
                Tema.PintarTexto(g, lineas[i], fl, new Rectangle(x, alto + Tema.Px(38) + i * Tema.Px(20), ancho, Tema.Px(20)), i == 0 ? Tema.Gris : Tema.GrisOscuro);
        using var p = new Pen(marcada ? Tema.Rojo : Tema.Borde);
        g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        if (marcada) g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
    }
}
