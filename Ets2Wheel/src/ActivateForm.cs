using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ets2Wheel
{
    // 激活窗口：显示试用剩余，输入卡密，授权服务确认后才以 OK 关闭。
    internal class ActivateForm : Form
    {
        private readonly TextBox _key;
        private readonly Label _msg;

        public ActivateForm(int trialHours) {
            Text = "激活 ETS2 手机方向盘";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 210);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.UiFont(9f);

            Label info = new Label();
            info.Text = trialHours > 0 ? "未激活 · 试用还剩 " + trialHours + " 小时" : "试用已结束，激活后才能启动服务";
            info.ForeColor = trialHours > 0 ? Color.FromArgb(216, 172, 104) : Theme.Red;
            info.Font = Theme.UiBoldFont(10f);
            info.Location = new Point(24, 20);
            info.Size = new Size(372, 24);
            Controls.Add(info);

            Label tip = new Label();
            tip.Text = "输入卡密：";
            tip.ForeColor = Theme.Muted;
            tip.Location = new Point(24, 58);
            tip.Size = new Size(372, 20);
            Controls.Add(tip);

            _key = new TextBox();
            _key.BackColor = Theme.Panel;
            _key.ForeColor = Theme.Text;
            _key.BorderStyle = BorderStyle.FixedSingle;
            _key.Font = Theme.Mono(11f);
            _key.Location = new Point(24, 82);
            _key.Size = new Size(372, 28);
            Controls.Add(_key);

            _msg = new Label();
            _msg.ForeColor = Theme.Red;
            _msg.Location = new Point(24, 118);
            _msg.Size = new Size(372, 36);
            Controls.Add(_msg);

            FlatBtn ok = new FlatBtn("激活", Theme.Accent, Theme.AccentHi, Color.FromArgb(32, 22, 10), Color.FromArgb(32, 22, 10), 10f);
            ok.Location = new Point(196, 160);
            ok.Size = new Size(96, 34);
            ok.Click += delegate { TryActivate(); };
            Controls.Add(ok);

            FlatBtn cancel = new FlatBtn("以后再说", Theme.Card, Color.FromArgb(36, 43, 52), Theme.Text, Theme.Accent, 10f);
            cancel.Location = new Point(300, 160);
            cancel.Size = new Size(96, 34);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
        }

        private void TryActivate() {
            string err;
            _msg.Text = "";
            Cursor = Cursors.WaitCursor;
            bool ok = Licensing.Activate(_key.Text, out err);
            Cursor = Cursors.Default;
            if (!ok) { _msg.Text = err; return; }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
