// Stand-in for the WScript.Shell COM object, which Mono cannot create (no COM). Setup reaches it by
// its full name; Save() writes the shortcut as lines of text naming the properties Setup sets.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut { lnk = path }; }
    }

    public class Shortcut
    {
        internal string lnk;
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            File.WriteAllLines(lnk, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory, "Description=" + Description, "IconLocation=" + IconLocation });
        }
    }
}
