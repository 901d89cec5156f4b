/*
 * Queries detail ledger rows over a date range and lets the user assign bills to an item or ask
 * the server to rebuild match relations. OnLoad fills the date pickers with the last seven days
 * and attaches the list to the detail query. Search and totals each build the query from the
 * `.flat_bar` fields and drop any date that reads "0000-00-00". The grand totals are not loaded
 * with the list: they stay hidden behind `#total_click` until the user clicks it. Every new search
 * collapses them again, so they are recomputed for the new filter.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/payment/alipay_perspective_detail_query.html",
        Title = "数据透视明细账", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 540, Height = 320)]
    class AlipayPerspectiveDetailQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// OnUnload ends this dialog with IDOK when it is non-null.
        /// </summary>
        ErrorListWindow errorWin = null;

        public AlipayPerspectiveDetailQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            var now = Session.Now;
            // Default range runs from seven days before `Session.Now` through today, both
            // formatted as yyyy-MM-dd.
            var start_date = now.AddDays(-7).ToString("yyyy-MM-dd");
            var end_date = now.ToString("yyyy-MM-dd");

            // The chosen default is also stored on each picker as its `defval` attribute.
            QP("start_date").SetValue(start_date).SetAttr("defval", start_date);
            QP("end_date").SetValue(end_date).SetAttr("defval", end_date);

            // Totals start collapsed, the same state RefTotal restores after each search.
            Q("#total_click").SetStyleAttr("display", "inline");
            Q("#total_info").SetStyleAttr("display", "none");

            // Registers the detail query with the list before any search has run.
            Q("#detail_list").Xcall("attach", "finance.AlipayPerspectiveQuery.queryDetail");
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var start_date = QP("start_date").StringValue;
            var end_date = QP("end_date").StringValue;

            var qp = this.ToQueryParam(".flat_bar");
            // A picker reading "0000-00-00" means no bound, so that key is removed and the query
            // has no limit on that side.
            if (start_date == "0000-00-00")
            {
                qp.Remove("start_date");
            }

            if (end_date == "0000-00-00")
            {
                qp.Remove("end_date");
            }

            Q("#detail_list").DbPageBind("finance.AlipayPerspectiveQuery.queryDetail", qp);
            // Called after the rebind so totals from the previous filter are never shown beside
            // the new rows.
            RefTotal();
        }

        ///<summary>选择目标账类</summary>
        [SelectChanged("#match_parent_item")]
        void OnChgMainItem()
        {
            var mainItem = QP("match_parent_id").IntegerValue;
            // Zero means no parent item: every option except value 0 is destroyed and the child
            // select is reset to 0, so no stale children remain.
            if (mainItem == 0)
            {
                Q("#match_item").A(":root option:not([value='0'])").ForEach(o => o.Destroy());
                Q("#match_item").SetValue(0);
                return;
            }
            // Reloads the child select with the items of the chosen parent.
            Q("#match_item").Xcall("bind_select", "finance.AlipayMatchRule.getItemsAdapter", mainItem);
        }

        [Event(Code = 1, Cmd = 65540, Target = "#item_list option")]
        void OnItemChanged(Element e)
        {
            // Closes the popup first, so it is gone even when the handler returns early.
            Q("#item_list").HidePopup();
            var id_list = Q("#detail_list").SelectedLongRowsId(false);
            if (id_list.Count == 0)
            {
                Alert("请选择要指定项目的账单！");
                return;
            }
            if (!Confirm("确定要指定项目吗？"))
            {
                return;
            }
            // The item id comes from the chosen option's `value` attribute, or 0 if it has none.
            var item_id = e.AttrInt("value", 0);
            DB.Call("finance.AlipayPerspectiveQuery.manualMatch", id_list, item_id);
            // Reloads the list so the new item assignment shows.
            Q("#detail_list").DbRefresh();
        }

        ///<summary>刷新未匹配账单</summary>
        [Click("#btn_refresh_fail")]
        void OnClickRefreshFail()
        {
            RefreshMatch(true);
        }

        ///<summary>刷新全部账单匹配关系</summary>
        [MouseClick("#btn_refresh_all")]
        void OnClickRefreshAll()
        {
            RefreshMatch(false);
        }

        /// <summary>
        /// `refreshFail` is true from the refresh-failed button and false from refresh-all. Both
        /// open dates must be set, because the server call takes a concrete range. The list is not
        /// refreshed here; the message only says the task was submitted.
        /// </summary>
        void RefreshMatch(bool refreshFail)
        {
            var start_date = QP("start_date").StringValue;
            var end_date = QP("end_date").StringValue;
            if (start_date == "0000-00-00" || end_date == "0000-00-00")
            {
                Alert("请在搜索条件中选择需刷新的时间范围!");
                return;
            }

            if (!Confirm("确定刷新时间段内账目的匹配关系吗?"))
            {
                return;
            }

            DB.Call("finance.AlipayPerspectiveQuery.refreshMatch", start_date, end_date, refreshFail);
            Alert("数据透视匹配刷新任务已提交，请稍后查看");
        }

        [MouseUp("#total_click")]
        void OnClickTotal()
        {
            Q("#total_click").SetStyleAttr("display", "none");
            Q("#total_info").SetStyleAttr("display", "inline");

            // With a zero-length list the totals show formatted zeros and no server call is made.
            if (Q("#detail_list").Length == 0)
            {
                Q("#total_in_amount").SetValue(ModelUtils.ToGoodsNum(0));
                Q("#total_out_amount").SetValue(ModelUtils.ToAmount(0));
                Q("#total_amount").SetValue(ModelUtils.ToAmount(0));
                return;
            }

            // Builds the same filter as OnClickSearch, so the totals cover the rows the search
            // lists.
            var qp = this.ToQueryParam(".flat_bar");
            if (QP("start_date").StringValue == "0000-00-00")
            {
                qp.Remove("start_date");
            }

            if (QP("end_date").StringValue == "0000-00-00")
            {
                qp.Remove("end_date");
            }
            var result = (IDictionary<string, object>)DB.Call("finance.AlipayPerspectiveQuery.queryDetailTotal", qp);
            // Each total that comes back null is shown as a formatted zero instead.
            if (result["in_amount"] == null)
            {
                Q("#total_in_amount").SetValue(ModelUtils.ToAmount(0));
            }
            else
            {
                Q("#total_in_amount").SetValue(ModelUtils.ToAmount(result["in_amount"]));
            }

            if (result["out_amount"] == null)
            {
                Q("#total_out_amount").SetValue(ModelUtils.ToAmount(0));
            }
            else
            {
                Q("#total_out_amount").SetValue(ModelUtils.ToAmount(result["out_amount"]));
            }

            if (result["total_amount"] == null)
            {
                Q("#total_amount").SetValue(ModelUtils.ToAmount(0));
            }
            else
            {
                Q("#total_amount").SetValue(ModelUtils.ToAmount(result["total_amount"]));
            }
        }

        /// <summary>
        /// Returns the totals to the collapsed state and blanks the amounts, so the next click on
        /// `#total_click` fetches fresh totals.
        /// </summary>
        void RefTotal()
        {
            Q("#total_click").SetStyleAttr("display", "inline");
            Q("#total_info").SetStyleAttr("display", "none");
            Q("#total_in_amount").SetValue(string.Empty);
            Q("#total_out_amount").SetValue(string.Empty);
            Q("#total_amount").SetValue(string.Empty);
        }
    }
}
