/*
 * Adds a button without visible text to the AutoCAD quick access toolbar that runs
 * Comandos.Alternar, once the ribbon exists. Preparar hooks the application Idle event a single
 * time, and AlEstarLibre keeps waiting on each idle pass until ComponentManager.Ribbon is
 * non-null, then unhooks itself and calls Poner. Poner first strips any tab with id SOLVACAD_TAB
 * and any panel whose source id is IdPanel, then PonerAccesoRapido adds the button unless one with
 * its id is already there, so repeated runs are harmless. Icons are drawn with WPF on a 32-unit
 * grid scaled to the requested pixel size and baked into frozen bitmaps.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = System.Windows.Media.Color;
using ACWindows = Autodesk.Windows;

namespace Resolutor;

static class Cinta
{
    const string IdPanel = "SOLVACAD_PANEL";
    static ACWindows.RibbonButton _boton;
    /// <summary>
    /// True from the moment Preparar subscribes until the ribbon becomes available; it stops a
    /// second call, such as one after a workspace change, from attaching AlEstarLibre twice.
    /// </summary>
    static bool _esperando;

    public static void Preparar()
    {
        if (_esperando) return;
        _esperando = true;
        Application.Idle += AlEstarLibre;
    }

    static void AlEstarLibre(object s, EventArgs e)
    {
        var cinta = ACWindows.ComponentManager.Ribbon;
        if (cinta == null) return;            // aún pintando
        // Unhooked before Poner runs, so an exception inside Poner does not cause a retry on every
        // idle pass; a failure simply leaves the ribbon as it was.
        Application.Idle -= AlEstarLibre;
        _esperando = false;

        try { Poner(cinta); } catch { }
    }

    static void Poner(ACWindows.RibbonControl cinta)
    {
        // Quita lo que pudiera quedar de una versión anterior.
        for (int t = cinta.Tabs.Count - 1; t >= 0; t--)
        {
            // Indices run from last to first so RemoveAt never shifts an item that has not been
            // visited yet; a matching tab is removed whole, otherwise only its matching panels,
            // and Source?. skips panels that have no source.
            var tab = cinta.Tabs[t];
            if (tab.Id == "SOLVACAD_TAB") cinta.Tabs.RemoveAt(t);
            else for (int p = tab.Panels.Count - 1; p >= 0; p--)
                if (tab.Panels[p].Source?.Id == IdPanel) tab.Panels.RemoveAt(p);
        }

        PonerAccesoRapido();
    }

    // Botón en la barra de acceso rápido; no se añade dos veces.
    static void PonerAccesoRapido()
    {
        try
        {
            var qat = ACWindows.ComponentManager.QuickAccessToolBar;
            if (qat == null) return;
            // Matching on the id keeps the button single even though Poner runs again after every
            // workspace change.
            foreach (ACWindows.RibbonItem it in qat.Items)
                if (it.Id == "SOLVACAD_QAT") return;            // ya está

            var boton = new ACWindows.RibbonButton
            {
                Id            = "SOLVACAD_QAT",
                Text          = "SolvaCAD",
                ShowText      = false,
                ShowImage     = true,
                Image         = LogoSC(16),
                LargeImage    = LogoSC(32),
                ToolTip       = "Mostrar / ocultar SolvaCAD",
                CommandHandler= new Manejador(),
            };
            qat.AddStandardItem(boton);
        }
        catch { }
    }

    // El logotipo, pintado: rectángulo redondeado y oscuro, SC y el
    // subrayado rojo.
    static ImageSource LogoSC(int px)
    {
        // Scale factor from the 32-unit design grid: at px 16, k is 0.5, so the corner radius 6
        // becomes 3 and the font size 13 becomes 6.5.
        double k = px / 32.0;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(9, 9, 11)),
                new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(70, 70, 77)), 1 * k),
                new System.Windows.Rect(0.5, 0.5, px - 1, px - 1), 6 * k, 6 * k);
            var txt = new FormattedText("SC", CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                    System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold,
                    System.Windows.FontStretches.Normal),
                13 * k, System.Windows.Media.Brushes.White, 1);
            // Centred on the bitmap, then raised by 2*k so the letters clear the bar drawn at y 24
            // on the grid.
            dc.DrawText(txt, new System.Windows.Point((px - txt.Width) / 2, (px - txt.Height) / 2 - 2 * k));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(232, 74, 51)), null,
                new System.Windows.Rect(8 * k, 24 * k, 16 * k, 2.5 * k));
        }
        var bmp = new RenderTargetBitmap(px, px, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(dv);
        // Rendered at 96 DPI so one pixel equals one device-independent unit; Freeze makes the
        // bitmap immutable so it can be shared.
        bmp.Freeze();
        return bmp;
    }

    sealed class Manejador : ICommand
    {
        public event EventHandler CanExecuteChanged;
        /// <summary>
        /// CanExecute always returns true, so the button is never disabled, and CanExecuteChanged
        /// is never raised.
        /// </summary>
        public bool CanExecute(object p) => true;
        public void Execute(object p) => Comandos.Alternar(true);
    }

    static ACWindows.RibbonButton BuscarBoton(ACWindows.RibbonPanel p)
    {
        foreach (ACWindows.RibbonItem it in p.Source.Items)
            if (it is ACWindows.RibbonButton b && b.Id == "SOLVACAD_OJO") return b;
        return null;
    }

    public static void Actualizar()
    {
        if (_boton == null) return;
        bool visible = Comandos.PanelVisible;
        PintarOjo(visible);
        _boton.ToolTip    = visible ? "Ocultar el panel de SolvaCAD" : "Mostrar el panel de SolvaCAD";
    }

    // Aparte, porque nombra tipos de WPF: un entorno sin WPF solo falla si llega aquí.
    static void PintarOjo(bool visible)
    {
        _boton.LargeImage = Ojo(32, !visible);
        _boton.Image      = Ojo(16, !visible);
    }

    // El ojo: trazos redondeados de 2.4 sobre malla de 32, en rojo,
    //   tachado cuando el panel está oculto.
    static ImageSource Ojo(int px, bool tachado)
    {
        var rojo = new SolidColorBrush(Color.FromRgb(232, 74, 51));
        double k = px / 32.0;
        var lapiz = new System.Windows.Media.Pen(rojo, 2.4 * k)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap   = PenLineCap.Round,
            LineJoin     = PenLineJoin.Round,
        };

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var arco = new StreamGeometry();
            using (var g = arco.Open()) {
                // The figure runs from (3,16) to (29,16) and back through control points at y 2
                // and y 30, giving the eye outline; it is closed but stroked only, never filled.
                g.BeginFigure(new System.Windows.Point( 3 * k, 16 * k), false, true);
                g.QuadraticBezierTo(new System.Windows.Point(16 * k,  2 * k),
                                    new System.Windows.Point(29 * k, 16 * k), true, true);
                g.QuadraticBezierTo(new System.Windows.Point(16 * k, 30 * k),
                                    new System.Windows.Point( 3 * k, 16 * k), true, true);
            }
            dc.DrawGeometry(null, lapiz, arco);
            dc.DrawEllipse(rojo, null, new System.Windows.Point(16 * k, 16 * k), 4.6 * k, 4.6 * k);
            // The slash runs from bottom-left (5,27) to top-right (27,5) with the same
            // round-capped pen.
            if (tachado)
                dc.DrawLine(lapiz, new System.Windows.Point( 5 * k, 27 * k),
                                   new System.Windows.Point(27 * k,  5 * k));
        }

        var bmp = new RenderTargetBitmap(px, px, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }

}
