using System.Diagnostics;
using System.Text.Json;

namespace NorroVex;

/// <summary>
/// Pone los mods en el juego con copia de cada original, y los quita. Cada archivo que cambia queda anotado
/// (<see cref="ArchivoTocado"/>) y cada lugar que llena un mod también (<see cref="Puesta"/>), con lo que había antes.
/// </summary>
public static partial class Instalador
{
    /// <summary>Un archivo que el juego no puede cargar.</summary>
    public sealed record Roto(string Archivo, Mod? Mod, string Donde, string Porque);

    /// <summary>Lo que se le muestra a quien instala cuando lo nuevo va donde ya hay algo.</summary>
    public sealed class Comparacion
    {
        public string Inst { get; set; } = "";
        public bool EsOriginal { get; set; }
        public string? ViejoNombre { get; set; }
        public DateTime? ViejoFecha { get; set; }
        public string? FotoViejo { get; set; }
        public string NuevoNombre { get; set; } = "";
        public string? FotoNuevo { get; set; }
        public string? Texto { get; set; }
    }

    /// <summary>Las preguntas de Instalar, que contesta la ventana: sin ventana no se pregunta nada y no se aparta nada.</summary>
    public static Func<Comparacion, int>? PreguntarComparacion;
    public static Func<Instalacion, List<Ordenar.Choque>, int>? PreguntarChoques;

    /// <summary>Este proceso es la tarea con permiso de administrador (--elevado).</summary>
    public static bool Elevado { get; private set; }

    /// <summary>Adónde va una pieza: el archivo de verdad, quién es su dueño y la ruta adentro ("" si va entero).</summary>
    sealed record Destino(Instalacion Dueno, string Ruta, string Interna, string? Base);

    /// <summary>Lo que el juego busca por su nombre (modelos y texturas): si está dos veces, carga uno solo.</summary>
    internal static readonly string[] Streamed = [".ydr", ".ytd", ".yft", ".ydd"];
    const string ContentSkin = @"content\skin.rpf\";

    // ---------------------------------------------------------------- records and copies

    /// <summary>Lo anotado de un archivo que tocó la app.</summary>
    internal static ArchivoTocado? Tocado(string ruta) => Datos.Inv.Archivos.FirstOrDefault(a => a.Ruta.Equals(ruta, StringComparison.OrdinalIgnoreCase));

    static bool EsSkin(string ruta) => Path.GetFileName(ruta).Equals("Skin.rpf", StringComparison.OrdinalIgnoreCase);

    /// <summary>Anota cómo quedó el archivo después de escribirlo la app.</summary>
    internal static void Refrescar(ArchivoTocado at)
    {
        var fi = new FileInfo(at.Ruta);
        at.Hash = Rpf.Hash(at.Ruta); at.Largo = fi.Length; at.FechaUtc = fi.LastWriteTimeUtc;
        if (EsSkin(at.Ruta)) at.Dispositivo = Rpf.Dispositivo(Rpf.Abrir(at.Ruta));
    }

    static string CarpetaCopia() { var d = Path.Combine(Datos.Copias, Guid.NewGuid().ToString("N")[..10]); Directory.CreateDirectory(d); return d; }

    /// <summary>Guarda unos bytes como copia nueva, fuera de cualquier carpeta mods.</summary>
    internal static string Guardar(byte[] datos, string nombre)
    {
        var f = Path.Combine(CarpetaCopia(), nombre);
        File.WriteAllBytes(f, datos);
        return f;
    }

    /// <summary>Copia entera de un archivo del juego (con lugar en el disco para ella).</summary>
    static string CopiaEntera(string ruta)
    {
        Rpf.Espacio(new FileInfo(ruta).Length, Datos.Copias);
        var f = Path.Combine(CarpetaCopia(), Path.GetFileName(ruta));
        Rpf.Copiar(ruta, f);
        return f;
    }

    /// <summary>Borra una copia guardada, y su carpeta si quedó vacía.</summary>
    internal static void Borrar(string? copia)
    {
        if (copia == null) return;
        try { File.Delete(copia); if (Path.GetDirectoryName(copia) is { } d && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
        catch (IOException) { }
    }

    /// <summary>El registro del archivo: la primera vez, si ya estaba antes de la app, con su copia entera.</summary>
    internal static ArchivoTocado Asegurado(Instalacion dueno, string ruta)
    {
        if (Tocado(ruta) is { } at) return at;
        at = new ArchivoTocado { Inst = dueno.Id, Ruta = ruta, Creado = !File.Exists(ruta) };
        if (!at.Creado) at.Copia = CopiaEntera(ruta);
        Datos.Inv.Archivos.Add(at);
        return at;
    }

    /// <summary>¿Cambió el archivo sin la app? Primero tamaño y fecha; el hash solo si eso no coincide.</summary>
    static bool Cambiado(ArchivoTocado a)
    {
        var fi = new FileInfo(a.Ruta);
        return fi.Exists && (fi.Length != a.Largo || fi.LastWriteTimeUtc != a.FechaUtc) && Rpf.Hash(a.Ruta) != a.Hash;
    }

    /// <summary>¿Rockstar actualizó el archivo del juego del que salió la copia en mods?</summary>
    static bool BaseCambiada(ArchivoTocado a)
    {
        if (a.Base == null) return false;
        var fi = new FileInfo(a.Base);
        return fi.Exists && (fi.Length != a.BaseLargo || fi.LastWriteTimeUtc != a.BaseFechaUtc);
    }

    /// <summary>Los archivos de la app que cambiaron sin ella (un mod puesto a mano, una actualización del juego).</summary>
    public static List<ArchivoTocado> RevisarCambios() =>
        Datos.Inv.Archivos.Where(a => Datos.Inst(a.Inst) is { } i && Directory.Exists(i.Ruta) && (Cambiado(a) || BaseCambiada(a))).ToList();

    /// <summary>¿Es otro Skin.rpf armado por NorroVex (uno que te pasaron), y no el de esta app?</summary>
    public static bool PuestoAMano(ArchivoTocado a)
    {
        try { return a.Dispositivo != null && File.Exists(a.Ruta) && Rpf.DeDaltavo(a.Ruta) && !Rpf.Dispositivo(Rpf.Abrir(a.Ruta)).Equals(a.Dispositivo, StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    static void JuegoCerrado(string para)
    {
        if (Rutas.JuegoAbierto() is { } j) throw new Aviso($"Cierra {j} antes de {para}: con el juego abierto sus archivos están en uso.");
    }

    // ---------------------------------------------------------------- where each piece goes

    /// <summary>Las piezas que puede cargar FiveM desde su Skin.rpf: modelos y texturas de armas y vehículos.</summary>
    public static bool VaEnSkin(Pieza p) =>
        !Entero(p) && Path.GetExtension(p.Nombre).ToLowerInvariant() is ".ydr" or ".ytd" or ".yft"
        && (p.Nombre.StartsWith("w_", StringComparison.OrdinalIgnoreCase) || Rpf.Vehiculos().Contains(Grupos.Raiz(p.Nombre))) && !Grupos.EsRopa(p.Nombre);

    /// <summary>La pieza es un archivo entero (se muestra solo su ruta).</summary>
    public static bool Entero(Pieza p) => p.Rpf is "@fivem" or "@gta";

    static Instalacion GtaDe(Instalacion fivem) =>
        Datos.Inst(fivem.Gta) ?? Datos.Config.Instalaciones.FirstOrDefault(i => !i.EsFiveM && i.Ruta.Equals(fivem.Gta, StringComparison.OrdinalIgnoreCase))
        ?? throw new Aviso($"Necesito tu GTA V para poner esto en {fivem.Nombre}: dime dónde está tu GTA V en «Dónde está tu juego».");

    /// <summary>Adónde va la pieza en esa instalación; null si no va ahí (solo es para FiveM, o tu juego no la tiene).</summary>
    static Destino? DestinoDe(Pieza p, Instalacion inst, Action<string>? estado)
    {
        if (inst.EsFiveM)
        {
            var skin = Ordenar.RutaSkin(inst);
            if (p.Rpf == "@skin") return new(inst, skin, p.Interna[..(p.Interna.Length - p.Nombre.Length)] + Rpf.NombreSkin(p.Nombre), null);
            if (p.Rpf == "@fivem") return new(inst, Path.Combine(inst.Ruta, p.Interna), "", null);
            if (VaEnSkin(p)) return new(inst, skin, Rpf.SkinFinal + "\\" + Rpf.NombreSkin(p.Nombre), null);
            return EnGta(p, GtaDe(inst), estado);
        }
        if (p.Rpf is "@fivem" || p.Rpf == "@skin" && !p.Nombre.StartsWith("w_", StringComparison.OrdinalIgnoreCase)) return null;
        return EnGta(p, inst, estado);
    }

    static Destino? EnGta(Pieza p, Instalacion g, Action<string>? estado)
    {
        if (p.Rpf == "@gta") return new(g, Path.Combine(g.Ruta, g.Directo ? "" : "mods", p.Interna), "", null);
        var (rpf, interna) = (p.Rpf, p.Interna);
        // A FiveM weapon (or a game model named only by its file) goes where the game loads it.
        if (rpf is "@skin" or "@juego")
        {
            Indice.Asegurar(estado);
            if (Indice.Candidatos(p.Nombre, null).FirstOrDefault() is not { } l) return null;
            (rpf, interna) = (l.Rpf, l.Interna);
        }
        var juego = Path.Combine(g.Ruta, rpf);
        return g.Directo ? new(g, juego, interna, null) : new(g, Path.Combine(g.Ruta, "mods", rpf), interna, juego);
    }

    /// <summary>El archivo listo para escribir: anotado, con su copia, y creado si faltaba (el Skin.rpf, la copia en mods).</summary>
    static ArchivoTocado Preparar(Destino d)
    {
        if (Tocado(d.Ruta) is { } at) return at;
        Rpf.Permitido(d.Ruta);
        if (d.Base != null && !File.Exists(d.Ruta))
        {
            if (!File.Exists(d.Base)) throw new Aviso($"No encontré {Path.GetFileName(d.Base)} en tu GTA V ({d.Base}). Revisa la carpeta en «Dónde está tu juego» (Rutas).");
            Rpf.Espacio(new FileInfo(d.Base).Length, Path.GetDirectoryName(d.Ruta)!);
            Rpf.Copiar(d.Base, d.Ruta);
            at = new ArchivoTocado { Inst = d.Dueno.Id, Ruta = d.Ruta, Creado = true };
            Datos.Inv.Archivos.Add(at);
        }
        else if (d.Interna != "" && EsSkin(d.Ruta) && !File.Exists(d.Ruta))
        {
            Rpf.CrearSkin(d.Ruta);
            at = new ArchivoTocado { Inst = d.Dueno.Id, Ruta = d.Ruta, Creado = true };
            Datos.Inv.Archivos.Add(at);
        }
        else at = Asegurado(d.Dueno, d.Ruta);
        if (d.Base != null) { var b = new FileInfo(d.Base); at.Base = d.Base; at.BaseLargo = b.Length; at.BaseFechaUtc = b.LastWriteTimeUtc; }
        return at;
    }

    /// <summary>El nombre de un meta tal como lo lista el content.xml del Skin.rpf.</summary>
    static string MetaDe(string interna) =>
        (interna.StartsWith(ContentSkin, StringComparison.OrdinalIgnoreCase) ? interna[ContentSkin.Length..] : interna.Split('\\')[^1]).Replace('\\', '/');

    static string ArchivoDe(Mod m, Pieza p) => Path.Combine(Datos.CarpetaMod(m), p.Archivo);

    static bool Mismo(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    // ---------------------------------------------------------------- installing

    /// <summary>
    /// Pone el mod en la instalación, con copia de lo que reemplaza. Devuelve qué hizo, o "" si nada del mod va ahí.
    /// Con <paramref name="preguntar"/>, la ventana decide si pisa otro mod y si aparta lo que choca.
    /// </summary>
    public static string Instalar(Mod m, Instalacion inst, bool copia, Action<string>? estado, bool preguntar = true)
    {
        JuegoCerrado("instalar");
        if (!Directory.Exists(inst.Ruta)) throw new Aviso($"No encuentro la carpeta de {inst.Nombre} ({inst.Ruta}): revísala en «Dónde está tu juego» (Rutas).");
        var plugins = inst.EsFiveM ? m.Piezas.Where(Plugins.EsPlugin).ToList() : new();
        var destinos = new List<(Pieza P, Destino D)>();
        var fuera = 0;
        foreach (var p in m.Piezas.Except(plugins))
            if (DestinoDe(p, inst, estado) is { } d) destinos.Add((p, d)); else fuera++;
        if (destinos.Count == 0 && plugins.Count == 0) return "";
        var cambiados = RevisarCambios();
        if (destinos.FirstOrDefault(d => cambiados.Any(c => Mismo(c.Ruta, d.D.Ruta))).D is { } cambio)
            throw new Aviso($"{Path.GetFileName(cambio.Ruta)} cambió sin la app (¿una actualización del juego o un mod puesto a mano?). Toca «Revisar actualizaciones» y después vuelve a instalar.");
        if (!Elevado && destinos.Any(d => !d.D.Dueno.EsFiveM && !Escribible(d.D.Ruta)))
            return Elevar(new Trabajo(Datos.Carpeta, "instalar", m, inst.Id, null));

        // Another mod already in a slot: the window asks whether the new one replaces it.
        if (preguntar && PreguntarComparacion != null)
            foreach (var otro in destinos.Select(d => Datos.Inv.Puestas.FirstOrDefault(x => x.Mod != m.Id && Mismo(x.Ruta, d.D.Ruta) && Mismo(x.Interna, d.D.Interna)))
                         .Where(x => x != null).GroupBy(x => x!.Mod).Select(g => g.First()!).ToList())
            {
                var viejo = Datos.ModPorId(otro.Mod);
                var c = new Comparacion { Inst = inst.Nombre, ViejoNombre = otro.ModNombre, ViejoFecha = otro.Fecha, FotoViejo = viejo == null ? null : Fotos.DeMod(viejo), NuevoNombre = m.Nombre, FotoNuevo = Fotos.DeMod(m) };
                if (PreguntarComparacion(c) != 0) destinos.RemoveAll(d => Datos.Inv.Puestas.Any(x => x.Mod == otro.Mod && Mismo(x.Ruta, d.D.Ruta) && Mismo(x.Interna, d.D.Interna)));
            }

        foreach (var g in destinos.GroupBy(d => d.D.Ruta, StringComparer.OrdinalIgnoreCase))
        {
            estado?.Invoke($"Poniendo {m.Nombre} en {Path.GetFileName(g.Key)}…");
            PonerEnArchivo(m, g.ToList());
        }
        var aviso = plugins.Count > 0 ? Plugins.Poner(inst, m, plugins) : "";
        Datos.Guardar();
        Datos.Registrar($"Instalé \"{m.Nombre}\" en {inst.Nombre} ({destinos.Count + plugins.Count} archivos).");

        var hecho = $"Listo: \"{m.Nombre}\" en {inst.Nombre}.{aviso}";
        if (fuera > 0) hecho += $" {fuera} archivo(s) son solo para FiveM o tu juego no los tiene: no los puse.";
        if (destinos.Any(d => Plugins.EnTexOverrides(d.D.Ruta))) hecho += " " + Plugins.AbreFiveM;
        if (preguntar && inst.EsFiveM && PreguntarChoques != null) hecho += ApartarChoques(m, inst);
        return hecho;
    }

    /// <summary>Pone las piezas que van a un mismo archivo, y lo deja anotado.</summary>
    static void PonerEnArchivo(Mod m, List<(Pieza P, Destino D)> g)
    {
        var d0 = g[0].D;
        var at = Preparar(d0);
        if (d0.Interna == "")
        {
            var (p, d) = g[^1];
            Rpf.Permitido(d.Ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(d.Ruta)!);
            Rpf.Copiar(ArchivoDe(m, p), d.Ruta);
            Anotar(m, p, d, null, new());
        }
        else
        {
            var r = Rpf.AbrirParaEscribir(d0.Ruta);
            var skin = EsSkin(d0.Ruta);
            if (skin) Rpf.DispositivoPropio(r);
            var sobran = skin ? Sobrantes(r, g) : new();
            foreach (var (p, d) in g)
            {
                var mias = sobran.Where(s => s.Pieza == p).Select(s => s.Apartada).ToList();
                var viejo = Rpf.Poner(r, d.Interna, File.ReadAllBytes(ArchivoDe(m, p)));
                if (p.Tipo != null) Rpf.EntradaMeta(r, MetaDe(d.Interna), p.Tipo, true);
                Anotar(m, p, d, viejo, mias);
            }
            Rpf.ArreglarLargo(r);
            if (skin) Rpf.Marcar(d0.Ruta);
        }
        Refrescar(at);
        Datos.Guardar();
    }

    /// <summary>
    /// Lo que queda de la misma arma o vehículo en el Skin.rpf y el mod no pone en ese lugar (otros cargadores, el
    /// mismo archivo en otra carpeta): se saca con copia, para que quede solo lo nuevo, y vuelve al restaurar.
    /// </summary>
    static List<(Pieza Pieza, Apartada Apartada)> Sobrantes(CodeWalker.GameFiles.RpfFile r, List<(Pieza P, Destino D)> g)
    {
        var puestas = g.Select(x => x.D.Interna.ToLowerInvariant()).ToHashSet();
        var piezas = g.Where(x => Streamed.Contains(Path.GetExtension(x.P.Nombre).ToLowerInvariant())).ToList();
        var sobran = new List<(Pieza, Apartada)>();
        foreach (var (k, e) in Rpf.Archivos(r))
        {
            var n = k.Split('\\')[^1];
            if (puestas.Contains(k) || !Streamed.Contains(Path.GetExtension(n))) continue;
            var duena = piezas.FirstOrDefault(x => Grupos.MismaArma(n, Grupos.Raiz(x.P.Nombre)) || Mismo(n, x.D.Interna.Split('\\')[^1]));
            if (duena.P == null) continue;
            // Another mod's piece taken out hands on its own original; the user's file is saved.
            var de = Datos.Inv.Puestas.FirstOrDefault(x => Mismo(x.Ruta, duena.D.Ruta) && Mismo(x.Interna, k));
            if (de != null) Datos.Inv.Puestas.Remove(de);
            sobran.Add((duena.P, new Apartada { Interna = k, Original = de != null ? de.Original : Guardar(Rpf.Leer(e), n) }));
            Rpf.Sacar(r, k);
        }
        return sobran;
    }

    /// <summary>
    /// Anota el lugar que llenó la pieza. Si otro mod (o este mismo) ya estaba ahí, lo nuevo hereda su original y lo
    /// que había apartado: al restaurar siempre vuelve lo de antes de la app.
    /// </summary>
    static void Anotar(Mod m, Pieza p, Destino d, byte[]? viejo, List<Apartada> apartadas)
    {
        var previa = Datos.Inv.Puestas.FirstOrDefault(x => Mismo(x.Ruta, d.Ruta) && Mismo(x.Interna, d.Interna));
        string? original = null;
        if (previa != null)
        {
            original = previa.Original;
            apartadas = (previa.Apartadas ?? new()).Concat(apartadas.Where(a => previa.Apartadas?.Any(x => Mismo(x.Interna, a.Interna)) != true)).ToList();
            Datos.Inv.Puestas.Remove(previa);
        }
        else if (viejo != null) original = Guardar(viejo, p.Nombre);
        Datos.Inv.Puestas.Add(new Puesta
        {
            Inst = d.Dueno.Id, Ruta = d.Ruta, Interna = d.Interna, Mod = m.Id, ModNombre = m.Nombre, Que = p.Que, Tipo = p.Tipo,
            Archivo = p.Archivo, Fecha = DateTime.Now, Original = original, Apartadas = apartadas.Count > 0 ? apartadas : null,
        });
    }

    /// <summary>Después de instalar en FiveM: si lo nuevo choca con otras cosas, la ventana decide si se apartan.</summary>
    static string ApartarChoques(Mod m, Instalacion inst)
    {
        var chs = Ordenar.Leer(inst).Choques.Where(c => c.Sobran.Count > 0 && c.Queda == m.Nombre).ToList();
        if (chs.Count == 0 || PreguntarChoques!(inst, chs) != 0) return "";
        var n = 0;
        foreach (var c in chs)
            foreach (var (arch, sub) in c.Sobran) { Ordenar.Apartar(inst, arch, sub, c.Que, $"chocaba con {c.Queda}", m.Id); n++; }
        return $" Guardé aparte {n} cosa(s) que chocaban con lo nuevo, con copia fuera de mods: si quitas \"{m.Nombre}\", vuelven.";
    }

    // ---------------------------------------------------------------- restoring

    /// <summary>Los bytes de antes de la app en ese lugar: de la copia del juego o de la copia entera del archivo.</summary>
    static byte[]? Baseline(ArchivoTocado? at, string interna)
    {
        var desde = at?.Base ?? at?.Copia;
        if (desde == null || !File.Exists(desde)) return null;
        return Rpf.Buscar(Rpf.Abrir(desde), interna) is { } e ? Rpf.Leer(e) : null;
    }

    /// <summary>Olvida un lugar puesto, con las copias que guardaba.</summary>
    internal static void Olvidar(Puesta p)
    {
        Borrar(p.Original);
        foreach (var a in p.Apartadas ?? new()) Borrar(a.Original);
        Datos.Inv.Puestas.Remove(p);
    }

    /// <summary>Vuelve cada lugar a lo que tenía antes; si de un archivo ya no queda nada de la app, lo deja como estaba.</summary>
    static int Restaurar(IEnumerable<Puesta> puestas, List<string> fallos)
    {
        var n = 0;
        foreach (var g in puestas.ToList().GroupBy(p => p.Ruta, StringComparer.OrdinalIgnoreCase))
            try { n += RestaurarArchivo(g.Key, g.OrderByDescending(p => p.Fecha).ToList()); }
            catch (Exception e) when (e is Aviso or IOException or UnauthorizedAccessException) { fallos.Add($"{Path.GetFileName(g.Key)}: {e.Message}"); }
        return n;
    }

    static int RestaurarArchivo(string ruta, List<Puesta> ps)
    {
        var at = Tocado(ruta);
        // What someone else changed in the file is not lost if the file goes: it is set aside first.
        var ajeno = at != null && Cambiado(at);
        if (File.Exists(ruta) && ps.Any(p => p.Interna != ""))
        {
            var r = Rpf.AbrirParaEscribir(ruta);
            foreach (var p in ps.Where(p => p.Interna != ""))
            {
                var bytes = p.Original != null ? File.ReadAllBytes(p.Original) : Baseline(at, p.Interna);
                if (bytes != null) Rpf.Poner(r, p.Interna, bytes);
                else { Rpf.Sacar(r, p.Interna); if (p.Tipo != null) Rpf.EntradaMeta(r, MetaDe(p.Interna), p.Tipo, false); }
                foreach (var a in (p.Apartadas ?? new()).Where(a => a.Original != null))
                {
                    Rpf.Poner(r, a.Interna, File.ReadAllBytes(a.Original!));
                    if (a.Tipo != null) Rpf.EntradaMeta(r, MetaDe(a.Interna), a.Tipo, true);
                }
            }
            Rpf.ArreglarLargo(r);
            if (EsSkin(ruta)) Rpf.Marcar(ruta);
        }
        foreach (var p in ps) Olvidar(p);
        if (at != null)
        {
            if (Datos.Inv.Puestas.Any(x => Mismo(x.Ruta, ruta))) Refrescar(at);
            else DejarComoEstaba(at, ajeno);
        }
        Datos.Guardar();
        return ps.Count;
    }

    /// <summary>El archivo vuelve a ser el de antes de la app: se borra si lo creó ella, o vuelve su copia entera.</summary>
    static void DejarComoEstaba(ArchivoTocado at, bool ajeno)
    {
        if (at.Creado && File.Exists(at.Ruta))
        {
            if (ajeno && Datos.Inst(at.Inst) is { } dueno) Ordenar.Apartar(dueno, at.Ruta, "", Path.GetFileName(at.Ruta), "cambió sin la app y lo ibas a perder", null);
            else { Rpf.Permitido(at.Ruta); Rpf.Libre(at.Ruta); File.Delete(at.Ruta); }
        }
        if (!at.Creado && at.Copia != null && File.Exists(at.Copia)) { Rpf.Permitido(at.Ruta); Rpf.Copiar(at.Copia, at.Ruta); }
        Borrar(at.Copia);
        Datos.Inv.Archivos.Remove(at);
    }

    static string Fallos(List<string> fallos) => fallos.Count == 0 ? "" : " No pude con: " + string.Join("; ", fallos) + ".";

    /// <summary>Quita del juego esas piezas del mod, en todas las instalaciones.</summary>
    public static string RestaurarPiezas(Mod m, IEnumerable<string> archivos)
    {
        var lista = archivos.ToList();
        var ps = Datos.Inv.Puestas.Where(x => x.Mod == m.Id && lista.Contains(x.Archivo)).ToList();
        if (ps.Count == 0) return "";
        JuegoCerrado("quitar mods");
        if (Elevar(ps.Select(p => p.Ruta), new Trabajo(Datos.Carpeta, "piezas", m, null, lista)) is { } hecho) return hecho;
        var fallos = new List<string>();
        var n = Restaurar(ps, fallos);
        Plugins.Limpiar();
        Datos.Guardar();
        Datos.Registrar($"Quité {n} archivo(s) de \"{m.Nombre}\" del juego.{Fallos(fallos)}");
        return $"Quité {n} archivo(s) de \"{m.Nombre}\".{Fallos(fallos)}";
    }

    /// <summary>Quita el mod del juego (de una instalación, o de todas) y vuelve lo que apartó al instalarse.</summary>
    public static string RestaurarMod(Mod m, Instalacion? inst = null)
    {
        var ps = Datos.Inv.Puestas.Where(x => x.Mod == m.Id && (inst == null || x.Inst == inst.Id)).ToList();
        var aps = Datos.Inv.Apartados.Where(x => x.PorMod == m.Id && (inst == null || x.Inst == inst.Id)).ToList();
        if (ps.Count == 0 && aps.Count == 0) return $"\"{m.Nombre}\" no estaba puesto en el juego.";
        JuegoCerrado("quitar mods");
        if (Elevar(ps.Select(p => p.Ruta), new Trabajo(Datos.Carpeta, "mod", m, inst?.Id, null)) is { } hecho) return hecho;
        var fallos = new List<string>();
        var donde = ps.Select(p => Datos.Inst(p.Inst)?.Nombre).Where(n => n != null).Distinct().ToList();
        Restaurar(ps, fallos);
        foreach (var a in aps)
            try { Ordenar.Devolver(a); }
            catch (Aviso e) { fallos.Add(e.Message); }
        Datos.Inv.Cambios.RemoveAll(c => c.Nuevo == m.Id && (inst == null || c.Inst == inst.Id));
        Plugins.Limpiar();
        Datos.Guardar();
        var texto = $"Quité \"{m.Nombre}\" de {(donde.Count > 0 ? string.Join(", ", donde) : "tu juego")}: volvieron los originales.{Fallos(fallos)}";
        Datos.Registrar(texto);
        return texto;
    }

    /// <summary>Deja la instalación como estaba antes de la app: quita todo lo que puso y vuelve lo que apartó.</summary>
    public static string RestaurarInstalacion(Instalacion i)
    {
        JuegoCerrado("dejar el juego como estaba");
        // Its animation pack goes with the rest, cleared before any hand-off: a task run as administrator saves only its own settings.
        i.PackJugador = null;
        if (Elevar(Datos.Inv.Archivos.Where(a => a.Inst == i.Id).Select(a => a.Ruta), new Trabajo(Datos.Carpeta, "instalacion", null, i.Id, null)) is { } hecho) return hecho;
        var fallos = new List<string>();
        var textos = new List<string>();
        if (Datos.Mods().Any(m => m.Adoptado == i.Id)) textos.Add(Ordenar.DeshacerAdopcion(i));
        var n = Restaurar(Datos.Inv.Puestas.Where(x => x.Inst == i.Id), fallos);
        foreach (var a in Datos.Inv.Apartados.Where(x => x.Inst == i.Id).ToList())
            try { Ordenar.Devolver(a); }
            catch (Aviso e) { fallos.Add(e.Message); }
        foreach (var at in Datos.Inv.Archivos.Where(a => a.Inst == i.Id && !Datos.Inv.Puestas.Any(x => Mismo(x.Ruta, a.Ruta))).ToList())
            try { DejarComoEstaba(at, Cambiado(at)); n++; }
            catch (Exception e) when (e is Aviso or IOException or UnauthorizedAccessException) { fallos.Add($"{Path.GetFileName(at.Ruta)}: {e.Message}"); }
        Datos.Inv.Cambios.RemoveAll(c => c.Inst == i.Id);
        Plugins.Limpiar();
        Datos.Guardar();
        var texto = $"Listo: quité todo lo que puso la app en {i.Nombre} ({n} archivos) y volvieron los originales.{Fallos(fallos)}";
        Datos.Registrar(texto);
        return string.Join("\n", textos.Append(texto).Where(t => t != ""));
    }

    /// <summary>Deja todos los juegos como estaban (al desinstalar la app). "" si no había nada.</summary>
    public static string RestaurarTodo()
    {
        bool TieneAlgo(string id) => Datos.Inv.Puestas.Any(x => x.Inst == id) || Datos.Inv.Archivos.Any(x => x.Inst == id) || Datos.Inv.Apartados.Any(x => x.Inst == id);
        var textos = Datos.Config.Instalaciones.Where(i => TieneAlgo(i.Id)).Select(RestaurarInstalacion).ToList();
        // Records of an installation no longer in the list are put back by their paths alone.
        var fallos = new List<string>();
        var n = Restaurar(Datos.Inv.Puestas.Where(x => Datos.Inst(x.Inst) == null), fallos);
        if (n > 0) textos.Add($"Quité {n} archivo(s) de juegos que ya no están en tu lista.{Fallos(fallos)}");
        Datos.Guardar();
        return string.Join("\n", textos.Where(t => t != ""));
    }

    // ---------------------------------------------------------------- changes made outside the app

    /// <summary>Te quedas con el archivo que pusiste a mano: se guarda entero y lo que instales después va encima.</summary>
    public static string QuedarmeConElNuevo(ArchivoTocado at)
    {
        var copia = CopiaEntera(at.Ruta);
        foreach (var p in Datos.Inv.Puestas.Where(x => Mismo(x.Ruta, at.Ruta)).ToList()) Olvidar(p);
        Borrar(at.Copia);
        at.Copia = copia; at.Creado = false; at.Base = null;
        Refrescar(at);
        Datos.Guardar();
        var texto = $"Me quedé con el {Path.GetFileName(at.Ruta)} que pusiste en {Datos.Inst(at.Inst)?.Nombre} (guardé una copia entera).";
        Datos.Registrar(texto);
        return texto;
    }

    /// <summary>Vuelve el archivo de la app con tus mods; el que pusiste a mano queda guardado aparte.</summary>
    public static string VolverAlDeLaApp(ArchivoTocado at, Action<string> estado)
    {
        var inst = Datos.Inst(at.Inst)!;
        Ordenar.Apartar(inst, at.Ruta, "", Path.GetFileName(at.Ruta) + " que pusiste a mano", "volviste al de la app", null);
        if (at.Creado) Rpf.CrearSkin(at.Ruta);
        else Rpf.Copiar(at.Copia!, at.Ruta);
        Refrescar(at);
        Datos.Guardar();
        var n = DeNuevo(at, inst, estado);
        var texto = $"Volvió el {Path.GetFileName(at.Ruta)} de la app en {inst.Nombre}, con tus mods ({n} archivos).";
        Datos.Registrar(texto);
        return texto;
    }

    /// <summary>Vuelve a poner cada mod que estaba en el archivo (conservan sus originales).</summary>
    static int DeNuevo(ArchivoTocado at, Instalacion inst, Action<string>? estado)
    {
        var ps = Datos.Inv.Puestas.Where(x => Mismo(x.Ruta, at.Ruta)).ToList();
        foreach (var g in ps.GroupBy(x => x.Mod))
            if (Datos.ModPorId(g.Key) is { } m)
                Instalar(new Mod { Id = m.Id, Nombre = m.Nombre, Origen = m.Origen, Premium = m.Premium, Piezas = m.Piezas.Where(p => g.Any(x => x.Archivo == p.Archivo)).ToList() }, inst, true, estado, false);
        return ps.Count;
    }

    /// <summary>
    /// Vuelve a poner tus mods en un archivo que cambió sin la app (una actualización del juego): lo de ahora pasa a ser
    /// el original, con copia nueva.
    /// </summary>
    public static string Reaplicar(ArchivoTocado a, Action<string>? estado)
    {
        var at = Datos.Inv.Archivos.FirstOrDefault(x => x.Inst == a.Inst && Mismo(x.Ruta, a.Ruta)) ?? throw new Aviso("Ese archivo ya no está anotado: no hay nada que volver a poner.");
        JuegoCerrado("volver a poner tus mods");
        if (Elevar([at.Ruta], new Trabajo(Datos.Carpeta, "reaplicar", null, at.Inst, [at.Ruta])) is { } hecho) return hecho;
        estado?.Invoke($"Volviendo a poner tus mods en {Path.GetFileName(at.Ruta)}…");
        Rpf.Permitido(at.Ruta);
        if (at.Base != null && File.Exists(at.Base))
        {
            // The game was updated under the mods copy: the copy is made again from the new file.
            Rpf.Espacio(new FileInfo(at.Base).Length, Path.GetDirectoryName(at.Ruta)!);
            Rpf.Copiar(at.Base, at.Ruta);
            var b = new FileInfo(at.Base); at.BaseLargo = b.Length; at.BaseFechaUtc = b.LastWriteTimeUtc;
        }
        else if (!File.Exists(at.Ruta))
        {
            if (at.Copia != null) Rpf.Copiar(at.Copia, at.Ruta);
            else if (EsSkin(at.Ruta)) Rpf.CrearSkin(at.Ruta);
        }
        else if (at.Copia != null) { var copia = CopiaEntera(at.Ruta); Borrar(at.Copia); at.Copia = copia; }
        var ps = Datos.Inv.Puestas.Where(x => Mismo(x.Ruta, at.Ruta)).ToList();
        var adentro = ps.Where(p => p.Interna != "").ToList();
        if (adentro.Count > 0)
        {
            var r = Rpf.AbrirParaEscribir(at.Ruta);
            foreach (var p in adentro)
            {
                if (Datos.ModPorId(p.Mod) is not { } m || !File.Exists(Path.Combine(Datos.CarpetaMod(m), p.Archivo))) continue;
                var datos = File.ReadAllBytes(Path.Combine(Datos.CarpetaMod(m), p.Archivo));
                var ahora = Rpf.Buscar(r, p.Interna) is { } e ? Rpf.Leer(e) : null;
                // What is there now becomes the original, unless it is already the mod's.
                if (ahora == null || !ahora.AsSpan().SequenceEqual(datos)) { Borrar(p.Original); p.Original = ahora == null ? null : Guardar(ahora, p.Interna.Split('\\')[^1]); }
                Rpf.Poner(r, p.Interna, datos);
                if (p.Tipo != null) Rpf.EntradaMeta(r, MetaDe(p.Interna), p.Tipo, true);
                foreach (var x in p.Apartadas ?? new()) Rpf.Sacar(r, x.Interna);
            }
            Rpf.ArreglarLargo(r);
            if (EsSkin(at.Ruta)) Rpf.Marcar(at.Ruta);
        }
        foreach (var p in ps.Where(p => p.Interna == "" && Datos.ModPorId(p.Mod) != null))
            Rpf.Copiar(Path.Combine(Datos.CarpetaMod(Datos.ModPorId(p.Mod)!), p.Archivo), at.Ruta);
        Refrescar(at);
        Datos.Guardar();
        var texto = $"Volví a poner tus mods en {Path.GetFileName(at.Ruta)} ({ps.Count} archivos).";
        Datos.Registrar(texto);
        return texto;
    }

    // ---------------------------------------------------------------- broken mods

    /// <summary>Lo que el juego no puede cargar: .rpf rotos en la carpeta mods de FiveM y lo que la app puso y ya no está.</summary>
    public static List<Roto> RevisarMods(Action<string>? estado = null)
    {
        var rotos = new List<Roto>();
        var mods = Datos.Mods();
        Mod? ModDe(Puesta? p) => p == null ? null : mods.FirstOrDefault(m => m.Id == p.Mod) ?? new Mod { Id = p.Mod, Nombre = p.ModNombre };
        foreach (var inst in Datos.Config.Instalaciones.Where(i => i.EsFiveM && Directory.Exists(Path.Combine(i.Ruta, "mods"))))
            foreach (var f in Directory.GetFiles(Path.Combine(inst.Ruta, "mods"), "*.rpf"))
            {
                estado?.Invoke($"Mirando {Path.GetFileName(f)}…");
                var entera = ModDe(Datos.Inv.Puestas.FirstOrDefault(x => x.Interna == "" && Mismo(x.Ruta, f)));
                try
                {
                    var claves = Rpf.Archivos(Rpf.Abrir(f)).Keys;
                    if (claves.Any(k => k.StartsWith(ContentSkin)) && !(claves.Contains(ContentSkin + "content.xml") && claves.Contains(ContentSkin + "setup2.xml")))
                        rotos.Add(new(Path.GetFileName(f), entera, $"{inst.Nombre} (carpeta mods)", "le falta su content.xml o su setup2.xml: FiveM no lo carga"));
                }
                catch (Aviso) { rotos.Add(new(Path.GetFileName(f), entera, $"{inst.Nombre} (carpeta mods)", "no es un .rpf de GTA V sano: FiveM no lo carga")); }
            }
        foreach (var g in Datos.Inv.Puestas.GroupBy(x => x.Ruta, StringComparer.OrdinalIgnoreCase))
        {
            estado?.Invoke($"Mirando {Path.GetFileName(g.Key)}…");
            var donde = Datos.Inst(g.First().Inst)?.Nombre ?? Path.GetDirectoryName(g.Key)!;
            if (!File.Exists(g.Key)) { rotos.AddRange(g.Select(p => new Roto(p.Archivo, ModDe(p), donde, "el archivo ya no está"))); continue; }
            CodeWalker.GameFiles.RpfFile r;
            try { if (g.All(p => p.Interna == "")) continue; r = Rpf.Abrir(g.Key); }
            catch (Aviso) { continue; }   // a broken FiveM archive was reported above
            foreach (var p in g.Where(p => p.Interna != ""))
                try { if (Rpf.Buscar(r, p.Interna) is { } e) Rpf.Leer(e); else rotos.Add(new(p.Interna.Split('\\')[^1], ModDe(p), donde, "no está dentro del .rpf")); }
                catch (Aviso) { rotos.Add(new(p.Interna.Split('\\')[^1], ModDe(p), donde, "está roto")); }
        }
        return rotos;
    }

    // ---------------------------------------------------------------- admin rights

    /// <summary>Lo que la tarea con permiso de administrador tiene que hacer.</summary>
    sealed record Trabajo(string Carpeta, string Accion, Mod? Mod, string? Inst, List<string>? Archivos);

    /// <summary>¿Se puede escribir ahí sin permiso de administrador? (prueba en la carpeta que ya existe más cerca).</summary>
    static bool Escribible(string ruta)
    {
        var d = Path.GetDirectoryName(ruta);
        while (d != null && !Directory.Exists(d)) d = Path.GetDirectoryName(d);
        if (d == null) return true;
        try { var f = Path.Combine(d, ".norrovex_prueba"); File.WriteAllText(f, ""); File.Delete(f); return true; }
        catch (UnauthorizedAccessException) { return false; }
    }

    static string? Elevar(IEnumerable<string> rutas, Trabajo t) => !Elevado && rutas.Any(r => !Escribible(r)) ? Elevar(t) : null;

    /// <summary>Hace el trabajo en la tarea con permiso de administrador y espera su respuesta.</summary>
    static string Elevar(Trabajo t)
    {
        var arch = Path.Combine(Datos.Carpeta, "tmp", "elevado_" + Guid.NewGuid().ToString("N")[..8] + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(arch)!);
        File.WriteAllText(arch, JsonSerializer.Serialize(t));
        int codigo;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas", ArgumentList = { "--elevado", arch } })!;
            p.WaitForExit();
            codigo = p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        { throw new Aviso("Windows no dejó escribir en tu GTA V: acepta el permiso de administrador para instalar ahí. No se tocó nada."); }
        finally { File.Delete(arch); }
        Datos.RecargarInventario();
        var texto = File.Exists(arch + ".txt") ? File.ReadAllText(arch + ".txt") : "La tarea de administrador no contestó.";
        File.Delete(arch + ".txt");
        return codigo == 0 ? texto : throw new Aviso(texto);
    }

    /// <summary>La tarea con permiso de administrador: hace el trabajo del archivo y deja la respuesta al lado. 0 si salió bien.</summary>
    public static int CorrerElevado(string arch)
    {
        Elevado = true;
        string texto; int codigo;
        try
        {
            var t = JsonSerializer.Deserialize<Trabajo>(File.ReadAllText(arch))!;
            // Another administrator account has another AppData: the job names the user's data folder.
            if (!Mismo(Path.GetFullPath(t.Carpeta), Path.GetFullPath(Datos.Carpeta))) { Environment.SetEnvironmentVariable("DALTAVO_DATOS", t.Carpeta); Datos.Cargar(); }
            var inst = t.Inst == null ? null : Datos.Inst(t.Inst) ?? throw new Aviso("Esa instalación ya no está en tu lista.");
            texto = t.Accion switch
            {
                "instalar" => Instalar(t.Mod!, inst!, true, null, false),
                "piezas" => RestaurarPiezas(t.Mod!, t.Archivos!),
                "mod" => RestaurarMod(t.Mod!, inst),
                "instalacion" => RestaurarInstalacion(inst!),
                "reaplicar" => Reaplicar(Datos.Inv.Archivos.First(a => a.Inst == inst!.Id && Mismo(a.Ruta, t.Archivos![0])), null),
                _ => throw new Aviso("No sé hacer «" + t.Accion + "»."),
            };
            codigo = 0;
        }
        catch (Aviso e) { texto = e.Message; codigo = 1; }
        catch (Exception e) { texto = e.Message; codigo = 2; }
        finally { Elevado = false; }
        File.WriteAllText(arch + ".txt", texto);
        return codigo;
    }
}
