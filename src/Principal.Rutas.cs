using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NorroVex;

/// <summary>La ventana de la app.</summary>
public partial class Principal : Ventana
{
    // ====== Buscar el juego ======

    // Busca la carpeta sola: olvida la que se eligió a mano y deja la primera que encuentre.
    internal static string DetectarSola(bool fivem)
    {
        var c = Datos.Config;
        // Clearing the manual choice first means that what the app finds from now on counts as its
        // own choice and no longer loses to an older hand-picked folder.
        if (fivem) c.FiveMAMano = null; else c.GtaAMano = null;
        var raiz = (fivem ? Rutas.BuscarFiveMs(4000).FirstOrDefault() : Rutas.BuscarGta().FirstOrDefault());
        // The manual choice is saved as cleared even when nothing is found. NoEncontramos tells the
        // Enhanced case apart by comparing the whole string.
        if (raiz is null) { Datos.Guardar(); return fivem ? SinFiveM : Rutas.BuscarGta(true).Count > 0 ? Rutas.SoloEnhanced : Rutas.SinGta; }
        if (!fivem) c.RutaGta = raiz;
        HacerPrincipal(fivem, raiz);
        return null;
    }

    // Deja el que encontró como el de arriba de su tipo, y si es un GTA le cuelga los FiveM que no tienen GTA.
    private static void HacerPrincipal(bool fivem, string raiz)
    {
        var c = Datos.Config;
        // Las de su tipo a las que no les pusimos nada y cuya carpeta ya no sirve salen de la lista, así no se junta una lista de carpetas que ya no existen.
        c.Instalaciones.RemoveAll(i => i.EsFiveM == fivem && !TieneAlgo(i) && (fivem ? Rutas.ValidarFiveM(i.Ruta).aviso : Rutas.ValidarGta(i.Ruta).aviso) is not null);
        var i = Agregar(fivem ? "FiveM" : "GTA V", raiz);
        // The entry is taken out and put back before the first one of its kind, so it becomes the
        // main one of its kind. If there is no other entry of that kind, it goes at the end of the
        // list.
        c.Instalaciones.Remove(i);
        var pos = c.Instalaciones.FindIndex(x => x.EsFiveM == fivem);     // el primero de su tipo
        c.Instalaciones.Insert(pos < 0 ? c.Instalaciones.Count : pos, i);
        if (!fivem)                                                        // un GTA nuevo: los FiveM que estaban sin GTA se le cuelgan
            foreach (var f in c.Instalaciones.Where(x => x.EsFiveM && Datos.Inst(x.Gta) is null)) f.Gta = i.Id;
        Datos.Guardar();
    }

    // Carpeta elegida a mano: pregunta hasta que una sirva o se cancele.
    // empezar: dónde abre el diálogo; poner: qué se hace con la carpeta elegida (si no, PonerAMano).
    internal bool ElegirAMano(bool fivem, string empezar = null, System.Func<string, string> poner = null)
    {
        using var dlg = new FolderBrowserDialog { UseDescriptionForTitle = true,
            Description = fivem ? "Elige la carpeta FiveM.app (normalmente en %LOCALAPPDATA%\\FiveM)" : "Elige la carpeta de tu GTA V (la que tiene GTA5.exe)" };
        var inicio = empezar ?? (fivem ? Datos.Config.Instalaciones.FirstOrDefault(i => i.EsFiveM)?.Ruta : Datos.Config.RutaGta);
        if (Directory.Exists(inicio)) dlg.SelectedPath = inicio;
        while (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // The poner function returns null when the folder was accepted, or the error text to
            // show. Any other function passed in has to follow the same rule.
            var error = (poner ?? (x => PonerAMano(fivem, x)))(dlg.SelectedPath);
            if (error is null) { Estado("Listo: guardé tu " + (fivem ? "FiveM" : "GTA V") + "."); return true; }
            // Button 0 is «Elegir otra carpeta…»: the loop opens the dialog again. Cancelling the
            // dialog or this question ends with false.
            if (Estilo.Preguntar(this, "Esa carpeta no sirve", error, "Elegir otra carpeta…", "Cancelar") != 0) return false;
        }
        return false;
    }

    // No la encontramos: eligela a mano, detecta otra vez o cancela. Devuelve true si salió bien.
    internal bool NoEncontramos(bool fivem, string texto = null)
    {
        texto ??= fivem ? SinFiveM : Rutas.SinGta;
        // The Enhanced case is found by exact text.
        var soloEnhanced = texto == Rutas.SoloEnhanced;
        var botones = new List<string> { soloEnhanced ? "Elegir el Enhanced…" : "Elegir carpeta…" };
        // Without «Detectar sola», «Cancelar» becomes button 1, which is why the r == 1 check
        // below also needs !soloEnhanced.
        if (!soloEnhanced) botones.Add("Detectar sola");    // con el Enhanced pondría el mismo
        botones.Add("Cancelar");
        var r = Estilo.Preguntar(this, soloEnhanced ? "Encontramos GTA V Enhanced" : "No encontramos tu " + (fivem ? "FiveM" : "GTA V"), texto, botones.ToArray());
        // For Enhanced the dialog opens on the first Enhanced folder found, so the user only has
        // to confirm it.
        if (r == 0) return ElegirAMano(fivem, soloEnhanced ? Rutas.BuscarGta(true).FirstOrDefault() : null);
        // If detecting fails again, it asks again with the new reason. This repeats until a folder
        // is found or the user cancels.
        if (r == 1 && !soloEnhanced) { var y = DetectarSola(fivem); return y is null || NoEncontramos(fivem, y); }
        return false;
    }

    private static bool TieneAlgo(Instalacion i) =>
        Datos.Inv.Puestas.Any(x => x.Inst == i.Id) || Datos.Inv.Archivos.Any(x => x.Inst == i.Id) || Datos.Inv.Apartados.Any(x => x.Inst == i.Id);

    /// <summary>
    /// Both paths are made absolute, lose the trailing backslash and are compared without case. So
    /// "C:\FiveM.app\" and "c:\fivem.app" count as the same folder.
    /// </summary>
    private static Instalacion MismaCarpeta(string raiz) =>
        Datos.Config.Instalaciones.FirstOrDefault(i => string.Equals(Path.GetFullPath(i.Ruta).TrimEnd('\\'), Path.GetFullPath(raiz).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));

    // Un FiveM más, con lo de FiveM de siempre. Devuelve un error, o null si quedó.
    internal static string AgregarFiveM(string elegido)
    {
        var (raiz, err) = Rutas.ValidarFiveM(elegido);
        if (err is not null) return err;
        var igual = MismaCarpeta(raiz);
        if (igual is not null) return "Ese FiveM ya está en tu lista («" + igual.Nombre + "»).";
        var i = Agregar("FiveM", raiz);
        // If the new entry is the first FiveM in the list, there was none before it, so it also
        // becomes the manual main one.
        if (Datos.Config.Instalaciones.First(x => x.EsFiveM) == i) { Datos.Config.FiveMAMano = raiz; Datos.Guardar(); }   // si no había ninguno, queda como el principal
        return null;
    }

    // Cambia a qué carpeta le apunta este FiveM en la lista (por si movió el suyo de lugar).
    // Devuelve null si quedó, o el error si no.
    internal static string CambiarFiveM(Instalacion i, string elegido)
    {
        var (raiz, err) = Rutas.ValidarFiveM(elegido);
        if (err is not null) return err;
        var igual = MismaCarpeta(raiz);
        if (igual is not null && igual != i) return "Ese FiveM ya está en tu lista («" + igual.Nombre + "»).";
        // Keeping the same folder is allowed even with things installed. Moving to another folder
        // is not, because the installed files are recorded against this entry.
        if (TieneAlgo(i) && MismaCarpeta(raiz) != i) return "Primero quita lo que la app puso en «" + i.Nombre + "» (en «Instalado», «Quitar del juego»). Después cambias su carpeta.";
        // This is read before the path changes, while the entry is still in its place.
        var eraPrincipal = Datos.Config.Instalaciones.First(x => x.EsFiveM) == i;
        i.Ruta = raiz; i.Gta = null;            // el GTA que tenía colgado era el de la ruta vieja: se vuelve a buscar
        Vincular(i);
        if (eraPrincipal) Datos.Config.FiveMAMano = raiz;
        Datos.Guardar();
        Datos.Registrar(i.Nombre + ": ahora está en " + raiz + ".");
        return null;
    }

    internal static void FiveMPrincipal(Instalacion i)
    {
        var c = Datos.Config;
        c.Instalaciones.Remove(i);
        var pos = c.Instalaciones.FindIndex(x => x.EsFiveM);
        c.Instalaciones.Insert(pos < 0 ? c.Instalaciones.Count : pos, i);
        c.FiveMAMano = i.Ruta;
        Datos.Guardar();
        Datos.Registrar(i.Nombre + " es ahora tu FiveM principal.");
    }

    // Sale de la lista. Antes hay que deshacer lo que ya le pusimos: no queda nada colgado.
    internal void QuitarDeLista(Instalacion i)
    {
        // While there are placed files or records for this entry, it cannot leave the list. After
        // restoring, the page reloads and «Quitar» has to be pressed again.
        if (Datos.Inv.Puestas.Any(x => x.Inst == i.Id) || Datos.Inv.Archivos.Any(x => x.Inst == i.Id))
        {
            if (Estilo.Preguntar(this, "Primero, restaurar", "Antes de quitarla de la lista hay que restaurar lo que la app puso en " + i.Nombre + " (tus mods siguen en la biblioteca).", "Restaurar " + i.Nombre, "Cancelar") == 0)
                Trabajar("Restaurando…", _ => Instalador.RestaurarInstalacion(i), () => Ir("rutas"));
            return;
        }
        var c = Datos.Config;
        c.Instalaciones.Remove(i);
        // If the removed entry was the saved main FiveM, the main one moves to the first FiveM
        // left, or to null if none is left.
        if (i.EsFiveM && string.Equals(c.FiveMAMano, i.Ruta, StringComparison.OrdinalIgnoreCase))
            c.FiveMAMano = c.Instalaciones.FirstOrDefault(x => x.EsFiveM)?.Ruta;    // si quitó el suyo, queda el de arriba
        Datos.Guardar();
        Ir("rutas");
    }

    // ====== Página «Dónde está tu juego» ======

    private System.Windows.Forms.Control PaginaRutas()
    {
        var pag = Pagina("Dónde está", "tu juego", "Si la app no encontró bien tu juego, toca «Elegir carpeta…» y elígelo tú. Lo que eliges tú gana sobre lo que la app encuentra sola.");

        var cfg = Datos.Config;
        var fms = cfg.Instalaciones.Where(i => i.EsFiveM).ToList();
        Agregar(pag, Estilo.Rotulo("Tus FiveM"));
        if (fms.Count == 0) Agregar(pag, Estilo.Etiqueta(SinFiveM, 10.5f, Tema.RojoClaro, 860));
        foreach (var (i, en) in fms.Select((i, k) => (i, k)))
        {
            var existe = Directory.Exists(i.Ruta);
            // The first FiveM in the list is the main one: its «Elegir» button is highlighted and
            // «Hacer principal» is turned off.
            var esPrincipal = en == 0;                  // de entrada es el de arriba: ahí se instala si no se elige otro
            var fila = Estilo.Fila(); fila.Padding = new Padding(0);
            var caja = new Caja(i.Ruta, 560) { Tb = { ReadOnly = true } };
            if (!existe) caja.Tb.ForeColor = Tema.RojoClaro;
            var elegir = new Boton("Elegir carpeta…", esPrincipal) { Height = 42 };
            elegir.Click += (_, _) => {
                if (ElegirAMano(true, i.Ruta, x => CambiarFiveM(i, x)))
                    Trabajar("Acomodándolo…", _ => "__VOLVER__");
            };
            var principal = new Boton(esPrincipal ? "✓ Principal" : "Hacer principal", false) { Enabled = !esPrincipal };
            principal.Click += (_, _) => Trabajar("Acomodando…", _ => { FiveMPrincipal(i); return "__VOLVER__"; });
            var quitar = new Boton("Quitar", false);
            quitar.Click += (_, _) => QuitarDeLista(i);
            fila.Controls.AddRange([caja, elegir, principal, quitar]);
            Agregar(pag, fila);
            Agregar(pag, Estilo.Etiqueta(existe
                ? i.Nombre + (esPrincipal ? " (principal: ahí se instala si no eliges otro)" : "") + "   ·   Tus mods van en: " + Path.Combine(i.Ruta, "mods")
                : i.Nombre + ": no encontramos esa carpeta. Toca «Elegir carpeta…» y elige dónde está ahora la carpeta FiveM.app.", 10.5f, existe ? Tema.Gris : Tema.RojoClaro, 860));
        }
        var botonesFiveM = Estilo.Fila(); botonesFiveM.Padding = new Padding(0, 0, 0, 6);
        var agregar = new Boton(fms.Count == 0 ? "Elegir carpeta…" : "Agregar otro FiveM", fms.Count == 0) { Height = 42 };
        agregar.Click += (_, _) => {
            if (!ElegirAMano(true, poner: AgregarFiveM)) return;
            Ir("rutas");
        };
        var otroFm = new Boton("Detectar sola", false);
        otroFm.Click += (_, _) => Trabajar("Buscando tu FiveM…", _ => DetectarSola(true) ?? "__VOLVER__");
        botonesFiveM.Controls.AddRange([agregar, otroFm]);
        Agregar(pag, botonesFiveM);

        var rutaGta = cfg.RutaGta;
        // A saved path whose folder has gone is shown as not found.
        var aqui = rutaGta is not null && Directory.Exists(rutaGta);       // y sigue en su sitio
        var aMano = cfg.GtaAMano is not null;
        Agregar(pag, Estilo.Rotulo("Carpeta de GTA V"));
        var gta = Estilo.Fila(); gta.Padding = new Padding(0);
        var cajaGta = new Caja(aqui ? rutaGta : "No la encontramos", 560) { Tb = { ReadOnly = true } };
        if (!aqui) cajaGta.Tb.ForeColor = Tema.RojoClaro;
        var elegirGta = new Boton("Elegir carpeta…", true) { Height = 42 };
        elegirGta.Click += (_, _) => {
            if (!ElegirAMano(false)) return;
            Ir("rutas");
        };
        var otroGta = new Boton("Detectar sola", false);
        otroGta.Click += (_, _) => Trabajar("Buscando tu GTA V…", _ => DetectarSola(false) ?? "__VOLVER__");
        gta.Controls.AddRange([cajaGta, elegirGta, otroGta]);
        Agregar(pag, gta);
        Agregar(pag, Estilo.Etiqueta(aqui
            ? "Solo hace falta para la ropa «En el GTA» y el modo historia. " + (Rutas.EsLegacy(rutaGta) ? "Es el GTA V Legacy (el que usa FiveM)." : "Es el GTA V Enhanced.")
              + " " + (aMano ? "La elegiste tú." : "La encontró la app sola.")
            : Rutas.SinGta, 10.5f, aqui ? Tema.Gris : Tema.RojoClaro, 860));
        // The warning turns red only when a GTA was found and it is not Legacy.
        Agregar(pag, Estilo.Etiqueta(Rutas.AvisoEnhanced,
            10.5f, aqui && !Rutas.EsLegacy(rutaGta) ? Tema.RojoClaro : Tema.GrisOscuro, 860));
        Agregar(pag, Estilo.Rotulo("Todos tus juegos"));
        var lista = new Lista(("Nombre", 220), ("Tipo", 90), ("Carpeta", 500));
        // Tag holds the entry so the buttons below can get it back through InstalacionElegida.
        foreach (var i in Datos.Config.Instalaciones)
            lista.Items.Add(new ListViewItem([i.Nombre, i.EsFiveM ? "FiveM" : i.Directo ? "GTA V (cambia el juego)" : "GTA V", i.Ruta]) { Tag = i });
        Agregar(pag, EnTarjeta(lista), true);
        lista.Llenar();
        var fila2 = Estilo.Fila();
        var cambiarArchivos = new Boton("Cambiar los archivos del juego (avanzado)", false) { Height = 46 };
        cambiarArchivos.Click += (_, _) => CambiarComoInstala(lista);
        var otra = new Boton("Agregar mi GTA V", false) { Height = 46 };
        otra.Click += (_, _) => AgregarGtaMio();
        var elegirDe = new Boton("Elegir su GTA V…", false) { Height = 46 };
        elegirDe.Click += (_, _) => ElegirGtaDelFiveM(lista);
        var cambiarNombre = new Boton("Cambiar nombre", false) { Height = 46 };
        cambiarNombre.Click += (_, _) => RenombrarInstalacion(lista);
        var quitarFila = new Boton("Quitar de la lista", false) { Height = 46 };
        quitarFila.Click += (_, _) => QuitarInstalacion(lista);
        fila2.Controls.AddRange([otra, cambiarArchivos, elegirDe, cambiarNombre, quitarFila]);
        Agregar(pag, fila2);

        return pag;
    }

    // Los pasos de cada mod.
    private static readonly string[] NombresPasos = ["Elige tu mod", "Mira qué reemplaza", "Instálalo"];

    // Dónde va la ropa de un pack nuevo, con el texto de su botón.
    internal static readonly (string Clave, string Boton)[] OpcionesRopa = [
        ("gta", "En el GTA"), ("fivem", "En FiveM (carpeta mods)"), ("dos", "En los dos")];

    // Cómo se muestra dónde va cada archivo: Skin.rpf de FiveM, el .rpf con la ruta de adentro (acortada), o solo la ruta si va entero.
    internal static string TextoDestino(Archivo x) => x.Destino switch { null => "",
                                                                { Rpf: "@skin" } => "Skin.rpf de FiveM",
                                                                var d when !Instalador.Entero(d) => (d.Rpf + "\\" + d.Interna).Replace("\\x64\\models\\cdimages\\", "\\…\\"), var d => d.Interna };

    // ¿Esa carpeta la tiene la lista?
    internal static bool EstaEnLista(string r) => Datos.Config.Instalaciones.Any(i => string.Equals(Path.GetFullPath(i.Ruta).TrimEnd('\\'), r, StringComparison.OrdinalIgnoreCase));

    // Lo que tiene el pack, sin los mods que el catálogo ya no trae.
    internal static List<Mod> ModsDelPack(Pack p) => p.Mods.Select(Datos.ModPorId).Where(m => m is not null).ToList()!;

    /// <summary>
    /// UseShellExecute lets Windows open the address with the default program. Without it,
    /// Process.Start would try to run the text as a program file. Mono doesn't hand an address to
    /// the default program: there xdg-open opens it.
    /// </summary>
    internal static void AbrirEnlace(string url) => System.Diagnostics.Process.Start(EnMono
        ? new System.Diagnostics.ProcessStartInfo("xdg-open") { ArgumentList = { url }, UseShellExecute = false }
        : new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    // Lo que sale del formulario
    public record Eleccion(System.Windows.Forms.Control Panel, List<Casilla> Insts);
}
