using System.IO;

namespace RallaRia.Core.IO
{
    /// <summary>
    /// The file system that file checks go through.
    /// </summary>
    public class FileSystem
    {
        private static readonly FileSystem CurrentFileSystem = new FileSystem();

        public static FileSystem Current
        {
            get { return CurrentFileSystem; }
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }
    }
}
