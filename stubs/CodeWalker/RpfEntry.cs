// Stand-in for the CodeWalker library (not to be had here): RPF7 archives for real, unencrypted (OPEN) only.
// Written from NorroVex's calls. This file: archive entries, the encryption kinds, the resource header
// helper, and the key/crypto classes, which refuse because the GTA V keys are not to be had here.

namespace CodeWalker.GameFiles;

/// <summary>The value of the fourth header field of an RPF7 archive.</summary>
public enum RpfEncryption : uint
{
    NONE = 0,
    OPEN = 0x4E45504F,
    AES = 0x0FFFFFFA,
    NG = 0x0FFFFFF9,
}

/// <summary>A folder or file inside an archive.</summary>
public abstract class RpfEntry
{
    /// <summary>The name as stored, in its original case.</summary>
    public string Name { get; internal set; } = "";
    public string NameLower { get; internal set; } = "";
    /// <summary>Lowercase: the root archive's path, then "\" and each NameLower down to this entry.</summary>
    public string Path { get; internal set; } = "";
    /// <summary>The archive (root or nested) that directly contains this entry.</summary>
    public RpfFile File { get; internal set; }
    /// <summary>The folder holding this entry; null for an archive's root folder.</summary>
    public RpfDirectoryEntry? Parent { get; internal set; }
}

public sealed class RpfDirectoryEntry : RpfEntry
{
    public List<RpfDirectoryEntry> Directories { get; } = new();
    /// <summary>Immediate files, nested archives included (see RpfFile.FindChildArchive).</summary>
    public List<RpfFileEntry> Files { get; } = new();
}

public abstract class RpfFileEntry : RpfEntry
{
    /// <summary>Where the stored bytes begin, in 512-byte blocks from File.StartPos.</summary>
    internal uint Offset;
    /// <summary>New content not written yet; null once it is on disk.</summary>
    internal byte[]? Pending;
    /// <summary>Number of bytes the entry occupies in the archive.</summary>
    internal abstract uint StoredSize { get; }
    public abstract long GetFileSize();
}

public sealed class RpfBinaryFileEntry : RpfFileEntry
{
    /// <summary>0 when stored uncompressed; otherwise the size of the raw-deflate data.</summary>
    internal uint CompressedSize;
    internal uint UncompressedSize;
    internal bool Encrypted;
    /// <summary>The nested archive held by this entry, or null.</summary>
    internal RpfFile? Child;
    internal override uint StoredSize => CompressedSize != 0 ? CompressedSize : UncompressedSize;
    public override long GetFileSize() => UncompressedSize;
}

public sealed class RpfResourceFileEntry : RpfFileEntry
{
    /// <summary>Stored size including the 16-byte resource header.</summary>
    public uint FileSize { get; internal set; }
    public uint FileOffset => Offset;
    /// <summary>Always false here: only unencrypted archives are read.</summary>
    public bool IsEncrypted { get; internal set; }
    public uint SystemFlags { get; internal set; }
    public uint GraphicsFlags { get; internal set; }
    public int Version { get; internal set; }
    internal override uint StoredSize => FileSize;
    public override long GetFileSize() => FileSize;
}

public static partial class ResourceBuilder
{
    internal const uint Magic = 0x37435352; // "RSC7"

    /// <summary>A fresh 16-byte RSC7 header (magic, version, system flags, graphics flags) followed by body.</summary>
    public static byte[] AddResourceHeader(RpfResourceFileEntry entry, byte[] body)
    {
        var r = new byte[16 + body.Length];
        RpfFile.Put(r, 0, Magic); RpfFile.Put(r, 4, (uint)entry.Version); RpfFile.Put(r, 8, entry.SystemFlags); RpfFile.Put(r, 12, entry.GraphicsFlags);
        Buffer.BlockCopy(body, 0, r, 16, body.Length);
        return r;
    }
}

/// <summary>Stand-in: decryption needs the GTA V keys, which are not to be had here.</summary>
public static class GTACrypto
{
    public static byte[] DecryptAES(byte[] data) =>
        throw new NotSupportedException("AES-encrypted data can't be read: the GTA V keys are not available in this build.");

    public static byte[] DecryptNG(byte[] data, string name, uint length) =>
        throw new NotSupportedException("NG-encrypted data (" + name + ") can't be read: the GTA V keys are not available in this build.");
}

/// <summary>Stand-in: the GTA V keys are not to be had here. PC_AES_KEY stays null, so encrypted
/// archives stay unreadable.</summary>
public static class GTA5Keys
{
    public static byte[]? PC_AES_KEY => null;

    /// <summary>Loads nothing: the keys are not to be had here.</summary>
    public static void LoadFromPath(string gtaFolder) { }

    public static void MakeEncryptTables() =>
        throw new NotSupportedException("NG archives can't be written: the GTA V keys are not available in this build.");
}
