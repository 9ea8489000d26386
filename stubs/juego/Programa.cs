// Stand-in: fake game folders for trying NorroVex here (the real GTA V and FiveM can't be had).
// Lays out a small GTA V folder and a FiveM.app folder pointing at it. The archives are unencrypted (OPEN)
// RPF7 files made by the CodeWalker stand-in; the models and textures in them are made-up RSC7 resources
// (a real header, then deterministic filler bytes), so nothing here can be drawn or played. The GTA V is
// registered as its installer does, in the current user's list of installed programs (Mono keeps it under HOME).
// Uso: NorroVexJuego.exe <carpeta>   (se crea si no existe; lo que ya estaba se reescribe)
using System.Text;
using CodeWalker.GameFiles;

namespace NorroVexJuego;

public static class Programa
{
    const string Pack = "mpbeach";

    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("Uso: NorroVexJuego.exe <carpeta>"); return 2; }
        var raiz = Path.GetFullPath(args[0]);
        var gta = Path.Combine(raiz, "GTA V");
        var fivem = Path.Combine(raiz, "FiveM.app");

        // The program takes a folder for GTA V by its GTA5.exe; ValidarGta also wants the "update" folder.
        var update = Path.Combine(gta, "update");
        var pack = Path.Combine(update, "x64", "dlcpacks", Pack);
        Directory.CreateDirectory(pack);
        File.WriteAllText(Path.Combine(gta, "GTA5.exe"), "Stand-in for GTA5.exe: not the game, it does not run.\n");

        // x64e.rpf: the base game's weapons, and the adder where the game keeps its cars.
        var x64e = RpfFile.CreateNew(gta, "x64e.rpf", RpfEncryption.OPEN);
        Recursos(Anidado(x64e.Root, @"models\cdimages\weapons.rpf"), 1, "w_pi_pistol.ydr", "w_pi_pistol.ytd",
            "w_pi_combatpistol.ydr", "w_pi_combatpistol.ytd", "w_sb_smg.ydr", "w_sb_smg.ytd", "w_ar_carbinerifle.ydr");
        Recursos(Anidado(x64e.Root, @"levels\gta5\vehicles.rpf"), 1, "adder.yft", "adder_hi.yft", "adder.ytd");

        // update\update.rpf: a patched pistol (other bytes than x64e's) and the list of DLC packs.
        var upd = RpfFile.CreateNew(update, "update.rpf", RpfEncryption.OPEN);
        Recursos(Anidado(upd.Root, @"x64\models\cdimages\weapons.rpf"), 2, "w_pi_pistol.ydr");
        Texto(Carpeta(upd.Root, @"common\data"), "dlclist.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!-- Stand-in: not the game's file. -->\n<SMandatoryPacksData>\n"
            + "  <Paths>\n    <Item>dlcpacks:/mpBeach/</Item>\n  </Paths>\n</SMandatoryPacksData>\n");

        // update\x64\dlcpacks\mpbeach\dlc.rpf: the pack's setup and a piece of clothing in its own archive.
        var dlc = RpfFile.CreateNew(pack, "dlc.rpf", RpfEncryption.OPEN);
        Texto(dlc.Root, "setup2.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!-- Stand-in: not the game's file. -->\n"
            + "<SSetupData>\n  <deviceName>dlc_mpBeach</deviceName>\n  <datFile>content.xml</datFile>\n  <nameHash>mpBeach</nameHash>\n</SSetupData>\n");
        Texto(dlc.Root, "content.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!-- Stand-in: not the game's file. -->\n"
            + "<CDataFileMgr__ContentsOfDataFileXml>\n  <dataFiles />\n</CDataFileMgr__ContentsOfDataFileXml>\n");
        var ropa = Anidado(dlc.Root, @"x64\models\cdimages\mpbeach_male.rpf");
        Recursos(Carpeta(ropa, "mp_m_freemode_01"), 3, "jbib_000_u.ydd", "jbib_diff_000_a_uni.ytd");

        // FiveM.app: citizen and data are what ValidarFiveM asks for; CitizenFX.ini's IVPath names the game.
        foreach (var d in new[] { "citizen", "mods", "plugins", "data" }) Directory.CreateDirectory(Path.Combine(fivem, d));
        File.WriteAllText(Path.Combine(fivem, "CitizenFX.ini"),
            "; Stand-in: fake FiveM settings for trying NorroVex here.\n[Game]\nIVPath=" + gta + "\n");

        // The entry its installer leaves in Windows' list of installed programs: the program finds the game by it.
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Grand Theft Auto V"))
        {
            k.SetValue("DisplayName", "Grand Theft Auto V");
            k.SetValue("InstallLocation", gta);
        }

        Console.WriteLine("GTA V:  " + gta);
        Console.WriteLine("FiveM:  " + fivem);
        return 0;
    }

    /// <summary>The folder at ruta ("a\b") under dir, made as needed.</summary>
    static RpfDirectoryEntry Carpeta(RpfDirectoryEntry dir, string ruta)
    {
        foreach (var parte in ruta.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            dir = RpfFile.CreateDirectory(dir, parte);
        return dir;
    }

    /// <summary>A new archive nested at ruta ("a\b\c.rpf") under dir; gives its root folder.</summary>
    static RpfDirectoryEntry Anidado(RpfDirectoryEntry dir, string ruta)
    {
        int i = ruta.LastIndexOf('\\');
        return RpfFile.CreateNew(Carpeta(dir, ruta.Substring(0, i + 1)), ruta.Substring(i + 1), RpfEncryption.OPEN).Root;
    }

    static void Texto(RpfDirectoryEntry dir, string nombre, string texto) =>
        RpfFile.CreateFile(dir, nombre, Encoding.UTF8.GetBytes(texto), true);

    static void Recursos(RpfDirectoryEntry dir, int semilla, params string[] nombres)
    {
        foreach (var n in nombres) RpfFile.CreateFile(dir, n, Recurso(n, semilla), true);
    }

    /// <summary>A made-up resource: "RSC7", version (13 for textures, 165 for models), system and graphics
    /// flags (the version's high and low 4 bits in their top bits, as in the game), then filler bytes that
    /// depend only on the name and seed.</summary>
    static byte[] Recurso(string nombre, int semilla)
    {
        uint version = nombre.EndsWith(".ytd") ? 13u : 165u, h = 2166136261u ^ (uint)semilla;
        foreach (var c in nombre) h = (h ^ c) * 16777619u;
        var d = new byte[16 + 256 + 8 * nombre.Length];
        Encoding.ASCII.GetBytes("RSC7").CopyTo(d, 0);
        BitConverter.GetBytes(version).CopyTo(d, 4);
        BitConverter.GetBytes((version >> 4 & 0xF) << 28 | 1u).CopyTo(d, 8);
        BitConverter.GetBytes((version & 0xF) << 28 | 1u).CopyTo(d, 12);
        for (int i = 16; i < d.Length; i++) d[i] = (byte)((h = h * 1103515245u + 12345u) >> 16);
        return d;
    }
}
