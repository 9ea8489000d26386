/*
 * Checks Grupos, which ties a weapon's, vehicle's or clothing item's files together by a root
 * name, and then moves such a group or fills it out. Raiz, MismaArma, EsRopa and Renombrar are
 * rules on names alone. Cambiar and the second Completar test place files through the game index,
 * so they first set RutaGta to the game folder that Juego.Gta lays out under Raiz. Completar on a
 * hand-built Analisis needs no game.
 */
using Xunit;

namespace NorroVex.Tests;

public class GruposTests : ConCarpeta
{
    [Fact]
    public void Raiz_y_MismaArma_juntan_modelo_alta_definicion_textura_cargador_y_agarre()
    {
        // Case, the _hi and +hi suffixes and the _magN parts all reduce to one root, e.g.
        // w_pi_pistol_mag2_hi.ydr gives w_pi_pistol.
        foreach (var n in new[] { "w_pi_pistol.ydr", "W_PI_PISTOL_HI.ydr", "w_pi_pistol+hi.ytd", "w_pi_pistol_mag1.ydr", "w_pi_pistol_mag2_hi.ydr" })
        {
            Assert.Equal("w_pi_pistol", Grupos.Raiz(n));
            Assert.True(Grupos.MismaArma(n, "w_pi_pistol"));
        }
        Assert.True(Grupos.MismaArma("w_at_pi_flsh.ydr", "w_pi_pistol"));   // its grip piece, from nombres.json
        Assert.Null(Grupos.AgarreDe("w_pi_pistol.ydr"));
        // A shared prefix is not enough: combatpistol also starts with w_pi_, but it has a root of
        // its own.
        Assert.False(Grupos.MismaArma("w_pi_combatpistol.ydr", "w_pi_pistol"));
        // Vehicle names follow the same rule, and adder_hi.yft loses only its _hi.
        Assert.Equal("adder", Grupos.Raiz("adder_hi.yft"));
    }

    [Fact]
    public void Cambiar_pasa_el_grupo_a_otra_arma_y_cuenta_lo_que_no_tiene_lugar()
    {
        // Cambiar looks up the places of the new weapon in the index, so the folder and the index
        // are built first.
        Datos.Config.RutaGta = Juego.Gta(Raiz, Recurso);
        Indice.Asegurar(null);
        var a = EnWeapons("w_pi_pistol.ydr", "w_pi_pistol.ytd", "w_pi_pistol_mag1.ydr");
        var skin = new Archivo { Nombre = "w_pi_pistol.meta", Destino = new Pieza { Rpf = "@skin", Interna = @"content\skin.rpf\w_pi_pistol.meta", Tipo = "WEAPONINFO_FILE" } };

        // Of the four files, only the .ydr has a place for the combat pistol in the index. The
        // .ytd and the magazine are the 2 with no place. The skin meta is moved by renaming it
        // inside its own path.
        Assert.Equal(2, Grupos.Cambiar(a.Append(skin), "w_pi_combatpistol"));

        // Every name is renamed, even where no place was found, and the suffixes stay as they
        // were.
        Assert.Equal(["w_pi_combatpistol.ydr", "w_pi_combatpistol.ytd", "w_pi_combatpistol_mag1.ydr"], a.Select(x => x.Nombre));
        Assert.Equal(@"x64e.rpf|models\cdimages\weapons.rpf\w_pi_combatpistol.ydr|Pistola de combate", $"{a[0].Destino.Rpf}|{a[0].Destino.Interna}|{a[0].Destino.Que}");
        // A file that has no place left loses its Destino instead of keeping the old pistol's one.
        Assert.Null(a[1].Destino);
        Assert.Null(a[2].Destino);
        Assert.Equal(@"content\skin.rpf\w_pi_combatpistol.meta", skin.Destino.Interna);
        Assert.Equal("WEAPONINFO_FILE", skin.Destino.Tipo);
    }

    /// <summary>
    /// Each file is given as if it sat in weapons.rpf inside x64e.rpf.
    /// </summary>
    static List<Archivo> EnWeapons(params string[] nombres) => nombres.Select(n => new Archivo
    {
        Nombre = n, Destino = new Pieza { Rpf = "x64e.rpf", Interna = @"models\cdimages\weapons.rpf\" + n },
    }).ToList();

    [Fact]
    public void Completar_pone_junto_lo_que_falta_y_agrega_la_alta_definicion_una_vez()
    {
        // Completar runs twice to show that the HD files are added only once: the result has four
        // files, not six.
        var a = new Analisis();
        a.Archivos.Add(new Archivo { Nombre = "adder.yft", Origen = "o1", Destino = new Pieza { Rpf = "@skin", Interna = @"content\skin.rpf\x64\skin_final.rpf\adder.yft" } });
        // The .ytd has no Destino, so it takes the folder of the .yft, the only member with a
        // place.
        a.Archivos.Add(new Archivo { Nombre = "adder.ytd", Origen = "o2" });

        Grupos.Completar(a);
        Grupos.Completar(a);

        // The given files keep their order, then come the added HD model (_hi for the .yft) and
        // the HD texture (+hi for the .ytd).
        Assert.Equal(["adder.yft", "adder.ytd", "adder_hi.yft", "adder+hi.ytd"], a.Archivos.Select(x => x.Nombre));
        Assert.All(a.Archivos, x => Assert.Equal(@"content\skin.rpf\x64\skin_final.rpf\" + x.Nombre, x.Destino.Interna));
        Assert.Equal("o2", a.Archivos[3].Origen);   // the HD texture is the normal one under the HD name
    }

    [Fact]
    public void Completar_da_a_lo_que_falta_la_copia_que_carga_el_juego_y_no_la_de_junto()
    {
        // Each file gets its own index lookup. If Completar copied the place of one file to the
        // other, both would end up in the same archive and the check below would fail.
        Datos.Config.RutaGta = Juego.Gta(Raiz, Recurso);
        Directory.CreateDirectory(Path.Combine(Raiz, "mod"));
        var rutas = new[] { "w_pi_pistol.ydr", "w_pi_pistol.ytd" }.Select(n => Path.Combine(Raiz, "mod", n)).ToList();
        // Recurso(165, 64, 9) writes an RSC7 header with version 165 and a 64-byte body.
        foreach (var r in rutas) File.WriteAllBytes(r, Recurso(165, 64, 9));

        var a = Biblioteca.Analizar(rutas, null);   // the .ytd is only in x64e; the .ydr is loaded from update.rpf
        Grupos.Completar(a);

        Assert.Equal([@"update\update.rpf|x64\models\cdimages\weapons.rpf\w_pi_pistol.ydr", @"x64e.rpf|models\cdimages\weapons.rpf\w_pi_pistol.ytd"],
            a.Archivos.Select(x => $"{x.Destino.Rpf}|{x.Destino.Interna}"));
    }

    [Fact]
    public void EsRopa_y_Renombrar()
    {
        // Clothing is recognised by the shape of its name: a component like jbib_ or uppr_, or a
        // ped^ prefix. The weapon and vehicle names do not match.
        Assert.True(Grupos.EsRopa("jbib_000_u.ydd"));
        Assert.True(Grupos.EsRopa("uppr_diff_000_a_uni.ytd"));
        Assert.True(Grupos.EsRopa("mp_m_freemode_01^w_algo.ytd"));
        Assert.False(Grupos.EsRopa("w_pi_pistol.ydr"));
        Assert.False(Grupos.EsRopa("adder.yft"));
        // Renombrar replaces the root whatever its case and keeps the suffix, so Adder+hi.ytd
        // becomes police+hi.ytd.
        Assert.Equal("police_hi.yft", Grupos.Renombrar("adder_hi.yft", "adder", "police"));
        Assert.Equal("police+hi.ytd", Grupos.Renombrar("Adder+hi.ytd", "adder", "police"));
        // The ped prefix on the file goes with the root. With the new root y^jbib_001_u,
        // x^jbib_000_u.ydd gives y^jbib_001_u.ydd and not x^y^ followed by the rest.
        Assert.Equal("y^jbib_001_u.ydd", Grupos.Renombrar("x^jbib_000_u.ydd", "jbib_000_u", "y^jbib_001_u"));
    }
}
