/*
 * Shows progress for a batch operation, using the same progress view. On load it subscribes to
 * batch-operate push messages and brings itself to the foreground. Each message forwards its
 * "progress" entry through the static setValue, which finds the window by name and updates the bar
 * and label. Static Show reuses an existing instance or creates one under the owner and sets the
 * title, and close and OnUnload release the subscription.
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
/// <summary>
/// 批量 window
/// </summary>
[Window(View = "common/progress.html", Title = "批量处理进度", Width = 400, Height = 150, Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX)]
class SyncBatchOperateTaskWindow : BaseWindow<string>
{
    /// <summary>
    /// Cookie from the Advise call in OnLoad, released in OnUnload.
    /// </summary>
    int exportMessageCookieId;

    //置顶窗口
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
    public SyncBatchOperateTaskWindow()
        : base()
    { }

    protected override void OnLoad()
    {
        // The subscription begins when the window loads, so messages sent before creation are not
        // seen.
        exportMessageCookieId = PushMessage.Advise((int)PushService.BATCH_OPERATE_TASK, OnExportMessage);
        Show();
    }

    protected override void OnUnload()
    {
        PushMessage.Unadvise(exportMessageCookieId);
    }

    //显示窗口
    public void Show()
    {
        // Instance Show only raises the window to the foreground; the static Show with an owner
        // creates or reuses it.
        SetForegroundWindow(Hwnd(true));
    }

    private void OnExportMessage(Dictionary<string, object> msg)
    {
        // The progress entry is passed as text; setValue looks the window up by name and not
        // through this instance.
        SyncBatchOperateTaskWindow.setValue(msg["progress"].ToString());
    }

    //静态函数 可以在其他类里面直接调用
    public static void Show(Window owner, string value, string title = "处理中...")
    {
        SyncBatchOperateTaskWindow window = (SyncBatchOperateTaskWindow)Window.FromName("SyncBatchOperateTaskWindow");
        if (window != null)
        {
            // On reuse the title argument is not applied.
            window.SetValue(value);
            window.ShowWindow();
        }
        else
        {
            owner.MakeWindow("SyncBatchOperateTaskWindow", value);
            SyncBatchOperateTaskWindow w = (SyncBatchOperateTaskWindow)Window.FromName("SyncBatchOperateTaskWindow");
            if (w != null)
            {
                w.FindFirst("#title").SetValue(title);
                w.Update();
            }
        }
    }

    public static void setValue(string value)
    {
        SyncBatchOperateTaskWindow window = (SyncBatchOperateTaskWindow)Window.FromName("SyncBatchOperateTaskWindow");
        if (window != null)
        {
            window.Q("#progress").SetValue(value);
            window.Q("#progress_val span").SetValue(value);
            window.Update();
        }
    }

    public static void close()
    {
        SyncBatchOperateTaskWindow window = (SyncBatchOperateTaskWindow)Window.FromName("SyncBatchOperateTaskWindow");
        if (window != null)
        {
            window.OnUnload();
            window.EndDialog(0);
        }
    }
}
}
