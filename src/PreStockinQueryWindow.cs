/*
 * Manages the pre-stock-in order list. It turns the search bar into a filter, pages matching
 * orders from wms.stockin.PreStockin.query into #stockin_order_list, and refreshes the bottom tabs
 * (detail, in/out log, notes) for the checked row. OnLoad picks the first query: arguments from
 * the caller (selected ids or a logistics number) take the place of the default search. Row
 * actions follow two patterns. Some open a modal editor and refresh the list when it returns IDOK.
 * Others send the selected ids to a batch server call and list any failures in an ErrorListWindow.
 * keyWordList is loaded once in OnLoad and reused by every search, so typed logistics numbers are
 * trimmed the same way each time.
 */
using CommonUtil;
using Htmlayout;
using System.Collections;
using System.Collections.Generic;
using System;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Window bound to the pre_stockin_query view. Most actions read the checked row of
    /// #stockin_order_list and then either rebind that row or refresh the whole list.
    /// </summary>
    [Window(View = "stock/stock_in/pre_stockin/pre_stockin_query.html", Title = "退货预入库管理", Style = Style.WS_THICKFRAME, Width = 700, Height = 350)]
    class PreStockinQueryWindow : StockInQueryEditableWindow
    {
        /// <summary>
        /// Keywords from the smart_stockin_filter_logistics_keywords setting, split on commas. It
        /// stays null when the setting is empty, and then OnClickSearch sends the logistics number
        /// unchanged.
        /// </summary>
        private string[] keyWordList;

        /// <summary>
        /// Used only by printing: the detail rows of every checked order are bound here and handed
        /// to the parent print routine.
        /// </summary>
        [Bind("#more_stockin_order_detail_list")]
        Element goodsDetailList;
        public PreStockinQueryWindow()
        {

        }

        /// <summary>
        /// The keyword list is loaded before the first search because OnClickSearch reads
        /// keyWordList. The local picture setting is applied last, after the list has been bound.
        /// </summary>
        protected override void OnLoad()
        {
            // The custom property section stays hidden, and its names unloaded, unless this
            // setting is on. The default is false.
            if (DB.Cfg.Get("custom_attr_pre_stockin_open", false))
            {
                Q("#pre_stocin_prop").SetStyleAttr("display", "block");
                ControlUtils.LoadCustomPropName(this, CustomAttrType.PRE_STOCKIN_PROP, "prop", "#prop");
            }
            // Focus is deferred by 10 ms instead of being set directly, so it is applied to the
            // order-number field after OnLoad has run.
            Window.SetTimeout(() => { Q("[qp='stockin_no']").SetState(ElementState.STATE_FOCUS); }, 10);
            // Pairs each bottom-tab list with its query method. These are the same methods
            // OnBindTab later calls with the checked order id.
            this.BindAttach(new Dictionary<string, string>()
            {
                {"#stockin_order_detail_list","wms.stockin.Base.getDetail" },
                {"#stockin_order_log_list","wms.StockLog.getInOutLog" },
                { "#note_list", "setting.CommonNote.queryByOrder"}
            });
            ControlUtils.LoadStdWave(this, "sf");

            //获取配置的关键字
            string keyword = DB.Cfg.Get("smart_stockin_filter_logistics_keywords");
            // Split keeps surrounding spaces: a setting of "A, B" gives "A" and " B".
            if (!string.IsNullOrEmpty(keyword))
            {
                keyWordList = keyword.Split(',');
            }

            // searchFromWeb returns true only when it has already bound the list from the
            // arguments. The default search then runs only if it returned false, so the list is
            // not bound twice.
            if (!searchFromWeb())
            {
                OnClickSearch();// 默认后直接搜索
            }

            LoadLocalConfiguration();
        }

        /// <summary>
        /// Reads args as a dictionary. An int[] under selectData filters by stockin_id. Otherwise a
        /// logistics_no entry is copied into the search field and used as the filter. It returns
        /// false when args is null, is not a dictionary, or has neither key. This path does not
        /// trim the value with keyWordList.
        /// </summary>
        public bool searchFromWeb()
        {
            if (args != null && args is Dictionary<string, object>)
            {
                Dictionary<string, object> map = (Dictionary<string, object>)args;
                if (map != null && map.ContainsKey("selectData"))
                {
                    object selectData = map["selectData"];
                    // Only an int[] is accepted. A selectData of any other type falls through to
                    // the logistics_no check instead of returning.
                    if (selectData != null && selectData is int[])
                    {
                        Dictionary<string, object> filter = new Dictionary<string, object>();
                        filter.Add("stockin_id", selectData);
                        Q("#stockin_order_list").DbPageBind("wms.stockin.PreStockin.query", filter);
                        return true;
                    }
                }
                if (map != null && map.ContainsKey("logistics_no"))
                {
                    object logistics_no = map["logistics_no"];
                    Dictionary<string, object> filter = new Dictionary<string, object>();
                    filter.Add("logistics_no", logistics_no);
                    // The search field gets the value as well, so a later click on the search
                    // button repeats the same filter.
                    Q("[qp='logistics_no']").SetValue(logistics_no);
                    Q("#stockin_order_list").DbPageBind("wms.stockin.PreStockin.query", filter);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 标签延迟加载
        /// </summary>
        /// <param name="e"></param>
        [GotFocus("widget[delay_fill]")]
        private void OnLoadGoodsProp(Element e)
        {
            // Fills a delay_fill widget the first time it gets focus, rather than at load. Its src
            // attribute is passed as an integer.
            e.FillDelay(CustomAttrType.PRE_STOCKIN_PROP, e.AttrInt("src"));
        }

        /// <summary>
        /// 搜索
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects every [qp] input inside .flat_bar into a name-to-value map.
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            // The typed logistics number is rewritten with the configured keywords only when both
            // the field and the keyword list exist.
            if (queryParams.ContainsKey("logistics_no") && keyWordList != null)
            {
                string logisticsNo = queryParams["logistics_no"].ToString();
                queryParams["logistics_no"] = RefundUtils.subStrByKey(logisticsNo, keyWordList);
            }
            Q("#stockin_order_list").DbPageBind("wms.stockin.PreStockin.query", queryParams);
            // Clears the note badge and re-attaches the note list, because the new result set has
            // no checked row yet.
            Q("#note_count").SetValue("");
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        /// <summary>
        /// 按物流单搜
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#btn_search_by_logistics")]
        void OnClickSearchByLogistics(Element e)
        {
            // Allows up to 3000 imported numbers, while the selection window allows 500.
            ExcelColumnImportParams param = new ExcelColumnImportParams
            {
                Title = "导入物流单号",
                ColumnName = "物流单号",
                MaxRowCount = 3000
            };

            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // The filter is empty, so only the imported column narrows this search and the
                // search bar values are ignored.
                Dictionary<string, object> filter = new Dictionary<string, object>();
                Q("#stockin_order_list").DbPageBind("wms.stockin.PreStockin.query", filter, param.ColumnData);

            }
        }

        /// <summary>
        /// 点选 入库单
        /// </summary>
        [ClickTR("#stockin_order_list")]
        private void OnClickStockOrderList()
        {
            // With no checked row, only the note badge is cleared and the tabs keep whatever they
            // last showed.
            Element el = Q("#stockin_order_list>tr:checked");
            if (el == null)
            {
                Q("#note_count").SetValue("");
                return;
            }
            // GetData returns the given default of 0 when a row lacks the column, so a missing
            // src_order_id reads as 0.
            int stockinId = el.RecId();
            int noteCount = el.GetData("note_count", 0);
            int refundId = el.GetData("src_order_id", 0);
            int flagId = el.GetData("flag_id", 0);

            Q("#stockin_flag").SetValue(flagId);
            // A count of 0 shows an empty badge instead of "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : "");
            // BindTab calls OnBindTab for the tab being shown, passing it the order id and the
            // refund id.
            this.BindTab("#bottom_tabs", OnBindTab, stockinId, refundId);
        }

        /// <summary>
        /// 本地配置
        /// </summary>
        private void LoadLocalConfiguration()
        {
            // Reads the local config (LDB), not the shared DB config. Goods pictures are hidden by
            // a body nopic attribute unless this setting is on; the default is false.
            if (!LDB.Cfg.Get("refundstockin_goodspic_show", false))
            {
                Q("body").SetAttr("nopic", true);
            }

        }

        /// <summary>
        /// 切换下放Tab
        /// </summary>/
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Expanding another tab reruns the row-click logic, so that tab is bound to the
            // current checked row.
            OnClickStockOrderList();
        }

        /// <summary>
        /// 入库单-绑定对应的tab内容
        /// </summary>
        /// <param name="name"></param>
        /// <param name="el"></param>
        /// <param name="stockinId"></param>
        /// <param name="refundId"></param>
        private void OnBindTab(string name, Element el, int stockinId, int refundId)
        {
            // The tab name chooses the list to bind. A name not listed here binds nothing.
            switch (name)
            {
                case "stockin_order_detail":
                    // The detail list is looked up inside the tab element el. The log and note
                    // lists are looked up from the window root.
                    el.Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetail", stockinId);
                    break;
                case "stockin_order_log":
                    Q("#stockin_order_log_list").DbBind("wms.StockLog.getInOutLog", 30, stockinId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 30, stockinId);
                    break;
            }
        }

        /// <summary>
        /// 双击编辑入库单
        /// </summary>
        [DblClickTR("#stockin_order_list")]
        private void OnDoubleClickList()
        {
            // The double-clicked row is the checked one. After the editor returns IDOK, only that
            // row and the detail list are reloaded, not the whole list.
            Element el = Q("#stockin_order_list>tr:checked");
            int stockinId = el.RecId();
            StockinOrderParams param = new StockinOrderParams
            {
                StockinOrderId = stockinId
            };
            if (DoModal<StockinPreOrderWindow, StockinOrderParams>(null, param) == IDOK)
            {
                RefreshStockinOrder(stockinId);
            }
        }

        [Command("#mnu_stockin_copy")]
        private void OnClickCopy()
        {
            Element el = Q("#stockin_order_list>tr:checked");
            if (el == null)
            {
                Alert("请选择入库单");
                return;
            }
            // The copy window gets the source order id. The list is refreshed whatever the copy
            // dialog returns.
            int stockinId = el.RecId();
            StockinOrderParams param = new StockinOrderParams
            {
                StockinOrderId = stockinId
            };
            DoModal<StockinPreOrderCopyWindow, StockinOrderParams>(null, param);
            this.Q("#stockin_order_list").DbRefresh();
        }

        /// <summary>
        /// 批量反审
        /// </summary>
        [Command("#mnu_stockin_revert")]
        private void OnClickRevert()
        {
            // Acts on every selected row, not just the checked one.
            var ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择入库单");
                return;
            }
            if (!Confirm("该预入库单确定撤销入库?"))
            {
                return;
            }
            // The server returns the rows that failed, each with order_no and error. A null or
            // empty result counts as full success.
            IList errors = (IList)DB.Call("wms.stockin.PreStockin.batchRevert", ids);

            if (errors != null && errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "撤销入库错误列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "入库单编号" }, { "error", "错误原因" } },
                    Rows = errors
                });
            }
            else
            {
                Alert("撤销入库成功");
            }
        }

        [Click("#btn_check")]
        [Command("#mnu_stockin_check")]
        private void OnClickCheck()
        {
            // The base BatchProcessCheck takes the server method, the confirm text and the title
            // of the failure list.
            BatchProcessCheck("wms.stockin.PreStockin.batchCheck", "确定审核入库单嘛?", "预入库单审核失败列表");
        }

        /// <summary>
        /// 追加备注
        /// </summary>
        [Command("#mnu_add_remark")]
        private void OnClickAddRemark()
        {
            var ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择退换单");
                return;
            }
            TextInput inputControl = new TextInput { Title = "请输入追加备注:" };

            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputControl }) != IDOK)
            {
                return;
            }

            // The remark is trimmed first, so a remark of spaces only counts as empty and nothing
            // is saved.
            string remark = inputControl.Value.Trim();
            if (string.IsNullOrEmpty(remark))
            {
                return;
            }

            // Only the edited ids are re-queried afterwards, so the rest of the page and its
            // selection stay as they are.
            DB.Exec("wms.stockin.PreStockin.addRemark", ids, remark);

            RefreshSelectedStockinOrder(ids);
        }

        [Command("#mnu_stockin_cancel")]
        private void OnClickStockinCancel()
        {
            // The base BatchProcess takes the same triple as BatchProcessCheck: server method,
            // confirm text, failure list title.
            BatchProcess("wms.stockin.PreStockin.batchCancel", "确定要取消入库单吗?", "入库单取消错误列表");
        }

        [Click("#btn_edit")]
        [Command("#mnu_stockin_edit")]
        private void OnClickStockinEdit()
        {
            BatchProcess("wms.stockin.PreStockin.returnEdit", "确定要返回编辑入库单吗?", "入库单返回编辑错误列表");
        }

        /// <summary>
        /// Enables context-menu items from the checked row's status. Cancel and submit are enabled
        /// only at 20, edit and check only at 30, and the refund, split, copy and revert items only
        /// at 80. Example: at status 30 only edit and check stay enabled among these items. With no
        /// checked row the items keep their previous states.
        /// </summary>
        [UpdatePopupUI("#stock_ctx_menu")]
        private void OnInitPopupMenu(Element e)
        {
            Element cur = Q("#stockin_order_list>tr:checked");

            if (cur != null)
            {
                // GetData with a default of 0 gives 0 when status is missing, and 0 disables every
                // listed item.
                int curStatus = Q("#stockin_order_list>tr:checked").GetData("status", 0).ToInteger();
                e.ForEach(o => o.ChangeState(curStatus != 20, ElementState.STATE_DISABLED), "#mnu_stockin_cancel,#mnu_stockin_submit");
                e.ForEach(o => o.ChangeState(curStatus != 30, ElementState.STATE_DISABLED), "#mnu_stockin_edit,#mnu_stockin_check");
                e.ForEach(o => o.ChangeState(curStatus != 80, ElementState.STATE_DISABLED), "#mnu_new_refund,#mnu_stockin_split,#mnu_quick_new_refund,#mnu_stockin_copy,#mnu_stockin_revert");
            }
        }

        [Command("#mnu_stockin_submit")]
        private void OnStockinSubmit()
        {
            // An empty confirm text is passed for submit.
            BatchProcess("wms.stockin.PreStockin.submit", "", "提交错误列表");
        }

        /// <summary>
        /// 刷新入库单
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="force"></param>
        public override void RefreshSelectedStockinOrder(List<int> ids, bool force = true)
        {
            // Re-queries the given ids with batchQuery keyed by stockin_id and rebinds those rows.
            // force defaults to true.
            this.RebindSelected("#stockin_order_list", "wms.stockin.PreStockin.batchQuery", "stockin_id", ids, "wms.stockin.PreStockin.query", force);
        }

        /// <summary>
        /// Reloads a single order: it fetches the row with getExt, rebinds the tr whose rec_id
        /// matches, and reloads the detail list for the same id.
        /// </summary>
        private void RefreshStockinOrder(int stockinId)
        {
            Row row = DB.Row("wms.stockin.PreStockin.getExt", stockinId);
            Element el = Q(string.Format("#stockin_order_list > tr[rec_id={0}]", stockinId));
            el.Bind(row, "stockin_id", "wms.stockin.PreStockin.query");
            Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetail", stockinId);
        }

        [Command("#mnu_stockin_split")]
        private void OnStockinSplit()
        {
            Element cur = Q("#stockin_order_list>tr:checked");
            if (cur == null)
            {
                Alert("请选择要拆分的入库单");
                return;
            }

            // The goods count is read as a decimal. Values of 1.00 or less are refused before the
            // split window opens.
            decimal goodsCount = cur.GetData("goods_count", 0.00m);

            if (goodsCount <= 1.00m)
            {
                Alert("入库单的货品数量小于2,不可拆分");
                return;
            }

            int stockinId = cur.GetData("stockin_id", 0);
            string stockinNo = cur.GetData("stockin_no", string.Empty);
            // The number and version read from the row go to the split window unchanged.
            int versionId = cur.GetData("version_id", 0);
            StockinSplitParams param = new StockinSplitParams
            {
                stockinId = stockinId,
                stockinNo = stockinNo,
                versionId = versionId
            };

            // The list is refreshed only when the split window returns IDOK.
            if (DoModal<StockinSplitWindow, StockinSplitParams>(null, param) == IDOK) Q("#stockin_order_list").DbRefresh();
        }

        /// <summary>
        /// 转其它入库单
        /// </summary>
        [Command("#mnu_stockin_to_other_in")]
        private void OnToOtherInOrder()
        {
            var ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要转入的预入库单");
                return;
            }
            // The first call passes false. If any failure carries error_code "501", the user is
            // asked to confirm and all ids are sent again with true. Example: three failures, one
            // of them 501, lead to the confirm; if accepted, only the failures of the retry are
            // listed.
            List<object> error = (List<object>)DB.Call("wms.stockin.PreStockin.transferToStockInOtherOrder", ids, false);

            if (error.Count > 0)
            {
                bool tip = false;
                // Each failure is read as a dictionary, and the loop stops at the first "501".
                foreach (IDictionary<string, object> dic in error)
                {
                    if (dic["error_code"] != null && dic["error_code"].ToString().Equals("501"))
                    {
                        tip = true;
                        break;
                    }
                }
                if (tip)
                {
                    if (!Confirm("单据存在退货人姓名、网名、手机号，确定要转为其它入库？"))
                    {
                        // Declining leaves the method before the list refresh at the end.
                        return;
                    }
                    error = (List<object>)DB.Call("wms.stockin.PreStockin.transferToStockInOtherOrder", ids, true);

                    if (error.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "错误列表",
                            Key = "order_id",
                            Head = new TupleList { { "order_no", "入库单号" }, { "error", "错误原因" } },
                            Rows = error
                        });
                    }
                }
                else
                {
                    // Without a "501", the first call's failures are listed as they are and
                    // nothing is retried.
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "错误列表",
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "入库单号" }, { "error", "错误原因" } },
                        Rows = error
                    });
                }
            }
            // Runs after success and after failures alike. It is skipped only when the 501 confirm
            // is declined.
            Q("#stockin_order_list").DbRefresh();
        }

        /// <summary>
        /// 新建退换单
        /// </summary>
        [Command("#mnu_new_refund")]
        [Click("#btn_new_refund")]
        void AddNewRefundOrder()
        {
            // The same three guards appear in QuickNewRefundOrder and OnCommandAttachRefund: a row
            // must be checked, src_order_id must be 0 (no refund linked yet), and status must be
            // at least 80.
            Element cur = Q("#stockin_order_list > tr:checked");
            if (cur == null)
            {
                Alert("请选择入库单");
                return;
            }
            int refundId = cur.GetData("src_order_id", 0);
            if (refundId != 0)
            {
                Alert("已关联退换单");
                return;
            }
            int status = cur.GetData("status", 0);
            if(status < 80)
            {
                Alert("预入库单不是已完成状态");
                return;
            }

            // The value passed as PreStockinNo is taken from the row's stockin_no field.
            string logisticsNo = cur.Field("stockin_no").Value.ToString();
            int warehouseId = cur.GetData("warehouse_id", 0);
            int preStockInId = cur.RecId();
            RefundParams param = new RefundParams
            {
                Type = 2,
                PreStockinNo = logisticsNo,
                PreStockinID = preStockInId,
                PreWarehouseID = warehouseId
            };
            if (DoModal<RefundWindow, RefundParams>(null, param) != IDOK) return;

            //刷新
            Q("#stockin_order_list").DbRefresh();
        }

        [Command("#mnu_quick_new_refund")]
        void QuickNewRefundOrder()
        {
            Element cur = Q("#stockin_order_list > tr:checked");
            if (cur == null)
            {
                Alert("请选择入库单");
                return;
            }
            int refundId = cur.GetData("src_order_id", 0);
            if (refundId != 0)
            {
                Alert("已关联退换单");
                return;
            }
            int status = cur.GetData("status", 0);
            if (status < 80)
            {
                Alert("预入库单不是已完成状态");
                return;
            }

            int preStockInId = cur.RecId();
            int warehouseId = cur.GetData("warehouse_id", 0);

            // Unlike AddNewRefundOrder, this passes no PreStockinNo. QuickRefundOrderWindow only
            // needs the pre-stock-in id and the warehouse.
            RefundParams param = new RefundParams
            {
                Type = 2,
                PreStockinID = preStockInId,
                PreWarehouseID = warehouseId
            };
            if (DoModal<QuickRefundOrderWindow, RefundParams>(null, param) != IDOK) return;

            //刷新
            Q("#stockin_order_list").DbRefresh();
        }

        [Click("#btn_new")]
        void OnClickAdd()
        {
            // Empty params give the editor no StockinOrderId, so it starts a new order.
            StockinOrderParams param = new StockinOrderParams();

            if (DoModal<StockinPreOrderWindow, StockinOrderParams>(null, param) != IDOK) return;

            Q("#stockin_order_list").DbRefresh();

        }

        #region 出入库单打印-共同父类
        /// <summary>
        /// 约定打印的模板只需要如下信息：
        /// 是否出入库单、高度宽度，商家名称+编号，印花图片图片地址，货品编号，条码，数量，规格名称(原价，现价)，单号(用于转为条码)
        /// </summary>
        [Click("#btn_print")]
        void OnClickPrintTradeAll()
        {
            // Collects the ids of the checked non-header rows. A row whose status text is the
            // editing label is skipped with an alert each time: the return only leaves the lambda
            // for that row.
            List<int> printIds = new List<int>();
            ForEach(element =>
            {
                int id = element.RecId();
                if (element.Field("status").StringValue == "编辑中")
                {
                    Alert("您选中的单据中包含编辑中的数据，将不对其数据打印！");
                    return;
                }
                printIds.Add(id);
            }, "#stockin_order_list >tr:checked:not(.header)");
            // Binds the detail rows of every collected order. If nothing is bound, for example
            // when every checked order was still being edited, printing stops.
            goodsDetailList.DbBind("wms.stockin.Base.getMoreDetail", printIds);

            if (goodsDetailList.RowCount() < 1)
            {
                Alert("尚未有待打印的数据！");
                return;
            }
            // "num" is the column name handed to the parent print routine.
            OnParentClickPrintTradeAll(goodsDetailList, "num");
        }

        /// <summary>
        /// Maps one detail row to the print template fields. A non-empty barcode argument replaces
        /// the row's own barcode. expect_num is printed as refund_num and num as stock_in num. The
        /// result is always a one-item list.
        /// </summary>
        public override IList getPrintData(Element tempChild, string barcode)
        {
            List<Dictionary<string, object>> newDbPrintList = new List<Dictionary<string, object>>();
            Dictionary<string, object> item = new Dictionary<string, object>();
            item.Add("img_url", tempChild.Field("img_url").StringValue);
            if (string.IsNullOrEmpty(barcode))
            {
                item.Add("barcode", tempChild.Field("barcode").StringValue);
            }
            else
            {
                item.Add("barcode", barcode);
            }
            item.Add("spec_no", tempChild.Field("spec_no").StringValue);
            item.Add("warehouse_name", tempChild.Field("warehouse_name").StringValue);
            item.Add("spec_name", tempChild.Field("spec_name").StringValue);
            item.Add("spec_code", tempChild.Field("spec_code").StringValue);
            // The row's expect_num field is printed as refund_num.
            item.Add("refund_num", tempChild.Field("expect_num").StringValue);
            // The row's num field is printed as stockin_num.
            item.Add("stockin_num", tempChild.Field("num").StringValue);
            item.Add("defect", tempChild.Field("defect").StringValue);
            item.Add("position_no", tempChild.Field("position_no").StringValue);
            item.Add("remark", tempChild.Field("remark").StringValue);
            item.Add("prop1", tempChild.Field("prop1").StringValue);
            item.Add("prop2", tempChild.Field("prop2").StringValue);
            item.Add("prop3", tempChild.Field("prop3").StringValue);
            item.Add("goods_name", tempChild.Field("goods_name").StringValue);
            item.Add("short_name", tempChild.Field("short_name").StringValue);
            item.Add("goods_no", tempChild.Field("goods_no").StringValue);
            item.Add("stock_num", tempChild.Field("stock_num").StringValue);
            newDbPrintList.Add(item);
            return newDbPrintList;
        }
        #endregion

        #region 按钮事件
        /// <summary>
        /// 导出退换货入库
        /// </summary>
        [Click("#btn_export")]
        private void OnClickExport()
        {
            // Opens the export window by its name.
            this.DoModal("ExportPreStockInWindow");
        }
        #endregion

        #region 右键菜单事件
        /// <summary>
        /// 关联退换单
        /// </summary>
        [Command("#mnu_attach_refund")]
        private void OnCommandAttachRefund()
        {
            Element ele = Q("#stockin_order_list > tr:checked");
            if (ele == null)
            {
                Alert("请选择入库单");
                return;
            }
            int refundId = ele.GetData("src_order_id", 0);
            if (refundId != 0)
            {
                Alert("已关联退换单");
                return;
            }

            int status = ele.GetData("status", 0);
            if (status < 80)
            {
                Alert("预入库单不是已完成状态");
                return;
            }

            // The refund picker is limited to refunds with status 20, 30 or 80, stock-in status 1
            // or 2 and type 2 or 3. It is pre-filled with this order's id and logistics number.
            TradeRefundSelectParams selectParams = new TradeRefundSelectParams
            {
                Status = new int[] { 20, 30, 80 },
                StockinStatus = new int[] { 1, 2 },
                Type = new int[] { 2, 3 },
                NotAllowWms = true,
            };
            int preStockInId = ele.RecId();
            selectParams.PreStockinId = preStockInId;
            selectParams.LogisticsNo = ele.Field("logistics_no").StringValue;
            if (DoModal<TradeRefundSelectWindow, TradeRefundSelectParams>(null, selectParams) != IDOK) return;

            // The picker writes the chosen refund's id, version and number back into selectParams,
            // and they are read only after IDOK.
            int selectedRefundId = selectParams.RefundId;
            int versionId = selectParams.VersionId;
            string refundNo = selectParams.RefundNo;
            try
            {
                // The plain attach passes false. A refusal arrives as an exception, and its
                // message becomes the single row of the error list.
                DB.Call("aftersales.refund.Refund.attachPreStockin", selectedRefundId, preStockInId, versionId, false);
            }
            catch (Exception ex)
            {
                // Each retry button is added only if the user has that right. With neither right,
                // the list shows the error and no buttons.
                TupleList buttons = new TupleList();
                if (ModelUtils.HasRight("sales_refund_force_attach_pre", true))
                {
                    buttons.Add("btn_force_attach_pre_stockin", "强制关联");
                }
                if (ModelUtils.HasRight("sales_refund_split_attach_pre", true))
                {
                    buttons.Add("btn_split_attach_pre_stockin", "拆分关联");
                }
                List<Dictionary<string, object>> dataSource = new List<Dictionary<string, object>>();
                dataSource.Add(new Dictionary<string, object>() { { "no", refundNo }, { "error", ex.Message } });
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "关联失败",
                    Buttons = buttons,
                    Head = new TupleList { { "no", "退换单" }, { "error", "错误原因" } },
                    Click = delegate (Window self, string btn) {
                        // The closure keeps the refund id, pre-stock-in id and version, so a
                        // button click retries the same pair.
                        ErrorListHandle(self, btn, selectedRefundId, preStockInId, versionId);
                    },
                    Rows = dataSource
                });
                // Returning here skips the success alert and the list refresh.
                return;
            }
            Alert("关联退换单成功");
            //刷新
            Q("#stockin_order_list").DbRefresh();
        }

        /// <summary>
        /// Handles the error list buttons: force retries the attach with mode 1 and split retries
        /// it with mode 2. Each needs at least one row selected in #error_list and hides the list
        /// afterwards. Other button ids are ignored, and the order list is not refreshed here.
        /// </summary>
        private void ErrorListHandle(Window self, string btnId, int refundId, int preStockinId, int versionId)
        {
            if (btnId == "btn_force_attach_pre_stockin")
            {
                List<int> ids = self.Q("#error_list").SelectedRowsId(true);
                if (ids.Count == 0)
                {
                    self.Alert("选择订单");
                    return;
                }
                DB.Call("aftersales.refund.Refund.attachPreStockin", refundId, preStockinId, versionId, 1);
                HideErrorList();
            }
            else if (btnId == "btn_split_attach_pre_stockin")
            {
                List<int> ids = self.Q("#error_list").SelectedRowsId(true);
                if (ids.Count == 0)
                {
                    self.Alert("选择订单");
                    return;
                }
                DB.Call("aftersales.refund.Refund.attachPreStockin", refundId, preStockinId, versionId, 2);
                HideErrorList();
            }
        }

        #endregion
    }
}
