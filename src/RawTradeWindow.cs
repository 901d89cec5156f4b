/*
 * Main window for browsing raw orders. It has a paged order list and bottom tabs that load detail
 * lists by the clicked row's `platform_id` and `tid`. Two config values read at load steer it.
 * `usePageParam` decides whether a tid import also applies the bar filters. `warehouseId`,
 * together with a user right, decides whether the deliver-and-consign menu and batch button are
 * shown. Deliver actions send the selected ids and either show the returned errors in `errorWin`,
 * closed on unload, or refresh the list. The batch action counts matching orders, asks for
 * confirmation, then starts a server task whose results open in `SysBatchOperateResultWindow`.
 */
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 原始单主界面
    /// </summary>
    [Window(View = "sales/raw_trade/raw_trade.html", Title = "原始订单",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
        Width = 1024, Height = 768)]
    class RawTradeWindow : BaseWindow<object>
    {
        /// <summary>
        /// 错误窗口
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// 批量查询模式
        /// </summary>
        private bool usePageParam;
        /// <summary>
        /// 递交发货仓库
        /// </summary>
        private int warehouseId;

        /// <summary>
        /// 页面加载后调用
        /// </summary>
        protected override void OnLoad()
        {
            // Both settings are fetched in one batch call, with defaults of false and 0 when a key
            // is not set.
            var config = DB.Cfg.GetBatch("batch_search_use_page_param", "consign_raw_trade_delivery_warehouse_id");
            usePageParam = config.GetValue("batch_search_use_page_param", false).ToBool();
            warehouseId = config.GetValue("consign_raw_trade_delivery_warehouse_id", 0).ToInteger();
            // These query names match the ones `OnBindTab` uses for the same lists. Note that the
            // tab named `fx_detail` fills `#fx_detail_list`.
            this.BindAttach(new Dictionary<string, string>
            {
                ["#goods_list"] = "sales.RawTrade.subOrderAdapter",
                ["#discount_list"] = "sales.RawTrade.discountAdapter",
                ["#sales_trade_list"] = "sales.RawTrade.queryTradeByTid",
                ["#fx_detail_list"] = "sales.RawTrade.getRawTradeOrderExtendByPlaformAndTid"
            });
            // If either the delivery warehouse setting is 0 or the user lacks the
            // `sales_mgr_raw_submit` right, both entry points for deliver-and-consign are hidden.
            if (warehouseId == 0 || !ModelUtils.HasRight("sales_mgr_raw_submit"))
            {
                Q("#mnu_deliver_consign").SetStyleAttr("display", "none");
                Q("#btn_batch").SetStyleAttr("display", "none");
            }
            
            // When this setting is true, the list only gets its query name attached and stays
            // empty until the user searches.
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false))
            {
                Q("#trade_list").Xcall("attach", "sales.RawTrade.query");
            }
            else
            {
                OnClickSearch();
            }
        }
        #region OnUnload 窗口卸载前调用
        /// <summary>
        /// 窗口卸载前调用
        /// </summary>
        protected override void OnUnload()
        {
            // Only the most recent error window is tracked, so only that one is closed here.
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }
        #endregion

        #region 显示/隐藏异常原因文本框
        [ButtonStateChanged("[qp=bad_reason]")]
        void OnShowBgImg(Element e)
        {
            // Turning the bad-reason toggle on forces the `process_status` field to 10, the same
            // value the search applies when a reason is set.
            if (e.BoolValue)
            {
                Q("[qp=process_status]").SetValue(10);
            }
        }
        #endregion
        #region #trade_list行 选中事件
        /// <summary>
        /// 订单列表点击
        /// </summary>
        /// <param name="tr">点击到的行</param>
        [ClickTR("#trade_list>tr:not(.header)")]
        void OnClickTradeList(Element tr)
        {
            // A null `tr` comes from the tab-expand handler. The currently checked row is used
            // instead, and with no checked row nothing is loaded.
            if (tr == null)
            {
                tr = Q("#trade_list > tr:checked");
            }
            if (tr == null)
            {
                return;
            }
            // 买家留言和客服备注的显示,直接读取其值填入旁边的文本框即可
            Q("#buyer_message").SetText(tr.Field("buyer_message").Text);
            Q("#cs_remark").SetText(tr.Field("remark").Text);
            // 切换右下角tabs
            var id = tr.LongRecId();
            var platformId = tr.GetData("platform_id", 0);
            var tid = tr.GetData("tid", string.Empty);
            this.BindTab("#bottom_tabs", OnBindTab, id, platformId, tid);
        }
        #endregion

        #region bottom_tabs 切换底部标签事件
        /// <summary>
        /// 底部标签展开
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            OnClickTradeList(null);
        }

        /// <summary>
        /// 底部标签页绑定
        /// </summary>
        /// <param name="name">标签名</param>
        /// <param name="el">标签对应子元素</param>
        /// <param name="recId">订单内码</param>
        /// <param name="platformId">平台ID</param>
        /// <param name="tid">平台订单号</param>
        void OnBindTab(string name, Element el, long recId, int platformId, string tid)
        {
            // Each case loads its list by `platformId` and `tid`. A tab name not listed here loads
            // nothing.
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales.RawTrade.subOrderAdapter", platformId, tid);
                    break;
                case "discount_list":
                    Q("#discount_list").DbBind("sales.RawTrade.discountAdapter", platformId, tid);
                    break;
                case "sales_trade_list":
                    Q("#sales_trade_list").DbBind("sales.RawTrade.queryTradeByTid", platformId, tid);
                    break;
                case "fx_detail":
                    el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtendByPlaformAndTid", platformId, tid);
                    break;
            }
        }
        #endregion

        #region 搜索订单
        /// <summary>
        /// 点击搜索按钮
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var bad_reason = Q("[qp=bad_reason]").IntegerValue;
            // Any value other than -1 sets `process_status` to 10 before the bar is read, so that
            // status is part of the query sent.
            if (bad_reason != -1)
            {
                Q("[qp=process_status]").SetValue(10);
            }

            var queryParams = this.ToQueryParam(".flat_bar");
            Q("#trade_list").DbPageBind("sales.RawTrade.query", queryParams, null);
        }
        #endregion

        [MouseClick("#btn_search_by_tid")]
        void OnClickSearchByTid()
        {
            // The import is limited by `MaxCharCount` 39 and `MaxRowCount` 3000 as passed to the
            // import dialog.
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入原始单号", ColumnName = "原始单号", MaxCharCount = 39, MaxRowCount = 3000 };
            var ret = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (ret != IDOK)
            {
                return;
            }
            var bad_reason = Q("[qp=bad_reason]").IntegerValue;
            if (bad_reason != -1)
            {
                Q("[qp=process_status]").SetValue(10);
            }

            // With `usePageParam` false the query carries only the imported order numbers, passed
            // as the third argument. With it true, the bar filters narrow those numbers further.
            var queryParams = usePageParam ? this.ToQueryParam(".flat_bar")
                                           : new Dictionary<string, object>();
            Q("#trade_list").DbPageBind("sales.RawTrade.query", queryParams, param.ColumnData);
        }

        #region 递交订单事件
        /// <summary>
        /// 递交订单按钮点击事件
        /// </summary>
        [Click("#btn_deliver"), Command("#mnu_deliver")]
        void OnClickDeliver()
        {
            var selectedIds = Q("#trade_list").SelectedLongRowsId();
            if (selectedIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            IList errorMsgList = (IList)DB.Call("sales.RawTrade.deliverSome", selectedIds);

            // On errors the list is not refreshed and `errorWin` is replaced by the new window. On
            // success the list is reloaded to show the new state.
            if (errorMsgList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "递交原始单错误",
                    Head = new TupleList { { "order_no", "原始单号" }, { "error", "错误信息" } },
                    Rows = errorMsgList
                });
            }
            else
            {
                Q("#trade_list").DbRefresh();
            }
        }
        #endregion

        #region 一键递交并转寄售
        [Command("#mnu_deliver_consign")]
        void OnClickDeliverConsign()
        {
            var selectedIds = Q("#trade_list").SelectedRowsId();
            if (selectedIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            // The `DB.Protect` scope wraps both the server call and the handling of its result.
            using (DB.Protect(true, 180000))
            {
                IList errorMsgList = (IList)DB.Call("sales.RawTrade.deliverConsign", selectedIds);

                if (errorMsgList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "递交原始单错误",
                        Head = new TupleList { { "order_no", "原始单号" }, { "error", "错误信息" } },
                        Rows = errorMsgList
                    });
                }
                else
                {
                    Q("#trade_list").DbRefresh();
                }
            }
        }
        #endregion

        #region 批量操作中心
        [Click("#btn_batch_deliver_consign")]
        void OnClickBatchOperateProcess(Element e)
        {
            string id = e.Attr("id");
            int method = 0;
            // The clicked element's id picks the operation code; any id other than
            // `btn_batch_deliver_consign` alerts and stops.
            switch (id)
            {
                case "btn_batch_deliver_consign":
                    method = 1;
                    break;
                default:
                    Alert("操作类型有误");
                    return;
            }
            var queryParams = this.ToQueryParam(".flat_bar");
            // A batch run needs a `pay_time_from` key in the bar parameters; without one it is
            // refused before any server call.
            if (!queryParams.ContainsKey("pay_time_from"))
            {
                Alert("请指定支付时间条件");
                return;
            }
            //添加标记条件
            Q("[qp=process_status]").SetValue(70);
            queryParams["process_status"] = "70";
            queryParams["trade_status"] = "50,60,70";
            var countDev = DB.Call("sales.RawTrade.getTradeCount", queryParams);
            // The count result is parsed from its string form. A count of 0 ends the action.
            // Otherwise the count is shown for confirmation and sent with the task as
            // `trade_count`.
            long count = long.Parse(countDev.ToString());
            if (count == 0)
            {
                Alert("当前查询条件无可操作订单");
                return;
            }
            if (!Confirm("此次操作预计涉及" + count + "单,确认执行?"))
            {
                return;
            }
            queryParams["trade_count"] = count;
            DB.Call("sales.RawTrade.batchDeliverConsign", queryParams);
            // The server call only starts the task; its outcome is viewed through the batch
            // results window.
            Alert("任务开始执行");
        }

        /// <summary>
        /// 点击批量操作中心选择异步处理结果
        /// </summary>
        [MouseClick("#btn_batch_operate_process")]
        void OnClickProcess()
        {
            DoModal<SysBatchOperateResultWindow, int>(null, 1);
        }
        #endregion

        #region 指定条件查询
        /// <summary>
        /// 销售打印定时计算单量后执行查询
        /// </summary>
        /// <param name="param"></param>
        public override void webExcMethod(Dictionary<string, object> param)
        {
            // Each key whose `[qp=key]` field exists is copied into the bar; keys with no field
            // are skipped. The query then uses `param` as given, not values read back from the
            // bar.
            if (param == null)
            {
                return;
            }
            foreach (var kv in param)
            {
                string key = kv.Key;
                var el = Q($"[qp={key}]");
                if (el == null)
                {
                    continue;
                }
                el.SetValue(kv.Value);
            }
            Q("#trade_list").DbPageBind("sales.RawTrade.query", param, null);
        }
        #endregion
    }
}
