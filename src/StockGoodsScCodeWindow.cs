/*
 * Manages product unique codes: a paged code list, a list of recent print batches, a log tab for
 * the selected code, and printing. Printing starts in a button handler that picks the code ids,
 * then goes through OnPrint, which asks for print settings, and into ScCodePrint, which previews
 * or prints and reports whether printing finished. The codes are marked printed and both lists
 * refreshed only when ScCodePrint returns true. The errorWin field holds an error list window
 * opened by ScCodePrint and is closed in OnUnload. Menu commands clear the print status, clear the
 * print batches or delete batches for the selected rows, each after a confirmation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "唯一码管理",
        View = "stock/sc/stock_goods_sc_code.html",
        Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 700, Height = 350)]
    internal class StockGoodsScCodeWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set only when batch marking returns error rows; kept so that window can be closed
        /// together with this one.
        /// </summary>
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string> {
                 { "#stock_goods_sc_code_log_list", "wms.sc.StockGoodsScCode.getLog" },
                { "#batch_list", "wms.sc.StockGoodsScCode.recentScCodePrintBatch" },
            });
            // Loads both lists once when the window opens.
            this.OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(1);
                this.errorWin = null;
            }
        }


        #region 仓库唯一码管理
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam();
            this.Q("#stock_goods_sc_code_list").DbPageBind("wms.sc.StockGoodsScCode.query", param);
            // The batch list is filtered only by the selected warehouse id, not by the other query
            // fields.
            this.Q("#batch_list").DbBind("wms.sc.StockGoodsScCode.recentScCodePrintBatch", this.Q("#warehouse_list").IntegerValue);
       
        }

        [ClickTR("#stock_goods_sc_code_list>tr")]
        private void OnClickStockGoodsScCodeNoList()
        {
            // Uses the checked row; when nothing is checked, the tabs are left unchanged.
            var row = this.Q("#stock_goods_sc_code_list>tr:checked");
            if (row == null)
            {
                return;
            }
            var recId = row.RecId();
            this.BindTab("#bottom_tabs", this.OnBindTab, recId);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Binding again when a tab is expanded lets the newly opened tab load data for the row
            // that is already checked.
            this.OnClickStockGoodsScCodeNoList();
        }

        /// <summary>
        /// 绑定 #bottom_tabs 的 tab页的数据源
        /// </summary>
        private void OnBindTab(string name, Element el, int recId)
        {
            // Only the log tab has a data source; any other tab name falls through and binds
            // nothing.
            switch (name)
            {
                case "stock_goods_sc_code_log":
                    el.Q("#stock_goods_sc_code_log_list").DbBind("wms.sc.StockGoodsScCode.getLog", recId);
                    break;
                default: break;
            }
        }

        /// <summary>
        /// 生成一个打印批次号，打印订单(<paramref name="btn"/>若是 #btn_print_more, 则 slient=false )
        /// </summary>
        [Click("#btn_print"), MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            var orderIdList = this.Q("#stock_goods_sc_code_list").SelectedRowsId(false);
            // A null or empty selection, and a selection of more than 50 codes, are both refused
            // before any printing starts.
            if (orderIdList == null || orderIdList.Count == 0)
            {
                this.ShowErrMsg("请选择要打印的唯一码", false);
                return;
            }

            if (orderIdList.Count > 50)
            {
                this.ShowErrMsg("一次打印的唯一码数量不能超过50个!", false);
                return;
            }

            var table = this.Q("#stock_goods_sc_code_list");
            IList batchNoList = new ArrayList();
            // Collects the distinct batch numbers of the checked, visible rows; mixed batches are
            // refused, so one print job never spans two batches.
            table.ForEach(element =>
            {
                var batchNo = element.Field("batch_no").Value.ToString();
                if (!batchNoList.Contains(batchNo))
                {
                    batchNoList.Add(batchNo);
                }
            }, ":root > tr:checked:not([hidden])");

            if (batchNoList.Count > 1)
            {
                this.ShowErrMsg("所选唯一码打印批次不一致!", false);
                return;
            }
            var slient = true;
            // Only the more button passes false for slient to the settings lookup; the plain print
            // button passes true.
            if (btn.Test("#btn_print_more"))
            {
                slient = false;
            }
            this.OnPrint(orderIdList, slient);
        }

        /// <summary>
        /// 生成一个打印批次号，打印所有未入库,未打印的订单(<paramref name="btn"/>若是 #btn_print_more, 则 slient=false )
        /// </summary>
        [Click("#btn_print_un_stockin")]
        private void OnClickPrintUnStockin(Element btn)
        {
            if (!this.Confirm("确定要打印所有未入库唯一码吗？"))
            {
                return;
            }
            // No selection and no 50-code limit apply here; every id the query returns is printed
            // in one job.
            IList ids = (IList)DB.Call("wms.sc.StockGoodsScCode.getUnStockinScCodeIdList");
            if (ids == null || ids.Count <= 0)
            {
                this.Alert("不存在‘未入库+未打印’的唯一码，无需打印", false);
                return;
            }
            // Cast<int> requires every element to be a boxed int; otherwise it throws
            // InvalidCastException.
            List<int> orderIdList = ids.Cast<int>().ToList();
            var slient = true;
            if (btn.Test("#btn_print_more"))
            {
                slient = false;
            }
            this.OnPrint(orderIdList, slient);
        }

        [Click("#btn_refresh_sc_code")]
        private void OnClickRefreshScCode(Element btn)
        {
            var warehouseId = this.Q("[qp='warehouse_id']").IntegerValue;
            // A warehouse id of 0 means none is chosen; the refresh call needs a specific
            // warehouse.
            if(warehouseId == 0)
            {
                this.Alert("请选择仓库",false);
                return;
            }
            DB.Call("wms.sc.StockGoodsScCode.refreshScCode", warehouseId);
            this.Alert("刷新成功！", false);
            this.Q("#stock_goods_sc_code_list").DbRefresh();

        }

        private void OnPrint(List<int> scCodeIds, bool slient = true)
        {
            // The sort type is read once here and captured by the data getter, so the order used
            // is the one selected when printing starts.
            var sortType = this.Q("#print_sort_type").IntegerValue;


            //取打印数据的函数
            Func<PrintTemplate, List<int>, object, IList> getPrintData = (template, orderIds, ext) => {
                // ext is the two-item list built in ScCodePrint, a fixed true flag and the
                // blank-page setting, passed as the third and fourth query arguments.
                return (IList)DB.Call("wms.sc.StockGoodsScCode.getPrintData", orderIds, sortType,((IList)ext)[0], ((IList)ext)[1]);
            };

            //打印参数
            var pars = CommonPrintSettingWindow.Get(this, "goods_sc_code", slient, isScCodePrint: true);
            // A null result means the settings dialog was cancelled, so nothing is printed or
            // marked.
            if (pars == null) { return; } //取消

            // Codes are marked printed only when ScCodePrint returns true, which happens only
            // after the print branch has sent every page. A preview closed without confirming, an
            // error list or any other action leaves them unmarked.
            if (this.ScCodePrint(this, "唯一码", scCodeIds, getPrintData, pars))
            {
                DB.Call("wms.sc.StockGoodsScCode.markPrinted", scCodeIds);
                this.Q("#stock_goods_sc_code_list").DbRefresh();
                this.Q("#batch_list").DbRefresh();
            }
        }

        /// <summary>
        /// 打印商品唯一码
        /// </summary>
        public bool ScCodePrint(Window owner, string jobName
            , List<int> orderIdList, Func<PrintTemplate, List<int>, object, IList> printDataGetter, PrintOrderCfg pars)
        {
            // Only local templates are supported; any other template type raises an AlertException
            // that carries the type name.
            if (pars.TemplateType != PrintTemplateType.LOCAL)
                throw new AlertException("该文档不支持" + BatchPrintUtils.GetNameFromType(pars.TemplateType) + "打印");

            // Wraps the caller's row getter so that preview and printing both receive PrintData
            // objects built from the same rows.
            Func<PrintTemplate, List<int>, object, List<PrintData>> getPrintData = (template, orderIds, ext) =>
            {
                return PrintHelper.ListMapToPrintData(printDataGetter(template, orderIds,ext));
            };
           
            // 是否新添加空白页
            bool addBlankPage = LDB.Cfg.Get("add_blank_page_when_print_sc_code_by_provider", false);
            IList ext = new ArrayList();
            ext.Add(true);
            ext.Add(addBlankPage);

            
            switch (pars.Action)
            {
                case "preview": //预览
                    // A preview dialog result of 1 continues into the print branch with the same
                    // ids; any other result breaks out and returns false.
                    if (BaseWindow<object>.DoModal<PrintPreviewWindow, PrintPreviewParams>(owner, null, new PrintPreviewParams
                    {
                        TemplateId = pars.TemplateId.ToInteger(),
                        Orders = orderIdList,
                        Other = ext,
                        GetPrintData = getPrintData,
                    }) == 1)
                        goto case "print";

                    break;

                case "print":   //打印到指定打印机
                    // The using block disposes the loaded template even when the method returns
                    // early with errors.
                    using (var template = PrintTemplate.Load(pars.TemplateId.ToInteger(), pars.PrinterName, false, false))
                    {

                        // Print batches are assigned before printing; any returned error rows
                        // abort the whole job, so no code is printed unless every row passes.
                        var errRows = (IList)DB.Call("wms.sc.StockGoodsScCode.markScCodePrintBatch",orderIdList);
                        if (errRows != null && errRows.Count > 0)
                        {
                            // Overwrites errorWin with the new error list; OnUnload closes
                            // whichever one is current.
                            this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                            {
                                Title = "问题订单列表",
                                Key = "id",
                                Head = new CommonUtil.TupleList 
                                    {
                                        { "no", "订单编号" },
                                        { "error", "错误原因" }
                                    },
                                Rows = errRows,
                            });
                            return false; //errRows是：[{id:115000013, no:PO000013, error:未找到商品sku!}]

                        }
                        // Each PrintData item is sent as its own SimplePrint call under the same
                        // job name.
                        var printData = getPrintData(template, orderIdList,ext);
                        foreach (var data in printData)
                            PrintTemplate.SimplePrint(template, jobName, data);

                        // The completion alert is queued on the owner window instead of being
                        // shown inline.
                        owner.Queue(() => owner.Alert("打印完成", false));
                    }
                   
                    return true;
            }
            // Reached for a preview not confirmed with 1 and for any action other than preview or
            // print.
            return false;
        }

        #endregion

        #region 提示错误信息
        private void ShowErrMsg(String messge, bool succ)
        {
            // Shows the message only when succ is false; every caller here passes false.
            if (!succ)
            {
                this.Alert(messge, false);
            }
        }
        #endregion

        #region 清除唯一码的打印状态
        [Command("#mnu_clear_print_status")]
        private void OnClickClearPrintStatus()
        {
            // This command and the batch-reset command act on the checked rows of the code list
            // and need at least one.
            var ids = this.Q("#stock_goods_sc_code_list").SelectedRowsId(false);
            if(ids.Count == 0)
            {
                this.Alert("请选择唯一码", false);
                return;
            }
            if (!this.Confirm("确定要清除所选唯一码的打印状态吗？"))
            {
                return;
            }

           // After clearing, only the code list is refreshed; the batch list keeps its rows.
           DB.Call("wms.sc.StockGoodsScCode.clearPrintStatus", ids);
            this.Alert("清除成功！", false);
            this.Q("#stock_goods_sc_code_list").DbRefresh();
        }
        #endregion

        #region 清空唯一码的打印批次
        [Command("#mnu_reset_print_batch")]
        private void OnClickResetPrintBatch()
        {
            var ids = this.Q("#stock_goods_sc_code_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                this.Alert("请选择唯一码", false);
                return;
            }
            if (!this.Confirm("确定要清空所选唯一码的打印批次吗？"))
            {
                return;
            }
            // Same flow as clearing the status, but this clears the batch assignment of the
            // selected codes.
            DB.Call("wms.sc.StockGoodsScCode.clearScCodePrintBatch", ids);
            this.Alert("清空成功！", false);
            this.Q("#stock_goods_sc_code_list").DbRefresh();
        }
        #endregion

        #region 唯一码打印批次
        /// <summary>
        /// 最近打印批次双击:打印批次->所打印的唯一码
        /// </summary>
        [DblClickTR("#batch_list>tr:not(.header)"),Command("#mnu_search_sc_codes")]
        private void OnSearchScCodes()
        {
            var row = this.Q("#batch_list>tr:checked");
            if(row == null)
            {
                this.Alert("请选择打印批次", false);
                return;
            }
            // Queries by batch number alone, replacing whatever filters the search form holds.
            var param = new Dictionary<string, Object>();
            param["batch_no"] = row.GetData("batch_no");
            this.Q("#stock_goods_sc_code_list").DbPageBind("wms.sc.StockGoodsScCode.query", param);
            this.Q("#batch_list").DbRefresh();
        }

        /// <summary>
        /// 删除打印批次
        /// </summary>
        [Command("#mnu_batch_delete")]
        private void OnClickDeleteBatch()
        {
            var ids = this.Q("#batch_list").SelectedRowsId(false);
            if(ids.Count == 0)
            {
                this.Alert("请选择打印批次", false);
                return;
            }
            if (!this.Confirm("确定要删除所选的打印批次吗？"))
            {
                return;
            }
            // After deletion, both the code list and the batch list are refreshed.
            DB.Call("wms.sc.StockGoodsScCode.deleteBatchNos", ids);
            this.Alert("删除成功！", false);
            this.Q("#stock_goods_sc_code_list").DbRefresh();
            this.Q("#batch_list").DbRefresh();
        }
        #endregion
    }
}
