// Stand-in for the Windows shell's COM object WScript.Shell, which writes .lnk shortcuts. Mono has
// no COM, so the setup compiles this class in where the build is not for Windows. Its shortcut
// file is plain text: the target on the first line, the working folder on the second.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
    }

    public class Shortcut
    {
        readonly string path;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }

        public Shortcut(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            TargetPath = lines.Length > 0 ? lines[0] : "";
            WorkingDirectory = lines.Length > 1 ? lines[1] : "";
        }

        public void Save() { File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory }); }
    }
}
