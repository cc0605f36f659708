/*
 * Drives the built installer end to end as separate mono processes, then checks what it leaves on
 * disk, in Mono's registry files and on stdout and stderr. The constructor gives every test a
 * fresh temporary root, and Start launches each process with that root's HOME and start folder.
 * Start also records each process so Dispose can kill it before the root is deleted. Run, Exit and
 * Install collect exit codes and output. Press uses xdotool to answer dialogs, and its pressed set
 * keeps any one window from getting keys twice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Runs the built Setup.exe, and the uninstall.exe it installs, under Mono as a user would: each test
// has its own HOME (with Desktop/) and its own current folder, which stands for the Start menu.
public class SetupTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Bin is the folder the test assembly runs from, where Setup.exe is looked for; Stubs climbs
    /// four levels up from it to a stubs folder.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own root.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "taldelor-" + Guid.NewGuid().ToString("N"));
    readonly string home, start, dir;
    readonly List<Process> started = new List<Process>();
    readonly HashSet<string> pressed = new HashSet<string>();

    public SetupTests()
    {
        home = Path.Combine(root, "home");
        start = Path.Combine(root, "start");
        // Default install folder under HOME; tests that pass /D= check their own folder instead.
        dir = Path.Combine(home, ".local/share/Programs/TaldeLor");
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        Directory.CreateDirectory(start);
    }

    public void Dispose()
    {
        // Kill throws for processes that already ended, so errors are swallowed and cleanup still
        // reaches the folder delete.
        foreach (Process p in started) try { p.Kill(); } catch { }
        try { Directory.Delete(root, true); } catch { }
    }

    Process Start(string exe, string args)
    {
        // The exe path is quoted so folders with spaces survive; args go in raw, so callers do
        // their own quoting.
        ProcessStartInfo i = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = start
        };
        i.EnvironmentVariables["HOME"] = home;
        // MONO_IOMAP=all makes Mono accept backslashes and match paths without regard to case.
        i.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The stubs folder goes first on PATH (':' is the Unix separator), so commands found there
        // win over system ones.
        i.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        Process p = Process.Start(i);
        started.Add(p);
        return p;
    }

    static int Exit(Process p, out string stdout, out string stderr)
    {
        // Stderr is drained in the background while stdout is read to the end, so a child that
        // fills the stderr pipe cannot block both sides.
        System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
        stdout = p.StandardOutput.ReadToEnd();
        stderr = err.Result;
        // Caps the wait at 60 seconds, failing the test instead of hanging.
        Assert.True(p.WaitForExit(60000));
        return p.ExitCode;
    }

    int Run(string exe, string args, out string stderr)
    {
        string stdout;
        return Exit(Start(exe, args), out stdout, out stderr);
    }

    void Install(string args = "/S")
    {
        string stderr;
        // Stderr becomes the assert message, so a failed install shows its own error.
        Assert.True(Run(Path.Combine(Bin, "Setup.exe"), args, out stderr) == 0, stderr);
    }

    string Uninstaller { get { return Path.Combine(dir, "uninstall.exe"); } }
    string Menu(string lnk) { return Path.Combine(start, "TaldeLor", lnk); }
    string Desktop { get { return Path.Combine(home, "Desktop", "TaldeLor.lnk"); } }

    static string Xdotool(string args)
    {
        Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    // Waits for a window of that name not pressed before, then sends it the keys.
    void Press(string name, string keys)
    {
        for (int t = 0; t < 300; t++)
        {
            // xdotool prints one window id per line, and the trailing newline leaves an empty
            // entry that is skipped; 300 tries of about 100 ms give roughly 30 seconds.
            string w = Xdotool("search --onlyvisible --name \"" + name + "\"").Split('\n').FirstOrDefault(x => x != "" && !pressed.Contains(x));
            if (w != null)
            {
                pressed.Add(w);
                Thread.Sleep(500);
                Xdotool("key --window " + w + " " + keys);
                return;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException(name);
    }

    string Reg(string name)
    {
        // Mono keeps the registry as files under ~/.mono/registry with lowercased key paths; a
        // missing file means the key does not exist, so null is returned.
        string f = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/taldelor/values.xml");
        if (!File.Exists(f)) return null;
        return XDocument.Load(f).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
    }

    static void Gone(string path)
    {
        // Polls up to 100 times at 100 ms, about 10 seconds, because a path may disappear only
        // after the process removing it has exited.
        for (int t = 0; t < 100 && (File.Exists(path) || Directory.Exists(path)); t++) Thread.Sleep(100);
        Assert.False(File.Exists(path) || Directory.Exists(path), path);
    }

    void ProgramGoneDataKept()
    {
        Assert.False(File.Exists(Path.Combine(dir, "TaldeLor.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "api/config.php")));
        Assert.True(File.Exists(Path.Combine(dir, "api/data/club.json")));
    }

    [Fact]
    public void SilentInstallExtractsRegistersAndMakesShortcuts()
    {
        string other = Path.Combine(root, "elsewhere");
        string custom = Path.Combine(root, "Mon club");
        // Two /D= switches are given; the later, quoted one (its folder has a space) must win, and
        // the first folder must never be created.
        Install("/S /D=" + other + " \"/D=" + custom + "\"");

        Assert.False(Directory.Exists(other));
        foreach (string f in new[] { "TaldeLor.exe", "uninstall.exe", "api/config.php", "api/data/club.json" })
            Assert.True(File.Exists(Path.Combine(custom, f)), f);
        string exe = Path.Combine(custom, "TaldeLor.exe");
        Assert.Contains("TargetPath=" + exe, File.ReadAllLines(Menu("TaldeLor.lnk")));
        string[] pairing = File.ReadAllLines(Menu("TaldeLor - Appariements.lnk"));
        Assert.Contains("Arguments=/appariements", pairing);
        Assert.Contains("WorkingDirectory=" + custom, pairing);
        Assert.Contains("TargetPath=" + Path.Combine(custom, "uninstall.exe"), File.ReadAllLines(Menu("Désinstaller TaldeLor.lnk")));
        Assert.Contains("TargetPath=" + exe, File.ReadAllLines(Desktop));

        Assert.Equal("1.2.0", Reg("DisplayVersion"));
        Assert.Equal(custom, Reg("InstallLocation"));
        Assert.Equal("\"" + Path.Combine(custom, "uninstall.exe") + "\" /S", Reg("QuietUninstallString"));
        // EstimatedSize is in whole KiB rounded down: for example, 5000 bytes gives 4.
        long bytes = Directory.GetFiles(custom, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        Assert.Equal((bytes / 1024).ToString(), Reg("EstimatedSize"));
    }

    [Fact]
    public void FailingInstallExitsOneWithItsMessage()
    {
        string file = Path.Combine(root, "fichier");
        File.WriteAllText(file, "");
        string stderr;
        // The target sits inside a plain file, so its folder cannot be created; setup must exit
        // with 1 and write something to stderr.
        Assert.Equal(1, Run(Path.Combine(Bin, "Setup.exe"), "/S /D=" + Path.Combine(file, "TaldeLor"), out stderr));
        Assert.NotEqual("", stderr.Trim());
    }

    Process Sleeper(string folder)
    {
        Directory.CreateDirectory(folder);
        string exe = Path.Combine(folder, "TaldeLor.exe");
        // Copying /bin/sleep under the name TaldeLor.exe yields a running process with that
        // executable path: one inside the install folder and one outside it.
        File.Copy("/bin/sleep", exe);
        Process p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        started.Add(p);
        return p;
    }

    [Fact]
    public void UpdateKeepsClubDataRestoresProgramAndStopsItsOwnProcesses()
    {
        Install();
        File.WriteAllText(Path.Combine(dir, "api/config.php"), "réglages du club");
        File.WriteAllText(Path.Combine(dir, "api/data/club.json"), "adhérents");
        // Deleting the program checks that the second install puts it back while leaving the
        // edited club files alone.
        File.Delete(Path.Combine(dir, "TaldeLor.exe"));
        Process mine = Sleeper(Path.Combine(dir, "bin"));
        Process foreign = Sleeper(Path.Combine(root, "autre"));
        // Gives both sleepers time to start before the update runs.
        Thread.Sleep(500);

        Install();

        Assert.Equal("réglages du club", File.ReadAllText(Path.Combine(dir, "api/config.php")));
        Assert.Equal("adhérents", File.ReadAllText(Path.Combine(dir, "api/data/club.json")));
        Assert.True(File.Exists(Path.Combine(dir, "TaldeLor.exe")));
        // Only the process whose executable lies inside the install folder may be stopped.
        Assert.True(mine.HasExited);
        Assert.False(foreign.HasExited);
    }

    [Fact]
    public void SilentUninstallRemovesProgramAndKeepsClubData()
    {
        Install();
        string stderr;
        Assert.Equal(0, Run(Uninstaller, "/S", out stderr));

        ProgramGoneDataKept();
        Assert.False(Directory.Exists(Path.Combine(start, "TaldeLor")));
        Assert.False(File.Exists(Desktop));
        Assert.Null(Reg("DisplayName"));
        // The uninstaller may vanish only after its process ends, hence Gone; the folder itself
        // stays because it still holds the data.
        Gone(Uninstaller);
        Assert.True(Directory.Exists(dir));
    }

    [Fact]
    public void SetupWithUninstallFlagRemovesTheInstallNotItsDownloadFolder()
    {
        string downloads = Path.Combine(root, "Téléchargements");
        Directory.CreateDirectory(downloads);
        string setup = Path.Combine(downloads, "Setup.exe");
        File.Copy(Path.Combine(Bin, "Setup.exe"), setup);
        string stderr;
        // Before anything is installed, /uninstall must fail with exit code 1.
        Assert.Equal(1, Run(setup, "/uninstall /S", out stderr));
        Install();
        Assert.Equal(0, Run(setup, "/uninstall /S", out stderr));

        // The Setup.exe copy in the downloads folder must survive uninstalling.
        Assert.True(File.Exists(setup));
        ProgramGoneDataKept();
        Assert.Null(Reg("DisplayName"));
    }

    [Fact]
    public void WizardInstallsIntoDefaultFolderAndStartsTaldeLorThere()
    {
        Process p = Start(Path.Combine(Bin, "Setup.exe"), "");
        // The first window is the setup wizard; the second, titled exactly TaldeLor, is confirmed
        // with Return.
        Press("Installation de TaldeLor", "Return");
        Press("^TaldeLor$", "Return");
        string stdout, stderr;
        Assert.Equal(0, Exit(p, out stdout, out stderr));

        Assert.True(File.Exists(Path.Combine(dir, "api/data/club.json")));
        Assert.True(File.Exists(Desktop));
        // TaldeLor.exe prints its current folder to the stdout it shares with Setup, proving it
        // was started from the install folder.
        Assert.Contains("Dossier courant : " + dir, stdout);
    }

    // Installs, then answers Yes to "Désinstaller TaldeLor ?", the data question with these keys,
    // and OK to the last message.
    int UninstallAnswering(string dataKeys)
    {
        Install();
        Process p = Start(Uninstaller, "");
        Press("^TaldeLor$", "Return");
        // This pattern matches titles that start with "TaldeLor " plus at least one more
        // character, unlike the exact "^TaldeLor$" dialogs.
        Press("^TaldeLor .", dataKeys);
        Press("^TaldeLor$", "Return");
        string stdout, stderr;
        return Exit(p, out stdout, out stderr);
    }

    [Fact]
    public void InteractiveUninstallKeepsDataByDefault()
    {
        // Return takes the dialog's default button, which keeps the data.
        Assert.Equal(0, UninstallAnswering("Return"));

        ProgramGoneDataKept();
    }

    [Fact]
    public void InteractiveUninstallErasesEverythingOnYes()
    {
        string appData = Path.Combine(home, ".local/share/TaldeLor");
        Directory.CreateDirectory(appData);
        // shift+Tab moves focus back one button before Return, choosing to erase, which must also
        // remove ~/.local/share/TaldeLor.
        Assert.Equal(0, UninstallAnswering("shift+Tab Return"));

        Assert.False(Directory.Exists(appData));
        Gone(dir);
    }
}
