/*
 * xUnit tests in the shared "AutoCAD" collection that drive the AutoCAD host through the static
 * helpers of Entorno. Most tests note the length of Sesion.Historial before acting and then check
 * only the text added after it. Commands go in through Sesion.Enviar, and work on the panel or its
 * dialogs is marshalled with EnUI or BeginInvoke. The microphone is replaced by a WAV file named
 * in the RESOLUTOR_MICROFONO environment variable, and Pulsar answers modal dialogs from the test
 * thread.
 */
using Anfitrion;
using Microsoft.Win32;
using static Resolutor.Tests.Entorno;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Resolutor.Tests;

// Los comandos, el panel acoplado y el micrófono, por el anfitrión que hace de AutoCAD.
[Collection("AutoCAD")]
public class AutoCADTests
{
    /// <summary>
    /// Shared fixture injected by xUnit; its Entrar method logs the panel in before dictation.
    /// </summary>
    readonly Entorno _e;
    public AutoCADTests(Entorno e) => _e = e;

    [Fact]
    public void UnaSolucionDeTresPasosVaPorLaCadenaDeRESOLUTOR_PASOYSePara()
    {
        // The solution file is JSON with a "pasos" array, and each entry is one command line for
        // AutoCAD.
        var ruta = Path.Combine(Raiz, "tres.json");
        File.WriteAllText(ruta, "{\"pasos\": [\"LINE 0,0 1,0\", \"LINE 1,0 1,1\", \"CIRCLE 0,0 2\"]}");
        var antes = Sesion.Historial.Length;

        // Loading and starting both happen on the UI thread, in that order, so the executor
        // already has its steps when the solution begins.
        EnUI(() => { Comandos.Ejecutor.Cargar(ruta); PanelChat.EmpezarSolucion(); return 0; });
        // Done means both conditions hold: no steps are left and the command line is idle.
        Esperar(() => !Comandos.Ejecutor.QuedanPasos && Sesion.EsperarLibre());
        Thread.Sleep(500);

        var h = Sesion.Historial.Substring(antes);
        // Each step is sent through its own RESOLUTOR_PASO command, so three steps must give
        // exactly three such lines.
        Assert.Equal(3, h.Split('\n').Count(l => l == "Comando: RESOLUTOR_PASO"));
        // The second LINE must come after the first and before the circle; the whole history is
        // the failure message.
        Assert.True(h.IndexOf("LINE: 1,0") < h.IndexOf("LINE: 1,1") && h.IndexOf("LINE: 1,1") < h.IndexOf("CIRCLE: 0,0"), h);
        // After the "Comando: " prefix is stripped, the last history line must be *Cancelar*, so
        // the chain ends with a cancel.
        Assert.Equal("*Cancelar*", h.TrimEnd().Split('\n').Last().Replace("Comando: ", ""));
        // The "Dibujando" label must be hidden once drawing ends.
        Assert.False(EnUI(() => PanelChat.Controls.OfType<Label>().Any(l => l.Visible && l.Text.StartsWith("Dibujando"))));

        // Un fichero que no es una solución no se carga.
        File.WriteAllText(ruta, "{\"pasos\": \"LINE\"}");
        // A string in place of the array makes Cargar throw InvalidDataException, and its message
        // mentions "lista de pasos".
        Assert.Contains("lista de pasos", Assert.Throws<InvalidDataException>(() => Comandos.Ejecutor.Cargar(ruta)).Message);
    }

    [Fact]
    public void VerResultadoEncuadraEnPlantaUnPlanoYEnIsometricaSombreadaUnDibujoEn3D()
    {
        EnUI(() => Application.DocumentManager.Open(Path.Combine(Raiz, "plano.dwg"), false));
        var antes = Sesion.Historial.Length;
        // The first SOLVACAD_VER runs on an empty drawing. The LINE is then ended with the \x03
        // control character (Ctrl+C), and the second SOLVACAD_VER runs with the line present.
        Sesion.Enviar("SOLVACAD_VER LINE 0,0 100,50\n\x03SOLVACAD_VER ");
        Assert.True(Sesion.EsperarLibre());
        var vistas = Sesion.Historial.Substring(antes).Split('\n').Where(l => l.StartsWith("Vista:")).ToList();
        // Sin geometría no hay nada que encuadrar.
        var plano = Assert.Single(vistas);
        // The centre (50,25) is the midpoint of the line from 0,0 to 100,50.
        Assert.StartsWith("Vista: centro (50.000,25.000), ", plano);
        Assert.EndsWith("dirección (0.000,0.000,1.000), estilo 2D Wireframe", plano);
        // One of the two sizes is the extent plus 15%: 100 × 1.15 = 115 for the width, 50 × 1.15 =
        // 57.5 for the height. Which one appears depends on which side fills the view.
        Assert.True(plano.Contains("ancho 115.000") || plano.Contains("alto 57.500"), plano);

        EnUI(() => Application.DocumentManager.Open(Path.Combine(Raiz, "pieza.dwg"), false));
        antes = Sesion.Historial.Length;
        Sesion.Enviar("LINE 0,0,0 10,10,10\n\x03SOLVACAD_VER ");
        Assert.True(Sesion.EsperarLibre());
        // A line with a Z extent gives the isometric direction (-1,-1,1) and the Conceptual style,
        // instead of the plan view.
        Assert.EndsWith("dirección (-1.000,-1.000,1.000), estilo Conceptual", Sesion.Historial.Substring(antes).TrimEnd());
    }

    [Fact]
    public void ElOjoOcultaYLasTresRespuestasDelAvisoHacenLoQueDicen()
    {
        // Reads the panel's visibility on the UI thread each time it is called.
        Func<bool> visible = () => EnUI(() => Comandos.PanelVisible);
        try
        {
            // SOLVACAD_OJO toggles the panel: the first call hides it and the second shows it
            // again.
            Orden("SOLVACAD_OJO ");
            Assert.False(visible());
            Orden("SOLVACAD_OJO ");
            Assert.True(visible());

            // Cancelar on the warning leaves the panel visible, and Aceptar hides it.
            Responder("Cancelar");
            Assert.True(visible());
            Responder("Aceptar");
            Assert.False(visible());
            // SOLVACAD shows the panel again so the third answer can be tried.
            Orden("SOLVACAD ");
            Responder("Aceptar y no volver a mostrar");
            Assert.False(visible());
            // The third answer is saved as noAvisarAlOcultar in ajustes.json under the test root.
            Assert.Contains("\"noAvisarAlOcultar\":true", File.ReadAllText(Path.Combine(Raiz, "config", "SolvaCAD", "ajustes.json")));

            // Ya no pregunta.
            Orden("SOLVACAD ");
            // Called directly, with no one to press a button, so the panel must hide without
            // showing the warning.
            EnUI(() => { Comandos.OcultarConAviso(); return 0; });
            Assert.False(visible());
        }
        finally { Orden("SOLVACAD "); }
    }

    [Fact]
    public void ElMicrofonoGrabaYElDictadoPoneLoDichoEnLaCajaOLoDejaComoNotaDeVoz()
    {
        // Removing HasAccepted makes the app ask about Windows' voice option again; false stops
        // DeleteValue from throwing when the value is absent.
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy"))
            k.DeleteValue("HasAccepted", false);
        var wav = Path.Combine(Raiz, "microfono.wav");
        // The pocketsphinx sample is raw 16 kHz mono PCM, so it only needs Wav's header to become
        // a WAV file.
        File.WriteAllBytes(wav, ChatTests.Wav(File.ReadAllBytes("/usr/share/pocketsphinx/test/data/goforward.raw")));
        Environment.SetEnvironmentVariable("RESOLUTOR_MICROFONO", wav);
        _e.Entrar();
        EnUI(() => PanelChat.Caja.Text = "");

        // La primera vez pregunta por la opción de voz de Windows.
        PanelChat.BeginInvoke(new Action(() => PanelChat.AlMicro()));
        Pulsar("AvisoVoz", "Activar");
        Esperar(() => Voz.DictadoActivado);
        var onda = EnUI(() => Descendientes(PanelChat).OfType<OndaVoz>().Single());
        Esperar(() => EnUI(() => onda.Visible));
        // Records for about 3.2 s; the second AlMicro call stops the recording and sends it for
        // dictation.
        Thread.Sleep(3200);
        EnUI(() => PanelChat.AlMicro());
        // Allows up to 60 s for the transcript to reach the input box.
        Esperar(() => EnUI(() => PanelChat.Caja.Text) == "go forward ten meters", 60000);

        // Sin sesión no se puede pasar a texto: la grabación queda como nota de voz para mandarla.
        Decir("cerrar sesión");
        var marca = Chat.Length;
        EnUI(() => PanelChat.AlMicro());
        Thread.Sleep(1200);
        EnUI(() => PanelChat.AlMicro());
        Esperar(() => Desde(marca).Contains("Entra con tu cuenta para usar el dictado."));
        var nota = EnUI(() => Descendientes(PanelChat).OfType<ChipAdjunto>().Single());
        Assert.Equal(TipoAdjunto.Audio, nota.Tipo);
        // About 1.2 s of recording is labelled 0:01.
        Assert.StartsWith("Nota de voz 0:01", nota.Text);
        // 32000 bytes is one second at the 16 kHz, 16-bit mono format that Wav writes.
        Assert.True(new FileInfo(nota.Ruta).Length > 32000);
        EnUI(() => { nota.Dispose(); return 0; });

        // Sin micrófono, lo dice.
        Environment.SetEnvironmentVariable("RESOLUTOR_MICROFONO", null);
        // With the variable cleared, the next AlMicro call finds no microphone.
        EnUI(() => PanelChat.AlMicro());
        Assert.Contains("Windows no detecta ningún micrófono conectado.", Desde(marca));
    }

    [Fact]
    public void LaGrabadoraGuardaElSonidoEnOrdenYSinRepetirAunqueSeParenMientrasRecoge()
    {
        // Cada muestra vale más que la anterior: un trozo repetido o cambiado de sitio se nota.
        var rampa = new byte[60000];
        // Sample n holds n + 1, so the 30000 samples run from 1 to 30000 and fit in a short.
        for (int n = 0; n < rampa.Length / 2; n++) BitConverter.GetBytes((short)(n + 1)).CopyTo(rampa, 2 * n);
        var wav = Path.Combine(Raiz, "rampa.wav");
        File.WriteAllBytes(wav, ChatTests.Wav(rampa));
        Environment.SetEnvironmentVariable("RESOLUTOR_MICROFONO", wav);
        try
        {
            var g = new Grabadora();
            Assert.True(g.Empezar());
            // Lets recording start before the lock below is taken.
            Thread.Sleep(110);
            string? ruta = null;
            Thread parar;
            // Con el hilo que recoge en espera se llenan todos los buffers, dando la vuelta; «Parar» llega mientras recoge.
            lock (g)
            {
                Thread.Sleep(500);
                parar = new Thread(() => ruta = g.Parar());
                parar.Start();
                Thread.Sleep(100);
            }
            parar.Join();
            // Skips the 44-byte header: 12 bytes for RIFF, 24 for fmt and 8 for the data header.
            var datos = File.ReadAllBytes(ruta!).Skip(44).ToArray();
            Assert.True(datos.Length >= 16 * 640, datos.Length.ToString());
            // Every sample must be greater than the one before it; any repeated or reordered chunk
            // breaks this, and the message names the sample index.
            for (int i = 2; i < datos.Length; i += 2)
                Assert.True(BitConverter.ToInt16(datos, i) > BitConverter.ToInt16(datos, i - 2), "muestra " + i / 2);
        }
        finally { Environment.SetEnvironmentVariable("RESOLUTOR_MICROFONO", null); }
    }

    /// <summary>
    /// Sends a command line and fails unless the session becomes idle.
    /// </summary>
    static void Orden(string orden)
    {
        Sesion.Enviar(orden);
        Assert.True(Sesion.EsperarLibre());
    }

    /// <summary>Lo que hace el botón del ojo del panel, respondiendo al aviso con el botón dado.</summary>
    static void Responder(string boton)
    {
        using var hecho = new ManualResetEventSlim();
        // Posted with BeginInvoke so that Pulsar can click the warning; hecho is set only after
        // OcultarConAviso returns.
        PanelChat.BeginInvoke(new Action(() => { Comandos.OcultarConAviso(); hecho.Set(); }));
        Pulsar("AvisoOcultar", boton);
        // Fails if the warning is not handled within 10 s.
        Assert.True(hecho.Wait(10000));
    }

    /// <summary>Espera al diálogo y pulsa su botón, como el usuario.</summary>
    static void Pulsar(string dialogo, string boton)
    {
        Form? f = null;
        // Polls the open forms until one whose type name is dialogo appears; the lambda stores it
        // in f.
        Esperar(() => (f = EnUI(() => System.Windows.Forms.Application.OpenForms.OfType<Form>().FirstOrDefault(x => x.GetType().Name == dialogo))) != null);
        // Single fails unless exactly one button in the form has that text.
        EnUI(() => { Descendientes(f!).OfType<Button>().Single(b => b.Text == boton).PerformClick(); return 0; });
        // Returns only once the dialog is closed or hidden.
        Esperar(() => EnUI(() => f!.IsDisposed || !f.Visible));
    }

    /// <summary>
    /// Depth-first list of every descendant, each child ahead of its own children; c itself is not
    /// included.
    /// </summary>
    static IEnumerable<Control> Descendientes(Control c) => c.Controls.Cast<Control>().SelectMany(h => Descendientes(h).Prepend(h));
}
