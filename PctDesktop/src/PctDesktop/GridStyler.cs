/*
 * Styles WinForms DataGridView controls and adds hand-drawn cells. StyleGrid sets colours, fonts
 * and heights, and paints a flat header. AutoSizeColumns shares spare width among weighted columns
 * on each resize. The Add methods each attach a CellPainting handler that picks cells by column
 * Name, draws boxes, icons, badges or dots, and then sets Handled so default painting is skipped;
 * some also attach mouse handlers. PaintBadge and PaintDot are shared drawers used by
 * AddBadgeColumn. Sizes are multiplied by Theme.ScaleFactor of the grid. Handlers are only ever
 * added, so calling an Add method twice on one grid stacks two handlers.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;
using PttStile;

namespace PctDesktop
{
    // Formattazione uniforme dei DataGridView.
    public static class GridStyler
    {
        /// <summary>
        /// Created lazily on the first FontBadge read, then shared by every grid and call for the
        /// life of the process.
        /// </summary>
        private static Font? badgeFont;

        private static Font FontBadge { get { return badgeFont ?? (badgeFont = Theme.Regular(8.5f)); } }

        public static void StyleGrid(DataGridView grid)
        {
            // Read once here for the fixed sizes; the header painter reads it again from the
            // sender on each paint.
            float scale = Theme.ScaleFactor(grid);
            grid.BorderStyle = BorderStyle.None;
            grid.BackgroundColor = Color.White;
            grid.EnableHeadersVisualStyles = false;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = Theme.Border;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // Example: at scale 1.5 the header is 60 pixels tall and, below, rows are 51 (34 ×
            // 1.5).
            grid.ColumnHeadersHeight = (int)(40f * scale);

            var headerStyle = grid.ColumnHeadersDefaultCellStyle;
            headerStyle.BackColor = Color.White;
            headerStyle.ForeColor = Theme.Text;
            headerStyle.SelectionBackColor = Color.White;
            headerStyle.SelectionForeColor = Theme.Text;
            headerStyle.Font = Theme.Semibold(9.5f);
            // The 8 × scale left padding matches the 8 × scale text offset the header painter
            // uses.
            headerStyle.Padding = new Padding((int)(8f * scale), 0, 0, 0);
            headerStyle.WrapMode = DataGridViewTriState.False;

            var cellStyle = grid.DefaultCellStyle;
            cellStyle.Font = Theme.Regular(9.5f);
            cellStyle.ForeColor = Theme.Text;
            cellStyle.BackColor = Color.White;
            cellStyle.SelectionBackColor = Theme.SelectionBackground;
            cellStyle.SelectionForeColor = Theme.Text;
            cellStyle.Padding = new Padding((int)(8f * scale), 0, (int)(4f * scale), 0);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Theme.AlternateRow;
            grid.RowTemplate.Height = (int)(34f * scale);
            grid.RowHeadersVisible = false;
            grid.AllowUserToResizeRows = false;

            // Only header cells (RowIndex -1) of real columns (ColumnIndex >= 0) are handled;
            // every other cell falls through to the other handlers and default painting.
            grid.CellPainting += delegate (object? sender, DataGridViewCellPaintingEventArgs e)
            {
                if (e.RowIndex != -1 || e.ColumnIndex < 0)
                {
                    return;
                }

                var view = (DataGridView)sender!;
                float cellScale = Theme.ScaleFactor(view);
                // Passing false means a header cell never shows the selection colour.
                e.PaintBackground(e.CellBounds, false);
                var column = view.Columns[e.ColumnIndex];
                var bounds = e.CellBounds;
                // Text starts 8 × scale in from the left edge; the width is kept at least 1 so a
                // very narrow column never gives an empty or negative rectangle.
                var textBounds = new Rectangle(bounds.X + (int)(8f * cellScale), bounds.Y, Math.Max(1, bounds.Width - (int)(8f * cellScale)), bounds.Height);
                string header = column.HeaderText ?? Localization.Texts.EmptyValue();
                TextRenderer.DrawText(e.Graphics!, header, e.CellStyle!.Font, textBounds, Theme.Text,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                // Arrows appear on any sortable column with text, whatever its current sort
                // direction. They are placed after the measured full text width, not after the
                // ellipsized text.
                if (column.SortMode != DataGridViewColumnSortMode.NotSortable && header.Length > 0)
                {
                    int textWidth = TextRenderer.MeasureText(header, e.CellStyle.Font).Width;
                    float arrowX = textBounds.X + textWidth + 2f * cellScale;
                    float centerY = bounds.Y + bounds.Height / 2f;
                    // Arrows are drawn only if their 7 × scale width plus a 2 × scale margin fits.
                    // Example at scale 1: text at x=108 measuring 60 gives arrowX 170, so the
                    // cell's right edge must be past 179.
                    if (arrowX + 9f * cellScale < bounds.Right)
                    {
                        e.Graphics!.SmoothingMode = SmoothingMode.AntiAlias;
                        using (var arrowBrush = new SolidBrush(Color.FromArgb(168, 175, 186)))
                        {
                            // Two triangles 7 × scale wide and 4 × scale tall, one pointing up
                            // above the centre line and one pointing down below it, with a 3 ×
                            // scale gap between them.
                            PointF[] upArrow = { new(arrowX, centerY - 1.5f * cellScale), new(arrowX + 7f * cellScale, centerY - 1.5f * cellScale), new(arrowX + 3.5f * cellScale, centerY - 5.5f * cellScale) };
                            PointF[] downArrow = { new(arrowX, centerY + 1.5f * cellScale), new(arrowX + 7f * cellScale, centerY + 1.5f * cellScale), new(arrowX + 3.5f * cellScale, centerY + 5.5f * cellScale) };
                            e.Graphics.FillPolygon(arrowBrush, upArrow);
                            e.Graphics.FillPolygon(arrowBrush, downArrow);
                        }
                    }
                }

                using (var linePen = new Pen(Theme.Border))
                {
                    // Drawn at Bottom - 1 to stay inside the cell; with header borders set to
                    // None, this line is the only header separator.
                    e.Graphics!.DrawLine(linePen, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
                }

                // Without this, default header painting would draw over the custom text and
                // arrows.
                e.Handled = true;
            };
            try
            {
                // Sets a non-public DataGridView instance property, named by
                // Localization.Texts.bV(), to true through reflection. If the lookup returns null
                // or the set throws, the exception is caught and the grid keeps its default.
                typeof(DataGridView).GetProperty(Localization.Texts.bV(),
                    BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(grid, true, null);
            }
            catch
            {
            }
        }

        // incidenze = pesi di larghezza per colonna; le colonne senza peso mantengono la propria larghezza.
        public static void AutoSizeColumns(DataGridView grid, params float[] weights)
        {
            // Auto-size is turned off so the widths set by the handler are not recalculated by the
            // grid. Weights match columns by index. Example: client width 800, one visible
            // unweighted 100-pixel column, weights 2 and 1, no scroll bar: available = 800-100-0-2
            // = 698, giving widths 465 and 232.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Stops the handler from running again while it is setting widths, since width changes
            // can raise the events it listens to.
            bool isAdjusting = false;
            EventHandler resizeColumns = delegate
            {
                // A zero-width client area, such as a grid not yet laid out, is skipped.
                if (isAdjusting || grid.ClientSize.Width <= 0)
                {
                    return;
                }

                isAdjusting = true;
                try
                {
                    int fixedWidth = 0;
                    float totalWeight = 0f;
                    for (int i = 0; i < grid.Columns.Count; i++)
                    {
                        if (grid.Columns[i].Visible)
                        {
                            if (i < weights.Length && weights[i] > 0f)
                            {
                                totalWeight += weights[i];
                            }
                            else
                            {
                                fixedWidth += grid.Columns[i].Width;
                            }
                        }
                    }

                    // With no positive weight on a visible column there is nothing to share, and
                    // this also keeps the division below from dividing by zero.
                    if (totalWeight <= 0f)
                    {
                        return;
                    }

                    int scrollBarWidth = 0;
                    foreach (Control item in grid.Controls)
                    {
                        if (item is VScrollBar && item.Visible)
                        {
                            scrollBarWidth = item.Width;
                        }
                    }

                    // Never less than 50, even when fixed columns and the scroll bar take up the
                    // whole client width.
                    int available = Math.Max(50, grid.ClientSize.Width - fixedWidth - scrollBarWidth - 2);
                    for (int j = 0; j < grid.Columns.Count && j < weights.Length; j++)
                    {
                        if (grid.Columns[j].Visible && weights[j] > 0f)
                        {
                            // Each weighted column gets at least 20 pixels; the int cast
                            // truncates, so up to a pixel per column can go unused.
                            grid.Columns[j].Width = Math.Max(20, (int)(available * weights[j] / totalWeight));
                        }
                    }
                }
                finally
                {
                    isAdjusting = false;
                }
            };
            grid.SizeChanged += resizeColumns;
            grid.VisibleChanged += resizeColumns;
            // Only vertical scroll bars already in grid.Controls at this moment get the handler.
            foreach (Control item2 in grid.Controls)
            {
                if (item2 is VScrollBar)
                {
                    item2.VisibleChanged += resizeColumns;
                }
            }

            // Sizes the columns at once instead of waiting for the first resize.
            resizeColumns(null, EventArgs.Empty);
        }

        public static void AddIconCell(DataGridView grid, string columnName, Glifo glyph, string text)
        {
            // The predicate and alternate text are null, so the cell always shows the normal text
            // and the solid style.
            AddActionCell(grid, columnName, glyph, text, null, null);
        }

        // Cella d'azione: riquadro con icona e testo; se la condizione vale per la riga, mostra il testo alternativo tratteggiato.
        public static void AddActionCell(DataGridView grid, string columnName, Glifo glyph, string text, string? alternateText, Func<int, bool>? isActive)
        {
            grid.CellPainting += delegate (object? sender, DataGridViewCellPaintingEventArgs e)
            {
                // Header cells and other columns are skipped; the column is found by Name, not by
                // index.
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != columnName)
                {
                    return;
                }

                // The alternate state needs both alternateText and the predicate; the predicate
                // gets the row index.
                bool active = isActive != null && alternateText != null && isActive(e.RowIndex);
                string label = active ? alternateText! : text;
                bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
                e.PaintBackground(e.CellBounds, selected);
                float scale = Theme.ScaleFactor(grid);
                var g = e.Graphics!;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The box width comes from the wider of the two texts, so it stays the same when a
                // row changes state. Example at scale 1: text 60 wide gives 94, capped to 72 in an
                // 80-pixel cell.
                int textWidth = Math.Max(TextRenderer.MeasureText(text, FontBadge).Width,
                                         alternateText != null ? TextRenderer.MeasureText(alternateText, FontBadge).Width : 0);
                float boxWidth = Math.Min(e.CellBounds.Width - 8f * scale, textWidth + 34f * scale);
                float boxHeight = 24f * scale;
                var box = new RectangleF(e.CellBounds.X + (e.CellBounds.Width - boxWidth) / 2f,
                                         e.CellBounds.Y + (e.CellBounds.Height - boxHeight) / 2f, boxWidth, boxHeight);
                using (var path = Theme.RoundedRectangle(box, 5f * scale))
                {
                    using (var fill = new SolidBrush(active ? Theme.PageBackground : Color.White))
                    {
                        g.FillPath(fill, path);
                    }
                    using (var stroke = new Pen(Theme.Border))
                    {
                        if (active) stroke.DashStyle = DashStyle.Dash;
                        g.DrawPath(stroke, path);
                    }
                }
                // The 15 × scale icon sits 7 × scale inside the box. The label starts at 26 ×
                // scale and is 28 × scale narrower than the box, with a width of at least 1.
                IconFactory.Draw(g, glyph, new RectangleF(box.X + 7f * scale, box.Y + (boxHeight - 15f * scale) / 2f, 15f * scale, 15f * scale),
                    active ? Theme.Muted : Theme.AccentDeep);
                TextRenderer.DrawText(g, label, FontBadge,
                    new Rectangle((int)(box.X + 26f * scale), (int)box.Y, Math.Max(1, (int)(box.Width - 28f * scale)),
                                  (int)boxHeight),
                    active ? Theme.Muted : Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                e.Handled = true;
            };
            grid.CellMouseEnter += delegate (object? sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == columnName)
                {
                    grid.Cursor = Cursors.Hand;
                }
            };
            // RowIndex is not checked here, so leaving this column's header cell also resets the
            // cursor.
            grid.CellMouseLeave += delegate (object? sender, DataGridViewCellEventArgs e)
            {
                if (e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == columnName)
                {
                    grid.Cursor = Cursors.Default;
                }
            };
        }

        // Colonna di stato: icona di lettura per le righe con il valore indicato.
        public static void AddStatusIconCell(DataGridView grid, string columnName)
        {
            // Every data cell in the column gets its background and no default text. A centred 18
            // × scale Letto glyph is drawn only when the value's string form equals
            // Localization.Texts.jO(); a null value converts to an empty string.
            grid.CellPainting += delegate (object? sender, DataGridViewCellPaintingEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }

                if (grid.Columns[e.ColumnIndex].Name != columnName)
                {
                    return;
                }

                bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
                e.PaintBackground(e.CellBounds, selected);
                if (Convert.ToString(e.Value) == Localization.Texts.jO())
                {
                    float scale = Theme.ScaleFactor(grid);
                    float size = 18f * scale;
                    IconFactory.Draw(e.Graphics!, Glifo.Letto,
                        new RectangleF(e.CellBounds.X + (e.CellBounds.Width - size) / 2f,
                            e.CellBounds.Y + (e.CellBounds.Height - size) / 2f, size, size), Theme.Success);
                }

                e.Handled = true;
            };
        }

        /// <summary>
        /// Draws a rounded pill 22 × scale tall, 8 × scale from the cell's left edge, as wide as
        /// the text plus 12 × scale. It uses error colours when highlighted and success colours
        /// otherwise. Null or empty text leaves only the background. In both cases Handled is set,
        /// so the default value text is never drawn.
        /// </summary>
        public static void PaintBadge(DataGridViewCellPaintingEventArgs e, string? text, bool highlighted, float scale)
        {
            bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
            e.PaintBackground(e.CellBounds, selected);
            if (!string.IsNullOrEmpty(text))
            {
                var g = e.Graphics!;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Size textSize = TextRenderer.MeasureText(text, FontBadge);
                float height = 22f * scale;
                float width = textSize.Width + 12f * scale;
                var box = new RectangleF(e.CellBounds.X + 8f * scale, e.CellBounds.Y + (e.CellBounds.Height - height) / 2f, width, height);
                using (var path = Theme.RoundedRectangle(box, 5f * scale))
                {
                    using (var fill = new SolidBrush(highlighted ? Theme.ErrorBackground : Theme.SuccessBackground))
                    {
                        g.FillPath(fill, path);
                    }
                    using (var border = new Pen(highlighted ? Theme.ErrorBorder : Theme.SuccessBorder))
                    {
                        g.DrawPath(border, path);
                    }
                }
                TextRenderer.DrawText(g, text, FontBadge, Rectangle.Round(box), highlighted ? Theme.Error : Theme.Success,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPrefix);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Unlike PaintBadge, this first paints the whole cell with its default content, then adds
        /// a 9 × scale dot whose left edge is 18 × scale from the cell's right edge.
        /// </summary>
        public static void PaintDot(DataGridViewCellPaintingEventArgs e, Color color, float scale)
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);
            e.Graphics!.SmoothingMode = SmoothingMode.AntiAlias;
            float size = 9f * scale;
            using (var brush = new SolidBrush(color))
            {
                e.Graphics.FillEllipse(brush, e.CellBounds.Right - 18f * scale,
                    e.CellBounds.Y + (e.CellBounds.Height - size) / 2f, size, size);
            }
            e.Handled = true;
        }

        // Colonna con badge: il colore segue il valore booleano della colonna dati indicata; la colonna alternativa mostra un punto.
        public static void AddBadgeColumn(DataGridView grid, string columnName, string alternateColumnName, string flagColumn)
        {
            grid.CellPainting += delegate (object? sender, DataGridViewCellPaintingEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }

                string name = grid.Columns[e.ColumnIndex].Name;
                if (name != columnName && name != alternateColumnName)
                {
                    return;
                }

                // The flag is read from the bound DataRowView. A row that is not bound to a
                // DataRowView, or a flag value that is not a bool (for example DBNull), counts as
                // not flagged.
                var row = grid.Rows[e.RowIndex].DataBoundItem as DataRowView;
                bool flagged = row != null && row[flagColumn] is bool flag && flag;
                float scale = Theme.ScaleFactor(grid);
                if (name == columnName)
                {
                    PaintBadge(e, Convert.ToString(e.Value), flagged, scale);
                    return;
                }

                // When the flag is false, Handled stays false, so the alternate column keeps its
                // default painting.
                if (flagged)
                {
                    PaintDot(e, Theme.UnreadDot, scale);
                }
            };
        }

        // Colonna "Nuovo" con punto colorato e colonna file con icona di download cliccabile.
        public static void AddGlyphColumn(DataGridView grid, string columnName, string glyphColumn)
        {
            grid.CellPainting += delegate (object? sender, DataGridViewCellPaintingEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }

                string name = grid.Columns[e.ColumnIndex].Name;
                float scale = Theme.ScaleFactor(grid);
                if (name == columnName)
                {
                    bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
                    e.PaintBackground(e.CellBounds, selected);
                    // Shows a centred 9 × scale dot only when the value's string form equals
                    // Localization.Texts.ki(); every other value leaves an empty cell.
                    if (Convert.ToString(e.Value) == Localization.Texts.ki())
                    {
                        e.Graphics!.SmoothingMode = SmoothingMode.AntiAlias;
                        float size = 9f * scale;
                        using (var brush = new SolidBrush(Theme.UnreadDot))
                        {
                            e.Graphics.FillEllipse(brush, e.CellBounds.X + (e.CellBounds.Width - size) / 2f,
                                e.CellBounds.Y + (e.CellBounds.Height - size) / 2f, size, size);
                        }
                    }

                    e.Handled = true;
                    return;
                }

                if (name == glyphColumn)
                {
                    bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
                    e.PaintBackground(e.CellBounds, selected);
                    // Any non-empty value shows the Scarica icon; null or empty values show
                    // nothing.
                    if (!string.IsNullOrEmpty(Convert.ToString(e.Value)))
                    {
                        float iconSize = 18f * scale;
                        IconFactory.Draw(e.Graphics!, Glifo.Scarica,
                            new RectangleF(e.CellBounds.X + (e.CellBounds.Width - iconSize) / 2f,
                                e.CellBounds.Y + (e.CellBounds.Height - iconSize) / 2f, iconSize, iconSize), Theme.Link);
                    }

                    e.Handled = true;
                }
            };
            grid.CellMouseEnter += delegate (object? sender, DataGridViewCellEventArgs e)
            {
                // Runs on every cell entered, in any column, and sets Default unless the cell is a
                // non-empty cell of glyphColumn.
                grid.Cursor = e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == glyphColumn
                            && !string.IsNullOrEmpty(Convert.ToString(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value))
                    ? Cursors.Hand : Cursors.Default;
            };
        }
    }
}
