namespace NorroVex.Tests;

/// <summary>A stand-in GTA V folder laid out with the archive library: GTA5.exe, update\ and small unencrypted archives.</summary>
static class Juego
{
    /// <summary>The archive's bytes, built with Rpf.Construir, to nest inside another archive.</summary>
    static byte[] Rpf(string tmp, params (string adentro, byte[] datos)[] archivos)
    {
        NorroVex.Rpf.Construir(tmp, archivos);
        var b = File.ReadAllBytes(tmp);
        File.Delete(tmp);
        return b;
    }

    public static string Gta(string raiz, Func<uint, int, byte, byte[]> recurso)
    {
        var gta = Path.Combine(raiz, "GTA V");
        Directory.CreateDirectory(Path.Combine(gta, "update"));
        File.WriteAllText(Path.Combine(gta, "GTA5.exe"), "stand-in");
        var tmp = Path.Combine(raiz, "nested.rpf");
        NorroVex.Rpf.Construir(Path.Combine(gta, "x64e.rpf"), [(@"models\cdimages\weapons.rpf", Rpf(tmp,
            ("w_pi_pistol.ydr", recurso(165, 64, 1)), ("w_pi_pistol.ytd", recurso(13, 64, 2)), ("w_pi_combatpistol.ydr", recurso(165, 64, 3))))]);
        NorroVex.Rpf.Construir(Path.Combine(gta, "update", "update.rpf"), [(@"x64\models\cdimages\weapons.rpf", Rpf(tmp,
            ("w_pi_pistol.ydr", recurso(165, 80, 4)))), (@"x64\data\notas.txt", [1, 2])]);
        NorroVex.Rpf.Construir(Path.Combine(gta, "update", "x64", "dlcpacks", "mpbeach", "dlc.rpf"),
            [(@"x64\models\cdimages\mpbeach_male.rpf\mp_m_freemode_01\jbib_000_u.ydd", recurso(165, 64, 5))]);
        // The app's own mods folder mirrors game archives: the index must not count it.
        NorroVex.Rpf.Construir(Path.Combine(gta, "mods", "x64w.rpf"), [(@"models\cdimages\weapons.rpf\w_pi_pistol.ydr", recurso(165, 90, 6))]);
        return gta;
    }

    /// <summary>A stand-in FiveM.app folder: citizen\, mods\, plugins\.</summary>
    public static string FiveM(string raiz)
    {
        var f = Path.Combine(raiz, "FiveM.app");
        foreach (var d in new[] { "citizen", "mods", "plugins" }) Directory.CreateDirectory(Path.Combine(f, d));
        return f;
    }
}
