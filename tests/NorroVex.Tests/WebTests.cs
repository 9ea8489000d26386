using System.IO.Compression;
using System.Net.Http;
using System.Net;
using System.Text;
using System.Web;
using Xunit;

namespace NorroVex.Tests;

/// <summary>The account and web jobs against the web stand-in, hosted here on loopback and reached through DALTAVO_WEB.</summary>
public class WebTests : ConCarpeta
{
    /// <summary>
    /// Shared by every test; only used to make the calls the browser would make.
    /// </summary>
    static readonly HttpClient http = new();
    readonly NorroVexWeb.Servidor web;

    public WebTests()
    {
        // Each test gets its own server and data folder, so tokens, sessions and reports never
        // carry over between tests.
        web = new NorroVexWeb.Servidor(Path.Combine(Raiz, "web"));
        Environment.SetEnvironmentVariable("DALTAVO_WEB", web.Url);
        // Pausa is static, so this 20 ms value holds for every Cuenta in the run.
        Cuenta.Pausa = TimeSpan.FromMilliseconds(20);
        // Progreso is shared state; the download tests check its cancel, so it is started afresh
        // for each test.
        Progreso.Empezar();
    }

    public override void Dispose()
    {
        // The server goes first, then the variable, and the base class deletes the folder the
        // server was serving from.
        web.Dispose();
        Environment.SetEnvironmentVariable("DALTAVO_WEB", null);
        base.Dispose();
    }

    /// <summary>Signs in with a token of the test's own: the call back the sign-in page would make.</summary>
    Cuenta Conectada(string token)
    {
        var c = new Cuenta();
        c.Entrar(url =>
        {
            // The sign-in URL carries the local port to call back on and the state value Entrar
            // expects back; both are read from its query.
            var q = HttpUtility.ParseQueryString(new Uri(url).Query);
            // The request is fired without waiting, because Entrar itself blocks for up to 20 s
            // until this call arrives.
            _ = http.GetAsync($"http://127.0.0.1:{q["puerto"]}/listo?estado={q["conectar"]}&token={token}");
        }, TimeSpan.FromSeconds(20));
        return c;
    }

    static Protocolo.Pedido Item(string id) => Protocolo.Leer("norrovex://instalar?u=" + Uri.EscapeDataString("/descargas/zip?id=" + id))!;

    [Fact]
    public void Entrar_por_la_pagina_de_la_web_conecta_y_Salir_olvida_la_sesion()
    {
        var c = new Cuenta();
        Task<HttpStatusCode>? ajena = null;
        c.Entrar(url => ajena = Task.Run(async () =>
        {
            // A call back of another sign-in is refused first; then the browser opens the real page.
            var q = HttpUtility.ParseQueryString(new Uri(url).Query);
            // A call back with a state Entrar did not issue must be refused with 400, not taken as
            // the sign-in.
            var r = await http.GetAsync($"http://127.0.0.1:{q["puerto"]}/listo?estado=otro&token=cma_ajeno");
            await http.GetAsync(url);
            return r.StatusCode;
        }), TimeSpan.FromSeconds(20));

        // Result blocks until the helper task ends, after both requests were sent.
        Assert.Equal(HttpStatusCode.BadRequest, ajena!.Result);
        Assert.Equal("Prueba · gratis", c.Nombre);
        // A new Cuenta reads the stored session, so this shows the sign-in was saved and not only
        // held in memory.
        Assert.True(new Cuenta().Conectada);   // kept for the next start
        c.Salir();
        Assert.False(c.Conectada);
        Assert.False(new Cuenta().Conectada);
    }

    [Fact]
    public void Una_sesion_vencida_desconecta_y_pide_entrar_de_nuevo()
    {
        var c = Conectada(web.NuevoToken());
        // Salir on a second object ends the session on the web, while c still holds it until its
        // next request.
        new Cuenta().Salir();   // the same session, closed from elsewhere

        // The next read gets the refused session, turns it into a notice and marks c as signed
        // out.
        var a = Assert.Throws<Aviso>(() => c.LeerYo());
        Assert.Contains("Vuelve a entrar con Discord", a.Message);
        Assert.False(c.Conectada);
    }

    [Fact]
    public void BajarPack_espera_su_turno_y_baja_el_zip()
    {
        var c = Conectada(web.NuevoToken());
        var lineas = new List<string>();

        Assert.Equal("Pistola Roja", c.Info(Item("pistola_roja")).Nombre);
        var zip = c.BajarPack(Item("pistola_roja"), Path.Combine(Raiz, "bajadas"), lineas.Add);

        Assert.Contains(lineas, l => l.StartsWith("En cola"));
        Assert.Contains(lineas, l => l.StartsWith("La web está armando"));
        using (var z = ZipFile.OpenRead(zip)) Assert.NotNull(z.GetEntry("daltavo.json"));
        Assert.Contains(c.Descargas(), d => d.Nombre == "Pistola Roja");
        Assert.NotNull(c.Foto(Item("pistola_roja")));
    }

    [Fact]
    public void BajarPack_cancelado_en_la_cola_o_que_la_web_no_puede_armar_avisa()
    {
        var c = Conectada(web.NuevoToken());

        // Cancelling from inside the progress callback stops the wait and surfaces as a notice
        // with Progreso's own cancel text.
        var cancelado = Assert.Throws<Aviso>(() => c.BajarPack(Item("pistola_roja"), Raiz, _ => Progreso.Cancelar()));
        Assert.Equal(Progreso.Cancelaste, cancelado.Message);
        // Progreso is still cancelled from the call above; without restarting it, the next
        // downloads would also stop as cancelled.
        Progreso.Empezar();
        Assert.Contains("no pudo armar", Assert.Throws<Aviso>(() => c.BajarPack(Item("pack_roto"), Raiz, null)).Message);
        Assert.Contains("/precios", Assert.Throws<Aviso>(() => c.BajarPack(Item("carabina_oro"), Raiz, null)).Message);
    }

    [Fact]
    public void Codigos_ropa_y_reportes()
    {
        var c = Conectada(web.NuevoToken());

        Assert.Equal("Sultan RS con manejo", c.UsarCodigo("RG-SULT-02").Nombre);
        Assert.Throws<Aviso>(() => c.UsarCodigo("NO-EXISTE"));
        c.CambiarRopa("fivem");
        Assert.Equal("fivem", c.LeerYo().RopaDestino);
        c.Reportar("No carga mi pistola", Reporte.Juntar());
        var reporte = Assert.Single(Directory.GetDirectories(Path.Combine(web.Carpeta, "reportes")));
        // A second upload to the same report folder is stored next to the first, as datos2.json.
        c.SumarAReporte(Path.GetFileName(reporte), "{\"mas\": 1}");
        Assert.Equal(["datos1.json", "datos2.json"], Directory.GetFiles(reporte, "datos*.json").Select(Path.GetFileName).OrderBy(x => x));
        Assert.Contains("\"archivos\"", File.ReadAllText(Path.Combine(reporte, "datos1.json")));   // what Reporte.Juntar gathered
    }

    [Fact]
    public void Manejo_vuelve_a_poner_el_de_la_cuenta_y_lo_saca_si_ya_no_lo_tiene()
    {
        var token = web.NuevoToken();
        var c = Conectada(token);
        var fivem = new Instalacion { Nombre = "FiveM", Tipo = "FiveM", Ruta = Juego.FiveM(Raiz) };
        Datos.Config.Instalaciones.Add(fivem);
        // Both cars as the web serves them, the premium one while the account pays.
        web.PonerPlan(token, "premium");
        c.UsarCodigo("RG-SULT-02");
        foreach (var id in new[] { "sultan_manejo", "elegy_premium" }) Instalador.DeLaWeb(c, Item(id), [fivem], true, _ => { }, null);
        web.PonerPlan(token, "gratis");
        // The handling file as the account serves it, kept to compare after the game's copy is
        // overwritten below.
        var meta = c.LeerManejo(["veh_sultanrs"])["veh_sultanrs"]!["handling_daltavo_sultanrs.meta"];
        // Something else changes the handling in the game.
        var skin = Path.Combine(fivem.Ruta, "mods", "Skin.rpf");
        Rpf.Libre(skin);
        // Replaces the sultan handling inside the game's archive, as another program would.
        Rpf.Poner(Rpf.Abrir(skin), @"content\skin.rpf\handling_daltavo_sultanrs.meta", Encoding.UTF8.GetBytes("<otro/>"));

        var avisos = Manejo.Comprobar(c);

        // One notice for the sultan file rewritten from the account and one for the premium elegy
        // file removed, now that the plan is free.
        Assert.Equal(2, avisos.Count);   // sultanrs put back; elegy (premium) taken out of a free account
        Assert.Equal(meta, Rpf.Leer(Rpf.Buscar(Rpf.Abrir(skin), @"content\skin.rpf\handling_daltavo_sultanrs.meta")));
        Assert.Null(Rpf.Buscar(Rpf.Abrir(skin), @"content\skin.rpf\handling_daltavo_elegy.meta"));
        Assert.Equal("sultanrs", Assert.Single(Datos.Mods().Single(m => m.Nombre == "Sultan RS con manejo").Manejo!).Modelo);
    }

    [Fact]
    public void Un_arma_de_empunadura_vertical_en_FiveM_baja_tu_pack_de_animaciones_para_ella()
    {
        var c = Conectada(web.NuevoToken());
        Datos.Config.RutaGta = Juego.Gta(Raiz, Recurso);
        var fivem = new Instalacion { Nombre = "FiveM", Tipo = "FiveM", Ruta = Juego.FiveM(Raiz) };
        Datos.Config.Instalaciones.Add(fivem);
        Instalador.DeLaWeb(c, Item("pistola_roja"), [fivem], true, _ => { }, null);
        // Installing the pistol leaves an animation pack owed for this FiveM; the value returned
        // here is what PackJugador installs.
        var pack = Instalador.PackPendiente(fivem, null)!;

        Instalador.PackJugador(c, fivem, _ => { }, pack);

        Assert.Equal("juego", Ordenar.PackAnimaciones([fivem]));
        Assert.Null(Instalador.PackPendiente(fivem, null));
        var skin = Rpf.Abrir(Path.Combine(fivem.Ruta, "mods", "Skin.rpf"));
        Assert.NotNull(Rpf.Buscar(skin, Rpf.SkinFinal + @"\anim@w_pi_pistol.ycd"));
        // The pack's animations go into the skin archive and its content.xml now names the weapon
        // animations file.
        Assert.Contains(":/weaponanimations.meta</filename>", Encoding.UTF8.GetString(Rpf.Leer(Rpf.Buscar(skin, @"content\skin.rpf\content.xml")!)));
        // Left as it was and the pistol put back from the library: its pack is owed again.
        Instalador.RestaurarInstalacion(fivem);
        // After the game is restored and the pistol reinstalled from the library, PackPendiente
        // reports the pack as owed again.
        Instalador.Instalar(Datos.Mods().Single(m => m.Nombre == "Pistola Roja"), fivem, true, null, false);
        Assert.Equal("juego", Instalador.PackPendiente(fivem, null));
        // Changed again in Mi Skin from the web, with no weapon asked: the one that comes keeps its grip.
        MiSkin.DeLaWeb(c, Item("pistola_roja"), fivem, "w_pi_pistol", null, _ => { });
        // The newest change in the inventory points to the mod that came from the web; its grip
        // keeps the pistol's model.
        Assert.Equal("w_pi_pistol", Assert.Single(Datos.ModPorId(Datos.Inv.Cambios[^1].Nuevo)!.Agarre!).Modelo);
    }

    [Fact]
    public void Actualizador_ve_la_version_nueva_comprueba_su_huella_y_cambia_la_exe()
    {
        var exe = Encoding.ASCII.GetBytes("MZ la version nueva");
        web.PonerVersion("9.9.9", exe, "9.0.0");

        var n = Actualizador.Buscar()!;

        Assert.True(Actualizador.EsNueva(n));
        Assert.True(Actualizador.Obligatoria(n));
        var carpeta = Path.Combine(Raiz, "nueva");
        // A hash that doesn't match the downloaded bytes makes Bajar throw, and nothing is left in
        // the folder.
        Assert.Throws<Aviso>(() => Actualizador.Bajar(n with { Sha256 = new string('0', 64) }, carpeta, null));
        Assert.Empty(Directory.GetFiles(carpeta));
        var nuevo = Actualizador.Bajar(n, carpeta, null);
        var propia = Path.Combine(Raiz, "NorroVex.exe");
        File.WriteAllText(propia, "la vieja");
        // The running exe's file is swapped for the new one, with the old one kept beside it as
        // .viejo until LimpiarViejo removes it.
        Actualizador.Reemplazar(propia, nuevo);
        Assert.Equal(exe, File.ReadAllBytes(propia));
        Assert.Equal("la vieja", File.ReadAllText(propia + ".viejo"));
        Actualizador.LimpiarViejo(propia);
        Assert.False(File.Exists(propia + ".viejo"));
    }

    [Fact]
    public void Sin_pagar_el_premium_se_retira_y_con_un_plan_se_conserva()
    {
        var token = web.NuevoToken();
        var c = Conectada(token);
        Datos.Config.RutaGta = Juego.Gta(Raiz, Recurso);
        var gta = new Instalacion { Nombre = "GTA V", Tipo = "GTAV", Ruta = Datos.Config.RutaGta };
        Datos.Config.Instalaciones.Add(gta);
        var m = new Mod { Nombre = "Carabina de oro", Premium = true, Piezas = [new Pieza { Archivo = "a.ydr", Rpf = "x64e.rpf", Interna = @"models\cdimages\weapons.rpf\w_pi_pistol.ydr" }] };
        Directory.CreateDirectory(Datos.CarpetaMod(m));
        File.WriteAllBytes(Path.Combine(Datos.CarpetaMod(m), "a.ydr"), Recurso(165, 40, 1));
        Datos.GuardarMod(m);
        Instalador.Instalar(m, gta, true, null);

        Assert.False(c.LeerYo().ConservarPremium);
        // The plan does not keep premium, so the installed premium mod is taken out of the game
        // and its name returned.
        Assert.Equal(["Carabina de oro"], Instalador.RetirarPremium(_ => { }));
        Assert.Empty(Datos.Inv.Puestas);

        // Once the plan is premium, the account reports that premium mods may stay.
        web.PonerPlan(token, "premium");
        Assert.True(c.LeerYo().ConservarPremium);
    }
}
