/*
 * Navigation for the main window and the screens of the install flow. Ir clears the content panel
 * and rebuilds it from a page key. For the install page it reads Actual and RecienGuardado: with
 * no Actual it shows file choosing, then PasoDos once Importar sets Actual, then PasoTres while
 * RecienGuardado holds a saved mod. RevisarModsAtras runs its checks on a worker thread and posts
 * any results back to the UI with BeginInvoke. Page builders share Pagina and Agregar, which
 * together build a scrollable single-column table whose row styles stay in step with its controls.
 */
namespace NorroVex;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// La ventana principal: el menú, las páginas y los pasos para instalar un mod.
/// </summary>
public partial class Principal : Ventana
{
	/// <summary>
	/// En segundo plano: avisa si hay mods que chocan entre sí en las instalaciones de FiveM
	/// y si hay mods que el juego no puede cargar.
	/// </summary>
	private void RevisarModsAtras()
	{
		// The checks run off the UI thread. Each has its own try, so a failure in the FiveM check
		// still lets the broken-mod check run, and any exception just ends that check quietly.
		Task.Run(delegate
		{
			try
			{
				// One reading per FiveM installation. The dialog opens only if some reading has
				// collisions, and it is passed decirSiNada: false.
				List<Ordenar.Lectura> ls = Datos.Config.Instalaciones.Where((Instalacion i) => i.EsFiveM).Select(Ordenar.Leer).ToList();
				if (ls.Any((Ordenar.Lectura l) => l.Choques.Count > 0))
				{
					// Controls can only be touched on the UI thread, so the result is posted there
					// with BeginInvoke.
					BeginInvoke((Action)delegate
					{
						MostrarFiveM(ls, decirSiNada: false);
					});
				}
			}
			catch (Exception)
			{
			}
			try
			{
				List<Instalador.Roto> rotos = Instalador.RevisarMods();
				// If any broken file belongs to a known mod, the full list (including files the
				// app did not place) goes to the dialog. Only when none do is a count shown in the
				// status line.
				if (rotos.Any((Instalador.Roto x) => x.Mod != null))
				{
					BeginInvoke((Action)delegate
					{
						MostrarRotos(rotos);
					});
				}
				else if (rotos.Count > 0)
				{
					// Lo que no puso la app no se repara aquí: se cuenta y se dice dónde mirarlo.
					BeginInvoke((Action)delegate
					{
						Estado($"Revisar mis mods: {rotos.Count} archivo(s) que no puso la app no cargan en el juego (Instalado › Revisar mis mods).");
					});
				}
			}
			catch (Exception)
			{
			}
		});
	}

	/// <summary>Los mods que el juego no puede cargar: se pueden reinstalar desde la web o quitar.</summary>
	internal void MostrarRotos(List<Instalador.Roto> rotos)
	{
		// Several broken files can belong to the same mod. DistinctBy on Id makes sure each mod is
		// reinstalled or removed only once.
		List<Mod> mods = rotos.Where((Instalador.Roto x) => x.Mod != null).Select((Instalador.Roto x) => x.Mod).DistinctBy((Mod m) => m.Id)
			.ToList();
		// Only mods for which UrlDe returns a value can be requested again.
		List<Mod> web = mods.Where((Mod m) => Instalador.UrlDe(m) != null).ToList();
		// At most ten entries are listed. For example, 13 broken files give ten lines followed by
		// "…y 3 más.".
		string detalle = string.Join("\n", rotos.Take(10).Select((Instalador.Roto x) => "• " + x.Archivo + ((x.Mod != null) ? (" (\"" + x.Mod.Nombre + "\")") : " (no lo puso la app)") + ", en " + x.Donde + ": " + x.Porque)) + ((rotos.Count > 10) ? $"\n…y {rotos.Count - 10} más." : "") + (rotos.Any((Instalador.Roto x) => x.Mod == null) ? "\n\nLo que no puso la app lo tienes que sacar tú de la carpeta mods." : "");
		// Buttons are added only when they apply, so the index from Preguntar is turned back into
		// a label through this same list. For example, with no web mods the list is ["Quitar",
		// "Cerrar"], and 0 means Quitar.
		List<string> botones = new List<string>();
		if (web.Count > 0)
		{
			botones.Add("Reinstalar desde la web");
		}
		if (mods.Count > 0)
		{
			botones.Add("Quitar");
		}
		botones.Add("Cerrar");
		int eleccion = Estilo.Preguntar(this, "Mods que el juego no puede cargar", detalle, botones.ToArray());
		// A negative index counts as Cerrar.
		string op = ((eleccion >= 0) ? botones[eleccion] : "Cerrar");
		if (op == "Reinstalar desde la web")
		{
			if (!cuenta.Conectada)
			{
				// Sin cuenta la web no entrega nada: se ofrece entrar con Discord.
				if (Estilo.Preguntar(this, "Entra con tu cuenta", "Para pedirlo otra vez a la web, la app usa tu cuenta de Discord.", new string[2] { "Entrar con Discord", "Ahora no" }) == 0)
				{
					EntrarConDiscord(null);
				}
				return;
			}
			// Each mod's result, or its Aviso message, becomes one line, so one failing mod does
			// not stop the rest. Afterwards Ir(pagina) rebuilds the current page.
			Trabajar("Reinstalando desde la web…", (Action<string> e) => string.Join("\n", web.Select(delegate(Mod m)
			{
				try
				{
					return Instalador.Reinstalar(m, cuenta, e);
				}
				catch (Aviso a)
				{
					return "\"" + m.Nombre + "\": " + a.Message;
				}
			})), delegate
			{
				Ir(pagina);
			});
		}
		else if (op == "Quitar")
		{
			// Removal covers every mod found, not just those that can be fetched from the web.
			Trabajar("Quitando…", (Action<string> _) => string.Join("\n", mods.Select((Mod m) => Instalador.RestaurarMod(m))), delegate
			{
				Ir(pagina);
			});
		}
	}

	/// <summary>Va a una página y la muestra debajo del menú.</summary>
	public void Ir(string k)
	{
		// Las pestañas que comparten página.
		string seccion;
		// Maps the page key to the menu entry to highlight. Ir("web") lights "cuenta" but still
		// builds MisDescargasWeb.
		switch (k)
		{
			case "packs":
				seccion = "mods";
				break;
			case "web":
			case "registro":
				seccion = "cuenta";
				break;
			default:
				seccion = k;
				break;
		}
		foreach (var (n, entrada) in menu)
		{
			entrada.Activo = n == seccion;
		}
		// The page is built fresh on every call, so earlier controls and their handlers are
		// dropped with Clear and disposed.
		pagina = k;
		contenido.SuspendLayout();
		// The controls are copied to an array before Clear empties the collection, so they can
		// still be disposed afterwards.
		Control[] viejas = contenido.Controls.Cast<Control>().ToArray();
		contenido.Controls.Clear();
		foreach (Control v in viejas)
		{
			v.Dispose();
		}
		Control nueva;
		switch (k)
		{
		case "instalar":
			// A non-null RecienGuardado only matters when Actual is also set; with no Actual, the
			// first step is shown.
			nueva = ((Actual == null) ? PasoUno() : ((RecienGuardado != null) ? PasoTres() : PasoDos()));
			break;
		case "mods":
			nueva = MisMods();
			break;
		case "packs":
			nueva = MisPacks();
			break;
		case "instalado":
			nueva = Instalado();
			break;
		case "registro":
			nueva = Registro();
			break;
		case "web":
			nueva = MisDescargasWeb();
			break;
		case "cuenta":
			nueva = MiCuenta();
			break;
		case "miskin":
			nueva = MiSkinPagina();
			break;
		// Any unrecognized key falls through to PaginaRutas.
		default:
			nueva = PaginaRutas();
			break;
		}
		nueva.Dock = DockStyle.Fill;
		contenido.Controls.Add(nueva);
		contenido.ResumeLayout();
	}

	/// <summary>
	/// Sets up the first two rows (the title and the help label) without row styles. Agregar fills
	/// those styles in later.
	/// </summary>
	private static TableLayoutPanel Pagina(string blanco, string rojo, string ayuda)
	{
		TableLayoutPanel t = new TableLayoutPanel();
		t.ColumnCount = 1;
		t.BackColor = Tema.Fondo;
		t.Padding = new Padding(0);
		t.AutoScroll = true;
		t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		t.Controls.Add(new Titulo(blanco, rojo, 26f));
		Label ay = Estilo.Etiqueta(ayuda, 11.5f, Tema.Gris, 860, false);
		t.Controls.Add(ay);
		// The help label's width follows the panel: t.Width minus Px(10), kept between Px(300) and
		// Px(880). A very narrow panel still gets Px(300).
		t.SizeChanged += delegate
		{
			ay.MaximumSize = new Size(Math.Min(Tema.Px(880f), Math.Max(Tema.Px(300f), t.Width - Tema.Px(10f))), 0);
		};
		return t;
	}

	/// <summary>Las dos pestañas de arriba: Mods y Packs.</summary>
	private Control Pestanas(string activa)
	{
		FlowLayoutPanel f = Estilo.Fila();
		f.Padding = new Padding(0, 0, 0, 4);
		(string k, string n)[] ops = new (string, string)[2]
		{
			("mods", "Mods"),
			("packs", "Packs")
		};
		for (int i = 0; i < ops.Length; i++)
		{
			// k is deconstructed inside the loop body, so each button's handler navigates to its
			// own key.
			var (k, n) = ops[i];
			Boton b = new Boton(n, k == activa);
			b.Height = 42;
			b.Click += delegate
			{
				Ir(k);
			};
			f.Controls.Add(b);
		}
		return f;
	}

	/// <summary>Hace clic en un botón desde el código.</summary>
	private static void Tocar(Button b)
	{
		// OnClick is protected, so it is reached through reflection with Instance | NonPublic.
		// This raises the Click handlers just as a real click would.
		typeof(Button).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(b, new object[1] { EventArgs.Empty });
	}

	/// <summary>Un menú al clic derecho para este control (el contenido de cada página es nuevo cada vez que se entra a ella).</summary>
	private static void ClicDerecho(Control c, params (string nombre, Action accion)[] ops)
	{
		ContextMenuStrip k = new ContextMenuStrip();
		k.BackColor = Tema.Tarjeta;
		k.ForeColor = Tema.Texto;
		k.ShowImageMargin = false;
		k.Font = Tema.Letra(10.5f);
		for (int i = 0; i < ops.Length; i++)
		{
			// accion is a fresh local on each pass, so each menu item runs its own action.
			var (nombre, accion) = ops[i];
			k.Items.Add(nombre, null, delegate
			{
				accion();
			});
		}
		c.ContextMenuStrip = k;
		// Pages are disposed on every Ir, so the menu is disposed along with its control instead
		// of piling up.
		c.Disposed += delegate
		{
			k.Dispose();
		};
	}

	/// <summary>
	/// Keeps RowStyles aligned with Controls by filling any gap with AutoSize before adding the new
	/// row's style. After Pagina there are 2 controls and 0 styles, so two AutoSize styles are
	/// added and the new control gets index 2. With llena set, the row takes all remaining height.
	/// </summary>
	private static void Agregar(TableLayoutPanel t, Control c, bool llena = false)
	{
		while (t.RowStyles.Count < t.Controls.Count)
		{
			t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		}
		t.RowStyles.Add((!llena) ? new RowStyle(SizeType.AutoSize) : new RowStyle(SizeType.Percent, 100f));
		t.Controls.Add(c);
	}

	/// <summary>El contenido de las pantallas metido en tarjetas (la lista de los pasos queda suelta arriba, como el resto de títulos).</summary>
	private static Control EnTarjeta(Control c)
	{
		Tarjeta t = new Tarjeta();
		t.Dock = DockStyle.Fill;
		t.Padding = new Padding(1);
		t.Margin = new Padding(0, 4, 0, 6);
		c.Dock = DockStyle.Fill;
		t.Controls.Add(c);
		return t;
	}

	/// <summary>Primer paso: soltar o elegir los archivos del mod.</summary>
	private Control PasoUno()
	{
		TableLayoutPanel t = Pagina("Instalar un", "mod", "1. Arrastra aquí tu mod (lo que bajaste o tus propios archivos).  2. Mira qué reemplaza.  3. Instálalo. Sirve cualquier mod de armas, vehículos o ropa: un .zip, un .rpf, una carpeta o los archivos sueltos.");
		Agregar(t, new Pasos(1, NombresPasos));
		ZonaArrastre zona = new ZonaArrastre();
		zona.Dock = DockStyle.Fill;
		zona.Margin = new Padding(0, 4, 0, 8);
		// Dropping files and clicking the zone both end in Importar.
		zona.Soltado += Importar;
		zona.Click += delegate
		{
			ElegirArchivos();
		};
		Agregar(t, zona, llena: true);
		FlowLayoutPanel fila = Estilo.Fila();
		Boton archivos = new Boton("Elegir archivos…", true);
		archivos.Click += delegate
		{
			ElegirArchivos();
		};
		Boton carpeta = new Boton("Elegir una carpeta…", false);
		carpeta.Height = 46;
		carpeta.Click += delegate
		{
			using (FolderBrowserDialog d = new FolderBrowserDialog())
			{
				if (d.ShowDialog(this) == DialogResult.OK)
				{
					Importar(new string[1] { d.SelectedPath });
				}
			}
		};
		fila.Controls.AddRange(new Control[2] { archivos, carpeta });
		Agregar(t, fila);
		return t;
	}

	private void ElegirArchivos()
	{
		using (OpenFileDialog d = new OpenFileDialog())
		{
			d.Multiselect = true;
			d.Title = "Elige tu mod";
			d.Filter = "Mods (*.zip;*.rpf;*.ydr;*.ytd;*.yft;*.ydd;*.ymt;*.meta;*.ycd)|*.zip;*.rpf;*.ydr;*.ytd;*.yft;*.ydd;*.ymt;*.meta;*.ycd|Todos|*.*";
			if (d.ShowDialog(this) == DialogResult.OK)
			{
				Importar(d.FileNames);
			}
		}
	}

	/// <summary>Mira lo que soltó el usuario y pasa al paso de ver qué reemplaza.</summary>
	public void Importar(string[] rutas)
	{
		// For a loose vehicle, choice 0 goes down the FiveM path without analysis. Choice 1 falls
		// through to the normal analysis. Cancelar or closing the dialog ends here.
		if (Biblioteca.VehiculoSuelto(rutas))
		{
			int eleccion = Estilo.Preguntar(this, "¿Para dónde es?", "Es un vehículo. ¿Lo quieres en FiveM o en GTA V (modo historia)?", new string[3] { "FiveM", "GTA V (modo historia)", "Cancelar" });
			if (eleccion == 0)
			{
				Analisis fivem;
				try
				{
					fivem = Biblioteca.VehiculoFiveM(rutas, NombreServidor);
				}
				catch (Aviso av)
				{
					Problema(av.Message, null, null, "No se pudo");
					return;
				}
				// A null result leaves the current page unchanged.
				if (fivem != null)
				{
					Actual = fivem;
					RecienGuardado = null;
					Ir("instalar");
				}
				return;
			}
			if (eleccion != 1)
			{
				return;
			}
		}
		Analisis a = null;
		// The analysis result is stored in the captured variable a, so the completion delegate can
		// read it. A non-null Hecho sends the user to the packs page. If a is still null, nothing
		// changes.
		Trabajar("Mirando tu mod…", (Action<string> e) =>
		{
			a = Biblioteca.Analizar(rutas, e);
			return a.Hecho;
		}, delegate
		{
			if (a == null || a.Hecho != null)
			{
				if (a?.Hecho != null)
				{
					Ir("packs");
				}
				return;
			}
			Actual = a;
			RecienGuardado = null;
			Ir("instalar");
			// Files without a Destino open QueEs. BeginInvoke defers this until the new page has
			// been built.
			if (a.Archivos.Any((Archivo x) => x.Destino == null))
			{
				BeginInvoke((Action)delegate
				{
					QueEs(a);
				});
			}
		});
	}

	/// <summary>El nombre que tiene un vehículo en el servidor de FiveM.</summary>
	private string NombreServidor(string raiz)
	{
		// When SimularNombre is set, its return value replaces the text prompt.
		if (SimularNombre == null)
		{
			return PedirTexto("Vehículo del servidor", "«" + raiz + "» no es un vehículo del GTA V: va para tu servidor de rol con texoverride (carpeta plugins de FiveM). ¿Cómo se llama en el servidor? Es el nombre de su archivo, sin .yft (lo ves en plugins\\texoverride.log, en las líneas «Server file»). Ojo: texoverride solo cambia el modelo y las texturas; el manejo (.meta) sigue siendo el del servidor.", raiz);
		}
		return SimularNombre(raiz);
	}

	/// <summary>Cambia qué reemplaza un grupo de archivos (un arma, un vehículo o una prenda).</summary>
	private void CambiarGrupo(List<Archivo> g, string tipo = null)
	{
		// The root name comes from the first file, so g must not be empty.
		string raiz = Grupos.Raiz(g[0].Nombre);
		// When every file is bound for @fivem, only texoverride files can be renamed; any other
		// case is left as it is.
		if (g.All((Archivo x) => x.Destino?.Rpf == "@fivem"))
		{
			if (!g.All((Archivo x) => Plugins.EnTexOverrides("\\" + x.Destino.Interna)))
			{
				Pista("Esto va tal cual en tu FiveM: no hay nada que elegir.", null);
				return;
			}
			// The name is trimmed and lowercased. An empty result, or the same name as before,
			// changes nothing. Each file is then renamed from raiz to the new name and pointed at
			// plugins\tex_overrides.
			string nuevo = NombreServidor(raiz)?.Trim().ToLowerInvariant();
			if (string.IsNullOrEmpty(nuevo) || nuevo == raiz)
			{
				return;
			}
			if (!Regex.IsMatch(nuevo, "^[a-z0-9_]+$"))
			{
				Pista("El nombre del vehículo solo lleva letras, números y _ (por ejemplo scoutpd).", null);
				return;
			}
			foreach (Archivo archivo in g)
			{
				archivo.Nombre = Grupos.Renombrar(archivo.Nombre, raiz, nuevo).ToLowerInvariant();
				archivo.Destino = new Pieza
				{
					Rpf = "@fivem",
					Interna = "plugins\\tex_overrides\\" + archivo.Nombre,
					Que = archivo.Nombre + " (vehículo del servidor, carpeta plugins de FiveM)"
				};
			}
			return;
		}
		if (tipo == "arma" || tipo == "vehiculo")
		{
			// For weapons or vehicles, when a FiveM install exists, any file without a Destino
			// gets a default @skin target inside skin_final.rpf, named by its lowercased file
			// name. Files that already have a Destino keep it.
			if (Datos.Config.Instalaciones.Any((Instalacion i) => i.EsFiveM))
			{
				foreach (Archivo archivo in g)
				{
					if (archivo.Destino == null)
					{
						archivo.Destino = new Pieza
						{
							Rpf = "@skin",
							Interna = "content\\skin.rpf\\x64\\skin_final.rpf\\" + archivo.Nombre.ToLowerInvariant(),
							Que = Indice.Amigable(archivo.Nombre)
						};
					}
				}
			}
		}
		// The game index is needed only when some file is not @skin. An Aviso from Asegurar
		// cancels the change and shows its message.
		if (!g.All((Archivo x) => x.Destino?.Rpf == "@skin"))
		{
			try
			{
				Indice.Asegurar(null);
			}
			catch (Aviso av)
			{
				Problema(av.Message, null, null, "No se pudo");
				return;
			}
		}
		if (tipo == "ropa" || (tipo == null && Grupos.EsRopa(g[0].Nombre)))
		{
			// The model is the first .ydd file, or the first file if there is none. Its own
			// options are preferred over an index search.
			Archivo modelo = g.FirstOrDefault((Archivo x) => x.Nombre.EndsWith(".ydd", StringComparison.OrdinalIgnoreCase)) ?? g[0];
			using (Selector s = new Selector(Grupos.Que(g), (modelo.Opciones.Count > 0) ? modelo.Opciones : Indice.Buscar((tipo == "ropa") ? "p_head" : Grupos.Que(g), ".ydd", 300), (string q) => Indice.Buscar(q, ".ydd", 300), null))
			{
				if (s.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				string[] partes = s.Elegido.Interna.Split('\\');
				// The target becomes the parent folder, then "^", then the file name without its
				// extension. For example, "a\b\c.ydd" gives "b^c", and a path with no backslash
				// gives just "c".
				Grupos.Cambiar(g, ((partes.Length > 1) ? (partes[partes.Length - 2] + "^") : "") + Path.GetFileNameWithoutExtension(partes[partes.Length - 1]));
			}
		}
		else
		{
			// Weapon options are top-level names starting with "w_", excluding those ending in
			// "_mag" plus a digit or in "_hi". So "w_pi_pistol_mag1" is dropped. Each option
			// becomes an @juego .ydr entry, sorted by Que.
			List<Lugar> ops = (tipo == "arma") ? (from k in Rpf.Nombres().Keys
				where !k.Contains('\\') && k.StartsWith("w_") && !Regex.IsMatch(k, "_(mag\\d|hi)$")
				select new Lugar
				{
					Rpf = "@juego",
					Interna = k + ".ydr"
				}).OrderBy((Lugar l) => l.Que).ToList() : ((tipo == "vehiculo") ? Grupos.Opciones("vehiculo") : Grupos.Opciones(raiz));
			// Searching filters the list already in memory, matching Que or Interna without regard
			// to case.
			using (Selector s = new Selector(Grupos.Que(g), ops, (string t) => ops.Where((Lugar l) => l.Que.Contains(t, StringComparison.OrdinalIgnoreCase) || l.Interna.Contains(t, StringComparison.OrdinalIgnoreCase)).ToList(), null))
			{
				if (s.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				// Cambiar returns how many files found no place under the chosen name.
				int sinLugar = Grupos.Cambiar(g, Path.GetFileNameWithoutExtension(s.Elegido.Interna));
				if (sinLugar > 0)
				{
					Pista($"{sinLugar} archivo(s) no tienen lugar en tu juego con ese nombre: quedan en rojo. Elige otra con «Cambiar qué reemplaza…».", null);
				}
			}
		}
	}

	/// <summary>Tercer paso: el mod ya está guardado y se elige dónde se instala.</summary>
	private Control PasoTres()
	{
		// Ir only shows this step while RecienGuardado is set, so m is not null here.
		Mod m = RecienGuardado;
		TableLayoutPanel t = Pagina("Instálalo", "", $"\"{m.Nombre}\" ya está guardado en tu biblioteca ({m.Piezas.Count} archivos). Elige dónde lo instalo.");
		Agregar(t, new Pasos(3, NombresPasos));
		Eleccion destinos = Destinos(m, null);
		Agregar(t, destinos.Panel);
		FlowLayoutPanel fila = Estilo.Fila();
		Boton instalar = new Boton("Instalar", true);
		instalar.Width = 200;
		instalar.Click += delegate
		{
			// After installing, both states are cleared so the next visit to the install page
			// starts over at the first step.
			InstalarEn(m, destinos, () =>
			{
				Actual = null;
				RecienGuardado = null;
				Ir("instalado");
			});
		};
		Boton guardar = new Boton("Solo guardarlo (lo instalo después)", false);
		guardar.Height = 46;
		guardar.Click += delegate
		{
			Actual = null;
			RecienGuardado = null;
			Ir("mods");
		};
		fila.Controls.AddRange(new Control[2] { instalar, guardar });
		Agregar(t, fila);
		return t;
	}

	/// <summary>Dónde conviene instalar el mod: la primera instalación de FiveM si hay, si no las de GTA V cuando le sirve.</summary>
	internal static List<Instalacion> Recomendadas(Mod m)
	{
		// Only the first FiveM installation is recommended. Without one, GTA V installs are
		// returned only when SirveEnGta holds; otherwise the list is empty.
		List<Instalacion> fivem = Datos.Config.Instalaciones.Where((Instalacion i) => i.EsFiveM).ToList();
		if (fivem.Count > 0)
		{
			return fivem.Take(1).ToList();
		}
		if (!SirveEnGta(m))
		{
			return new List<Instalacion>();
		}
		return Datos.Config.Instalaciones.Where((Instalacion i) => !i.EsFiveM).ToList();
	}

	private static bool SirveEnGta(Mod m)
	{
		// A piece counts if it is not @fivem and, when it is @skin, is a "w_" weapon. A mod made
		// only of @skin vehicle pieces returns false.
		return m.Piezas.Any((Pieza p) => p.Rpf != "@fivem" && (p.Rpf != "@skin" || p.Nombre.StartsWith("w_", StringComparison.OrdinalIgnoreCase)));
	}
}
