/*
 * Tests how Ordenar reads a FiveM mods folder and acts on it. Leer sorts the folder into clashes,
 * the Skin.rpf's items, packages and unreadable leftovers. TerminarTodo moves surplus entries or
 * whole packages out of mods and records them in Datos.Inv.Apartados, and Devolver puts them back.
 * Adoptar and DeshacerAdopcion take a user's own Skin.rpf under the app and give it back. Each
 * test builds files through the helpers below, and Puesta records which Skin.rpf entries count as
 * the app's, which changes what may be set aside.
 */
using System.Text;
using Xunit;

namespace NorroVex.Tests;

/// <summary>Ordenar on a stand-in FiveM.app folder (citizen\, mods\, plugins\) laid out with the archive library.</summary>
public class OrdenarTests : ConCarpeta
{
    /// <summary>
    /// The installation every test reads. It is added to Datos.Config.Instalaciones because
    /// TerminarTodo takes no installation and still acts on this folder.
    /// </summary>
    readonly Instalacion fivem;
    readonly string mods;
    /// <summary>
    /// The inner path that Puesta records and Leer reports as an item's Interna: the skin_final
    /// prefix, a backslash, then the file name.
    /// </summary>
    const string Pistola = Rpf.SkinFinal + @"\w_pi_pistol.ydr";

    public OrdenarTests()
    {
        var ruta = Path.Combine(Raiz, "FiveM.app");
        foreach (var d in new[] { "citizen", "mods", "plugins" }) Directory.CreateDirectory(Path.Combine(ruta, d));
        fivem = new Instalacion { Nombre = "FiveM", Tipo = "FiveM", Ruta = ruta };
        Datos.Config.Instalaciones.Add(fivem);
        mods = Path.Combine(ruta, "mods");
    }

    static byte[] Texto(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>mods\Skin.rpf as the app makes it, with these files in its skin_final.rpf.</summary>
    string Skin(params (string nombre, byte[] datos)[] armas)
    {
        var ruta = Path.Combine(mods, "Skin.rpf");
        // ArreglarLargo runs once, after all the Poner calls and before anything opens the file
        // again. RpfTests uses the same order.
        Rpf.CrearSkin(ruta);
        var r = Rpf.Abrir(ruta);
        foreach (var (nombre, datos) in armas) Rpf.Poner(r, Rpf.SkinFinal + "\\" + nombre, datos);
        Rpf.ArreglarLargo(r);
        return ruta;
    }

    /// <summary>A package the user dropped in mods, written a day ago unless said otherwise.</summary>
    string Paquete(string nombre, int diasAtras, params (string adentro, byte[] datos)[] archivos)
    {
        var ruta = Path.Combine(mods, nombre);
        Rpf.Construir(ruta, archivos);
        // Write times set the order behind the "newest wins" rule. For example, diasAtras 3 is
        // older than 2, and a Skin.rpf from Skin(), given no time, is newer than both.
        File.SetLastWriteTime(ruta, DateTime.Now.AddDays(-diasAtras));
        return ruta;
    }

    /// <summary>The app's record of a mod file it put in the Skin.rpf.</summary>
    void Puesta(string skin, string interna, string mod) =>
        Datos.Inv.Puestas.Add(new Puesta { Inst = fivem.Id, Ruta = skin, Interna = interna, Mod = mod, ModNombre = mod, Que = "Pistola", Archivo = "w_pi_pistol.ydr", Fecha = DateTime.Now });

    /// <summary>
    /// Each call opens the archive afresh, so it reads what is on disk after TerminarTodo or
    /// Devolver.
    /// </summary>
    static byte[] Adentro(string rpf, string interna) => Rpf.Leer(Rpf.Buscar(Rpf.Abrir(rpf), interna));

    // ---------------------------------------------------------------- the jobs

    [Fact]
    public void Leer_encuentra_la_misma_arma_en_dos_paquetes()
    {
        var skin = Skin(("w_pi_pistol.ydr", Recurso(165, 64, 1)));
        Puesta(skin, Pistola, "Pistola dorada");
        var armas = Paquete("armas.rpf", 1, ("w_pi_pistol.ydr", Recurso(165, 64, 2)));

        // The Skin.rpf entry is recorded as the app's "Pistola dorada", and armas.rpf carries the
        // same file name, so exactly one clash comes back. The app's mod stays and armas.rpf's
        // entry is the surplus.
        var l = Ordenar.Leer(fivem);

        var c = Assert.Single(l.Choques);
        Assert.Equal("Pistola", c.Que);
        Assert.Equal("está en Skin.rpf y en armas.rpf", c.Porque);
        Assert.Equal("Pistola dorada", c.Queda);
        Assert.Equal([(armas, "w_pi_pistol.ydr")], c.Sobran);
        // Web is null for a weapon clash. Only the animation-pack clash below fills it.
        Assert.Null(c.Web);
        Assert.Equal(Pistola, Assert.Single(l.Cosas).Interna);
        Assert.Equal("armas (paquete)", Assert.Single(l.Paquetes).Que);
        Assert.Same(fivem, l.Inst);
        // With the Skin.rpf's file recorded as the app's, Skin reads VanillaUid. In the Adoptar
        // test, the same kind of Skin.rpf without a Puesta gives another value.
        Assert.Equal(Estilo.VanillaUid, l.Skin);
    }

    [Fact]
    public void TerminarTodo_aparta_lo_que_sobra_con_copia_fuera_de_mods()
    {
        Puesta(Skin(("w_pi_pistol.ydr", Recurso(165, 64, 1))), Pistola, "Pistola dorada");
        var vieja = Recurso(165, 64, 2);
        var armas = Paquete("armas.rpf", 1, ("w_pi_pistol.ydr", vieja), ("w_sb_smg.ydr", Recurso(165, 64, 3)));

        // The progress callback is ignored. Only the returned summary and the stored records are
        // checked.
        var dice = Ordenar.TerminarTodo(_ => { });

        Assert.Contains("Guardé aparte 1 cosa(s)", dice);
        var x = Assert.Single(Datos.Inv.Apartados);
        Assert.Equal((fivem.Id, armas, "w_pi_pistol.ydr", "Pistola", "chocaba con Pistola dorada"), (x.Inst, x.Ruta, x.Interna, x.Que, x.Motivo));
        // The copy lives under Datos.Copias, outside mods, and holds the exact bytes removed.
        // armas.rpf keeps its other entry.
        Assert.StartsWith(Datos.Copias, x.Copia);
        Assert.Equal(vieja, File.ReadAllBytes(x.Copia));
        Assert.Equal(["w_sb_smg.ydr"], Rpf.Archivos(Rpf.Abrir(armas)).Keys);
        Assert.Empty(Ordenar.Leer(fivem).Choques);
        // A second run finds nothing, so running TerminarTodo twice sets nothing aside twice.
        Assert.Equal("No había nada que apartar.", Ordenar.TerminarTodo(_ => { }));
    }

    [Fact]
    public void Devolver_lo_vuelve_a_poner_igual()
    {
        Puesta(Skin(("w_pi_pistol.ydr", Recurso(165, 64, 1))), Pistola, "Pistola dorada");
        var vieja = Recurso(165, 64, 2);
        var armas = Paquete("armas.rpf", 1, ("w_pi_pistol.ydr", vieja), ("w_sb_smg.ydr", Recurso(165, 64, 3)));
        Ordenar.TerminarTodo(_ => { });
        var x = Datos.Inv.Apartados[0];

        Ordenar.Devolver(x);

        Assert.Equal(vieja, Adentro(armas, "w_pi_pistol.ydr"));
        // Devolver also deletes the record and its copy, leaving no trace of the set-aside.
        Assert.Empty(Datos.Inv.Apartados);
        Assert.False(File.Exists(x.Copia));
    }

    [Fact]
    public void Devolver_un_paquete_entero_lo_deja_byte_por_byte()
    {
        Paquete("nuevas.rpf", 1, ("weaponanimations.meta", Texto("<nuevas/>")));
        var viejas = Paquete("viejas.rpf", 5, ("weaponanimations.meta", Texto("<viejas/>")), ("w_sb_smg.ydr", Recurso(165, 64, 3)));
        var antes = File.ReadAllBytes(viejas);

        // The older package (5 days) holds the same weaponanimations.meta as the newer one (1
        // day). It is moved out whole, file and all, although it also carries w_sb_smg.ydr.
        Assert.Contains("Guardé aparte 1", Ordenar.TerminarTodo(_ => { }));
        Assert.False(File.Exists(viejas));
        Ordenar.Devolver(Datos.Inv.Apartados[0]);

        Assert.Equal(antes, File.ReadAllBytes(viejas));
    }

    [Fact]
    public void Adoptar_y_DeshacerAdopcion_dejan_tus_archivos_como_estaban()
    {
        var skin = Skin(("w_pi_pistol.ydr", Recurso(165, 64, 1)), ("w_pi_pistol.ytd", Recurso(13, 64, 2)));
        var antes = File.ReadAllBytes(skin);
        // An unrecorded Skin.rpf gives a Skin other than VanillaUid, which is the offer to adopt
        // it.
        Assert.NotEqual(Estilo.VanillaUid, Ordenar.Leer(fivem).Skin);

        Assert.Contains("2 archivo(s)", Ordenar.Adoptar(fivem, null));

        var m = Assert.Single(Datos.Mods());
        Assert.Equal(fivem.Id, m.Adoptado);
        // Adoptar makes one mod marked with the installation's Id and one Puesta per entry, two
        // here. Each Puesta's Original file exists. The Skin.rpf bytes stay untouched.
        Assert.Equal(2, Datos.Inv.Puestas.Count(p => p.Mod == m.Id && File.Exists(p.Original)));
        Assert.All(Ordenar.Leer(fivem).Cosas, c => Assert.Equal(m.Id, c.Puesta?.Mod));
        Assert.Equal("administrar", fivem.SkinModo);
        Assert.Equal(antes, File.ReadAllBytes(skin));

        Assert.Contains("vuelven a ser tuyas", Ordenar.DeshacerAdopcion(fivem));

        Assert.Equal(antes, File.ReadAllBytes(skin));
        Assert.Empty(Datos.Mods());
        Assert.Empty(Datos.Inv.Puestas);
        Assert.Empty(Datos.Inv.Archivos);
        // Undoing clears every record and sets NoOrdenar, which is what stops the offer from
        // coming back.
        Assert.True(fivem.NoOrdenar);
        Assert.Null(fivem.SkinModo);
        Assert.Equal(Estilo.VanillaUid, Ordenar.Leer(fivem).Skin);   // no more asking
    }

    [Fact]
    public void PackAnimaciones_dice_null_con_un_pack_de_animaciones_ajeno()
    {
        // With a null installation list the answer is "juego". With a foreign animation package in
        // mods it is null, and AnimacionesDe names that package without its extension.
        Assert.Equal("juego", Ordenar.PackAnimaciones(null));
        Paquete("tactico.rpf", 1, ("weaponanimations.meta", Texto("<a/>")), (@"anim\tactico.ycd", Texto("ycd")));

        Assert.Null(Ordenar.PackAnimaciones([fivem]));
        Assert.Equal(["tactico"], Ordenar.AnimacionesDe(fivem));
    }

    // ---------------------------------------------------------------- the rules they rest on

    [Fact]
    public void Sin_nada_de_la_app_queda_el_archivo_mas_nuevo_y_sobran_los_demas()
    {
        Skin(("w_pi_pistol.ydr", Recurso(165, 64, 1)));
        var viejo = Paquete("armas.rpf", 3, ("w_pi_pistol.ydr", Recurso(165, 64, 2)), ("w_pi_pistol_hi.ydr", Recurso(165, 64, 4)));
        Paquete("otras.rpf", 2, (@"hd\w_pi_pistol_hi.ydr", Recurso(165, 64, 5)));

        var c = Assert.Single(Ordenar.Leer(fivem).Choques);   // one weapon, its HD model included

        Assert.Equal("Skin.rpf", c.Queda);
        // Sobran's order is not fixed, so the entries are sorted by Sub before comparing. Only
        // armas.rpf's two entries are listed, not otras.rpf's hd\ copy of the HD model.
        Assert.Equal([(viejo, "w_pi_pistol.ydr"), (viejo, "w_pi_pistol_hi.ydr")], c.Sobran.OrderBy(s => s.Sub));
    }

    [Fact]
    public void Lo_que_puso_la_app_no_sobra_nunca()
    {
        var skin = Skin(("w_pi_pistol.ydr", Recurso(165, 64, 1)), (@"otra\w_pi_pistol.ydr", Recurso(165, 64, 2)));
        Puesta(skin, Pistola, "Una");
        Puesta(skin, Rpf.SkinFinal + @"\otra\w_pi_pistol.ydr", "Otra");

        // Two app-placed entries of the same weapon inside Skin.rpf still make a clash. Neither is
        // ever surplus, so TerminarTodo has nothing to do.
        var c = Assert.Single(Ordenar.Leer(fivem).Choques);

        Assert.Equal("está repetida dentro de Skin.rpf", c.Porque);
        Assert.Empty(c.Sobran);
        Assert.Equal("No había nada que apartar.", Ordenar.TerminarTodo(_ => { }));
    }

    [Fact]
    public void La_ropa_de_cada_personaje_no_choca_aunque_se_llame_igual()
    {
        Paquete("ropa.rpf", 1, (@"mp_m_freemode_01_x\jbib_000_u.ydd", Recurso(165, 64, 1)), (@"mp_f_freemode_01_x\jbib_000_u.ydd", Recurso(165, 64, 2)));
        // The same file name under mp_m_freemode_01_x and mp_f_freemode_01_x does not clash. A
        // second package with the same male path does.
        Assert.Empty(Ordenar.Leer(fivem).Choques);

        Paquete("ropa2.rpf", 1, (@"mp_m_freemode_01_x\jbib_000_u.ydd", Recurso(165, 64, 3)));
        Assert.Single(Ordenar.Leer(fivem).Choques);
    }

    [Fact]
    public void Dos_packs_de_animaciones_ajenos_chocan_y_se_ofrece_bajar_las_correctas()
    {
        var viejas = Paquete("viejas.rpf", 5, (@"anim\cover.ycd", Texto("a")), ("w_sb_smg.ydr", Recurso(165, 64, 3)));
        Paquete("nuevas.rpf", 1, (@"otro\cover.ycd", Texto("b")));
        Paquete("sueltas.rpf", 9, (@"anim\nada_que_ver.ycd", Texto("c")));

        // viejas (5 days) and nuevas (1 day) both hold cover.ycd in different folders, so they
        // clash. sueltas.rpf's unrelated .ycd is left out. The older package is named and the
        // newer one stays.
        var c = Assert.Single(Ordenar.Leer(fivem).Choques);

        Assert.Equal(("Animaciones: viejas", "cambian lo mismo; también trae otras cosas", "nuevas.rpf"), (c.Que, c.Porque, c.Queda));
        // An empty inner path means the whole package is surplus, not one entry.
        Assert.Equal([(viejas, "")], c.Sobran);
        Assert.NotNull(c.Web);
    }

    [Fact]
    public void Lo_que_no_es_un_rpf_sano_va_a_Otros()
    {
        File.WriteAllText(Path.Combine(mods, "roto.rpf"), "no es un rpf");
        File.WriteAllText(Path.Combine(mods, "leeme.txt"), "hola");

        var l = Ordenar.Leer(fivem);

        // A non-.rpf file and an unreadable .rpf both land in Otros, shown here in name order.
        // Neither counts as a package.
        Assert.Equal(["leeme.txt", "roto.rpf"], l.Otros.Select(Path.GetFileName));
        Assert.Empty(l.Paquetes);
    }

    [Fact]
    public void Quien_dijo_que_no_a_pasar_sus_armas_no_vuelve_a_ser_preguntado()
    {
        Skin(("w_pi_pistol.ydr", Recurso(165, 64, 1)));
        Assert.Single(Ordenar.SkinsDelUsuario(fivem));
        fivem.NoOrdenar = true;

        // After refusing, an existing user skin no longer changes Skin: it reads VanillaUid as
        // when there is none.
        Assert.Equal(Estilo.VanillaUid, Ordenar.Leer(fivem).Skin);
    }

    [Fact]
    public void Uso_dice_si_el_agarre_va_con_tu_pack()
    {
        Assert.Contains("que es lo que tienes", Ordenar.Uso("kwtr", "kwtr"));
        Assert.Contains("instala el pack Táctico", Ordenar.Uso("kwtr", "juego"));
        Assert.Contains("no es de NorroVex", Ordenar.Uso("juego", null));
        Assert.Contains("sin agarre", Ordenar.Uso("sin", "npc"), StringComparison.OrdinalIgnoreCase);
    }
}
