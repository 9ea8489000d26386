using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroVex;

/// <summary>La ventana principal, al estilo de la web: barra izquierda + páginas.</summary>
public partial class Principal : Ventana
{
    // ═════════════════════════════════════════════════ lo puesto
    Control Instalado()
    {
        var pag = Pagina("Lo", "instalado", "Lo que la app puso en tus juegos, dónde y cuándo. «Quitar» deja todo como estaba (tus mods siguen en la biblioteca). «Revisar mi juego» mira si el juego se actualizó, si algo no carga y si algo choca.");
        var gal = new Galeria();
        // una tarjeta por mod, instalación y carpeta: lo de tex_overrides se junta
        // en esa carpeta
        foreach (var g in Datos.Inv.Puestas.GroupBy(x => (x.Mod, x.Inst,
                     donde: Plugins.EnTexOverrides(x.Ruta)
                         ? x.Ruta[..(x.Ruta.IndexOf("\\tex_overrides\\", StringComparison.OrdinalIgnoreCase) + 14)] : x.Ruta)))
        {
            // Each group is one card per mod, install and folder. For files under tex_overrides
            // the key is cut just after that folder name: IndexOf finds the leading backslash and
            // +14 spans "\tex_overrides" but not the trailing backslash. For example,
            // "C:\G\mods\tex_overrides\a\b.ytd" groups as "C:\G\mods\tex_overrides", so every
            // texture of one pack shares a single card.
            var p = g.First();
            var inst = Datos.Inst(p.Inst);
            var m = Datos.ModPorId(p.Mod);
            var donde = g.Key.donde;
            // la carpeta del juego de donde cuelga (la coincidencia más larga de la
            // izquierda, para base\modelos no confundir con modelos)
            var juego = Datos.Config.Instalaciones.Select(i => i.Ruta)
                .Where(r => donde.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.Length).FirstOrDefault();
            // The path is shown relative to the matched game folder. The +1 skips the separator
            // after the folder, so "C:\G\mods\x" under "C:\G" becomes "mods\x". With no match the
            // full path is shown.
            var la = juego is null ? donde : donde[(juego.Length + 1)..];
            gal.Agregar(new TarjetaFoto(p, p.ModNombre, inst?.Nombre ?? "?",
                () => m is null ? null : Fotos.DeMod(m),
                $"{g.Count()} archivo(s) · {g.Max(y => y.Fecha):dd/MM/yyyy HH:mm}",
                la.Length <= 40 ? la : "…" + la[^39..]));
        }
        // This runs only when the inventory has no placed files at all.
        if (gal.Controls.Count == 0) gal.Vacia("La app no tiene nada puesto en tus juegos.");
        Agregar(pag, gal, llena: true);
        var botones = Estilo.Fila();
        var quitar = new Boton("Quitar del juego", lleno: true);
        quitar.Click += (_, _) =>
        {
            if (gal.Elegida is not { } t) { Aviso("Elige primero la mod que quieres, tocando su foto."); return; }
            if (Estilo.Preguntar(this, "¿Quitar «" + (t.Etiqueta[0] ?? t.Puesta.ModNombre) + "»?",
                    "Devuelve los archivos exactamente como estaban antes, para cualquiera de tus juegos donde la instalaste.") != 0)
                return;
            Trabajar("Quitando del juego…", _ => Instalador.Desinstalar(t.Puesta), () =>
            {
                Aviso(Texto);
                Ir(pagina);
            });
        };
        var quitarInst = new Boton("Quitar todo de esa instalación", lleno: false) { Height = 46 };
        quitarInst.Click += (_, _) =>
        {
            if (gal.Elegida is not { } t) { Aviso("Elige primero a cuál juego le quitas las mods, tocando una mod de ese juego."); return; }
            var inst = Datos.Inst(t.Puesta.Inst);
            // de TODOS los juegos donde hay: la ruta es la base del nombre del juego
            var juegos = t.Rutas.Select(r => r[..(r.IndexOf('\\') is { } i && i > 0 ? i : 0)]).Distinct().ToArray();
            // Unknown routes fall back to the raw path, so the question always names something.
            string nom(string r) => Datos.Config.Instalaciones.FirstOrDefault(i => i.Ruta == r)?.Nombre ?? r;
            var todas = "Todas las instalaciones de donde está";
            string? elegido = null;
            if (juegos.Length > 1)
                elegido = ElegirEntre("Instalaciones", "Eliges la instalación (" + (inst?.Nombre ?? "?") + ")", $"«{t.Etiqueta[0] ?? t.Puesta.ModNombre}» está en varias, de todas se quita. ¿A cuál le quitas las mods?",
                    juegos, todas);
            else if (t.Rutas.Length > 1)
                elegido = ElegirEntre("Instalación de «" + nom(t.Puesta.Donde) + "»", "Eliges qué quitar en " + (inst?.Nombre ?? "?"),
                    $"«{t.Etiqueta[0] ?? t.Puesta.ModNombre}» se instaló {t.Rutas.Length} veces en esa instalación.", t.Rutas);
            else if (Estilo.Preguntar(this, "¿Quitar «" + (t.Etiqueta[0] ?? t.Puesta.ModNombre) + "» de «" + nom(t.Puesta.Donde) + "»?",
                     "Solo de esa. Si está en otras instalaciones sigue ahí.", new[] { "Sí, solo de esta", "No" }) != 0)
                return;
            // Choosing "Todas las…" becomes null, which the uninstall and the store removals read
            // as every install.
            if (elegido == todas)
                elegido = null;   // «Todas las»: se quita de todas las instalaciones
            // A file-lock or access error is retried four times, waiting 1.5, 3, 4.5 and 6 seconds
            // (15 s in all). The fifth failure falls into the general catch.
            for (var intento = 0; ; intento++)
            {
                try
                {
                    // el «¿qué quitas de la tienda online?» va ANTES de desinstalar: si
                    // el juego está abierto hay que preguntar por él antes (y dejar que
                    // se cierre), viendo entretanto qué se va a quitar
                    var extraGarage = Garage.PidePregunta(t.Puesta, elegido);
                    var extraJugador = Jugador.PidePregunta(t.Puesta, elegido);
                    Trabajar("Quitando del juego…", e =>
                    {
                        // The game is closed only when a player-store removal was requested. If it
                        // is still running afterwards, the work stops before anything is
                        // uninstalled.
                        if (extraJugador && Jugador.Abierto())
                        {
                            e("Cerrando el juego para quitarlo de la tienda online…");
                            Jugador.CerrarGta();
                            if (Jugador.Abierto()) throw new Exception("No pude cerrar GTA V solo. Ciérralo y vuelve a apretar «Quitar todo de esa instalación».");
                        }
                        var aviso = Instalador.Desinstalar(t.Puesta, elegido);
                        // las mods de la tienda online (CarGen y Ped) nunca iban con el
                        // juego: con esta opción se van también
                        var con = new List<string>();
                        if (extraGarage) con.Add(Garage.Quitar(t.Puesta.Inst, elegido));
                        if (extraJugador)
                        {
                            // The sleep state of the session is read before Quitar and restored
                            // after it. The extra message is added only when a session was active.
                            var sesion = NorroVex.Jugador.Dormida();
                            NorroVex.Jugador.Quitar(t.Puesta.Inst, elegido);
                            if (sesion) { NorroVex.Jugador.Dormir(false); con.Add("Saqué además el patrón de la tienda online."); }
                        }
                        // Each extra store result is added below the uninstall notice, separated
                        // by a blank line.
                        return aviso + (con.Count > 0 ? "\n\n" + string.Join("\n\n", con) : "");
                    }, () => { Aviso(Texto); Ir(pagina); });
                    // The loop ends after the first attempt that raises no file-lock error.
                    break;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && intento < 4)
                {
                    // el juego todavía abierto suelta los archivos a los segundos de cerrarse
                    Estado("El juego todavía suelta los archivos; reintentando…");
                    Thread.Sleep(1500 * (intento + 1));
                }
                catch (Exception ex)
                {
                    // Any other error, or a fifth lock error, is logged and shown once, and the
                    // loop ends. Repeating the action picks up where it stopped.
                    Datos.Error("Quitar de la tienda online (tanda) falló");
                    Mostrar("No pude terminar de quitarlo todo (¿GTA V sigue abierto, o un archivo está en la \"papelera\" de Windows?): " + ex.Message +
                            "\n\nCierra el juego y vuelve a apretar «Quitar todo de esa instalación» (en Instalado): sigue desde donde iba y no se queda a medias.");
                    break;
                }
            }
        };
        var dejar = new Boton("Dejar el juego como estaba", lleno: false) { Height = 46 };
        dejar.Click += (_, _) =>
        {
            if (gal.Elegida is not { } t)
            {
                Aviso("Antes toca una mod de esa instalación (la de un clic se marca con la franja dorada) y vuelve a apretar este botón.");
                return;
            }
            var inst = Datos.Inst(t.Puesta.Inst);
            var todas = "Todas las instalaciones de donde está";
            string? eleccion = null;     // la instalación elegida, o «Todas las…»
            string tituloVent = null, textoVent = null;
            // The game bases are split the same way as in the remove-all action. The first
            // backslash decides the base.
            var juegos = t.Rutas.Select(r => r[..(r.IndexOf('\\') is { } i && i > 0 ? i : 0)]).Distinct().ToArray();
            string nom(string r) => Datos.Config.Instalaciones.FirstOrDefault(i => i.Ruta == r)?.Nombre ?? r;
            if (juegos.Length > 1)
            {
                eleccion = ElegirEntre("¿De qué instalación?", "Eliges la instalación (" + (inst?.Nombre ?? "?") + ")", $"«{t.Etiqueta[0] ?? t.Puesta.ModNombre}» está en varias. ¿A cuál le dejas la instalación original?",
                    juegos, todas);
                // Closing the chooser cancels the whole action.
                if (eleccion == null) return;
                if (eleccion == todas)
                {
                    // Installs whose Tokyo Drift part is already restored are left out. The
                    // message reports, for example, "1 de 3" when two remain.
                    var quedan = juegos.Where(r => !TokyoDrift.DejadoCompleto(r, t.Puesta.Tipo)).ToArray();
                    if (quedan.Length > 0)
                    {
                        tituloVent = "¿De qué instalación?";
                        textoVent = $"Eliges la instalación (Todas las de donde está)\n\n" +
                                    $"Esto deja como estaba la parte del Tokyo Drift: {juegos.Length - quedan.Length} de {juegos.Length} instalaciones se quedan exactamente como estaban. " +
                                    $"Falta deshacer esta: {string.Join(", ", quedan.Select(nom))}.";
                    }
                }
            }
            // The generic title and text are used unless the all-installs case prepared a count.
            tituloVent ??= "¿Dejar como estaba?";
            textoVent ??= "Quita solo lo que la app puso en la instalación del juego que elijas: lo que pusiste tú, el cmods.bin de Tokyo Drift, los respaldos…";
            // Only the first answer continues; every other choice, or closing the dialog, returns.
            if (Estilo.Preguntar(this, tituloVent, textoVent, new[] { "Pedir cada archivo", "Mandar todo a la papelera de Windows", "No" }) != 0)
                return;
            // This flag is read before the work runs, so the follow-up notice matches the choice
            // made here.
            var limpio = eleccion == todas;
            Trabajar("Dejándolo como estaba…", _ => Instalador.DesdesdeCero(this, juegos, t.Puesta.Tipo, eleccion), () =>
            {
                Aviso(Texto);
                Ir(pagina);
                // The manual CodeWalker step is shown only after a restore across all installs,
                // and only for the two Tokyo types.
                if (limpio && t.Puesta.Tipo is "tokyoxml" or "tokyotex")
                    Aviso("Queda pendiente un paso tuyo: abre Códigos CodeWalker de GTA V, espera a que cargue índice/carpeta, ve a Mapa > Archivos y entra de a uno sin guardar: vb_0b28, vb_0b29, vb_0b2a, vb_0b2b, vhmovie_11 y vhmovie_11_quest. En cada uno revisa los banderines ☑ de los postes y, si están blancos originales del juego, desmárcalos y presiona Guardar cambios en esa pestaña. Son 6 archivos (~3 min en total).");
            });
        };
        var revisar = new Boton("Revisar mi juego", lleno: false) { Height = 46 };
        revisar.Click += (_, _) => Ir("revisar");

        botones.Controls.AddRange(quitar, quitarInst, dejar, revisar);
        // The check button appears only when a texture-override file or a handling entry exists.
        var tex = Datos.Inv.Puestas.Any(x => Plugins.EnTexOverrides(x.Ruta));
        var man = Manejo.Hay();
        if (tex || man)
        {
            var comprobar = new Boton("Comprobar", lleno: false) { Height = 46 };
            comprobar.Click += (_, _) =>
            {
                if (gal.Elegida is not { } t) { Aviso("Elige primero el pack o el manejo al que le quieres comprobar las placas, tocando su foto."); return; }
                Trabajar("Comprobando…", e =>
                {
                    if (Plugins.EnTexOverrides(t.Puesta.Ruta)) return Plugins.Comprobar(t.Puesta, e);
                    if (Manejo.DesdePuesta(t.Puesta) is NorroVex.Manejo m) return Manejo.Comprobar(m, e);
                    return "No encontré dónde quedaron las placas (¿el juego cambió de carpeta?). Apriétalo «Como estaba» y vuélvelo a reponer.";
                }, () => Aviso(Texto));
            };
            botones.Controls.Add(comprobar);
        }
        // lo que el juego no trajo y la app se llevó para que no chocara: de un clic vuelve
        if (Datos.Inv.Apartados.Count > 0)
        {
            var devolver = new Boton($"Lo que quité por chocar ({Datos.Inv.Apartados.Count})", lleno: false) { Height = 46 };
            devolver.Click += (_, _) =>
            {
                if (gal.Elegida is not { } t) { Aviso("Elige primero un pack de la galería, tocando su foto, y vuelve a apretar este botón."); return; }
                Trabajar("Devolviendo…", _ =>
                {
                    var puestaPack = t.Puesta;
                    // The target folder comes from the handling key when one is set. Plugin routes
                    // get no folder, so they stop at the next check.
                    var carpeta = puestaPack.manejoKey != null ? NorroVex.Instalador.CarpetaManejo(puestaPack.manejoKey, puestaPack.Inst)
                                : Plugins.EsPlugin(puestaPack.Ruta) ? null : NorroVex.Instalador.CarpetaPedido(puestaPack.Ruta);
                    if (carpeta is null || !Directory.Exists(carpeta)) return "No está puesto el pack (cárgalo en la página VehGen-manager y aprieta «Como estaba»).";
                    var modAuto = NorroVex.Manejo.ModPara(Path.GetFileName(carpeta));
                    if (modAuto is null) return "No encontré la entrada del pack en su plugin, así que no instalé nada sobre el pack: primero reconoce el pack en Mods.";
                    var libres = NorroVex.Garage.LibresDe(Datos.Config.Instalaciones.FirstOrDefault(i => i.Id == puestaPack.Inst)?.Ruta);
                    var mods = new List<Mod>();
                    var quedaron = new List<Apartado>();
                    // The list starts with the pack's own entry. The first loop adds at most one
                    // more entry, because it requires that no listed entry folder exists yet.
                    var entradas = new List<string> { modAuto };
                    // First pass: a weapons-replacement set-aside whose original comes from a
                    // ".daltavo" plugin adds that plugin's entry. The pack's Ruta is repointed to
                    // it, unless the active pack is that same plugin.
                    foreach (var a in Datos.Inv.Apartados)
                    {
                        var pack = Datos.Mod(a.Pack);
                        if (pack?.manejoKey == NorroVex.Instalador.IdReemplWeapons
                            && Datos.Mod(a.Original) is { } nat
                            && Plugins.Plugin(nat.ArchivoDe.FirstOrDefault()?.Rpf) is { ID: var pl } ple && pl.EndsWith(".daltavo", StringComparison.OrdinalIgnoreCase)
                            && (puestaPack.manejoKey != NorroVex.Instalador.IdReemplWeapons || Plugins.Plugin(puestaPack.Ruta)?.ID.Equals(pl, StringComparison.OrdinalIgnoreCase) != true)
                            && !entradas.Any(id => Directory.Exists(Path.Combine(carpeta, id)))
                            && NorroVex.Manejo.ModPara(pl) is { } entrada)
                        { entradas.Add(entrada); t.Puesta.Ruta = Path.Combine(carpeta, entrada); }
                    }
                    // Second pass: each set-aside is either kept, queued for reinstall in mods, or
                    // used to repoint the pack route.
                    foreach (var a in Datos.Inv.Apartados)
                    {
                        var pack = Datos.Mod(a.Pack);
                        // Set-asides whose pack is no longer known stay in the list untouched.
                        if (pack is null) { quedaron.Add(a); continue; }
                        var pl = Plugins.Plugin(pack.ArchivoDe.FirstOrDefault()?.Rpf);
                        if (pl is null)
                        {
                            // When the game no longer has a free slot for the original, it stays
                            // set aside. If a missing weapon is found, its reason becomes
                            // "ya-no-carga" and keeps the slots after '%'.
                            if (!libres.Contains(a.Puesto))
                            {
                                var perdido = NorroVex.Instalador.ArmaFaltanteDe(pack, libres);
                                quedaron.Add(perdido is null ? a : new Apartado(a.Pack, a.ModId, a.Nombre, "ya-no-carga", "El juego no trae " + perdido + " (lo tiene el pack).%" + a.Disponibles, a.Original, a.Puesto, a.Instalacion));
                                continue;
                            }
                            if (pack.manejoKey is null) { mods.Add(pack); continue; }
                            // Packs with the same handling key become one mod. The later pack
                            // takes over and its files are appended after the earlier ones.
                            var si = mods.FindIndex(m => m.manejoKey == pack.manejoKey);
                            if (si < 0) mods.Add(pack);
                            else
                            {
                                pack.ArchivoDe = mods[si].ArchivoDe.Concat(pack.ArchivoDe ?? new()).ToList();
                                mods[si] = pack;
                            }
                            continue;
                        }
                        var id = pl.ID;
                        if (pack.manejoKey == NorroVex.Instalador.IdReemplWeapons && Plugins.EsPlugin(puestaPack.Ruta))
                        {
                            var probable = Plugins.Plugin(puestaPack.Ruta)?.ID;
                            if (probable != null && pl.ID.Equals(probable, StringComparison.OrdinalIgnoreCase))
                            { quedaron.Add(a); continue; }
                            // Western-weapons plugin ids are stored under the "{VW} Armas
                            // occidentales" folder.
                            if (pl.ID.EndsWith(".daltavo", StringComparison.OrdinalIgnoreCase))
                                id = @"{VW} Armas occidentales\" + id;
                        }
                        // With a plugin pack active, only handling ids or the active pack's twin
                        // are let through. Others stay set aside.
                        if (Plugins.EsPlugin(puestaPack.Ruta) && Plugins.Plugin(puestaPack.Ruta) is { } act
                            && !NorroVex.Instalador.IdModsManejo.Contains(id)
                            && !NorroVex.Instalador.GemeloDelActivo(id, act.ID))
                        { quedaron.Add(a); continue; }
                        // The route is repointed only while none of the entry folders exists. The
                        // first such set-aside stops the pass, and any later ones are neither kept
                        // nor queued.
                        if (!entradas.Any(e => Directory.Exists(Path.Combine(carpeta, e))))
                        { t.Puesta.Ruta = Path.Combine(carpeta, id); break; }
                    }
                    // The inventory keeps only what was not handled above.
                    Datos.Inv.Apartados = quedaron;
                    if (t.Puesta.manejoKey != null)
                        NorroVex.Instalador.ManejoConfig(t.Puesta.Inst, t.Puesta.manejoKey);
                    // The inventory is saved here directly, since no install runs to save it.
                    if (mods.Count == 0) { Datos.Guardar(Datos.Inv); return "No había nada guardado que los packs estuvieran pidiendo."; }
                    return Instalador.Instalar(t.Puesta.Inst, mods);
                }, () => Aviso(Texto));
            };
            botones.Controls.Add(devolver);
        }
        Agregar(pag, botones, llena: false);
        return pag;
    }

    // ═════════════════════════════════════════════════ el historial
    Control Registro()
    {
        var pag = Pagina("Historial", "", "Todo lo que hizo la app, con fecha (lo más nuevo arriba).");

        var caja = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Tema.Tarjeta, ForeColor = Tema.Texto, BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 10.5f), Dock = DockStyle.Fill,
            Text = string.Join(Environment.NewLine, Datos.LeerRegistro().Reverse())
        };
        Tema.Oscuro(caja, "DarkMode_Explorer");
        var tarjeta = new Tarjeta { Dock = DockStyle.Fill, Padding = new(16, 12, 6, 12), Margin = new(0, 4, 0, 6) };
        tarjeta.Controls.Add(caja);
        Agregar(pag, tarjeta, llena: true);
        return pag;
    }

    /// <summary>Pregunta antes de anotar los enlaces norrovex:// en el registro
    /// de Windows del usuario (HKCU).</summary>
    public static int PreguntarProtocolo(IWin32Window w) =>
        Estilo.Preguntar(w, "Instalar desde la web con un clic",
            "Para que el botón \"Instalar con la app\" de mods.daltavo.example abra esta app, Windows tiene que saber que los enlaces norrovex:// son de ella.\n\nLo anoto solo en tu usuario de Windows (HKCU), sin pedir administrador. Un enlace nunca instala nada solo: la app siempre te muestra qué vas a instalar y te pregunta. Lo puedes quitar cuando quieras en Mi cuenta.",
            new[] { "Sí, abrir con la app", "Ahora no" });

    /// <summary>Un enlace del protocolo (norrovex://) o de la segunda instancia.</summary>
    public void Pedido(string t)
    {
        // "salir" closes every other open form first. The main window closes through BeginInvoke,
        // after this call has returned.
        if (t == "salir") { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != this).ToList()) f.Close(); BeginInvoke(new Action(Close)); return; }
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        // si hay otra ventana de la app abierta encima, se trae al frente
        var encima = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != this && f.Visible && f is Ventana);
        encima?.Activate();
        if (t == "mostrar") return;   // solo pedían traer la ventana
        // El navegador a veces vuelve a abrir el MISMO enlace dos veces al hilo (un
        // segundo de diferencia): sin esto, el doble envío le preguntaba dos veces
        // cuál instalación y un clic no instalaba. El mismo botón, digo: otro se sigue.
        if (t == ultimoPedido && DateTime.Now - ultimoCuando < TimeSpan.FromSeconds(20)) return;
        if (encima is not null)
        {
            // hay otra cosa abierta encima (una tabla o una confirmación): no nos la
            // puede cerrar una tarjeta de abajo, le decimos a la web que la acabe primero
            Estado("Termina lo que estás haciendo en la app y vuelve a tocar «Instalar con la app» en la web.");
            return;
        }
        ultimoPedido = t;
        ultimoCuando = DateTime.Now;
        // un enlace de reporte se suma al reporte
        var rep = Protocolo.DeReporte(t);
        // Report links never start an install.
        if (rep is not null) { SumarAlReporte(rep); return; }
        var p = Protocolo.Leer(t);
        if (p is not null)
        {
            // While busy, only the latest web request is kept in pendiente; an earlier waiting one
            // is replaced.
            if (ocupado) { pendiente = p; Estado("Apenas termine lo que está haciendo, sigue con lo que pediste en la web."); }
            else InstalarDeLaWeb(p);
            return;
        }
        if (Estilo.Preguntar(this, "Ese enlace no sirve", "El enlace no es una descarga de NorroVex: no hice nada. Ábrelo desde la web, con «Instalar con la app».", ["Ir a la web", "Cerrar"]) == 0)
            try { Process.Start(new ProcessStartInfo(Cuenta.Web) { UseShellExecute = true }); } catch { }
    }

    void EntrarConDiscord(Action despues = null) => Trabajar(
        "Esperando que entres con Discord en el navegador… (tienes 5 minutos)",
        _ => { cuenta.Entrar(u => Process.Start(new ProcessStartInfo(u) { UseShellExecute = true })); return null; },
        () =>
        {
            Barra.Invalidate();
            if (cuenta.Conectada)
            {
                Estado("Conectada con tu cuenta: " + cuenta.Yo?.Nombre + ".");
                // The account is re-checked only after a successful sign-in. The callback runs in
                // both cases.
                RevisarCuenta();
            }
            if (pagina is "cuenta" or "web") Ir(pagina);
            despues?.Invoke();
        });

    bool PedirEntrar(string para)
    {
        if (cuenta.Conectada) return true;
        if (Estilo.Preguntar(this, "Entra con tu cuenta", "Para " + para + ", la app usa tu cuenta de Discord (la misma de la web): así sabe si tienes premium, tester o regalos.", ["Entrar con Discord", "Cancelar"]) == 0)
            EntrarConDiscord();
        // This returns false even when sign-in starts: the caller must retry later, because the
        // sign-in finishes asynchronously.
        return false;
    }

    public void InstalarDeLaWeb(Protocolo.Pedido p)
    {
        if (ocupado) { pendiente = p; Estado("Apenas termine lo que está haciendo, sigue con lo que pediste en la web."); return; }
        if (!cuenta.Conectada)
        {
            if (Estilo.Preguntar(this, "Entra con tu cuenta", "Para instalar desde la web, la app usa tu cuenta de Discord (la misma de la web): así sabe si tienes premium, tester o regalos.", ["Entrar con Discord", "Cancelar"]) == 0)
                EntrarConDiscord(() => { if (cuenta.Conectada) InstalarDeLaWeb(p); });
            return;
        }
        InfoPack info = null;
        // The pack part is stripped from the link before asking the web.
        p = p with { U = Instalador.SinPack(p.U) };
        Trabajar("Preguntando a la web qué es…", _ => { info = cuenta.Info(p); return null; }, () =>
        {
            // Un pack exclusivo de un plan: no se instala, se abre la página de
            // planes (donde se ve qué trae cada uno y por dónde se compra).
            if (info?.Exclusivo is { } ex && !info.Comprado)
            {
                VerPlanes("Exclusivo " + ex,
                    $"«{info.Nombre}» es exclusivo {ex}: mira los planes. Lo incluye{(ex == "Pro" ? "n Premium Pro y Premium Creador" : " Premium Creador")}, o lo puedes comprar en un pack.");
                return;
            }
            // ya lo tienes: no hay nada que bajar
            if (info is not null && YaLaTienes(info, p)) return;
            // se confirma qué se instala y en qué juegos
            Eleccion eleccion;
            if (info is not null && (eleccion = ConfirmarInstalar(info)) is not null)
            {
                var insts = eleccion.Insts.Where(c => c.Checked).Select(c => (Instalacion)c.Tag).ToList();
                // With no install ticked, the user picks a target, using a sample mod shaped like
                // the pack. An empty choice cancels.
                if (insts.Count == 0) insts = ElegirDonde(Parecido(info)) ?? new();
                if (insts.Count == 0) return;
                // Un arma con empuñadura vertical pregunta con cuáles animaciones
                // juegas: la mano sigue a la combinación que elijas.
                string anim = null;
                // Cancelling the animation question logs the cancellation and installs nothing.
                if (info.Vertical && (anim = ElegirAnimaciones(info.Nombre, insts)) is null)
                { Datos.Registrar("No instalé \"" + info.Nombre + "\" de la web: lo cancelaste."); return; }
                if (anim is not null)
                    foreach (var i in insts.Where(i => i.EsFiveM)) packElegido[i.Id] = anim;
                Trabajar("Bajando \"" + info.Nombre + "\"…", e => Instalador.DeLaWeb(cuenta, p, insts, true, e, anim), () => Ir("instalado"));
            }
            else if (info is not null)
                Datos.Registrar("No instalé \"" + info.Nombre + "\" de la web: lo cancelaste.");
        });
    }

    /// <summary>Pregunta con qué animaciones juegas, para que la mano agarre bien
    /// la empuñadura vertical. Devuelve null si cancelas.</summary>
    internal string ElegirAnimaciones(string nombre, List<Instalacion> insts)
    {
        // el pack de animaciones que ya tienes es el recomendado; sin él, las del juego
        var web = Ordenar.PackAnimaciones(insts);
        // The recommended value is the detected web pack, or "juego" when none was found. The null
        // case (a foreign pack) recommends "juego" too.
        var rec = web ?? "juego";
        var el = insts.FirstOrDefault(i => i.EsFiveM)?.Nombre ?? "tu FiveM";
        var pack = web switch
        {
            null => "Tienes un pack de animaciones que no es de NorroVex: la mano puede no quedar perfecta. Para que agarre bien, usa uno de los nuestros.",
            "juego" => "No encontré ningún pack de animaciones en " + el + ".",
            _ => "Encontré " + (web switch
            {
                "kwtr" => "tu pack Táctico",
                "npc" => "tu NPC Cover",
                "kwtr_npc" => "tu Táctico + NPC Cover",
                _ => "las animaciones que armaste en la web"
            }) + " instalado en " + el + "."
        };
        var opciones = new List<(string val, string nombre, string detalle)>
        {
            ("juego", "No tengo ninguno (las del juego)", "Todo queda como en el juego y, al apuntar, la mano va a la empuñadura."),
            ("kwtr", "Pack Táctico", "El arma se mueve como en tu pack Táctico y la mano agarra la empuñadura."),
            ("npc", "NPC Cover", "El arma se mueve como en tu NPC Cover y la mano agarra la empuñadura."),
            ("kwtr_npc", "Táctico + NPC Cover", "El arma se mueve como en tu Táctico + NPC y la mano agarra la empuñadura.")
        };
        // A custom combination from the web is offered as its own option, so the recommended value
        // always appears in the list.
        if (!opciones.Any(o => o.val == rec)) opciones.Add((rec, "Las que armé en Animaciones", "Se arma sobre la combinación que bajaste de la página de Animaciones."));
        opciones.Add(("sin", "Sin agarre: solo el arma con la empuñadura", "La mano queda como en el juego normal."));
        if (Estilo.Simular is not null)   // pruebas: el que decida la simulación
        {
            var det = pack + "\n" + string.Join("\n", opciones.Select(o => (o.val == rec ? "(•) " : "( ) ") + o.nombre + (o.val == rec ? " · Recomendado" : "")));
            // Under simulation the recommended value is accepted on answer 0; any other answer
            // acts as cancel.
            return Estilo.Simular(PreguntaAnim, det) == 0 ? rec : null;
        }
        using var v = new Ventana("Animaciones del arma", false, 40) { StartPosition = FormStartPosition.CenterParent, Width = 640 };
        var cont = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, Dock = DockStyle.Top,
            Padding = new(30, 24, 30, 12), BackColor = Tema.Fondo
        };
        cont.Controls.Add(new Titulo("¿Con qué animaciones", "usas esta arma?", 20) { Width = 560 });
        // "&" is doubled so the label shows it literally instead of as a mnemonic marker.
        cont.Controls.Add(Estilo.Etiqueta("«" + nombre.Replace("&", "&&") + "» tiene empuñadura vertical: para que la mano la agarre bien, se arma según las animaciones que usas.", 11, Tema.Gris, 570));
        cont.Controls.Add(Estilo.Etiqueta(pack, 11.5f, web is null ? Tema.RojoClaro : Tema.Texto, 570));
        var lista = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
            BackColor = Color.Transparent, Margin = new(0, 8, 0, 0)
        };
        foreach (var (val, nom, det) in opciones)
        {
            lista.Controls.Add(new RadioButton
            {
                Text = nom + (val == rec ? "   ·   RECOMENDADO" : ""), Tag = val, Checked = val == rec,
                AutoSize = true, Font = Tema.Letra(11.5f, val == rec),
                ForeColor = val == rec ? Tema.RojoClaro : Tema.Texto,
                BackColor = Color.Transparent, Cursor = Cursors.Hand,
                Margin = new(0, 6, 0, 0)   // despega la opción del detalle de arriba
            });
            var det2 = Estilo.Etiqueta(det, 10f, Tema.GrisOscuro, 540);
            det2.Margin = new(20, 0, 0, 0);
            lista.Controls.Add(det2);
        }
        cont.Controls.Add(lista);
        var pie = Estilo.Fila();
        string r = null;
        var aceptar = new Boton("Aceptar", lleno: true) { Width = 200 };
        aceptar.Click += (_, _) =>
        {
            // Exactly one radio is pre-checked (the recommended one), so First always finds a
            // checked option.
            r = lista.Controls.OfType<RadioButton>().First(x => x.Checked).Tag as string;
            v.Close();
        };
        var nada = new Boton("Cancelar", lleno: false) { Height = 46 };
        nada.Click += (_, _) => v.Close();
        pie.Controls.AddRange(aceptar, nada);
        pie.Padding = new(30, 10, 30, 16);
        v.Armar(cont, pie);
        // con el foco en Aceptar, Enter se queda con lo elegido
        v.Shown += (_, _) => aceptar.Focus();
        v.Height = 560;
        v.ShowDialog(this);
        // r stays null when the window closes without Aceptar, which the callers treat as cancel.
        return r;
    }

    /// <summary>Al arrancar la app: si a uno de tus FiveM le toca actualizar el pack
    /// de animaciones (por el agarre de la empuñadura vertical), lo baja. Uno a la vez.</summary>
    internal void AvisarAgarre()
    {
        foreach (var inst in Datos.Config.Instalaciones.Where(i => i.EsFiveM))
        {
            string pack;
            try
            {
                packElegido.TryGetValue(inst.Id, out var che);
                // "sin" counts as no choice, so the pending pack is computed as if nothing were
                // chosen.
                pack = Instalador.PackPendiente(inst, che is null or "sin" ? null : che);
            }
            catch { continue; }
            // Installs whose lookup throws, or that have nothing pending, are skipped.
            if (pack is null) continue;
            // una vez por pack y por armas de empuñadura vertical instaladas
            if (!packIntentado.Add(inst.Id + "|" + Instalador.FirmaPack(pack, Ordenar.ArmasVertical(inst)))) continue;
            if (!cuenta.Conectada) { Estado("Entra con tu cuenta para actualizar tu pack de animaciones (el agarre de la empuñadura vertical va ahí)."); continue; }
            // The earlier choice is dropped before updating, because it belonged to the previous
            // pack.
            packElegido.Remove(inst.Id);   // la elección de antes no vale para el pack nuevo
            Trabajar("Actualizando tu pack de animaciones…", e => Instalador.PackJugador(cuenta, inst, e, pack), () => Ir(pagina));
            // Only one update starts per call. The rest wait for a later run.
            break;   // uno a la vez
        }
    }

    /// <summary>Una mod de muestra con el destino del pack de la web, para elegir en
    /// qué juego va: un arma lleva el nombre de su .ydr (el primero «w_» que reemplaza).</summary>
    static Mod Parecido(InfoPack i)
    {
        // The first "w_" file name among the replaced files names the sample weapon. "x" is used
        // when there is none.
        var nom = (i.Reemplaza ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => Path.GetFileNameWithoutExtension(x).ToLowerInvariant()).FirstOrDefault(x => x.StartsWith("w_")) ?? "x";
        // The destination decides the shape: "gta" becomes equipment, "fivem" becomes animation,
        // and "skin" becomes vehicle or weapon. Any other destination keeps the pack's own type.
        var tipo = i.Destino switch { "gta" => "equipo", "fivem" => "animacion", "skin" when i.Tipo == "vehiculo" => "vehiculo", "skin" => "arma", _ => i.Tipo };
        return tipo switch
        {
            "equipo" => new Mod { Piezas = [new() { Rpf = @"update\x64\dlcpacks\x\dlc.rpf", Interna = @"x64\x.ydd" }] },
            "animacion" => new Mod { Piezas = [new() { Rpf = "@fivem", Interna = @"mods\x.rpf" }] },
            "vehiculo" => new Mod { Piezas = [new() { Rpf = "@skin", Interna = "x.yft" }] },
            _ => new Mod { Piezas = [new() { Rpf = "@skin", Interna = nom + ".ydr" }] }
        };
    }
}
