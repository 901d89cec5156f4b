/*
 * Lists special price rules in a paged grid, filtered by the values in the top bar, and lets the
 * user create, edit, delete, enable or disable the selected rules. Each change that succeeds
 * refreshes the grid through the bound element. Enabling and disabling go through BatchProcess. It
 * sets aside rules that are already in the target state, sends the rest in one call, and reports
 * the skipped ones in an error list window. The window keeps a reference to that error list so it
 * can close it when it unloads. Clicking a row or expanding the bottom tabs loads that rule's log.
 */
using System.Collections.Generic;

using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/provider/goods/special_price_rule.html",
        Title = "特殊价格策略",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
        Width = 900,
        Height = 600
    )]
    public class SpecialPriceRuleWindow : BaseWindow<int>
    {
        /// <summary>
        /// Grid that every query, refresh and selection lookup in this window goes through.
        /// </summary>
        [Bind("#rule_list")]
        private Element ruleList;
        /// <summary>
        /// Holds the error list opened most recently by showErrorMessage, so OnUnload can close it.
        /// It stays null if no error list was ever shown.
        /// </summary>
        private ErrorListWindow errorWin;

        public SpecialPriceRuleWindow()
        {
        }

        protected override void OnLoad()
        {
            // The role mask has to be loaded before its bit is tested. Throwing AlertException
            // stops the load, so the grid is never queried.
            FxUtils.loadRoleMask();
            // Only bit 0 matters here. For example, a mask of 6 gives 6 & 1 = 0, which throws,
            // while a mask of 7 passes.
            if ((FxUtils.roleMask & 1) == 0)
            {
                throw new AlertException("未开通供销商模块");
            }
            // The base-info dialog opens only when there is no mobile and the alert time has been
            // reached. The class is loaded before the dialog is shown.
            if (!FxUtils.hasMobile() && FxUtils.hasArriveTimeToAlert())
            {
                FxUtils.firstLoadGxMarketingClass();
                DoModal<FenxiaoSetBaseInfoWindow, int>();
            }
            this.BindAttach(
                new Dictionary<string, string>
                {
                    {"#special_rule_log_list", "fenxiao.goods.InProviderGoods.getRuleLog"}
                }
            );
            // Fills the grid at load time from whatever filter values the bar starts with.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            // The nick-name filter is replaced with the data stored on its caption child, falling
            // back to an empty string. The stored value is sent, not the field's own value.
            if (queryParam.ContainsKey("fenxiao_nick_name"))
            {
                string fullname = Q("[qp=fenxiao_nick_name] > caption").GetData("fenxiao_nick_name",
                    string.Empty);
                queryParam["fenxiao_nick_name"] = fullname;
            }

            ruleList.DbPageBind("fenxiao.goods.InProviderGoods.querySpecialPriceRule", queryParam);
        }

        [Click("#btn_new")]
        private void btnNew()
        {
            // The grid is refreshed only when the dialog returns IDOK, so a cancelled dialog
            // leaves it as it was.
            if (DoModal<SpecialPriceRuleEditWindow, int>() == IDOK)
            {
                ruleList.DbRefresh();
            }
        }

        [Click("#btn_edit")]
        [Command("#mnu_edit")]
        [DblClickTR("#rule_list")]
        private void btnEdit()
        {
            // The checked row's RecId is passed to the edit dialog as its parameter.
            var selectedItem = Q("#rule_list>tr:checked");
            if (selectedItem == null)
            {
                Alert("请选择要修改的记录", false);
                return;
            }
            if (DoModal<SpecialPriceRuleEditWindow, int>(null, selectedItem.RecId()) == IDOK)
            {
                ruleList.DbRefresh();
            }
        }

        [Click("#btn_delete")]
        [Command("#mnu_delete")]
        private void onClickDelete()
        {
            if (!Confirm("确定删除所选策略？"))
            {
                return;
            }
            // All selected row ids go to the database in a single delete call.
            var recIds = ruleList.SelectedRowsId();
            try
            {
                DB.Call("fenxiao.goods.InProviderGoods.deleteSpecialPriceRule", recIds);
                Alert("删除成功", false);
                ruleList.DbRefresh();
            }
            catch (DbException ex)
            {
                // On a DbException the grid is not refreshed, so it still shows the earlier rows.
                ShowException(ex);
                return;
            }
        }

        [Click("#btn_enable")]
        [Command("#mnu_enable")]
        private void onClickEnable()
        {
            // Type 3 enables and type 4 disables. Both use the same stored call, and the type
            // argument tells them apart.
            BatchProcess("fenxiao.goods.InProviderGoods.handleSpecialPriceRule", "确定启用选中的策略?", 3);
        }

        [Click("#btn_disable")]
        [Command("#mnu_disable")]
        private void onClickDisable()
        {
            BatchProcess("fenxiao.goods.InProviderGoods.handleSpecialPriceRule", "确定停用选中的策略?", 4);
        }

        public void BatchProcess(string sql, string tip, int type)
        {
            var recIds = ruleList.SelectedRowsId();
            if (recIds.Count <= 0)
            {
                Alert("请选择策略", false);
                return;
            }
            // The state label is chosen from the type. Any type other than 3 or 4 leaves it empty,
            // so the row check compares against the prefix alone.
            var state = string.Empty;
            switch (type)
            {
                case 3:
                    state = "启用";
                    break;
                case 4:
                    state = "停用";
                    break;
                default:
                    break;
            }
            var recIdsNew = new List<int>();
            var ruleErrors = new List<Dictionary<string, object>>();
            foreach (var ruleId in recIds)
            {
                // Finds the rule's row by rec_id to read the fields it displays.
                var ruleItem = this.Q($"#rule_list > tr[rec_id={ruleId}]");
                var enableTyeps = ruleItem.Field("enabled_type").StringValue;
                // For example, disabling (type 4) a row whose enabled_type already shows the
                // prefixed disable label puts that row in ruleErrors, not recIdsNew.
                if (enableTyeps.Equals("已" + state))
                {
                    var ruleError = new Dictionary<string, object>();
                    ruleError.Add("rule_id", ruleItem.RecId());
                    ruleError.Add("rule_name", ruleItem.Field("rule_name").StringValue);
                    ruleError.Add("error", "策略已" + state);
                    ruleErrors.Add(ruleError);
                }
                else
                {
                    recIdsNew.Add(ruleId);
                }
            }
            // If every selected rule is already in the target state, the skipped list is shown
            // without a confirm prompt or a database call.
            if (recIdsNew.Count <= 0)
            {
                showErrorMessage(state + "失败策略", ruleErrors);
                return;
            }
            // The user is asked to confirm only after the rows are split. Cancelling drops the
            // skipped list without showing it.
            if (!Confirm(tip))
            {
                return;
            }
            
            try
            {
                // Only the rules that need a change are sent, together with the type.
                DB.Call(sql, recIdsNew, type);
                ruleList.DbRefresh();
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }
            // When some rules succeeded and others were skipped, the skipped list is shown in
            // place of the success alert.
            if (ruleErrors.Count > 0)
            {
                showErrorMessage(state + "失败策略列表", ruleErrors);
                return;
            }
            Alert(state + "成功", false);
        }

        [ClickTR("#rule_list")]
        [Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            var tr = Q("#rule_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            // The checked row's id is passed to OnBindTab for the tab being shown.
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId());
        }

        private void OnBindTab(string name, Element el, int itemId)
        {
            switch (name)
            {
                case "special_rule_log":
                    // Only the log tab binds data, using the rule id and the constant 1. Any other
                    // tab name does nothing.
                    Q("#special_rule_log_list").DbBind("fenxiao.goods.InProviderGoods.getRuleLog", itemId, 1);
                    break;
                default:
                    break;
            }
        }

        protected void showErrorMessage(string titleName, List<Dictionary<string, object>> errorList)
        {
            // The new window replaces the earlier reference, so OnUnload only ever closes the
            // latest one.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
                Title = titleName,
                Head = new CommonUtil.TupleList
                {
                    {"rule_name", "策略名称"},
                    {"error", "失败原因"}
                },
                RowTemplate = "#rule_error_temp",
                Rows = errorList
            }
            );
        }
    }

    public class FenxiaoPriceFormula
    {
        public decimal AddPrice;

        public bool IsBasePrice;

        public decimal BasePriceDis;

        public bool IsFixedPrice;

        public decimal FixedPriceDis;
    }
}
