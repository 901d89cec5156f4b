/*
 * Shows a small topmost floating widget with the averaged progress of asynchronous export tasks.
 * Show creates it once with no owner, subscribes it to export push messages, and restores a saved
 * screen position if that position lies inside the monitor work area. OnExportMessage keeps
 * per-task progress and shows the integer mean. OnMove writes the window position back to config
 * so the next Show can restore it. Menu commands open the task window, toggle auto-open or end the
 * widget, and close and OnUnload drop the push subscription.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "common/levitated.html", Title = "悬浮窗", Width = 137, Height = 38,
        Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, ExStyle = ExStyle.WS_EX_NOACTIVATE | ExStyle.WS_EX_TOOLWINDOW)]
    class LevitatedWindow : BaseWindow<string>
    {
        /// <summary>
        /// Cookie from PushMessage.Advise in Show; Unadvise takes it to stop export messages
        /// reaching OnExportMessage.
        /// </summary>
        public int exportMessageCookieId;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// 此函数设置指定窗口的显示状态
        /// </summary>
        /// <param name="hWnd">窗口句柄，其显示状态将被设置 [输入]</param>
        /// <param name="nCmdShow">指定窗口如何显示。如果发送命令的应用程序是通过 CreateProcess 函数启动的，且 STARTUPINFO 结构指定了 SW_SHOW 或 SW_SHOWMAXIMIZED，那么第一次调用 ShowWindow 函数时，nCmdShow 自动设置为 SW_SHOWNORMAL。这一默认操作可以被之后的调用 ShowWindow函数所覆盖。 [输入]</param>
        /// <returns>如果窗口以前是可见的，返回值为非零值。如果窗口以前被隐藏，返回值为零值。</returns>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool ShowWindow(IntPtr hWnd, UInt32 nCmdShow);

        //获取窗口所在的显示器对象（鼠标可能在两个或两个以上显示器）
        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr hwnd, UInt32 dwFlags);

        //获取显示器数据结构
        [DllImport("user32.dll")]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int Width, int Height, int flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetWindowRect(IntPtr HWND, out RECT ll);

        /// <summary>
        /// Win32 SetWindowPos flags: NOSIZE keeps the current size, NOMOVE keeps the current
        /// position.
        /// </summary>
        enum SWP
        {
            SWP_NOSIZE = 0x0001,
            SWP_NOMOVE = 0x0002,
        }

        enum HWND
        {
            /// <summary>
            /// HWND_TOPMOST, which places the window above all non-topmost windows.
            /// </summary>
            TOPMOST = -1,
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            /// <summary>
            /// Size must hold the struct size before GetMonitorInfo is called: 4 + 16 + 16 + 4
            /// bytes gives the 40 that Init writes.
            /// </summary>
            public int Size;
            public RectStruct Monitor;
            public RectStruct WorkArea;
            public uint Flags;
            public void Init()
            {
                Size = 40;//40 是结构体MONITORINFO 的大小 作为标志使用
            }
        }

        /// <summary>
        /// Same field order as the Win32 RECT, so it lays out correctly inside MONITORINFO.
        /// </summary>
        private struct RectStruct
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Task id mapped to the latest progress of each running task; AS_EXEC adds or overwrites
        /// entries, and any status other than AS_EXEC or AS_START removes them.
        /// </summary>
        private Dictionary<int, int> progressInfo = new Dictionary<int, int>();

        public LevitatedWindow()
            : base()
        { }


        /// <summary>
        /// 显示悬浮窗
        /// </summary>
        /// <returns></returns>
        public static void Show(Window owner, string value, string title = "")
        {
            LevitatedWindow window = (LevitatedWindow)Window.FromName("LevitatedWindow");
            // An existing widget is only shown again; subscription, position and labels stay as
            // they were.
            if (window != null)
            {
                window.ShowWindow();
                return;
            }
            // A zero owner handle makes the widget a top-level popup, independent of other
            // windows.
            Window.MakeWindow(IntPtr.Zero, "LevitatedWindow");

            LevitatedWindow w = (LevitatedWindow)Window.FromName("LevitatedWindow");

            if (w != null)
            {
                // Defaults to true; when auto-open is off, the menu item is switched to offer
                // turning it back on, matching the text toggle in OnClickCancelOpen.
                bool isAuto = LDB.Cfg.Get("levitated_auto_open", true);
                if (!isAuto)
                {
                    w.Q("#mnu_change_auto_open").SetText("开启自动弹出");
                }
                w.Q("#progress").SetValue(0);
                // The subscription stays active until OnUnload, close, or setValue unadvises it.
                w.exportMessageCookieId = PushMessage.Advise((int)PushService.EXPORT_TASK, w.OnExportMessage);
                w.Update();
                //设置窗口显示位置
                int left = 0;
                int top = 0;
                // Stored as "left,top", the format OnMove writes; 1800,60 is used when nothing has
                // been saved.
                string savedPos = LDB.Cfg.Get("common_expand_window_pos", "1800,60");
                // Both flags start set, so SetWindowPos changes only the z-order unless the NOMOVE
                // bit is cleared below.
                int flags = (int)SWP.SWP_NOSIZE | (int)SWP.SWP_NOMOVE;
                if (!string.IsNullOrEmpty(savedPos))
                {
                    string[] posParts = savedPos.Split(',');
                    if (posParts.Length == 2)
                    {
                        left = posParts[0].ToInteger();
                        top = posParts[1].ToInteger();
                        // If either coordinate is not positive, the window stays where it was
                        // created.
                        if (left > 0 && top > 0)
                        {
                            // Flag 2 is MONITOR_DEFAULTTONEAREST, so a monitor is returned even
                            // when the window lies off-screen.
                            IntPtr monitor = MonitorFromWindow(w.Hwnd(true), 2);      //获取窗口所在显示器对象
                            MONITORINFO info = new MONITORINFO();
                            info.Init();
                            GetMonitorInfo(monitor, ref info);                      //获取显示器信息
                            RectStruct workRect = info.WorkArea;                    //显示器工作区
                            // The point must sit more than 10 px inside the work area; with a work
                            // area of 0..1920 by 0..1040, the default 1800,60 passes (1800 < 1910,
                            // 1800 > 10, 60 < 1030, 60 > 10).
                            if (left < workRect.Right - 10 && left > workRect.Left + 10 && top < workRect.Bottom - 10 && top > workRect.Top + 10)
                            {
                                flags = flags & ~(int)SWP.SWP_NOMOVE;
                            }
                        }
                    }
                }
                // The 128x26 size is ignored because SWP_NOSIZE is always set; TOPMOST keeps the
                // widget above normal windows.
                SetWindowPos(w.Hwnd(true), (int)HWND.TOPMOST, left, top, 128, 26, flags);
            }
        }

        protected override void OnUnload()
        {
            PushMessage.Unadvise(exportMessageCookieId);
        }

        /// <summary>
        /// Besides setting the bar, this unsubscribes the widget, so later export messages no
        /// longer update it.
        /// </summary>
        public static void setValue(string value)
        {
            LevitatedWindow window = (LevitatedWindow)Window.FromName("LevitatedWindow");
            if (window != null)
            {
                window.Q("#progress").SetValue(value);
                window.Update();
                PushMessage.Unadvise(window.exportMessageCookieId);
            }
        }

        public static void close()
        {
            LevitatedWindow window = (LevitatedWindow)Window.FromName("LevitatedWindow");
            if (window != null)
            {
                window.OnUnload();
                window.EndDialog(0);
            }
        }


        //处理异步导出推送消息
        public void OnExportMessage(Dictionary<string, object> msg)
        {
            // AS_START is ignored, AS_EXEC records progress, and every other status is treated as
            // the end of that task.
            switch ((int)msg["status"])
            {
                case (int)ASYNC_STATUS.AS_START:
                    break;
                case (int)ASYNC_STATUS.AS_EXEC:
                    {
                        int id = (int)msg["id"];
                        int progress = (int)msg["progress"];
                        // Shows the truncated mean: tasks at 40 and 81 sum to 121, and 121 / 2
                        // displays 60.
                        progressInfo[id] = progress;
                        int total_progress = 0;
                        foreach (var taskProgress in progressInfo.Values)
                        {
                            total_progress += taskProgress;
                        }
                        LevitatedWindow window = (LevitatedWindow)Window.FromName("LevitatedWindow");
                        // If the widget is gone, this instance stops listening and nothing is
                        // drawn.
                        if (window == null)
                        {
                            PushMessage.Unadvise(exportMessageCookieId);
                            return;
                        }
                        // Count is at least 1 here because the current id was just stored.
                        window.Q("#progress").SetValue(total_progress / progressInfo.Count);
                        break;
                    }
                default:
                    {
                        int id = (int)msg["id"];
                        int progress = (int)msg["progress"];
                        // Removing an unknown id leaves the dictionary unchanged.
                        progressInfo.Remove(id);
                        int total_progress = 0;
                        foreach (var taskProgress in progressInfo.Values)
                        {
                            total_progress += taskProgress;
                        }
                        LevitatedWindow window = (LevitatedWindow)Window.FromName("LevitatedWindow");
                        if (window == null)
                        {
                            PushMessage.Unadvise(exportMessageCookieId);
                            return;
                        }
                        // When the last task ends the bar resets to 0, which also avoids dividing
                        // by zero.
                        if (progressInfo.Count == 0)
                        {
                            window.Q("#progress").SetValue(0);
                        }
                        else
                        {
                            window.Q("#progress").SetValue(total_progress / progressInfo.Count);
                        }
                        break;
                    }
            }
        }

        //双击 进度条 和 标题 打开窗口
        [Command("#mnu_open"), MouseDblClick("#progress,#div_title,#widget_img")]
        void OnClickOpen()
        {
            ExportTaskWindow element = (ExportTaskWindow)Window.FromName("ExportTaskWindow");
            Element main = Window.FromName("MainWindow");
            // MainWindow is shown first; the task window is then opened through MainWindow if it
            // does not exist yet, otherwise shown directly.
            main.Xcall("Show");
            if (element == null)
            {
                main.Xcall("Open", "ExportTaskWindow");
            }
            else
            {
                element.Show();
            }
        }

        [Command("#mnu_cancel")]
        void OnClickCancel()
        {
            // Ends the widget with result 2, where close uses 0 and calls OnUnload itself.
            this.EndDialog(2);
        }

        [Command("#mnu_change_auto_open")]
        void OnClickCancelOpen()
        {
            // The menu text doubles as the current state: "关闭自动弹出" means auto-open is on, so
            // clicking stores false and flips the text.
            if (this.Q("#mnu_change_auto_open").GetText() == "关闭自动弹出")
            {
                LDB.Cfg.Set("levitated_auto_open", false);
                this.Q("#mnu_change_auto_open").SetText("开启自动弹出");
            }
            else
            {
                LDB.Cfg.Set("levitated_auto_open", true);
                this.Q("#mnu_change_auto_open").SetText("关闭自动弹出");
            }
        }

        //拖动鼠标记录位置信息
        [MouseMove("#progress,#div_title,#widget_img")]
        bool OnMove()
        {
            RECT rect;
            // Each mouse move over the drag areas stores the window's top-left corner in the
            // "left,top" form Show parses; the handler returns false.
            GetWindowRect(Hwnd(true), out rect);
            LDB.Cfg.Set("common_expand_window_pos", rect.Left + "," + rect.Top);
            return false;
        }

    }

}
