/*
 * Shows a list of update files, one row each, in a grid with tick, ID, name, size, progress and
 * state columns, and keeps a header tick box in step with the row ticks. LoadData or AddData fill
 * the rows and record each file ID's row index in dics. The UpdateData overloads and UpdateColor
 * then find rows through that map. Public methods that can be called from a worker thread re-enter
 * themselves on the UI thread through Invoke before touching the grid. The header box and the row
 * ticks share two counters, and IsHeaderCheckBoxClicked keeps a select-all from being counted
 * again one row at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TORREBEX.Update.Properties;
using System.Drawing;

namespace TORREBEX.Update
{
    public class UpgradeDGV : UserControl
    {
        /// <summary>
        /// Turning this off makes the tick column read-only and disables the header box;
        /// HeaderCheckBoxClick also returns early while it is false.
        /// </summary>
        public bool EnabledCheck { get { return enabledCheck; } set { enabledCheck = value; checkColumn.ReadOnly = !enabledCheck; HeaderCheckBox.Enabled = enabledCheck; } }
        /// <summary>
        /// Swaps the tick column and header box for row headers, which also changes which column
        /// UpdateData(string, int) makes current.
        /// </summary>
        public bool ShowCheckBox { get { return showCheckBox; } set { showCheckBox = value; checkColumn.Visible = value; HeaderCheckBox.Visible = value; DGV.RowHeadersVisible = !showCheckBox; } }

        /// <summary>
        /// Holds the name column width as the designer set it, captured once in the constructor.
        /// </summary>
        public int OriginalFilenameColwidth { get; internal set; }

        public int FilenameColwidth
        {
            get
            {
                return DGV.Columns["fNameColumn"].Width;
            }
            set
            {
                // Widths of 17 or less are ignored, so setting 10 leaves the column as it was.
                if (value > 17)
                {
                    DGV.Columns["fNameColumn"].Width = value;
                }
            }
        }

        private bool showCheckBox;
        private bool enabledCheck = true;

        /// <summary>
        /// TotalCheckBoxes is the row count taken at the last HeaderChecking;
        /// TotalCheckedCheckBoxes is kept up to date by the row and header click handlers and
        /// compared against it.
        /// </summary>
        int TotalCheckBoxes = 0;
        int TotalCheckedCheckBoxes = 0;
        CheckBox HeaderCheckBox = null;
        /// <summary>
        /// Set while the header pushes a value into every row, so the CellValueChanged events this
        /// raises skip RowCheckBoxClick and the counters aren't moved once per row.
        /// </summary>
        bool IsHeaderCheckBoxClicked = false;

        private IContainer components;
        private TORREBEX.Controls.hsDataGridView dgvUpgrade;
        private DataGridViewProgressColumn dataGridViewProgressColumn1;
        private DataGridViewTextBoxColumn fStateColumn;
        private DataGridViewProgressColumn fProgressColumn;
        private DataGridViewTextBoxColumn fSizeColumn;
        private DataGridViewTextBoxColumn fNameColumn;
        private DataGridViewTextBoxColumn fidColumn;
        private DataGridViewCheckBoxColumn checkColumn;

        #region CheckBox列

        /// <summary>
        /// The box is a child of the grid and is moved over the column 0 header cell each time that
        /// cell paints, so it looks like part of the header.
        /// </summary>
        private void AddHeaderCheckBox()
        {
            HeaderCheckBox = new CheckBox();
            HeaderCheckBox.BackColor = Color.Transparent;
            HeaderCheckBox.Size = new Size(15, 15);

            DGV.Controls.Add(HeaderCheckBox);

            HeaderCheckBox.KeyUp += new KeyEventHandler(HeaderCheckBox_KeyUp);
            HeaderCheckBox.MouseClick += new MouseEventHandler(HeaderCheckBox_MouseClick);

            DGV.CellValueChanged += new DataGridViewCellEventHandler(DGV_CellValueChanged);
            DGV.CurrentCellDirtyStateChanged += new EventHandler(DGV_CurrentCellDirtyStateChanged);
            DGV.CellPainting += new DataGridViewCellPaintingEventHandler(DGV_CellPainting);
        }


        /// <summary>
        /// Recounts from scratch and needs every tick cell to hold a bool, which LoadData and
        /// AddData set. With 3 rows of which 2 are ticked the header is cleared; an empty grid
        /// gives 0 == 0, so the header is ticked.
        /// </summary>
        private void HeaderChecking()
        {
            TotalCheckBoxes = DGV.RowCount;
            TotalCheckedCheckBoxes = 0;
            for (int i = 0; i < DGV.Rows.Count; i++)
            {
                DataGridViewRow row = DGV.Rows[i];
                if ((bool)row.Cells["checkColumn"].Value)
                {
                    TotalCheckedCheckBoxes++;
                }
            }
            HeaderCheckBox.Checked = (TotalCheckedCheckBoxes == TotalCheckBoxes);
        }

        private void DGV_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Row index -1 is the header row and column 0 is checkColumn, so the box is
            // repositioned whenever that header cell is repainted.
            if (e.RowIndex == -1 && e.ColumnIndex == 0)
                ResetHeaderCheckBoxLocation(e.ColumnIndex, e.RowIndex);
        }

        /// <summary>
        /// A tick cell normally commits only when the cell loses focus; committing at once makes
        /// CellValueChanged fire on every click, so the counters and header follow immediately.
        /// </summary>
        private void DGV_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (DGV.CurrentCell is DataGridViewCheckBoxCell)
            {
                DGV.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void DGV_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (!IsHeaderCheckBoxClicked)
            {
                DataGridViewCell cell = DGV[e.ColumnIndex, e.RowIndex];
                if ((cell as DataGridViewCheckBoxCell) != null)
                    RowCheckBoxClick((cell as DataGridViewCheckBoxCell));
            }
        }

        /// <summary>
        /// Space has already toggled the box by key-up, so HeaderCheckBoxClick reads its new
        /// Checked value.
        /// </summary>
        private void HeaderCheckBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
                HeaderCheckBoxClick((CheckBox)sender);
        }

        private void HeaderCheckBox_MouseClick(object sender, MouseEventArgs e)
        {
            HeaderCheckBoxClick((CheckBox)sender);
        }

        /// <summary>
        /// Centres the box in the cell and shifts it one pixel down. For a 25 by 23 cell at (0,0)
        /// and the 15 by 15 box, X = (25-15)/2 = 5 and Y = (23-15)/2 + 1 = 5.
        /// </summary>
        private void ResetHeaderCheckBoxLocation(int ColumnIndex, int RowIndex)
        {
            Rectangle oRectangle = DGV.GetCellDisplayRectangle(ColumnIndex, RowIndex, true);

            Point oPoint = new Point();
            oPoint.X = oRectangle.Location.X + (oRectangle.Width - HeaderCheckBox.Width) / 2;
            oPoint.Y = oRectangle.Location.Y + (oRectangle.Height - HeaderCheckBox.Height) / 2 + 1;

            HeaderCheckBox.Location = oPoint;
        }


        /// <summary>
        /// Copies the header state to every row, then sets the counter to all or none instead of
        /// counting. RefreshEdit makes a tick cell that is being edited show the new value.
        /// </summary>
        private void HeaderCheckBoxClick(CheckBox HCheckBox)
        {
            if (!enabledCheck)
            {
                return;
            }
            IsHeaderCheckBoxClicked = true;

            foreach (DataGridViewRow Row in DGV.Rows)
                Row.Cells["checkColumn"].Value = HCheckBox.Checked;

            DGV.RefreshEdit();

            TotalCheckedCheckBoxes = HCheckBox.Checked ? TotalCheckBoxes : 0;

            IsHeaderCheckBoxClicked = false;
        }

        /// <summary>
        /// Adds one for a tick and takes one away otherwise, kept within 0 to TotalCheckBoxes. The
        /// header is then ticked only when all rows are. For example, with 3 rows all ticked,
        /// clearing one gives 2 &lt; 3 and clears the header.
        /// </summary>
        private void RowCheckBoxClick(DataGridViewCheckBoxCell RCheckBox)
        {
            if (RCheckBox != null)
            {
                if ((Boolean)RCheckBox.Value == true && TotalCheckedCheckBoxes < TotalCheckBoxes)
                    TotalCheckedCheckBoxes++;
                else if (TotalCheckedCheckBoxes > 0)
                    TotalCheckedCheckBoxes--;

                if (TotalCheckedCheckBoxes < TotalCheckBoxes)
                {
                    HeaderCheckBox.Checked = false;
                }
                else if (TotalCheckedCheckBoxes == TotalCheckBoxes)
                {
                    HeaderCheckBox.Checked = true;
                }
            }
        }

        #endregion


        /// <summary>
        /// AddHeaderCheckBox must follow InitializeComponent because it adds to the grid and hooks
        /// its events. Turning off sorting keeps rows in the order dics recorded.
        /// </summary>
        public UpgradeDGV()
        {
            InitializeComponent();
            DGV.AutoGenerateColumns = false;
            AddHeaderCheckBox();
            DGV.SelectionMode = DataGridViewSelectionMode.CellSelect;
            fNameColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            fSizeColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            fProgressColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            fStateColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            DGV.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            DGV.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            DGV.AllowUserToResizeColumns = false;
            DGV.AllowUserToResizeRows = false;
            DGV.RowHeadersWidth = 25;
            DGV.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Raised;
            OriginalFilenameColwidth = DGV.Columns["fNameColumn"].Width;
            FilenameColwidth = DGV.Columns["fNameColumn"].Width;
        }

        public int RowCount
        {
            get
            {
                if (DGV != null)
                    return DGV.Rows.Count;
                return 0;
            }
        } 

        internal DataGridView DGV
        {
            get { return dgvUpgrade; }
        }

        /// <summary>
        /// Maps file ID to row index. An unknown ID makes a lookup throw KeyNotFoundException, and
        /// a repeated ID makes Add throw ArgumentException. Indexes stay right only while rows are
        /// neither removed nor reordered.
        /// </summary>
        Dictionary<string, int> dics = new Dictionary<string, int>();

        /// <summary>
        /// Invoke blocks the worker until the UI thread has rebuilt the rows. Every row starts
        /// ticked, and HeaderChecking at the end resets both counters and the header.
        /// </summary>
        public void LoadData(List<UpgradeFile> files)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<List<UpgradeFile>>(LoadData), files);
                return;
            }
            DGV.Rows.Clear();
            dics.Clear();

            for (int i = 0; i < files.Count; i++)
            {
                UpgradeFile file = files[i];
                int index = DGV.Rows.Add();
                DGV["checkColumn", index].Value = true;
                DGV["fidColumn", index].Value = file.ID;
                DGV["fNameColumn", index].Value = file.Name;
                DGV["fSizeColumn", index].Value = file.SizeDesc;
                // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                // one, so 42.5 gives 42 and 42.6 gives 43.
                DGV["fProgressColumn", index].Value = Convert.ToInt32(file.Progress);
                DGV["fStateColumn", index].Value = DownloadState.等待下载;
                dics.Add(file.ID, index);
            }
            HeaderChecking();
        }

        /// <summary>
        /// Clears rows and map together so the map never points at missing rows; there is no Invoke
        /// here, so it must run on the UI thread.
        /// </summary>
        public void Reset()
        {
            DGV.Rows.Clear();
            dics.Clear();
        }

        /// <summary>
        /// Appends one row. An empty state shows the stateWaitDownload resource text. A repeated
        /// fID makes dics.Add throw after the row has already been added.
        /// </summary>
        public void AddData(string fID, string fName, float fSize, string state = "", float fProgress = 0, bool check = true)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, string, float, string, float, bool>(AddData), fID, fName, fSize, state, fProgress, check);
                return;
            }
            UpgradeFile file = new UpgradeFile(fID, fName, fSize, fProgress);
            int index = DGV.Rows.Add();
            DGV["checkColumn", index].Value = check;
            DGV["fidColumn", index].Value = file.ID;
            DGV["fNameColumn", index].Value = file.Name;
            DGV["fSizeColumn", index].Value = file.SizeDesc;
            DGV["fProgressColumn", index].Value = Convert.ToInt32(file.Progress);
            DGV["fStateColumn", index].Value = state.Length > 0 ? state : Resources.stateWaitDownload;
            dics.Add(file.ID, index);
            HeaderChecking();
        }

        /// <summary>
        /// Only progress is written. Values above 100 are skipped, and every file ID must already
        /// be in dics.
        /// </summary>
        public void UpdateData(List<UpgradeFile> files)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<List<UpgradeFile>>(UpdateData), files);
                return;
            }
            for (int i = 0; i < files.Count; i++)
            {
                UpgradeFile file = files[i];
                if (file.Progress <= 100)
                {
                    DGV["fProgressColumn", dics[file.ID]].Value = Convert.ToInt32(file.Progress);
                }
            }
        }

        public void UpdateData(string fileId, string state)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, string>(UpdateData), fileId, state);
                return;
            }
            DGV["fStateColumn", dics[fileId]].Value = state;
        }

        /// <summary>
        /// Colours every cell of the row. DgvRowComparer reads only cell 0's colour, so a row
        /// coloured Color.Red here sorts ahead of others when that comparer is used.
        /// </summary>
        public void UpdateColor(string fileId,Color color)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string,Color>(UpdateColor),fileId,color);
                return;
            }
            DataGridViewRow row = DGV.Rows[dics[fileId]];
            foreach (DataGridViewCell cell in row.Cells)
            {
                cell.Style.ForeColor = color;
            }
        }

        /// <summary>
        /// Addresses the row by grid index directly, without going through dics.
        /// </summary>
        public void UpdateData(int index, int Progress)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int, int>(UpdateData), index, Progress);
                return;
            }
            if (Progress <= 100)
            {
                DGV["fProgressColumn", index].Value = Progress;
            }
        }

        public void UpdateData(string fileId, int Progress)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, int>(UpdateData), fileId, Progress);
                return;
            }
            if (Progress <= 100)
            {
                DGV["fProgressColumn", dics[fileId]].Value = Progress;
                // Making a row current also scrolls it into view. A hidden column 0 cannot be
                // current, so column 2, the name column, is used when ticks are hidden.
                DGV.CurrentCell = DGV[showCheckBox?0:2, dics[fileId]];
            }
        }

        /// <summary>
        /// Returns ticked file IDs in row order, or an empty list when there are no rows; it reads
        /// the grid on the calling thread.
        /// </summary>
        public List<string> GetCheckFiles()
        {
            List<string> ls = new List<string>();
            for (int i = 0; i < DGV.Rows.Count; i++)
            {
                DataGridViewRow row = DGV.Rows[i];
                if ((bool)row.Cells["checkColumn"].Value)
                {
                    ls.Add(row.Cells["fidColumn"].Value.ToString());
                }
            }
            return ls;
        }

        public void SetCurrentRow(int index)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(SetCurrentRow), index);
                return;
            }
            DGV.CurrentCell = DGV[showCheckBox?0:2, index];
        }

        public event EventHandler DownloadFinish;

        /// <summary>
        /// Throws KeyNotFoundException for an ID that LoadData or AddData never added.
        /// </summary>
        public string GetFileNameById(string fileId)
        {
            return DGV["fNameColumn", dics[fileId]].Value.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The column order added here fixes index 0 as checkColumn and 2 as fNameColumn, which
        /// CellPainting and UpdateData rely on; ApplyResources loads the remaining layout and text
        /// from the resources.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UpgradeDGV));
            DataGridViewCellStyle sizeCellStyle = new DataGridViewCellStyle();
            dgvUpgrade = new TORREBEX.Controls.hsDataGridView();
            dataGridViewProgressColumn1 = new DataGridViewProgressColumn();
            checkColumn = new DataGridViewCheckBoxColumn();
            fidColumn = new DataGridViewTextBoxColumn();
            fNameColumn = new DataGridViewTextBoxColumn();
            fSizeColumn = new DataGridViewTextBoxColumn();
            fProgressColumn = new DataGridViewProgressColumn();
            fStateColumn = new DataGridViewTextBoxColumn();
            ((ISupportInitialize)dgvUpgrade).BeginInit();
            this.SuspendLayout();
            // 
            // dgvUpgrade
            // 
            dgvUpgrade.AllowUserToOrderColumns = false;
            dgvUpgrade.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            dgvUpgrade.BackgroundColor = SystemColors.Window;
            dgvUpgrade.BorderStyle = BorderStyle.None;
            resources.ApplyResources(dgvUpgrade, "dgvUpgrade");
            dgvUpgrade.Columns.AddRange(new DataGridViewColumn[] {
                checkColumn,
                fidColumn,
                fNameColumn,
                fSizeColumn,
                fProgressColumn,
                fStateColumn});
            dgvUpgrade.CustomTheme = false;
            dgvUpgrade.Name = "dgvUpgrade";
            dgvUpgrade.RowTemplate.Height = 23;
            dgvUpgrade.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // 
            // dataGridViewProgressColumn1
            // 
            dataGridViewProgressColumn1.DataPropertyName = "Progress";
            resources.ApplyResources(dataGridViewProgressColumn1, "dataGridViewProgressColumn1");
            dataGridViewProgressColumn1.Name = "dataGridViewProgressColumn1";
            // 
            // checkColumn
            // 
            resources.ApplyResources(checkColumn, "checkColumn");
            checkColumn.Name = "checkColumn";
            // 
            // fidColumn
            // 
            fidColumn.DataPropertyName = "ID";
            resources.ApplyResources(fidColumn, "fidColumn");
            fidColumn.Name = "fidColumn";
            // 
            // fNameColumn
            // 
            fNameColumn.DataPropertyName = "Name";
            resources.ApplyResources(fNameColumn, "fNameColumn");
            fNameColumn.Name = "fNameColumn";
            fNameColumn.ReadOnly = true;
            // 
            // fSizeColumn
            // 
            fSizeColumn.DataPropertyName = "SizeDesc";
            sizeCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            fSizeColumn.DefaultCellStyle = sizeCellStyle;
            resources.ApplyResources(fSizeColumn, "fSizeColumn");
            fSizeColumn.Name = "fSizeColumn";
            fSizeColumn.ReadOnly = true;
            fSizeColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
            // 
            // fProgressColumn
            // 
            fProgressColumn.DataPropertyName = "Progress";
            resources.ApplyResources(fProgressColumn, "fProgressColumn");
            fProgressColumn.Name = "fProgressColumn";
            fProgressColumn.ReadOnly = true;
            // 
            // fStateColumn
            // 
            fStateColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(fStateColumn, "fStateColumn");
            fStateColumn.Name = "fStateColumn";
            fStateColumn.ReadOnly = true;
            // 
            // UpgradeDGV
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(dgvUpgrade);
            this.Name = "UpgradeDGV";
            ((ISupportInitialize)dgvUpgrade).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Only 等待下载 is used, as the first state LoadData writes.
        /// </summary>
        internal enum DownloadState
        {
            等待下载,
            进行中,
            完成,
            下载失败
        }

        /// <summary>
        /// Carries one file's data into the grid. SizeDesc is what the size column shows and
        /// Progress is turned into an integer percentage.
        /// </summary>
        public class UpgradeFile
        {
            public UpgradeFile(string _ID, string _Name, float _Size, float _Progress)
            {
                ID = _ID;
                Name = _Name;
                Size = _Size;
                Progress = _Progress;
            }

            public string ID { get; set; }
            public string Name { get; set; }
            public float Size { get; set; }

            /// <summary>
            /// Divides by 1024 per step up to gigabytes. 500 gives "500B", 1536 gives "1.50K" and
            /// 3145728 gives "3.00M"; anything of 1024 M or more is shown in G.
            /// </summary>
            public string SizeDesc
            {
                get
                {
                    if (Size < 1024)
                    {
                        return Size.ToString("0") + "B";
                    }
                    int size = 1024;
                    float dSize = Size / size;
                    if (dSize < 1024)
                    {
                        return dSize.ToString("0.00") + "K";
                    }
                    else
                    {
                        dSize = dSize / size;
                        if (dSize < 1024)
                        {
                            return dSize.ToString("0.00") + "M";
                        }
                        else
                        {
                            dSize = dSize / size;
                            return dSize.ToString("0.00") + "G";
                        }
                    }
                }
            }

            public float Progress { get; set; }
        }
    }

    /// <summary>
    /// Puts rows whose first cell is drawn in Color.Red ahead of others and treats every other pair
    /// as equal. One shared instance serves every caller, since it holds no state.
    /// </summary>
    public class DgvRowComparer : IComparer
    {
        private static readonly DgvRowComparer _instance = new DgvRowComparer();
        public static DgvRowComparer Instance
        {
            get { return _instance; }
        }
 
        public int Compare(object x, object y)
        {
            DataGridViewRow row1 = x as DataGridViewRow;
            DataGridViewRow row2 = y as DataGridViewRow;
            if (row1 == null || row2 == null)
                return 0;

            // Color equality also compares how the colour was named, so Color.FromArgb(255, 0, 0)
            // does not match Color.Red here.
            if (row1.Cells[0].Style.ForeColor == Color.Red)
            {
                return row2.Cells[0].Style.ForeColor == Color.Red ? 0 : -1;
            }
            else if (row2.Cells[0].Style.ForeColor == Color.Red)
            {
                return 1;
            }
            return 0;
        }
    }
}
