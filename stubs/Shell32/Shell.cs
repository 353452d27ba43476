// Stand-in for the Windows shell (Shell32, COM): there are no shell folders or shortcuts on this machine.
// The shell opens existing folders and files; an item is no shortcut, and its link target is the item itself.
using System.IO;

namespace Shell32
{
    public class Shell
    {
        public Folder NameSpace(object vDir)
        {
            string path = vDir as string;
            return Directory.Exists(path) ? new Folder(path) : null;
        }
    }

    public class Folder
    {
        private readonly string _Path;

        internal Folder(string APath)
        {
            _Path = APath;
        }

        public FolderItem ParseName(string bName)
        {
            string path = System.IO.Path.Combine(_Path, bName);
            return File.Exists(path) || Directory.Exists(path) ? new ShellFolderItem(path) : null;
        }
    }

    public class ShellFolderItem : FolderItem
    {
        private readonly string _Path;

        internal ShellFolderItem(string APath)
        {
            _Path = APath;
            Name = System.IO.Path.GetFileName(APath);
        }

        public string Name { get; set; }

        public object GetLink => new ShellLinkObject { Path = _Path };

        public bool IsLink => false;
    }

    public class ShellLinkObject
    {
        public string Path { get; set; }
    }
}
