/*
 * Shows current-account balances per counterpart and, for the selected row, paged order lists in
 * five bottom tabs. OnLoad attaches a query to each tab list, runs the top search, then applies
 * the object-type rules, which search again. Selecting a row or expanding a tab reads that row's
 * settle-time range and id and hands them to OnBindTab, which picks the list and a type code by
 * tab name. The order_by_settle checkbox is restored on load, written back on each row selection,
 * and read again whenever a tab binds.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/current/current_account.html", Title = "往来帐款", Style = Style.WS_POPUPWINDOW, Width = 540, Height = 320)]
    class CurrentAccountWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // All five tab lists are attached to the same query, and OnBindTab tells them apart
            // only by the type code it passes.
            this.BindAttach(new Dictionary<string, string>() { 
                {"#collect_list", "finance.CurrentAccount.queryOrderByObjectAndType"},
                {"#receivable_list", "finance.CurrentAccount.queryOrderByObjectAndType"} ,
                {"#payable_list", "finance.CurrentAccount.queryOrderByObjectAndType"} ,
                {"#received_list", "finance.CurrentAccount.queryOrderByObjectAndType"},
                {"#prepaid_list", "finance.CurrentAccount.queryOrderByObjectAndType"}
            });
            this.OnSearch();
            // Besides showing or hiding the settle-time block, this clears both settle-time inputs
            // and calls OnSearch, so the account list is bound a second time during load.
            this.OnObjectTypeChange(Q("[qp=object_type]"));

            Q("#order_by_settle").SetValue(LDB.Cfg.Get("order_by_settle", 0), true);
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            Dictionary<string, object> par = this.ToQueryParam(".flat_bar");
            Q("#current_account_list").DbPageBind("finance.CurrentAccount.queryAccount", par);

            //根据业务类型改变余额标题和余额取值
            bool isShowFaCurrentAccountSettleTime = DB.Cfg.Get("is_show_fa_current_account_settle_time", false);
            // The balance header is rewritten only for providers with
            // is_show_fa_current_account_settle_time on; its tooltip says a settle-time search
            // shows the balance after the last change inside the range.
            if (Q("[qp=object_type]").GetValue().ToInteger() == ObjectTypeConst.PROVIDER && isShowFaCurrentAccountSettleTime)
            {
                Element e_balance = Q("#current_account_list > tr[class='header'] > td[hf='balance']");
                e_balance.SetAttr("title", "当使用“结算时间”进行搜索时，余额取值为“搜索时间范围内最后一次变更后的余额”", true);
                e_balance.SetHtml("余额<img style='position: top left; width: 13px; height: 13px;' src='../../statistic/sta_sell/order_warning/help.png' />", 0);
            }
        }


        [SelectChanged("[qp=object_type]")]
        void OnObjectTypeChange(Element e)
        {
            int objectType = e.IntegerValue;
            bool isShowFaCurrentAccountSettleTime = DB.Cfg.Get("is_show_fa_current_account_settle_time", false);
            if (objectType == ObjectTypeConst.PROVIDER && isShowFaCurrentAccountSettleTime)
            {
                Q("#settle_time").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#settle_time").SetStyleAttr("display", "none", true);
            }
            // Both inputs are reset whether or not the block is visible, so a range picked under
            // one object type never carries into the next search.
            Q("[qp=settle_time_from]").SetValue("0000-00-00 00:00:00", true);
            Q("[qp=settle_time_to]").SetValue("0000-00-00 00:00:00", true);
            OnSearch();
        }

        [ClickTR("#current_account_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            Element tr = Q("#current_account_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            // A row without settle-time data yields empty strings, which are still passed on as
            // keys in mPar.
            string settleTimeFrom = tr.GetData("settle_time_from", string.Empty).ToString();
            string settleTimeTo = tr.GetData("settle_time_to", string.Empty).ToString();

            Dictionary<string, object> mPar = new Dictionary<string, object>()
            {
                {"settle_time_from", settleTimeFrom},
                {"settle_time_to", settleTimeTo}
            };

            //切换往来方式，加载新的往来账单数据
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId(), mPar);
            // Writing the checkbox back here is what lets OnLoad restore it on the next opening.
            LDB.Cfg["order_by_settle"] = Q("#order_by_settle").Value;
        }

        void OnBindTab(string name, Element el, int objectId, Dictionary<string, object> par)
        {
            bool orderBySettle = Q("#order_by_settle").BoolValue;
            // Each tab name maps to its own list and a fixed type code from 0 to 4; a name not
            // listed binds nothing.
            switch (name)
            {
                case "collect":
                    el.Q("#collect_list").DbPageBind("finance.CurrentAccount.queryOrderByObjectAndType", objectId, 0, orderBySettle, par);
                    break;
                case "receivable":
                    el.Q("#receivable_list").DbPageBind("finance.CurrentAccount.queryOrderByObjectAndType", objectId, 1, orderBySettle, par);
                    break;
                case "payable":
                    el.Q("#payable_list").DbPageBind("finance.CurrentAccount.queryOrderByObjectAndType", objectId, 2, orderBySettle, par);
                    break;
                case "received":
                    el.Q("#received_list").DbPageBind("finance.CurrentAccount.queryOrderByObjectAndType", objectId, 3, orderBySettle, par);
                    break;
                case "prepaid":
                    el.Q("#prepaid_list").DbPageBind("finance.CurrentAccount.queryOrderByObjectAndType", objectId, 4, orderBySettle, par);
                    break;
            }
        }

    }
}
