/*
 * Shared constants for the updater: three enums of error numbers for the startup, update and
 * restart stages, plus the element and field names used in the file lists and in requests to and
 * responses from the update server.
 */
namespace TORREBEX.Update
{
    public enum SystemInitErrorNo    // 系统初始化升级程序错误号
    {
        /// <summary>
        /// The values are not consecutive: Success is 0, NoData is 17 and the others run from 3 to
        /// 5.
        /// </summary>
        Success = 0,    // 成功
        NoData = 17,    // 无需升级
        Cancel = 0x03,  // 用户取消
        Abort = 0x04,   // 系统中止
        PartDone = 0x05,// 部分完成
    }

    public enum UpdateErrorNo    // 升级程序错误号
    {
        /// <summary>
        /// These numbers overlap SystemInitErrorNo, so 3 is PartDone here but Cancel there. A raw
        /// number only has meaning together with its enum.
        /// </summary>
        Success           = 0x00,  // 成功
        Cancel            = 0x01,  // 用户取消
        Abort             = 0x02,  // 系统中止
        PartDone          = 0x03,  // 部分完成
        NoUpdate          = 0x04,  // 无需升级
        UpdateError       = 0x05,  // 更新异常
        IlleagalParam     = 0x06,  // 错误参数
        T2NotInitialed    = 0x07,  // T2未初始化
        InitT2Error       = 0x08,  // 初始化T2失败
        InitUpdaterError  = 0x09,  // 初始化更新程序失败
        RestartError      = 0x0A,  // 重启程序失败
    }


    public enum ReStartErrorNo
    {
        /// <summary>
        /// Failure codes start at 0x21 (33), above every value in the other two enums.
        /// </summary>
        Success = 0,
        IlleagaParam = 0x21,
        SourcePathNotFound = 0x22,
        CopyFilesError = 0x23,
        DeleteFilesError = 0x24,
        ReStartError = 0x25,
    }

    public class ConstNames
    {
        // 升级辅助临时文件路径
        public const string LOCALFILELIST_XML = "localfilelist.xml";

        /// <summary>
        /// 请求字段
        /// </summary>
        public const string FILEINFONODES_XML = "fileinfos";
        /// <summary>
        /// Names of the list node and the item node for file info.
        /// </summary>
        public const string FILEINFONODE_XML = "file";

        /// <summary>
        /// Field names that are sent in requests to the update server.
        /// </summary>
        public const string REQFIELD_ACTION = "UpgradeAction";
        public const string REQFIELD_USERINFO = "UserInfo";
        public const string REQFIELD_PIECENO = "PieceNo";
        public const string REQFIELD_FILENAME = "FileName";
        public const string REQFIELD_PATH = "Path";
        public const string REQFIELD_OFFSET = "Offset";
        public const string REQFIELD_SIZE = "Size";

        /// <summary>
        /// 响应字段
        /// </summary>
        public const string RESPFIELD_FILEDATA = "FileData";
        /// <summary>
        /// Field names that are read from the server's responses.
        /// </summary>
        public const string RESPFIELD_UPDATEFILES = "UpdateFiles";
        public const string RESPFIELD_NEXTPIECE = "NextPiece";
        public const string RESPFIELD_ERROR_NO = "error_no";
        public const string RESPFIELD_ERROR_INFO = "error_info";

        /// <summary>
        /// Names of the attributes of a single file-info entry.
        /// </summary>
        public const string FILEINFO_NAME = "filename";
        public const string FILEINFO_VERSION = "fileversion";
        public const string FILEINFO_SIZE = "filesize";
        public const string FILEINFO_MD5 = "fileMD5";
    }
}
