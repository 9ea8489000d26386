// Stand-in: game-resource parsers used only by Render.cs. It loads no model (Load leaves everything null),
// so previews show Fotos.SinFoto. Written from NorroVex's calls; only the resource header is really parsed.

using SharpDX;

namespace CodeWalker.GameFiles
{
    public partial class RpfFile
    {
        /// <summary>Reads the 16-byte RSC7 header of a standalone resource file into a new entry and
        /// removes it from data, which then holds the (still compressed) body.</summary>
        public static RpfResourceFileEntry CreateResourceFileEntry(ref byte[] data, uint nameHash)
        {
            if (data == null || data.Length < 16 || U32(data, 0) != ResourceBuilder.Magic)
                throw new InvalidDataException("Not a resource file: the RSC7 header is missing.");
            var e = new RpfResourceFileEntry { FileSize = (uint)data.Length, Version = (int)U32(data, 4), SystemFlags = U32(data, 8), GraphicsFlags = U32(data, 12) };
            var body = new byte[data.Length - 16];
            Buffer.BlockCopy(data, 16, body, 0, body.Length);
            data = body;
            return e;
        }
    }

    public static partial class ResourceBuilder
    {
        /// <summary>Stand-in: returns data unchanged (nothing downstream parses it).</summary>
        public static byte[] Decompress(byte[] data) => data;
    }

    public class YddFile { public Drawable[]? Drawables { get; } public void Load(byte[] data, RpfResourceFileEntry entry) { } }
    public class YdrFile { public Drawable? Drawable { get; } public void Load(byte[] data, RpfResourceFileEntry entry) { } }
    public class YftFile { public Fragment? Fragment { get; } public void Load(byte[] data, RpfResourceFileEntry entry) { } }
    public class YtdFile { public TextureDictionary? TextureDict { get; } public void Load(byte[] data, RpfResourceFileEntry entry) { } }

    public class Fragment { public Drawable? Drawable { get; } }

    public class DrawableBase
    {
        public ShaderGroup? ShaderGroup { get; }
        public DrawableModelsBlock? DrawableModels { get; }
        public Skeleton? Skeleton { get; }
    }
    public class Drawable : DrawableBase { }
    public class DrawableModelsBlock { public DrawableModel[]? High { get; } public DrawableModel[]? Med { get; } public DrawableModel[]? Low { get; } }

    public class DrawableModel { public byte HasSkin { get; } public int BoneIndex { get; } public DrawableGeometry[]? Geometries { get; } }
    public class DrawableGeometry { public VertexData? VertexData { get; } public IndexBuffer? IndexBuffer { get; } public ShaderFX? Shader { get; } }
    public class IndexBuffer { public ushort[]? Indices { get; } }

    public class VertexData
    {
        public VertexDeclaration? Info { get; }
        public int VertexCount { get; }
        public Vector3 GetVector3(int vertex, int component) => default;
        public Vector2 GetVector2(int vertex, int component) => default;
        public Half2 GetHalf2(int vertex, int component) => default;
    }
    public class VertexDeclaration
    {
        /// <summary>Bit i set: component i is present.</summary>
        public uint Flags { get; }
        public VertexComponentType GetComponentType(int component) => VertexComponentType.Nothing;
    }
    public enum VertexComponentType : byte { Nothing, Half2, Float2, Float3 }

    public class ShaderGroup { public TextureDictionary? TextureDictionary { get; } }
    public class ShaderFX { public ShaderParametersBlock? ParametersList { get; } public byte RenderBucket { get; } }
    public class ShaderParametersBlock { public uint[]? Hashes { get; } public ShaderParameter[]? Parameters { get; } }
    public class ShaderParameter { public object? Data { get; } }

    public class TextureDictionary { public Dictionary<uint, Texture>? Dict { get; } }
    public class TextureBase { public string? Name { get; } }
    public class Texture : TextureBase
    {
        public uint NameHash { get; }
        public int Width { get; }
        public int Height { get; }
        public int Levels { get; }
        public TextureData? Data { get; }
    }
    public class TextureData { public byte[]? FullData { get; } }

    public class Skeleton { public Matrix[]? Transformations { get; } public short[]? ParentIndices { get; } }

    public static class JenkHash
    {
        /// <summary>Jenkins one-at-a-time hash of the string's UTF-8 bytes (no case change).</summary>
        public static uint GenHash(string s)
        {
            uint h = 0;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s ?? ""))
            {
                h += b; h += h << 10; h ^= h >> 6;
            }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return h;
        }
    }
}

namespace CodeWalker.Utils
{
    using CodeWalker.GameFiles;

    public static class DDSIO
    {
        /// <summary>Stand-in: decodes nothing and returns an empty array (Render.cs treats it as no texture).</summary>
        public static byte[] GetPixels(Texture texture, int mip) => Array.Empty<byte>();
    }
}
