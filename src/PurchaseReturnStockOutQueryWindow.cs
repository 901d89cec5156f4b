/*
 * Manages purchase-return stock-out orders on top of StockOutQueryEditableWindow. OnLoad attaches
 * the detail, position, log and note lists to their adapters, sets srcOrderType, then runs the
 * base load. The overridden BindStockoutQuery, RefreshStockout, RefreshSelectedStockout and
 * OnBindTabImpl supply the purchase-return procedures for the base class's list, row refresh and
 * tab binding. Handlers send selected order ids to server procedures for submit, check, batch
 * creation and printing, and the context menu is gated by the checked row's status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using DB = LorreZo.Model.DB;

namespace LorreZo.Control
{
	[Window(View = "stock/stock_out/purchase_return_stockout_query.html", Title = "采购退货出库管理", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 700, Height = 350, ExStyle = ExStyle.WS_EX_TOPMOST)]
    internal class PurchaseReturnStockOutQueryWindow : StockOutQueryEditableWindow
    {
        /// <summary>
        /// Purchase-return goods property names, loaded once in OnLoad and handed to the detail
        /// list's attach2 call.
        /// </summary>
        private Dictionary<string, string> custHeaders;//自定义表头

    	protected override void OnLoad()
    	{
			custHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_RETURN_GOODS_PROP);
    		Q("#stockout_order_detail_list").Xcall("attach2", "wms.stockout.PurchaseReturn.getOrderDetailAdapter", custHeaders);

    		// The same procedure names are used again by OnBindTabImpl when a tab is filled for a
    		// selected order.
    		this.BindAttach(new Dictionary<string, string>
    		           	{
    		           		{"#stockout_order_detail_position_list", "wms.stockout.Base.orderDetailExecuteAdapter"},
    		           		{"#stockout_order_log_list", "wms.StockLog.getInOutLog"},
							{"#note_list", "setting.CommonNote.queryByOrder"}
    		           	});

			// Assigned before base.OnLoad() so the field already holds 14 while the base load code
			// runs.
			srcOrderType = 14;
            base.OnLoad();
    	}

    	protected override void OnUnload()
    	{
            
        }

        protected override void BindStockoutQuery(Dictionary<string, object> qps)
        {
            Q("#stockout_order_list").DbPageBind("wms.stockout.PurchaseReturn.query", qps);
        }

        protected IList BatchRevert(List<int> stockoutIds)
        {
            return (IList) DB.Call(string.Empty, stockoutIds);
        }

        [Command("#mnu_stockout_submit")]
        void OnStockoutSubmit()
        {
            BatchProcess(stockoutIds => BatchSubmit(stockoutIds), "确定提交出库单吗?", "提交失败原因", false);
        }
        //提交出库单
        protected IList BatchSubmit(List<int> stockoutIds)
        {
            return (IList)DB.Call("wms.stockout.PurchaseReturn.batchSubmit", stockoutIds);
        }


        [Click("#btn_check"), Command("#mnu_stockout_check")]
        void OnClickCheck()
        {
            // Both branches run the same force-capable check and differ only in which BatchCheck
            // slot receives the password from GetForceCheckPwd. With showPositionInput it is the
            // position password; otherwise it is the ordinary force password. The other slot is an
            // empty string.
            if (showPositionInput)
            {
                //审核打开货位强制审核
                BatchProcessWithForce<string>((stockoutIds, forcePwd) => BatchCheck(stockoutIds, string.Empty, forcePwd), GetForceCheckPwd, string.Empty,
                      "审核失败原因", false, "强制审核");
            }
            else
            {
                BatchProcessWithForce<string>((stockoutIds, forcePwd) => BatchCheck(stockoutIds, forcePwd, string.Empty), GetForceCheckPwd, string.Empty,
                      "审核失败原因", false, "强制审核");            
            }
        }

        /// <summary>
        /// Shows one password prompt, the position one when showPositionInput is set. It returns
        /// the typed text, or throws if the dialog is not confirmed, so no value comes back on
        /// cancel.
        /// </summary>
        protected string GetForceCheckPwd(Window owner)
        {
            TextInput pwdInput = new TextInput
            {
                Title = "请输入强制审核密码:",
                Password = true
            };
            TextInput positionPwd = new TextInput
            {
                heighTitle = " 请输入货位强制审核密码 ",
                Title = "请输入货位强制审核密码",
                Password = true
            };
            if (showPositionInput)
            {
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[]{positionPwd}, null) == IDOK)
                {
                    return positionPwd.Value;
                }
            }
            else
            {
                if (DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] {pwdInput}, null) == IDOK)
                {
                    return pwdInput.Value;
                }
            }

            throw new Exception();
        }

        //审核出库单
        protected IList BatchCheck(List<int> stockoutIds, string forcePwd, string forceCheckPositionPwd)
        {
            return (IList)DB.Call("wms.stockout.PurchaseReturn.batchCheck", stockoutIds,
                forcePwd, forceCheckPositionPwd);
        }

        [Click("#btn_force_check"), Command("#mnu_stockout_forcecheck")]
        void OnClickForceCheck()
        {
            TextInput input = new TextInput
            {
                Title = "请输入强制审核的密码:",
                Password = true
            };
            TextInput positionPwd = new TextInput
            {
                heighTitle = " 请输入货位强制审核密码 ",
                Title = "请输入货位强制审核密码",
                Password = true
            };
            // Only one prompt is shown, chosen by showPositionInput. Cancelling it ends the
            // handler without checking anything.
            if (showPositionInput)
            {
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { positionPwd }, null) != IDOK)
                {
                    return;
                }
            }
            else if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] {input}, null) != IDOK)
            {
                return;
            }

            var forceCheckPwd = input.Value;
            var forceCheckPositionPwd = positionPwd.Value;
            // A confirmed prompt with no text in either field sends nothing to the server.
            if (string.IsNullOrEmpty(forceCheckPwd) && string.IsNullOrEmpty(forceCheckPositionPwd))
                return;

            // The passwords are already known here, so plain BatchProcess is used with an empty
            // confirmation text instead of BatchProcessWithForce.
            BatchProcess(stockoutIds => BatchCheck(stockoutIds, forceCheckPwd, forceCheckPositionPwd), string.Empty,
                      "审核失败原因", false);
        }

        protected override void RefreshSelectedStockout(string stockoutListSelector, List<int> ids)
        {
            this.RebindSelected("#stockout_order_list", "wms.stockout.PurchaseReturn.batchQuery", "stockout_id", ids,
                "wms.stockout.PurchaseReturn.query");
        }

        protected override void RefreshStockout(int stockoutId)
        {
            // Fetches one fresh row and rebinds the matching tr by its rec_id attribute; for
            // example, id 1203 targets #stockout_order_list > tr[rec_id=1203].
            var row = DB.Row("wms.stockout.PurchaseReturn.get", stockoutId);

            var tr = Q(string.Format("#stockout_order_list > tr[rec_id={0}]", stockoutId));
            tr.Bind(row, "stockout_id", "wms.stockout.PurchaseReturn.query");
        }

        protected override void OnBindTabImpl(string name, Element el, int stockoutId, int srcOrderId)
        {
            // Fills a tab by its name. The detail and position lists use the stock-out id, the
            // purchase-return info uses the source order id, and the pack-order tab binds nothing.
            // The log and note lists pass 31 with the stock-out id.
            switch (name)
            {
                case "stockout_order_detail":
                    el.Q("#stockout_order_detail_list").DbBind("wms.stockout.PurchaseReturn.getOrderDetailAdapter", stockoutId);
                    break;
                case "stockout_order_detail_position":
                    el.Q("#stockout_order_detail_position_list").DbBind("wms.stockout.Base.orderDetailExecuteAdapter", stockoutId);
                    break;
                case "purchase_return_order_info":
                    el.Bind("purchase.PurchaseReturn.getInfo", srcOrderId);
					break;
				case "stockout_pack_order":
					break;
                case "stockout_order_log":
                    el.Q("#stockout_order_log_list").DbBind("wms.StockLog.getInOutLog", 31, stockoutId);
                    break;
				case "note_list":
					Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 31, stockoutId);
        			break;
            }
        }

        [UpdatePopupUI("#stock_ctx_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // With no checked row the menu items keep their previous states.
            var tr = Q("#stockout_order_list>tr:checked");
            if (tr != null)
            {
                // Status defaults to 0 when the row has no data. Each true condition below
                // disables its items, so submit is enabled only at 48, cancel at 48 or 77, check
                // and force check at 50, push at 52 or 53, edit at 50, 52 or 53, and termination
                // at 55.
                var status = Q("#stockout_order_list>tr:checked").GetData("status", 0).ToInteger();
                e.ForEach(o =>
                    {
                        // 已作废不易提交
                        o.ChangeState(status != 48, ElementState.STATE_DISABLED);
                    }, "#mnu_stockout_submit");
                e.ForEach(o =>
                    {
                        // 作废、已作废、强制作废 易作废
                        o.ChangeState(status != 48 && status != 77, ElementState.STATE_DISABLED);
                    }, "#mnu_stockout_cancel");
                e.ForEach(o =>
                    {
                        // 非待审核状态不易审核
                        o.ChangeState(status != 50, ElementState.STATE_DISABLED);
                    }, "#mnu_stockout_check,#mnu_stockout_forcecheck");
                e.ForEach(o =>
                    {
                        // 非待仓库拣货、仓库拣货中状态易推任务
                        o.ChangeState(status != 52 && status != 53,
                        ElementState.STATE_DISABLED);
                    }, "#mnu_stockout_push");
                e.ForEach(o =>
                    {
                        // 待审核、待仓库拣货和仓库拣货中状态才可编辑
                        o.ChangeState(status != 50 && status != 52 &&
                            status != 53,
                            ElementState.STATE_DISABLED);
                    }, "#mnu_stockout_edit");
                e.ForEach(o =>
                {
                    o.ChangeState(status != 55,
                        ElementState.STATE_DISABLED);
                }, "#mnu_stockout_termination");
            }
        }

        [DblClickTR("#stockout_order_list")]
        private void OnDoubleClickList()
        {
            // Opens the edit window for the checked row and refreshes only that row when it
            // returns IDOK.
            var tr = Q("#stockout_order_list>tr:checked");

            var stockoutId = tr.RecId();

            var pm = new StockoutOrderParams
            {
                StockoutOrderId = stockoutId,
            };

            if (DoModal<StockOutPurchaseReturnWindow, StockoutOrderParams>(null, pm) == IDOK)
            {
                RefreshStockout(stockoutId);
            }
        }

        [Click("#btn_batch_create_stockout")]
        void OnClickBatchCreate()
        {
            // Offers only purchase returns with status 40 and stock-out status 0, with multiple
            // selection allowed.
            PurchaseReturnSelectParams args = new PurchaseReturnSelectParams()
                                              {
                                                  Status    = new int[] { 40 },
                                                  StockOutStatus = new[] {0},
                                                  Multiple  = true
                                              };
            if (DoModal<PurchaseReturnSelectWindow, PurchaseReturnSelectParams>(null, args) == IDOK)
            {
                var purchaseReturnList = args.PurchaseReturnList;
                List<int> returnIds   = new List<int>();

                purchaseReturnList.ForEach(o => returnIds.Add(o.ReturnId));

                // Creates orders for all chosen return ids in one call. A non-empty result holds
                // one failure row per order, shown in an error window keyed by order_id, while a
                // null or empty result reports success.
                IList errMsg = (IList)DB.Call("wms.stockout.PurchaseReturn.batchCreate", returnIds,false);
                if (errMsg != null && errMsg.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this,
                        new ErrorListParams
                        {
                            Title = "批量生成出库单失败原因",
                            Key = "order_id",
                            Head = new TupleList
                                   {
                                       {"order_no", "采购退货单编号"},
                                       {"error", "错误原因"}
                                   },
                            Rows = errMsg
                        });
                }
                else
                {
                    Alert("出库单生成完成");
                }
                // Refreshed in both outcomes, because orders that did not fail were created even
                // when others failed.
                Q("#stockout_order_list").DbRefresh();
            }
        }

        //采购退货打印
        [Click("#btn_print"), MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            var ids = Q("#stockout_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要打印的出库单");
                return;
            }
            // Read once at click time and captured by the provider, so later changes to the sort
            // box do not affect this print run.
            int sortType = Q("#print_otherout_sort_type").IntegerValue;
            // PrintHelper calls this with a template and the order ids, and the template decides
            // the field mask sent to getPrintData.
            Func<PrintTemplate, List<int>, object, IList> provider = (template, orderIds, ext) =>
            {
                var fieldMask = SalesPrintTemplateCache.GetStockoutFieldMask(template);
                return (IList)DB.Call("wms.stockout.PurchaseReturn.getPrintData", orderIds, sortType, fieldMask);
            };
            bool isAddRemark = true;//是否需要添加备注
            // The extra-print button prints without the remark.
            if (btn.Test("#btn_print_more"))
            {
                isAddRemark = false;
            }
            // The print log for all ids is written only when Print reports success.
            if (PrintHelper.Print(this, "采购退货出库单", "purchase_return_stockout", ids, provider, isAddRemark))
            {
                DB.Call("wms.StockLog.addPrintLog", ids, "打印采购退货出库单", 31);
            }
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            DoModal("ExportPurchaseReturnStockOutWindow");
        }


        //依据出库单号信息进行单号筛选
        [MouseClick("#btn_search_by_stockoutNo")]
		void OnClickSearchByTid(Element e)
        {
            // Imports a column of stock-out numbers, each at most 39 characters.
            ExcelColumnImportParams prms = new ExcelColumnImportParams
            {
                Title = "导入出库单号",
                ColumnName = "出库单号",
                MaxCharCount = 39,
            };

            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, prms) == IDOK)
            {
                // The imported numbers are the only query parameter, so the filter bar's values
                // are not applied to this search.
                var parameters = new Dictionary<string, object>
                {
                    { "no_list", prms.ColumnData}
                };
                Q("#stockout_order_list").DbPageBind("wms.stockout.PurchaseReturn.query", parameters);
            }
        }
    }
}
