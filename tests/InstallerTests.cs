using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
    public void Silent_install_into_a_file_path_fails_with_code_2()
    {
        string file = Path.GetTempFileName();
        try { Assert.Equal(2, Run(Path.Combine(Ui.Dir, "安装器.exe"), "/S \"/D=" + file + "\"")); }
        finally { File.Delete(file); }
    }
}
