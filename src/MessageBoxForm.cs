/*
 * A modal message form that sizes itself to its text and centres itself on the screen. The
 * constructor picks the icon, beep and visible buttons, sets the result used when the user closes
 * the window, and can start a one-second countdown on Yes. Load then measures each message line,
 * splits or trims long text, computes width and height, and positions the form. Button clicks set
 * DialogResult, which ends the modal loop. FormClosing records whether the user closed the window
 * and runs the supplied callback, and ShowDialog then swaps in the default result for such closes;
 * Ctrl+C copies the displayed text.
 */
using TORREBEX.Controls;
using TORREBEX.Controls.ThemeForm.FormBase;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TORREBEX.Update
{
    internal class MessageBoxForm : ThemeForm
    {
        /// <summary>
        /// The MB_ICON values are passed to MessageBeep by the constructor, and the Unicode text
        /// format is passed to SetClipboardData on the Win32 copy path.
        /// </summary>
        private const int CLIPBOARD_FORMAT_UNICODETEXT = 13, MB_ICON_INFORMATION = 0x00000040, MB_ICON_WARNING = 0x00000030, MB_ICON_QUESTION = 0x00000020, MB_ICON_ERROR = 0x00000010, KEY_ALT = 0x12;


        /// <summary>
        /// Win32 clipboard calls, used by the Ctrl+C handler when the thread is not STA or Invoke
        /// is required.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll")]
        private static extern bool EmptyClipboard();
        [DllImport("user32.dll")]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        private static extern int MessageBeep(int uType);


        [DllImport("USER32.dll", EntryPoint = "PostMessageW")]
        private static extern int PostMessage(int hwnd, int wMsg, int wParam, int lParam);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region 组件设计器生成的代码

        /// <summary>
        /// Builds the control tree: pnlMain holds the message label, the button flow panel, the
        /// left icon panel, and the lblTop and lblRight labels. Sizes, positions and texts come
        /// from the form's resource file through ApplyResources, and the size sums in Load read
        /// those values, so layout changes there shift the computed form size. KeyPreview lets the
        /// form's KeyDown see Ctrl+C before the focused button does.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MessageBoxForm));
            this.pnlMain = new TORREBEX.Controls.hsPanel();
            this.lblMessage = new System.Windows.Forms.Label();
            this.pnlButtons = new TORREBEX.Controls.hsFlowLayoutPanel();
            this.btnCancel = new TORREBEX.Controls.hsButton();
            this.btnNo = new TORREBEX.Controls.hsButton();
            this.btnYes = new TORREBEX.Controls.hsButton();
            this.btnOK = new TORREBEX.Controls.hsButton();
            this.lblRight = new TORREBEX.Controls.hsLabel();
            this.pnlLeft = new TORREBEX.Controls.hsPanel();
            this.picMsgType = new TORREBEX.Controls.hsPictureBox();
            this.lblTop = new TORREBEX.Controls.hsLabel();
            this.pnlMain.SuspendLayout();
            this.pnlButtons.SuspendLayout();
            this.pnlLeft.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picMsgType)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BackgroundImage = global::TORREBEX.Update.Properties.Resources.notice;
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Controls.Add(this.lblMessage);
            this.pnlMain.Controls.Add(this.pnlButtons);
            this.pnlMain.Controls.Add(this.lblRight);
            this.pnlMain.Controls.Add(this.pnlLeft);
            this.pnlMain.Controls.Add(this.lblTop);
            this.pnlMain.Name = "pnlMain";
            // 
            // lblMessage
            // 
            resources.ApplyResources(this.lblMessage, "lblMessage");
            this.lblMessage.BackColor = System.Drawing.Color.Transparent;
            this.lblMessage.Name = "lblMessage";
            // 
            // pnlButtons
            // 
            this.pnlButtons.Controls.Add(this.btnCancel);
            this.pnlButtons.Controls.Add(this.btnNo);
            this.pnlButtons.Controls.Add(this.btnYes);
            this.pnlButtons.Controls.Add(this.btnOK);
            this.pnlButtons.CustomTheme = false;
            resources.ApplyResources(this.pnlButtons, "pnlButtons");
            this.pnlButtons.Name = "pnlButtons";
            // 
            // btnCancel
            // 
            this.btnCancel.Appearance.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(235)))), ((int)(((byte)(235)))), ((int)(((byte)(235)))));
            this.btnCancel.Appearance.BackColorDisable = System.Drawing.Color.FromArgb(((int)(((byte)(244)))), ((int)(((byte)(244)))), ((int)(((byte)(244)))));
            this.btnCancel.Appearance.BackColorMouseDown = System.Drawing.Color.FromArgb(((int)(((byte)(181)))), ((int)(((byte)(226)))), ((int)(((byte)(250)))));
            this.btnCancel.Appearance.BackColorMouseHover = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(242)))), ((int)(((byte)(252)))));
            this.btnCancel.Appearance.FilletStyle = ((TORREBEX.Controls.Helper.FilletStyle)((TORREBEX.Controls.Helper.FilletStyle.FilletAll | TORREBEX.Controls.Helper.FilletStyle.FilletBottomLeft)));
            this.btnCancel.Appearance.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.btnCancel.Appearance.OuterBorderColor = new TORREBEX.Controls.Helper.FlatBorderColors(System.Drawing.Color.Silver);
            this.btnCancel.Appearance.OuterBorderWidth = new System.Windows.Forms.Padding(1, 1, 1, 1);
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            this.btnCancel.KeyDown += new System.Windows.Forms.KeyEventHandler(this.btn_KeyDown);
            // 
            // btnNo
            // 
            this.btnNo.Appearance.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(235)))), ((int)(((byte)(235)))), ((int)(((byte)(235)))));
            this.btnNo.Appearance.BackColorDisable = System.Drawing.Color.FromArgb(((int)(((byte)(244)))), ((int)(((byte)(244)))), ((int)(((byte)(244)))));
            this.btnNo.Appearance.BackColorMouseDown = System.Drawing.Color.FromArgb(((int)(((byte)(181)))), ((int)(((byte)(226)))), ((int)(((byte)(250)))));
            this.btnNo.Appearance.BackColorMouseHover = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(242)))), ((int)(((byte)(252)))));
            this.btnNo.Appearance.FilletStyle = ((TORREBEX.Controls.Helper.FilletStyle)((TORREBEX.Controls.Helper.FilletStyle.FilletAll | TORREBEX.Controls.Helper.FilletStyle.FilletBottomLeft)));
            this.btnNo.Appearance.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.btnNo.Appearance.OuterBorderColor = new TORREBEX.Controls.Helper.FlatBorderColors(System.Drawing.Color.Silver);
            this.btnNo.Appearance.OuterBorderWidth = new System.Windows.Forms.Padding(1, 1, 1, 1);
            resources.ApplyResources(this.btnNo, "btnNo");
            this.btnNo.Name = "btnNo";
            this.btnNo.Click += new System.EventHandler(this.btnNo_Click);
            this.btnNo.KeyDown += new System.Windows.Forms.KeyEventHandler(this.btn_KeyDown);
            // 
            // btnYes
            // 
            this.btnYes.Appearance.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(235)))), ((int)(((byte)(235)))), ((int)(((byte)(235)))));
            this.btnYes.Appearance.BackColorDisable = System.Drawing.Color.FromArgb(((int)(((byte)(244)))), ((int)(((byte)(244)))), ((int)(((byte)(244)))));
            this.btnYes.Appearance.BackColorMouseDown = System.Drawing.Color.FromArgb(((int)(((byte)(181)))), ((int)(((byte)(226)))), ((int)(((byte)(250)))));
            this.btnYes.Appearance.BackColorMouseHover = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(242)))), ((int)(((byte)(252)))));
            this.btnYes.Appearance.FilletStyle = ((TORREBEX.Controls.Helper.FilletStyle)((TORREBEX.Controls.Helper.FilletStyle.FilletAll | TORREBEX.Controls.Helper.FilletStyle.FilletBottomLeft)));
            this.btnYes.Appearance.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.btnYes.Appearance.OuterBorderColor = new TORREBEX.Controls.Helper.FlatBorderColors(System.Drawing.Color.Silver);
            this.btnYes.Appearance.OuterBorderWidth = new System.Windows.Forms.Padding(1, 1, 1, 1);
            resources.ApplyResources(this.btnYes, "btnYes");
            this.btnYes.Name = "btnYes";
            this.btnYes.Click += new System.EventHandler(this.btnYes_Click);
            this.btnYes.KeyDown += new System.Windows.Forms.KeyEventHandler(this.btn_KeyDown);
            // 
            // btnOK
            // 
            this.btnOK.Appearance.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(235)))), ((int)(((byte)(235)))), ((int)(((byte)(235)))));
            this.btnOK.Appearance.BackColorDisable = System.Drawing.Color.FromArgb(((int)(((byte)(244)))), ((int)(((byte)(244)))), ((int)(((byte)(244)))));
            this.btnOK.Appearance.BackColorMouseDown = System.Drawing.Color.FromArgb(((int)(((byte)(181)))), ((int)(((byte)(226)))), ((int)(((byte)(250)))));
            this.btnOK.Appearance.BackColorMouseHover = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(242)))), ((int)(((byte)(252)))));
            this.btnOK.Appearance.FilletStyle = ((TORREBEX.Controls.Helper.FilletStyle)((TORREBEX.Controls.Helper.FilletStyle.FilletAll | TORREBEX.Controls.Helper.FilletStyle.FilletBottomLeft)));
            this.btnOK.Appearance.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.btnOK.Appearance.OuterBorderColor = new TORREBEX.Controls.Helper.FlatBorderColors(System.Drawing.Color.Silver);
            this.btnOK.Appearance.OuterBorderWidth = new System.Windows.Forms.Padding(1, 1, 1, 1);
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            this.btnOK.KeyDown += new System.Windows.Forms.KeyEventHandler(this.btn_KeyDown);
            // 
            // lblRight
            // 
            this.lblRight.CustomTheme = false;
            resources.ApplyResources(this.lblRight, "lblRight");
            this.lblRight.Name = "lblRight";
            // 
            // pnlLeft
            // 
            this.pnlLeft.Controls.Add(this.picMsgType);
            this.pnlLeft.CustomTheme = false;
            resources.ApplyResources(this.pnlLeft, "pnlLeft");
            this.pnlLeft.Name = "pnlLeft";
            // 
            // picMsgType
            // 
            resources.ApplyResources(this.picMsgType, "picMsgType");
            this.picMsgType.Name = "picMsgType";
            this.picMsgType.TabStop = false;
            // 
            // lblTop
            // 
            this.lblTop.CustomTheme = false;
            resources.ApplyResources(this.lblTop, "lblTop");
            this.lblTop.Name = "lblTop";
            // 
            // MessageBoxForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderWidth = 1;
            this.Controls.Add(this.pnlMain);
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageBoxForm";
            this.Resizable = false;
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MessageBoxForm_FormClosing);
            this.Load += new System.EventHandler(this.MessageBoxForm_Load);
            this.Shown += new System.EventHandler(this.MessageBoxForm_Shown);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MessageBoxForm_KeyDown);
            this.pnlMain.ResumeLayout(false);
            this.pnlMain.PerformLayout();
            this.pnlButtons.ResumeLayout(false);
            this.pnlLeft.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picMsgType)).EndInit();
            this.ResumeLayout(false);

        }


        public MessageBoxForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Widest message line in pixels before the form stops growing: a wider measured line makes
        /// Load use GetContentRowMaxWidth and split that line.
        /// </summary>
        private static readonly int STATIC_MESSAGE_MAX_WIDTH = 470;
        /// <summary>
        /// Lower bound for the message area width; the form is at least this wide or as wide as the
        /// buttons, whichever is larger.
        /// </summary>
        private static readonly int STATIC_MESSAGE_MIN_WIDTH = 66;
        /// <summary>
        /// Message area height used by GetFormMinHeight, which is the floor for the computed form
        /// height.
        /// </summary>
        private static readonly int STATIC_MESSAGE_MIN_HEIGHT = 45;
        private static readonly int STATIC_BUTTONs_PLACEHOLDER_WIDTH = 10; //按钮buttons的份子空隙宽度
        /// <summary>
        /// Counted in units, not characters: GetSplitMultiLine counts characters up to 0xFF as one
        /// unit and others as two, so a split piece holds at most 68 Latin or 34 wider characters.
        /// </summary>
        private static readonly int STATIC_PER_LINE_MAX_STRING_BYTES = 68; //每一行显示的最大字符数

        /// <summary>
        /// Unsupported icons and unsupported button sets throw ArgumentException before the form is
        /// shown. The chained this() runs first so the controls exist before their images,
        /// visibility and texts are set here.
        /// </summary>
        public MessageBoxForm(string msg, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, Action dialogShownAction, bool useMnemonic, int countdown = 0)
            : this()
        {
            TopMost = true;

            // Stays 0 for MessageBoxIcon.None, so MessageBeep gets no icon flag and this
            // constructor assigns no image to picMsgType.
            int flag = 0;
            switch (icon)
            {
                case MessageBoxIcon.None:
                    break;
                case MessageBoxIcon.Hand:
                    // MessageBoxIcon.Error 同 MessageBoxIcon.Stop 同 MessageBoxIcon.Hand
                    this.picMsgType.Image = Properties.Resources.Error;
                    flag = MB_ICON_ERROR;
                    break;
                case MessageBoxIcon.Question:
                    this.picMsgType.Image = Properties.Resources.Confirm;
                    flag = MB_ICON_QUESTION;
                    break;
                case MessageBoxIcon.Exclamation:
                    // MessageBoxIcon.Warning 同 MessageBoxIcon.Exclamation
                    this.picMsgType.Image = Properties.Resources.Warn;
                    flag = MB_ICON_WARNING;
                    break;
                case MessageBoxIcon.Asterisk:
                    // MessageBoxIcon.Information 同 MessageBoxIcon.Asterisk
                    this.picMsgType.Image = Properties.Resources.Info;
                    flag = MB_ICON_INFORMATION;
                    break;
                default:
                    throw new ArgumentException("目前不支持该图标类型。", "icon");
            }

            // The beep sounds when the form is constructed, not when it is shown.
            MessageBeep(flag);
            // defaultResult is what ShowDialog returns when the user closes the window instead of
            // clicking: OK for an OK box, Cancel for YesNoCancel and No for YesNo.
            switch (buttons)
            {
                case MessageBoxButtons.OK:
                    this.btnOK.Visible = true;
                    this.btnYes.Visible = false;
                    this.btnNo.Visible = false;
                    this.btnCancel.Visible = false;

                    this.MinimizeBox = false;
                    this.MaximizeBox = false;
                    this.defaultResult = DialogResult.OK;
                    break;
                case MessageBoxButtons.OKCancel:
                case MessageBoxButtons.AbortRetryIgnore:
                case MessageBoxButtons.RetryCancel:
                    throw new ArgumentException("目前不支持该按钮类型。", "buttons");
                case MessageBoxButtons.YesNoCancel:
                    this.btnOK.Visible = false;
                    this.btnYes.Visible = true;
                    this.btnNo.Visible = true;
                    this.btnCancel.Visible = true;
                    this.defaultResult = DialogResult.Cancel;
                    break;
                case MessageBoxButtons.YesNo:
                    this.btnOK.Visible = false;
                    this.btnYes.Visible = true;
                    this.btnNo.Visible = true;
                    this.btnCancel.Visible = false;
                    // Removing the control box takes away the title-bar close button, so a YesNo
                    // box is answered through its buttons or the countdown.
                    this.ControlBox = false;
                    this.defaultResult = DialogResult.No;

                    break;
            }
            this.btnOK.Focus();
            this.lblMessage.UseMnemonic = useMnemonic;
            this.Text = caption;
            // Null, empty or whitespace-only text becomes an empty string, which Load sizes to the
            // minimum form; otherwise only leading and trailing whitespace is removed.
            this._message = string.IsNullOrWhiteSpace(msg) ? "" : msg.Trim();

            this.lblMessage.Text = _message;

            // Combining with the null field just stores the callback; passing null leaves the
            // field null, which FormClosing checks.
            this._dialogShownAction += dialogShownAction;
            this._buttons = buttons;

            this.countDown = countdown;
            // The countdown applies only to YesNo boxes; a positive countdown with any other
            // button set is ignored. Example: a countdown of 5 shows Yes(5) on the button right
            // away.
            if (this.countDown > 0 && buttons == MessageBoxButtons.YesNo)
            {
                okText = btnYes.Text;
                timeleft = this.countDown;
                btnYes.Text = string.Format("{0}({1})", okText, timeleft);
                timer = new Timer();
                timer.Interval = 1000;
                timer.Tick += new EventHandler(timer_Tick);
                timer.Start();
            }
        }
        /// <summary>
        /// Each one-second tick lowers timeleft and rewrites the Yes label. When timeleft reaches 0
        /// it calls the Yes handler, so the dialog returns Yes without input: a countdown of 5
        /// takes five ticks and ends showing Yes(0). The Yes and No handlers stop the timer first.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            timeleft--;
            btnYes.Text = string.Format("{0}({1})", okText, timeleft);
            if (timeleft <= 0)
            {
                btnYes_Click(null, null);
            }
        }
        /// <summary>
        /// 获取窗体的最小高度
        /// </summary>
        /// <returns></returns>
        private int GetFormMinHeight()
        {
            // Sum of the caption, the top label, the 45-pixel minimum message height and the
            // button row; Load uses it for empty messages and as the floor for other heights.
            return CaptionHeight + lblTop.Height + STATIC_MESSAGE_MIN_HEIGHT + pnlButtons.Height;
        }
        /// <summary>
        /// 获取内容行的最大宽度
        /// </summary>
        /// <returns></returns>
        private int GetContentRowMaxWidth()
        {
            // The icon panel width plus 470 plus the right label width; Load uses this width once
            // any line measures wider than 470 pixels.
            return pnlLeft.Width + STATIC_MESSAGE_MAX_WIDTH + lblRight.Width;
        }
        /// <summary>
        /// 根据显示的按钮个数 计算总的宽度
        /// </summary>
        /// <returns></returns>
        private int GetButtonsWidth()
        {
            // Only visible hsButton children count, so the result depends on the button set the
            // constructor chose. Example: two visible buttons 80 wide with a right margin of 5
            // give 2 × 85 + 10 = 180.
            IEnumerable<Control> query = pnlButtons.Controls.Cast<Control>().Where(p => p.Visible && p is hsButton);
            int btnsWidth = 0;
            foreach (Control key in query)
            {
                btnsWidth += key.Width + key.Margin.Right;
            }
            btnsWidth += STATIC_BUTTONs_PLACEHOLDER_WIDTH;
            return btnsWidth;
        }

        /// <summary>
        /// Runs before the form appears. It sizes the form from the measured text, then centres it
        /// on the working area of its screen.
        /// </summary>
        private void MessageBoxForm_Load(object sender, EventArgs e)
        {
            //处理按钮过多的情况
            int btnswidth = GetButtonsWidth();
            int contentRowMaxWidth = GetContentRowMaxWidth();
            //窗体的最小宽度
            int formMinWidth = (pnlLeft.Width + lblRight.Width + (STATIC_MESSAGE_MIN_WIDTH < btnswidth ? btnswidth : STATIC_MESSAGE_MIN_WIDTH));
            //窗体的最小高度
            int formMinHeight = GetFormMinHeight();

            // Both CRLF and LF breaks split the text, and empty lines are dropped, so blank lines
            // add no height.
            string[] message = _message.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            if (message.Length == 0)
            {
                this.Size = new Size(formMinWidth, formMinHeight);
            }
            else
            {
                int w = 0;
                int h = 0;

                //单行消息的高度
                int singleHeight = lblMessage.Font.Height;

                float maxWidth = 0;
                List<KeyValuePair<string, SizeF>> messagelist = new List<KeyValuePair<string, SizeF>>();
                // Each line is measured in pixels with the label's font; the Graphics object is
                // disposed in finally even if measuring throws.
                Graphics graph = lblMessage.CreateGraphics();
                try
                {
                    foreach (string strLine in message)
                    {
                        SizeF sizef = graph.MeasureString(strLine, lblMessage.Font);
                        messagelist.Add(new KeyValuePair<string, SizeF>(strLine, sizef));
                        if (sizef.Width > maxWidth)
                        {
                            maxWidth = sizef.Width;
                        }
                    }
                }
                finally
                {
                    graph.Dispose();
                }

                // Width example: a longest line of 200 and buttons of 180 give pnlLeft + 200 +
                // lblRight. Buttons of 250 give pnlLeft + 250 + lblRight. Any line of 500 gives
                // GetContentRowMaxWidth.
                if (maxWidth > STATIC_MESSAGE_MAX_WIDTH)
                {
                    w = contentRowMaxWidth;
                }
                else if (btnswidth > maxWidth)
                {
                    w = pnlLeft.Width + btnswidth + lblRight.Width;
                }
                else
                {
                    w = pnlLeft.Width + (int)maxWidth + lblRight.Width;
                }


                int messagetop = 0;
                List<string> msglst = new List<string>();
                // Lines at least 470 pixels wide are replaced by pieces from GetSplitMultiLine.
                // Removing the entry and then decrementing i keeps the loop on the next unread
                // entry after the list shifts down.
                for (int i = 0; i < messagelist.Count; i++)
                {
                    var itemValue = messagelist[i].Value;

                    //这一段超过了最大显示的范围
                    if (itemValue.Width >= STATIC_MESSAGE_MAX_WIDTH)
                    {
                        msglst.AddRange(GetSplitMultiLine(messagelist[i].Key));
                        //移除当前元素
                        messagelist.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        msglst.Add(messagelist[i].Key);
                    }

                    // Once more than 20 display lines have built up, the list is trimmed to the
                    // first 20, an ellipsis line is appended and the remaining source lines are skipped.
                    if (msglst.Count > 20)
                    {
                        msglst.RemoveRange(20, msglst.Count - 20);
                        msglst.Add("......");
                        break;
                    }
                }

                //消息的总高度 
                messagetop = singleHeight * (msglst.Count + 1);
                //多增加一行的高度
                h = CaptionHeight + lblTop.Height + messagetop + pnlButtons.Height;
                // Height example: a font height of 17 and 3 lines give 17 × 4 = 68 for the text. A
                // total under the minimum is raised to the minimum; otherwise one more line height
                // is added.
                if (h < formMinHeight)
                {
                    h = formMinHeight;
                }
                else
                {
                    h += singleHeight;
                }

                this.Size = new Size(w, h);
                // The label gets the split, possibly trimmed lines joined with CRLF, replacing the
                // text set in the constructor.
                lblMessage.Text = string.Join("\r\n", msglst);
            }

            // Centring example: a working area at X 0 that is 1920 wide and a form 400 wide give x
            // = 760. StartPosition must be Manual, or the start position setting would override
            // Location.
            Rectangle screen = Screen.GetWorkingArea(this);
            int x = screen.X + ((screen.Width - Width) / 2);
            int y = screen.Y + ((screen.Height - Height) / 2);
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(x, y);
        }
        /// <summary>
        /// 将超出指定宽度的字符串拆分次行显示
        /// </summary>
        /// <param name="lineMsg"></param>
        /// <returns></returns>
        private string[] GetSplitMultiLine(string lineMsg)
        {
            // A piece is closed when the running unit count has reached 68 before the next
            // character is added. Example: 100 Latin characters give pieces of 68 and 32; 40 wider
            // characters give 34 and 6.
            List<string> lst = new List<string>();
            int lineTmpChars = 0;//当前行的标准字符数(每一个英文算1个
            int splitCharIndex = 0;//拆分起始位置
            int splitCharNumber = 0;//拆分长度
            for (int index = 0; index < lineMsg.Length; index++)
            {
                var tmpChar = lineMsg[index];
                if (lineTmpChars >= STATIC_PER_LINE_MAX_STRING_BYTES)
                {
                    var item = lineMsg.Substring(splitCharIndex, splitCharNumber);
                    lst.Add(item);
                    splitCharIndex += splitCharNumber;
                    lineTmpChars = 0;
                    splitCharNumber = 0;
                }
                if (tmpChar >= 0x0000 && tmpChar <= 0x00ff)
                {
                    lineTmpChars += 1;
                }
                else
                {
                    lineTmpChars += 2;
                }
                splitCharNumber += 1;
            }
            //最后一行
            if (splitCharNumber > 0)
            {
                // Whatever follows the last split becomes the final piece; an empty input returns
                // an empty array.
                var item = lineMsg.Substring(splitCharIndex);
                lst.Add(item);
            }
            return lst.ToArray();
        }


        /// <summary>
        /// Set in FormClosing; when true, ShowDialog returns defaultResult instead of the form's
        /// DialogResult.
        /// </summary>
        private bool isUserClosed;
        private void MessageBoxForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // mono 对按钮设置 DialogResult 引起的关闭也报 UserClosing, 关闭窗口时结果为 None 或 Cancel
            isUserClosed = e.CloseReason == CloseReason.UserClosing
                && (DialogResult == DialogResult.None || DialogResult == DialogResult.Cancel);
            // The callback runs on every close, whatever the reason, before ShowDialog returns.
            if (_dialogShownAction != null)
            {
                _dialogShownAction();
            }
        }

        private void MessageBoxForm_Shown(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Result for user closes, chosen per button set in the constructor.
        /// </summary>
        DialogResult defaultResult = DialogResult.None;
        private void btn_KeyDown(object sender, KeyEventArgs e)
        {
            //按下Enter键后调用button的Click()方法
            if (e.KeyCode == Keys.Enter)
            {
                System.Windows.Forms.Button button = sender as System.Windows.Forms.Button;
                if (button != null)
                {
                    button.PerformClick();
                }
                //防止响咚地声音
                e.Handled = true;
            }
        }

        /// <summary>
        /// Setting DialogResult on a modal form closes it, so each click handler ends ShowDialog
        /// with its own result.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void btnYes_Click(object sender, EventArgs e)
        {
            if (timer != null)
            {
                timer.Stop();
            }
            DialogResult = DialogResult.Yes;

        }

        private void btnNo_Click(object sender, EventArgs e)
        {
            if (timer != null)
            {
                timer.Stop();
            }
            DialogResult = DialogResult.No;

        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;

        }

        private void MessageBoxForm_KeyDown(object sender, KeyEventArgs e)
        {

            // Copies the label's current text, which after Load may be split or end in an ellipsis
            // line, not the original message.
            if (e.Control && e.KeyCode == Keys.C)
            {
                string lblText = this.lblMessage.Text;
                // The managed Clipboard class is used only on an STA thread that owns the form;
                // otherwise the text goes through the Win32 calls as a Unicode copy in global
                // memory.
                if (Application.OleRequired() != System.Threading.ApartmentState.STA || this.InvokeRequired)
                {
                    IntPtr ptrWStr = IntPtr.Zero;
                    try
                    {
                        if (OpenClipboard(IntPtr.Zero) && EmptyClipboard())
                        {
                            // UnicodeText requires an hGlobal memory handle, which in turns requires
                            // interop. See http://support.microsoft.com/kb/168958
                            ptrWStr = Marshal.StringToHGlobalUni(lblText);
                            // 设置成功后内存归剪贴板所有, 不再释放
                            if (SetClipboardData(CLIPBOARD_FORMAT_UNICODETEXT, ptrWStr) != IntPtr.Zero)
                            {
                                ptrWStr = IntPtr.Zero;
                            }
                            CloseClipboard();
                        }
                    }
                    finally
                    {
                        if (ptrWStr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(ptrWStr);
                        }
                    }
                }
                else
                {
                    Clipboard.SetText(lblText, TextDataFormat.UnicodeText);
                    // Only the managed path marks the key as handled.
                    e.Handled = true;
                    return;
                }
            }
            else
            {
                //屏蔽掉是/否对话框的alt+F4快捷操作
                if (e.Alt && e.KeyCode == Keys.F4 && _buttons == MessageBoxButtons.YesNo)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// This hides Form.ShowDialog rather than overriding it, so the default-result swap applies
        /// only when the call is made through a MessageBoxForm reference. Example: closing a
        /// YesNoCancel box by the user yields Cancel.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner = null)
        {
            DialogResult dialogResult = base.ShowDialog(owner);
            if (isUserClosed)
            {
                return defaultResult;
            }
            return dialogResult;
        }


        private static bool IsWindowsNT6Upper
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
            }
        }


        #endregion

        private IContainer components;

        #region 窗体内的控件

        private hsPanel pnlMain;
        private hsLabel lblTop;
        private hsFlowLayoutPanel pnlButtons;
        private hsButton btnCancel;
        private hsButton btnNo;
        private hsButton btnYes;
        private hsButton btnOK;

        private hsLabel lblRight;
        private hsPanel pnlLeft;
        private hsPictureBox picMsgType;
        private Label lblMessage;

        #endregion

        #region 窗体内的字段
        string _message;
        Action _dialogShownAction;
        MessageBoxButtons _buttons;
        /// <summary>
        /// Created only for counting-down YesNo boxes; otherwise null, which btnYes_Click and
        /// btnNo_Click check.
        /// </summary>
        Timer timer;
        int countDown;
        /// <summary>
        /// Seconds still shown on the Yes button; okText keeps the button's original text so each
        /// tick can rebuild Yes(n).
        /// </summary>
        int timeleft = 0;
        string okText;
        #endregion



    }
}
