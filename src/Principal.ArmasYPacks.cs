/*
 * Builds two pages of the main window and the dialogs behind them. The weapons page reads the
 * weapons in a FiveM install's Skin.rpf through MiSkin, shows them in a gallery and lets the
 * player swap one or restore the previous one. CambiarArma offers three sources for a new weapon:
 * the web, local files or the library. The two local sources end in the same side-by-side
 * comparison and then PonerSkin. YaLaTienes handles a web install aimed at exactly one w_ weapon
 * that a FiveM already has, and returns true so the normal install is skipped. The packs page
 * lists Datos.Config.Packs and routes its buttons and its right-click menu to the pack operations.
 * Changes are followed by Ir("miskin"), which rebuilds the page from fresh data.
 */
using System.Diagnostics;
using System.Web;
using CodeWalker.GameFiles;

namespace NorroVex;

/// <summary>La página «Mis armas»: lo que tiene el FiveM del jugador hoy, arma por arma, con su foto, y la orden de cambiar una.</summary>
partial class Principal
{
    /// <summary>Las armas que tiene el Skin.rpf del FiveM elegido (con su foto) y cómo cambiar una.</summary>
    private Control MiSkinPagina()
    {
        var pg = Pagina("Mis armas", "en FiveM",
            "Las armas que tiene hoy tu FiveM (su Skin.rpf), con el arma del juego que reemplaza cada una. "
          + "Elige una y «Cambiar»: por una de la web, un archivo tuyo o una de tu biblioteca. "
          + "Cambia solo esa arma, completa, y la de antes queda guardada: «Volver a la anterior» la pone otra vez.");
        // Only installations flagged as FiveM count; with none, the page shows just a hint and
        // returns early.
        var fivems = Datos.Config.Instalaciones.Where(i => i.EsFiveM).ToList();
        if (fivems.Count == 0)
        {
            Agregar(pg, Estilo.Etiqueta("No tienes un FiveM en la lista: agrégalo en «Rutas».", 11.5f, Tema.Texto), false);
            return pg;
        }
        // A saved id that no longer matches any FiveM falls back to the first one, so the page
        // always has an install to show.
        var inst = fivems.FirstOrDefault(i => i.Id == Datos.Config.MiSkinInstalacion) ?? fivems[0];
        // The install switcher appears only when there are at least two FiveM installs.
        if (fivems.Count > 1)
        {
            var fila = Estilo.Fila();
            foreach (var i in fivems)
            {
                var b = new Boton(i.Nombre, i == inst) { Height = 42 };
                // Saves the choice and re-enters the page, so the gallery is rebuilt for the new
                // install.
                b.Click += (_, _) => { Datos.Config.MiSkinInstalacion = i.Id; Datos.Guardar(); Ir("miskin"); };
                fila.Controls.Add(b);
            }
            Agregar(pg, fila, false);
        }
        var gal = new Galeria();
        List<MiSkin.Arma> armas;
        // A read failure shows the message in the status bar and leaves the list empty, which
        // makes the gallery show its empty-state text below.
        try { armas = MiSkin.Armas(inst); }
        catch (Exception ex) { armas = []; Estado("No pude leer tu Skin.rpf: " + ex.Message); }
        foreach (var a in armas)
        {
            gal.Agregar(new TarjetaFoto(a, a.Que, a.DeDaltavo ? "NorroVex" : "Otro mod", a.Foto,
                [a.Mod is { Adoptado: null } ? a.Mod.Nombre : Path.GetFileName(a.Rpf),
                 MiSkin.Ultimo(inst, a.Raiz) != null ? "Puedes volver a la anterior" : ""]));
        }
        if (armas.Count == 0) gal.Vacia("Tu Skin.rpf de " + inst.Nombre + " no tiene armas todavía. Instala una desde la web o desde «Instalar un mod».");
        // Opening a card does the same as selecting it and pressing «Cambiar…».
        gal.Abrir += t => { if (t.Dato is MiSkin.Arma a) CambiarArma(inst, a); };
        Agregar(pg, gal, true);
        // Abajo, fijo: es lo que el jugador hace en esta pantalla.
        var botones = Estilo.Fila();
        var ca = new Boton("Cambiar…", true);
        ca.Click += (_, _) => { var e = gal.Elegida; if (e?.Dato is MiSkin.Arma a) CambiarArma(inst, a); else Pista("Toca primero un arma y vuelve a tocar el botón.", null); };
        var prev = new Boton("Volver a la anterior") { Height = 46 };
        prev.Click += (_, _) =>
        {
            // Needs both a selected weapon card and a saved previous version; otherwise it only
            // shows a hint.
            if (gal.Elegida?.Dato is not MiSkin.Arma a || MiSkin.Ultimo(inst, a.Raiz) is null) { Pista("Elige una de estas armas y toca «Volver a la anterior».", null); return; }
            // Any answer other than the first button, including closing the dialog, cancels.
            if (Estilo.Preguntar(this, "Volver a la anterior", "¿Le pongo otra vez la anterior a tu " + a.Que + " en tu " + inst.Nombre + "?", "Volver a la anterior", "Cancelar") != 0) return;
            // The restore runs as background work, and the page is rebuilt afterwards so each
            // card's "you can go back" line is current.
            Trabajar("Volviendo a la anterior…", e => MiSkin.Volver(inst, a.Raiz, e), () => Ir("miskin"));
        };
        botones.Controls.AddRange([ca, prev]);
        Agregar(pg, botones, false);
        return pg;
    }

    /// <summary>
    /// Asks where the replacement comes from. Files and library both end in the local Cambiar
    /// below; the web option only opens the site, and the swap happens later through YaLaTienes.
    /// </summary>
    private void CambiarArma(Instalacion inst, MiSkin.Arma a)
    {
        // Enseña la de ahora junto a la nueva y, si dice que sí, la cambia.
        void Cambiar(Analisis an, string de)
        {
            // The current weapon is labelled with its mod's name when Adoptado is null, otherwise
            // with its in-game label; the new one uses the caller's description.
            var r = Comparar(new Instalador.Comparacion { Inst = inst.Nombre, ViejoNombre = a.Mod is { Adoptado: null } ? a.Mod.Nombre : a.Que, FotoViejo = a.Foto(), NuevoNombre = de },
                ["Cambiar", "Cancelar"], null,
                "¿La cambias por esta? La de ahora queda guardada: «Volver a la anterior» la pone otra vez.", "La que tienes", "La nueva");
            // On any answer but «Cambiar», the analysis is handed to Biblioteca.Limpiar before
            // returning.
            if (r != 0) { Biblioteca.Limpiar(an); return; }
            // If the analysis has no name, the caller's description is used instead.
            PonerSkin(inst, a, an, an.Nombre ?? de);
        }

        switch (Estilo.Preguntar(this, "Cambiar: " + a.Que,
            "¿Por cuál la cambias? Cambia solo esta arma, completa (modelo, HD, texturas y cargadores). La de ahora queda guardada: «Volver a la anterior» la pone otra vez.",
            "Una de la web", "Un archivo mío…", "De mi biblioteca…", "Cancelar"))
        {
            case 0:
                // The weapon root goes escaped in the reemplaza query. A failure to launch the
                // browser is swallowed, so the status hint below still appears.
                try { Process.Start(new ProcessStartInfo(Cuenta.Web + "/?reemplaza=" + Uri.EscapeDataString(a.Raiz)) { UseShellExecute = true }); } catch { }
                Estado("En la web, toca «Instalar con la app» en la que quieras: la app te pregunta si cambia tu " + a.Que + ".");
                break;
            case 1:
                using (var ofd = new OpenFileDialog { Multiselect = true, Title = "Elige el arma nueva",
                    Filter = "Mods (*.zip;*.rpf;*.oiv;*.rar;*.7z;*.ydr;*.ytd)|*.zip;*.rpf;*.oiv;*.rar;*.7z;*.ydr;*.ytd|Todos|*.*" })
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                    {
                        Analisis? an = null;
                        var rutas = ofd.FileNames;   // the dialog is disposed before the worker runs
                        // The worker's result is an.Hecho. The comparison runs only when the
                        // analysis exists and its Hecho is null.
                        Trabajar("Mirando el arma…",
                            e => { an = MiSkin.DeArchivos(rutas, e); return an.Hecho; },
                            () => { if (an is { Hecho: null }) Cambiar(an, "el archivo que elegiste"); });
                    }
                break;
            case 2:
                // Builds (mod, root) pairs from the library. Each piece name is reduced by
                // Grupos.Raiz, and only roots starting with "w_" are kept. A root is listed only
                // if the same mod has a piece named exactly root.ydr or root.ytd
                // (case-insensitive), and each root is listed once per mod.
                var reps = Datos.Mods().SelectMany(m =>
                    m.Piezas.Select(p => Grupos.Raiz(p.Nombre)).Where(x => x.StartsWith("w_")).Distinct()
                        .Where(x => m.Piezas.Any(p => p.Nombre.Equals(x + ".ydr", StringComparison.OrdinalIgnoreCase) || p.Nombre.Equals(x + ".ytd", StringComparison.OrdinalIgnoreCase)))
                        .Select(x => (m, x))).ToList();
                if (reps.Count == 0)
                {
                    // With no library weapons, the only offer is opening the web page for this
                    // weapon.
                    if (Estilo.Preguntar(this, "Tu biblioteca", "Todavía no tienes armas en tu biblioteca. Busca una en la web o elige un archivo tuyo.", "Buscar en la web", "Cancelar") == 0)
                        try { Process.Start(new ProcessStartInfo(Cuenta.Web + "/?reemplaza=" + Uri.EscapeDataString(a.Raiz)) { UseShellExecute = true }); } catch { }
                    break;
                }
                // The list is built in the same order as reps, so an index into one picks the
                // matching entry in the other.
                var lugares = reps.Select(o => new Lugar { Rpf = o.m.Nombre, Interna = o.x + ".ydr" }).ToList();
                // The search text is matched case-insensitively against each entry's description
                // or its mod name.
                using (var pedir = new Selector("De tu biblioteca", lugares,
                    q => lugares.Where(l => l.Que.Contains(q, StringComparison.OrdinalIgnoreCase) || l.Rpf.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList(), null))
                    if (pedir.ShowDialog(this) == DialogResult.OK)
                    {
                        // Maps the chosen entry back to its (mod, root) pair by position.
                        var o = reps[lugares.IndexOf(pedir.Elegido!)];
                        Cambiar(MiSkin.DeBiblioteca(o.m, o.x), o.m.Nombre + " (" + Indice.Amigable(o.x + ".ydr") + ")");
                    }
                break;
        }
    }
    /// <summary>Comprueba si el arma de la web (<paramref name="p"/>) es una que ya está en alguno de los FiveM: si lo es, pregunta si la cambia
    /// y devuelve true (para que no se instale además en las carpetas mods de GTA). Si no la tiene en ninguno, devuelve false.
    /// Solo toca las armas w_* en Skin.rpf; un mundo o un extra nunca se cambia por esto.</summary>
    private bool YaLaTienes(InfoPack info, Protocolo.Pedido p)
    {
        // Turns the comma-separated Reemplaza list into distinct lowercase roots without
        // extensions. Example: "w_pi_pistol.ydr, W_PI_PISTOL.ytd" becomes the single root
        // "w_pi_pistol".
        var raices = (info.Reemplaza ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => Path.GetFileNameWithoutExtension(x).ToLowerInvariant()).Distinct().ToList();
        // Zero roots, several roots, or a root not starting with "w_" mean this is not a single
        // weapon swap, and the normal install goes ahead.
        if (raices.Count != 1 || !raices[0].StartsWith("w_")) return false;
        var raiz = raices[0];
        // The first FiveM install that has the weapon decides, because every path inside the loop
        // returns true; later installs are not checked.
        foreach (var inst in Datos.Config.Instalaciones.Where(i => i.EsFiveM))
        {
            MiSkin.Arma? a;
            // An install whose Skin.rpf can't be read is skipped rather than stopping the search.
            try { a = MiSkin.Armas(inst).FirstOrDefault(x => x.Raiz == raiz); } catch { continue; }
            if (a == null) continue;
            string? foto = null;
            // The web photo goes to a fixed temporary file, which is overwritten on every call.
            if (info.FotoBytes is { } fb) { foto = Path.Combine(Datos.Carpeta, "tmp", "web_foto.png"); Directory.CreateDirectory(Path.GetDirectoryName(foto)!); File.WriteAllBytes(foto, fb); }
            var que = a.Que.ToLowerInvariant();
            // Picks Spanish gender from the first word of the label. "pistola de combate" ends in
            // 'a' and gets "una/La/esta"; "rifle" gets "un/Lo/este".
            bool ella = que.Split(' ')[0].EndsWith('a');
            var r = Comparar(new Instalador.Comparacion { Inst = inst.Nombre, ViejoNombre = a.Mod is { Adoptado: null } ? a.Mod.Nombre : a.Que, FotoViejo = a.Foto(), NuevoNombre = info.Nombre, FotoNuevo = foto },
                ["Cambiar", "Ponerla en otra arma…", "Cancelar"], ("Ya tienes " + (ella ? "una" : "un"), que),
                $"En el Skin.rpf de {inst.Nombre}. ¿{(ella ? "La" : "Lo")} cambias por {(ella ? "esta" : "este")}? Cambia solo esa arma, completa; la de ahora queda guardada (Mi Skin.rpf › Volver a la anterior).", "La que tienes", "La nueva");
            // Cancel or a closed dialog is logged and still returns true, so the web mod is not
            // installed elsewhere either.
            if (r is not (0 or 1)) { Datos.Registrar("No instalé \"" + info.Nombre + "\" de la web: lo cancelaste."); return true; }
            // «Cambiar»: la web sabe en qué pieza va; «Ponerla en otra arma…»: la eliges tú.
            var destino = raiz;
            // With «Ponerla en otra arma…» the target comes from a picker; closing the picker
            // returns true without logging.
            if (r == 1)
            {
                var ops = Grupos.Opciones(raiz);
                using (var pedir = new Selector(info.Nombre, ops,
                    q => ops.Where(l => l.Que.Contains(q, StringComparison.OrdinalIgnoreCase) || l.Interna.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList(), FotoDelJuego))
                {
                    if (pedir.ShowDialog(this) != DialogResult.OK) return true;
                    // The target root is the chosen entry's internal name without its extension.
                    destino = Path.GetFileNameWithoutExtension(pedir.Elegido!.Interna);
                }
            }
            string? anim = null;
            // Vertical packs need an animation choice first; cancelling it is logged and stops the
            // install.
            if (info.Vertical)
            {
                anim = ElegirAnimaciones(info.Nombre, [inst]);
                if (anim == null) { Datos.Registrar("No instalé \"" + info.Nombre + "\" de la web: lo cancelaste."); return true; }
            }
            // Remembers the chosen animations under this install's id in packElegido.
            if (anim != null) packElegido[inst.Id] = anim;
            // Both the chosen target and the original root go to the download, which runs as
            // background work before the weapons page is reopened.
            Trabajar("Bajando \"" + info.Nombre + "\"…", e => MiSkin.DeLaWeb(cuenta, p, inst, destino, raiz, e, anim), () => Ir("miskin"));
            return true;
        }
        return false;
    }
}

// Tus packs: juntas varios mods y los instalas o los quitas de una vez.
partial class Principal
{
    /// <summary>Tus packs: crearlos (poniéndoles nombre), abrirlos, instalarlos o quitarlos, con su portada y el clic derecho de siempre.</summary>
    private Control MisPacks()
    {
        var pg = Pagina("Mis", "mods",
            "Tus packs: 1. «Pack nuevo» y ponle nombre.  2. Agrega tus armas y mods; cambia qué reemplaza cada una si quieres.  "
          + "3. Instálalo o quítalo entero con un botón. Con clic derecho: renombrar, exportar o borrar.");
        Agregar(pg, Pestanas("packs"), false);
        var gal = new Galeria();
        foreach (var p in Datos.Config.Packs)
        {
            // Packs store mod ids; ids that no longer resolve to a mod are dropped, so the count
            // shows only existing mods.
            var ms = p.Mods.Select(Datos.ModPorId).Where(m => m != null).Select(m => m!).ToList();
            // The cover is the first mod photo found, looked up when the card needs it. The lines
            // show up to two names plus the rest: 5 mods show two names and "y 3 más".
            gal.Agregar(new TarjetaFoto(p, p.Nombre, $"{ms.Count} mods",
                () => ms.Select(Fotos.DeMod).FirstOrDefault(x => x != null),
                [string.Join(", ", ms.Take(2).Select(m => m.Nombre)), ms.Count > 2 ? $"y {ms.Count - 2} más" : ""]));
        }
        // Counts the gallery's controls, so the empty text appears only when no pack card was
        // added.
        if (gal.Controls.Count == 0) gal.Vacia("Todavía no hay packs. Crea uno con \"Pack nuevo\" o desde Mis mods.");
        Agregar(pg, gal, true);
        // Abajo, fijo: tus botones de siempre.
        var fila = Estilo.Fila();
        var nuevo = new Boton("Pack nuevo", true);
        nuevo.Click += (_, _) => CrearPack();
        var ed = new Boton("Editar…") { Height = 46 };
        ed.Click += (_, _) => EditarPackElegido(gal);
        gal.Abrir += AbrirPack;
        var instalar = new Boton("Instalar el pack…") { Height = 46 };
        instalar.Click += (_, _) => PonerPack(gal);
        var quitar = new Boton("Quitar el pack del juego") { Height = 46 };
        quitar.Click += (_, _) => QuitarPack(gal);
        var ren = new Boton("Renombrar…") { Height = 46 };
        ren.Click += (_, _) => RenombrarPack(gal);
        var bo = new Boton("Borrar el pack…") { Height = 46 };
        bo.Click += (_, _) => BorrarPack(gal);
        var exportar = new Boton("Exportar a .zip…") { Height = 46 };
        exportar.Click += (_, _) => ExportarPack(gal);
        // Renombrar, Exportar and Borrar are not placed in the button row, so this right-click
        // menu is their only entry point; each item fires the matching button.
        foreach (var t in gal.Controls.OfType<TarjetaFoto>())
            ClicDerecho(t,
                ("Editar…", () => ed.PerformClick()),
                ("Renombrar…", () => ren.PerformClick()),
                ("Exportar a .zip…", () => exportar.PerformClick()),
                ("Borrar el pack…", () => bo.PerformClick()));
        fila.Controls.AddRange([nuevo, ed, instalar, quitar]);
        Agregar(pg, fila, false);
        return pg;
    }

    /// <summary>Si el resto del pack <paramref name="p"/> ya está puesto en algún juego y <paramref name="m"/> no, pregunta si lo instala también ahí.</summary>
    private void InstalarSiPuesto(IWin32Window w, Pack p, Mod m)
    {
        // Collects the installs where any other mod of the pack is currently placed, dropping ids
        // that don't resolve and duplicates.
        var donde = p.Mods.Where(id => id != m.Id)
            .SelectMany(id => Datos.Inv.Puestas.Where(x => x.Mod == id))
            .Select(x => Datos.Inst(x.Inst)).Where(i => i != null).Distinct().ToList();
        // Nothing to ask if the rest of the pack isn't installed anywhere, or if this mod is
        // already placed in any install.
        if (donde.Count == 0 || Datos.Inv.Puestas.Any(x => x.Mod == m.Id)) return;
        if (Estilo.Preguntar(w, "El pack está instalado",
            $"¿Instalo también \"{m.Nombre}\" en {string.Join(", ", donde.Select(i => i.Nombre))}? Lo demás del pack queda igual.",
            "Instalar", "Ahora no") != 0) return;
        // Installs into each of those places and joins the returned messages; an Aviso stops at
        // that point and is shown as a problem.
        try { Estado(string.Join(" ", donde.Select(i => Instalador.Instalar(m, i, true, null)))); }
        catch (Aviso ex) { Problema(ex.Message, null, w, "No se pudo"); }
    }

    /// <summary>La foto del modelo del juego que va en <paramref name="l"/> (el .ydr o .yft con más prioridad), o null si no hay ruta de GTA.</summary>
    private static string? FotoDelJuego(Lugar l)
    {
        // With no GTA path there is nothing to read the model from.
        if (string.IsNullOrEmpty(Datos.Config.RutaGta)) return null;
        Indice.Asegurar(null);
        var raiz = Path.GetFileNameWithoutExtension(l.Interna);
        // Searches both .ydr and .yft candidates and keeps the one with the highest Prioridad. On
        // a tie the .ydr comes first, because of the Concat order and the stable sort.
        var mejor = Indice.Candidatos(raiz + ".ydr", null).Concat(Indice.Candidatos(raiz + ".yft", null))
            .OrderByDescending(x => x.Prioridad).FirstOrDefault();
        // Candidate paths are relative to the GTA folder, so they are joined onto it.
        return mejor != null ? Fotos.DelJuego(Path.Combine(Datos.Config.RutaGta, mejor.Rpf), mejor.Interna) : null;
    }

    /// <summary>Abre el «Editar…» de un pack: la lista de lo que tiene y qué reemplaza cada cosa.</summary>
    internal void EditarPack(Pack p)
    {
        // A modal window disposed when the method returns.
        using var f = new Ventana("Editar el pack", false, 40) { StartPosition = FormStartPosition.CenterParent, Size = new(1000, 640) };
        // Four rows: title and notice size to their content, the table takes the remaining height,
        // and the buttons stay at the bottom.
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new(30, 20, 30, 18), BackColor = Tema.Fondo };
        t.RowStyles.Add(new(SizeType.AutoSize));
        t.RowStyles.Add(new(SizeType.AutoSize));
        t.RowStyles.Add(new(SizeType.Percent, 100));
        t.RowStyles.Add(new(SizeType.AutoSize));
        t.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Título y aviso arriba; la tabla crece con la ventana; la barra de botones va abajo, fija.
        t.Controls.Add(new Titulo("Pack", p.Nombre, 20) { Width = 900 });
        var aviso = Estilo.Etiqueta("1. Agrega lo que quieras.  2. Toca una fila y «Cambiar qué reemplaza» si quieres otra arma del juego.  "
            + "3. Instálalo entero desde Mis packs.", 10.5f, Tema.Gris, 920);
        t.Controls.Add(aviso);
        // The notice wraps to the table width less its padding, but never narrower than Px(300).
        t.SizeChanged += (_, _) => AjustarAyuda(aviso, t);
        var lista = new Lista(("Qué es", 330), ("Reemplaza", 300), ("Del mod", 250));
        // The same list goes to every action below, so each one can refresh it after changing the
        // pack.
        LlenarLista(lista, p);
        var tarjeta = EnTarjeta(lista);
        tarjeta.Dock = DockStyle.Fill;
        t.Controls.Add(tarjeta);
        var fila = Estilo.Fila();
        var agregar = new Boton("Agregar…", true);
        agregar.Click += (_, _) => AgregarAlPack(p, lista, f);
        var cambiar = new Boton("Cambiar qué reemplaza…") { Height = 46 };
        cambiar.Click += (_, _) => CambiarEnMod(p, lista, f);
        var quitarDelPack = new Boton("Quitar esta arma") { Height = 46 };
        quitarDelPack.Click += (_, _) => QuitarDelMod(p, lista, f);
        var sacar = new Boton("Sacar el mod del pack") { Height = 46 };
        sacar.Click += (_, _) => SacarDelPack(p, lista, f);
        // This button is not in the row, so «Mover a otro pack…» is reachable only from the
        // right-click menu.
        var moverA = new Boton("Mover a otro pack…") { Height = 46 };
        moverA.Click += (_, _) => MoverMod(p, lista, f);
        var importar = new Boton("Agregar desde archivos…") { Height = 46 };
        importar.Click += (_, _) => ImportarAlPack(p, lista, f);
        var listo = new Boton("Listo") { Height = 46 };
        // Setting DialogResult closes the modal window.
        listo.Click += (_, _) => f.DialogResult = DialogResult.OK;
        ClicDerecho(lista,
            ("Cambiar qué reemplaza…", () => cambiar.PerformClick()),
            ("Quitar esta arma", () => quitarDelPack.PerformClick()),
            ("Sacar el mod del pack", () => sacar.PerformClick()),
            ("Mover a otro pack…", () => moverA.PerformClick()));
        fila.Controls.AddRange([agregar, importar, cambiar, quitarDelPack, sacar, listo]);
        t.Controls.Add(fila);
        // Doble clic: igual que «Cambiar qué reemplaza…», con el mod de esa fila.
        lista.DoubleClick += (_, _) => CambiarEnMod(p, lista, f);
        f.Cuerpo.Controls.Add(t);
        f.ShowDialog(this);
    }
}
