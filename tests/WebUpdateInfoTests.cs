/*
 * Tests for the update list format. One test checks that a file list encoded to XML reads back
 * with the same mode, order, sub path and status, and that the encoder agrees with Serialize. The
 * other checks the MD5 helper's output format and its result for a missing file.
 */
using System.IO;
using TORREBEX.Update;
using Xunit;

namespace TORREBEX.Update.Tests
{
    public class WebUpdateInfoTests
    {
        [Fact]
        public void FileListReadsBackWhatWasWritten()
        {
            var info = new WebUpdateInfo { UpdateMode = FileUpdateMode.Force };
            info.Files.Add(new WebUpdateFileInfo { FileId = 1, FileName = "a.dll", FileMd5 = "AB", FileSize = 3, FileVersion = "1.2" });
            // The second entry sets a sub path and a Delete status, so the round trip covers both
            // non-default fields.
            info.Files.Add(new WebUpdateFileInfo { FileId = 2, FileName = "b.dll", SubPath = "lib\\", Status = FileStatus.Delete });

            string xml = WebFileUpdater.EncodeFlieList(info);
            WebUpdateInfo back = new WebFileUpdater().GetUpdateInfo(xml);

            // The static encoder must give exactly the same text as Serialize on the same object.
            Assert.Equal(info.Serialize(), xml);
            Assert.Contains("<FileMD5>AB</FileMD5>", xml);
            Assert.Contains("<FileStatus>Delete</FileStatus>", xml);
            Assert.Equal(FileUpdateMode.Force, back.UpdateMode);
            Assert.Equal(new[] { "a.dll", "b.dll" }, back.Files.ConvertAll(f => f.FileName));
            Assert.Equal("lib\\", back.Files[1].SubPath);
            Assert.Equal(FileStatus.Delete, back.Files[1].Status);
            // Clone must copy FileVersion.
            Assert.Equal("1.2", info.Files[0].Clone().FileVersion);
        }

        [Fact]
        public void Md5IsUpperHexAndEmptyForAMissingFile()
        {
            using (var dir = new TempDir())
            {
                string file = dir.Write("a.txt", "abc");

                // The MD5 of "abc" is expected as 32 upper-case hex digits, with no separators.
                Assert.Equal("900150983CD24FB0D6963F7D28E17F72", WebFileUpdater.CalcFileMd5(file));
                // A file that does not exist yields an empty string rather than an exception.
                Assert.Equal("", WebFileUpdater.CalcFileMd5(file + ".none"));
            }
        }
    }
}
