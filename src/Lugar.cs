namespace NorroVex;

/// <summary>Un lugar del juego donde puede ir un archivo de un mod: lo que encontró el índice o una opción para elegir.</summary>
public class Lugar
{
    /// <summary>El .rpf relativo a la carpeta del GTA V, o "@juego", "@skin", "@fivem".</summary>
    public string Rpf { get; set; }
    /// <summary>La ruta dentro del .rpf, con los .rpf de adentro.</summary>
    public string Interna { get; set; }
    string? que;
    /// <summary>El nombre para la gente; sin uno puesto, el que sale del archivo.</summary>
    public string Que { get => que ?? Indice.Amigable(Interna); set => que = value; }
    /// <summary>El orden de carga del juego: el de número más alto tapa a los otros.</summary>
    public int Prioridad { get; set; }
    /// <summary>Dónde queda, para leer: el .rpf con la ruta de adentro (acortada).</summary>
    public string Donde => Rpf switch
    {
        "@juego" => "Del juego",
        "@skin" => "Skin.rpf de FiveM",
        "@fivem" => "Carpeta de FiveM",
        _ => (Rpf + "\\" + Interna).Replace("\\x64\\models\\cdimages\\", "\\…\\"),
    };
}
