using System.Text.RegularExpressions;
using CodeWalker.GameFiles;

namespace NorroVex;

public static partial class Ordenar
{
    /// <summary>Lo que hay en la carpeta mods de un FiveM.</summary>
    public sealed class Lectura
    {
        public Instalacion Inst { get; init; }
        /// <summary>Estilo.VanillaUid si no hay armas puestas a mano para pasar a la app; si las hay, el dispositivo de su Skin.rpf.</summary>
        public string Skin { get; set; } = Estilo.VanillaUid;
        /// <summary>Cada archivo de los paquetes tipo Skin.rpf.</summary>
        public List<Cosa> Cosas { get; } = new();
        /// <summary>Los otros .rpf de la carpeta mods.</summary>
        public List<Paquete> Paquetes { get; } = new();
        /// <summary>Lo que no se pudo leer como .rpf (en uso por FiveM, roto, o no es un .rpf).</summary>
        public List<string> Otros { get; } = new();
        public List<Choque> Choques { get; } = new();
    }

    /// <summary>Un archivo dentro de un .rpf de la carpeta mods, y quién lo puso.</summary>
    public sealed class Cosa
    {
        /// <summary>La ruta entera del .rpf.</summary>
        public string Rpf { get; init; }
        /// <summary>Su ruta adentro, en minúsculas.</summary>
        public string Interna { get; init; }
        public string Nombre { get; init; }
        public string Raiz { get; init; }
        /// <summary>Lo que puso la app ahí (o el .rpf entero), null si no lo puso la app.</summary>
        public Puesta? Puesta { get; init; }
        public DateTime Fecha { get; init; }
    }

    /// <summary>Un .rpf de la carpeta mods que no es un Skin.rpf; Puesta si la app lo puso entero.</summary>
    public sealed record Paquete(string Rpf, string Que, Puesta? Puesta, bool Animaciones);

    /// <summary>Algo que está dos veces: el juego carga uno solo. Sobran es lo que no puso la app y se puede apartar (Sub "" = el archivo entero).</summary>
    public sealed class Choque
    {
        public string Que { get; init; }
        public string Porque { get; init; }
        public string Queda { get; init; }
        public List<(string Arch, string Sub)> Sobran { get; } = new();
        /// <summary>Dónde bajar las animaciones correctas, si sirve.</summary>
        public string? Web { get; init; }
    }

    /// <summary>Los archivos que trae todo paquete tipo Skin.rpf.</summary>
    static bool Fijo(string k) => k == "assembly.xml" || k == @"content\skin.rpf\content.xml" || k == @"content\skin.rpf\setup2.xml";

    internal static string RutaSkin(Instalacion inst) => Path.Combine(inst.Ruta, "mods", "Skin.rpf");

    /// <summary>Lee la carpeta mods de un FiveM: lo de cada Skin.rpf, los otros paquetes y lo que choca. No cambia nada.</summary>
    public static Lectura Leer(Instalacion inst)
    {
        var l = new Lectura { Inst = inst };
        var carpeta = Path.Combine(inst.Ruta, "mods");
        if (!Directory.Exists(carpeta)) return l;
        var sueltas = new List<Cosa>();
        var anims = new List<(string Rpf, List<Cosa> Cosas, bool DeSkin, bool Otras)>();
        foreach (var f in Directory.GetFiles(carpeta).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            if (!f.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)) { l.Otros.Add(f); continue; }
            Dictionary<string, RpfFileEntry> adentro;
            try { adentro = Rpf.Archivos(Rpf.Abrir(f)); }
            catch (Aviso) { l.Otros.Add(f); continue; }   // en uso por FiveM, o corrompido
            var puestas = Datos.Inv.Puestas.Where(p => p.Ruta.Equals(f, StringComparison.OrdinalIgnoreCase)).ToList();
            var entera = puestas.FirstOrDefault(p => p.Interna == "");
            var fecha = File.GetLastWriteTime(f);
            var cosas = adentro.Keys.Where(k => !Fijo(k) && Indice.ExtMod.Contains(Path.GetExtension(k))).Select(k =>
            {
                var pu = puestas.FirstOrDefault(p => p.Interna.Equals(k, StringComparison.OrdinalIgnoreCase)) ?? entera;
                var n = k.Split('\\')[^1];
                return new Cosa { Rpf = f, Interna = k, Nombre = n, Raiz = Grupos.Raiz(n), Puesta = pu, Fecha = pu?.Fecha ?? fecha };
            }).ToList();
            var deSkin = adentro.Keys.Any(k => k.StartsWith(@"content\skin.rpf\")) || Path.GetFileName(f).ToLowerInvariant() is "skin.rpf" or "norrovex.rpf";
            (deSkin ? l.Cosas : sueltas).AddRange(cosas);
            var anim = cosas.Where(c => EsAnimacion(c.Interna)).ToList();
            if (anim.Count > 0) anims.Add((f, anim, deSkin, cosas.Count > anim.Count));
            if (!deSkin) l.Paquetes.Add(new Paquete(f, anim.Count > 0 ? QueAnimaciones(f) : Path.GetFileNameWithoutExtension(f) + " (paquete)", entera, anim.Count > 0));
        }
        ChoquesDeNombre(l, l.Cosas.Concat(sueltas));
        ChoquesDeAnimaciones(l, anims);
        if (!inst.NoOrdenar && inst.SkinModo == null && DelUsuario(inst, l.Cosas) is [var tuya, ..]) l.Skin = Rpf.Dispositivo(Rpf.Abrir(tuya.Rpf));
        return l;
    }

    static string QueAnimaciones(string rpf) => "Animaciones: " + Path.GetFileNameWithoutExtension(rpf);

    /// <summary>Quién queda en un choque: el mod que puso la app, o el .rpf.</summary>
    static string Quien(Cosa c) => c.Puesta?.ModNombre ?? Path.GetFileName(c.Rpf);

    /// <summary>
    /// El mismo archivo del juego en más de un lugar: queda el que puso la app más nuevo (o el archivo más nuevo), un
    /// choque por cosa (el arma con su HD, texturas y cargadores).
    /// </summary>
    static void ChoquesDeNombre(Lectura l, IEnumerable<Cosa> cosas)
    {
        // Clothes repeat their names for each ped: their folder is part of what they are.
        var repetidos = cosas.Where(c => Instalador.Streamed.Contains(Path.GetExtension(c.Nombre)))
            .GroupBy(c => Grupos.EsRopa(c.Nombre) && c.Interna.Split('\\') is [.., var d, _] ? d + "\\" + c.Nombre : c.Nombre)
            .Where(g => g.Count() > 1)
            .Select(g => g.OrderByDescending(c => c.Puesta != null).ThenByDescending(c => c.Fecha).ToList());
        foreach (var g in repetidos.GroupBy(r => r[0].Raiz))
        {
            var gana = g.Select(r => r[0]).OrderByDescending(c => c.Puesta != null).ThenByDescending(c => c.Fecha).First();
            var donde = g.SelectMany(r => r).Select(c => Path.GetFileName(c.Rpf)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var ch = new Choque
            {
                Que = Regex.Replace(Indice.Amigable(gana.Nombre), @" \(.*\)$", ""),
                Porque = donde.Count == 1 ? "está repetida dentro de " + donde[0] : "está en " + string.Join(" y en ", donde),
                Queda = Quien(gana)
            };
            ch.Sobran.AddRange(g.SelectMany(r => r.Skip(1)).Where(c => c.Puesta == null).Select(c => (c.Rpf, c.Interna)));
            l.Choques.Add(ch);
        }
    }

    /// <summary>
    /// Paquetes de animaciones que cambian lo mismo (los mismos .ycd o metas): queda el que puso la app, o el más nuevo.
    /// El que pierde se aparta entero; si es un Skin.rpf, solo sus .ycd (sus metas están anotados en su content.xml).
    /// </summary>
    static void ChoquesDeAnimaciones(Lectura l, List<(string Rpf, List<Cosa> Cosas, bool DeSkin, bool Otras)> anims)
    {
        var quedan = new List<(string Rpf, List<Cosa> Cosas, bool DeSkin, bool Otras)>();
        foreach (var a in anims.OrderByDescending(a => a.Cosas.Any(c => c.Puesta != null)).ThenByDescending(a => a.Cosas.Max(c => c.Fecha)))
        {
            var gana = quedan.FirstOrDefault(q => q.Cosas.Any(c => a.Cosas.Any(x => x.Nombre == c.Nombre)));
            if (gana.Rpf == null) { quedan.Add(a); continue; }
            var puso = a.Cosas.Any(c => c.Puesta != null);
            var suya = gana.Cosas.FirstOrDefault(c => c.Puesta != null);
            var ch = new Choque
            {
                Que = QueAnimaciones(a.Rpf),
                Porque = "cambian lo mismo" + (a.Otras && !a.DeSkin ? "; también trae otras cosas" : ""),
                Queda = suya != null ? Quien(suya) : Path.GetFileName(gana.Rpf),
                Web = suya == null ? "/descargas/anim" : null
            };
            if (!a.DeSkin && !puso) ch.Sobran.Add((a.Rpf, ""));
            else if (a.DeSkin) ch.Sobran.AddRange(a.Cosas.Where(c => c.Puesta == null && c.Nombre.EndsWith(".ycd")).Select(c => (c.Rpf, c.Interna)));
            l.Choques.Add(ch);
        }
    }

    /// <summary>Aparta una cosa: la copia fuera de mods (FiveM ya no la carga) y la saca. Sub "" es el archivo entero.</summary>
    internal static Apartado Apartar(Instalacion inst, string arch, string sub, string que, string motivo, string? porMod) =>
        Apartar(inst, arch, [(sub, que, motivo)], porMod)[0];

    /// <summary>Aparta varias cosas del mismo archivo abriéndolo una vez; si una es el archivo entero, se aparta entero.</summary>
    static List<Apartado> Apartar(Instalacion inst, string arch, List<(string Sub, string Que, string Motivo)> cosas, string? porMod)
    {
        if (Rutas.JuegoAbierto() is { } j) throw new Aviso($"Cierra {j} antes de apartar lo que choca.");
        var hechos = new List<Apartado>();
        string Copia((string Sub, string Que, string Motivo) c)
        {
            var x = new Apartado { Inst = inst.Id, Ruta = arch, Interna = c.Sub, Que = c.Que, Motivo = c.Motivo, PorMod = porMod };
            x.Copia = Path.Combine(Datos.Copias, "apartados", x.Id, c.Sub == "" ? Path.GetFileName(arch) : c.Sub.Split('\\')[^1]);
            Directory.CreateDirectory(Path.GetDirectoryName(x.Copia));
            hechos.Add(x);
            return x.Copia;
        }
        var entero = cosas.FindIndex(c => c.Sub == "");
        if (entero >= 0)
        {
            Rpf.Permitido(arch);
            Rpf.Libre(arch);
            File.Move(arch, Copia(cosas[entero]));
        }
        else
        {
            var r = Rpf.AbrirParaEscribir(arch);
            foreach (var c in cosas)
            {
                File.WriteAllBytes(Copia(c), Rpf.Leer(Rpf.Buscar(r, c.Sub)));
                Rpf.Sacar(r, c.Sub);
            }
            Rpf.ArreglarLargo(r);
            Rpf.Marcar(arch);
            if (Instalador.Tocado(arch) is { } at) Instalador.Refrescar(at);
        }
        Datos.Inv.Apartados.AddRange(hechos);
        Datos.Guardar();
        foreach (var x in hechos) Datos.Registrar($"Aparté {x.Que} de {Path.GetFileName(arch)} ({x.Motivo}), con copia en {x.Copia}.");
        return hechos;
    }

    /// <summary>«Ordenar»: en cada FiveM aparta, con copia fuera de mods, lo que sobra de cada choque.</summary>
    public static string TerminarTodo(Action<string> estado)
    {
        var n = 0;
        foreach (var inst in Datos.Config.Instalaciones.Where(i => i.EsFiveM))
        {
            estado?.Invoke($"Ordenando {inst.Nombre}…");
            var sobran = Leer(inst).Choques.SelectMany(c => c.Sobran.Select(s => (s.Arch, s.Sub, c.Que, Motivo: "chocaba con " + c.Queda)));
            foreach (var g in sobran.GroupBy(s => s.Arch, StringComparer.OrdinalIgnoreCase))
                n += Apartar(inst, g.Key, g.Select(s => (s.Sub, s.Que, s.Motivo)).ToList(), null).Count;
        }
        return n == 0 ? "No había nada que apartar." : $"Guardé aparte {n} cosa(s) que chocaban, con copia fuera de mods. Las devuelves desde Instalado.";
    }

    /// <summary>Vuelve a poner algo apartado donde estaba y borra su copia.</summary>
    public static void Devolver(Apartado x)
    {
        if (Rutas.JuegoAbierto() is { } j) throw new Aviso($"Cierra {j} antes de devolver {x.Que}.");
        if (!File.Exists(x.Copia))
        {
            Datos.Inv.Apartados.Remove(x);
            Datos.Guardar();
            throw new Aviso($"No pude devolver {x.Que}: ya no está su copia.");
        }
        if (x.Interna == "")
        {
            if (File.Exists(x.Ruta)) throw new Aviso($"No devolví {x.Que}: ya hay otro {Path.GetFileName(x.Ruta)} en su lugar.");
            Rpf.Permitido(x.Ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(x.Ruta));
            Rpf.Copiar(x.Copia, x.Ruta);
        }
        else
        {
            if (!File.Exists(x.Ruta)) throw new Aviso($"No devolví {x.Que}: ya no está {Path.GetFileName(x.Ruta)}.");
            var r = Rpf.AbrirParaEscribir(x.Ruta);
            Rpf.Poner(r, x.Interna, File.ReadAllBytes(x.Copia));
            Rpf.ArreglarLargo(r);
            Rpf.Marcar(x.Ruta);
            if (Instalador.Tocado(x.Ruta) is { } at) Instalador.Refrescar(at);
        }
        Datos.Inv.Apartados.Remove(x);
        Instalador.Borrar(x.Copia);
        Datos.Guardar();
        Datos.Registrar($"Devolví {x.Que} a {Path.GetFileName(x.Ruta)}.");
    }
}
