/*
 * Checks the hide-to-tray path of the update dialog. A WebFileUpdater with one file entry opens
 * UpdateForm. A watcher records the form and tray-icon state before and after btnHide, and again
 * after a left click on the icon, then presses Cancel, which makes Update throw error 1.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TORREBEX.Update.Tests
{
    public class UpdateFormTests
    {
        [Fact]
        public void HideGoesToTheTrayIconAndAClickOnItBringsTheDialogBack()
        {
            // auto_begin is removed so the dialog waits for the user. topMost makes the form
            // TopMost, the first value in the recorded state.
            using (new Settings("auto_begin", null, "topMost", "true"))
            {
                var updater = new WebFileUpdater();
                updater.UpdateInfo.Files.Add(WebFileUpdaterTests.Entry(1, "a.dll"));
                var seen = Ui.OnForm(f => f is UpdateForm, f =>
                {
                    var icon = (NotifyIcon)typeof(UpdateForm).GetField("ntiTaskIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    string state = f.TopMost + " " + f.WindowState + " " + f.ShowInTaskbar + " " + icon.Visible + " " + (icon.Icon != null);
                    Ui.Get<Button>(f, "btnHide").PerformClick();
                    state += " | " + f.ShowInTaskbar + " " + icon.Visible;
                    // OnMouseClick is protected on NotifyIcon, so the left click is raised through
                    // reflection.
                    typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(icon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                    state += " | " + f.WindowState + " " + f.ShowInTaskbar;
                    Ui.Get<Button>(f, "btnCancel").PerformClick();
                    return state;
                });

                Assert.Equal(1, Assert.Throws<UpgradeException>(() => updater.Update("zh-CN")).ErrorNo);
                // Without a window manager the X server keeps the window as it is, so Minimized cannot be seen here.
                Assert.Equal("True Normal True False True | False True | Normal True", seen.Result);
            }
        }
    }
}
