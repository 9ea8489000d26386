using System.Threading;

namespace NorroVex;

public static partial class Program
{
    // true en la versión de la tienda (MSIX).
    public const bool Tienda = false;

    [STAThread]
    static void Main(string[] args)
    {
        // Actualizarse: la tarea que necesita permisos de administrador.
        if (args is [_, var arch] && args[0] == "--elevado") { Datos.Cargar(); Environment.Exit(Instalador.CorrerElevado(arch)); }
        var enlace = args.FirstOrDefault(a => a.StartsWith("norrovex:", StringComparison.OrdinalIgnoreCase));
        // The name depends on the user and on Instancia.Prueba, so each user has their own single
        // instance.
        using var instancia = new Mutex(true, @"Local\NorroVex." + Environment.UserName + Instancia.Prueba, out var unica);
        using var marca = Instancia.Marca();
        if (marca is not null) unica = Instancia.Tomar(marca, 0);
        if (!unica)
        {
            // Si ya hay una abierta, le paso el pedido. --desinstalar manda salir a la abierta y espera a que cierre.
            var libre = false;
            if (args.Contains("--desinstalar")) Instancia.Mandar("salir");
            if (args.Contains("--actualizada") || args.Contains("--desinstalar"))
                try { var ms = args.Contains("--desinstalar") ? 15000 : 30000; libre = marca is not null ? Instancia.Tomar(marca, ms) : instancia.WaitOne(ms); }
                catch (AbandonedMutexException) { libre = true; } // la otra se cerró sin soltarlo
            // While uninstalling, nothing is forwarded; if the other instance does not close, this
            // one simply exits.
            if (!libre) { if (!args.Contains("--desinstalar")) Instancia.Mandar(enlace ?? "mostrar"); return; }
        }
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        // Has to come after SetHighDpiMode and before any form is created, which is why it is
        // measured from the cursor's monitor.
        Tema.Escala = Escalado.DelMonitor(Cursor.Position); // tamaño de la ventana según el monitor (antes de crearla)
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Datos.Cargar();
        var exe = Environment.ProcessPath;
        // Desinstalar: la quito del sistema y ya.
        if (args.Contains("--desinstalar")) { Desinstalar(); return; }
        // Si se abrió desde cualquier otro sitio, me instalo y me abro desde allí.
        if (exe is not null && !Instalada.EsLaInstalada(exe) && Instalar(exe, args)) return;
        // El permiso: la primera vez pregunto (si digo que no, cierro).
        if (!Datos.Config.Aceptado)
        {
            using var f = new FormPermiso();
            // Anything other than OK closes the app without saving, so the prompt comes back next
            // time.
            if (f.ShowDialog() != DialogResult.OK) return;
            Datos.Config.Aceptado = true;
            Datos.Config.FechaAcepto = DateTime.Now;
            Datos.Guardar();
            Datos.Registrar("Aceptaste el permiso de la app.");
        }
        Actualizador.LimpiarViejo(exe);
        if (Instalada.EsLaInstalada(exe))
        {
            Instalada.AlDia();
            // Si me abrieron desde una copia suelta, al arrancar quito esa carpeta suelta.
            var suelta = args.SkipWhile(a => a != "--quitar").Skip(1).FirstOrDefault();
            if (suelta is not null) Task.Run(() => Instalada.QuitarSuelta(suelta));
        }
        // El protocolo (norrovex://): los botones «Instalar con la app» de la web la abren. Se pregunta una vez
        // (y se puede cambiar en «Mi cuenta»); si no está registrado para esta carpeta, se repone.
        if (Datos.Config.Protocolo is null)
        {
            // Only answer 0 counts as yes; closing the dialog stores false, so the question is not
            // asked again.
            Datos.Config.Protocolo = Principal.PreguntarProtocolo(null) == 0;
            Datos.Guardar();
            Datos.Registrar(Datos.Config.Protocolo.Value
                ? "Aceptaste que los botones \"Instalar con la app\" de la web abran la app (norrovex://, solo tu usuario)."
                : "No quisiste que la web abra la app (lo puedes activar en Mi cuenta).");
        }
        // Registered again at every startup if the path changed, as long as the user said yes.
        if (Datos.Config.Protocolo == true && !Protocolo.Registrado(exe)) Protocolo.Registrar(exe);
        // Lo primero: encontrar los FiveM.
        if (Datos.Config.Instalaciones.Count == 0) Principal.Detectar();
        var cuenta = new Cuenta();
        var ventana = new Principal(cuenta);
        // Los pedidos que llegan de otra instancia (enlaces, «mostrar», «salir») van a la ventana.
        Instancia.Escuchar(t =>
        {
            // Requests that arrive before the handle exists are dropped; a link on the command
            // line is handled through Shown.
            if (ventana.IsHandleCreated) ventana.BeginInvoke(new Action(() => ventana.Pedido(t)));
        });
        if (enlace is not null) ventana.Shown += (_, _) => ventana.Pedido(enlace);
        Application.Run(ventana);
    }

    // Quitar la app: primero decido qué pasa con tus mods; después pregunto qué hago con tus datos y
    // recién entonces borro.
    private static void Desinstalar()
    {
        var que = Estilo.Preguntar(null, "Desinstalar NorroVex",
            "¿Dejo el juego como estaba antes de la app (Restaurar todo)? Si no, tus mods quedan puestos en el juego.",
            "Restaurar el juego", "Dejar mis mods puestos", "Cancelar");
        // Cancel or closing the dialog stops the uninstall before anything is touched.
        if (que is not (0 or 1)) return;
        var datos = Estilo.Preguntar(null, "Tus datos",
            $"¿Borro también tus datos, tu biblioteca y las copias de los originales ({Datos.Carpeta})?\n\n" +
            "Si los dejas y vuelves a instalar la app, sigue todo igual." +
            (que == 1 ? "\n\nOjo: dejaste tus mods puestos; sin las copias, la app ya no los podrá restaurar." : ""),
            "Dejarlos (recomendado)", "Borrarlos");
        // Data is deleted only on an explicit answer of 1; closing the dialog keeps it.
        var resto = Instalada.Desinstalar(restaurar: que == 0, borrarDatos: datos == 1);
        Estilo.Preguntar(null, "NorroVex desinstalada",
            "Listo: saqué la app, sus accesos y su lugar en Configuración › Aplicaciones." +
            (resto != "" ? "\n\n" + resto : ""), "Aceptar");
    }
}
