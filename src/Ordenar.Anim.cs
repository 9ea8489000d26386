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
            ajeno |= AnimacionesAjenas(inst);
        }
        return ajeno ? null : "juego";
    }

    /// <summary>¿Hay en la carpeta mods animaciones que no puso la app? (un paquete de animaciones, o sueltas en un Skin.rpf)</summary>
    static bool AnimacionesAjenas(Instalacion inst)
    {
        var l = Leer(inst);
        return l.Paquetes.Any(p => p.Animaciones && p.Puesta == null) || l.Cosas.Any(c => c.Puesta == null && EsAnimacion(c.Interna));
    }

    /// <summary>Los paquetes de animaciones que tienes en la carpeta mods de ese FiveM (los que no puso la app), por su nombre.</summary>
    public static IEnumerable<string> AnimacionesDe(Instalacion inst) =>
        Leer(inst).Paquetes.Where(p => p.Animaciones && p.Puesta == null).Select(p => Path.GetFileNameWithoutExtension(p.Rpf));

    /// <summary>Las armas con empuñadura vertical que la app puso en esa instalación y usan el agarre: sus modelos, ordenados.</summary>
    public static List<string> ArmasVertical(Instalacion inst)
    {
        var puestos = Datos.Inv.Puestas.Where(p => p.Inst == inst.Id).Select(p => p.Mod).ToHashSet();
        return Datos.Mods().Where(m => puestos.Contains(m.Id) && m.Anim != "sin" && m.Agarre != null)
            .SelectMany(m => m.Agarre!.Select(a => a.Modelo)).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Una línea: para qué animaciones va hecho el agarre (d: "sin", "juego" o el código de un pack) y si coincide con
    /// el pack que tienes (pack; null si no es de NorroVex).
    /// </summary>
    public static string Uso(string d, string? pack)
    {
        if (d == "sin") return "Va sin agarre: la mano queda como en el juego.";
        var para = "El agarre de la empuñadura va hecho para " + NombrePack(d);
        if (pack == null) return para + ", pero tienes un pack que no es de NorroVex: la mano puede no quedar perfecta.";
        if (d == pack) return para + ", que es lo que tienes: la mano agarra bien la empuñadura.";
        return para + ", y tú tienes " + NombrePack(pack) + ": para que la mano agarre bien, " + (d == "juego" ? "quita " + NombrePack(pack) : "instala " + NombrePack(d)) + ".";
    }

    static string NombrePack(string codigo) => codigo switch
    {
        "kwtr" => "el pack Táctico",
        "npc" => "el NPC Cover",
        "kwtr_npc" => "el Táctico + NPC Cover",
        "juego" => "las animaciones del juego",
        _ => "las animaciones que armaste en la web"
    };
}
