/*
 * Lists evaluations for a date range and acts on the rows checked in #evaluate_list. On load it
 * seeds the two date filters and runs the paged query. The reply, blacklist and flag actions each
 * read the checked ids, enforce an empty check and sometimes a count limit, then open a modal or
 * call the backend. The flag selector mirrors the flag of the clicked row and is reset to 0 on
 * every search.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "crm/evaluate/medneg_evaluate_trade.html", Title = "中差评管理", Style = Style.WS_OVERLAPPED | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1200, Height = 768)]
    public class MedNegEvaluateMgrWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The default range runs from the end of the day 30 days back to the start of today.
            // For example, on day 40 of the year it runs from day 10 at 23:59:59 to day 40 at
            // 00:00:00.
            var adjustTime = Session.Now.AddDays(-30).ToString("yyyy-MM-dd") + " 23:59:59";
            var endTime = Session.Now.ToString("yyyy-MM-dd") + " 00:00:00";
            // The same string is also written to the defval attribute of each filter.
            this.Q("[qp=ev_from]").SetValue(adjustTime, true).SetAttr("defval", adjustTime);
            this.Q("[qp=ev_to]").SetValue(endTime, true).SetAttr("defval", endTime);
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            this.Q("#evaluate_list").DbPageBind("crm.evaluate.Evaluate.query", param);
            // No row is passed, so a new search sets the flag selector to 0.
            this.RefreshEvaluateInfo();
        }

        [Command("#mnu_add_reply")]
        [Click("#btn_add_reply")]
        void addReply()
        {
            var recIds = this.Q("#evaluate_list").SelectedRowsId(false);
            if (recIds == null || recIds.Count == 0)
            {
                this.Alert("请选择需回复订单");
                return;
            }
            // More than 200 ids is refused; exactly 200 passes.
            if (recIds.Count > 200)
            {
                this.Alert("一次不能批量回复200条以上");
                return;
            }
            var param = new AddReplyParams();
            param.recIds = recIds;
            this.DoModal<AddReplyWindow, AddReplyParams>(null, param);
        }

        [Command("#mnu_add_blackList")]
        [Click("#btn_add_blacklist")]
        void addBlackList()
        {
            var recIds = this.Q("#evaluate_list").SelectedRowsId(false);
            if (recIds == null || recIds.Count == 0)
            {
                this.Alert("请选择需要添加黑名单的订单");
                return;
            }
            if (this.Confirm("确定添加黑名单?"))
            {
                // Runs only after the user confirms; the list is not reloaded here.
                DB.Call("crm.evaluate.Evaluate.insertBlackList", recIds);
                this.Alert("黑名单添加成功");
            }
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // After the flag editor closes, both the flag selector and the flag menu are reloaded,
            // so edits made in the modal show up.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.EVALUATE);
            this.Q("#evaluate_flag").DbRefresh();
            this.Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#evaluate_flag")]
        [Command("#mnu_chg_flag li")]
        void OnChgTradeFlag(Element e)
        {
            // Only the select can carry an unuse option. Choosing one sets the select back to 0
            // and changes no rows.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            // A menu item carries the flag id in its value attribute, while the select gives it as
            // its integer value.
            int flag_id = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            ChangeFlag(flag_id);
        }

        private void ChangeFlag(int flagID)
        {
            var _selIDs = this.Q("#evaluate_list").SelectedRowsId(false);
            if (_selIDs == null || _selIDs.Count == 0)
            {
                this.Alert("请选择需修改评价");
            }
            else if (_selIDs.Count > 100)
            {
                this.Alert("每次最多修改100条评价");
            }
            else if (this.Confirm("确定修改评价标记吗？"))
            {
                DB.Call("crm.evaluate.Evaluate.changeFlag", _selIDs, flagID);
                // On success the selector shows the new flag and the list reloads from the
                // database.
                this.Q("#evaluate_flag").SetValue(flagID);
                this.Q("#evaluate_list").DbRefresh();
            }
        }

        [ClickTR("#evaluate_list")]
        void OnSelectedEvaluate()
        {
            // The checked row after a click supplies its flag_id to the selector, with 0 passed as
            // the fallback.
            var tr = this.Q("#evaluate_list > tr:checked");
            this.RefreshEvaluateInfo(tr);
        }
        private void RefreshEvaluateInfo(Element tr = null)
        {
            if (tr != null)
            {
                this.Q("#evaluate_flag").SetValue(tr.GetData("flag_id", 0));
            }
            else
            {
                this.Q("#evaluate_flag").SetValue(0);
            }
        }
    }
}
