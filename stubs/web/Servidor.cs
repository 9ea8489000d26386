// Stand-in for the NorroVex web service (the real one can't be had here). It answers, on 127.0.0.1 only, every
// route the app calls, doing the real work on its own data folder: accounts and their
// cma_ tokens, items built into pack zips through a deterministic download queue (the animation pack is built on the
// request, for the weapons asked), codes, reports, handling metas and the latest app version. Every account is "not paid" (plan gratis); only a test's own in-process call to
// PonerPlan changes that.
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Web;

namespace NorroVexWeb;

/// <summary>La web de prueba: escucha en http://127.0.0.1:{puerto}/ y trabaja sobre <see cref="Carpeta"/>.</summary>
public sealed class Servidor : IDisposable
{
    /// <summary>Consultas a /api/app/cola/{id} hasta que el turno queda "listo" (o "error"): 0 y 1 en cola, 2 armando.</summary>
    public const int Vueltas = 3;

    /// <summary>Los planes que <see cref="PonerPlan"/> admite. Toda cuenta nace "gratis".</summary>
    public static readonly string[] Planes = ["gratis", "premium", "tester", "pro", "creador"];

    public const string FaltaSesion = "Tu sesión de la app venció o la desconectaste desde la web. Vuelve a entrar con Discord.";

    /// <summary>La dirección base, sin barra final: lo que la app usa como DALTAVO_WEB.</summary>
    public string Url { get; }
    public int Puerto { get; }
    public string Carpeta { get; }

    internal static readonly JsonSerializerOptions Opciones = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true, IncludeFields = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly HttpListener escucha;
    private readonly object llave = new();
    private readonly List<CuentaWeb> cuentas;
    private readonly Dictionary<string, Turno> turnos = new();

    public Servidor(string carpetaDatos, int puerto = 0)
    {
        Carpeta = Path.GetFullPath(carpetaDatos);
        Semilla.Crear(Carpeta);
        var guardadas = Path.Combine(Carpeta, "cuentas.json");
        cuentas = File.Exists(guardadas) ? JsonSerializer.Deserialize<List<CuentaWeb>>(File.ReadAllText(guardadas), Opciones) : new();
        for (var intento = 0; ; intento++)
        {
            Puerto = puerto != 0 ? puerto : PuertoLibre();
            escucha = new HttpListener();
            escucha.Prefixes.Add($"http://127.0.0.1:{Puerto}/");   // solo loopback
            try { escucha.Start(); break; }
            catch (Exception) when (puerto == 0 && intento < 5) { escucha.Close(); }
        }
        Url = $"http://127.0.0.1:{Puerto}";
        new Thread(Escuchar) { IsBackground = true, Name = "web" }.Start();
    }

    private static int PuertoLibre()
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        try { return ((IPEndPoint)t.LocalEndpoint).Port; }
        finally { t.Stop(); }
    }

    public void Dispose()
    {
        try { escucha.Stop(); escucha.Close(); } catch (Exception) { }
    }

    // ---------------- Solo para pruebas (llamadas en el mismo proceso, nunca por HTTP) ----------------

    /// <summary>Pone el plan de la cuenta de ese token: gratis, premium, tester, pro o creador.</summary>
    public void PonerPlan(string token, string plan)
    {
        if (Array.IndexOf(Planes, plan) < 0) throw new ArgumentException("Plan desconocido: " + plan);
        lock (llave) { (PorToken(token) ?? throw new ArgumentException("Ese token no es de ninguna cuenta.")).Plan = plan; Guardar(); }
    }

    /// <summary>Una cuenta nueva (plan gratis) y su token cma_, sin pasar por la página de entrar.</summary>
    public string NuevoToken(string nombre = "Prueba")
    {
        lock (llave) { var c = Nueva(nombre, null); var t = Token(c); Guardar(); return t; }
    }

    /// <summary>Publica otra versión de la app: la que /api/app/version ofrece y /bajar/ sirve.</summary>
    public void PonerVersion(string version, byte[] exe, string minima = null)
    {
        var v = Path.Combine(Carpeta, "version");
        File.WriteAllBytes(Path.Combine(v, "NorroVex.exe"), exe);
        File.WriteAllText(Path.Combine(v, "version.json"), JsonSerializer.Serialize(new { version, minima }, Opciones));
    }

    // ---------------- HTTP ----------------

    private void Escuchar()
    {
        while (escucha.IsListening)
        {
            HttpListenerContext c;
            try { c = escucha.GetContext(); }
            catch (Exception) { return; }   // cerrado
            ThreadPool.QueueUserWorkItem(_ => Atender(c));
        }
    }

    private void Atender(HttpListenerContext c)
    {
        Respuesta r;
        try
        {
            var crudo = c.Request.RawUrl ?? "/";
            var i = crudo.IndexOf('?');
            var q = HttpUtility.ParseQueryString(i < 0 ? "" : crudo.Substring(i + 1), Encoding.UTF8);
            r = Rutear(c.Request, i < 0 ? crudo : crudo.Substring(0, i), q);
        }
        catch (Rechazo e) { r = Json(e.Codigo, new { error = e.Message }); }
        catch (Exception e) { r = Json(500, new { error = "La web de prueba falló: " + e.Message }); }
        try
        {
            var s = c.Response;
            s.StatusCode = r.Codigo;
            s.ContentType = r.Tipo;
            if (r.Nombre != null) s.AddHeader("Content-Disposition", $"attachment; filename=\"{r.Nombre}\"");
            s.ContentLength64 = r.Cuerpo.Length;
            s.OutputStream.Write(r.Cuerpo, 0, r.Cuerpo.Length);
            s.Close();
        }
        catch (Exception) { }   // el cliente se fue
    }

    private static readonly string[] Rutas = ["/api/app/yo", "/api/app/info", "/api/app/animaciones", "/api/app/descargas", "/api/app/ropa",
        "/api/app/handling", "/api/app/codigo", "/api/app/reporte", "/api/app/foto", "/api/app/pack", "/api/app/salir", "/api/app/version"];

    private Respuesta Rutear(HttpListenerRequest req, string ruta, NameValueCollection q)
    {
        var m = req.HttpMethod;
        if (m == "GET" && ruta == "/api/app/version") return Version();
        if (m == "GET" && ruta.StartsWith("/bajar/")) return BajarApp(ruta.Substring(7));
        if (m == "GET" && ruta == "/app") return Conectar(q);
        if (!ruta.StartsWith("/api/")) return m == "GET" && Paginas.TryGetValue(ruta, out var pg) ? Html(200, pg) : Html(404, "No es aquí.");

        // Todo lo demás es de la app y va con su token.
        var auth = req.Headers["Authorization"] ?? "";
        CuentaWeb c;
        lock (llave) c = auth.StartsWith("Bearer ") ? PorToken(auth.Substring(7).Trim()) : null;
        if (c == null) return Json(401, new { error = FaltaSesion });
        var cuerpo = m == "POST" ? Cuerpo(req) : null;

        var cola = Regex.Match(ruta, "^/api/(?:app/)?cola/([A-Za-z0-9]{1,40})(/cancelar|/archivo)?$");
        if (cola.Success)
            return (m, cola.Groups[2].Value) switch
            {
                ("GET", "") when ruta.StartsWith("/api/app/") => Consultar(c, cola.Groups[1].Value),
                ("POST", "/cancelar") when ruta.StartsWith("/api/app/") => Cancelar(c, cola.Groups[1].Value),
                ("GET", "/archivo") => Entregar(c, cola.Groups[1].Value),
                _ => Json(405, new { error = "Así no se pide eso." }),
            };
        switch (m + " " + ruta)
        {
            case "GET /api/app/yo": lock (llave) return Json(200, YoDe(c));
            case "GET /api/app/info": return Info(c, Buscar(q["u"]));
            case "GET /api/app/animaciones": return Json(200, new { });
            case "GET /api/app/descargas": return Descargas(c);
            case "POST /api/app/ropa": return Ropa(c, cuerpo);
            case "GET /api/app/handling": return Manejo(c, q["i"]);
            case "POST /api/app/codigo": return Codigo(c, cuerpo);
            case "POST /api/app/reporte": return Reporte(c, cuerpo);
            case "GET /api/app/foto":
                var foto = Path.Combine(Carpeta, "items", Buscar(q["u"]).Id, "foto.png");
                return File.Exists(foto) ? new Respuesta(200, "image/png", File.ReadAllBytes(foto)) : Json(404, new { error = "Esa descarga no tiene foto." });
            case "GET /api/app/pack": return Pedir(c, q["u"], q["anim"], req.Headers["X-Cola"] == "1");
            case "POST /api/app/salir":
                lock (llave) { c.Tokens.Remove(auth.Substring(7).Trim()); Guardar(); }
                return Json(200, new { });
        }
        return Array.IndexOf(Rutas, ruta) >= 0 ? Json(405, new { error = "Así no se pide eso." }) : Json(404, new { error = "Esa ruta no existe en la web." });
    }

    // ---------------- Entrar (sin Discord) ----------------

    /// <summary>
    /// La página que abre "Entrar con Discord". Aquí no hay Discord: crea el token y hace ella misma lo que haría el
    /// navegador, pedir http://127.0.0.1:{puerto}/listo?estado=…&amp;token=cma_… a la app.
    /// </summary>
    private Respuesta Conectar(NameValueCollection q)
    {
        var estado = q["conectar"];
        if (string.IsNullOrEmpty(estado) || !int.TryParse(q["puerto"], out var puerto) || puerto < 1 || puerto > 65535)
            return Html(400, "Este enlace no viene de la app. Vuelve a la app y toca \"Entrar con Discord\".");
        string token;
        lock (llave)
        {
            // El mismo equipo vuelve a su cuenta (como el mismo usuario de Discord); uno nuevo tiene cuenta nueva.
            var equipo = q["equipo"];
            var c = cuentas.Find(x => equipo is { Length: > 0 } && x.Equipo == equipo) ?? Nueva("Prueba", equipo);
            token = Token(c);
            Guardar();
        }
        var vuelta = $"http://127.0.0.1:{puerto}/listo?estado={Uri.EscapeDataString(estado)}&token={token}";
        // En segundo plano, como el navegador: la app no atiende su puerto hasta que vuelve de abrir esta página.
        Task.Run(() =>
        {
            try
            {
                using var h = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(30) };
                using var r = h.GetAsync(vuelta).Result;
                Console.WriteLine($"Entrar: la app respondió {(int)r.StatusCode} en el puerto {puerto}.");
            }
            catch (Exception e) { Console.WriteLine($"Entrar: no pude llegar a la app en el puerto {puerto}: {e.GetBaseException().Message}"); }
        });
        return Html(200, "Listo: le pasé tu sesión a la app. Si no se conectó, <a href=\"" + HttpUtility.HtmlAttributeEncode(vuelta) + "\">toca aquí</a>.", crudo: true);
    }

    private CuentaWeb Nueva(string nombre, string equipo)
    {
        var c = new CuentaWeb { Id = "c" + Azar(6), Nombre = nombre, Equipo = equipo };
        cuentas.Add(c);
        return c;
    }

    private static string Token(CuentaWeb c)
    {
        var t = "cma_" + Azar(24).ToLowerInvariant();
        c.Tokens.Add(t);
        return t;
    }

    private CuentaWeb PorToken(string t) => t is { Length: > 4 } && t.StartsWith("cma_") ? cuentas.Find(c => c.Tokens.Contains(t)) : null;

    private void Guardar() => File.WriteAllText(Path.Combine(Carpeta, "cuentas.json"), JsonSerializer.Serialize(cuentas, Opciones));

    // ---------------- La cuenta ----------------

    private static object YoDe(CuentaWeb c)
    {
        var paga = c.Plan != "gratis";
        return new
        {
            nombre = c.Nombre, cuenta = "discord", plan = c.Plan,
            plan_nombre = paga ? char.ToUpperInvariant(c.Plan[0]) + c.Plan.Substring(1) : null,
            premium = paga, vence = paga ? DateTime.Today.AddDays(30).ToString("yyyy-MM-dd") : null, tester = c.Plan == "tester",
            cupo_tester = 0, cupo_tester_de = 0, regalos_mes = 0, regalos_recibidos = c.Descargas.Count(d => d.Que == "regalo"),
            packs = new object[0], encargos = new object[0], insignias = new object[0], terminos = true,
            ropa_destino = c.Ropa, conservar_premium = paga,
        };
    }

    /// <summary>Lo que le falta a la cuenta para bajar el item (el texto con /precios que abre los planes), o null.</summary>
    private static string Falta(CuentaWeb c, Item it)
    {
        if (it.Exclusivo != null && !(c.Plan == "creador" || it.Exclusivo == "Pro" && c.Plan == "pro"))
            return $"Es exclusivo {it.Exclusivo}: mira los planes en /precios";
        return it.Premium && c.Plan == "gratis" ? "Es premium: mira los planes en /precios" : null;
    }

    private Respuesta Info(CuentaWeb c, Item it)
    {
        var foto = Path.Combine(Carpeta, "items", it.Id, "foto.png");
        lock (llave)
            return Json(200, new
            {
                id = it.Id, nombre = it.Nombre, autor = it.Autor, tipo = it.Tipo, destino = it.Destino, reemplaza = it.Reemplaza,
                premium = it.Premium, comprado = (it.Premium || it.Exclusivo != null) && Falta(c, it) == null,
                regalo = c.Descargas.Any(d => d.Item == it.Id && d.Que == "regalo"), exclusivo = it.Exclusivo, vertical = it.Vertical,
                foto_bytes = File.Exists(foto) ? File.ReadAllBytes(foto) : null,
            });
    }

    private Respuesta Descargas(CuentaWeb c)
    {
        lock (llave)
            return Json(200, new
            {
                items = c.Descargas.Select(d => (d, it: Cargar(d.Item))).Where(x => x.it != null).Select(x => new
                {
                    nombre = x.it.Nombre, que = x.d.Que, autor = x.it.Autor, fecha = x.d.Fecha, u = U(x.it), f = x.it.F,
                    descarga = Falta(c, x.it) != null ? "bloqueada" : x.it.Premium || x.it.Exclusivo != null ? "premium" : "libre",
                }).ToList(),
            });
    }

    private void Anotar(CuentaWeb c, Item it, string que)
    {
        lock (llave)
        {
            if (c.Descargas.Any(d => d.Item == it.Id)) return;
            c.Descargas.Add(new Bajada { Item = it.Id, Que = que, Fecha = DateTime.Now.ToString("yyyy-MM-dd") });
            Guardar();
        }
    }

    private static readonly string[] Ropas = ["gta", "fivem", "dos", "ambos", "mp_m_freemode_01", "mp_f_freemode_01"];

    private Respuesta Ropa(CuentaWeb c, JsonElement? cuerpo)
    {
        var d = Texto(cuerpo, "Destino");
        if (Array.IndexOf(Ropas, d) < 0) throw new Rechazo(400, "Ese destino de ropa no existe.");
        lock (llave) { c.Ropa = d; Guardar(); }
        return Json(200, new { ropa_destino = d });
    }

    private Respuesta Codigo(CuentaWeb c, JsonElement? cuerpo)
    {
        var cod = (Texto(cuerpo, "Codigo") ?? "").Trim().ToUpperInvariant();
        var codigos = JsonSerializer.Deserialize<Dictionary<string, CodigoGuardado>>(File.ReadAllText(Path.Combine(Carpeta, "codigos.json")), Opciones);
        if (!codigos.TryGetValue(cod, out var k) || Cargar(k.Item) is not { } it) throw new Rechazo(404, "Ese código no existe o ya se usó.");
        Anotar(c, it, k.Regalo ? "regalo" : "compartida");
        return Json(200, new { codigo = cod, regalo = k.Regalo, nombre = it.Nombre, u = U(it) });
    }

    private Respuesta Reporte(CuentaWeb c, JsonElement? cuerpo)
    {
        if (Campo(cuerpo, "Datos") is not { ValueKind: JsonValueKind.Object } datos) throw new Rechazo(400, "El reporte no trae sus datos.");
        var id = Texto(cuerpo, "Id");
        string carpeta;
        if (id != null)
        {
            carpeta = Path.Combine(Carpeta, "reportes", id);
            if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,60}$") || !File.Exists(Path.Combine(carpeta, "cuenta.txt")) || File.ReadAllText(Path.Combine(carpeta, "cuenta.txt")) != c.Id)
                throw new Rechazo(404, "Ese reporte no existe o no es tuyo.");
        }
        else
        {
            var texto = Texto(cuerpo, "Texto")?.Trim();
            if (string.IsNullOrEmpty(texto)) throw new Rechazo(400, "Cuéntanos qué pasó.");
            id = "R-" + Azar(4);
            carpeta = Path.Combine(Carpeta, "reportes", id);
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, "cuenta.txt"), c.Id);
            File.WriteAllText(Path.Combine(carpeta, "texto.txt"), texto);
        }
        lock (llave) File.WriteAllText(Path.Combine(carpeta, $"datos{Directory.GetFiles(carpeta, "datos*.json").Length + 1}.json"), datos.GetRawText());
        return Json(200, new { id });
    }

    /// <summary>Los metas de manejo de los coches pedidos: los que la cuenta tiene, {} si ya no, y nada si no son de la web.</summary>
    private Respuesta Manejo(CuentaWeb c, string i)
    {
        var pedidos = (i ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var vehiculos = new Dictionary<string, object>();
        foreach (var it in Items())
            foreach (var v in it.Manejo ?? [])
            {
                if (!pedidos.Contains(v.Item)) continue;
                if (Falta(c, it) != null) { vehiculos[v.Item] = new { }; continue; }
                var dir = Path.Combine(Carpeta, "items", it.Id);
                vehiculos[v.Item] = new
                {
                    metas = new[] { "handling", "vehicles" }.Select(k => $"{k}_daltavo_{v.Modelo}.meta").Where(n => File.Exists(Path.Combine(dir, n)))
                        .ToDictionary(n => n, n => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, n)))),
                };
            }
        return Json(200, new { vehiculos });
    }

    // ---------------- Items y la cola de descargas ----------------

    private static string U(Item it) => "/descargas/zip?id=" + it.Id;

    /// <summary>
    /// El item de una ruta de la web: tu pack de animaciones (/descargas/anim o /descargas/anim-mezcla, para las armas
    /// de su <c>armas=</c>), o el <c>id=</c> de su consulta, o si no el último tramo (/original/x, /subidos/x).
    /// </summary>
    private Item Buscar(string u)
    {
        if (string.IsNullOrEmpty(u)) throw new Rechazo(400, "Falta qué descargar.");
        var i = u.IndexOf('?');
        var (ruta, q) = (i < 0 ? u : u.Substring(0, i), HttpUtility.ParseQueryString(i < 0 ? "" : u.Substring(i + 1)));
        if (ruta is "/descargas/anim" or "/descargas/anim-mezcla")
            return new Item
            {
                Id = ruta.Substring(11), Nombre = ruta == "/descargas/anim" ? "Tu pack de animaciones" : "Tu mezcla de animaciones", Tipo = "animacion", Destino = "fivem",
                Armas = (q["armas"] ?? "").Split(',').Select(a => a.Trim().ToLowerInvariant()).Where(a => Regex.IsMatch(a, "^w_[a-z0-9_]+$")).Distinct().ToArray(),
                Archivos = [new Item.Pieza { Archivo = "Skin.rpf", RutaEnJuego = @"mods\Skin.rpf" }],
            };
        return Cargar(q["id"] ?? ruta.TrimEnd('/').Split('/').Last()) ?? throw new Rechazo(404, "Esa descarga no existe en la web.");
    }

    private Item Cargar(string id)
    {
        var f = Path.Combine(Carpeta, "items", id ?? "", "item.json");
        if (!Regex.IsMatch(id ?? "", "^[a-z0-9_-]{1,60}$") || !File.Exists(f)) return null;
        var it = JsonSerializer.Deserialize<Item>(File.ReadAllText(f), Opciones);
        it.Id = id;
        return it;
    }

    private IEnumerable<Item> Items() => Directory.GetDirectories(Path.Combine(Carpeta, "items")).Select(d => Cargar(Path.GetFileName(d))).Where(x => x != null);

    private Respuesta Pedir(CuentaWeb c, string u, string anim, bool cola)
    {
        var it = Buscar(u);
        lock (llave) if (Falta(c, it) is { } falta) throw new Rechazo(403, falta);
        if (!cola)
        {
            byte[] zip;
            try { zip = Armar(it, anim); }
            catch (Rechazo e) { throw new Rechazo(500, "La web no pudo armar tu descarga: " + e.Message); }
            Anotar(c, it, "mia");
            return Zip(it, zip);
        }
        var t = new Turno { Id = "t" + Azar(8).ToLowerInvariant(), Cuenta = c.Id, U = u, Anim = anim };
        lock (llave) turnos[t.Id] = t;
        return Estado(c, t);
    }

    private Turno DeLaCuenta(CuentaWeb c, string id)
    {
        lock (llave) return turnos.TryGetValue(id, out var t) && t.Cuenta == c.Id ? t : throw new Rechazo(404, "Ese turno ya no existe.");
    }

    private Respuesta Consultar(CuentaWeb c, string id)
    {
        var t = DeLaCuenta(c, id);
        lock (t)
        {
            t.Vuelta++;
            if (t.Vuelta >= Vueltas && t.Zip == null && t.Error == null)
            {
                try { t.Zip = Armar(Buscar(t.U), t.Anim); }
                catch (Rechazo e) { t.Error = e.Message; }
            }
        }
        return Estado(c, t);
    }

    /// <summary>El turno: 202 mientras espera (en_cola, armando); 200 JSON cuando está listo o falló.</summary>
    private static Respuesta Estado(CuentaWeb c, Turno t)
    {
        var estado = t.Error != null ? "error" : t.Zip != null ? "listo" : t.Vuelta == Vueltas - 1 ? "armando" : "en_cola";
        return Json(estado is "listo" or "error" ? 200 : 202, new
        {
            id = t.Id, estado, puesto = Math.Max(1, Vueltas - 1 - t.Vuelta), estimado = Math.Max(0, Vueltas - t.Vuelta) * 2,
            premium = c.Plan != "gratis", enlace = t.Zip != null ? $"/api/cola/{t.Id}/archivo" : null, error = t.Error,
        });
    }

    private Respuesta Cancelar(CuentaWeb c, string id)
    {
        var t = DeLaCuenta(c, id);
        lock (llave) turnos.Remove(t.Id);
        return Json(200, new { });
    }

    private Respuesta Entregar(CuentaWeb c, string id)
    {
        var t = DeLaCuenta(c, id);
        if (t.Zip == null) throw new Rechazo(409, "Tu descarga todavía no está lista.");
        var it = Buscar(t.U);
        lock (llave) if (Falta(c, it) is { } falta) throw new Rechazo(403, falta);   // el plan pudo cambiar mientras esperaba
        Anotar(c, it, "mia");
        return Zip(it, t.Zip);
    }

    private static Respuesta Zip(Item it, byte[] zip) => new(200, "application/zip", zip) { Nombre = it.Id + ".zip" };

    /// <summary>
    /// Arma el pack como lo lee Biblioteca.Analizar: daltavo.json con su lista de archivos, LEEME.txt y foto.png. El
    /// pack de animaciones se arma aquí, en una carpeta suya, para sus armas y sobre el pack que tienes (anim).
    /// </summary>
    private byte[] Armar(Item it, string anim)
    {
        if (it.Armas == null) return Empacar(it, anim, Path.Combine(Carpeta, "items", it.Id));
        var dir = Path.Combine(Carpeta, "armando", Azar(6));
        Directory.CreateDirectory(dir);
        try { Semilla.Animaciones(Path.Combine(dir, "Skin.rpf"), it.Nombre, anim ?? "juego", it.Armas); return Empacar(it, anim, dir); }
        finally { Directory.Delete(dir, true); }
    }

    private static byte[] Empacar(Item it, string anim, string dir)
    {
        var ms = new MemoryStream();
        using (var z = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            void Poner(string nombre, byte[] b) { using var s = z.CreateEntry(nombre).Open(); s.Write(b, 0, b.Length); }
            foreach (var p in it.Archivos)
            {
                var f = Path.Combine(dir, p.Archivo ?? "");
                if (p.Archivo == null || p.Archivo.Contains("..") || !File.Exists(f)) throw new Rechazo(500, $"le falta {p.Archivo} en la web.");
                Poner(p.Archivo, File.ReadAllBytes(f));
            }
            if (File.Exists(Path.Combine(dir, "foto.png"))) Poner("foto.png", File.ReadAllBytes(Path.Combine(dir, "foto.png")));
            Poner("LEEME.txt", Encoding.UTF8.GetBytes($"NorroVex · {it.Nombre}\r\nPack armado por la web de prueba{(anim != null ? " (animaciones: " + anim + ")" : "")}.\r\n"));
            Poner("daltavo.json", JsonSerializer.SerializeToUtf8Bytes(new
            {
                nombre = it.Nombre, id = it.Id, version = it.Version, premium = it.Premium, agarre = it.Agarre, manejo = it.Manejo,
                archivos = it.Archivos.Select(p => new { archivo = p.Archivo, ruta_en_juego = p.RutaEnJuego, buscar = p.Buscar, entero = p.Entero }),
            }, Opciones));
        }
        return ms.ToArray();
    }

    // ---------------- La versión de la app ----------------

    private Respuesta Version()
    {
        var dir = Path.Combine(Carpeta, "version");
        var v = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "version.json"))).RootElement;
        var exe = Path.Combine(dir, "NorroVex.exe");
        if (!File.Exists(exe)) return Json(404, new { error = "No hay versión publicada." });
        var b = File.ReadAllBytes(exe);
        using var sha = SHA256.Create();
        var version = v.GetProperty("version").GetString();
        return Json(200, new
        {
            version, url = $"/bajar/NorroVex_{version}.exe", sha256 = Hex(sha.ComputeHash(b)).ToLowerInvariant(), peso = b.LongLength,
            minima = v.TryGetProperty("minima", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null,
        });
    }

    private Respuesta BajarApp(string nombre)
    {
        var dir = Path.Combine(Carpeta, "version");
        var version = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "version.json"))).RootElement.GetProperty("version").GetString();
        var exe = Path.Combine(dir, "NorroVex.exe");
        return nombre == $"NorroVex_{version}.exe" && File.Exists(exe)
            ? new Respuesta(200, "application/octet-stream", File.ReadAllBytes(exe)) { Nombre = nombre }
            : Html(404, "Esa versión no está.");
    }

    // ---------------- Piezas ----------------

    private static readonly Dictionary<string, string> Paginas = new()
    {
        ["/"] = "Web de prueba de NorroVex.", ["/guia"] = "Guía de NorroVex (página de prueba).", ["/terminos"] = "Términos (página de prueba).",
        ["/privacidad"] = "Privacidad (página de prueba).", ["/precios"] = "Planes: Gratis, Premium, Pro y Creador. En esta web de prueba no se paga nada.",
    };

    private static JsonElement? Cuerpo(HttpListenerRequest req)
    {
        var texto = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        if (texto.Trim().Length == 0) return null;
        try { return JsonDocument.Parse(texto).RootElement; }
        catch (JsonException) { throw new Rechazo(400, "Lo que mandó la app no es JSON."); }
    }

    /// <summary>Un campo del cuerpo sin mirar mayúsculas: la app manda "Destino", "Codigo", "Texto", "Datos", "Id".</summary>
    private static JsonElement? Campo(JsonElement? o, string nombre)
    {
        if (o is { ValueKind: JsonValueKind.Object } x)
            foreach (var p in x.EnumerateObject())
                if (string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    private static string Texto(JsonElement? o, string nombre) => Campo(o, nombre) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    internal static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");

    private static string Azar(int n)
    {
        var b = new byte[n];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return Hex(b);
    }

    private static Respuesta Json(int codigo, object o) => new(codigo, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(o, Opciones));

    private static Respuesta Html(int codigo, string texto, bool crudo = false) => new(codigo, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
        "<!doctype html><meta charset=utf-8><title>NorroVex (web de prueba)</title><p>" + (crudo ? texto : WebUtility.HtmlEncode(texto)) + "</p>"));

    private sealed class Respuesta(int codigo, string tipo, byte[] cuerpo)
    {
        public int Codigo = codigo;
        public string Tipo = tipo;
        public byte[] Cuerpo = cuerpo;
        public string Nombre;
    }

    /// <summary>Una negativa con su código y el texto que la app muestra ({"error": "…"}).</summary>
    private sealed class Rechazo(int codigo, string texto) : Exception(texto)
    {
        public int Codigo = codigo;
    }

    private sealed class Turno
    {
        public string Id, Cuenta, U, Anim, Error;
        public int Vuelta;
        public byte[] Zip;
    }
}

internal sealed class CuentaWeb
{
    public string Id, Nombre, Equipo, Plan = "gratis", Ropa = "gta";
    public List<string> Tokens = new();
    public List<Bajada> Descargas = new();
}

internal sealed class Bajada { public string Item, Que, Fecha; }

internal sealed class CodigoGuardado { public string Item; public bool Regalo; }

/// <summary>items/{id}/item.json: la ficha del item y los archivos (de su carpeta) que lleva el pack.</summary>
internal sealed class Item
{
    [JsonIgnore] public string Id;
    /// <summary>Las armas de tu pack de animaciones (se arma al pedirlo); null en los items guardados.</summary>
    [JsonIgnore] public string[] Armas;
    public string Nombre, Autor = "NorroVex", Tipo = "arma", Destino = "gta", Reemplaza, Exclusivo, F, Version = "1";
    public bool Premium, Vertical;
    public List<Pieza> Archivos = new();
    public List<Veh> Manejo;
    public JsonElement? Agarre;

    internal sealed class Pieza { public string Archivo, RutaEnJuego, Buscar, Entero; }
    internal sealed class Veh { public string Item, Modelo; }
}
