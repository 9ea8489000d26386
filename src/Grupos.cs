using System.Text.RegularExpressions;

namespace NorroVex;

/// <summary>
/// Los archivos que forman una misma cosa (un arma, un vehículo, una prenda): su modelo, el de alta definición, sus
/// texturas y sus cargadores; y cómo pasarlos a otra.
/// </summary>
public static class Grupos
{
    /// <summary>Lo que se agrega al nombre de la cosa en sus variantes: _hi (alta definición), +hi (sus texturas), _mag1 (cargador).</summary>
    static readonly Regex Variante = new(@"(_hi|\+hi|_mag\d*)$");

    static readonly Regex Ropa = new(@"^(head|berd|hair|uppr|lowr|hand|feet|teef|accs|task|decl|jbib|p_(head|eyes|ears|mouth|lhand|rhand|lwrist|rwrist|hip|lfoot|rfoot))_");

    /// <summary>El nombre de la cosa: sin extensión, sin la carpeta antes de "^" y sin sus variantes, en minúsculas.</summary>
    public static string Raiz(string nombre)
    {
        var r = Path.GetFileNameWithoutExtension(nombre.Split('^')[^1]).ToLowerInvariant();
        for (var sin = Variante.Replace(r, ""); sin != r; sin = Variante.Replace(r, "")) r = sin;
        return r;
    }

    /// <summary>El arma base de un archivo w_ (sin _hi, +hi ni cargador).</summary>
    public static string ArmaBase(string nombre) => Raiz(nombre);

    /// <summary>
    /// El arma a la que va una pieza de agarre: nombres.json la anota como «arma\pieza». null si el archivo no es
    /// de ninguna.
    /// </summary>
    public static string? AgarreDe(string nombre)
    {
        var pieza = "\\" + Raiz(nombre);
        return Indice.Nombres.Keys.FirstOrDefault(k => k.StartsWith("w_") && k.EndsWith(pieza))?.Split('\\')[0];
    }

    /// <summary>¿El archivo es del arma raiz (su modelo, sus variantes o su agarre)?</summary>
    public static bool MismaArma(string nombre, string raiz) => Raiz(nombre) == raiz || AgarreDe(nombre) == raiz;

    /// <summary>¿Es ropa o equipo de un personaje? Por el nombre de la pieza (jbib_, uppr_, p_head_…) o por la carpeta del personaje antes de "^".</summary>
    public static bool EsRopa(string nombre) => nombre.Contains('^') || Ropa.IsMatch(nombre.ToLowerInvariant());

    /// <summary>Qué reemplaza el grupo, en una línea: lo de su modelo (o de su primer archivo).</summary>
    public static string Que(IEnumerable<Archivo> grupo)
    {
        var g = grupo.ToList();
        var m = g.Where(x => Path.GetExtension(x.Nombre).ToLowerInvariant() is ".ydr" or ".yft" or ".ydd").OrderBy(x => Raiz(x.Nombre) == Path.GetFileNameWithoutExtension(x.Nombre).ToLowerInvariant() ? 0 : 1).FirstOrDefault() ?? g[0];
        return m.Destino?.Que ?? Indice.Amigable(m.Nombre);
    }

    /// <summary>Por qué se puede cambiar: los vehículos del juego ("vehiculo") o las armas (una raíz w_); lo demás, nada.</summary>
    public static List<Lugar> Opciones(string raizOTipo)
    {
        if (raizOTipo == "vehiculo") return Rpf.Vehiculos().Select(v => new Lugar { Rpf = "@juego", Interna = v + ".yft" }).OrderBy(l => l.Que).ToList();
        if (!raizOTipo.StartsWith("w_")) return new();
        return Indice.Nombres.Keys.Where(k => !k.Contains('\\') && k.StartsWith("w_") && !Regex.IsMatch(k, "_(mag\\d|hi)$"))
            .Select(k => new Lugar { Rpf = "@juego", Interna = k + ".ydr" }).OrderBy(l => l.Que).ToList();
    }

    /// <summary>Cambia la raíz del nombre por otra y deja lo demás: ("adder+hi.ytd", "adder", "police") da "police+hi.ytd".</summary>
    public static string Renombrar(string nombre, string raiz, string nuevo)
    {
        var solo = nombre.Split('^')[^1];
        return solo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) ? nuevo + solo.Substring(raiz.Length) : nombre;
    }

    /// <summary>
    /// Pasa cada archivo del grupo a la cosa nueva (con "carpeta^" para la ropa): lo renombra y busca su lugar.
    /// Devuelve cuántos quedaron sin lugar en tu juego.
    /// </summary>
    public static int Cambiar(IEnumerable<Archivo> archivos, string nueva)
    {
        var sinLugar = 0;
        foreach (var a in archivos)
        {
            var n = Renombrar(a.Nombre, Raiz(a.Nombre), nueva).ToLowerInvariant();
            var antes = a.Destino;
            a.Nombre = n;
            var archivo = n.Split('^')[^1];
            // What goes in the skin stays in the same folder of the skin: the game's index isn't needed.
            if (antes?.Rpf == "@skin")
            {
                a.Destino = new Pieza { Rpf = "@skin", Interna = Carpeta(antes.Interna) + archivo, Que = Indice.Amigable(n), Tipo = antes.Tipo };
                continue;
            }
            // The first place is the copy the game loads; for clothes the folder tells which ped it is for.
            var lugar = Indice.Candidatos(archivo, n.Contains('^') ? n.Split('^')[0] : null).FirstOrDefault();
            a.Destino = lugar == null ? null : new Pieza { Rpf = lugar.Rpf, Interna = lugar.Interna, Que = lugar.Que };
            if (lugar == null) sinLugar++;
        }
        return sinLugar;
    }

    /// <summary>La carpeta de una ruta de adentro, con su "\" al final ("" si está en la raíz).</summary>
    static string Carpeta(string interna) => interna.Contains('\\') ? interna[..(interna.LastIndexOf('\\') + 1)] : "";

    /// <summary>
    /// Completa cada grupo después de analizarlo: los archivos sin lugar van a su primer lugar en el juego (la copia que
    /// carga), o en el skin junto al de su grupo que ya lo tiene; y si falta el modelo o la textura de alta definición
    /// se usa la normal con ese nombre. Lo que ya tiene lugar no se toca.
    /// </summary>
    public static void Completar(Analisis a)
    {
        foreach (var g in a.Archivos.GroupBy(x => Raiz(x.Nombre)).ToList())
        {
            var conocido = g.FirstOrDefault(x => x.Destino != null)?.Destino;
            if (conocido == null) continue;
            foreach (var x in g.Where(x => x.Destino == null))
            {
                // In the skin, beside the known file; in the game, its first place, the copy the game loads.
                if (conocido.Rpf == "@skin") x.Destino = new Pieza { Rpf = "@skin", Interna = Carpeta(conocido.Interna) + x.Nombre.ToLowerInvariant(), Que = Indice.Amigable(x.Nombre) };
                else if (x.Opciones.Count > 0) x.Elegir(x.Opciones[0]);
            }
            foreach (var x in g.Where(x => x.Destino != null && Path.GetFileNameWithoutExtension(x.Nombre).ToLowerInvariant() == g.Key).ToList())
            {
                var ext = Path.GetExtension(x.Nombre).ToLowerInvariant();
                var hd = ext is ".ydr" or ".yft" ? g.Key + "_hi" + ext : ext == ".ytd" ? g.Key + "+hi.ytd" : null;
                if (hd == null || a.Archivos.Any(y => y.Nombre.Equals(hd, StringComparison.OrdinalIgnoreCase))) continue;
                var lugar = x.Destino.Rpf == "@skin"
                    ? new Lugar { Rpf = "@skin", Interna = Carpeta(x.Destino.Interna) + hd }
                    : Indice.Candidatos(hd, x.Destino.Rpf + "\\" + x.Destino.Interna).FirstOrDefault();
                if (lugar == null) continue;
                var copia = new Archivo { Origen = x.Origen, Nombre = hd, Pista = hd };
                copia.Elegir(lugar);
                a.Archivos.Add(copia);
            }
        }
    }
}
