/*
 * Modal yes/no dialog shown before voice dictation is switched on. Preguntar builds the form,
 * shows it owned by the AutoCAD main window and returns _si, which only a click on Activar sets to
 * true; closing the window any other way returns false.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Resolutor;

// Pregunta antes de activar el reconocimiento de voz de Windows (el mismo
// que Win+H), que es una opción de privacidad y puede estar desactivada.
// Devuelve si el usuario acepta.
class AvisoVoz : Form
{
    bool _si;

    public static bool Preguntar()
    {
        using var f = new AvisoVoz();
        // ShowDialog blocks until Close; the Dueno owner lets CenterParent centre the dialog over
        // AutoCAD and keeps it above that window.
        f.ShowDialog(new Dueno());
        return f._si;
    }

    AvisoVoz()
    {
        Text = "SolvaCAD";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Tema.Fondo; ForeColor = Tema.Texto; Font = Tema.Normal;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(18, 18, 18, 16);

        var col = new FlowLayoutPanel {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Tema.Fondo
        };
        col.Controls.Add(new Label {
            Text = "Activar el dictado por voz", Font = new Font("Segoe UI Semibold", 12f),
            AutoSize = true, Margin = new Padding(0, 0, 0, 6)
        });
        col.Controls.Add(new Label {
            Text = "SolvaCAD usa el reconocimiento de voz de Windows "
                 + "(el mismo que Windows + H).",
            AutoSize = true, ForeColor = Tema.TextoSec, Margin = new Padding(0, 0, 0, 2)
        });
        col.Controls.Add(new Label {
            Text = "Es una opción de privacidad de Windows y ahora está desactivada.",
            AutoSize = true, ForeColor = Tema.TextoSec, Margin = new Padding(0, 0, 0, 2)
        });
        col.Controls.Add(new Label {
            Text = "Puedes desactivarla cuando quieras en Configuración > "
                 + "Privacidad y seguridad > Voz.",
            AutoSize = true, ForeColor = Tema.Apagado, Margin = new Padding(0)
        });

        var si = Boton("Activar", true, true);
        var no = Boton("Ahora no", false, false);
        var fila = new FlowLayoutPanel {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, BackColor = Tema.Fondo,
            Margin = new Padding(0, 18, 0, 0),
            Anchor = AnchorStyles.Right,
        };
        // The row flows right to left, so the first control added, Ahora no, sits at the right
        // edge with Activar to its left.
        fila.Controls.AddRange(new Control[] { no, si });
        col.Controls.Add(fila);

        Controls.Add(col);
        // Enter clicks Activar and Esc clicks Ahora no, so the keyboard goes through the same
        // Click handlers as the mouse.
        AcceptButton = si;
        CancelButton = no;
    }

    Button Boton(string t, bool principal, bool si)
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
        // Each button stores in _si the answer captured when it was created, then closes the
        // dialog.
        b.Click += (s, e) => { _si = si; Close(); };
        return b;
    }

    sealed class Dueno : IWin32Window
    {
        /// <summary>
        /// The handle is read from Application.MainWindow each time the property is used.
        /// </summary>
        public nint Handle => Autodesk.AutoCAD.ApplicationServices.Core.Application
            .MainWindow.Handle;
    }
}
