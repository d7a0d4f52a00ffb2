/*
 * XML-serializable description of an update: a mode flag plus a list of per-file records, each
 * marking its file for update or deletion and giving its size, times, path and MD5. A
 * WebUpdateInfo is filled with WebUpdateFileInfo items, and Serialize turns the whole tree into an
 * XML string through XmlSerializer. The XmlElement and XmlEnum attributes fix the element names
 * and the enum text. Clone gives a separate record for one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;


namespace TORREBEX.Update
{
    [Serializable]
    public class WebUpdateInfo
    {
        /// <summary>
        /// Starts in Normal mode with an empty, non-null list, so callers can add files right away.
        /// </summary>
        public WebUpdateInfo()
        {
            UpdateMode = FileUpdateMode.Normal;
            Files = new List<WebUpdateFileInfo>();
        }

        [XmlElement("UpdateMode")]
        public FileUpdateMode UpdateMode { get; set;} 

        /// <summary>
        /// XmlElement on a list writes each item as its own repeated Files element, with no
        /// wrapping list element.
        /// </summary>
        [XmlElement("Files")]
        public List<WebUpdateFileInfo> Files { get; set; }

        public string Serialize()
        {
            string ret;
            // Serializes into memory and decodes the bytes as UTF-8, so the result is a string
            // rather than a file or a stream.
            using (MemoryStream outFile = new MemoryStream())
            {
                XmlSerializer write = new XmlSerializer(typeof(WebUpdateInfo));
                write.Serialize(outFile, this);
                ret = Encoding.UTF8.GetString(outFile.ToArray());
            }
            return ret;
        }
    }


    [Serializable]
    public enum FileUpdateMode
    {
        [XmlEnum("Normal")]
        Normal,

        [XmlEnum("Force")]
        Force,
    }





    [Serializable]
    public class WebUpdateFileInfo
    {
        /// <summary>
        /// Strings start empty rather than null, and the status starts as Update. FileVersion stays
        /// null and the three DateTime values stay at DateTime.MinValue.
        /// </summary>
        public WebUpdateFileInfo()
        {
            FileName = String.Empty;
            FileId = 0;
            FileSize = 0;
            FileTime = 0;
            SubPath = String.Empty;
            FilePath = String.Empty;
            FileMd5 = String.Empty;
            Status = FileStatus.Update;
        }

        [XmlElement("FileName")]
        public string FileName { get; set; }

        [XmlElement("FileId")]
        public Int32 FileId { get; set; }

        [XmlElement("FileSize")]
        public Int64 FileSize { get; set; }

        [XmlElement("FileTime")]
        public Int32 FileTime { get; set; }

        [XmlElement("SubPath")]
        public string SubPath { get; set; }

        [XmlElement("FilePath")]
        public string FilePath { get; set; }
        
        /// <summary>
        /// The XML element is spelled FileMD5, unlike the property name.
        /// </summary>
        [XmlElement("FileMD5")]
        public string FileMd5 { get; set; }

        [XmlElement("FileVersion")]
        public string FileVersion { get; set; }
        
        [XmlElement("FileStatus")]
        public FileStatus Status { get; set; }
        
        [XmlElement("CreationTime")]
        public DateTime CreationTime { get; set; }

        [XmlElement("LastWriteTime")]
        public DateTime LastWriteTime { get; set; }

        [XmlElement("LastAccessTime")]
        public DateTime LastAccessTime { get; set; }




        /// <summary>
        /// String.Copy throws on null, so FileMd5, FileName, FilePath and SubPath must be non-null
        /// when this is called.
        /// </summary>
        public WebUpdateFileInfo Clone()
        {
            var ret = new WebUpdateFileInfo
                {
                    FileId        = FileId,
                    FileMd5       = String.Copy(FileMd5),
                    FileName      = String.Copy(FileName),
                    FilePath      = String.Copy(FilePath),
                    FileSize      = FileSize,
                    FileTime      = FileTime,
                    FileVersion   = FileVersion,
                    Status        = Status,
                    SubPath       = String.Copy(SubPath),
                    CreationTime  = CreationTime,
                    LastAccessTime = LastAccessTime,
                    LastWriteTime  = LastWriteTime,
                };
            return ret;
        }


    }

    [Serializable]
    public enum FileStatus
    {
        [XmlEnum("Update")]
        Update,

        [XmlEnum("Delete")]
        Delete
    }

}
