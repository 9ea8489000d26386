using System.Text.RegularExpressions;

namespace NorroVex;

// Lo que se baja de la web: instalar un pack, volver a bajar un mod roto, el pack de animaciones y el premium.
public static partial class Instalador
{
    /// <summary>De dónde volver a bajar el mod: su enlace de la web, si es uno que la app sabe abrir.</summary>
    public static string? UrlDe(Mod m) =>
        m.Url != null && Protocolo.Leer("norrovex://instalar?u=" + Uri.EscapeDataString(m.Url)) != null ? m.Url : null;

    /// <summary>El enlace sin la parte del pack (pack=…), que la web no necesita para armar la descarga.</summary>
    public static string SinPack(string u) => Regex.Replace(u, @"([?&])pack=[^&]*(&|$)", "$1").TrimEnd('?', '&');

    /// <summary>Un mod roto que vino de la web: lo quita, lo vuelve a bajar y lo pone donde estaba.</summary>
    public static string Reinstalar(Mod m, Cuenta c, Action<string> estado)
    {
        var url = UrlDe(m) ?? throw new Aviso($"\"{m.Nombre}\" no vino de la web: no sé de dónde volver a bajarlo. Quítalo y vuelve a instalarlo.");
        var insts = Datos.Inv.Puestas.Where(x => x.Mod == m.Id).Select(x => x.Inst).Distinct().Select(Datos.Inst).Where(i => i != null).Select(i => i!).ToList();
        RestaurarMod(m);
        var hecho = DeLaWeb(c, new Protocolo.Pedido(url, m.Nombre), insts, true, estado, m.Anim);
        // The old copy goes once nothing of it is left in the game.
        if (!Datos.Inv.Puestas.Any(x => x.Mod == m.Id) && Directory.Exists(Datos.CarpetaMod(m))) Directory.Delete(Datos.CarpetaMod(m), true);
        return hecho;
    }

    /// <summary>Baja el pack de la web, lo guarda en tu biblioteca y lo instala en cada instalación.</summary>
    public static string DeLaWeb(Cuenta c, Protocolo.Pedido p, List<Instalacion> insts, bool copia, Action<string> estado, string? anim)
    {
        var zip = c.BajarPack(p, Path.Combine(Datos.Carpeta, "tmp"), estado, anim);
        try
        {
            Progreso.SiCancelo();
            var a = Biblioteca.Analizar([zip], estado);
            if (a.Hecho != null) return a.Hecho;
            var m = Biblioteca.Guardar(a, p.N ?? a.Nombre);
            m.Url = p.U;
            var pack = Ordenar.PackAnimaciones(insts);
            if (anim != null || m.Agarre != null) m.Anim = anim ?? pack ?? "juego";
            Datos.GuardarMod(m);
            var hechos = insts.Select(i => Instalar(m, i, copia, estado)).Where(h => h != "").ToList();
            if (m.Agarre != null && insts.Any(i => i.EsFiveM)) hechos.Add(Ordenar.Uso(m.Anim!, pack));
            return hechos.Count > 0 ? string.Join("\n", hechos) : $"Guardé \"{m.Nombre}\" en tu biblioteca.";
        }
        finally { try { File.Delete(zip); } catch (IOException) { } }
    }

    /// <summary>Qué identifica un pack de animaciones armado para unas armas: el pack y sus armas.</summary>
    public static string FirmaPack(string pack, IEnumerable<string> armas) => pack + ":" + string.Join(",", armas.OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>El pack de animaciones que le toca bajar a ese FiveM por sus armas de empuñadura vertical, o null si ninguno.</summary>
    public static string? PackPendiente(Instalacion inst, string? elegido)
    {
        if (!inst.EsFiveM) return null;
        var armas = Ordenar.ArmasVertical(inst);
        if (armas.Count == 0) return null;
        var pack = elegido ?? Ordenar.PackAnimaciones([inst]);
        return pack == null || inst.PackJugador == FirmaPack(pack, armas) ? null : pack;
    }

    /// <summary>Baja tu pack de animaciones con el agarre de tus armas y cambia el que tenías en ese FiveM.</summary>
    public static string PackJugador(Cuenta c, Instalacion inst, Action<string> estado, string pack)
    {
        var armas = Ordenar.ArmasVertical(inst);
        var zip = c.BajarPack(new Protocolo.Pedido("/descargas/anim?armas=" + Uri.EscapeDataString(string.Join(",", armas))), Path.Combine(Datos.Carpeta, "tmp"), estado, pack);
        try
        {
            Progreso.SiCancelo();
            var a = Biblioteca.Analizar([zip], estado);
            if (a.Hecho != null) return a.Hecho;
            // The pack this FiveM had from the app goes first, so the new one doesn't stack on it.
            foreach (var viejo in Datos.Mods().Where(x => x.Url?.StartsWith("/descargas/anim") == true && Datos.Inv.Puestas.Any(p => p.Mod == x.Id && p.Inst == inst.Id)))
                RestaurarMod(viejo, inst);
            var m = Biblioteca.Guardar(a, "Tu pack de animaciones");
            m.Url = "/descargas/anim";
            m.Anim = pack;
            Datos.GuardarMod(m);
            var hecho = Instalar(m, inst, true, estado, false);
            inst.PackJugador = FirmaPack(pack, armas);
            Datos.Guardar();
            return hecho;
        }
        finally { try { File.Delete(zip); } catch (IOException) { } }
    }

    /// <summary>Se venció tu premium: saca del juego los mods premium (quedan en tu biblioteca). Devuelve sus nombres.</summary>
    public static List<string> RetirarPremium(Action<string> estado)
    {
        var hechos = new List<string>();
        foreach (var m in Datos.Mods().Where(m => m.Premium && Datos.Inv.Puestas.Any(p => p.Mod == m.Id)))
        {
            estado($"Sacando {m.Nombre}…");
            RestaurarMod(m);
            hechos.Add(m.Nombre);
        }
        return hechos;
    }
}
