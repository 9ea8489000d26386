namespace NorroVex;

/// <summary>Un problema que se le muestra tal cual a quien usa la app: el mensaje ya es la frase final.</summary>
public class Aviso : Exception
{
    public Aviso(string mensaje) : base(mensaje) { }
}
