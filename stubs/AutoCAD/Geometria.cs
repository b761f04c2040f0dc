// Sustituto de AutoCAD (programa anfitrión que aquí no se puede tener): Autodesk.AutoCAD.Geometry,
// puntos, vectores y matrices afines 4×4 con la cuenta de verdad (eje arbitrario, giros, inversa).
using System;

namespace Autodesk.AutoCAD.Geometry;

public struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    /// <summary>
    /// Unitario and Cruz are internal helpers standing in for the public GetNormal and CrossProduct
    /// of AutoCAD's Vector3d; here a zero-length vector gives NaN components from the division.
    /// </summary>
    internal Vector3d Unitario() { var l = Math.Sqrt(X * X + Y * Y + Z * Z); return new(X / l, Y / l, Z / l); }
    internal Vector3d Cruz(Vector3d b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
}

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => new(0, 0, 0);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public Point3d TransformBy(Matrix3d m) => new(
        m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
        m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
        m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
}

public struct Matrix3d
{
    /// <summary>
    /// A default value has a null array, so the indexer reads it as the identity; AutoCAD exposes
    /// the identity as Matrix3d.Identity, which this stub lacks.
    /// </summary>
    readonly double[] _m;                       // 4×4 por filas; null = identidad
    Matrix3d(double[] m) { _m = m; }
    internal double this[int f, int c] => _m == null ? (f == c ? 1 : 0) : _m[f * 4 + c];

    static Matrix3d Columnas(Vector3d a, Vector3d b, Vector3d c, Vector3d t) => new(new[]
        { a.X, b.X, c.X, t.X, a.Y, b.Y, c.Y, t.Y, a.Z, b.Z, c.Z, t.Z, 0, 0, 0, 1 });

    // Regla del eje arbitrario de AutoCAD: columnas Ax, Ay, N.
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var n = normal.Unitario();
        var w = Math.Abs(n.X) < 1 / 64.0 && Math.Abs(n.Y) < 1 / 64.0 ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1);
        var ax = w.Cruz(n).Unitario();
        return Columnas(ax, n.Cruz(ax).Unitario(), n, default);
    }

    public static Matrix3d Displacement(Vector3d v) => Columnas(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), v);

    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var u = axis.Unitario();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var r = new Matrix3d(new[] {
            t * u.X * u.X + c,       t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
            t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c,       t * u.Y * u.Z - s * u.X, 0,
            t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c,       0,
            0, 0, 0, 1 });
        var v = center - Point3d.Origin;
        return Displacement(v) * r * Displacement(new(-v.X, -v.Y, -v.Z));
    }

    // a * b: primero b, luego a.
    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var m = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                for (int k = 0; k < 4; k++) m[i * 4 + j] += a[i, k] * b[k, j];
        return new(m);
    }

    public Matrix3d Inverse()
    {
        var a = new double[4, 8];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++) { a[i, j] = this[i, j]; a[i, j + 4] = i == j ? 1 : 0; }
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
            for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
            double d = a[c, c];
            for (int j = 0; j < 8; j++) a[c, j] /= d;
            for (int i = 0; i < 4; i++)
                if (i != c) { double f = a[i, c]; for (int j = 0; j < 8; j++) a[i, j] -= f * a[c, j]; }
        }
        var m = new double[16];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i * 4 + j] = a[i, j + 4];
        return new(m);
    }
}
