/*
 * Button handlers for Principal: the restore actions ask for confirmation, run the removal through
 * ventana.Trabajar and then show the installed view, while the rest forward to window methods.
 */
using System;
using System.Windows.Forms;

namespace NorroVex
{
public partial class Principal : Ventana
{
	private sealed partial class Botones
	{
		internal void QuitarTodoDeEsa(object a, EventArgs b)
		{
			Puesta p = ventana.galeriaInstalado?.SelectedItem as Puesta;
			if (p != null && Datos.Inst(p.Inst) != null && Estilo.Preguntar(ventana, "Quitar todo", "Quito todo lo que puso la app en " + Datos.Inst(p.Inst).Nombre + " y vuelven los originales. Tus mods siguen en la biblioteca.", "Quitar todo", "Cancelar") == 0) ventana.Trabajar("Quitando…", d => Instalador.RestaurarInstalacion(Datos.Inst(p.Inst)), () => ventana.Ir("instalado"));
		}

		internal void DejarComoEstaba(object a, EventArgs b)
		{
			if (Estilo.Preguntar(ventana, "Dejar el juego como estaba", "Quito todo lo que puso la app en todos tus juegos y vuelven los originales. Tus mods siguen en la biblioteca.", "Dejarlo como estaba", "Cancelar") == 0) ventana.Trabajar("Quitando todo…", d => Instalador.RestaurarTodo(), () => ventana.Ir("instalado"));
		}

		internal void Revisar(object a, EventArgs b) { ventana.RevisarJuego(); }

		internal void Comprobar(object a, EventArgs b)
		{
			// Both checks run when tex and man are set, each passing true.
			if (tex) ventana.RevisarPlugin(true);
			if (man) ventana.RevisarManejo(true);
		}

		internal void Apartados(object a, EventArgs b) { ventana.VerApartados(); }
	}
}
}
