namespace NorroVex;

/// <summary>Pone los mods en el juego con copia de cada original, y los quita.</summary>
public static partial class Instalador
{
    /// <summary>Este proceso es la tarea con permiso de administrador (--elevado).</summary>
    public static bool Elevado { get; private set; }
}
