// Stand-in for the NorroVex web service (the real one can't be had here): run it by hand.
// Uso: NorroVexWeb.exe [puerto (0 = uno libre)] [carpeta de datos]
namespace NorroVexWeb;

public static class Programa
{
    public static void Main(string[] args)
    {
        var puerto = args.Length > 0 ? int.Parse(args[0]) : 0;
        using var web = new Servidor(args.Length > 1 ? args[1] : "datos_web", puerto);
        Console.WriteLine($"Web de prueba de NorroVex en {web.Url} (datos en {web.Carpeta}). Enter para terminar.");
        // Sin consola (entrada cerrada) se queda escuchando hasta que lo terminen.
        if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
    }
}
