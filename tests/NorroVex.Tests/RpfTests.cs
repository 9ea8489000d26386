/*
 * Exercises the Rpf archive helpers on real files under Raiz. Construir writes archives,
 * Abrir/Archivos/Buscar/Leer read them back, Poner/Sacar edit an opened archive before
 * ArreglarLargo, and CrearSkin, EntradaMeta and DispositivoPropio handle a skin's device name and
 * content.xml entries. The last test shows that opening a bad file depends on Datos.Config.RutaGta
 * being set.
 */
using System.Text;
using Xunit;

namespace NorroVex.Tests;

public class RpfTests : ConCarpeta
{
    static byte[] Texto(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public void Construir_y_leer_devuelve_cada_archivo_tambien_en_un_rpf_anidado()
    {
        var adentro = Path.Combine(Raiz, "dlc.rpf");
        Rpf.Construir(adentro, [("data/handling.meta", Texto("<handling/>"))]);
        var ydr = Recurso(165, 3000, 1);
        var ruta = Path.Combine(Raiz, "mod", "paquete.rpf");
        Rpf.Construir(ruta, [
            ("assembly.xml", Texto("<package/>")),
            (@"x64\Weapons\W_PI_Pistol.ydr", ydr),
            (@"x64\dlc.rpf", File.ReadAllBytes(adentro))]);

        var archivos = Rpf.Archivos(Rpf.Abrir(ruta));

        // Keys come back lowercased and with backslashes, even for the forward-slash path written
        // inside the nested archive. The nested archive's files are listed through its own path,
        // for example x64\dlc.rpf\data\handling.meta.
        Assert.Equal([@"assembly.xml", @"x64\dlc.rpf\data\handling.meta", @"x64\weapons\w_pi_pistol.ydr"], archivos.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal(Texto("<package/>"), Rpf.Leer(archivos["assembly.xml"]));
        Assert.Equal(ydr, Rpf.Leer(archivos[@"x64\weapons\w_pi_pistol.ydr"]));
        Assert.Equal(Texto("<handling/>"), Rpf.Leer(archivos[@"x64\dlc.rpf\data\handling.meta"]));
        File.Delete(ruta);   // nothing keeps the archive open
    }

    [Fact]
    public void Poner_reemplaza_y_devuelve_lo_de_antes_y_Sacar_lo_quita()
    {
        var ruta = Path.Combine(Raiz, "a.rpf");
        var vieja = Recurso(13, 40, 2);
        Rpf.Construir(ruta, [(@"x64\w_sb_smg.ytd", vieja), ("otro.meta", Texto("x"))]);
        var r = Rpf.Abrir(ruta);
        var nueva = Recurso(13, 900, 3);

        // The lookup ignores case: W_SB_SMG matches the stored w_sb_smg and returns the bytes it
        // replaced. A path not yet present returns null and adds the entry, creating the nuevo
        // folder.
        Assert.Equal(vieja, Rpf.Poner(r, @"x64\W_SB_SMG.ytd", nueva));
        Assert.Null(Rpf.Poner(r, @"x64\nuevo\w_sb_smg_hi.ytd", vieja));
        Rpf.Sacar(r, "otro.meta");
        // The edits are checked by reopening the file after ArreglarLargo, not through the open
        // handle.
        Rpf.ArreglarLargo(r);

        var archivos = Rpf.Archivos(Rpf.Abrir(ruta));
        Assert.Equal([@"x64\nuevo\w_sb_smg_hi.ytd", @"x64\w_sb_smg.ytd"], archivos.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal(nueva, Rpf.Leer(archivos[@"x64\w_sb_smg.ytd"]));
        Assert.Equal(vieja, Rpf.Leer(archivos[@"x64\nuevo\w_sb_smg_hi.ytd"]));
    }

    [Fact]
    public void CrearSkin_tiene_su_dispositivo_y_las_entradas_de_metas()
    {
        var ruta = Path.Combine(Raiz, "FiveM.app", "mods", "Skin.rpf");
        Rpf.CrearSkin(ruta);
        var skin = Rpf.Abrir(ruta);
        var dev = Rpf.Dispositivo(skin);
        // The device name is "daltavo_" followed by ten lowercase hex digits. A new skin already
        // has its own, so DispositivoPropio reports no change.
        Assert.Matches("^daltavo_[0-9a-f]{10}$", dev);
        Assert.Equal(3, Rpf.Todos(skin).Count());   // Skin.rpf, content\skin.rpf and its x64\skin_final.rpf
        Assert.False(Rpf.DispositivoPropio(skin));   // already its own device
        Assert.True(Rpf.DeDaltavo(ruta));

        string Contenido() => Encoding.UTF8.GetString(Rpf.Leer(Rpf.Buscar(Rpf.Abrir(ruta), @"content\skin.rpf\content.xml")));
        Rpf.EntradaMeta(skin, "handling_daltavo_adder.meta", "HANDLING_FILE", true);
        // Adding the same entry twice leaves one filename/fileType pair, and passing false removes
        // it again.
        Rpf.EntradaMeta(skin, "handling_daltavo_adder.meta", "HANDLING_FILE", true);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Contenido(), dev + ":/handling_daltavo_adder.meta</filename>\\s*<fileType>HANDLING_FILE</fileType>"));
        Rpf.EntradaMeta(skin, "handling_daltavo_adder.meta", "HANDLING_FILE", false);
        Assert.DoesNotContain("handling_daltavo_adder", Contenido());
    }

    [Fact]
    public void DispositivoPropio_cambia_la_plantilla_por_un_dispositivo_nuevo()
    {
        var ruta = Path.Combine(Raiz, "mods", "ajeno.rpf");
        // A package from elsewhere still on the template device, its DLC a nested archive.
        var interno = Path.Combine(Raiz, "skin.rpf");
        // The spaces around mod_template in deviceName are not kept: Dispositivo reads it as
        // "mod_template".
        Rpf.Construir(interno, [("setup2.xml", Texto("<SSetupData><deviceName> mod_template </deviceName></SSetupData>")),
            ("content.xml", Texto("<dataFiles><Item><filename>mod_template:/a.meta</filename></Item></dataFiles>"))]);
        Rpf.Construir(ruta, [(@"content\skin.rpf", File.ReadAllBytes(interno))]);
        var skin = Rpf.Abrir(ruta);
        Assert.Equal("mod_template", Rpf.Dispositivo(skin));

        Assert.True(Rpf.DispositivoPropio(skin));

        var dev = Rpf.Dispositivo(Rpf.Abrir(ruta));
        Assert.StartsWith("daltavo_", dev);
        // The rename reaches content.xml inside the nested archive too: the entry now points at
        // the new device.
        Assert.Contains(dev + ":/a.meta", Encoding.UTF8.GetString(Rpf.Leer(Rpf.Buscar(Rpf.Abrir(ruta), @"content\skin.rpf\content.xml"))));
    }

    [Fact]
    public void Abrir_un_archivo_que_no_es_rpf_da_un_aviso()
    {
        var ruta = Path.Combine(Raiz, "roto.rpf");
        // File.WriteAllText needs the folder to exist and throws otherwise.
        Directory.CreateDirectory(Raiz);
        File.WriteAllText(ruta, "esto no es un archivo de GTA V");

        // Without a GTA V there are no keys to try: the user is asked to find it.
        Assert.Equal(Rutas.SinGta, Assert.Throws<Aviso>(() => Rpf.Abrir(ruta)).Message);
        // Juego.Gta lays out a game folder and returns its path. With RutaGta set, the failure
        // becomes the "not a sound .rpf" notice naming the file.
        Datos.Config.RutaGta = Juego.Gta(Raiz, Recurso);
        var a = Assert.Throws<Aviso>(() => Rpf.Abrir(ruta));
        Assert.Equal("No pude leer roto.rpf: no parece un .rpf de GTA V sano.", a.Message);
    }
}
