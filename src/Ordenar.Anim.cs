using CodeWalker.GameFiles;

namespace NorroVex;

/// <summary>Lo que hay en la carpeta mods de cada FiveM: choques, cosas apartadas y packs de animaciones.</summary>
public static partial class Ordenar
{
    /// <summary>Los metas que cambian cómo se mueven las armas; junto con los .ycd hacen un pack de animaciones.</summary>
    static readonly string[] MetasDeAnimacion = ["weaponanimations.meta", "clip_sets.meta"];

    static bool EsAnimacion(string interna)
    {
        var n = interna.Split('\\')[^1];
        return n.EndsWith(".ycd", StringComparison.OrdinalIgnoreCase) || MetasDeAnimacion.Contains(n, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tu pack de animaciones: el código del pack de NorroVex que la app puso ("kwtr", "npc", "kwtr_npc" u otro
    /// armado en la web), null si tienes uno que no es de NorroVex, o "juego" si no hay ninguno.
    /// Sin instalaciones mira todos tus FiveM.
    /// </summary>
    public static string? PackAnimaciones(IEnumerable<Instalacion>? insts)
    {
        var ajeno = false;
        List<Mod>? mods = null;
        foreach (var inst in (insts ?? Datos.Config.Instalaciones).Where(i => i.EsFiveM))
        {
            var puestas = Datos.Inv.Puestas.Where(p => p.Inst == inst.Id).ToList();
            // A NorroVex pack is a library mod with an Anim code, placed here, that brings animations.
            var mio = (mods ??= Datos.Mods()).FirstOrDefault(m => m.Anim != null && puestas.Any(p => p.Mod == m.Id) && m.Piezas.Any(p => EsAnimacion(p.Interna)));
            if (mio != null) return mio.Anim;
            ajeno |= AnimacionesAjenas(inst, puestas);
        }
        return ajeno ? null : "juego";
    }

    /// <summary>¿Hay en la carpeta mods animaciones que no puso la app?</summary>
    static bool AnimacionesAjenas(Instalacion inst, List<Puesta> puestas)
    {
        var mods = Path.Combine(inst.Ruta, "mods");
        if (!Directory.Exists(mods)) return false;
        foreach (var f in Directory.GetFiles(mods, "*.rpf"))
        {
            Dictionary<string, RpfFileEntry> adentro;
            // An archive that can't be read (in use by FiveM, or broken) tells nothing about animations.
            try { adentro = Rpf.Archivos(Rpf.Abrir(f)); }
            catch (Aviso) { continue; }
            if (adentro.Keys.Any(k => EsAnimacion(k) && !puestas.Any(p => p.Ruta.Equals(f, StringComparison.OrdinalIgnoreCase) && (p.Interna == "" || p.Interna.Equals(k, StringComparison.OrdinalIgnoreCase))))) return true;
        }
        return false;
    }
}
