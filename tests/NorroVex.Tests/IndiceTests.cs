/*
 * Checks Indice, the lookup of the game's files that Asegurar builds from the folder Juego.Gta
 * lays out under each test's Raiz. The tests cover where a file can go, free-text search, friendly
 * names, and the Aviso raised when the game folder is missing.
 */
using Xunit;

namespace NorroVex.Tests;

public class IndiceTests : ConCarpeta
{
    /// <summary>
    /// Every test starts with the index already built. The last test then points RutaGta elsewhere
    /// and calls Asegurar again.
    /// </summary>
    public IndiceTests()
    {
        Datos.Config.RutaGta = Juego.Gta(Raiz, Recurso);
        Indice.Asegurar(null);
    }

    [Fact]
    public void Candidatos_da_los_lugares_de_un_archivo_con_el_que_carga_el_juego_primero()
    {
        // The name is matched without regard to case.
        var lugares = Indice.Candidatos("W_PI_PISTOL.ydr", null);

        Assert.Equal([@"update\update.rpf", "x64e.rpf"], lugares.Select(l => l.Rpf));
        Assert.Equal(@"x64\models\cdimages\weapons.rpf\w_pi_pistol.ydr", lugares[0].Interna);
        Assert.Equal("Pistola", lugares[0].Que);
        // A hint of where the file came from keeps only the places sharing most of its path.
        var conPista = Indice.Candidatos("w_pi_pistol.ydr", "mods/x64e.rpf/models/cdimages/weapons.rpf/w_pi_pistol.ydr");
        Assert.Equal("x64e.rpf", Assert.Single(conPista).Rpf);
        // An unknown name gives an empty list, not an error.
        Assert.Empty(Indice.Candidatos("w_pi_nada.ydr", null));
    }

    [Fact]
    public void Buscar_por_nombre_sin_tildes_o_por_parte_de_la_ruta()
    {
        // The query is trimmed and matched against friendly names with case and accents ignored.
        // An empty extension means no filter.
        Assert.Equal("w_pi_combatpistol.ydr", Assert.Single(Indice.Buscar("  PISTOLA DE CÓMBATE ", "", 300)).Interna.Split('\\').Last());
        Assert.Equal(@"x64\models\cdimages\mpbeach_male.rpf\mp_m_freemode_01\jbib_000_u.ydd", Assert.Single(Indice.Buscar("mp_m_freemode", ".ydd", 300)).Interna);
        // The last argument caps the count: three .ydr files sit under weapons.rpf, and a cap of 1
        // leaves only one.
        Assert.Equal(3, Indice.Buscar("weapons.rpf", ".ydr", 300).Count);
        Assert.Single(Indice.Buscar("weapons.rpf", ".ydr", 1));
    }

    [Fact]
    public void Amigable_nombra_un_modelo_conocido_y_si_no_deja_el_archivo()
    {
        // The _HI suffix shows up as (HD) after the known name.
        Assert.Equal("Pistola (HD)", Indice.Amigable(@"x64\weapons.rpf\W_PI_PISTOL_HI.ydr"));
        Assert.Equal("Camiseta", Indice.Amigable("mp_m_freemode_01^jbib_000_u.ydd"));
        Assert.Equal("w_pi_rara.ydr", Indice.Amigable("w_pi_rara.ydr"));
    }

    [Fact]
    public void Sin_GTA_V_Asegurar_pide_buscarlo()
    {
        Datos.Config.RutaGta = Path.Combine(Raiz, "no-existe");

        var a = Assert.Throws<Aviso>(() => Indice.Asegurar(null));
        Assert.Contains("dónde está tu GTA V", a.Message);
    }
}
