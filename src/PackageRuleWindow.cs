/*
 * Lists the packaging rules and opens PackageRuleEditWindow to create or edit them. Add passes id
 * 0, and edit passes the checked row's record id. The list is refreshed only when the dialog
 * returns IDOK. A checkbox turns the packaging strategy on or off through the
 * open_package_strategy config key.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "包装策略", View = "setting/strategy/package_rule.html", Width = 960, Height = 640, Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class PackageRuleWindow : BaseWindow<Object>
    {
        public PackageRuleWindow()
        {

        }

        //加载环节
        protected override void OnLoad()
        {
            OnClickSearch();

        }

        //释放环节
        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Filters are read from the [qp] inputs inside .flat_bar and bound page by page into
            // the list.
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#package_rule_list").DbPageBind("setting.strategy.Package.query", queryParam);
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            if (this.DoModal<PackageRuleEditWindow, int>(null, 0) == IDOK)
            {
                Q("#package_rule_list").DbRefresh();
            }
        }

        [Click("#btn_edit"), DblClickTR("#package_rule_list")]
        void OnClickEdit()
        {
            // Editing needs a checked row. A double-click on a row goes through this same check.
            Element curEl = Q("#package_rule_list>tr:checked");
            if (curEl == null)
            {
                Alert("请选择要编辑的策略");
                return;
            }
            Int32 id = curEl.RecId();
            if (this.DoModal<PackageRuleEditWindow, int>(null, id) == IDOK)
            {
                Q("#package_rule_list").DbRefresh();
            }
        }

        //开启包装策略改变
        [Htmlayout.ButtonStateChanged("#enable_package_strategy")]
        void OnEnableStrategyChanged(Element e)
        {
            bool val = e.BoolValue;
            if (!Confirm("确定" + (val ? "开启" : "关闭") + "包装策略吗？"))
            {
                // When the user cancels, the checkbox is set back to its previous value and the
                // config is left as it was.
                e.SetValue(!val, true);
                return;
            }
            DB.Cfg["open_package_strategy"] = val;
        }

    }
}
