/*
 * Builds the account side of the main window: the install confirmation dialog for a web pack, the
 * "cuenta" page, the Store variant of the app section, the web downloads gallery, code redemption,
 * the background account refresh, the update and expired-premium notices, and manual game folder
 * selection. Pages come from Pagina as a TableLayoutPanel and are filled with Agregar. After a
 * change in state they are rebuilt by calling Ir with a page key. Slow work goes through Trabajar:
 * the background step stores its result in a captured local, and the completion callback reads it.
 * State is shared through cuenta, pagina and Datos.Config, and Datos.Guardar saves the config.
 */
using System.Text;
using System.Text.RegularExpressions;
using static NorroVex.Fotos;
using static NorroVex.Tema;
using Timer = System.Windows.Forms.Timer;

namespace NorroVex;

public partial class Principal : Ventana
{
	// Lo que pregunta la ventana antes de instalar: qué es, de quién, si es tuyo o premium y dónde va.
	public Eleccion ConfirmarInstalar(InfoPack i)
	{
		// ok becomes true only in the Instalar handler, so closing the dialog any other way makes
		// the method return null.
		bool ok = false;
		using var f = new Ventana("Instalar desde la web", libre: false, altoBarra: 40)
		{
			StartPosition = FormStartPosition.CenterParent,
			Width = 900
		};
		var c = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(32, 24, 32, 20), BackColor = Tema.Fondo };
		c.Controls.Add(new Titulo("Vas a", "instalar", 22) { Width = 820 });
		var zona = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 8) };
		var cuadro = new Tarjeta { Size = new Size(362, 242), Padding = new Padding(1), ColorBorde = Rojo, Margin = new Padding(0, 0, 22, 0) };
		var foto = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Tema.Panel };
		// If there is no image, or the bytes can't be decoded, the dialog falls back to SinFoto
		// and still opens.
		try { foto.Image = i.FotoBytes != null ? Image.FromStream(new MemoryStream(i.FotoBytes)) : SinFoto(); }
		catch (Exception) { foto.Image = SinFoto(); }
		cuadro.Controls.Add(foto);
		zona.Controls.Add(cuadro);
		var pie = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Color.Transparent, MaximumSize = new Size(440, 0) };
		// The badge checks Comprado first, then Regalo, then Premium, so a bought premium pack
		// reads "Comprado". Red is used only for premium that hasn't been bought.
		pie.Controls.Add(Estilo.Rotulo(i.Comprado ? "Comprado · es tuyo" : i.Regalo ? "Regalo · gratis para ti" : i.Premium ? "Premium" : "Gratis", i.Premium && !i.Comprado ? RojoClaro : Gris));
		pie.Controls.Add(new Label { Text = i.Nombre.ToUpperInvariant(), Font = Cond(20, true), ForeColor = Texto, AutoSize = true, MaximumSize = new Size(430, 0), Margin = new Padding(0, 0, 0, 8), BackColor = Color.Transparent });
		// Known Tipo values get fixed text. Any other type is clothing or equipment: a Destino of
		// "fivem" comes first, then an Id ending in ":dos"; everything else is GTA V equipment.
		string lo = i.Tipo switch
		{
			"arma" => "Arma para FiveM",
			"skin" => "Mod de Mis skins para FiveM",
			"vehiculo" => "Vehículo para FiveM",
			"animacion" => "Animaciones para FiveM",
			"servidor" => "Ropa para tu servidor de rol (va en la carpeta plugins de FiveM; solo la ves tú)",
			"comunidad" => "Mod de la comunidad",
			"original" => "El original del autor, tal como lo publicó",
			_ => i.Destino == "fivem" ? "Ropa para FiveM (va en su carpeta mods, un archivo por prenda)" : (i.Id?.EndsWith(":dos") ?? false) ? "Ropa (va en tu GTA V y en la carpeta mods de FiveM)" : "Equipo (va en tu GTA V)"
		};
		// Reemplaza is a comma list; empty entries are dropped and spaces trimmed. Names starting
		// with "w_" are renamed through Indice.Amigable on their base name plus ".ydr", and a
		// trailing " (...)" is cut off. Distinct runs after the renaming, so two files that end up
		// with the same name count once.
		var sustituyen = (i.Reemplaza ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(x => x.StartsWith("w_") ? Regex.Replace(Indice.Amigable(Path.GetFileNameWithoutExtension(x) + ".ydr"), " \\(.*\\)$", "") : x).Distinct().ToList();
		// Up to four replaced names are listed. For example, with 6 distinct names the first four
		// are shown, followed by " y 2 más".
		pie.Controls.Add(Estilo.Etiqueta("De " + i.Autor + "\n" + lo + (sustituyen.Count == 0 ? "" : "\nReemplaza: " + string.Join(", ", sustituyen.Take(4)) + (sustituyen.Count > 4 ? $" y {sustituyen.Count - 4} más" : "")), 11.5f, Texto, 430));
		pie.Controls.Add(Estilo.Etiqueta(i.Regalo ? "Un regalo canjeado no es premium: se queda aunque no tengas premium." : i.Premium ? "Si tu premium vence, la app lo retira y vuelve el original." : "Lo puedes quitar cuando quieras desde \"Instalado\".", 10, GrisOscuro, 430));
		zona.Controls.Add(pie);
		c.Controls.Add(zona);
		// Destinos gets the Parecido value and a short label: up to three replaced names plus " y
		// N más", or the pack name when nothing is replaced. Its Panel goes into the dialog, and
		// the whole object is what the method returns on confirm.
		var d = Destinos(Parecido(i), sustituyen.Count == 0 ? i.Nombre : string.Join(", ", sustituyen.Take(3)) + (sustituyen.Count > 3 ? $" y {sustituyen.Count - 3} más" : ""));
		c.Controls.Add(d.Panel);
		if (i.Tipo == "animacion")
		{
			// Avisar antes: qué animaciones tuyas de FiveM se pueden reemplazar (van con copia y se recuperan).
			var tuyas = Datos.Config.Instalaciones.Where(x => x.EsFiveM).SelectMany(x => Ordenar.AnimacionesDe(x)).Distinct().ToList();
			// The warning appears only when some FiveM installation already has animations. It
			// shows four names at most and ends in an ellipsis if there are more.
			if (tuyas != null && tuyas.Count > 0)
				c.Controls.Add(Estilo.Etiqueta("Ya tienes animaciones en tu FiveM (" + string.Join(", ", tuyas.Take(4)) + (tuyas.Count > 4 ? "…" : "") + "): las que cambien lo mismo las guardo aparte, con copia. Lo deshaces en Instalado.", 10.5f, RojoClaro, 830));
		}
		c.Controls.Add(Estilo.Etiqueta("Guardo copia de todo: lo puedes deshacer desde Instalado.", 10, GrisOscuro, 830));
		var botones = Estilo.Fila();
		var si = new Boton("Instalar", true) { Width = 200 };
		// ok must be set before Close, because ShowDialog returns on Close and the return
		// statement reads ok right after.
		si.Click += (_, _) => { ok = true; f.Close(); };
		var no = new Boton("Cancelar") { Height = 46 };
		no.Click += (_, _) => f.Close();
		botones.Controls.AddRange([si, no]);
		botones.Padding = new Padding(32, 10, 32, 16);
		f.Armar(c, botones);
		// Focus is given once the dialog is shown, so the install button is the focused control
		// when the window first appears.
		f.Shown += (_, _) => si.Focus();
		f.Height = 700;
		f.ShowDialog(this);
		return ok ? d : null;
	}

	// La cuenta de Discord de la web en la app: el plan, los regalos, dónde va la ropa y los enlaces de la web.
	private Control MiCuenta()
	{
		var t = Pagina("Mi", "cuenta", "La cuenta de Discord de la web en esta app: con ella sabe si tienes premium, tester o regalos, y baja lo que eliges con \"Instalar con la app\".");
		var tarjeta = new Tarjeta { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 4, 0, 10), MinimumSize = new Size(680, 0), Padding = new Padding(24, 18, 24, 14) };
		var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
		// y can be null even while connected, so every use below checks it or falls back:
		// "Conectada" as the badge, "Tu cuenta" as the name.
		var y = cuenta.Yo;
		if (!cuenta.Conectada)
		{
			stack.Controls.Add(Estilo.Rotulo("Sin conectar", Gris));
			stack.Controls.Add(Estilo.Etiqueta("Toca \"Entrar con Discord\": se abre la web, entras como siempre y tocas Conectar. La app guarda un acceso propio, cifrado para tu usuario de Windows, que vence a los 30 días sin usarla y que puedes desconectar desde la web (Mi perfil → Apps conectadas).", 11.5f, Texto, 640));
		}
		else
		{
			// "premium" shows PlanNombre or "Premium", "tester" shows "Tester", and any other plan
			// shows "Gratis". Grey is used only when the plan is exactly "gratis"; any other
			// value, unknown ones included, is red.
			stack.Controls.Add(Estilo.Rotulo(y != null ? (y.Plan == "premium" ? (y.PlanNombre ?? "Premium") : (y.Plan == "tester" ? "Tester" : "Gratis")) : "Conectada", y?.Plan == "gratis" ? Gris : RojoClaro));
			stack.Controls.Add(new Label { Text = (y?.Nombre ?? "Tu cuenta").ToUpperInvariant(), Font = Cond(22, true), ForeColor = Texto, AutoSize = true, Margin = new Padding(0, 0, 0, 8), BackColor = Color.Transparent });
			List<string> lineas = [];
			if (y != null)
			{
				// Vence goes through DateTime.TryParse. A value that doesn't parse shows "sin
				// vencimiento", and a parsed one shows as day/month/year.
				lineas.Add(y.Premium ? (y.PlanNombre ?? "Premium") + " " + (DateTime.TryParse(y.Vence, out var v) ? $"hasta el {v:dd/MM/yyyy}" : "sin vencimiento") : y.Tester ? $"Tester: te quedan {y.CupoTester} de {y.CupoTesterDe} descargas premium este mes" : "Gratis: lo libre y lo original de terceros. Lo premium pide premium.");
				// RegalosQuedan is nullable, and the gift line appears only for premium accounts
				// where it has a value.
				if (y.Premium && y.RegalosQuedan is int re)
					lineas.Add($"Regalos: te quedan {re} de {y.RegalosMes} este mes");
				if (y.RegalosRecibidos > 0)
					lineas.Add($"Recibiste {y.RegalosRecibidos} regalo(s): están en \"Mis descargas de la web\"");
				if (y.Packs.Count > 0)
					lineas.Add("Packs comprados: " + string.Join(", ", y.Packs.Select(x => $"{x.Nombre} ({x.Items} mods, {x.Fecha})")));
				// At most the first five orders are listed.
				foreach (var e in y.Encargos.Take(5))
					lineas.Add($"Encargo: {e.Tipo} · {e.Estado} ({e.Fecha})");
				if (y.Insignias.Count > 0)
					lineas.Add("Insignias: " + string.Join(", ", y.Insignias.Select(x => x.Nombre)));
				if (!y.Terminos)
					lineas.Add("Falta aceptar los Términos de uso en la web para descargar.");
			}
			stack.Controls.Add(Estilo.Etiqueta(string.Join("\n", lineas), 11.5f, Texto, 640));
			stack.Controls.Add(Estilo.Etiqueta("Si tu premium vence, la app retira sus mods premium y vuelven los originales (los regalos y lo gratis se quedan).", 10, GrisOscuro, 640));
		}
		tarjeta.Controls.Add(stack);
		Agregar(t, tarjeta);
		var fila = Estilo.Fila();
		if (!cuenta.Conectada)
		{
			var si = new Boton("Entrar con Discord", true) { Width = 240 };
			si.Click += (_, _) => EntrarConDiscord();
			fila.Controls.Add(si);
		}
		else
		{
			var codigo = new Boton("Tengo un código…", true);
			codigo.Click += (_, _) => TengoCodigo();
			var actualizar = new Boton("Actualizar") { Height = 46 };
			actualizar.Click += (_, _) => RevisarCuenta();
			var salir = new Boton("Salir de mi cuenta") { Height = 46 };
			// Signing out clears the session, repaints the bar so it shows the new state, and
			// rebuilds whatever page is current.
			salir.Click += (_, _) => { cuenta.Salir(); Barra.Invalidate(); Ir(pagina); };
			var fallo = new Boton("Reportar un fallo…") { Height = 46 };
			fallo.Click += (_, _) => ReportarFallo();
			fila.Controls.AddRange([codigo, actualizar, salir, fallo]);
		}
		Agregar(t, fila);
		if (cuenta.Conectada && y != null)
		{
			Agregar(t, Estilo.Rotulo("Dónde va la ropa"));
			Agregar(t, Estilo.Etiqueta("Chalecos, uniformes, cascos y equipo. «En FiveM» pone un archivo por prenda en la carpeta mods de FiveM, sin tocar tu GTA V.", 10.5f, Gris, 860));
			var opciones = Estilo.Fila();
			// Each OpcionesRopa pair becomes a button, and the one equal to RopaDestino gets a
			// check mark and the primary style.
			foreach (var (v, txt) in OpcionesRopa)
			{
				var b = new Boton((v == y.RopaDestino ? "✓ " : "") + txt, v == y.RopaDestino) { Height = 46 };
				// Clicking the current choice does nothing. Another choice is saved in the
				// background, logged, and the account page is reopened so the check mark moves.
				b.Click += (_, _) => { if (v != y.RopaDestino) Trabajar("Guardando…", _ => { cuenta.CambiarRopa(v); Datos.Registrar("La ropa va ahora: " + txt + "."); return null; }, () => Ir("cuenta")); };
				opciones.Controls.Add(b);
			}
			Agregar(t, opciones);
		}
		var web = Estilo.Fila();
		// Each key is a page name passed to Ir.
		var abrir = new (string k, string txt)[] { ("web", "Mis descargas de la web"), ("registro", "Historial") };
		foreach (var (k, txt) in abrir)
		{
			var b = new Boton(txt) { Height = 46 };
			b.Click += (_, _) => Ir(k);
			web.Controls.Add(b);
		}
		Agregar(t, web);
		Agregar(t, Estilo.Rotulo("La app"));
		var exe = Environment.ProcessPath;
		// enlaces is true only when the config has the protocol on and it is really registered for
		// this executable path. If either one is missing, the button offers to turn it on.
		var enlaces = (Datos.Config.Protocolo == true) && exe != null && Protocolo.Registrado(exe);
		Agregar(t, Estilo.Etiqueta($"Versión {Actualizador.Actual}. " + (enlaces ? "Los botones \"Instalar con la app\" de la web abren esta app (norrovex://, solo tu usuario de Windows)." : "Los botones \"Instalar con la app\" de la web no abren esta app: actívalo para instalar con un clic."), 11, Gris, 860));
		var acciones = Estilo.Fila();
		var actualizarApp = new Boton("Buscar actualizaciones") { Height = 46 };
		actualizarApp.Click += (_, _) => BuscarVersion(decirSiNada: true);
		var enlacesApp = new Boton(enlaces ? "Que la web no abra la app" : "Abrir los enlaces de la web con la app") { Height = 46 };
		// The toggle removes or registers the protocol, keeps the config flag in step, saves, and
		// rebuilds the page so its text and button match the new state.
		enlacesApp.Click += (_, _) =>
		{
			if (enlaces)
			{
				Protocolo.Quitar();
				Datos.Config.Protocolo = false;
			}
			else
			{
				Protocolo.Registrar(exe);
				Datos.Config.Protocolo = true;
			}
			Datos.Guardar();
			Ir("cuenta");
		};
		acciones.Controls.AddRange([actualizarApp, enlacesApp]);
		Agregar(t, acciones);
		return t;
	}

	// La app de la Microsoft Store: la versión y los enlaces a la Store y a la web (términos, privacidad, reportar).
	private void LaAppTienda(TableLayoutPanel t)
	{
		// The Store build shows no update search and no protocol toggle, only this text and the
		// links below.
		Agregar(t, Estilo.Etiqueta($"Versión {Actualizador.Actual} de la Microsoft Store: la Store la mantiene al día. Los botones \"Instalar con la app\" de la web abren esta app. " +
			"Para reportar un mod o un perfil que no debería estar, usa el botón Reportar de la web (abajo a la izquierda en la página de mods, o en el perfil).", 11, Gris, 860));
		var acciones = Estilo.Fila();
		// Each text/address pair becomes a button that opens its address with AbrirEnlace. The
		// first is a Store URI, the rest are pages of Cuenta.Web.
		foreach (var (txt, url) in new[] {
				("Actualizaciones en la Store", "ms-windows-store://downloadsandupdates"),
				("Términos de uso", Cuenta.Web + "/terminos"),
				("Privacidad", Cuenta.Web + "/privacidad"),
				("Reportar un mod", Cuenta.Web + "/") })
		{
			var b = new Boton(txt) { Height = 46 };
			b.Click += (_, _) => AbrirEnlace(url);
			acciones.Controls.Add(b);
		}
		Agregar(t, acciones);
	}

	// Lo que guardaste en la web o te regalaron, para instalarlo con la app.
	private Control MisDescargasWeb()
	{
		var t = Pagina("Mis descargas", "de la web", "Tus armas guardadas en la web (Mis armas), las compartidas que guardaste y los regalos que recibiste. Haz doble clic en una para instalarla.");
		var galeria = new Galeria();
		// Without a connection the page shows a sign-in button and returns early, so the web is
		// never queried.
		if (!cuenta.Conectada)
		{
			galeria.Vacia("Entra con tu cuenta para ver lo que tienes en la web.");
			Agregar(t, galeria, true);
			var si = new Boton("Entrar con Discord", true) { Width = 240 };
			si.Click += (_, _) => EntrarConDiscord();
			var fila = Estilo.Fila();
			fila.Controls.Add(si);
			Agregar(t, fila);
			return t;
		}
		galeria.Vacia("Buscando en la web…");
		Agregar(t, galeria, true);
		// The gallery first shows a placeholder, and LlenarDeLaWeb then fills it with the web
		// entries.
		LlenarDeLaWeb(galeria);
		galeria.Abrir += AbrirTarjetaWeb;
		var botones = Estilo.Fila();
		var instalar = new Boton("Instalar…", true);
		instalar.Click += (_, _) => InstalarElegidaDeLaWeb(galeria);
		var codigo = new Boton("Tengo un código…") { Height = 46 };
		codigo.Click += (_, _) => TengoCodigo();
		var actualizar = new Boton("Actualizar") { Height = 46 };
		// Refreshing rebuilds the page, which runs the web query again.
		actualizar.Click += (_, _) => Ir("web");
		botones.Controls.AddRange([instalar, codigo, actualizar]);
		Agregar(t, botones);
		return t;
	}

	// La foto de una tarjeta de la web: se guarda en la carpeta de fotos como "web_<hash>.png" y se renueva a diario.
	private string FotoWeb(DeLaWeb x)
	{
		var carpeta = Path.Combine(Datos.Carpeta, "fotos");
		Directory.CreateDirectory(carpeta);
		// The file name uses the first 16 hex characters of the SHA-1 of x.U, so the same address
		// always maps to the same cached file.
		var destino = Path.Combine(carpeta, "web_" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(x.U))).Substring(0, 16) + ".png");
		// A cached file written less than one day ago is reused without asking the web.
		if (File.Exists(destino) && DateTime.Now - File.GetLastWriteTime(destino) < TimeSpan.FromDays(1))
			return destino;
		// F is passed only when it isn't empty; otherwise the request carries null.
		var bytes = cuenta.Foto(new Protocolo.Pedido(x.U, null, string.IsNullOrEmpty(x.F) ? null : x.F));
		// When the download returns nothing, the method returns null and writes no file.
		if (bytes == null) return null;
		File.WriteAllBytes(destino, bytes);
		return destino;
	}

	/// <summary>
	/// Requires a signed-in account (PedirEntrar), and blank input cancels. The trimmed code is
	/// checked in the background. If it matches, it is logged, noting whether it was a gift, and
	/// the install starts through InstalarDeLaWeb with its U and name. A null result ends without
	/// doing anything.
	/// </summary>
	private void TengoCodigo()
	{
		if (!PedirEntrar("usar un código")) return;
		var codigo = PedirTexto("Tengo un código", "Escribe el código que te pasaron: CM-XXXX-XX (un arma o mod compartido) o RG-XXXX-XX (un regalo: queda canjeado para tu cuenta).", "");
		if (string.IsNullOrWhiteSpace(codigo)) return;
		CodigoWeb hecho = null;
		Trabajar("Mirando el código…", _ => { hecho = cuenta.UsarCodigo(codigo.Trim()); return null; }, () =>
		{
			if (hecho == null) return;
			Datos.Registrar("Usaste el código " + hecho.Codigo + (hecho.Regalo ? " (un regalo)" : "") + ": \"" + hecho.Nombre + "\".");
			InstalarDeLaWeb(new Protocolo.Pedido(hecho.U, hecho.Nombre, null));
		});
	}

	// Relee la cuenta en segundo plano; si el premium venció, retira los mods premium y vuelven los originales.
	public void RevisarCuenta()
	{
		if (!cuenta.Conectada) return;
		// LeerYo runs on the thread pool, and any exception turns into null, so the continuation
		// always reads r.Result without throwing.
		Task.Run(() => { try { return cuenta.LeerYo(); } catch (Exception) { return null; } }).ContinueWith(r =>
		{
			// The window handle must exist for BeginInvoke, which moves the rest onto the UI
			// thread.
			if (!IsHandleCreated) return;
			BeginInvoke(new Action(() =>
			{
				// The bar and an open account page are refreshed even when the read failed.
				Barra.Invalidate();
				if (pagina == "cuenta") Ir("cuenta");
				var yo = r.Result;
				if (yo == null) return;
				// The check time is recorded and saved only after a successful read.
				Datos.Config.RevisoPremium = DateTime.Now;
				Datos.Guardar();
				// With premium kept, or no premium mod installed, nothing is withdrawn and only
				// RevisarManejo(false) runs.
				if (yo.ConservarPremium || !Datos.Mods().Any(m => m.Premium))
				{
					RevisarManejo(false);
					return;
				}
				List<string> hechos = null;
				// Otherwise Instalador.RetirarPremium runs in the background and returns the names
				// it withdrew. The notice appears only if at least one was withdrawn.
				Trabajar("Tu premium venció: retirando los mods premium…", e => { hechos = Instalador.RetirarPremium(e); return null; }, () =>
				{
					if (hechos?.Count > 0)
						AvisoPremiumVencido(hechos);
					if (pagina is "mods" or "instalado")
						Ir(pagina);
					// RevisarManejo is queued with BeginInvoke so it runs after this completion
					// callback has finished.
					BeginInvoke(new Action(() => RevisarManejo(false)));
				});
			}));
		});
	}

	/// <summary>
	/// Lists up to six withdrawn names and adds an ellipsis if there are more. It returns the value
	/// from Estilo.Preguntar.
	/// </summary>
	public int AvisoPremiumVencido(List<string> hechos) => Estilo.Preguntar(this, "Tu premium venció",
		$"Como dice el permiso que aceptaste, retiré {hechos.Count} mod(s) premium y volvieron los originales:\n\n{string.Join("\n", hechos.Take(6).Select(h => "• " + h))}{(hechos.Count > 6 ? "\n…" : "")}\n\n" +
		"Los regalos que canjeaste y los mods gratis siguen instalados. Si renuevas premium, los vuelves a instalar desde la web con un clic.", "Entendido");

	// El aviso de una versión nueva: si es obligatoria, actualizar o cerrar la app; si no, actualizar o dejarlo para luego.
	public int AvisoVersion(Actualizador.Nueva n) => Actualizador.Obligatoria(n) ? Estilo.Preguntar(this, "Tienes que actualizar la app", $"Tu versión ({Actualizador.Actual}) ya no funciona con la web: hace falta la {n.Version}.\n\nLa bajo de la web, compruebo su huella SHA-256 y reinicio la app. Tarda un momento y tus mods, tu cuenta y tu configuración no cambian.", "Actualizar", "Cerrar la app") : Estilo.Preguntar(this, "Hay una versión nueva", $"La versión {n.Version} de la app ya está (tienes la {Actualizador.Actual}).\n\nLa bajo de la web, compruebo su huella SHA-256 y reinicio la app. Tus mods, tu cuenta y tu configuración no cambian.", "Actualizar", "Ahora no");

	// Guarda la carpeta del juego elegida a mano si es válida; si no, devuelve el error.
	internal static string PonerAMano(bool fivem, string elegido)
	{
		// The validator is chosen by fivem. It returns either a resolved folder or an error text.
		var (resultado, error) = fivem ? Rutas.ValidarFiveM(elegido) : Rutas.ValidarGta(elegido);
		// An error text means nothing is stored. A null return from this method means success.
		if (error != null) return error;

		var c = Datos.Config;
		// For GTA V both GtaAMano and RutaGta take the new folder; for FiveM only FiveMAMano does.
		if (fivem) c.FiveMAMano = resultado; else c.GtaAMano = c.RutaGta = resultado;
		HacerPrincipal(fivem, resultado);
		Datos.Registrar($"Elegiste a mano tu {(fivem ? "FiveM" : "GTA V")}: {resultado}.");
		return null;
	}
}
