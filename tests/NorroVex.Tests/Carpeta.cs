using System.Text;
using Xunit;

// Datos reads its folder from DALTAVO_DATOS, which is one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorroVex.Tests;

/// <summary>A fresh data folder for each test, set through DALTAVO_DATOS as the program reads it.</summary>
public abstract class ConCarpeta : IDisposable
{
    protected readonly string Raiz = Path.Combine(Path.GetTempPath(), "norrovex-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    protected ConCarpeta()
    {
        Environment.SetEnvironmentVariable("DALTAVO_DATOS", Path.Combine(Raiz, "datos"));
        Datos.Cargar();
    }

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("DALTAVO_DATOS", null);
        foreach (var f in Directory.Exists(Raiz) ? Directory.GetFiles(Raiz, "*", SearchOption.AllDirectories) : []) File.SetAttributes(f, FileAttributes.Normal);
        if (Directory.Exists(Raiz)) Directory.Delete(Raiz, true);
    }

    /// <summary>A standalone resource file (.ydr, .ytd…): the RSC7 header, then a body.</summary>
    protected static byte[] Recurso(uint version, int largo, byte semilla)
    {
        var d = new byte[16 + largo];
        Encoding.ASCII.GetBytes("RSC7").CopyTo(d, 0);
        BitConverter.GetBytes(version).CopyTo(d, 4);
        BitConverter.GetBytes(0x90000001u | version >> 4 << 28).CopyTo(d, 8);
        BitConverter.GetBytes(0x40000002u | (version & 0xF) << 28).CopyTo(d, 12);
        for (int i = 16; i < d.Length; i++) d[i] = (byte)(i * 7 + semilla);
        return d;
    }
}
