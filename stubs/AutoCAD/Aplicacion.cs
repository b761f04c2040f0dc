// Sustituto de AutoCAD (programa anfitrión que aquí no se puede tener): Runtime (órdenes y arranque del
// complemento), ApplicationServices (aplicación, documentos, variables de sistema) y EditorInput (vista, Command).
using System;
using System.Globalization;
using System.Linq;
using Anfitrion;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Session = 0x200000, NoUndoMarker = 0x1000000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public class Document
    {
        internal Document(string nombre) { Name = nombre; Editor = new Editor(Database); }
        public string Name { get; }
        public Database Database { get; } = new();
        public Editor Editor { get; }
        /// <summary>
        /// The three flags are ignored in this stub, unlike AutoCAD, which honours them.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Sesion.Enviar(command);
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; } = new("Dibujo1.dwg");
        /// <summary>
        /// Reads no file and ignores forReadOnly, unlike AutoCAD, which loads the drawing; this
        /// stub only replaces the active document with a new empty one named after the path.
        /// </summary>
        public Document Open(string fileName, bool forReadOnly = false)
        {
            MdiActiveDocument = new Document(fileName);
            Sesion.Escribir("Abierto: " + fileName);
            Sesion.Redibujar();
            return MdiActiveDocument;
        }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        internal static volatile string Comando = "";                  // CMDNAMES
        internal static volatile string EspacioTrabajo = "Dibujo y anotación";
        public static DocumentCollection DocumentManager { get; } = new();
        public static Window MainWindow { get; internal set; }
        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static event EventHandler BeginQuit;

        /// <summary>
        /// Only CMDNAMES and WSCURRENT are answered here; any other name gives null in this stub,
        /// whereas AutoCAD gives the value of every system variable it has.
        /// </summary>
        public static object GetSystemVariable(string name) => name.ToUpperInvariant() switch
        {
            "CMDNAMES" => Comando,
            "WSCURRENT" => EspacioTrabajo,
            _ => null,
        };

        internal static void LanzarIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void LanzarBeginQuit() => BeginQuit?.Invoke(null, EventArgs.Empty);
        internal static void CambiarEspacio(string valor)
        {
            EspacioTrabajo = valor;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs("WSCURRENT"));
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        readonly Database _db;
        internal ViewTableRecord Vista;

        internal Editor(Database db)
        {
            _db = db;
            var estilos = (DBDictionary)DBObject.Buscar(db.VisualStyleDictionaryId);
            Vista = new ViewTableRecord { Height = 10, ViewDirection = new(0, 0, 1), VisualStyleId = estilos.GetAt("2D Wireframe") };
        }

        // La vista guardada, con el ancho que pide la proporción de la zona de dibujo.
        public ViewTableRecord GetCurrentView()
        {
            var v = Vista.Copia();
            v.Width = v.Height * Sesion.Proporcion;
            return v;
        }

        public void SetCurrentView(ViewTableRecord value)
        {
            Vista = value.Copia();
            var estilo = DBObject.Buscar(value.VisualStyleId) is EstiloVisual e ? e.Nombre : "?";
            var d = value.ViewDirection;
            Sesion.Escribir(string.Format(CultureInfo.InvariantCulture,
                "Vista: centro ({0:F3},{1:F3}), ancho {2:F3}, alto {3:F3}, dirección ({4:F3},{5:F3},{6:F3}), estilo {7}",
                value.CenterPoint.X, value.CenterPoint.Y, value.Width, value.Height, d.X, d.Y, d.Z, estilo));
            Sesion.Redibujar();
        }

        // Encola sus argumentos como entradas y un Intro final que cierra la orden.
        public void Command(params object[] parameter) =>
            Sesion.Enviar(string.Concat(parameter.Select(a => Texto(a) + "\n")) + "\n");

        /// <summary>
        /// Command here only queues this text and returns at once, whereas AutoCAD's Editor.Command
        /// runs the command before it returns.
        /// </summary>
        static string Texto(object a) => a switch
        {
            Point3d p => string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}", p.X, p.Y, p.Z),
            Point2d p => string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R}", p.X, p.Y),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => a?.ToString() ?? "",
        };
    }
}
