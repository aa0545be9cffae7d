using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace Ets2Wheel
{
    // 试用与激活。试用开始时间按用户记在注册表里（重装不会清掉）；
    // 卡密只有授权服务确认过才保存，每次启动再向服务确认一次。
    internal static class Licensing
    {
        public const int TrialHours = 24;
        private const string RegPath = @"Software\ETS2Wheel";
        private const string DefaultService = "http://ets2.download.example/api/license";
        private static int _state;                   // 0 没查过，1 已激活，2 未激活

        private static string Read(string name) {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath)) {
                    object v = k == null ? null : k.GetValue(name);
                    return v == null ? "" : v.ToString();
                }
            } catch { return ""; }
        }

        private static bool Write(string name, string value) {
            try {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue(name, value);
                return true;
            } catch { return false; }
        }

        public static int TrialLeftHours() {
            long ticks;
            if (!long.TryParse(Read("TrialStart"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)) {
                ticks = DateTime.UtcNow.Ticks;
                if (!Write("TrialStart", ticks.ToString(CultureInfo.InvariantCulture))) return 0;
            }
            double used = (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalHours;
            if (used < 0) return 0;                      // 时钟被往回调过
            return Math.Max(0, Math.Min(TrialHours, (int)Math.Ceiling(TrialHours - used)));
        }

        public static string Key() { return Read("Key"); }

        public static bool Activated() {
            if (_state == 0) {
                string key = Key(), err;
                _state = key.Length > 0 && Ask(key, out err) ? 1 : 2;
            }
            return _state == 1;
        }

        // 向授权服务提交卡密，服务确认了才保存。
        public static bool Activate(string key, out string err) {
            key = (key ?? "").Trim();
            if (key.Length == 0) { err = "请先输入卡密"; return false; }
            if (!Ask(key, out err)) return false;
            if (!Write("Key", key)) { err = "卡密保存失败"; return false; }
            _state = 1;
            return true;
        }

        private static string ServiceUrl() {
            try {
                string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license-url.txt");
                if (File.Exists(f)) {
                    foreach (string raw in File.ReadAllLines(f, Encoding.UTF8)) {
                        string u = raw.Trim();
                        if (u.StartsWith("http://") || u.StartsWith("https://")) return u;
                    }
                }
            } catch { }
            return DefaultService;
        }

        private static bool Ask(string key, out string err) {
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServiceUrl());
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                byte[] body = Encoding.UTF8.GetBytes("key=" + Uri.EscapeDataString(key) +
                    "&machine=" + Uri.EscapeDataString(Environment.MachineName));
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                string text;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();
                object root = Json.Parse(text);
                if (Json.GetNumber(root, "ok") > 0.5) { err = ""; return true; }
                err = Json.GetString(root, "msg");
                if (err.Length == 0) err = "卡密无效";
                return false;
            } catch (Exception ex) {
                err = "连不上授权服务：" + ex.Message;
                return false;
            }
        }
    }
}
