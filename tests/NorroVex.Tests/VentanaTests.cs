using System.Windows.Forms;
using Xunit;

namespace NorroVex.Tests;

public class VentanaTests
{
    /// The consent window opens for real (Xvfb under Mono) and «Acepto», the AcceptButton, answers OK,
    /// the one answer with which programa.cs goes on.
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
