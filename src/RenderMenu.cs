/*
 * Gives tool strip drop-down menus the panel's colours by pairing a professional renderer with a
 * colour table that returns Tema values. The renderer also forces the item text colour and turns
 * off rounded edges.
 */
namespace Resolutor;

/// <summary>Menú desplegable con los colores de la plataforma.</summary>
internal class RenderMenu : ToolStripProfessionalRenderer
{
    /// <summary>
    /// RoundedEdges is set in the constructor, so every menu that uses this renderer gets square
    /// corners.
    /// </summary>
    public RenderMenu() : base(new ColoresMenu()) => RoundedEdges = false;

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // The text colour is replaced before the base renderer draws the item, so every item uses
        // Tema.Texto.
        e.TextColor = Tema.Texto;
        base.OnRenderItemText(e);
    }

    /// <summary>
    /// Only the colours overridden here change: the drop-down background, image margin, border and
    /// selection. All others keep the values from ProfessionalColorTable.
    /// </summary>
    private class ColoresMenu : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Tema.Superficie;
        public override Color ImageMarginGradientBegin => Tema.Superficie;
        public override Color ImageMarginGradientMiddle => Tema.Superficie;
        public override Color ImageMarginGradientEnd => Tema.Superficie;
        public override Color MenuBorder => Tema.Borde;
        public override Color MenuItemBorder => Tema.Hover;
        public override Color MenuItemSelected => Tema.Hover;
        public override Color MenuItemSelectedGradientBegin => Tema.Hover;
        public override Color MenuItemSelectedGradientEnd => Tema.Hover;
    }
}
