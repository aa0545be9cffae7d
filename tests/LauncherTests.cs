using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Ets2Wheel;
using Microsoft.Win32;
using Xunit;

public class LauncherTests : IDisposable
{
    static readonly Process Vendor;
    static readonly string Game = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Euro Truck Simulator 2");
    MainForm _form;

    static LauncherTests()
    {
        // The update stand-in offers 3.8.0; marking it skipped keeps the start-up check from asking.
        File.WriteAllText(Path.Combine(Ui.Dir, "launcher_update_skip.txt"), "3.8.0");
        Vendor = Ui.Python("\"" + Path.Combine(Ui.Dir, "vendor.py") + "\" --port 8790 --version 3.8.0");
        EventHandler stop = (s, e) => { try { Vendor.Kill(); } catch { } };
        AppDomain.CurrentDomain.ProcessExit += stop;
        AppDomain.CurrentDomain.DomainUnload += stop;    // the runner unloads the tests' own domain
        Ui.WaitHttp("http://127.0.0.1:8790/");
    }

    MainForm Open()
    {
        Ui.Run(() => {
            _form = new MainForm();
            _form.Show();
            Ui.Pump(() => Ui.Log(_form).Contains("[驱动]"));
        });
        return _form;
    }

    public void Dispose()
    {
        if (_form != null) Ui.Run(() => {
            if (Ui.Get<bool>(_form, "_running")) Ui.Call(_form, "StopServer");
            _form.Dispose();
        });
        File.Delete(Path.Combine(Ui.Dir, "launcher_mode.txt"));
    }

    static FlatBtn Button(Form f, string text)
    {
        return f.Controls.OfType<FlatBtn>().First(b => b.Text == text);
    }

    void StartService(MainForm f)
    {
        Ui.Click(Ui.Get<FlatBtn>(f, "_btnStart"));
        Assert.True(Ui.Pump(() => Ui.Get<string>(f, "_pairCode").Length == 6 && Ui.Get<string>(f, "_state") == "on"), Ui.Log(f));
    }

    string Join(MainForm f, string cid, string name)
    {
        string code = Ui.Get<string>(f, "_pairCode");
        return Ui.Post("http://127.0.0.1:" + Ui.Get<int>(f, "Port") + "/join", "code=" + code + "&cid=" + cid + "&name=" + name + "&kind=android");
    }

    [Fact]
    public void Window_opens_with_its_controls_trial_button_and_driver_self_check()
    {
        MainForm f = Open();
        Ui.Run(() => {
            Assert.Equal(2, f.Controls.OfType<ModeCard>().Count());
            Assert.True(f.Controls.OfType<FlatBtn>().Count() >= 12);
            Assert.Contains("[驱动] vJoy：未安装", Ui.Log(f));
            Assert.Equal("未激活 · 试用剩 " + Licensing.TrialHours + " 小时", Ui.Get<FlatBtn>(f, "_btnLic").Text);
        });
    }

    [Fact]
    public void Picking_the_usb_card_saves_the_mode_and_asks_adb()
    {
        MainForm f = Open();
        Ui.Run(() => {
            Ui.Click(Ui.Get<ModeCard>(f, "_cardUsb"));
            Assert.Equal("usb", File.ReadAllText(Path.Combine(Ui.Dir, "launcher_mode.txt")));
            Assert.True(Ui.Get<ModeCard>(f, "_cardUsb").Selected);
            Assert.False(Ui.Get<ModeCard>(f, "_cardWlan").Selected);
            Assert.True(Ui.Pump(() => Ui.Log(f).Contains("[adb] 没检测到设备")), Ui.Log(f));
        });
    }

    [Fact]
    public void Resizing_the_window_scales_its_controls()
    {
        MainForm f = Open();
        Ui.Run(() => {
            // Dragging the top edge up by 50 keeps the bottom where it was and grows the window.
            f.Bounds = new Rectangle(100, 200, 1120, 780);
            MouseEventArgs topEdge = new MouseEventArgs(MouseButtons.Left, 1, 500, 2, 0);
            Cursor.Position = new Point(600, 400);
            Ui.CallAs(typeof(Control), f, "OnMouseDown", topEdge);
            Cursor.Position = new Point(600, 350);
            Ui.CallAs(typeof(Control), f, "OnMouseMove", topEdge);
            Ui.CallAs(typeof(Control), f, "OnMouseUp", topEdge);
            Assert.Equal(new Rectangle(100, 150, 1192, 830), f.Bounds);

            f.ClientSize = new Size(1400, 975);
            Ui.Pump(() => false, 200);
            FlatBtn start = Ui.Get<FlatBtn>(f, "_btnStart");
            Assert.Equal(1.25f, start.Scale);
            Assert.Equal(188, start.Width);
            Assert.Equal(1.25f, Ui.Get<LogView>(f, "_log").Scale);
        });
    }

    [Fact]
    public void Usb_mode_reports_each_adb_state()
    {
        string list = Path.Combine(Ui.Dir, "tools", "adb", "devices.txt");
        string adb = Path.Combine(Ui.Dir, "tools", "adb", "adb.exe");
        Func<string, string> prepare = lines => {
            File.WriteAllText(list, lines);
            object r = Ui.CallAs(typeof(MainForm), null, "AdbPrepare");
            return (string)r.GetType().GetField("Short").GetValue(r);
        };
        try {
            Assert.StartsWith("没检测到设备", prepare(""));
            Assert.Equal("设备未授权", prepare("R58M\tunauthorized\n"));
            Assert.Equal("reverse 成功，1 台设备，服务监听 127.0.0.1", prepare("R58M\tdevice\n"));
            File.Move(adb, adb + ".off");
            Assert.StartsWith("没找到 adb", prepare(""));
        } finally {
            if (File.Exists(adb + ".off")) File.Move(adb + ".off", adb);
            File.WriteAllText(list, "");
        }
    }

    [Fact]
    public void Start_service_shows_pair_code_clients_and_game_hint()
    {
        MainForm f = Open();
        Ui.Run(() => {
            // With the shown port taken, the service moves to another one and the address follows, on the window's thread.
            TcpListener busy = new TcpListener(IPAddress.Any, Ui.Get<int>(f, "Port"));
            busy.Start();
            TextBox addr = Ui.Get<TextBox>(f, "_addrPrimary");
            bool offThread = false;
            addr.TextChanged += (s, e) => offThread |= addr.InvokeRequired;
            StartService(f);
            busy.Stop();
            Assert.EndsWith(":" + Ui.Get<int>(f, "Port"), addr.Text);
            Assert.False(offThread);
            Assert.Contains("[服务] v3.7.0 监听 0.0.0.0:", Ui.Log(f));
            Assert.Contains("已连接", Join(f, "aaa", "Pixel"));
            Assert.Contains("配对码不对", Ui.Post("http://127.0.0.1:" + Ui.Get<int>(f, "Port") + "/join", "code=x&cid=zzz"));
            Assert.True(Ui.Pump(() => Ui.Get<int>(f, "_clients") == 1), Ui.Log(f));
            Assert.Contains("（欧卡2 未运行）", Ui.Get<string>(f, "_gameHint"));
        });
    }

    [Fact]
    public void Devices_panel_lists_kicks_and_approves_phones()
    {
        MainForm f = Open();
        Ui.Run(() => {
            StartService(f);
            Ui.Set(f, "_prompting", true);            // the reconnect prompt is a modal box; the panel's buttons answer here
            Join(f, "aaa", "Pixel");
            Join(f, "bbb", "iPhone");
            Assert.True(Ui.Pump(() => Ui.Get<List<DevItem>>(f, "_devs").Count == 2));
            var devs = Ui.Get<List<DevItem>>(f, "_devs");
            Assert.True(devs[0].IsDriver);
            Assert.False(devs[1].IsDriver);

            Ui.Call(f, "DevicePost", "/api/devices/kick?cid=aaa", "");
            Assert.True(Ui.Pump(() => Ui.Get<List<DevItem>>(f, "_devs").Count == 1));
            Assert.True(Ui.Get<List<DevItem>>(f, "_devs")[0].IsDriver);

            Assert.Contains("等电脑上同意", Join(f, "aaa", "Pixel"));
            Assert.True(Ui.Pump(() => Ui.Get<List<PendItem>>(f, "_pends").Count == 1));
            PendItem p = Ui.Get<List<PendItem>>(f, "_pends")[0];
            Ui.Call(f, "DoDeviceAction", new DevHit(Rectangle.Empty, "deny", p.Id));
            Assert.True(Ui.Pump(() => Ui.Get<List<PendItem>>(f, "_pends").Count == 0));
            Assert.Equal(1, Ui.Get<int>(f, "_kickedCount"));

            Join(f, "aaa", "Pixel");
            Assert.True(Ui.Pump(() => Ui.Get<List<PendItem>>(f, "_pends").Count == 1));
            p = Ui.Get<List<PendItem>>(f, "_pends")[0];
            Ui.Call(f, "DoDeviceAction", new DevHit(Rectangle.Empty, "allow", p.Id));
            Assert.True(Ui.Pump(() => Ui.Get<List<DevItem>>(f, "_devs").Count == 2));
            Assert.True(Ui.Pump(() => Ui.Log(f).Contains("[同意] Pixel 请求重新连接")), Ui.Log(f));
        });
    }

    [Fact]
    public void Device_answers_that_are_malformed_or_not_ok_are_ignored()
    {
        MainForm f = Open();
        Ui.Run(() => {
            Ui.Call(f, "ApplyDevices", "{\"ok\": true, \"devices\": [{\"cid\": \"a\", \"name\": \"P\", \"role\": \"driver\"}], \"kickedCount\": 2}");
            Ui.Call(f, "ApplyDevices", "{\"ok\": tru");
            Ui.Call(f, "ApplyDevices", "{\"ok\": false, \"devices\": []}");
            Ui.Call(f, "ApplyDevices", "[1, 2]");
            var devs = Ui.Get<List<DevItem>>(f, "_devs");
            Assert.Equal("P", devs.Single().Name);
            Assert.Equal("", devs[0].Kind);
            Assert.Equal(2, Ui.Get<int>(f, "_kickedCount"));
        });
    }

    [Fact]
    public void Configure_and_restore_change_the_controls_file_or_report_a_missing_game()
    {
        if (Directory.Exists(Game)) Directory.Delete(Game, true);
        MainForm f = Open();
        Ui.Run(() => {
            StartService(f);
            Ui.Click(Button(f, "一键配置欧卡2"));
            Assert.True(Ui.Pump(() => Ui.Log(f).Contains("配置失败：没找到欧卡2 存档目录")), Ui.Log(f));

            string controls = Path.Combine(Game, "profiles", "4A6F65", "controls.sii");
            Directory.CreateDirectory(Path.GetDirectoryName(controls));
            string original = " config_lines[0]: \"mix steering `joy.lx`\"\n config_lines[1]: \"mix lookleft `keyboard.left`\"\n";
            File.WriteAllText(controls, original);
            Ui.Click(Button(f, "一键配置欧卡2"));
            Assert.True(Ui.Pump(() => Ui.Log(f).Contains("配置成功")), Ui.Log(f));
            Assert.Equal(" config_lines[0]: \"mix steering `joy.x`\"\n config_lines[1]: \"mix lookleft `keyboard.left`\"\n", File.ReadAllText(controls));

            Ui.Click(Button(f, "还原游戏配置"));
            Assert.True(Ui.Pump(() => Ui.Log(f).Contains("还原成功")), Ui.Log(f));
            Assert.Equal(original, File.ReadAllText(controls));
            Ui.Click(Button(f, "还原游戏配置"));
            Assert.True(Ui.Pump(() => Ui.Log(f).Contains("还原失败：没有可还原的备份")), Ui.Log(f));
        });
    }

    [Fact]
    public void Update_check_reports_a_newer_version_and_an_equal_one()
    {
        string url = Path.Combine(Ui.Dir, "update-url.txt");
        Process same = Ui.Python("\"" + Path.Combine(Ui.Dir, "vendor.py") + "\" --port 8791 --version 3.7.0");
        try {
            Ui.WaitHttp("http://127.0.0.1:8791/");
            MainForm f = Open();
            Ui.Run(() => {
                Assert.True(Ui.Pump(() => Ui.Log(f).Contains("[更新]")), Ui.Log(f));
                Assert.Contains("本机 v3.7.0\u3000网上最新 v3.8.0（有新版本）", Ui.Log(f));
                Assert.Equal("更新 v3.8.0", Ui.Get<FlatBtn>(f, "_btnUpd").Text);

                File.WriteAllText(url, "http://127.0.0.1:8791/\n");
                Ui.Set(f, "_updNew", "");
                Ui.Call(f, "CheckAppUpdate", true);
                Assert.True(Ui.Pump(() => Ui.Log(f).Contains("（已是最新）")), Ui.Log(f));
                Assert.Equal("检查更新", Ui.Get<FlatBtn>(f, "_btnUpd").Text);
            });
        } finally {
            File.WriteAllText(url, "http://127.0.0.1:8790/\n");
            same.Kill();
        }
    }

    [Fact]
    public void Installing_then_uninstalling_the_driver_turns_both_chips_green_and_the_vjoy_ones_back()
    {
        MainForm f = Open();
        try {
            Ui.Run(() => {
                FlatBtn drv = Ui.Get<FlatBtn>(f, "_btnDrv");
                Assert.Equal("安装驱动", drv.Text);
                Ui.Click(drv);
                Assert.True(Ui.Pump(() => !Ui.Get<bool>(f, "_drvBusy"), 40000), Ui.Log(f));
                Assert.True(Ui.Get<bool>(f, "_drvVjoy") && Ui.Get<bool>(f, "_drvVjoyDrv"), Ui.Log(f));
                Assert.True(Ui.Pump(() => Ui.Log(f).Contains("[驱动] ViGEmBus 已就绪")), Ui.Log(f));
                Assert.True(Ui.Get<bool>(f, "_drvVigem"));
                Assert.Equal("卸载驱动", drv.Text);

                // The confirm box is modal: a timer answers it 是, as the user would.
                Timer yes = new Timer { Interval = 150 };
                yes.Tick += (s, e) => {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(b => b != f).ToList()) box.DialogResult = DialogResult.Yes;
                };
                yes.Start();
                Ui.Click(drv);
                yes.Stop();
                Assert.True(Ui.Pump(() => Ui.Log(f).Contains("[驱动] vJoy 已卸载"), 40000), Ui.Log(f));
                Assert.False(Ui.Get<bool>(f, "_drvVjoy"));
                Assert.True(Ui.Get<bool>(f, "_drvVigem"));
                Assert.Equal("安装驱动", drv.Text);
            });
        } finally {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\vJoy", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\vjoy", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\ViGEmBus", false);
        }
    }

    [Fact]
    public void An_expired_trial_opens_activation_instead_of_starting()
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\ETS2Wheel"))
            k.SetValue("TrialStart", DateTime.UtcNow.AddHours(-Licensing.TrialHours - 1).Ticks.ToString());
        try {
            int opened = 0;
            Ui.Run(() => {
                Timer closer = new Timer { Interval = 150 };
                closer.Tick += (s, e) => {
                    Form af = Application.OpenForms.OfType<ActivateForm>().FirstOrDefault();
                    if (af != null) { opened++; af.Close(); }
                };
                closer.Start();
                _form = new MainForm();
                _form.Show();
                Ui.Pump(() => opened == 1, 5000);
                Assert.Equal("试用结束 · 点此激活", Ui.Get<FlatBtn>(_form, "_btnLic").Text);
                Ui.Click(Ui.Get<FlatBtn>(_form, "_btnStart"));
                closer.Stop();
                Assert.Equal(2, opened);
                Assert.False(Ui.Get<bool>(_form, "_running"));
                Ui.Pump(() => Ui.Log(_form).Contains("试用已结束"), 2000);
                Assert.Contains("「启动服务」要激活后才能用", Ui.Log(_form));
            });
        } finally {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\ETS2Wheel")) k.DeleteValue("TrialStart", false);
        }
    }

    [Fact]
    public void Activation_refuses_an_empty_key_and_a_key_the_service_refuses()
    {
        Ui.Run(() => {
            using (ActivateForm af = new ActivateForm(5)) {
                af.Show();
                TextBox key = Ui.Get<TextBox>(af, "_key");
                Label msg = Ui.Get<Label>(af, "_msg");
                Ui.Call(af, "TryActivate");
                Assert.Equal("请先输入卡密", msg.Text);
                key.Text = "ABCD-1234-EFGH";
                Ui.Call(af, "TryActivate");
                Assert.Equal("卡密无效或已被使用", msg.Text);
                Assert.True(af.Visible);
                Assert.NotEqual(DialogResult.OK, af.DialogResult);
            }
            Assert.Equal("", Licensing.Key());
            Assert.False(Licensing.Activated());
        });
    }
}
