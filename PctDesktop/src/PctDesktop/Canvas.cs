using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PctDesktop;

/// <summary>
/// Bottom bar: content flow filling the space, actions flow on the right, hairline divider on top.
/// </summary>
public sealed class HeaderPanel : Panel
{
    /// <summary>
    /// These are exposed so callers add their own controls. The panel never clears them.
    /// </summary>
    public readonly FlowLayoutPanel ContentFlow;
    public readonly FlowLayoutPanel ActionFlow;

    public HeaderPanel()
    {
        ContentFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            WrapContents = false,
            BackColor = Color.White,
        };
        ActionFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false,
            BackColor = Color.White,
        };
        Dock = DockStyle.Bottom;
        BackColor = Color.White;
        Height = 64; // unscaled design; scaled in OnHandleCreated once the monitor DPI is known
        DoubleBuffered = true;
        // The Fill flow is added before the right-docked one. WinForms docks from the end of the
        // collection, so the action flow claims its width first and the content flow takes what
        // remains.
        Controls.Add(ContentFlow);
        Controls.Add(ActionFlow);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // height and spacing follow the monitor DPI
        Height = Theme.Scale(this, 64f); // unscaled design
        // The bottom padding is 0, so the flows reach the bottom edge. Only the top and sides are
        // inset.
        Padding = new Padding(Theme.Scale(this, 16f), Theme.Scale(this, 13f), Theme.Scale(this, 16f), 0); // unscaled design
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The base paint runs first so the divider is drawn over the background.
        base.OnPaint(e);
        // hairline top divider
        using var p = new Pen(Theme.Border);
        e.Graphics.DrawLine(p, 0, 0, Width, 0);
    }
}

/// <summary>
/// Stile della griglia documenti: pill d'esito, pallini di controllo e firma, stato vuoto.
/// </summary>
public static class DocumentGridStyler
{
    // colori della pill d'esito: riempimento, bordo, testo
    private static (Color, Color, Color) ColoriEsito(string ruolo)
    {
        // Matching is an exact comparison against the localized texts. Any other value, including
        // a differently spelled one, falls back to the neutral colours at the end.
        if (ruolo == Localization.Texts.Dv())
        {
            return (
                Color.FromArgb(228, 234, 246), Color.FromArgb(188, 201, 228),
                Theme.AccentDeep);
        }

        if (ruolo == Localization.Texts.Ed())
        {
            return (
                Color.FromArgb(251, 243, 219), Color.FromArgb(236, 214, 150),
                Color.FromArgb(133, 100, 10));
        }

        if (ruolo == Localization.Texts.hM() || ruolo == Localization.Texts.Jc())
        {
            return (Theme.SuccessBackground, Theme.SuccessBorder, Theme.Success);
        }

        return (Color.FromArgb(242, 244, 247), Theme.Border, Color.FromArgb(75, 85, 99));
    }

    /// <summary>
    /// A single static font is shared by every grid and cell this class styles.
    /// </summary>
    private static readonly Font pillFont = Theme.Semibold(8.5f); // unscaled design

    /// <summary>Personalizza il rendering della griglia: pill colorate per l'esito, pallino colorato per controllo e firma,
    /// riquadro con icona e messaggio quando la griglia non ha righe.</summary>
    public static void StyleGrid(DataGridView grid, string badgeColumn, string colControllo, string colFirma, string emptyMessage)
    {
        // RowTemplate affects only rows created after this call, so style the grid before filling
        // it.
        grid.RowTemplate.Height = Theme.Scale(grid, 36f); // lascia respirare la pill

        // Each call attaches new handlers. Calling StyleGrid twice on one grid paints every cell
        // twice.
        grid.CellPainting += (_, e) =>
        {
            // Header cells have index -1 and keep the default painting.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Graphics is null)
            {
                return;
            }

            string colonna = grid.Columns[e.ColumnIndex].Name;
            float scale = Theme.ScaleFactor(grid);
            string txt = Convert.ToString(e.Value) ?? Localization.Texts.EmptyValue();

            // colonna esito: pill arrotondata a colori (riempimento + bordo), testo centrato dentro.
            if (colonna == badgeColumn && txt.Length > 0)
            {
                bool sel = (e.State & DataGridViewElementStates.Selected) != 0;
                // The background is painted with the selection state so selected rows keep their
                // highlight. e.Handled then suppresses the default content.
                e.PaintBackground(e.CellBounds, sel);

                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var (riempimento, bordo, testo) = ColoriEsito(txt);

                // altezza pill 22 (scalata), larghezza = testo + margine
                float h = 22f * scale;
                var sz = TextRenderer.MeasureText(txt, pillFont);
                // A 60 px text at scale 1 gives 74. In a 70 px cell this is capped at 58, leaving
                // a 4 px right margin after the 8 px left offset.
                float w = Math.Min(e.CellBounds.Width - (12f * scale), sz.Width + (14f * scale));
                var pill = new RectangleF(e.CellBounds.X + (8f * scale), e.CellBounds.Y + ((e.CellBounds.Height - h) / 2f), w, h);
                using (var path = Theme.RoundedRectangle(pill, 11f * scale))
                {
                    using (var sfondo = new SolidBrush(riempimento))
                    {
                        g.FillPath(sfondo, path);
                    }

                    using var bordoP = new Pen(bordo);
                    g.DrawPath(bordoP, path);
                }

                TextRenderer.DrawText(g, txt, pillFont, Rectangle.Round(pill), testo, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                e.Handled = true;
                return;
            }

            // controllo / firma: pallino colorato + testo
            if ((colonna == colControllo || colonna == colFirma) && txt.Length > 0)
            {
                // The control column matches one exact text. The signature column counts as signed
                // unless the text contains the other one.
                bool firmata = colonna == colControllo ? (txt == Localization.Texts.ef()) : !txt.Contains(Localization.Texts.iG());
                var dotColor = colonna == colControllo ? (firmata ? Theme.Success : Theme.Alert) : (firmata ? Theme.Success : Theme.Error);
                // This override runs after the colour choice, so it wins for that exact value.
                if (colonna == colFirma && txt == Localization.Texts.ec())
                {
                    dotColor = Theme.NeutralDot; // nessun destinatario
                }

                bool sel = (e.State & DataGridViewElementStates.Selected) != 0;
                e.PaintBackground(e.CellBounds, sel);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float r = 8f * scale; // unscaled design
                using (var dot = new SolidBrush(dotColor))
                {
                    g.FillEllipse(dot, e.CellBounds.X + (10f * scale), e.CellBounds.Y + ((e.CellBounds.Height - r) / 2f), r, r);
                }

                // The dot spans 10 to 18 px, so the text starts at 24. Text shares the dot colour
                // except for the no-recipient colour.
                TextRenderer.DrawText(g, txt, grid.Font, new Rectangle(e.CellBounds.X + (int)(24f * scale), e.CellBounds.Y, e.CellBounds.Width - (int)(28f * scale), e.CellBounds.Height), dotColor == Theme.NeutralDot ? Theme.Muted : dotColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                e.Handled = true;
            }
        };

        // stato vuoto: senza righe disegna un riquadro tratteggiato con icona e messaggio
        grid.Paint += (_, e) =>
        {
            // Rows.Count includes the new-row placeholder. With AllowUserToAddRows on, the empty
            // box never shows.
            if (grid.Rows.Count > 0)
            {
                return;
            }

            float scale = Theme.ScaleFactor(grid);
            int top = grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0;
            // Take a 400×200 client with a 30 px header at scale 1. The box is then 376×146
            // starting at (12, 42).
            var panel = new RectangleF(12f * scale, top + (12f * scale), grid.ClientSize.Width - (24f * scale), grid.ClientSize.Height - top - (24f * scale));
            // These limits are raw pixels and are not scaled.
            if (panel.Height < 30 || panel.Width < 60)
            {
                return;
            }

            // riquadro tratteggiato con angoli arrotondati
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Theme.RoundedRectangle(panel, 8f * scale))
            {
                using (var border = new Pen(Color.FromArgb(190, 200, 215), 1.5f * scale) { DashStyle = DashStyle.Dash })
                {
                    using (var bg = new SolidBrush(Color.FromArgb(249, 250, 252)))
                    {
                        e.Graphics.FillPath(bg, path);
                    }

                    e.Graphics.DrawPath(border, path);
                }
            }

            float icona = 30f * scale; // icon unscaled design
            // The icon ends 6 px above the middle and the message starts 2 px below it.
            float baseline = panel.Y + (panel.Height / 2f);
            // icona documento sopra la metà
            IconFactory.Draw(e.Graphics, PttStile.Glifo.Documenti, new RectangleF(panel.X + ((panel.Width - icona) / 2f), baseline - icona - (6f * scale), icona, icona), Theme.Info);
            // messaggio sotto la metà
            using (var f2 = Theme.Regular(10f))
            {
                TextRenderer.DrawText(e.Graphics, emptyMessage, f2, new Rectangle((int)panel.X, (int)(baseline + (2f * scale)), (int)panel.Width, (int)((panel.Height / 2f) - (4f * scale))), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
        };

        // il riquadro vuoto dipende dalle dimensioni: ridisegna quando la griglia cambia misura o perde righe
        grid.Resize += (_, _) =>
        {
            if (grid.Rows.Count == 0)
            {
                grid.Invalidate();
            }
        };
        // This invalidates on every removal, since any removal may leave the grid empty.
        grid.RowsRemoved += (_, _) => grid.Invalidate();
    }
}
