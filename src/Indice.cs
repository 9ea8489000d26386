using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NorroVex;

/// <summary>El índice de los archivos de tu GTA V: qué archivo de mod está en qué .rpf, y cuál carga el juego.</summary>
public static class Indice
{
    static readonly object Cerrojo = new();
    static List<Lugar>? lugares;
    static string? deGta;
    static Dictionary<string, string>? nombres;

    /// <summary>Las extensiones de los archivos de mods del juego.</summary>
    public static readonly HashSet<string> ExtMod = new(StringComparer.OrdinalIgnoreCase) { ".ydr", ".ytd", ".yft", ".ydd", ".ymt", ".meta", ".ycd", ".ybn" };

    /// <summary>Cuántos archivos tiene el índice (0 si todavía no se cargó; no lo carga).</summary>
    public static int Cantidad => lugares?.Count ?? 0;

    /// <summary>Arma el índice de tu GTA V una vez (y otra si cambió la carpeta). Sin GTA V avisa que lo busques.</summary>
    public static void Asegurar(Action<string>? estado)
    {
        lock (Cerrojo)
        {
            var gta = Datos.Config.RutaGta;
            if (lugares != null && deGta == gta) return;
            if (gta == null || !File.Exists(Path.Combine(gta, "GTA5.exe")))
                throw new Aviso("Necesito tu GTA V para saber qué reemplaza cada archivo: dime dónde está tu GTA V (la carpeta que tiene GTA5.exe).");
            var orden = OrdenDlc(gta);
            var nuevos = new List<Lugar>();
            // The app's own mods folder holds copies of game archives: only the game's originals count.
            foreach (var rpf in Directory.GetFiles(gta, "*.rpf", SearchOption.AllDirectories)
                         .Where(f => !Path.GetRelativePath(gta, f).Split('\\', '/')[0].Equals("mods", StringComparison.OrdinalIgnoreCase)))
            {
                var rel = Path.GetRelativePath(gta, rpf).Replace('/', '\\');
                estado?.Invoke("Leyendo tu GTA V: " + rel + "…");
                Dictionary<string, CodeWalker.GameFiles.RpfFileEntry> adentro;
                // An archive that can't be read (in use, broken) is left out; the others still count.
                try { adentro = Rpf.Archivos(Rpf.Abrir(rpf)); }
                catch (Aviso) { continue; }
                var prioridad = Prioridad(rel, orden);
                nuevos.AddRange(adentro.Keys.Where(k => ExtMod.Contains(Path.GetExtension(k)))
                    .Select(k => new Lugar { Rpf = rel, Interna = k, Prioridad = prioridad }));
            }
            lugares = nuevos;
            deGta = gta;
        }
    }

    /// <summary>
    /// El orden de carga: lo base (x64*.rpf, common.rpf) primero, después update.rpf, y encima cada dlcpack
    /// en el orden de dlclist.xml (los que no están, después de todos).
    /// </summary>
    static int Prioridad(string rel, List<string> orden)
    {
        var partes = rel.ToLowerInvariant().Split('\\');
        var i = Array.IndexOf(partes, "dlcpacks");
        if (i >= 0 && i + 1 < partes.Length) return 2 + (orden.IndexOf(partes[i + 1]) is >= 0 and var p ? p : orden.Count);
        return partes[0] == "update" ? 1 : 0;
    }

    /// <summary>Los dlcpacks en el orden de common\data\dlclist.xml de update.rpf; vacío si no se puede leer.</summary>
    static List<string> OrdenDlc(string gta)
    {
        try
        {
            var f = Rpf.Buscar(Rpf.Abrir(Path.Combine(gta, "update", "update.rpf")), @"common\data\dlclist.xml");
            if (f == null) return new();
            return Regex.Matches(Encoding.UTF8.GetString(Rpf.Leer(f)), @"dlcpacks:/([^/<]+)/?", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => m.Groups[1].Value.ToLowerInvariant()).ToList();
        }
        catch (Exception e) when (e is Aviso or IOException) { return new(); }
    }

    /// <summary>
    /// Dónde está en tu juego un archivo con ese nombre. La pista (de dónde vino el archivo) deja solo los lugares
    /// que más partes de su ruta comparten con ella. El que carga el juego va primero.
    /// </summary>
    public static List<Lugar> Candidatos(string nombre, string? pista)
    {
        var n = nombre.Split('\\', '/')[^1];
        var todos = (lugares ?? new()).Where(l => l.Interna.Split('\\')[^1].Equals(n, StringComparison.OrdinalIgnoreCase)).ToList();
        var partes = (pista ?? "").ToLowerInvariant().Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        partes.Remove(n.ToLowerInvariant());
        int Puntos(Lugar l) => (l.Rpf + "\\" + l.Interna).ToLowerInvariant().Split('\\').Count(partes.Contains);
        var mejor = todos.Count == 0 ? 0 : todos.Max(Puntos);
        return (mejor > 0 ? todos.Where(l => Puntos(l) == mejor) : todos).OrderByDescending(l => l.Prioridad).ToList();
    }

    /// <summary>Busca por nombre o por parte de la ruta, sin importar mayúsculas ni tildes; con ext, solo esa extensión.</summary>
    public static List<Lugar> Buscar(string texto, string ext, int max)
    {
        var t = Plano(texto.Trim());
        return (lugares ?? new())
            .Where(l => (ext == "" || l.Interna.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) && (Plano(l.Que).Contains(t) || l.Interna.Contains(t)))
            .Take(max).ToList();
    }

    /// <summary>En minúsculas y sin tildes.</summary>
    static string Plano(string s) =>
        new string(s.ToLowerInvariant().Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());

    /// <summary>
    /// El nombre en español de un archivo ("w_pi_pistol.ydr" o una ruta adentro de un .rpf): la última parte, sin
    /// la carpeta de ropa antes de "^" ni la extensión, buscada en nombres.json; si no está, el nombre del archivo.
    /// </summary>
    public static string Amigable(string nombreORuta)
    {
        var archivo = nombreORuta.Split('\\', '/')[^1];
        var clave = Path.GetFileNameWithoutExtension(archivo.Split('^')[^1]).ToLowerInvariant();
        return Nombres.TryGetValue(clave, out var n) ? n : archivo;
    }

    /// <summary>nombres.json, leído una vez.</summary>
    internal static Dictionary<string, string> Nombres => nombres ??= Rpf.Nombres();
}
