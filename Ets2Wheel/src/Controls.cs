using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ets2Wheel
{
    // 扁平按钮：自己画底色、悬停和禁用状态。
    internal class FlatBtn : Control
    {
        private Color _fill, _hover, _textColor, _textHi;
        private bool _over;
        private float _scale = 1f;

        public FlatBtn(string text, Color fill, Color hover, Color textColor, Color textHi, float fontSize) {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Text = text;
            _fill = fill; _hover = hover; _textColor = textColor; _textHi = textHi;
            Font = Theme.UiFont(fontSize);
            Cursor = Cursors.Hand;
        }

        public Color Fill { get { return _fill; } set { _fill = value; Invalidate(); } }
        public Color Hover { get { return _hover; } set { _hover = value; Invalidate(); } }
        public Color TextColor { get { return _textColor; } set { _textColor = value; Invalidate(); } }
        public Color TextHi { get { return _textHi; } set { _textHi = value; Invalidate(); } }
        public new float Scale { get { return _scale; } set { _scale = value; Invalidate(); } }

        protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _over = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Background);
            bool hot = _over && Enabled;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.Fill(g, r, hot ? _hover : _fill, (int)Math.Round(6 * _scale));
            Color fg = !Enabled ? Theme.Dim : hot ? _textHi : _textColor;
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    // 运行日志：只读多行文本框，新行加在末尾并滚到最新。
    internal class LogView : TextBox
    {
        private float _scale = 1f;

        public LogView() {
            Multiline = true;
            ReadOnly = true;
            WordWrap = true;
            ScrollBars = ScrollBars.Vertical;
            BorderStyle = BorderStyle.None;
            BackColor = Theme.Panel;
            ForeColor = Theme.Muted;
            Font = Theme.MonoN(9f);
            TabStop = false;
        }

        public new float Scale {
            get { return _scale; }
            set { _scale = value; ScrollToEnd(); }
        }

        public void Append(string line) {
            AppendText((TextLength > 0 ? "\r\n" : "") + line);
            ScrollToEnd();
        }

        private void ScrollToEnd() {
            SelectionStart = TextLength;
            SelectionLength = 0;
            ScrollToCaret();
        }
    }

    // 连接方式卡片（Wi-Fi / USB），点一下就选中。
    internal class ModeCard : Control
    {
        private readonly string _title, _desc;
        private bool _selected, _over;

        public event EventHandler Picked;

        public ModeCard(string key, string title, string desc) {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Name = key;
            _title = title;
            _desc = desc;
            Font = Theme.UiFont(9f);
            Cursor = Cursors.Hand;
        }

        public bool Selected { get { return _selected; } set { _selected = value; Invalidate(); } }

        protected override void OnMouseEnter(EventArgs e) { _over = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _over = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e) {
            base.OnClick(e);
            if (Picked != null) Picked(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Background);
            float k = Font.Size / 9f;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.Fill(g, r, _selected ? Theme.CardOn : Theme.Card, (int)Math.Round(8 * k));
            Theme.Stroke(g, r, _selected ? Theme.Accent : _over ? Theme.Muted : Theme.Border, (int)Math.Round(8 * k));
            float dot = 12 * k;
            using (Pen pen = new Pen(_selected ? Theme.Accent : Theme.Dim, 1.5f * k))
                g.DrawEllipse(pen, 16 * k, 18 * k, dot, dot);
            if (_selected) {
                using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, 19 * k, 21 * k, dot - 6 * k, dot - 6 * k);
            }
            Theme.Draw(g, _title, Theme.UiBoldFont(11f * k), _selected ? Theme.Accent : Theme.Text, 38 * k, 12 * k);
            Theme.Draw(g, _desc, Font, Theme.Muted, 38 * k, 44 * k);
        }
    }
}
