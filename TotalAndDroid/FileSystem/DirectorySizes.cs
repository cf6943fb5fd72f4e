/*
 * Holds sizes by directory path, tagged with the root path they were gathered under. Callers fill
 * it through Add, and Sizes hands out the same dictionary instance, so changes made through either
 * are seen by both.
 */
namespace TotalAndDroid.FileSystem {
    using System.Collections.Generic;

    /// <summary>
    /// Sizes of the directories found below a root path.
    /// </summary>
    public class DirectorySizes {
        private Dictionary<string, long> sizes;
        private string rootPath;

        public DirectorySizes(string rootPath) {
            SetRootPath(rootPath);
            sizes = new Dictionary<string, long>();
        }

        public IDictionary<string, long> Sizes {
            get { return sizes; }
        }

        public string RootPath {
            get { return rootPath; }
        }

        private void SetRootPath(string path) {
            rootPath = path;
        }

        public void Add(string path, long size) {
            // Dictionary.Add throws ArgumentException if the same path is added twice.
            sizes.Add(path, size);
        }
    }
}
