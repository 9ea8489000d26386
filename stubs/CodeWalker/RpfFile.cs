// Stand-in for the CodeWalker library (not to be had here): RPF7 archives for real, unencrypted (OPEN) only.
// Written from NorroVex's calls. Encrypted (NG/AES) archives are refused: their keys are not to be had here.
//
// Layout (little-endian): 16-byte header (magic "RPF7", entry count, names length, encryption), 16-byte
// entries, the names table, padded to 512; then each entry's data, 512-aligned and padded to 512.
// Every write rewrites the whole physical file compactly from the outermost archive's in-memory tree and
// then updates the same objects in place, so entries and folders the caller holds stay valid.
// Files are opened only for the length of one call: no handle stays open.

using System.IO.Compression;
using System.Text;

namespace CodeWalker.GameFiles;

public partial class RpfFile
{
    const uint Magic = 0x52504637;      // "7FPR" on disk
    const uint DirMark = 0x7FFFFF00;
    const uint ResourceBit = 0x800000;
    const uint Max24 = 0xFFFFFF;

    public RpfFile(string filePath, string name)
    {
        FilePath = filePath;
        Path = (name ?? "").ToLowerInvariant();
    }

    /// <summary>Lowercase; for a nested archive, the path of its entry.</summary>
    public string Path { get; private set; }
    /// <summary>The physical file on disk holding this archive (the outermost one's file).</summary>
    public string FilePath { get; private set; }
    /// <summary>The archive's size in bytes (for the root: the file's length after the last write).</summary>
    public long FileSize { get; private set; }
    /// <summary>Absolute offset of this archive inside the physical file (0 for the root).</summary>
    public long StartPos { get; private set; }
    public RpfEncryption Encryption { get; private set; }
    public bool IsAESEncrypted => Encryption == RpfEncryption.AES;
    public RpfDirectoryEntry Root { get; private set; }
    /// <summary>This archive's folders and files (root folder first), not those of nested archives.</summary>
    public List<RpfEntry> AllEntries { get; } = new();
    /// <summary>Archives nested directly in this one.</summary>
    public List<RpfFile> Children { get; } = new();
    public Exception? LastException { get; set; }

    /// <summary>The entry in the containing archive that holds this nested archive; null for the root.</summary>
    RpfBinaryFileEntry? parentEntry;
    RpfFile Outermost => parentEntry == null ? this : parentEntry.File.Outermost;

    public string GetPhysicalFilePath() => Outermost.FilePath;

    public RpfFile? FindChildArchive(RpfFileEntry entry) => (entry as RpfBinaryFileEntry)?.Child;

    // ---------------------------------------------------------------- reading

    /// <summary>Reads the table of contents, nested archives included. A failure (not an archive,
    /// truncated, encrypted) is reported to errorLog and kept in LastException.</summary>
    public void ScanStructure(Action<string>? status, Action<string> errorLog)
    {
        try
        {
            status?.Invoke("Scanning " + Path + "...");
            using var fs = OpenRead(FilePath);
            StartPos = 0; FileSize = fs.Length; parentEntry = null;
            Read(fs);
            LastException = null;
        }
        catch (Exception e)
        {
            LastException = e;
            errorLog?.Invoke(FilePath + ": " + e.Message);
        }
    }

    void Read(Stream fs)
    {
        if (FileSize < 16) throw Bad("too short to be an RPF7 archive");
        var head = ReadAt(fs, StartPos, 16);
        if (U32(head, 0) != Magic) throw Bad("not an RPF7 archive (bad magic)");
        uint count = U32(head, 4), namesLength = U32(head, 8);
        var enc = (RpfEncryption)U32(head, 12);
        if (enc is RpfEncryption.AES or RpfEncryption.NG)
            throw new NotSupportedException(Path + " is encrypted (" + enc + "): reading it needs the GTA V keys, which are not available in this build.");
        if (enc is not (RpfEncryption.OPEN or RpfEncryption.NONE)) throw Bad("unknown encryption 0x" + ((uint)enc).ToString("X8"));
        if (count == 0 || 16 + 16L * count + namesLength > FileSize) throw Bad("the table of contents is truncated");
        var toc = ReadAt(fs, StartPos + 16, 16L * count);
        var names = ReadAt(fs, StartPos + 16 + 16L * count, namesLength);

        var ents = new RpfEntry[count];
        var range = new Dictionary<RpfDirectoryEntry, (uint First, uint Count)>();
        for (int i = 0; i < count; i++)
        {
            int o = i * 16;
            uint nameOffset;
            if (U32(toc, o + 4) == DirMark)
            {
                var d = new RpfDirectoryEntry();
                ents[i] = d;
                nameOffset = U32(toc, o);
                range[d] = (U32(toc, o + 8), U32(toc, o + 12));
            }
            else
            {
                nameOffset = BitConverter.ToUInt16(toc, o);
                uint size = U24(toc, o + 2), off = U24(toc, o + 5), a = U32(toc, o + 8), b = U32(toc, o + 12);
                ents[i] = (off & ResourceBit) != 0
                    ? new RpfResourceFileEntry { FileSize = size, Offset = off & ~ResourceBit, SystemFlags = a, GraphicsFlags = b }
                    : new RpfBinaryFileEntry { CompressedSize = size, Offset = off, UncompressedSize = a, Encrypted = b != 0 };
            }
            ents[i].Name = Name(names, nameOffset);
            ents[i].NameLower = ents[i].Name.ToLowerInvariant();
            ents[i].File = this;
        }
        if (ents[0] is not RpfDirectoryEntry root) throw Bad("the first entry is not the root folder");

        // Breadth-first walk from the root; each entry may be reached once.
        root.Path = Path;
        var all = new List<RpfEntry> { root };
        var seen = new bool[count]; seen[0] = true;
        for (int k = 0; k < all.Count; k++)
        {
            if (all[k] is not RpfDirectoryEntry d) continue;
            var (first, n) = range[d];
            if (first + (ulong)n > count) throw Bad("a folder points outside the table of contents");
            for (uint j = first; j < first + n; j++)
            {
                if (seen[j]) throw Bad("an entry is listed twice");
                seen[j] = true;
                var e = ents[j];
                e.Parent = d; e.Path = d.Path + "\\" + e.NameLower;
                if (e is RpfDirectoryEntry sub) d.Directories.Add(sub); else d.Files.Add((RpfFileEntry)e);
                all.Add(e);
            }
        }

        Encryption = enc; Root = root;
        AllEntries.Clear(); AllEntries.AddRange(all);
        Children.Clear();
        foreach (var f in all.OfType<RpfFileEntry>())
        {
            long at = StartPos + f.Offset * 512L;
            if (f.StoredSize > 0 && f.Offset * 512L + f.StoredSize > FileSize) throw Bad(f.Path + " lies past the end of the archive");
            if (f is RpfResourceFileEntry r)
            {
                var h = r.FileSize >= 16 ? ReadAt(fs, at, 16) : null;
                r.Version = h != null && U32(h, 0) == ResourceBuilder.Magic
                    ? (int)U32(h, 4)
                    : (int)(((r.SystemFlags >> 28) & 0xF) << 4 | ((r.GraphicsFlags >> 28) & 0xF));
            }
            else if (f is RpfBinaryFileEntry b && b.NameLower.EndsWith(".rpf") && b.CompressedSize == 0 && b.UncompressedSize >= 16
                     && U32(ReadAt(fs, at, 4), 0) == Magic)
            {
                var child = new RpfFile(FilePath, b.Name) { Path = b.Path, StartPos = at, FileSize = b.UncompressedSize, parentEntry = b };
                child.Read(fs);
                b.Child = child;
                Children.Add(child);
            }
        }
    }

    /// <summary>The entry's content: for a binary entry the stored bytes, inflated if compressed; for a
    /// resource entry the whole standalone file (16-byte header + body). Null on failure.</summary>
    public byte[]? ExtractFile(RpfFileEntry entry)
    {
        try
        {
            byte[] stored;
            using (var fs = OpenRead(entry.File.GetPhysicalFilePath()))
                stored = ReadAt(fs, entry.File.StartPos + entry.Offset * 512L, entry.StoredSize);
            if (entry is not RpfBinaryFileEntry b) return stored;
            if (b.Encrypted) throw new NotSupportedException(b.Name + " is encrypted: the GTA V keys are not available in this build.");
            if (b.CompressedSize == 0) return stored;
            var result = new byte[b.UncompressedSize];
            using var z = new DeflateStream(new MemoryStream(stored), CompressionMode.Decompress);
            int got = 0, n;
            while (got < result.Length && (n = z.Read(result, got, result.Length - got)) > 0) got += n;
            if (got != result.Length) throw Bad(b.Name + " inflates to fewer bytes than recorded");
            return result;
        }
        catch (Exception e)
        {
            LastException = e;
            return null;
        }
    }

    // ---------------------------------------------------------------- writing (OPEN only, written at once)

    /// <summary>A new empty archive file folder\name on disk; its Root is usable at once.</summary>
    public static RpfFile CreateNew(string folder, string name, RpfEncryption encryption)
    {
        RequireOpen(encryption);
        var r = Empty(System.IO.Path.Combine(folder, name), name, null);
        Save(r);
        return r;
    }

    /// <summary>A new empty archive nested as an entry of dir (at any depth); its Root is usable at once.</summary>
    public static RpfFile CreateNew(RpfDirectoryEntry dir, string name, RpfEncryption encryption)
    {
        RequireOpen(encryption);
        CheckFree(dir, name);
        var e = New(new RpfBinaryFileEntry(), dir, name);
        var r = e.Child = Empty(dir.File.FilePath, name, e);
        Change(dir.File, () => dir.Files.Add(e), () => dir.Files.Remove(e));
        return r;
    }

    /// <summary>A new folder in parent (an existing folder of that name is returned as is).</summary>
    public static RpfDirectoryEntry CreateDirectory(RpfDirectoryEntry parent, string name)
    {
        var old = parent.Directories.FirstOrDefault(d => d.NameLower == name.ToLowerInvariant());
        if (old != null) return old;
        CheckFree(parent, name);
        var e = New(new RpfDirectoryEntry(), parent, name);
        Change(parent.File, () => parent.Directories.Add(e), () => parent.Directories.Remove(e));
        return e;
    }

    /// <summary>Adds data as dir\name: a resource entry if data starts with an RSC7 header and is longer
    /// than 16 bytes, else a binary entry, stored uncompressed. With overwrite, a file of the same name
    /// (any case) is replaced and the new entry takes the case of name.</summary>
    public static RpfFileEntry CreateFile(RpfDirectoryEntry dir, string name, byte[] data, bool overwrite)
    {
        string lower = name.ToLowerInvariant();
        int at = dir.Files.FindIndex(f => f.NameLower == lower);
        if (at < 0) CheckFree(dir, name);
        else if (!overwrite) throw new IOException(dir.Path + "\\" + lower + " already exists.");
        RpfFileEntry e;
        if (data.Length > 16 && U32(data, 0) == ResourceBuilder.Magic)
        {
            if (data.Length >= Max24) throw new NotSupportedException(name + " is too big for an RPF7 resource entry (" + data.Length + " bytes; the limit is 16 MB).");
            e = new RpfResourceFileEntry { FileSize = (uint)data.Length, Version = (int)U32(data, 4), SystemFlags = U32(data, 8), GraphicsFlags = U32(data, 12) };
        }
        else e = new RpfBinaryFileEntry { UncompressedSize = (uint)data.Length };
        e.Pending = data;
        New(e, dir, name);
        var old = at >= 0 ? dir.Files[at] : null;
        Change(dir.File, () => { if (old != null) dir.Files[at] = e; else dir.Files.Add(e); },
                         () => { if (old != null) dir.Files[at] = old; else dir.Files.Remove(e); });
        return e;
    }

    /// <summary>Removes a file, folder or nested archive and writes the archive at once.</summary>
    public static void DeleteEntry(RpfEntry entry)
    {
        var p = entry.Parent ?? throw new InvalidOperationException("An archive's root folder can't be deleted.");
        System.Collections.IList list = entry is RpfDirectoryEntry ? p.Directories : p.Files;
        int at = list.IndexOf(entry);
        if (at < 0) return;
        Change(entry.File, () => list.RemoveAt(at), () => list.Insert(at, entry));
    }

    /// <summary>Nothing to do: every write already leaves the file compact. The flags are ignored.</summary>
    public static void Defragment(RpfFile file, Action<string, float>? progress, bool a, bool b) { }

    // ---------------------------------------------------------------- helpers

    static RpfFile Empty(string filePath, string name, RpfBinaryFileEntry holder)
    {
        var r = new RpfFile(filePath, name) { Encryption = RpfEncryption.OPEN, parentEntry = holder };
        if (holder != null) r.Path = holder.Path;
        r.Root = new RpfDirectoryEntry { File = r, Path = r.Path };
        r.AllEntries.Add(r.Root);
        return r;
    }

    static T New<T>(T e, RpfDirectoryEntry dir, string name) where T : RpfEntry
    {
        e.Name = name; e.NameLower = name.ToLowerInvariant();
        e.Parent = dir; e.File = dir.File; e.Path = dir.Path + "\\" + e.NameLower;
        return e;
    }

    static void CheckFree(RpfDirectoryEntry dir, string name)
    {
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '\\', '/', '\0' }) >= 0) throw new ArgumentException("Bad entry name: \"" + name + "\".");
        string lower = name.ToLowerInvariant();
        if (dir.Directories.Any(d => d.NameLower == lower) || dir.Files.Any(f => f.NameLower == lower))
            throw new IOException(dir.Path + "\\" + lower + " already exists.");
    }

    static void RequireOpen(RpfEncryption encryption)
    {
        if (encryption != RpfEncryption.OPEN) throw new NotSupportedException("Only OPEN (unencrypted) archives can be created here, not " + encryption + ".");
    }

    /// <summary>Applies a change to the in-memory tree and writes the physical file; if writing fails,
    /// the change is undone and the error passed on.</summary>
    static void Change(RpfFile archive, Action apply, Action undo)
    {
        apply();
        try { Save(archive); }
        catch { undo(); throw; }
    }

    /// <summary>Rewrites the whole physical file from the outermost archive, then moves every object
    /// to its new place.</summary>
    static void Save(RpfFile any)
    {
        var root = any.Outermost;
        var commits = new List<Action>();
        byte[] image;
        using (var src = System.IO.File.Exists(root.FilePath) ? OpenRead(root.FilePath) : null)
            image = Serialize(root, src, commits);
        System.IO.File.WriteAllBytes(root.FilePath, image);
        foreach (var c in commits) c();
        root.FileSize = image.Length;
        Place(root, 0);
    }

    static void Place(RpfFile a, long start)
    {
        a.StartPos = start;
        foreach (var c in a.Children) Place(c, start + c.parentEntry.Offset * 512L);
    }

    /// <summary>The archive's bytes. Existing entries' stored bytes are read from src at their current
    /// places; the new places are applied only by the commits, after the file is written.</summary>
    static byte[] Serialize(RpfFile a, Stream src, List<Action> commits)
    {
        if (a.Encryption is not (RpfEncryption.OPEN or RpfEncryption.NONE))
            throw new NotSupportedException(a.Path + " is encrypted (" + a.Encryption + ") and can't be written here.");

        // Breadth-first: each folder's children are contiguous, sorted by lowercase name.
        var list = new List<RpfEntry> { a.Root };
        var range = new Dictionary<RpfDirectoryEntry, (int First, int Count)>();
        for (int k = 0; k < list.Count; k++)
        {
            if (list[k] is not RpfDirectoryEntry d) continue;
            var kids = d.Directories.Cast<RpfEntry>().Concat(d.Files).OrderBy(x => x.NameLower, StringComparer.Ordinal).ToList();
            range[d] = (list.Count, kids.Count);
            list.AddRange(kids);
        }

        var names = new MemoryStream();
        var nameAt = new Dictionary<string, uint>();
        uint NameOffset(string s)
        {
            if (nameAt.TryGetValue(s, out var o)) return o;
            o = nameAt[s] = (uint)names.Length;
            var b = Encoding.UTF8.GetBytes(s + "\0");
            names.Write(b, 0, b.Length);
            return o;
        }
        var offsets = list.Select(e => NameOffset(e.Name)).ToArray();

        var toc = new byte[16 * list.Count];
        var output = new MemoryStream();
        output.SetLength(Pad(16 + toc.Length + names.Length));
        output.Position = output.Length;
        for (int i = 0; i < list.Count; i++)
        {
            int o = i * 16;
            if (list[i] is RpfDirectoryEntry d)
            {
                Put(toc, o, offsets[i]); Put(toc, o + 4, DirMark); Put(toc, o + 8, (uint)range[d].First); Put(toc, o + 12, (uint)range[d].Count);
                continue;
            }
            var f = (RpfFileEntry)list[i];
            if (offsets[i] > 0xFFFF) throw new NotSupportedException(a.Path + ": too many names for an RPF7 table of contents.");
            var child = (f as RpfBinaryFileEntry)?.Child;
            byte[] data = child != null ? Serialize(child, src, commits)
                : f.Pending ?? ReadAt(src ?? throw new IOException(a.FilePath + " is missing."), a.StartPos + f.Offset * 512L, f.StoredSize);
            uint block = (uint)(output.Position / 512);
            if (block >= ResourceBit) throw new NotSupportedException(a.Path + " is too big for an RPF7 archive (over 4 GB).");
            output.Write(data, 0, data.Length);
            output.SetLength(Pad(output.Length));
            output.Position = output.Length;

            Put(toc, o, offsets[i]);
            if (f is RpfResourceFileEntry r)
            {
                Put24(toc, o + 2, r.FileSize); Put24(toc, o + 5, block | ResourceBit); Put(toc, o + 8, r.SystemFlags); Put(toc, o + 12, r.GraphicsFlags);
                commits.Add(() => { r.Offset = block; r.Pending = null; });
            }
            else
            {
                var b = (RpfBinaryFileEntry)f;
                uint compressed = child != null ? 0 : b.CompressedSize, size = child != null ? (uint)data.Length : b.UncompressedSize;
                Put24(toc, o + 2, compressed); Put24(toc, o + 5, block); Put(toc, o + 8, size); Put(toc, o + 12, b.Encrypted ? 1u : 0u);
                commits.Add(() =>
                {
                    b.Offset = block; b.Pending = null; b.CompressedSize = compressed; b.UncompressedSize = size;
                    if (child != null) child.FileSize = data.Length;
                });
            }
        }
        commits.Add(() =>
        {
            a.AllEntries.Clear(); a.AllEntries.AddRange(list);
            a.Children.Clear(); a.Children.AddRange(list.OfType<RpfBinaryFileEntry>().Where(x => x.Child != null).Select(x => x.Child));
        });

        var image = output.ToArray();
        Put(image, 0, Magic); Put(image, 4, (uint)list.Count); Put(image, 8, (uint)names.Length); Put(image, 12, (uint)a.Encryption);
        Buffer.BlockCopy(toc, 0, image, 16, toc.Length);
        names.Position = 0; names.Read(image, 16 + toc.Length, (int)names.Length);
        return image;
    }

    static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    static byte[] ReadAt(Stream s, long pos, long length)
    {
        var buf = new byte[length];
        s.Position = pos;
        int got = 0, n;
        while (got < length && (n = s.Read(buf, got, (int)(length - got))) > 0) got += n;
        if (got < length) throw Bad("the archive is truncated");
        return buf;
    }

    static string Name(byte[] names, uint at)
    {
        if (at >= names.Length) throw Bad("a name lies outside the names table");
        int end = Array.IndexOf(names, (byte)0, (int)at);
        return Encoding.UTF8.GetString(names, (int)at, (end < 0 ? names.Length : end) - (int)at);
    }

    static long Pad(long n) => (n + 511) / 512 * 512;
    static uint U32(byte[] b, int at) => BitConverter.ToUInt32(b, at);
    static uint U24(byte[] b, int at) => (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16);
    internal static void Put(byte[] b, int at, uint v) { for (int i = 0; i < 4; i++) b[at + i] = (byte)(v >> (8 * i)); }

    static void Put24(byte[] b, int at, uint v)
    {
        if (v > Max24) throw new NotSupportedException("A size or offset does not fit the 3 bytes of an RPF7 entry (" + v + ").");
        for (int i = 0; i < 3; i++) b[at + i] = (byte)(v >> (8 * i));
    }

    static InvalidDataException Bad(string why) => new("Not a readable RPF7 archive: " + why + ".");
}
