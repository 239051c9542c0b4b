/*
 * Tests the setup program two ways. The first launches FenbeNix.Setup.exe from the test's base
 * directory with --install and checks its exit code, stderr and installed files. The second builds
 * its form through reflection, sets private fields and clicks install on a Windows Forms
 * synchronization context. Each success test uses a new temp folder, and each failure test passes
 * a path that GetTempFileName has already created as a file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SetupTests {
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call yields a fresh,
    /// not-yet-created folder name.
    /// </summary>
    static string NewFolder() => Path.Combine(Path.GetTempPath(), "fenbenix-" + Guid.NewGuid().ToString("N"));

    static (int code, string err) RunSetup(string folder) {
        var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenbeNix.Setup.exe"), "--install \"" + folder + "\"") { UseShellExecute = false, RedirectStandardError = true };
        // Stderr is read to the end before WaitForExit, so a full pipe cannot stall the child
        // while the test waits.
        using (var p = Process.Start(psi)) { var err = p.StandardError.ReadToEnd(); p.WaitForExit(); return (p.ExitCode, err); }
    }

    [Fact]
    public void CommandLineInstallsAndVerifies() {
        var folder = NewFolder();
        Assert.Equal(0, RunSetup(folder).code);
        Assert.True(File.Exists(Path.Combine(folder, "fenbenix_reader.exe")));
        Assert.StartsWith("FenbeNix 0.10.8", File.ReadAllText(Path.Combine(folder, "INSTALLATION_FENBENIX.txt")));
    }

    [Fact]
    public void CommandLineFailureExitsOneWithMessage() {
        var (code, err) = RunSetup(Path.GetTempFileName());
        Assert.Equal(1, code);
        Assert.NotEmpty(err.Trim());
    }

    // Creates SetupForm as Main does, clicks « Installer » and pumps messages until the install ends.
    static T Field<T>(Form form, string name) => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    static (string status, Button install) InstallInWindow(string folder) {
        var old = SynchronizationContext.Current;
        // With this context, the form's continuations post back to this thread, where DoEvents
        // below runs them. The previous context is restored in finally.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try {
            // Passing true lets Activator use a non-public constructor. "Setup+SetupForm" names a
            // nested type.
            using (var form = (Form)Activator.CreateInstance(Type.GetType("Setup+SetupForm, FenbeNix.Setup"), true)) {
                form.Show();
                Field<TextBox>(form, "path").Text = folder; Field<CheckBox>(form, "run").Checked = false;
                var install = Field<Button>(form, "install"); var status = Field<Label>(form, "status");
                install.PerformClick();
                // Polls while the status ends with an ellipsis, for at most 30 seconds. On timeout
                // the in-progress text is returned, and the callers' assertions fail.
                for (var end = DateTime.Now.AddSeconds(30); status.Text.EndsWith("…") && DateTime.Now < end;) { Application.DoEvents(); Thread.Sleep(10); }
                return (status.Text, install);
            }
        } finally { SynchronizationContext.SetSynchronizationContext(old); }
    }

    [Fact]
    public void WindowInstalls() {
        var folder = NewFolder();
        var (status, install) = InstallInWindow(folder);
        Assert.StartsWith("FenbeNix 0.10.8 est installé", status);
        Assert.Equal("Installé", install.Text);
        Assert.True(File.Exists(Path.Combine(folder, "fenbenix_reader.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "INSTALLATION_FENBENIX.txt")));
    }

    [Fact]
    public void WindowFailureGivesControlsBack() {
        var (status, install) = InstallInWindow(Path.GetTempFileName());
        Assert.StartsWith("Installation interrompue : ", status);
        Assert.True(install.Enabled);
    }
}
