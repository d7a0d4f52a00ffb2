/*
 * Wraps HSMessageBox.Show in one-line helpers. Each helper pairs a caption from the project
 * resources (tips, warning, error or confirm) with a button set and an icon. The shown-callback
 * and the mnemonic flag pass through unchanged. Helpers that return DialogResult hand back the raw
 * result. The error and confirm YesNo helpers reduce it to a bool, and they are the only ones that
 * pass a countdown.
 */
using TORREBEX.Controls;
using System;
using System.Windows.Forms;

namespace TORREBEX.Update
{
    public static class MsgBoxUtility
    {
        /// <summary>
        /// 弹出提示框
        /// </summary> 
        /// <param name="message">提示信息</param> 
        public static DialogResult ShowTips(string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            return HSMessageBox.Show(message, Properties.Resources.ShowTips, MessageBoxButtons.OK, MessageBoxIcon.Information, dialogShownAction, useMnemonic);
        }
        /// <summary>
        /// 弹出提示框
        /// </summary> 
        /// <param name="message">提示信息</param> 
        public static DialogResult ShowTipsYesNoCancel(string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // Returning the DialogResult lets callers tell No apart from Cancel.
            return HSMessageBox.Show(message, Properties.Resources.ShowTips, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information, dialogShownAction, useMnemonic);
        }
        /// <summary>
        /// 弹出提示框
        /// </summary> 
        /// <param name="message">提示信息</param> 
        public static DialogResult ShowTipsYesNo(string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            return HSMessageBox.Show(message, Properties.Resources.ShowTips, MessageBoxButtons.YesNo, MessageBoxIcon.Information, dialogShownAction, useMnemonic);
        }
        /// <summary>
        /// 弹出警告框
        /// </summary>
        /// <param name="message">警告信息</param>
        public static DialogResult ShowWarning(string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            return HSMessageBox.Show(message, Properties.Resources.ShowWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning, dialogShownAction, useMnemonic);
        }
        /// <summary>
        /// Unlike ShowErrorYesNo and ShowConfirmYesNo, this returns the raw DialogResult and takes
        /// no countdown, so callers compare against DialogResult.Yes themselves.
        /// </summary>
        public static DialogResult ShowWarningYesNo(string message, Action dialogShownAction = null, bool useMnemonic = false)
        {
            return HSMessageBox.Show(message, Properties.Resources.ShowWarning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, dialogShownAction, useMnemonic);
        }

        /// <summary>
        /// 弹出错误框
        /// </summary>
        /// <param name="message">错误信息</param>
        /// <param name="owner">显示在该窗口之上</param>
        public static DialogResult ShowError(string message, Action dialogShownAction = null, bool useMnemonic = false, IWin32Window owner = null)
        {
            return HSMessageBox.Show(message, Properties.Resources.ShowError, MessageBoxButtons.OK, MessageBoxIcon.Error, dialogShownAction, useMnemonic, 0, owner);
        }

        /// <summary>
        /// 弹出错误框 是 否
        /// </summary>
        /// <param name="message">错误信息</param>
        /// <returns>是为true、否为false</returns>
        public static bool ShowErrorYesNo(string message, int countDown = 0, Action dialogShownAction = null, bool useMnemonic = false)
        {
            // True only for Yes; No or any other result gives false. countDown is passed as the
            // last argument to Show.
            return DialogResult.Yes == HSMessageBox.Show(message, Properties.Resources.ShowError, MessageBoxButtons.YesNo, MessageBoxIcon.Error, dialogShownAction, useMnemonic, countDown);
        }


        /// <summary>
        /// 弹出确认框，并返回是否确认
        /// </summary>
        /// <param name="prompt">提示信息</param>
        /// <returns>是否确认</returns>
        public static bool ShowConfirmYesNo(string prompt, int countDown = 0, Action dialogShownAction = null, bool useMnemonic = false)
        {

            // Same Yes comparison as ShowErrorYesNo, but with the confirm caption and the question
            // icon.
            return DialogResult.Yes == HSMessageBox.Show(prompt, Properties.Resources.ShowConfirm, MessageBoxButtons.YesNo, MessageBoxIcon.Question, dialogShownAction, useMnemonic, countDown);
        }
        /// <summary>
        /// The YesNoCancel counterpart of ShowConfirmYesNo; it takes no countdown and returns the
        /// DialogResult as is.
        /// </summary>
        public static DialogResult ShowConfirmYesNoCancel(string prompt, Action dialogShownAction = null, bool useMnemonic = false)
        {
            return HSMessageBox.Show(prompt, Properties.Resources.ShowConfirm, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, dialogShownAction, useMnemonic);
        }

    }
}
