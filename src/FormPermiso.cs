/*
 * Builds a fixed consent window that stacks the brand mark, a heading, the Texto notice, an
 * accept/reject button row and a footnote in one column, and reports the answer through
 * DialogResult to whoever showed it with ShowDialog.
 */
namespace NorroVex;

/// Ventana de permiso del dueño. Sin aceptar se cierra la app sin tocar nada.
public class FormPermiso : Ventana
{
  public const string Texto =
      "NorroVex va a instalar y administrar mods en tu GTA V / FiveM. "
      + "Antes de cambiar un archivo del juego guarda una copia del original. "
      + "Solo administra lo que la app instaló. Puedes restaurar todo cuando quieras. "
      + "Si tu premium vence, la app retira sus mods premium y restaura los originales.";

  public FormPermiso()
      : base("NorroVex · instalador oficial", false, 44)
  {
    StartPosition = FormStartPosition.CenterScreen;
    Size = new Size(700, 470);
    TableLayoutPanel cuerpo =
        new()
        {
          Dock = DockStyle.Fill,
          Padding = new Padding(40, 30, 40, 24),
          ColumnCount = 1,
          BackColor = Tema.Fondo,
        };
    cuerpo.Controls.Add(new Marca(34) { Margin = new Padding(0, 0, 0, 14) });
    cuerpo.Controls.Add(new Titulo("Antes de", "empezar", 20f) { Width = 600 });
    cuerpo.Controls.Add(Estilo.Etiqueta(Texto, 12.5f, Tema.Texto, 610));
    FlowLayoutPanel botones = Estilo.Fila();
    Boton acepto = new("Acepto", true) { Width = 190 };
    acepto.Click += (_, _) =>
    {
      // DialogResult is set before Close so the caller reads OK; the No acepto button does the
      // same with Cancel.
      DialogResult = DialogResult.OK;
      Close();
    };
    Boton rechazo = new("No acepto", false) { Width = 160, Height = 46 };
    rechazo.Click += (_, _) =>
    {
      DialogResult = DialogResult.Cancel;
      Close();
    };
    botones.Controls.AddRange([acepto, rechazo]);
    cuerpo.Controls.Add(botones);
    cuerpo.Controls.Add(
        Estilo.Etiqueta(
            "Si no aceptas, la app se cierra sin tocar nada.",
            10f,
            Tema.GrisOscuro
        )
    );
    // The column goes into the base window's Cuerpo container rather than onto the form itself.
    Cuerpo.Controls.Add(cuerpo);
    // Pressing Enter triggers Acepto, making acceptance the default answer.
    AcceptButton = acepto;
  }
}
