/*
 * Builds the "my mods" page of the main window and the modal dialogs that it and other screens
 * use: choosing where to install, adding a mod to a pack, typing short text, previewing a report
 * before it is sent, comparing what is in place with its replacement, and deciding what to do
 * about duplicates. Each dialog follows one pattern. A Ventana gets a column panel and a row of
 * buttons and is shown with ShowDialog. A local captured by a button's Click lambda carries the
 * answer out, so closing the window any other way leaves the default of null, false or -1. Reports
 * run in two Trabajar stages: first the data is gathered, and only after the user confirms the
 * preview is it sent.
 */
using System.Diagnostics;

namespace NorroVex;

public partial class Principal : Ventana
{
    // ===================================================================== mis mods
    Control MisMods()
    {
        var tabla = Pagina("Mis", "mods",
            "Todo lo que importaste queda guardado aquí aunque lo quites del juego. Haz doble clic en uno para instalarlo; con clic derecho, más opciones.");
        Agregar(tabla, Pestanas("mods"), false);

        var gal = new Galeria();
        foreach (var m in Datos.Mods())
        {
            // Names of the installations where this mod is placed. Distinct collapses several
            // placements in the same installation, and an installation that Inst cannot find
            // yields null, which string.Join renders as empty.
            var puestas = Datos.Inv.Puestas.Where(x => x.Mod == m.Id).Select(x => Datos.Inst(x.Inst)?.Nombre).Distinct().ToList();
            // Anything not from daltavo is labelled as the user's own. Among daltavo mods,
            // Premium is shown before the generic label.
            gal.Agregar(new TarjetaFoto(m, m.Nombre, m.Origen != "daltavo" ? "Mío" : m.Premium ? "Premium" : "NorroVex",
                () => Fotos.DeMod(m),
                $"{m.Piezas.Count} archivo(s) · {m.Fecha:dd/MM/yyyy}",
                puestas.Count > 0 ? "Instalado en " + string.Join(", ", puestas) : "Sin instalar"));
        }
        // The placeholder only appears when no card was added, that is, when Datos.Mods() returned
        // nothing.
        if (gal.Controls.Count == 0) gal.Vacia("Todavía no hay mods. Ve a \"Instalar un mod\" y arrastra uno.");
        Agregar(tabla, gal, true);
        // The cast relies on each card's Dato being the Mod it was built with.
        gal.Abrir += c => DialogoInstalar((Mod)c.Dato!);

        var fila = Estilo.Fila();
        // Mods are read again at click time. With an empty library this goes to the install page.
        // Otherwise it uses the selected card's mod, or the first mod when nothing is selected.
        var instalar = new Boton("Instalar…", true); instalar.Click += (_, _) => { var mods = Datos.Mods(); if (mods.Count == 0) Ir("instalar"); else DialogoInstalar(gal.Elegida?.Dato as Mod ?? mods[0]); };
        // Like the pack button below, this falls back to the first mod when no card is selected
        // and does nothing when the library is empty.
        var quitar = new Boton("Quitarlo del juego", false) { Height = 46 }; quitar.Click += (_, _) => { if ((gal.Elegida?.Dato as Mod ?? Datos.Mods().FirstOrDefault()) is {} m) QuitarMod(m); };
        var pack = new Boton("Agregar a un pack…", false) { Height = 46 }; pack.Click += (_, _) => { if ((gal.Elegida?.Dato as Mod ?? Datos.Mods().FirstOrDefault()) is {} m) AgregarAPack(m); };
        // OfType limits the context menus to photo cards, so whatever else the gallery holds is
        // skipped.
        foreach (var t in gal.Controls.OfType<TarjetaFoto>())
        {
            var m = (Mod)t.Dato!;
            // After a new photo is chosen, Ir("mods") is called again so the card shows it.
            ClicDerecho(t,
                ("Instalar…", () => DialogoInstalar(m)),
                ("Agregar a un pack…", () => AgregarAPack(m)),
                ("Cambiar foto…", () => { using var d = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif" }; if (d.ShowDialog(this) == DialogResult.OK) { Fotos.Elegir(m, d.FileName); Ir("mods"); } }),
                ("Quitarlo del juego", () => QuitarMod(m)));
        }
        fila.Controls.AddRange(new Control[] { instalar, quitar, pack });
        Agregar(tabla, fila, false);
        return tabla;
    }

    void DialogoInstalar(Mod m)
    {
        var destinos = ElegirDestinos("¿Dónde instalo \"" + m.Nombre + "\"?", m);
        // A null result means the window was closed without pressing Instalar, and then nothing is
        // installed.
        if (destinos != null) InstalarEn(m, destinos, () => Ir("mods"));
    }

    /// <summary>
    /// Returns the selection only when Instalar was pressed. Closing the window leaves ok false and
    /// yields null.
    /// </summary>
    internal Eleccion? ElegirDestinos(string titulo, Mod m)
    {
        using var ventana = new Ventana("Instalar", false, 40) { StartPosition = FormStartPosition.CenterParent, Width = 780 };
        var col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top, Padding = new Padding(30, 22, 30, 18), BackColor = Tema.Fondo };
        col.Controls.Add(new Titulo(titulo, "") { Width = 700 });
        // The same Eleccion supplies the panel and is returned, so what was ticked in the window
        // is what the caller receives.
        var elegidos = Destinos(m, null);
        col.Controls.Add(elegidos.Panel);
        var aceptar = new Boton("Instalar", true) { Width = 190 };
        var ok = false;
        aceptar.Click += (_, _) => { ok = true; ventana.Close(); };
        var fila = Estilo.Fila(); fila.Padding = new Padding(30, 10, 30, 16); fila.Controls.Add(aceptar);
        ventana.Armar(col, fila);
        ventana.Height = 400;
        ventana.ShowDialog(this);
        return ok ? elegidos : null;
    }

    void AgregarAPack(Mod m)
    {
        var packs = Datos.Config.Packs;
        var opciones = packs.Select(p => p.Nombre).Append("Pack nuevo…").Append("Cancelar").ToArray();
        var eleccion = Estilo.Preguntar(this, "Agregar a un pack", "¿A qué pack agrego \"" + m.Nombre + "\"?", opciones);
        // Indexes map as follows: 0 to Count-1 are existing packs, Count is "Pack nuevo…" and
        // Count+1 is "Cancelar". With two packs, 2 creates a new pack, while 3 or a negative
        // answer returns.
        if (eleccion < 0 || eleccion > packs.Count) return;
        var pack = eleccion < packs.Count ? packs[eleccion] : NuevoPack();
        if (pack == null) return;
        // The Contains check keeps a mod's Id from appearing twice in a pack. The config is saved
        // and the message shown even when the mod was already there.
        if (!pack.Mods.Contains(m.Id)) pack.Mods.Add(m.Id);
        Datos.Guardar();
        Estado($"\"{m.Nombre}\" está en el pack \"{pack.Nombre}\".");
    }

    Pack? NuevoPack()
    {
        var nombre = PedirTexto("Pack nuevo", "¿Cómo se llama el pack? (por ejemplo \"Mi pack de policía\")", "Mi pack");
        // A cancelled prompt (null), an empty name or a name of only spaces creates no pack.
        if (string.IsNullOrWhiteSpace(nombre)) return null;
        var p = new Pack { Nombre = nombre.Trim() };
        // The new pack is saved at once, so it persists even though AgregarAPack saves again
        // afterwards.
        Datos.Config.Packs.Add(p); Datos.Guardar();
        return p;
    }

    /// <summary>Una caja para escribir algo chico, con Aceptar/Cancelar.</summary>
    string? PedirTexto(string titulo, string pregunta, string valor)
    {
        using var ventana = new Ventana(titulo, false, 40) { StartPosition = FormStartPosition.CenterParent, Width = 600 };
        var col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top, Padding = new Padding(30, 22, 30, 18), BackColor = Tema.Fondo };
        col.Controls.Add(new Titulo(titulo, "") { Width = 520 });
        col.Controls.Add(Estilo.Etiqueta(pregunta, 11.5f, Tema.Texto, 520, false));
        var caja = new Caja(valor, 520); col.Controls.Add(caja);
        var aceptar = new Boton("Aceptar", true) { Width = 160 };
        // Stays null unless Aceptar is pressed, so the caller can tell a cancel from an empty
        // answer (""), which is still returned.
        string? resultado = null;
        aceptar.Click += (_, _) => { resultado = caja.Text; ventana.Close(); };
        var fila = Estilo.Fila(); fila.Padding = new Padding(30, 10, 30, 16); fila.Controls.Add(aceptar);
        // Enter in the box presses Aceptar.
        ventana.AcceptButton = aceptar;
        ventana.Armar(col, fila);
        // Selecting the default text on show means typing replaces it instead of appending.
        ventana.Shown += (_, _) => { caja.Tb.Focus(); caja.Tb.SelectAll(); };
        ventana.Height = 300;
        ventana.ShowDialog(this);
        return resultado;
    }

    // ===================================================================== reportar un fallo
    void ReportarFallo()
    {
        var texto = PedirTexto("Reportar un fallo",
            "Cuenta qué falla y con qué mod (por ejemplo: «el cargador de la MP5 sale de otra arma»). En el paso que sigue ves todo lo que se manda, antes de enviarlo.", "");
        // A cancel exits silently. Text shorter than five characters after trimming, such as
        // "hola", only shows a hint.
        if (texto == null) return;
        if (texto.Trim().Length < 5) { Pista("Cuenta qué está fallando (al menos unas palabras)."); return; }
        string? datos = null;
        // The first delegate fills datos and returns no message, and the continuation reads datos
        // to show the preview.
        Trabajar("Juntando lo que la app instaló…",
            e => { datos = Reporte.Juntar(e); return null; },
            () =>
            {
                // ✨ lo primero que ve: el texto y, exactamente, TODO lo que la app va a mandar
                if (datos == null || !VerReporte(texto, datos)) { if (datos != null) Estado("No se mandó nada."); return; }
                // Reached only after the preview is confirmed. The trimmed text is sent, matching
                // what the preview displayed.
                Trabajar("Enviando el reporte…",
                    _ => { cuenta.Reportar(texto.Trim(), datos); return "Listo: enviamos tu reporte. Lo ves en la web, en tu perfil › Mis reportes."; });
            });
    }

    /// <summary>Suma los datos de la app a un reporte de la web, después de mostrar exactamente qué se manda.
    /// Si no hay cuenta conectada, primero ofrece entrar con Discord.</summary>
    void SumarAlReporte(string? rid)
    {
        // While another job runs, this request is dropped instead of queued, and the user is told
        // to retry from the web.
        if (ocupado)
        {
            ultimoPedido = null;
            Estado("Apenas termine lo que está haciendo, vuelve a tocar «Sumar los datos de mi app» en la web.");
            return;
        }
        if (!cuenta.Conectada)
        {
            if (Estilo.Preguntar(this, "Entra con tu cuenta", "Para sumar los datos de la app a tu reporte, la app usa tu cuenta de Discord (la misma de la web).",
                    "Entrar con Discord", "Cancelar") == 0)
                EntrarConDiscord(() => { if (cuenta.Conectada) SumarAlReporte(rid); });
            return;
        }
        string? datos = null;
        // ✨ lo mismo que al reportar un fallo: que vea, antes de mandar, exactamente qué se manda.
        Trabajar("Juntando lo que la app instaló…",
            e => { datos = Reporte.Juntar(e); return null; },
            () =>
            {
                // If gathering produced nothing, this returns without a message, unlike the cancel
                // path below.
                if (datos == null) return;
                if (!VerReporte(null, datos)) { ultimoPedido = null; Estado("No se mandó nada."); return; }
                Trabajar("Sumando a tu reporte…",
                    _ =>
                    {
                        // rid is passed on as received, including null.
                        cuenta.SumarAReporte(rid, datos);
                        return "Listo: se sumó a tu reporte.";
                    });
            });
    }

    /// <summary>Ventana para ver qué se manda con un reporte, antes de mandarlo. Devuelve si se confirmó.</summary>
    internal bool VerReporte(string? texto, string datos)
    {
        using var ventana = new Ventana("Reportar un fallo", false, 40) { StartPosition = FormStartPosition.CenterParent, Width = 900 };
        var col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top, Padding = new Padding(30, 22, 30, 12), BackColor = Tema.Fondo };
        col.Controls.Add(new Titulo("Esto es lo que", "se manda") { Width = 820 });
        col.Controls.Add(Estilo.Etiqueta(Reporte.Aviso, 11.5f, Tema.Texto, 830, false));
        // A null texto marks the "add to a web report" case, which has no user text to echo.
        col.Controls.Add(Estilo.Etiqueta(texto == null ? "Se suma a tu reporte de la web." : "Lo que escribiste: " + texto.Trim(), 11f, Tema.Gris, 830, false));
        // The gathered data is shown verbatim, read-only, unwrapped and in a monospaced font, so
        // the user sees the exact payload.
        col.Controls.Add(new TextBox
        {
            Text = datos, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Width = 830, Height = 320, BackColor = Tema.Tarjeta, ForeColor = Tema.Texto, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 9.5f), TabStop = false
        });
        // Only Enviar sets this. Cancelar and closing the window both return false.
        var si = false;
        var enviar = new Boton("Enviar", true) { Width = 160 };
        enviar.Click += (_, _) => { si = true; ventana.Close(); };
        var no = new Boton("Cancelar", false) { Height = 46 };
        no.Click += (_, _) => ventana.Close();
        var fila = Estilo.Fila(); fila.Padding = new Padding(30, 10, 30, 16); fila.Controls.AddRange(new Control[] { enviar, no });
        ventana.Armar(col, fila);
        ventana.Shown += (_, _) => no.Focus(); // por defecto es lo más seguro: cancelar
        ventana.ShowDialog(this);
        return si;
    }

    // ===================================================================== el aviso de repetidos
    public int Comparar(Instalador.Comparacion c) => Comparar(c, null, null, null);

    /// <summary>Pregunta qué hacer cuando la nueva ya está (el original, o el mismo en otra forma).</summary>
    public int Comparar(Instalador.Comparacion c, string[]? botones, (string Titulo, string Sub)? titulo, string? ayuda, string izq = "Lo que está ahora", string der = "Lo que vas a poner")
    {
        // Builds a 360×330 card: the picture fills the top 358×238 inside a 1px border, with the
        // label, the upper-cased name and the subtitle below it. The new side gets a red border.
        Control Lado(string rotulo, string nombre, string sub, string? foto, bool rojo)
        {
            var t = new Tarjeta { Size = new Size(360, 330), Padding = new Padding(0), ColorBorde = rojo ? Tema.Rojo : Tema.Borde, Margin = new Padding(0) };
            var pb = new PictureBox { Location = new Point(1, 1), Size = new Size(358, 238), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Tema.Panel };
            try
            {
                // Loading through a MemoryStream of the bytes avoids keeping the file locked as
                // Image.FromFile would. A missing file or any read or decode error falls back to
                // SinFoto.
                if (foto != null && File.Exists(foto)) pb.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(foto)));
                else pb.Image = Fotos.SinFoto();
            }
            catch { pb.Image = Fotos.SinFoto(); }
            var q = Estilo.Rotulo(rotulo, rojo ? Tema.RojoClaro : Tema.Gris); q.Location = new Point(16, 242); q.Margin = new Padding(0);
            var n = new Label { Text = nombre.ToUpperInvariant(), Font = Tema.Cond(15f, true), ForeColor = Tema.Texto, Location = new Point(16, 264), Size = new Size(330, 36), AutoEllipsis = true, TextAlign = ContentAlignment.BottomLeft, BackColor = Color.Transparent };
            var s = new Label { Text = sub, Font = Tema.Letra(10f), ForeColor = Tema.Gris, Location = new Point(16, 301), Size = new Size(330, 22), AutoEllipsis = true, BackColor = Color.Transparent };
            t.Controls.AddRange(new Control[] { pb, q, n, s });
            return t;
        }
        using var ventana = new Ventana("NorroVex", false, 40) { StartPosition = FormStartPosition.CenterParent, Width = 900 };
        var col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top, Padding = new Padding(32, 24, 32, 20), BackColor = Tema.Fondo };
        // A caller-supplied title wins. Otherwise the wording depends on whether the thing being
        // replaced is the game's original.
        var (e, g) = titulo ?? (c.EsOriginal ? ("¿Reemplazo el", "original?") : ("Esto reemplaza", "otro mod"));
        col.Controls.Add(new Titulo(e, g, 22f) { Width = 820 });
        // ✨ comparación lado a lado: lo que está ahora contra lo que vas a poner.
        col.Controls.Add(Estilo.Etiqueta(ayuda ?? (c.EsOriginal ? "En " + c.Inst + " ahora está el original del juego. La app guarda una copia: lo puedes volver a poner cuando quieras."
            : "En " + c.Inst + " ya hay otro mod en ese lugar. El que no quede sigue en tu biblioteca."), 11.5f, Tema.Gris, 830, false));
        var lados = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0, 8, 0, 10) };
        // Old side subtitle: for the original, "Original del juego"; otherwise "Lo pusiste el
        // dd/MM" when a date is known, else empty.
        lados.Controls.Add(Lado(izq, c.ViejoNombre ?? "Original del juego", c.EsOriginal ? "Original del juego" : c.ViejoFecha is {} vf ? $"Lo pusiste el {vf:dd/MM}" : "", c.FotoViejo, false));
        lados.Controls.Add(new Label { Text = "→", Font = Tema.Cond(40f, true), ForeColor = Tema.Rojo, Size = new Size(96, 330), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent, Margin = new Padding(0) });
        lados.Controls.Add(Lado(der, c.NuevoNombre, "Nuevo", c.FotoNuevo, true));
        col.Controls.Add(lados);
        if (!string.IsNullOrEmpty(c.Texto)) col.Controls.Add(Estilo.Etiqueta(c.Texto, 10f, Tema.GrisOscuro, 830, false));
        var fila = Estilo.Fila();
        var tocada = -1;
        // The return value is the index of the clicked button, or -1 if the window is closed. With
        // the defaults, "Dejar el que está" returns 1.
        botones ??= new[] { "Poner el nuevo", "Dejar el que está" };
        for (var i = 0; i < botones.Length; i++)
        {
            // A for loop shares one variable across its iterations, so without this copy every
            // button would report botones.Length.
            var i2 = i;
            // The first button gets the primary style.
            var b = new Boton(botones[i], i == 0) { Height = 46 }; // el primero es el que recomienda la app
            b.Click += (_, _) => { tocada = i2; ventana.Close(); };
            fila.Controls.Add(b);
        }
        fila.Padding = new Padding(30, 10, 30, 16);
        ventana.Armar(col, fila);
        // Focusing the first button lets Enter choose the recommended option.
        ventana.Shown += (_, _) => fila.Controls[0].Focus(); // la recomendada, con Enter
        ventana.Height = 640;
        ventana.ShowDialog(this);
        return tocada;
    }

    // ===================================================================== los planes
    void VerPlanes(string titulo, string texto)
    {
        // Only the first button, "Ver los planes", goes on. Any other answer just returns.
        if (Estilo.Preguntar(this, titulo, texto, "Ver los planes", "Cerrar") != 0) return;
        // UseShellExecute opens the address with the system's default handler. A failure is
        // ignored.
        try { Process.Start(new ProcessStartInfo(Cuenta.Web + "/precios") { UseShellExecute = true }); } catch { }
    }

    // ===================================================================== avisos y fallos
    internal int PreguntarDuplicados(Instalacion inst, List<Ordenar.Choque> chs)
    {
        // Si no son todos paquetes de animaciones que sobran, se ofrece corregir
        if (!chs.All(c => c.Sobran.Count > 0 && c.Sobran.All(s => s.Sub == "") && c.Que.StartsWith("Animaciones")))
            return Estilo.Preguntar(this, "Encontramos duplicados",
                $"En {inst.Nombre}, después de instalar:\n\n" + string.Join("\n", chs.Take(8).Select(c =>
                    c.Sobran.Count == 0 ? $"• {c.Que}: {c.Porque}." :
                    $"• {c.Que} está {c.Sobran.Select(s => s.Arch.ToLowerInvariant()).Distinct().Count() + 1} veces: la nueva ({c.Queda}) y {(c.Sobran.Count == 1 ? "una vieja" : $"{c.Sobran.Count} archivos viejos")} en {string.Join(", ", c.Sobran.Select(s => Path.GetFileName(s.Arch)).Distinct())}.")) + (chs.Count > 8 ? $"\n…y {chs.Count - 8} más." : "") +
                    "\n\nEl juego carga uno solo y no sabes cuál, o se mezclan. Corregir aparta lo viejo con copia (lo puedes devolver desde Instalado).",
                "Corregir (dejar solo la nueva)", "Dejar así");
        // Reached only when every clash is an animation pack whose leftovers all have an empty
        // Sub. Up to ten leftover file names are listed, so twelve clashes show ten lines and "…y
        // 2 más". In the branch above, the "veces" count is the number of distinct lower-cased
        // leftover paths plus one, so the same file written in two casings counts once. In both
        // branches 0 means fix or remove and 1 means leave as is.
        return Estilo.Preguntar(this, $"Ya tienes {chs.Count} paquete{(chs.Count == 1 ? "" : "s")} de animaciones que chocan con este",
            $"En {inst.Nombre} ya tienes estas animaciones, que cambian lo mismo que las nuevas:\n\n" +
            string.Join("\n", chs.Take(10).Select(c => "• " + Path.GetFileName(c.Sobran[0].Arch) + (c.Porque.Contains("otras cosas") ? " — también trae otras cosas, pero FiveM carga uno solo: conviene quitarlo igual" : ""))) +
            (chs.Count > 10 ? $"\n…y {chs.Count - 10} más." : "") +
            "\n\nQuitarlos los aparta con copia, fuera de mods. Si después quitas las nuevas («Restaurar»), vuelven.", "Quitarlos (recomendado)", "Dejarlos");
    }
}
