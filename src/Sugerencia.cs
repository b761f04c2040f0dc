/*
 * Sets a text box's placeholder hint, shown while it holds no text. .NET Framework's TextBox has no
 * PlaceholderText, so a label laid over the box shows the hint while the box is empty.
 */
using System.Windows.Forms;

namespace Resolutor;

internal static class Sugerencia
{
    public static void Poner(TextBox caja, string texto)
    {
        var etiqueta = caja.Controls.OfType<Label>().FirstOrDefault();
        if (etiqueta is null)
        {
            etiqueta = new Label { AutoSize = true, Location = new Point(1, 1), ForeColor = Tema.Apagado, Cursor = Cursors.IBeam };
            etiqueta.Click += (s, e) => caja.Focus();
            caja.TextChanged += (s, e) => etiqueta.Visible = caja.TextLength == 0;
            caja.Controls.Add(etiqueta);
        }
        etiqueta.BackColor = caja.BackColor;
        etiqueta.Font = caja.Font;
        etiqueta.Text = texto;
        etiqueta.Visible = caja.TextLength == 0;
    }
}
