/*
 * Shows a modal list of Lugar candidates for one file and narrows it as the user types. Each edit
 * restarts a 350 ms timer. When the timer fires, a query shorter than two characters brings back
 * the starting options. A longer query goes to the buscar callback, or to Indice.Buscar scoped to
 * the file's extension when there is no callback. With fotoDe, a side panel previews the selected
 * entry, loaded off the UI thread. The Elegir button or a double click stores the pick in Elegido
 * and closes with DialogResult.OK.
 */
namespace NorroVex;

/// Ventana de elegir: filtra mientras se escribe, entre los mods disponibles para el archivo que toca.
public class Selector : Ventana
{
  /// Lo que eligió; el llamador lo revisa justo después de cerrar.
  public Lugar? Elegido { get; private set; }

  /// <summary>
  /// Lowercased extension of the target file, e.g. "Casco.YDD" gives ".ydd"; it scopes the
  /// Indice.Buscar fallback.
  /// </summary>
  private readonly string ext;
  private readonly ListBox lista = new()
  {
    Dock = DockStyle.Fill, BackColor = Tema.Tarjeta, ForeColor = Tema.Texto,
    BorderStyle = BorderStyle.None, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed,
    ItemHeight = 50,
  };
  private readonly Caja caja = new("", 800) { Dock = DockStyle.Top };
  private readonly PictureBox foto = new()
  {
    Dock = DockStyle.Right, Width = 280, SizeMode = PictureBoxSizeMode.Zoom,
    BackColor = Tema.Panel, Visible = false,
  };
  /// <summary>
  /// Counts preview requests so a slow load that finishes after a newer selection is dropped
  /// instead of overwriting it.
  /// </summary>
  private int pedidoFoto;

  public Selector(string archivo, List<Lugar> opciones,
      Func<string, List<Lugar>>? buscar = null, Func<Lugar, string?>? fotoDe = null)
      : base("¿Qué quieres reemplazar?", true, 44)
  {
    ext = Path.GetExtension(archivo).ToLowerInvariant();
    StartPosition = FormStartPosition.CenterParent;
    Size = new Size(920, 640);
    Parte = .6f;
    TableLayoutPanel cuerpo = new()
    {
      Dock = DockStyle.Fill, Padding = new Padding(30, 22, 30, 20), ColumnCount = 1, RowCount = 5,
      BackColor = Tema.Fondo,
    };
    for (int i = 0; i < 3; i++) cuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    cuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    cuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    cuerpo.Controls.Add(new Titulo("¿Qué quieres", "reemplazar?", 22f) { Width = 800 });
    cuerpo.Controls.Add(Estilo.Etiqueta(
        $"Para {archivo}. Escribe un nombre (\"casco táctico\", \"chaleco\", \"buffalo\", \"pistola\") o una parte de la ruta.",
        11f, Tema.Gris, 840));
    caja.Tb.PlaceholderText = "Buscar…";
    caja.Margin = new Padding(0, 0, 0, 12);
    cuerpo.Controls.Add(caja);
    Tarjeta lado = new() { Dock = DockStyle.Fill, Padding = new Padding(1) };
    lado.Controls.Add(lista);
    lado.Controls.Add(foto);
    cuerpo.Controls.Add(lado);
    Tema.Oscuro(lista, "DarkMode_Explorer");
    if (fotoDe != null)
    {
      foto.Visible = true;
      Width += 280;
      // Keeps the preview at 30% of the client width but never below 280 scaled pixels; a
      // 1200-wide client gives 360.
      SizeChanged += (_, _) => foto.Width = Math.Max(Tema.Px(280), ClientSize.Width * 3 / 10);
      lista.SelectedIndexChanged += async (_, _) =>
      {
        if (lista.SelectedItem is not Lugar it) return;
        // Selecting A then B yields numbers 1 and 2; when A's load returns, 1 no longer matches
        // and its result is discarded, as is any result arriving after the window is disposed.
        int mio = ++pedidoFoto;
        string? f = null;
        try { f = await Task.Run(() => fotoDe(it)); } catch { }
        if (mio != pedidoFoto || IsDisposed) return;
        foto.Image?.Dispose();
        try
        {
          // Decoding from an in-memory copy leaves the file unlocked; a missing path, a null
          // result or an undecodable file all fall back to the SinFoto placeholder.
          foto.Image = f != null && File.Exists(f)
              ? Image.FromStream(new MemoryStream(File.ReadAllBytes(f))) : Fotos.SinFoto();
        }
        catch { foto.Image = Fotos.SinFoto(); }
      };
    }
    FlowLayoutPanel acciones = Estilo.Fila();
    Boton elegir = new("Elegir este", true),
        cancelar = new("Cancelar", false) { Height = 46 };
    acciones.Controls.AddRange([elegir, cancelar]);
    cuerpo.Controls.Add(acciones);
    Cuerpo.Controls.Add(cuerpo);
    lista.DrawItem += (_, e) =>
    {
      if (e.Index < 0) return;
      Lugar p = (Lugar)lista.Items[e.Index];
      bool elegida = (e.State & DrawItemState.Selected) != 0;
      using Font grande = Tema.Letra(11.5f, true), chica = Tema.Letra(9.5f);
      // Selected rows get the red fill plus a 3-pixel accent bar; the others alternate colour by
      // even and odd index.
      using (SolidBrush b = new(elegida ? Tema.RojoFondo : e.Index % 2 == 0 ? Tema.Tarjeta : Tema.Panel))
        e.Graphics.FillRectangle(b, e.Bounds);
      if (elegida) using (SolidBrush b = new(Tema.Rojo))
          e.Graphics.FillRectangle(b, e.Bounds.X, e.Bounds.Y, Tema.Px(3), e.Bounds.Height);
      Rectangle r = e.Bounds;
      r.X += Tema.Px(16);
      r.Width -= Tema.Px(20);
      TextRenderer.DrawText(e.Graphics, p.Que, grande,
          new Rectangle(r.X, r.Y + Tema.Px(5), r.Width, Tema.Px(22)), Tema.Texto,
          TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
      TextRenderer.DrawText(e.Graphics, p.Donde, chica,
          new Rectangle(r.X, r.Y + Tema.Px(27), r.Width, Tema.Px(18)),
          elegida ? Tema.RojoClaro : Tema.GrisOscuro,
          TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis);
    };
    Mostrar(opciones);
    System.Windows.Forms.Timer reloj = new() { Interval = 350 };
    Disposed += (_, _) => reloj.Dispose();
    // Restarting the timer on every change means a search runs only once typing pauses for 350 ms.
    caja.Tb.TextChanged += (_, _) =>
    {
      reloj.Stop();
      reloj.Start();
    };
    reloj.Tick += (_, _) =>
    {
      reloj.Stop();
      // The buscar callback receives the trimmed text, while Indice.Buscar receives it as typed,
      // with 300 as its last argument.
      Mostrar(
          caja.Text.Trim().Length < 2
              ? opciones
              : buscar?.Invoke(caja.Text.Trim()) ?? Indice.Buscar(caja.Text, ext, 300));
    };
    elegir.Click += (_, _) => Aceptar();
    lista.DoubleClick += (_, _) => Aceptar();
    cancelar.Click += (_, _) => Close();
    KeyDown += (_, e) =>
    {
      if (e.KeyCode == Keys.Escape)
        Close();
    };
  }

  private void Mostrar(List<Lugar> ls)
  {
    // Batching the updates avoids a redraw per item; selecting the first entry lets Elegir work at
    // once and, with a preview, starts its load.
    lista.BeginUpdate();
    lista.Items.Clear();
    foreach (Lugar p in ls)
      lista.Items.Add(p);
    if (ls.Count > 0) lista.SelectedIndex = 0;
    lista.EndUpdate();
  }

  private void Aceptar()
  {
    // With nothing selected, for example after an empty search, the window stays open and Elegido
    // keeps its value.
    if (lista.SelectedItem is Lugar p)
    {
      Elegido = p;
      DialogResult = DialogResult.OK;
      Close();
    }
  }
}
