/*
 * Error numbers that Updater and WebFileUpdater pass to UpgradeException, taken from
 * UpdateErrorNo so that both report the same numbers.
 */
namespace TORREBEX.Update
{
    internal static class ErrorCode
    {
        public const int UPDATEEXCEPTION_CANCEL = (int)UpdateErrorNo.Cancel;                // 用户取消
        public const int UPDATEEXCEPTION_NO_UPDATE = (int)UpdateErrorNo.NoUpdate;           // 无需升级
        public const int UPDATEEXCEPTION_UPDATE_ERROR = (int)UpdateErrorNo.UpdateError;     // 更新异常
        public const int T2EXCEPTION = (int)UpdateErrorNo.T2NotInitialed;                   // T2未初始化
        public const int KERNELEXCEPTION_DEFAULT = (int)UpdateErrorNo.InitUpdaterError;     // 初始化更新程序失败
        public const int UPDATEEXCEPTION_RESTART_ERROR = (int)UpdateErrorNo.RestartError;   // 重启程序失败
    }
}
