/*
 * Gives a DataGridView's data cells only a one-pixel bottom line in GridColor. ApplyBorders turns
 * off every built-in border except the bottom one and registers two CellPainting handlers in
 * order. The first paints the cell, draws the line and marks the cell handled. The second redraws
 * the line on any data cell already marked handled.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace PctDesktop;

/// <summary>Bordi delle celle di una griglia: solo la linea inferiore.</summary>
public static class GridBorderPainter
{
    public static void ApplyBorders(DataGridView dg)
    {
        dg.AdvancedCellBorderStyle.All = DataGridViewAdvancedCellBorderStyle.None;
        dg.AdvancedCellBorderStyle.Bottom = DataGridViewAdvancedCellBorderStyle.Single;
        dg.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Handled) return;
            // Border and focus parts are left out, so no other edge and no focus rectangle
            // appears.
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~(DataGridViewPaintParts.Border | DataGridViewPaintParts.Focus));
            DrawBottomBorder(dg, e);
        };
        AddHandledBorder(dg, DrawBottomBorder);
    }

    private static void DrawBottomBorder(DataGridView grid, DataGridViewCellPaintingEventArgs e)
    {
        using Pen penna = new(grid.GridColor);
        // CellBounds.Bottom is exclusive, so a cell at y 0 with height 22 gets its line at y 21.
        e.Graphics.DrawLine(penna, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
        e.Handled = true;
    }

    private static void AddHandledBorder(this DataGridView grid, Action<DataGridView, DataGridViewCellPaintingEventArgs> disegno) =>
        grid.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || !e.Handled) return;
            using Pen penna = new(grid.GridColor);
            e.Graphics.DrawLine(penna, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
        };
}
