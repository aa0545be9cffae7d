/*
 * Unpacks a zip embedded in this exe into a folder, registers that folder for the current user,
 * and later removes it all again. Main reads the switches and picks one of three paths: uninstall,
 * a silent install that reports only through its exit code, or the setup form. DoInstall is shared
 * by the silent path and the form's worker thread. It creates the folder, unpacks the payload,
 * copies this exe in as 卸载.exe, adds two shortcuts and writes the per-user uninstall registry key.
 * Uninstall runs in two processes: the installed copy removes the shortcuts and the registry key,
 * then starts a temp copy with /final that deletes the folder and schedules deletion of its own
 * file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// ETS2手机方向盘 v3.7.0 — 安装器/卸载器（单个 exe，双击即用）
/// 用法：
///   安装器.exe                 弹出安装界面
///   安装器.exe /S              静默安装到默认位置
///   安装器.exe /S /D=D:\xx     静默安装到指定目录
///   卸载.exe /uninstall        弹出卸载确认
///   卸载.exe /uninstall /S     静默卸载
/// 文件包直接嵌在本 exe 里（payload.zip），解压即可，不依赖任何额外环境。
/// </summary>
internal static class Inst
{
    const string AppName = "ETS2 手机方向盘";
    const string Ver = "3.7.0";
    const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ETS2Wheel";
    const string PayloadRes = "payload.zip";
    internal const string MainExe = "ETS2手机方向盘.exe";

    // 默认装在当前用户自己的目录下，不用管理员权限
    static string DefaultDir
    {
        get
        {
            string b = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(b, "ETS2手机方向盘");
        }
    }

    /// <summary>
    /// Runs on a single-threaded apartment, which the Windows Forms dialogs and the WScript.Shell
    /// COM object used for shortcuts expect.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        bool silent = false, uninst = false, final = false;
        string dir = null;
        // Only the slash forms are matched case-insensitively; -s, --silent and --uninstall must
        // match exactly. Any argument starting with /final sets final. /D= takes the rest with
        // outer quotes trimmed, so /D="D:\Games\Wheel" gives D:\Games\Wheel, and a later /D=
        // overrides an earlier one.
        foreach (string a in args)
        {
            string x = a.Trim();
            if (x.Equals("/S", StringComparison.OrdinalIgnoreCase) || x == "-s" || x == "--silent") silent = true;
            else if (x.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) || x == "--uninstall") uninst = true;
            else if (x.StartsWith("/final", StringComparison.OrdinalIgnoreCase)) final = true;
            else if (x.StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) dir = x.Substring(3).Trim('"');
        }

        if (uninst)
        {
            // 命令行传了 /D= 就用命令行的；否则用环境变量里传过来的目录，再不行用本 exe 所在目录
            if (string.IsNullOrEmpty(dir)) dir = Environment.GetEnvironmentVariable("ETS2UN_DIR");
            // BaseDirectory ends with a backslash; trimming it puts this fallback in the same form
            // as the other two sources before GetFullPath.
            if (string.IsNullOrEmpty(dir)) dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            RunUninstall(silent, Path.GetFullPath(dir), final);
            return;
        }

        if (dir == null) dir = DefaultDir;
        dir = Path.GetFullPath(dir);

        // Exit codes: 0 on success, 2 when DoInstall reports an error (the message goes to
        // stderr), 1 when an exception escapes.
        if (silent)
        {
            string err;
            try
            {
                bool ok = DoInstall(dir, true, out err);
                if (!ok) { Console.Error.WriteLine(err); Environment.Exit(2); }
                Environment.Exit(0);
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.Exit(1); }
            return;
        }

        // ---------- GUI ----------
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm(dir));
    }

    // ================= 安装 =================
    public static bool DoInstall(string dir, bool quiet, out string err, Action<int, string> report = null)
    {
        err = null;
        try
        {
            if (report != null) report(0, "准备目录…");
            Directory.CreateDirectory(dir);

            if (report != null) report(5, "解压程序文件…");
            ExtractPayload(dir, quiet ? null : report);

            // 把本安装器自身也放进去，作为卸载器
            try
            {
                // The copy is skipped when this exe already is the target file, since it cannot
                // overwrite itself. Any copy failure is swallowed, so the install still succeeds
                // even if the 卸载.exe named in the registry entry was not written.
                string self = Assembly.GetExecutingAssembly().Location;
                string selfCopy = Path.Combine(dir, "卸载.exe");
                if (!string.Equals(self, selfCopy, StringComparison.OrdinalIgnoreCase))
                    File.Copy(self, selfCopy, true);
            }
            catch { }

            if (report != null) report(92, "创建快捷方式…");
            // Both shortcuts are always created here; the setup form deletes the desktop one
            // afterwards when its box is unchecked.
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string startmenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string lnkDesk = Path.Combine(desk, "ETS2 手机方向盘.lnk");
            string lnkMenu = Path.Combine(startmenu, "ETS2 手机方向盘.lnk");
            string exe = Path.Combine(dir, MainExe);
            MakeShortcut(lnkDesk, exe, dir);
            MakeShortcut(lnkMenu, exe, dir);

            if (report != null) report(96, "写入卸载信息…");
            // Written after the files are in place so that EstimatedSize counts them, including
            // the uninstaller copy.
            WriteUninstallKey(dir);

            if (report != null) report(100, "完成");
            return true;
        }
        catch (Exception ex) { err = ex.Message; return false; }
    }

    /// <summary>
    /// Takes the folder part of the first entry as a common prefix and strips it from every entry
    /// that starts with it. A zip whose entries all sit under app/ therefore lands directly in dir,
    /// while a first entry with no folder disables stripping.
    /// </summary>
    static void ExtractPayload(string dir, Action<int, string> report)
    {
        // The trailing separator keeps a sibling such as C:\Wheel2 from passing the containment
        // check for C:\Wheel.
        string dirPrefix = dir.TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadRes);
        if (s == null) throw new Exception("安装包损坏：找不到内嵌文件。");
        using (s)
        using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            int total = zip.Entries.Count, done = 0;
            string strip = null;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string rel = e.FullName.Replace('/', '\\');
                if (strip == null)
                {
                    int p = rel.IndexOf('\\');
                    strip = p >= 0 ? rel.Substring(0, p + 1) : "";
                }
                // Entries that do not begin with the prefix keep their full relative path.
                if (strip.Length > 0 && rel.StartsWith(strip, StringComparison.OrdinalIgnoreCase))
                    rel = rel.Substring(strip.Length);

                // The prefix folder's own entry becomes empty and is skipped, but it still counts
                // toward progress.
                if (rel.Length > 0)
                {
                    // GetFullPath resolves any .. segments. An entry that ends up outside dir
                    // aborts the whole install, and files already extracted stay in place.
                    string full = Path.GetFullPath(Path.Combine(dir, rel));
                    if (!full.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("安装包内容异常：" + e.FullName);

                    // Zip folder entries end in a separator, which has already been turned into a
                    // backslash.
                    if (rel.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(full);
                    }
                    else
                    {
                        string parent = Path.GetDirectoryName(full);
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        e.ExtractToFile(full, true);
                    }
                }

                done++;
                // Progress is reported every 25 entries and on the last one. With 200 entries, the
                // 100th gives 5 + (int)(85.0 * 100 / 200) = 47. An empty zip never enters the
                // loop, so there is no division by zero.
                if (report != null) { if (done % 25 == 0 || done == total) report(5 + (int)(85.0 * done / total), "解压程序文件… " + done + "/" + total); }
            }
        }
    }

    /// <summary>
    /// Uses late-bound COM through dynamic. Any failure, including a missing ProgID, silently
    /// leaves no shortcut. ",0" selects the first icon embedded in the target exe.
    /// </summary>
    static void MakeShortcut(string lnkPath, string target, string workDir)
    {
        try
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            dynamic sh = Activator.CreateInstance(t);
            dynamic sc = sh.CreateShortcut(lnkPath);
            sc.TargetPath = target;
            sc.WorkingDirectory = workDir;
            sc.IconLocation = target + ",0";
            sc.Description = AppName + " v" + Ver;
            sc.Save();
        }
        catch { }
    }

    /// <summary>
    /// CreateSubKey opens the key if it exists, so a reinstall overwrites the values in place. HKCU
    /// needs no elevation.
    /// </summary>
    static void WriteUninstallKey(string dir)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstKey))
        {
            if (k == null) return;
            string unins = Path.Combine(dir, "卸载.exe");
            k.SetValue("DisplayName", AppName + " v" + Ver);
            k.SetValue("DisplayVersion", Ver);
            k.SetValue("Publisher", "个人项目（非 SCS Software 官方产品）");
            k.SetValue("InstallLocation", dir);
            k.SetValue("DisplayIcon", Path.Combine(dir, MainExe));
            // The path is quoted because the install folder may contain spaces. The quiet form
            // adds /S, which Main turns into a silent uninstall.
            k.SetValue("UninstallString", "\"" + unins + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + unins + "\" /uninstall /S");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            try
            {
                long size = 0;
                foreach (var f in new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories))
                    size += f.Length;
                // Stored in KB: 36,700,160 bytes gives 35,840. If enumeration fails, only this
                // value is skipped and the others remain.
                k.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
            }
            catch { }
        }
    }

    // ================= 卸载 =================
    static void RunUninstall(bool silent, string dir, bool final)
    {
        // The /final stage runs from the temp copy, with dir taken from ETS2UN_DIR. ping -n 3
        // makes cmd wait about two seconds so this process can exit and release its exe before del
        // runs.
        if (final)
        {
            DeleteDir(dir, silent);
            // 临时目录里的这份副本稍等片刻后由 cmd 删掉
            try
            {
                var del = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + Assembly.GetExecutingAssembly().Location + "\"");
                del.UseShellExecute = false; del.CreateNoWindow = true;
                Process.Start(del);
            }
            catch { }
            if (!silent) MessageBox.Show("卸载完成。", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The confirmation defaults to No, so pressing Enter cancels.
        if (!silent)
        {
            var r = MessageBox.Show("确定要卸载 " + AppName + " v" + Ver + " 吗？\r\n\r\n" +
                "安装目录：" + dir + "\r\n（操作记录、pair.json 等一起删除，卸载后不可恢复）",
                "卸载 " + AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;
        }

        // Installed processes are ended first so their files are no longer locked when the folder
        // is deleted.
        KillRunning(dir);

        // 删桌面和开始菜单快捷方式（只删我们装的那个名字）
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ETS2 手机方向盘.lnk")); } catch { }
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ETS2 手机方向盘.lnk")); } catch { }
        // Passing false means a missing key does not throw.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey, false); } catch { }

        // 自己不能删自己（被占用），先复制到临时目录再跑一次，由那个副本擦掉安装目录
        string self = Assembly.GetExecutingAssembly().Location;
        // The GUID in N format gives 32 hex digits, so repeated uninstalls never collide on the
        // temp name.
        string tmp = Path.Combine(Path.GetTempPath(), "ets2un_" + Guid.NewGuid().ToString("N") + ".exe");
        // The folder path reaches the child through an inherited environment variable, and /S is
        // passed along. If the copy or the launch fails, this process deletes the folder itself
        // and shows the completion message when not silent.
        try
        {
            File.Copy(self, tmp, true);
            var psi = new ProcessStartInfo(tmp, "/uninstall" + (silent ? " /S" : "") + " /final");
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.EnvironmentVariables["ETS2UN_DIR"] = dir;
            Process.Start(psi);
            // 只要 /final 能跑起来，外层这一份立即退出。如果 /final 没起来，走下面兜底
        }
        catch { DeleteDir(dir, silent); if (!silent) MessageBox.Show("卸载完成。", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }

    /// <summary>
    /// Makes up to six attempts, sleeping 400 ms after each failure. It stops at the first success
    /// or when the folder is already gone. Only the final state is reported, and only when not
    /// silent.
    /// </summary>
    public static void DeleteDir(string dir, bool silent)
    {
        for (int i = 0; i < 6; i++)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); break; }
            catch { Thread.Sleep(400); }
        }
        if (Directory.Exists(dir) && !silent)
            MessageBox.Show("有文件删不掉（可能还开着程序），请手动删除：" + dir, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Lets the setup form end running copies before it overwrites their files.
    /// </summary>
    public static void KillRunningPublic(string dir) { KillRunning(dir); }

    // 进程名以「ETS2」开头的直接结束；
    // python/pythonw/python3 等则检查 MainModule.FileName 是否落在安装目录下，
    // 再结束，避免误杀别的程序自带的 python 进程。
    static void KillRunning(string dir)
    {
        string prefix = dir.TrimEnd('\\') + "\\";
        // This process is skipped because its own name can also pass the ETS2 prefix test; the
        // temp copy ets2un_… does, case-insensitively.
        int selfId = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                if (p.Id == selfId) continue;
                if (p.ProcessName.StartsWith("ETS2", StringComparison.OrdinalIgnoreCase))
                {
                    // Waits up to 3 s per process so its file handles are released before files
                    // are deleted or overwritten.
                    p.Kill(); p.WaitForExit(3000); continue;
                }
                if (p.ProcessName.StartsWith("python", StringComparison.OrdinalIgnoreCase))
                {
                    string path = null;
                    // MainModule can throw, for example for a process of another bitness or
                    // without access; such a process gets a null path and is left running.
                    try { path = p.MainModule.FileName; } catch { }
                    if (path != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    { p.Kill(); p.WaitForExit(3000); }
                }
            }
            catch { }
        }
    }
}

/// <summary>安装界面</summary>
internal class SetupForm : Form
{
    /// <summary>
    /// Dark palette shared by the form, the text box, the labels and StyleButton.
    /// </summary>
    static readonly Color Bg = Color.FromArgb(11, 11, 13);
    static readonly Color Panel = Color.FromArgb(22, 22, 25);
    static readonly Color Fg = Color.FromArgb(198, 198, 206);
    static readonly Color Dim = Color.FromArgb(140, 140, 150);
    static readonly Color Accent = Color.FromArgb(232, 184, 120);

    TextBox _path;
    CheckBox _desk, _start;
    ProgressBar _bar;
    Label _stat;
    Button _ok, _cancel;
    /// <summary>
    /// Set while the worker thread runs, so a second click on OK cannot start another install.
    /// </summary>
    bool _busy;

    public SetupForm(string dir)
    {
        Text = "安装 ETS2 手机方向盘 v3.5.1";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 372);
        BackColor = Bg; ForeColor = Fg;
        Font = new Font("Microsoft YaHei UI", 9f);
        // An icon extraction failure is ignored and the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var title = new Label { Text = "ETS2 手机方向盘", Font = new Font("Microsoft YaHei UI", 17f, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(26, 22) };
        Controls.Add(title);
        var sub = new Label { Text = "v3.5.1 · Windows 端（vJoy 方向盘版）", ForeColor = Accent, AutoSize = true, Location = new Point(29, 64) };
        Controls.Add(sub);
        var note = new Label { Text = "先装 vJoy + ViGEmBus 再装本程序，游戏里才认得出方向盘。\r\n本程序是玩家自制工具，与 SCS Software 无关；使用风险自担。", ForeColor = Dim, AutoSize = true, Location = new Point(29, 90) };
        Controls.Add(note);

        var lb = new Label { Text = "安装到", ForeColor = Dim, AutoSize = true, Location = new Point(29, 146) };
        Controls.Add(lb);
        _path = new TextBox { Text = dir, Location = new Point(29, 168), Size = new Size(424, 26), BackColor = Panel, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(_path);
        var browse = new Button { Text = "浏览…", Location = new Point(460, 167), Size = new Size(74, 27) };
        StyleButton(browse, false);
        // The dialog opens at the typed path only if that folder exists; otherwise it uses its own
        // default.
        browse.Click += delegate
        {
            using (var fb = new FolderBrowserDialog { Description = "选择安装位置" })
            {
                if (Directory.Exists(_path.Text)) fb.SelectedPath = _path.Text;
                if (fb.ShowDialog(this) == DialogResult.OK) _path.Text = fb.SelectedPath;
            }
        };
        Controls.Add(browse);

        // DoInstall creates the desktop shortcut regardless of this box; when it is unchecked, the
        // shortcut is deleted after a successful install.
        _desk = new CheckBox { Text = "在桌面创建快捷方式", Checked = true, ForeColor = Fg, AutoSize = true, Location = new Point(29, 208) };
        Controls.Add(_desk);
        _start = new CheckBox { Text = "装完立即启动", Checked = true, ForeColor = Fg, AutoSize = true, Location = new Point(200, 208) };
        Controls.Add(_start);

        _bar = new ProgressBar { Location = new Point(29, 250), Size = new Size(505, 8), Style = ProgressBarStyle.Continuous, Maximum = 100 };
        Controls.Add(_bar);
        _stat = new Label { Text = "点「开始安装」把文件铺开（约 35 MB，含运行环境，无需另装 Python）。", ForeColor = Dim, AutoSize = false, Location = new Point(29, 266), Size = new Size(505, 40) };
        Controls.Add(_stat);

        _ok = new Button { Text = "开始安装", Location = new Point(352, 312), Size = new Size(104, 34) };
        StyleButton(_ok, true);
        _ok.Click += OnInstall;
        Controls.Add(_ok);
        _cancel = new Button { Text = "取消", Location = new Point(464, 312), Size = new Size(70, 34) };
        StyleButton(_cancel, false);
        _cancel.Click += delegate { Close(); };
        Controls.Add(_cancel);
    }

    /// <summary>
    /// UseVisualStyleBackColor must be false for BackColor to show on a flat button.
    /// </summary>
    static void StyleButton(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 1;
        b.UseVisualStyleBackColor = false;
        if (primary) { b.BackColor = Accent; b.ForeColor = Color.FromArgb(26, 18, 8); b.FlatAppearance.BorderColor = Accent; }
        else { b.BackColor = Color.FromArgb(26, 26, 29); b.ForeColor = Fg; b.FlatAppearance.BorderColor = Color.FromArgb(48, 48, 54); }
    }

    // The close box is ignored while the background install runs, so it is not cut off halfway.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_busy) e.Cancel = true;
        base.OnFormClosing(e);
    }

    void OnInstall(object sender, EventArgs e)
    {
        if (_busy) return;
        string dir = _path.Text.Trim();
        if (dir.Length == 0) { MessageBox.Show("请填写安装目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // GetFullPath throws on malformed paths, such as ones with invalid characters, which is
        // turned into a warning instead of a crash.
        try { dir = Path.GetFullPath(dir); } catch { MessageBox.Show("安装目录不合法。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // An existing install is recognised by the main exe being present; either warning defaults
        // to No.
        if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length > 0)
        {
            string f = Path.Combine(dir, Inst.MainExe);
            string msg;
            if (File.Exists(f))
                msg = "这个目录里已经有一份安装，继续会直接覆盖（新版。老版的设置文件会保留）。\r\n\r\n继续安装吗？";
            else
                msg = "这个目录不是空的，继续会把文件写进去（同名文件将被覆盖）。\r\n\r\n继续安装吗？";
            if (MessageBox.Show(msg, "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        }

        _busy = true;
        _ok.Enabled = false; _cancel.Enabled = false; _path.Enabled = false;
        foreach (Control c in Controls) if (c is TextBox || c is CheckBox) c.Enabled = false;

        // The worker first ends any running processes from the target folder so locked files can
        // be overwritten. Progress goes back to the UI thread through BeginInvoke, because
        // controls can only be touched on the thread that created them. IsBackground keeps this
        // thread from holding the process open.
        new Thread(delegate ()
        {
            string err;
            Inst.KillRunningPublic(dir);
            bool ok = Inst.DoInstall(dir, false, out err, delegate (int p, string s)
            {
                BeginInvoke(new Action(delegate
                {
                    // Clamped because setting ProgressBar.Value outside 0..Maximum throws.
                    if (p < 0) p = 0; if (p > 100) p = 100;
                    _bar.Value = p; _stat.Text = s;
                }));
            });
            BeginInvoke(new Action(delegate
            {
                // On failure, _busy is cleared and OK, Cancel and the path box are re-enabled so
                // the user can pick another folder and retry.
                if (!ok)
                {
                    _busy = false;
                    _ok.Enabled = true; _cancel.Enabled = true; _path.Enabled = true;
                    MessageBox.Show("安装失败：\r\n\r\n" + err + "\r\n\r\n如果选的是 C:\\Program Files 之类的位置，换个用户目录再试。", "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (!_desk.Checked)
                {
                    try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ETS2 手机方向盘.lnk")); } catch { }
                }
                _busy = false;
                _stat.Text = "安装完成，位置：" + dir;
                _ok.Text = "完成";
                _ok.Enabled = true;
                // OnInstall is removed so the same button now acts as Finish. The new handler
                // reads the launch checkbox at click time, ignores a failed launch and then closes
                // the form.
                _ok.Click -= OnInstall;
                _ok.Click += delegate
                {
                    if (_start.Checked)
                    {
                        try { var psi = new ProcessStartInfo(Path.Combine(dir, Inst.MainExe)); psi.WorkingDirectory = dir; psi.UseShellExecute = true; Process.Start(psi); }
                        catch { }
                    }
                    Close();
                };
                _cancel.Enabled = true;
            }));
        })
        { IsBackground = true }.Start();
    }
}
