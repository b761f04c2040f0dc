// Sustituto de AutoCAD (programa anfitrión que aquí no se puede tener): el programa en sí. Ventana con zona
// de dibujo, historial y línea de órdenes; carga el complemento, registra sus órdenes y ejecuta la cola de
// entradas en el hilo de la interfaz. Sesion sirve también a las pruebas dentro de su propio proceso.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Anfitrion;

public static class Sesion
{
    static readonly StringBuilder _pendiente = new(), _token = new(), _historia = new();
    static readonly ManualResetEventSlim _listo = new();
    static readonly Dictionary<string, MethodInfo> _ordenes = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<Type, object> _instancias = new();
    static readonly List<IExtensionApplication> _apps = new();
    static Thread _hilo;
    static bool _mostrar;
    static volatile bool _ocupado;
    static string _activa;                       // orden nativa en curso (o WSCURRENT esperando valor)
    static Form _ventana;
    static TextBox _historial;
    static Panel _dibujo;
    static ToolStrip _barra;

    internal static Form Ventana => _ventana;
    internal static double Proporcion => _dibujo != null && _dibujo.Height > 0 ? (double)_dibujo.Width / _dibujo.Height : 1.5;

    [STAThread]
    static void Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Arrancar(Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resolutor.dll")));
        if (Console.IsInputRedirected)
            new Thread(() => { string l; while ((l = Console.In.ReadLine()) != null) Enviar(l + "\n"); }) { IsBackground = true }.Start();
        _hilo.Join();
    }

    public static void Arrancar(string rutaPlugin, bool mostrar = true)
    {
        lock (_listo)
        {
            if (_hilo != null) return;
            _mostrar = mostrar;
            _hilo = new Thread(() => HiloUI(rutaPlugin)) { IsBackground = true };
            _hilo.SetApartmentState(ApartmentState.STA);
            _hilo.Start();
        }
        _listo.Wait();
    }

    public static void Enviar(string texto) { lock (_pendiente) _pendiente.Append(texto); }

    public static bool EsperarLibre(int ms = 10000)
    {
        var reloj = Stopwatch.StartNew();
        do
        {
            lock (_pendiente) if (_pendiente.Length == 0 && !_ocupado) return true;
            Thread.Sleep(10);
        } while (reloj.ElapsedMilliseconds < ms);
        return false;
    }

    public static string Historial { get { lock (_historia) return _historia.ToString(); } }

    public static void EnHiloUI(Action a) => _ventana.Invoke(a);

    public static void Cerrar()
    {
        if (_ventana == null || _ventana.IsDisposed) return;
        try { EnHiloUI(() => _ventana.Close()); } catch (ObjectDisposedException) { }
    }

    internal static void Escribir(string linea)
    {
        lock (_historia) _historia.Append(linea).Append('\n');
        Console.WriteLine(linea);
        try { _ventana?.BeginInvoke(new Action(() => _historial.AppendText(linea + Environment.NewLine))); } catch { }
    }

    internal static void Redibujar() => _dibujo?.Invalidate();

    internal static void BotonRapido(RibbonItem item)
    {
        var b = new ToolStripButton(item.Text);
        b.Click += (s, e) => (item as RibbonButton)?.CommandHandler?.Execute(null);
        _barra.Items.Add(b);
    }

    static void HiloUI(string ruta)
    {
        _ventana = CrearVentana();
        Acad.MainWindow = new Autodesk.AutoCAD.Windows.Window(_ventana.Handle);
        Cargar(ruta);
        var reloj = new System.Windows.Forms.Timer { Interval = 20 };
        reloj.Tick += (s, e) => Tic();
        reloj.Start();
        if (_mostrar) System.Windows.Forms.Application.Run(_ventana);
        else System.Windows.Forms.Application.Run();
    }

    static Form CrearVentana()
    {
        var f = new Form { Text = "AutoCAD (sustituto)", StartPosition = FormStartPosition.Manual,
                           Location = new System.Drawing.Point(0, 0), Size = new Size(1100, 720) };
        _barra = new ToolStrip { Dock = DockStyle.Top };
        _dibujo = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(33, 40, 48) };
        _historial = new TextBox { Dock = DockStyle.Bottom, Height = 150, Multiline = true, ReadOnly = true,
                                   ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9) };
        var linea = new TextBox { Dock = DockStyle.Bottom };
        linea.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            Enviar(linea.Text + "\n");
            linea.Clear();
        };
        _dibujo.Paint += Pintar;
        _dibujo.Resize += (s, e) => _dibujo.Invalidate();
        f.Controls.AddRange(new Control[] { _dibujo, _historial, linea, _barra });
        f.Shown += (s, e) => linea.Focus();
        f.FormClosing += (s, e) => Acad.LanzarBeginQuit();
        f.FormClosed += (s, e) =>
        {
            foreach (var a in _apps) try { a.Terminate(); } catch { }
            if (!_mostrar) System.Windows.Forms.Application.ExitThread();
        };
        return f;
    }

    static void Cargar(string ruta)
    {
        try
        {
            var asm = Assembly.LoadFrom(ruta);
            Type[] tipos;
            try { tipos = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { tipos = ex.Types.Where(t => t != null).ToArray(); }
            foreach (var t in tipos)
            {
                try
                {
                    foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                        foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                            _ordenes[a.GlobalName.ToUpperInvariant()] = m;
                    if (typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                    {
                        var app = (IExtensionApplication)Activator.CreateInstance(t);
                        _apps.Add(app);
                        app.Initialize();
                    }
                }
                catch (Exception ex) { Escribir($"Error al cargar {t.FullName}: {Interior(ex)}"); }
            }
            Escribir($"Cargado {Path.GetFileName(ruta)}: {string.Join(", ", _ordenes.Keys)}");
        }
        catch (Exception ex) { Escribir($"No se ha podido cargar {ruta}: {Interior(ex)}"); }
    }

    static Exception Interior(Exception ex) => ex is TargetInvocationException { InnerException: { } i } ? i : ex;

    static void Tic()
    {
        if (ComponentManager.Ribbon == null && (_ventana.Visible || !_mostrar))
        {
            ComponentManager.QuickAccessToolBar = new QuickAccessToolBarSource();
            ComponentManager.Ribbon = new RibbonControl();
            _listo.Set();
        }
        if (_ocupado) return;                   // una orden con un diálogo modal abierto
        _ocupado = true;
        try
        {
            var reloj = Stopwatch.StartNew();
            while (reloj.ElapsedMilliseconds < 100 && Siguiente(out var e)) Entrada(e);
            lock (_pendiente) if (_pendiente.Length > 0) return;
            try { Acad.LanzarIdle(); } catch (Exception ex) { Escribir("Error en Idle: " + ex); }
        }
        finally { _ocupado = false; }
    }

    // Saca de la cola la próxima entrada completa: espacio o salto la terminan; \x03 es una entrada sola.
    static bool Siguiente(out string entrada)
    {
        entrada = null;
        lock (_pendiente)
        {
            int i = 0;
            for (; i < _pendiente.Length && entrada == null; i++)
            {
                char c = _pendiente[i];
                if (c == '\x03') { _token.Clear(); entrada = "\x03"; }
                else if (c == ' ' || c == '\n') { entrada = _token.ToString(); _token.Clear(); }
                else if (c != '\r') _token.Append(c);
            }
            _pendiente.Remove(0, i);
        }
        return entrada != null;
    }

    static void Entrada(string e)
    {
        if (e == "\x03")
        {
            Escribir(_activa == null ? "Comando: *Cancelar*" : "*Cancelar*");
            Terminar();
        }
        else if (_activa == "WSCURRENT")
        {
            Escribir("WSCURRENT: " + e);
            Terminar();
            if (e.Length > 0) Acad.CambiarEspacio(e);
        }
        else if (_activa != null)
        {
            Escribir(_activa + ": " + (e.Length == 0 ? "<Intro>" : e));
            if (e.Length == 0) Terminar();
            else if (Punto(e) is Point3d p) { Acad.DocumentManager.MdiActiveDocument.Database.Anadir(p); Redibujar(); }
        }
        else if (e.Length > 0)
        {
            Escribir("Comando: " + e);
            var nombre = e.TrimStart('_', '.', '\'').ToUpperInvariant();
            if (_ordenes.TryGetValue(nombre, out var m)) Ejecutar(nombre, m);
            else if (nombre is "QUIT" or "EXIT") _ventana.Close();
            else Acad.Comando = _activa = nombre;
        }
    }

    static void Terminar() { _activa = null; Acad.Comando = ""; }

    static void Ejecutar(string nombre, MethodInfo m)
    {
        Acad.Comando = nombre;
        try
        {
            object obj = null;
            if (!m.IsStatic && !_instancias.TryGetValue(m.DeclaringType, out obj))
                _instancias[m.DeclaringType] = obj = Activator.CreateInstance(m.DeclaringType);
            m.Invoke(obj, null);
        }
        catch (Exception ex) { Escribir($"Error en {nombre}: {Interior(ex)}"); }
        finally { Acad.Comando = ""; }
    }

    // Punto absoluto x,y o x,y,z.
    static Point3d? Punto(string s)
    {
        var partes = s.Split(',');
        if (partes.Length is < 2 or > 3) return null;
        var v = new double[3];
        for (int i = 0; i < partes.Length; i++)
            if (!double.TryParse(partes[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
        return new Point3d(v[0], v[1], v[2]);
    }

    // Un punto por cada punto dado, visto desde la vista actual.
    static void Pintar(object s, PaintEventArgs e)
    {
        var doc = Acad.DocumentManager.MdiActiveDocument;
        var v = doc.Editor.Vista;
        var aVista = Matrix3d.Rotation(-v.ViewTwist, v.ViewDirection, v.Target)
                   * Matrix3d.Displacement(v.Target - Point3d.Origin) * Matrix3d.PlaneToWorld(v.ViewDirection);
        var haciaVista = aVista.Inverse();
        double k = _dibujo.Height / v.Height;
        foreach (var p in doc.Database.Puntos)
        {
            var q = p.TransformBy(haciaVista);
            e.Graphics.FillRectangle(Brushes.White, (float)(_dibujo.Width / 2.0 + (q.X - v.CenterPoint.X) * k) - 2,
                                     (float)(_dibujo.Height / 2.0 - (q.Y - v.CenterPoint.Y) * k) - 2, 5, 5);
        }
    }
}
