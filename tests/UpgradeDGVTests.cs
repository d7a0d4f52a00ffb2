/*
 * Tests for the update grid control. Each test builds a shown form holding a grid with three rows,
 * then drives the grid through its public methods. It then reads back cell values, the header
 * check box hosted inside the grid, or the painted pixels. All UI work runs through Ui.Sta,
 * because WinForms controls must be created and used on an STA thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TORREBEX.Update.Tests
{
    public class UpgradeDGVTests
    {
        /// <summary>
        /// Shows a grid with three rows in a form on an STA thread and runs test on it.
        /// </summary>
        private static void WithGrid(Action<UpgradeDGV> test)
        {
            Ui.Sta(() =>
            {
                // The form is shown before rows are added, so the grid has a handle and a size.
                // Without these, GetCellDisplayRectangle and DrawToBitmap in the paint test would
                // have nothing to measure.
                using (var form = new Form { Size = new Size(600, 300) })
                {
                    var grid = new UpgradeDGV { Dock = DockStyle.Fill, ShowCheckBox = true };
                    form.Controls.Add(grid);
                    form.Show();
                    grid.AddData("1", "a.dll", 500);
                    // Only the second row (id "2") gets an explicit state and a progress of 50.
                    // The paint and update tests rely on this row's starting values.
                    grid.AddData("2", "b.dll", 1536, "等待删除", 50);
                    grid.AddData("3", "c.dll", 3145728);
                    // Pumps pending window messages so layout and painting are done before the
                    // test inspects the grid.
                    Application.DoEvents();
                    test(grid);
                }
            });
        }

        private static List<string> Column(UpgradeDGV grid, string column)
        {
            // Returns one string per row, read by column name. Convert.ToString turns a null cell
            // value into an empty string rather than throwing.
            return grid.DGV.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToList();
        }

        private static CheckBox Header(UpgradeDGV grid)
        {
            // Single throws if the grid hosts no check box or more than one. A header check box
            // that is duplicated or missing fails the test here.
            return grid.DGV.Controls.OfType<CheckBox>().Single();
        }

        private static void ClickHeader(UpgradeDGV grid, bool check)
        {
            CheckBox header = Header(grid);
            // Checked is set first, then the protected OnMouseClick is invoked through reflection,
            // as a user's click on the box would raise it.
            header.Checked = check;
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(header, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
        }

        [Fact]
        public void RowsShowSizesStatesAndProgress()
        {
            WithGrid(grid =>
            {
                // LoadData replaces the three rows from WithGrid, since only three rows remain
                // after it and the two AddData calls. The loaded row comes first.
                grid.LoadData(new List<UpgradeDGV.UpgradeFile> { new UpgradeDGV.UpgradeFile("9", "big.dat", 2147483648f, 42.6f) });
                grid.AddData("1", "a.dll", 500);
                grid.AddData("2", "b.dll", 1536, "等待删除");

                // Sizes are scaled by 1024. For example, 2147483648 / 1024³ = 2 gives "2.00G",
                // 1536 / 1024 = 1.5 gives "1.50K", and 500 stays "500B".
                Assert.Equal(new[] { "2.00G", "500B", "1.50K" }, Column(grid, "fSizeColumn"));
                // AddData without a state uses the same default state text as the loaded row.
                Assert.Equal(new[] { "等待下载", "等待下载", "等待删除" }, Column(grid, "fStateColumn"));
                // Progress is shown as a whole number: 42.6 rounds to "43", and rows added without
                // a progress show "0".
                Assert.Equal(new[] { "43", "0", "0" }, Column(grid, "fProgressColumn"));
                Assert.Equal("b.dll", grid.GetFileNameById("2"));
            });
        }

        [Fact]
        public void TheProgressCellPaintsABarWithItsPercent()
        {
            WithGrid(grid =>
            {
                // Row index 1 is the row added with progress 50. The bar should cover its left
                // part but not its right edge.
                Rectangle cell = grid.DGV.GetCellDisplayRectangle(grid.DGV.Columns["fProgressColumn"].Index, 1, false);
                using (var image = new Bitmap(grid.DGV.Width, grid.DGV.Height))
                {
                    grid.DGV.DrawToBitmap(image, new Rectangle(Point.Empty, grid.DGV.Size));
                    Func<int, Color> at = x => image.GetPixel(cell.X + x, cell.Y + cell.Height / 2);
                    // Dark pixels on the middle third of the cell's centre line are taken as the
                    // drawn percent text.
                    var text = Enumerable.Range(cell.Width / 3, cell.Width / 3).Select(at).Where(c => c.R < 100 && c.G < 100);

                    Assert.Equal(Color.FromArgb(88, 168, 250).ToArgb(), at(6).ToArgb());
                    Assert.NotEqual(Color.FromArgb(88, 168, 250).ToArgb(), at(cell.Width - 6).ToArgb());
                    Assert.NotEmpty(text);
                }
            });
        }

        [Fact]
        public void UpdatesFindRowsByIdOrIndexAndSkipValuesOver100()
        {
            WithGrid(grid =>
            {
                // The second call of each pair passes a value over 100 and must be ignored, so row
                // "1" keeps 40.
                grid.UpdateData("1", 40);
                grid.UpdateData("1", 140);
                // The int overload addresses the row by index, so index 2 is the row with id "3".
                grid.UpdateData(2, 70);
                grid.UpdateData(2, 101);
                // Id "2" goes from 50 to 60. Id "3" is given 120, which is skipped, so it keeps
                // the 70 set by index above.
                grid.UpdateData(new List<UpgradeDGV.UpgradeFile> { new UpgradeDGV.UpgradeFile("2", "b.dll", 0, 60), new UpgradeDGV.UpgradeFile("3", "", 0, 120) });
                grid.UpdateData("3", "下载失败");
                grid.UpdateColor("3", Color.Red);

                Assert.Equal(new[] { "40", "60", "70" }, Column(grid, "fProgressColumn"));
                Assert.Equal("下载失败", Column(grid, "fStateColumn")[2]);
                Assert.True(grid.DGV.Rows[2].Cells.Cast<DataGridViewCell>().All(c => c.Style.ForeColor == Color.Red));
            });
        }

        [Fact]
        public void TheHeaderBoxTicksAllRowsAndFollowsTheRowTicks()
        {
            WithGrid(grid =>
            {
                // All rows start ticked, so the header box starts ticked as well.
                Assert.True(Header(grid).Checked);
                grid.DGV["checkColumn", 1].Value = false;
                Assert.False(Header(grid).Checked);
                // GetCheckFiles returns the ids of the ticked rows in row order.
                Assert.Equal(new[] { "1", "3" }, grid.GetCheckFiles());

                ClickHeader(grid, false);
                Assert.Empty(grid.GetCheckFiles());

                ClickHeader(grid, true);
                Assert.Equal(new[] { "1", "2", "3" }, grid.GetCheckFiles());

                // With EnabledCheck off, a header click changes no row: all three stay ticked from
                // the previous click.
                grid.EnabledCheck = false;
                ClickHeader(grid, false);
                Assert.Equal(3, grid.GetCheckFiles().Count);
                Assert.True(grid.DGV.Columns["checkColumn"].ReadOnly);
                Assert.False(Header(grid).Enabled);

                // Hiding the check boxes hides both the column and the header box, and brings back
                // the row headers.
                grid.ShowCheckBox = false;
                Assert.False(grid.DGV.Columns["checkColumn"].Visible);
                Assert.False(Header(grid).Visible);
                Assert.True(grid.DGV.RowHeadersVisible);
            });
        }

        [Fact]
        public void RedRowsSortFirst()
        {
            WithGrid(grid =>
            {
                grid.UpdateColor("2", Color.Red);
                grid.UpdateColor("3", Color.Red);
                // Sorts with the shared comparer instance rather than by a column.
                grid.DGV.Sort(DgvRowComparer.Instance);

                Assert.Equal("1", Column(grid, "fidColumn")[2]);
                // Two red rows compare as equal, so red rows keep no order among themselves from
                // the comparer.
                Assert.Equal(0, DgvRowComparer.Instance.Compare(grid.DGV.Rows[0], grid.DGV.Rows[1]));
            });
        }
    }
}
