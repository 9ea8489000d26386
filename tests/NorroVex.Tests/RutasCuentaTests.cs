using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace NorroVex.Tests;

/// <summary>
/// «Dónde está tu juego», «Mi cuenta», the links from the web, uninstalling and the second copy, on the main window
/// with the web stand-in on loopback (DALTAVO_WEB is set before the window is built, so nothing leaves the machine).
/// </summary>
public class RutasCuentaTests : ConVentana
{
    static readonly HttpClient http = new();
    static NorroVexWeb.Servidor? nuevo;
    static Cuenta? nueva;
    readonly NorroVexWeb.Servidor web;
    /// <summary>The window's own account object: signed out until a test signs it in.</summary>
    readonly Cuenta cuenta;
    readonly Func<IEnumerable<string>> discos = Rutas.Discos;
    readonly string clave = @"Software\NorroVexPruebas\" + Guid.NewGuid().ToString("N");

    public RutasCuentaTests() : base(Preparar()) { web = nuevo!; cuenta = nueva!; }

    /// <summary>Before the window: the web stand-in, and an account read from an empty folder of the test's own.</summary>
    static Cuenta Preparar()
    {
        var carpeta = Path.Combine(Path.GetTempPath(), "norrovex-web-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        nuevo = new NorroVexWeb.Servidor(Path.Combine(carpeta, "web"));
        Environment.SetEnvironmentVariable("DALTAVO_WEB", nuevo.Url);
        Environment.SetEnvironmentVariable("DALTAVO_DATOS", Path.Combine(carpeta, "vacia"));
        Cuenta.Pausa = TimeSpan.FromMilliseconds(20);
        return nueva = new Cuenta();
    }

    public override void Dispose()
    {
        base.Dispose();
        Rutas.Discos = discos;
        Registry.CurrentUser.DeleteSubKeyTree(clave, false);
        foreach (var v in new[] { "DALTAVO_WEB", "DALTAVO_PROGRAMAS", "DALTAVO_ESCRITORIO", "DALTAVO_INICIO", "DALTAVO_DESINSTALAR_CLAVE", "DALTAVO_PROTOCOLO_CLAVE" })
            Environment.SetEnvironmentVariable(v, null);
        web.Dispose();
        Directory.Delete(Path.GetDirectoryName(web.Carpeta)!, true);
    }

    /// <summary>Signs the window's account in: what the browser does with the page «Entrar con Discord» opens.</summary>
    void Entrar() => cuenta.Entrar(url => _ = http.GetAsync(url), TimeSpan.FromSeconds(20));

    /// <summary>Lets the window work until <paramref name="listo"/> holds and no job runs (at most 30 s).</summary>
    void Hasta(Func<bool> listo)
    {
        var fin = DateTime.Now.AddSeconds(30);
        while (!(listo() && !V.Ocupado) && DateTime.Now < fin) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(listo(), "it did not happen; asked: " + string.Join(" | ", Preguntas));
        Esperar();
    }

    static List<Instalacion> FiveMs() => Datos.Config.Instalaciones.Where(i => i.EsFiveM).ToList();

    /// <summary>Touches a row of «Todos tus juegos».</summary>
    void Elegir(Instalacion i) => Buscar<Lista>(V).Items.Cast<ListViewItem>().Single(x => x.Tag == i).Selected = true;

    static Mod ModEnGta()
    {
        var m = new Mod { Nombre = "Pistola", Piezas = [new Pieza { Archivo = "a.ydr", Rpf = "x64e.rpf", Interna = @"models\cdimages\weapons.rpf\w_pi_pistol.ydr" }] };
        Directory.CreateDirectory(Datos.CarpetaMod(m));
        File.WriteAllBytes(Path.Combine(Datos.CarpetaMod(m), "a.ydr"), Recurso(165, 40, 9));
        Datos.GuardarMod(m);
        return m;
    }

    [Fact]
    public void Tus_FiveM_se_agregan_se_hacen_principal_se_quitan_y_se_detectan()
    {
        var disco = Path.Combine(Raiz, "Disco");
        var otro = Juego.FiveM(Path.Combine(disco, "FiveM"));
        V.Ir("rutas");

        // «Agregar otro FiveM» opens the system's folder dialog, which can't be driven: the folder goes where the
        // button sends it, AgregarFiveM, and the page comes back.
        Assert.Null(Principal.AgregarFiveM(Path.Combine(otro, "mods")));
        Assert.Contains("ya está en tu lista", Principal.AgregarFiveM(otro));
        V.Ir("rutas");
        Assert.Equal([FiveM.Ruta, otro], FiveMs().Select(i => i.Ruta));
        Assert.Equal(Gta.Id, FiveMs()[1].Gta);

        Clic("Hacer principal");
        Assert.Equal([otro, FiveM.Ruta], FiveMs().Select(i => i.Ruta));
        Assert.Equal(otro, Datos.Config.FiveMAMano);
        Assert.Equal(otro, Buscar<Caja>(V).Text);

        Clic("Quitar");   // the first row: the main one
        Assert.Equal([FiveM.Ruta], FiveMs().Select(i => i.Ruta));
        Assert.Equal(FiveM.Ruta, Datos.Config.FiveMAMano);

        // «Detectar sola» looks on the disks (here only the test's own) and what it finds becomes the main one.
        Rutas.Discos = () => [disco + Path.DirectorySeparatorChar];
        Clic("Detectar sola");
        Datos.Cargar();
        Assert.Equal([otro, FiveM.Ruta], FiveMs().Select(i => i.Ruta));
        Assert.Null(Datos.Config.FiveMAMano);

        // A third, added from the card of step 3 with «Otro FiveM o GTA V…», is offered there at once.
        Juego.FiveM(Path.Combine(disco, "Games", "FiveM"));
        (V.Actual, V.RecienGuardado) = (new Analisis(), ModEnGta());
        V.Ir("instalar");
        AlAbrirse(f => Buscar<Button>(f, "Buscar automáticamente").PerformClick());
        Clic("Otro FiveM o GTA V…");
        Assert.Equal(3, Todos(V).OfType<Casilla>().Count(c => ((Instalacion)c.Tag).EsFiveM));
    }

    [Fact]
    public void Detectar_sola_encuentra_el_GTA_V_por_la_entrada_que_deja_su_instalador()
    {
        V.Ir("rutas");
        Elegir(Gta);
        Clic("Quitar de la lista");
        Assert.DoesNotContain(Gta, Datos.Config.Instalaciones);

        var entrada = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Path.GetFileName(clave);
        using (var k = Registry.CurrentUser.CreateSubKey(entrada)) { k.SetValue("DisplayName", "Grand Theft Auto V"); k.SetValue("InstallLocation", Gta.Ruta); }
        try { Buscar<Button>(Buscar<Caja>(V, Gta.Ruta).Parent, "Detectar sola").PerformClick(); Esperar(); }
        finally { Registry.CurrentUser.DeleteSubKeyTree(entrada, false); }
        Assert.Contains(Gta.Ruta, Datos.Config.Instalaciones.Where(i => !i.EsFiveM).Select(i => i.Ruta));
    }

    [Fact]
    public void Todos_tus_juegos_cambia_nombre_su_GTA_V_como_instala_y_quita_restaurando_antes()
    {
        var otroGta = new Instalacion { Nombre = "GTA V 2", Tipo = "GTAV", Ruta = Path.Combine(Raiz, "GTA 2") };
        Datos.Config.Instalaciones.Add(otroGta);
        Datos.Guardar();
        V.Ir("rutas");

        Elegir(FiveM);
        AlAbrirse(f => { Buscar<TextBox>(f).Text = "  FiveM del server "; Buscar<Button>(f, "Aceptar").PerformClick(); });
        Clic("Cambiar nombre");
        Assert.Equal("FiveM del server", FiveM.Nombre);

        Elegir(FiveM);
        Respuestas["¿Qué GTA V usa?"] = 1;
        Clic("Elegir su GTA V…");
        Assert.Equal(otroGta.Id, FiveM.Gta);

        // Editing the game itself takes consent: without it nothing changes; with it, the list says so.
        Elegir(Gta);
        Clic("Cambiar los archivos del juego (avanzado)");
        Assert.Contains("Editar el juego directamente", Preguntas);
        Assert.False(Gta.Directo);
        Respuestas["Editar el juego directamente"] = 0;
        Elegir(Gta);
        Clic("Cambiar los archivos del juego (avanzado)");
        Assert.True(Gta.Directo);
        Assert.NotNull(Gta.AceptoDirecto);
        Assert.Equal("GTA V (cambia el juego)", Buscar<Lista>(V).Items.Cast<ListViewItem>().Single(x => x.Tag == Gta).SubItems[1].Text);

        // A game with mods in it leaves the list only after they come out.
        var juego = Path.Combine(Gta.Ruta, "x64e.rpf");
        var original = Rpf.Hash(juego);
        Instalador.Instalar(ModEnGta(), Gta, true, null);
        Assert.NotEqual(original, Rpf.Hash(juego));
        Respuestas["Primero, restaurar"] = 0;
        Elegir(Gta);
        Clic("Quitar de la lista");
        Assert.Contains(Gta, Datos.Config.Instalaciones);
        Assert.Equal(original, Rpf.Hash(juego));
        Elegir(Gta);
        Clic("Quitar de la lista");
        Assert.DoesNotContain(Gta, Datos.Config.Instalaciones);
    }

    [Fact]
    public void Mi_cuenta_sin_conectar_y_conectada_ropa_codigo_descargas_e_historial()
    {
        V.Ir("cuenta");
        Assert.NotNull(Buscar<Button>(V, "Entrar con Discord"));
        Assert.Throws<InvalidOperationException>(() => Buscar<Button>(V, "Tengo un código…"));
        Clic("Mis descargas de la web");
        Assert.StartsWith("Entra con tu cuenta", Buscar<Galeria>(V).Controls[0].Text);

        // «Entrar con Discord» opens its page in the system's browser: the stand-in, first on PATH as in the start command.
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/navegador")) + Path.PathSeparator + path);
        try { Clic("Entrar con Discord"); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Hasta(() => Datos.Config.RevisoPremium != null);   // the account read again after signing in
        V.Ir("cuenta");
        Assert.NotNull(Buscar<Label>(V, "Gratis"));
        Clic("En FiveM (carpeta mods)");
        Assert.NotNull(Buscar<Button>(V, "✓ En FiveM (carpeta mods)"));
        Assert.Equal("fivem", new Cuenta().LeerYo().RopaDestino);   // the web has it

        string? ofrecido = null;
        AlAbrirse(f =>
        {
            Buscar<TextBox>(f).Text = " RG-SULT-02 ";
            AlAbrirse(c => { ofrecido = Buscar<Label>(c, "SULTAN RS CON MANEJO").Text; Buscar<Button>(c, "Cancelar").PerformClick(); });
            Buscar<Button>(f, "Aceptar").PerformClick();
        });
        Clic("Tengo un código…");
        Hasta(() => ofrecido != null);

        Clic("Mis descargas de la web");
        Hasta(() => Buscar<Galeria>(V).Controls.OfType<TarjetaFoto>().Any());
        var tarjeta = Assert.Single(Buscar<Galeria>(V).Controls.OfType<TarjetaFoto>());
        Assert.Equal("Sultan RS con manejo", ((DeLaWeb)tarjeta.Dato).Nombre);

        V.Ir("cuenta");
        Clic("Historial");
        var lineas = Buscar<TextBox>(V).Lines;
        Assert.EndsWith("No instalé \"Sultan RS con manejo\" de la web: lo cancelaste.", lineas[0]);
        Assert.EndsWith("Usaste el código RG-SULT-02 (un regalo): \"Sultan RS con manejo\".", lineas[1]);
        Assert.EndsWith("La ropa va ahora: En FiveM (carpeta mods).", lineas[2]);
    }

    [Fact]
    public void Salir_de_mi_cuenta_repinta_la_insignia_de_arriba()
    {
        Entrar();
        V.Ir("cuenta");
        var repintada = false;
        V.Barra.Invalidated += (_, _) => repintada = true;
        Clic("Salir de mi cuenta");
        Assert.False(cuenta.Conectada);
        Assert.True(repintada, "the bar still shows the account that left");
    }

    [Fact]
    public void Un_enlace_que_llega_mientras_trabaja_espera_y_despues_se_instala_el_ultimo()
    {
        Entrar();
        using var puerta = new ManualResetEventSlim();
        V.Trabajar("Trabajando…", _ => { puerta.Wait(); return null; });
        string? ofrecido = null;
        AlAbrirse(c =>
        {
            ofrecido = Buscar<Label>(c, "PISTOLA ROJA").Text;
            Buscar<Casilla>(c).Checked = true;   // the first place offered: the FiveM
            Buscar<Button>(c, "Instalar").PerformClick();
        });

        V.Pedido("norrovex://instalar?u=%2Fdescargas%2Fzip%3Fid%3Dcarabina_oro");
        V.Pedido("norrovex://instalar?u=%2Fdescargas%2Fzip%3Fid%3Dpistola_roja&n=Pistola%20Roja");
        Thread.Sleep(300);
        Application.DoEvents();
        Assert.Null(ofrecido);   // nothing while the job runs
        puerta.Set();

        Hasta(() => Datos.Inv.Puestas.Any());
        Assert.Equal("PISTOLA ROJA", ofrecido);
        // Its vertical grip brings the player's animation pack from the web with it.
        Assert.Equal(["Pistola Roja", "Tu pack de animaciones"], Datos.Mods().Select(m => m.Nombre).OrderBy(n => n, StringComparer.Ordinal));
        Assert.All(Datos.Inv.Puestas, p => Assert.Equal(FiveM.Id, p.Inst));
    }

    [Theory]
    [InlineData(0, 0)]   // restore the game, keep the data
    [InlineData(1, 1)]   // leave the mods in, delete the data
    public void Desinstalar_deja_el_juego_y_los_datos_como_se_contesto(int juego, int datos)
    {
        var app = Path.Combine(Raiz, "Programas", "NorroVex");
        Directory.CreateDirectory(app);
        Environment.SetEnvironmentVariable("DALTAVO_PROGRAMAS", app);
        File.WriteAllText(Instalada.Exe, "MZ NorroVex");
        foreach (var (v, d) in new[] { ("DALTAVO_ESCRITORIO", "Escritorio"), ("DALTAVO_INICIO", "Inicio") })
        {
            Environment.SetEnvironmentVariable(v, Path.Combine(Raiz, d));
            Directory.CreateDirectory(Path.Combine(Raiz, d));
        }
        File.WriteAllText(Instalada.AccesoEscritorio, "lnk");
        File.WriteAllText(Instalada.AccesoInicio, "lnk");
        Environment.SetEnvironmentVariable("DALTAVO_DESINSTALAR_CLAVE", clave + @"\Desinstalar");
        Environment.SetEnvironmentVariable("DALTAVO_PROTOCOLO_CLAVE", clave + @"\norrovex");
        using (var k = Registry.CurrentUser.CreateSubKey(Instalada.Clave)) k.SetValue("DisplayName", "NorroVex");
        Protocolo.Registrar(Instalada.Exe);
        var rpf = Path.Combine(Gta.Ruta, "x64e.rpf");
        var original = Rpf.Hash(rpf);
        Gta.Directo = true;
        Gta.AceptoDirecto = DateTime.Now;
        Datos.Guardar();
        Instalador.Instalar(ModEnGta(), Gta, true, null);
        Respuestas["Desinstalar NorroVex"] = juego;
        Respuestas["Tus datos"] = datos;

        // As Windows runs it from Installed Apps: the program with --desinstalar.
        typeof(Program).Assembly.EntryPoint!.Invoke(null, [new[] { "--desinstalar" }]);

        Assert.Equal(["Desinstalar NorroVex", "Tus datos", "NorroVex desinstalada"], Preguntas);
        Assert.Equal(juego == 0, Rpf.Hash(rpf) == original);
        Assert.Equal(datos == 0, Directory.Exists(Datos.Carpeta));
        Assert.False(Directory.Exists(app));
        Assert.False(File.Exists(Instalada.AccesoEscritorio) || File.Exists(Instalada.AccesoInicio));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Instalada.Clave));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Protocolo.Clave));
    }

    [Fact]
    public void Instalar_deja_la_exe_sola_y_esa_arranca_desde_su_carpeta()
    {
        Environment.SetEnvironmentVariable("DALTAVO_PROGRAMAS", Path.Combine(Raiz, "Programas", "NorroVex"));
        foreach (var v in new[] { "DALTAVO_ESCRITORIO", "DALTAVO_INICIO" }) Environment.SetEnvironmentVariable(v, Path.Combine(Raiz, v));
        Environment.SetEnvironmentVariable("DALTAVO_DESINSTALAR_CLAVE", clave + @"\Desinstalar");

        Instalada.Instalar(typeof(Program).Assembly.Location);

        Assert.Equal([Instalada.Exe], Directory.GetFiles(Instalada.Carpeta));
        using (var k = Registry.CurrentUser.OpenSubKey(Instalada.Clave)!) Assert.Equal($"\"{Instalada.Exe}\" --desinstalar", k.GetValue("UninstallString"));
        // The installed copy on its own, started as the program starts it, runs its administrator task.
        var arch = Path.Combine(Raiz, "trabajo.json");
        File.WriteAllText(arch, System.Text.Json.JsonSerializer.Serialize(new { Carpeta = Datos.Carpeta, Accion = "mod", Mod = new Mod { Nombre = "Pistola" } }));
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Instalada.Exe, $"--elevado \"{arch}\"") { UseShellExecute = false })!;
        Assert.True(p.WaitForExit(60000));
        Assert.Equal((0, "\"Pistola\" no estaba puesto en el juego."), (p.ExitCode, File.ReadAllText(arch + ".txt")));
    }

    [Fact]
    public void QuitarSuelta_borra_solo_la_copia_identica_a_la_instalada()
    {
        Environment.SetEnvironmentVariable("DALTAVO_PROGRAMAS", Path.Combine(Raiz, "Programas", "NorroVex"));
        Directory.CreateDirectory(Instalada.Carpeta);
        File.WriteAllText(Instalada.Exe, "MZ 1.0.0");
        var igual = Path.Combine(Raiz, "Descargas", "NorroVex.exe");
        var otra = Path.Combine(Raiz, "Otra", "NorroVex.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(igual)!);
        Directory.CreateDirectory(Path.GetDirectoryName(otra)!);
        File.WriteAllText(igual, "MZ 1.0.0");
        File.WriteAllText(otra, "MZ 0.9.0");

        foreach (var f in new[] { igual, otra, Instalada.Exe }) Instalada.QuitarSuelta(f);

        Assert.False(File.Exists(igual));
        Assert.True(File.Exists(otra));
        Assert.True(File.Exists(Instalada.Exe));
    }

    [Fact]
    public void Una_segunda_copia_le_pasa_el_enlace_a_la_abierta_y_se_cierra()
    {
        // This process is the copy that is open: it holds the mark and listens, as Main does.
        using var marca = Instancia.Marca()!;
        Assert.True(Instancia.Tomar(marca, 0));
        var llegados = new BlockingCollection<string>();
        Instancia.Escuchar(llegados.Add);
        const string enlace = "norrovex://instalar?u=%2Fdescargas%2Fzip%3Fid%3Dpistola_roja&n=Pistola%20Roja";

        // The program from the build folder (the test runner loads a shadow copy of it, without its libraries).
        var exe = new Uri(typeof(Instancia).Assembly.CodeBase).LocalPath;
        using var otra = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" \"{enlace}\"") { UseShellExecute = false })!;
        try
        {
            Assert.True(llegados.TryTake(out var llegado, 20000), "the link did not reach the open copy");
            Assert.Equal(enlace, llegado);
            Assert.True(otra.WaitForExit(10000), "the second copy stayed open");
        }
        finally { if (!otra.HasExited) otra.Kill(); }
        Thread.Sleep(200);   // the listener stays on this test's channel: it reads DALTAVO_DATOS again before that goes
    }
}
