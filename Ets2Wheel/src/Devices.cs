using System.Drawing;

namespace Ets2Wheel
{
    // /api/devices 里一台已连接的手机。
    internal class DevItem
    {
        public string Cid = "", Name = "", Kind = "", Role = "", Peer = "", Since = "";

        public bool IsDriver { get { return Role == "driver"; } }

        // 面板上显示的“类型 · 来源地址”
        public string KindText {
            get {
                string k = Kind == "android" ? "安卓" : Kind == "ios" ? "苹果" : Kind == "pc" ? "电脑" : Kind.Length > 0 ? Kind : "手机";
                return Peer.Length > 0 ? k + " · " + Peer : k;
            }
        }
    }

    // 被踢出后又来请求重连、等待同意的设备。
    internal class PendItem
    {
        public string Id = "", Cid = "", Name = "", Kind = "", Peer = "";
        public int Wait;
    }

    // 设备面板上一个可点的小按钮：区域、动作（kick / allow / deny）和对象。
    internal class DevHit
    {
        public readonly Rectangle Rect;
        public readonly string Action, Arg;

        public DevHit(Rectangle rect, string action, string arg) {
            Rect = rect;
            Action = action;
            Arg = arg;
        }
    }
}
