using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static NorroVex.Tema;

namespace NorroVex;

/// <summary>La ventana de NorroVex: Comprar / Instalado / Cuenta.</summary>
public partial class Principal : Ventana
{
    // =================== Barra superior ===================

    protected override void PintarBarra(Graphics g)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        int h = Barra.Height;
        int logo = Px(40);

        g.DrawImage(Tema.Logo, Px(18), (h - logo) / 2, logo, logo);

        using var grande = Cond(22, true);
        var formato = System.Windows.Forms.TextFormatFlags.Left | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.NoPadding;
        int ancho = Px(400);
        int x = Px(18) + logo + Px(12);
        TextRenderer.DrawText(g, "DALTAVO", grande, new Rectangle(x, 0, ancho, h), Tema.Texto, formato);
        x += TextRenderer.MeasureText(g, "DALTAVO ", grande, System.Drawing.Size.Empty, formato).Width;
        TextRenderer.DrawText(g, "MODS", grande, new Rectangle(x, 0, ancho, h), Tema.Rojo, formato);
        x += TextRenderer.MeasureText(g, "MODS", grande, System.Drawing.Size.Empty, formato).Width + Px(18);

        using var peq = Cond(10.5f, false);
        TextRenderer.DrawText(g, "INSTALADOR OFICIAL", peq, new Rectangle(x, Px(2), Px(300), h), Tema.Gris, formato);

        // Pastilla roja a la derecha: a quién pertenece este NorroVex
        string nombre = cuenta.Nombre.ToUpperInvariant();
        int anchoP = TextRenderer.MeasureText(nombre, peq).Width + Px(22);
        var pastilla = new Rectangle(Barra.Width - Px(14) - Px(120) - Px(30) - anchoP, (h - Px(26)) / 2, anchoP, Px(26));
        using (var pl = new Pen(Tema.Rojo)) g.DrawRectangle(pl, pastilla);
        TextRenderer.DrawText(g, nombre, peq, pastilla, Tema.RojoClaro, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.NoPadding);
    }

    // =================== Detección de instalaciones (arranque) ===================

    /// <summary>Al arrancar: busca el GTA V y los FiveM y los guarda como instalaciones.
    /// Cada FiveM nuevo se vincula con su GTA V.</summary>
    public static void Detectar()
    {
        var cfg = Datos.Config;
        // A path chosen by hand wins over a stored one, and a stored one over a new search; the
        // search only runs when both are null.
        cfg.RutaGta = cfg.GtaAMano ?? cfg.RutaGta ?? Rutas.BuscarGta(false).FirstOrDefault();

        // GTA V: si el usuario eligió a mano o la app lo encontró, es UNA instalación
        if (cfg.RutaGta != null && !cfg.Instalaciones.Any(i => !i.EsFiveM))
            cfg.Instalaciones.Add(new Instalacion { Nombre = "GTA V", Tipo = "GTAV", Ruta = cfg.RutaGta });

        // FiveM detection only runs while no FiveM is known, so installations the user removed or
        // renamed are not re-added on every start.
        if (!cfg.Instalaciones.Any(i => i.EsFiveM))
        {
            // The hand-picked FiveM goes first, so it gets the name "FiveM"; later ones are
            // numbered from 2, e.g. the third found becomes "FiveM 3". Distinct ignores case
            // because Windows paths do.
            var fivems = (cfg.FiveMAMano != null ? new[] { cfg.FiveMAMano } : Array.Empty<string>())
                .Concat(Rutas.BuscarFiveMs(4000)).Distinct(StringComparer.OrdinalIgnoreCase).Select((f, k) => (f, k)).ToList();
            foreach (var (fivem, k) in fivems)
                cfg.Instalaciones.Add(Vincular(new Instalacion { Nombre = k == 0 ? "FiveM" : $"FiveM {k + 1}", Tipo = "FiveM", Ruta = fivem }));
        }
        Datos.Guardar();
    }

    /// <summary>Enlaza un FiveM con su GTA V: el de la ruta que indica el FiveM (se añade si aún no se
    /// conoce) o, si el FiveM no indica ninguno, el primer GTA V conocido.</summary>
    public static Instalacion Vincular(Instalacion fivem)
    {
        var cfg = Datos.Config;
        string gta = Rutas.GtaDeFiveM(fivem.Ruta);
        // Paths are compared after GetFullPath and trimming the trailing backslash, so
        // "C:\Juegos\GTA" and "c:\juegos\gta\" count as the same GTA V.
        var propio = gta == null
            ? cfg.Instalaciones.FirstOrDefault(i => !i.EsFiveM)
            : cfg.Instalaciones.FirstOrDefault(i => !i.EsFiveM && string.Equals(Path.GetFullPath(i.Ruta).TrimEnd('\\'), Path.GetFullPath(gta).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        if (propio == null && gta != null)
        {
            // A GTA V found through a FiveM is named after that FiveM only when another GTA V
            // already exists, to tell the two apart.
            propio = new Instalacion { Nombre = cfg.Instalaciones.Any(i => !i.EsFiveM) ? "GTA V de " + fivem.Nombre : "GTA V", Tipo = "GTAV", Ruta = gta };
            cfg.Instalaciones.Add(propio);
            // Only fills RutaGta when it was empty, so a path already chosen is never replaced.
            cfg.RutaGta ??= gta;
        }
        // Stays null when no GTA V is known and the FiveM names none.
        fivem.Gta = propio?.Id;
        return fivem;
    }

    // =================== Preguntas ===================

    public int PreguntarDirecto(Instalacion gta) => Estilo.Preguntar(this, "Editar el juego directamente",
        $"{gta.Nombre} ({gta.Ruta})\n\nEsto modifica los archivos de tu GTA V. No uses GTA Online con archivos modificados. " +
        "Cuando Rockstar actualice el juego, la app revisa y vuelve a aplicar tus mods o te avisa.\n\n" +
        "Antes de cambiar cada .rpf, la app guarda una copia entera del original y con \"Restaurar\" lo deja idéntico.",
        new[] { "Acepto, editar mi GTA V", "Cancelar" });

    /// <summary>Al arrancar: si Rockstar cambió el juego (cambian los archivos sin la app), habla claro.</summary>
    public void RevisarActualizaciones(bool decirSiNada)
    {
        List<ArchivoTocado> cambiados = null;
        Trabajar("Revisando si tu juego se actualizó…",
            a => { cambiados = Instalador.RevisarCambios(); return !decirSiNada || cambiados.Count > 0 ? null : "Todo en orden: nada cambió sin la app."; },
            () =>
            {
                if (cambiados == null || cambiados.Count == 0) { if (!decirSiNada) Estado("Listo. Arrastra un mod o elige una opción del menú."); return; }
                ResolverCambios(cambiados);
            });
    }

    /// <summary>Por cada Skin.rpf puesto a mano pregunta con cuál quedarse; por el resto de archivos
    /// cambiados, si se vuelven a poner los mods. Devuelve si hubo algo que hacer.</summary>
    internal bool ResolverCambios(List<ArchivoTocado> cambiados)
    {
        // Hand-placed Skin.rpf files get their own question each; everything else shares one
        // question, asked only after all the per-file ones.
        var aMano = cambiados.Where(Instalador.PuestoAMano).ToList();
        var resto = cambiados.Except(aMano).ToList();
        var hacer = new List<Func<Action<string>, string>>();
        foreach (var at in aMano)
            switch (PreguntarAMano(at))
            {
                // Option 2 ("Ahora no") or a closed dialog adds nothing, so that file is left as
                // it is.
                case 0: hacer.Add(_ => Instalador.QuedarmeConElNuevo(at)); break;
                case 1: hacer.Add(e => Instalador.VolverAlDeLaApp(at, e)); break;
            }
        if (resto.Count > 0 && PreguntarActualizacion(resto) == 0)
            hacer.AddRange(resto.Select(a => (Func<Action<string>, string>)(e => Instalador.Reaplicar(a, e))));
        // Returns false when every question was declined, so the caller can go on to its other
        // checks.
        if (hacer.Count == 0) return false;
        // All chosen actions run in one background job, in question order, and their messages are
        // joined line by line.
        Trabajar("Volviendo a poner tus mods…", e => string.Join("\n", hacer.Select(h => h(e))), () => Ir("instalado"));
        return true;
    }

    /// <summary>Un Skin.rpf de NorroVex puesto a mano en el FiveM (por ejemplo, uno que alguien te
    /// pasó): se pregunta con cuál quedarse.</summary>
    public int PreguntarAMano(ArchivoTocado at) => Estilo.Preguntar(this,
        "Pusiste un Skin.rpf de NorroVex",
        $"En {Datos.Inst(at.Inst)?.Nombre ?? "tu FiveM"} pusiste a mano otro Skin.rpf armado por NorroVex (por ejemplo, uno que te pasaron):\n\n• {at.Ruta}\n\n" +
        "No está roto. ¿Con cuál te quedas? Antes guardo una copia entera del que pusiste: no se pierde nada.\n\n" +
        "• Quedarme con el nuevo: queda tal cual y lo que instales después se suma ahí.\n" +
        "• Volver al de la app: vuelve el que tenías, con lo que pusiste con la app.",
        new[] { "Quedarme con el nuevo", "Volver al de la app", "Ahora no" });

    /// <summary>El plugin que pone la ropa del servidor: si no arrancó, avisa y ofrece la guía o la
    /// carpeta de plugins. Con <paramref name="aMano"/> también cuenta cómo está.</summary>
    internal Plugins.Estado RevisarPlugin(bool aMano)
    {
        // Sin comprobación a mano, solo los FiveM donde ya se puso algo del servidor.
        foreach (var i in Datos.Config.Instalaciones.Where(i => i.EsFiveM && (aMano || i.PluginDesde != null)))
        {
            Plugins.Estado e;
            try { e = Plugins.Revisar(i); }
            catch (Exception err) { Datos.Registrar("No pude mirar el plugin: " + err.Message); continue; }
            if (e == Plugins.Estado.NoArranco)
            {
                var r = Estilo.Preguntar(this, "El plugin no arrancó", Plugins.NoArranco(i), new[] { "Entendido", "Ver la guía", "Abrir la carpeta plugins" });
                try
                {
                    if (r == 1) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Plugins.Guia) { UseShellExecute = true });
                    else if (r == 2) System.Diagnostics.Process.Start("explorer.exe", Plugins.Carpeta(i));
                }
                catch (Exception) { /* si el sistema no deja abrirlo, seguimos */ }
                // A plugin that did not start is reported even on the automatic check, and ends
                // the loop.
                return e;
            }
            if (aMano && e != Plugins.Estado.Nada)
            {
                Pista(e == Plugins.Estado.Arranco
                    ? "El plugin arrancó en " + i.Nombre + ": entra al servidor y ponte la prenda en el color que elegiste (o súbete al vehículo)."
                    : $"Todavía no abriste {i.Nombre} desde que pusiste lo del servidor. Abre FiveM y entra al servidor. Después toca «Comprobar».", null);
                return e;
            }
        }
        // Reached only when no FiveM returned earlier, i.e. every one was Nada or skipped.
        if (aMano) Pista("No tienes ropa de servidor puesta con la app.", null);
        return Plugins.Estado.Nada;
    }

    /// <summary>Comprueba el manejo de los vehículos puestos con la app y muestra los avisos que haya.</summary>
    internal void RevisarManejo(bool aMano)
    {
        if (!Manejo.Hay())
        {
            // The "no vehicles" hint is left out when something is placed in a texture-override
            // path, since those belong to the server plugin rather than handling.
            if (aMano && !Datos.Inv.Puestas.Any(x => Plugins.EnTexOverrides(x.Ruta)))
                Pista("No tienes vehículos con el manejo de NorroVex.", null);
            return;
        }
        List<string> avisos = null;
        Trabajar("Revisando el manejo de tus vehículos…",
            e => { avisos = Manejo.Comprobar(cuenta, e); return null; },
            () =>
            {
                // A null list means the check could not reach the web, as opposed to an empty
                // list, which means nothing to report.
                if (avisos == null) { if (aMano) Pista("Sin conexión con la web: no toqué el manejo de tus vehículos.", null); return; }
                if (avisos.Count > 0)
                {
                    Estilo.Preguntar(this, "El manejo de tus vehículos", string.Join("\n", avisos), new[] { "Entendido" });
                    // Reloads the installed page only if it is open, so the notices are reflected
                    // there.
                    if (pagina == "instalado") Ir("instalado");
                }
                else if (aMano) Pista("El manejo de tus vehículos está como lo dejó NorroVex.", null);
            });
    }

    /// <summary>Pregunta si se vuelven a poner los mods en los archivos que cambiaron.</summary>
    public int PreguntarActualizacion(List<ArchivoTocado> cambiados)
    {
        // Lists at most six files; e.g. nine changed files show six lines and "…".
        string lista = string.Join("\n", cambiados.Take(6).Select(a => "• " + a.Ruta)) + (cambiados.Count > 6 ? "\n…" : "");
        return Estilo.Preguntar(this, "Tu juego cambió",
            "Estos archivos cambiaron sin la app (seguro Rockstar actualizó el juego):\n\n" + lista +
            "\n\n¿Vuelvo a poner tus mods? Antes guardo una copia nueva del original.",
            new[] { "Volver a poner mis mods", "Ahora no" });
    }

    // =================== Estado y trabajo en segundo plano ===================

    /// <summary>El texto en el estado del contenido.</summary>
    public void Estado(string t) => estado.Text = t.Length > 170 ? t[..170] + "…" : t;

    /// <summary>Bloquea el contenido hasta que el trabajo termina y después atiende lo que se pidió
    /// mientras.</summary>
    internal async void Trabajar(string que, Func<Action<string>, string> accion, Action alTerminar = null)
    {
        // A second request while work is running is dropped, not queued; only pendiente survives,
        // and it is handled in the finally block.
        if (ocupado) return;
        ocupado = true;
        try
        {
            barra.Activo = true;
            contenido.Enabled = false;
            Estado(que);
            Progreso.Empezar();
            progreso.Empezar(que);
            // The worker gets Progreso.Decir as its progress callback and runs off the UI
            // thread, so it must not touch controls directly; everything that reads its result
            // runs after the await, back on the UI thread.
            string r = await Task.Run(() => accion(t => Progreso.Decir(t)));
            if (r == "__VOLVER__") { r = null; alTerminar ??= () => Ir(pagina); }
            if (!string.IsNullOrEmpty(r))
            {
                Estado(r.Split('\n')[0]);
                if (r.Contains('\n')) Datos.Registrar(r.Replace("\n", " · "));
                // Returning here skips nothing important: the finally block still runs, re-enables
                // the content and calls alTerminar before VerApartados opens.
                if (r.Contains("Guardé aparte") && Estilo.Preguntar(this, "Listo, y quité lo que chocaba", r, new[] { "Ver lo que quité", "Seguir" }) == 0)
                { BeginInvoke(new Action(VerApartados)); return; }
                if (r.Contains("Abre FiveM y entra al servidor."))
                    Estilo.Preguntar(this, "Listo: falta un paso", r, new[] { "Entendido" });
            }
        }
        catch (Aviso a) when (a.Message.Contains("/precios"))
        {
            Estado(a.Message);
            VerPlanes(a.Message.Contains("Creador") ? "Exclusivo Creador" : a.Message.Contains("Pro") ? "Exclusivo Pro" : "Es premium",
                      a.Message.Replace(" en /precios", "").Replace(" /precios", ""));
        }
        catch (Aviso a) { Problema(a.Message, () => Ir(pagina), null, "No se pudo"); }
        catch (UnauthorizedAccessException) { Problema("Windows no deja escribir en esa carpeta: puede ser de solo lectura o estar abierta en otro programa. Ciérralo y vuelve a intentar.", () => Ir(pagina), null, "No se pudo"); }
        catch (IOException e) { Problema("Un archivo está en uso o no se pudo escribir (" + e.Message + "). Cierra el juego, OpenIV o CodeWalker antes y vuelve a intentar.", () => Ir(pagina), null, "No se pudo"); }
        catch (Exception e) { Datos.Registrar("Error: " + e.Message); Problema(e.Message + "\n\nNo quedó nada a medias que no se pueda restaurar.", () => Ir(pagina), null, "Algo salió mal"); }
        finally
        {
            ocupado = false;
            barra.Activo = false;
            contenido.Enabled = true;
            progreso.Terminar();
            try { alTerminar?.Invoke(); }
            catch (Exception e) { Datos.Registrar("Error: " + e.Message); Problema(e.Message, null, null, "Algo salió mal"); }
            // ocupado is checked again because alTerminar may itself have started a new Trabajar;
            // in that case the grip notice and the pending request wait for that run to finish.
            if (pendiente == null && !ocupado)
            {
                try { AvisarAgarre(); }
                catch (Exception e) { Datos.Registrar("Error: " + e.Message); }
            }
            // Lo que se pidió mientras se trabajaba va ahora
            if (pendiente is { } p && !ocupado) { pendiente = null; BeginInvoke(new Action(() => InstalarDeLaWeb(p))); }
        }
    }

    internal bool Ocupado => ocupado;

    // =================== Las comprobaciones ===================

    internal void RevisarJuego()
    {
        // Si no hay instalaciones o falta la carpeta de algún FiveM, primero se pide encontrarlas.
        var fivems = Datos.Config.Instalaciones.Where(i => i.EsFiveM).ToList();
        // Asks for the folders first when there is no FiveM and no existing GTA V folder, or when
        // any known FiveM folder is gone; cancelling stops the check.
        if ((fivems.Count == 0 && !Datos.Config.Instalaciones.Any(i => !i.EsFiveM && Directory.Exists(i.Ruta)))
            || fivems.Any(i => !Directory.Exists(i.Ruta)))
            if (!NoEncontramos(true, null)) return;
        List<ArchivoTocado> cambiados = null;
        List<Instalador.Roto> rotos = null;
        List<Ordenar.Lectura> ls = null;
        Trabajar("Revisando tu juego…", e =>
        {
            cambiados = Instalador.RevisarCambios();
            rotos = Instalador.RevisarMods(e);
            ls = Datos.Config.Instalaciones.Where(i => i.EsFiveM).Select(Ordenar.Leer).ToList();
            return null;
        }, () =>
        {
            // Null means the worker failed before the last step, and the error was already shown.
            if (ls == null) return;
            if (cambiados.Count == 0 && rotos.Count == 0 && ls.Sum(l => l.Choques.Count) == 0)
            { Pista("Todo en orden: tu juego no cambió, el juego puede cargar todos tus mods y nada choca.", null); return; }
            // When the changed-file questions started a job, the broken-mod and clash results are
            // dropped, since Trabajar would ignore a second job anyway.
            if (cambiados.Count > 0 && ResolverCambios(cambiados)) return;
            // Si hay mods rotos se ofrece repararlos; si algo choca, se muestra.
            if (rotos.Count > 0) MostrarRotos(rotos);
            if (ls.Sum(l => l.Choques.Count) > 0) MostrarFiveM(ls, false);
        });
    }

    internal void RevisarMods()
    {
        List<Instalador.Roto> rotos = null;
        Trabajar("Revisando tus mods…", e =>
        {
            rotos = Instalador.RevisarMods(e);
            // An "all fine" message is only returned when there is nothing broken, so the finished
            // step shows the repair list only otherwise.
            return rotos.Count == 0 ? "Todo en orden: el juego puede cargar todos tus mods." : null;
        }, () => { if (rotos?.Count > 0) MostrarRotos(rotos); });
    }

    /// <summary>Lo que tiene el FiveM y, si algo choca, la pregunta de ordenado.
    /// <paramref name="decirSiNada"/>: si es falso, no dice nada cuando todo está en orden.</summary>
    internal void VerFiveM(bool decirSiNada)
    {
        List<Ordenar.Lectura> ls = null;
        Trabajar("Leyendo tu FiveM…",
            _ => { ls = Datos.Config.Instalaciones.Where(i => i.EsFiveM).Select(Ordenar.Leer).ToList(); return null; },
            () => { if (ls != null) MostrarFiveM(ls, decirSiNada); });
    }

    internal void MostrarFiveM(List<Ordenar.Lectura> ls, bool decirSiNada)
    {
        int choques = ls.Sum(l => l.Choques.Count);
        // Installations whose weapon skin is not the vanilla one were changed by hand; declining
        // marks them NoOrdenar so the question is not repeated.
        var conSkin = ls.Where(l => l.Skin != Estilo.VanillaUid).ToList();
        if (conSkin.Count > 0)
        {
            if (Estilo.Preguntar(this, "Tienes armas puestas a mano",
                    "En " + string.Join(", ", conSkin.Select(l => l.Inst.Nombre)) + " tienes armas puestas a mano. " +
                    "¿Las paso a la app para poder cambiarlas y deshacerlas? Siguen igual en el juego, y lo tuyo queda guardado con copia.",
                    new[] { "Pasarlas a la app (recomendado)", "Ahora no" }) == 0)
            { Trabajar("Pasando tus armas a la app…", PasarArmasALaApp, () => VerFiveM(decirSiNada)); return; }
            foreach (var cs in conSkin) cs.Inst.NoOrdenar = true;
            Datos.Guardar();
        }
        if (choques == 0 && !decirSiNada) return;
        if (choques == 0)
        {
            if (Estilo.Preguntar(this, "Tu FiveM", "Todo en orden: nada choca.", new[] { "Perfecto", "Ver todo lo que tengo" }) == 1)
                Estilo.Preguntar(this, "Lo que tienes en tu FiveM", ResumenDeFiveM(ls), new[] { "Cerrar" });
            return;
        }
        string detalle = string.Join("\n\n", ls.Where(l => l.Choques.Count > 0).Select(l => l.Inst.Nombre + ":" +
            (l.Choques.Count > 0 ? "\n\nChocan:\n" + string.Join("\n", l.Choques.Take(8).Select(c => $"• {c.Que}: {c.Porque}. Queda el de {c.Queda}.")) : "")));
        // Ordenar is offered only when some clash has a surplus copy to move away.
        bool puedeOrdenar = ls.Any(l => l.Choques.Any(c => c.Sobran.Count > 0));
        string animWeb = ls.SelectMany(l => l.Choques).FirstOrDefault(c => c.Web != null)?.Web;
        var opciones = new List<string>();
        if (puedeOrdenar) opciones.Add("Ordenar");
        if (animWeb != null) opciones.Add("Bajar las animaciones correctas");
        opciones.Add("Ver todo lo que tengo");
        opciones.Add("Ahora no");
        int eleccion = Estilo.Preguntar(this, "Tu FiveM tiene cosas que chocan",
            detalle + (puedeOrdenar ? "\n\n«Ordenar» deja uno solo y aparta los demás con copia fuera de mods (FiveM ya no los carga). Los puedes devolver desde Instalado." : ""),
            opciones.ToArray());
        // A closed or unexpected answer counts as "Ahora no".
        string accion = eleccion >= 0 && eleccion < opciones.Count ? opciones[eleccion] : "Ahora no";
        if (accion == "Ver todo lo que tengo")
        {
            Estilo.Preguntar(this, "Lo que tienes en tu FiveM", ResumenDeFiveM(ls), new[] { "Cerrar" });
            // otra vez la pregunta, por si quería ordenar también
            BeginInvoke(new Action(() => VerFiveM(decirSiNada)));
        }
        else if (accion == "Bajar las animaciones correctas") BeginInvoke(new Action(InstalarTusAnimaciones));
        else if (accion == "Ordenar")
            Trabajar("Ordenando…", Ordenar.TerminarTodo, () => VerFiveM(decirSiNada));
    }

    /// <summary>Lo que la app apartó, con la opción de devolverlo todo.</summary>
    internal void VerApartados()
    {
        var items = Datos.Inv.Apartados.ToList();
        if (items.Count == 0) { Pista("No hay nada apartado: todo lo que la app sacó de tu FiveM ya volvió.", null); return; }
        string lineas = string.Join("\n", items.Take(15).Select(x => $"• {x.Que} ({Path.GetFileName(x.Ruta)}, {x.Fecha:dd/MM HH:mm}): {x.Motivo}"))
                      + (items.Count > 15 ? $"\n…y {items.Count - 15} más." : "");
        if (Estilo.Preguntar(this, "Lo apartado", lineas, new[] { "Devolver todo", "Cerrar" }) != 0) return;
        Trabajar("Devolviendo…", _ =>
        {
            // Primero se deshacen las adopciones; después vuelve cada cosa apartada
            var errores = Datos.Config.Instalaciones.Where(i => Datos.Mods().Any(m => m.Adoptado == i.Id))
                               .Select(Ordenar.DeshacerAdopcion).ToList();
            // The list is copied with ToList because Devolver takes items out of Apartados while
            // it is being walked.
            errores.AddRange(Datos.Inv.Apartados.ToList().Select(x =>
            {
                try { Ordenar.Devolver(x); return "Devolví " + x.Que + "."; }
                catch (Aviso e) { return e.Message; }
            }));
            return string.Join("\n", errores);
        }, () => { if (pagina == "instalado") Ir(pagina); });
    }
}
