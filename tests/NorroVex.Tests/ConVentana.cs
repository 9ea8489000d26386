using System.Windows.Forms;
using Xunit;

namespace NorroVex.Tests;

/// <summary>
/// The main window as the program builds it, shown under Xvfb, on a stand-in GTA V and FiveM.app: the questions of
/// Estilo.Preguntar are answered through Estilo.Simular by their title, other dialogs by a handler for the next one
/// that opens.
/// </summary>
public abstract class ConVentana : ConCarpeta
{
    protected readonly Instalacion Gta, FiveM;
    protected readonly Principal V;
    /// <summary>The titles asked so far, and the answer for a title that contains each key (-1 when none fits).</summary>
    protected readonly List<string> Preguntas = new();
    protected readonly Dictionary<string, int> Respuestas = new();
    /// <summary>What went wrong inside a dialog's handler (it is closed so the test goes on, and fails), and the dialogs awaited that have not opened yet.</summary>
    Exception? fallo;
    readonly List<System.Windows.Forms.Timer> esperados = new();
    readonly bool webPropia;

    /// <summary>Any error of the window fails the test that is running (with no handler Mono would close every
    /// window, the next test's too).</summary>
    static ConVentana() => Application.ThreadException += (_, e) => throw e.Exception;

    protected ConVentana(Cuenta? cuenta = null)
    {
        Datos.Config.Aceptado = true;
        Datos.Config.RutaGta = Juego.Gta(Raiz, Recurso);
        Gta = new Instalacion { Nombre = "GTA V", Tipo = "GTAV", Ruta = Datos.Config.RutaGta };
        FiveM = new Instalacion { Nombre = "FiveM", Tipo = "FiveM", Ruta = Juego.FiveM(Raiz), Gta = Gta.Id };
        Datos.Config.Instalaciones.AddRange([FiveM, Gta]);
        Datos.Guardar();
        // The start-up checks ask the web: with no web stand-in of the test's own, a loopback port nobody listens on.
        if (webPropia = Environment.GetEnvironmentVariable("DALTAVO_WEB") is null) Environment.SetEnvironmentVariable("DALTAVO_WEB", "http://127.0.0.1:9");
        Estilo.Simular = (titulo, texto) =>
        {
            Preguntas.Add(titulo);
            return Respuestas.FirstOrDefault(r => titulo.Contains(r.Key)) is { Key: not null } r ? r.Value : -1;
        };
        V = new Principal(cuenta ?? new Cuenta());
        V.Show();
        Esperar();
        // A dialog nobody answers would hang the test: after a while it is closed and the test fails.
        var reloj = new System.Windows.Forms.Timer { Interval = 20000 };
        reloj.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != V && f.Visible).ToList()) { fallo ??= new TimeoutException("nobody answered «" + f.Text + "»"); f.Close(); }
        };
        reloj.Start();
        V.FormClosed += (_, _) => reloj.Dispose();
    }

    public override void Dispose()
    {
        if (esperados.Count > 0) fallo ??= new Exception("an awaited dialog never opened");
        foreach (var r in esperados) r.Dispose();
        V.Close();
        V.Dispose();
        // What X still had queued for the closed window is let through here, not in the next test.
        for (var i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
        Estilo.Simular = null;
        if (webPropia) Environment.SetEnvironmentVariable("DALTAVO_WEB", null);
        base.Dispose();
        if (fallo != null) throw new Exception("a dialog went wrong", fallo);
    }

    /// <summary>Lets the window work until no job is running (at most 30 s).</summary>
    protected void Esperar()
    {
        var fin = DateTime.Now.AddSeconds(30);
        do { Application.DoEvents(); Thread.Sleep(10); Application.DoEvents(); }
        while (V.Ocupado && DateTime.Now < fin);
        Assert.False(V.Ocupado, "the job did not end");
    }

    protected static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(x => Todos(x).Prepend(x));

    /// <summary>A control of the page on show (or of a form), by type and, for buttons, by its text.</summary>
    protected static T Buscar<T>(Control en, string? texto = null) where T : Control =>
        Todos(en).OfType<T>().FirstOrDefault(c => texto == null || c.Text.Equals(texto, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException($"no {typeof(T).Name} «{texto}» on screen");

    /// <summary>Clicks a button of the window by its label and lets the job it starts end.</summary>
    protected void Clic(string texto) { Buscar<Button>(V, texto).PerformClick(); Esperar(); }

    /// <summary>
    /// The next window that opens is handed to <paramref name="hacer"/> (not the «velo», the bare form a Ventana dialog
    /// first lays over its owner). It acts a few ticks after the window shows: Mono hands back the moves and resizes of
    /// its showing late, and one that reaches a window already gone is an error. If the handler fails, the window is
    /// closed and the test fails.
    /// </summary>
    protected void AlAbrirse(Action<Form> hacer)
    {
        var antes = Application.OpenForms.Cast<Form>().ToList();
        var reloj = new System.Windows.Forms.Timer { Interval = 100 };
        Form? f = null;
        var vueltas = 0;
        reloj.Tick += (_, _) =>
        {
            f ??= Application.OpenForms.Cast<Form>().Except(antes).FirstOrDefault(x => x.Visible && x.Controls.Count > 0);
            if (f == null || ++vueltas < 4) return;
            reloj.Stop(); reloj.Dispose(); esperados.Remove(reloj);
            try { hacer(f); }
            catch (Exception e) { fallo ??= e; f.Close(); }
        };
        esperados.Add(reloj);
        reloj.Start();
    }
}
