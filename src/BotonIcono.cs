/*
 * Provides a round, clickable icon control in two modes: an outlined mode that only shows a disc
 * on hover, and a filled accent mode for the main action. The mouse handlers keep a hover flag and
 * trigger a repaint. OnPaint picks the disc and icon colours from that flag and from Activo, then
 * hands the icon to Iconos.Dibujar.
 */
namespace Resolutor;

/// <summary>Botón redondo con icono vectorial. Relleno = acción principal (cian con el trazo en blanco).</summary>
internal class BotonIcono : Control
{
    private Icono _icono;
    private bool _relleno;
    private bool _encima;

    /// <summary>
    /// When false, clicks are swallowed in OnClick and the filled button is painted with muted
    /// colours.
    /// </summary>
    public bool Activo { get; set; } = true;

    public BotonIcono(Icono icono, bool relleno = false, int lado = 30)
    {
        _icono = icono;
        _relleno = relleno;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        // The button is square, and lado sets both its size and its minimum size. MinimumSize
        // stops layouts from shrinking it below lado.
        MinimumSize = Size = new Size(lado, lado);
        Margin = new Padding(2, 0, 2, 0);
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Swaps the icon and the fill mode in place, for example to turn a microphone button into a
    /// stop button, and repaints.
    /// </summary>
    public void Cambiar(Icono icono, bool relleno)
    {
        _icono = icono;
        _relleno = relleno;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { _encima = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _encima = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Skipping base.OnClick means Click handlers never run while the button is inactive.
    /// </summary>
    protected override void OnClick(EventArgs e) { if (Activo) base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clearing to the parent's background makes the corners around the circle look
        // transparent. Tema.Superficie is used when there is no parent.
        g.Clear(Parent?.BackColor ?? Tema.Superficie);

        // The ellipse is inset by one pixel and is two pixels narrower than the control, so its
        // anti-aliased edge is not clipped.
        var r = new Rectangle(1, 1, Width - 3, Height - 3);
        Color color = Tema.TextoSec;

        if (_relleno)
        {
            // Disc colour for the filled mode: border colour when inactive, the hover accent under
            // the mouse, and the plain accent otherwise.
            Color fondo = !Activo ? Tema.Borde : _encima ? Tema.AcentoHov : Tema.Acento;
            using var b = new SolidBrush(fondo);
            g.FillEllipse(b, r);
            color = Activo ? Color.White : Tema.Apagado;
        }
        else if (_encima)
        {
            using var b = new SolidBrush(Tema.Hover);
            g.FillEllipse(b, r);
            color = Tema.Texto;
        }

        Iconos.Dibujar(g, _icono, new Rectangle(0, 0, Width, Height), color);
    }
}
