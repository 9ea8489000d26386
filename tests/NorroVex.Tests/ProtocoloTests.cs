using Xunit;

namespace NorroVex.Tests;

public class ProtocoloTests
{
    [Fact]
    public void Un_enlace_de_instalar_da_su_pedido_con_nombre_y_foto()
    {
        var p = Protocolo.Leer("norrovex://instalar?u=%2Fdescargas%2Fzip%3Fid%3D7&n=Mi%20%3Cpack%3E%01&f=miniaturas/ab/c.webp");

        // The name decodes to "Mi <pack>" plus a control character, and comes out as "Mi pack".
        Assert.Equal(new Protocolo.Pedido("/descargas/zip?id=7", "Mi pack", "miniaturas/ab/c.webp"), p);
        Assert.Equal("/subidos/x1", Protocolo.Leer("norrovex://instalar?u=/subidos/x1&f=../a.webp")!.U);
        Assert.Null(Protocolo.Leer("norrovex://instalar?u=/subidos/x1&f=../a.webp")!.F);
        // A trailing slash after the code is accepted. A second segment, as in A/B below, is not.
        Assert.Equal("ABC-1", Protocolo.DeReporte("norrovex://reporte/ABC-1/"));
    }

    [Theory]
    [InlineData("norrovex://instalar?u=/descargas/otra")]
    [InlineData("norrovex://instalar?u=//otro.sitio/descargas/zip")]
    [InlineData("norrovex://instalar?u=/original/a/b")]
    [InlineData("https://instalar?u=/descargas/zip")]
    public void Un_enlace_a_una_ruta_que_no_conoce_no_da_pedido(string enlace) => Assert.Null(Protocolo.Leer(enlace));

    [Theory]
    [InlineData("norrovex://reporte/A/B")]
    [InlineData("norrovex://instalar?u=/descargas/zip")]
    public void Un_enlace_que_no_es_un_reporte_no_da_codigo(string enlace) => Assert.Null(Protocolo.DeReporte(enlace));
}
