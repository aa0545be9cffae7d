/*
 * Runs a borderless, fixed-aspect launcher window that starts a bundled Python server as a child
 * process, shows the address a phone should open, and manages virtual-gamepad drivers, app
 * updates, licensing and approval of connected devices. Button handlers start background threads
 * for the slow work (port preparation, adb setup, installers, HTTP checks), and those threads hand
 * results back to the UI thread with BeginInvoke, where fields are updated and Invalidate makes
 * OnPaint redraw everything from those fields. WinForms timers drive the recurring work: draining
 * the log queue, polling the local server's /api endpoints while it runs, rechecking drivers, and
 * one delayed update check. Log lines cross threads through a locked queue, and the static Port
 * chosen by PreparePort is read by every local HTTP call, address string and adb mapping. A start
 * runs PreparePort, then LaunchByMode, which may run adb reverse first, then StartWithHost;
 * StopServer undoes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Ets2Wheel
{
    /// <summary>
    /// All visible state lives in fields that OnPaint reads. Painting happens in the 1120×780 base
    /// coordinate space under a scale transform, while the child controls are repositioned
    /// separately by ApplyScale.
    /// </summary>
    internal class MainForm : Form
    {
        // ===== 路径与状态 =====
        private string _root, _python, _mainPy, _modeFile;
        /// <summary>
        /// Default page that CheckAppUpdate fetches when update-url.txt gives no usable line;
        /// AskUpdate also opens it when no download page was parsed.
        /// </summary>
        private const string FeedUrl = "http://ets2.download.example/";
        // 主源打不开时回退这里。
        private const string BackupFeed = "https://backup-feed.example/app/";
        // 兜底：建议的端口。实际用哪个可变，见 PreparePort。
        private const int DefaultPort = 8765;
        /// <summary>
        /// PreparePort tries DefaultPort + 0 up to DefaultPort + PortTries - 1 and fails the start
        /// if all of them stay busy.
        /// </summary>
        private const int PortTries = 8;          // 8765..8772
        /// <summary>
        /// Mutable and static because the static HttpGet/HttpPost helpers, the address strings and
        /// the adb reverse command all read it. PreparePort rewrites it before each launch, so
        /// anything built earlier may carry an older port.
        /// </summary>
        private static int Port = DefaultPort;

        // ===== 布局 =====
        private const int W = 1120;
        /// <summary>
        /// W and H are the design size: every Build location and OnPaint coordinate is in this
        /// space, DoResize keeps the window at the W:H ratio, and the scale factor is
        /// ClientSize.Width / W.
        /// </summary>
        private const int H = 780;
        /// <summary>
        /// Column and row positions shared by Build and OnPaint so the painted panels line up with
        /// the buttons placed over them.
        /// </summary>
        private const int LeftW = 350;
        private const int Col2X = 408;
        private const int Col2W = 678;
        private const int PairH = 148;
        private const int BtnY1 = 254;
        private const int BtnY2 = 312;
        private const int BtnH = 46;
        /// <summary>
        /// Bounds of the painted log panel frame; the LogView control itself is placed inside it at
        /// fixed coordinates in Build.
        /// </summary>
        private const int LogY = 380;
        private const int LogH = 216;
        /// <summary>
        /// Bounds of the painted device panel. DrawDevices stops adding rows whose bottom would
        /// pass y 736, which keeps them inside DevY + DevH = 744.
        /// </summary>
        private const int DevX = 34;
        private const int DevY = 620;
        private const int DevW = 1052;
        private const int DevH = 124;

        /// <summary>
        /// Persisted in launcher_mode.txt; LoadMode accepts only these two values and otherwise
        /// keeps "wlan".
        /// </summary>
        private string _mode = "wlan";            // "wlan" 或 "usb"
        /// <summary>
        /// Hint shown under the address. In wlan mode an empty value makes OnPaint draw its default
        /// Wi-Fi tip instead.
        /// </summary>
        private string _adbTip = "";
        /// <summary>
        /// _running is true from a successful process start until StopServer or OnProcExit.
        /// _adbReady is true only after adb reverse succeeded for the current mode.
        /// </summary>
        private bool _running, _adbReady;
        /// <summary>
        /// Written on the update-check thread and read afterwards on the UI thread to log that the
        /// backup feed answered.
        /// </summary>
        private bool _backupUsed;
        /// <summary>
        /// Set while the PreparePort thread runs, so a second click on the start button cannot
        /// launch another port preparation.
        /// </summary>
        private bool _prepBusy;
        private bool _stopping;           // true 时进程退出不刷 UI（停止按钮和进程退出会抢一次）
        /// <summary>
        /// Written from the process's stderr event thread and read by ExplainStartFail; holds only
        /// the most recent stderr line.
        /// </summary>
        private string _lastErr = "";         // 最近一行可疑的报错（端口占用 / 缺依赖 / 脚本报错）
        /// <summary>
        /// The current server process; StartWithHost disposes the previous instance before creating
        /// a new one.
        /// </summary>
        private Process _proc;
        /// <summary>
        /// Producers on any thread enqueue under _lock; only DrainLog on the UI timer dequeues and
        /// touches the log control.
        /// </summary>
        private readonly Queue<string> _logq = new Queue<string>();
        private readonly object _lock = new object();
        /// <summary>
        /// Set in OnFormClosing so the log timer stops writing into controls that are being torn
        /// down.
        /// </summary>
        private bool _stopDraining;
        private LogView _log;
        private FlatBtn _btnStart;

        // 实时数据
        private string _padName = "";
        /// <summary>
        /// -1 means no /api/info answer since the last start. It is reset on stop and exit, and the
        /// status line shows negative values as 0.
        /// </summary>
        private int _clients = -1;
        private double _hz;
        private string _gameHint = "";
        private bool _gameOk;
        /// <summary>
        /// Drives the status dot colour, the status text, the pair-code area, the device panel and
        /// whether device actions are allowed.
        /// </summary>
        private string _state = "off";   // off / starting / on / error

        // 模式按钮
        private ModeCard _cardWlan, _cardUsb;
        /// <summary>
        /// Read-only text box holding the address the phone should open; UpdateAddr keeps it in
        /// line with mode, adb state and Port.
        /// </summary>
        private TextBox _addrPrimary;

        // ===== 虚拟手柄驱动 =====
        // vJoy 是主驱动，ViGEmBus 是兜底。
        private bool _drvVjoy, _drvVjoyDrv, _drvVigem, _drvGame;
        /// <summary>
        /// _drvBusy is true during install, uninstall, reset and download. It disables the driver
        /// buttons and stops drvTimer rechecks. _drvUninstalling and _drvResetBusy only pick the
        /// busy captions, and _drvChecked forces the first DriverCheck to log.
        /// </summary>
        private bool _drvBusy, _drvUninstalling, _drvChecked;
        /// <summary>
        /// One warning line painted in the driver area; when non-empty it is drawn instead of the
        /// adapter tip.
        /// </summary>
        private string _drvNote = "";
        private FlatBtn _btnDrv, _btnDrvUpd, _btnDrvReset;
        private bool _drvResetBusy;

        /// <summary>
        /// Guards CheckDriverUpdate so only one release query runs at a time.
        /// </summary>
        private bool _chkBusy;
        /// <summary>
        /// Local and remote driver versions from the last successful update query.
        /// </summary>
        private string _vjLocal = "", _vjRemote = "", _vgLocal = "", _vgRemote = "";

        // ===== 软件自身更新 =====
        private FlatBtn _btnUpd;
        /// <summary>
        /// _updBusy blocks overlapping update checks. _updNew is non-empty only while a newer
        /// remote version is known, and then the update button calls AskUpdate directly instead of
        /// checking again.
        /// </summary>
        private bool _updBusy;
        private string _updNew = "", _updPage = "";
        /// <summary>
        /// Makes sure the delayed startup check runs once.
        /// </summary>
        private bool _firstRunCheckDone;

        // ===== 授权 =====
        private FlatBtn _btnLic;
        /// <summary>
        /// Keeps the "activated" log line to a single appearance per run.
        /// </summary>
        private bool _licAnnounced;

        // ===== 适配与配对 =====
        private string _adapterTip = "";
        /// <summary>
        /// Adapter status reported by /api/info. _adapterSeen turns true only once a non-empty tip
        /// arrived and is cleared on stop or exit.
        /// </summary>
        private bool _adapterOk = true;
        private bool _adapterSeen;
        /// <summary>
        /// Pair code and pair page URL from /api/pair. The code is cleared on stop and exit, which
        /// makes PollAsync fetch it on every poll again.
        /// </summary>
        private string _pairCode = "";
        private string _pairPage = "";
        /// <summary>
        /// Counter that throttles /api/pair polls once a code is known.
        /// </summary>
        private int _pairTick;

        // ===== 连接设备 =====
        private List<DevItem> _devs = new List<DevItem>();
        /// <summary>
        /// Replaced as whole lists by ApplyDevices, never edited in place.
        /// </summary>
        private List<PendItem> _pends = new List<PendItem>();
        /// <summary>
        /// Count of kicked devices reported by the server, shown in the device summary.
        /// </summary>
        private int _kickedCount;
        /// <summary>
        /// Clickable rectangles in base coordinates, rebuilt on every DrawDevices call.
        /// </summary>
        private readonly List<DevHit> _devHits = new List<DevHit>();
        /// <summary>
        /// Target under the mouse at button-down; MouseUp compares it with the target at release,
        /// and DrawMiniBtn paints it pressed.
        /// </summary>
        private DevHit _hitDown;
        /// <summary>
        /// Blocks re-entry into MaybePrompt while its modal box is open, because the box keeps
        /// pumping timer messages.
        /// </summary>
        private bool _prompting;
        /// <summary>
        /// Pending ids already asked about, so each request is prompted once while it stays
        /// pending.
        /// </summary>
        private readonly HashSet<string> _prompted = new HashSet<string>();

        // ===== 缩放与改窗体大小 =====
        private float _scale = 1f;
        /// <summary>
        /// Bounds and font size of each direct child at scale 1, captured once by CaptureBase.
        /// </summary>
        private Dictionary<Control, Rectangle> _baseRect;
        private Dictionary<Control, float> _baseFont;
        /// <summary>
        /// Current resize edge code from HitEdge; non-zero means a resize drag is in progress.
        /// </summary>
        private int _edge;
        /// <summary>
        /// Cursor position, client size and window location at drag start; DoResize measures
        /// everything from these so rounding does not pile up.
        /// </summary>
        private Point _dragMouse;
        private Size _dragSize;
        private Point _dragLoc;

        /// <summary>
        /// Used together to start the system's own window move: releasing capture and sending
        /// WM_NCLBUTTONDOWN with HTCAPTION lets Windows drag the borderless form.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Builds the window, then starts the timers and wires mouse handling for moving, resizing
        /// and device mini-buttons.
        /// </summary>
        public MainForm() {
            // The exe directory without a trailing backslash. The python executable, main.py and
            // the mode file are all resolved under it, and KillOurLeftovers identifies leftover
            // processes by it.
            _root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            _python = Path.Combine(_root, Path.Combine("python", "python.exe"));
            _mainPy = Path.Combine(_root, Path.Combine("server", "main.py"));
            _modeFile = Path.Combine(_root, "launcher_mode.txt");

            Text = "ETS2 手机方向盘 · 电脑端";
            // With no border, moving and resizing are done by the mouse handlers below; automatic
            // scaling is off because ApplyScale does it.
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(W, H);
            BackColor = Theme.Background;
            DoubleBuffered = true;
            Font = Theme.UiFont(9f);
            // Icon extraction can throw; the form then keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Order matters: Build must create the mode cards before ApplyMode touches them, and
            // CaptureBase must see every control at base size before the SizeChanged handler
            // starts scaling.
            LoadMode();
            Build();
            ApplyMode(false);
            CaptureBase();
            // The factor uses width only because DoResize keeps the aspect ratio; a 1400 px wide
            // client gives 1400 / 1120 = 1.25.
            SizeChanged += (s, e) => { if (_baseRect != null) ApplyScale(ClientSize.Width / (float)W); };

            System.Windows.Forms.Timer logTimer = new System.Windows.Forms.Timer();
            // The log queue is drained every 120 ms on the UI thread.
            logTimer.Interval = 120;
            logTimer.Tick += (s, e) => DrainLog();
            logTimer.Start();

            System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer();
            pollTimer.Interval = 1200;
            // Server status is polled every 1.2 s, but only while the process is believed to be
            // running.
            pollTimer.Tick += (s, e) => { if (_running) PollAsync(); };
            pollTimer.Start();

            // First driver probe logs in full; after that the 6 s timer rechecks quietly, skipping
            // while an install is busy or the server runs.
            DriverCheck(true);
            System.Windows.Forms.Timer drvTimer = new System.Windows.Forms.Timer();
            drvTimer.Interval = 6000;
            drvTimer.Tick += (s, e) => { if (!_drvBusy && !_running) DriverCheck(false); };
            drvTimer.Start();

            // 启动后稍等一下自动查一次新版本
            System.Windows.Forms.Timer updTimer = new System.Windows.Forms.Timer();
            // One-shot timer: stops itself on the first tick and runs a silent update check 2.5 s
            // after start.
            updTimer.Interval = 2500;
            updTimer.Tick += (s, e) => {
                updTimer.Stop();
                if (_firstRunCheckDone) return;
                _firstRunCheckDone = true;
                CheckAppUpdate(true);
            };
            updTimer.Start();

            // Sets the license button before the window shows; Shown then opens the activation
            // dialog at once when not activated and no trial hours remain.
            RefreshLic();
            Shown += (s, e) => {
                if (!Licensing.Activated() && Licensing.TrialLeftHours() <= 0) ShowActivate();
            };

            MouseDown += (s, e) => {
                // Priority on left press: a device mini-button, then a resize edge, then the title
                // band.
                if (e.Button != MouseButtons.Left) return;
                _hitDown = DeviceHitTest(e.Location);
                if (_hitDown != null) return;
                _edge = HitEdge(e.Location);
                if (_edge != 0) {
                    _dragMouse = Cursor.Position;
                    _dragSize = ClientSize;
                    _dragLoc = Location;
                    return;
                }
                // 顶部区域按住拖动窗口
                if (e.Y < 46f * _scale && e.X < ClientSize.Width - 80f * _scale) {
                    // Reached only in the top 46 base pixels and away from the right 80 pixels,
                    // where the minimize and close buttons sit.
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, 2, 0);
                }
            };
            MouseMove += (s, e) => {
                // While an edge drag is active every move resizes; otherwise the cursor shows a
                // hand over device buttons or a resize arrow near edges.
                if (_edge != 0) { DoResize(); return; }
                Cursor = DeviceHitTest(e.Location) != null ? Cursors.Hand : CursorFor(HitEdge(e.Location));
            };
            MouseUp += (s, e) => {
                // A device action fires only when press and release land on the same action and
                // argument, like a normal button click; releasing elsewhere cancels it.
                if (_hitDown != null) {
                    DevHit up = DeviceHitTest(e.Location);
                    DevHit down = _hitDown;
                    _hitDown = null;
                    if (up != null && up.Action == down.Action && up.Arg == down.Arg) DoDeviceAction(down);
                    // Repaints so the pressed look drawn by DrawMiniBtn goes away.
                    Invalidate();
                    return;
                }
                // Ends a resize drag and restores the cursor.
                if (_edge != 0) {
                    _edge = 0;
                    Cursor = Cursors.Default;
                }
            };
        }

        /// <summary>
        /// Records the base bounds and font size of each direct child. ApplyScale always scales
        /// from these values rather than current ones, so repeated resizes do not pile up rounding.
        /// </summary>
        private void CaptureBase() {
            _baseRect = new Dictionary<Control, Rectangle>();
            _baseFont = new Dictionary<Control, float>();
            foreach (Control c in this.Controls) {
                _baseRect[c] = c.Bounds;
                _baseFont[c] = c.Font.Size;
            }
        }

        /// <summary>
        /// Scales every child from its base rectangle, with the factor clamped to 0.6–2.6 and sizes
        /// kept at least 4 px. At 1.25 the start button (408, 254, 150, 46) becomes (510, 318, 188,
        /// 58) under midpoint-to-even rounding, and a 10 pt font becomes 12.5 pt.
        /// </summary>
        private void ApplyScale(float s) {
            if (_baseRect == null) return;
            if (s < 0.6f) s = 0.6f;
            if (s > 2.6f) s = 2.6f;
            _scale = s;
            SuspendLayout();
            foreach (Control c in this.Controls) {
                Rectangle b = _baseRect[c];
                c.Bounds = new Rectangle((int)Math.Round(b.X * s), (int)Math.Round(b.Y * s),
                    Math.Max(4, (int)Math.Round(b.Width * s)), Math.Max(4, (int)Math.Round(b.Height * s)));
                float size = _baseFont[c] * s;
                // A new Font is created on each call; sizes of 1 pt or less keep the old font.
                if (size > 1f) c.Font = new Font(c.Font.FontFamily, size, c.Font.Style, GraphicsUnit.Point);
                // FlatBtn and LogView also receive the factor through their Scale property.
                FlatBtn fb = c as FlatBtn;
                if (fb != null) fb.Scale = s;
                LogView lv = c as LogView;
                if (lv != null) lv.Scale = s;
            }
            ResumeLayout();
            Invalidate(true);
        }

        // 0 = 不在边上；1 左 2 右 3 上 4 下；5 左上 6 右上 7 左下 8 右下
        private int HitEdge(Point p) {
            // Returns the edge code under a point. The band is round(8 × scale) px but at least 6,
            // and corners are tested before sides: at scale 1, point (3, 3) is within 8 px of both
            // left and top, so the result is 5.
            int band = Math.Max(6, (int)Math.Round(8f * _scale));
            bool left = p.X <= band;
            bool right = p.X >= ClientSize.Width - band;
            bool top = p.Y <= band;
            bool bottom = p.Y >= ClientSize.Height - band;
            if (left && top) return 5;
            if (right && top) return 6;
            if (left && bottom) return 7;
            if (right && bottom) return 8;
            if (left) return 1;
            if (right) return 2;
            if (top) return 3;
            if (bottom) return 4;
            return 0;
        }

        /// <summary>
        /// Maps edge codes to cursors: left/right horizontal, top/bottom vertical, and the two
        /// diagonals for the corner pairs.
        /// </summary>
        private static Cursor CursorFor(int edge) {
            switch (edge) {
                case 1:
                case 2: return Cursors.SizeWE;
                case 3:
                case 4: return Cursors.SizeNS;
                case 5:
                case 8: return Cursors.SizeNWSE;
                case 6:
                case 7: return Cursors.SizeNESW;
                default: return Cursors.Default;
            }
        }

        // 拖边改大小，宽高比固定为 1120 × 780
        private void DoResize() {
            // Resizes with the aspect ratio locked. Left and right edges or corners use the
            // horizontal delta; top and bottom turn the vertical delta into width by dividing by
            // H/W. Dragging the bottom edge down 78 px gives 1120 + 78 / (780/1120) = 1232 wide
            // and 858 tall.
            Point cur = Cursor.Position;
            float ratio = (float)H / W;
            int dx = cur.X - _dragMouse.X;
            int dy = cur.Y - _dragMouse.Y;
            bool left = _edge == 1 || _edge == 5 || _edge == 7;
            bool right = _edge == 2 || _edge == 6 || _edge == 8;
            bool top = _edge == 3 || _edge == 5 || _edge == 6;
            int w = _dragSize.Width;
            if (left) w = _dragSize.Width - dx;
            else if (right) w = _dragSize.Width + dx;
            else if (top || _edge == 4) w = _dragSize.Width + (int)Math.Round((top ? -dy : dy) / ratio);
            // Width is clamped between 800 and the monitor's working width minus 40 (at least
            // 600). The max is applied last, so it wins when it is below 800.
            int maxW = Math.Max(600, Screen.FromPoint(cur).WorkingArea.Width - 40);
            int minW = 800;
            if (w < minW) w = minW;
            if (w > maxW) w = maxW;
            int h = (int)Math.Round(w * ratio);
            int x = _dragLoc.X;
            int y = _dragLoc.Y;
            // Dragging a left or top edge moves the origin so the opposite edge stays where it
            // was.
            if (left) x = _dragLoc.X + (_dragSize.Width - w);
            if (top) y = _dragLoc.Y + (_dragSize.Height - h);
            SuspendLayout();
            Bounds = new Rectangle(x, y, w, h);
            ClientSize = new Size(w, h);
            ResumeLayout();
        }

        /// <summary>
        /// Static so only one activation dialog can be open, even if clicks and the Shown handler
        /// overlap.
        /// </summary>
        private static bool _actOpen;                        // 别让激活窗口开两份
        /// <summary>
        /// Shows the activation dialog modally unless it is already open or the product is
        /// activated. RefreshLic runs whatever the result, and the finally block clears the flag
        /// even if the dialog throws.
        /// </summary>
        private void ShowActivate() {
            if (_actOpen || Licensing.Activated()) return;
            _actOpen = true;
            try {
                using (ActivateForm af = new ActivateForm(Licensing.TrialLeftHours())) {
                    DialogResult dr = af.ShowDialog(this);
                    RefreshLic();
                    if (dr == DialogResult.OK) {
                        Log("[授权] 激活成功，谢谢支持。后续版本都免费。");
                        MessageBox.Show("激活成功，已解锁全部功能。\n\n后续所有版本免费更新，不用再付钱。",
                            "激活成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } else if (Licensing.TrialLeftHours() <= 0) {
                        Log("[授权] 还没激活：试用已结束，「启动服务」要激活后才能用。");
                    }
                }
            } finally { _actOpen = false; }
        }

        /// <summary>
        /// Hides the license button once activated and logs the activation kind once. Otherwise it
        /// shows the remaining trial hours, with a special caption under 2 hours and a red "ended"
        /// style at 0 or below.
        /// </summary>
        private void RefreshLic() {
            if (_btnLic == null) return;
            if (Licensing.Activated()) {
                _btnLic.Visible = false;
                if (!_licAnnounced) {
                    _licAnnounced = true;
                    Log("[授权] 已激活（" + (Licensing.Key() == "LEGACY" ? "老用户自动授权" : "卡密") + "）");
                }
                return;
            }
            _btnLic.Visible = true;
            int left = Licensing.TrialLeftHours();
            if (left > 0) {
                _btnLic.Text = left >= 2 ? "未激活 · 试用剩 " + left + " 小时" : "未激活 · 试用不到 2 小时";
                _btnLic.Fill = Theme.Card; _btnLic.Hover = Color.FromArgb(36, 43, 52);
                _btnLic.TextColor = Color.FromArgb(216, 172, 104); _btnLic.TextHi = Theme.Accent;
            } else {
                _btnLic.Text = "试用结束 · 点此激活";
                _btnLic.Fill = Color.FromArgb(58, 34, 34); _btnLic.Hover = Color.FromArgb(78, 42, 42);
                _btnLic.TextColor = Theme.Red; _btnLic.TextHi = Theme.Accent;
            }
            _btnLic.Invalidate();
        }

        private string UpdateFeed() {
            try {
                string f = Path.Combine(_root, "update-url.txt");
                if (File.Exists(f)) {
                    foreach (string raw in File.ReadAllLines(f, Encoding.UTF8)) {
                        string u = raw.Trim();
                        if (u.StartsWith("http://") || u.StartsWith("https://")) return u;
                    }
                }
            } catch { }
            return FeedUrl;
        }
        /// <summary>
        /// Returns capture group 1 of the first case-insensitive match, trimmed, or "" when there
        /// is no match or the pattern throws.
        /// </summary>
        private static string Pick(string body, string pattern) {
            try {
                Match m = Regex.Match(body, pattern, RegexOptions.IgnoreCase);
                return m.Success ? m.Groups[1].Value.Trim() : "";
            } catch { return ""; }
        }
        /// <summary>
        /// The skip file holds the one version the user declined; only automatic checks compare
        /// against it.
        /// </summary>
        private string SkipPath() { return Path.Combine(_root, "launcher_update_skip.txt"); }
        private string LoadSkip() {
            try { if (File.Exists(SkipPath())) return File.ReadAllText(SkipPath(), Encoding.UTF8).Trim(); } catch { }
            return "";
        }
        private void SaveSkip(string v) { try { File.WriteAllText(SkipPath(), v, Encoding.UTF8); } catch { } }

        /// <summary>
        /// Switches the update button between the highlighted "update vX" look and the plain
        /// "check" look.
        /// </summary>
        private void SetUpdBtn(bool hasNew, string remote) {
            if (_btnUpd == null) return;
            if (hasNew) {
                _btnUpd.Text = "更新 v" + remote;
                _btnUpd.Fill = Theme.Accent; _btnUpd.Hover = Theme.AccentHi;
                _btnUpd.TextColor = Color.FromArgb(32, 22, 10); _btnUpd.TextHi = Color.FromArgb(32, 22, 10);
            } else {
                _btnUpd.Text = "检查更新";
                _btnUpd.Fill = Theme.Card; _btnUpd.Hover = Color.FromArgb(36, 43, 52);
                _btnUpd.TextColor = Theme.Text; _btnUpd.TextHi = Theme.Accent;
            }
            _btnUpd.Invalidate();
        }

        /// <summary>
        /// Fetches the feed on a background thread, pulls a version and download page out of it,
        /// and reports on the UI thread. With auto true the button caption and dialogs stay quiet
        /// unless a newer version exists that was not skipped.
        /// </summary>
        private void CheckAppUpdate(bool auto) {
            if (_updBusy) return;
            _updBusy = true;
            if (_btnUpd != null) {
                _btnUpd.Enabled = false;
                if (!auto) _btnUpd.Text = "检查中…";
            }
            if (!auto) Log("[更新] 正在检查新版本…");
            string local = Version();
            new Thread(() => {
                string remote = "", page = "", err = "";
                string feed = UpdateFeed();
                try {
                    string body = "";
                    try { body = HttpGetUrl(feed, 12000); _backupUsed = false; }
                    catch (Exception primaryEx) {
                        // Backup feed is tried only after the primary one throws. If the backup
                        // fails too, the primary exception is rethrown, so the error message names
                        // the primary failure.
                        try {
                            body = HttpGetUrl(BackupFeed, 12000);
                            _backupUsed = true;
                        } catch { throw primaryEx; }
                    }
                    // Version markers are tried in order: an HTML comment tag, a JSON "version"
                    // field, then a meta content attribute. The first non-empty match wins.
                    remote = Pick(body, "<!--\\s*ETS2VER\\s*\\|\\s*([0-9][0-9.]*)");
                    if (remote.Length == 0) remote = Pick(body, "\"version\"\\s*:\\s*\"([0-9][0-9.]*)\"");
                    if (remote.Length == 0) remote = Pick(body, "ets2-version\"[^>]*content=\"([0-9][0-9.]*)\"");
                    // The page is the field after the version in the comment tag. When a page
                    // token runs straight into the comment close, the capture includes the
                    // trailing "--", which the TrimEnd removes.
                    page = Pick(body, "<!--\\s*ETS2VER\\s*\\|\\s*[0-9][0-9.]*\\s*\\|\\s*([^>\\s]+)");
                    if (page.Length > 0) page = page.TrimEnd('-', ' ');
                    if (page.Length == 0) page = Pick(body, "\"page\"\\s*:\\s*\"([^\"]+)\"");
                    // With no page found, the feed address itself is used as the download page.
                    if (page.Length == 0) page = feed;
                    if (remote.Length == 0) err = "更新源里找不到版本号";
                } catch (Exception ex) { err = ex.Message; }
                try {
                    // UI updates go back through BeginInvoke; if the form is already gone the call
                    // throws and the result is dropped.
                    BeginInvoke(new MethodInvoker(() => {
                        _updBusy = false;
                        if (_btnUpd != null) _btnUpd.Enabled = true;
                        if (err.Length > 0) {
                            // On failure the button keeps showing any update found by an earlier
                            // successful check.
                            SetUpdBtn(_updNew.Length > 0, _updNew);
                            Log("[更新] 检查失败：" + err);
                            if (!auto) {
                                MessageBox.Show("查不到新版本：\n" + err + "\n\n检查更新要联网。如果一直查不到，多半是这个方子还没发布到网上，或者更新地址换了 —— 在程序目录放一个 update-url.txt，第一行写新的地址就行。",
                                    "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            return;
                        }
                        // Compares parsed numeric versions, not strings, so a stale page can never
                        // look newer through text ordering.
                        bool newer = VerNewer(remote, local);
                        _updNew = newer ? remote : "";
                        _updPage = page;
                        if (_backupUsed) Log("[更新] 主源打不开，已回退备用源。");
                        Log("[更新] 本机 v" + local + "\u3000网上最新 v" + remote + (newer ? "（有新版本）" : "（已是最新）"));
                        SetUpdBtn(newer, remote);
                        if (!newer) {
                            if (!auto) {
                                MessageBox.Show("已经是最新版本 v" + local + "。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            return;
                        }
                        // Automatic checks stay silent for the exact version the user declined; a
                        // manual check still asks.
                        if (auto && LoadSkip() == remote) return;
                        AskUpdate(remote, page);
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// "Yes" opens the download page, or FeedUrl when none was parsed. "No" stores the version
        /// in the skip file, so later automatic checks stay quiet for it while the button stays
        /// lit.
        /// </summary>
        private void AskUpdate(string remote, string page) {
            string local = Version();
            DialogResult dr = MessageBox.Show("发现新版本 v" + remote + "（本机 v" + local + "）。\n\n要现在去下载吗？点「是」打开下载页，新版本装好直接覆盖，配置都留着。\n点「否」就不装，这次启动不再提，标题旁边的按钮会一直亮着，想装了随时点。",
                "发现新版本 v" + remote, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (dr == DialogResult.Yes) {
                string url = page != null && page.Length > 0 ? page : FeedUrl;
                OpenUrl(url);
                Log("[更新] 已打开下载页：" + url);
                return;
            }
            SaveSkip(remote);
            Log("[更新] 这次先不更新 v" + remote + "，按钮还在，随时可以点。");
        }

        /// <summary>
        /// Creates every child control at base coordinates in the 1120×780 space; CaptureBase runs
        /// afterwards and records exactly these positions.
        /// </summary>
        private void Build() {
            FlatBtn btnMin = new FlatBtn("—", Theme.Background, Theme.Card, Theme.Muted, Theme.Text, 10f);
            btnMin.Size = new Size(34, 26);
            btnMin.Location = new Point(1044, 12);
            btnMin.Click += delegate { WindowState = FormWindowState.Minimized; };
            this.Controls.Add(btnMin);

            FlatBtn btnClose = new FlatBtn("×", Theme.Background, Color.FromArgb(60, 32, 32), Theme.Muted, Theme.Red, 10f);
            btnClose.Size = new Size(34, 26);
            btnClose.Location = new Point(1080, 12);
            btnClose.Click += delegate { Quit(); };
            this.Controls.Add(btnClose);

            // Once an update is known the click asks directly instead of fetching the feed again.
            _btnUpd = new FlatBtn("检查更新", Theme.Card, Color.FromArgb(36, 43, 52), Theme.Text, Theme.Accent, 9f);
            _btnUpd.Size = new Size(112, 28);
            _btnUpd.Location = new Point(360, 21);
            _btnUpd.Click += delegate {
                if (_updNew.Length > 0) { AskUpdate(_updNew, _updPage); return; }
                CheckAppUpdate(false);
            };
            this.Controls.Add(_btnUpd);

            _btnLic = new FlatBtn("未激活", Theme.Card, Color.FromArgb(36, 43, 52), Color.FromArgb(216, 172, 104), Theme.Accent, 8.5f);
            _btnLic.Size = new Size(158, 28);
            _btnLic.Location = new Point(480, 21);
            _btnLic.Click += delegate { ShowActivate(); };
            this.Controls.Add(_btnLic);

            // ---- 连接方式 ----
            _cardWlan = new ModeCard("wlan", "同一 Wi-Fi", "手机连同一个路由器就能用，\n不用插线，延迟略高");
            _cardWlan.Location = new Point(34, 88);
            _cardWlan.Size = new Size(LeftW, 104);
            _cardWlan.Picked += delegate { PickMode("wlan"); };
            this.Controls.Add(_cardWlan);

            _cardUsb = new ModeCard("usb", "USB 有线", "数据线 + adb 端口映射，\n延迟最低，也不会和别人抢");
            _cardUsb.Location = new Point(34, 202);
            _cardUsb.Size = new Size(LeftW, 104);
            _cardUsb.Picked += delegate { PickMode("usb"); };
            this.Controls.Add(_cardUsb);

            // ---- 手机要打开的地址 ----
            _addrPrimary = new TextBox();
            _addrPrimary.BorderStyle = BorderStyle.None;
            _addrPrimary.ReadOnly = true;
            _addrPrimary.BackColor = Theme.Panel;
            _addrPrimary.ForeColor = Theme.Text;
            _addrPrimary.Font = Theme.Mono(12.5f);
            _addrPrimary.Location = new Point(50, 354);
            _addrPrimary.Size = new Size(300, 30);
            _addrPrimary.TabStop = false;
            this.Controls.Add(_addrPrimary);

            FlatBtn btnOpen = new FlatBtn("电脑上打开", Theme.Card, Color.FromArgb(36, 43, 52), Theme.Text, Theme.Accent, 9f);
            btnOpen.Size = new Size(104, 26);
            btnOpen.Location = new Point(200, 392);
            // Opens the shown address in the default browser; OpenUrl ignores anything that is not
            // http or https.
            btnOpen.Click += delegate { if (_addrPrimary.Text.Length > 0) OpenUrl(_addrPrimary.Text); };
            this.Controls.Add(btnOpen);

            FlatBtn btnCopy = new FlatBtn("复制", Theme.Card, Color.FromArgb(36, 43, 52), Theme.Text, Theme.Accent, 9f);
            btnCopy.Size = new Size(48, 26);
            btnCopy.Location = new Point(144, 392);
            btnCopy.Click += delegate { CopyAddr(); };
            this.Controls.Add(btnCopy);

            FlatBtn btnQr = new FlatBtn("扫码连接", Theme.Card, Color.FromArgb(36, 43, 52), Theme.Text, Theme.Accent, 9f);
            btnQr.Size = new Size(86, 26);
            btnQr.Location = new Point(50, 392);
            btnQr.Click += delegate { OpenQr(); };
            this.Controls.Add(btnQr);

            // ---- 服务与游戏配置 ----
            _btnStart = new FlatBtn("启动服务", Theme.Accent, Theme.AccentHi, Color.FromArgb(32, 22, 10), Color.FromArgb(32, 22, 10), 10f);
            _btnStart.Size = new Size(150, BtnH);
            _btnStart.Location = new Point(Col2X, BtnY1);
            _btnStart.Click += delegate {
                if (_running) { StopServer(); return; }
                if (!Licensing.Activated() && Licensing.TrialLeftHours() <= 0) { ShowActivate(); return; }
                StartServer();
            };
            this.Controls.Add(_btnStart);

            FlatBtn btnConfigure = new FlatBtn("一键配置欧卡2", Theme.Card, Color.FromArgb(36, 43, 52), Theme.Text, Theme.Accent, 10f);
            btnConfigure.Size = new Size(178, BtnH);
            btnConfigure.Location = new Point(570, BtnY1);
            // Both game buttons call endpoints of the local server, so they only work while it
            // runs; GameCall logs a hint otherwise.
            btnConfigure.Click += delegate { GameCall("/api/configure", "配置"); };
            this.Controls.Add(btnConfigure);

            FlatBtn btnRestore = new FlatBtn("还原游戏配置", Theme.Card, Color.FromArgb(36, 43, 52), Theme.Text, Theme.Accent, 10f);
            btnRestore.Size = new Size(178, BtnH);
            btnRestore.Location = new Point(748, BtnY1);
            btnRestore.Click += delegate { GameCall("/api/restore", "还原"); };
            this.Controls.Add(btnRestore);

            FlatBtn btnQuit = new FlatBtn("退出", Theme.Card, Color.FromArgb(48, 30, 30), Theme.Text, Theme.Red, 10f);
            btnQuit.Size = new Size(100, BtnH);
            btnQuit.Location = new Point(986, BtnY1);
            btnQuit.Click += delegate { Quit(); };
            this.Controls.Add(btnQuit);

            // ---- 驱动相关按钮 ----
            _btnDrv = new FlatBtn("安装驱动", Color.FromArgb(58, 34, 34), Color.FromArgb(78, 42, 42), Theme.Red, Theme.Accent, 10f);
            _btnDrv.Size = new Size(150, BtnH);
            _btnDrv.Location = new Point(Col2X, BtnY2);
            _btnDrv.Visible = false;
            // Uninstalls only when both the vJoy files and the vJoy service were detected,
            // matching the "uninstall" caption DriverCheck sets in that case.
            _btnDrv.Click += delegate { if (_drvVjoy && _drvVjoyDrv) UninstallDrivers(); else InstallDrivers(); };
            this.Controls.Add(_btnDrv);

            _btnDrvUpd = new FlatBtn("检查驱动更新", Theme.Card,
                Color.FromArgb(36, 43, 52), Theme.Text, Theme.Accent, 9.5f);
            _btnDrvUpd.Size = new Size(180, BtnH);
            _btnDrvUpd.Location = new Point(570, BtnY2);
            _btnDrvUpd.Click += delegate { CheckDriverUpdate(); };
            this.Controls.Add(_btnDrvUpd);

            _btnDrvReset = new FlatBtn("重置驱动", Color.FromArgb(44, 38, 28),
                Color.FromArgb(64, 53, 36), Color.FromArgb(216, 172, 104), Theme.Accent, 9.5f);
            _btnDrvReset.Size = new Size(150, BtnH);
            _btnDrvReset.Location = new Point(762, BtnY2);
            _btnDrvReset.Click += delegate { ResetDrivers(); };
            this.Controls.Add(_btnDrvReset);

            // The log control sits inside the log panel frame that OnPaint draws.
            _log = new LogView();
            _log.Location = new Point(424, 414);
            _log.Size = new Size(646, 168);
            this.Controls.Add(_log);
        }

        /// <summary>
        /// Paints the whole window from fields under one scale transform, so every coordinate below
        /// is in base units. Order: title, address panel, status, driver check, pair code, log
        /// frame, devices, then border and grip.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(Theme.Background);
            g.ScaleTransform(_scale, _scale);

            // ---- 标题 + 版本号 ----
            Theme.Draw(g, "ETS2 手机方向盘", Theme.UiBoldFont(20f), Theme.Text, 32f, 14f);
            // The version badge is placed right after the measured title width, and its width is
            // the text width plus 18 px, at least 52.
            float titleW = Theme.Measure(g, "ETS2 手机方向盘", Theme.UiBoldFont(20f)).Width;
            string ver = "v" + Version();
            int verW = Math.Max(52, (int)Math.Round(Theme.Measure(g, ver, Theme.UiFont(8.5f)).Width) + 18);
            Rectangle verRect = new Rectangle((int)(32f + titleW + 6f), 26, verW, 22);
            Theme.Fill(g, verRect, Color.FromArgb(40, 34, 22), 4);
            Theme.Draw(g, ver, Theme.UiFont(8.5f), Theme.Accent, verRect.X + 9, verRect.Y + 4);

            string slogan = "手机浏览器 = 方向盘";
            float sloganW = Theme.Measure(g, slogan, Theme.UiFont(9.5f)).Width;
            // The slogan is right-aligned so it ends at x 1002.
            Theme.Draw(g, slogan, Theme.UiFont(9.5f), Theme.Dim, 1002f - sloganW, 26f);
            Theme.Draw(g, "先选连接方式，再让手机打开下面的地址", Theme.UiFont(9.5f), Theme.Muted, 34f, 58f);

            // ---- 地址面板 ----
            Rectangle addrBox = new Rectangle(34, 322, LeftW, 160);
            // Address panel; its caption depends on mode and on whether the adb mapping is ready.
            Theme.Fill(g, addrBox, Theme.Panel, 8);
            Theme.Stroke(g, addrBox, Theme.Border, 8);
            Theme.Draw(g, _mode == "wlan" ? "手机打开这个地址（和电脑同一个 Wi-Fi）"
                : _adbReady ? "手机打开这个地址（USB 映射已就绪）" : "手机打开这个地址（USB 还没通，先用局域网地址）",
                Theme.UiFont(9f), Theme.Muted, 50f, 330f);

            // Secondary addresses: in wlan mode LocalIps entries 1 and 2, because entry 0 is
            // already in the text box.
            string tip = _adbTip;
            List<string> ips = LocalIps();
            if (_mode == "wlan") {
                if (ips.Count > 1) {
                    StringBuilder sb = new StringBuilder();
                    for (int k = 1; k < Math.Min(ips.Count, 3); k++) sb.Append("http://" + ips[k] + ":" + Port + "    ");
                    Theme.Draw(g, sb.ToString().Trim(), Theme.MonoN(8.5f), Theme.Dim, 50f, 428f);
                }
                if (tip.Length == 0) tip = "手机和电脑连同一个路由器，用手机浏览器打开上面第一个地址；家里有访客网络时优先用第一行。";
            } else if (ips.Count > 0) {
                int from = _adbReady ? 0 : 1;
                StringBuilder sb = new StringBuilder(_adbReady ? "备用：" : "其它地址：");
                for (int k = from; k < Math.Min(ips.Count, from + 2); k++) sb.Append("  http://" + ips[k] + ":" + Port);
                if (sb.Length > 3) Theme.Draw(g, sb.ToString(), Theme.MonoN(8.5f), Theme.Dim, 50f, 428f);
            }
            // The tip wraps inside a 318×32 rectangle; longer text is cut off by the rectangle.
            if (tip.Length > 0) {
                using (SolidBrush b = new SolidBrush(Theme.Muted))
                    g.DrawString(tip, Theme.UiFont(8.5f), b, new RectangleF(50f, 444f, 318f, 32f));
            }

            // ---- 服务状态 ----
            Color dot = _state == "on" ? Theme.Green : _state == "starting" ? Theme.Accent : _state == "error" ? Theme.Red : Theme.Dim;
            // Dot colour follows _state: green on, accent starting, red error, dim off.
            using (SolidBrush b = new SolidBrush(dot)) g.FillEllipse(b, 34, 514, 9, 9);
            string status;
            // Clients below zero, meaning no info yet, are shown as 0, and the frame rate is
            // rounded to a whole number.
            if (_state == "on") status = "运行中 · " + (_clients < 0 ? 0 : _clients) + " 台手机 · " + _hz.ToString("0") + " 帧/秒";
            else if (_state == "starting") status = "服务启动中…";
            else if (_state == "error") status = "服务已退出，看下面的日志";
            else status = "服务未启动";
            Theme.Draw(g, status, Theme.UiFont(9.5f), Theme.Text, 50f, 506f);
            // The output device line appears only while the server is on and has reported a pad
            // name.
            if (_state == "on" && _padName.Length > 0) {
                using (StringFormat sf = new StringFormat())
                using (SolidBrush b = new SolidBrush(Theme.Dim)) {
                    sf.Trimming = StringTrimming.EllipsisCharacter;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString("输出：" + _padName, Theme.UiFont(8.5f), b, new RectangleF(50f, 528f, 348f, 18f), sf);
                }
            }

            // ---- 驱动自检 ----
            int shift = _state == "on" && _padName.Length > 0 ? 0 : 22;
            // When no output line is drawn, shift moves the driver, adapter and game rows up 22 px
            // to close the gap.
            Theme.Draw(g, "驱动自检", Theme.UiFont(8.5f), Theme.Dim, 50f, 550 - shift);
            int chipX = 106;
            DrawChip(g, ref chipX, 549 - shift, "vJoy", _drvVjoy);
            DrawChip(g, ref chipX, 549 - shift, "虚拟手柄", _drvVigem);
            DrawChip(g, ref chipX, 549 - shift, "欧卡2存档", _drvGame);
            // The adapter line appears only when the server sent a tip and there is no driver
            // warning; a driver note takes its place.
            if (_adapterSeen && _drvNote.Length == 0) {
                int ax = 50;
                using (SolidBrush b = new SolidBrush(_adapterOk ? Theme.Green : Theme.Accent)) g.FillEllipse(b, ax, 571 - shift, 7, 7);
                Theme.Draw(g, "适配", Theme.UiFont(8.5f), _adapterOk ? Theme.Muted : Theme.Accent, ax + 12, 566 - shift);
                int tx = ax + 12 + (int)Theme.Measure(g, "适配", Theme.UiFont(8.5f)).Width + 8;
                using (StringFormat sf = new StringFormat())
                using (SolidBrush b = new SolidBrush(_adapterOk ? Theme.Dim : Theme.Accent)) {
                    sf.Trimming = StringTrimming.EllipsisCharacter;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString(_adapterTip, Theme.UiFont(8.5f), b, new RectangleF(tx, 566 - shift, 384 - tx, 18f), sf);
                }
            } else if (_drvNote.Length > 0) {
                using (StringFormat sf = new StringFormat())
                using (SolidBrush b = new SolidBrush(Theme.Accent)) {
                    sf.Trimming = StringTrimming.EllipsisCharacter;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString(_drvNote, Theme.UiFont(8.5f), b, new RectangleF(50f, 566 - shift, 346f, 18f), sf);
                }
            }
            // The game line is green when /api/diag reported a connection, accent when it sent a
            // hint without one, and dim before any hint.
            string gameLine = _gameHint.Length > 0 ? "游戏配置：" + _gameHint : "游戏配置：启动服务后这里会显示欧卡 2 的绑定状态";
            using (StringFormat sf = new StringFormat())
            using (SolidBrush b = new SolidBrush(_gameHint.Length > 0 ? (_gameOk ? Theme.Green : Theme.Accent) : Theme.Dim)) {
                sf.Trimming = StringTrimming.EllipsisCharacter;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                g.DrawString(gameLine, Theme.UiFont(8.5f), b, new RectangleF(50f, 588 - shift, 346f, 18f), sf);
            }

            // ---- 配对码 ----
            Rectangle pairBox = new Rectangle(Col2X, 88, Col2W, PairH);
            // Pair-code panel. A code is shown only while the server is on; otherwise six empty
            // slots are drawn.
            Theme.Fill(g, pairBox, Theme.Panel, 10);
            Theme.Stroke(g, pairBox, Color.FromArgb(52, 44, 30), 10);
            Theme.Draw(g, "配对码", Theme.UiFont(9f), Theme.Muted, 426f, 96f);
            string code = _pairCode;
            if (code.Length > 0 && _state == "on") {
                // Inserts a space before every even index, so "123456" is drawn as "12 34 56".
                StringBuilder spaced = new StringBuilder();
                for (int k = 0; k < code.Length; k++) {
                    if (k > 0 && k % 2 == 0) spaced.Append(' ');
                    spaced.Append(code[k]);
                }
                Theme.Draw(g, spaced.ToString(), Theme.Mono(36f), Theme.Accent, 424f, 118f);
                Theme.Draw(g, "服务运行中，手机可以连了", Theme.UiFont(8.5f), Theme.Green, 426f, 194f);
            } else {
                for (int k = 0; k < 6; k++) {
                    Rectangle slot = new Rectangle(424 + k * 46, 118, 34, 44);
                    Theme.Fill(g, slot, Color.FromArgb(26, 31, 38), 6);
                    Theme.Stroke(g, slot, Theme.Border, 6);
                }
                Theme.Draw(g, _state == "starting" ? "正在生成配对码…" : "启动服务后自动生成", Theme.UiFont(8.5f), Theme.Dim, 426f, 194f);
            }
            // Fixed explanatory notes on the right side of the pair panel, separated by a vertical
            // line.
            int noteX = 834;
            using (Pen pen = new Pen(Theme.Border)) g.DrawLine(pen, noteX - 26, 106, noteX - 26, 218);
            Theme.Draw(g, "手机第一次连接要输这 6 位码", Theme.UiFont(9f), Theme.Muted, noteX, 110f);
            Theme.Draw(g, "每次启动服务会重新生成", Theme.UiFont(8.5f), Theme.Dim, noteX, 138f);
            Theme.Draw(g, "连过一次的手机自动记住", Theme.UiFont(8.5f), Theme.Dim, noteX, 160f);
            Theme.Draw(g, "想踢掉某台设备看在最下面的「连接设备」", Theme.UiFont(8.5f), Theme.Dim, noteX, 182f);

            // ---- 日志面板 ----
            Rectangle logBox = new Rectangle(Col2X, LogY, Col2W, LogH);
            // Only the frame and caption are painted here; the lines themselves come from the
            // LogView control.
            Theme.Fill(g, logBox, Theme.Panel, 8);
            Theme.Stroke(g, logBox, Theme.Border, 8);
            Theme.Draw(g, "运行日志", Theme.UiFont(9f), Theme.Muted, 424f, 388f);

            // DrawDevices also rebuilds _devHits, so hit targets always match what was last
            // painted.
            DrawDevices(g);

            // ---- 窗口边框 + 右下角拖拽纹 ----
            using (Pen pen = new Pen(Color.FromArgb(36, 42, 50))) g.DrawRectangle(pen, 0, 0, W - 1, H - 1);
            // Window border and the two-line resize grip in the bottom-right corner, in base
            // coordinates like the rest.
            using (Pen pen = new Pen(Color.FromArgb(64, 73, 86), 2f)) {
                g.DrawLine(pen, 1100, 774, 1114, 760);
                g.DrawLine(pen, 1107, 774, 1114, 767);
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// Reads VERSION = "..." from main.py on each call, including every repaint and update
        /// check, and falls back to a built-in string when the file or pattern is missing.
        /// </summary>
        private string Version() {
            try {
                string src = File.ReadAllText(_mainPy, Encoding.UTF8);
                Match m = Regex.Match(src, "VERSION = \"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;
            } catch { }
            return "3.4.5";
        }

        /// <summary>
        /// Entry 0 is the address of the default outgoing interface; further IPv4 addresses come
        /// from DNS without duplicates. The list is empty when both lookups fail, and callers then
        /// show a "no LAN address" text or loopback.
        /// </summary>
        private static List<string> LocalIps() {
            List<string> list = new List<string>();
            try {
                // UDP connect 不发包，只是让系统选出默认出口网卡的地址
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                    // Connecting a UDP socket sends nothing; it only makes the OS pick the route
                    // and local address toward that public host.
                    s.Connect("8.8.8.8", 80);
                    IPEndPoint ep = (IPEndPoint)s.LocalEndPoint;
                    list.Add(ep.Address.ToString());
                }
            } catch { }
            try {
                foreach (IPAddress a in Dns.GetHostAddresses(Dns.GetHostName())) {
                    if (a.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = a.ToString();
                    // Skips loopback (127.x) and link-local (169.254.x) addresses, which a phone
                    // on the LAN cannot reach.
                    if (!ip.StartsWith("127.") && !ip.StartsWith("169.254.") && !list.Contains(ip)) list.Add(ip);
                }
            } catch { }
            return list;
        }

        /// <summary>
        /// Draws a status dot and label and moves x forward by ref, so consecutive chips line up
        /// left to right, 14 px apart.
        /// </summary>
        private void DrawChip(Graphics g, ref int x, int y, string label, bool ok) {
            using (SolidBrush b = new SolidBrush(ok ? Theme.Green : Theme.Red)) g.FillEllipse(b, x, y + 5, 7, 7);
            x += 12;
            Theme.Draw(g, label, Theme.UiFont(8.5f), ok ? Theme.Muted : Theme.Red, x, y);
            x += (int)Theme.Measure(g, label, Theme.UiFont(8.5f)).Width + 14;
        }

        // ===== 欧卡2 驱动检查 =====
        private static bool FileAt(string p) {
            // Treats paths of 3 characters or fewer, and any exception, as "not there".
            try { return p.Length > 3 && File.Exists(p); } catch { return false; }
        }
        /// <summary>
        /// Looks only in HKLM's default registry view; an access error counts as missing.
        /// </summary>
        private static bool RegKeyExists(string path) {
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(path)) return k != null;
            } catch { return false; }
        }
        /// <summary>
        /// vJoy counts as installed when its interface DLL is in any of four Program Files
        /// locations or its uninstall key exists.
        /// </summary>
        private static bool VjoyInstalled() {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (FileAt(Path.Combine(pf, "vJoy\\x64\\vJoyInterface.dll"))) return true;
            if (FileAt(Path.Combine(pf, "vJoy\\x86\\vJoyInterface.dll"))) return true;
            if (FileAt(Path.Combine(pf86, "vJoy\\x64\\vJoyInterface.dll"))) return true;
            if (FileAt(Path.Combine(pf86, "vJoy\\x86\\vJoyInterface.dll"))) return true;
            return RegKeyExists("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\vJoy");
        }
        /// <summary>
        /// The driver counts as present when its service key exists under CurrentControlSet.
        /// </summary>
        private static bool VjoyDriverLoaded() {
            return RegKeyExists("SYSTEM\\CurrentControlSet\\Services\\vjoy");
        }
        /// <summary>
        /// ViGEmBus counts as present when its service key exists or its .sys file is in
        /// System32\drivers.
        /// </summary>
        private static bool VigemInstalled() {
            if (RegKeyExists("SYSTEM\\CurrentControlSet\\Services\\ViGEmBus")) return true;
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return FileAt(Path.Combine(win, "System32\\drivers\\ViGEmBus.sys"));
        }
        /// <summary>
        /// The game counts as set up when its folder exists in the user's Documents.
        /// </summary>
        private static bool GameSaveFound() {
            try {
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return Directory.Exists(Path.Combine(docs, "Euro Truck Simulator 2"));
            } catch { return false; }
        }

        // 根据 _drvVjoy/_drvVjoyDrv 决定驱动按钮的标签和颜色：
        // 缺驱动 = 红色「安装驱动 / 修复驱动」；装全 = 「卸载驱动」。
        private void DriverCheck(bool verbose) {
            // Probes run fresh on each call; the results overwrite the cached flags that OnPaint
            // and the driver button read.
            bool vjoy = VjoyInstalled();
            bool vjoyDrv = VjoyDriverLoaded();
            bool vigem = VigemInstalled();
            bool game = GameSaveFound();
            // vJoy 在，但卸载信息丢了：驱动没装干净。
            bool broken = vjoy && string.IsNullOrEmpty(FindUninstall("vJoy"));

            // Remembered so the log is written again only when the warning changes.
            string prevNote = _drvNote;
            _drvVjoy = vjoy; _drvVjoyDrv = vjoyDrv; _drvVigem = vigem; _drvGame = game;
            _drvNote = "";
            // Only one warning is kept, in priority order: vJoy missing, service missing,
            // uninstall info missing, game folder missing.
            if (!vjoy) _drvNote = "缺 vJoy，游戏里不会有方向盘";
            else if (!vjoyDrv) _drvNote = "vJoy 文件在、驱动服务丢了，点「重置驱动」清掉再装";
            else if (broken) _drvNote = "vJoy 安装信息丢了（卸载程序没了），重装先点「重置驱动」";
            else if (!_drvGame) _drvNote = "没找到欧卡2 存档目录，进过一次游戏再来";

            if (_btnDrv != null) {
                // The red look depends only on vJoy files and service; missing uninstall info or
                // game folder keep the normal style.
                bool notOk = !vjoy || !vjoyDrv;
                if (_drvBusy && _drvUninstalling) _btnDrv.Text = "卸载中…";
                else if (_drvBusy) _btnDrv.Text = "安装中…";
                else if (!vjoy) _btnDrv.Text = "安装驱动";
                else if (!vjoyDrv) _btnDrv.Text = "修复驱动";
                else _btnDrv.Text = "卸载驱动";
                _btnDrv.Fill = notOk ? Color.FromArgb(58, 34, 34) : Theme.Card;
                _btnDrv.Hover = notOk ? Color.FromArgb(78, 42, 42) : Color.FromArgb(48, 30, 30);
                _btnDrv.TextColor = notOk ? Theme.Red : Theme.Muted;
                _btnDrv.TextHi = notOk ? Theme.Accent : Theme.Red;
                _btnDrv.Visible = true;
                _btnDrv.Enabled = !_drvBusy;
                _btnDrv.Invalidate();
            }
            if (_btnDrvReset != null) {
                _btnDrvReset.Text = (_drvBusy && _drvResetBusy) ? "重置中…" : "重置驱动";
                _btnDrvReset.Enabled = !_drvBusy;
                _btnDrvReset.Invalidate();
            }

            // Logs on verbose calls, on a change of warning, or on the first call, so the 6 s
            // background recheck stays quiet otherwise.
            if (verbose || prevNote != _drvNote || !_drvChecked) {
                _drvChecked = true;
                Log("[驱动] vJoy：" + (vjoy ? (vjoyDrv ? (broken ? "文件在、安装信息缺失" : "已安装") : "文件在、驱动服务缺失") : "未安装")
                    + "    ViGEmBus：" + (vigem ? "已安装" : "未安装")
                    + "    欧卡2 存档：" + (game ? "已找到" : "没找到"));
                if (!vjoy) Log("[驱动] 现在手机能连上，但游戏里不会出现方向盘。点「安装驱动」，装完重启一次电脑，再点「一键配置欧卡2」。");
                else if (!vjoyDrv) Log("[驱动] vJoy 目录在，但驱动服务没注册。先点「重置驱动」清掉残留，再点「安装驱动」，装完重启电脑。");
                else if (broken) Log("[驱动] vJoy 文件和服务都在，但注册表里没有它的卸载信息 —— 「卸载驱动」会失效。要重装就先点「重置驱动」。");
            }

            Invalidate();
        }

        /// <summary>
        /// Installs without forcing vJoy; the forced variant is used after UpgradeVjoy has replaced
        /// the setup file.
        /// </summary>
        private void InstallDrivers() { InstallDrivers(false); }

        /// <summary>
        /// vJoy is reinstalled when forced or when its files or service are missing; ViGEmBus only
        /// when it is missing. Installs run elevated on a background thread while the button shows
        /// the busy state.
        /// </summary>
        private void InstallDrivers(bool force) {
            if (_drvBusy) return;
            string dir = Path.Combine(_root, Path.Combine("tools", "drivers"));
            string vjSetup = Path.Combine(dir, "vJoySetup.exe");
            string vgExe = Path.Combine(dir, "ViGEmBusSetup.exe");
            string vgMsi = Path.Combine(_root, "server\\vendor\\vgamepad\\win\\vigem\\install\\x64\\ViGEmBusSetup_x64.msi");
            bool needVj = force || !_drvVjoy || !_drvVjoyDrv;
            bool needVg = !_drvVigem;

            // Leftover vJoy without uninstall info: "Yes" hands over to ResetDrivers(true), which
            // skips its own confirmation; "No" continues installing; "Cancel" stops.
            if (needVj && VjoyInstalled() && string.IsNullOrEmpty(FindUninstall("vJoy"))) {
                Log("[驱动] 有 vJoy 残留但安装信息已丢失（卸载程序找不到），直接装容易装不干净");
                DialogResult dr = MessageBox.Show("机器上还留着 vJoy 的残骸（文件和设备在），但安装信息已经丢了。\n这种状态下安装程序经常装不干净，装完游戏里还是没方向盘。\n\n建议先点「重置驱动」把残留清掉，再装一次。\n\n「是」= 先重置（推荐）    「否」= 不管残留，直接装    「取消」= 先不动",
                    "安装驱动", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (dr == DialogResult.Cancel) return;
                if (dr == DialogResult.Yes) { ResetDrivers(true); return; }
            }
            // A missing bundled vJoy setup stops the whole install, ViGEmBus included.
            if (needVj && !File.Exists(vjSetup)) {
                Log("[驱动] 包里没有 tools\\drivers\\vJoySetup.exe，只能手动装 vJoy（看 使用说明.txt 里的链接）");
                return;
            }

            // Busy state is set before the thread starts, so drvTimer and other driver buttons
            // stay away from the install.
            _drvBusy = true;
            _drvNote = "正在安装，UAC 弹窗请点「是」";
            if (_btnDrv != null) {
                _btnDrv.Text = "安装中…";
                _btnDrv.Enabled = false;
            }
            Invalidate();

            new Thread(() => {
                bool okVj = true, okVg = true;
                if (needVj) {
                    Log("[驱动] 开始安装 vJoy（会弹 UAC，点「是」；装完可能要重启）");
                    // Runs vJoy's installer silently, without reboot prompts or its own dialogs,
                    // and waits up to 5 minutes.
                    okVj = RunInstaller(vjSetup, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-", 300000, "vJoy");
                }
                if (needVg) {
                    Log("[驱动] 开始安装 ViGEmBus（vJoy 的兜底虚拟手柄）");
                    // ViGEmBus uses the bundled exe installer when present, otherwise the vendored
                    // 64-bit MSI through msiexec, otherwise it is skipped.
                    if (File.Exists(vgExe)) okVg = RunInstaller(vgExe, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", 300000, "ViGEmBus");
                    else if (File.Exists(vgMsi)) okVg = RunInstaller("msiexec.exe", "/i \"" + vgMsi + "\" /qn /norestart", 300000, "ViGEmBus");
                    else {
                        okVg = false;
                        Log("[驱动] 包里没找到 ViGEmBus 安装包，跳过（不影响 vJoy）");
                    }
                }
                // 等驱动服务注册上来
                bool ready = false;
                // Polls up to 16 × 1.5 s = 24 s for both vJoy files and service, stopping at the
                // first success; the result only ends the wait.
                for (int k = 0; k < 16 && !ready; k++) {
                    Thread.Sleep(1500);
                    ready = VjoyInstalled() && VjoyDriverLoaded();
                }
                try {
                    // Back on the UI thread: clears busy before DriverCheck so the button is
                    // enabled again, then reports from the fresh probe rather than from the
                    // installer exit codes.
                    BeginInvoke(new MethodInvoker(() => {
                        _drvBusy = false;
                        DriverCheck(true);
                        if (_drvVjoy) {
                            Log("[驱动] vJoy 已就绪。第一次安装请重启一次电脑，vJoy 设备才会出现。");
                            Log("[驱动] 重启后顺序：启动服务 → 一键配置欧卡2 → 再开游戏。");
                            // A running server is restarted so it picks up the newly installed
                            // driver.
                            if (_running) {
                                Log("[驱动] 服务重启一次，让它接管新驱动");
                                StopServer();
                                StartServer();
                            }
                            // One-shot 6 s timer: if the server is still running it checks whether
                            // the output is vJoy and only then runs the game configuration
                            // automatically.
                            System.Windows.Forms.Timer tAuto = new System.Windows.Forms.Timer();
                            tAuto.Interval = 6000;
                            tAuto.Tick += (s2, e2) => {
                                tAuto.Stop();
                                tAuto.Dispose();
                                if (!_running) return;
                                new Thread(() => {
                                    bool vj = false;
                                    // Plain substring test on the info JSON, so it depends on the
                                    // server writing exactly one space after the colon.
                                    try { vj = HttpGet("/api/info", 1500).IndexOf("\"pad\": \"vjoy\"") >= 0; } catch { }
                                    try {
                                        BeginInvoke(new MethodInvoker(() => {
                                            if (!vj) {
                                                Log("[驱动] 现在输出还不是 vJoy（设备要重启后才出现），先别动存档。重启后点「一键配置欧卡2」即可。");
                                                return;
                                            }
                                            Log("[驱动] 自动校准游戏配置（欧卡2 开着的话会跳过）");
                                            GameCall("/api/configure", "自动配置");
                                        }));
                                    } catch { }
                                }) { IsBackground = true }.Start();
                            };
                            tAuto.Start();
                        } else {
                            Log("[驱动] 还是没检测到 vJoy" + (okVj ? "" : "（安装器没跑完，可能被 UAC 或杀毒拦了）") + "。可以手动双击 tools\\drivers\\vJoySetup.exe 点着装。");
                        }
                        // ViGEmBus is reported from the fresh probe; a failure message appears
                        // only when its install returned false.
                        if (_drvVigem) { Log("[驱动] ViGEmBus 已就绪"); return; }
                        if (!okVg) Log("[驱动] ViGEmBus 没装上，不影响用 vJoy，先不管也行");
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Starts exe elevated through the "runas" verb, which needs UseShellExecute. A declined
        /// UAC prompt or other start error is logged and returns false; a timeout kills the process
        /// and returns false. Only exit code 0 counts as success.
        /// </summary>
        private bool RunInstaller(string exe, string args, int timeoutMs, string name) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                string dir = Path.GetDirectoryName(exe);
                // A bare name like msiexec.exe has no directory part, so no working directory is
                // set for it.
                if (!string.IsNullOrEmpty(dir)) psi.WorkingDirectory = dir;
                using (Process p = Process.Start(psi)) {
                    if (p == null) return false;
                    if (!p.WaitForExit(timeoutMs)) {
                        try { p.Kill(); } catch { }
                        return false;
                    }
                    Log("[驱动] " + name + " 安装器退出码 " + p.ExitCode);
                    return p.ExitCode == 0;
                }
            } catch (Exception ex) {
                Log("[驱动] " + name + " 安装失败：" + ex.Message);
                return false;
            }
        }

        private static void SplitCmd(string cmd, out string exe, out string args) {
            exe = "";
            args = "";
            if (string.IsNullOrEmpty(cmd)) return;
            cmd = cmd.Trim();
            if (cmd.StartsWith("\"")) {
                int q = cmd.IndexOf('"', 1);
                if (q > 0) {
                    exe = cmd.Substring(1, q - 1);
                    args = cmd.Substring(q + 1).Trim();
                    return;
                }
            }
            int sp = cmd.IndexOf(' ');
            if (sp > 0) {
                exe = cmd.Substring(0, sp);
                args = cmd.Substring(sp + 1).Trim();
                return;
            }
            exe = cmd;
        }

        /// <summary>
        /// Prefers the normal uninstall command and falls back to the quiet one; "" means neither
        /// exists.
        /// </summary>
        private static string FindUninstall(string match) {
            string s = FindUninstallValue(match, "UninstallString");
            if (string.IsNullOrEmpty(s)) s = FindUninstallValue(match, "QuietUninstallString");
            return s;
        }

        /// <summary>
        /// Searches the 64-bit then the 32-bit registry view. It returns the first uninstall entry
        /// whose DisplayName contains match (case-insensitive) and has a non-empty field, trimmed.
        /// An error in one view just moves on to the next.
        /// </summary>
        private static string FindUninstallValue(string match, string field) {
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in views) {
                try {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey root = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall")) {
                        if (root == null) continue;
                        foreach (string name in root.GetSubKeyNames()) {
                            using (RegistryKey sub = root.OpenSubKey(name)) {
                                if (sub == null) continue;
                                string dn = sub.GetValue("DisplayName") as string ?? "";
                                if (dn.IndexOf(match, StringComparison.OrdinalIgnoreCase) < 0) continue;
                                string v = sub.GetValue(field) as string ?? "";
                                if (v.Length > 0) return v.Trim();
                            }
                        }
                    }
                } catch { }
            }
            return "";
        }

        /// <summary>
        /// "" when the file is missing, unreadable or has no FileVersion string.
        /// </summary>
        private static string FileVer(string p) {
            try {
                if (!File.Exists(p)) return "";
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(p);
                return string.IsNullOrEmpty(fvi.FileVersion) ? "" : fvi.FileVersion.Trim();
            } catch { return ""; }
        }

        /// <summary>
        /// Prefers the DisplayVersion of the uninstall entry when it parses; otherwise uses the
        /// first interface DLL whose file version parses and is above 0.0.0. "" means no version
        /// was found.
        /// </summary>
        private static string LocalVjoyVersion() {
            string dv = FindUninstallValue("vJoy", "DisplayVersion");
            if (dv.Length > 0 && ParseVer(dv) != null) return dv;
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string[] dlls = {
                Path.Combine(pf, "vJoy\\x64\\vJoyInterface.dll"),
                Path.Combine(pf, "vJoy\\x86\\vJoyInterface.dll"),
                Path.Combine(pf86, "vJoy\\x64\\vJoyInterface.dll"),
                Path.Combine(pf86, "vJoy\\x86\\vJoyInterface.dll")
            };
            foreach (string dll in dlls) {
                string fv = FileVer(dll);
                Version v = ParseVer(fv);
                if (fv.Length > 0 && v != null && v > new Version(0, 0, 0)) return fv;
            }
            return "";
        }

        /// <summary>
        /// Driver file version of ViGEmBus.sys, or "" when missing or not above 0.0.0.
        /// </summary>
        private static string LocalVigemVersion() {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string fv = FileVer(Path.Combine(win, "System32\\drivers\\ViGEmBus.sys"));
            Version v = ParseVer(fv);
            if (v == null || !(v > new Version(0, 0, 0))) return "";
            return fv;
        }

        /// <summary>
        /// Takes the first run of digits with up to three dotted groups, so "v2.2.0" gives 2.2.0
        /// and "1.2.3.4.5" gives 1.2.3.4. A single number such as "5" makes Version throw, which
        /// yields null.
        /// </summary>
        private static Version ParseVer(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            Match m = Regex.Match(s, "\\d+(\\.\\d+){0,3}");
            if (!m.Success) return null;
            try { return new Version(m.Value); } catch { return null; }
        }

        // 版本号这东西别走按字符串比，"3.4.5<3.4.17" 按字典会反过来。
        private static bool VerNewer(string remote, string local) {
            // An unreadable remote version never counts as newer; an unreadable local one makes
            // any readable remote newer. Missing parts compare as lower, so remote 3.4.0 is newer
            // than local 3.4.
            Version r = ParseVer(remote);
            Version l = ParseVer(local);
            if (r == null) return false;
            if (l == null) return true;
            return r > l;
        }

        private static string HttpGetUrl(string url, int timeoutMs) {
            // Sets the process-wide TLS choice to 1.1 or 1.2 on every call before creating the
            // request.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "ETS2WheelLauncher/3.4.16";
            // Asks for the GitHub JSON media type; the same helper also fetches the update page.
            req.Accept = "application/vnd.github+json";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Streams the response into dest, creating or overwriting it, in 80 KB chunks. It returns
        /// true only above 1 MiB, and false on any exception; a partial file may stay behind for
        /// the caller to remove.
        /// </summary>
        private static bool DownloadFile(string url, string dest, int timeoutMs) {
            try {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "ETS2WheelLauncher/3.4.16";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream fs = File.Create(dest)) {
                    byte[] buf = new byte[81920];
                    int n;
                    long total = 0;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                        fs.Write(buf, 0, n);
                        total += n;
                    }
                    // 小于 1MB 当成下到了错误页
                    return total > 1048576L;
                }
            } catch { return false; }
        }

        /// <summary>
        /// Looks only at the process name; if enumeration fails, the game counts as not running.
        /// </summary>
        private static bool GameRunning() {
            try { return Process.GetProcessesByName("eurotrucks2").Length > 0; } catch { return false; }
        }

        /// <summary>
        /// Uninstalls vJoy with its registered uninstaller, elevated on a background thread. It
        /// refuses while the game runs, asks with "No" as default, offers a reset when no uninstall
        /// command exists, and stops the server before running the uninstaller.
        /// </summary>
        private void UninstallDrivers() {
            if (_drvBusy) return;
            Log("[驱动] 收到卸载请求（vJoy=" + _drvVjoy + "，驱动服务=" + _drvVjoyDrv + "）");
            if (GameRunning()) {
                Log("[驱动] 检测到欧卡2 正在运行，先不卸驱动");
                MessageBox.Show("欧卡2 还开着。\n\n先退出游戏再卸载驱动 —— 游戏占着 vJoy 设备，现在卸会失败，也可能让游戏卡住。",
                    "卸载驱动", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult dr = MessageBox.Show("要卸载 vJoy 吗？\n\n卸完游戏里不会再有方向盘，手机端也发不出输入（其它功能照用）。\nViGEmBus 会保留 —— 手柄模拟软件可能在用它。\n\n卸载要管理员授权（UAC 点「是」），卸完重启一次电脑最干净。",
                "卸载驱动", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (dr != DialogResult.Yes) return;

            // Uninstall info is read fresh here, not taken from DriverCheck's cached result.
            string cmd = FindUninstall("vJoy");
            if (string.IsNullOrEmpty(cmd)) {
                Log("[驱动] 注册表里没有 vJoy 的卸载项（安装信息被清理工具删了？），改用「重置驱动」硬清残留");
                DialogResult dr2 = MessageBox.Show("vJoy 的卸载程序找不到了 —— 安装信息可能被清理工具删掉了，\n但驱动文件和设备还在，所以「卸载驱动」点了没反应，也装不回干净的版本。\n\n「重置驱动」不依赖卸载程序，直接把残留全清掉，之后就能重新装。\n\n现在开始重置吗？（会弹 UAC）",
                    "卸载驱动", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (dr2 == DialogResult.Yes) { ResetDrivers(true); return; }
                DriverCheck(true);
                return;
            }

            string exe, args;
            // The registered command is split so arguments can be adjusted before elevation.
            SplitCmd(cmd, out exe, out args);
            if (exe.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) {
                // MSI uninstall entries usually register an install switch; a leading /i is
                // rewritten to /x, so "/I{product}" becomes "/x{product}".
                args = Regex.Replace(args, "^\\s*/i", "/x", RegexOptions.IgnoreCase);
                // Quiet, no-reboot flags are added unless /qn is already present.
                if (args.IndexOf("/qn", StringComparison.OrdinalIgnoreCase) < 0) args += " /qn /norestart";
            } else if (args.IndexOf("/VERYSILENT", StringComparison.OrdinalIgnoreCase) < 0
                       && args.IndexOf("/S", StringComparison.OrdinalIgnoreCase) < 0) {
                // Silent flags are added unless the args already contain /VERYSILENT or the
                // substring /S, which also matches /SILENT or /SUPPRESSMSGBOXES.
                args = (args + " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART").Trim();
            }

            if (_running) {
                Log("[驱动] 卸载前先停掉服务（它正占着 vJoy 设备）");
                try { StopServer(); } catch { }
            }
            // Busy flags are set before DriverCheck(false), so that call only switches the button
            // to its "uninstalling" caption.
            _drvBusy = true;
            _drvUninstalling = true;
            _drvNote = "正在卸载 vJoy，UAC 弹窗请点「是」";
            DriverCheck(false);
            Log("[驱动] 开始卸载 vJoy：" + exe + " " + args);

            new Thread(() => {
                bool ok = RunInstaller(exe, args, 300000, "vJoy");
                // Checks once per second for up to 10 s, stopping early as soon as the vJoy files
                // and uninstall key are gone.
                for (int k = 0; k < 10; k++) {
                    Thread.Sleep(1000);
                    if (!VjoyInstalled()) break;
                }
                try {
                    BeginInvoke(new MethodInvoker(() => {
                        _drvBusy = false;
                        _drvUninstalling = false;
                        DriverCheck(true);
                        if (!_drvVjoy) {
                            Log("[驱动] vJoy 已卸载。重启一次电脑，残留的虚拟设备才会彻底消失。");
                            Log("[驱动] 想再装回来随时点「安装驱动」（包里自带 vJoySetup.exe，不用联网）。");
                            return;
                        }
                        Log("[驱动] 卸载好像没生效" + (ok ? "" : "（卸载器可能被 UAC / 杀软拦了）") + "。可以到「控制面板 → 卸载程序」里手动卸 vJoy。");
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        private void ResetDrivers() { ResetDrivers(false); }

        /// <summary>
        /// Removes vJoy with a generated PowerShell script instead of its uninstaller. With
        /// fromUninstall true the confirmation is skipped, because the caller already asked. It
        /// refuses while the game runs and stops the server first.
        /// </summary>
        private void ResetDrivers(bool fromUninstall) {
            if (_drvBusy) return;
            if (GameRunning()) {
                Log("[重置] 检测到欧卡2 正在运行，先不清理驱动");
                MessageBox.Show("欧卡2 还开着。\n\n先退出游戏再清理驱动 —— 游戏占着 vJoy 设备。",
                    "重置驱动", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!fromUninstall) {
                DialogResult dr = MessageBox.Show("要彻底重置 vJoy 驱动吗？\n\n这颗按钮不走安装程序，直接把残留全清掉：\n  · 停掉并删除 vjoy 服务\n  · 移除残留的 vJoy 设备节点\n  · 从驱动库里删掉 vJoy 驱动包\n  · 删除 Program Files\\vJoy 和注册表相关项\n\n用在「卸载驱动」点了没反应、或者装也装不上的时候。\nViGEmBus 不动。清完点「安装驱动」就能重新装。\n\n清理要管理员授权（UAC 点「是」），做完建议重启一次电脑。",
                    "重置驱动", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (dr != DialogResult.Yes) return;
            }
            if (_running) {
                Log("[重置] 先停掉本程序的服务（它正占着 vJoy）");
                try { StopServer(); } catch { }
            }

            // The log path must match the one the script builds from its own TEMP folder, since
            // its lines are read back from there afterwards.
            string scriptPath = Path.Combine(Path.GetTempPath(), "ets2-driver-reset.ps1");
            string logPath = Path.Combine(Path.GetTempPath(), "ets2-driver-reset.log");
            try {
                // An old log is deleted first so lines from an earlier run cannot be shown as this
                // run's result.
                try { if (File.Exists(logPath)) File.Delete(logPath); } catch { }
                // Written with a UTF-8 byte order mark so Windows PowerShell reads the non-ASCII
                // text in the script correctly.
                File.WriteAllText(scriptPath, ResetScript(), new UTF8Encoding(true));
            } catch (Exception ex) {
                Log("[重置] 清理脚本写不出来：" + ex.Message);
                MessageBox.Show("清理脚本写不出来：" + ex.Message, "重置驱动", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _drvBusy = true;
            _drvResetBusy = true;
            _drvNote = "正在清理残留驱动，UAC 请点「是」";
            DriverCheck(false);
            Log("[重置] 开始清理残留驱动（会弹 UAC，点「是」）");

            new Thread(() => {
                // Full path to Windows PowerShell in System32, launched elevated and hidden
                // through RunInstaller; its exit code is not used.
                string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\WindowsPowerShell\\v1.0\\powershell.exe");
                RunInstaller(ps, "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"", 300000, "驱动重置");
                string[] lines = new string[0];
                // Log lines are read on the worker thread; the script file is deleted whatever
                // happened.
                try { if (File.Exists(logPath)) lines = File.ReadAllLines(logPath, Encoding.UTF8); } catch { }
                try { File.Delete(scriptPath); } catch { }
                try {
                    BeginInvoke(new MethodInvoker(() => {
                        // Skips blank lines and the start line; the remaining lines go into the
                        // launcher log with the [重置] prefix.
                        foreach (string raw in lines) {
                            string line = (raw ?? "").Trim();
                            if (line.Length == 0 || line.IndexOf("清理开始") >= 0) continue;
                            // 去掉脚本写的 [HH:mm:ss] 时间戳
                            if (line.Length > 10 && line[0] == '[' && line[9] == ']') line = line.Substring(10).Trim();
                            // A line like "[HH:mm:ss] text" has '[' at index 0 and ']' at index 9,
                            // so after the strip above only the text remains.
                            if (line.Length != 0) Log("[重置] " + line);
                        }
                        _drvBusy = false;
                        _drvResetBusy = false;
                        DriverCheck(true);
                        // Counts as clean only when both the vJoy files or uninstall key and the
                        // service key are gone.
                        if (!_drvVjoy && !_drvVjoyDrv) {
                            Log("[重置] 残留清干净了。现在点「安装驱动」重新装一遍，装完重启一次电脑。");
                            MessageBox.Show("残留驱动已清除。\n\n现在点「安装驱动」重新装一遍，装完重启一次电脑。",
                                "重置驱动", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        Log("[重置] 清完之后还能看到 vJoy 的痕迹（可能被占用或被安全软件拦了）。重启一次电脑，再点「重置驱动」。");
                        MessageBox.Show("清完之后还能看到 vJoy 的痕迹。\n\n可能被占用，或者被安全软件拦了。重启一次电脑，再点「重置驱动」，然后再装。",
                            "重置驱动", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        // 以管理员身份跑的 PowerShell 清理脚本，进度写到 %TEMP%\ets2-driver-reset.log
        private static string ResetScript() {
            // Builds a script that writes each step to the log and keeps going after errors. In
            // order, it stops and deletes the vjoy service, removes PnP devices whose name or
            // instance id matches vjoy, and deletes driver store packages. A package is marked
            // when a later line of pnputil /enum-drivers matches vjoy after its oemN.inf line.
            // Then it deletes vJoy folders and vjoy.sys, then vJoy registry and uninstall keys,
            // and finally rescans hardware.
            return "\n" +
                "$ErrorActionPreference = 'Continue'\n" +
                "$log = Join-Path $env:TEMP 'ets2-driver-reset.log'\n" +
                "Set-Content -LiteralPath $log -Value ('清理开始 ' + (Get-Date -Format 'HH:mm:ss')) -Encoding UTF8\n" +
                "function Note([string]$m) {\n" +
                "  Add-Content -LiteralPath $log -Value ('[' + (Get-Date -Format 'HH:mm:ss') + '] ' + $m) -Encoding UTF8\n" +
                "}\n" +
                "\n" +
                "Note '1/6 停止并删除 vjoy 服务'\n" +
                "& sc.exe stop vjoy 2>&1 | Out-Null\n" +
                "Start-Sleep -Milliseconds 400\n" +
                "& sc.exe delete vjoy 2>&1 | Out-Null\n" +
                "Start-Sleep -Milliseconds 600\n" +
                "\n" +
                "Note '2/6 移除残留的 vJoy 设备节点'\n" +
                "try {\n" +
                "  $devs = @(Get-PnpDevice -ErrorAction Stop | Where-Object { ($_.FriendlyName -match 'vjoy') -or ($_.InstanceId -match 'vjoy') })\n" +
                "  if ($devs.Count -gt 0) {\n" +
                "    foreach ($d in $devs) {\n" +
                "      Note ('    移除 ' + $d.InstanceId)\n" +
                "      & pnputil /remove-device \"$($d.InstanceId)\" 2>&1 | Out-Null\n" +
                "    }\n" +
                "  } else { Note '    没有残留的设备节点' }\n" +
                "} catch { Note ('    设备枚举失败：' + $_.Exception.Message) }\n" +
                "\n" +
                "Note '3/6 从驱动库里删除 vJoy 驱动包'\n" +
                "try {\n" +
                "  $txt = @(& pnputil /enum-drivers 2>&1)\n" +
                "  $cur = ''\n" +
                "  $hit = @{}\n" +
                "  foreach ($l in $txt) {\n" +
                "    $s = [string]$l\n" +
                "    if ($s -match '(oem\\d+\\.inf)') { $cur = $matches[1] }\n" +
                "    elseif (($cur -ne '') -and ($s -match 'vjoy')) { $hit[$cur] = 1 }\n" +
                "  }\n" +
                "  if ($hit.Count -gt 0) {\n" +
                "    foreach ($k in @($hit.Keys)) {\n" +
                "      Note ('    删除驱动包 ' + $k)\n" +
                "      & pnputil /delete-driver $k /uninstall /force 2>&1 | Out-Null\n" +
                "    }\n" +
                "  } else { Note '    驱动库里没有 vJoy 的包' }\n" +
                "} catch { Note ('    驱动库清理失败：' + $_.Exception.Message) }\n" +
                "\n" +
                "Note '4/6 删除残留文件'\n" +
                "$pf = [Environment]::GetFolderPath('ProgramFiles')\n" +
                "$pf86 = [Environment]::GetFolderPath('ProgramFilesX86')\n" +
                "$paths = @(($pf + '\\vJoy'), ($pf86 + '\\vJoy'), ($env:windir + '\\System32\\drivers\\vjoy.sys'))\n" +
                "foreach ($p in $paths) {\n" +
                "  if (Test-Path -LiteralPath $p) {\n" +
                "    Note ('    删除 ' + $p)\n" +
                "    try { Remove-Item -LiteralPath $p -Recurse -Force -ErrorAction Stop }\n" +
                "    catch { Note ('    删不掉：' + $_.Exception.Message) }\n" +
                "  }\n" +
                "}\n" +
                "\n" +
                "Note '5/6 清理注册表'\n" +
                "$keys = @(\n" +
                "  'HKLM:\\SOFTWARE\\vJoy',\n" +
                "  'HKLM:\\SOFTWARE\\WOW6432Node\\vJoy',\n" +
                "  'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\vjoy',\n" +
                "  'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\vJoy',\n" +
                "  'HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\vJoy'\n" +
                ")\n" +
                "foreach ($k in $keys) {\n" +
                "  if (Test-Path $k) {\n" +
                "    Note ('    删除 ' + $k)\n" +
                "    Remove-Item $k -Recurse -Force -ErrorAction SilentlyContinue\n" +
                "  }\n" +
                "}\n" +
                "foreach ($base in @('HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall','HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall')) {\n" +
                "  if (Test-Path $base) {\n" +
                "    Get-ChildItem $base -ErrorAction SilentlyContinue | ForEach-Object {\n" +
                "      $dn = [string](Get-ItemProperty $_.PSPath -Name DisplayName -ErrorAction SilentlyContinue).DisplayName\n" +
                "      if (($dn -ne '') -and ($dn -match 'vjoy')) {\n" +
                "        Note ('    删除卸载项 ' + $dn)\n" +
                "        Remove-Item $_.PSPath -Recurse -Force -ErrorAction SilentlyContinue\n" +
                "      }\n" +
                "    }\n" +
                "  }\n" +
                "}\n" +
                "\n" +
                "Note '6/6 重新扫描硬件'\n" +
                "& pnputil /scan-devices 2>&1 | Out-Null\n" +
                "Note '清理完成'\n";
        }

        /// <summary>
        /// Queries the latest vJoy and ViGEmBus releases on the GitHub API, reads local versions,
        /// then logs both and offers a download when vJoy is installed and older. Only a vJoy query
        /// failure counts as an error; a missing ViGEmBus tag shows as "query failed".
        /// </summary>
        private void CheckDriverUpdate() {
            if (_chkBusy) return;
            _chkBusy = true;
            if (_btnDrvUpd != null) {
                _btnDrvUpd.Text = "检查中…";
                _btnDrvUpd.Enabled = false;
            }
            Log("[更新] 正在查询 vJoy / ViGEmBus 的最新版本…");
            new Thread(() => {
                string vjTag = "", vjUrl = "", vgTag = "", err = "";
                try {
                    // A 12 s timeout for each release query.
                    string body = HttpGetUrl("https://api.github.com/repos/jshafer817/vJoy/releases/latest", 12000);
                    Match mt = Regex.Match(body, "\"tag_name\"\\s*:\\s*\"([^\"]+)\"");
                    if (mt.Success) vjTag = mt.Groups[1].Value.Trim();
                    // Takes the first asset download URL whose value contains vJoySetup.exe; it
                    // stays empty if the release has no such asset.
                    Match mu = Regex.Match(body, "\"browser_download_url\"\\s*:\\s*\"([^\"]*vJoySetup\\.exe[^\"]*)\"");
                    if (mu.Success) vjUrl = mu.Groups[1].Value;
                    // A body without a tag counts as a failed query.
                    if (vjTag.Length == 0) err = "vJoy 的版本信息解析失败";
                } catch (Exception ex) { err = ex.Message; }
                try {
                    string body = HttpGetUrl("https://api.github.com/repos/nefarius/ViGEmBus/releases/latest", 12000);
                    Match mt = Regex.Match(body, "\"tag_name\"\\s*:\\s*\"([^\"]+)\"");
                    if (mt.Success) vgTag = mt.Groups[1].Value.Trim();
                } catch { }
                // Local versions are read on the worker thread because they touch the registry and
                // files.
                string vjL = LocalVjoyVersion();
                string vgL = LocalVigemVersion();
                try {
                    BeginInvoke(new MethodInvoker(() => {
                        _chkBusy = false;
                        if (_btnDrvUpd != null) {
                            _btnDrvUpd.Text = "检查驱动更新";
                            _btnDrvUpd.Enabled = true;
                        }
                        // On a vJoy query failure the stored versions keep their previous values.
                        if (err.Length > 0) {
                            Log("[更新] 查询失败：" + err);
                            MessageBox.Show("查不到最新版本：\n" + err + "\n\n检查更新需要联网，公司网络 / 防火墙有时会挡住 GitHub。",
                                "检查驱动更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // Caches both sides for later use, then compares with the numeric version
                        // rules.
                        _vjLocal = vjL; _vjRemote = vjTag; _vgLocal = vgL; _vgRemote = vgTag;
                        bool vjNew = VerNewer(vjTag, vjL);
                        bool vgNew = VerNewer(vgTag, vgL);
                        string vjLine = "vJoy：本机 " + (vjL.Length > 0 ? vjL : "未安装") + "\u3000网上最新 " + vjTag
                            + (vjL.Length == 0 ? "（还没装）" : vjNew ? "（有新版）" : "（已是最新）");
                        string vgLine = "ViGEmBus：本机 " + (vgL.Length > 0 ? vgL : "未安装") + "\u3000网上最新 " + (vgTag.Length > 0 ? vgTag : "查询失败")
                            + (vgTag.Length == 0 ? "" : vgNew ? "（有新版）" : "（已是最新）");
                        Log("[更新] " + vjLine);
                        Log("[更新] " + vgLine);
                        // Offers the upgrade only when vJoy is installed, older than the release,
                        // and a setup URL was found.
                        if (vjNew && vjL.Length > 0 && vjUrl.Length > 0) {
                            DialogResult dr = MessageBox.Show(vjLine + "\n" + vgLine + "\n\n要不要现在下载 " + vjTag + " 并覆盖安装？\n（约 11MB，会弹 UAC；装完建议重启一次）",
                                "检查驱动更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                            if (dr == DialogResult.Yes) UpgradeVjoy(vjTag, vjUrl);
                            return;
                        }
                        // Without local vJoy it points to the bundled installer rather than
                        // downloading.
                        if (vjL.Length == 0) {
                            MessageBox.Show(vjLine + "\n" + vgLine + "\n\n本机还没装 vJoy，点左边的「安装驱动」用包里自带的版本装就行，不必先下载。",
                                "检查驱动更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        // Otherwise it reports the state, including a newer vJoy whose download
                        // URL was missing.
                        MessageBox.Show(vjLine + "\n" + vgLine
                            + (vgNew ? "\n\nViGEmBus 有新版本，但它只是兜底方案，不影响方向盘的输出，可以先不动。" : "")
                            + (vjNew ? "\n\nvJoy 有新版本，但这次没拿到下载地址，过会儿再查一次。" : "\n\n驱动都是最新版本，不用动。"),
                            "检查驱动更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Downloads the new setup beside the bundled one as a .new file, so a failed download
        /// leaves the current setup untouched.
        /// </summary>
        private void UpgradeVjoy(string tag, string url) {
            string dir = Path.Combine(Path.Combine(_root, "tools"), "drivers");
            string dest = Path.Combine(dir, "vJoySetup.exe");
            string tmp = dest + ".new";
            // Sets busy and disables the driver button before the download thread starts.
            _drvBusy = true;
            _drvNote = "正在下载 vJoy " + tag;
            if (_btnDrv != null) _btnDrv.Enabled = false;
            Log("[更新] 开始下载 " + url);
            new Thread(() => {
                try { Directory.CreateDirectory(dir); } catch { }
                // 180 s timeout; under 1 MiB counts as failure.
                bool ok = DownloadFile(url, tmp, 180000);
                try {
                    BeginInvoke(new MethodInvoker(() => {
                        // Busy must be cleared here before InstallDrivers(true), which returns at
                        // once while _drvBusy is set.
                        _drvBusy = false;
                        if (!ok) {
                            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                            Log("[更新] 下载失败，原来的驱动包保持不动");
                            MessageBox.Show("下载失败（网络断了或被拦），原来的驱动没动。\n可以稍后再试，或手动到 GitHub 下 vJoySetup.exe。",
                                "检查驱动更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            DriverCheck(true);
                            return;
                        }
                        try {
                            // Keeps the previous setup as .bak, then overwrites it with the
                            // download; if copying fails, the install below still runs with
                            // whatever file sits at dest.
                            if (File.Exists(dest)) File.Copy(dest, dest + ".bak", true);
                            File.Copy(tmp, dest, true);
                            try { File.Delete(tmp); } catch { }
                        } catch (Exception ex) {
                            Log("[更新] 替换安装包失败：" + ex.Message);
                        }
                        Log("[更新] vJoy " + tag + " 已下载，开始安装（UAC 点「是」）");
                        // Forced, so vJoy is reinstalled even though it is already detected.
                        InstallDrivers(true);
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        // ===== 连接方式 =====
        private void LoadMode() {
            // Unreadable or unknown content keeps the default mode.
            try {
                if (File.Exists(_modeFile)) {
                    string m = File.ReadAllText(_modeFile).Trim();
                    if (m == "usb" || m == "wlan") _mode = m;
                }
            } catch { }
        }

        /// <summary>
        /// Switches mode, persists it, and refreshes the address; a running server is stopped first
        /// and started again afterwards with the new host setting.
        /// </summary>
        private void PickMode(string key) {
            if (key == _mode) return;
            bool wasRunning = _running;
            if (wasRunning) StopServer();
            _mode = key;
            try { File.WriteAllText(_modeFile, _mode); } catch { }
            // In USB mode ApplyMode(true) also starts a background adb check.
            ApplyMode(true);
            Log("[启动器] 已切换到 " + (_mode == "wlan" ? "同一 Wi-Fi" : "USB 有线") + " 模式");
            // Restarting goes through PreparePort again, and in USB mode LaunchByMode runs its own
            // adb check.
            if (wasRunning) StartServer();
        }

        /// <summary>
        /// Updates the cards and address; runAdb is false during construction, so adb is not
        /// touched at startup.
        /// </summary>
        private void ApplyMode(bool runAdb) {
            _cardWlan.Selected = _mode == "wlan";
            _cardUsb.Selected = _mode == "usb";
            _cardWlan.Invalidate();
            _cardUsb.Invalidate();
            _adbTip = "";
            if (_mode == "wlan") {
                // Immediately overwritten by UpdateAddr below; both pick LocalIps entry 0.
                _addrPrimary.Text = LocalIps().Count > 0 ? "http://" + LocalIps()[0] + ":" + Port : "没找到局域网地址";
            } else {
                _adbReady = false;
                _adbTip = "点「启动服务」会先用 tools\\adb 里的 adb 查设备、建端口映射；万一没通，会自动退回局域网模式，不会让你连不上。";
            }
            UpdateAddr();
            Invalidate();
            // Only USB mode with runAdb set starts an adb check.
            if (runAdb && _mode == "usb") AdbAsync();
        }

        private void UpdateAddr() {
            // Safe to call from worker threads such as PreparePort; it re-posts itself onto the UI
            // thread.
            if (InvokeRequired) { BeginInvoke(new MethodInvoker(UpdateAddr)); return; }
            if (_mode == "wlan") {
                List<string> ips = LocalIps();
                _addrPrimary.Text = ips.Count > 0 ? "http://" + ips[0] + ":" + Port : "没找到局域网地址";
                return;
            }
            if (_adbReady) {
                _addrPrimary.Text = "http://127.0.0.1:" + Port;
                return;
            }
            // USB without a mapping shows the first LAN address, or loopback when no LAN address
            // exists.
            List<string> lan = LocalIps();
            _addrPrimary.Text = lan.Count > 0 ? "http://" + lan[0] + ":" + Port : "http://127.0.0.1:" + Port;
        }

        /// <summary>
        /// Background adb check; the setters marshal their updates to the UI thread.
        /// </summary>
        private void AdbAsync() {
            new Thread(() => {
                AdbResult r = AdbPrepare();
                SetAdbTip(r.Tip);
                SetAdbReady(r.Ready);
                Log("[adb] " + r.Short);
            }) { IsBackground = true }.Start();
        }

        private static AdbResult AdbPrepare() {
            AdbResult r = new AdbResult();
            string adb = FindAdb();
            if (adb == null) {
                r.Tip = "没找到 adb（tools\\adb\\adb.exe）。USB 映射没建起来，手机可以先用上面的 Wi-Fi 地址；或者手机上开「USB 网络共享」也能走数据线。";
                r.Short = "没找到 adb，服务改为监听 0.0.0.0";
                return r;
            }
            // A null result means adb timed out after 9 s, failed to start or exited with a
            // non-zero code.
            string outp = Run(adb, "devices", 9000);
            if (outp == null) {
                r.Tip = "adb 启动失败（可能被别的手机助手占用）。先关掉那些软件再点一次「启动服务」。";
                r.Short = "adb 无法执行";
                return r;
            }
            // Classifies each device line by its tab-separated state; the header and blank lines
            // are skipped.
            int ok = 0, unauth = 0, offline = 0;
            foreach (string raw in outp.Split('\n')) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("List of devices")) continue;
                // Lines are tested in order, so a line counts as unauthorized, offline or
                // authorized device, but never as two.
                if (line.Contains("\tunauthorized")) unauth++;
                else if (line.Contains("\toffline") || line.Contains(" offline")) offline++;
                else if (line.Contains("\tdevice")) ok++;
            }
            // Unauthorized devices cause a failure only when no authorized device is present.
            if (unauth > 0 && ok == 0) {
                r.Tip = "手机已插上，但还没授权调试：看手机屏幕，点「允许 USB 调试」（建议勾「一律允许」），然后点一次「启动服务」。";
                r.Short = "设备未授权";
                return r;
            }
            if (ok == 0) {
                r.Tip = "没检测到手机。检查：① 数据线是否支持传输（不是只能充电的线）② 手机「开发者选项 → USB 调试」是否打开 ③ 手机弹窗是否点了允许。也可以用手机「USB 网络共享」，同样能走数据线。";
                r.Short = "没检测到设备（offline=" + offline + "）";
                return r;
            }
            // Uses the current Port on both sides, so this must run after PreparePort has settled
            // the port; LaunchByMode keeps that order.
            if (Run(adb, "reverse tcp:" + Port + " tcp:" + Port, 9000) == null) {
                r.Tip = "adb reverse 失败（可能已有旧映射）。手动执行一次 adb reverse --remove-all 再点「启动服务」。";
                r.Short = "reverse 失败";
                return r;
            }
            // On success the server is told to listen only on loopback, which adb reverse reaches.
            r.Ready = true;
            r.Host = "127.0.0.1";
            r.Tip = "端口映射就绪：" + ok + " 台手机已连接，手机打开 http://127.0.0.1:" + Port + " 即可（只监听本机，别人抢不走）。";
            r.Short = "reverse 成功，" + ok + " 台设备，服务监听 127.0.0.1";
            return r;
        }

        /// <summary>
        /// Stores the adb hint and repaints; may be called from any thread.
        /// </summary>
        private void SetAdbTip(string s) {
            if (InvokeRequired) { BeginInvoke(new MethodInvoker(() => SetAdbTip(s))); return; }
            _adbTip = s;
            Invalidate();
        }

        /// <summary>
        /// Stores the mapping state and refreshes the address; may be called from any thread.
        /// </summary>
        private void SetAdbReady(bool ready) {
            if (InvokeRequired) { BeginInvoke(new MethodInvoker(() => SetAdbReady(ready))); return; }
            _adbReady = ready;
            UpdateAddr();
            Invalidate();
        }

        /// <summary>
        /// Search order: bundled tools\adb\adb.exe, tools\adb.exe, the Android SDK under
        /// LOCALAPPDATA, C:\platform-tools, then each PATH entry. The first existing file wins;
        /// null means none was found.
        /// </summary>
        private static string FindAdb() {
            List<string> cands = new List<string>();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            cands.Add(Path.Combine(baseDir, Path.Combine(Path.Combine("tools", "adb"), "adb.exe")));
            cands.Add(Path.Combine(baseDir, Path.Combine("tools", "adb.exe")));
            string lad = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (!string.IsNullOrEmpty(lad)) cands.Add(Path.Combine(lad, "Android\\Sdk\\platform-tools\\adb.exe"));
            cands.Add("C:\\platform-tools\\adb.exe");
            foreach (string c in cands) {
                if (File.Exists(c)) return c;
            }
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(path)) {
                foreach (string d in path.Split(';')) {
                    if (d.Trim().Length == 0) continue;
                    try {
                        string p = Path.Combine(d.Trim(), "adb.exe");
                        if (File.Exists(p)) return p;
                    } catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs a hidden process and returns its stdout, or null on start failure, timeout (the
        /// process is killed) or a non-zero exit.
        /// </summary>
        private static string Run(string exe, string args, int timeoutMs) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                using (Process p = Process.Start(psi)) {
                    StringBuilder sb = new StringBuilder();
                    // Stdout is read on its own thread so a full pipe cannot block the process
                    // while this thread waits for it to exit.
                    Thread reader = new Thread(() => {
                        try { sb.Append(p.StandardOutput.ReadToEnd()); } catch { }
                    });
                    reader.Start();
                    if (!p.WaitForExit(timeoutMs)) {
                        try { p.Kill(); } catch { }
                        return null;
                    }
                    reader.Join(1500);
                    // The reader gets up to 1.5 s after exit to finish before the collected text
                    // is returned.
                    return p.ExitCode == 0 ? sb.ToString() : null;
                }
            } catch { return null; }
        }

        // ===== 服务进程 =====
        private void StartServer() {
            // Refuses while running or while a port preparation is in progress, and checks that
            // the bundled python and main.py exist. Port preparation then runs on a worker thread
            // and LaunchByMode continues on the UI thread.
            if (_running || _prepBusy) return;
            if (!File.Exists(_python) || !File.Exists(_mainPy)) {
                Log("[错误] 找不到 python 或 server\\main.py，确认整个文件夹完整");
                return;
            }
            // Set before the thread starts and cleared on the UI thread, so a click in between is
            // ignored.
            _prepBusy = true;
            Log("[启动器] 检查端口 " + DefaultPort + "…");
            new Thread(() => {
                bool ok = PreparePort();
                // If the form was closed meanwhile, the result is dropped instead of being posted
                // to a dead window.
                if (IsDisposed) return;
                try {
                    BeginInvoke(new MethodInvoker(() => {
                        _prepBusy = false;
                        if (!ok) {
                            _state = "off";
                            if (_btnStart != null) _btnStart.Text = "启动服务";
                            Invalidate();
                            return;
                        }
                        LaunchByMode();
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Wi-Fi mode starts at once on all interfaces. USB mode first runs AdbPrepare on a worker
        /// thread and then starts with the host it returns: loopback when mapped, all interfaces
        /// otherwise.
        /// </summary>
        private void LaunchByMode() {
            if (_running) return;
            if (_mode != "usb") { StartWithHost("0.0.0.0"); return; }
            _state = "starting";
            _btnStart.Text = "停止服务";
            Invalidate();
            Log("[adb] 检查 USB 连接…");
            // The start button shows "stop" during the adb check, although _running is still
            // false.
            new Thread(() => {
                AdbResult r = AdbPrepare();
                if (IsDisposed) return;
                try {
                    BeginInvoke(new MethodInvoker(() => {
                        _adbTip = r.Tip;
                        _adbReady = r.Ready;
                        UpdateAddr();
                        _btnStart.Text = "启动服务";
                        Invalidate();
                        Log("[adb] " + r.Short);
                        // The caption was reset just above; StartWithHost sets it to "stop" again
                        // if the process starts.
                        StartWithHost(r.Host);
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Launches main.py with the bundled python, passing host and Port, and pipes its output
        /// into the log. On success it marks the service starting and arms two one-shot timers: a 3
        /// s repaint and a 6 s responsiveness probe.
        /// </summary>
        private void StartWithHost(string host) {
            if (_running) return;
            // -u turns off Python's output buffering so server lines reach the log as they are
            // printed.
            ProcessStartInfo psi = new ProcessStartInfo(_python, "-u \"" + _mainPy + "\" --host " + host + " --port " + Port);
            psi.WorkingDirectory = _root;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            // Forces UTF-8 in the child so the UTF-8 decoding set on the pipes above matches what
            // it writes.
            try { psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8"; } catch { }
            try { psi.EnvironmentVariables["PYTHONUTF8"] = "1"; } catch { }
            try {
                if (_proc != null) _proc.Dispose();
                _proc = new Process();
                _proc.StartInfo = psi;
                // Stdout lines are logged without a timestamp; a null marks end of stream and is
                // skipped.
                _proc.OutputDataReceived += (s, e) => { if (e.Data != null) EnqueueLog(e.Data, false); };
                // Stderr lines are also remembered as _lastErr for ExplainStartFail.
                _proc.ErrorDataReceived += (s, e) => {
                    if (e.Data == null) return;
                    _lastErr = e.Data;
                    EnqueueLog(e.Data, false);
                };
                // Needed for Exited to fire; the handler runs on a pool thread and OnProcExit
                // re-posts itself to the UI thread.
                _proc.EnableRaisingEvents = true;
                _proc.Exited += (s, e) => OnProcExit();
                _proc.Start();
                _proc.BeginOutputReadLine();
                _proc.BeginErrorReadLine();
            } catch (Exception ex) {
                Log("[错误] 启动失败：" + ex.Message);
                return;
            }
            // State changes only after Start succeeded; on exception the method returned with
            // _running still false.
            _running = true;
            _state = "starting";
            _lastErr = "";
            _btnStart.Text = "停止服务";
            Invalidate();
            Log("[启动器] 启动服务（" + (_mode == "wlan" ? "同一 Wi-Fi" : "USB 有线") + "，"
                + (host == "127.0.0.1" ? "仅本机 127.0.0.1" : "局域网 0.0.0.0") + "，端口 " + Port + "）");

            // Repaints after 3 s if no info arrived yet.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 3000;
            t.Tick += (s, e) => {
                t.Stop();
                t.Dispose();
                if (_running && _clients < 0) Invalidate();
            };
            t.Start();

            // 6 秒还没响应就探一下，给出原因
            System.Windows.Forms.Timer w = new System.Windows.Forms.Timer();
            // After 6 s, if the service is still not on, a short /api/info probe runs on a worker
            // thread; on failure the log explains the likely reason.
            w.Interval = 6000;
            w.Tick += (s, e) => {
                w.Stop();
                w.Dispose();
                if (!_running || _state == "on") return;
                new Thread(() => {
                    bool ok = Probe();
                    if (IsDisposed) return;
                    try {
                        BeginInvoke(new MethodInvoker(() => {
                            if (!_running) return;
                            if (!ok) {
                                Log("[端口] 服务 6 秒内没响应（端口 " + Port + "）");
                                Log(ExplainStartFail());
                            }
                        }));
                    } catch { }
                }) { IsBackground = true }.Start();
            };
            w.Start();
        }

        private void OnProcExit() {
            // Runs on the UI thread; the Exited event arrives on another thread.
            if (InvokeRequired) { BeginInvoke(new MethodInvoker(OnProcExit)); return; }
            // A deliberate stop or an already-handled exit is ignored. StopServer has cleared
            // _running by the time this posted call runs.
            if (!_running || _stopping) return;
            _running = false;
            _state = "error";
            _pairCode = "";
            _padName = "";
            _adapterTip = "";
            _adapterSeen = false;
            _clients = -1;
            _btnStart.Text = "启动服务";
            Invalidate();
            // ExitCode may throw if the process object is unusable; -1 then suppresses the code in
            // the message.
            int code = -1;
            try { if (_proc != null) code = _proc.ExitCode; } catch { }
            Log("[启动器] 服务进程已退出" + (code >= 0 ? "（退出码 " + code + "）" : ""));
            Log(ExplainStartFail());
        }

        /// <summary>
        /// Turns the last stderr line into a hint. Checks run in order: port in use (WinSock 10048
        /// or similar text), access denied (10013 or permission text), a missing Python module, any
        /// other message quoted as is, and a generic hint when nothing was captured.
        /// </summary>
        private string ExplainStartFail() {
            string err = _lastErr ?? "";
            string low = err.ToLowerInvariant();
            // For a port conflict it lists the processes listening on Port via netstat.
            if (err.IndexOf("10048") >= 0 || low.IndexOf("address already in use") >= 0 || err.IndexOf("只允许使用一次") >= 0 || low.IndexOf("eaddrinuse") >= 0) {
                List<int> owners = PortOwners(Port);
                return "[提示] 端口 " + Port + " 被抢了（" + DescribeOwners(owners) + "）。再点一次「启动服务」会自动清残留或换端口；不想换端口就先结束占用的程序。";
            }
            if (err.IndexOf("10013") >= 0 || low.IndexOf("permission") >= 0 || low.IndexOf("access is denied") >= 0)
                return "[提示] 端口被系统/安全软件挡住（拒绝访问）。换个端口或临时关掉安全软件的网络防护再试。";
            if (low.IndexOf("modulenotfound") >= 0)
                return "[提示] 服务端依赖没装全（python 里缺模块），看上面的报错是哪一行 import 失败。";
            if (err.Length > 0)
                return "[提示] 服务启动失败，最后一句话：" + err;
            return "[提示] 没拿到报错。再点一次「启动服务」；还不行就重启一次启动器（残留的服务会被自动清掉）。";
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. It kills the process and waits up to 3 s,
        /// waits 1.2 s for the port. If the port is still held it kills leftover bundled-python
        /// processes and waits 2 s more, then resets the service fields.
        /// </summary>
        private void StopServer() {
            // Raised for the duration so an exit notification arriving meanwhile does not report
            // an error.
            _stopping = true;
            try {
                if (_proc != null && !_proc.HasExited) {
                    try { _proc.Kill(); } catch { }
                    _proc.WaitForExit(3000);
                }
            } catch { }
            // Leftovers are killed only when the port is still held after the first wait.
            if (!WaitPortFree(Port, 1200) && KillOurLeftovers() > 0) WaitPortFree(Port, 2000);
            _running = false;
            _state = "off";
            _pairCode = "";
            _padName = "";
            _adapterTip = "";
            _adapterSeen = false;
            _clients = -1;
            if (_btnStart != null) {
                _btnStart.Text = "启动服务";
                Invalidate();
            }
            Log("[启动器] 服务已停止");
            _stopping = false;
        }

        /// <summary>
        /// Stops the server first so the port and child process are released, then ends the message
        /// loop.
        /// </summary>
        private void Quit() {
            try { StopServer(); } catch { }
            Application.Exit();
        }

        /// <summary>
        /// Any answer from /api/info within 600 ms counts as alive.
        /// </summary>
        private bool Probe() {
            try { HttpGet("/api/info", 600); return true; } catch { return false; }
        }

        // ===== 端口 =====
        private static bool PortFree(int port) {
            try {
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                    // Exclusive use makes the bind fail even when another socket would allow
                    // address sharing.
                    s.ExclusiveAddressUse = true;
                    s.Bind(new IPEndPoint(IPAddress.Any, port));
                    return true;
                }
            } catch { return false; }
        }

        private static List<int> PortOwners(int port) {
            List<int> pids = new List<int>();
            try {
                ProcessStartInfo psi = new ProcessStartInfo("netstat", "-ano");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi)) {
                    // The whole output is read before waiting for exit, so a full pipe cannot
                    // block netstat.
                    string outp = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(3000)) {
                        try { p.Kill(); } catch { }
                    }
                    foreach (string raw in outp.Split('\n')) {
                        string line = raw.Trim();
                        if (line.Length == 0) continue;
                        if (line.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // The trailing space keeps port 8765 from matching 87650.
                        if (line.IndexOf(":" + port + " ", StringComparison.Ordinal) < 0) continue;
                        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        int pid;
                        if (parts.Length >= 4 && int.TryParse(parts[parts.Length - 1], out pid) && pid > 0 && !pids.Contains(pid)) pids.Add(pid);
                    }
                }
            } catch { }
            return pids;
        }

        /// <summary>
        /// True only for a python or pythonw process whose executable is the bundled python or lies
        /// under the app's python folder. Reading MainModule can throw for elevated or
        /// other-bitness processes, which counts as false.
        /// </summary>
        private bool IsOurPython(int pid) {
            try {
                using (Process p = Process.GetProcessById(pid)) {
                    string name = p.ProcessName.ToLowerInvariant();
                    if (name != "python" && name != "pythonw") return false;
                    string file = p.MainModule.FileName;
                    if (string.Equals(file, _python, StringComparison.OrdinalIgnoreCase)) return true;
                    return file.StartsWith(Path.Combine(_root, "python"), StringComparison.OrdinalIgnoreCase);
                }
            } catch { return false; }
        }

        /// <summary>
        /// Name and PID, or the PID alone if the process is gone or unreadable.
        /// </summary>
        private static string ProcLabel(int pid) {
            try {
                using (Process p = Process.GetProcessById(pid)) return p.ProcessName + "（PID " + pid + "）";
            } catch { return "PID " + pid; }
        }

        /// <summary>
        /// Joins owners with a Chinese enumeration comma and marks leftovers of this app; an empty
        /// list reads as "another program".
        /// </summary>
        private string DescribeOwners(List<int> pids) {
            if (pids.Count == 0) return "别的程序";
            StringBuilder sb = new StringBuilder();
            for (int k = 0; k < pids.Count; k++) {
                if (k > 0) sb.Append("、");
                sb.Append(IsOurPython(pids[k]) ? "上次残留的服务进程 " + ProcLabel(pids[k]) : ProcLabel(pids[k]));
            }
            return sb.ToString();
        }

        // 只结束本程序目录里 python 起的进程，别的 python 不碰
        private int KillOurLeftovers() {
            // Kills python and pythonw processes whose executable path starts with the app's
            // python folder, skipping the live server process, and waits up to 2.5 s for each.
            // Returns how many kills went through without an exception.
            int killed = 0;
            try {
                foreach (string name in new[] { "python", "pythonw" }) {
                    foreach (Process p in Process.GetProcessesByName(name)) {
                        try {
                            string file = p.MainModule.FileName;
                            if (!file.StartsWith(Path.Combine(_root, "python"), StringComparison.OrdinalIgnoreCase)) continue;
                            // The current child is kept, so this can run while a server is up.
                            if (_proc != null && !_proc.HasExited && _proc.Id == p.Id) continue;
                            p.Kill();
                            p.WaitForExit(2500);
                            killed++;
                        } catch { }
                    }
                }
            } catch { }
            return killed;
        }

        /// <summary>
        /// Polls the port every 120 ms until ms elapse, then does one final check.
        /// </summary>
        private static bool WaitPortFree(int port, int ms) {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) {
                if (PortFree(port)) return true;
                Thread.Sleep(120);
            }
            return PortFree(port);
        }

        /// <summary>
        /// Runs on a worker thread and picks the port for this start. It first clears leftovers,
        /// then walks 8765..8772: the first free port is taken, and a busy one gets a short wait or
        /// a leftover cleanup before moving on. If 8765 belongs to another app and 8766 is free,
        /// 8765 waits 1.2 s in vain and 8766 is used and logged.
        /// </summary>
        private bool PreparePort() {
            // Leftovers from an earlier run are killed before probing so they are not mistaken for
            // foreign owners.
            int killed = KillOurLeftovers();
            if (killed > 0) {
                Log("[端口] 发现 " + killed + " 个上次没退干净的服务进程，已结束");
                WaitPortFree(DefaultPort, 3000);
            }
            // Port is assigned before UpdateAddr so the displayed address uses the new value.
            for (int k = 0; k < PortTries; k++) {
                int port = DefaultPort + k;
                if (PortFree(port)) {
                    if (port != DefaultPort) Log("[端口] " + DefaultPort + " 被别的程序占着，这次改用 " + port);
                    Port = port;
                    UpdateAddr();
                    return true;
                }
                // Owners are looked up for every busy port but logged only for the default one.
                List<int> owners = PortOwners(port);
                if (port == DefaultPort) Log("[端口] " + port + " 正被 " + DescribeOwners(owners) + " 占用，等 2 秒看能不能腾出来…");
                // If leftovers were killed, the port gets 2.5 s to free up; otherwise it gets 1.2
                // s to free by itself.
                if (KillOurLeftovers() > 0) {
                    Log("[端口] 清掉了占用 " + port + " 的残留进程");
                    if (WaitPortFree(port, 2500)) {
                        Port = port;
                        UpdateAddr();
                        return true;
                    }
                } else if (WaitPortFree(port, 1200)) {
                    Port = port;
                    UpdateAddr();
                    return true;
                }
            }
            // On total failure Port goes back to the default so later hints refer to it.
            Port = DefaultPort;
            Log("[错误] " + DefaultPort + "~" + (DefaultPort + PortTries - 1) + " 全被占用（" + DescribeOwners(PortOwners(DefaultPort)) + "）");
            Log("[提示] 关掉占着端口的那个程序再点「启动服务」；不确定是哪个就在任务管理器里结束残留的 python.exe。");
            return false;
        }

        // ===== 轮询本地服务 =====
        private void PollAsync() {
            // Runs on a pool thread and fetches info, diag (longer 2.5 s timeout) and devices; a
            // failed request leaves its value null, and Apply keeps the previous state for that
            // part.
            ThreadPool.QueueUserWorkItem(delegate {
                string info = null, diag = null, pair = null, dev = null;
                try { info = HttpGet("/api/info", 900); } catch { }
                try { diag = HttpGet("/api/diag", 2500); } catch { }
                try { dev = HttpGet("/api/devices", 900); } catch { }
                // 拿到配对码后每 8 次才刷新一次
                if (_pairCode.Length == 0 || _pairTick++ % 8 == 0) {
                    // The counter advances only on polls that already have a code, so with the 1.2
                    // s timer the code refreshes about every 8 × 1.2 = 9.6 s.
                    try { pair = HttpGet("/api/pair", 800); } catch { }
                }
                // Nothing is posted if the form was closed while the requests ran.
                if (IsDisposed) return;
                try {
                    BeginInvoke(new MethodInvoker(() => {
                        Apply(info, diag, pair);
                        ApplyDevices(dev);
                    }));
                } catch { }
            });
        }

        /// <summary>
        /// Merges poll results into the fields. Any info answer moves _state to "on", which is how
        /// "starting" becomes "on".
        /// </summary>
        private void Apply(string info, string diag, string pair) {
            if (pair != null) {
                string code = JStr(pair, "code");
                // Empty code or page values keep the previous ones.
                if (code.Length > 0) _pairCode = code;
                string page = JStr(pair, "pairPage");
                if (page.Length > 0) _pairPage = page;
            }
            if (info != null) {
                string pad = JStr(info, "padName");
                if (pad.Length > 0) _padName = pad;
                // A missing clients or hz field reads as 0.
                _clients = (int)JNum(info, "clients", 0d);
                _hz = JNum(info, "hz", 0d);
                string tip = JStr(info, "tip");
                if (tip.Length > 0) {
                    _adapterTip = tip;
                    // A missing aOK counts as adapter OK.
                    _adapterOk = JNum(info, "aOK", 1d) > 0.5;
                    _adapterSeen = true;
                }
                _state = "on";
            }
            if (diag != null) {
                string hint = JStr(diag, "hint");
                if (hint.Length > 0) _gameHint = hint;
                // Plain substring test, so it depends on the exact `"connected": true` spacing in
                // the diag JSON.
                _gameOk = diag.IndexOf("\"connected\": true") >= 0;
            }
            Invalidate();
        }

        /// <summary>
        /// Parses the device JSON with the Json helper. Empty input, a parse error, a non-object
        /// root or ok ≤ 0.5 leave the previous lists unchanged.
        /// </summary>
        private void ApplyDevices(string json) {
            if (string.IsNullOrEmpty(json)) return;
            object root;
            try { root = Json.Parse(json); } catch { return; }
            if (Json.Obj(root) == null) return;
            if (Json.GetNumber(root, "ok") <= 0.5) return;

            List<DevItem> devs = new List<DevItem>();
            foreach (object o in Json.Arr(root, "devices")) {
                if (Json.Obj(o) == null) continue;
                devs.Add(new DevItem {
                    Cid = Json.GetString(o, "cid"),
                    Name = Json.GetString(o, "name"),
                    Kind = Json.GetString(o, "kind"),
                    Role = Json.GetString(o, "role"),
                    Peer = Json.GetString(o, "peer"),
                    Since = Json.GetString(o, "since")
                });
            }
            List<PendItem> pends = new List<PendItem>();
            foreach (object o in Json.Arr(root, "pending")) {
                if (Json.Obj(o) == null) continue;
                pends.Add(new PendItem {
                    Id = Json.GetString(o, "id"),
                    Cid = Json.GetString(o, "cid"),
                    Name = Json.GetString(o, "name"),
                    Kind = Json.GetString(o, "kind"),
                    Peer = Json.GetString(o, "peer"),
                    Wait = (int)Json.GetNumber(o, "wait")
                });
            }
            // New lists replace the old ones whole, so the paint code never sees a half-filled
            // list.
            _devs = devs;
            _pends = pends;
            _kickedCount = (int)Json.GetNumber(root, "kickedCount");
            Invalidate();
            // After each device update a newly pending reconnection may open a prompt.
            MaybePrompt();
        }

        /// <summary>
        /// Posts a device action on a pool thread. The response is the updated device list, applied
        /// at once so the table changes without waiting for the next poll; the note is logged even
        /// when the request failed.
        /// </summary>
        private void DevicePost(string path, string note) {
            ThreadPool.QueueUserWorkItem(delegate {
                string body = null;
                // A failed post leaves body null and the device lists untouched.
                try { body = HttpPost(path, 1800); } catch { }
                if (IsDisposed) return;
                try {
                    BeginInvoke(new MethodInvoker(() => {
                        if (note.Length > 0) Log(note);
                        if (body != null) ApplyDevices(body);
                        Invalidate();
                    }));
                } catch { }
            });
        }

        /// <summary>
        /// Runs a device mini-button action, only while the service is on. A kick asks for
        /// confirmation first; allow and deny are sent at once.
        /// </summary>
        private void DoDeviceAction(DevHit hit) {
            if (_state != "on") {
                Log("[设备] 服务没在运行，先点「启动服务」");
                return;
            }
            if (hit.Action == "kick") {
                string name = "";
                // The name comes from the last device with that cid; it stays empty if the device
                // has already left.
                foreach (DevItem d in _devs) if (d.Cid == hit.Arg) name = d.Name;
                DialogResult dr = MessageBox.Show(this, "要踢出「" + name + "」吗？\n\n踢出后它会断开，而且下次连接不会自动进来 —— 需要在这台电脑上点「同意」才能重新连。",
                    "踢出设备", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dr != DialogResult.Yes) return;
                // The cid is URL-escaped before going into the query string.
                DevicePost("/api/devices/kick?cid=" + Uri.EscapeDataString(hit.Arg), "[踢出] " + name + " 已断开");
                return;
            }
            if (hit.Action == "allow" || hit.Action == "deny") {
                bool allow = hit.Action == "allow";
                string name = "";
                foreach (PendItem p in _pends) if (p.Id == hit.Arg) name = p.Name;
                // Marked as handled so MaybePrompt does not also ask about this request.
                _prompted.Add(hit.Arg);
                DevicePost("/api/devices/approve?id=" + Uri.EscapeDataString(hit.Arg) + "&allow=" + (allow ? "1" : "0"),
                    (allow ? "[同意] " : "[拒绝] ") + name + " 请求重新连接");
            }
        }

        // 被踢出的设备请求重连时弹窗问一次
        private void MaybePrompt() {
            // Asks about one pending reconnection per call.
            if (_prompting) return;
            HashSet<string> live = new HashSet<string>();
            foreach (PendItem p in _pends) live.Add(p.Id);
            // Drops ids that are no longer pending, so handled requests stop being tracked.
            _prompted.RemoveWhere(id => !live.Contains(id));

            PendItem next = null;
            foreach (PendItem p in _pends) {
                if (!_prompted.Contains(p.Id)) { next = p; break; }
            }
            if (next == null) return;
            // Marked before the dialog opens, because the modal box keeps pumping timer messages
            // and later polls must not ask about it again.
            _prompted.Add(next.Id);
            _prompting = true;
            // The window is restored and made topmost only for the prompt, and the finally block
            // puts TopMost back even if something throws.
            bool wasTop = TopMost;
            try {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                TopMost = true;
                Activate();
                DialogResult dr = MessageBox.Show(this, "设备「" + next.Name + "」被踢出过，现在请求重新连接。\n\n点「是」放行（它马上就能连上来）；点「否」继续挡在外面。",
                    "有设备请求重新连接", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                bool yes = dr == DialogResult.Yes;
                DevicePost("/api/devices/approve?id=" + Uri.EscapeDataString(next.Id) + "&allow=" + (yes ? "1" : "0"),
                    (yes ? "[同意] " : "[拒绝] ") + next.Name + " 请求重新连接");
            } finally {
                TopMost = wasTop;
                _prompting = false;
            }
        }

        private DevHit DeviceHitTest(Point p) {
            // Undoes the paint scale so the mouse point is compared in the base coordinates the
            // hit rectangles were stored in. At scale 1.25 a click at (1300, 850) tests (1040,
            // 680); scales of 0.05 or less are treated as 1.
            float k = _scale <= 0.05f ? 1f : _scale;
            int x = (int)Math.Round(p.X / k);
            int y = (int)Math.Round(p.Y / k);
            foreach (DevHit h in _devHits) {
                if (h.Rect.Contains(x, y)) return h;
            }
            return null;
        }

        /// <summary>
        /// Draws the device panel and records a hit rectangle for each mini-button it draws.
        /// Pending requests come first, then connected devices; rows are 26 px tall on a 30 px
        /// pitch from y 652, and a row whose bottom would pass 736 is not drawn.
        /// </summary>
        private void DrawDevices(Graphics g) {
            Rectangle box = new Rectangle(DevX, DevY, DevW, DevH);
            Theme.Fill(g, box, Theme.Panel, 8);
            Theme.Stroke(g, box, Theme.Border, 8);
            Theme.Draw(g, "连接设备", Theme.UiFont(9f), Theme.Muted, 50f, 628f);

            int online = _devs.Count;
            int waiting = _pends.Count;
            // The summary on the right turns accent-coloured whenever a request is waiting.
            string summary;
            if (_state != "on") summary = "启动服务后这里会列出连上来的手机";
            else if (online == 0 && waiting == 0) summary = "现在没有手机连着";
            else summary = online + " 台在线"
                + (waiting > 0 ? " · " + waiting + " 台等同意" : "")
                + (_kickedCount > 0 ? " · 踢出名单 " + _kickedCount + " 台" : "");
            using (StringFormat sf = new StringFormat())
            using (SolidBrush b = new SolidBrush(waiting > 0 ? Theme.Accent : Theme.Dim)) {
                sf.Alignment = StringAlignment.Far;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                g.DrawString(summary, Theme.UiFont(8.5f), b, new RectangleF(154f, 628f, 912f, 18f), sf);
            }

            // Cleared on every paint, so while the service is off there are no targets and clicks
            // do nothing.
            _devHits.Clear();
            int y = 652;
            Rectangle area = new Rectangle(50, y, 1020, 78);
            // Both early returns below leave _devHits empty.
            if (_state != "on") {
                using (SolidBrush b = new SolidBrush(Theme.Dim))
                    g.DrawString("服务停着，没有设备可管。点上面「启动服务」后，手机连上来就会出现在这里。", Theme.UiFont(9f), b, area.X, area.Y + 4);
                return;
            }
            if (online == 0 && waiting == 0) {
                using (SolidBrush b = new SolidBrush(Theme.Dim))
                    g.DrawString("手机连上之后会出现在这里，右边有「踢出」。踢出的设备要重连，得在这里点「同意」。", Theme.UiFont(9f), b, area.X, area.Y + 4);
                return;
            }

            foreach (PendItem p in _pends) {
                // With rows at 652 and 682, a third at 712 would end at 738 > 736, so at most two
                // rows fit in total.
                if (y + 26 > 736) break;
                Rectangle row = new Rectangle(50, y, 1020, 26);
                Theme.Fill(g, row, Color.FromArgb(40, 34, 22), 5);
                using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, row.X + 10, row.Y + 9, 7, 7);
                Theme.Draw(g, p.Name.Length > 0 ? p.Name : "未知设备", Theme.UiBoldFont(9f), Theme.Accent, row.X + 26, row.Y + 4);
                Theme.Draw(g, "被踢出过，请求重新连接 · 已等 " + p.Wait + " 秒", Theme.UiFont(8.5f), Theme.Muted, row.X + 220, row.Y + 5);
                Rectangle allow = new Rectangle(row.Right - 148, row.Y + 2, 62, 22);
                Rectangle deny = new Rectangle(row.Right - 80, row.Y + 2, 62, 22);
                DrawMiniBtn(g, allow, "同意", Theme.Accent, Color.FromArgb(58, 46, 26));
                DrawMiniBtn(g, deny, "拒绝", Theme.Muted, Theme.Card);
                // Allow and deny are keyed by the pending id; kick further down is keyed by the
                // device cid.
                _devHits.Add(new DevHit(allow, "allow", p.Id));
                _devHits.Add(new DevHit(deny, "deny", p.Id));
                y += 30;
            }

            // Counts drawn device rows so the overflow note can say how many were left out; hidden
            // pending rows are not counted.
            int shown = 0;
            foreach (DevItem d in _devs) {
                if (y + 26 > 736) break;
                Rectangle row = new Rectangle(50, y, 1020, 26);
                // Green dot and "driver" tag for the device that steers; others are drawn as
                // spectators.
                using (SolidBrush b = new SolidBrush(d.IsDriver ? Theme.Green : Color.FromArgb(78, 86, 98)))
                    g.FillEllipse(b, row.X + 10, row.Y + 9, 7, 7);
                using (StringFormat sf = new StringFormat())
                using (SolidBrush b = new SolidBrush(Theme.Text)) {
                    sf.Trimming = StringTrimming.EllipsisCharacter;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString(d.Name.Length > 0 ? d.Name : "未知设备", Theme.UiBoldFont(9f), b, new RectangleF(row.X + 26, row.Y + 4, 180f, 18f), sf);
                }
                using (StringFormat sf = new StringFormat())
                using (SolidBrush b = new SolidBrush(Theme.Dim)) {
                    sf.Trimming = StringTrimming.EllipsisCharacter;
                    sf.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString(d.KindText, Theme.UiFont(8.5f), b, new RectangleF(row.X + 220, row.Y + 5, 150f, 18f), sf);
                }
                if (d.IsDriver) {
                    Rectangle tag = new Rectangle(row.X + 380, row.Y + 4, 52, 18);
                    Theme.Fill(g, tag, Color.FromArgb(28, 44, 34), 4);
                    using (StringFormat sf = new StringFormat())
                    using (SolidBrush b = new SolidBrush(Theme.Green)) {
                        sf.Alignment = StringAlignment.Center;
                        sf.FormatFlags = StringFormatFlags.NoWrap;
                        g.DrawString("驾驶员", Theme.UiFont(8f), b, new RectangleF(tag.X, tag.Y + 1, tag.Width, 16f), sf);
                    }
                } else {
                    Theme.Draw(g, "旁观", Theme.UiFont(8.5f), Theme.Dim, row.X + 388, row.Y + 5);
                }
                if (d.Since.Length > 0) Theme.Draw(g, "连接于 " + d.Since, Theme.UiFont(8.5f), Theme.Dim, row.X + 452, row.Y + 5);
                Rectangle kick = new Rectangle(row.Right - 76, row.Y + 2, 62, 22);
                DrawMiniBtn(g, kick, "踢出", Theme.Muted, Theme.Card);
                _devHits.Add(new DevHit(kick, "kick", d.Cid));
                y += 30;
                shown++;
            }
            // The overflow note is drawn at the right below the last row.
            if (shown < _devs.Count) {
                Theme.Draw(g, "…还有 " + (_devs.Count - shown) + " 台没显示", Theme.UiFont(8.5f), Theme.Dim, 886f, y + 2);
            }
        }

        private void DrawMiniBtn(Graphics g, Rectangle r, string text, Color fg, Color fill) {
            // Drawn pressed when the rectangle matches the one pressed at mouse-down.
            bool pressed = _hitDown != null && _hitDown.Rect == r;
            Theme.Fill(g, r, pressed ? Theme.CardOn : fill, 5);
            Theme.Stroke(g, r, Theme.Border, 5);
            TextRenderer.DrawText(g, text, Theme.UiFont(8.5f), r, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // ===== 本地 HTTP =====
        private static string HttpPost(string path, int ms) {
            // Sends a bodiless POST to the local server on the current Port. Proxy is disabled so
            // loopback traffic does not go through the system proxy, keep-alive is off, and
            // ContentLength 0 lets the request go out without a body. Errors surface as
            // exceptions.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Method = "POST";
            req.Timeout = ms;
            req.Proxy = null;
            req.KeepAlive = false;
            req.ContentLength = 0;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Same loopback request as HttpPost but a GET; callers catch the exceptions.
        /// </summary>
        private static string HttpGet(string path, int ms) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Timeout = ms;
            req.Proxy = null;
            req.KeepAlive = false;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                return sr.ReadToEnd();
            }
        }

        // 简易取值：只认 "key": "value" 这种写法
        private static string JStr(string json, string key) {
            // Finds the first occurrence of "key": anywhere in the text, skips spaces and reads a
            // quoted string. It returns "" for a missing key, a space before the colon or a
            // non-string value.
            if (json == null) return "";
            string needle = "\"" + key + "\":";
            int i = json.IndexOf(needle);
            if (i < 0) return "";
            i += needle.Length;
            while (i < json.Length && json[i] == ' ') i++;
            if (i >= json.Length || json[i] != '"') return "";
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < json.Length) {
                char ch = json[i];
                if (ch == '\\' && i + 1 < json.Length) {
                    char esc = json[i + 1];
                    if (esc == 'u' && i + 5 < json.Length) {
                        int code;
                        if (int.TryParse(json.Substring(i + 2, 4), NumberStyles.HexNumber, null, out code)) sb.Append((char)code);
                        i += 6;
                    } else {
                        if (esc == 'n') sb.Append('\n');
                        else if (esc == 't') sb.Append('\t');
                        else sb.Append(esc);
                        i += 2;
                    }
                } else {
                    if (ch == '"') break;
                    sb.Append(ch);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same key search as JStr, then reads the run of number characters after it with invariant
        /// culture. "hz": 59.8 gives 59.8; null, strings or a missing key give dflt.
        /// </summary>
        private static double JNum(string json, string key, double dflt) {
            if (json == null) return dflt;
            string needle = "\"" + key + "\":";
            int i = json.IndexOf(needle);
            if (i < 0) return dflt;
            i += needle.Length;
            while (i < json.Length && json[i] == ' ') i++;
            // The scan stops at the first character outside the number set, such as the comma
            // after the value.
            int end = i;
            while (end < json.Length && "-0123456789.eE+".IndexOf(json[end]) >= 0) end++;
            double v;
            if (end > i && double.TryParse(json.Substring(i, end - i), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return dflt;
        }

        /// <summary>
        /// Calls a game configuration endpoint on a worker thread with a 12 s timeout, logs the
        /// outcome and triggers a poll so the game hint refreshes.
        /// </summary>
        private void GameCall(string path, string name) {
            if (!_running) {
                Log("[提示] 先点「启动服务」，" + name + "游戏配置要走本地服务");
                return;
            }
            new Thread(() => {
                string body = null;
                // A request exception becomes a JSON error body, so both paths go through the same
                // parsing below.
                try { body = HttpGet(path, 12000); }
                catch (Exception ex) { body = "{\"ok\": false, \"error\": \"" + ex.Message + "\"}"; }
                string err = JStr(body, "error");
                // Counted as success when the body contains `"ok": true`, or when there is a body
                // without an error field.
                bool ok = body != null && body.IndexOf("\"ok\": true") >= 0 || err.Length == 0 && body != null;
                // EnqueueLog is used from this thread because the queue is locked; the UI timer
                // shows the line later.
                EnqueueLog("[启动器] " + name + (ok ? "成功" : "失败") + (err.Length > 0 ? "：" + err : ""));
                PollAsync();
            }) { IsBackground = true }.Start();
        }

        // ===== 日志 =====
        private void Log(string s) { EnqueueLog(s); }
        /// <summary>
        /// Log and the one-argument overload prefix the local time; server output lines come
        /// through the two-argument overload without one.
        /// </summary>
        private void EnqueueLog(string s) { EnqueueLog(s, true); }
        /// <summary>
        /// Safe from any thread: only the queue is touched, under the lock.
        /// </summary>
        private void EnqueueLog(string s, bool stamp) {
            lock (_lock) {
                _logq.Enqueue((stamp ? DateTime.Now.ToString("HH:mm:ss ") : "") + s);
            }
        }

        /// <summary>
        /// Empties the whole queue under the lock, then appends outside it, so producers are never
        /// blocked by the control.
        /// </summary>
        private void DrainLog() {
            if (_stopDraining) return;
            StringBuilder sb = new StringBuilder();
            lock (_lock) {
                while (_logq.Count > 0) sb.AppendLine(_logq.Dequeue());
            }
            if (sb.Length == 0) return;
            // Splitting on CR and LF turns multi-line messages into separate rows and drops empty
            // lines.
            foreach (string line in sb.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                _log.Append(line);
            }
        }

        private void CopyAddr() {
            if (_addrPrimary.Text.Length == 0) return;
            // Clipboard access can throw when another process holds the clipboard; the copy is
            // then skipped but still logged.
            try { Clipboard.SetText(_addrPrimary.Text); } catch { }
            Log("[启动器] 已复制：" + _addrPrimary.Text);
        }

        private static void OpenUrl(string url) {
            // Only http and https URLs are handed to the shell; anything else, including null, is
            // ignored.
            if (url == null || !(url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) return;
            try { Process.Start(url); } catch { }
        }

        private void OpenQr() {
            if (_state != "on") {
                Log("[启动器] 服务还没启动，先点「启动服务」再看二维码。");
                return;
            }
            // Uses the pair page the server reported, or loopback /pair on the current Port.
            string url = _pairPage.Length > 0 ? _pairPage : "http://127.0.0.1:" + Port + "/pair";
            OpenUrl(url);
            Log("[启动器] 已打开扫码连接页：" + url + "（配对码 " + _pairCode + "）");
        }

        /// <summary>
        /// Stops the log drain and kills a running child without waiting, so closing the window
        /// does not leave the server listening.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            _stopDraining = true;
            if (_running) {
                // The kill is skipped when the process has already exited; exceptions are ignored
                // so closing always continues.
                try {
                    if (_proc != null && !_proc.HasExited) _proc.Kill();
                } catch { }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Result of AdbPrepare; the defaults describe the fallback of no mapping and listening on
        /// all interfaces.
        /// </summary>
        private class AdbResult {
            public bool Ready;
            public string Tip = "";
            public string Short = "";
            /// <summary>
            /// StartWithHost receives this value, so every early return in AdbPrepare leads to a
            /// server on 0.0.0.0.
            /// </summary>
            public string Host = "0.0.0.0";
        }
    }
}
