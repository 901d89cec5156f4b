/*
 * Two dialogs for choosing postage. PostageCalcMethodWindow binds its List<int> argument directly
 * to #postage_list on load. PostageTrialWindow shows two logistics lists keyed by the same rec_id.
 * #postage_list is bound from the caller's dictionary, and #percent_list from the filter bar
 * merged with that dictionary. Clicking a row in either list checks the matching row in the other.
 * Double-clicking accepts a logistics only if it appears in #postage_list and is not disabled; its
 * id is then stored in args under logisticsId and the dialog closes with result 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;
using Element = Htmlayout.Element;

using static LorreZo.Control.ControlUtils;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_postage_calc_method.html",
    Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_CAPTION,
    Width = 1180, Height = 600, Title = "预估邮资计算方式")]
    class PostageCalcMethodWindow : BaseWindow<List<int>>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        void OnClickSearch()
        {
            var calcParams = args;
            var postageList = Q("#postage_list");
            postageList.DbBind("sales.TradeCheck.postageCalcMethod", calcParams);
        }
    }

    [Window(View = "sales/trade_check/trade_postage_trial.html",
    Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_CAPTION,
    Width = 900, Height = 500, Title = "邮费试算")]
    class PostageTrialWindow : BaseWindow<Dictionary<string, Object>>
    {
        protected override void OnLoad()
        {
            // The default range covers the last 30 days up to Session.Now. Each date is also
            // written to the defval attribute of its input.
            string startDate = Session.Now.Subtract(TimeSpan.FromDays(30)).ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(startDate).SetAttr("defval", startDate);
            string endDate = Session.Now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(endDate).SetAttr("defval", endDate);
            // Custom logistics property names are loaded before the first search because
            // OnClickSearch passes them to the attach2 call on #postage_list. OnUnload drops them
            // again.
            logisticsCustHeaders = LoadCustomPropName(this, CustomAttrType.LOGISTICS_PROP, "prop");
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            logisticsCustHeaders = null;
        }
        private Dictionary<string, string> logisticsCustHeaders;

        [Click("#btn_search")]
        void OnClickSearch()
        {

            var queryCond = Q(".flat_bar").ToQueryParam();

            //继续添加查询条件
            foreach (var pair in args)
            {
                // Entries from args overwrite any filter-bar value that has the same key.
                queryCond[pair.Key] = pair.Value;
            }

            var postageTab = Q("#postage_list");

            var percentTab = Q("#percent_list");
            // The percent list is the only one bound with the merged filter-bar conditions.
            percentTab.DbBind("sales.TradeCheck.postagePercent", queryCond);

            // attach2 receives the custom headers before binding. The postage list is then bound
            // from args alone, not from queryCond.
            postageTab.Xcall("attach2", "sales.TradeCheck.postageTrial", logisticsCustHeaders);
            postageTab.DbBind("sales.TradeCheck.postageTrial", args);
            //默认选中第一个可选的物流
            int count = postageTab.ChildrenCount;
            // The check needs at least two children, so the child at index 1 gets checked and
            // index 0 is never selected here.
            if(count > 1)
            {
                postageTab.Child(1).SetState(ElementState.STATE_CHECKED, 0);
            }
        }

        [DblClickTR("#postage_list,#percent_list")]
        void OnDclickTr(Element e)
        {
            Element tr = e.Q("tr:checked");
            var logisticsId = tr.RecId();
            // The lookup always targets #postage_list, so a row picked in #percent_list is
            // accepted only if the same rec_id also exists there.
            var existTr = Q($"#postage_list>tr[rec_id={logisticsId}]");
            if (existTr == null) {
            	Alert("物流不到此地址，请选择其他物流");
            	return;
            }
            if (tr.GetData("is_disabled", 0).ToBool()) {
            	Alert("物流已停用，请选择其他物流");
            	return;
            }
            args["logisticsId"] = logisticsId;
            EndDialog(1);
        }

        [ClickTR("#postage_list")]
        void OnClickPostageTr()
        {
            Element postageTr = Q("#postage_list>tr:checked");
            if (postageTr == null || !postageTr.IsValid())
                return;
            // Every percent row is unchecked first, and then only the row with the same rec_id is
            // checked. If none matches, the percent list is left with no selection.
            ForEach(tr => { tr.SetState(0, ElementState.STATE_CHECKED); }, "#percent_list>tr");
            var logisticsId = postageTr.RecId();
            var percentTr = Q($"#percent_list>tr[rec_id={logisticsId}]");
            if (percentTr != null)
            {
                percentTr.SetState(ElementState.STATE_CHECKED, 0);
            }
        }


        [ClickTR("#percent_list")]
        void OnClickPercentTr()
        {
            Element percentTr = Q("#percent_list>tr:checked");
            if (percentTr == null || !percentTr.IsValid())
                return;
            // Mirrors OnClickPostageTr with the two lists swapped.
            ForEach(tr => { tr.SetState(0, ElementState.STATE_CHECKED); }, "#postage_list>tr");
            var logisticsId = percentTr.RecId();
            var postageTr = Q($"#postage_list>tr[rec_id={logisticsId}]");
            if (postageTr != null)
            {
                postageTr.SetState(ElementState.STATE_CHECKED, 0);
            }
        }
    }
}
