/*
 * Draws the chat panel's small icons. It first tries a glyph from the icon font that Tema
 * supplies, and falls back to simple GDI strokes when there is no glyph for the value or no font.
 * Both paths draw inside the rectangle the caller passes in, in the caller's colour. That way
 * buttons and chips look the same whether or not the font is installed.
 */
namespace Resolutor;

/// <summary>Glifo de icono de Segoe Fluent Icons o, si falta esa fuente, forma GDI de respaldo.</summary>
internal static class Iconos
{
    /// <summary>
    /// Draws one icon centred in r. When pequeno is true it uses Tema.IconosPeq instead of
    /// Tema.Iconos, but only on the font path; the GDI fallback ignores it.
    /// </summary>
    public static void Dibujar(Graphics g, Icono icono, Rectangle r, Color color, bool pequeno = false)
    {
        // Icono values not listed here map to null. They skip the font path and use the GDI switch
        // below, and values without a case there draw nothing.
        string? glifo = icono switch
        {
            Icono.Mas => "\uE710",
            Icono.Micro => "\uE720",
            Icono.Stop => "\uE71A",
            Icono.Enviar => "\uE724",
            Icono.Foto => "\uEB9F",
            Icono.Archivo => "\uE8A5",
            Icono.Audio => "\uE8D6",
            Icono.Cerrar => "\uE711",
            Icono.Ojo => "\uE890",
            Icono.OjoTachado => "\uED1A",
            Icono.Ok => "\uE73E",
            Icono.Nueva => "\uE70F",
            Icono.Menu => "\uE700",
            _ => null,
        };

        var fuente = pequeno ? Tema.IconosPeq : Tema.Iconos;
        // The font path is taken only when both the glyph and the chosen font exist. Otherwise the
        // method falls through to the hand-drawn strokes.
        if (glifo is not null && fuente is not null)
        {
            TextRenderer.DrawText(g, glifo, fuente, r, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return;
        }

        // Respaldo GDI: líneas sencillas dentro del cuadrado indicado
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var p = new Pen(color, 1.6f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        using var fondo = new SolidBrush(color);

        // Shapes are built around the centre of r with reach m, which is half the shorter side
        // minus 2. For a 30×30 square, cx = cy = 15 and m = 13, so a line from cx - m to cx + m
        // spans 2 to 28.
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        float m = Math.Min(r.Width, r.Height) / 2f - 2;

        switch (icono)
        {
            case Icono.Mas:
                g.DrawLine(p, cx - m, cy, cx + m, cy);
                g.DrawLine(p, cx, cy - m, cx, cy + m);
                break;
            case Icono.Cerrar:
                g.DrawLine(p, cx - m, cy - m, cx + m, cy + m);
                g.DrawLine(p, cx - m, cy + m, cx + m, cy - m);
                break;
            case Icono.Micro:
                // The microphone and stop shapes use fixed pixel offsets around the centre, so
                // their size does not grow with r.
                g.DrawRectangle(p, cx - 3, cy - m, 6, m + 2);
                g.DrawArc(p, cx - 6, cy - 4, 12, 10, 0, 180);
                g.DrawLine(p, cx, cy + 6, cx, cy + m);
                break;
            case Icono.Stop:
                g.FillRectangle(fondo, cx - 4, cy - 4, 8, 8);
                break;
            case Icono.Enviar:
                g.DrawLine(p, cx, cy + m, cx, cy - m);
                g.DrawLine(p, cx - 5, cy - m + 5, cx, cy - m);
                g.DrawLine(p, cx + 5, cy - m + 5, cx, cy - m);
                break;
            case Icono.Foto:
                g.DrawRectangle(p, cx - m, cy - m + 2, 2 * m, 2 * m - 4);
                g.DrawLines(p, [new PointF(cx - m, cy + 3), new PointF(cx - 2, cy - 2), new PointF(cx + m, cy + 4)]);
                break;
            case Icono.Archivo:
                g.DrawRectangle(p, cx - m + 2, cy - m, 2 * m - 4, 2 * m);
                g.DrawLine(p, cx - 2, cy - 2, cx + 3, cy - 2);
                g.DrawLine(p, cx - 2, cy + 2, cx + 3, cy + 2);
                break;
            case Icono.Menu:
                g.DrawLine(p, cx - m, cy - m * 0.6f, cx + m, cy - m * 0.6f);
                g.DrawLine(p, cx - m, cy, cx + m, cy);
                g.DrawLine(p, cx - m, cy + m * 0.6f, cx + m, cy + m * 0.6f);
                break;
            case Icono.Nueva:
                g.DrawRectangle(p, cx - m, cy - m, 2 * m, 2 * m);
                g.DrawLine(p, cx - m / 2, cy + m / 2, cx + m, cy - m);
                break;
            case Icono.Ok:
                g.DrawLines(p, [new PointF(cx - m, cy), new PointF(cx - m / 3, cy + m * 0.7f), new PointF(cx + m, cy - m * 0.7f)]);
                break;
            case Icono.Ojo:
            case Icono.OjoTachado:
                g.DrawEllipse(p, cx - m, cy - m / 2, 2 * m, m);
                g.FillEllipse(fondo, cx - 2.5f, cy - 2.5f, 5, 5);
                if (icono == Icono.OjoTachado) g.DrawLine(p, cx - m, cy + m * 0.8f, cx + m, cy - m * 0.8f);
                break;
            case Icono.Audio:
                // Draws five vertical bars at 3 px spacing, with heights that peak in the middle.
                // For i = 0 the half-height is 3 × 2.5 = 7.5; for i = ±2 it is 2.5.
                for (int i = -2; i <= 2; i++)
                {
                    float alto = (3 - Math.Abs(i)) * 2.5f;
                    g.DrawLine(p, cx + i * 3, cy - alto, cx + i * 3, cy + alto);
                }
                break;
        }
    }
}
