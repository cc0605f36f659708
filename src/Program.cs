/*
 * Installs the bundled payload for the current user only and also uninstalls it, choosing the mode
 * from the executable's own file name and the command-line switches in Main. Install extracts the
 * embedded payload.zip into the target folder without overwriting local configuration or club
 * data. It then copies itself there as uninstall.exe, creates Start menu and desktop shortcuts,
 * and registers an uninstall entry under HKCU. Uninstall reads that folder back, removes the
 * program while keeping or erasing the data, and lets a delayed cmd.exe delete the running
 * uninstaller. SetupForm is the interactive front end: it runs Install on a worker thread and
 * marshals progress back to the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// ------------------------------------------------------------------------------------------------
//  TaldeLor — Setup installeur (.exe).
//  Variante offline : le payload (dossier TaldeLor : TaldeLor.exe, api/, …), zippé en
//  interne, est extrait dans %LOCALAPPDATA%\Programs\TaldeLor, raccourcis Démarrer/Bureau, entrée
//  "Ajouter/Supprimer des programmes" (HKCU — aucun droit administrateur).
//  Le même exécutable sert d'uninstall.exe (placé dans le dossier d'install). /S = mode silencieux.
// ------------------------------------------------------------------------------------------------

static class Setup
{
    /// <summary>
    /// Written to the registry as DisplayVersion and shown in the wizard title, so both change
    /// together.
    /// </summary>
    public const string Version = "1.2.0";
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER that Install creates, Main reads InstallLocation from in
    /// /uninstall mode, and Uninstall deletes.
    /// </summary>
    private const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaldeLor";
    /// <summary>
    /// Default target, LocalApplicationData\Programs\TaldeLor, which needs no administrator rights;
    /// SetupForm also uses it to prefill its folder box.
    /// </summary>
    public static string DefaultDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "TaldeLor");

    [STAThread]
    static int Main(string[] args)
    {
        // Exit codes: 0 means success, 1 means failure, cancellation or no registered install.
        bool silent = Array.IndexOf(args, "/S") >= 0;
        string dir = DefaultDir;
        // Everything after "/D=" is the folder; if the switch appears more than once, the last one
        // wins.
        foreach (string a in args) if (a.StartsWith("/D=")) dir = a.Substring(3);

        string self = Assembly.GetExecutingAssembly().Location;
        // As uninstall.exe, the folder holding this executable is removed. With /uninstall, it is the
        // install folder registered by Install, never the folder Setup.exe was started from, and
        // nothing is touched (exit 1) when none is registered. /D= is ignored.
        bool asUninstallExe = Path.GetFileName(self).ToLowerInvariant() == "uninstall.exe";
        bool isUninstaller = asUninstallExe || Array.IndexOf(args, "/uninstall") >= 0;
        Application.EnableVisualStyles();

        if (isUninstaller)
        {
            string installed = asUninstallExe ? Path.GetDirectoryName(self)
                               : Registry.GetValue(@"HKEY_CURRENT_USER\" + UninstKey, "InstallLocation", null) as string;
            // Running as uninstaller, the exit code is Uninstall's result.
            return installed == null ? 1 : Uninstall(installed, silent);
        }
        // A silent install always creates the desktop shortcut and reports no progress; its errors
        // go to stderr as exit code 1 instead of a dialog.
        if (silent)
        {
            try { Install(dir, true, null); return 0; }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
        }
        // Without /S the wizard takes over, and Main returns 0 whatever happens in the form.
        Application.Run(new SetupForm());
        return 0;
    }

    // ---------------------------------------------------------------- installation
    public static void Install(string dir, bool desktopShortcut, Action<int> progress)
    {
        // Kills processes started from this folder first, so the files they lock can be
        // overwritten during an update.
        StopRunning(dir);
        Directory.CreateDirectory(dir);

        // The zip is read straight from the embedded manifest resource, so the setup works offline
        // as a single file.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            // i counts every entry, including skipped ones, so progress is measured against the
            // total entry count n.
            int i = 0, n = zip.Entries.Count;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                i++;
                // Zip entry names use '/', while the prefix checks below compare against Windows
                // '\' paths.
                string rel = e.FullName.Replace('/', '\\');
                string dest = Path.GetFullPath(Path.Combine(dir, rel));
                // Entries whose resolved path falls outside the install folder (for example
                // "..\x") are skipped rather than written.
                if (!dest.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) continue; // zip-slip
                // A trailing separator marks a directory entry, which has no content to extract.
                if (rel.EndsWith(@"\"))
                {
                    Directory.CreateDirectory(dest);
                    continue;
                }
                // Préserver sur mise à jour : config locale + tout le dossier de données du club
                bool keep = rel.Equals(@"api\config.php", StringComparison.OrdinalIgnoreCase)
                            || rel.StartsWith(@"api\data\", StringComparison.OrdinalIgnoreCase);
                // The config file and anything under api\data are written only on a first install;
                // an existing copy is left as is on update.
                if (keep && File.Exists(dest)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                e.ExtractToFile(dest, true);
                // Reports every tenth entry as a percentage; for example, with n = 250 and i = 130
                // the value is 130 * 100 / 250 = 52. The final 100 is sent after registration.
                if (progress != null && i % 10 == 0) progress(i * 100 / n);
            }
        }

        // uninstall.exe = copie de ce setup (il gère la désinstallation quand il est renommé)
        File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(dir, "uninstall.exe"), true);
        string exe = Path.Combine(dir, "TaldeLor.exe");

        // Raccourcis
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TaldeLor");
        Directory.CreateDirectory(programs);
        Shortcut(Path.Combine(programs, "TaldeLor.lnk"), exe, "", dir, "Gestion du club d'échecs");
        Shortcut(Path.Combine(programs, "TaldeLor - Appariements.lnk"), exe, "/appariements", dir,
                 "Appariements de tournoi (suisse, toutes rondes)");
        Shortcut(Path.Combine(programs, "Désinstaller TaldeLor.lnk"),
                 Path.Combine(dir, "uninstall.exe"), "", dir, "Désinstaller TaldeLor");
        // The desktop path is computed even when no desktop shortcut is requested; Uninstall
        // deletes that same file name.
        string desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TaldeLor.lnk");
        if (desktopShortcut) Shortcut(desk, exe, "", dir, "Gestion du club d'échecs");

        // Ajouter/Supprimer des programmes
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstKey))
        {
            k.SetValue("DisplayName", "TaldeLor");
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", "Cercle d'échecs du Port");
            k.SetValue("DisplayIcon", exe);
            k.SetValue("InstallLocation", dir);
            // Quoting the path keeps folders with spaces working when Windows runs the
            // uninstaller.
            k.SetValue("UninstallString", "\"" + Path.Combine(dir, "uninstall.exe") + "\"");
            k.SetValue("QuietUninstallString", "\"" + Path.Combine(dir, "uninstall.exe") + "\" /S");
            k.SetValue("URLInfoAbout", "https://cercle-echecs.example/clubs");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is expressed in kilobytes, so a payload of 52,428,800 bytes is stored
            // as 51200.
            k.SetValue("EstimatedSize", (int)(DirSize(dir) / 1024), RegistryValueKind.DWord);
        }
        if (progress != null) progress(100);
    }

    // ---------------------------------------------------------------- désinstallation
    static int Uninstall(string dir, bool silent)
    {
        // In silent mode no question is asked, and the club data is always kept.
        bool eraseData = false;
        if (!silent)
        {
            DialogResult a = MessageBox.Show("Désinstaller TaldeLor ?", "TaldeLor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer but Yes, including closing the dialog, aborts with exit code 1.
            if (a != DialogResult.Yes) return 1;
            DialogResult d = MessageBox.Show(
                "Supprimer aussi les données du club (adhérents, comptabilité, documents, sauvegardes) ?\n\n" +
                "Oui : tout effacer définitivement.\nNon : garder les données pour une réinstallation (recommandé).",
                "TaldeLor — données", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            // The data question defaults to No (Button2): Yes erases, No keeps, and Cancel aborts
            // before anything is removed.
            if (d == DialogResult.Cancel) return 1;
            eraseData = d == DialogResult.Yes;
        }

        // Stops the program and its php processes so their files in this folder can be deleted.
        StopRunning(dir);

        // Suppression du programme (le dossier de données du club est préservé sauf demande contraire)
        foreach (string f in Directory.GetFiles(dir))
            if (!f.EndsWith("uninstall.exe", StringComparison.OrdinalIgnoreCase)) TryDelete(f);
        // uninstall.exe is skipped above because it is still running; the cmd script removes it
        // later.
        foreach (string d in Directory.GetDirectories(dir))
        {
            string name = Path.GetFileName(d);
            // When keeping data, only api's config.php and its data subfolder survive; every other
            // file and subfolder of api is removed.
            if (name.Equals("api", StringComparison.OrdinalIgnoreCase) && !eraseData)
            {
                // Garder api/data et api/config.php
                foreach (string f in Directory.GetFiles(d))
                    if (!Path.GetFileName(f).Equals("config.php", StringComparison.OrdinalIgnoreCase)) TryDelete(f);
                foreach (string sub in Directory.GetDirectories(d))
                    if (!Path.GetFileName(sub).Equals("data", StringComparison.OrdinalIgnoreCase)) TryDeleteDir(sub);
            }
            else TryDeleteDir(d);
        }

        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TaldeLor");
        TryDeleteDir(programs);
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TaldeLor.lnk"));
        // The LocalApplicationData\TaldeLor folder is removed only on a full erase. It is not the
        // default install folder, which sits under Programs.
        if (eraseData) TryDeleteDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldeLor"));
        // The false argument means no exception is raised when the key is already gone.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey, false); } catch { }

        // S'effacer soi-même après la fin du processus
        string cmd = "/c timeout /t 2 /nobreak >nul & del /f /q \"" + Path.Combine(dir, "uninstall.exe")
                     + "\" & rd \"" + dir + "\" 2>nul";
        // The two-second timeout gives this process time to exit and release uninstall.exe. Plain
        // rd removes the folder only if it is empty, so a kept api\data leaves the folder in
        // place.
        Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        if (!silent) MessageBox.Show(eraseData ? "TaldeLor a été désinstallé." : "TaldeLor a été désinstallé.\nLes données du club sont conservées dans :\n"
                              + Path.Combine(dir, "api", "data"), "TaldeLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    // ---------------------------------------------------------------- utilitaires
    private static void StopRunning(string dir)
    {
        // Only processes with these two names are considered, and only those whose executable path
        // starts with dir are killed.
        foreach (string n in new[] { "TaldeLor", "php" })
            foreach (Process p in Process.GetProcessesByName(n))
            {
                // MainModule can throw for processes this user cannot inspect; these are silently
                // skipped, as are kill failures. The wait is capped at 3 seconds per process.
                try { if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(3000); } }
                catch { }
            }
    }

    private static void Shortcut(string lnk, string target, string args, string workDir, string desc)
    {
        // The shortcut is built through the WScript.Shell COM object by late binding, so no
        // interop assembly is needed.
        Type t = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
        object sh = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
        Type s = sc.GetType();
        s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        s.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
        s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
        s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { desc });
        // The icon always comes from TaldeLor.exe in workDir, also for the uninstall shortcut.
        // ",0" selects its first icon.
        s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Path.Combine(workDir, "TaldeLor.exe") + ",0" });
        // Nothing is written to disk until Save is invoked; the properties set above exist only on
        // the COM object until then.
        s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    private static long DirSize(string d)
    {
        long n = 0;
        // Sums file sizes recursively in bytes; Install converts the total to kilobytes.
        foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
            n += new FileInfo(f).Length;
        return n;
    }
    /// <summary>
    /// Delete failures such as locked files are ignored so the uninstall continues with the
    /// remaining items.
    /// </summary>
    private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
    /// <summary>
    /// Recursive delete; a failure partway through may leave part of the tree behind, with no error
    /// reported.
    /// </summary>
    private static void TryDeleteDir(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { } }
}

// ------------------------------------------------------------------ interface (assistant)
class SetupForm : Form
{
    private TextBox dirBox;
    private CheckBox desk, launch;
    private Button go, browse;
    private ProgressBar bar;
    private Label status;

    /// <summary>
    /// Builds a fixed-size wizard with absolute control positions; only the Install button starts
    /// work, through Run.
    /// </summary>
    public SetupForm()
    {
        Text = "Installation de TaldeLor " + Setup.Version;
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 330);
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.White;

        PictureBox logo = new PictureBox { Location = new Point(470, 14), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom };
        try
        {
            // The logo is optional: a missing resource or an unreadable image leaves the picture
            // box empty. The bytes are copied into a MemoryStream because Image.FromStream needs
            // its stream to stay open after the resource stream is disposed.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                if (s != null) logo.Image = Image.FromStream(new MemoryStream(ReadAll(s)));
        }
        catch { }

        Label title = new Label { Text = "TaldeLor", Font = new Font("Segoe UI Semibold", 20f), ForeColor = Color.FromArgb(0, 113, 227), Location = new Point(24, 18), AutoSize = true };
        Label sub = new Label { Text = "Gestion de club d'échecs et appariements de tournois, sur votre ordinateur,\n" +
                                       "sans connexion internet. Adhérents, licences, comptabilité, reçus fiscaux, AG, statuts,\n" +
                                       "documents, Elo interne, appariements suisse, toutes rondes, équipes, festivals.",
                                Location = new Point(26, 64), Size = new Size(440, 64) };
        Label pLbl = new Label { Text = "Dossier d'installation :", Location = new Point(26, 138), AutoSize = true };
        dirBox = new TextBox { Text = Setup.DefaultDir, Location = new Point(26, 160), Width = 420 };
        browse = new Button { Text = "Parcourir…", Location = new Point(454, 158), Width = 82 };
        browse.Click += delegate
        {
            // A TaldeLor subfolder is appended to the chosen folder, so picking D:\Apps gives
            // D:\Apps\TaldeLor.
            using (FolderBrowserDialog f = new FolderBrowserDialog { SelectedPath = dirBox.Text })
                if (f.ShowDialog() == DialogResult.OK) dirBox.Text = Path.Combine(f.SelectedPath, "TaldeLor");
        };
        desk = new CheckBox { Text = "Créer un raccourci sur le Bureau", Checked = true, Location = new Point(26, 194), AutoSize = true };
        launch = new CheckBox { Text = "Lancer TaldeLor après l'installation", Checked = true, Location = new Point(26, 218), AutoSize = true };
        bar = new ProgressBar { Location = new Point(26, 252), Width = 510, Height = 14 };
        status = new Label { Text = "Aucun droit administrateur nécessaire. Vos données restent sur cet ordinateur.",
                             Location = new Point(26, 272), AutoSize = true, ForeColor = Color.DimGray };
        go = new Button { Text = "Installer", Location = new Point(436, 290), Size = new Size(100, 30),
                          BackColor = Color.FromArgb(0, 113, 227), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        // AcceptButton below also lets Enter trigger the installation.
        go.Click += delegate { Run(); };
        Controls.AddRange(new Control[] { logo, title, sub, pLbl, dirBox, browse, desk, launch, bar, status, go });
        AcceptButton = go;
    }

    /// <summary>
    /// Copies the whole stream into memory and returns the bytes.
    /// </summary>
    private static byte[] ReadAll(Stream s) { using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } }

    private void Run()
    {
        // Disabling the inputs prevents a second install from starting, or the folder from
        // changing, while the worker runs.
        go.Enabled = browse.Enabled = dirBox.Enabled = false;
        status.Text = "Installation en cours…";
        string dir = dirBox.Text.Trim();
        // Control values are read here on the UI thread, because the worker thread must not touch
        // the controls.
        bool d = desk.Checked, l = launch.Checked;
        // A background thread keeps the window responsive during extraction and does not keep the
        // process alive if the form closes.
        new Thread(delegate()
        {
            try
            {
                // Progress callbacks come from the worker, so BeginInvoke posts each update to the
                // UI thread; values are capped at 100.
                Setup.Install(dir, d, delegate(int p) { BeginInvoke(new Action(delegate { bar.Value = Math.Min(100, p); })); });
                BeginInvoke(new Action(delegate
                {
                    status.Text = "TaldeLor est installé.";
                    if (l) Process.Start(new ProcessStartInfo(Path.Combine(dir, "TaldeLor.exe")) { WorkingDirectory = dir });
                    MessageBox.Show(this, "TaldeLor est installé.\n\nAu premier lancement, créez le compte administrateur du club.\n"
                                    + "Raccourcis : menu Démarrer › TaldeLor" + (d ? " et Bureau" : "") + ".",
                                    "TaldeLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Closing the form ends Application.Run, so Main returns 0.
                    Close();
                }));
            }
            catch (Exception e)
            {
                // On failure the error message is shown and the inputs are re-enabled, so the user
                // can change the folder and retry.
                BeginInvoke(new Action(delegate { status.Text = "Échec : " + e.Message; go.Enabled = browse.Enabled = dirBox.Enabled = true; }));
            }
        }) { IsBackground = true }.Start();
    }
}
