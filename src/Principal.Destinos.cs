/*
 * Lets the user pick and register the FiveM and GTA V installations that mods go into, as part of
 * the main window class. Destinos builds a card of checkboxes grouped into FiveM, legacy GTA V and
 * Enhanced GTA V blocks, and VaEn writes the «Va en» summary for the checked target. New
 * installations come from the automatic search (BuscarSolo), a folder dialog, or the drag-and-drop
 * window (AgregarMio). Each of these passes through Reconocer and ends in Agregar, which skips
 * paths already listed and saves the config. InstalarEn reads the checked boxes and falls back to
 * ElegirDonde; Pista and Problema report messages.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;

namespace NorroVex;

public partial class Principal : Ventana
{
    /// <summary>
    /// Each FiveM installation can add up to four phrases, depending on where its pieces go, while
    /// a GTA V one adds a single phrase chosen by Directo. Repeated phrases collapse in the
    /// Distinct at the join. When reemplaza is null, the pieces are grouped by Grupos.Raiz, each
    /// group is described with Grupos.Que, and at most three distinct descriptions are kept.
    /// </summary>
    internal static string VaEn(Mod m, IEnumerable<Instalacion> insts, bool skinFiveM, string? reemplaza = null)
    {
        var partes = new List<string>();
        foreach (var i in insts)
            if (i.EsFiveM)
            {
                // A piece counts as Skin.rpf when its Rpf is "@skin", or when skinFiveM is set and
                // Instalador.VaEnSkin accepts it.
                if (m.Piezas.Any(p => p.Rpf == "@skin" || (skinFiveM && Instalador.VaEnSkin(p)))) partes.Add("tu FiveM (Skin.rpf)");
                if (m.Piezas.Any(p => p.Rpf == "@fivem" && !Plugins.EnPlugins(p))) partes.Add("tu FiveM (carpeta mods)");
                if (m.Piezas.Any(Plugins.EnPlugins)) partes.Add("tu FiveM (carpeta plugins)");
                // This catches pieces that are neither "@skin" nor "@fivem" and are not routed to
                // Skin.rpf. They go into GTA V, and the text says FiveM reads them from there.
                if (m.Piezas.Any(p => p.Rpf is not ("@skin" or "@fivem") && !(skinFiveM && Instalador.VaEnSkin(p))))
                    partes.Add("tu GTA V (FiveM la toma de ahí)");
            }
            else partes.Add(i.Directo ? "tu GTA V" : "tu GTA V (carpeta mods)");
        // The trailing "…" depends on the count of distinct roots, not of distinct descriptions.
        // For example, four roots described by two phrases still end in "…".
        var reem = reemplaza ?? (string.Join(", ", m.Piezas.GroupBy(p => Grupos.Raiz(p.Nombre))
            .Select(g => Grupos.Que(g.Select(p => new Archivo { Nombre = p.Nombre, Destino = p }))).Distinct().Take(3))
            + (m.Piezas.Select(p => Grupos.Raiz(p.Nombre)).Distinct().Count() > 3 ? "…" : ""));
        // An empty installation list leaves partes empty, so the "choose where" prompt is returned
        // instead. The replaced part is appended only when it is not blank.
        return partes.Count == 0
            ? "Elige dónde: tu FiveM o tu GTA V."
            : "Va en: " + string.Join(" y ", partes.Distinct()) + (string.IsNullOrWhiteSpace(reem) ? "" : " · reemplaza: " + reem);
    }

    /// <summary>
    /// Returns an Eleccion holding the card and the cs list. Actualizar refills that same list
    /// object in place, so the caller always sees the boxes currently on screen.
    /// </summary>
    internal Eleccion Destinos(Mod m, string? reemplaza = null)
    {
        var tarjeta = new Tarjeta
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 4, 0, 10), MinimumSize = new Size(680, 0), Padding = new Padding(24, 18, 24, 14)
        };
        var col = new FlowLayoutPanel
        { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        var cs = new List<Casilla>();
        // The «Va en» line is created once, outside Actualizar, so it survives rebuilds. It stays
        // empty until some box gets checked.
        var va = Estilo.Etiqueta("", 11.5f, Tema.Texto, 640, true);
        va.Margin = new Padding(0, 10, 0, 0);
        void Actualizar()
        {
            // Both lists are cleared together so that indexes in cs keep matching the boxes on
            // screen, which the arrow-key navigation relies on. The old blocks and buttons are
            // disposed; the «Va en» line is kept for the new card.
            foreach (var v in col.Controls.Cast<Control>().Where(v => v != va).ToList()) v.Dispose();
            col.Controls.Clear(); cs.Clear();
            if (Datos.Config.Instalaciones.Count == 0) col.Controls.Add(Estilo.Etiqueta($"No tengo dónde instalar. {AyudaCarpetas}", 10f, Tema.Amarillo, 640));
            else
            {
                // This value is passed to VaEn as skinFiveM. So when any FiveM is registered, skin
                // routing is also shown for a checked GTA V installation.
                var algunaEsFiveM = Datos.Config.Instalaciones.Any(i => i.EsFiveM);
                void Bloque(string titulo, string sub, List<Instalacion> de, Color color)
                {
                    // A group with no installations adds no block at all, not even its title.
                    if (de.Count == 0) return;
                    var bl = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0) };
                    bl.Controls.Add(Estilo.Etiqueta(titulo, 12f, color));
                    if (sub != "") bl.Controls.Add(Estilo.Etiqueta(sub, 10f, Tema.Gris, 600));
                    foreach (var i in de)
                    {
                        // The initial Checked is set before the CheckedChanged handler is
                        // attached. So every installation that already has this mod in the
                        // inventory starts checked, and several can be checked at once.
                        var cb = new Casilla { AutoSize = false, Width = 560, Height = 32, Checked = Datos.Inv.Puestas.Any(x => x.Mod == m.Id && x.Inst == i.Id), Tag = i, Margin = new Padding(0, 4, 0, 0) };
                        // The arrow keys move focus to the nearest enabled box before or after
                        // this one in cs. At either end focus stays put, but the key is still
                        // marked handled.
                        cb.KeyDown += (_, ev) => { if (ev.KeyCode is Keys.Left or Keys.Up) { for (var j = cs.IndexOf(cb) - 1; j >= 0; j--) if (cs[j].Enabled) { cs[j].Focus(); break; } ev.Handled = true; } else if (ev.KeyCode is Keys.Right or Keys.Down) { for (var j = cs.IndexOf(cb) + 1; j < cs.Count; j++) if (cs[j].Enabled) { cs[j].Focus(); break; } ev.Handled = true; } };
                        // The dot is green when checked and gray otherwise; the installation name
                        // is drawn beside it.
                        cb.Paint += (_, pe) => { using var br = new SolidBrush(cb.Checked ? Tema.Verde : Tema.Gris); pe.Graphics.FillEllipse(br, 8, 9, 16, 16); pe.Graphics.DrawString(i.Nombre, Tema.Letra(10.5f), new SolidBrush(Tema.Texto), 34, 10); };
                        // Checking a box unchecks all the others, so they act like radio buttons.
                        // Each unchecked box re-enters this handler and returns at once.
                        // Unchecking by hand changes neither the other boxes nor the summary.
                        cb.CheckedChanged += (_, _) => { if (!cb.Checked) return; foreach (var o in cs) o.Checked = ReferenceEquals(o, cb); va.Text = VaEn(m, [i], algunaEsFiveM, reemplaza); };
                        cs.Add(cb); bl.Controls.Add(cb);
                    }
                    col.Controls.Add(bl);
                }
                // The three blocks split the list by EsFiveM and then by Rutas.EsLegacy, so each
                // installation lands in exactly one block.
                var fivems = Datos.Config.Instalaciones.Where(i => i.EsFiveM).ToList();
                // The note about FiveM updating itself is shown only when exactly one FiveM is
                // registered.
                Bloque("Si arreglaste algo de FiveM", fivems.Count == 1 ? "FiveM se actualiza solo: el siguiente cambio en FiveM lo deja como lo tiene FiveM. Solo se queda si FiveM no se toca en mucho tiempo." : "", fivems, Tema.Verde);
                Bloque("Si te gusta como te quedó en GTA V", algunaEsFiveM ? "" : "Te ponen los mods que elijas (los de personaje solo si ese juego ya instaló PedPerformance).", Datos.Config.Instalaciones.Where(i => !i.EsFiveM && Rutas.EsLegacy(i.Ruta)).ToList(), Tema.Rojo);
                Bloque("Si jugarás GTA V Enhanced", "Los mods no andan en el Enhanced (CodeWalker no lo lee): está o desactiva los míos, pero el modo Enhanced sí lo elijo yo.", Datos.Config.Instalaciones.Where(i => !i.EsFiveM && !Rutas.EsLegacy(i.Ruta)).ToList(), Tema.Naranja);
                if (col.Controls.Count == 0) col.Controls.Add(Estilo.Etiqueta("Elige dónde: tu FiveM o tu GTA V.", 10.5f, Tema.Gris));
                // The «Otro» button is offered only while fewer than six installations are
                // registered.
                var otro = Datos.Config.Instalaciones.Count < 6 ? new Boton("Otro FiveM o GTA V…", false) { AutoSize = true, Margin = new Padding(0, 8, 0, 0) } : null;
                // After adding, the card is rebuilt only when the installation count changed.
                if (otro != null) otro.Click += (_, _) => { var antes = Datos.Config.Instalaciones.Count; AgregarMio("FiveM o tu GTA V"); if (Datos.Config.Instalaciones.Count != antes) Actualizar(); };
                col.Controls.Add(va);
                if (otro != null) col.Controls.Add(otro);
            }
            // Forces a layout pass so the auto-sized card grows or shrinks to the rebuilt content.
            col.PerformLayout();
        }
        Actualizar();
        tarjeta.Controls.Add(col);
        return new Eleccion(tarjeta, cs);
    }

    /// <summary>
    /// Searches for FiveM and legacy GTA V folders and drops any that are already listed. It
    /// returns true after adding. On the failure paths it returns true only if some installation
    /// was already registered.
    /// </summary>
    internal bool BuscarSolo()
    {
        var enc = Rutas.BuscarFiveMs(4000).Select(f => (tipo: "FiveM", raiz: f)).Concat(Rutas.BuscarGta(false).Select(g => (tipo: "GTA V", raiz: g))).Where(x => !EstaEnLista(x.raiz)).ToList();
        // This branch runs when nothing new turned up, no GTA V is registered, and the search with
        // the flag set finds a GTA V. The case is then handed to NoEncontramos with the
        // Rutas.SoloEnhanced text.
        if (enc.Count == 0 && !Datos.Config.Instalaciones.Any(i => !i.EsFiveM) && Rutas.BuscarGta(true).Count > 0)
            return NoEncontramos(false, Rutas.SoloEnhanced) || Datos.Config.Instalaciones.Count > 0;
        if (enc.Count == 0)
        {
            Pista("No encontré FiveM ni GTA V solos: toca «Elegir la carpeta…» y busca la carpeta donde está FiveM.exe (o GTA5.exe).", null);
            return Datos.Config.Instalaciones.Count > 0;
        }

        var usar = enc;
        // The message lists every result, but only the first four get their own button. Answer 0
        // adds all results, and answers 1 to cortos.Count pick one. Any other answer aborts. For
        // example, with six found, the buttons are «all», four single ones and Cancel at index 5.
        if (enc.Count > 1)
        {
            var cortos = enc.Take(4).ToList();
            var opcs = cortos.Select(x => $"{x.tipo} · {Path.GetPathRoot(x.raiz)}…{Path.GetFileName(x.raiz)}").Prepend("Agregar todos (recomendado)").Append("Cancelar").ToArray();
            int q = Estilo.Preguntar(this, "Encontramos esto", "Estos son los que encontré en tu PC:\n\n" + string.Join("\n", enc.Select(x => $"• {x.tipo} en {x.raiz}")) + "\n\n¿Cuáles agrego?", opcs);
            if (q == 0) usar = enc;
            else if (q >= 1 && q <= cortos.Count) usar = [cortos[q - 1]];
            else return Datos.Config.Instalaciones.Count > 0;
        }

        // Agregar returns any entry that is already registered, so adding all the results never
        // duplicates one.
        foreach (var (tipo, raiz) in usar) Agregar(tipo, raiz);
        Estado("Encontrado: " + string.Join(" y ", usar.Select(x => $"{x.tipo} en {x.raiz}")) + ".");
        return true;
    }

    internal bool ElegirCarpeta()
    {
        // Success means at least one installation exists afterwards, not that the window added a
        // new one.
        AgregarMio("FiveM o tu GTA V");
        return Datos.Config.Instalaciones.Count > 0;
    }
    /// <param name="elegido">Carpeta, acceso directo o el .exe mismo (FiveM.exe, GTA5.exe, GTA5_Enhanced.exe).</param>
    internal static (string? tipo, string? raiz) Reconocer(string elegido)
    {
        // GTA V is tried first, so a path that both checks recognise counts as GTA V.
        var gta = Rutas.RaizGta(elegido);
        if (gta != null) return ("GTA V", gta);
        var fivem = Rutas.RaizFiveM(elegido);
        return fivem != null ? ("FiveM", fivem) : (null, null);
    }
    /// <summary>Registra (o devuelve) una instalación de este tipo.</summary>
    internal static Instalacion Agregar(string tipo, string raiz, string? nombre = null)
    {
        var cfg = Datos.Config;
        // Paths are compared in full form, with trailing backslashes trimmed and case ignored. An
        // existing match is returned unchanged and the nombre argument is ignored.
        var existente = cfg.Instalaciones.FirstOrDefault(i => string.Equals(Path.GetFullPath(i.Ruta).TrimEnd('\\'), Path.GetFullPath(raiz).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        if (existente != null) return existente;
        var fivem = tipo == "FiveM";
        // The default name is numbered by the count of the same kind. The first is "FiveM", and
        // with one FiveM already present the new one is "FiveM 2".
        var n = cfg.Instalaciones.Count(i => i.EsFiveM == fivem);
        var nueva = new Instalacion
        {
            Nombre = string.IsNullOrWhiteSpace(nombre) ? (fivem ? "FiveM" : "GTA V") + (n > 0 ? $" {n + 1}" : "") : nombre.Trim(),
            Tipo = fivem ? "FiveM" : "GTAV", Ruta = raiz
        };
        // A FiveM entry goes through Vincular before being stored. A GTA V entry only fills
        // RutaGta when it was still null, so the first GTA V added becomes the default.
        if (fivem) cfg.Instalaciones.Add(Vincular(nueva));
        else
        {
            cfg.Instalaciones.Add(nueva);
            cfg.RutaGta ??= raiz;
        }
        // The config is saved and a log entry written for every new installation, but not for
        // existing ones.
        Datos.Guardar();
        Datos.Registrar($"Agregué {nueva.Nombre} ({raiz}).");
        return nueva;
    }

    /// <summary>Reconoce la carpeta y la agrega sin preguntar nada. Devuelve null si la agregó; si no, el mensaje de error.</summary>
    internal static string? AgregarCarpeta(string d)
    {
        // Unlike Usar, this never shows a dialog: it either adds the folder or returns the message
        // text.
        var (tipo, raiz) = Reconocer(d);
        if (tipo == null) return "En esa carpeta no está FiveM ni GTA V. Busca la carpeta donde está FiveM.exe (normalmente %LOCALAPPDATA%\\FiveM) o, para el GTA V, la de GTA5.exe.";
        Agregar(tipo, raiz!);
        return null;
    }
    /// <summary>Devuelve true si terminó bien. Acepta la carpeta, un acceso directo o el .exe mismo (FiveM.exe, GTA5.exe, GTA5_Enhanced.exe).</summary>
    internal bool Usar(string elegido, IWin32Window? duenio = null)
    {
        duenio ??= this;
        var (tipo, raiz) = Reconocer(elegido);
        if (tipo == null)
        {
            int q = Estilo.Preguntar(duenio, "No está ahí", "En esa carpeta no está FiveM ni GTA V. Busca la carpeta donde está FiveM.exe (normalmente %LOCALAPPDATA%\\FiveM) o, para el GTA V, la de GTA5.exe. También puedes arrastrar el .exe o su acceso directo.",
                "Elegir otra carpeta…", "Buscar automáticamente", "Cancelar");
            // «Elegir otra carpeta» opens a folder dialog and re-enters Usar with the choice.
            // «Buscar automáticamente» runs BuscarSolo, and anything else returns false.
            if (q == 0) { using var d = new FolderBrowserDialog(); return d.ShowDialog(duenio) == DialogResult.OK && Usar(d.SelectedPath, duenio); }
            return q == 1 && BuscarSolo();
        }
        // si lo que pasó es el acceso directo, cuenta la carpeta de su destino; si es el propio .exe, su misma carpeta
        var dest = elegido.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? Instalada.DestinoAcceso(elegido) : null;
        // dado is the folder the user meant: the target's folder for a shortcut, the containing
        // folder for a file, or the path itself. The confirmation is skipped when the root equals
        // dado or sits directly inside it. For example, choosing C:\Juegos with root
        // C:\Juegos\GTAV asks nothing, while choosing a subfolder inside the root asks first.
        var dado = Path.GetFullPath(File.Exists(dest ?? elegido) ? Path.GetDirectoryName(dest ?? elegido)! : elegido).TrimEnd('\\');
        // confirmación: solo si la raíz no es la carpeta elegida ni una subcarpeta directa de ella
        if (!string.Equals(dado, raiz, StringComparison.OrdinalIgnoreCase) && !string.Equals(Path.GetDirectoryName(raiz), dado, StringComparison.OrdinalIgnoreCase)
            && Estilo.Preguntar(duenio, "¿Usar este?", $"En esa carpeta no está {tipo}. Buscamos alrededor y lo encontramos en {raiz}. ¿Usar este?", "Usar este", "Cancelar") != 0)
            return false;
        // A root already in the list counts as success, so callers close their window after the
        // hint.
        if (Datos.Config.Instalaciones.Any(i => string.Equals(Path.GetFullPath(i.Ruta).TrimEnd('\\'), raiz, StringComparison.OrdinalIgnoreCase)))
        {
            Pista($"Ese {tipo} ({raiz}) ya está en tu lista.", duenio);
            return true;
        }
        var fivem = tipo == "FiveM";
        var n = Datos.Config.Instalaciones.Count(i => i.EsFiveM == fivem);
        // The suggested name follows the same numbering rule as Agregar. A null answer from
        // PedirTexto cancels the whole operation.
        var nombre = PedirTexto("Encontrado: " + tipo, $"Encontrado: {tipo} en {raiz}. ¿Qué nombre le pongo? (sirve para distinguirlo si tienes varios)",
            (fivem ? "FiveM" : "GTA V") + (n > 0 ? $" {n + 1}" : ""));
        if (nombre is null) return false;
        var nueva = Agregar(tipo, raiz!, nombre);
        Estado($"Guardé «{nueva.Nombre}»: {tipo} en {raiz}.");
        return true;
    }
    /// <summary>Agregar FiveM o GTA V sin tocar nada de lo que ya está.</summary>
    internal void AgregarMio(string que)
    {
        // A modal window with four rows: title, help text, a drop zone that takes the remaining
        // height, and the button row.
        using var f = new Ventana("Agregar mi " + que, false, 40) { StartPosition = FormStartPosition.CenterParent, Size = new Size(760, 540) };
        var lay = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(30, 22, 30, 18), BackColor = Tema.Fondo };
        lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        lay.RowStyles.Add(new RowStyle(SizeType.AutoSize)); lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lay.Controls.Add(new Titulo("Agregar mi", que, 20) { Width = 680 });
        lay.Controls.Add(Estilo.Etiqueta("Arrastra aquí la carpeta, el .exe o su acceso directo. Sirve cualquier carpeta de adentro (en FiveM: mods, citizen, data; en el GTA V: update, x64, mods): la app encuentra sola la correcta.", 11f, Tema.Gris, 680));
        var z = new ZonaArrastre { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 8), Titulo = "ARRASTRA AQUÍ TU " + que.ToUpperInvariant(), Sub = "la carpeta, el .exe o su acceso directo      —      o toca aquí para elegir la carpeta" };
        z.Soltado += r =>
        {
            // Only the first dropped path is used.
            var (tipo, raiz) = r.Length > 0 ? Reconocer(r[0]) : (null, null);
            if (tipo == null) { Pista("De ahí no se puede: esa parte no es FiveM ni GTA V. Busca la carpeta donde está FiveM.exe (en FiveM: citizen o mods) o GTA5.exe (en el GTA V: update o x64).", this); return; }
            Usar(r[0], f);
            // Usar's result is not used here. The window closes only when the recognised root is
            // now in the list, whether it was just added or was already there.
            if (Datos.Config.Instalaciones.Any(i => string.Equals(Path.GetFullPath(i.Ruta).TrimEnd('\\'), raiz, StringComparison.OrdinalIgnoreCase))) f.Close();
        };
        // Clicking the zone passes the app's own path to Usar, which leads to the "not there"
        // question. The window closes once Usar has found and kept one.
        z.Click += (_, _) => { if (Usar(Application.ExecutablePath, f)) f.Close(); };
        lay.Controls.Add(z);
        var fila = Estilo.Fila();
        var elegir = new Boton("Elegir la carpeta…", true); elegir.Click += (_, _) => { using var d = new FolderBrowserDialog(); if (d.ShowDialog(f) == DialogResult.OK && Usar(d.SelectedPath, f)) f.Close(); };
        var buscar = new Boton("Buscar automáticamente", false) { Height = 46 };
        // BuscarSolo also returns true when nothing new was found but the list is not empty, so
        // the window closes in that case too.
        buscar.Click += (_, _) => { if (BuscarSolo()) f.Close(); };
        var cerrar = new Boton("Cerrar", false) { Height = 46 };
        cerrar.Click += (_, _) => f.Close();
        fila.Controls.AddRange(new Control[] { elegir, buscar, cerrar });
        lay.Controls.Add(fila);
        f.Cuerpo.Controls.Add(lay);
        f.AllowDrop = true;
        f.ShowDialog(this);
    }
    /// <summary>Elige dónde (FiveM o GTA V); si no hay ninguno registrado, los busca o los pregunta primero. Null si cancela.</summary>
    internal List<Instalacion>? ElegirDonde(Mod m)
    {
        // The loop repeats until at least one installation exists and either the mod has
        // recommended installations or a FiveM is registered. Cancel returns null, and the title
        // depends on whether the list is completely empty.
        while (Datos.Config.Instalaciones.Count == 0 || (Recomendadas(m).Count == 0 && !Datos.Config.Instalaciones.Any(i => i.EsFiveM)))
        {
            var sinNada = Datos.Config.Instalaciones.Count == 0;
            int q = Estilo.Preguntar(this, sinNada ? "No encontramos tu FiveM ni tu GTA V" : "Esto es para FiveM y no encontramos tu FiveM", AyudaCarpetas,
                "Buscar automáticamente", "Elegir la carpeta…", "Cancelar");
            if (q == 0) BuscarSolo();
            else if (q == 1) ElegirCarpeta();
            else return null;
        }

        // The recommended installations come first and Distinct keeps first occurrences, so they
        // head the button list.
        var todas = Recomendadas(m).Concat(Datos.Config.Instalaciones).Distinct().ToList();
        var elegida = Estilo.Preguntar(this, "Elige tu FiveM o tu GTA V", "¿Dónde lo instalo? " + VaEn(m, Recomendadas(m), true, null), todas.Select(i => i.Nombre).Append("Cancelar").ToArray());
        // The result holds a single installation. A negative answer or the Cancel index gives
        // null.
        return elegida < 0 || elegida >= todas.Count ? null : [todas[elegida]];
    }

    private void InstalarEn(Mod m, Eleccion d, Action? despues = null)
    {
        // Every checked box is used, and each one's Tag is its installation. With none checked,
        // the user is asked, and a cancel leaves the list empty, so nothing is installed.
        var insts = d.Insts.Where(c => c.Checked).Select(c => (Instalacion)c.Tag!).ToList();
        if (insts.Count == 0) insts = ElegirDonde(m) ?? new List<Instalacion>();
        if (insts.Count == 0) return;
        // Each installation is installed in turn inside Trabajar. Only non-empty results are
        // joined with newlines.
        Trabajar("Instalando…", e => string.Join("\n", insts.Select(i => Instalador.Instalar(m, i, true, e)).Where(r => r != "")), despues);
    }

    /// <summary>Pregunta qué tipo es cada grupo de archivos que la app no reconoce.</summary>
    internal void QueEs(Analisis a)
    {
        // Unrecognised files are grouped by root, and the groups are built into a list before any
        // question is asked.
        foreach (var sueltos in a.Archivos.Where(x => x.Destino == null).GroupBy(x => Grupos.Raiz(x.Nombre)).Select(g => g.ToList()).ToList())
        {
            // A group whose files all have a Destino by the time its turn comes is skipped without
            // a question.
            if (sueltos.All(x => x.Destino != null)) continue;
            int q = Estilo.Preguntar(this, "¿Qué es este mod?", "No reconocí «" + string.Join(", ", sueltos.Select(x => x.Nombre).Take(3)) + "». Dime qué es y te muestro lo que puede reemplazar:",
                "Un arma", "Un vehículo", "Ropa o equipo", "Lo elijo después");
            // «Lo elijo después» or a closed dialog stops asking about any remaining groups.
            if (q < 0 || q > 2) break;
            CambiarGrupo(sueltos, q == 0 ? "arma" : q == 1 ? "vehiculo" : "ropa");
        }
        // The page changes only if this analysis is still the current one.
        if (ReferenceEquals(Actual, a)) Ir("instalar");
    }

    internal void Pista(string texto, IWin32Window? duenio = null)
    {
        Estado(texto);
        // An owner that is not a Control falls back to the main window. The tooltip near the
        // cursor appears only when that control has a handle and is visible; the status text is
        // set regardless.
        var c = duenio as Control ?? this;
        if (c.IsHandleCreated && c.Visible)
        {
            var p = c.PointToClient(Cursor.Position);
            pista.Show(texto, c, p.X + 14, p.Y + 18, 4000);
        }
    }

    internal void Problema(string texto, Action? reintentar = null, IWin32Window? duenio = null, string titulo = "No se pudo")
    {
        Estado(texto.Split('\n')[0]);   // el resumen va en la ventana; aquí queda un mensaje corto de estado
        // «No encontramos tu GTA V…» o «No encontramos tu FiveM…» → ventana propia
        if (texto.StartsWith("No encontramos tu GTA V") || texto.StartsWith("No encontramos tu FiveM"))
        {
            // The «not found» texts get their own window. The retry runs only when NoEncontramos
            // returns true and a retry action was given.
            if (NoEncontramos(texto.StartsWith("No encontramos tu FiveM"), texto) && reintentar != null) reintentar();
            return;
        }
        // acciones que saca el propio texto: primero la que se pide antes de reintentar
        var opciones = new List<(string texto, Action? a)>();
        // The buttons are derived from keywords in the message. Actions that open other screens
        // are queued with BeginInvoke, so they run after this dialog has returned.
        if (Regex.IsMatch(texto, "Cierra .+ antes") && reintentar != null) opciones.Add(("Ya lo cerré: reintentar", reintentar));
        if (texto.Contains("Rutas") || texto.Contains("Mis juegos") || texto.Contains("dónde está tu GTA V")) opciones.Add(("Dónde está tu juego", () => BeginInvoke(new Action(() => Ir("rutas")))));
        // Inserted at index 0, so «Buscarlo solo» comes before any option added earlier.
        if (texto.Contains("dónde está tu GTA V") || texto.Contains("Necesito tu GTA V")) opciones.Insert(0, ("Buscarlo solo", () => BeginInvoke(new Action(() => { if (BuscarSolo()) Ir(pagina); }))));
        if (texto.Contains("Revisar actualizaciones")) opciones.Add(("Revisar actualizaciones", () => BeginInvoke(new Action(() => RevisarActualizaciones(true)))));
        if (!cuenta.Conectada && (texto.Contains("Discord") || texto.Contains("tu cuenta"))) opciones.Add(("Entrar con Discord", () => BeginInvoke(new Action(() => EntrarConDiscord(null)))));
        // The generic «Reintentar» is added only if the same delegate is not already offered.
        if (reintentar != null && !opciones.Any(o => o.a == reintentar)) opciones.Add(("Reintentar", reintentar));
        // The guide is the fallback when no keyword matched, and any error while opening it is
        // swallowed.
        if (opciones.Count == 0) opciones.Add(("Ver la guía", () => { try { Process.Start(new ProcessStartInfo(Cuenta.Web + "/guia") { UseShellExecute = true }); } catch { } }));
        opciones.Add(("Cerrar", null));
        int q = Estilo.Preguntar(duenio ?? this, titulo, texto, opciones.Select(o => o.texto).ToArray());
        // «Cerrar» carries a null action, and an answer outside the list does nothing.
        if (q >= 0 && q < opciones.Count) opciones[q].a?.Invoke();
    }
}
