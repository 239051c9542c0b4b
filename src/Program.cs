/*
 * Unpacks a zip archive embedded as a manifest resource into a chosen folder, then checks each
 * file listed in an extracted SHA-256 manifest before writing a marker text file. Install is
 * reached two ways: from the command line, which maps success or any exception to exit code 0 or
 * 1, or from a Windows Forms window whose button runs Install on a worker thread and can then
 * launch the installed reader executable. Failures surface as exception messages shown to the user
 * or written to standard error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Setup {
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Only exactly two arguments with "--install" first skip the window; any other argument
        // list opens the form.
        if (args.Length == 2 && args[0] == "--install") {
            try { Install(args[1]); return 0; } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        Application.Run(new SetupForm());
        return 0;
    }
    internal static void Install(string directory) {
        // Forcing one trailing separator makes the later StartsWith checks match whole folder
        // names: against C:\App\ a path such as C:\AppX\f fails, though it would pass against
        // C:\App.
        var target = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Environment.Is64BitOperatingSystem) throw new Exception("FenbeNix nécessite Windows 64 bits.");
        Directory.CreateDirectory(target);
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FenbeNix.Payload.zip"))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
            long total = 0;
            foreach (var entry in archive.Entries) {
                // Sums the entries' uncompressed lengths and stops once the total passes 1 GiB
                // (1,073,741,824 bytes); files already written stay on disk.
                total += entry.Length; if (total > 1024L*1024L*1024L) throw new Exception("Archive trop volumineuse.");
                var full = Path.GetFullPath(Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // Rejects any entry whose resolved path leaves the target, such as one using ".."
                // segments.
                if (!full.StartsWith(target, StringComparison.OrdinalIgnoreCase)) throw new Exception("Chemin de livraison non valide.");
                // An empty Name means the entry path ends in a separator, so it only stands for a
                // folder.
                if (entry.Name.Length == 0) { Directory.CreateDirectory(full); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                // FileMode.Create overwrites a file already at that path.
                using (var input = entry.Open()) using (var output = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None)) input.CopyTo(output);
            }
        }
        var manifest = Path.Combine(target, "SHA256SUMS.txt");
        // The manifest must come from the archive; File.ReadAllLines throws if it is absent.
        foreach (var line in File.ReadAllLines(manifest)) {
            // Lines are read as 64 hex characters, two separator characters, then a relative path,
            // so 67 is the shortest line holding a one-character path; shorter lines are skipped.
            if (line.Length < 67) continue;
            var hash = line.Substring(0, 64); var rel = line.Substring(66).Replace('/', Path.DirectorySeparatorChar); var file = Path.GetFullPath(Path.Combine(target, rel));
            if (!file.StartsWith(target, StringComparison.OrdinalIgnoreCase)) throw new Exception("Manifeste non valide.");
            using (var sha = SHA256.Create()) using (var fs = File.OpenRead(file)) {
                // BitConverter gives "AB-CD" style text, turned here into "abcd"; the comparison
                // is case-sensitive, so manifest hashes must be lowercase.
                var computed = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                if (computed != hash) throw new Exception("L’intégrité du fichier " + rel + " ne peut pas être confirmée.");
            }
        }
        // Reached only after every listed file matched its hash.
        File.WriteAllText(Path.Combine(target, "INSTALLATION_FENBENIX.txt"), "FenbeNix 0.10.8\r\nInstallation locale vérifiée SHA-256.\r\nLes données utilisateur sont séparées des fichiers du programme.\r\n");
    }
    sealed class SetupForm : Form {
        readonly TextBox path = new TextBox();
        readonly Button install = new Button();
        readonly Button close = new Button();
        readonly Label status = new Label();
        readonly CheckBox run = new CheckBox();
        internal SetupForm() {
            Text = "Installer FenbeNix 0.10.8"; ClientSize = new Size(670, 385); MinimumSize = new Size(690, 425); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(248,246,240); Font = new Font("Segoe UI", 10);
            var title = new Label { Text = "FenbeNix", Font = new Font("Georgia", 24), ForeColor = Color.FromArgb(23,63,138), AutoSize=true, Location=new Point(28,28) };
            var sub = new Label { Text = "Réseau FenbeNix · Éditions · École Syrivia\r\nWindows 64 bits", AutoSize = true, Location=new Point(30,82) };
            var pathLabel = new Label { Text = "Dossier d’installation", AutoSize=true, Location=new Point(30,145) };
            // Prefers a folder on F:\ when that drive exists, otherwise a per-user folder under
            // LocalApplicationData.
            path.SetBounds(30,173,500,30); path.Text = Directory.Exists("F:\\") ? "F:\\16_FENBENIX_APP\\Application\\0.10.8" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenbeNix", "0.10.8");
            var browse = new Button { Text = "Parcourir…", Location=new Point(540,171), Size=new Size(100,32) }; browse.Click += delegate { using (var dlg = new FolderBrowserDialog()) { dlg.SelectedPath = path.Text; if (dlg.ShowDialog(this) == DialogResult.OK) path.Text = dlg.SelectedPath; } };
            run.Text = "Ouvrir FenbeNix après installation"; run.Checked = true; run.AutoSize = true; run.Location = new Point(30,222);
            // The path is copied before Task.Run so the worker never touches the TextBox; controls
            // are re-enabled only on failure, and a failed launch just changes the status text.
            install.Text = "Installer"; install.SetBounds(30,270,150,42); install.BackColor = Color.FromArgb(23,63,138); install.ForeColor = Color.White; install.Click += async delegate { install.Enabled = path.Enabled = browse.Enabled = false; status.Text = "Extraction et vérification des fichiers…"; try { var target = path.Text; await Task.Run(delegate { Install(target); }); status.Text = "FenbeNix 0.10.8 est installé. Les fichiers ont été vérifiés."; install.Text = "Installé"; if (run.Checked) { var psi = new ProcessStartInfo(Path.Combine(target, "fenbenix_reader.exe")); psi.WorkingDirectory = target; psi.UseShellExecute=true; try { Process.Start(psi); } catch (Exception ex) { status.Text = "FenbeNix 0.10.8 est installé, mais n’a pas pu être ouvert : " + ex.Message; } } } catch (Exception ex) { status.Text = "Installation interrompue : " + ex.Message; install.Enabled = path.Enabled = browse.Enabled = true; } };
            close.Text = "Fermer"; close.SetBounds(193,270,120,42); close.Click += delegate { Close(); };
            status.Text = "Choisissez votre dossier d’installation pour FenbeNix."; status.SetBounds(30,332,610,42);
            Controls.AddRange(new Control[]{title,sub,pathLabel,path,browse,run,install,close,status});
        }
    }
}
