/*
 * An image column whose new cells are cloned from a DataGridViewProgressCell template.
 */
using System.Windows.Forms;

namespace TORREBEX.Update
{
    /// <summary>
    /// DataGridView进度条实现
    /// </summary>
    public class DataGridViewProgressColumn : DataGridViewImageColumn
    {
        public DataGridViewProgressColumn()
        {
            CellTemplate = new DataGridViewProgressCell();
        }
    }
}
