/*
 * The chat panel docked in AutoCAD's palette. The top bar holds the new-conversation, saved
 * conversations and hide buttons, with the plan's usage below it. The chat fills the middle. The
 * bottom holds the thinking, part and drawing-progress lines, the pending attachment chips, and the
 * input row: the text box (or the voice wave while recording) with the attach, microphone and
 * send buttons. Conexion drives it through Solicitud and the methods below, from any thread
 * through Invocar.
 */
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Resolutor;

/// <summary>El panel de chat: lo que escribe el alumno va a Conexion por Solicitud.</summary>
internal class PanelResolutor : UserControl
{
    /// <summary>Plan y consumo, tal como los da el servidor.</summary>
    public class Uso
    {
        public string Plan { get; set; } = "Sin plan";
        public bool Activo { get; set; }
        public int Pct5h { get; set; }
        public int PctSemana { get; set; }
        public DateTime? Recarga { get; set; }
        public int ProGratis { get; set; }
    }

    public event Action<string, List<(string ruta, TipoAdjunto tipo)>>? Solicitud;

    internal readonly RichTextBox Chat = new();
    internal readonly TextBox Caja = new();
    private readonly Label _uso = Linea(), _pensando = Linea(), _apartado = Linea(), _progreso = Linea();
    private readonly FlowLayoutPanel _chips = new() { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Tema.Fondo, Padding = new Padding(6, 4, 6, 0) };
    private readonly OndaVoz _onda = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly BotonIcono _enviar = new(Icono.Enviar, relleno: true), _micro = new(Icono.Micro), _mas = new(Icono.Mas);
    private readonly Grabadora _grabadora = new();
    private readonly System.Windows.Forms.Timer _reloj = new() { Interval = 50 };
    private bool _trabajando;
    private string? _tituloApartado;
    /// <summary>Nombre del fichero de la conversación en curso; null hasta que se guarda por primera vez.</summary>
    private string? _conversacion;

    private static readonly Font Negrita = new(Tema.Normal, FontStyle.Bold);
    private static string CarpetaConversaciones => Path.Combine(Conexion.Carpeta, "conversaciones");

    public PanelResolutor()
    {
        BackColor = Tema.Fondo; ForeColor = Tema.Texto; Font = Tema.Normal;

        Chat.Dock = DockStyle.Fill; Chat.ReadOnly = true; Chat.BorderStyle = BorderStyle.None;
        Chat.BackColor = Tema.Fondo; Chat.ForeColor = Tema.Texto; Chat.Font = Tema.Normal;

        // Barra de arriba: nombre y botones de conversación nueva, conversaciones guardadas y ocultar.
        var arriba = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, FlowDirection = FlowDirection.RightToLeft, BackColor = Tema.Fondo, Padding = new Padding(4) };
        var nueva = new BotonIcono(Icono.Nueva); var menu = new BotonIcono(Icono.Menu); var ojo = new BotonIcono(Icono.Ojo);
        arriba.Controls.AddRange(new Control[] { ojo, menu, nueva,
            new Label { Text = "SolvaCAD", AutoSize = true, Font = new Font("Segoe UI Semibold", 11f), Margin = new Padding(4, 6, 0, 0) } });
        nueva.Click += (s, e) => { Conexion.Instancia.NuevaConversacion(); Chat.Clear(); _conversacion = null; };
        menu.Click += (s, e) => MenuConversaciones().Show(menu, new Point(0, menu.Height));
        ojo.Click += (s, e) => Comandos.OcultarConAviso();

        // Fila de entrada: la caja (o la onda mientras se graba) y los botones.
        Caja.Multiline = true; Caja.Dock = DockStyle.Fill; Caja.BorderStyle = BorderStyle.None;
        Caja.BackColor = Tema.Superficie; Caja.ForeColor = Tema.Texto; Caja.Font = Tema.Normal;
        Caja.KeyDown += (s, e) =>
        {
            // Intro envía; Mayús+Intro parte la línea.
            if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; Enviar(); }
        };
        var botones = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, BackColor = Tema.Superficie, WrapContents = false, Padding = new Padding(0, 8, 4, 0) };
        botones.Controls.AddRange(new Control[] { _mas, _micro, _enviar });
        var fila = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Tema.Superficie, Padding = new Padding(8, 6, 0, 6) };
        fila.Controls.AddRange(new Control[] { Caja, _onda, botones });

        _enviar.Click += (s, e) => { if (_trabajando) Conexion.Instancia.Parar(); else Enviar(); };
        _mas.Click += (s, e) => MenuAdjuntar().Show(_mas, new Point(0, _mas.Height));
        _micro.Click += async (s, e) => await AlMicro();
        _reloj.Tick += (s, e) =>
        {
            while (_grabadora.TomarNivel(out var nivel)) _onda.Anadir(nivel);
            _onda.Invalidate();
        };

        // El orden cuenta: lo último que se añade se acomoda primero en su borde.
        Controls.AddRange(new Control[] { Chat, _pensando, _apartado, _progreso, _chips, fila, _uso, arriba });
        _uso.Dock = DockStyle.Top;
        Sugerencia.Poner(Caja, "Escribe tu ejercicio o una duda...");
    }

    private static Label Linea() => new() { Dock = DockStyle.Bottom, AutoSize = false, Height = 22, Visible = false, ForeColor = Tema.TextoSec, Padding = new Padding(8, 3, 8, 0) };

    /// <summary>Ejecuta en el hilo del panel y espera, para que una excepción llegue a quien llama.</summary>
    public void Invocar(Action accion)
    {
        if (InvokeRequired) Invoke(accion); else accion();
    }

    public void Escribir(string quien, string texto)
    {
        Chat.SelectionStart = Chat.TextLength;
        Chat.SelectionFont = Negrita;
        Chat.SelectionColor = quien == "Tú" ? Tema.Acento : Tema.TextoSec;
        Chat.AppendText(quien + "\n");
        Chat.SelectionFont = Tema.Normal;
        Chat.SelectionColor = Tema.Texto;
        Chat.AppendText(texto + "\n\n");
        Chat.ScrollToCaret();
    }

    public void CambiarAyuda(string texto) => Invocar(() => Sugerencia.Poner(Caja, texto));

    public void MostrarUso(Uso? u) => Invocar(() =>
    {
        _uso.Visible = u is not null;
        if (u is null) return;
        _uso.Text = $"{u.Plan}{(u.Activo ? "" : " (inactivo)")} · 5 h: {u.Pct5h}% · semana: {u.PctSemana}%"
            + (u.Recarga is DateTime r ? $" · recarga a las {r:HH:mm}" : "")
            + (u.ProGratis > 0 ? $" · {u.ProGratis} Pro gratis" : "");
    });

    /// <summary>Mientras dura un trabajo, el botón de enviar es el de parar.</summary>
    public void NuevoTrabajo()
    {
        _trabajando = true;
        _enviar.Cambiar(Icono.Stop, true);
    }

    public void Terminado(bool completo)
    {
        _trabajando = false;
        _enviar.Cambiar(Icono.Enviar, true);
        _pensando.Visible = false;
        // Acabado o no, el apartado en curso deja de estar en marcha; si se ha parado, ya no quedan pasos que dibujar.
        _apartado.Visible = false;
        _tituloApartado = null;
        Refrescar();
    }

    public void Pensando(bool si, string? texto = null)
    {
        _pensando.Text = texto ?? "Pensando…";
        _pensando.Visible = si;
    }

    public void Apartado(int n, int total, string? titulo)
    {
        if (titulo is not null) _tituloApartado = titulo;
        _apartado.Text = $"Apartado {n} de {total}: {_tituloApartado}";
        _apartado.Visible = true;
    }

    /// <summary>Enseña el avance del dibujo y arranca la cadena de pasos en AutoCAD.</summary>
    public void EmpezarSolucion()
    {
        Refrescar();
        Application.DocumentManager.MdiActiveDocument.SendStringToExecute("RESOLUTOR_PASO ", true, false, false);
    }

    public void Refrescar()
    {
        var ej = Comandos.Ejecutor;
        _progreso.Visible = ej.QuedanPasos;
        _progreso.Text = $"Dibujando: {ej.Indice} de {ej.Total} pasos";
    }

    /// <summary>Guarda la conversación en curso; las veces siguientes se sobrescribe el mismo fichero.</summary>
    public void GuardarConversacion()
    {
        Directory.CreateDirectory(CarpetaConversaciones);
        _conversacion ??= $"{DateTime.Now:yyyyMMdd_HHmmss_fff}.json";
        File.WriteAllText(Path.Combine(CarpetaConversaciones, _conversacion),
            new JsonArray(Conexion.Instancia.HistorialIA.Select(n => n.DeepClone()).ToArray()).ToJsonString());
    }

    /// <summary>Abre un plano en AutoCAD para construir la solución encima.</summary>
    public static void AbrirPlantilla(string ruta) => Application.DocumentManager.Open(ruta, false);

    internal void Enviar()
    {
        var texto = Caja.Text.Trim();
        var chips = _chips.Controls.OfType<ChipAdjunto>().ToList();
        if (texto.Length == 0 && chips.Count == 0) return;
        Escribir("Tú", string.Join("\n", new[] { texto }.Concat(chips.Select(c => "Adjunto: " + c.Text)).Where(l => l.Length > 0)));
        Caja.Clear();
        foreach (var c in chips) c.Dispose();
        Solicitud?.Invoke(texto, chips.Select(c => (c.Ruta, c.Tipo)).ToList());
    }

    internal void AnadirChip(string ruta, TipoAdjunto tipo, string? nombre = null)
    {
        var chip = new ChipAdjunto(ruta, tipo, nombre);
        chip.Quitar += (s, e) => chip.Dispose();
        _chips.Controls.Add(chip);
    }

    private ContextMenuStrip MenuAdjuntar()
    {
        var m = new ContextMenuStrip { Renderer = new RenderMenu(), BackColor = Tema.Superficie };
        m.Items.Add("Foto…", null, (s, e) => Elegir("Fotos|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.webp;*.heic", TipoAdjunto.Foto));
        m.Items.Add("Archivo…", null, (s, e) => Elegir("Todos los archivos|*.*", TipoAdjunto.Archivo));
        return m;
    }

    private void Elegir(string filtro, TipoAdjunto tipo)
    {
        using var dlg = new OpenFileDialog { Filter = filtro, Multiselect = true };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        foreach (var ruta in dlg.FileNames) AnadirChip(ruta, tipo);
    }

    /// <summary>Las conversaciones guardadas, la más reciente primero, por su primera línea.</summary>
    private ContextMenuStrip MenuConversaciones()
    {
        var m = new ContextMenuStrip { Renderer = new RenderMenu(), BackColor = Tema.Superficie };
        var ficheros = Directory.Exists(CarpetaConversaciones) ? Directory.GetFiles(CarpetaConversaciones, "*.json").OrderByDescending(f => f) : Enumerable.Empty<string>();
        foreach (var f in ficheros)
        {
            try
            {
                var mensajes = JsonNode.Parse(File.ReadAllText(f))!.AsArray();
                var primera = TextoDe(mensajes.FirstOrDefault()).Split('\n')[0];
                m.Items.Add(primera.Length > 60 ? primera.Substring(0, 60) + "…" : primera, null, (s, e) => AbrirConversacion(f));
            }
            catch { }
        }
        if (m.Items.Count == 0) m.Items.Add("No hay conversaciones guardadas").Enabled = false;
        return m;
    }

    internal void AbrirConversacion(string fichero)
    {
        var json = File.ReadAllText(fichero);
        Conexion.Instancia.CargarHistorial(json);
        Chat.Clear();
        _conversacion = Path.GetFileName(fichero);
        foreach (var n in Conexion.Instancia.HistorialIA)
            Escribir(n["role"]?.ToString() == "user" ? "Tú" : Conexion.NombreApp, TextoDe(n));
    }

    /// <summary>El texto de un mensaje guardado: su contenido, o sus bloques de texto y el nombre de lo adjunto.</summary>
    private static string TextoDe(JsonNode? mensaje) => mensaje?["content"] switch
    {
        JsonArray bloques => string.Join("\n", bloques.Select(b => b?["type"]?.ToString() switch
        {
            "text" => b["text"]?.ToString(),
            "image" => "(foto)",
            _ => "(documento " + b?["title"] + ")",
        })).Trim(),
        JsonNode n => n.ToString(),
        _ => "",
    };

    // ---- Dictado ----

    internal async Task AlMicro()
    {
        if (_grabadora.Grabando) { await PararGrabacion(); return; }
        // El reconocimiento de voz de Windows es una opción de privacidad: se pregunta antes de activarla.
        if (!Voz.DictadoActivado)
        {
            if (!AvisoVoz.Preguntar()) return;
            Voz.ActivarDictado();
        }
        if (!_grabadora.Empezar()) { Escribir("Sistema", _grabadora.UltimoError!); return; }
        _micro.Cambiar(Icono.Stop, true);
        _onda.Limpiar();
        _onda.Estado = null;
        _onda.Inicio = _grabadora.Inicio;
        _onda.Visible = true; Caja.Visible = false;
        _reloj.Start();
    }

    private async Task PararGrabacion()
    {
        var duracion = DateTime.Now - _grabadora.Inicio;
        var ruta = _grabadora.Parar();
        _micro.Cambiar(Icono.Micro, false);
        if (ruta is null) { FinGrabacion(); Escribir("Sistema", _grabadora.UltimoError!); return; }
        _onda.Estado = "Transcribiendo";
        var (texto, error) = await Conexion.Instancia.Transcribir(ruta);
        FinGrabacion();
        if (error is null) { Caja.Text = (Caja.Text + " " + texto).Trim(); return; }
        // Si no se ha podido pasar a texto, la grabación va con el mensaje como nota de voz.
        Escribir("Sistema", error);
        AnadirChip(ruta, TipoAdjunto.Audio, $"Nota de voz {(int)duracion.TotalMinutes}:{duracion.Seconds:00}");
    }

    private void FinGrabacion()
    {
        _reloj.Stop();
        _onda.Visible = false; Caja.Visible = true;
    }
}
