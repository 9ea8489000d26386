namespace NorroVex;

public static partial class Program
{
    /// <summary>
    /// Abierta desde una copia suelta: pregunta una vez si se instala, la instala en su carpeta y la abre desde allí.
    /// true si este proceso tiene que terminar.
    /// </summary>
    static bool Instalar(string exe, string[] args)
    {
        // Only the program's own exe is installed, never a host that runs it (dotnet, mono).
        if (Tienda || !Path.GetFileName(exe).Equals(Path.GetFileName(typeof(Program).Assembly.Location), StringComparison.OrdinalIgnoreCase)) return false;
        var c = Datos.Config;
        if (c.Instalar == null)
        {
            c.Instalar = Estilo.Preguntar(null, "Instalar NorroVex", $"¿Instalo la app en tu equipo? Queda en {Instalada.Carpeta}, con su acceso en el escritorio y en Inicio, y se actualiza sola. Si no, la uso desde aquí.", "Instalarla", "Usarla desde aquí") == 0;
            Datos.Guardar();
        }
        if (c.Instalar == false) return false;
        // An installed copy that is newer is only opened, never replaced by an older one.
        if (!Instalada.Hay || Instalada.VersionInstalada <= Actualizador.Actual)
            try { Instalada.Instalar(exe); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Estilo.Preguntar(null, "No pude instalarla", $"No pude copiar la app a {Instalada.Carpeta} ({e.Message}). La uso desde aquí.", "Entendido");
                return false;
            }
        Instalada.Abrir(args.Concat(["--quitar", exe]));
        return true;
    }
}
