using System.Text.RegularExpressions;
using System.Text.Json;

namespace NorroVex;

/// Los enlaces que abren la app desde la web: el nombre del protocolo y las rutas que sabe abrir.
public static class Protocolo
{
    /// Dónde se registra el protocolo, en la rama del usuario.
    /// La variable de entorno "DALTAVO_PROTOCOLO_CLAVE" sirve para probarlo sin tocar el registro real.
    public static string Clave => Environment.GetEnvironmentVariable("DALTAVO_PROTOCOLO_CLAVE") is { Length: > 0 } v
        ? v
        : @"Software\Classes\norrovex";

    /// Las rutas del sitio que la app sabe abrir.
    internal static IReadOnlyList<string> RutasWeb => Rutas;

    /// <summary>
    /// Windows replaces %1 with the whole link; both parts are quoted so paths and links with
    /// spaces stay one argument.
    /// </summary>
    static string Comando(string exe) => $"\"{exe}\" \"%1\"";

    public static void Registrar(string exe)
    {
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Clave))
        {
            k.SetValue("", "URL:NorroVex");
            // An empty "URL Protocol" value is what makes Windows treat this key as a link type.
            k.SetValue("URL Protocol", "");
            using (var icono = k.CreateSubKey(@"DefaultIcon")) icono.SetValue("", $"\"{exe}\",0");
            using var c = k.CreateSubKey(@"shell\open\command");
            c.SetValue("", Comando(exe));
        }
    }

    /// ¿Sigue apuntando a ESTA app?
    public static bool Registrado(string exe)
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Clave + @"\shell\open\command");
        return k?.GetValue("") is string s && s == Comando(exe);
    }

    public static void Quitar() => Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Clave, throwOnMissingSubKey: false);

    /// <summary>
    /// Un pedido de instalar: norrovex://instalar?u=RUTA&amp;n=NOMBRE&amp;f=MINIATURA.
    /// Devuelve el pedido si la ruta es una de las conocidas, o null.
    /// </summary>
    public static Pedido? Leer(string enlace)
    {
        if (!Uri.TryCreate(enlace, UriKind.Absolute, out var u) || u.Scheme != "norrovex" || u.Host != "instalar") return null;
        var q = System.Web.HttpUtility.ParseQueryString(u.Query);
        var ruta = q["u"];
        // The path must be a single leading slash with no backslashes, so it stays a path on the
        // site and cannot name another host; then it must be one of the known screens or a single
        // segment under /original or /subidos, with any query after "?" ignored for that check.
        if (ruta is not { } || !ruta.StartsWith('/') || ruta.StartsWith("//") || ruta.Contains('\\')
            || !Rutas.Contains(ruta.Split('?')[0]) && !Regex.IsMatch(ruta.Split('?')[0], "^/(original|subidos)/[^/]+$")) return null;
        // Control characters and angle brackets are removed and the name is cut to 80 characters;
        // an empty result becomes null.
        var nombre = Regex.Replace(q["n"] ?? "", @"[\x00-\x1f<>]", "").Trim();
        var foto = q["f"];
        return new Pedido(ruta, nombre.Length > 0 ? nombre[..Math.Min(80, nombre.Length)] : null,
            foto is not null && Regex.IsMatch(foto, @"^miniaturas/[\w./-]+\.webp$") && !foto.Contains("..") ? foto : null);
    }

    /// <summary>
    /// Un reporte: norrovex://reporte/CODIGO.
    /// Devuelve el código (1 a 60 letras, números, guiones) o null.
    /// </summary>
    public static string? DeReporte(string enlace)
    {
        if (!Uri.TryCreate(enlace, UriKind.Absolute, out var u) || u.Scheme != "norrovex" || u.Host != "reporte") return null;
        // One optional trailing slash is allowed, as in "/ABC-1/"; anything else after the code
        // fails.
        var m = Regex.Match(u.AbsolutePath, @"^/([A-Za-z0-9_-]{1,60})/?$");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Los enlaces que la app sabe abrir (las pantallas de la web).</summary>
    static readonly string[] Rutas = [
        "/descargas/zip", "/descargas/mis-armas", "/descargas/favoritas", "/descargas/comunidad",
        "/descargas/compartido", "/armar", "/descargas/anim", "/descargas/anim-mezcla",
        "/descargas/mods-comunidad", "/descargas/mis-skins", "/descargas/mis-skins-equipo", "/descargas/mi-chaleco"];

    public record Pedido(string U, string? N = null, string? F = null);
}

public static class Instancia
{
    /// <summary>
    /// Con <b>DALTAVO_DATOS</b> el canal se separa: si la app corre con otra
    /// carpeta de datos, no escucha (ni manda) por el canal de tu app real.
    /// </summary>
    public static string Prueba => Environment.GetEnvironmentVariable("DALTAVO_DATOS") is { Length: > 0 } d
        ? "." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(d.ToLowerInvariant())))[..12]
        : "";

    /// <summary>
    /// Adding the user name keeps two Windows users on the same machine on separate pipes.
    /// </summary>
    static string Nombre => "NorroVex.pedidos." + Environment.UserName + Prueba;

    /// <summary>
    /// Under Mono, whose named mutexes are per process, the mark that the app is open: a file named like the mutex,
    /// whose lock (FileStream.Lock, an fcntl lock) other processes see. Null on Windows.
    /// </summary>
    public static FileStream? Marca() => !Ventana.EnMono ? null
        : new FileStream(Path.Combine(Path.GetTempPath(), "NorroVex." + Environment.UserName + Prueba), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

    /// <summary>Takes the mark's lock, waiting up to <paramref name="ms"/> for the other copy to let it go.</summary>
    public static bool Tomar(FileStream marca, int ms)
    {
        for (var fin = DateTime.Now.AddMilliseconds(ms); ; Thread.Sleep(200))
            try { marca.Lock(0, 1); return true; }
            catch (IOException) when (DateTime.Now < fin) { }
            catch (IOException) { return false; }
    }

    /// <summary>
    /// Envía un texto a la app que ya está abierta, sin abrir ventanas nuevas.
    /// Devuelve true si había una y quedó el mensaje.
    /// </summary>
    public static bool Mandar(string texto)
    {
        // Retries for up to 20 seconds in total, which covers a first copy that is still starting
        // or is busy between two connections; each try waits at most 1 second to connect and 200
        // ms between tries.
        var limite = DateTime.Now.AddSeconds(20);
        while (true)
        {
            try
            {
                using var cli = new System.IO.Pipes.NamedPipeClientStream(".", Nombre, System.IO.Pipes.PipeDirection.Out);
                cli.Connect(1000);
                using var w = new System.IO.StreamWriter(cli);
                w.WriteLine(texto);
                return true;
            }
            catch (Exception) when (DateTime.Now < limite) { Thread.Sleep(200); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Arranca el escucha de pedidos (hilo de fondo).</summary>
    public static void Escuchar(Action<string> recibir) => new Thread(() =>
    {
        while (true)
        {
            try
            {
                // Only one server instance at a time, and only the current user can connect; a new
                // one is made for each message after the previous is disposed.
                using var srv = new System.IO.Pipes.NamedPipeServerStream(
                    Nombre, System.IO.Pipes.PipeDirection.In, 1, System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.CurrentUserOnly);
                srv.WaitForConnection();
                // Only the first line is read, matching the single WriteLine of Mandar; a message
                // with line breaks would be cut.
                var texto = new System.IO.StreamReader(srv).ReadLine();
                if (!string.IsNullOrEmpty(texto)) recibir(texto);
            }
            catch (Exception) { Thread.Sleep(500); }
        }
    })
    { IsBackground = true, Name = "pedidos" }.Start();
}

public static class Actualizador
{
    /// La versión de este programa.
    public static Version Actual => typeof(Actualizador).Assembly.GetName().Version is { } v
        ? new Version(v.Major, v.Minor, Math.Max(0, v.Build))
        : new Version(1, 0, 0);

    public record Nueva(Version Version, string Url, string Sha256, long Peso, Version? Minima = null);

    /// <summary>Pregunta al servidor la última versión. null si falla o no hay.</summary>
    public static Nueva? Buscar()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var r = http.GetAsync($"{Cuenta.Web}/api/app/version").Result;
        if (!r.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(r.Content.ReadAsStringAsync().Result);
        var j = doc.RootElement;
        // A missing "version" throws instead of returning null; only an unreadable value gives
        // null.
        if (!Version.TryParse(j.GetProperty("version").GetString(), out var v)) return null;
        return new Nueva(
            new Version(v.Major, v.Minor, Math.Max(0, v.Build)),
            j.GetProperty("url").GetString()!,
            j.GetProperty("sha256").GetString()!,
            j.TryGetProperty("peso", out var p) ? p.GetInt64() : 0,
            j.TryGetProperty("minima", out var m) && Version.TryParse(m.GetString(), out var mv) ? new Version(mv.Major, mv.Minor, Math.Max(0, mv.Build)) : null);
    }

    public static bool EsNueva(Nueva? n) => n is not null && n.Version > Actual;

    /// ¿Esta instalación está por debajo de la versión mínima?
    public static bool Obligatoria(Nueva? n) => EsNueva(n) && n!.Minima is not null && Actual < n.Minima;

    /// <summary>Baja la versión nueva a la carpeta dada y comprueba su huella. Devuelve la ruta.</summary>
    public static string Bajar(Nueva n, string carpeta, Action<string>? estado)
    {
        // Only a path on the app's own site is accepted; it is joined to Cuenta.Web, so a full
        // address from the server is refused.
        if (!n.Url.StartsWith('/')) throw new Aviso("La dirección de la versión nueva no es de la web.");
        Directory.CreateDirectory(carpeta);
        var destino = Path.Combine(carpeta, $"NorroVex_{n.Version}.exe");
        estado?.Invoke($"Bajando la versión {n.Version}…");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        using (var baja = http.GetStreamAsync(Cuenta.Web + n.Url).Result)
        using (var sale = File.Create(destino))
            baja.CopyTo(sale);
        string hash;
        // The hash is taken from the file on disk after the copy closes, so the check covers
        // exactly the bytes that will be run.
        using (var f = File.OpenRead(destino)) hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f));
        // Convert.ToHexString gives upper case; the server value may be either case, hence the
        // case-insensitive compare.
        if (!hash.Equals(n.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A file that fails the check is deleted so it can never be picked up later.
            File.Delete(destino);
            throw new Aviso("La versión nueva no coincide con su huella SHA-256: no la uso. Prueba más tarde.");
        }
        Datos.Registrar($"Bajé la versión {n.Version} de la app (SHA-256 comprobado).");
        return destino;
    }

    /// <summary>Cambia la exe por la nueva guardando la anterior como ".viejo".</summary>
    public static void Reemplazar(string exe, string nuevo)
    {
        var viejo = exe + ".viejo";
        // A ".viejo" left from a failed or earlier update would make the rename fail, so it is
        // removed first.
        if (File.Exists(viejo)) File.Delete(viejo);
        // Renaming the running exe frees its name so the new file can take it; the old copy stays
        // beside it until LimpiarViejo removes it on a later start.
        File.Move(exe, viejo);       // un programa en uso se puede renombrar en Windows
        try { File.Move(nuevo, exe); }
        catch { File.Move(viejo, exe); throw; }   // deja todo como estaba
        Datos.Registrar("Actualicé la app.");
    }

    /// Borra el ".viejo" de la actualización anterior.
    public static void LimpiarViejo(string exe) { try { if (File.Exists(exe + ".viejo")) File.Delete(exe + ".viejo"); } catch (Exception) { } }
}

// ============================================================
// Datos y memoria de la app.
// ============================================================

public class Instalacion
{
    /// <summary>
    /// Eight hex characters from a new GUID, so an id is only likely unique, not guaranteed.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Nombre { get; set; }
    public string Tipo { get; set; }
    public bool EsFiveM => Tipo == "FiveM";
    public string Ruta { get; set; }
    public string? SkinModo { get; set; }
    public bool Directo { get; set; }
    public DateTime? AceptoDirecto { get; set; }
    public string Gta { get; set; }
    public string? PackJugador { get; set; }
    public bool NoOrdenar { get; set; }
    public string? PluginAsi { get; set; }
    public DateTime? PluginDesde { get; set; }
    public override string ToString() => Nombre;
}

/// Un pack: un nombre y los mods que tiene adentro. Un mod puede estar en varios.
public class Pack
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Nombre { get; set; }
    public List<string> Mods { get; set; } = new();
}

public class Config
{
    public bool Aceptado { get; set; }
    public DateTime? FechaAcepto { get; set; }
    public string? RutaGta { get; set; }
    public string? GtaAMano { get; set; }
    public string? FiveMAMano { get; set; }
    public List<Instalacion> Instalaciones { get; set; } = new();
    public List<Pack> Packs { get; set; } = new();
    public bool? Protocolo { get; set; }           // null = todavía no preguntado, false = dijo que no
    public bool? Instalar { get; set; }
    public string? CarpetaApp { get; set; }        // a dónde bajar una versión nueva de la app
    public DateTime? RevisoPremium { get; set; }
    public string? MiSkinInstalacion { get; set; }   // el FiveM que muestra «Mis armas»
}

// ============================================================
// Lo que la app anota de cada mod.
// ============================================================

public class Pieza
{
    public string Archivo { get; set; }
    public string Rpf { get; set; }
    public string Interna { get; set; }
    public string Que { get; set; }
    public string Tipo { get; set; }
    /// <summary>
    /// The last part after a backslash, e.g. "x\\y\\z.ytd" gives "z.ytd"; a null Interna throws.
    /// </summary>
    public string Nombre => Interna.Split('\\')[^1];
}

public class AgarreArma
{
    public string Modelo { get; set; }
    public double[]? Desvio { get; set; }
}

public class ManejoVeh
{
    public string Item { get; set; }
    public string Modelo { get; set; }
}

public class Mod
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Nombre { get; set; }
    public string Origen { get; set; } = "propio";
    public string? Adoptado { get; set; }
    public bool Premium { get; set; }
    public string? Web { get; set; }
    public string? Version { get; set; }
    public string? Url { get; set; }
    public List<Pieza> Piezas { get; set; } = new();
    public List<AgarreArma>? Agarre { get; set; }
    public List<ManejoVeh>? Manejo { get; set; }
    public string? Anim { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
    public override string ToString() => Nombre;
}

// ============================================================
// Lo que la app cambió en cada instalación.
// ============================================================

public class ArchivoTocado
{
    public string Inst { get; set; }
    public string Ruta { get; set; }
    public bool Creado { get; set; }
    public string? Copia { get; set; }
    public string? Base { get; set; }
    public string? Hash { get; set; }
    public long Largo { get; set; }
    public DateTime FechaUtc { get; set; }
    public long BaseLargo { get; set; }
    public DateTime BaseFechaUtc { get; set; }
    public string? Dispositivo { get; set; }
}

public class Puesta
{
    public string Inst { get; set; }
    public string Ruta { get; set; }
    public string Interna { get; set; }
    public string Mod { get; set; }
    public string ModNombre { get; set; }
    public string Que { get; set; }
    public string Tipo { get; set; }
    public string Archivo { get; set; }
    public DateTime Fecha { get; set; }
    public string? Original { get; set; }
    public List<Apartada>? Apartadas { get; set; }
}

public class Apartada
{
    public string Interna { get; set; }
    public string? Original { get; set; }
    public string Tipo { get; set; }
}

public class Inventario
{
    public List<ArchivoTocado> Archivos { get; set; } = new();
    public List<Puesta> Puestas { get; set; } = new();
    public List<Apartado> Apartados { get; set; } = new();
    public List<Cambio> Cambios { get; set; } = new();
}

public class Cambio
{
    public string Inst { get; set; }
    public string Raiz { get; set; }
    public string Nuevo { get; set; }
    public string Viejo { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
}

public class Apartado
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Inst { get; set; }
    public string Ruta { get; set; }
    public string Interna { get; set; } = "";
    public string Copia { get; set; }
    public string Que { get; set; }
    public string? Motivo { get; set; }
    public string? PorMod { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
}

public static class Datos
{
    public static string Carpeta =>
        Environment.GetEnvironmentVariable("DALTAVO_DATOS") is { Length: > 0 } v
            ? v
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorroVex");
    public static string Biblioteca => Path.Combine(Carpeta, "biblioteca");
    public static string Copias => Path.Combine(Carpeta, "copias");

    public static Config Config { get; private set; }


    public static void Cargar()
    {
        Directory.CreateDirectory(Carpeta);
        Config = Leer<Config>("config.json") ?? new Config();
        // A path set by hand always wins over the detected one on every load.
        if (Config.GtaAMano != null) Config.RutaGta = Config.GtaAMano;
        Inv = Leer<Inventario>("inventario.json") ?? new Inventario();
    }

    /// <summary>Vuelve a leer lo que hay en disco (por si otra pantalla cambió algo).</summary>
    public static void RecargarInventario()
    {
        lock (Cerrojo)
            Inv = Leer<Inventario>("inventario.json") ?? new Inventario();
    }

    private static readonly object Cerrojo = new();

    /// <summary>Lee un archivo de la carpeta de la app. null si no existe.</summary>
    static T? Leer<T>(string n) where T : class
        => File.Exists(Path.Combine(Carpeta, n))
            ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Carpeta, n)))
            : null;

    static readonly JsonSerializerOptions Opc = new() { WriteIndented = true };

    /// <summary>Escribe un archivo de la carpeta de la app sin pisar el que ya está: primero a un .tmp y luego lo deja en su lugar de un jalón.</summary>
    static void Escribir(string n, object o)
    {
        var ruta = Path.Combine(Carpeta, n);
        // The full text lands in .tmp first, so a crash while writing leaves the previous file
        // whole.
        File.WriteAllText(ruta + ".tmp", JsonSerializer.Serialize(o, Opc));
        var intentos = 0;
        while (true)
        {
            try { File.Move(ruta + ".tmp", ruta, overwrite: true); break; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && intentos++ < 20) { Thread.Sleep(100); }
        }
    }

    public static void Guardar()
    {
        // The lock keeps a save from writing while the inventory is being swapped by a reload or
        // the log is being appended.
        lock (Cerrojo)
        {
            Escribir("config.json", Config);
            Escribir("inventario.json", Inv);
        }
    }

    /// Anota una línea con la fecha en el registro de la app y avisa a quien escuche.
    public static void Registrar(string texto)
    {
        lock (Cerrojo) File.AppendAllText(Path.Combine(Carpeta, "registro.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm}  {texto}{Environment.NewLine}");
        // Listeners are called outside the lock so a handler that logs or saves cannot block other
        // threads on it.
        AlRegistrar?.Invoke(texto);
    }
    /// Cada línea nueva del registro.
    public static event Action<string>? AlRegistrar;

    public static Inventario Inv { get; private set; }

    public static string[] LeerRegistro()
    {
        var ruta = Path.Combine(Carpeta, "registro.txt");
        return File.Exists(ruta) ? File.ReadAllLines(ruta) : Array.Empty<string>();
    }

    // ---------- la biblioteca ----------
    // Cada mod es una carpeta con su mod.json.

    public static List<Mod> Mods()
    {
        if (!Directory.Exists(Biblioteca)) return new();
        // Folders without mod.json are skipped; a mod.json that cannot be read stops the whole
        // listing. Newest first.
        return Directory.GetDirectories(Biblioteca)
            .Select(d => Path.Combine(d, "mod.json"))
            .Where(File.Exists)
            .Select(f => JsonSerializer.Deserialize<Mod>(File.ReadAllText(f))!)
            .OrderByDescending(m => m.Fecha)
            .ToList();
    }

    /// <summary>
    /// Reads every mod from disk on each call.
    /// </summary>
    public static Mod? ModPorId(string id) => Mods().FirstOrDefault(m => m.Id == id);
    public static string CarpetaMod(Mod m) => Path.Combine(Biblioteca, m.Id);

    public static void GuardarMod(Mod m)
    {
        Directory.CreateDirectory(CarpetaMod(m));
        File.WriteAllText(Path.Combine(CarpetaMod(m), "mod.json"), JsonSerializer.Serialize(m, Opc));
    }

    // ---------- varios GTA en la misma máquina ----------

    public static Instalacion? Inst(string id) => Config.Instalaciones.FirstOrDefault(i => i.Id == id);
}
