using CodeWalker.GameFiles;

namespace NorroVex;

/// <summary>Las claves con las que GTA V cifra sus .rpf: se leen de la carpeta que tiene GTA5.exe.</summary>
public static class Claves
{
    static readonly object Cerrojo = new();

    public static bool Listas => GTA5Keys.PC_AES_KEY != null;

    /// <summary>Carga las claves del GTA V de la app, leídas de la carpeta que tiene GTA5.exe; sin ella, avisa que lo busques.</summary>
    public static void Asegurar()
    {
        lock (Cerrojo)
        {
            if (Listas) return;
            var gta = Datos.Config.RutaGta;
            if (gta == null || !File.Exists(Path.Combine(gta, "GTA5.exe"))) throw new Aviso(Rutas.SinGta);
            GTA5Keys.LoadFromPath(gta);
        }
    }

    /// <summary>Prepara lo que hace falta para volver a cifrar (NG) un .rpf al escribirlo.</summary>
    public static void ParaEscribir()
    {
        Asegurar();
        lock (Cerrojo) GTA5Keys.MakeEncryptTables();
    }
}
