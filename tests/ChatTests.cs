/*
 * End-to-end chat tests in the shared "AutoCAD" collection. Each test types into the panel with
 * Decir and checks the chat text added after a mark taken with Chat.Length, through Desde. The
 * substitute server reached through _e.Servidor shapes each case, so each message's text returns
 * as the app's reply, with any JSON "pasos" block drawn in the AutoCAD host. Some tests reach
 * private members by reflection to press buttons or restore shared state.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Anfitrion;
using static Resolutor.Tests.Entorno;

namespace Resolutor.Tests;

// El chat de punta a punta: panel, Conexion, servidor sustituto y AutoCAD sustituto, como los junta el programa.
[Collection("AutoCAD")]
public class ChatTests
{
    readonly Entorno _e;
    public ChatTests(Entorno e) => _e = e;

    [Fact]
    public void SinPlanElEjercicioDaElAvisoDeLaTiendaYSeCierraSesion()
    {
        // An account with no plan is inactive, so the first request gets the shop notice.
        _e.Entrar();
        Assert.Contains("Sin plan (inactivo)", Uso);

        var marca = Chat.Length;
        Decir("Dibuja un cuadrado de lado 10");
        Esperar(() => Desde(marca).Contains("Puedes elegir plan en tienda.example."));

        // Logging out hides the usage line, and text that is not an email address repeats the
        // login prompt at the end of the chat.
        Decir("cerrar sesión");
        Assert.Contains("Sesión cerrada.", Desde(marca));
        Assert.False(UsoVisible());
        Decir("esto no es un correo");
        Assert.EndsWith("Escribe tu correo electrónico para entrar (por ejemplo, nombre@gmail.com).\n\n", Chat);
    }

    [Fact]
    public void ElEnlaceDelCorreoAbiertoEnElNavegadorEntraSolo()
    {
        Esperar(() => !Ocupado);
        Decir("cerrar sesión");
        // A fresh address, so the server sends a new login email.
        var correo = CorreoNuevo();
        var marca = Chat.Length;
        Decir(correo);
        Esperar(() => Desde(marca).Contains("Pulsa el enlace del correo"));

        // Lo que hace el navegador: sigue el enlace, carga la página de la escucha y le pasa lo que trae tras el #.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Redirects are turned off so that the Location header can be read: the link points to the
        // local listener on port 53682, with the token after #.
        var vuelta = http.GetAsync(_e.Servidor.UltimoCorreo.Enlace).Result.Headers.Location;
        Assert.StartsWith("http://localhost:53682/#access_token=", vuelta.ToString());
        var pagina = http.GetStringAsync("http://localhost:53682/").Result;
        // The listener's page carries a hexadecimal estado key that each token call must match.
        var clave = Regex.Match(pagina, "estado=([0-9A-F]+)").Groups[1].Value;
        // Fragment.Substring(1) drops the #; with a wrong estado the listener answers "no", and
        // with the right one it answers "ok" and logs in.
        Assert.Equal("no", http.GetStringAsync("http://localhost:53682/token?" + vuelta.Fragment.Substring(1) + "&estado=otra").Result);
        Assert.Equal("ok", http.GetStringAsync("http://localhost:53682/token?" + vuelta.Fragment.Substring(1) + "&estado=" + clave).Result);

        Esperar(() => Desde(marca).Contains("¡Dentro!") && UsoVisible());
    }

    [Fact]
    public void ConPlanExplicaDibujaEncadenaYLlegaAlLimite()
    {
        _e.Entrar("Básico");
        var marca = Chat.Length;
        var historial = Sesion.Historial.Length;

        // The reply holds an explanation, a JSON block of steps and two markers: [[APARTADO 1/2:
        // Planta]] names the part, and [[SIGUE]] asks for the next batch on its own.
        Decir("Primero la planta.\n```json\n{\"pasos\": [\"LINE 0,0 10,0\", \"LINE 10,0 10,5\"]}\n```\n[[APARTADO 1/2: Planta]] [[SIGUE]]");

        // La explicación sin el bloque de la máquina ni las marcas; el dibujo en AutoCAD; la tanda siguiente sola.
        Esperar(() => Desde(marca).Contains(NombreApp + "\nSigue con el siguiente apartado.\n\n"));
        Assert.Contains(NombreApp + "\nPrimero la planta.\n\n", Desde(marca));
        var dibujo = Sesion.Historial.Substring(historial);
        Assert.True(dibujo.IndexOf("LINE: 0,0") < dibujo.IndexOf("LINE: 10,0") && dibujo.Contains("LINE: 10,5"), dibujo);
        // Two messages, the typed one and the automatic follow-up, fill the Básico 5-hour limit to
        // 100%.
        Esperar(() => Uso.Contains("Básico · 5 h: 100%") && !Ocupado);

        // Tercer mensaje con un límite de dos cada 5 horas.
        Decir("Y el alzado");
        Esperar(() => Desde(marca).Contains("Se recarga sola en unas horas."));
    }

    [Fact]
    public void ElBotonDePararDetieneElDibujoYDejaMandarOtraCosa()
    {
        _e.Entrar("Básico");
        // Counts the open forms first, so a new dialog shows up as a higher count.
        var formas = EnUI(() => System.Windows.Forms.Application.OpenForms.Count);
        var marca = Chat.Length;
        var historial = Sesion.Historial.Length;
        // El segundo paso abre un diálogo y el dibujo se queda ahí, a medias.
        Decir("Tres líneas.\n```json\n{\"pasos\": [\"LINE 0,0 1,0\", \"RESOLUTOR_CARGAR\", \"LINE 1,0 2,0\", \"LINE 2,0 3,0\"]}\n```");
        Esperar(() => EnUI(() => System.Windows.Forms.Application.OpenForms.Count) > formas);

        PulsarParar();
        Esperar(() => Desde(marca).Contains("Parado. Puedes mandarme otra cosa cuando quieras.") && !Ocupado);
        // The dialog is closed only after Parar, so the stop happens while the drawing waits at
        // the dialog.
        EnUI(() => { System.Windows.Forms.Application.OpenForms[formas].Close(); return 0; });
        Assert.True(Sesion.EsperarLibre());

        // Steps 0 and 1 ran before the stop, and the rest were dropped, so nothing is left to run.
        Assert.Equal(2, Comandos.Ejecutor.Indice);
        Assert.False(Comandos.Ejecutor.QuedanPasos);
        Assert.DoesNotContain("LINE: 2,0", Sesion.Historial.Substring(historial));
        Decir("Otra cosa");
        Esperar(() => Desde(marca).Contains(NombreApp + "\nOtra cosa\n\n"));
    }

    [Fact]
    public void PararDuranteElRepasoNoDaNiGuardaNiDibujaElBorrador()
    {
        _e.Entrar("Pro");
        var enHistorial = Conexion.Instancia.HistorialIA.Count;
        var marca = Chat.Length;
        var historial = Sesion.Historial.Length;
        // Delays the server's review by 5 s so that Parar lands while "revisando" is showing; the
        // finally resets the delay for the other tests that share the server.
        _e.Servidor.EsperaRepaso = TimeSpan.FromSeconds(5);
        try
        {
            Decir("Borrador.\n```json\n{\"pasos\": [\"LINE 0,0 7,0\"]}\n```");
            Esperar(() => EnUI(() => PanelChat.Controls.OfType<Label>().Any(l => l.Visible && l.Text.StartsWith("revisando"))));
            PulsarParar();
            Esperar(() => Desde(marca).Contains("Parado.") && !Ocupado);
        }
        finally { _e.Servidor.EsperaRepaso = TimeSpan.Zero; }
        Assert.True(Sesion.EsperarLibre());

        // Stopping during the review leaves no trace of the draft: no text, no new HistorialIA
        // entry and no drawing.
        Assert.DoesNotContain(NombreApp + "\nBorrador.", Desde(marca));
        Assert.Equal(enHistorial, Conexion.Instancia.HistorialIA.Count);
        Assert.DoesNotContain("LINE: 7,0", Sesion.Historial.Substring(historial));
    }

    [Fact]
    public void UnMensajeProGratisSeRevisaSeGuardaYSeVuelveAAbrir()
    {
        var correo = _e.Entrar("Básico");
        // Entrar returns the account's email, which the server uses to grant one free Pro message.
        _e.Servidor.PonerProGratis(correo, 1);
        // Starts from an empty conversation, so the saved file holds only this exchange.
        EnUI(() => { Conexion.Instancia.NuevaConversacion(); PanelChat.Chat.Clear(); return 0; });

        Decir("Una pregunta para guardar");
        Esperar(() => Chat.Contains("(Este mensaje ha sido Pro GRATIS. Te quedan 0.)"));
        Assert.Contains(NombreApp + "\nUna pregunta para guardar\n\n", Chat);

        // Single fails unless exactly one saved conversation contains the question.
        var guardada = Directory.GetFiles(Path.Combine(Conexion.Carpeta, "conversaciones"))
            .Single(f => File.ReadAllText(f).Contains("Una pregunta para guardar"));
        EnUI(() => { Conexion.Instancia.NuevaConversacion(); PanelChat.Chat.Clear(); PanelChat.AbrirConversacion(guardada); return 0; });
        // Reopening restores two history entries, the question and its reply.
        Assert.Equal(2, Conexion.Instancia.HistorialIA.Count);
        Assert.StartsWith("Tú\nUna pregunta para guardar\n\n" + NombreApp + "\nUna pregunta para guardar", Chat);
    }

    [Fact]
    public void LaSesionAbiertaEnOtroEquipoCierraEstaYUnReinicioEntraSinCorreo()
    {
        _e.Entrar();

        // Al volver a arrancar, la sesión guardada entra sola.
        var original = Conexion.Instancia;
        // Building a second panel and a second Conexion acts as a restart that reuses the saved
        // session file; the finally puts the first Conexion back as Instancia for the rest of the
        // test.
        var otro = EnUI(() => { var p = new PanelResolutor(); new Conexion(p); return p; });
        try
        {
            // A usage label with "5 h:" shows that the session logged in without asking for an
            // email.
            Esperar(() => EnUI(() => otro.Controls.OfType<Label>().Any(l => l.Text.Contains("5 h:"))));
            Assert.DoesNotContain("correo", EnUI(() => otro.Chat.Text));
        }
        finally { typeof(Conexion).GetProperty("Instancia", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, original); }

        // Otro equipo entra con la misma cuenta: este se entera en su siguiente llamada.
        var sesion = JsonNode.Parse(File.ReadAllText(Path.Combine(Conexion.Carpeta, "sesion.json")));
        using var http = new HttpClient();
        // Posts the "dispositivo" action with this session's token, as a login from another
        // computer would.
        var peticion = new HttpRequestMessage(HttpMethod.Post, _e.Servidor.Direccion + "/functions/v1/cadsolve")
        { Content = new StringContent("{\"accion\":\"dispositivo\",\"nombre\":\"otro\"}") };
        peticion.Headers.Add("Authorization", "Bearer " + sesion["token"]);
        Assert.True(http.SendAsync(peticion).Result.IsSuccessStatusCode);

        var marca = Chat.Length;
        Decir("Hola");
        // This session learns of the other login on its next call and ends on the login prompt.
        Esperar(() => Desde(marca).Contains("Se ha entrado con tu cuenta en otro equipo") && Chat.EndsWith("Sin contraseñas.\n\n"));
    }

    [Fact]
    public void LosAdjuntosSeLeenSeMandanOSeExplicaPorQueNo()
    {
        _e.Entrar("Básico");
        // Four attachments: an image, a readable text file, an old-format .doc and a voice note.
        var dir = Directory.CreateDirectory(Path.Combine(Raiz, "adjuntos")).FullName;
        var foto = Path.Combine(dir, "enunciado.png");
        using (var bmp = new System.Drawing.Bitmap(40, 30)) bmp.Save(foto);
        var texto = Path.Combine(dir, "datos.txt");
        File.WriteAllText(texto, "Pd = 12 kN");
        var viejo = Path.Combine(dir, "viejo.doc");
        File.WriteAllText(viejo, "?");
        var nota = Path.Combine(dir, "nota.wav");
        File.WriteAllBytes(nota, Wav(File.ReadAllBytes("/usr/share/pocketsphinx/test/data/goforward.raw")));

        var marca = Chat.Length;
        EnUI(() =>
        {
            PanelChat.AnadirChip(foto, TipoAdjunto.Foto);
            PanelChat.AnadirChip(texto, TipoAdjunto.Archivo);
            PanelChat.AnadirChip(viejo, TipoAdjunto.Archivo);
            PanelChat.AnadirChip(nota, TipoAdjunto.Audio, "Nota de voz 0:03");
            PanelChat.Caja.Text = "Mira esto:";
            PanelChat.Enviar();
            return 0;
        });

        // The voice note is transcribed and appended to the typed text; the wait allows up to 60
        // s.
        Esperar(() => Desde(marca).Contains("Mira esto: go forward ten meters\n\n"), 60000);
        var dicho = Desde(marca);
        Assert.Contains("Adjunto: enunciado.png\nAdjunto: datos.txt\nAdjunto: viejo.doc\nAdjunto: Nota de voz 0:03", dicho);
        Assert.Contains("He entendido: «go forward ten meters»", dicho);
        Assert.Contains("No puedo leer viejo.doc. Es el formato antiguo de Office", dicho);
        // The receipt counts only the image and datos.txt; viejo.doc gets its own explanation
        // instead.
        Assert.Contains("Recibido: 1 imagen, documento «datos.txt».", dicho);
    }

    /// <summary>Mientras dura el trabajo, el botón de enviar es el de parar: lo pulsa como el alumno.</summary>
    static void PulsarParar()
    {
        // The send button is the private field _enviar, and OnClick is protected, so both are
        // reached by reflection; the click runs on the UI thread.
        var enviar = (Control)typeof(PanelResolutor).GetField("_enviar", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(PanelChat);
        EnUI(() => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(enviar, new object[] { EventArgs.Empty }));
    }

    /// <summary>
    /// Wraps raw PCM in a 44-byte WAV header for 16 kHz, 16-bit, mono audio.
    /// </summary>
    internal static byte[] Wav(byte[] pcm)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        // The RIFF size is 36 plus the data length, which counts everything after the size field
        // itself.
        w.Write("RIFF".ToCharArray()); w.Write(36 + pcm.Length); w.Write("WAVEfmt ".ToCharArray());
        // fmt fields: chunk size 16, format 1 (PCM), 1 channel, 16000 Hz, byte rate 32000 = 16000
        // × 2 bytes, block align 2, 16 bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(pcm.Length); w.Write(pcm);
        return s.ToArray();
    }

    /// <summary>
    /// Every reply in the chat starts with this name on its own line.
    /// </summary>
    const string NombreApp = Conexion.NombreApp;
}
