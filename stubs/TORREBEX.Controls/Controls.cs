/*
 * Stand-in for the maker's TORREBEX.Controls library, which cannot be had. The themed controls
 * are the standard WinForms controls with the members that the update library calls; no custom
 * painting. hsButton colours itself per state from its Appearance, hsProgressBar paints its track
 * in ShadowColor, and ThemeForm keeps a fixed border when it is not Resizable and reports the real
 * height of its title bar as CaptionHeight.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TORREBEX.Controls.Helper;

namespace TORREBEX.Controls.Helper
{
    /// <summary>
    /// 圆角样式
    /// </summary>
    [Flags]
    public enum FilletStyle
    {
        FilletBottomLeft = 0x40,
        FilletAll = 0xF0,
    }

    /// <summary>
    /// 扁平边框颜色
    /// </summary>
    public class FlatBorderColors
    {
        public FlatBorderColors(Color color)
        {
            Color = color;
        }

        public Color Color { get; private set; }
    }
}

namespace TORREBEX.Controls
{
    public class hsLabel : Label
    {
        public bool CustomTheme { get; set; }
    }

    public class hsPanel : Panel
    {
        public bool CustomTheme { get; set; }
    }

    public class hsFlowLayoutPanel : FlowLayoutPanel
    {
        public bool CustomTheme { get; set; }
    }

    public class hsPictureBox : PictureBox
    {
        public bool CustomTheme { get; set; }
    }

    /// <summary>
    /// 只显示数据行: 用户不能添加或删除行
    /// </summary>
    public class hsDataGridView : DataGridView
    {
        public hsDataGridView()
        {
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
        }

        public bool CustomTheme { get; set; }
    }

    public class hsToolTip : ToolTip
    {
        public object TagEx { get; set; }
    }

    public class hsProgressBar : ProgressBar
    {
        public bool CustomTheme { get; set; }

        public Color ShadowColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }
    }

    /// <summary>
    /// 按钮外观: 各状态的背景色、边框与外边距
    /// </summary>
    public class hsButtonAppearance
    {
        private readonly hsButton owner;
        private Color backColor = SystemColors.Control;

        internal hsButtonAppearance(hsButton owner)
        {
            this.owner = owner;
        }

        public Color BackColor
        {
            get { return backColor; }
            set { backColor = value; owner.ApplyState(); }
        }

        public Color BackColorDisable { get; set; }

        public Color BackColorMouseDown
        {
            get { return owner.FlatAppearance.MouseDownBackColor; }
            set { owner.FlatAppearance.MouseDownBackColor = value; }
        }

        public Color BackColorMouseHover
        {
            get { return owner.FlatAppearance.MouseOverBackColor; }
            set { owner.FlatAppearance.MouseOverBackColor = value; }
        }

        public FilletStyle FilletStyle { get; set; }

        public Padding Margin
        {
            get { return owner.Margin; }
            set { owner.Margin = value; }
        }

        public FlatBorderColors OuterBorderColor
        {
            get { return new FlatBorderColors(owner.FlatAppearance.BorderColor); }
            set { owner.FlatAppearance.BorderColor = value.Color; }
        }

        public Padding OuterBorderWidth
        {
            get { return new Padding(owner.FlatAppearance.BorderSize); }
            set { owner.FlatAppearance.BorderSize = value.Left; }
        }
    }

    public class hsButton : Button
    {
        private readonly hsButtonAppearance appearance;

        public hsButton()
        {
            FlatStyle = FlatStyle.Flat;
            appearance = new hsButtonAppearance(this);
        }

        public hsButtonAppearance Appearance
        {
            get { return appearance; }
        }

        internal void ApplyState()
        {
            BackColor = Enabled || appearance.BackColorDisable.IsEmpty ? appearance.BackColor : appearance.BackColorDisable;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            ApplyState();
            base.OnEnabledChanged(e);
        }
    }
}

namespace TORREBEX.Controls.ThemeForm.FormBase
{
    public class ThemeForm : Form
    {
        private bool resizable = true;

        public ThemeForm()
        {
            FormBorderStyle = FormBorderStyle.Sizable;
        }

        /// <summary>
        /// 边框宽度
        /// </summary>
        public int BorderWidth { get; set; }

        /// <summary>
        /// 不可调整大小时使用固定边框
        /// </summary>
        public bool Resizable
        {
            get { return resizable; }
            set
            {
                resizable = value;
                FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
            }
        }

        /// <summary>
        /// 标题栏高度: 窗体外框高度减去客户区高度与下边框
        /// </summary>
        public int CaptionHeight
        {
            get { return Height - ClientSize.Height - (Width - ClientSize.Width) / 2; }
        }
    }
}
