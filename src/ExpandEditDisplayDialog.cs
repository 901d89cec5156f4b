/*
 * Shows a topmost, resizable dialog that edits a text in the "#message" editor, optionally
 * read-only, with a length counter, and hands the edited text to a callback on save. OnLoad fills
 * the view from args, may restore a saved size and position from LDB.Cfg, then sets loaded. After
 * that, PreTranslateMessage writes each WM_SIZE and WM_MOVE back to the same two config keys.
 * Saving goes through OnSave, from the button click or Alt+Enter, and it refuses text over the
 * limit.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    internal class ExpandEditDisplayParams
    {
        /// <summary>
        /// Initial editor content; OnSave overwrites it with the editor text even when the length
        /// check then rejects the save.
        /// </summary>
        public string Text;
        public bool Readonly;

        /// <summary>
        ///     最大长度，0表示不限制
        /// </summary>
        public int Maxlength;

        /// <summary>
        /// When true, OnLoad restores size and position from config and later resizes and moves are
        /// recorded.
        /// </summary>
        public bool PersistPosition;

        /// <summary>
        /// Called with the saved text just before EndDialog(1); may be null.
        /// </summary>
        public Action<string> Callback;

        /// <summary>
        /// Put into the "#tip" element by Load.
        /// </summary>
        public string tip;
    }

    [Window(View = "common/note.html", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, ExStyle = ExStyle.WS_EX_TOPMOST, Width = 600, Height = 400, Title = "编辑扩展框", LowMessage = true)]
    internal class ExpandEditDisplayWindow : BaseWindow<ExpandEditDisplayParams>
    {
        /// <summary>
        /// Keeps PreTranslateMessage from saving size or position until OnLoad has finished.
        /// </summary>
        private bool loaded;
        private int maxLength;

        /// <summary>
        /// Counter element showing "current/max".
        /// </summary>
        [Bind("#length")] private Element length;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx,
            int cy,
            int uFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            public int Size;
            public RectStruct Monitor;
            public RectStruct WorkArea;
            public uint Flags;

            public void Init()
            {
                // GetMonitorInfo requires Size to be set first; the four fields give 4 + 16 + 16 +
                // 4 = 40 bytes.
                Size = Marshal.SizeOf(this);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RectStruct
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Makes MonitorFromWindow return the nearest monitor instead of none when the window is
        /// off-screen.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_NOOWNERZORDER = 0x0200;

        /// <summary>
        /// For both messages, lParam packs two 16-bit values, split apart in PreTranslateMessage.
        /// </summary>
        private const uint WM_MOVE = 0x0003;
        private const uint WM_SIZE = 0x0005;

        private const uint VK_RETURN = 0x0D;
        private const uint ALT_KEY_PRESSED = 0x4;

        protected override void OnLoad()
        {
            Q("#btn_save").SetAttr("title", "ALT + ENTER");
            maxLength = args.Maxlength;
            // A limit of 0 hides the counter, though its text is still set below.
            if (maxLength == 0)
            {
                length.SetStyleAttr("display", "none");
            }
            // args.Text must not be null here.
            length.SetText(args.Text.Length + "/" + maxLength);

            if (args.PersistPosition)
            {
                var size = LDB.Cfg.Get("common_expand_window_size");
                var pos = LDB.Cfg.Get("common_expand_window_pos");
                int x = 0, y = 0, width = 0, height = 0;
                // Starts with both move and size suppressed; each saved value that passes its
                // checks clears one flag.
                int swpFlags = SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOOWNERZORDER;
                if (!string.IsNullOrEmpty(size))
                {
                    var range = size.Split(',');
                    if (range.Length == 2)
                    {
                        width = range[0].ToInteger();
                        height = range[1].ToInteger();
                        // For example "600,400" gives width 600 and height 400 and clears
                        // SWP_NOSIZE; malformed or non-positive values keep the current size.
                        if (width > 0 && height > 0)
                        {
                            swpFlags &= ~SWP_NOSIZE;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(pos))
                {
                    var range = pos.Split(',');
                    if (range.Length == 2)
                    {
                        x = range[0].ToInteger();
                        y = range[1].ToInteger();
                        // The position is used only if both coordinates are positive and more than
                        // 10 pixels inside the nearest monitor's work area; with a work area
                        // 0..1920 wide, x = 5 and x = 1915 are both rejected.
                        if (x > 0 && y > 0)
                        {
                            IntPtr monitor = MonitorFromWindow(Hwnd(true), MONITOR_DEFAULTTONEAREST);
                            var lpmi = new MONITORINFO();
                            lpmi.Init();
                            if (GetMonitorInfo(monitor, ref lpmi))
                            {
                                RectStruct workArea = lpmi.WorkArea;
                                if (x < workArea.Right - 10 && x > workArea.Left + 10)
                                {
                                    if (y < workArea.Bottom - 10 && y > workArea.Top + 10)
                                    {
                                        swpFlags &= ~SWP_NOMOVE;
                                    }
                                }
                            }
                        }
                    }
                }
                // Calls SetWindowPos only if at least one flag was cleared; zero x, y or width,
                // height are ignored by the flag still set.
                if ((swpFlags & (SWP_NOMOVE | SWP_NOSIZE)) != (SWP_NOMOVE | SWP_NOSIZE))
                {
                    SetWindowPos(Hwnd(true), IntPtr.Zero, x, y, width, height, swpFlags);
                }
            }
            this.Load();
            // Sends a BUTTON_CLICK event to "#message_btn" after the view is filled.
            Q("#message_btn").SendEvent(BehaviorEvents.BUTTON_CLICK, default(IntPtr), 0u);
            loaded = true;
        }

        public void Load(ExpandEditDisplayParams pars)
        {
            args = pars;
            this.Load();
        }

        [EditValueChanged("#message")]
        public void keyUp()
        {
            var l = Q("#message").StringValue.Length;
            length.SetText(l + "/" + maxLength);
            // Red once the text exceeds the limit; with a limit of 0 the counter is hidden by
            // OnLoad.
            if (maxLength < l)
            {
                length.SetStyleAttr("color", "red");
            }
            else
            {
                length.SetStyleAttr("color", "black");
            }
        }

        private void Load()
        {
            Element msg = Q("#message");
            Element tip = Q("#tip");
            msg.SetValue(args.Text);
            tip.SetValue(args.tip);
            if (args.Readonly)
            {
                msg.SetState(ElementState.STATE_READONLY);
                Q("body").SetAttr("show_mode", "view");
            }
            else
            {
                // Clearing the read-only state matters when Load(pars) switches a read-only window
                // back to editable.
                msg.SetState(0, ElementState.STATE_READONLY);
                Q("body").RemoveAttr("show_mode");
            }
            // Focus is queued to run after this call instead of set directly.
            Queue(() => { msg.SetState(ElementState.STATE_FOCUS); });
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            var t = Q("#message").StringValue;
            args.Text = t;
            var n = t.Length;
            // A limit of 0 skips the check; with limit 10 and 12 characters an alert shows and the
            // dialog stays open.
            if (maxLength != 0 && maxLength < n)
            {
                Alert("输入长度超过最大长度" + maxLength, false, "示例ERP旗舰版");
                return;
            }
            if (args.Callback != null)
            {
                args.Callback(t);
            }
            // Closes with result 1 only after a save that passed the check.
            EndDialog(1);
        }

        [KeyDown("body")]
        private bool KeyDownSave(Element e, KeyArguments evt)
        {
            // Returns true to mark Alt+Enter as handled; every other key returns false.
            if (evt.KeyCode == VK_RETURN)
            {
                if (evt.AltState == ALT_KEY_PRESSED)
                {
                    OnSave();
                    return true;
                }
            }
            return false;
        }

        protected override bool PreTranslateMessage(uint message, IntPtr wParam, IntPtr lParam)
        {
            if (args.PersistPosition && loaded)
            {
                if (message == WM_SIZE)
                {
                    // For example lParam 0x019000C8 gives low 200 and high 400, stored as
                    // "200,400"; the ushort casts turn negative move coordinates into large
                    // values.
                    ushort low = (ushort)((int)lParam & 0xffff), high = (ushort)((int)lParam >> 16);
                    string s = string.Empty + low + ',' + high;
                    LDB.Cfg["common_expand_window_size"] = s;
                }
                else if (message == WM_MOVE)
                {
                    ushort low = (ushort)((int)lParam & 0xffff), high = (ushort)((int)lParam >> 16);
                    string s = string.Empty + low + ',' + high;
                    LDB.Cfg["common_expand_window_pos"] = s;
                }
            }
            // Always returns false, so the message is never consumed here.
            return false;
        }
    }
}
