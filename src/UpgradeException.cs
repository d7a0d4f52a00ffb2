/*
 * Update error carrying a numeric code and a description, which ToShortString joins into one line.
 */
using System;

namespace TORREBEX.Update
{
    public class UpgradeException : Exception
    {
        public UpgradeException(int errorNo, string errorInfo)
        {
            this.ErrorNo = errorNo;
            this.ErrorInfo = errorInfo;
        }

        public int ErrorNo
        {
            get;
            set;
        }

        public string ErrorInfo
        {
            get;
            set;
        }


        /// <summary>
        /// ErrorNo 5 with ErrorInfo "timeout" gives "[5] timeout".
        /// </summary>
        public string ToShortString()
        {
            return String.Format("[{0}] {1}", ErrorNo, ErrorInfo);
        }
    }
}
