/*
 * Lists outbound orders waiting for examination in the warehouse given by args, and lets the user
 * print, revert or examine them. Printing groups the checked rows by logistics method and sends
 * one batch print per group. Reverting sends the selected orders to revertToCheck, and failures
 * can be retried as a forced revert that may need a password. Examining handles one selected order
 * and can print afterwards. The password setting cache and the doRevert flag link
 * GetForceRevertPwd to the revert retry callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Control;

namespace LorreZo.Control
{
    /// <summary>
    /// 待验货单 批量打印参数
    /// </summary>
    internal class StockSalesMultiPickListWaitExamineParams
    {
        /// <summary>
        /// 仓库id
        /// </summary>
        public int warehouseId;

        /// <summary>
        /// 验货完成后是否自动打印
        /// </summary>
        public bool ExecutePrint;

        /// <summary>
        /// 立即发货
        /// </summary>
        public bool immediateConsign;

        /// <summary>
        /// 登记打包员
        /// </summary>
        public bool registerPackager;

        /// <summary>
        /// 打包员id
        /// </summary>
        public int packagerId = -1;
    }

    /// <summary>
    /// 订单发货 批量打印窗体
    /// </summary>
    [Window(Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1300, Height = 600, View = "stock/stock_sales/stock_sales_mutil_pick_list_wait_examine.html", Title = "待验货单据")]
    internal class StockSalesMultiPickListWaitExamineWindow : BaseWindow<StockSalesMultiPickListWaitExamineParams>
    {
        #region 字段

        /// <summary>
        /// 订单表格
        /// </summary>
        [Bind("#trade_list")] private Element tradeList = null;

        /// <summary>
        /// 错误列表窗口
        /// </summary>
        private ErrorListWindow errorWin = null;

        /// <summary>
        /// 批量打印上下文
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext = null;

        /// <summary>
        /// Stays null until the first forced revert and then caches whether a password is required.
        /// </summary>
        protected bool? forceRevertPwdOpen = null;

        /// <summary>
        /// 指定是否确定驳回
        /// </summary>
        private bool doRevert = false;

        #endregion 字段

        #region 重写方法

        /// <summary>
        /// 初始化数据
        /// </summary>
        protected override void OnLoad()
        {
            // The print context is looked up by a fixed key and reused for every print from this
            // window.
            printContext = BatchPrintUtils.BatchPrintContext.getRef("mutil_pick_list_examine_examine");

            IDictionary qp = new Dictionary<string, object>();
            // Every query is limited to the warehouse passed in args.
            qp["warehouse_id"] = args.warehouseId;
            tradeList.DbPageBind("wms.stockout.Sales.getWaitExamineInPool", qp);
            int blockReason = 0;
            // Rows with a positive block_reason get a tooltip, and the header row is skipped. A
            // later search rebinds the grid without adding the tooltips again.
            tradeList.ForEach(trade =>
            {
                blockReason = trade.GetData("block_reason", 0);
                if (blockReason > 0) {
                    trade.SetAttr("title","被拦截出库");
                }
            },"tr:not(.header)");
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog();
        }

        #endregion 重写方法

        #region 事件处理

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            IDictionary qp = this.ToQueryParam(".flat_bar");
            // The warehouse from args overrides any warehouse_id coming from the filter bar.
            qp["warehouse_id"] = args.warehouseId;
            this.tradeList.DbPageBind("wms.stockout.Sales.getWaitExamineInPool", qp);
        }

        /// <summary>
        /// 打印
        /// </summary>
        [Command("#mnu_print")]
        [Click("#btn_print")]
        private void OnPrint()
        {
            if (tradeList.SelectedRowsId().Count == 0) {
                Alert("请选择要打印的单据");
                return;
            }
            if (!Confirm("确定要打印所选订单吗?"))
                return;
            // PrintOrders is deferred through a 1 ms timer, so it runs after this click handler
            // has returned.
            Window.SetTimeout(PrintOrders, 1);
        }

        /// <summary>
        /// 打印订单
        /// </summary>
        private void PrintOrders()
        {
            #region 将订单分来源物流分组
            //为了保证待打印订单的顺序与列表展示的顺序一致，使用有序的key-value去重的集合类
            Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            // Collects the rec ids of checked, visible, non-header rows into one list per
            // logistics_id. For example, rows A (logistics 3), B (5) and C (3) give 3 → [A, C] and
            // 5 → [B].
            tradeList.ForEach(trade =>
                {
                    int recId = trade.RecId();
                    //物流方式
                    int logisticsId = trade.GetData("logistics_id", 0);

                    List<int> stockoutIDs;
                    if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                    {
                        stockoutIDs = new List<int>();
                        logistics2Stockout2Map.Add(logisticsId, stockoutIDs);
                    }
                    else {
                        stockoutIDs = logistics2Stockout2Map[logisticsId];
                    }

                    stockoutIDs.Add(recId);
                }, "tr:checked:not([hidden]):not(.header)");

            #endregion

            foreach (KeyValuePair<int, List<int>> kvp in logistics2Stockout2Map)
            {
                var logisticsId = kvp.Key;
                var stockoutIds = kvp.Value;
                // Each logistics group gets its own print call with an adapter over its stockout
                // ids.
                string ret = BatchPrintUtils.PrintOrders(this, this.printContext, false, 1, new BatchPrintUtils.SomeStockoutAdapter(stockoutIds, logisticsId, tradeList));

                // A non-null return is an error message. It is shown, and the remaining groups are
                // not printed.
                if (ret != null)
                {
                    Alert(ret);
                    return;
                }
            }
        }

        /// <summary>
        /// 打印驳回
        /// </summary>
        [Command("#mnu_revert")]
        [Click("#btn_revert")]
        private void OnRevertCheck()
        {
            List<int> selectedRowsId = tradeList.SelectedRowsId();
            if (selectedRowsId.Count == 0) {
                Alert("请选择要驳回的单据");
                return;
            }

            // The reason dialog uses the sales revert reason type and allows reason 0. It also
            // supplies the revert target type and whether to release the reservation.
            RejectedCheckParams rp = new RejectedCheckParams();
            rp.Type = OPER_REASON_TYPE.SALES_REVERT;
            rp.AllowZero = true;
            if (DoModal<RejectedCheckWindow, RejectedCheckParams>(null, rp) != IDOK)
                return;

            // The first attempt passes a null password, and only the forced retry supplies one.
            MakeStockoutOrderRevert(selectedRowsId, rp.ReasonID, null, rp.RevertToType, rp.IsReleaseReserve);
            this.tradeList.DbRefresh();
        }

        /// <summary>
        /// 打印驳回
        /// </summary>
        /// <param name="orders"></param>
        /// <param name="reasonId"></param>
        private void MakeStockoutOrderRevert(List<int> orders, int reasonId, string forcePwd, int revertToType, bool isReleaseReserve)
        {
            //返回参数：<List<K,V>>K：订单id，V：错误信息
            IList errorList = (IList)DB.Call("wms.stockout.Sales.revertToCheck", orders, reasonId, forcePwd, revertToType, isReleaseReserve);

            // Full success hides any error window left from an earlier attempt.
            if (errorList.Count == 0)
            {
                HideErrorList();
                return;
            }

            // The force button retries the ticked orders by calling this method again with the
            // password. A retry that still fails opens a new error list.
            CommonUtil.TupleList buttons = new CommonUtil.TupleList() { { "btn_force_revert", "强制驳回" } };
            this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "出库单驳回失败列表",
                Key = "order_id",
                Head = new CommonUtil.TupleList() { { "order_no", "出库单" }, { "error", "错误原因" } },
                Rows = errorList,
                Buttons = buttons,
                Click = new Action<Window, string>((self, btn) =>
                {
                    //选择使用强制驳回
                    List<int> ids = self.Q("#error_list").SelectedRowsId(true);
                    if (ids.Count == 0)
                    {
                        self.Alert("选择要驳回的订单");
                        return;
                    }
                    string pwd = GetForceRevertPwd();
                    // doRevert is set by GetForceRevertPwd, so cancelling the password prompt
                    // skips the retry.
                    if(doRevert){
                        MakeStockoutOrderRevert(ids, reasonId, pwd, revertToType, isReleaseReserve);
                    }
                })
            });
        }

        protected string GetForceRevertPwd()
        {
            // The setting is read from the server only once for the lifetime of this window.
            if (this.forceRevertPwdOpen == null)
            {
                this.forceRevertPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_revert_pwd");
            }

            // When no password is configured, the forced revert goes ahead with "1" as the
            // password.
            if (!this.forceRevertPwdOpen.Value) {
                this.doRevert = true;
                return "1";
            }

            TextInput passwordInput = new TextInput(){ Title = "请输入强制驳回密码:", Password=true};
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { passwordInput }) == IDOK)
            {
                this.doRevert = true;
                return passwordInput.Value;
            }
            else {
                // Cancelling returns an empty string and sets doRevert to false, which stops the
                // retry.
                this.doRevert = false;
                return string.Empty;
            }
                
        }

        /// <summary>
        /// 验货出库
        /// </summary>
        [Command("#mnu_examine")]
        [Click("#btn_examine")]
        private void Examine()
        {
            // Only the single selected row is examined.
            Element el = tradeList.SelectedRow();
            if (el == null)
            {
                Alert("请选择要验货的单据");
                return;
            }
            // When packager registration is on, a packager is required, and the default of -1
            // fails this check.
            if (args.registerPackager && args.packagerId <= 0)
            {
                Alert("已勾选登记打包员，打包员不能为空");
                return;
            }
            try
            {
                // Sends the row's rec id, the immediate consign flag and the packager id to
                // examine the order.
                DB.Call("wms.stockout.Sales.examineStockoutOrderInPool", el.RecId(), args.immediateConsign, args.packagerId);
                if (!args.ExecutePrint)
                {
                    // Without auto print the grid is simply refreshed.
                    tradeList.DbRefresh();
                    return;
                }
                // The deferred PrintOrders prints every checked visible row, not only the row just
                // examined.
                Window.SetTimeout(() =>
                {
                    PrintOrders();

                }, 1);
            }
            catch (System.Exception ex)
            {
                // Any failure from the call is shown as the full exception text.
                Alert(ex.ToString());
            }
        }

        #endregion 事件处理

        #region 私有方法

        /// <summary>
        /// 隐藏错误窗口
        /// </summary>
        private void HideErrorList()
        {
            // The error window is hidden rather than closed, so errorWin still refers to it.
            if (this.errorWin != null)
                this.errorWin.Hide();
        }

        #endregion 私有方法
    }
}
