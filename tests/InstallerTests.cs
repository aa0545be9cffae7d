using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    static readonly string Home = Environment.GetEnvironmentVariable("HOME");

    static int Run(string exe, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        using (Process p = Process.Start(psi)) {
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static string Key { get { return Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "ets2wheel"); } }

    [Fact]
    public void Silent_install_unpacks_the_app_and_its_uninstaller_removes_it()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ets2wheel-inst-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, Run(Path.Combine(Ui.Dir, "安装器.exe"), "/S \"/D=" + dir + "\""));
        Assert.True(File.Exists(Path.Combine(dir, "ETS2手机方向盘.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "server", "main.py")));
        Assert.True(File.Exists(Path.Combine(dir, "python", "python.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "卸载.exe")));
        Assert.Contains(dir, File.ReadAllText(Path.Combine(Key, "values.xml")));

        Assert.Equal(0, Run(Path.Combine(dir, "卸载.exe"), "/uninstall /S"));
        for (int i = 0; i < 100 && Directory.Exists(dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(dir));
        Assert.False(Directory.Exists(Key));
    }

    [Fact]
    public void Closing_the_setup_window_while_it_installs_waits_for_the_install_to_finish()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ets2wheel-inst-" + Guid.NewGuid().ToString("N"));
        try {
            Ui.Run(() => {
                using (SetupForm f = new SetupForm(dir)) {
                    f.Show();
                    Ui.Get<CheckBox>(f, "_start").Checked = false;
                    Button ok = Ui.Get<Button>(f, "_ok");
                    Ui.Click(ok);
                    f.Close();
                    Assert.True(f.Visible);
                    Assert.True(Ui.Pump(() => ok.Text == "完成"), Ui.Get<Label>(f, "_stat").Text);
                    Ui.Click(ok);
                    Assert.False(f.Visible);
                }
            });
            Assert.True(File.Exists(Path.Combine(dir, "卸载.exe")));
            Assert.Contains(dir, File.ReadAllText(Path.Combine(Key, "values.xml")));
        } finally {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ETS2Wheel", false);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Silent_install_into_a_file_path_fails_with_code_2()
    {
        string file = Path.GetTempFileName();
        try { Assert.Equal(2, Run(Path.Combine(Ui.Dir, "安装器.exe"), "/S \"/D=" + file + "\"")); }
        finally { File.Delete(file); }
    }
}
