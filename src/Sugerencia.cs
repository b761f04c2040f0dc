/*
 * Sets a text box's placeholder hint, shown while it holds no text.
 */
using System.Windows.Forms;

namespace Resolutor;

internal static class Sugerencia
{
    public static void Poner(TextBox caja, string texto) => caja.PlaceholderText = texto;
}
