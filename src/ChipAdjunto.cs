/*
 * Shows one pending attachment as a rounded chip: a thumbnail or type icon, then the name, then a
 * close mark. The constructor loads a small thumbnail for photos and fixes the chip's width once.
 * Mouse handlers track whether the pointer is over the close area. A left click on that area
 * raises Quitar; a left click anywhere else opens the file with the shell.
 */
namespace Resolutor;

/// <summary>Cápsula de un adjunto pendiente de enviar, con su miniatura y el botón para quitarlo.</summary>
internal class ChipAdjunto : Control
{
    public string Ruta { get; }
    public TipoAdjunto Tipo { get; }

    /// <summary>
    /// Raised with the chip as sender when the close mark is clicked. Removing the chip is left to
    /// the subscriber.
    /// </summary>
    public event EventHandler? Quitar;

    private readonly Image? _miniatura;
    private readonly ToolTip _ayuda = new();
    private bool _sobreX;

    /// <summary>
    /// Upper limit on the chip's width. Longer names are cut with an ellipsis when painted.
    /// </summary>
    private const int AnchoMax = 170;

    public ChipAdjunto(string ruta, TipoAdjunto tipo, string? nombreVisible = null)
    {
        Ruta = ruta;
        Tipo = tipo;
        Text = nombreVisible ?? Path.GetFileName(ruta);

        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint, true);
        Font = Tema.Peque;
        Margin = new Padding(0, 0, 6, 6);

        if (tipo == TipoAdjunto.Foto)
        {
            try
            {
                // The source image is disposed as soon as the scaled copy exists, so only the
                // thumbnail stays in memory. Any load failure leaves no thumbnail, and OnPaint
                // then draws the photo icon.
                using var img = Image.FromFile(ruta);
                _miniatura = new Bitmap(img, Escalar(img.Size, 22));
            }
            catch { _miniatura = null; }
        }

        // Ancho: miniatura + texto (con margen para "00:00" en los audios) + botón de quitar
        string medida = tipo == TipoAdjunto.Audio ? "Nota de voz 00:00 " : Text;
        // Audio chips are sized for a fixed sample label rather than their current text, so every
        // voice note gets the same width.
        int texto = TextRenderer.MeasureText(medida, Font).Width;
        // Width is 74 px of fixed parts (left padding, 22 px image, gaps, 18 px close mark, right
        // padding) plus the text. A 60 px name gives 134 px; a 120 px name would give 194 px and
        // is capped at 170.
        int ancho = Math.Min(AnchoMax, 6 + 22 + 8 + texto + 14 + 18 + 6);
        Size = new Size(ancho, 30);

        _ayuda.SetToolTip(this, Text);
    }

    /// <summary>
    /// Scales s so its longer side equals lado while keeping its proportions, and never returns a
    /// side below 1. For example, 800×600 with lado 22 gives a factor of 0.0275 and a size of
    /// 22×16.
    /// </summary>
    private static Size Escalar(Size s, int lado)
    {
        double f = (double)lado / Math.Max(s.Width, s.Height);
        return new Size(Math.Max(1, (int)(s.Width * f)), Math.Max(1, (int)(s.Height * f)));
    }

    /// <summary>
    /// An 18×18 hit area for the close mark, 24 px from the right edge and centred vertically. With
    /// the 30 px height its top is at y = 6.
    /// </summary>
    private Rectangle ZonaX => new(Width - 24, (Height - 18) / 2, 18, 18);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool encima = ZonaX.Contains(e.Location);
        // Repaints only when the pointer crosses into or out of the close area, not on every move.
        if (encima != _sobreX)
        {
            _sobreX = encima;
            Cursor = encima ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _sobreX = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // The close area takes priority. Only a left click elsewhere opens the file, and only if
        // it still exists; failures to launch are ignored.
        if (e.Button == MouseButtons.Left && ZonaX.Contains(e.Location)) Quitar?.Invoke(this, EventArgs.Empty);
        else if (e.Button == MouseButtons.Left && File.Exists(Ruta))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Ruta) { UseShellExecute = true }); }
            catch { /* ignorado */ }
        }
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Tema.Fondo);

        using (var ruta = Tema.Redondo(new Rectangle(0, 0, Width - 1, Height - 1), 8))
        {
            using var fondo = new SolidBrush(Tema.Superficie);
            using var borde = new Pen(Tema.Borde);
            g.FillPath(fondo, ruta);
            g.DrawPath(borde, ruta);
        }

        var areaImg = new Rectangle(6, (Height - 22) / 2, 22, 22);
        if (_miniatura is not null)
            g.DrawImage(_miniatura, areaImg.X + (22 - _miniatura.Width) / 2, areaImg.Y + (22 - _miniatura.Height) / 2);
        else
            Iconos.Dibujar(g, Tipo == TipoAdjunto.Audio ? Icono.Audio : Tipo == TipoAdjunto.Foto ? Icono.Foto : Icono.Archivo,
                areaImg, Tipo == TipoAdjunto.Audio ? Tema.Acento : Tema.TextoSec);

        // The text fills the space between the image slot and the close mark, with 6 px and 8 px
        // gaps.
        var areaTexto = new Rectangle(areaImg.Right + 6, 0, ZonaX.X - areaImg.Right - 8, Height);
        TextRenderer.DrawText(g, Text, Font, areaTexto, Tema.Texto,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        if (_sobreX)
        {
            using var fondo = new SolidBrush(Tema.Hover);
            g.FillEllipse(fondo, ZonaX);
        }
        Iconos.Dibujar(g, Icono.Cerrar, ZonaX, _sobreX ? Tema.Texto : Tema.TextoSec, pequeno: true);
    }

    protected override void Dispose(bool disposing)
    {
        // Only the thumbnail and the tooltip that this chip created are disposed here.
        if (disposing) { _miniatura?.Dispose(); _ayuda.Dispose(); }
        base.Dispose(disposing);
    }
}
