// Sustituto de AutoCAD (programa anfitrión que aquí no se puede tener): Autodesk.AutoCAD.DatabaseServices,
// el dibujo con sus límites, el diccionario de estilos visuales, transacciones e identificadores.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

// Un identificador es solo un índice en el registro de objetos.
public struct ObjectId
{
    internal readonly int Indice;
    internal ObjectId(int indice) { Indice = indice; }
}

public class DBObject
{
    static readonly List<DBObject> Registro = new();
    internal readonly ObjectId Id;
    internal DBObject() { lock (Registro) { Registro.Add(this); Id = new ObjectId(Registro.Count); } }
    internal static DBObject Buscar(ObjectId id)
    {
        lock (Registro) return id.Indice > 0 && id.Indice <= Registro.Count ? Registro[id.Indice - 1] : null;
    }
}

internal class EstiloVisual : DBObject
{
    internal readonly string Nombre;
    internal EstiloVisual(string nombre) { Nombre = nombre; }
}

public class DBDictionary : DBObject
{
    internal readonly Dictionary<string, ObjectId> Entradas = new(StringComparer.OrdinalIgnoreCase);
    public bool Contains(string entryName) => Entradas.ContainsKey(entryName);
    public ObjectId GetAt(string entryName) => Entradas[entryName];
}

public class Transaction : IDisposable
{
    /// <summary>
    /// The mode is ignored in this stub, unlike AutoCAD, where writing to an object opened for read
    /// throws.
    /// </summary>
    public DBObject GetObject(ObjectId id, OpenMode mode) => DBObject.Buscar(id) ?? throw new InvalidOperationException("eNullObjectId");
    /// <summary>
    /// Commit and Dispose do nothing here, so changes stay whether or not Commit is called, whereas
    /// AutoCAD undoes every change of a transaction disposed without Commit.
    /// </summary>
    public void Commit() { }
    public void Dispose() { }
}

public class TransactionManager
{
    public Transaction StartTransaction() => new();
}

public class Database
{
    internal readonly List<Point3d> Puntos = new();
    internal Database()
    {
        var d = new DBDictionary();
        foreach (var n in new[] { "2D Wireframe", "Conceptual", "Hidden", "Realistic", "Shaded",
                                  "Shaded with edges", "Shades of Gray", "Sketchy", "Wireframe", "X-Ray" })
            d.Entradas[n] = new EstiloVisual(n).Id;
        VisualStyleDictionaryId = d.Id;
    }
    public ObjectId VisualStyleDictionaryId { get; }
    public TransactionManager TransactionManager { get; } = new();
    // Dibujo vacío: Extmin por encima de Extmax.
    public Point3d Extmin { get; private set; } = new(1e20, 1e20, 1e20);
    public Point3d Extmax { get; private set; } = new(-1e20, -1e20, -1e20);
    public void UpdateExt(bool doBestFit) { }       // los límites siempre están al día
    internal void Anadir(Point3d p)
    {
        Puntos.Add(p);
        Extmin = new(Math.Min(Extmin.X, p.X), Math.Min(Extmin.Y, p.Y), Math.Min(Extmin.Z, p.Z));
        Extmax = new(Math.Max(Extmax.X, p.X), Math.Max(Extmax.Y, p.Y), Math.Max(Extmax.Z, p.Z));
    }
}

public class ViewTableRecord : IDisposable
{
    public Point2d CenterPoint { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public Point3d Target { get; set; }
    public Vector3d ViewDirection { get; set; }
    public double ViewTwist { get; set; }
    public ObjectId VisualStyleId { get; set; }
    internal ViewTableRecord Copia() => (ViewTableRecord)MemberwiseClone();
    public void Dispose() { }
}
