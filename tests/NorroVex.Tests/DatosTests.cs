/*
 * Round-trips settings, installs, placed pieces and the log through Datos: after Guardar and
 * Registrar, a fresh Datos.Cargar from the same folder must bring every one of them back, with
 * GtaAMano giving RutaGta its value.
 */
using Xunit;

namespace NorroVex.Tests;

public class DatosTests : ConCarpeta
{
    [Fact]
    public void Guardar_y_Registrar_quedan_al_volver_a_cargar()
    {
        Datos.Config.GtaAMano = @"C:\Juegos\GTA V";
        Datos.Config.Instalaciones.Add(new Instalacion { Nombre = "Mi FiveM", Tipo = "FiveM", Ruta = @"C:\FiveM.app" });
        Datos.Inv.Puestas.Add(new Puesta { Inst = Datos.Config.Instalaciones[0].Id, Ruta = "Skin.rpf", Interna = "w_pi_pistol.ydr", Mod = "m1" });
        Datos.Guardar();
        Datos.Registrar("Instalé Pistola dorada.");

        Datos.Cargar();

        Assert.Equal(@"C:\Juegos\GTA V", Datos.Config.RutaGta);   // the path set by hand wins
        Assert.Equal("Mi FiveM", Assert.Single(Datos.Config.Instalaciones).Nombre);
        Assert.True(Datos.Config.Instalaciones[0].EsFiveM);
        Assert.Equal("w_pi_pistol.ydr", Assert.Single(Datos.Inv.Puestas).Interna);
        // Only the end of the entry is compared, because LeerRegistro puts text before the two
        // spaces that this test does not fix.
        Assert.EndsWith("  Instalé Pistola dorada.", Assert.Single(Datos.LeerRegistro()));
    }
}
