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
                .Where(r => donde.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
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
        var tex = Datos.Inv.Puestas.Any(x => Plugins.EnTexOverrides(x.Ruta));
        var man = Manejo.Hay();
        var b = new Botones(this, tex, man);
        galeriaInstalado = gal;
        var botones = Estilo.Fila();
        var quitar = new Boton("Quitar del juego", lleno: true);
        quitar.Click += (_, _) => QuitarPuesta(gal);
        var quitarInst = new Boton("Quitar todo de esa instalación", lleno: false) { Height = 46 };
        quitarInst.Click += b.QuitarTodoDeEsa;
        var dejar = new Boton("Dejar el juego como estaba", lleno: false) { Height = 46 };
        dejar.Click += b.DejarComoEstaba;
        var revisar = new Boton("Revisar mi juego", lleno: false) { Height = 46 };
        revisar.Click += b.Revisar;

        botones.Controls.AddRange(quitar, quitarInst, dejar, revisar);
        // The check button appears only when a texture-override file or a handling entry exists.
        if (tex || man)
        {
            var comprobar = new Boton("Comprobar", lleno: false) { Height = 46 };
            comprobar.Click += b.Comprobar;
            botones.Controls.Add(comprobar);
        }
        // lo que el juego no trajo y la app se llevó para que no chocara: de un clic vuelve
        if (Datos.Inv.Apartados.Count > 0)
        {
            var devolver = new Boton($"Lo que quité por chocar ({Datos.Inv.Apartados.Count})", lleno: false) { Height = 46 };
            devolver.Click += b.Apartados;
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
        _ => { cuenta.Entrar(AbrirEnlace); return null; },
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
            var detalle = Estilo.Etiqueta(det, 10f, Tema.GrisOscuro, 540);
            detalle.Margin = new(20, 0, 0, 0);
            lista.Controls.Add(detalle);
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
                packElegido.TryGetValue(inst.Id, out var elegido);
                // "sin" counts as no choice, so the pending pack is computed as if nothing were
                // chosen.
                pack = Instalador.PackPendiente(inst, elegido is null or "sin" ? null : elegido);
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
