/*
 * Holds a path string and a list of named entries, each flagged as a directory or not.
 */
namespace Baton.Model.SaeolOracle
{
    public class SaeolBoardAttachFile
    {
        public string CurrentPath { get; set; } // 시스템경로 이름만 나옴
        public List<FtpItem> FtpItems { get; set; }
    }

    public class FtpItem
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
    }
}
