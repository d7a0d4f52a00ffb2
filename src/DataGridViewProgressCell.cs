/*
 * A grid cell whose value is an int percent (0 to 100). Instead of an image it paints a bar that
 * fills that share of the cell, with the percent as text on top.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TORREBEX.Update
{
    /// <summary>
    /// DataGridView进度条单元格
    /// </summary>
    public class DataGridViewProgressCell : DataGridViewImageCell
    {
        /// <summary>
        /// This single shared 1x1 bitmap is the formatted value for every cell, so the image-cell
        /// base never tries to turn the int into an Image.
        /// </summary>
        private static readonly Bitmap emptyImage = new Bitmap(1, 1);
        private static readonly Color barColor = Color.FromArgb(88, 168, 250);

        public DataGridViewProgressCell()
        {
            ValueType = typeof(int);
        }

        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle,
            TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            return emptyImage;
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // Non-int values such as null give 0, and values are clamped to the range 0 to 100;
            // for example, 150 gives 100 and -5 gives 0.
            int percent = Math.Max(0, Math.Min(100, value is int ? (int)value : 0));
            // The base draws background, border and selection, but with ContentForeground masked
            // out, so no image is drawn.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText,
                cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);

            // The bar is inset from the cell: 2 pixels left, 3 top, 6 narrower and 7 shorter. A
            // 100x24 cell gives a 94x17 bar.
            Rectangle bar = new Rectangle(cellBounds.X + 2, cellBounds.Y + 3, cellBounds.Width - 6, cellBounds.Height - 7);
            using (var brush = new SolidBrush(barColor))
            {
                // Multiplying before dividing keeps integer precision; at 37 percent the fill is
                // 94*37/100 = 34 pixels.
                graphics.FillRectangle(brush, bar.X, bar.Y, bar.Width * percent / 100, bar.Height);
            }
            // The outline and then the text are drawn after the fill, so both stay visible on top
            // of it.
            graphics.DrawRectangle(Pens.Silver, bar);
            TextRenderer.DrawText(graphics, percent + "%", cellStyle.Font, bar, cellStyle.ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
