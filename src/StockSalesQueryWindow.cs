using System;
using System.Linq;
using System.Numerics;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Htmlayout;

using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The Window attribute ties this class to its HTML view and opens it as a visible child window
    /// of 1024 by 768; handlers below are wired to view elements by the selectors in their
    /// attributes, so renaming an element id in the view means changing the matching selector here.
    /// </summary>
    [Window(View = "stock/stock_sales/stock_sales_query.html", Title = "销售出库单", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 1024, Height = 768)]
    class StockSalesQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds the error list window opened most recently; every failure path overwrites it with
        /// a new window, HideErrorList hides it after a later success, and OnUnload ends it with
        /// result 1 so it does not outlive this window.
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Timeout handed to DB.Protect around consign and the Lbdj push; OnLoad's timeout callback
        /// replaces the default with the message_pump_delay_exec_time setting, so a call made
        /// before that callback runs uses 300000.
        /// </summary>
        private int messagePumpDelayExecTime = 300000;
        // 筛选出库单状态
        private HashSet<int> lastedStockoutStatus = new HashSet<int> { 50, 51, 52, 53, 54, 58, 60, 61, 63, 65, 70, 73, 75, 77, 79, 90, -1 };

        /// <summary>
        /// The same codes as the starting lastedStockoutStatus minus -1; OnStockoutStatusChanged
        /// adds all of them when -1 is chosen and adds or drops -1 depending on whether every one
        /// of them is chosen. The starting lastedStockoutStatus equals the string OnLoad writes
        /// into [qp=status], so the tracker and the control begin in step.
        /// </summary>
        private HashSet<int> unConsignStatus = new HashSet<int> { 50, 51, 52, 53, 54, 58, 60, 61, 63, 65, 70, 73, 75, 77, 79, 90 };

        /// <summary>
        /// 强制驳回密码开关
        /// </summary>
        protected bool? forceRevertPwdOpen = null;

        /// <summary>
        /// Filled from batch_search_use_page_param in OnLoad; when true, an imported-number search
        /// keeps the filter bar parameters, otherwise it sends only import_no_type and the imported
        /// column.
        /// </summary>
        private bool usePageParam = false;

        // 批量强制驳回时，输入密码后强制驳回
        private bool doRevert = false;

        // 第一次点击出库单状态
        private bool firstClickStockoutStatus = false;

        /// <summary>
        /// 首次打开跳转为true
        /// </summary>
        private bool todoFlag = false;

        /// <summary>
        /// 是否隐藏已取消订单
        /// </summary>
        private bool isHiddenCancelled = false;

        /// <summary>
        /// Construction does nothing; all set-up waits for OnLoad.
        /// </summary>
        public StockSalesQueryWindow() { }
        
        /// <summary>
        /// 添加批次和有效期提示文案
        /// </summary>
        /// <param name="batchTitle">批次文案</param>
        /// <param name="expireDateTtile">有效期文案</param>
        private void AddBatchExpireDateTitle(string listName, string batchTitle, string expireDateTtile)
        {
            // The selector is the list id followed directly by its header row and the td whose hf
            // attribute names the column; when no such cell exists the step is skipped, so the
            // method is harmless for a list without that column.
            var batchHeader = Q(listName + "> tr[class='header'] > td[hf='batch_no']");
            if(batchHeader != null)
            {
                // The title attribute carries the hover text, while the cell text becomes the
                // column label followed by a question mark that marks it as having a hint;
                // OnBindTab calls this again after binding either list.
                batchHeader.SetAttr("title", batchTitle);
                batchHeader.SetHtml("批次 ?");
            }

            // Same treatment for the expiry-date header cell, looked up independently so either
            // header can be absent without affecting the other.
            var expireDateHeader = Q(listName + "> tr[class='header'] > td[hf='expire_date']");
            if(expireDateHeader != null)
            {
                expireDateHeader.SetAttr("title", expireDateTtile);
                expireDateHeader.SetHtml("有效期 ?");
            }
        }
        override protected void OnLoad()
        {
            // Must run before any click on the status picker, since it is what gives the reset
            // button the id its Click handler is bound to.
            InitStockoutOrderStatus();
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP,  "prop", "#trade_type_prop");

            if (args != null && args.Count > 0)
            {
                todoFlag = true;
                handleJumpParamByType();
            }

            // 放置到Timeout中，避免和查询中的start_date、end_date获取控件冲突
            Window.SetTimeout(() =>
            {
                AddBatchExpireDateTitle("#stock_sales_detail_list", "指定的批次，非实际出库批次", "指定的有效期，非实际出库有效期");
                AddBatchExpireDateTitle("#stock_sales_detail_position_list", "最终出库扣减的批次", "最终出库扣减的有效期");

                // The resync-logistics menu item is hidden unless the logistics_sync_again_switch
                // setting is true; its handler still exists and can be reached if the item is
                // shown.
                if (!DB.Cfg.Get("logistics_sync_again_switch", false))
                {
                    Q("#mnu_sync_logistic_again").SetStyleAttr("display", "none");
                }

                // This switch comes from LDB rather than DB, and clickIsHiddenCancelled writes the
                // same key back, so the checkbox state is restored on the next open.
                isHiddenCancelled = LDB.Cfg.Get("is_hidden_cancelled_query", false);

                Q("#is_hidden_cancelled").SetValue(isHiddenCancelled);

                // Replaces the field default before any search or push can run from a user action,
                // since both wait until after this callback.
                messagePumpDelayExecTime = DB.Cfg.Get("message_pump_delay_exec_time", 300000);
                usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
                // 将初始化赋值操作放到查询之前
                Q("[qp=status]").SetValue("50,51,52,53,54,58,60,61,63,65,70,73,75,77,79,90,-1");
                // 界面不自动加载改为false
                if (DB.Cfg.Get("sys_not_show_bigdata_onload", false) && !todoFlag)
                {
                    // With onload loading turned off and no jump, the list is only attached to its
                    // query, so it stays empty until the user presses search.
                    Q("#stock_sales_list").Xcall("attach", "wms.stockout.Sales.stockoutQuery");
                }
                else
                {   
                    // OnClickSearch reads the filter bar, which by now holds the default status
                    // and any date and warehouse values written by handleJumpParamByType.
                    OnClickSearch();
                }
                // Each detail list is attached to the same query name OnBindTab later binds it
                // with, so a renamed query has to be changed in both places.
                this.BindAttach(new Dictionary<string, string> {
                    { "#stock_sales_detail_list", "wms.stockout.Sales.getDetail" },
                    { "#stockout_order_pick_position_list", "wms.stockout.Sales.getStockoutDetailPickPosition" },
                    { "#stockout_order_pick_position_log_list", "wms.stockout.Sales.getStockoutDetailPickPositionLog" },
                    { "#stock_sales_detail_position_list", "wms.stockout.Sales.getPrintDetailPosition" },
                    { "#logistics_list", "wms.stockout.Sales.getLogisticsOrderList" },
                    { "#stock_sales_log_list", "wms.stockout.Sales.getLog" },
                    { "#stock_goods_barcode_list", "wms.stockout.Sales.getStockoutBarcode" },
                    { "#logistics_trace", "wms.stockout.Sales.getLogisticsTraceList" },
                    { "#note_list", "setting.CommonNote.queryByOrder" },
                    { "#stock_sales_package_list", "wms.stockout.Sales.stockPackageQuery" }
                });

                // 硬件连接，无硬件不展示
                if (!DB.Cfg.Get("sys_hjl_examine_record_barcode", false))
                {
                    // The barcode tab is hidden unless sys_hjl_examine_record_barcode is set;
                    // OnBindTab still has a case for it.
                    Q("#stock_goods_barcode").SetStyleAttr("display", "none");
                }
            }, 100);
        }
/// <summary>
        /// 选择范围汇总拣货
        /// </summary>
        [MouseClick("#btn_select_stock_pickzone_gather")]
        private void OnClickSelectPickZoneStockGather()
        {
            // The warehouse selector value is cast to an int array; null means no warehouse is
            // chosen and more than one element means a multiple choice, and both are refused.
            int[] wareHouseVals = (int[])Q("[qp=warehouse_id]").Value;
            int zoneId = 0;
            if (wareHouseVals == null || wareHouseVals.Length > 1)
            {
                Alert("选中多个仓库，禁止该操作！请单选重试", false, "旺店通ERP旗舰版");
                return;
            }
            int warehouseId = wareHouseVals[0];

            // Collects the rec ids of the checked list rows; an empty result stops the action
            // before the modal opens.
            List<int> stockoutIds = Q("#stock_sales_list").SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择出库单！", false, "旺店通ERP旗舰版");
                return;
            }
            // The selected stockout ids go in as tradeIds together with the single warehouse id;
            // the modal's result is not read, so nothing is refreshed afterwards.
            PickStockGatherParams Param = new PickStockGatherParams();
            Param.tradeIds = stockoutIds;
            Param.warehouseId = warehouseId;
            DoModal<PickOrderGatherWindow, PickStockGatherParams>(null, Param);
        }

        /// <summary>
        /// 根据不同类型,进行参数赋值
        /// </summary>
        private void handleJumpParamByType()
        {

            // Start values are the bare date and end values are the date plus 23:59:59, so for a
            // day D the range runs from D to D 23:59:59 and covers that whole day.
            string dateNow = DateTime.Now.ToString("yyyy-MM-dd");
            string firstTime = dateNow + " 00:00:00";
            string lastTime = dateNow + " 23:59:59";
            // The type value must be a string or the cast throws; types with no case here, such as
            // OrderInspected and OrderWeighed, leave every date filter unchanged but still reach
            // the warehouse reset below.
            switch ((string)args["type"])
            {
                case "delivered"://已发货
                    Q("[qp='ft_from']").SetValue(dateNow);
                    Q("[qp='ft_to']").SetValue(lastTime);
                    break;
                case "checked"://签出
                    Q("[qp='ct_from']").SetValue(dateNow);
                    Q("[qp='ct_to']").SetValue(lastTime);
                    break;
                case "Printed":
                    Q("[qp='print_from']").SetValue(dateNow);
                    Q("[qp='print_to']").SetValue(lastTime);
                    break;
                case "Inspected":
                    Q("[qp='examine_from']").SetValue(dateNow);
                    Q("[qp='examine_end']").SetValue(lastTime);
                    break;
                case "Packaged":
                    Q("[qp='pack_from']").SetValue(dateNow);
                    Q("[qp='pack_to']").SetValue(lastTime);
                    break;
                case "Weighed":
                    Q("[qp='wt_from']").SetValue(dateNow);
                    Q("[qp='wt_to']").SetValue(lastTime);
                    break;
                default:
                    {
                        break;
                    }
            }
            // Runs for every jump type, so a jump always needs a warehouse_id entry in args.
            resetWarehouseAndSetValue();
        }

        /// <summary>
        /// 判断是否是直接跳转. 如果是则重置仓库, 并且赋值
        /// </summary>
        private void resetWarehouseAndSetValue()
        {
            // FillDelay and the removal of auto_bind come before SetValue, so the warehouse id
            // from args is written last.
            Q("[qp=warehouse_id]").FillDelay();
            Q("[qp=warehouse_id]").RemoveAttr("auto_bind");
            // args must contain warehouse_id as a string or null; a missing key or any other type
            // throws here.
            string warehouseID = (string)args["warehouse_id"];
            Q("[qp=warehouse_id]").SetValue(warehouseID);
        }

        /// <summary>
        /// 当类型参数为待扫描时,需要进行查询参数取消
        /// </summary>
        private void todoQueryParamCancel(Dictionary<string, object> queryParamMap)
        {
            // Writes each status both to the visible control and to the map already built from the
            // filter bar, so the sent value overrides the bar and the display matches what was
            // sent. For example, type Inspected sends the long status list ending in 110 plus
            // is_examined 1, while OrderInspected sends the same list without 110 and is_examined
            // 0.
            switch ((string)args["type"])
            {
                // Delivered narrows the status to 110 alone, replacing the default list the
                // control held.
                case "delivered":
                    {
                        Q("[qp=status]").SetValue("110");
                        queryParamMap["status"] = "110";
                        break;
                    }
                case "checked":
                    {//已经签出
                        Q("[qp=status]").SetValue("51,52,53,54,58,60,61,63,65,70,73,75,77,79,90,110");
                        queryParamMap["status"] = "51,52,53,54,58,60,61,63,65,70,73,75,77,79,90,110";
                        break;
                    }
                case "Printed":
                    {
                        Q("[qp=status]").SetValue("51,52,53,54,58,60,61,63,65,70,73,75,77,79,90,110");
                        queryParamMap["status"] = "51,52,53,54,58,60,61,63,65,70,73,75,77,79,90,110";
                        break;
                    }
                // OrderInspected and OrderWeighed have no date case in handleJumpParamByType, so
                // only these status and flag overrides distinguish them from an ordinary search.
                case "OrderInspected":
                    {
                        Q("[qp=status]").SetValue("54,58,60,61,63,65,70,73,75,77,79,90");
                        queryParamMap["status"] = "54,58,60,61,63,65,70,73,75,77,79,90";
                        queryParamMap["is_examined"] = 0;
                        break;
                    }
                case "Inspected":
                    {
                        Q("[qp=status]").SetValue("54,58,60,61,63,65,70,73,75,77,79,90,110");
                        queryParamMap["status"] = "54,58,60,61,63,65,70,73,75,77,79,90,110";
                        queryParamMap["is_examined"] = 1;
                        break;
                    }
                case "Packaged":
                    {
                        Q("[qp=status]").SetValue("54,58,60,61,63,65,70,73,75,77,79,90,110");
                        queryParamMap["status"] = "54,58,60,61,63,65,70,73,75,77,79,90,110";
                        break;
                    }
                case "OrderWeighed":
                    {
                        Q("[qp=status]").SetValue("54,58,60,61,63,65,70,73,75,77,79,90");
                        queryParamMap["status"] = "54,58,60,61,63,65,70,73,75,77,79,90";
                        queryParamMap["is_weighed"] = 0;
                        break;
                    }
                case "Weighed":
                    {
                        Q("[qp=status]").SetValue("54,58,60,61,63,65,70,73,75,77,79,90,110");
                        queryParamMap["status"] = "54,58,60,61,63,65,70,73,75,77,79,90,110";
                        queryParamMap["is_weighed"] = 1;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// 页面元素检查状态改变，控制查询结果是否隐藏已取消订单
        /// </summary>
        [ButtonStateChanged("#is_hidden_cancelled")]
        private void clickIsHiddenCancelled()
        {
            // The checkbox value is read with ToBool and stored in the field at once; no search is
            // started here, so the list changes only on the next query.
            isHiddenCancelled = Q("#is_hidden_cancelled").GetValue().ToBool();
            // Saved to LDB under the key OnLoad reads, keeping the setting across sessions.
            LDB.Cfg.Set("is_hidden_cancelled_query", isHiddenCancelled);
        }

        /// <summary>
        /// 鼠标点击查询参数-出库单状态-初始化
        /// </summary>
        private void InitStockoutOrderStatus()
        {
            // 完成
            var progress = Q("#stockout_status div button:nth-child(1)");
            // The first two buttons of the status picker are disabled and hidden, leaving the
            // third as the only picker button in use.
            progress.SetAttr("disabled", "disabled"); progress.SetStyleAttr("display", "none");
            // 正常
            var normal = Q("#stockout_status div button:nth-child(2)");
            normal.SetAttr("disabled", "disabled"); normal.SetStyleAttr("display", "none");

            var reset = Q("#stockout_status div button:nth-child(3)");
            // ResetStockoutStatus is bound by the selector #reset_stockout_status, which matches
            // only once this id has been set.
            reset.SetAttr("id", "reset_stockout_status");
        }

        /// <summary>
        /// 点击事件 重置 出库单状态
        /// </summary>
        [Click("#reset_stockout_status")]
        private void ResetStockoutStatus()
        {
            // Emptying the tracker and setting the first-click flag makes the next selection
            // change be copied as it stands instead of being compared with the old set.
            firstClickStockoutStatus = true;
            lastedStockoutStatus.Clear();
        }

        /// <summary>
        /// 变更出库单状态
        /// </summary>
        [SelectChanged("#stockout_status")]
        private void OnStockoutStatusChanged(Element e)
        {
            // The novalue attribute gives the label shown while nothing is selected.
            Q("#stockout_status").SetAttr("novalue", "全部");

            // A null value means the selection was cleared, so the tracker is emptied and the next
            // change is treated as a first click.
            if (e.Value == null)
            {
                lastedStockoutStatus.Clear();
                firstClickStockoutStatus = true;
                return;
            }

            // 如果已经选择了正常，其他都不能选择，但是可以取消
            if (!firstClickStockoutStatus && lastedStockoutStatus.Count == 1 && lastedStockoutStatus.Contains(-1))
            {
                // When the tracker holds only -1 and this is not a first click, any change empties
                // the whole selection and writes it back.
                lastedStockoutStatus.Clear();
                Q("#stockout_status").SetValue(lastedStockoutStatus);
                return;
            }

            // The new selection arrives as an int array and becomes a set so membership checks
            // against the tracker are direct.
            HashSet<int> chooseStockoutStatus = new HashSet<int>((int[])e.Value);

            // A first click only happens after the tracker was emptied by reset or by a cleared
            // selection, so adding every chosen code copies the selection.
            if (firstClickStockoutStatus)
            {
                // 首次点击

                chooseStockoutStatus.ForEach((int i) =>
                {
                    lastedStockoutStatus.Add(i);
                });

                // Cleared here so the following change is compared with the tracker rather than
                // copied.
                firstClickStockoutStatus = false;

                // 如果第一次指定正常，则后续只能指定正常或全部
                if (chooseStockoutStatus.Count == 1 && chooseStockoutStatus.Contains(-1))
                {
                    // 正常包含未完成
                    var res = new List<int>();
                    // Choosing only -1 as the first pick expands to -1 followed by all 16 codes of
                    // unConsignStatus, 17 values in all, both in the tracker and in the control.
                    res.Add(-1);
                    res.AddRange(unConsignStatus);
                    lastedStockoutStatus.UnionWith(unConsignStatus);

                    Q("#stockout_status").SetValue(res);
                }

                return;
            }

            // One change per event is assumed: more chosen codes than tracked ones means one was
            // added, otherwise one was removed; equal sizes take the removal path.
            bool plus = false;
            if (lastedStockoutStatus.Count < chooseStockoutStatus.Count)
            {
                plus = true;
            }
            else
            {
                plus = false;
            }

            // The added or removed code is found as the first element present in one set and
            // missing from the other; if no such element exists it stays 0.
            int changedStatus = 0;
            if (plus)
            {
                // 多选，新增一个
                foreach (var current in chooseStockoutStatus)
                {
                    if (lastedStockoutStatus.Contains(current))
                    {
                        continue;
                    }
                    changedStatus = current;
                    break;
                }
            }
            else
            {
                // 少选，删除一个
                foreach (var current in lastedStockoutStatus)
                {
                    if (chooseStockoutStatus.Contains(current))
                    {
                        continue;
                    }

                    changedStatus = current;
                    break;
                }
            }

            // 新的选择
            List<int> choose = new List<int>();
            // The new selection starts as a copy of the previous tracker and is then edited by the
            // added or removed code.
            lastedStockoutStatus.ForEach((int i) =>
            {
                choose.Add(i);
            });

            // 三种情况：
            // 0、全部
            // 1、未完成
            //	 包含: 已审核|已通知配货|已完成拣货|已通知打印发货单|已完成验货|已完成打包|已完成复核|已完成称重|已分配物流
            // 2、具体状态（不含正常）
            if (plus)
            {
                // An added code is appended; when it is -1, every unConsignStatus code follows it,
                // and the tracker rebuilt from this list drops any repeats.
                choose.Add(changedStatus);
                //如果选中的是正常,则包含未完成
                if (changedStatus == -1)
                {
                    choose.AddRange(unConsignStatus);
                }
                else
                {
                    //判断choose是否包含了未完成
                    bool allUnConsignChosen = true;
                    // -1 is kept only while every unConsignStatus code is chosen. For example,
                    // with 15 of the 16 codes tracked, adding the last one makes the check pass
                    // and -1 is added; adding some other code while one is still missing removes
                    // -1.
                    foreach (var current in unConsignStatus)
                    {
                        if (choose.Contains(current) == false)
                        {
                            allUnConsignChosen = false;
                            break;
                        }
                    }

                    //如果将末尾的状态都包含了,则默认添加"正常"状态
                    if (allUnConsignChosen == false)
                    {
                        choose.Remove(-1);
                    }
                    else
                    {
                        choose.Add(-1);
                    }

                }

                // The tracker is rebuilt from the edited list so it equals what is written back to
                // the control.
                lastedStockoutStatus.Clear();
                choose.ForEach((i) =>
                {
                    lastedStockoutStatus.Add(i);
                });
            }
            else
            {
                // The tracker is emptied first and refilled from the edited list once the removal
                // rules have been applied.
                lastedStockoutStatus.Clear();
                choose.Remove(changedStatus);
                //取消勾选的如果是"正常", 则去掉choose中其所包含的状态
                if (changedStatus == -1)
                {
                    // Unticking -1 also unticks every unConsignStatus code; from all 17 values
                    // this leaves an empty selection.
                    choose.RemoveAll(c => unConsignStatus.Contains(c));
                }
                else
                {
                    //取消勾选的不是"正常", 需要加上"脚底的状态判断,防止没有"正常状态"时出现的错误,
                    bool allUnConsignChosen = true;
                    // Unticking any other code leaves unConsignStatus incomplete, so -1 is removed
                    // with it; from all 17 values, unticking 50 leaves 15 codes and no -1.
                    foreach (var current in unConsignStatus)
                    {
                        if (choose.Contains(current) == false)
                        {
                            allUnConsignChosen = false;
                            break;
                        }
                    }

                    //如果将末尾的状态都包含了,则默认添加"正常"状态
                    if (allUnConsignChosen == false)
                    {
                        choose.Remove(-1);
                    }

                }

                choose.ForEach((c) =>
                {
                    lastedStockoutStatus.Add(c);
                });
            }

            // Writing the value back raises SelectChanged again. The new set then equals
            // lastedStockoutStatus, so neither loop finds a difference and changedStatus stays 0.
            Q("#stockout_status").SetValue(choose);
        }

        /// <summary>
        /// Ends any open error list with result 1 when this window unloads.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        // 隐藏错误列表
        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        /// <summary>
        /// External entry that fills filter controls from the keys of param and searches with param
        /// itself. Keys without a matching [qp=key] control are skipped for display but are still
        /// sent. A status of -4 is shown as -1 in the control but sent unchanged, and a status of
        /// -1 is replaced by the full default list in both param and the control.
        /// </summary>
        public override void webExcMethod(Dictionary<string, object> param)
        {
            if (param == null)
            {
                return;

            }

            foreach (var p in param)
            {
                string qp = p.Key;
                Element el = Q(string.Format("[qp={0}]", qp));
                if (el == null)
                {
                    continue;
                }
                // Only the displayed value is rewritten for -4; param keeps its original status.
                if (qp.Equals("status") && p.Value.ToInteger() == -4)
                {
                    el.SetValue(-1);
                }
                else
                {
                    el.SetValue(p.Value);
                }
            }

            // Runs after the control loop, so the full list overwrites the -1 just shown in the
            // status control.
            if (param.ContainsKey("status") && param["status"].ToInteger() == -1)
            {
                param["status"] = "50,51,52,53,54,58,60,61,63,65,70,73,75,77,79,90,-1";
                Q("[qp=status]").SetValue(param["status"]);
            }
            SearchImpl(param);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The note count display is cleared because the rows and therefore the selected row
            // change with the new search.
            Q("#stock_sales_list").SetAttr("ext_msg_pump", 1);
            Q("#note_count").SetValue(string.Empty);

            // The status picker value is read before the parameters are built and only decides
            // whether the fallback below applies.
            object stockoutStatus = Q("#stockout_status").GetValue();
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar");
            // When the filter bar yields no parameters at all while the picker has a value, the
            // default status list is written and the parameters are read again, so the query
            // always carries a status in that case.
            if (queryParam.Count == 0 && stockoutStatus != null)
            {
                Q("[qp=status]").SetValue("50,51,52,53,54,58,60,61,63,65,70,73,75,77,79,90,-1");
                queryParam = this.ToQueryParam(".flat_bar");
            }

            //当是待扫描操作时，需要进行状态判断
            if (todoFlag)
            {
                // Applied after ToQueryParam so the jump's status and flag values replace those
                // read from the bar.
                todoQueryParamCancel(queryParam);
            }
            SearchImpl(queryParam);
        }


        private void SearchImpl(Dictionary<string, object> queryParams)
        {
            // The page bind runs inside DB.Protect with a fixed 300000 timeout, independent of
            // messagePumpDelayExecTime.
            using (DB.Protect(true, 300000))
            {
                Q("#stock_sales_list").DbPageBind("wms.stockout.Sales.stockoutQuery", queryParams, null);
            }
            // Cleared after every search, so the jump overrides apply to the first search only.
            todoFlag = false;
        }

        // 单号批量查询
        //原始单号：btn_search_by_tid
        //物流单号：btn_search_by_logistics
        //物流单号like：btn_search_by_logistics_like
        //原始单号like：btn_search_by_tid_like
        //订单编号：btn_search_by_trade_no
        //出库单号：btn_search_by_stockout_order_no
        //拣货单号：btn_search_by_stockout_pick_order_no
        [MouseClick("#btn_search_by_tid,#btn_search_by_logistics,#btn_search_by_logistics_like,#btn_search_by_trade_no,#btn_search_by_stockout_order_no,#btn_search_by_stockout_pick_order_no,#btn_search_by_tid_like")]
        private void OnClickSearchByTid(Element e)
        {
            // The clicked button id picks the import type, column label and row limit: types 1 to
            // 4 allow 20000 rows, the pick order number type 5 allows 500, and the two like
            // searches, types 6 and 7, allow 100; any other id returns before a dialog opens.
            int importNoType = 0;
            string btnId = e.Attr("id");

            string colName = string.Empty;
            int maxRow = 3000;
            if (btnId == "btn_search_by_tid")
            {
                importNoType = 1;
                colName = "原始单号";
                maxRow = 20000; // 可导入导出业务单号旧20000单
            }
            else if (btnId == "btn_search_by_logistics")
            {
                importNoType = 2;
                colName = "物流单号";
                maxRow = 20000; // 可导入导出物流单号旧20000单
            }
            else if (btnId == "btn_search_by_trade_no")
            {
                importNoType = 3;
                colName = "订单编号";
                maxRow = 20000; // 可导入导出订单编号旧20000单
            }
            else if (btnId == "btn_search_by_stockout_order_no")
            {
                importNoType = 4;
                colName = "出库单号";
                maxRow = 20000; // 可导入导出出库单号单旧20000单
            }
            else if (btnId == "btn_search_by_stockout_pick_order_no")
            {
                // Type 5 is the last type checked for missing numbers after the search.
                importNoType = 5;
                colName = "分拣波次号";
                maxRow = 500;
            }
            else if (btnId == "btn_search_by_logistics_like")
            {
                importNoType = 6;
                colName = "物流单号";
                maxRow = 100;
            }
            else if (btnId == "btn_search_by_tid_like")
            {
                importNoType = 7;
                colName = "原始单号";
                maxRow = 100;
            }
            else
            {
                return;
            }

            // The import dialog collects one column of numbers; its ColumnData later goes to both
            // the list bind and the missing-number check.
            ExcelColumnImportParams Param = new ExcelColumnImportParams();
            Param.Title = "导入" + colName;
            Param.ColumnName = colName;
            // Each imported value is limited to 39 characters.
            Param.MaxCharCount = 39;
            Param.MaxRowCount = maxRow;
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, Param) == IDOK)
            {
                Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar");
                // When usePageParam is false a fresh map replaces the filter bar parameters, so
                // the import searches by the imported numbers alone.
                queryParam = usePageParam ? queryParam : new Dictionary<string, object>();
                queryParam.Add("import_no_type", importNoType);
                // The imported numbers go as the third argument, separate from the parameter map.
                Q("#stock_sales_list").DbPageBind("wms.stockout.Sales.stockoutQuery", queryParam, Param.ColumnData);
                // The type is read back from the map; only types 1 to 5 are checked for missing
                // numbers, so the like searches end here.
                int importType = queryParam["import_no_type"].ToInteger();
                // 仅原始单号至分拣波次号需要检查缺失单号
                if (importType < 1 || importType > 5)
                {
                    return;
                }
                // The result is cast to a string, and an empty string means every imported number
                // was found.
                string lackTradeNos = (string)DB.Call("sales.TradeQuery.checkBatchFindNo", Param.ColumnData, importType);
                if (lackTradeNos != string.Empty)
                {
                    ImportSelectLackParams Params = new ImportSelectLackParams();
                    Params.msg = lackTradeNos;
                    // Confirming the missing-number dialog finds the same button by id and runs
                    // this handler again, which opens a fresh import dialog; each confirmation
                    // nests one call deeper.
                    if (DoModal<ImportSelectLackWindow, ImportSelectLackParams>(null, Params) == IDOK)
                    {
                        var btn = Q(string.Format("[id={0}]", btnId));
                        if (btn != null)
                        {
                            OnClickSearchByTid(btn);
                        }
                    }
                }
            }
        }

        [ClickTR("#stock_sales_list>tr:not(.header)")]
        private void OnClickStockOrderList(Element tr)
        {
            // A null row comes from OnBottomTabsSwitch; the checked row is used instead, and when
            // none is checked nothing is bound.
            if (tr == null)
            {
                tr = Q("#stock_sales_list > tr:checked");
                if (tr == null)
                {
                    return;
                }
            }
            // Flag id and note count come from the row's data attributes with 0 as default; a
            // count of 0 clears the note badge instead of showing 0.
            int flagId = tr.GetData("flag_id", 0);
            Q("#trade_flag").SetValue(flagId);
            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            int recId = tr.RecId();

            // BindTab gets OnBindTab as its callback along with recId and the row, which match
            // that method's last two parameters.
            this.BindTab("#bottom_tabs", OnBindTab, recId, tr);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // A tab switch rebinds the new tab for the currently checked row.
            OnClickStockOrderList(null);
        }

        private void OnBindTab(string name, Element el, int stockoutId, Element tr)
        {
            // src_order_id is the order id behind the stockout row; it drives the logistics count,
            // trace and note tabs, while the others use the stockout id.
            int srcOrderId = tr.GetData("src_order_id", 0);
            //物流信息数量
            int logisticsCount = (int)DB.Call("sales.TradeQuery.getLogisticsNum", srcOrderId);
            // The logistics count is queried on every tab bind and shown only when it is above 1.
            Q("#logistic_count").SetValue(logisticsCount > 1 ? logisticsCount.ToString() : string.Empty);
            switch (name)
            {
                case "stock_sales_detail":
                    el.Q("#stock_sales_detail_list").DbBind("wms.stockout.Sales.getDetail", stockoutId);
                    AddBatchExpireDateTitle("#stock_sales_detail_list", "指定的批次，非实际出库批次", "指定的有效期，非实际出库有效期");
                    break;
                case "stockout_order_pick_position":
                    el.Q("#stockout_order_pick_position_list").DbBind("wms.stockout.Sales.getStockoutDetailPickPosition", stockoutId, false);
                    break;
                case "stockout_order_pick_position_log":
                    el.Q("#stockout_order_pick_position_log_list").DbBind("wms.stockout.Sales.getStockoutDetailPickPositionLog", stockoutId);
                    break;
                case "stockout_order_detail_position":
                    el.Q("#stock_sales_detail_position_list").DbBind("wms.stockout.Sales.getPrintDetailPosition", stockoutId);
                    AddBatchExpireDateTitle("#stock_sales_detail_position_list", "最终出库扣减的批次", "最终出库扣减的有效期");
                    break;
                case "sales_trade":
                    // The trade tab is filled from the row's own field inputs, excluding those
                    // marked not_update or not_insert, rather than from a query.
                    Dictionary<string, object> map = tr.Inputs("[field]:not([not_update]):not([not_insert])");

                    IDictionary<string, object> inputs = new Dictionary<string, object>();
                    foreach (var kv in map)
                    {
                        // Line breaks written as CR LF are removed from each value before binding.
                        inputs.Add(kv.Key.ToString(), kv.Value.ToString().Replace("\r\n", ""));
                    }

                    el.Bind(inputs);
                    UpdatePhoneFuzzy();
                    break;
                case "logistics_list":
                    el.Q("#logistics_list").DbBind("wms.stockout.Sales.getLogisticsOrderList", stockoutId);
                    break;
                case "stock_goods_barcode":
                    el.Q("#stock_goods_barcode_list").DbBind("wms.stockout.Sales.getStockoutBarcode", stockoutId);
                    break;
                case "stock_sales_log":
                    el.Q("#stock_sales_log_list").DbBind("wms.stockout.Sales.getLog", stockoutId);
                    break;
                case "logistics_trace":
                    el.Q("#logistics_trace").DbBind("wms.stockout.Sales.getLogisticsTraceList", srcOrderId);
                    break;
                case "note_list":
                    // The 1 passed here matches the Type that OnAddNote gives new notes.
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 1, srcOrderId);
                    break;
                case "stock_sales_package":
                    el.Q("#stock_sales_package_list").DbBind("wms.stockout.Sales.stockPackageQuery", stockoutId);
                    break;
                default:
                    break;
            }
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // After the flag dialog closes, both the flag selector and the flag menu are refreshed
            // so they list any flags changed there.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCKOUT);
            Q("#trade_flag").DbRefresh();
            // The -2 argument passed to the menu refresh is given as it stands.
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#trade_flag")]
        [Command("#mnu_chg_flag > li")]
        void OnChgFlag(Element e)
        {
            // This handler serves both the flag selector and the flag menu items; for the
            // selector, picking an option marked unuse resets it to 0 and stops.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            // The selection is read before confirmation so an empty selection is reported without
            // a prompt.
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);
            int count = recIds.Count;
            if (count == 0)
            {
                Alert("请选择要标记的出库单据", false, "旺店通ERP旗舰版");
                return;
            }
            if (!Confirm("确定要修改标记吗?", "旺店通ERP旗舰版"))
            {
                return;
            }
            // A menu item gives its flag id through its value attribute, the selector through its
            // integer value.
            int flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            // A null or empty result means every order was flagged.
            IList rows = (IList)DB.Call("wms.stockout.Sales.chgFlag", recIds, flagId);
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "修改标记失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "出库单编号"},
                        {"error", "错误原因"}
                    },
                    Rows = rows,
                });
            }
            // More than 100 changed rows are rebound by id through refreshQuery; smaller sets go
            // through RefreshSelectedStockoutOrder. For example, 150 selected orders take the
            // DbBindIds path.
            if (count > 100)
            {
                Q("#stock_sales_list").DbBindIds("wms.stockout.Sales.refreshQuery", recIds);
            }
            else
            {
                RefreshSelectedStockoutOrder(recIds);
            }
        }

        /// <summary>
        /// 批量处理的公共方法
        /// </summary>
        private void BatchProcess(string sql, string tip, string title, bool chgid)
        {
            // Shared flow for simple batch calls: check selection, confirm with the given prompt,
            // call the given query name with the ids, refresh, and show any failures under the
            // given title.
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm(tip, "旺店通ERP旗舰版"))
            {
                return;
            }

            // The loading indicator receives the order count; the finally block below removes it
            // even when the call throws.
            baseLoading(recIds.Count);
            IList rows;

            // The call runs inside DB.Protect with a 180000 timeout.
            using (DB.Protect(true, 180000))
            {
                try
                {
                    rows = (IList)DB.Call(sql, recIds);
                    // The rows are refreshed before any error list opens, so the list shows the
                    // outcome of the successful orders.
                    RefreshSelectedStockoutOrder(recIds);

                    if (rows.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = title,
                            Key = "order_id",
                            Head = new TupleList
                            {
                                { "order_no", "出库单编号" },
                                { "error", "错误原因" }
                            },
                            Rows = rows,
                        });
                    }
                }
                finally
                {
                    baseUnLoading();
                }
            }
        }

        // 签入
        [Command("#mnu_checkin")]
        void OnChgStockoutCheckin()
        {
            BatchProcess("wms.stockout.Sales.checkin", "确定签入出库单嘛?", "出库单签入失败原因", false);
        }

        // 签出
        [Command("#mnu_checkout,#mnu_force_checkout")]
        void OnChgStockoutCheckout(Element e)
        {
            // Force checkout asks for a password before the selection is checked, and cancelling
            // that prompt ends the action; normal checkout sends an empty password.
            bool forceAction = e.Attr("id") == "mnu_force_checkout";
            var forcePwd = string.Empty;
            if (forceAction)
            {
                var pwdInput = new TextInput() { Title = "强制签出密码", Password = true };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pwdInput }) == IDOK)
                {
                    forcePwd = pwdInput.Value;
                }
                else
                {
                    return;
                }
            }

            // Selection and confirmation come after the password prompt, so a forced checkout with
            // no rows selected still asks for the password first.
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定签出出库单嘛?", "旺店通ERP旗舰版"))
            {
                return;
            }

            // Unlike BatchProcess, this call is not wrapped in DB.Protect.
            var rows = (IList)DB.Call("wms.stockout.Sales.checkout", recIds, forceAction ? forcePwd : string.Empty);
            RefreshSelectedStockoutOrder(recIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "出库单签出失败原因",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单编号" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
        }

        [Command("#wms_force_delivery")]
        void OnWmsForceDelivery()
        {
            // Works on one selected row only; its src_order_no becomes the key of the map sent to
            // the server.
            var el = Q("#stock_sales_list").SelectedRow();
            if (null == el)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }

            // Starts empty so the result check below works on the confirmed path, where it is
            // replaced by the server result.
            IList rows = new List<string>();
            IDictionary<string, object> forceDeliveryMap = new Dictionary<string, object>();
            var tid = el.Field("src_order_no").StringValue;
            var logisticsNoInput = new TextInput() { Title = "物流单号", Value = string.Empty };
            if (DoModal<Heigh2TextInputWindow, InputField[]>(null, new InputField[] { logisticsNoInput }) == IDOK)
            {
                string logisticsNo = logisticsNoInput.Value;
                // The logistics number must be 3 to 50 letters or digits; for example AB12 passes
                // and A-1 fails.
                if (!Regex.IsMatch(logisticsNo, "^[0-9a-zA-Z]{3,50}$"))
                {
                    Alert("物流单号不合法，限于数字、大小写英文字符并且长度不少于3位！", false, "旺店通ERP旗舰版");
                    return;
                }

                if (string.IsNullOrEmpty(tid) || string.IsNullOrEmpty(logisticsNo))
                {
                    Alert("订单编号或物流单号不可为空！", false, "旺店通ERP旗舰版");
                    return;
                }

                // The map holds a single entry linking the row's source order number to the typed
                // logistics number.
                forceDeliveryMap.Add(tid.ToString(), logisticsNo);

                // The warning is shown only after both values pass validation, just before the
                // call.
                if (!Confirm("该功能执行后不可撤销，请谨慎操作。是否确定进行wms强制发货？", "旺店通ERP旗舰版"))
                {
                    return;
                }
                rows = (IList)DB.Call("wms.stockout.Sales.wmsForceDelivery", forceDeliveryMap);
            }
            else
            {
                return;
            }


            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "wms强制发货错误信息",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "订单编号" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
            else
            {
                Alert("wms强制发货成功", false, "旺店通ERP旗舰版");
            }
        }

        // 线下预同步物流
        [Command("#mnu_pre_sync_logistic_offline")]
        [Click("#mnu_pre_sync_logistic_offline")]
        void OnCommandPreSyncLogisticiOffline(Element e)
        {
            // The selection must hold between 1 and 500 orders.
            List<int> stockoutOrderIds = Q("#stock_sales_list").SelectedRowsId(false);
            if (stockoutOrderIds.Count == 0)
            {
                Alert("请选择线下预同步物流的出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (stockoutOrderIds.Count > 500)
            {
                Alert("一次批量操作的上限为500单", false, "旺店通ERP旗舰版");
                return;
            }

            // 每次点击展示一次弹窗，客户重新选择开关
            string showSalesAlert = DB.Cfg.Get("logistics_sync_offline_alert_xiaoshou", string.Empty);
            // The confirmation window appears unless the setting equals no_alert, including when
            // the setting is empty; cancelling it ends the action.
            if (showSalesAlert == string.Empty || !showSalesAlert.Equals("no_alert"))
            {
                if (DoModal<SalesLogisticsSyncOfflineTempAlertWindow, object>(null, new object()) != IDOK)
                {
                    return;
                }
            }

            // The result is cast to a list of objects; a non-empty list holds the failures.
            IList<object> rows = (IList<object>)DB.Call("sales.LogisticsSync.logisticsSyncForOffline", stockoutOrderIds);
            // Failures open their own modal, and both of its outcomes end the handler.
            if (rows.Count > 0)
            {
                // 展示错误弹窗
                if (DoModal<SalesLogisticsSyncOfflineWindow, IList<object>>(null, rows) == IDOK)
                {
                    return;
                }
            }
            else
            {
                Alert("线下预同步物流成功", false, "旺店通ERP旗舰版");
            }
        }

        // 重新同步物流接口
        [Command("#mnu_sync_logistic_again")]
        [Click("#mnu_sync_logistic_again")]
        void mnuSyncLogisticAgain(Element e)
        {
            // Same 1 to 500 order limit as the offline pre-sync.
            List<int> stockoutOrderIds = Q("#stock_sales_list").SelectedRowsId(false);
            if (stockoutOrderIds.Count == 0)
            {
                Alert("请选择重新同步物流的出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (stockoutOrderIds.Count > 500)
            {
                Alert("一次批量操作的上限为500单", false, "旺店通ERP旗舰版");
                return;
            }

            // Failures go to the shared error list window rather than a dedicated modal.
            IList<object> rows = (IList<object>)DB.Call("wms.stockout.Sales.logisticsSyncAgain", stockoutOrderIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "重新同步物流失败原因",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                });
                return;
            }
            else
            {
                Alert("重新同步物流成功", false, "旺店通ERP旗舰版");
            }
        }

        [Command("#mnu_freeze,#mnu_unfreeze")]
        void OnChgStockoutFreeze(Element e)
        {
            // The menu item id decides between freezing and unfreezing; unfreezing asks for
            // confirmation before the selection is checked.
            bool freeze = e.Attr("id") == "mnu_freeze";
            if (!freeze && !Confirm("确定解冻出库单吗？", "旺店通ERP旗舰版"))
            {
                return;
            }
            int reasonId = 0;
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择出库单单", false, "旺店通ERP旗舰版");
                return;
            }
            // Freezing needs a reason chosen in the dialog; a cancelled dialog or reason 0 stops
            // the action.
            if (freeze)
            {
                ReasonSelectParams Param = new ReasonSelectParams();
                Param.Title = "冻结原因";
                Param.Type = OPER_REASON_TYPE.STOCKOUT_FREEZE;
                if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, Param) != IDOK)
                {
                    return;
                }
                reasonId = Param.ReasonID;
                if (reasonId == 0)
                {
                    Alert("请选择或者添加冻结原因", false, "旺店通ERP旗舰版");
                    return;
                }
            }

            // Unfreezing always sends reason 0.
            DB.Call("wms.stockout.Sales.freeze", recIds, freeze ? reasonId : 0);
            RefreshSelectedStockoutOrder(recIds);

            Alert(freeze ? "冻结成功" : "解冻成功", false, "旺店通ERP旗舰版");
        }

        [Command("#mnu_logistics_un_lock")]
        void OnStockLogisticsUnLock(Element e)
        {
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }

            // Failures are shown under a no column and without a Key value, unlike the other error
            // lists here.
            IList rows = (IList)DB.Call("wms.stockout.Sales.setLogisticsUnLockMask", recIds);

            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "物流单解锁错误信息",
                    Head = new TupleList
                        {
                            { "no", "出库单号" },
                            { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
        }

        [Command("#mnu_clear_position")]
        void OnClearOrderPosition()
        {
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择销售出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定要清除所选货位占用吗？", "旺店通ERP旗舰版"))
            {
                return;
            }

            // The result is cast to a concrete List<object> rather than IList.
            List<object> errorRows = (List<object>)DB.Call("wms.stockout.Sales.releasePosition", recIds);
            if (errorRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "问题订单列表",
                    Key = "order_id",
                    Head = new TupleList
                        {
                            { "order_no", "订单编号" },
                            { "error", "错误原因" }
                    },
                    Rows = errorRows,
                });
            }
        }

        // 驳回验货
        [Command("#mnu_revert_check")]
        void OnRevertCheck()
        {
            // Revert-to-check asks for a reason with AllowZero set, so reason 0 is accepted.
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择销售出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            RejectedCheckParams reasonParam = new RejectedCheckParams()
            {
                Type = OPER_REASON_TYPE.SALES_REVERT,
                AllowZero = true,
            };
            if (DoModal<RejectedCheckWindow, RejectedCheckParams>(null, reasonParam) != IDOK)
            {
                return;
            }

            // The first attempt sends no force password, along with the revert target and reserve
            // option chosen in the dialog.
            MakeStockoutOrderRevert(recIds, reasonParam.ReasonID, null, reasonParam.RevertToType, reasonParam.IsReleaseReserve);

        }

        // 撤销出库
        [Command("#mnu_revert_out")]
        void OnRevertOut()
        {
            // Confirmation comes before the selection check here.
            if (!Confirm("确定撤销出库?", "旺店通ERP旗舰版"))
            {
                return;
            }

            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择销售出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            // The whole list is refreshed, not only the selected rows.
            var rows = (IList)DB.Call("wms.stockout.Sales.unConsign", recIds);
            Q("#stock_sales_list").DbRefresh();
            if (rows.Count == 0)
            {
                HideErrorList();
                Alert("撤销出库成功", false, "旺店通ERP旗舰版");
            }
            else
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "出库单撤销出库失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
        }

        // 驳回出库单，id是订单的rec id
        private void MakeStockoutOrderRevert(List<int> orders, int reasonId, string forcePwd, int revertToType, bool isReleaseReserve)
        {
            // Runs the revert once without force; a clean result hides any earlier error list, and
            // failures open a list whose force button repeats the call for the rows picked in it
            // with a password.
            IList rows;
            using (DB.Protect(true, 180000))
            {
                // The whole list is refreshed after the call, whether it succeeded or not.
                rows = (IList)DB.Call("wms.stockout.Sales.revertToCheck", orders, reasonId, forcePwd, revertToType, isReleaseReserve);
                Q("#stock_sales_list").DbRefresh();
                if (rows.Count == 0)
                {
                    HideErrorList();
                    return;
                }
                // The force button is the only extra action on this error list.
                TupleList buttons = new TupleList()
                {
                    {"btn_force_revert", "强制驳回"},
                };
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "出库单驳回失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                    Buttons = buttons,
                    Click = (Window self, string btn) =>
                    {
                        // The ids come from the rows checked in the error list, not from the main
                        // list.
                        var ids = self.Q("#error_list").SelectedRowsId(true);
                        if (ids.Count == 0)
                        {
                            self.Alert("选择要驳回的订单", false, "旺店通ERP旗舰版");
                            return;
                        }
                        // GetForceRevertPwd sets doRevert as a side effect, so the field has to be
                        // read right after this call; a cancelled prompt leaves it false and
                        // nothing is sent.
                        var revertPwd = GetForceRevertPwd();
                        if (doRevert)
                        {
                            MakeStockoutOrderRevertNo(ids, reasonId, revertPwd, revertToType, isReleaseReserve);
                        }
                    },
                });
            }
        }

        // 强制驳回
        private void MakeStockoutOrderRevertNo(List<int> orders, int reasonId, string forcePwd, int revertToType, bool isReleaseReserve)
        {
            // Same call as the first attempt but with the force password and no force button, so
            // failures at this stage can only be read.
            using (DB.Protect(true, 180000))
            {
                IList rows = (IList)DB.Call("wms.stockout.Sales.revertToCheck", orders, reasonId, forcePwd, revertToType, isReleaseReserve);
                Q("#stock_sales_list").DbRefresh();
                if (rows.Count == 0)
                {
                    HideErrorList();
                    return;
                }
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "出库单驳回失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
        }

        /// <summary>
        /// 驳回验货强制密码
        /// </summary>
        protected string GetForceRevertPwd()
        {
            // The switch is queried once and cached in the field for the life of the window.
            if (forceRevertPwdOpen == null)
            {
                // 主动调用过一次
                forceRevertPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_revert_pwd");
            }

            // 如果未设置，则不需要密码
            if (!forceRevertPwdOpen.Value)
            {
                // With the switch off no prompt is shown, and the string 1 is sent as the
                // password.
                doRevert = true;
                return "1";
            }

            // 如果已设置，则需要输出密码
            var pwdInput = new TextInput() { Title = "请输入强制驳回密码:", Password = true };
            // With the switch on, the typed password is returned and doRevert is set; cancelling
            // returns an empty string with doRevert false.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pwdInput }) == IDOK)
            {
                doRevert = true;
                return pwdInput.Value;
            }

            // A false doRevert makes the error list click handler skip the forced call.
            doRevert = false;
            return string.Empty;
        }

        // 推送到WMS
        [Command("#mnu_push_wms")]
        void OnPushToWms()
        {
            // Push to WMS follows the check, confirm and call pattern but does not refresh the
            // rows afterwards.
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择销售出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定推送到WMS?", "旺店通ERP旗舰版"))
            {
                return;
            }
            // Success is reported only when the server returns no failures.
            var rows = (IList)DB.Call("wms.stockout.Sales.pushToWms", recIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "推送失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
            else
            {
                Alert("推送成功", false, "旺店通ERP旗舰版");
            }
        }


        [Command("#mnu_push_lbdj  li")]
        void OnPushLbdj(Element e)
        {
            // The target id comes from the clicked menu item's value attribute, and 0 means no
            // target was chosen.
            int wmsId = e.AttrInt("value", 0);
            if (wmsId == 0)
            {
                Alert("请选择鲁班仓库", false, "旺店通ERP旗舰版");
                return;
            }
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选需要推送鲁班到家的出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            // At most 100 orders can be pushed at a time.
            if (recIds.Count > 100)
            {
                Alert("一次批量操作的上限为100单", false, "旺店通ERP旗舰版");
                return;
            }

            IList rows;
            // The call and the result display both run inside DB.Protect with
            // messagePumpDelayExecTime as the timeout.
            using (DB.Protect(true, messagePumpDelayExecTime))
            {
                rows = (IList)DB.Call("wms.stockout.Sales.pushToLbdj", recIds, wmsId);
                if (rows.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "推送失败列表",
                        Key = "order_id",
                        Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                        Rows = rows,
                    });
                }
                else
                {
                    Alert("推送成功", false, "旺店通ERP旗舰版");
                }
            }
        }

        // 推送到分销
        [Command("#mnu_push_fenxiao")]
        void OnPushToFenxiao()
        {
            // Distribution push has the same shape as the WMS push, with its own success message.
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择销售出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定推送到分销?", "旺店通ERP旗舰版"))
            {
                return;
            }

            //推送分销结果
            var rows = (IList)DB.Call("wms.stockout.Sales.pushToFenxiao", recIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "推送失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
            else
            {
                // Shown when the server returns no failures.
                Alert("推送任务添加成功", false, "旺店通ERP旗舰版");
            }
        }

        //供销重新获取发货结果
        [Command("#mnu_refresh_gx_consign_result")]
        void OnRefreshGxConsignResult()
        {
            // Same check, confirm and call pattern; the rows are not refreshed afterwards.
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择销售出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定重新获取供销发货结果?", "旺店通ERP旗舰版"))
            {
                return;
            }
            var rows = (IList)DB.Call("wms.stockout.Sales.refreshGxConsignResult", recIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "获取失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
            else
            {
                Alert("获取供销发货结果成功", false, "旺店通ERP旗舰版");
            }
        }

        // 重算打包综合积分
        [Command("#mnu_recal_score")]
        void OnRecalPackScore()
        {
            List<int> ids = new List<int>();
            // The ids are gathered from checked rows that are not hidden, by walking those rows,
            // rather than through SelectedRowsId.
            ForEach((e) => ids.Add(e.RecId()), "#stock_sales_list > tr:checked:not([hidden])");
            if (ids.Count == 0)
            {
                Alert("请选择销售出库订单", false, "旺店通ERP旗舰版");
                return;
            }
            // At most 50 orders can be recalculated at a time.
            if (ids.Count > 50)
            {
                Alert("出库订单数量大于50，请重新选择", false, "旺店通ERP旗舰版");
                return;
            }
            if (!Confirm("确定重算打包综合积分?", "旺店通ERP旗舰版"))
            {
                return;
            }

            // The call's result is not read, so success is reported whenever it returns.
            DB.Call("wms.stockout.Sales.recalPackScore", ids);
            RefreshSelectedStockoutOrder(ids);

            Alert("重算成功", false, "旺店通ERP旗舰版");
        }

        [Command("#mnu_update_package_weight")]
        void OnUpdatePackageWeight()
        {
            // Selected ids decide between the per-package dialog and the single weight for all
            // orders.
            List<int> ids = Q("#stock_sales_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择出库单!", false, "旺店通ERP旗舰版");
                return;
            }

            IList rows = new List<string>();
            // The server returns a map of multi-package entries; it is empty when no selected
            // order has several packages.
            IDictionary<string, object> multiplePackage = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.checkMultipleLogistics", ids);
            // Only a single order with several packages gets one weight field per package; every
            // other case goes to the single-weight path.
            if (ids.Count == 1 && multiplePackage.Count > 0)
            {
                InputField[] decimalPlus = new InputField[multiplePackage.Count];
                IDictionary<string, DecimalInput> weightMap = new Dictionary<string, DecimalInput>();
                int indexI = 0;
                foreach (var package in multiplePackage)
                {
                    // Each value is split on commas into the logistics number and the current
                    // weight, so X1,1.5 gives a field titled with X1 and a starting value of 1.5.
                    string[] items = package.Value.ToString().Split(',');
                    DecimalInput weightInput = new DecimalInput() { Title = "重量(kg),物流单号:" + items[0].ToString(), Value = items[1].ToDecimal() };
                    weightMap.Add(package.Key.ToString(), weightInput);
                    decimalPlus[indexI] = weightInput;
                    indexI++;
                }
                if (DoModal<HeighTextInputWindow, InputField[]>(null, decimalPlus) == IDOK)
                {
                    // Weights are collected by the map's keys, so each weight is sent back under
                    // the key of its package.
                    IDictionary<string, decimal> weightPlus = new Dictionary<string, decimal>();
                    foreach (var package in weightMap)
                    {
                        var weight = package.Value.Value;
                        // The range check uses the integer form of each weight and accepts 0
                        // through 100000; one weight out of range cancels the whole update.
                        if (weight.ToInteger() < 0 || weight.ToInteger() > 100000)
                        {
                            Alert("输入的重量需在0 ~ 100000之间", false, "旺店通ERP旗舰版");
                            return;
                        }
                        weightPlus.Add(package.Key, weight);
                    }
                    rows = (IList)DB.Call("wms.stockout.Sales.updateMultiplePackageWeight", weightPlus);
                }
                else
                {
                    return;
                }
            }
            else
            {
                // A batch that includes multi-package orders asks for confirmation, since a single
                // weight is then applied to every selected order.
                if (multiplePackage.Count > 0)
                {
                    if (!Confirm("选择的出库单中包含多包裹,多包裹不支持批量更新重量,是否继续更新?", "旺店通ERP旗舰版"))
                    {
                        return;
                    }
                }
                // The single-weight dialog starts at 0.
                DecimalInput weightInput = new DecimalInput() { Title = "重量(kg):", Value = 0 };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { weightInput }) == IDOK)
                {
                    var weight = weightInput.Value;
                    if (weight.ToInteger() < 0 || weight.ToInteger() > 100000)
                    {
                        Alert("输入的重量在0 ~ 100000之间", false, "旺店通ERP旗舰版");
                        return;
                    }
                    // The same range rule applies, and the one weight is sent for all the ids.
                    rows = (IList)DB.Call("wms.stockout.Sales.updatePackageWeight", ids, weight.ToDecimal());
                }
                else
                {
                    return;
                }
            }

            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "更新包裹重量错误信息",
                    Key = "order_id",
                    Head = new TupleList
                        {
                            { "order_no", "出库单号" },
                            { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
            else
            {
                Alert("更新包裹重量成功", false, "旺店通ERP旗舰版");
            }

            // The rows are refreshed after both success and failure.
            RefreshSelectedStockoutOrder(ids);
        }

        [Command("#mnu_update_post_cost")]
        void OnUpdatePostCose()
        {
            // Postage can be updated for exactly one order; the dialog starts at 0.1.
            List<int> ids = Q("#stock_sales_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择出库单!", false, "旺店通ERP旗舰版");
                return;
            }

            // More than one selected order is refused.
            if (ids.Count > 1)
            {
                Alert("不支持批量更新!", false, "旺店通ERP旗舰版");
                return;
            }
            DecimalInput cost = new DecimalInput() { Title = "称重预估邮资:", Value = 0.1M };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { cost }) != IDOK)
            {
                return;
            }
            // The call's result is not read, so success is always reported after it returns.
            DB.Call("wms.stockout.Sales.updatePostCost", ids[0], cost.Value);
            Alert("更新成功!", false, "旺店通ERP旗舰版");
            RefreshSelectedStockoutOrder(ids);
        }

        // 从WMS查询订单
        [Command("#mnu_query_wms")]
        void OnQueryFromWms()
        {
            List<int> recIds = Q("#stock_sales_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择销售出库订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定从WMS进行查询嘛?", "旺店通ERP旗舰版"))
            {
                return;
            }

            var rows = (IList)DB.Call("wms.stockout.Sales.queryFromWms", recIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "查询失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Rows = rows,
                });
            }
            else
            {
                Alert("查询成功", false, "旺店通ERP旗舰版");
            }
        }

        private bool ShowErrorList(RowSet rows, List<int> ids, int reasonId, int logisticsStatus, int sendBillStatus)
        {
            // Takes a RowSet of revert failures for the given ids and removes from the list every
            // row that did not fail; returns false when nothing failed and true otherwise.
            var table = Q("#stock_sales_list");
            // With no failures every submitted row is destroyed and any earlier error list is
            // hidden.
            if (rows.Count == 0)
            {
                foreach (var id in ids)
                {
                    Q(string.Format("#stock_sales_list > tr[rec_id={0}]", id)).Destroy();
                }
                HideErrorList();
                return false;
            }

            List<IDictionary<string, object>> errorRows = rows.ToList();
            // errorIndex walks errorRows while i walks ids. This relies on errorRows following the same
            // order as ids, holding only ids from that list. For example, with ids [3,5,8] and
            // errors for [5], rows 3 and 8 are removed and row 5 stays.
            int errorIndex = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                int id = ids[i];
                // Once every error row is matched, every remaining id succeeded, so its row is
                // removed without reading errorRows[errorIndex], which would be out of range.
                if (errorIndex == errorRows.Count && i < ids.Count)
                {
                    // 后续全部是成功的
                    table.Q(string.Format("tr[rec_id={0}]", id)).Destroy();
                    continue;
                }
                if (ids[i] != (int)errorRows[errorIndex]["rec_id"])
                {
                    // 如果不同则这条记录是成功的
                    table.Q(string.Format("tr[rec_id={0}]", id)).Destroy();
                }
                else
                {
                    // 指向下一条错误记录
                    errorIndex++;
                }
            }
            // This is always true here, since the empty case returned earlier.
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "驳回失败列表",
                    Key = "order_id", // 用于筛选
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Buttons = new TupleList
                    {
                        {"btn_force_revert", "强制驳回", "stock_salesout_orders_force_revert"},
                    },
                    Click = (Window self, string btnId) =>
                    {
                        ErrorListHandle(self, btnId, reasonId, logisticsStatus, sendBillStatus);
                    },
                    Rows = errorRows,
                });
            }

            // True means failures remain and an error list with a force button is now shown.
            return true;
        }

        /// <summary>
        /// The force button runs the revert check again for the rows checked in the error list with
        /// a trailing 1, then passes the result back to ShowErrorList, which may open another error
        /// list.
        /// </summary>
        private void ErrorListHandle(Window self, string btnId, int reasonId, int logisticsStatus, int sendBillStatus)
        {
            switch (btnId)
            {
                case "btn_force_revert":
                    {
                        List<int> ids = self.Q("#error_list").SelectedRowsId(true);
                        if (ids.Count == 0)
                        {
                            self.Alert("选择订单", false, "旺店通ERP旗舰版");
                            return;
                        }
                        // reasonId, logisticsStatus and sendBillStatus are the values captured
                        // when the error list was created.
                        RowSet checkRows = DB.Rows("stockout_order_revert_check", ids, reasonId, logisticsStatus, sendBillStatus, 1);
                        ShowErrorList(checkRows, ids, reasonId, logisticsStatus, sendBillStatus);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 取消拦截，undo block
        /// </summary>
        /// <param name="e"></param>
        [Command("#mnu_unblock")]
        void OnUnblojckStockoutOrder(Element e)
        {
            // Unblocking confirms once, runs without force, then refreshes the selected rows
            // whatever the result.
            Element tlb = Q("#stock_sales_list");
            List<int> recIds = tlb.SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定取消拦截？", "旺店通ERP旗舰版"))
            {
                return;
            }

            // Passes force as false; the error list it may open offers the forced retry.
            MakeStockoutOrderUnblock(recIds, "取消拦截错误列表", false);
            RefreshSelectedStockoutOrder(recIds);
        }

        /// <summary>
        /// 批量补拣
        /// </summary>
        /// <param name="e"></param>
        [Command("#mnu_batch_picked")]
        void OnBatchPickedStockoutOrder(Element e)
        {
            // Batch re-picking needs exactly one warehouse chosen in the filter bar.
            int[] selectWarehouseIds = (int[])Q("[qp=warehouse_id]").Value;
            int zoneId = 0;
            if (selectWarehouseIds == null || selectWarehouseIds.Length > 1)
            {
                Alert("请选择单一仓库(批量补拣仅允许选择单一仓库)", false, "旺店通ERP旗舰版");
                return;
            }
            Element tlb = Q("#stock_sales_list");
            var recIds = tlb.SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            int warehouseId = selectWarehouseIds[0];
            // The server filters the selection to the orders that still lack picks; an empty
            // result ends the action with a message.
            IList lackStockoutOrders = (IList)DB.Call("wms.stockout.Sales.fetchBatchPickedStockoutOrder", recIds, warehouseId);
            if (lackStockoutOrders.Count == 0)
            {
                Alert("没有需要补拣的订单", false, "旺店通ERP旗舰版");
                return;
            }
            // The dialog receives the warehouse and the count of orders needing picks, and returns
            // the chosen zone.
            BatchLackPicParams Params = new BatchLackPicParams();
            Params.warehouseId = warehouseId;
            Params.needBatchLackPickedCount = lackStockoutOrders.Count;
            if (DoModal<BatchLackPickWindow, BatchLackPicParams>(null, Params) != IDOK)
            {
                return;
            }
            // A zone of 0 means none was chosen, and the action stops.
            zoneId = Params.zoneId;
            if (zoneId == 0)
            {
                Alert("请选择需要补拣的货区", false, "旺店通ERP旗舰版");
                return;
            }
            // The list of lacking orders from the server is sent, not the original selection.
            IList errorRows = (IList)DB.Call("wms.stockout.SalesPick.fetchBatchLackStockoutOrderPicked", lackStockoutOrders, warehouseId, zoneId);
            if (errorRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "补拣失败列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单" },
                        { "error", "错误原因" }
                    },
                    Rows = errorRows,
                });
            }
            else
            {
                Alert("批量补拣完成", false, "旺店通ERP旗舰版");
            }
        }

        /// <summary>
        /// 取消拦截
        /// </summary>
        private void MakeStockoutOrderUnblock(List<int> ids, string error, bool force)
        {
            // The force flag is passed straight through; failures open a list whose button retries
            // with force true.
            IList rows = (IList)DB.Call("wms.stockout.Sales.clearBlock", ids, force);
            // A null result is treated like an empty one, and both hide any earlier error list.
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = error,
                    Buttons = new TupleList
                    {
                        {"btn_force_unblock", "强制取消拦截" }
                    },
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "出库单编号" },
                        { "error", "错误原因" }
                    },
                    Click = (Window self, string btn) => { unblockErrorHandle(self, btn); },
                    Rows = rows,
                });
            }
            else
            {
                HideErrorList();
            }
        }

        /// <summary>
        /// 强制取消拦截
        /// </summary>
        /// <param name="btnId"></param>
        private void unblockErrorHandle(Window self, string btnId)
        {
            switch (btnId)
            {
                case "btn_force_unblock":
                    // The ids come from the rows checked in the error list.
                    List<int> unblockIds = self.Q("#error_list").SelectedRowsId(true);
                    if (unblockIds.Count == 0)
                    {
                        self.Alert("请选择订单", false, "旺店通ERP旗舰版");
                        return;
                    }
                    // The confirmation is raised on this window, not on the error list window.
                    if (!Confirm("确定强制取消拦截？", "旺店通ERP旗舰版"))
                    {
                        return;
                    }
                    // The forced retry can open a new error list, which replaces errorWin.
                    MakeStockoutOrderUnblock(unblockIds, "取消拦截错误列表", true);
                    RefreshSelectedStockoutOrder(unblockIds);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Rebinds just the given rows through batchQuery, matched by stockout_id, with
        /// stockoutQuery named as the list's query.
        /// </summary>
        private void RefreshSelectedStockoutOrder(List<int> ids)
        {
            // ShowConsignErrorList and ErrorListConfirmHandle make the same call directly.
            this.RebindSelected("#stock_sales_list", "wms.stockout.Sales.batchQuery", "stockout_id", ids, "wms.stockout.Sales.stockoutQuery");
        }

        // 完成
        [Command("#mnu_confirm")]
        void OnClickConfirm()
        {
            // Consigning starts from the selected rows and a confirmation prompt.
            List<int> ids = Q("#stock_sales_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要确认发货订单", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定完成发货吗？", "旺店通ERP旗舰版"))
            {
                return;
            }
            // The callback is passed along to every consign error list created from this action.
            MakeStockoutOrderConfirm(ids, () => { OnClickConfirm(); });

        }

        /// <summary>
        /// Runs the normal consign and hands the result, ids and callback to ShowConsignErrorList.
        /// </summary>
        private void MakeStockoutOrderConfirm(List<int> orders, Action cb)
        {
            IList rows;
            using (DB.Protect(true, messagePumpDelayExecTime))
            {
                // An empty password means a normal, unforced consign.
                rows = (IList)DB.Call("wms.stockout.Sales.consign", orders, string.Empty);
            }
            // Called after DB.Protect has been released.
            ShowConsignErrorList(rows, orders, cb);
        }

        //发货错误列表
        private void ShowConsignErrorList(IList rows, List<int> ids, Action cb)
        {
            // With no failures, any earlier error list is hidden and the rows are rebound.
            if (rows.Count == 0)
            {
                HideErrorList();
                // The same rebind that RefreshSelectedStockoutOrder performs.
                this.RebindSelected("#stock_sales_list", "wms.stockout.Sales.batchQuery", "stockout_id", ids, "wms.stockout.Sales.stockoutQuery");

                return;
            }
            // Failures open a list with a force button; the rows are still refreshed afterwards so
            // successful orders show their new state.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "确认出库失败列表",
                Key = "order_id", // 用于筛选
                Head = new TupleList
                    {
                        { "order_name", "波次序号" },
                        { "order_no", "物流单" },
                        { "error", "错误原因" }
                    },
                Buttons = new TupleList
                    {
                        {"btn_force_confirm", "强制出库"},
                    },

                Click = (Window self, string btn) => { ErrorListConfirmHandle(self, btn, cb); },
                Rows = rows,
            });
            // Runs after the error list is shown.
            RefreshSelectedStockoutOrder(ids);
        }

        /// <summary>
        /// The force button asks for a password over the error list and runs consign again for the
        /// rows checked in it.
        /// </summary>
        private void ErrorListConfirmHandle(Window self, string btnId, Action cb)
        {
            switch (btnId)
            {
                case "btn_force_confirm":
                    {
                        var ids = self.Q("#error_list").SelectedRowsId(true);
                        if (ids.Count == 0)
                        {
                            self.Alert("选择订单", false, "旺店通ERP旗舰版");
                            return;
                        }
                        TextInput pwdInput = new TextInput() { Title = "请输入强制发货的密码：", Password = true };
                        // The error list window is the owner of the password prompt, and
                        // cancelling ends the handler.
                        if (DoModal<TextInputWindow, InputField[]>(self, null, new InputField[] { pwdInput }) != IDOK)
                            return;
                        var pwd = pwdInput.Value;
                        IList rows;
                        using (DB.Protect(true, messagePumpDelayExecTime))
                        {
                            // The typed password is sent to the same consign call that the normal
                            // path uses with an empty one.
                            rows = (IList)DB.Call("wms.stockout.Sales.consign", ids, pwd);
                        }
                        // The rows are rebound here and again in ShowConsignErrorList.
                        this.RebindSelected("#stock_sales_list", "wms.stockout.Sales.batchQuery", "stockout_id", ids, "wms.stockout.Sales.stockoutQuery");
                        // Further failures replace errorWin with a new list offering the same
                        // button.
                        ShowConsignErrorList(rows, ids, cb);
                    }
                    break;
                default:
                    break;
            }
        }

        // 加便签
        [Click("#btn_add_note")]
        void OnAddNote()
        {
            // The note tab's tab_key attribute holds the rec id of the row it was bound for; 0
            // means no row has been bound.
            int recId = Q("[name=note_list]").AttrInt("tab_key", 0);
            if (recId == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }

            // The row is looked up again by rec_id so its data attributes can be read.
            Element tr = Q(string.Format("[rec_id={0}]", recId));
            if (tr == null)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }

            // Notes belong to the source order, so its id must be non-zero.
            int orderId = tr.GetData("src_order_id", 0); // 订单ID
            if (orderId == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }

            // A status of 5 is refused, as the alert says, for cancelled orders.
            if (tr.GetData("status", 0) == 5)
            {
                Alert("已取消订单不可添加便签", false, "旺店通ERP旗舰版");
                return;
            }
            NoteEditParams Param = new NoteEditParams();
            Param.Type = 1;
            Param.OrderId = orderId;
            if (DoModal<NoteEditWindow, NoteEditParams>(null, Param) == IDOK)
            {
                // The note count is written to every list row with that source order id, then to
                // the badge, and the note list is reloaded.
                Q(string.Format("#stock_sales_list > tr[data-src_order_id={0}]", orderId)).SetData("note_count", Param.NoteCount);
                Q("#note_count").SetValue(Param.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }

        // 修改/双击
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        void OnModifyNote()
        {
            // Editing works on the checked, visible note row; with none checked nothing happens.
            Element tlb = Q("#note_list > tr:checked:not([hidden])");
            if (tlb == null)
            {
                return;
            }
            NoteEditParams Param = new NoteEditParams();
            // The note's rec id, text and type go to the editor, which saves over the existing
            // note.
            Param.NoteRecId = tlb.RecId();
            Param.Message = tlb.Field("message").Text;
            Param.Type = tlb.GetData("type", 0);
            if (DoModal<NoteEditWindow, NoteEditParams>(null, Param) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        /// <summary>
        /// 按订单导入打包员，拣货员
        /// </summary>
        [Click("[import_code='import_packager_picker'] button")]
        void OnImportByTradeNo(Element e)
        {
            // The import section named by import_code handles the import itself; false is passed
            // as it stands.
            Q("[import_code='import_packager_picker']").Import(false);
        }

        /// <summary>
        /// 更新电话模糊显示
        /// </summary>
        private void UpdatePhoneFuzzy()
        {
            // Marks each trade detail field whose value contains an asterisk with the fuzzy
            // attribute; receiver_mobile also loses its virtual_mobile attribute first.
            Element element;
            element = Q("#sales_trade_detail").Field("receiver_mobile");
            string receiver_mobile = element.StringValue;
            // Removed on every bind, so the attribute is not carried over from a previously bound
            // row.
            element.RemoveAttr("virtual_mobile");
            // Only an asterisk in the value sets fuzzy; this method never removes it.
            if (receiver_mobile.Contains("*"))
            {
                element.SetAttr("fuzzy", string.Empty);
            }

            element = Q("#sales_trade_detail").Field("receiver_telno");
            string receiver_telno = element.StringValue;
            if (receiver_telno.Contains("*"))
            {
                element.SetAttr("fuzzy", string.Empty);
            }

            element = Q("#sales_trade_detail").Field("buyer_nick");
            string buyer_nick = element.StringValue;
            if (buyer_nick.Contains("*"))
            {
                element.SetAttr("fuzzy", string.Empty);
            }

            element = Q("#sales_trade_detail").Field("receiver_name");
            string receiver_name = element.StringValue;
            if (receiver_name.Contains("*"))
            {
                element.SetAttr("fuzzy", string.Empty);
            }

            element = Q("#sales_trade_detail").Field("receiver_address");
            string receiver_address = element.StringValue;
            if (receiver_address.Contains("*"))
            {
                element.SetAttr("fuzzy", string.Empty);
            }
        }

        // 点击查看手机号
        [MouseUp("#receiver_mobile,#receiver_telno,#buyer_nick,#receiver_name,#receiver_address")]
        void OnShowPhone(Element e, MouseArguments evt)
        {
            // Only a click on the field's icon acts; clicks on the text are ignored.
            if (!evt.IsOnIcon)
            {
                return;
            }
            // The trade id comes from the tab_key of the nearest sales_trade ancestor.
            int tradeId = e.P("[name=sales_trade]", 0).Attr("tab_key").ToInteger();
            PddViewCheckWindow viewer = new PddViewCheckWindow();
            // The field name from the clicked element tells the viewer which value to show; the
            // other arguments are passed as they stand.
            viewer.setPddVirtualFields(e, 1, tradeId, e.Attr("field"), false);
        }

        // 键盘上下键快速查看物流踪迹
        [KeyUp("#stock_sales_list")]
        void OnKeyUp(Element e, KeyArguments evt)
        {
            // Acts only when a track window with this name already exists; otherwise key presses
            // do nothing here.
            var frame = (LogisticsTrackfastWindow)LogisticsTrackfastWindow.FromName("LogisticsTrackfastWindow");
            if (frame != null)
            {
                // Escape ends the track window; the key check below then returns, because Escape
                // is neither up nor down.
                if (evt.KeyCode == (uint)KeyCode.VK_ESCAPE)
                {
                    //关闭界面
                    frame.EndDialog(IDOK);
                }

                // Only the up and down arrows continue.
                if (evt.KeyCode != (uint)KeyCode.VK_UP && evt.KeyCode != (uint)KeyCode.VK_DOWN)
                {
                    return;
                }

                // The newly selected row supplies the logistics id, number and receiver mobile.
                Element tr = e.SelectedRow();
                int logisticsId = tr.GetData("logistics_id", 0);
                string logisticsNo = tr.Field("logistics_no").StringValue;
                string phone = tr.Field("receiver_mobile").StringValue;
                // Only the last four characters of the mobile are passed on, so 12345678 gives
                // 5678; four characters or fewer give an empty string.
                if (phone.Length > 4) phone = phone.Substring(phone.Length - 4, 4);
                else phone = string.Empty;
                LogisticsTrackParams Param = new LogisticsTrackParams();
                Param.logisticsId = logisticsId;
                Param.logisticsNo = logisticsNo;
                Param.phone = phone;

                // An empty logistics number closes the track window instead of loading it.
                if (logisticsNo == string.Empty)
                {
                    Alert("物流单号为空或对应出库单未出库", false, "旺店通ERP旗舰版");
                    frame.EndDialog(IDOK);
                    return;
                }

                // The existing window is reinitialised with the new row's values and shown again.
                frame.Init(Param);
                frame.ShowWindow(IDOK);
            }
        }

        // 点击查看物流踪迹
        [MouseClick("#stock_sales_list > tr > td[field=logistics_no]")]
        void OnLogisticsTrace(Element e, MouseArguments evt)
        {
            // Only a click on the icon in the logistics number cell opens tracking.
            if (!evt.IsOnIcon)
            {
                // 单号列
                return;
            }
            // An empty number shows a message and closes any open track window.
            string no = e.StringValue;
            if (no == string.Empty)
            {

                Alert("物流单号为空", false, "旺店通ERP旗舰版");
                var frame = (LogisticsTrackfastWindow)LogisticsTrackfastWindow.FromName("LogisticsTrackfastWindow");
                if (frame != null)
                {
                    frame.EndDialog(IDOK);
                }
                return;
            }

            // Phone and logistics id come from the cell's parent row, with the same four-character
            // rule as in OnKeyUp.
            string phone = e.Parent.Field("receiver_mobile").StringValue;
            if (phone.Length > 4) phone = phone.Substring(phone.Length - 4, 4);
            else phone = string.Empty;
            // A missing logistics id defaults to 0.
            int logisticsId = e.Parent.GetData("logistics_id", 0);
            LogisticsTrackParams Param = new LogisticsTrackParams();
            Param.logisticsId = logisticsId;
            Param.logisticsNo = no;
            Param.phone = phone;
            int shopId = e.Parent.GetData("shop_id", 0);
            // The shop and logistics id pair looks up a setting map; a null map leaves Param.type
            // unchanged.
            IDictionary<string, object> logisticsMap = (IDictionary<string, object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointByShop", shopId, logisticsId);
            if (logisticsMap != null)
            {
                // A trace_type other than 3, with 3 as the default when the key is missing, sets
                // Param.type to 1.
                int traceType = (int)logisticsMap.GetValue("trace_type", 3);
                if (traceType != 3)
                {
                    Param.type = 1;
                }
            }
            // Opens a new track window instead of reusing the fast one.
            OpenNewWindow.Show(this, Param);
        }

        /// <summary>
        /// 出库单商品汇总
        /// </summary>
        [Click("#btn_stock_goods_gather")]
        void OnClickStockGoodsGather()
        {
            // The goods summary takes the selected stockout ids and needs at least one.
            List<int> stockoutIds = Q("#stock_sales_list").SelectedRowsId(false);
            if (stockoutIds.Count == 0)
            {
                Alert("请选择出库单！", false, "旺店通ERP旗舰版");
                return;
            }

            GoodsStockGatherParams Param = new GoodsStockGatherParams();
            Param.stockoutIds = stockoutIds;
            // The modal's result is not read.
            DoModal<SalesQueryGoodsStockWindow, GoodsStockGatherParams>(null, Param);
        }
    }
}
