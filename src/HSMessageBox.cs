/*
 * Static helper that builds a MessageBoxForm from the given text, caption, buttons, icon, callback
 * and flags, shows it modally, disposes it and returns its dialog result.
 */
using System;
using System.Windows.Forms;

namespace TORREBEX.Update
{
    internal static class HSMessageBox
    {
        public static DialogResult Show(string text,
                                        string caption,
                                        MessageBoxButtons buttons,
                                        MessageBoxIcon icon,
                                        Action dialogShownAction,
                                        Boolean useMnemonic,
                                        int countDown = 0,
                                        IWin32Window owner = null)
        {
            // A new form is built on every call and disposed once it closes, and countDown is
            // passed through unchanged, which is 0 when the caller omits it.
            using (var dlg = new MessageBoxForm(text, caption, buttons, icon, dialogShownAction, useMnemonic, countDown))
            {
                return dlg.ShowDialog(owner);
            }
        }
    }
}
