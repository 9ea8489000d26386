/*
 * Plain data holders that the web's JSON answers are read into, with no logic of their own. A
 * non-nullable string here has no initial value, so it stays null if the answer leaves that field
 * out, whatever its declared type says.
 */
namespace NorroVex;

// Lo que contesta la web (se lee con Cuenta.Json: nombres en snake_case).

/// <summary>Tu cuenta (/api/app/yo).</summary>
public class Yo
{
    public string Nombre { get; set; }
    public string Plan { get; set; }
    public string? PlanNombre { get; set; }
    public bool Premium { get; set; }
    /// <summary>
    /// Kept as the raw string from the answer; nothing here parses it into a date.
    /// </summary>
    public string? Vence { get; set; }
    public bool Tester { get; set; }
    public int CupoTester { get; set; }
    public int CupoTesterDe { get; set; }
    public int? RegalosQuedan { get; set; }
    public int RegalosMes { get; set; }
    public int RegalosRecibidos { get; set; }
    /// <summary>
    /// These three lists start empty, so an answer without them still leaves lists that can be
    /// looped over without a null check.
    /// </summary>
    public List<PackComprado> Packs { get; set; } = new();
    public List<Encargo> Encargos { get; set; } = new();
    public List<Insignia> Insignias { get; set; } = new();
    public bool Terminos { get; set; }
    public string? RopaDestino { get; set; }
    public bool ConservarPremium { get; set; }

    public class PackComprado { public string Nombre { get; set; } public int Items { get; set; } public string Fecha { get; set; } }
    public class Encargo { public string Tipo { get; set; } public string Estado { get; set; } public string Fecha { get; set; } }
    public class Insignia { public string Nombre { get; set; } }
}

/// <summary>La ficha de un pack de la web (/api/app/info).</summary>
public class InfoPack
{
    public string? Id { get; set; }
    public string Nombre { get; set; }
    public string Autor { get; set; }
    public string Tipo { get; set; }
    public string Destino { get; set; }
    public string? Reemplaza { get; set; }
    public bool Premium { get; set; }
    public bool Comprado { get; set; }
    public bool Regalo { get; set; }
    public string? Exclusivo { get; set; }
    public bool Vertical { get; set; }
    public byte[]? FotoBytes { get; set; }
}

/// <summary>Tus animaciones de la web (/api/app/animaciones).</summary>
public class TusAnimaciones { }

/// <summary>Una de tus descargas de la web (/api/app/descargas).</summary>
public class DeLaWeb
{
    public string Nombre { get; set; }
    public string Que { get; set; }
    public string Autor { get; set; }
    public string Fecha { get; set; }
    public string Descarga { get; set; }
    public string U { get; set; }
    public string? F { get; set; }
}

/// <summary>Lo que desbloquea un código (/api/app/codigo).</summary>
public class CodigoWeb
{
    /// <summary>
    /// Regalo is the only value type here, so when the answer leaves it out it reads as false.
    /// </summary>
    public string Codigo { get; set; }
    public bool Regalo { get; set; }
    public string Nombre { get; set; }
    public string U { get; set; }
}
