/*
 * Registers the AutoCAD commands that show or hide one dockable palette holding the solver panel,
 * load a solution file into the shared executor, run that solution one step per command, and frame
 * the finished drawing. The palette, panel and connection are static and are built once, on the
 * first call to Mostrar. Later calls only change the palette's visibility, and each change is
 * followed by Cinta.Actualizar so the button matches the state. RESOLUTOR_PASO queues itself again
 * through SendStringToExecute while the executor reports steps left, so a solution runs as a chain
 * of separate commands.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
namespace Resolutor;

public class Comandos
{
    /// <summary>
    /// This executor is shared by every command and instance; it holds the loaded solution and
    /// reports whether steps remain.
    /// </summary>
    internal static readonly Ejecutor Ejecutor = new Ejecutor();
    static PaletteSet? _paleta;
    /// <summary>
    /// Panel stays null until the first Mostrar, which is why callers use Panel? or call Mostrar
    /// before Panel!.
    /// </summary>
    internal static PanelResolutor? Panel;
    static Conexion? _conexion;

    internal static bool PanelVisible
    {
        // Any exception while reading the palette's visibility counts as hidden.
        get { try { return _paleta is not null && _paleta.Visible; } catch { return false; } }
    }

    internal static void OcultarConAviso()
    {
        if (_paleta is null) return;
        // Cancelar leaves the palette visible, and AceptarYNoMostrar stores the choice so later
        // hides skip the question.
        if (!Ajustes.NoAvisarAlOcultar)
        {
            var opcion = AvisoOcultar.Preguntar();
            if (opcion == AvisoOcultar.Respuesta.Cancelar) return;
            if (opcion == AvisoOcultar.Respuesta.AceptarYNoMostrar) Ajustes.NoAvisarAlOcultar = true;
        }
        _paleta.Visible = false;
        Cinta.Actualizar();
    }

    /// <summary>
    /// Without conAviso the palette is hidden with no question, which is the path SOLVACAD_OJO
    /// takes.
    /// </summary>
    internal static void Alternar(bool conAviso = false)
    {
        if (PanelVisible)
        {
            if (conAviso) OcultarConAviso();
            else { _paleta!.Visible = false; Cinta.Actualizar(); }
        }
        else Mostrar();
    }

    [CommandMethod("SOLVACAD_OJO", CommandFlags.Session)]
    public void Ojo()
    {
        Alternar();
    }

    [CommandMethod("SOLVACAD", CommandFlags.Session)]
    public void AbrirPanel() => Mostrar();

    internal static void Mostrar()
    {
        // The palette is created only on the first call, so the BeginQuit and StateChanged
        // handlers are attached only once.
        if (_paleta is null)
        {
            _paleta = new PaletteSet("SolvaCAD");
            Panel = new PanelResolutor();
            _paleta.Add("SolvaCAD", Panel);
            _paleta.KeepFocus = true;                                   // poder escribir y no robar el cursor
            _paleta.MinimumSize = new System.Drawing.Size(320, 480);
            _paleta.DockEnabled = DockSides.Left | DockSides.Right;    // anclable a izquierda o derecha
            Application.BeginQuit += (s, e) =>
            {
                // Al salir de AutoCAD se oculta para no pelearse con la ventana mientras cierra
                try { _paleta.Visible = false; } catch { }
            };
            _paleta.StateChanged += (s, e) => Cinta.Actualizar();
            _paleta.Visible = true;
            _paleta.Dock = DockSides.Right;                             // anclada al lateral derecho de AutoCAD
            _paleta.Size = new System.Drawing.Size(380, 900);
            Cinta.Actualizar();             // que el botón ya diga «ocultar»
            // Conexion receives the panel after it exists, and only when the palette is first
            // built.
            _conexion = new Conexion(Panel);
        }
        else
        {
            _paleta.Visible = true;
            Cinta.Actualizar();
        }
    }

    [CommandMethod("SOLVACAD_VER", CommandFlags.NoUndoMarker)]
    public void VerResultado()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        Editor ed = doc.Editor;
        Database db = doc.Database;
        try
        {
            db.UpdateExt(true);                          // los límites del plano, al día
            Point3d min = db.Extmin, max = db.Extmax;
            // An empty drawing leaves Extmin above Extmax, so there is no box to frame and the
            // view is left unchanged.
            if (min.X > max.X) return;                   // sin geometría

            // The drawing counts as 3D only when its Z spread exceeds 1e-6; a flat drawing lying
            // entirely at Z=5 has a spread of 0 and stays in plan view.
            bool en3D = Math.Abs(max.Z - min.Z) > 1e-6;
            using var cur = ed.GetCurrentView();
            if (en3D)
            {
                // En 3D: vista isométrica y un estilo visual sombreado para que se vean los sólidos.
                cur.ViewDirection = new Vector3d(-1, -1, 1);        // la isométrica por defecto
                cur.ViewTwist = 0;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var estilos = (DBDictionary)tr.GetObject(db.VisualStyleDictionaryId, OpenMode.ForRead);
                    // The first of these names found in the dictionary is used; if none exists,
                    // the current visual style is kept.
                    foreach (var nombre in new[] { "Conceptual", "Conceptual (rápido)", "Shaded" })
                        if (estilos.Contains(nombre)) { cur.VisualStyleId = estilos.GetAt(nombre); break; }
                    tr.Commit();
                }
            }

            // Los 8 vértices de los límites pasados a la vista y encuadrados con margen. La misma cuenta
            // en un plano y en 3D.
            Matrix3d aVista = Matrix3d.PlaneToWorld(cur.ViewDirection);
            aVista = Matrix3d.Displacement(cur.Target - Point3d.Origin) * aVista;
            aVista = Matrix3d.Rotation(-cur.ViewTwist, cur.ViewDirection, cur.Target) * aVista;
            // aVista takes view coordinates to world, so its inverse takes the world corners into
            // the view plane used by CenterPoint, Width and Height.
            Matrix3d haciaMundo = aVista.Inverse();

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (double x in new[] { min.X, max.X })
                foreach (double y in new[] { min.Y, max.Y })
                    foreach (double z in new[] { min.Z, max.Z })
                    {
                        var p = new Point3d(x, y, z).TransformBy(haciaMundo);
                        minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                        maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                    }

            // The 0.001 floor keeps a point or an edge-on line from giving zero size. For a box
            // 100 by 50 in a window with ratio 1.5: ancho=115 and alto=57.5; 115/57.5=2 is greater
            // than 1.5, so alto becomes 115/1.5≈76.7.
            double ancho = Math.Max(maxX - minX, 0.001) * 1.15;
            double alto = Math.Max(maxY - minY, 0.001) * 1.15;
            // The height is clamped to avoid dividing by zero.
            double relVentana = cur.Width / Math.Max(cur.Height, 1e-9);
            if (ancho / alto > relVentana) alto = ancho / relVentana; else ancho = alto * relVentana;

            cur.CenterPoint = new Point2d((minX + maxX) / 2, (minY + maxY) / 2);
            cur.Width = ancho;
            cur.Height = alto;
            // The new view is applied only here, so an exception at any earlier step leaves the
            // view untouched before the fallback runs.
            ed.SetCurrentView(cur);
        }
        catch
        {
            // Si algún día no se puede con la vista, al menos ZOOM + EXTENTS.
            try { ed.Command("_.ZOOM", "_E"); } catch { }
        }
    }

    // Compatibilidad con el comando de antes
    [CommandMethod("RESOLUTOR", CommandFlags.Session)]
    public void AbrirPanelAntiguo() => Mostrar();

    // Avanza un paso y se vuelve a invocar solo.
    [CommandMethod("RESOLUTOR_PASO", CommandFlags.Modal)]
    public void SiguientePaso()
    {
        bool hizoAlgo = Ejecutor.EjecutarSiguiente();
        Panel?.Refrescar();

        var doc = Application.DocumentManager.MdiActiveDocument;
        string prefijo = hizoAlgo ? "\x03\x03" : "";      // cancelar lo que estuviera activo
        // The trailing space acts as Enter. If nothing was done, nothing is sent and the chain
        // stops.
        if (Ejecutor.QuedanPasos)
            doc.SendStringToExecute(prefijo + "RESOLUTOR_PASO ", true, false, false);
        else if (hizoAlgo)
            doc.SendStringToExecute(prefijo, true, false, false);
    }

    [CommandMethod("RESOLUTOR_CARGAR")]
    public void CargarSolucion()
    {
        // Mostrar runs first so that Panel exists, which makes the Panel! uses below non-null.
        Mostrar();
        // The using declaration disposes the dialog when the method ends.
        using var dlg = new System.Windows.Forms.OpenFileDialog();
        dlg.Title = "Cargar solución";
        dlg.Filter = "Solución (*.json)|*.json";
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        try
        {
            // Any exception from loading or starting the solution is shown in the panel as a
            // Sistema message instead of escaping the command.
            Ejecutor.Cargar(dlg.FileName);
            Panel!.EmpezarSolucion();
        }
        catch (System.Exception ex)
        {
            Panel!.Escribir("Sistema", $"No se ha podido cargar la solución: {ex.Message}");
        }
    }
}
