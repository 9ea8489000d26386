namespace NorroVex;

// El armazón de la ventana: el menú de la izquierda, el contenido, el estado, el trabajo en curso y lo que se
// revisa al abrir.
public partial class Principal
{
    readonly Cuenta cuenta;
    /// <summary>Las entradas del menú, por la página que abren.</summary>
    readonly List<(string, Entrada)> menu = new();
    readonly Panel contenido;
    readonly Label estado;
    /// <summary>La tira roja de arriba mientras hay un trabajo en curso.</summary>
    readonly Entrada barra;
    readonly PanelProgreso progreso;
    readonly ToolTip pista = new();
    /// <summary>La página que se ve ahora.</summary>
    string pagina;
    bool ocupado;
    /// <summary>Lo que se pidió desde la web mientras había un trabajo en curso.</summary>
    Protocolo.Pedido? pendiente;
    /// <summary>El último enlace de la web y cuándo llegó: el navegador a veces lo manda dos veces.</summary>
    string? ultimoPedido;
    DateTime ultimoCuando;
    /// <summary>El pack de animaciones elegido para cada FiveM, y los que ya se intentaron bajar.</summary>
    readonly Dictionary<string, string> packElegido = new();
    readonly HashSet<string> packIntentado = new();
    /// <summary>El mod que se está importando (null: el paso 1) y el que se acaba de guardar (el paso 3).</summary>
    internal Analisis? Actual;
    internal Mod? RecienGuardado;
    /// <summary>Para las pruebas: contesta el nombre del vehículo del servidor en vez de preguntarlo.</summary>
    internal Func<string, string?>? SimularNombre;
    /// <summary>La galería de la página Instalado.</summary>
    Galeria? galeriaInstalado;

    internal const string AyudaCarpetas = "Necesito saber dónde están tu FiveM o tu GTA V. «Buscar automáticamente» los busca en tus discos; si no aparecen, toca «Elegir la carpeta…» y elige la carpeta FiveM.app (suele estar en %LocalAppData%\\FiveM) o la que tiene GTA5.exe.";
    internal const string SinFiveM = "No encontramos tu FiveM. Toca «Elegir carpeta…» y elige la carpeta FiveM.app (suele estar en %LocalAppData%\\FiveM).";
    internal const string PreguntaAnim = "¿Con qué animaciones usas esta arma?";

    readonly Action<Progreso.Estado> alProgresar;

    public Principal(Cuenta c) : base("NorroVex", true, 64)
    {
        cuenta = c;
        Size = new Size(1240, 800);
        MinimumSize = new Size(960, 620);
        StartPosition = FormStartPosition.CenterScreen;
        Parte = .75f;
        var lado = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 230, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Tema.Panel, Padding = new Padding(0, 14, 0, 0) };
        foreach (var (k, t) in new[] { ("instalar", "Instalar un mod"), ("mods", "Mis mods"), ("instalado", "Instalado"), ("miskin", "Mis armas"), ("rutas", "Dónde está tu juego"), ("cuenta", "Mi cuenta") })
        {
            var e = new Entrada { Text = t, Size = new Size(230, 48), Margin = Padding.Empty };
            e.Click += (_, _) => Ir(k);
            lado.Controls.Add(e);
            menu.Add((k, e));
        }
        contenido = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Fondo, Padding = new Padding(28, 20, 28, 8) };
        estado = new Label { Dock = DockStyle.Bottom, Height = 30, BackColor = Tema.Panel, ForeColor = Tema.Gris, Font = Tema.Letra(10f), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
        barra = new Entrada { Dock = DockStyle.Top, Height = 3 };
        progreso = new PanelProgreso { Dock = DockStyle.Top };
        Cuerpo.Controls.AddRange(contenido, progreso, barra, estado, lado);

        // Progress is told from worker threads: it reaches the panel on the window's thread.
        alProgresar = e => { if (IsHandleCreated) BeginInvoke(new Action(() => progreso.Mostrar(e))); };
        Progreso.Cambio += alProgresar;
        // The installer's questions are answered here, on the window's thread.
        Instalador.PreguntarComparacion = x => InvokeRequired ? (int)Invoke(new Func<int>(() => Comparar(x))) : Comparar(x);
        Instalador.PreguntarChoques = (i, chs) => InvokeRequired ? (int)Invoke(new Func<int>(() => PreguntarDuplicados(i, chs))) : PreguntarDuplicados(i, chs);
        Ir("instalar");
        Shown += (_, _) =>
        {
            RevisarActualizaciones(false);
            RevisarModsAtras();
            RevisarPlugin(false);
            BuscarVersion(false);
            RevisarCuenta();
        };
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Progreso.Cambio -= alProgresar;
        Instalador.PreguntarComparacion = null;
        Instalador.PreguntarChoques = null;
        base.OnFormClosed(e);
    }

    /// <summary>Una entrada del menú de la izquierda, o la tira de trabajando: en rojo mientras está activa.</summary>
    internal sealed class Entrada : Control
    {
        bool activo;
        public bool Activo { get => activo; set { activo = value; Invalidate(); } }

        public Entrada()
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            Font = Tema.Cond(13f, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            if (Text == "") { g.Clear(activo ? Tema.Rojo : Tema.Fondo); return; }
            g.Clear(activo ? Tema.RojoFondo : Tema.Panel);
            if (activo) using (var b = new SolidBrush(Tema.Rojo)) g.FillRectangle(b, 0, 0, Tema.Px(4), Height);
            Tema.PintarTexto(g, Text.ToUpperInvariant(), Font, new Rectangle(Tema.Px(22), 0, Width - Tema.Px(22), Height), activo ? Tema.Texto : Tema.Gris);
        }
    }

    /// <summary>Segundo paso: qué reemplaza cada archivo del mod (en rojo lo que no tiene lugar), su nombre, y guardarlo.</summary>
    private Control PasoDos()
    {
        Analisis a = Actual!;
        TableLayoutPanel t = Pagina("Mira qué", "reemplaza", "Cada archivo de tu mod y lo que reemplaza en tu juego. Los que están en rojo no tienen lugar: tócalos y elige con «Cambiar qué reemplaza…».");
        Agregar(t, new Pasos(2, NombresPasos));
        var lista = new Lista(("Archivo", 250), ("Qué reemplaza", 300), ("Dónde", 360));
        foreach (var g in a.Archivos.GroupBy(x => Grupos.Raiz(x.Nombre)))
            foreach (var x in g)
                lista.Items.Add(new ListViewItem([x.Nombre, x.Estado, TextoDestino(x)]) { Tag = g.ToList(), ForeColor = x.Destino == null ? Tema.RojoClaro : Tema.Texto });
        lista.Llenar();
        Agregar(t, EnTarjeta(lista), llena: true);
        foreach (var n in a.Notas) Agregar(t, Estilo.Etiqueta(n, 10.5f, Tema.Gris, 860));
        Agregar(t, Estilo.Rotulo("Nombre del mod"));
        var nombre = new Caja(a.Nombre ?? "", 460);
        Agregar(t, nombre);
        FlowLayoutPanel fila = Estilo.Fila();
        Boton guardar = new("Guardar", true), cambiar = new("Cambiar qué reemplaza…"), cancelar = new("Cancelar");
        void Cambiar()
        {
            if (lista.SelectedItems.Count == 0) { Pista("Toca primero un archivo y vuelve a tocar el botón.", null); return; }
            CambiarGrupo((List<Archivo>)lista.SelectedItems[0].Tag);
            Ir("instalar");
        }
        cambiar.Click += (_, _) => Cambiar();
        lista.DoubleClick += (_, _) => Cambiar();
        guardar.Click += (_, _) =>
        {
            try { RecienGuardado = Biblioteca.Guardar(a, nombre.Text); }
            catch (Aviso av) { Problema(av.Message, null, null, "No se pudo"); return; }
            Ir("instalar");
        };
        cancelar.Click += (_, _) => { Biblioteca.Limpiar(a); Actual = null; Ir("instalar"); };
        fila.Controls.AddRange(guardar, cambiar, cancelar);
        Agregar(t, fila);
        return t;
    }

    /// <summary>Quita del juego un mod de tu biblioteca.</summary>
    void QuitarMod(Mod m) => Trabajar("Quitando…", _ => Instalador.RestaurarMod(m), () => Ir("mods"));

    /// <summary>Lo que tiene cada FiveM en su carpeta mods.</summary>
    string ResumenDeFiveM(List<Ordenar.Lectura> ls) => string.Join("\n\n", ls.Select(l => l.Inst.Nombre + ":" +
        $"\n• Skin.rpf: {l.Cosas.Count} archivo(s), {l.Cosas.Count(c => c.Puesta != null)} puestos con la app" +
        string.Concat(l.Paquetes.Select(p => "\n• " + p.Que + (p.Puesta != null ? " (lo puso la app)" : ""))) +
        string.Concat(l.Otros.Select(o => "\n• " + Path.GetFileName(o) + " (no se pudo leer)")) +
        (l.Choques.Count > 0 ? $"\n• {l.Choques.Count} cosa(s) que chocan" : "")));

    /// <summary>Pasa a la app las armas puestas a mano en cada FiveM.</summary>
    string PasarArmasALaApp(Action<string> e) => string.Join("\n", Datos.Config.Instalaciones
        .Where(i => i.EsFiveM && Ordenar.Leer(i).Skin != Estilo.VanillaUid).ToList().Select(i => Ordenar.Adoptar(i, e)));

    /// <summary>Las animaciones de NorroVex que van con tus armas, desde la web.</summary>
    void InstalarTusAnimaciones() => InstalarDeLaWeb(new Protocolo.Pedido("/descargas/anim"));

    /// <summary>Un mod para elegir en la lista de agregar al pack.</summary>
    static Casilla Elegible(Mod m) => new() { Text = m.Nombre, Tag = m, Margin = new Padding(0, 4, 0, 0) };

    private sealed partial class Botones
    {
        readonly Principal ventana;
        /// <summary>Hay ropa de servidor puesta (plugins\tex_overrides) y mods con manejo.</summary>
        readonly bool tex, man;

        public Botones(Principal ventana, bool tex, bool man) { this.ventana = ventana; this.tex = tex; this.man = man; }
    }
}
