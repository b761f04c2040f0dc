/*
 * Runs a loaded solution in AutoCAD one step at a time. Cargar reads a solution file of the form
 * {"pasos": ["command line", ...]} and starts again from its first step. Each EjecutarSiguiente
 * sends the next command line, ended with Enter, to the active document. A lock guards the steps
 * and the index, because the connection polls progress from a worker thread while the UI thread
 * runs the steps.
 */
using System.Text.Json;

namespace Resolutor;

// Los pasos de la solución cargada y por cuál va.
internal class Ejecutor
{
    readonly object _cerrojo = new();
    string[] _pasos = new string[0];
    int _indice;

    /// <summary>Pasos ya hechos.</summary>
    public int Indice { get { lock (_cerrojo) return _indice; } }
    public int Total { get { lock (_cerrojo) return _pasos.Length; } }
    public bool QuedanPasos { get { lock (_cerrojo) return _indice < _pasos.Length; } }

    /// <summary>Carga la solución (sustituye la que hubiera) y se pone en su primer paso.</summary>
    public void Cargar(string ruta)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(File.ReadAllText(ruta)); }
        catch (JsonException) { throw new InvalidDataException("El fichero de la solución no es un JSON válido."); }
        using (doc)
        {
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object || !raiz.TryGetProperty("pasos", out var lista)
                || lista.ValueKind != JsonValueKind.Array || lista.EnumerateArray().Any(p => p.ValueKind != JsonValueKind.String))
                throw new InvalidDataException("El fichero no trae la lista de pasos de la solución ({\"pasos\": [\"orden de AutoCAD\", …]}).");
            var pasos = lista.EnumerateArray().Select(p => p.GetString()!).ToArray();
            lock (_cerrojo) { _pasos = pasos; _indice = 0; }
        }
    }

    /// <summary>Manda el paso siguiente al dibujo activo. false si no quedaba ninguno.</summary>
    public bool EjecutarSiguiente()
    {
        string paso;
        lock (_cerrojo)
        {
            if (_indice >= _pasos.Length) return false;
            paso = _pasos[_indice++];
        }
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
            .SendStringToExecute(paso + "\n", true, false, true);
        return true;
    }

    /// <summary>Descarta los pasos que faltan; los hechos siguen contando.</summary>
    public void Detener()
    {
        lock (_cerrojo) Array.Resize(ref _pasos, _indice);
    }
}
