/*
 * In-place text editor for a canvas widget. InitTextEditControl binds it to one widget and
 * flattens the widget's rich-text lines into plain text. Each keystroke restarts a 500 ms timer.
 * When the timer fires, when the box loses keyboard focus, or when ExitWidget is called, Commit
 * rebuilds the lines from the text and passes them to the bound callback, skipping text equal to
 * the last committed value. The alignment buttons set the box's own alignment and forward the
 * chosen keyword to the owner through the alignment callbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// 画布上的文字就地编辑：输入停顿后（防抖）把文字交给组件的确认回调，离开组件时立即提交
    /// </summary>
    public partial class TextEditControl : UserControl
    {
        /// <summary>
        /// Restarted on every keystroke, so it fires only after 500 ms without typing.
        /// </summary>
        private readonly DispatcherTimer _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private Action<RichTextInfo> _onConfirm;
        private RichTextInfo _textInfo;
        /// <summary>
        /// Text last loaded or handed to the callback; Commit compares against it to skip saves
        /// that change nothing.
        /// </summary>
        private string _confirmedText = string.Empty;
        /// <summary>
        /// True while Init assigns EditBox.Text, so that programmatic change doesn't start the
        /// debounce.
        /// </summary>
        private bool _loading;
        private string _verticalAliment = "TOP";
        private string _horizontalAliment = "LEFT";

        public TextEditControl()
        {
            InitializeComponent();
            _debounce.Tick += (_, _) =>
            {
                // Stopping here makes each pause fire once rather than every 500 ms.
                _debounce.Stop();
                Commit();
                AiResizeSuppressAfterDebounceSave?.Invoke();
            };
        }

        /// <summary>正在编辑的组件（文字属性面板）</summary>
        public object EditOwner { get; private set; }

        /// <summary>每次输入时调用（编辑器借此抑制 AI 适配胶囊的消隐）</summary>
        public Action AiResizeSuppressOnTextActivity { get; set; }

        /// <summary>防抖保存之后调用</summary>
        public Action AiResizeSuppressAfterDebounceSave { get; set; }

        /// <summary>对齐改变时交给文字属性面板（值为 TOP/CENTER/BOTTOM、LEFT/CENTER/RIGHT）</summary>
        public Action<string> VerticalAlimentAction { get; set; }

        /// <summary>
        /// Horizontal counterpart of VerticalAlimentAction, called from Horizontal_Click after the
        /// box's alignment has changed.
        /// </summary>
        public Action<string> HorizontalAlimentAction { get; set; }

        public string VerticalAliment
        {
            get => _verticalAliment;
            set
            {
                _verticalAliment = value;
                // Any value other than CENTER or BOTTOM, including null, falls back to Top.
                EditBox.VerticalContentAlignment = value switch
                {
                    "CENTER" => VerticalAlignment.Center,
                    "BOTTOM" => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Top,
                };
            }
        }

        public string HorizontalAliment
        {
            get => _horizontalAliment;
            set
            {
                _horizontalAliment = value;
                // Any value other than CENTER or RIGHT, including null, falls back to Left.
                EditBox.TextAlignment = value switch
                {
                    "CENTER" => TextAlignment.Center,
                    "RIGHT" => TextAlignment.Right,
                    _ => TextAlignment.Left,
                };
            }
        }

        /// <summary>
        /// 绑定到一个文字组件：owner 为其属性面板，textInfo 为其文字（逐行），单行（及交通屏）时不接受回车
        /// </summary>
        public void InitTextEditControl(object owner, RichTextInfo textInfo, bool singleLine, bool isJt, Brush foreground, Action<RichTextInfo> onConfirm)
        {
            _loading = true;
            EditOwner = owner;
            _onConfirm = onConfirm;
            _textInfo = textInfo ?? new RichTextInfo();
            // Segments of a line are concatenated and lines are joined with \n: lines ["Hel","lo"]
            // and ["World"] give "Hello\nWorld". Per-segment attributes are not shown in the box.
            _confirmedText = string.Join("\n", _textInfo.Content.Lines.Select(l => string.Concat(l.Segs.Select(seg => seg.Content))));
            // 交通屏的文字在协议中占一行
            EditBox.AcceptsReturn = !singleLine && !isJt;
            // Wrapping is on only when returns are accepted.
            EditBox.TextWrapping = EditBox.AcceptsReturn ? TextWrapping.Wrap : TextWrapping.NoWrap;
            EditBox.Foreground = foreground;
            EditBox.Text = _confirmedText;
            _loading = false;
            EditBox.Focus();
        }

        /// <summary>
        /// 离开当前组件：未保存的输入立即提交，然后解除绑定
        /// </summary>
        public void ExitWidget()
        {
            // Stopping first keeps a pending tick from firing after the widget is unbound. Commit
            // runs before the fields are cleared because it needs the callback and the text info.
            _debounce.Stop();
            Commit();
            EditOwner = null;
            _onConfirm = null;
            _textInfo = null;
        }

        private void Commit()
        {
            // Unbound (after ExitWidget) or unchanged text means there is nothing to save.
            if (_onConfirm == null || EditBox.Text == _confirmedText)
            {
                return;
            }
            _confirmedText = EditBox.Text;
            // 每行一段，用第一个文字属性
            int key = _textInfo.Content.TextAttributes.FirstOrDefault()?.Key ?? 0;
            // \r\n is normalized before splitting, so "A\r\nB" becomes two lines. Each line
            // becomes one segment with the first attribute key, or 0 when there are no attributes,
            // and any earlier per-segment styling is replaced.
            _textInfo.Content.Lines = _confirmedText.Replace("\r\n", "\n").Split('\n')
                .Select(text => new Line { Segs = { new Seg { Content = text, AttributeKey = key } } })
                .ToList();
            // The same RichTextInfo instance given to Init is mutated and handed back.
            _onConfirm(_textInfo);
        }

        private void EditBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignored during Init's own text assignment and when no widget is bound.
            if (_loading || _onConfirm == null)
            {
                return;
            }
            AiResizeSuppressOnTextActivity?.Invoke();
            // Stop followed by Start resets the countdown to the full interval.
            _debounce.Stop();
            _debounce.Start();
        }

        private void EditBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Leaving the box saves at once instead of waiting for the timer.
            _debounce.Stop();
            Commit();
        }

        private void Horizontal_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag holds the alignment keyword.
            HorizontalAliment = (string)((Button)sender).Tag;
            HorizontalAlimentAction?.Invoke(HorizontalAliment);
        }

        private void Vertical_Click(object sender, RoutedEventArgs e)
        {
            VerticalAliment = (string)((Button)sender).Tag;
            VerticalAlimentAction?.Invoke(VerticalAliment);
        }
    }
}
