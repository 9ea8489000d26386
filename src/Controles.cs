using System.Drawing.Drawing2D;

namespace NorroVex;

// Los controles propios de la app. Las medidas van en px de diseño (96 DPI): Escalado las pasa a la
// escala de la pantalla. Lo que se pinta por dentro usa Tema.Px y las letras de Tema.

/// Botón de la app: lleno (rojo, el que recomienda la app) o con borde.
public class Boton : Button
{
    readonly bool lleno;
    bool sobre;

    public Boton(string texto, bool lleno = false)
    {
        this.lleno = lleno;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = Tema.Cond(11.5f, true);
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        Text = texto;
        // Ancho del texto en mayúsculas más 22 px por lado, devuelto a px de diseño.
        Width = Math.Max(120, (int)Math.Ceiling(TextRenderer.MeasureText(texto.ToUpperInvariant(), Font).Width / Tema.Escala) + 44);
        Height = 46;
        Margin = new Padding(0, 0, 10, 8);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); sobre = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); sobre = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        bool rojo = lleno && Enabled;
        g.Clear(rojo ? (sobre ? Tema.RojoSobre : Tema.Rojo) : Enabled && sobre ? Tema.TarjetaSobre : Tema.FondoDe(this));
        if (!rojo) using (var p = new Pen(Enabled ? Tema.BordeFuerte : Tema.Borde)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        if (Focused && ShowFocusCues)
            using (var p = new Pen(rojo ? Tema.Texto : Tema.RojoClaro)) g.DrawRectangle(p, Tema.Px(2), Tema.Px(2), Width - 1 - Tema.Px(4), Height - 1 - Tema.Px(4));
        Tema.PintarTexto(g, Text.ToUpperInvariant(), Font, ClientRectangle, rojo ? Color.White : Enabled ? Tema.Texto : Tema.GrisOscuro, TextFormatFlags.HorizontalCenter);
    }
}

/// Título en dos tonos: la parte blanca y la roja, en mayúsculas. Con Width, el texto pasa a la
/// línea siguiente y el alto sigue al texto.
public class Titulo : Control
{
    const TextFormatFlags F = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
    readonly List<(string t, Color c)> palabras = new();

    public Titulo(string blanco, string rojo, float tam = 22f)
    {
        foreach (var p in blanco.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)) palabras.Add((p, Tema.Texto));
        foreach (var p in rojo.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)) palabras.Add((p, Tema.Rojo));
        Font = Tema.Cond(tam, true);
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.Selectable, false);
        Margin = new Padding(0, 0, 0, 8);
        // Sin Width de quien lo usa, tan ancho como el texto en una línea (px de diseño).
        Width = (int)Math.Ceiling(Colocar(int.MaxValue, null).Width / Tema.Escala) + 1;
    }

    /// Reparte las palabras en líneas de `ancho` px y, con g, las pinta; devuelve lo que ocupan.
    Size Colocar(int ancho, Graphics? g)
    {
        int esp = TextRenderer.MeasureText("A A", Font, Size.Empty, F).Width - TextRenderer.MeasureText("AA", Font, Size.Empty, F).Width;
        int alto = TextRenderer.MeasureText("A", Font, Size.Empty, F).Height;
        int x = 0, y = 0, max = 0;
        foreach (var (t, c) in palabras)
        {
            int w = TextRenderer.MeasureText(t, Font, Size.Empty, F).Width;
            if (x > 0 && x + w > ancho) { x = 0; y += alto; }
            if (g != null) TextRenderer.DrawText(g, t, Font, new Point(x, y), c, F);
            max = Math.Max(max, x + w);
            x += w + esp;
        }
        return new Size(max, y + alto);
    }

    // El alto siempre es el del texto repartido en el ancho que tenga (también al escalarse); queda
    // como alto pedido, que es el que miran las tablas.
    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified) =>
        base.SetBoundsCore(x, y, width, Colocar(width, null).Height, specified | BoundsSpecified.Height);

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Height = Colocar(Width, null).Height;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Tema.FondoDe(this));
        Colocar(Width, e.Graphics);
    }
}

/// Panel de fondo Tarjeta con un borde de 1 px (ColorBorde). Quien lo usa deja 1 px de Padding.
public class Tarjeta : Panel
{
    Color colorBorde = Tema.Borde;
    public Color ColorBorde { get => colorBorde; set { colorBorde = value; Invalidate(); } }

    public Tarjeta()
    {
        BackColor = Tema.Tarjeta;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var p = new Pen(colorBorde);
        e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    }
}

/// Caja para escribir: un TextBox sin borde dentro de un marco que se pone rojo con el foco.
public class Caja : Panel
{
    public TextBox Tb { get; } = new()
    {
        BorderStyle = BorderStyle.None, BackColor = Tema.Tarjeta, ForeColor = Tema.Texto, Font = Tema.Letra(11.5f)
    };

    public Caja(string texto, int ancho)
    {
        Size = new Size(ancho, 42);
        BackColor = Tema.Tarjeta;
        Margin = new Padding(0, 0, 10, 8);
        DoubleBuffered = true;
        ResizeRedraw = true;
        Cursor = Cursors.IBeam;
        Tb.Text = texto;
        Tb.Enter += (_, _) => Invalidate();
        Tb.Leave += (_, _) => Invalidate();
        Controls.Add(Tb);
    }

    public override string Text { get => Tb.Text; set => Tb.Text = value; }

    protected override void OnClick(EventArgs e) { base.OnClick(e); Tb.Focus(); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        Tb.SetBounds(Tema.Px(12), (Height - Tb.Height) / 2, Width - Tema.Px(24), Tb.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var p = new Pen(Tb.Focused ? Tema.Rojo : Tema.Borde);
        e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    }
}

/// Casilla con un punto (verde marcada, gris sin marcar) y su texto.
public class Casilla : CheckBox
{
    public Casilla()
    {
        AutoSize = false;
        Size = new Size(560, 32);
        Font = Tema.Letra(10.5f);
        ForeColor = Tema.Texto;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        // Es el primer Paint: tapa la casilla de Windows; los Paint de quien la usa pintan después, encima.
        Paint += (_, e) => Pintar(e.Graphics);
    }

    void Pintar(Graphics g)
    {
        g.Clear(Tema.FondoDe(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int d = Tema.Px(16);
        // Un px bajo el centro, donde lo pinta Principal.Destinos.cs (8, 9) en 32 px de alto.
        using (var b = new SolidBrush(Checked ? Tema.Verde : Tema.Gris)) g.FillEllipse(b, Tema.Px(8), (Height - d) / 2 + 1, d, d);
        Tema.PintarTexto(g, Text, Font, new Rectangle(Tema.Px(34), 0, Width - Tema.Px(34), Height), Enabled ? Tema.Texto : Tema.GrisOscuro);
    }
}

/// Lista en columnas (título, ancho de diseño), oscura, con la fila elegida en rojo.
public class Lista : ListView
{
    bool llena;

    public Lista(params (string titulo, int ancho)[] columnas)
    {
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = false;
        HideSelection = false;
        BorderStyle = BorderStyle.None;
        HeaderStyle = ColumnHeaderStyle.Nonclickable;
        BackColor = Tema.Tarjeta;
        ForeColor = Tema.Texto;
        Font = Tema.Letra(10.5f);
        OwnerDraw = true;
        DoubleBuffered = true;
        // El alto de las filas; Escalado lo cambia con la escala.
        SmallImageList = new ImageList { ImageSize = new Size(1, 34) };
        foreach (var (titulo, ancho) in columnas) Columns.Add(titulo, ancho);
        Tema.Oscuro(this);
    }

    /// Después de llenarla: filas alternas Tarjeta/Panel y la última columna hasta el borde (también al cambiar de tamaño).
    public void Llenar()
    {
        llena = true;
        for (int i = 0; i < Items.Count; i++) Items[i].BackColor = i % 2 == 0 ? Tema.Tarjeta : Tema.Panel;
        Estirar();
    }

    void Estirar()
    {
        if (Columns.Count == 0) return;
        var ultima = Columns[Columns.Count - 1];
        int otras = Columns.Cast<ColumnHeader>().Sum(c => c.Width) - ultima.Width;
        ultima.Width = Math.Max(Tema.Px(60), ClientSize.Width - otras);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (llena) Estirar();
    }

    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
    {
        using (var b = new SolidBrush(Tema.Panel)) e.Graphics.FillRectangle(b, e.Bounds);
        using var f = Tema.Cond(10.5f, false);
        var r = e.Bounds;
        Tema.PintarTexto(e.Graphics, e.Header.Text.ToUpperInvariant(), f, new Rectangle(r.X + Tema.Px(12), r.Y, r.Width - Tema.Px(12), r.Height), Tema.Gris);
    }

    // Las celdas se pintan en OnDrawSubItem.
    protected override void OnDrawItem(DrawListViewItemEventArgs e) { }

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
    {
        bool sel = e.Item.Selected;
        // La celda 0 puede traer los límites de toda la fila: se toma el ancho de su columna.
        var r = new Rectangle(e.Bounds.X, e.Bounds.Y, e.Header.Width, e.Bounds.Height);
        using (var b = new SolidBrush(sel ? Tema.RojoFondo : e.Item.BackColor)) e.Graphics.FillRectangle(b, r);
        if (sel && e.ColumnIndex == 0) using (var b = new SolidBrush(Tema.Rojo)) e.Graphics.FillRectangle(b, r.X, r.Y, Tema.Px(3), r.Height);
        Tema.PintarTexto(e.Graphics, e.SubItem.Text, Font, new Rectangle(r.X + Tema.Px(12), r.Y, r.Width - Tema.Px(16), r.Height), e.Item.ForeColor);
    }
}

/// Los pasos de «Instalar un mod»: un rombo numerado y el nombre por paso; `actual` empieza en 1.
public class Pasos : Control
{
    readonly int actual;
    readonly string[] nombres;

    public Pasos(int actual, string[] nombres)
    {
        this.actual = actual;
        this.nombres = nombres;
        Dock = DockStyle.Top;
        Height = 52;
        Margin = new Padding(0, 4, 0, 8);
        Font = Tema.Cond(12f, true);
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.Selectable, false);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Tema.FondoDe(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int tramo = Width / nombres.Length, r = Tema.Px(14), cy = Height / 2;
        for (int i = 0; i < nombres.Length; i++)
        {
            int n = i + 1, x = i * tramo;
            // El de ahora en rojo, los hechos en rojo apagado, los que faltan en gris.
            Color marca = n == actual ? Tema.Rojo : n < actual ? Tema.RojoFondo : Tema.Borde;
            Color letra = n == actual ? Tema.Texto : n < actual ? Tema.RojoClaro : Tema.GrisOscuro;
            Tema.Rombo(g, x + r, cy, r, marca);
            Tema.PintarTexto(g, n.ToString(), Font, new Rectangle(x, 0, 2 * r, Height), n == actual ? Color.White : letra, TextFormatFlags.HorizontalCenter);
            string t = nombres[i].ToUpperInvariant();
            int tx = x + 2 * r + Tema.Px(10);
            Tema.PintarTexto(g, t, Font, new Rectangle(tx, 0, tramo - 2 * r - Tema.Px(10), Height), letra);
            if (n == nombres.Length) continue;
            // La raya hasta el paso siguiente.
            int desde = tx + TextRenderer.MeasureText(g, t, Font).Width + Tema.Px(10), hasta = x + tramo - Tema.Px(10);
            if (hasta > desde) using (var p = new Pen(Tema.Borde)) g.DrawLine(p, desde, cy, hasta, cy);
        }
    }
}

/// Donde se sueltan archivos o carpetas (Soltado, con sus rutas); un clic también vale (Click).
public class ZonaArrastre : Control
{
    string titulo = "ARRASTRA AQUÍ TU MOD";
    string sub = "el .zip, el .rpf, la carpeta o los archivos sueltos      —      o toca aquí para elegir los archivos";
    bool encima;

    public event Action<string[]>? Soltado;
    public string Titulo { get => titulo; set { titulo = value; Invalidate(); } }
    public string Sub { get => sub; set { sub = value; Invalidate(); } }

    public ZonaArrastre()
    {
        AllowDrop = true;
        Cursor = Cursors.Hand;
        Font = Tema.Cond(20f, true);
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    void Arrastre(DragEventArgs e)
    {
        e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        if (encima != (e.Effect == DragDropEffects.Copy)) { encima = !encima; Invalidate(); }
    }

    protected override void OnDragEnter(DragEventArgs e) { base.OnDragEnter(e); Arrastre(e); }
    protected override void OnDragOver(DragEventArgs e) { base.OnDragOver(e); Arrastre(e); }
    protected override void OnDragLeave(EventArgs e) { base.OnDragLeave(e); encima = false; Invalidate(); }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        encima = false;
        Invalidate();
        if (e.Data.GetData(DataFormats.FileDrop) is string[] rutas) Soltado?.Invoke(rutas);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(encima ? Tema.RojoFondo : Tema.Panel);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var p = new Pen(encima ? Tema.Rojo : Tema.BordeFuerte, Tema.Px(2)) { DashStyle = DashStyle.Dash })
            g.DrawRectangle(p, Tema.Px(1), Tema.Px(1), Width - Tema.Px(2) - 1, Height - Tema.Px(2) - 1);
        int cy = Height / 2;
        Tema.Rombo(g, Width / 2f, cy - Tema.Px(46), Tema.Px(12), encima ? Tema.Rojo : Tema.BordeFuerte);
        Tema.PintarTexto(g, titulo, Font, new Rectangle(0, cy - Tema.Px(26), Width, Tema.Px(40)), Tema.Texto, TextFormatFlags.HorizontalCenter);
        using var f = Tema.Letra(11f);
        Tema.PintarTexto(g, sub, f, new Rectangle(0, cy + Tema.Px(18), Width, Tema.Px(24)), Tema.Gris, TextFormatFlags.HorizontalCenter);
    }
}
