/*
 * Manages pre-sale sink instructions across four tabs: success, waiting, failed and receiver
 * change, each with its own table and query. The current tab number in type decides which div and
 * filters are shown and which query runs. It starts at 3, the failed tab. Searches use either the
 * filter bar or imported order, logistics or raw numbers tagged with import_no_type. Waiting and
 * failed instructions can be pushed again and receiver changes confirmed, with push failures
 * listed in a child window that is closed on unload.
 */
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;
using CommonUtil;
using System.Collections;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_pre_sales_sink.html",
        Title = "预售下沉指令", Style = Style.WS_DLGFRAME, Width = 1450, Height = 600)]
    class TradePreSalesSinkWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin;
        private bool usePageParam;
        /// <summary>
        /// Tab number taken from the clicked tab's query_type: 1 success, 2 waiting, 3 failed, 4
        /// receiver change. Any other value makes both switchTab and query do nothing.
        /// </summary>
        private int type = 3;

        public TradePreSalesSinkWindow()
        {
        }

        protected override void OnLoad()
        {
            // When true, imported-number searches also include the filter bar values.
            this.usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
            //打开成功列表，绑定web数据
            this.Q("#success_list").Xcall("attach", "sales.PreSalesSink.querySuccess");
            //打开待订单列表，绑定web数据
            this.Q("#wait_list").Xcall("attach", "sales.PreSalesSink.queryWait");
            //打开失败列表，绑定web数据
            this.Q("#fail_list").Xcall("attach", "sales.PreSalesSink.queryFail");
            //打开信息变更列表，绑定web数据
            this.Q("#receiver_change_list").Xcall("attach", "sales.PreSalesSink.queryReceiverChange");
        }

        protected override void OnUnload()
        {
            if (this.errorWin != null)
                this.errorWin.EndDialog(IDOK);
        }

        #region 页别切换
        [Click(".record_li")]
        private void OnClickTab(Element e)
        {
            //查询状态和页别部分同款需求，两个地方同时改变查询条件
            if (e.AttrExists("now-select"))
                return;

            A(".record_li").ForEach((li) => li.RemoveAttr("now-select", true));
            e.SetAttr("now-select", string.Empty, true);
            // A tab without query_type yields 0, so no div changes and no table is queried.
            this.type = e.AttrInt("query_type", 0);     //页面类型：成功页面：1  待订单页面：2  失败页面：3  信息变更：4
            switchTab();
            // Switching tabs immediately runs a search with the current filter bar values.
            OnClickRefresh();
        }
        #endregion

        #region 搜索
        [Click("#btn_search")]
        private void OnClickRefresh()  
        {
            var param = this.ToQueryParam(".flat_bar");

            // A plain search sends no imported numbers, so batchList is null.
            query(param, null);
        }
        #endregion

        #region switch tab
        /// <summary>
        /// Every case sets all eight elements, so the layout never depends on the previous tab. The
        /// push button shows only on the waiting and failed tabs, matching the tabs OnClickAgain
        /// accepts. fail_type shows only on the failed tab, and the receiver-change tab swaps
        /// operation_status for status.
        /// </summary>
        private void switchTab()
        {
            switch (this.type)
            {
                case 1:
                    Q("#success_div").SetStyleAttr("display", "block");
                    Q("#wait_div").SetStyleAttr("display", "none");
                    Q("#fail_div").SetStyleAttr("display", "none");
                    Q("#receiver_change_div").SetStyleAttr("display", "none");
                    Q("#operation_status").SetStyleAttr("display", "block");
                    Q("#status").SetStyleAttr("display", "none");
                    Q("#fail_type").SetStyleAttr("display", "none");
                    Q("#btn_push").SetStyleAttr("display", "none");
                    break;
                case 2:
                    Q("#success_div").SetStyleAttr("display", "none");
                    Q("#wait_div").SetStyleAttr("display", "block");
                    Q("#fail_div").SetStyleAttr("display", "none");
                    Q("#receiver_change_div").SetStyleAttr("display", "none");
                    Q("#operation_status").SetStyleAttr("display", "block");
                    Q("#status").SetStyleAttr("display", "none");
                    Q("#fail_type").SetStyleAttr("display", "none");
                    Q("#btn_push").SetStyleAttr("display", "block");

                    break;
                case 3:
                    Q("#success_div").SetStyleAttr("display", "none");
                    Q("#wait_div").SetStyleAttr("display", "none");
                    Q("#fail_div").SetStyleAttr("display", "block");
                    Q("#receiver_change_div").SetStyleAttr("display", "none");
                    Q("#operation_status").SetStyleAttr("display", "block");
                    Q("#status").SetStyleAttr("display", "none");
                    Q("#fail_type").SetStyleAttr("display", "block");
                    Q("#btn_push").SetStyleAttr("display", "block");
                    break;
                case 4:
                    Q("#success_div").SetStyleAttr("display", "none");
                    Q("#wait_div").SetStyleAttr("display", "none");
                    Q("#fail_div").SetStyleAttr("display", "none");
                    Q("#receiver_change_div").SetStyleAttr("display", "block");
                    Q("#operation_status").SetStyleAttr("display", "none");
                    Q("#status").SetStyleAttr("display", "block");
                    Q("#fail_type").SetStyleAttr("display", "none");
                    Q("#btn_push").SetStyleAttr("display", "none");
                    break;
            }

        }
        #endregion

        /// <summary>
        /// Binds the current tab's table with its paged query. batchList carries the imported
        /// numbers, or null for a plain search.
        /// </summary>
        private void query(Dictionary<string, object> queryParams, string[] batchList)
        {
            switch (this.type)
            {
                case 1:
                    //开始查询列表
                    Q("#success_list").DbPageBind("sales.PreSalesSink.querySuccess", queryParams, batchList);
                    break;
                case 2:
                    Q("#wait_list").DbPageBind("sales.PreSalesSink.queryWait", queryParams, batchList);
                    break;
                case 3:
                    Q("#fail_list").DbPageBind("sales.PreSalesSink.queryFail", queryParams, batchList);
                    break;
                case 4:
                    Q("#receiver_change_list").DbPageBind("sales.PreSalesSink.queryReceiverChange", queryParams, batchList);
                    break;
            }
        }
        #region 批量操作订单号、物流单号、原始单号
        [MouseClick("#btn_search_by_tradenos,#btn_search_by_tids,#btn_search_by_logisticsnos")]
        private void OnClickSearchByTradenos(Element e)
        {
            var id = e.Attr("id");
            // Codes sent as import_no_type are 1 for order numbers, 2 for logistics numbers and 3
            // for raw numbers. An unexpected id leaves 0 and an empty title.
            int searchByTidType = 0;
            const int maxCount = 1000;
            var title = string.Empty;

            switch (id)
            {
                case "btn_search_by_tradenos":  //订单编号
                    searchByTidType = 1;
                    title = "订单编号";
                    break;
                case "btn_search_by_logisticsnos":  //物流单号
                    searchByTidType = 2;
                    title = "物流单号";
                    break;
                case "btn_search_by_tids":  //原始单号
                    searchByTidType = 3;
                    title = "原始单号";
                    break;
                default:
                    break;
            }

            var param = new ExcelColumnImportParams
            {
                Title = "导入" + title,
                ColumnName = title,
                MaxCharCount = 39,
                MaxRowCount = maxCount
            };
            // Accepts up to 1000 rows of at most 39 characters each.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                var queryParams = this.usePageParam ? this.ToQueryParam(".flat_bar") : new Dictionary<string, object>();
                queryParams.Add("import_no_type", searchByTidType);
                // The imported numbers go to whichever tab is active, through the same query as a
                // normal search.
                query(queryParams, param.ColumnData);
            }
        }
        #endregion

        #region 指令确认
        [Command("#menu_confirm")]
        private void onClickConfirm(Element e)
        {
            // Always reads the receiver-change table, whatever tab is active, and refreshes only
            // that table afterwards.
            List<int> ids = Q("#receiver_change_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                this.Alert("请选择要操作确认的指令!");
                return;
            }
            DB.Call("sales.PreSalesSink.infoConfirm", ids);
            Q("#receiver_change_list").DbRefresh();
        }
        #endregion

        #region 指令重推
        [Click("#btn_push")]
        [Command("#menu_push")]
        private void OnClickAgain(Element e)
        {
            List<int> ids = new List<int>();
            // Only the waiting and failed tabs have instructions to push; on any other tab the
            // command returns without a message.
            if (this.type == 2)
            {
                ids = Q("#wait_list").SelectedRowsId();
            }
            else if (this.type == 3)
            {
                ids = Q("#fail_list").SelectedRowsId();
            }
            else
            {
                return;
            }

            if (ids.Count == 0)
            {
                this.Alert("请选择要操作的指令!");
                return;
            }
            // A null or non-list result falls through to the success alert.
            IList errorlist = DB.Call("sales.TradeQuery.wmsDeliveryNotice", ids) as IList;    //重推指令
            if (errorlist != null && errorlist.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "重新推送失败原因",
                    Key = "order_id",
                    Head = new TupleList	//显示失败的货品信息
					{
                        {"order_no", "信息" },
                        {"error", "错误原因" },
                    },
                    Rows = errorlist,
                });
            }
            else
            {
                this.Alert("推送成功");
            }
            // Refresh runs in both branches, so the active list is reloaded even while the failure
            // window is open.
            OnClickRefresh();
        }
        #endregion
    }
}
