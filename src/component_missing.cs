/*
 * Reports a missing component: ComponentMissing carries an HTML message and a link, OnLoad puts
 * the HTML into #info, and clicking #link opens Href through the shell.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
class ComponentMissing
{
    public string Html;
    public string Href;
}

/// <summary>
/// 缺少打印组件 window
/// </summary>
[Window(View = "common/component_missing.html", Title = "组件缺失", Width = 410, Height = 150, Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX)]
class ComponentMissingWindow : BaseWindow<ComponentMissing>
{
    public ComponentMissingWindow()
        : base()
    { }

    protected override void OnLoad()
    {
        // SetHtml inserts Html as markup rather than plain text.
        Q("#info").SetHtml(args.Html);
    }

    /// <summary>
    /// 【了解详情 #link】按钮 click事件
    /// </summary>
    [Click("#link")]
    void OnClickLink()
    {
        Utils.ShellExec(args.Href, null);
    }

}
}
