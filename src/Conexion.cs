/*
 * Sign-in, chat and session code for the drawing assistant, linking the chat panel to the server:
 * it routes every panel message through a small login state machine and then into a solving loop
 * that sends exercises and gets answers back. Sign-in either checks a typed email code or catches
 * the email link's tokens on a local HTTP listener, then stores the session on disk and registers
 * this machine. Each exercise is packed into a message with recent history, sent, and optionally
 * revised. The answer is split into explanation text and a JSON block that is handed to the
 * drawing executor. When an answer carries the continue marker, the loop waits for the drawing to
 * finish and asks for the next part. Every server call goes through Llamar, which renews tokens,
 * adds the identity headers, retries network failures and honours the current cancellation token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;

namespace Resolutor
{
    /// <summary>
    /// Conexión con el servidor de CalmeVex. El servidor (cadsolve) vigila las condiciones de uso y los límites
    /// de cada plan, descuenta el consumo y devuelve el estado. El asistente se fabrica en el servidor.
    /// </summary>
    internal class Conexion
    {
        private static readonly string Url = Environment.GetEnvironmentVariable("RESOLUTOR_SERVIDOR") ?? "https://servidor.example";
        private const string ClavePublica = "<CLAVE_PUBLICA_SUPABASE>";
        internal const string NombreApp = "CalmeVex";
        /// <summary>
        /// One shared client for every call. When its six-minute timeout expires it throws
        /// TaskCanceledException, and Llamar reports that as a slow server rather than as a user
        /// stop.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(6) };

        internal static readonly string Carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalmeVex");
        /// <summary>
        /// Serialized Datos lives here: Cargar reads it at startup, Guardar rewrites it after every
        /// token or session change, and CerrarSesion deletes it.
        /// </summary>
        private static readonly string Fichero = Path.Combine(Carpeta, "sesion.json");

        internal static Conexion Instancia { get; private set; }

        /// <summary>
        /// Login stages that AlEnviar switches on. Iniciando lasts until the constructor's
        /// background work or EnSegundoPlano's finally block picks a stage. Dentro is reached only
        /// with stored or freshly verified tokens.
        /// </summary>
        private enum Paso
        {
            Iniciando,
            PidiendoCorreo,
            PidiendoCodigo,
            Dentro,
        }

        private readonly PanelResolutor _panel;
        private Paso _paso = Paso.Iniciando;
        /// <summary>
        /// Whole-object replacement (new code request, logout, expired session) is how stale tokens
        /// are discarded.
        /// </summary>
        private Datos _d = new Datos();
        /// <summary>
        /// True while an EnSegundoPlano task runs. AlEnviar rejects input during that time, and the
        /// link handler in Atender polls it before entering.
        /// </summary>
        private bool _ocupado;
        /// <summary>
        /// Parar sets it on the UI side, while Preguntar and the static EsperarDibujo read it from
        /// background tasks.
        /// </summary>
        private volatile bool _parado;
        /// <summary>
        /// Number of chained rounds in the current exercise. Preguntar stops chaining once it
        /// reaches 12.
        /// </summary>
        private int _tandas;
        /// <summary>
        /// Llamar captures this token at its start, so replacing the source only affects calls that
        /// begin later.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>"Parar": se quita de todo y vuelve a mirar la pregunta que tenga encima.</summary>
        internal void Parar()
        {
            // The flag is set first so that any await coming back inside Preguntar sees the stop.
            // The source is swapped before the old one is cancelled, so the calls in flight end
            // with "parado" and the next request gets a live token.
            _parado = true;
            var cts = _cts;
            _cts = new CancellationTokenSource();
            try { cts.Cancel(); } catch { }
            try { Comandos.Ejecutor.Detener(); } catch { }
            _panel.Invocar(() => _panel.Terminado(false));
            Decir("Parado. Puedes mandarme otra cosa cuando quieras.");
        }

        // La escucha de la vuelta del enlace del correo viva: una sola, por proceso.
        private static HttpListener _escucha;

        // Clave de esta escucha: solo la conoce la página que sirve ella misma, que la devuelve con la sesión.
        private static readonly string ClaveEscucha = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        /// <summary>Conversación nueva en el panel.</summary>
        internal void NuevaConversacion()
        {
            // Stopping before clearing sets _parado, and Preguntar checks it after its call
            // returns. An answer still in flight therefore cannot append its pair to the emptied
            // history.
            if (_ocupado) Parar();
            _historial.Clear();
            _tandas = 0;
        }

        // Últimos mensajes enviados con su respuesta: para que el siguiente ("cambia el Pd a 12 kN") vaya con el
        // enunciado delante y rehaga la solución sin repetir pegas, sin que el alumno tenga que reenviar nada.
        internal List<JsonNode> HistorialIA { get => _historial; }

        // Carga una conversación guardada en el panel (y cierra con ella la sesión de trabajo en curso).
        internal void CargarHistorial(string json)
        {
            // A malformed JSON string or a non-array root throws into the empty catch and leaves
            // the history empty. Each entry is deep-cloned so it no longer belongs to the parsed
            // array.
            if (_ocupado) Parar();
            _historial.Clear();
            _tandas = 0;
            try
            {
                if (!string.IsNullOrEmpty(json))
                    foreach (var n in JsonNode.Parse(json).AsArray()) _historial.Add(n.DeepClone());
            }
            catch { }
        }
        /// <summary>
        /// Entries are kept in the server's role/content message shape and are only ever appended
        /// as user/assistant pairs. The even-index cut in Preguntar depends on that.
        /// </summary>
        private readonly List<JsonNode> _historial = new List<JsonNode>();

        /// <summary>Pasa un audio (nota de voz) a texto con el modelo del servidor.</summary>
        internal async Task<(string texto, string error)> Transcribir(string rutaWav)
        {
            // Dictation through the server needs a signed-in session. Before that, the caller gets
            // an error text and no request is sent.
            if (_paso != Paso.Dentro) return (null, "Entra con tu cuenta para usar el dictado.");
            byte[] audio;
            try { audio = File.ReadAllBytes(rutaWav); }
            catch { return (null, "No se ha podido leer la grabación."); }
            // Files under 8000 bytes are rejected locally and never reach the server.
            if (audio.Length < 8000) return (null, "La grabación es demasiado corta.");
            // The whole file goes base64 with accion "voz". On success the transcript is read from
            // "texto", and a missing field gives a null text with a null error.
            var r = await Llamar("POST", "/functions/v1/cadsolve", new JsonObject
            {
                ["accion"] = "voz",
                ["audio"] = Convert.ToBase64String(audio),
            });
            if (!r.ok) return (null, r.mensaje ?? "No se ha podido transcribir. Inténtalo otra vez.");
            return (r.json?["texto"]?.ToString(), null);
        }

        public Conexion(PanelResolutor panel)
        {
            // Instancia is set first because the static EsperarDibujo reads _parado through it.
            Instancia = this;
            _panel = panel;
            _panel.Solicitud += AlEnviar;
            Cargar();

            // Without a stored refresh token the user is asked for an email at once. Otherwise the
            // token is renewed in the background, the stage becomes Dentro and usage is shown. If
            // the task throws before that, EnSegundoPlano's finally still picks a stage.
            if (string.IsNullOrEmpty(_d.refresco))
                PedirCorreo(true);
            else EnSegundoPlano(async () =>
            {
                await RenovarSiHaceFalta();
                _paso = Paso.Dentro;
                await Estado();
            });
        }

        /// <summary>
        /// Routes panel input by login stage. Before Dentro the text is read as an email or a code,
        /// and attachments are ignored. Once inside, the text is either the logout phrase or an
        /// exercise for Preguntar.
        /// </summary>
        private void AlEnviar(string texto, List<(string ruta, TipoAdjunto tipo)> adjuntos)
        {
            // Only one background job runs at a time. Input that arrives meanwhile is answered and
            // dropped, not queued.
            if (_ocupado) { Decir("Un momento, aún estoy con lo anterior."); return; }

            switch (_paso)
            {
                case Paso.Iniciando:
                    Decir("Un segundo, estoy conectando…");
                    return;

                case Paso.PidiendoCorreo:
                    if (!EsCorreo(texto))
                    {
                        Decir("Escribe tu correo electrónico para entrar (por ejemplo, nombre@gmail.com).");
                        return;
                    }
                    // Addresses are trimmed and lowercased, so the later verify call sends the
                    // same form that requested the code.
                    EnSegundoPlano(() => EnviarCodigo(texto.Trim().ToLowerInvariant()));
                    return;

                case Paso.PidiendoCodigo:
                    // Typing an email again while waiting for the code requests a new code for
                    // that address.
                    if (EsCorreo(texto))
                    {
                        EnSegundoPlano(() => EnviarCodigo(texto.Trim().ToLowerInvariant()));
                        return;
                    }
                    // All non-digits are removed, so "12 34 56" becomes "123456". Fewer than six
                    // digits gives a hint and no request.
                    var codigo = System.Text.RegularExpressions.Regex.Replace(texto, @"\D", "");
                    if (codigo.Length < 6)
                    {
                        Decir("Escribe el código de números que te he enviado al correo (o tu correo otra vez si quieres que te lo reenvíe).");
                        return;
                    }
                    EnSegundoPlano(() => ComprobarCodigo(codigo));
                    return;
            }

            // The logout phrase is matched with or without the accent, ignoring case and
            // surrounding spaces.
            if (texto.Trim().Equals("cerrar sesión", StringComparison.OrdinalIgnoreCase)
                || texto.Trim().Equals("cerrar sesion", StringComparison.OrdinalIgnoreCase))
            {
                CerrarSesion();
                return;
            }
            EnSegundoPlano(() => Preguntar(texto, adjuntos));
        }

        // ---- Inicio de sesión por correo (código de un solo uso) ----

        private void PedirCorreo(bool bienvenida)
        {
            // Sets the stage back to email entry and clears the usage display.
            _paso = Paso.PidiendoCorreo;
            _panel.MostrarUso(null);
            Decir((bienvenida ? "Para empezar, " : "") +
                  "escribe tu correo electrónico y te mando un código para entrar. Sin contraseñas.");
            _panel.CambiarAyuda("Tu correo electrónico…");
        }

        /// <summary>Manda al correo un código de un solo uso (y un enlace). La cuenta se crea si es la primera
        /// vez que entra ese correo.</summary>
        private async Task EnviarCodigo(string correo)
        {
            // Sent without a user token (the bearer falls back to the public key). create_user
            // lets a first-time address get an account.
            var r = await Llamar("POST", "/auth/v1/otp", new JsonObject { ["email"] = correo, ["create_user"] = true }, conToken: false);
            if (!r.ok)
            {
                // Status 429 gets a wait-and-retry hint; any other failure asks the user to check
                // the address.
                Decir(r.estado == 429
                    ? "Has pedido varios códigos seguidos. Espera un minuto y vuelve a escribir tu correo."
                    : "No he podido enviar el código a ese correo. Revisa que esté bien escrito.");
                return;
            }
            // Any earlier tokens are dropped here; only the address is kept, for the verify call.
            _d = new Datos { correo = correo };
            _paso = Paso.PidiendoCodigo;
            // Starts the link listener the first time a code is sent; later calls return early.
            EscucharEnlace();
            Decir("Te he enviado un correo a " + correo + ". Pulsa el enlace del correo y entrarás aquí solo. "
                + "Si el correo trae un código de números, escríbelo aquí. (Mira también en Spam o Promociones.)");
            _panel.CambiarAyuda("Código del correo (o pulsa el enlace)…");
        }

        private async Task ComprobarCodigo(string codigo)
        {
            // Verifies against the address kept by EnviarCodigo. A response without access_token
            // is treated like a failure.
            var r = await Llamar("POST", "/auth/v1/verify",
                new JsonObject { ["type"] = "email", ["email"] = _d.correo, ["token"] = codigo }, conToken: false);
            if (!r.ok || r.json?["access_token"] == null)
            {
                Decir("Ese código no es correcto o ha caducado. Revísalo, o escribe tu correo otra vez para recibir uno nuevo.");
                return;
            }
            await Entrar(r.json);
        }

        /// <summary>Guarda la sesión y registra este equipo en el servidor.</summary>
        private async Task Entrar(JsonNode tokens)
        {
            // Tokens are stored before registering because RegistrarEquipo's call uses _d.token as
            // its bearer.
            GuardarTokens(tokens);
            // On a failed registration the stage stays where it was; RegistrarEquipo has already
            // reported the problem.
            if (!await RegistrarEquipo()) return;
            _paso = Paso.Dentro;
            _panel.CambiarAyuda("Escribe tu ejercicio o una duda...");
            Decir("¡Dentro! Ya puedes mandarme tu ejercicio: pulsa + para añadir la foto del enunciado o escríbemelo.");
            await Estado();
        }

        private async Task<bool> RegistrarEquipo()
        {
            var r = await Llamar("POST", "/functions/v1/cadsolve", new JsonObject
            {
                ["accion"] = "dispositivo",
                ["nombre"] = Environment.MachineName,
            });
            if (!r.ok)
            {
                Decir(Mensaje(r));
                // Any code other than "interno" sends the user back to email entry.
                if (r.codigo != "interno") PedirCorreo(false);
                return false;
            }
            // The returned session id goes out in the x-sesion header of every later call.
            _d.sesion = r.json?["sesion"]?.ToString();
            Guardar();
            return true;
        }

        private void CerrarSesion()
        {
            // Clears the in-memory and on-disk session and the history. The link listener stays
            // running.
            _d = new Datos();
            try { File.Delete(Fichero); } catch { }
            _historial.Clear();
            Decir("Sesión cerrada.");
            PedirCorreo(false);
        }

        /// <summary>Escucha la vuelta del enlace del correo. Abre una dirección de este equipo
        /// ("http://localhost:53682/") y espera a que la pestaña le devuelva la sesión; después el alumno
        /// no tiene que volver a panel ni escribir nada.</summary>
        private void EscucharEnlace()
        {
            // One listener per process: the field is static and is never reset once it is running.
            if (_escucha != null) return;
            try
            {
                _escucha = new HttpListener();
                // Fixed localhost prefix. If Start fails (for example the port is taken), the
                // field goes back to null and only the typed code works.
                _escucha.Prefixes.Add("http://localhost:53682/");
                _escucha.Start();
            }
            catch { _escucha = null; return; }   // el puerto está ocupado o no se puede escuchar: el código sigue valiendo a mano

            // Requests are handled one at a time because each Atender is awaited. The loop ends
            // when the listener stops or GetContextAsync throws, and a failure in one request is
            // ignored.
            _ = Task.Run(async () =>
            {
                while (_escucha != null && _escucha.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await _escucha.GetContextAsync(); }
                    catch { break; }
                    try { await Atender(c); } catch { }
                }
            });
        }

        private async Task Atender(HttpListenerContext c)
        {
            // Two routes: "/token" receives the relayed tokens, and any other path gets the page
            // that does the relaying.
            var ruta = c.Request.Url.AbsolutePath;
            string html;

            if (ruta == "/token")
            {
                var q = HttpUtility.ParseQueryString(c.Request.Url.Query);
                // Tokens are accepted only if both are present, the page's key matches, and a code
                // is still awaited. A link opened after sign-in therefore gets "no".
                var ok = !string.IsNullOrEmpty(q["access_token"]) && !string.IsNullOrEmpty(q["refresh_token"])
                         && ClaveValida(q["estado"])
                         && _paso == Paso.PidiendoCodigo;
                html = ok ? "ok" : "no";
                // The reply goes out before entering, so the page shows its message without
                // waiting for device registration.
                await Escribir(c, html, "text/plain");
                if (ok)
                {
                    var tokens = new JsonObject
                    {
                        ["access_token"] = q["access_token"],
                        ["refresh_token"] = q["refresh_token"],
                        ["expires_in"] = long.TryParse(q["expires_in"], out var e) ? e : 3600L,
                    };
                    while (_ocupado) await Task.Delay(200);
                    // EnSegundoPlano does not queue work, so the handler waits for the current job
                    // to finish before running Entrar.
                    await EnSegundoPlano(() => Entrar(tokens));
                }
                return;
            }

            // La vuelta del enlace. El navegador mira el hash (#access_token=...) y lo manda por adónde llamar;
            // la página ya dice que está entrando mientras la sesión se guarda.
            html = @"<!doctype html><html lang=es><meta charset=utf-8><title>CalmeVex</title>
<body style=""font-family:Segoe UI,sans-serif;background:#18181b;color:#f4f4f5;display:flex;align-items:center;justify-content:center;height:100vh;margin:0"">
<div style=""text-align:center""><div style=""font-size:34px;font-weight:700"">SOLVA<span style=""color:#e84a33"">CAD</span></div>
<p id=m style=""font-size:18px"">Entrando…</p></div>
<script>
var h=new URLSearchParams(location.hash.slice(1)), m=document.getElementById('m');
if(h.get('access_token')){fetch('/token?'+h.toString()+'&estado=" + ClaveEscucha + @"').then(r=>r.text()).then(t=>{m.textContent=t=='ok'?'Listo. Ya puedes volver a AutoCAD y cerrar esta pestaña.':'Este enlace ya no vale. Vuelve a AutoCAD y escribe tu correo otra vez.';});}
else{m.textContent='El enlace ha caducado o ya se ha usado. Vuelve a AutoCAD y escribe tu correo otra vez para recibir uno nuevo.';}
history.replaceState(null,'',location.pathname);
</script></body></html>";
            // The link's tokens arrive in the URL fragment, which the browser never sends to the
            // server. The served script reads the fragment, forwards it to /token with the
            // listener key embedded in the page, shows the ok/no result, and then removes the
            // fragment with replaceState.
            await Escribir(c, html, "text/html; charset=utf-8");
        }

        private static bool ClaveValida(string recibida)
        {
            // A null or empty key never matches.
            if (string.IsNullOrEmpty(recibida)) return false;
            var a = Encoding.ASCII.GetBytes(recibida);
            var b = Encoding.ASCII.GetBytes(ClaveEscucha);
            // FixedTimeEquals compares every byte, with no early exit at the first difference; the
            // length check handles keys of a different size.
            return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
        }

        private static async Task Escribir(HttpListenerContext c, string texto, string tipo)
        {
            var bytes = Encoding.UTF8.GetBytes(texto);
            c.Response.ContentType = tipo;
            // The length is declared before the body is written, and Close ends the response.
            c.Response.ContentLength64 = bytes.Length;
            await c.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            c.Response.Close();
        }

        /// <summary>Consulta plan, consumo y vigencia y lo pinta en el panel; lo que manda de verdad es
        /// el servidor.</summary>
        private async Task Estado()
        {
            // A failure goes through TratarError, which may log the user out, for example on an
            // expired session.
            var r = await Llamar("POST", "/functions/v1/cadsolve", new JsonObject { ["accion"] = "estado" });
            if (!r.ok) { TratarError(r); return; }
            _panel.Invocar(() =>
            {
                _panel.CambiarAyuda("Escribe tu ejercicio o una duda...");
                // Missing fields fall back to "Sin plan", inactive and 0%. The refill time is
                // parsed and converted to local time, and becomes null when it is absent or
                // unparsable.
                _panel.MostrarUso(new PanelResolutor.Uso
                {
                    Plan = r.json["plan_nombre"]?.ToString() ?? "Sin plan",
                    Activo = r.json["activo"]?.GetValue<bool>() ?? false,
                    Pct5h = r.json["pct_5h"]?.GetValue<int>() ?? 0,
                    PctSemana = r.json["pct_semana"]?.GetValue<int>() ?? 0,
                    Recarga = DateTime.TryParse(r.json["recarga_5h"]?.ToString(), out var fs) ? fs.ToLocalTime() : (DateTime?)null,
                    ProGratis = r.json["pro_gratis"]?.GetValue<int>() ?? 0,
                });
            });
        }

        // ---- Bucle de solución ----

        // ¿Es un mensaje del alumno que lleva el enunciado (una imagen o un documento)?
        private static bool LlevaEnunciado(JsonNode m) =>
            m["role"]?.ToString() == "user"
            && m["content"] is JsonArray bloques
            && bloques.Any(b => b?["type"]?.ToString() is "image" or "document");

        /// <param name="mostrar">false en las tandas encadenadas con [[SIGUE]]: no empiezan un trabajo nuevo
        /// en el panel.</param>
        private async Task Preguntar(string texto, List<(string ruta, TipoAdjunto tipo)> adjuntos, bool mostrar = true)
        {
            // Only a fresh request resets the round counter and the stop flag and gets a new token
            // source. Chained rounds keep them, so one Parar ends the whole chain.
            if (mostrar)
            {
                // Empieza de cero: este es el primer envío del ejercicio; lo siguiente lo encadena [[SIGUE]].
                _tandas = 0;
                _parado = false;
                _cts = new CancellationTokenSource();    // cada petición lleva el suyo: "Parar" corta la que haya
                _panel.Invocar(() => _panel.NuevoTrabajo());
            }
            // A chained round that starts after Parar returns before doing anything.
            if (_parado) return;

            // El mensaje del alumno va en el formato que entiende «messages» del servidor (y Anthropic): una
            // línea por mensaje, con su rol y su contenido.
            var contenido = new JsonArray();
            // Counts the image and document blocks attached; the number goes to the server as
            // "fotos".
            var fotos = 0;
            var avisos = new List<string>();
            foreach (var adj in adjuntos)
            {
                // The extension is lowercased once so every format check below compares lowercase
                // strings.
                var ext = Path.GetExtension(adj.ruta).ToLowerInvariant();
                try
                {
                    // A voice note never becomes a block of its own: its transcript is appended to
                    // texto. An empty transcript adds a notice, using the out error when there is
                    // one.
                    if (adj.tipo == TipoAdjunto.Audio)
                    {
                        // La nota de voz se pasa a texto y se añade al encargo, como si se hubiera escrito.
                        var dicho = Voz.Transcribir(adj.ruta, out var fallo);
                        if (string.IsNullOrWhiteSpace(dicho))
                        { avisos.Add(fallo ?? "No he entendido la nota de voz. Prueba a grabarla otra vez, más cerca del micrófono, o escríbemelo."); continue; }
                        Decir("He entendido: «" + dicho + "»");
                        // For example, texto "" and "dibuja la vista" give "dibuja la vista" after
                        // Trim.
                        texto = (texto + " " + dicho).Trim();
                        continue;
                    }
                    // The panel's image type or an image extension both go through FotoReducida,
                    // so every image is sent as JPEG.
                    if (adj.tipo == TipoAdjunto.Foto || Formatos.EsImagen(ext))
                    {
                        // La foto del enunciado se reduce y se comprime antes de enviarla: viaja más deprisa
                        // y el modelo lee igual de bien.
                        contenido.Add(new JsonObject
                        {
                            ["type"] = "image",
                            ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = "image/jpeg", ["data"] = FotoReducida(adj.ruta) },
                        });
                        fotos++;
                    }
                    // ¿Y si es un PDF con los enunciados? El formato «document» de Anthropic lleva PDF nativo:
                    // enviado tal cual lo lee entero (texto y fórmulas).
                    else if (ext == ".pdf")
                    {
                        // A PDF is sent unchanged as base64 bytes.
                        contenido.Add(new JsonObject
                        {
                            ["type"] = "document",
                            ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = "application/pdf", ["data"] = Convert.ToBase64String(File.ReadAllBytes(adj.ruta)) },
                        });
                        fotos++;
                    }
                    else if (Formatos.EsOffice(ext) || Formatos.EsTexto(ext))
                    {
                        // Word, PowerPoint, Excel, texto, código... se lee el texto, y se mandan además los dibujos
                        // que traiga.
                        var (leido, figuras) = Formatos.LeerDocumento(adj.ruta);
                        // Extracted text becomes a plain-text document block titled with the file
                        // name. Each embedded figure is reduced like a photo, and a figure that
                        // fails is skipped without a notice.
                        if (!string.IsNullOrWhiteSpace(leido))
                            contenido.Add(new JsonObject
                            {
                                ["type"] = "document",
                                ["title"] = Path.GetFileName(adj.ruta),
                                ["source"] = new JsonObject { ["type"] = "text", ["media_type"] = "text/plain", ["data"] = leido },
                            });
                        foreach (var fig in figuras)
                        {
                            try
                            {
                                contenido.Add(new JsonObject
                                {
                                    ["type"] = "image",
                                    ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = "image/jpeg", ["data"] = FotoReducida(fig) },
                                });
                                fotos++;
                            }
                            catch { }
                        }
                        // An unreadable document adds a notice. A readable one raises fotos to at
                        // least 1, so text-only documents still count.
                        if (string.IsNullOrWhiteSpace(leido) && figuras.Count == 0)
                            avisos.Add("El archivo " + Path.GetFileName(adj.ruta) + " está vacío o no se puede leer.");
                        else fotos = Math.Max(fotos, 1);
                    }
                    // Un plano de AutoCAD: se abre en el AutoCAD y se avisa de que la solución va encima.
                    else if (Formatos.EsPlano(ext))
                    {
                        // Drawing files are opened on the UI thread. Only a text note naming the
                        // file is sent, never its contents.
                        _panel.Invocar(() => PanelResolutor.AbrirPlantilla(adj.ruta));   // en el AutoCAD: listo para construir la solución encima
                        contenido.Add(new JsonObject
                        {
                            ["type"] = "text",
                            ["text"] = "[El alumno ha abierto en AutoCAD el fichero de datos \"" + Path.GetFileName(adj.ruta)
                                + "\". Construye la solución sobre él; si necesitas coordenadas de sus elementos que no salen en el enunciado, pídeselas.]",
                        });
                    }
                    else avisos.Add("No puedo leer " + Path.GetFileName(adj.ruta) + ". " + Formatos.Consejo(ext));
                }
                catch { avisos.Add("No he podido abrir " + Path.GetFileName(adj.ruta) + "."); }
            }

            // Notices are shown before anything is sent, including the case where nothing is left
            // to send.
            foreach (var av in avisos) Decir(av);
            // Typed text goes after the attachments, as the last block of the message.
            if (texto.Length > 0) contenido.Add(new JsonObject { ["type"] = "text", ["text"] = texto });
            if (contenido.Count == 0) return;                 // solo llegaron avisos: nada que resolver

            var mensaje = new JsonObject { ["role"] = "user", ["content"] = contenido };

            // Hasta las 16 líneas más recientes del chat (ocho preguntas y ocho respuestas); si la primera línea
            // no es una pregunta se alinea el corte.
            var envio = new JsonArray();
            // Window of up to 16 history entries. For example, 21 entries give desde 5, which the
            // next line moves to 6, so 15 entries from a user message on are sent.
            var desde = Math.Max(0, _historial.Count - 16);
            // Moving an odd start forward keeps the window starting on a user entry, because the
            // history holds pairs.
            if (desde % 2 == 1) desde++;
            // El ENUNCIADO va siempre: si el último mensaje que lo llevaba quedó fuera de la ventana, se recupera
            // y se manda junto con su respuesta.
            var conEnunciado = _historial.FindLastIndex(LlevaEnunciado);
            // When the latest message carrying an image or document lies before the window, it is
            // put in front, followed by the reply stored after it.
            if (conEnunciado >= 0 && conEnunciado < desde)
            {
                envio.Add(_historial[conEnunciado].DeepClone());
                if (conEnunciado + 1 < _historial.Count) envio.Add(_historial[conEnunciado + 1].DeepClone());
            }
            // The new message is appended after the window. Leading non-user entries are then
            // dropped so the list always starts with a user turn.
            for (var k = desde; k < _historial.Count; k++) envio.Add(_historial[k].DeepClone());
            envio.Add(mensaje.DeepClone());
            while (envio.Count > 0 && envio[0]["role"]?.ToString() != "user") envio.RemoveAt(0);

            // The thinking indicator brackets only the main chat call; the review call has its
            // own.
            _panel.Invocar(() => _panel.Pensando(true));
            var r = await Llamar("POST", "/functions/v1/cadsolve", new JsonObject
            {
                ["accion"] = "chat",
                ["mensajes"] = envio,
                ["fotos"] = fotos,
            });
            _panel.Invocar(() => _panel.Pensando(false));

            // Parar cancels the call, which returns "parado". The flag is tested before r.ok so a
            // stop is never reported as an error.
            if (_parado)
            {
                // El alumno pulsó «Parar»: el enunciado se recuerda igualmente.
                RecordarSinRespuesta(mensaje, "El alumno detuvo la respuesta antes de que terminara.");
                return;
            }

            // On failure the message is still kept if it carried a statement, the panel ends the
            // job unfinished, and the server's reason is shown.
            if (!r.ok)
            {
                // Aunque la respuesta no haya llegado (límite, error al fabricar), el enunciado SÍ se
                // recuerda: el siguiente «ajusta/cambia X» del alumno se recalcula con todo delante y no obliga
                // a reenviar la foto del enunciado. Solo se añade si el mensaje llevaba un ejercicio de verdad.
                RecordarSinRespuesta(mensaje, "La respuesta no llegó por un error.");
                _panel.Invocar(() => _panel.Terminado(false));
                TratarError(r);
                return;
            }

            var respuesta = r.json["respuesta"]?.ToString() ?? "";
            int apartado = 0, totalApartados = 0;

            // Marca de apartado ([[APARTADO n/total: título]]): apartado y total alimentan el avance en el panel.
            var mApartado = System.Text.RegularExpressions.Regex.Match(
                respuesta, @"\[\[APARTADO\s*(\d+)\s*/\s*(\d+)\s*:?\s*([^\]]*)\]\]");
            // For example, "[[APARTADO 2/5: Cortes]]" gives part 2 of 5 titled "Cortes". Only the
            // first marker updates the panel.
            if (mApartado.Success)
            {
                apartado = int.Parse(mApartado.Groups[1].Value);
                totalApartados = int.Parse(mApartado.Groups[2].Value);
                var titulo = mApartado.Groups[3].Value.Trim();
                _panel.Invocar(() => _panel.Apartado(apartado, totalApartados, titulo));
            }

            // Doble revisión Pro: el servidor pide repasar el borrador antes de darlo por bueno. Si el repaso
            // no llega, vale el borrador.
            if (r.json["revisar"]?.GetValue<bool>() ?? false)
            {
                // The review call sends the same messages plus the draft, with fase "revisar".
                _panel.Invocar(() => _panel.Pensando(true, "revisando la solución (doble revisión Pro)…"));
                var rev = await Llamar("POST", "/functions/v1/cadsolve", new JsonObject
                {
                    ["accion"] = "chat",
                    ["fase"] = "revisar",
                    ["mensajes"] = envio.DeepClone(),
                    ["borrador"] = respuesta,
                });
                _panel.Invocar(() => _panel.Pensando(false));
                // Un «Parar» durante el repaso (o una conversación nueva) deja el borrador sin dar, como en la llamada principal.
                if (_parado)
                {
                    RecordarSinRespuesta(mensaje, "El alumno detuvo la respuesta antes de que terminara.");
                    return;
                }
                // A failed call or a blank review leaves the draft as the answer.
                var revisada = rev.ok ? rev.json?["respuesta"]?.ToString() : null;
                if (!string.IsNullOrWhiteSpace(revisada)) respuesta = revisada;
            }
            // The continue marker is read from the final text, so a revised answer decides whether
            // the loop chains.
            var sigue = respuesta.Contains("[[SIGUE]]");
            respuesta = respuesta.Replace("[[SIGUE]]", "");
            // Part markers are removed together with the whitespace after them before anything is
            // shown or stored.
            respuesta = System.Text.RegularExpressions.Regex.Replace(respuesta, @"\[\[APARTADO[^\]]*\]\]\s*", "").Trim();

            // An empty answer ends the job without adding anything to history.
            if (respuesta.Length == 0)
            { _panel.Invocar(() => _panel.Terminado(false)); Decir("No me ha llegado la respuesta completa. Vuelve a enviarlo."); return; }

            // Se recuerda el mensaje y la respuesta por si el siguiente pide ajustarlo.
            _historial.Add(mensaje);
            // The stored assistant turn is the cleaned text, JSON block included.
            _historial.Add(new JsonObject { ["role"] = "assistant", ["content"] = respuesta });
            // The conversation is saved after every completed pair.
            _panel.Invocar(() => _panel.GuardarConversacion());

            // Los datos de máquina (el bloque json) van al ejecutor; el resto es la explicación.
            var m = System.Text.RegularExpressions.Regex.Match(respuesta, @"```json\s*(\{[\s\S]*?\})\s*```");
            // La explicación se escribe antes de cargar el dibujo.
            var paraLeer = m.Success ? respuesta.Remove(m.Index, m.Length).Trim() : respuesta.Trim();
            if (paraLeer.Length > 0) Decir(paraLeer);

            if (m.Success)
            {
                try
                {
                    // The executor's Cargar is called only after its previous steps are done, or
                    // after the wait has given up.
                    await EsperarDibujo();           // espera a que acabe el dibujo anterior
                    Directory.CreateDirectory(Carpeta);
                    var ruta = Path.Combine(Carpeta, "solucion.json");
                    // Each solution overwrites the same file in the settings folder.
                    File.WriteAllText(ruta, m.Groups[1].Value, Encoding.UTF8);
                    // Loading and starting the solution run on the UI thread.
                    _panel.Invocar(() => { Comandos.Ejecutor.Cargar(ruta); _panel.EmpezarSolucion(); });
                }
                catch (Exception ex) { Decir("La solución ha llegado con un formato que no he podido leer. Pídemela otra vez. (" + ex.Message + ")"); }
            }

            // Si fue un mensaje Pro gratis, se dice cuántos quedan.
            if (r.json["regalo"]?.GetValue<bool>() ?? false)
                Decir($"(Este mensaje ha sido Pro GRATIS. Te quedan {r.json["pro_gratis_restantes"]}.)");

            // Usage is refreshed before waiting on the drawing, so the panel shows the new
            // consumption while drawing goes on.
            await Estado();                                   // el consumo se actualiza sin esperar al dibujo

            // Con [[SIGUE]] se pide la tanda siguiente cuando el dibujo actual ha terminado. Tope de seguridad.
            if (sigue && _tandas < 12 && !_parado)
            {
                // Each chained round runs as a recursive call inside the same background job, so
                // _ocupado stays true for the whole chain. With the cap of 12, an exercise gets at
                // most 13 answers.
                _tandas++;
                await EsperarDibujo();
                // The panel moves to the next part before the follow-up is requested.
                if (totalApartados > 0) _panel.Invocar(() => _panel.Apartado(apartado + 1, totalApartados, null));
                await Preguntar("Sigue con el siguiente apartado.", new List<(string, TipoAdjunto)>(), mostrar: false);
            }
            else { _tandas = 0; await EsperarDibujo(); _panel.Invocar(() => _panel.Terminado(true)); }
        }

        // Recuerda el mensaje y deja aviso de que su respuesta no llegó (parado o error).
        // El enunciado va a la memoria igualmente, para el siguiente «ajusta/cambia X».
        private void RecordarSinRespuesta(JsonObject mensaje, string motivo)
        {
            // Only messages carrying an image or document are kept. The placeholder assistant turn
            // keeps history in user/assistant pairs.
            if (!LlevaEnunciado(mensaje)) return;
            _historial.Add(mensaje);
            _historial.Add(new JsonObject { ["role"] = "assistant", ["content"] = "(" + motivo + " Ya tengo el enunciado de este mensaje; lo uso con lo que me diga el alumno a continuación.)" });
            _panel.Invocar(() => _panel.GuardarConversacion());
        }

        /// <summary>Espera a que el ejecutor haya acabado con los pasos que tiene cargados. Tope de seguridad.</summary>
        private static async Task EsperarDibujo()
        {
            // Polls the executor every half second and returns once no steps remain, Parar is
            // pressed, or the cap is hit.
            var ej = Comandos.Ejecutor;
            var ultimo = ej.Indice;
            var quieto = 0;
            // 2400 polls of 500 ms cap the wait at 20 minutes. Any advance of Indice resets the
            // idle counter.
            for (var i = 0; i < 2400 && ej.QuedanPasos && !(Instancia?._parado ?? false); i++)
            {
                await Task.Delay(500);
                if (ej.Indice != ultimo)
                {
                    // Avanza: el paso en curso puede ser lento.
                    ultimo = ej.Indice;
                    quieto = 0;
                }
                else if (++quieto >= 16)
                {
                    // 8 segundos sin avanzar: si no hay ninguna orden en curso (CMDNAMES vacío), se empuja
                    // el paso siguiente.
                    quieto = 0;
                    // After 16 idle polls (8 s), if CMDNAMES is empty, the step command is sent
                    // without echo. Errors are ignored and the counter restarts.
                    try
                    {
                        var activos = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CMDNAMES") as string ?? "";
                        if (activos.Length == 0)
                            Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?
                                .SendStringToExecute("RESOLUTOR_PASO ", true, false, false);
                    }
                    catch { }
                }
            }
            // The extra half second runs on every exit path, including the stop and the cap.
            await Task.Delay(500);
        }

        /// <summary>Repite el aviso del servidor si da uno; si no, la causa.</summary>
        private void TratarError(Resp r)
        {
            // Handles a failed call by its server code: stop, expired session, session taken over
            // elsewhere, or a message shown to the user.
            switch (r.codigo)
            {
                case "parado":           // el alumno pulsó «Parar»: nada, ya se explicó
                    break;
                case "no_sesion":        // sesión caducada
                    // An expired session wipes the saved file as well.
                    _d = new Datos(); Guardar();
                    Decir("Tu sesión ha caducado.");
                    PedirCorreo(false);
                    break;
                case "sesion_cerrada":   // la cuenta se ha abierto en otro equipo
                    Decir("Se ha entrado con tu cuenta en otro equipo, así que aquí se ha cerrado la sesión. Si eres tú, vuelve a entrar.");
                    PedirCorreo(false);
                    break;
                default:
                    Decir(Mensaje(r));
                    break;
            }
        }

        private static string Mensaje(Resp r)
        {
            // Plan-limit codes add a suffix to the server's own text. Without server text the
            // suffix is not used.
            var aviso = r.codigo switch
            {
                "limite_5h" => " Se recarga sola en unas horas. Si lo necesitas ya, el plan Pro tiene el doble de margen.",
                "limite_semana" => " El plan Pro tiene el doble de margen cada semana.",
                "limite_prueba" or "sin_plan" or "prueba_ya_usada" => " Puedes elegir plan en tienda.example.",
                _ => "",
            };
            // Server text wins. Otherwise status 0 (no response) and 546 or 504 (too slow) get
            // their own texts.
            if (!string.IsNullOrEmpty(r.mensaje)) return r.mensaje + aviso;
            if (r.estado == 0) return "No hay conexión con CalmeVex. Revisa tu internet y vuelve a enviarlo.";
            if (r.estado == 546 || r.estado == 504) return "He tardado demasiado con este ejercicio. Pídemelo por apartados (por ejemplo: \"haz solo el apartado a\").";
            return "Algo ha fallado. Vuelve a intentarlo en un momento.";
        }

        /// <summary>Llamada HTTP al servidor. Con conToken = true renueva la sesión si hace falta y la manda.
        /// Un fallo de red se reintenta dos veces.</summary>
        private async Task<Resp> Llamar(string metodo, string ruta, JsonNode cuerpo, bool conToken = true)
        {
            // One token per request. All retries share it, and Parar cancels it even during the
            // back-off delays.
            var token = _cts.Token;
            for (var intento = 0; ; intento++)
            {
                try
                {
                    // Only token-bearing calls renew first. The renewal itself passes conToken
                    // false, so it never recurses.
                    if (conToken) await RenovarSiHaceFalta();
                    var req = new HttpRequestMessage(new HttpMethod(metodo), Url + ruta);
                    req.Headers.Add("apikey", ClavePublica);
                    // Uses the user token when there is one; otherwise the public key doubles as
                    // the bearer.
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + (conToken && _d.token != null ? _d.token : ClavePublica));
                    // Every call also sends the Huella.Valor header, the "pc" type, and the
                    // session id once registered.
                    req.Headers.Add("x-huella", Huella.Valor);                                      // huella de este PC
                    req.Headers.Add("x-tipo", "pc");
                    if (_d.sesion != null) req.Headers.Add("x-sesion", _d.sesion);                   // ¿sigue siendo esta la sesión dueña de la cuenta?
                    if (cuerpo != null) req.Content = new StringContent(cuerpo.ToJsonString(), Encoding.UTF8, "application/json");
                    using (var res = await Http.SendAsync(req, token))
                    {
                        var txt = await res.Content.ReadAsStringAsync();
                        JsonNode j = null;
                        // An empty or non-JSON body leaves json null; ok always comes from the
                        // HTTP status.
                        try { j = txt.Length > 0 ? JsonNode.Parse(txt) : null; } catch { }
                        var r = new Resp { ok = res.IsSuccessStatusCode, estado = (int)res.StatusCode, json = j };
                        // The error code is read from "error", falling back to "error_code"; the
                        // user text comes from "mensaje".
                        if (!r.ok && j is JsonObject) { r.codigo = j["error"]?.ToString() ?? j["error_code"]?.ToString(); r.mensaje = j["mensaje"]?.ToString(); }
                        return r;
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation caused by this call's own token means Parar was pressed.
                    return new Resp { estado = -1, codigo = "parado" };
                }
                catch (TaskCanceledException)
                {
                    // Any other cancellation is taken as the client's timeout.
                    return new Resp { estado = 0, mensaje = "El servidor ha tardado demasiado. Vuelve a enviarlo." };
                }
                catch (HttpRequestException)
                {
                    // Fallo de red pasajero (red caída un segundo, DNS, VPN, cambio de red): se espera y se reintenta.
                    if (intento >= 2) return new Resp { estado = 0 };
                    // Up to three attempts: the first failure shows a notice and waits 2 s, the
                    // second waits 5 s, the third returns status 0.
                    if (intento == 0) Decir("Sin conexión con CalmeVex. Reintentando…");
                    try { await Task.Delay(intento == 0 ? 2000 : 5000, token); }
                    catch { return new Resp { estado = -1, codigo = "parado" }; }
                }
                catch { return new Resp { estado = 0 }; }
            }
        }

        /// <summary>Renueva el token de acceso cuando está cerca de caducar. Sin red o con un error pasajero,
        /// NO se tira la sesión: el alumno sigue entrando y si algo caduca de verdad, ya lo dirá el servidor.</summary>
        private async Task RenovarSiHaceFalta()
        {
            // Without a refresh token there is nothing to renew and the current state is left as
            // it is.
            if (string.IsNullOrEmpty(_d.refresco)) return;
            // Renews when 120 s or less remain. For example, caduca = now + 100 renews, while now
            // + 500 returns.
            if (_d.token != null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < _d.caduca - 120) return;
            var r = await Llamar("POST", "/auth/v1/token?grant_type=refresh_token", new JsonObject { ["refresh_token"] = _d.refresco }, conToken: false);
            if (r.ok && r.json?["access_token"] != null) GuardarTokens(r.json);
            else if (r.estado >= 400 && r.estado < 500)        // sesión inválida de verdad (400/401/403): ahí sí se borra
            {
                // Only a 4xx answer clears the tokens. A network failure (status 0) or a stop
                // (status -1) keeps the session.
                _d.token = null; _d.refresco = null;
                Guardar();
            }
        }

        private void GuardarTokens(JsonNode j)
        {
            _d.token = j["access_token"]?.ToString();
            // Keeps the previous refresh token when the response does not include a new one.
            _d.refresco = j["refresh_token"]?.ToString() ?? _d.refresco;
            // Stored as Unix seconds; a missing expires_in counts as 3600.
            _d.caduca = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (j["expires_in"]?.GetValue<long>() ?? 3600);
            Guardar();
        }

        /// <summary>
        /// Persisted session data. Property names are the JSON keys in the saved file.
        /// </summary>
        private class Datos
        {
            public string correo { get; set; }
            public string token { get; set; }
            public string refresco { get; set; }
            /// <summary>
            /// Unix seconds at which the access token expires.
            /// </summary>
            public long caduca { get; set; }
            public string sesion { get; set; }            // quién es el dueño de la cuenta ahora mismo
        }

        /// <summary>
        /// Result of Llamar. estado is the HTTP status, 0 when no response arrived and -1 when the
        /// user stopped.
        /// </summary>
        private class Resp
        {
            public bool ok;
            public int estado;
            public JsonNode json;
            public string codigo;
            public string mensaje;
        }

        private void Cargar()
        {
            try
            {
                // A file that deserializes to null or fails to parse yields empty data, which
                // leads to the email prompt.
                if (File.Exists(Fichero)) _d = JsonSerializer.Deserialize<Datos>(File.ReadAllText(Fichero)) ?? new Datos();
            }
            catch { _d = new Datos(); }
        }

        private void Guardar()
        {
            try
            {
                Directory.CreateDirectory(Carpeta);
                // Write failures are swallowed, so the session then lasts only while the process
                // runs.
                File.WriteAllText(Fichero, JsonSerializer.Serialize(_d));
            }
            catch { }
        }

        private async Task EnSegundoPlano(Func<Task> trabajo)
        {
            // Runs the work on the thread pool. An unhandled exception becomes a chat message
            // instead of ending the task.
            _ocupado = true;
            try { await Task.Run(trabajo); }
            catch (Exception ex) { Decir("Algo ha fallado: " + ex.Message); }
            finally
            {
                _ocupado = false;
                // If startup never picked a stage, one is chosen from whether a refresh token
                // exists.
                if (_paso == Paso.Iniciando) { if (string.IsNullOrEmpty(_d.refresco)) PedirCorreo(true); else _paso = Paso.Dentro; }
            }
        }

        /// <summary>
        /// Every chat message is marshalled to the panel through Invocar, so it can be called from
        /// any thread.
        /// </summary>
        private void Decir(string texto) => _panel.Invocar(() => _panel.Escribir(NombreApp, texto));

        private static bool EsCorreo(string t) => System.Text.RegularExpressions.Regex.IsMatch(t.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");

        //  Foto del enunciado: reducir y comprimir antes de enviar 

        /// <summary>Teléfono y cámara pueden colarnos fotos gigantes que tardan mucho en subir.
        /// Se reducen a 1568 px de lado y salen como JPEG comprimido: sin perder nada
        /// que importe para leer el enunciado, y viajan en una fracción del tiempo.</summary>
        private const int LadoMaximoFoto = 1568;

        /// <summary>Abre la imagen; si el decodificador habitual no la entiende, la lee con el de Windows
        /// (WIC) y la pasa a PNG. Cubre los formatos raros (WebP, HEIC y demás) que sí pueden llegar del móvil.</summary>
        private static System.Drawing.Image AbrirImagen(string ruta)
        {
            // The bytes are read first and decoded from memory, so the file stays free.
            try { return System.Drawing.Image.FromStream(new MemoryStream(File.ReadAllBytes(ruta))); }
            catch { return AbrirConWic(ruta); }
        }

        // Aparte, porque nombra tipos de WPF: un entorno sin WPF solo falla si llega aquí.
        private static System.Drawing.Image AbrirConWic(string ruta)
        {
            using (var entrada = File.OpenRead(ruta))
            {
                // Fallback path: the first frame is decoded with the WPF decoder and
                // re-encoded as PNG for System.Drawing.
                var dec = BitmapDecoder.Create(entrada, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(dec.Frames[0]));
                // The stream is left open because a System.Drawing image needs its source
                // stream for its whole lifetime.
                var ms = new MemoryStream();
                png.Save(ms);
                ms.Position = 0;
                return System.Drawing.Image.FromStream(ms);
            }
        }

        /// <summary>Foto reducida y comprimida en JPEG, en base64.</summary>
        private static string FotoReducida(string ruta)
        {
            using (var original = AbrirImagen(ruta))
            {
                // Lo primero, "enderezar": si la foto se ha hecho con el móvil girado, se aplica el dato de la
                // rotación para que quede al derecho, como se ve en pantalla.
                if (original.PropertyIdList.Contains(0x0112))     // 0x0112 = Orientación
                {
                    // EXIF orientations 3, 6 and 8 rotate by 180, 90 and 270 degrees; any other
                    // value leaves the image as it is. Rotating first means the size below uses
                    // the upright dimensions.
                    var orient = original.GetPropertyItem(0x0112).Value[0];
                    var giro = orient switch { 3 => System.Drawing.RotateFlipType.Rotate180FlipNone, 6 => System.Drawing.RotateFlipType.Rotate90FlipNone, 8 => System.Drawing.RotateFlipType.Rotate270FlipNone, _ => System.Drawing.RotateFlipType.RotateNoneFlipNone };
                    original.RotateFlip(giro);
                }

                // Solo se reduce lo que pasa del tope; una foto pequeña conserva su tamaño
                var escala = Math.Min(1.0, LadoMaximoFoto / (double)Math.Max(original.Width, original.Height));
                // Example: 4032×3024 gives a scale of 1568/4032, about 0.389, so the result is
                // 1568×1176. An 800×600 image keeps scale 1. Math.Max stops an extreme aspect
                // ratio from rounding a side to 0.
                using (var miniatura = new System.Drawing.Bitmap(Math.Max(1, (int)(original.Width * escala)), Math.Max(1, (int)(original.Height * escala))))
                {
                    using (var g = System.Drawing.Graphics.FromImage(miniatura))
                    {
                        // Clearing to white first fills any transparent area with white.
                        g.Clear(System.Drawing.Color.White);    // un PNG con transparencia se aplana sobre blanco
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(original, 0, 0, miniatura.Width, miniatura.Height);
                    }

                    // Looks up the installed JPEG encoder by MIME type.
                    var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                        .First(c => c.MimeType == "image/jpeg");
                    using (var parametros = new System.Drawing.Imaging.EncoderParameters(1))
                    {
                        // Quality 85 sets the JPEG compression level; the bytes are returned as
                        // base64.
                        parametros.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                        using (var salida = new MemoryStream())
                        {
                            miniatura.Save(salida, jpeg, parametros);
                            return Convert.ToBase64String(salida.ToArray());
                        }
                    }
                }
            }
        }
    }
}
