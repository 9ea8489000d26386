namespace NorroVex;

/// <summary>El índice de los archivos de tu GTA V.</summary>
public static partial class Indice
{
    static Dictionary<string, string>? nombres;

    /// <summary>
    /// El nombre en español de un archivo ("w_pi_pistol.ydr" o una ruta adentro de un .rpf): la última parte, sin
    /// la carpeta de ropa antes de "^" ni la extensión, buscada en nombres.json; si no está, el nombre del archivo.
    /// </summary>
    public static string Amigable(string nombreORuta)
    {
        var archivo = nombreORuta.Split('\\', '/')[^1];
        var clave = Path.GetFileNameWithoutExtension(archivo.Split('^')[^1]).ToLowerInvariant();
        return (nombres ??= Rpf.Nombres()).TryGetValue(clave, out var n) ? n : archivo;
    }
}
