using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NorroVex.Tests;

/// <summary>
/// Each page's jobs through the window: its buttons clicked, its questions answered by title, and the dialogs it opens
/// (the file dialogs too: under Mono they are managed forms) handled as they open.
/// </summary>
public class PaginasTests : ConVentana
{
    string Skin => Path.Combine(FiveM.Ruta, "mods", "Skin.rpf");

    [Fact]
    public void La_ventana_abre_en_el_paso_uno_y_el_menu_lleva_a_cada_pagina()
    {
        var paso1 = Buscar<ZonaArrastre>(V);
        V.Ir("rutas");
        Assert.Equal(FiveM.Ruta, Buscar<Caja>(V).Text);
        Assert.True(paso1.IsDisposed);   // the page left is let go
    }

    // ---------------------------------------------------------------- Instalar un mod

    /// Step 1 reads loose files (their texture has no place: the app asks what it is, answered «Lo elijo después»),
    /// step 2 points them at another gun with «Cambiar qué reemplaza…» and names the mod, step 3 puts it in FiveM.
    [Fact]
    public void Instalar_un_mod_de_archivos_sueltos_cambiando_lo_que_reemplaza_lo_pone_en_el_Skin_rpf()
    {
        var (ydr, ytd) = (Recurso(165, 64, 40), Recurso(13, 64, 41));
        var archivos = Escribir("mio", ("w_pi_combatpistol.ydr", ydr), ("w_pi_combatpistol.ytd", ytd));
        Respuestas["¿Qué es este mod?"] = 3;
        AlAbrirse(f => ElegirArchivos(f, archivos));
        Clic("Elegir archivos…");
        Esperar();   // the question comes queued after the job

        Assert.Contains("¿Qué es este mod?", Preguntas);
        Buscar<Lista>(V).Items[0].Selected = true;
        AlAbrirse(s => Escoger(s, "w_pi_pistol"));
        Clic("Cambiar qué reemplaza…");
        Buscar<Caja>(V).Text = "Pistola del sheriff";
        Clic("Guardar");
        Casilla(V, FiveM).Checked = true;
        Clic("Instalar");

        Assert.Equal("Pistola del sheriff", Assert.Single(Datos.Mods()).Nombre);
        Assert.Equal(ydr, EnSkin("w_pi_pistol.ydr"));
        Assert.Equal(ytd, EnSkin("w_pi_pistol.ytd"));
        Assert.Null(EnSkin("w_pi_combatpistol.ydr"));
    }

    // ---------------------------------------------------------------- Mis mods

    [Fact]
    public void Mis_mods_instala_en_FiveM_lo_quita_del_juego_y_lo_suma_a_un_pack_nuevo()
    {
        var m = Guardado("Pistola dorada", "w_pi_pistol.ydr");
        V.Ir("mods");

        AlAbrirse(f =>
        {
            // Every choice lies inside the card: the card grows with its blocks.
            var tarjeta = Buscar<Tarjeta>(f);
            Assert.All(Cosas<Casilla>(f), c => Assert.True(tarjeta.ClientRectangle.Contains(tarjeta.RectangleToClient(c.RectangleToScreen(c.ClientRectangle))), ((Instalacion)c.Tag).Nombre));
            Casilla(f, FiveM).Checked = true; Buscar<Button>(f, "Instalar").PerformClick();
        });
        Clic("Instalar…");
        Assert.NotNull(EnSkin("w_pi_pistol.ydr"));
        Assert.Equal([m.Id], Datos.Inv.Puestas.Select(x => x.Mod).Distinct());

        Clic("Quitarlo del juego");
        Assert.False(File.Exists(Skin));   // the app made it: it goes
        Assert.Empty(Datos.Inv.Puestas);

        Respuestas["Agregar a un pack"] = 0;   // with no packs, the first button is «Pack nuevo…»
        AlAbrirse(f => Escribir(f, "Policía"));
        Clic("Agregar a un pack…");
        var p = Assert.Single(Datos.Config.Packs);
        Assert.Equal("Policía", p.Nombre);
        Assert.Equal([m.Id], p.Mods);
    }

    // ---------------------------------------------------------------- Packs

    /// «Pack nuevo» names it and opens its editor: mods are added, one gun changes what it replaces, another is taken
    /// out of its mod, a mod leaves the pack and another moves to the other pack.
    [Fact]
    public void Un_pack_nuevo_se_arma_en_su_editor()
    {
        var a = Guardado("Pistola dorada", "w_pi_pistol.ydr", "w_pi_pistol.ytd", "w_sb_smg.ydr");
        var b = Guardado("Carabina", "w_ar_carbinerifle.ydr");
        var c = Guardado("Escopeta", "w_sg_pumpshotgun.ydr");
        var otro = new Pack { Nombre = "Otro" };
        Datos.Config.Packs.Add(otro);
        Datos.Guardar();
        Respuestas["Quitar"] = 0;
        Respuestas["Mover a otro pack"] = 0;
        V.Ir("packs");

        AlAbrirse(nombre =>
        {
            AlAbrirse(f =>
            {
                var lista = Buscar<Lista>(f);
                AlAbrirse(agregar => { foreach (var x in Cosas<Casilla>(agregar)) x.Checked = true; Buscar<Button>(agregar, "Agregar").PerformClick(); });
                Buscar<Button>(f, "Agregar…").PerformClick();
                Fila(lista, a, "w_sb_smg");
                AlAbrirse(s => Escoger(s, "w_pi_combatpistol"));
                Buscar<Button>(f, "Cambiar qué reemplaza…").PerformClick();
                Fila(lista, a, "w_pi_pistol");
                Buscar<Button>(f, "Quitar esta arma").PerformClick();
                Fila(lista, c, "w_sg_pumpshotgun");
                Buscar<Button>(f, "Sacar el mod del pack").PerformClick();
                Fila(lista, b, "w_ar_carbinerifle");
                Menu(lista, "Mover a otro pack…");
                Buscar<Button>(f, "Listo").PerformClick();
            });
            Escribir(nombre, "Policía");
        });
        Clic("Pack nuevo");

        var p = Datos.Config.Packs.Single(x => x.Nombre == "Policía");
        Assert.Equal([a.Id], p.Mods);
        Assert.Equal([b.Id], otro.Mods);
        Assert.Equal(["w_pi_combatpistol.ydr", "w_pi_combatpistol_hi.ydr"], Datos.ModPorId(a.Id)!.Piezas.Select(x => x.Interna.Replace(Rpf.SkinFinal + "\\", "")));
        Assert.NotNull(Datos.ModPorId(c.Id));   // out of the pack, still in the library
    }

    /// A pack is installed and taken out of the game, renamed, exported to a .zip that comes back in as a new pack
    /// through step 1, and deleted (its mods stay in the library).
    [Fact]
    public void Un_pack_se_instala_se_quita_se_renombra_se_exporta_se_vuelve_a_importar_y_se_borra()
    {
        var a = Guardado("Pistola dorada", "w_pi_pistol.ydr");
        var b = Guardado("Carabina", "w_ar_carbinerifle.ydr");
        var p = new Pack { Nombre = "Policía", Mods = [a.Id, b.Id] };
        Datos.Config.Packs.Add(p);
        Datos.Guardar();
        V.Ir("packs");

        Marcar(p);
        AlAbrirse(f => { Casilla(f, FiveM).Checked = true; Buscar<Button>(f, "Instalar").PerformClick(); });
        Clic("Instalar el pack…");
        Assert.NotNull(EnSkin("w_pi_pistol.ydr"));
        Assert.NotNull(EnSkin("w_ar_carbinerifle.ydr"));

        Marcar(p);
        Clic("Quitar el pack del juego");
        Assert.False(File.Exists(Skin));
        Assert.Empty(Datos.Inv.Puestas);

        AlAbrirse(f => Escribir(f, "Policía LSPD"));
        Menu(Marcar(p), "Renombrar…");
        Assert.Equal("Policía LSPD", p.Nombre);

        var zip = Path.Combine(Raiz, "policia.zip");
        AlAbrirse(f => ElegirArchivos(f, zip));
        Menu(Marcar(p), "Exportar a .zip…");
        Esperar();
        V.Ir("instalar");
        AlAbrirse(f => ElegirArchivos(f, zip));
        Clic("Elegir archivos…");
        var vuelto = Assert.Single(Datos.Config.Packs, x => x != p);
        Assert.Equal("Policía LSPD", vuelto.Nombre);
        Assert.Equal(["Pistola dorada", "Carabina"], vuelto.Mods.Select(id => Datos.ModPorId(id)!.Nombre));
        Assert.Equal(b.Piezas.Select(x => x.Interna), Datos.ModPorId(vuelto.Mods[1])!.Piezas.Select(x => x.Interna));

        Respuestas["Borrar el pack"] = 0;
        Menu(Marcar(p), "Borrar el pack…");
        Assert.Equal([vuelto], Datos.Config.Packs);
        Assert.NotNull(Datos.ModPorId(a.Id));
    }

    // ---------------------------------------------------------------- Instalado

    /// «Quitar del juego» takes one card's mod out of that game, «Quitar todo de esa instalación» empties the card's
    /// game, and «Dejar el juego como estaba» the rest.
    [Fact]
    public void Instalado_quita_un_mod_despues_todo_un_juego_y_despues_todo()
    {
        var a = Guardado("Pistola dorada", "w_pi_pistol.ydr");
        var b = Guardado("Combate", "w_pi_combatpistol.ydr");
        foreach (var (m, i) in new[] { (a, FiveM), (b, FiveM), (b, Gta) }) Instalador.Instalar(m, i, true, null, false);
        var copia = Path.Combine(Gta.Ruta, "mods", "x64e.rpf");
        Assert.True(File.Exists(copia));
        Respuestas["Quitar todo"] = 0;
        Respuestas["Dejar el juego como estaba"] = 0;
        V.Ir("instalado");

        Marcar(a, FiveM);
        Clic("Quitar del juego");
        Assert.Null(EnSkin("w_pi_pistol.ydr"));
        Assert.NotNull(EnSkin("w_pi_combatpistol.ydr"));

        Marcar(b, FiveM);
        Clic("Quitar todo de esa instalación");
        Assert.False(File.Exists(Skin));
        Assert.All(Datos.Inv.Puestas, x => Assert.Equal(Gta.Id, x.Inst));
        Assert.NotEmpty(Datos.Inv.Puestas);

        Clic("Dejar el juego como estaba");
        Assert.False(File.Exists(copia));
        Assert.Empty(Datos.Inv.Puestas);
        Assert.Empty(Datos.Inv.Archivos);
    }

    /// A gun put by hand in FiveM's mods folder clashes with the app's: «Revisar mi juego» finds it and «Ordenar» sets
    /// it aside; «Lo que quité por chocar» gives it back.
    [Fact]
    public void Revisar_mi_juego_aparta_lo_que_choca_y_lo_que_quite_por_chocar_lo_devuelve()
    {
        var vieja = Path.Combine(FiveM.Ruta, "mods", "vieja.rpf");
        var suya = Recurso(165, 64, 50);
        Rpf.Construir(vieja, [("w_pi_pistol.ydr", suya)]);
        Instalador.Instalar(Guardado("Pistola dorada", "w_pi_pistol.ydr"), FiveM, true, null, false);
        Respuestas["cosas que chocan"] = 0;       // «Ordenar»
        Respuestas["quité lo que chocaba"] = 1;   // «Seguir»
        Respuestas["Lo apartado"] = 0;            // «Devolver todo»
        V.Ir("instalado");

        Clic("Revisar mi juego");
        Assert.Contains("Tu FiveM tiene cosas que chocan", Preguntas);
        Assert.Single(Datos.Inv.Apartados);
        Assert.Null(Rpf.Buscar(Rpf.Abrir(vieja), "w_pi_pistol.ydr"));

        V.Ir("instalado");
        Clic("Lo que quité por chocar (1)");
        Assert.Empty(Datos.Inv.Apartados);
        Assert.Equal(suya, Rpf.Leer(Rpf.Buscar(Rpf.Abrir(vieja), "w_pi_pistol.ydr")));
    }

    /// A server's vehicle goes file by file to FiveM's plugins\tex_overrides: «Instalado» shows one card for that
    /// folder, named from the FiveM's folder, and offers «Comprobar» (whether the plugin started).
    [Fact]
    public void Instalado_junta_lo_de_tex_overrides_en_una_tarjeta_y_ofrece_Comprobar()
    {
        var yft = Escribir("patrulla", ("patrulla.yft", Recurso(162, 80, 4)));
        Instalador.Instalar(Biblioteca.Guardar(Biblioteca.VehiculoFiveM(yft, _ => "police5"), "Patrulla"), FiveM, true, null, false);
        V.Ir("instalado");

        var tarjeta = Assert.Single(Cosas<TarjetaFoto>(V));
        var lineas = (string[])typeof(TarjetaFoto).GetField("lineas", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(tarjeta)!;
        Assert.Equal(@"plugins\tex_overrides", lineas[1]);
        Assert.NotNull(Buscar<Button>(V, "Comprobar"));
    }

    // ---------------------------------------------------------------- Mis armas

    [Fact]
    public void Mis_armas_cambia_un_arma_por_un_archivo_y_vuelve_a_la_anterior()
    {
        var antes = Guardado("Pistola dorada", "w_pi_pistol.ydr");
        Instalador.Instalar(antes, FiveM, true, null, false);
        var suya = EnSkin("w_pi_pistol.ydr");
        var nueva = Recurso(165, 96, 60);
        var archivo = Escribir("nueva", ("w_pi_pistol.ydr", nueva));
        Respuestas["Cambiar: "] = 1;   // «Un archivo mío…»
        Respuestas["Volver a la anterior"] = 0;
        V.Ir("miskin");

        MarcarArma("w_pi_pistol");
        AlAbrirse(f =>
        {
            AlAbrirse(cmp => Buscar<Button>(cmp, "Cambiar").PerformClick());
            ElegirArchivos(f, archivo);
        });
        Clic("Cambiar…");
        Assert.Equal(nueva, EnSkin("w_pi_pistol.ydr"));

        MarcarArma("w_pi_pistol");
        Clic("Volver a la anterior");
        Assert.Equal(suya, EnSkin("w_pi_pistol.ydr"));
        Assert.Equal([antes.Id], Datos.Inv.Puestas.Select(x => x.Mod).Distinct());
    }

    // ---------------------------------------------------------------- helpers

    static IEnumerable<T> Cosas<T>(Control c) => Todos(c).OfType<T>();

    /// <summary>Writes the mod's files in a folder of their own; their paths.</summary>
    string[] Escribir(string carpeta, params (string nombre, byte[] datos)[] archivos)
    {
        Directory.CreateDirectory(Path.Combine(Raiz, carpeta));
        return archivos.Select(x => { var r = Path.Combine(Raiz, carpeta, x.nombre); File.WriteAllBytes(r, x.datos); return r; }).ToArray();
    }

    /// <summary>Types the text in a PedirTexto window and accepts.</summary>
    static void Escribir(Form f, string texto) { Buscar<Caja>(f).Text = texto; Buscar<Button>(f, "Aceptar").PerformClick(); }

    /// <summary>A mod of the library as step 1 keeps a FiveM skin package: each file in its Skin.rpf's skin_final.rpf.</summary>
    Mod Guardado(string nombre, params string[] archivos)
    {
        var rpf = Path.Combine(Raiz, nombre, "mods", "Skin.rpf");
        Directory.CreateDirectory(Path.GetDirectoryName(rpf)!);
        Rpf.CrearSkin(rpf);
        var r = Rpf.Abrir(rpf);
        foreach (var a in archivos) Rpf.Poner(r, Rpf.SkinFinal + "\\" + a, Recurso(165, 64, (byte)(nombre.Length + a.Length)));
        return Biblioteca.Guardar(Biblioteca.Analizar([rpf], null), nombre);
    }

    byte[]? EnSkin(string arma) => File.Exists(Skin) && Rpf.Buscar(Rpf.Abrir(Skin), Rpf.SkinFinal + "\\" + arma) is { } e ? Rpf.Leer(e) : null;

    /// <summary>The file dialog (Mono's own form): the paths in its name box, then «Open» or «Save».</summary>
    static void ElegirArchivos(Form f, params string[] rutas)
    {
        Cosas<ComboBox>(f).Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text =
            rutas.Length == 1 ? rutas[0] : string.Join(" ", rutas.Select(r => $"\"{r}\""));
        Cosas<Button>(f).First(b => b.Text is "Open" or "Save").PerformClick();
    }

    /// <summary>In a Selector, the game's gun by its root, and «Elegir este».</summary>
    static void Escoger(Form s, string raiz)
    {
        var l = Cosas<ListBox>(s).Single();
        l.SelectedItem = l.Items.Cast<Lugar>().First(x => x.Interna == raiz + ".ydr");
        Buscar<Button>(s, "Elegir este").PerformClick();
    }

    static Casilla Casilla(Control en, Instalacion i) => Cosas<Casilla>(en).First(c => c.Tag == i);

    /// <summary>The pack editor's row of that mod's gun.</summary>
    static void Fila(Lista l, Mod m, string raiz)
    {
        foreach (ListViewItem x in l.Items) x.Selected = x.Tag is ValueTuple<Mod, string> t && t.Item1.Id == m.Id && t.Item2 == raiz;
    }

    static void Menu(Control c, string texto) => c.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(x => x.Text == texto).PerformClick();

    /// <summary>Picks a card of the gallery on show, as a click does.</summary>
    TarjetaFoto Marcar(Func<object, bool> cual)
    {
        var t = Cosas<TarjetaFoto>(V).First(x => cual(x.Dato));
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(t, [new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)]);
        return t;
    }

    TarjetaFoto Marcar(Pack p) => Marcar(d => d == p);
    void Marcar(Mod m, Instalacion i) => Marcar(d => d is Puesta x && x.Mod == m.Id && x.Inst == i.Id);
    void MarcarArma(string raiz) => Marcar(d => d is MiSkin.Arma a && a.Raiz == raiz);
}
