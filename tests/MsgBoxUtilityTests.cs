/*
 * Drives MsgBoxUtility and HSMessageBox through their real windows. Each box is shown on its own
 * STA thread by Ui.Sta, while a task from Ui.OnMessageBox polls for the box form, reads its
 * controls, and clicks or closes it. The tests check the caption, visible buttons and icon of each
 * helper, the result when the window is closed, the Yes countdown, wrapping, cutting and centring
 * of the text, rejected button sets, Ctrl+C copying and showing over an owner.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TORREBEX.Update.Tests
{
    public class MsgBoxUtilityTests
    {
        /// <summary>
        /// Shows a box through show on an STA thread while act answers it, and hands back the
        /// box's result and what act saw.
        /// </summary>
        private static Tuple<T, string> Show<T>(Func<T> show, Func<Form, string> act)
        {
            // The watcher starts before the box, so it is already polling when show blocks the STA
            // thread. Sta returns only after show has returned, so seen.Result is read once both
            // sides are done.
            var seen = Ui.OnMessageBox(act);
            T result = default(T);
            Ui.Sta(() => result = show());
            return Tuple.Create(result, seen.Result);
        }

        private static Func<Form, string> Click(string button)
        {
            return f =>
            {
                // Records the caption, the texts of the visible buttons in pnlButtons in the
                // panel's control order, and whether picMsgType has an image, for example "提示 确定
                // True". This is read before the click closes the box.
                string shown = f.Text + " " + string.Join(",", Ui.Get<Control>(f, "pnlButtons").Controls.Cast<Control>()
                    .Where(c => c.Visible).Select(c => c.Text)) + " " + (Ui.Get<PictureBox>(f, "picMsgType").Image != null);
                Ui.Get<Button>(f, button).PerformClick();
                return shown;
            };
        }

        private static Func<Form, string> CloseWindow()
        {
            return f =>
            {
                f.Close();
                return "";
            };
        }

        [Fact]
        public void HelpersShowTheirCaptionAndButtonsAndReturnTheClick()
        {
            Assert.Equal(Tuple.Create(DialogResult.OK, "提示 确定 True"), Show(() => MsgBoxUtility.ShowTips("m"), Click("btnOK")));
            Assert.Equal(Tuple.Create(DialogResult.No, "提示 取消,否,是 True"), Show(() => MsgBoxUtility.ShowTipsYesNoCancel("m"), Click("btnNo")));
            Assert.Equal(Tuple.Create(DialogResult.Yes, "提示 否,是 True"), Show(() => MsgBoxUtility.ShowTipsYesNo("m"), Click("btnYes")));
            Assert.Equal(Tuple.Create(DialogResult.OK, "警告 确定 True"), Show(() => MsgBoxUtility.ShowWarning("m"), Click("btnOK")));
            Assert.Equal(Tuple.Create(DialogResult.No, "警告 否,是 True"), Show(() => MsgBoxUtility.ShowWarningYesNo("m"), Click("btnNo")));
            Assert.Equal(Tuple.Create(DialogResult.OK, "错误 确定 True"), Show(() => MsgBoxUtility.ShowError("m"), Click("btnOK")));
            // ShowErrorYesNo and ShowConfirmYesNo return a bool: Yes maps to true and No to false.
            Assert.Equal(Tuple.Create(true, "错误 否,是 True"), Show(() => MsgBoxUtility.ShowErrorYesNo("m"), Click("btnYes")));
            Assert.Equal(Tuple.Create(false, "确认 否,是 True"), Show(() => MsgBoxUtility.ShowConfirmYesNo("m"), Click("btnNo")));
            Assert.Equal(Tuple.Create(DialogResult.Cancel, "确认 取消,否,是 True"), Show(() => MsgBoxUtility.ShowConfirmYesNoCancel("m"), Click("btnCancel")));
        }

        [Fact]
        public void ClosingTheWindowGivesTheDefaultOfTheButtonSet()
        {
            // Closing the window without a button gives OK for the OK-only set, Cancel when Cancel
            // is offered, and No for Yes/No.
            Assert.Equal(DialogResult.OK, Show(() => MsgBoxUtility.ShowWarning("m"), CloseWindow()).Item1);
            Assert.Equal(DialogResult.Cancel, Show(() => MsgBoxUtility.ShowTipsYesNoCancel("m"), CloseWindow()).Item1);
            Assert.Equal(DialogResult.No, Show(() => MsgBoxUtility.ShowWarningYesNo("m"), CloseWindow()).Item1);
        }

        [Fact]
        public void CountdownAnswersYesAtZeroAndNoStopsIt()
        {
            Button yesButton = null;
            // ShowConfirmYesNo with 2 opens a box whose Yes button counts down. The watcher keeps
            // the button and reads its text as soon as the box is shown, which is "是(2)".
            var yes = Show(() =>
            {
                bool answer = MsgBoxUtility.ShowConfirmYesNo("m", 2);
                // Once the box has returned, messages are still pumped on this thread for 1.5 s.
                // Only after that is the kept Yes button's text checked, as "是(0)".
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < 1500)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                return answer;
            }, f =>
            {
                yesButton = Ui.Get<Button>(f, "btnYes");
                return yesButton.Text;
            });
            Assert.Equal(Tuple.Create(true, "是(2)"), yes);
            Assert.Equal("是(0)", yesButton.Text);

            var no = Show(() => MsgBoxUtility.ShowErrorYesNo("m", 2), f =>
            {
                // Clicking No before the two seconds run out ends the box with false, so the
                // countdown never answers Yes.
                Ui.Get<Button>(f, "btnNo").PerformClick();
                return "";
            });
            Assert.False(no.Item1);
        }

        [Fact]
        public void TheBoxSizesItselfFromItsText()
        {
            string longLine = new string('x', 150);
            string manyLines = string.Join("\n", Enumerable.Range(1, 30).Select(i => "line" + i));
            Func<Form, string> measure = f =>
            {
                Rectangle area = Screen.GetWorkingArea(f);
                // True when the form sits in the middle of its screen's working area, using
                // integer halving of the spare width and height.
                string centred = (f.Left == area.X + (area.Width - f.Width) / 2 && f.Top == area.Y + (area.Height - f.Height) / 2).ToString();
                Control top = Ui.Get<Control>(f, "lblTop"), buttons = Ui.Get<Control>(f, "pnlButtons");
                // This is the smallest height: caption bar, top label, 45 pixels and the button
                // panel. The spaces-only message gives exactly this height; the wrapped three-line
                // message gives more.
                int minHeight = ((TORREBEX.Controls.ThemeForm.FormBase.ThemeForm)f).CaptionHeight + top.Height + 45 + buttons.Height;
                f.Close();
                return centred + "|" + (f.Height == minHeight) + "|" + Ui.Text(f, "lblMessage");
            };

            string[] split = Show(() => MsgBoxUtility.ShowTips(longLine), measure).Item2.Split('|');
            string[] cut = Show(() => MsgBoxUtility.ShowTips(manyLines), measure).Item2.Split('|');
            string[] empty = Show(() => MsgBoxUtility.ShowTips("  "), measure).Item2.Split('|');

            // 150 characters wrap into lines of at most 68, joined by CRLF: 68 + 68 + 14. The box
            // is centred but taller than the minimum.
            Assert.Equal(new[] { "True", "False", new string('x', 68) + "\r\n" + new string('x', 68) + "\r\n" + new string('x', 14) }, split);
            // Of the 30 lines, only the first 20 are kept, followed by a line of six dots.
            Assert.Equal(string.Join("\r\n", Enumerable.Range(1, 20).Select(i => "line" + i)) + "\r\n......", cut[2]);
            // A message of only spaces shows as empty text, and the box keeps its minimum height.
            Assert.Equal(new[] { "True", "True", "" }, empty);
        }

        [Fact]
        public void UnsupportedButtonSetsThrow()
        {
            // The helpers use OK, YesNo and YesNoCancel. Each of these other sets makes
            // HSMessageBox.Show throw ArgumentException.
            foreach (var buttons in new[] { MessageBoxButtons.OKCancel, MessageBoxButtons.AbortRetryIgnore, MessageBoxButtons.RetryCancel })
            {
                Assert.Throws<ArgumentException>(() => HSMessageBox.Show("m", "c", buttons, MessageBoxIcon.Information, null, false));
            }
        }

        [Fact]
        public void CtrlCCopiesTheShownText()
        {
            string copied = null;
            Show(() =>
            {
                MsgBoxUtility.ShowTips("复制这段文字");
                copied = Clipboard.GetText();
                return 0;
            }, f =>
            {
                // OnKeyDown is protected, so reflection raises Ctrl+C on the form as if typed. The
                // clipboard is then read on the box's own STA thread after the box closes.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f, new object[] { new KeyEventArgs(Keys.Control | Keys.C) });
                f.Close();
                return "";
            });

            Assert.Equal("复制这段文字", copied);
        }

        [Fact]
        public void ShowErrorWithAnOwnerShowsOverIt()
        {
            var seen = Ui.OnMessageBox(f =>
            {
                // Reports the owner's caption, or null when the box has no owner.
                string owner = f.Owner == null ? null : f.Owner.Text;
                f.Close();
                return owner;
            });
            Ui.Sta(() =>
            {
                using (var owner = new Form { Text = "owner" })
                {
                    // The box is opened from the owner's Shown handler, so the owner is already
                    // showing and its message loop is running.
                    owner.Shown += (s, e) =>
                    {
                        MsgBoxUtility.ShowError("m", null, false, owner);
                        owner.Close();
                    };
                    Application.Run(owner);
                }
            });

            Assert.Equal("owner", seen.Result);
        }
    }
}
