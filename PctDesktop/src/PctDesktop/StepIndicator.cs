/*
 * Paints a read-only row of step circles with labels, rebuilt on every paint from a list that the
 * caller replaces through SetSteps. Skipped steps are filtered out at paint time, so the rest
 * share the width evenly and are numbered by visible position. Each visible step gets a
 * state-coloured circle holding a number or symbol, a label to its right and, except the last, a
 * connector that starts after the measured label. Height is set in design units first and rescaled
 * to the monitor DPI once the handle exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PctDesk.Ui;

namespace PctDesktop;

/// <summary>
/// Indicatore del flusso a passi: mostra ogni passo con il suo stato (fatto, in corso, errore, da fare)
/// e un connettore verso il passo successivo; i passi saltati sono esclusi dalla riga. In sola lettura.
/// </summary>
public sealed class StepIndicator : Control
{
    /// <summary>
    /// Keeps steps in the caller's order, skipped ones included; only OnPaint filters them out.
    /// </summary>
    private readonly List<(string Etichetta, StatoPasso Stato)> elencoPassi = new();

    public StepIndicator()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
        Dock = DockStyle.Top;
        Height = 56; // unscaled design; scaled in OnHandleCreated once the monitor DPI is known
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Height = Theme.Scale(this, 56f); // unscaled design
    }

    /// <summary>
    /// Replaces the whole list rather than appending. Calling it with no arguments leaves only the
    /// separator line. Invalidate is needed because nothing else repaints when the list changes.
    /// </summary>
    public void SetSteps(params (string Etichetta, StatoPasso Stato)[] passi)
    {
        elencoPassi.Clear();
        elencoPassi.AddRange(passi);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float scale = Theme.ScaleFactor(this);
        // separatore sotto l'indicatore
        using (var sep = new Pen(Theme.Border))
        {
            g.DrawLine(sep, 0, Height - 1, Width, Height - 1);
        }

        // Skipped steps are dropped before numbering, so with A, B (skipped), C the circle for C
        // shows 2, not 3.
        var visibili = elencoPassi.Where(static p => p.Stato != StatoPasso.Saltato).ToList();
        if (visibili.Count == 0)
        {
            return;
        }

        float pad = 24f * scale; // unscaled design
        // Each visible step gets an equal slot. For example, a width of 624 at scale 1 with 3
        // steps gives (624 - 48) / 3 = 192 per slot.
        float passo = (Width - (2f * pad)) / visibili.Count;
        float diametro = 26f * scale; // unscaled design
        float yCentro = (Height - diametro) / 2f;

        for (int i = 0; i < visibili.Count; i++)
        {
            var (etichetta, stato) = visibili[i];
            float x = pad + (i * passo);

            // connettore verso il passo successivo (non dopo l'ultimo)
            if (i < visibili.Count - 1)
            {
                // The connector turns green only when the step it leaves is done.
                using var linea = new Pen(stato == StatoPasso.Fatto ? Theme.SuccessBorder : Theme.Border, 2f * scale);
                float xInizio = x + diametro + (8f * scale);
                float xFine = x + passo - (8f * scale);
                // The start point is pushed past the label plus 12, but capped at slot minus
                // diameter minus 30, so at least 14 units of line remain. With a slot of 192, a
                // diameter of 26 and a label 60 wide, the line runs from x+106 to x+184.
                g.DrawLine(linea, xInizio + Math.Min(passo - diametro - (30f * scale), MisuraEtichetta(g, etichetta, stato) + (12f * scale)), yCentro + (diametro / 2f), xFine, yCentro + (diametro / 2f));
            }

            var rect = new RectangleF(x, yCentro, diametro, diametro);
            var (riempimento, bordo, testo) = stato switch
            {
                StatoPasso.Fatto => (Theme.Success, Theme.Success, Color.White),
                StatoPasso.Attivo => (Theme.AccentDeep, Theme.AccentDeep, Color.White),
                StatoPasso.Errore => (Theme.Alert, Theme.Alert, Color.White),
                _ => (Color.White, Theme.Border, Theme.Muted),
            };
            using (var riempimentoPennello = new SolidBrush(riempimento))
            {
                g.FillEllipse(riempimentoPennello, rect);
            }
            using (var bordoPenna = new Pen(bordo, 1.5f * scale))
            {
                g.DrawEllipse(bordoPenna, rect);
            }

            // contenuto del cerchio: simbolo per fatto ed errore, altrimenti il numero del passo
            using (var fontNumero = Theme.Regular(9f, System.Drawing.FontStyle.Bold))
            {
                // Done and error steps show a localized symbol; all other states show the visible
                // position.
                string? contenuto = stato switch
                {
                    StatoPasso.Fatto => Localization.Texts.Jb(),
                    StatoPasso.Errore => Localization.Texts.JB(),
                    _ => (i + 1).ToString(),
                };
                TextRenderer.DrawText(g, contenuto, fontNumero, Rectangle.Round(rect), testo, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // Active and error labels are semibold; the label rectangle is narrower than the slot,
            // so long labels end in an ellipsis.
            using (var fontEtichetta = (stato == StatoPasso.Attivo || stato == StatoPasso.Errore) ? Theme.Semibold(9.5f) : Theme.Regular(9.5f))
            {
                TextRenderer.DrawText(
                    g,
                    etichetta,
                    fontEtichetta,
                    new Rectangle((int)(x + diametro + (8f * scale)), 0, (int)(passo - diametro - (14f * scale)), Height),
                    stato == StatoPasso.Errore ? Theme.Alert : (stato == StatoPasso.DaFare ? Theme.Muted : Theme.AccentDeep),
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            }
        }
    }

    /// <summary>
    /// Applies the same font rule as the label drawing so the connector starts after the text
    /// actually drawn; builds and disposes a font on each call.
    /// </summary>
    private float MisuraEtichetta(Graphics g, string etichetta, StatoPasso stato)
    {
        using var fontUsato = (stato == StatoPasso.Attivo || stato == StatoPasso.Errore) ? Theme.Semibold(9.5f) : Theme.Regular(9.5f);
        var misura = TextRenderer.MeasureText(g, etichetta, fontUsato);
        return misura.Width;
    }
}
