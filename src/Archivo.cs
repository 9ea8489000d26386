/*
 * Describes one file of a mod and where it should go; Estado reports a chosen Destino first,
 * otherwise whether several candidate Lugar entries exist or it must be picked by hand.
 */
using System.Collections.Generic;

namespace NorroVex
{
public class Archivo
{
	public string Origen { get; set; }
	public string Nombre { get; set; }
	public string Pista { get; set; }
	public Pieza Destino { get; set; }
	public List<Lugar> Opciones { get; set; } = new List<Lugar>();
	public string Estado { get {
			if (Destino != null) return Destino.Que;
			if (Opciones.Count > 1) return "¿Cuál? Hay " + Opciones.Count + " opciones";
			return "No sé qué reemplaza: elige tú";
		} }

	public void Elegir(Lugar l) { Destino = new Pieza() { Rpf = l.Rpf, Interna = l.Interna, Que = l.Que }; }
}
}
