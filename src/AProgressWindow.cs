/*
 * Keeps a single progress dialog, found by its window name and driven through static helpers. Show
 * reuses that window, or creates one under the owner and sets its title. setValue writes a value
 * into the bar and its label, and close unloads the window and ends the dialog. When no window
 * exists, setValue and close do nothing.
 */
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control
{
/// <summary>
/// 处理进度 window
/// </summary>
[Window(View = "common/progress.html", Title = "请稍等", Width = 400, Height = 150, Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX)]
class AProgressWindow : BaseWindow<string>
{
    public AProgressWindow()
        : base()
    { }

    //静态函数 可以在其他类里面直接调用
    public static void Show(Window owner, string value, string title = "处理中...")
    {
        // On reuse only the value and visibility change; the title argument applies only when the
        // window is first created.
        AProgressWindow window = (AProgressWindow)Window.FromName("AProgressWindow");
        if (window != null)
        {
            window.SetValue(value);
            window.ShowWindow();
        }
        else
        {
            owner.MakeWindow("AProgressWindow", value);
            AProgressWindow w = (AProgressWindow)Window.FromName("AProgressWindow");
            if (w != null)
            {
                // Only a newly made window gets its #title text here.
                w.FindFirst("#title").SetValue(title);
                w.Update();
            }
        }
    }

    public static void setValue(string value)
    {
        AProgressWindow window = (AProgressWindow)Window.FromName("AProgressWindow");
        if (window != null)
        {
            // The same string goes to the bar and to the label span, so the displayed text is
            // exactly what the caller passed.
            window.Q("#progress").SetValue(value);
            window.Q("#progress_val span").SetValue(value);
            window.Update();
        }
    }

    public static void close()
    {
        AProgressWindow window = (AProgressWindow)Window.FromName("AProgressWindow");
        if (window != null)
        {
            // OnUnload runs before EndDialog with result 0.
            window.OnUnload();
            window.EndDialog(0);
        }
    }
}
}
