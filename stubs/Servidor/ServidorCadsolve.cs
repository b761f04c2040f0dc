// Stand-in for the project's server (mail sign-in, billing limits and the "cadsolve" function with its model),
// which can't be had here: all in memory, mails written to a folder, and the chat echoes the newest user message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Speech.Recognition;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Servidor
{
    /// <summary>Un correo "enviado": destinatario, código, enlace y fichero donde se escribió.</summary>
    public class Correo
    {
        public string Para { get; set; }
        public string Codigo { get; set; }
        public string Enlace { get; set; }
        public string Fichero { get; set; }
    }

    public class ServidorCadsolve : IDisposable
    {
        private class Cuenta
        {
            public string Plan, Sesion, Codigo, Enlace;     // Codigo y Enlace: los del último correo, cada uno hasta que se use
            public int ProGratis;
            public DateTime UltimoEnvio = DateTime.MinValue;
            public readonly List<DateTime> Usos = new List<DateTime>();
        }

        private static readonly JsonSerializerOptions Opciones = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private const string Vuelta = "http://localhost:53682/#";

        private readonly object _cerrojo = new object();
        private readonly Dictionary<string, Cuenta> _cuentas = new Dictionary<string, Cuenta>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (Cuenta cuenta, DateTime caduca)> _accesos = new Dictionary<string, (Cuenta, DateTime)>();
        private readonly Dictionary<string, Cuenta> _refrescos = new Dictionary<string, Cuenta>();
        private readonly Dictionary<string, Cuenta> _enlaces = new Dictionary<string, Cuenta>();
        private readonly HttpListener _escucha = new HttpListener();
        private readonly string _carpetaCorreo;
        private readonly TimeSpan _vidaToken;
        private readonly int _limite5h, _limiteSemana;

        public ServidorCadsolve(int puerto, string carpetaCorreo, TimeSpan vidaToken, int limite5h, int limiteSemana)
        {
            Direccion = "http://127.0.0.1:" + puerto;
            _carpetaCorreo = carpetaCorreo;
            _vidaToken = vidaToken;
            _limite5h = limite5h;
            _limiteSemana = limiteSemana;
        }

        public string Direccion { get; }

        /// <summary>El último correo enviado (también queda en la carpeta de correo).</summary>
        public Correo UltimoCorreo { get; private set; }

        public void Iniciar()
        {
            Directory.CreateDirectory(_carpetaCorreo);
            _escucha.Prefixes.Add(Direccion + "/");
            _escucha.Start();
            new Thread(() =>
            {
                while (_escucha.IsListening)
                {
                    HttpListenerContext c;
                    try { c = _escucha.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => { try { Atender(c); } catch { } });
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { try { _escucha.Close(); } catch { } }

        // Solo para pruebas, en el mismo proceso: plan de la cuenta ("Básico", "Pro"; null = sin plan).
        public void PonerPlan(string correo, string plan) { lock (_cerrojo) LaCuenta(correo).Plan = plan; }

        // Solo para pruebas, en el mismo proceso: mensajes Pro gratis que le quedan a la cuenta.
        public void PonerProGratis(string correo, int n) { lock (_cerrojo) LaCuenta(correo).ProGratis = n; }

        // Solo para pruebas, en el mismo proceso: lo que tarda el repaso de la doble revisión.
        public TimeSpan EsperaRepaso { get; set; }

        private Cuenta LaCuenta(string correo)
        {
            correo = correo.Trim().ToLowerInvariant();
            if (!_cuentas.TryGetValue(correo, out var cu)) _cuentas[correo] = cu = new Cuenta();
            return cu;
        }

        private void Atender(HttpListenerContext c)
        {
            int estado;
            JsonNode salida;
            try
            {
                var ruta = c.Request.Url.AbsolutePath.TrimEnd('/');
                if (c.Request.HttpMethod == "GET" && ruta == "/auth/v1/verify")
                {
                    c.Response.Redirect(Enlace(c.Request.QueryString["token"]));
                    c.Response.Close();
                    return;
                }
                string texto;
                using (var lector = new StreamReader(c.Request.InputStream, Encoding.UTF8)) texto = lector.ReadToEnd();
                var e = (texto.Length > 0 ? JsonNode.Parse(texto) as JsonObject : null) ?? new JsonObject();
                (estado, salida) = c.Request.HttpMethod != "POST" ? (404, Fallo("ruta", "No existe.")) : ruta switch
                {
                    "/auth/v1/otp" => Otp(e),
                    "/auth/v1/verify" => Verificar(e),
                    "/auth/v1/token" => Refrescar(e),
                    "/functions/v1/cadsolve" => Cadsolve(c.Request, e),
                    _ => (404, Fallo("ruta", "No existe.")),
                };
            }
            catch (Exception ex) { (estado, salida) = (500, Fallo("interno", ex.Message)); }

            var bytes = Encoding.UTF8.GetBytes(salida.ToJsonString(Opciones));
            c.Response.StatusCode = estado;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }

        private static JsonObject Fallo(string codigo, string mensaje) => new JsonObject { ["error"] = codigo, ["mensaje"] = mensaje };

        // Fallos del servicio de acceso: con su forma (error_code, msg).
        private static JsonObject FalloAcceso(string codigo, string mensaje) => new JsonObject { ["error_code"] = codigo, ["msg"] = mensaje };

        private static string Azar(int bytes)
        {
            var b = new byte[bytes];
            using (var g = RandomNumberGenerator.Create()) g.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        // ---- Acceso ----

        private (int, JsonNode) Otp(JsonObject e)
        {
            var correo = e["email"]?.ToString().Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(correo)) return (400, FalloAcceso("validation_failed", "Falta el correo."));
            lock (_cerrojo)
            {
                var cu = LaCuenta(correo);
                if (DateTime.UtcNow - cu.UltimoEnvio < TimeSpan.FromSeconds(60))
                    return (429, FalloAcceso("over_email_send_rate_limit", "Solo se puede pedir un código por minuto."));
                cu.UltimoEnvio = DateTime.UtcNow;
                if (cu.Enlace != null) _enlaces.Remove(cu.Enlace);
                cu.Codigo = (Convert.ToUInt32(Azar(4), 16) % 1000000).ToString("D6");
                cu.Enlace = Azar(16);
                _enlaces[cu.Enlace] = cu;
                var carta = new Correo
                {
                    Para = correo,
                    Codigo = cu.Codigo,
                    Enlace = Direccion + "/auth/v1/verify?token=" + cu.Enlace + "&type=magiclink",
                    Fichero = Path.Combine(_carpetaCorreo, correo + ".txt"),
                };
                var texto = "Para: " + carta.Para + "\nCódigo: " + carta.Codigo + "\nEnlace: " + carta.Enlace + "\n";
                File.WriteAllText(carta.Fichero, texto);
                Console.WriteLine("Correo enviado (" + carta.Fichero + "):\n" + texto);
                UltimoCorreo = carta;
            }
            return (200, new JsonObject());
        }

        private JsonObject Tokens(Cuenta cu)
        {
            var acceso = Azar(24);
            var refresco = Azar(24);
            _accesos[acceso] = (cu, DateTime.UtcNow + _vidaToken);
            _refrescos[refresco] = cu;
            return new JsonObject { ["access_token"] = acceso, ["refresh_token"] = refresco, ["expires_in"] = (long)_vidaToken.TotalSeconds };
        }

        private (int, JsonNode) Verificar(JsonObject e)
        {
            var correo = e["email"]?.ToString().Trim().ToLowerInvariant();
            var codigo = e["token"]?.ToString();
            lock (_cerrojo)
                if (correo != null && _cuentas.TryGetValue(correo, out var cu) && cu.Codigo != null && cu.Codigo == codigo)
                {
                    cu.Codigo = null;       // el código vale una vez (el enlace va aparte)
                    return (200, Tokens(cu));
                }
            return (403, FalloAcceso("otp_expired", "El código no es válido o ha caducado."));
        }

        // El enlace del correo: la primera vez lleva las credenciales a la escucha del cliente; después, el error.
        private string Enlace(string token)
        {
            lock (_cerrojo)
            {
                if (token == null || !_enlaces.TryGetValue(token, out var cu))
                    return Vuelta + "error=access_denied&error_code=otp_expired&error_description=Email+link+is+invalid+or+has+expired";
                _enlaces.Remove(token);
                cu.Enlace = null;
                var t = Tokens(cu);
                return Vuelta + "access_token=" + t["access_token"] + "&refresh_token=" + t["refresh_token"]
                       + "&expires_in=" + t["expires_in"] + "&token_type=bearer&type=magiclink";
            }
        }

        private (int, JsonNode) Refrescar(JsonObject e)
        {
            var refresco = e["refresh_token"]?.ToString();
            lock (_cerrojo)
                if (refresco != null && _refrescos.TryGetValue(refresco, out var cu))
                {
                    _refrescos.Remove(refresco);
                    return (200, Tokens(cu));
                }
            return (400, FalloAcceso("refresh_token_not_found", "Token de refresco no válido."));
        }

        // ---- cadsolve ----

        private (int, JsonNode) Cadsolve(HttpListenerRequest req, JsonObject e)
        {
            var auth = req.Headers["Authorization"] ?? "";
            var token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : null;
            var accion = e["accion"]?.ToString();
            if (e["fase"]?.ToString() == "revisar") Thread.Sleep(EsperaRepaso);
            lock (_cerrojo)
            {
                if (token == null || !_accesos.TryGetValue(token, out var a) || a.caduca <= DateTime.UtcNow)
                    return (401, new JsonObject { ["error"] = "no_sesion" });
                var cu = a.cuenta;
                var sesion = req.Headers["x-sesion"];
                if (sesion != null && sesion != cu.Sesion)
                    return (401, Fallo("sesion_cerrada", "Se ha entrado con esta cuenta en otro equipo y aquí se ha cerrado la sesión."));
                switch (accion)
                {
                    case "dispositivo":
                        cu.Sesion = Azar(16);
                        return (200, new JsonObject { ["sesion"] = cu.Sesion });
                    case "estado": return (200, Estado(cu));
                    case "chat": return Chat(cu, e);
                }
            }
            if (accion == "voz") return (200, new JsonObject { ["texto"] = Dictar(e["audio"]?.ToString()) });
            return (400, Fallo("accion", "Acción desconocida: " + accion));
        }

        // Usos en la ventana de 5 horas y en la de 7 días (los más viejos se olvidan); el plan Pro tiene el doble.
        private (List<DateTime> en5h, int semana, int factor) Consumo(Cuenta cu)
        {
            var ahora = DateTime.UtcNow;
            cu.Usos.RemoveAll(u => u <= ahora.AddDays(-7));
            return (cu.Usos.Where(u => u > ahora.AddHours(-5)).ToList(), cu.Usos.Count, cu.Plan == "Pro" ? 2 : 1);
        }

        private JsonObject Estado(Cuenta cu)
        {
            var (en5h, semana, factor) = Consumo(cu);
            return new JsonObject
            {
                ["plan_nombre"] = cu.Plan,
                ["activo"] = cu.Plan != null,
                ["pct_5h"] = Math.Min(100, en5h.Count * 100 / (_limite5h * factor)),
                ["pct_semana"] = Math.Min(100, semana * 100 / (_limiteSemana * factor)),
                ["recarga_5h"] = en5h.Count > 0 ? en5h.Min().AddHours(5).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) : null,
                ["pro_gratis"] = cu.ProGratis,
            };
        }

        private (int, JsonNode) Chat(Cuenta cu, JsonObject e)
        {
            if (e["fase"]?.ToString() == "revisar" && e["borrador"] != null)
                return (200, new JsonObject { ["respuesta"] = e["borrador"].ToString() });
            if (cu.Plan == null) return (403, Fallo("sin_plan", "Tu cuenta no tiene ningún plan activo."));
            var (en5h, semana, factor) = Consumo(cu);
            if (en5h.Count >= _limite5h * factor) return (429, Fallo("limite_5h", "Has llegado al límite de uso de estas 5 horas."));
            if (semana >= _limiteSemana * factor) return (429, Fallo("limite_semana", "Has llegado al límite de uso de esta semana."));
            cu.Usos.Add(DateTime.UtcNow);

            var salida = new JsonObject { ["respuesta"] = Eco(e["mensajes"] as JsonArray) };
            if (cu.Plan == "Pro") salida["revisar"] = true;
            else if (cu.ProGratis > 0)
            {
                cu.ProGratis--;
                salida["revisar"] = true;
                salida["regalo"] = true;
                salida["pro_gratis_restantes"] = cu.ProGratis;
            }
            return (200, salida);
        }

        // Sin modelo: devuelve el texto del último mensaje del alumno, con una línea delante de lo adjunto.
        private static string Eco(JsonArray mensajes)
        {
            var contenido = mensajes?.LastOrDefault(m => m?["role"]?.ToString() == "user")?["content"];
            var textos = new List<string>();
            var adjuntos = new List<string>();
            int imagenes = 0, sinTitulo = 0;
            if (contenido is JsonArray bloques)
                foreach (var b in bloques)
                    switch (b?["type"]?.ToString())
                    {
                        case "text": textos.Add(b["text"]?.ToString()); break;
                        case "image": imagenes++; break;
                        case "document":
                            if (b["title"] != null) adjuntos.Add("documento «" + b["title"] + "»"); else sinTitulo++;
                            break;
                    }
            else if (contenido != null) textos.Add(contenido.ToString());

            if (sinTitulo > 0) adjuntos.Insert(0, sinTitulo == 1 ? "1 documento" : sinTitulo + " documentos");
            if (imagenes > 0) adjuntos.Insert(0, imagenes == 1 ? "1 imagen" : imagenes + " imágenes");
            var cabecera = adjuntos.Count > 0 ? "Recibido: " + string.Join(", ", adjuntos) + ".\n" : "";
            return cabecera + string.Join("\n", textos);
        }

        // Dictado con el reconocedor de voz (el sustituto de System.Speech): "" si no se entiende nada.
        private static string Dictar(string audio)
        {
            var ruta = Path.Combine(Path.GetTempPath(), "voz-" + Guid.NewGuid().ToString("N") + ".wav");
            File.WriteAllBytes(ruta, Convert.FromBase64String(audio));
            try
            {
                using (var motor = new SpeechRecognitionEngine(new CultureInfo("en-US")))
                {
                    motor.LoadGrammar(new DictationGrammar());
                    motor.SetInputToWaveFile(ruta);
                    return motor.Recognize()?.Text ?? "";
                }
            }
            finally { File.Delete(ruta); }
        }
    }
}
