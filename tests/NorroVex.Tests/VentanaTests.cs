using System.Windows.Forms;
using Xunit;

namespace NorroVex.Tests;

public class VentanaTests
{
    /// The consent window opens for real (Xvfb under Mono) and «Acepto», the AcceptButton, answers OK,
    /// the one answer with which Program.cs goes on.
    [Fact]
    public void FormPermiso_Acepto_devuelve_OK()
    {
        using var f = new FormPermiso();
        f.Shown += (_, _) => f.AcceptButton.PerformClick();
        // If the click never closes it, the window closes by itself and the test fails instead of hanging.
        using var reserva = new System.Windows.Forms.Timer { Interval = 20000 };
        reserva.Tick += (_, _) => f.Close();
        reserva.Start();

        Assert.Equal(DialogResult.OK, f.ShowDialog());
    }
}

public class SelectorTests
{
    static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(x => Todos(x).Prepend(x));

    /// Typing filters the list (after the pause the window waits for) and «Elegir este» answers OK with the first match.
    [Fact]
    public void Escribir_filtra_y_Elegir_este_devuelve_el_elegido()
    {
        var ops = new List<Lugar>
        {
            new() { Rpf = "@juego", Interna = "w_pi_pistol.ydr" },
            new() { Rpf = "@juego", Interna = "w_pi_combatpistol.ydr" },
            new() { Rpf = "@juego", Interna = "w_sb_smg.ydr" },
        };
        using var s = new Selector("w_pi_pistol.ydr", ops, q => ops.Where(l => l.Que.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList());
        var lista = Todos(s).OfType<ListBox>().Single();
        var vistas = new List<int>();
        using var reloj = new System.Windows.Forms.Timer { Interval = 1000 };
        s.Shown += (_, _) => { vistas.Add(lista.Items.Count); Todos(s).OfType<TextBox>().Single().Text = "combate"; reloj.Start(); };
        reloj.Tick += (_, _) => { reloj.Stop(); vistas.Add(lista.Items.Count); Todos(s).OfType<Boton>().First(b => b.Text == "Elegir este").PerformClick(); };

        Assert.Equal(DialogResult.OK, s.ShowDialog());
        Assert.Equal([3, 1], vistas);
        Assert.Same(ops[1], s.Elegido);
    }
}
