using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace NorroVex;

/// <summary>
/// La app por dentro, con tu sesión: te pide la lista que te toca, baja los packs elegidos y manda el código para
/// desbloquear un auto. Todo pasa por la web, que es quien decide qué puedes bajar.
/// </summary>
public class Cuenta
{
    /// <summary>
    /// Adónde habla la app. La variable <c>DALTAVO_WEB</c> solo sirve para probar contra otra web (una local, por ejemplo).
    /// </summary>
    public static string Web
    {
        get
        {
            var o = Environment.GetEnvironmentVariable("DALTAVO_WEB");
            // An empty DALTAVO_WEB counts as unset. The trailing slash is trimmed because every
            // route is appended starting with "/".
            return (o is { Length: > 0 } ? o : "https://mods.daltavo.net").TrimEnd('/');
        }
    }

    /// <summary>Dónde queda guardada la sesión, cifrada para este usuario de Windows.</summary>
    private static string Archivo => Path.Combine(Datos.Carpeta, "cuenta.bin");

    /// <summary>
    /// This is the entropy for ProtectedData. Changing it makes every saved cuenta.bin unreadable,
    /// so each user would have to sign in with Discord again.
    /// </summary>
    private static readonly byte[] Sal = Encoding.UTF8.GetBytes("NorroVex.cuenta");

    /// <summary>Un cliente propio, porque la descarga puede esperar turno en la cola y tardar más que un API normal.</summary>
    private readonly HttpClient http;
    private string? token;

    public Yo? Yo { get; private set; }
    public bool Conectada => token != null;

    /// <summary>Tu cuenta tal como se muestra, para el arranque y la pestaña "Mi cuenta".</summary>
    public string Nombre => Conectada ? (Yo != null ? Yo.Nombre + " · " + Yo.Plan : "Tu cuenta") : "Sin conectar";

    public Cuenta()
    {
        // Redirects are not followed. A 3xx comes back as is and does not count as success.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            // The 30-minute timeout covers the whole pack download, not only the headers. A slow
            // link that needs longer fails with the "tardó demasiado" message.
            Timeout = TimeSpan.FromMinutes(30),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"NorroVex/{Actualizador.Actual}");
        try
        {
            // A missing file just means signed out. Only CryptographicException is caught, so an
            // I/O error while reading still propagates out of the constructor.
            if (File.Exists(Archivo))
                token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Archivo), Sal, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            // Es de otro equipo o se dañó: no hay nada que recuperar, pide conectarse de nuevo.
            token = null;
        }
    }

    private void Guardar(string t)
    {
        token = t;
        Directory.CreateDirectory(Datos.Carpeta);
        // The token is written encrypted for the current Windows user, so it is useless under
        // another account or on another machine.
        File.WriteAllBytes(Archivo, ProtectedData.Protect(Encoding.UTF8.GetBytes(t), Sal, DataProtectionScope.CurrentUser));
    }

    private void Olvidar()
    {
        token = null;
        Yo = null;
        // A file that is already gone is not an error here. File.Delete does nothing when the path
        // does not exist.
        try { File.Delete(Archivo); }
        catch (IOException) { }
    }

    /// <summary>
    /// Conecta tu cuenta: abre el navegador en la web, tú entras con Discord
    /// y la web manda el <c>cma_...</c> de vuelta a un puertito que esta app deja abierto un momento.
    /// </summary>
    /// <remarks>
    /// El estado (<c>estado</c>) es lo que impide que otro nos engañe con un enlace de este inicio de sesión:
    /// solo se acepta el regreso con su propio número.
    /// </remarks>
    public void Entrar(Action<string> abrir, TimeSpan? espera = null)
    {
        // Port 0 lets the OS pick a free port. It is bound to loopback only, so other machines
        // cannot reach it.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        try
        {
            var puerto = ((IPEndPoint)escucha.LocalEndpoint!).Port;
            // 16 random bytes become 32 hex characters. The callback must echo this value exactly
            // or it is rejected.
            var estado = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var equipo = Uri.EscapeDataString(Environment.MachineName);
            abrir($"{Web}/app?conectar={estado}&puerto={puerto}&equipo={equipo}");

            var fin = DateTime.UtcNow + (espera ?? TimeSpan.FromMinutes(5));
            while (true)
            {
                var quedan = fin - DateTime.UtcNow;
                // Poll takes microseconds as an int. Five minutes is 300,000,000 µs, which fits,
                // and the clamp guards longer waits passed in espera. A request that is rejected
                // loops back here with the remaining time, so stray hits cannot extend the
                // deadline.
                if (quedan <= TimeSpan.Zero || !escucha.Server.Poll((int)Math.Min(quedan.TotalMicroseconds, int.MaxValue), SelectMode.SelectRead))
                    throw new Aviso("No llegó la respuesta de la web. Vuelve a tocar \"Entrar con Discord\".");
                using (var c = escucha.AcceptTcpClient())
                {
                    // This stops a client that connects but never sends from blocking the loop. A
                    // read timeout surfaces as IOException and that connection is skipped.
                    c.ReceiveTimeout = 5000;
                    var flujo = c.GetStream();
                    var buf = new byte[8192];
                    var leidos = 0;
                    try
                    {
                        // Basta con leer hasta el fin de los encabezados: la dirección viaja en la primera línea.
                        while (leidos < buf.Length && !Encoding.ASCII.GetString(buf, 0, leidos).Contains("\r\n\r\n"))
                        {
                            var n = flujo.Read(buf, leidos, buf.Length - leidos);
                            if (n == 0) break;
                            leidos += n;
                        }
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    var lineaPedido = Encoding.ASCII.GetString(buf, 0, leidos).Split("\r\n")[0].Split(' ');
                    // Solo atendemos al enlace de regreso de la web.
                    var path = lineaPedido.Length > 1 && lineaPedido[0] == "GET" ? new Uri("http://127.0.0.1" + lineaPedido[1]) : null;
                    var q = path == null ? null : HttpUtility.ParseQueryString(path.Query);
                    if (path?.AbsolutePath != "/listo")
                    {
                        Responder(flujo, 404, "No es aquí.");
                        continue;
                    }
                    // Both the state and the "cma_" prefix must match before anything is saved. A
                    // mismatch answers 400 and keeps waiting for the real callback.
                    if (q!["estado"] != estado || !(q["token"] ?? "").StartsWith("cma_"))
                    {
                        Responder(flujo, 400, "Este enlace no es de este inicio de sesión. Vuelve a la app y toca \"Entrar con Discord\" otra vez.");
                        continue;
                    }
                    Responder(flujo, 200, "Listo: la app ya está conectada con tu cuenta. Puedes cerrar esta pestaña y volver a la app.");
                    // The browser gets its answer before the token is stored, so the tab shows
                    // success even if writing the file then fails.
                    Guardar(q["token"]!);
                    break;
                }
            }
        }
        finally
        {
            // The listener is stopped on every exit path, including the timeout exception, so the
            // port is released.
            escucha.Stop();
        }
        // This runs after the listener is closed. If reading the account fails, the token stays
        // saved and Entrar throws.
        LeerYo();
        Datos.Registrar($"Entraste con tu cuenta de Discord ({Yo?.Nombre}).");
    }

    /// <summary>La página que ve quien entra: que no quede una ventana vacía ni sospechosa cuando termina.</summary>
    private static void Responder(Stream s, int codigo, string texto)
    {
        var html = "<!doctype html><meta charset=utf-8><title>NorroVex</title>"
            + "<body style=\"margin:0;display:grid;place-items:center;min-height:100vh;background:#09090b;color:#eeeef0;font:18px/1.5 system-ui,sans-serif\">"
            + "<div style=\"max-width:520px;padding:28px;border-top:3px solid #e5141a;background:#111114\">"
            + $"<b style=\"font-size:22px;text-transform:uppercase;letter-spacing:.06em\">Daltavo <span style=\"color:#e5141a\">Mods</span></b>"
            + $"<p>{WebUtility.HtmlEncode(texto)}</p></div>";
        var cuerpo = Encoding.UTF8.GetBytes(html);
        // Content-Length is the UTF-8 byte count, not the character count, so accented text still
        // matches the body.
        var cabeza = Encoding.ASCII.GetBytes($"HTTP/1.1 {codigo} {(codigo == 200 ? "OK" : "Error")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {cuerpo.Length}\r\nConnection: close\r\n\r\n");
        try
        {
            s.Write(cabeza);
            s.Write(cuerpo);
        }
        catch (IOException) { }
    }

    /// <summary>No debe romper la desconexión si la red ya no está.</summary>
    public void Salir()
    {
        // The server logout is best effort. The local token is forgotten even if the request
        // fails.
        try { Pedir(HttpMethod.Post, "/api/app/salir", "{}").Dispose(); }
        catch (Exception) { }
        Olvidar();
        Datos.Registrar("Saliste de tu cuenta en la app.");
    }

    /// <param name="cola">El pedido espera turno en la cola (encabezado <c>X-Cola</c>).</param>
    /// <param name="sinCorte">No se corta al cancelar: así el aviso de cancelar el turno se manda igual.</param>
    private HttpResponseMessage Pedir(HttpMethod m, string ruta, string? json = null, bool cola = false, bool sinCorte = false)
    {
        var req = new HttpRequestMessage(m, Web + ruta);
        // The token is sent as a Bearer header whenever one is held, even on routes outside
        // /api/app/.
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (cola) req.Headers.Add("X-Cola", "1");
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        HttpResponseMessage res;
        try
        {
            // Vuelve en cuanto llegan los encabezados: el cuerpo se lee después.
            res = http.Send(req, HttpCompletionOption.ResponseHeadersRead, sinCorte ? CancellationToken.None : Progreso.Corte);
        }
        catch (HttpRequestException)
        {
            throw new Aviso("No pude conectar con la web. ¿Tienes internet?");
        }
        catch (OperationCanceledException) when (Progreso.Cancelado)
        {
            throw new Aviso(Progreso.Cancelaste);
        }
        catch (TaskCanceledException)
        {
            throw new Aviso("La web tardó demasiado en responder. Prueba de nuevo.");
        }
        // Sesión vencida o desconectada desde la web: se olvida y hay que volver a entrar con Discord.
        if (res is { StatusCode: HttpStatusCode.Unauthorized } && ruta.StartsWith("/api/app/") && token != null)
        {
            Olvidar();
            res.Dispose();
            throw new Aviso("Tu sesión de la app venció o la desconectaste desde la web. Vuelve a entrar con Discord.");
        }
        return res;
    }

    private static string Error(HttpResponseMessage r)
    {
        // This blocks on .Result. The calling code runs these requests synchronously, so it must
        // not be called from the UI thread.
        var texto = r.Content.ReadAsStringAsync().Result;
        try
        {
            // The server's "error" text is shown when the body is JSON with that field. Otherwise
            // the status code is shown, for example "La web respondió 502."
            if (JsonDocument.Parse(texto).RootElement.TryGetProperty("error", out var e)) return e.GetString()!;
        }
        catch (JsonException) { }
        return $"La web respondió {(int)r.StatusCode}.";
    }

    private T Leer<T>(HttpMethod m, string ruta, string? json = null)
    {
        if (!Conectada) throw new Aviso("Primero entra con tu cuenta de Discord (Mi cuenta → Entrar con Discord).");
        using var r = Pedir(m, ruta, json);
        if (!r.IsSuccessStatusCode) throw new Aviso(Error(r));
        return JsonSerializer.Deserialize<T>(r.Content.ReadAsStringAsync().Result, Json)!;
    }

    /// <summary>
    /// Property names go out in snake_case, so Destino is sent as "destino". Reading also ignores
    /// letter case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };

    public Yo LeerYo() => Yo = Leer<Yo>(HttpMethod.Get, "/api/app/yo");

    private static string Consulta(Protocolo.Pedido p) => "u=" + Uri.EscapeDataString(p.U)
        + (p.N is null ? "" : "&n=" + Uri.EscapeDataString(p.N))
        + (p.F is null ? "" : "&f=" + Uri.EscapeDataString(p.F));

    /// <summary>Lo disponible de un vehículo, según la web.</summary>
    public InfoPack Info(Protocolo.Pedido p) => Leer<InfoPack>(HttpMethod.Get, "/api/app/info?" + Consulta(p));

    /// <summary>Tus animaciones; <paramref name="armas"/> va en la consulta solo si no está vacío.</summary>
    public TusAnimaciones Animaciones(string? armas) => Leer<TusAnimaciones>(HttpMethod.Get,
        "/api/app/animaciones" + (string.IsNullOrEmpty(armas) ? "" : "?armas=" + Uri.EscapeDataString(armas)));

    public List<DeLaWeb> Descargas()
    {
        // The response must carry an "items" property. If it is absent, GetProperty throws
        // KeyNotFoundException, not an Aviso.
        var lista = Leer<JsonElement>(HttpMethod.Get, "/api/app/descargas").GetProperty("items");
        return JsonSerializer.Deserialize<List<DeLaWeb>>(lista, Json)!;
    }

    /// <summary>Cambia en la web dónde acaban tus ropas y lo anota también en tu cuenta ya leída.</summary>
    public void CambiarRopa(string destino)
    {
        Leer<JsonElement>(HttpMethod.Post, "/api/app/ropa", JsonSerializer.Serialize(new { Destino = destino }));
        if (Yo != null) Yo.RopaDestino = destino;
    }

    /// <summary>
    /// Lee los handling de los vehículos pedidos: por cada uno, sus metas (nombre → contenido) o <c>null</c> si la
    /// web no trae ninguna.
    /// </summary>
    public Dictionary<string, Dictionary<string, byte[]>?> LeerManejo(IEnumerable<string> items)
    {
        var todo = Leer<JsonElement>(HttpMethod.Get, "/api/app/handling?i=" + Uri.EscapeDataString(string.Join(',', items)));
        todo = todo.GetProperty("vehiculos");
        // Each meta value is base64 text decoded to bytes. A vehicle with no "metas" object maps
        // to null, not to an empty dictionary.
        return todo.EnumerateObject().ToDictionary(
            p => p.Name,
            p => p.Value.TryGetProperty("metas", out var metas) && metas.ValueKind == JsonValueKind.Object
                ? metas.EnumerateObject().ToDictionary(k => k.Name, k => Convert.FromBase64String(k.Value.GetString()!))
                : null);
    }

    /// <summary>
    /// Manda un código a la web, que lo revisa ahí (no en esta máquina) y responde.
    /// </summary>
    public CodigoWeb UsarCodigo(string c) => Leer<CodigoWeb>(HttpMethod.Post, "/api/app/codigo", JsonSerializer.Serialize(new { Codigo = c }));

    /// <summary>
    /// datos must already be valid JSON. It is embedded as a JSON value, not as an escaped string.
    /// </summary>
    public void Reportar(string texto, string datos) => Leer<JsonElement>(HttpMethod.Post, "/api/app/reporte",
        JsonSerializer.Serialize(new { Texto = texto, Datos = JsonDocument.Parse(datos).RootElement }));

    /// <summary>
    /// This posts to the same route as Reportar. Sending an Id in place of Texto adds data to an
    /// existing report.
    /// </summary>
    public void SumarAReporte(string id, string datos) => Leer<JsonElement>(HttpMethod.Post, "/api/app/reporte",
        JsonSerializer.Serialize(new { Id = id, Datos = JsonDocument.Parse(datos).RootElement }));

    /// <remarks>Sin conexión, sin foto y en silencio: es el adorno de la ficha, no vale cortarle a nadie por no tenerla.</remarks>
    public byte[]? Foto(Protocolo.Pedido p)
    {
        if (!Conectada) return null;
        // This call still goes through Pedir, so an expired session signs the user out and throws.
        // Only a non-success status returns null quietly.
        using var r = Pedir(HttpMethod.Get, "/api/app/foto?" + Consulta(p), null);
        return r.IsSuccessStatusCode ? r.Content.ReadAsByteArrayAsync().Result : null;
    }

    /// <summary>Lo más que se espera a que la web arme el pack.</summary>
    public static TimeSpan EsperaMaxima = TimeSpan.FromMinutes(30);

    /// <summary>Cada cuánto se pregunta por el turno.</summary>
    public static TimeSpan Pausa = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Baja el pack que la web te arma: espera turno en la cola, guarda el archivo en <paramref name="carpeta"/> y
    /// devuelve su ruta.
    /// </summary>
    /// <remarks>
    /// <paramref name="anim"/> es tu lista de piezas de animación; sin ella se usa la guardada.
    /// Mientras espera se avisa del puesto en la cola o de que ya se está armando. Al cancelar o al pasarse del
    /// tiempo se le pide a la web que cancele el turno.
    /// </remarks>
    /// <param name="estado">Adónde escribir mientras tanto.</param>
    /// <returns>La ruta del pack bajado.</returns>
    public string BajarPack(Protocolo.Pedido p, string carpeta, Action<string>? estado, string? anim = null)
    {
        if (!Conectada) throw new Aviso("Primero entra con tu cuenta de Discord (Mi cuenta → Entrar con Discord).");
        estado?.Invoke("Pidiendo tu descarga a la web…");
        Progreso.Decir("Pidiendo tu descarga a la web…");

        var piezas = anim ?? Ordenar.PackAnimaciones(null);
        // X-Cola asks the server to queue the request. It answers 202, or 200 with JSON, while
        // waiting, and a 200 with any other type is the file itself.
        var pedida = Pedir(HttpMethod.Get, "/api/app/pack?" + Consulta(p) + (piezas is null ? "" : "&anim=" + Uri.EscapeDataString(piezas)), null, cola: true);
        var limite = DateTime.UtcNow + EsperaMaxima;
        string? id = null;

        // Mientras la web responda con el turno: "listo" apunta al archivo, "error" se te dice, y si se pasa del
        // tiempo o cancelas, se cancela el turno antes de contarte.
        while (pedida.StatusCode == HttpStatusCode.Accepted || (pedida.StatusCode == HttpStatusCode.OK && pedida.Content.Headers.ContentType?.MediaType == "application/json"))
        {
            JsonElement turno;
            try
            {
                turno = JsonDocument.Parse(pedida.Content.ReadAsStringAsync().Result).RootElement;
            }
            catch (JsonException) { throw new Aviso("La web respondió algo raro mientras armaba tu descarga. Prueba de nuevo."); }
            finally { pedida.Dispose(); }

            // If a later poll omits the id, the last known one is kept so the turn can still be
            // polled or cancelled.
            id = turno.TryGetProperty("id", out var tid) && tid.ValueKind == JsonValueKind.String ? tid.GetString() : id;
            var estadoTurno = turno.TryGetProperty("estado", out var te) ? te.GetString() : "en_cola";

            if (estadoTurno == "listo")
            {
                // The link's /api/cola/ path is rewritten to the app route, so it carries the
                // Bearer token and the 401 handling.
                pedida = Pedir(HttpMethod.Get, turno.GetProperty("enlace").GetString()!.Replace("/api/cola/", "/api/app/cola/"));
                break;
            }
            if (estadoTurno == "error")
                throw new Aviso("La web no pudo armar tu descarga: " + (turno.TryGetProperty("error", out var emsg) ? emsg.GetString() : "no dijo por qué.") + " No se tocó nada.");
            if (id == null)
                throw new Aviso("La web respondió algo raro mientras armaba tu descarga. Prueba de nuevo.");

            var cancelado = Progreso.Cancelado;
            if (DateTime.UtcNow > limite || cancelado)
            {
                // Se le pide a la web que cancele el turno; si no se puede, no estorba para irse.
                try { Pedir(HttpMethod.Post, "/api/app/cola/" + id + "/cancelar", "{}", sinCorte: true).Dispose(); } catch (Aviso) { }
                throw new Aviso(cancelado
                    ? Progreso.Cancelaste
                    : $"La web tardó demasiado en armar tu descarga (más de {EsperaMaxima.TotalMinutes:0.#} min): la cancelé. Prueba más tarde o avisa con «Reportar fallo».");
            }

            var falta = turno.TryGetProperty("estimado", out var fe) && fe.ValueKind == JsonValueKind.Number ? (TimeSpan?)TimeSpan.FromSeconds(fe.GetDouble()) : null;
            // When the server gives no position, the user is shown "Nº 1".
            var linea = estadoTurno == "armando" ? "La web está armando tu descarga… (la primera vez tarda de 1 a 4 minutos)" : $"En cola: eres el Nº {(turno.TryGetProperty("puesto", out var puesto) ? puesto.GetInt32() : 1)}";
            var aviso = estadoTurno == "armando" ? "Ya es tu turno." : turno.TryGetProperty("premium", out var pr) && (pr.ValueKind == JsonValueKind.True || pr.ValueKind == JsonValueKind.Number && pr.GetDouble() > 0) ? "Vas primero por ser premium." : "Los premium van primero.";
            estado?.Invoke(linea + " · " + aviso);
            Progreso.Decir(linea, detalle: aviso, falta: falta);
            // This wait ends early on Cancelar, which is why cancellation is checked again just
            // after it.
            Progreso.Esperar(Pausa);
            if (Progreso.Cancelado)
            {
                try { Pedir(HttpMethod.Post, "/api/app/cola/" + id + "/cancelar", "{}", sinCorte: true).Dispose(); } catch (Aviso) { }
                throw new Aviso(Progreso.Cancelaste);
            }
            pedida = Pedir(HttpMethod.Get, "/api/app/cola/" + id);
            if (!pedida.IsSuccessStatusCode)
            {
                var quePaso = Error(pedida);
                pedida.Dispose();
                throw new Aviso(quePaso);
            }
        }

        // Aquí ya debe llegar el pack.
        using (pedida)
        {
            if (!pedida.IsSuccessStatusCode) throw new Aviso(Error(pedida));
            Directory.CreateDirectory(carpeta);
            // A fresh GUID name means an earlier partial file can never be overwritten or mistaken
            // for this one.
            var destino = Path.Combine(carpeta, $"web_{Guid.NewGuid():N}.zip");
            // A missing Content-Length becomes 0. Progress and remaining time are then reported as
            // unknown, not divided by zero.
            var total = pedida.Content.Headers.ContentLength ?? 0;
            long bajados = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long ultima = -1;
            try
            {
                using (var archivo = File.Create(destino))
                using (var nube = pedida.Content.ReadAsStream())
                {
                    var buf = new byte[64 * 1024];
                    int n;
                    while ((n = nube.Read(buf)) > 0)
                    {
                        // The loop checks for cancel once per 64 KB chunk. The catch below deletes
                        // the partial file.
                        Progreso.SiCancelo();
                        archivo.Write(buf, 0, n);
                        bajados += n;
                        // No a cada vuelta del cable: cada cuarto de segundo alcanza y la ventana no se arrastra.
                        if (sw.ElapsedMilliseconds / 250 != ultima)
                        {
                            ultima = sw.ElapsedMilliseconds / 250;
                            // The elapsed time is floored at 0.25 s to avoid a huge or infinite
                            // speed right at the start. For example, 5 MB after 2 s gives 2.5
                            // MB/s.
                            var mbs = bajados / 1048576.0 / Math.Max(0.25, sw.Elapsed.TotalSeconds);
                            var bajado = $"Bajando: {bajados / 1048576.0:0} de {(total > 0 ? $"{total / 1048576.0:0} MB" : "…")} · {mbs:0.0} MB/s";
                            estado?.Invoke(bajado);
                            // The remaining time is the bytes left divided by the average speed.
                            // For example, 50 MB left at 2.5 MB/s gives 20 s.
                            Progreso.Decir(bajado, total > 0 ? (double?)bajados / total : null, total > 0 && mbs > 0 ? (TimeSpan?)TimeSpan.FromSeconds((total - bajados) / 1048576.0 / mbs) : null);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, cancel included, removes the half-written zip before rethrowing.
                try { File.Delete(destino); }
                catch (IOException) { }
                throw;
            }
            return destino;
        }
    }
}

/// <summary>
/// Por dónde va lo que la app está haciendo, en palabras. La ventana las escucha para el indicador del arranque:
/// una etapa, una parte (de 0 a 1, o nada si no se mide), lo que falta y un detalle.
/// </summary>
public static class Progreso
{
    public const string Cancelaste = "Cancelaste: no se instaló nada.";

    /// <summary>Avisado por la ventana (el botón Cancelar): lo que se está esperando se corta y lo pendiente se revisa.</summary>
    public static volatile bool Cancelado;

    public static event Action<Estado>? Cambio;

    /// <summary>Lo que una espera vigila para cortarse al cancelar. Se renueva en <see cref="Empezar"/>.</summary>
    public static CancellationToken Corte => corte.Token;

    /// <summary>Al empezar la actualización: la cancelación de la anterior no puede arrastrarse a esta.</summary>
    public static void Empezar()
    {
        Cancelado = false;
        // The old source is replaced, not reset, because a cancelled CancellationTokenSource can
        // never be un-cancelled.
        corte = new CancellationTokenSource();
    }

    /// <summary>Al tocar Cancelar: marca lo pendiente y manda cortar cada espera que esté en curso.</summary>
    public static void Cancelar()
    {
        Cancelado = true;
        // A Cancel that races with disposal of the source is ignored.
        try { corte.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>El corte del trabajo en curso; se dispara con <see cref="Cancelar"/>.</summary>
    private static CancellationTokenSource corte = new();

    public static void Decir(string etapa, double? parte = null, TimeSpan? falta = null, string? detalle = null)
        => Cambio?.Invoke(new Estado(etapa, parte, falta, detalle));

    public record Estado(string Etapa, double? Parte, TimeSpan? Falta, string? Detalle);

    /// <summary>Corta con el aviso de cancelado si ya se tocó Cancelar.</summary>
    public static void SiCancelo()
    {
        if (Cancelado) throw new Aviso(Cancelaste);
    }

    /// <summary>Una espera que la cancelación acorta: vuelve sola al tocar Cancelar, en vez de hacerte esperar lo que le queda.</summary>
    public static void Esperar(TimeSpan t) => Corte.WaitHandle.WaitOne(t);
}
