/*
 * Opens, reads, edits and builds RPF archives through CodeWalker, and maintains a skin DLC package
 * whose setup2.xml and content.xml share one device name. Abrir scans an archive and can retry
 * once after Claves.Asegurar. AbrirParaEscribir adds the path check in Permitido, clears read-only
 * and loads write keys. Inner paths are backslash-separated and relative to the root archive, and
 * Carpeta, Buscar and Archivos walk nested .rpf entries as folders. After Poner or Sacar edits,
 * ArreglarLargo reconciles the file length on disk.
 */
using CodeWalker.GameFiles;
using System.Text;
using System.Text.RegularExpressions;

namespace NorroVex;

public static class Rpf
{
    /// <summary>
    /// A fresh RpfFile is scanned on each pass, and any exception or error callback counts as
    /// failure. The first failure calls Claves.Asegurar and retries only if keys were not already
    /// loaded. Otherwise it throws an Aviso carrying the first error in Data["detalle"].
    /// </summary>
    public static RpfFile Abrir(string ruta)
    {
        for (int intento = 0; ; intento++)
        {
            var r = new RpfFile(ruta, Path.GetFileName(ruta));
            var errores = new List<string>();
            // The ??= keeps an exception already recorded by the scan rather than the later thrown
            // one.
            try { r.ScanStructure(null, e => errores.Add(e)); }
            catch (Exception e) { r.LastException ??= e; }
            if (r.LastException == null && errores.Count == 0) return r;
            if (intento == 0 && !Claves.Listas) Claves.Asegurar();
            else throw new Aviso("No pude leer " + Path.GetFileName(ruta) + ": no parece un .rpf de GTA V sano.") { Data = { ["detalle"] = r.LastException?.ToString() ?? errores.FirstOrDefault() } };
        }
    }

    /// <summary>
    /// Clears ReadOnly only when the file exists and has it; any failure is swallowed, so callers
    /// cannot rely on the flag being gone.
    /// </summary>
    public static void Libre(string ruta)
    {
        try { if (File.Exists(ruta) && (File.GetAttributes(ruta) & FileAttributes.ReadOnly) != 0) File.SetAttributes(ruta, File.GetAttributes(ruta) & ~FileAttributes.ReadOnly); }
        catch (Exception) { }
    }

    /// <summary>
    /// Read-only is cleared before overwriting and again afterwards, since the copy can inherit the
    /// source's flag.
    /// </summary>
    public static void Copiar(string origen, string destino) { Libre(destino); File.Copy(origen, destino, true); Libre(destino); }

    public static void Marcar(string ruta)
    {
        try
        {
            // Only files named Skin.rpf (any case) are handled; if opening fails, the catch leaves
            // the attribute as it was.
            if (!File.Exists(ruta) || !Path.GetFileName(ruta).Equals("Skin.rpf", StringComparison.OrdinalIgnoreCase)) return;
            // Skin.rpf is marked read-only only while it holds a handling_daltavo_*.meta file.
            // Otherwise it is unlocked again.
            bool conManejo = Archivos(Abrir(ruta)).Keys.Any(k => { var x = k.Split('\\', '/'); var n = x[^1]; return n.StartsWith("handling_daltavo_", StringComparison.Ordinal) && n.EndsWith(".meta", StringComparison.Ordinal); });
            var a = File.GetAttributes(ruta);
            if (conManejo) File.SetAttributes(ruta, a | FileAttributes.ReadOnly);
            else Libre(ruta);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Permitido runs before Libre, so a rejected path is never modified. NG encryption anywhere in
    /// the nested tree triggers Claves.ParaEscribir.
    /// </summary>
    public static RpfFile AbrirParaEscribir(string ruta)
    {
        Permitido(ruta); Libre(ruta);
        var r = Abrir(ruta);
        if (Todos(r).Any(x => x.Encryption == RpfEncryption.NG)) Claves.ParaEscribir();
        return r;
    }

    /// <summary>
    /// Pre-order walk: the archive itself, then each child with its descendants; null Children
    /// counts as none.
    /// </summary>
    public static IEnumerable<RpfFile> Todos(RpfFile r) => new[] { r }.Concat((r.Children ?? new()).SelectMany(Todos));

    /// <summary>
    /// Strips the root path and one separator; for example, root "a\b.rpf" and entry
    /// "a\b.rpf\x64\c.ytd" give "x64\c.ytd".
    /// </summary>
    public static string Rel(RpfFile raiz, RpfEntry e) => e.Path.Substring(raiz.Path.Length + 1);

    /// <summary>
    /// Entries that are themselves nested archives are excluded, so only leaf files remain.
    /// </summary>
    static bool EsArchivo(RpfFileEntry e) => e.File.FindChildArchive(e) == null;

    public static Dictionary<string, RpfFileEntry> Archivos(RpfFile raiz) =>
        Todos(raiz).SelectMany(r => r.AllEntries).OfType<RpfFileEntry>().Where(EsArchivo)
            .GroupBy(e => Rel(raiz, e)).ToDictionary(g => g.Key, g => g.First());

    /// <summary>
    /// Resource entries are read raw from disk and decrypted with AES or NG per their archive.
    /// AddResourceHeader then rebuilds the header from the entry. Other entries go through
    /// ExtractFile, and a null result becomes an Aviso.
    /// </summary>
    public static byte[] Leer(RpfFileEntry e)
    {
        if (e is RpfResourceFileEntry re && re.FileSize > 16)    // YTD/YBN/YSC/…: 16 bytes de cabecera adentro
        {
            byte[] d;
            using (var br = new BinaryReader(File.OpenRead(re.File.GetPhysicalFilePath())))
            {
                // Offsets are in 512-byte blocks; for example, StartPos 0 and FileOffset 3 give
                // position 1536 + 16 = 1552.
                br.BaseStream.Position = re.File.StartPos + re.FileOffset * 512L + 16;
                d = br.ReadBytes((int)re.FileSize - 16);
            }
            if (re.IsEncrypted) d = re.File.IsAESEncrypted ? GTACrypto.DecryptAES(d) : GTACrypto.DecryptNG(d, re.Name, re.FileSize);
            return ResourceBuilder.AddResourceHeader(re, d);
        }
        return e.File.ExtractFile(e) ?? throw new Aviso("No pude leer " + e.Name + " dentro del .rpf.");
    }

    /// <summary>
    /// Walks every segment but the last (the file name) in lowercase. A subdirectory is tried
    /// first, then a file entry that is a nested archive, whose Root continues the walk. For
    /// "content\skin.rpf\x64\a.ytd" it passes content, skin.rpf and x64. A missing segment returns
    /// null unless crear is set. A missing .rpf segment throws, and any other is created with its
    /// original casing.
    /// </summary>
    public static RpfDirectoryEntry Carpeta(RpfFile raiz, string interna, bool crear)
    {
        var partes = interna.Split('\\');
        var d = raiz.Root;
        for (int i = 0; i < partes.Length - 1; i++)
        {
            var p = partes[i].ToLowerInvariant();
            if (d.Directories.FirstOrDefault(x => x.NameLower == p) is { } sub) { d = sub; continue; }
            if (d.Files.FirstOrDefault(x => x.NameLower == p) is { } entrada && entrada.File.FindChildArchive(entrada) is { } niño) { d = niño.Root; continue; }
            if (!crear) return null;
            if (p.EndsWith(".rpf")) throw new Aviso("Este mod va dentro de \"" + partes[i] + "\", que tu .rpf no tiene.");
            d = RpfFile.CreateDirectory(d, partes[i]);
        }
        return d;
    }

    /// <summary>
    /// Never creates folders; returns null when a folder or the file is missing, matching names in
    /// lowercase.
    /// </summary>
    public static RpfFileEntry Buscar(RpfFile raiz, string interna)
    {
        var d = Carpeta(raiz, interna, false);
        var n = interna.Split('\\')[^1].ToLowerInvariant();
        return d?.Files.FirstOrDefault(f => f.NameLower == n);
    }

    /// <summary>
    /// Returns the previous contents, or null for a new entry, so the caller can restore them. The
    /// stored name keeps an existing entry's casing unless the new name ends in ".YTD", as
    /// NombreSkin produces. The data is cloned, so later changes to the caller's array do not reach
    /// the archive.
    /// </summary>
    public static byte[] Poner(RpfFile raiz, string interna, byte[] datos)
    {
        var d = Carpeta(raiz, interna, true);
        var partes = interna.Split('\\');
        var n = partes[^1];
        var vieja = d.Files.FirstOrDefault(f => f.NameLower == n.ToLowerInvariant());
        var guardado = vieja != null ? Leer(vieja) : null;
        var nombre = n.EndsWith(".YTD", StringComparison.Ordinal) ? n : vieja?.Name ?? n;
        RpfFile.CreateFile(d, nombre, (byte[])datos.Clone(), true);
        return guardado;
    }

    /// <summary>
    /// Missing entries are ignored.
    /// </summary>
    public static void Sacar(RpfFile raiz, string interna) { var f = Buscar(raiz, interna); if (f != null) RpfFile.DeleteEntry(f); }

    /// <summary>
    /// Compares the on-disk length with CodeWalker's recorded FileSize: a shorter file is extended
    /// with SetLength, and a longer one throws. Defragmenting happens only when every archive in
    /// the tree is OPEN.
    /// </summary>
    public static void ArreglarLargo(RpfFile raiz)
    {
        var real = new FileInfo(raiz.FilePath).Length;
        if (real < raiz.FileSize) using (var fs = File.Open(raiz.FilePath, System.IO.FileMode.Open, FileAccess.Write)) fs.SetLength(raiz.FileSize);
        else if (real > raiz.FileSize) throw new Aviso(Path.GetFileName(raiz.FilePath) + " quedó con un largo raro: restaura y vuelve a instalar.");
        if (Todos(raiz).All(x => x.Encryption == RpfEncryption.OPEN)) RpfFile.Defragment(raiz, null, true, true);
    }

    /// <summary>
    /// Under elevation the path must lie inside a non-FiveM installation that holds one of the
    /// three executables, or it throws at once. After that, any "mods" segment allows it. Without
    /// elevation, a FiveM installation's plugin folder also allows it. A direct-edit installation
    /// with AceptoDirecto set does too. Appending the separator keeps "X" from matching "X2\...".
    /// </summary>
    public static void Permitido(string ruta)
    {
        var full = Path.GetFullPath(ruta);
        if (Instalador.Elevado && !Datos.Config.Instalaciones.Any(i => !i.EsFiveM && full.StartsWith(Path.GetFullPath(i.Ruta).TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && (File.Exists(Path.Combine(i.Ruta, "GTA5.exe")) || File.Exists(Path.Combine(i.Ruta, "PlayGTAV.exe")) || File.Exists(Path.Combine(i.Ruta, "gta5_enhanced.exe"))))) throw new Aviso("Con permiso de administrador la app solo escribe dentro de tu GTA V (" + ruta + ").");
        if (full.Split('\\', '/').Any(p => p.Equals("mods", StringComparison.OrdinalIgnoreCase))) return;
        if (!Instalador.Elevado && Datos.Config.Instalaciones.Any(i => i.EsFiveM && full.StartsWith(Path.GetFullPath(Plugins.Carpeta(i)).TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return;
        if (Datos.Config.Instalaciones.Any(i => !i.EsFiveM && i.Directo && i.AceptoDirecto.HasValue && full.StartsWith(Path.GetFullPath(i.Ruta).TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return;
        throw new Aviso("Por seguridad la app solo cambia archivos dentro de una carpeta \"mods\" o de un GTA V con \"Editar el juego directamente\" activado (" + ruta + ").");
    }

    /// <summary>
    /// Requires bytes plus 500 MiB; for example, 2e9 bytes needs 2,524,288,000 free. The folder is
    /// created first so its drive can be resolved.
    /// </summary>
    public static void Espacio(long bytes, string carpeta)
    {
        Directory.CreateDirectory(carpeta);
        var disco = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta)));
        if (disco.AvailableFreeSpace < bytes + 500 * 1024 * 1024L) throw new Aviso($"No hay espacio: para la copia de seguridad hacen falta {bytes / 1e9:0.0} GB libres en {disco.Name} y hay {disco.AvailableFreeSpace / 1e9:0.0} GB. Libera espacio y vuelve a intentar: no se tocó nada.");
    }

    /// <summary>
    /// SHA-256 of the whole file as uppercase hex.
    /// </summary>
    public static string Hash(string f) { using var s = File.OpenRead(f); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)); }

    /// <summary>
    /// Loads an embedded resource by exact manifest name; a missing name fails at s! instead of
    /// returning null.
    /// </summary>
    static byte[] Recurso(string n)
    {
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(n);
        var m = new System.IO.MemoryStream(); s!.CopyTo(m); return m.ToArray();
    }

    public static Dictionary<string, string> Nombres() => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(Recurso("nombres.json"));

    static HashSet<string> vehiculos;
    /// <summary>
    /// Built once and cached, one entry per non-empty trimmed line; lookups are case-sensitive.
    /// </summary>
    public static HashSet<string> Vehiculos() => vehiculos ??= Encoding.UTF8.GetString(Recurso("vehiculos.txt")).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
    public static byte[] Plugin(string n) => Recurso(n);
    /// <summary>
    /// Lowercases the name, and a name containing '^' and ending in .ytd gets ".YTD"; for example,
    /// "Adder^Skin.YTD" becomes "adder^skin.YTD".
    /// </summary>
    public static string NombreSkin(string n) { n = n.ToLowerInvariant(); return n.Contains('^') && n.EndsWith(".ytd") ? n[..^4] + ".YTD" : n; }

    /// <summary>
    /// Carpeta lowercases segments, so this path also finds the "SKin.rpf" and "SKin_final.rpf"
    /// that CrearSkin creates.
    /// </summary>
    public const string SkinFinal = @"content\skin.rpf\x64\skin_final.rpf";

    /// <summary>
    /// Replaces any existing file with a new OPEN archive; '/' becomes '\', empty segments are
    /// dropped, and intermediate folders are reused by lowercase name or created.
    /// </summary>
    public static void Construir(string ruta, IEnumerable<(string adentro, byte[] datos)> archivos)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ruta));
        Libre(ruta); if (File.Exists(ruta)) File.Delete(ruta);
        var r = RpfFile.CreateNew(Path.GetDirectoryName(ruta), Path.GetFileName(ruta), RpfEncryption.OPEN);
        foreach (var (adentro, datos) in archivos)
        {
            var d = r.Root;
            var p = adentro.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < p.Length - 1; i++)
                d = d.Directories.FirstOrDefault(x => x.NameLower == p[i].ToLowerInvariant()) ?? RpfFile.CreateDirectory(d, p[i]);
            RpfFile.CreateFile(d, p[^1], (byte[])datos.Clone(), true);
        }
    }

    /// <summary>
    /// When dlc is not "skin", the template gets new name and displayName, a fresh GUID in place of
    /// its fixed one, and a dlcpacks\&lt;dlc&gt; path. Both inner XML files get one shared new
    /// device name in place of "mod_template", and an empty x64\SKin_final.rpf is added.
    /// </summary>
    public static void CrearSkin(string ruta, string dlc = "skin")
    {
        Permitido(ruta);
        string xml = Encoding.UTF8.GetString(Recurso("skin_assembly.xml"));
        if (dlc != "skin") xml = xml.Replace("<name>SKin</name>", "<name>NorroVex</name>").Replace("<displayName>SKin</displayName>", "<displayName>NorroVex</displayName>").Replace("{5002C7EC-4476-46A0-B5A7-6FF7F9F06825}", "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}").Replace(@"dlcpacks\skin\dlc.rpf", @"dlcpacks\" + dlc + @"\dlc.rpf");
        Directory.CreateDirectory(Path.GetDirectoryName(ruta));
        var r = RpfFile.CreateNew(Path.GetDirectoryName(ruta), Path.GetFileName(ruta), RpfEncryption.OPEN);
        RpfFile.CreateFile(r.Root, "assembly.xml", Encoding.UTF8.GetBytes(xml), true);
        var dir = RpfFile.CreateDirectory(r.Root, "content");
        var h = RpfFile.CreateNew(dir, "SKin.rpf", RpfEncryption.OPEN);
        string dev = DispositivoNuevo();
        RpfFile.CreateFile(h.Root, "content.xml", Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Recurso("skin_content.xml")).Replace("mod_template", dev)), true);
        RpfFile.CreateFile(h.Root, "setup2.xml", Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Recurso("skin_setup2.xml")).Replace("mod_template", dev)), true);
        RpfFile.CreateNew(RpfFile.CreateDirectory(h.Root, "x64"), "SKin_final.rpf", RpfEncryption.OPEN);
    }

    /// <summary>
    /// "daltavo_" plus the first 10 hex characters of a new GUID.
    /// </summary>
    static string DispositivoNuevo() => "daltavo_" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Acts only on packages whose setup2.xml and content.xml exist and whose device is still
    /// "mod_template". It writes a fresh device name into both files and returns true only after
    /// rewriting them.
    /// </summary>
    public static bool DispositivoPropio(RpfFile skin)
    {
        var m = Buscar(skin, @"content\skin.rpf\setup2.xml"); if (m == null) return false;
        var cfg = Buscar(skin, @"content\skin.rpf\content.xml"); if (cfg == null || Dispositivo(skin) != "mod_template") return false;
        var nuevo = DispositivoNuevo();
        var setup = Regex.Replace(Texto(m), @"<deviceName>\s*mod_template\s*</deviceName>", "<deviceName>" + nuevo + "</deviceName>");
        var con = Texto(cfg).Replace("mod_template:/", nuevo + ":/");
        string Texto(RpfFileEntry f) => Encoding.UTF8.GetString(Leer(f));
        Poner(skin, @"content\skin.rpf\setup2.xml", Encoding.UTF8.GetBytes(setup));
        Poner(skin, @"content\skin.rpf\content.xml", Encoding.UTF8.GetBytes(con));
        return true;
    }

    /// <summary>
    /// Either check is case-insensitive: the text of content.xml, or any file name under
    /// content\skin.rpf.
    /// </summary>
    public static bool DaltavoViejo(RpfFile skin)
    {
        // Old packages still carry the template device but contain daltavo content or files.
        if (Dispositivo(skin) != "mod_template") return false;
        if (Buscar(skin, @"content\skin.rpf\setup2.xml") == null) return false;
        var cfg = Buscar(skin, @"content\skin.rpf\content.xml");
        if (cfg != null && Encoding.UTF8.GetString(Leer(cfg)).Contains("daltavo", StringComparison.OrdinalIgnoreCase)) return true;
        return Archivos(skin).Keys.Any(k => k.StartsWith(@"content\skin.rpf\", StringComparison.OrdinalIgnoreCase) && k.Split('\\')[^1].Contains("daltavo", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Takes the first deviceName in setup2.xml; a missing file or no match yields "mod_template",
    /// so callers treat it as the template.
    /// </summary>
    public static string Dispositivo(RpfFile skin)
    {
        var m = Buscar(skin, @"content\skin.rpf\setup2.xml");
        var n = m == null ? null : Regex.Match(Encoding.UTF8.GetString(Leer(m)), @"<deviceName>\s*([^<\s]+)\s*</deviceName>");
        return n?.Success == true ? n.Groups[1].Value : "mod_template";
    }

    /// <summary>
    /// Any failure to open or read the file yields false.
    /// </summary>
    public static bool DeDaltavo(string ruta)
    {
        try { return File.Exists(ruta) && Dispositivo(Abrir(ruta)).StartsWith("daltavo_", StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Items are keyed "device:/nombre". Adding inserts the Item before every "&lt;/dataFiles&gt;".
    /// Removing deletes the Item from its filename to the nearest "&lt;/Item&gt;". When nothing
    /// changes, content.xml is not rewritten.
    /// </summary>
    public static void EntradaMeta(RpfFile skin, string nombre, string tipo, bool poner)
    {
        var cfg = Buscar(skin, @"content\skin.rpf\content.xml"); if (cfg == null) return;
        var txt = Encoding.UTF8.GetString(Leer(cfg));
        var item = Dispositivo(skin) + ":/" + nombre;
        bool yaEsta = txt.Contains(item, StringComparison.OrdinalIgnoreCase);
        if (poner && !yaEsta)
            txt = txt.Replace("</dataFiles>", $"    <Item>\n            <filename>{item}</filename>\n            <fileType>{tipo}</fileType>\n        </Item>\n    </dataFiles>");
        else if (!poner && yaEsta) txt = Regex.Replace(txt, @"\s*<Item>\s*<filename>" + Regex.Escape(item) + @"</filename>.*?</Item>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        else return;
        Poner(skin, @"content\skin.rpf\content.xml", Encoding.UTF8.GetBytes(txt));
    }
}
