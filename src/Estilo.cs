namespace NorroVex;

/// Bloques reutilizables de la interfaz: texto, rótulo de sección, fila, diálogo. Así cada página se
/// arma del mismo RECURSO y los tamaños se cambian en un lugar.
public static class Estilo
{
  /// Permite a las pruebas contestar un sí/no sin abrir ventanas.
  public static Func<string, string, int>? Simular;

  /// El Skin.rpf de un FiveM sin armas puestas a mano (como viene): lo que da Ordenar.Lectura.Skin entonces.
  public const string VanillaUid = "vanilla";

  public static Label Etiqueta(
      string t,
      float tam = 11f,
      Color? c = null,
      int ancho = 900,
      bool media = false
  )
  {
    return new Label
        {
          Text = t,
          AutoSize = true,
          ForeColor = c ?? Tema.Gris,
          Font = Tema.Letra(tam, media),
          Margin = new Padding(0, 0, 0, 10),
          MaximumSize = new Size(ancho, 0),
          BackColor = Color.Transparent,
        };
  }

  public static Label Rotulo(string t, Color? c = null)
  {
    return new Label
        {
          Text = t.ToUpperInvariant(),
          AutoSize = true,
          ForeColor = c ?? Tema.RojoClaro,
          Font = Tema.Cond(11f, false),
          Margin = new Padding(0, 6, 0, 8),
          Padding = new Padding(0, 4, 0, 0),
          BackColor = Color.Transparent,
        };
  }

  public static FlowLayoutPanel Fila() =>
      new()
      {
        AutoSize = true,
        Dock = DockStyle.Top,
        WrapContents = true,
        BackColor = Color.Transparent,
        Margin = new Padding(0),
        Padding = new Padding(0, 10, 0, 0),
      };

  /// Diálogo de la misma factura que la app; devuelve el número del botón elegido o -1.
  public static int Preguntar(IWin32Window? duenio, string titulo, string texto, params string[] botones)
  {
    // When a test hook is set, no window opens and its answer is returned as is, so tests must
    // return a button index or -1 themselves.
    if (Simular is { } simular) return simular(titulo, texto);

    using Ventana d = new("NorroVex", false, 40)
    {
      StartPosition = duenio == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
      Width = 640,
    };
    TableLayoutPanel cuerpo = new()
    {
      ColumnCount = 1,
      AutoSize = true,
      Dock = DockStyle.Top,
      Padding = new Padding(30, 24, 30, 20),
      BackColor = Tema.Fondo,
    };
    cuerpo.Controls.Add(new Titulo(titulo, "", 20f) { Width = 560 });
    cuerpo.Controls.Add(Etiqueta(texto, 11.5f, Tema.Texto, 570));
    FlowLayoutPanel fila = Fila();
    // Stays -1 when the dialog closes without a button click (title bar close, Alt+F4), so callers
    // must treat -1 as no choice.
    int r = -1;
    for (int i = 0; i < botones.Length; i++)
    {
      // Copies the loop index so each click handler keeps its own button number instead of the
      // final value of i.
      int k = i;
      // Only the first button gets the primary style, so list the default answer first.
      Boton b = new(botones[i], i == 0);
      b.Click += (_, _) =>
      {
        r = k;
        d.Close();
      };
      fila.Controls.Add(b);
    }
    fila.Padding = new Padding(30, 10, 30, 16);
    d.Armar(cuerpo, fila);
    // Focus goes to the first button on show, so Enter picks it; this assumes at least one button
    // was passed, otherwise indexing fails.
    d.Shown += (_, _) => fila.Controls[0].Focus();
    d.Height = 300;
    d.ShowDialog(duenio);
    return r;
  }
}

/// Marca escrita: «NorroVex» con color.
public class Marca : Control
{
  public Marca(float pt)
  {
    Font = Tema.Cond(pt, true);
    DoubleBuffered = true;
    // Height and width scale with the point size; for 34 pt this gives 64 by 306 pixels.
    Height = (int)(pt * 1.9f);
    Width = (int)(pt * 9f);
    BackColor = Tema.Fondo;
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    Graphics g = e.Graphics;
    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
    int h = Height;
    // The logo is drawn square at the control's height, and the text starts 10 scaled pixels to
    // its right.
    g.DrawImage(Tema.Logo, 0, 0, h, h);
    TextFormatFlags f = TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter;
    int x = h + Tema.Px(10f);
    TextRenderer.DrawText(g, "DALTAVO", Font, new Rectangle(x, 0, Width, Height), Tema.Texto, f);
    // The trailing space is measured in so the second word keeps a gap after the first.
    x += TextRenderer.MeasureText(g, "DALTAVO ", Font, Size.Empty, f).Width;
    TextRenderer.DrawText(g, "MODS", Font, new Rectangle(x, 0, Width, Height), Tema.Rojo, f);
  }
}
