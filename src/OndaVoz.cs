/*
 * Draws a voice recording as a row of level bars that fills from the right, with an elapsed-time
 * counter on the right side. Anadir smooths each level from the recorder and keeps a bounded
 * history. OnPaint draws that history newest first, moving left, and fills the leftover space with
 * small dots. When Estado is set, a status text with 1 to 4 trailing dots replaces the bars.
 */
namespace Resolutor;

/// <summary>
/// Rastro de onda tipo dictáfono: la voz recorre la burbuja de izquierda a derecha y el
/// tiempo se queda fijo abajo a la derecha. Mientras se habla pintan los últimos niveles.
/// </summary>
internal class OndaVoz : Control
{
    private readonly List<float> _barras = new();
    /// <summary>
    /// Running smoothed level that each new reading moves towards.
    /// </summary>
    private float _suave;

    /// <summary>Cuando está fijado, el texto sustituye a las barras (p. ej. "Transcribiendo").</summary>
    public string? Estado { get; set; }

    /// <summary>
    /// Start time used for the counter. The counter reads from DateTime.Now, so it only changes
    /// when the control is repainted.
    /// </summary>
    public DateTime Inicio { get; set; }

    public OndaVoz()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Tema.Superficie;
    }

    public void Limpiar()
    {
        _barras.Clear();
        _suave = 0;
        Invalidate();
    }

    /// <summary>Añade un nivel (0 a 1) recién leído de la grabadora.</summary>
    public void Anadir(float nivel)
    {
        // The level rises quickly (70% of the gap) and falls more slowly (35%). From 0, a reading
        // of 1 gives 0.7; a following reading of 0 gives 0.7 − 0.245 = 0.455.
        _suave = nivel > _suave ? _suave + (nivel - _suave) * 0.7f : _suave + (nivel - _suave) * 0.35f;
        _barras.Add(_suave);
        // Keeps only the newest 600 levels, which is more than a normally sized control can show.
        if (_barras.Count > 600) _barras.RemoveRange(0, _barras.Count - 600);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Tema.Superficie);

        TimeSpan t = DateTime.Now - Inicio;
        string cuenta = $"{(int)t.TotalMinutes}:{t.Seconds:00}";
        Size tm = TextRenderer.MeasureText(cuenta, Tema.Normal, Size.Empty, TextFormatFlags.NoPadding);

        // The bar area stops 10 px before the width of the time text.
        int areaAncha = Width - tm.Width - 10;
        if (Estado is not null)
        {
            // Gives 1 dot for 0–332 ms, 2 dots for 333–665 ms, 3 dots for 666–998 ms and 4 dots at
            // 999 ms.
            int puntos = DateTime.Now.Millisecond / 333 + 1;
            TextRenderer.DrawText(g, Estado + new string('.', puntos), Tema.Normal,
                new Rectangle(4, 0, Width - 8, Height), Tema.TextoSec, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return;
        }

        int barraAncha = 2, separacion = 1;
        // Each bar takes 3 px (2 px bar, 1 px gap). A 200 px bar area holds (200 − 4) / 3 = 65
        // bars.
        int capacidad = Math.Max(1, (areaAncha - 4) / (barraAncha + separacion));

        int centro = Height / 2;
        using var pluma = new SolidBrush(Tema.Texto);
        using var fondo = new SolidBrush(Tema.Apagado);

        int x = areaAncha - 3;
        for (int i = _barras.Count - 1, n = 0; i >= 0 && n < capacidad; i--, n++, x -= barraAncha + separacion)
        {
            // Bar height scales with the space left after a 5 px margin top and bottom, with a
            // minimum of 2 px. Bars at or below 0.05 use the muted colour.
            float alto = Math.Max(2, _barras[i] * (Height - 10));
            g.FillRectangle(_barras[i] > 0.05f ? pluma : fondo, x, centro - alto / 2, barraAncha, alto);
        }
        // Continues leftwards from where the bars stopped, drawing 2×2 dots so the empty part of
        // the track is still visible.
        for (; x > 2; x -= barraAncha + separacion)
            g.FillRectangle(fondo, x, centro - 1, 2, 2);

        TextRenderer.DrawText(g, cuenta, Tema.Normal, new Point(Width - tm.Width - 4, (Height - tm.Height) / 2), Tema.TextoSec,
            TextFormatFlags.NoPadding);
    }
}
