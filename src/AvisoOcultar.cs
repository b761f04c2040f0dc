/*
 * Modal dialog shown before the panel is hidden, telling the user how to bring it back and
 * returning one of three answers. Preguntar shows it owned by the AutoCAD main window and returns
 * _r, which the constructor presets to Cancelar, so closing the window without a button counts as
 * cancelling. The layout is a two-column table: a painted logo on the left, the text column on the
 * right, and a button row spanning both columns underneath. Both logos are drawn with GDI+ in
 * Paint handlers, so they are redrawn at their panel sizes whenever the panels repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Resolutor;

// Aviso previo al ocultar SolvaCAD: explica cómo volver a mostrarlo y
// ofrece no volver a avisar.
class AvisoOcultar : Form
{
    public enum Respuesta { Aceptar, AceptarYNoMostrar, Cancelar }

    Respuesta _r;

    public static Respuesta Preguntar()
    {
        using var f = new AvisoOcultar();
        f.ShowDialog(new VentanaAutoCAD());
        return f._r;
    }

    AvisoOcultar()
    {
        // Default answer if the dialog closes through the title bar or Alt+F4.
        _r = Respuesta.Cancelar;

        Text = "SolvaCAD";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Tema.Fondo; ForeColor = Tema.Texto; Font = Tema.Normal;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(18, 18, 18, 16);

        var tabla = new TableLayoutPanel {
            AutoSize = true, ColumnCount = 2, RowCount = 2, BackColor = Tema.Fondo,
            Margin = new Padding(0),
        };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var logo = new Panel {
            Size = new Size(44, 44), BackColor = Tema.Fondo,
            Margin = new Padding(0, 2, 14, 0),
        };
        logo.Paint += (s, e) => {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Width and height minus one keep the right and bottom border lines inside the panel.
            var r = new Rectangle(0, 0, logo.Width - 1, logo.Height - 1);
            using var path = Tema.Redondo(r, 8);
            using var fill = new SolidBrush(Color.FromArgb(9, 9, 11));
            using var borde = new Pen(Tema.Borde);
            g.FillPath(fill, path); g.DrawPath(borde, path);
            using var letras = new Font("Segoe UI", 13f, FontStyle.Bold);
            // The text box is shifted up 3 pixels so the letters sit above the bar.
            TextRenderer.DrawText(g, "SC", letras,
                new Rectangle(0, -3, logo.Width, logo.Height),
                Tema.Texto, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using var bar = new SolidBrush(Tema.Acento);
            // On the 44-pixel panel the bar starts at x 11, y 33 and is 22 wide and 3 high,
            // centred horizontally.
            g.FillRectangle(bar, logo.Width / 4, logo.Height * 3 / 4, logo.Width / 2, 3);
        };

        var col = new FlowLayoutPanel {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Tema.Fondo, Margin = new Padding(0),
        };
        col.Controls.Add(new Label {
            Text = "Ocultar SolvaCAD",
            Font = new Font("Segoe UI Semibold", 12f),
            AutoSize = true, ForeColor = Tema.Texto,
            Margin = new Padding(0, 0, 0, 6),
        });
        col.Controls.Add(new Label {
            Text = "El panel se ocultará por completo.",
            AutoSize = true, ForeColor = Tema.TextoSec,
            Margin = new Padding(0, 0, 0, 2),
        });
        // The label and the small logo flow left to right, so the icon appears right after the
        // sentence.
        var fila = new FlowLayoutPanel {
            AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, BackColor = Tema.Fondo, Margin = new Padding(0, 0, 0, 2),
        };
        fila.Controls.Add(new Label {
            Text = "Para volver a mostrarlo, pulsa este botón en la barra superior de AutoCAD:",
            AutoSize = true, ForeColor = Tema.TextoSec,
            Margin = new Padding(0, 2, 4, 0),
        });
        // El mismo logotipo que luce en la barra superior.
        var mini = new Panel {
            Size = new Size(20, 20), BackColor = Tema.Fondo, Margin = new Padding(0),
        };
        mini.Paint += (s, e) => {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, mini.Width - 1, mini.Height - 1);
            using var path = Tema.Redondo(r, 4);
            using var fill = new SolidBrush(Color.FromArgb(9, 9, 11));
            using var borde = new Pen(Tema.Borde);
            g.FillPath(fill, path); g.DrawPath(borde, path);
            using var letras = new Font("Segoe UI", 6.5f, FontStyle.Bold);
            // NoPadding removes the extra side padding TextRenderer adds by default, leaving more
            // of the 20-pixel box for the letters.
            TextRenderer.DrawText(g, "SC", letras,
                new Rectangle(0, -1, mini.Width, mini.Height),
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using var bar = new SolidBrush(Tema.Acento);
            // Here the bar is at x 5, y 15, and is 10 wide and 2 high.
            g.FillRectangle(bar, mini.Width / 4, mini.Height - 5, mini.Width / 2, 2);
        };
        fila.Controls.Add(mini);
        col.Controls.Add(fila);
        col.Controls.Add(new Label {
            Text = "o escribe SOLVACAD en la línea de comandos.",
            AutoSize = true, ForeColor = Tema.TextoSec, Margin = new Padding(0),
        });

        var aceptar = Boton("Aceptar", true, Respuesta.Aceptar);
        var noVolver = Boton("Aceptar y no volver a mostrar", false, Respuesta.AceptarYNoMostrar);
        var cancelar = Boton("Cancelar", false, Respuesta.Cancelar);

        var fila2 = new FlowLayoutPanel {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, BackColor = Tema.Fondo, Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 18, 0, 0),
        };
        // Right-to-left flow puts the first control added, Cancelar, at the right edge, then the
        // don't-show-again button, then Aceptar leftmost.
        fila2.Controls.AddRange(new Control[] { cancelar, noVolver, aceptar });

        tabla.Controls.Add(logo, 0, 0);
        tabla.Controls.Add(col, 1, 0);
        // The button row fills row 1 across both columns, and its Right anchor pushes the buttons
        // to the right side of the table.
        tabla.Controls.Add(fila2, 0, 1); tabla.SetColumnSpan(fila2, 2);
        Controls.Add(tabla);

        // Enter clicks Aceptar and Esc clicks Cancelar, setting _r through the same Click
        // handlers.
        AcceptButton = aceptar;
        CancelButton = cancelar;
    }

    Button Boton(string t, bool principal, Respuesta r)
    {
        var b = new Button {
            Text = t, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14, 6, 14, 6), FlatStyle = FlatStyle.Flat,
            Margin = new Padding(8, 0, 0, 0),
            BackColor = principal ? Tema.Acento : Tema.Superficie,
            ForeColor = principal ? Color.White : Tema.Texto,
            Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderColor = principal ? Tema.Acento : Tema.Borde;
        b.Click += (s, e) => { _r = r; Close(); };
        return b;
    }

    sealed class VentanaAutoCAD : IWin32Window
    {
        /// <summary>
        /// Read from Application.MainWindow on each access.
        /// </summary>
        public nint Handle => Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
    }
}
