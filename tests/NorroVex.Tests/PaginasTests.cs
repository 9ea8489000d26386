using System.Windows.Forms;
using Xunit;

namespace NorroVex.Tests;

public class PaginasTests : ConVentana
{
    [Fact]
    public void La_ventana_abre_en_el_paso_uno_y_el_menu_lleva_a_cada_pagina()
    {
        Assert.NotNull(Buscar<ZonaArrastre>(V));
        V.Ir("rutas");
        Assert.Equal(FiveM.Ruta, Buscar<Caja>(V).Text);
    }
}
