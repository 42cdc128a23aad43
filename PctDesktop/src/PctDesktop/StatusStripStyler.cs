/*
 * Gives status strips a flat look and provides a custom progress bar that can sit in a ToolStrip.
 * StatusStripStyler.Apply installs FlatToolStripRenderer, which fills the background white and
 * draws one top border line, and also sets colours, font and scaled padding. ProgressBarControl
 * paints its own rounded track and fill, and moves a segment on a 40 ms timer in Marquee style.
 * ProgressBarHost wraps it as a ToolStrip item and forwards Style, Maximum and Value, repainting
 * or updating the timer on each set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PctDesktop
{
    // Renderer piatto per ToolStrip: sfondo bianco e sottile linea superiore.
    public class FlatToolStripRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(Color.White))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        /// <summary>
        /// Only a top line at y=0 across the full strip width is drawn; the other edges get no
        /// border.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (Pen pen = new Pen(Theme.Border))
            {
                e.Graphics.DrawLine(pen, 0, 0, e.ToolStrip.Width, 0);
            }
        }
    }

    // Formattazione della barra di stato secondo il tema.
    public static class StatusStripStyler
    {
        public static void Apply(StatusStrip statusStrip)
        {
            statusStrip.Renderer = new FlatToolStripRenderer();
            statusStrip.BackColor = Color.White;
            statusStrip.SizingGrip = false;
            statusStrip.Font = Theme.Regular(9.5f);
            statusStrip.ForeColor = Theme.Text;

            float scale = Theme.ScaleFactor(statusStrip);
            // Example: at scale 1.25 the padding is 15, 7, 17, 7 after int truncation.
            statusStrip.Padding = new Padding((int)(12f * scale), (int)(6f * scale), (int)(14f * scale), (int)(6f * scale));
        }
    }

    // Barra di avanzamento: determinata (Value/Maximum) oppure indeterminata (scorrimento).
    public class ProgressBarControl : Control
    {
        /// <summary>
        /// Style, Value and Maximum are plain fields. Setting them directly does not repaint or
        /// start or stop the timer, so call UpdateTimerState or Invalidate afterwards.
        /// </summary>
        public ProgressBarStyle Style = ProgressBarStyle.Continuous;

        /// <summary>
        /// Created stopped; UpdateTimerState enables it only in Marquee style.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer;

        private int marqueeOffset;

        public int Value;

        public int Maximum = 100;

        public ProgressBarControl()
        {
            // UserPaint with double buffering lets OnPaint draw everything without flicker;
            // ResizeRedraw repaints the bar on each resize.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Color.White;
            base.Size = new Size(240, 16);
            timer = new System.Windows.Forms.Timer
            {
                Interval = 40
            };
            timer.Tick += OnTimerTick;
        }

        // Allinea il timer all'andamento corrente (chiamare dopo aver modificato lo stile).
        public void UpdateTimerState()
        {
            timer.Enabled = (Style == ProgressBarStyle.Marquee);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is owned by the control and is released with it.
                timer.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float scale = Theme.ScaleFactor(this);
            float thickness = 8f * scale;
            // The track is 8 × scale thick, centred vertically and inset 1 pixel on each side.
            var track = new RectangleF(1f, (base.Height - thickness) / 2f, base.Width - 2, thickness);
            RectangleF fill;
            using (var trackPath = Theme.RoundedRectangle(track, thickness / 2f))
            {
                using (var brush = new SolidBrush(Color.FromArgb(232, 235, 240)))
                {
                    g.FillPath(brush, trackPath);
                }
            }

            if (Style == ProgressBarStyle.Marquee)
            {
                // Nastrino a scorrimento continuo all'interno della guida.
                float segment = track.Width * 0.3f;
                // marqueeOffset 0–999 moves a segment 30% of the track wide from just off the left
                // end to the right end; Intersect clips it to the track. Example: track width 200,
                // segment 60, offset 500 gives x = 1-60+130 = 71.
                fill = RectangleF.Intersect(new RectangleF(track.X - segment + (track.Width + segment) * marqueeOffset / 1000f, track.Y, segment, thickness), track);
            }
            else
            {
                // Value is capped at Maximum, and a Maximum of zero or less gives no fill.
                // Example: track width 238, Value 25 of 100 gives a width of 59.5.
                fill = new RectangleF(track.X, track.Y, (Maximum > 0) ? (track.Width * Math.Min(Value, Maximum) / Maximum) : 0f, thickness);
            }

            // A fill narrower than one pixel, including the negative width from a negative Value,
            // is not drawn.
            if (fill.Width >= 1f)
            {
                using (var fillPath = Theme.RoundedRectangle(fill, thickness / 2f))
                {
                    using (var brush2 = new SolidBrush(Theme.ProgressFill))
                    {
                        g.FillPath(brush2, fillPath);
                    }
                }
            }
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // Advances 12 of 1000 steps per tick, so one sweep takes about 84 ticks, or roughly
            // 3.3 s at 40 ms.
            marqueeOffset = (marqueeOffset + 12) % 1000;
            Invalidate();
        }
    }

    // Barra di avanzamento per ToolStrip.
    public class ProgressBarHost : ToolStripControlHost
    {
        /// <summary>
        /// Casts the hosted control passed to the base constructor back to ProgressBarControl.
        /// </summary>
        private ProgressBarControl Bar => (ProgressBarControl)base.Control;

        /// <summary>
        /// Hidden keeps the designer from writing these forwarded values into generated code.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ProgressBarStyle Style
        {
            get { return Bar.Style; }
            set
            {
                Bar.Style = value;
                // Starts or stops the marquee timer to match the new style and repaints.
                Bar.UpdateTimerState();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Maximum
        {
            get { return Bar.Maximum; }
            set
            {
                Bar.Maximum = value;
                Bar.Invalidate();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Value
        {
            get { return Bar.Value; }
            set
            {
                Bar.Value = value;
                Bar.Invalidate();
            }
        }

        public ProgressBarHost() : base(new ProgressBarControl())
        {
            // AutoSize is off so the item keeps the fixed 240 × 16 size and these margins.
            AutoSize = false;
            base.Width = 240;
            base.Height = 16;
            Margin = new Padding(10, 4, 10, 4);
        }
    }
}
