/*
 * Drives Instalador, Biblioteca and MiSkin end to end on disk. Each test gets a game folder from
 * Juego.Gta and a FiveM folder from Juego.FiveM under its own Raiz, and registers both as
 * installs. Mods are made either from archives, through Biblioteca.Analizar and Guardar, or
 * directly by ModCon. An install is checked by reading the piece back out of its .rpf, and a
 * restore by comparing bytes or hashes with what was there before. Datos.Inv records what was put,
 * so most tests also check that its lists empty.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace NorroVex.Tests;

public class InstaladorTests : ConCarpeta
{
    /// <summary>
    /// The pistol's path inside x64e.rpf, shared by most tests.
    /// </summary>
    const string Pistola = @"models\cdimages\weapons.rpf\w_pi_pistol.ydr";
    readonly Instalacion gta, fivem;

    public InstaladorTests()
    {
        Datos.Config.RutaGta = Juego.Gta(Raiz, Recurso);
        // The fivem install points at gta through its Gta id.
        gta = new Instalacion { Nombre = "GTA V", Tipo = "GTAV", Ruta = Datos.Config.RutaGta };
        fivem = new Instalacion { Nombre = "FiveM", Tipo = "FiveM", Ruta = Juego.FiveM(Raiz), Gta = gta.Id };
        Datos.Config.Instalaciones.AddRange([gta, fivem]);
    }

    /// <summary>
    /// Builds a path under the gta install: Archivo("mods", "x64e.rpf") is its mods copy and
    /// Archivo("x64e.rpf") is the game's own file.
    /// </summary>
    string Archivo(params string[] partes) => Path.Combine([gta.Ruta, .. partes]);
    static string Hash(string f) => Rpf.Hash(f);
    /// <summary>
    /// Opens the .rpf, finds the inner path and returns the bytes stored there.
    /// </summary>
    static byte[] Leer(string rpf, string interna) => Rpf.Leer(Rpf.Buscar(Rpf.Abrir(rpf), interna));

    /// <summary>A library mod as the program keeps it: its files in its folder and its pieces.</summary>
    static Mod ModCon(string nombre, params (string rpf, string interna, byte[] datos)[] piezas)
    {
        var m = new Mod { Nombre = nombre };
        Directory.CreateDirectory(Datos.CarpetaMod(m));
        foreach (var (rpf, interna, datos) in piezas)
        {
            // The file name is the piece's index followed by the inner file name, e.g.
            // 0_w_pi_pistol.ydr, so two pieces with the same inner name do not overwrite each
            // other in the mod folder.
            var archivo = m.Piezas.Count + "_" + interna.Split('\\').Last();
            File.WriteAllBytes(Path.Combine(Datos.CarpetaMod(m), archivo), datos);
            m.Piezas.Add(new Pieza { Archivo = archivo, Rpf = rpf, Interna = interna, Que = nombre });
        }
        // The mod is saved only after all its files are written.
        Datos.GuardarMod(m);
        return m;
    }

    [Fact]
    public void Un_paquete_de_skin_de_un_zip_va_al_Skin_rpf_de_FiveM_y_al_restaurar_vuelve_el_de_antes()
    {
        // The user's own Skin.rpf, already in FiveM.
        var skin = Path.Combine(fivem.Ruta, "mods", "Skin.rpf");
        Rpf.CrearSkin(skin);
        // The bytes before the install, so the restore can be checked byte for byte.
        var antes = File.ReadAllBytes(skin);
        // A pack: a skin package with a weapon and a handling meta listed in its content.xml.
        var paquete = Path.Combine(Raiz, "pack", "mods", "Skin.rpf");
        Rpf.CrearSkin(paquete);
        var r = Rpf.Abrir(paquete);
        var ydr = Recurso(165, 500, 9);
        Rpf.Poner(r, Rpf.SkinFinal + @"\w_pi_pistol.ydr", ydr);
        Rpf.Poner(r, @"content\skin.rpf\handling_daltavo_adder.meta", Encoding.UTF8.GetBytes("<CHandlingDataMgr/>"));
        // Lists the meta in the pack's content.xml with the HANDLING_FILE type.
        Rpf.EntradaMeta(r, "handling_daltavo_adder.meta", "HANDLING_FILE", true);
        var zip = Path.Combine(Raiz, "pistola.zip");
        // The zip is made from the mods folder, so Skin.rpf sits at its root.
        ZipFile.CreateFromDirectory(Path.Combine(Raiz, "pack", "mods"), zip);

        var m = Biblioteca.Guardar(Biblioteca.Analizar([zip], null), "Pistola dorada");
        var hecho = Instalador.Instalar(m, fivem, true, null);

        Assert.Equal("Listo: \"Pistola dorada\" en FiveM.", hecho);
        // The pistol lands in the user's own Skin.rpf, at the same inner path it had in the pack.
        Assert.Equal(ydr, Leer(skin, Rpf.SkinFinal + @"\w_pi_pistol.ydr"));
        var dev = Rpf.Dispositivo(Rpf.Abrir(skin));
        // The content.xml entry must carry the device that Rpf.Dispositivo reads from the user's
        // Skin.rpf.
        Assert.Contains($"<filename>{dev}:/handling_daltavo_adder.meta</filename>", Encoding.UTF8.GetString(Leer(skin, @"content\skin.rpf\content.xml")));
        Assert.True((File.GetAttributes(skin) & FileAttributes.ReadOnly) != 0);   // it holds a handling_daltavo_ meta

        Instalador.RestaurarMod(m);

        // The restore gives the file back byte for byte and empties both inventory lists.
        Assert.Equal(antes, File.ReadAllBytes(skin));
        Assert.Empty(Datos.Inv.Puestas);
        Assert.Empty(Datos.Inv.Archivos);
    }

    [Fact]
    public void Un_mod_en_7z_se_abre_y_se_instala_como_su_zip()
    {
        var suelto = Directory.CreateDirectory(Path.Combine(Raiz, "suelto")).FullName;
        var ydr = Recurso(165, 120, 8);
        File.WriteAllBytes(Path.Combine(suelto, "w_pi_combatpistol.ydr"), ydr);
        var siete = Path.Combine(Raiz, "pistola.7z");
        // bsdtar is run in the folder itself, so the entry has no folder part, just like the zip
        // made next.
        using (var p = Process.Start(new ProcessStartInfo("bsdtar", $"--format 7zip -cf \"{siete}\" w_pi_combatpistol.ydr") { WorkingDirectory = suelto, UseShellExecute = false })!)
            p.WaitForExit();
        var zip = Path.Combine(Raiz, "pistola.zip");
        ZipFile.CreateFromDirectory(suelto, zip);
        // The same 7z inside a zip, as a download often comes.
        var envuelto = Path.Combine(Raiz, "envuelto.zip");
        // The 7z sits in a subfolder of the zip, so Analizar has to open the inner archive too.
        using (var z = ZipFile.Open(envuelto, ZipArchiveMode.Create)) z.CreateEntryFromFile(siete, "bajado/pistola.7z");

        var deZip = Biblioteca.Guardar(Biblioteca.Analizar([zip], null), "Del zip");
        var de7z = Biblioteca.Guardar(Biblioteca.Analizar([siete], null), "Del 7z");

        // All three sources must give the same places, compared in order as (Rpf, Interna) pairs.
        Assert.Equal(deZip.Piezas.Select(x => (x.Rpf, x.Interna)), de7z.Piezas.Select(x => (x.Rpf, x.Interna)));
        Assert.Equal(deZip.Piezas.Select(x => (x.Rpf, x.Interna)), Biblioteca.Guardar(Biblioteca.Analizar([envuelto], null), "Del 7z en un zip").Piezas.Select(x => (x.Rpf, x.Interna)));
        Assert.Equal("Listo: \"Del 7z\" en GTA V.", Instalador.Instalar(de7z, gta, true, null));
        // For gta, the piece goes into the mods copy of the archive that its Rpf names.
        Assert.Equal(ydr, Leer(Archivo("mods", de7z.Piezas.Single().Rpf), de7z.Piezas.Single().Interna));
    }

    [Fact]
    public void Un_vehiculo_del_servidor_va_a_tex_overrides_y_su_plugin_se_queda_mientras_este_puesto()
    {
        var yft = Path.Combine(Directory.CreateDirectory(Path.Combine(Raiz, "patrulla")).FullName, "patrulla.yft");
        File.WriteAllBytes(yft, Recurso(162, 80, 4));
        // VehiculoFiveM gets a function that names the vehicle. Here every file maps to police5,
        // so patrulla.yft is placed as police5.yft.
        var servidor = Biblioteca.Guardar(Biblioteca.VehiculoFiveM([yft], _ => "police5"), "Patrulla");
        var asi = Path.Combine(fivem.Ruta, "plugins", Plugins.Asi);

        // Installing a server vehicle also puts the plugin, and the message adds
        // Plugins.AbreFiveM.
        Assert.Equal("Listo: \"Patrulla\" en FiveM. " + Plugins.AbreFiveM, Instalador.Instalar(servidor, fivem, true, null));
        Assert.True(File.Exists(Path.Combine(fivem.Ruta, "plugins", "tex_overrides", "police5.yft")));
        var otro = ModCon("Pistola", ("x64e.rpf", Pistola, Recurso(165, 100, 1)));
        // Installing and then restoring an unrelated mod meanwhile must not remove the plugin.
        Instalador.Instalar(otro, gta, true, null);
        Instalador.RestaurarMod(otro);
        Assert.True(File.Exists(asi), "the plugin left while the server's vehicle is still in");

        Instalador.RestaurarMod(servidor);
        // The plugin file goes only once the server vehicle itself is restored.
        Assert.False(File.Exists(asi));
    }

    [Fact]
    public void En_GTA_V_sin_editar_directo_cambia_una_copia_en_mods_y_con_directo_el_juego_vuelve_identico()
    {
        var juego = Archivo("x64e.rpf");
        // The hash of the game's own x64e.rpf, which must not change while Directo is off.
        var original = Hash(juego);
        var ydr = Recurso(165, 300, 7);
        var m = ModCon("Pistola", ("x64e.rpf", Pistola, ydr));

        Instalador.Instalar(m, gta, true, null);

        Assert.Equal(ydr, Leer(Archivo("mods", "x64e.rpf"), Pistola));
        Assert.Equal(original, Hash(juego));
        Instalador.RestaurarMod(m);
        // Restoring deletes the mods copy once no piece needs it any more.
        Assert.False(File.Exists(Archivo("mods", "x64e.rpf")));

        // Directo is set together with AceptoDirecto, and then the game's own file is edited.
        gta.Directo = true; gta.AceptoDirecto = DateTime.Now;
        Instalador.Instalar(m, gta, true, null);
        Assert.Equal(ydr, Leer(juego, Pistola));
        Instalador.RestaurarMod(m);
        Assert.Equal(original, Hash(juego));
        // After this restore no backups are left under Datos.Copias.
        Assert.Empty(Directory.GetFiles(Datos.Copias, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Un_lugar_de_otro_mod_se_reemplaza_y_al_quitar_el_nuevo_vuelve_lo_de_antes_de_la_app()
    {
        var antes = Leer(Archivo("x64e.rpf"), Pistola);
        var a = ModCon("A", ("x64e.rpf", Pistola, Recurso(165, 100, 1)));
        // A and B share the same place, and Otro uses another one.
        var b = ModCon("B", ("x64e.rpf", Pistola, Recurso(165, 200, 2)));
        var otro = ModCon("Otro", ("x64e.rpf", @"models\cdimages\weapons.rpf\w_pi_combatpistol.ydr", Recurso(165, 100, 3)));
        Instalador.Instalar(a, gta, true, null);
        Instalador.Instalar(otro, gta, true, null);
        Instalador.Instalar(b, gta, true, null);

        // A left Puestas when B went onto its place.
        Assert.Equal(["B", "Otro"], Datos.Inv.Puestas.Select(x => x.ModNombre).OrderBy(x => x));
        Instalador.RestaurarMod(b);

        Assert.Equal(antes, Leer(Archivo("mods", "x64e.rpf"), Pistola));   // the game's, not A's
        Assert.Equal("Otro", Assert.Single(Datos.Inv.Puestas).ModNombre);
    }

    [Fact]
    public void RevisarCambios_ve_lo_cambiado_sin_la_app_y_Reaplicar_vuelve_a_poner_los_mods()
    {
        var ydr = Recurso(165, 300, 7);
        var m = ModCon("Pistola", ("x64e.rpf", Pistola, ydr));
        Instalador.Instalar(m, gta, true, null);
        var copia = Archivo("mods", "x64e.rpf");
        // Right after an install, nothing counts as changed.
        Assert.Empty(Instalador.RevisarCambios());

        // Rockstar updates the game's file under the mods copy.
        Rpf.Poner(Rpf.Abrir(Archivo("x64e.rpf")), @"models\nuevo.ydr", Recurso(165, 50, 3));
        // The write time is moved a minute ahead, so the game file reads as newer than the copy
        // made from it.
        File.SetLastWriteTimeUtc(Archivo("x64e.rpf"), DateTime.UtcNow.AddMinutes(1));
        var cambiado = Assert.Single(Instalador.RevisarCambios());
        Assert.Equal(copia, cambiado.Ruta);
        // The changed file is the app's own copy, not one put there by hand.
        Assert.False(Instalador.PuestoAMano(cambiado));
        // While a change is pending, installs are refused with an Aviso that names Revisar
        // actualizaciones.
        var aviso = Assert.Throws<Aviso>(() => Instalador.Instalar(m, gta, true, null));
        Assert.Contains("Revisar actualizaciones", aviso.Message);

        // Reaplicar rebuilds the copy from the updated game file and puts the mod back on top.
        Instalador.Reaplicar(cambiado, null);

        Assert.Empty(Instalador.RevisarCambios());
        Assert.Equal(ydr, Leer(copia, Pistola));
        Assert.NotNull(Rpf.Buscar(Rpf.Abrir(copia), @"models\nuevo.ydr"));   // the update is kept under the mod
    }

    [Fact]
    public void PuestoAMano_reconoce_un_Skin_rpf_de_NorroVex_de_otra_instalacion()
    {
        // A piece whose Rpf is @skin goes into the install's Skin.rpf.
        var m = ModCon("Pistola", ("@skin", Rpf.SkinFinal + @"\w_pi_pistol.ydr", Recurso(165, 100, 1)));
        Instalador.Instalar(m, fivem, true, null);
        var skin = Path.Combine(fivem.Ruta, "mods", "Skin.rpf");
        var otro = Path.Combine(Raiz, "otro", "mods", "Skin.rpf");
        Rpf.CrearSkin(otro);
        // Rpf.Libre comes before File.Copy, since an installed Skin.rpf can carry the ReadOnly
        // attribute, as the first test shows.
        Rpf.Libre(skin);
        File.Copy(otro, skin, true);
        File.SetLastWriteTimeUtc(skin, DateTime.UtcNow.AddMinutes(1));

        // The swapped Skin.rpf is the one change found, and PuestoAMano is true for it.
        Assert.True(Instalador.PuestoAMano(Assert.Single(Instalador.RevisarCambios())));
    }

    [Fact]
    public void RevisarMods_ve_un_rpf_roto_en_mods_y_una_pieza_que_ya_no_esta()
    {
        // A file in fivem's mods folder that is not a valid .rpf.
        File.WriteAllText(Path.Combine(fivem.Ruta, "mods", "roto.rpf"), "no es un rpf");
        var m = ModCon("Pistola", ("x64e.rpf", Pistola, Recurso(165, 100, 1)));
        Instalador.Instalar(m, gta, true, null);
        // The pistol is taken out of the mods copy without the app.
        Rpf.Sacar(Rpf.Abrir(Archivo("mods", "x64e.rpf")), Pistola);

        var rotos = Instalador.RevisarMods();

        // The broken file has no mod, so the part after the bar is empty. The missing piece is
        // listed under its file name and mod, after the broken file.
        Assert.Equal(["roto.rpf|", "w_pi_pistol.ydr|Pistola"], rotos.Select(r => r.Archivo + "|" + r.Mod?.Nombre));
        Assert.Equal("no está dentro del .rpf", rotos[1].Porque);
    }

    [Fact]
    public void RestaurarInstalacion_no_deja_nada_anotado_y_RestaurarTodo_deja_los_dos_juegos()
    {
        // A weapon of the game goes to a copy in GTA V's mods, and to the Skin.rpf in FiveM.
        var m = ModCon("Pistola", ("x64e.rpf", Pistola, Recurso(165, 100, 1)));
        Instalador.Instalar(m, gta, true, null);
        Instalador.Instalar(m, fivem, true, null);
        // One Archivo entry per install: the gta mods copy and the fivem Skin.rpf.
        Assert.Equal(2, Datos.Inv.Archivos.Count);

        Instalador.RestaurarInstalacion(fivem);
        Assert.DoesNotContain(Datos.Inv.Puestas, x => x.Inst == fivem.Id);
        Assert.DoesNotContain(Datos.Inv.Archivos, x => x.Inst == fivem.Id);
        // Skin.rpf did not exist before, so restoring fivem deletes it.
        Assert.False(File.Exists(Path.Combine(fivem.Ruta, "mods", "Skin.rpf")));

        Instalador.Instalar(m, fivem, true, null);
        // RestaurarTodo returns a message when it undid something, and an empty string once
        // nothing is left.
        Assert.NotEqual("", Instalador.RestaurarTodo());
        Assert.Empty(Datos.Inv.Puestas);
        Assert.Empty(Datos.Inv.Archivos);
        Assert.Equal("", Instalador.RestaurarTodo());
    }

    [Fact]
    public void RetirarPremium_saca_el_premium_instalado_y_deja_el_regalo()
    {
        var premium = ModCon("Premium", ("x64e.rpf", Pistola, Recurso(165, 100, 1)));
        // Premium is set after ModCon has already saved the mod, so it is saved again.
        premium.Premium = true; Datos.GuardarMod(premium);
        var regalo = ModCon("Regalo", ("x64e.rpf", @"models\cdimages\weapons.rpf\w_pi_combatpistol.ydr", Recurso(165, 100, 2)));
        Instalador.Instalar(premium, gta, true, null);
        Instalador.Instalar(regalo, gta, true, null);

        // The callback does nothing here. The result holds the names of the mods taken out.
        Assert.Equal(["Premium"], Instalador.RetirarPremium(_ => { }));

        Assert.Equal("Regalo", Assert.Single(Datos.Inv.Puestas).ModNombre);
        Assert.NotNull(Datos.ModPorId(premium.Id));   // it stays in the library
    }

    [Fact]
    public void CorrerElevado_instala_en_GTA_V_desde_su_archivo_de_trabajo()
    {
        var ydr = Recurso(165, 300, 7);
        var m = ModCon("Pistola", ("x64e.rpf", Pistola, ydr));
        var arch = Path.Combine(Raiz, "trabajo.json");
        // The job file is JSON holding the data folder, the action, the whole mod and the install
        // id.
        File.WriteAllText(arch, System.Text.Json.JsonSerializer.Serialize(new { Carpeta = Datos.Carpeta, Accion = "instalar", Mod = m, Inst = gta.Id }));

        // 0 means the job went through, and the message is written to the job path plus .txt.
        Assert.Equal(0, Instalador.CorrerElevado(arch));

        Assert.Equal(ydr, Leer(Archivo("mods", "x64e.rpf"), Pistola));
        Assert.StartsWith("Listo", File.ReadAllText(arch + ".txt"));
    }

    [Fact]
    public void MiSkin_cambia_un_arma_y_Volver_pone_la_anterior()
    {
        var a = ModCon("Pistola A", ("@skin", Rpf.SkinFinal + @"\w_pi_pistol.ydr", Recurso(165, 100, 1)));
        Instalador.Instalar(a, fivem, true, null);
        // The weapon is listed with its root, its friendly name and the mod that put it.
        var arma = Assert.Single(MiSkin.Armas(fivem));
        Assert.Equal(("w_pi_pistol", "Pistola", "Pistola A"), (arma.Raiz, arma.Que, arma.Mod?.Nombre));
        var nueva = Path.Combine(Raiz, "nueva", "w_pi_pistol.ydr");
        Directory.CreateDirectory(Path.GetDirectoryName(nueva)!);
        File.WriteAllBytes(nueva, Recurso(165, 300, 5));

        // The new weapon comes only as the plain model. Cambiar fills in the HD file with the same
        // bytes.
        MiSkin.Cambiar(fivem, "w_pi_pistol", MiSkin.DeArchivos([nueva], null), null, "Pistola B", null);

        Assert.Equal("Pistola B", Assert.Single(MiSkin.Armas(fivem)).Mod?.Nombre);
        Assert.Equal(File.ReadAllBytes(nueva), Leer(Path.Combine(fivem.Ruta, "mods", "Skin.rpf"), Rpf.SkinFinal + @"\w_pi_pistol_hi.ydr"));   // HD completed
        // Volver brings back Pistola A and removes the HD file that Pistola B added, since A had
        // none.
        Assert.Equal("Listo: volvió la Pistola anterior.", MiSkin.Volver(fivem, "w_pi_pistol", null));
        Assert.Equal("Pistola A", Assert.Single(MiSkin.Armas(fivem)).Mod?.Nombre);
        Assert.Null(Rpf.Buscar(Rpf.Abrir(Path.Combine(fivem.Ruta, "mods", "Skin.rpf")), Rpf.SkinFinal + @"\w_pi_pistol_hi.ydr"));
    }

    [Fact]
    public void Exportar_un_pack_y_meterlo_con_Analizar_lo_vuelve_a_armar()
    {
        var datos = Recurso(165, 100, 1);
        var m = ModCon("Pistola", ("x64e.rpf", Pistola, datos));
        var zip = Path.Combine(Raiz, "pack.zip");
        Assert.Equal("Listo.", Biblioteca.Exportar(new Pack { Nombre = "Mi pack", Mods = [m.Id] }, zip));
        // The library folder is deleted, so the import must rebuild the mod from the zip alone.
        Directory.Delete(Datos.Biblioteca, true);

        Assert.StartsWith("Importé el pack \"Mi pack\" con 1 mods.", Biblioteca.Analizar([zip], null).Hecho);

        var nuevo = Assert.Single(Datos.Mods());
        Assert.Equal(("Pistola", "x64e.rpf", Pistola), (nuevo.Nombre, nuevo.Piezas[0].Rpf, nuevo.Piezas[0].Interna));
        // The file's bytes come back intact, and the pack is made again pointing at the new mod's
        // id.
        Assert.Equal(datos, File.ReadAllBytes(Path.Combine(Datos.CarpetaMod(nuevo), nuevo.Piezas[0].Archivo)));
        Assert.Equal([nuevo.Id], Assert.Single(Datos.Config.Packs).Mods);
    }

    [Fact]
    public void Reporte_Juntar_lista_lo_que_puso_la_app()
    {
        Instalador.Instalar(ModCon("Pistola dorada", ("x64e.rpf", Pistola, Recurso(165, 100, 1))), gta, true, null);

        // Juntar returns JSON text whose archivos list holds one item per piece put, with its mod,
        // inner path and an igual flag that is true right after the install.
        var j = System.Text.Json.JsonDocument.Parse(Reporte.Juntar()).RootElement;

        var puesto = Assert.Single(j.GetProperty("archivos").EnumerateArray());
        Assert.Equal("Pistola dorada", puesto.GetProperty("mod").GetString());
        Assert.Equal(Pistola, puesto.GetProperty("interna").GetString());
        Assert.True(puesto.GetProperty("igual").GetBoolean());
    }
}
