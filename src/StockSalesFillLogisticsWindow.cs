/*
 * Lets the user enter or obtain logistics (waybill) numbers for the sales stock-out orders passed
 * in `args`, save them, and optionally hand off to a print callback. OnLoad reads the carrier's
 * cached settings and chooses a numbering rule. It also decides whether numbers are typed in or
 * allocated electronically (non-zero `ebill_api`), then binds one table row per order. The fill
 * button either generates a run of numbers from a seed cell or allocates e-bill numbers per
 * warehouse. Save posts every row's number and shows server-side rejections with a force-save
 * retry. Print only runs the caller's callback after checking that no row is left without a
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections;

namespace LorreZo.Control
{
    [Window(
        View = "stock/stock_sales/stock_sales_print_logistics_no.html",
        Title = "填写物流单号",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 900,
        Height = 600)]

    class StockSalesFillLogisticsWindow : BaseWindow<SelectOrders>
    {
        public StockSalesFillLogisticsWindow()
        {
        }

        protected override void OnLoad()
        {
            // Both print buttons stay hidden unless the caller set `printBtn`, so the dialog can
            // only be closed with result 1 through a print path when it was opened for printing.
            if (!args.printBtn)
            {
                this.ForEach(it =>
                {
                    it.SetStyleAttr("display", "none");
                }, "#btn_save_print,#btn_print");
            }
            string logistics_name = Cache.GetItem("setting.Logistics.salesAll:logistics_name", args.logisticsId, "无");
            Q("#logisitcs_name").SetValue(logistics_name);

            // Carrier type codes 3, 45 and 55 share rule 2, codes 8, 19 and 38 get rules 3, 4 and
            // 5, and every other code falls back to rule 1; for example type 45 selects rule 2.
            int logistics_type = Cache.GetItem("setting.Logistics.salesAll:logistics_type", args.logisticsId, "0").ToInteger();
            //判断物流类型 对应左侧checkbox选项
            int ruleIndex;
            switch (logistics_type)
            {
                case 3: //顺丰
                case 45: //顺丰手写
                case 55://顺丰B2C
                    ruleIndex = 2;
                    break;
                case 8: //邮政
                    ruleIndex = 3;
                    break;
                case 19: //EMS
                    ruleIndex = 4;
                    break;
                case 38: //圆通快运
                    ruleIndex = 5;
                    break;
                default:
                    ruleIndex = 1;
                    break;
            }

            int ebill_api = Cache.GetItem("setting.Logistics.salesAll:ebill_api", args.logisticsId, "0").ToInteger();
            // For an electronic-bill carrier the numbers come from the allocation service, so the
            // rule is forced to 0 and locked, and the window root gets an `ebill` attribute.
            if (ebill_api != 0)
            {
                SetAttr("ebill", string.Empty);
                ruleIndex = 0;
                Q("#rule").SetState(ElementState.STATE_DISABLED);
            }

            Q("#rule").SetValue(ruleIndex);

            // The auto-increment value only applies to rule 1, so any other rule, including the
            // e-bill rule 0, leaves that input disabled.
            if (ruleIndex != 1)
            {
                Q("#auto_inc_val").SetState(ElementState.STATE_DISABLED);
            }

            // Insure type 4 swaps in a row template with an insured-amount column and appends its
            // header before binding, so `DbBind` builds rows from that template; AllocELogisticsNO
            // later detects this mode by comparing the `row_template` attribute.
            if (DB.Call("setting.Logistics.getInsureType", args.logisticsId).ToInteger() == 4)
            {
                Q("#trade_list").SetAttr("row_template", "#trade_list_insure_template > tr");
                Q("#trade_list").Append(Q("#trade_list_insure_header > tr"));
            }
            Q("#trade_list").DbBind("wms.stockout.Sales.fetchForFillLogistics", args.orders);

            // Child 0 is the header row, so more than one child means at least one order row
            // exists; focus is set after a 10 ms timeout rather than straight away.
            if (ebill_api == 0 && (Q("#trade_list").ChildrenCount > 1)) //只有这种状态才需要自动获取焦点定位，其他状态定位以后操作行为而定
            {
                Element firstValidTr = Q("#trade_list").Child(1);
                if (firstValidTr != null)
                {
                    Element td = firstValidTr.Field("logistics_no");
                    Window.SetTimeout(() =>
                    {
                        td.SetState(ElementState.STATE_FOCUS);
                    }, 10, false);
                }
            }
        }

        protected override void OnUnload()
        {

        }

        [Click("#btn_fill")]
        private void OnFillLogisticsNO()
        {
            // In manual mode the current cell supplies the seed number; when it is empty, the
            // previous row's number is used, and a header or missing row there means there is no
            // seed.
            if (!Validate())
            {
                return;
            }
            int ebill_api = Cache.GetItem("setting.Logistics.salesAll:ebill_api", args.logisticsId, "0").ToInteger();
            if (ebill_api > 0)
            {
                AllocELogisticsNO();
            }
            else
            {
                Element trade_list = Q("#trade_list");
                Element currentTd = trade_list.Q("td:current");
                if (currentTd == null)
                {
                    Alert("请选择开始填写的位置");
                    return;
                }

                Element tr = currentTd.P("tr");
                string fromNo = currentTd.StringValue.Trim();

                if (string.IsNullOrEmpty(fromNo))
                {
                    tr = tr.Prev();
                    if (tr == null || tr.Test(".header"))
                    {
                        Alert("请填写第一个物流单号");
                        return;
                    }


                    currentTd = tr.Field("logistics_no");
                    fromNo = currentTd.StringValue.Trim();
                    if (string.IsNullOrEmpty(fromNo))
                    {
                        Alert("请填写第一个物流单号");
                        return;
                    }
                }

                // Generation starts on the row after the seed row, so the seed number itself is
                // kept; for example a seed at index 2 and a checked row at index 5 give fromRow 3
                // and toRow 6, so count 3 numbers fill rows 3 to 5.
                int fromRow = tr.Index + 1;

                Element currentRow = trade_list.Q(":root > tr:checked");
                int toRow = 0;
                if (currentRow != null)
                {
                    toRow = currentRow.Index + 1;
                }

                // With no checked row, or one at or above the start, the range runs to the last
                // row, so ChildrenCount minus fromRow numbers are requested.
                if (toRow <= fromRow)
                {
                    toRow = trade_list.ChildrenCount;
                }

                int ruleIndex = Q("#rule").IntegerValue;
                int autoIncVal = Q("#auto_inc_val").IntegerValue;

                int count = toRow - fromRow;
                List<object> rows;
                using (DB.Protect(true, 180000))
                {
                    rows = (List<object>)DB.Call("wms.stockout.Sales.generateLogisticsNO", args.logisticsId, ruleIndex, count, fromNo, autoIncVal);
                }
                int j = 0;
                // Rows are filled in order and the loop stops at the first order whose waybill is
                // printing (status 1) or already printed; rows before it keep their new numbers
                // and the later generated numbers are not used.
                for (; fromRow < toRow; fromRow++)
                {
                    tr = trade_list.Child(fromRow);
                    int logistics_print_status = tr.GetData("logistics_print_status", 0);
                    if (logistics_print_status > 0)
                    {
                        Alert("订单" + tr.Q("td[field=src_order_no]").StringValue + (logistics_print_status == 1 ? "正在打印" : "已打印") + "物流单，不可修改物流单号");
                        break;
                    }
                    currentTd = tr.Field("logistics_no");
                    currentTd.SetValue(rows[j]);
                    j++;
                }

                trade_list.Update();
            }
        }

        /// <summary>
        /// Every row must get a number, so the row-id list decides between immediate allocation and
        /// the bulk path; with no rows nothing happens.
        /// </summary>
        private void AllocELogisticsNO()
        {
            Element trade_list = Q("#trade_list");
            List<int> stockoutIdList = trade_list.AllRowsId();
            if (stockoutIdList.Count == 0)
            {
                return;
            }

            // The bulk threshold is 100 unless the auto-switch setting is on, in which case a
            // configured threshold (default 100) is used; for example 150 rows with the switch off
            // exceed 100.
            int isAutoExceedCount = DB.Cfg.Get("auto_sys_ebill_manual_to_auto", 0);
            int exceedCount = 100;
            if (isAutoExceedCount != 0)
            {
                exceedCount = DB.Cfg.Get("sys_ebill_manual_to_auto", 100);
            }

            if (stockoutIdList.Count > exceedCount)
            {
                // Insured-amount mode cannot go through the bulk path, because the per-row amounts
                // are only sent by the per-warehouse allocation below, so it only shows the limit.
                if ("#trade_list_insure_template > tr".Equals(Q("#trade_list").Attr("row_template")))
                {
                    Alert(string.Format("自定义保价金额一次性获取面单数量不能超过{0}条", exceedCount));
                }
                else
                {
                    using (DB.Protect(true, 180000))
                    {
                        // Oversized batches are handed to the server for automatic e-bill
                        // retrieval and the dialog closes with result 1 without filling any row.
                        DB.Call("wms.stockout.Sales.updateStockOrderToEbill", stockoutIdList, args.logisticsId);
                    }
                    Alert("所选单据处理成功，由于单据过多，已进入自动获取，请手动刷新当前页面");
                    EndDialog(1);
                }
                return;
            }
            List<object> allocated = new List<object>();

            // Only the warehouse ids are read from this map; the rows for each warehouse are
            // picked from the table by their `data-warehouse_id` attribute.
            Dictionary<int, List<int>> stockoutId2Warehouse = args.warehouse2StockoutId;

            using (DB.Protect(true, 180000))
            {
                foreach (var w2slist in stockoutId2Warehouse)
                {
                    int warehouseId = w2slist.Key;
                    //每一波次的出库id列表分配
                    List<Dictionary<string, object>> allocLogisticsNoDtos = new List<Dictionary<string, object>>(stockoutIdList.Count);
                    trade_list.A(string.Format("tr[data-warehouse_id={0}]", warehouseId)).ForEach(
                    tr =>
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>();
                        item.Add("stockout_id", tr.RecId());
                        // The insured amount is sent only when the row has an `insure_amount`
                        // field, which happens when the insure template is in use.
                        if (tr.Exists("[insure_amount]"))
                        {
                            item.Add("insure_amount", tr.Q("[insure_amount]").DecimalValue);
                        }
                        allocLogisticsNoDtos.Add(item);
                    });

                    IList<object> logisticsNoMap = (IList<object>)DB.Call("wms.stockout.Sales.allocLogisticsNO", warehouseId, allocLogisticsNoDtos, args.logisticsId);

                    allocated.AddRange(logisticsNoMap);
                }
            }

            if (allocated.Count > 0)
            {
                // The service answers with `order_id` and `order_no` pairs, and each number is
                // written into the row whose `rec_id` matches the order id.
                foreach (IDictionary<string, object> row in allocated)
                {
                    int order_id = row["order_id"].ToInteger();
                    trade_list.Q(string.Format(":root > tr[rec_id={0}]", order_id)).Field("logistics_no").SetValue(row["order_no"]);
                }
                trade_list.Update();
            }
        }

        [Click("#btn_save,#btn_save_print")]
        private void OnClickSave(Element e)
        {
            // A failed or cancelled save keeps the dialog open; after a successful save, the print
            // button closes with 1 and the save button with 2.
            if (!SaveLogisticsNO(false))
            {
                return;
            }

            string id = e.Attr("id");
            if (id == "btn_save_print")
            {
                // When there is no callback, the save-and-print path still closes with 1 and
                // leaves printing to the caller.
                if (args.printCb != null) { //外部回调
                    if (checkNoLogisticsNo())
                    {
                        return;
                    }

                    args.printCb ();
                }

                EndDialog(1);
            }
            else
            {
                EndDialog(2);
            }
        }

        private bool SaveLogisticsNO(bool force)
        {
            // For e-bill carriers this reports success straight away and posts nothing.
            int ebill_api = Cache.GetItem("setting.Logistics.salesAll:ebill_api", this.args.logisticsId, "0").ToInteger();
            if (ebill_api > 0)
            {
                return true;
            }
            // This local list hides the `args` field, which is why the field is reached through
            // `this.args` here.
            List<Dictionary<string, object>> args = new List<Dictionary<string, object>>();

            Element trade_list = Q("#trade_list");

            bool warring = true;
            foreach (Element tr in trade_list.Rows())
            {
                string logistics_no = tr.Field("logistics_no").StringValue.Trim();
                // The empty-number question is asked only once per save, at the first empty row;
                // declining cancels the whole save.
                if (string.IsNullOrEmpty(logistics_no) && warring)
                {
                    if (!Confirm("有物流单号未填，是否继续保存？"))
                    {
                        return false;
                    }
                    warring = false;
                }

                args.Add(new Dictionary<string, object> { { "order_id" , tr.RecId() }, { "order_no" , logistics_no } });
            }

            IList error_list = (IList)DB.Call("wms.stockout.Sales.fillLogistics", args, this.args.logisticsId,force);
            if (error_list.Count > 0)
            {
                // Rejected rows are listed, and the force-save button reruns this method with
                // force true; on success only the error window closes, while this dialog stays
                // open because the first call already returned false.
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "物流单号保存失败原因",
                    Key = "order_id",

                    Head = new TupleList
                  {
                     {"order_no", "订单编号"},
                     {"order_name", "物流单号"},
                     {"error", "错误原因"}
                  },
                    RowTemplate = "#consign_error_temp",
                    Rows = error_list,

                    Buttons = new TupleList { { "btn_force_save", "强制保存" } },
                    Click = new Action<Window, string>((self, btn) =>
                    {
                        if (SaveLogisticsNO(true))
                        {
                            self.EndDialog(1);
                        }
                    })
                });
                return false;
            }
            return true;
        }

        private bool checkNoLogisticsNo()
        {

            bool isNoLogisticsNo=false;

            Q("#trade_list").ForEach(element =>
            {
                // Unlike SaveLogisticsNO, the value is not trimmed here, so a number made only of
                // spaces counts as filled.
                string logistics_no = element.Field("logistics_no").StringValue;

                if (logistics_no == null || logistics_no ==string.Empty)
                {
                    isNoLogisticsNo = true;
                }

            }, ":root > tr:not(.header)");

            if (isNoLogisticsNo )
            {
                Alert("存在出库单无物流单号");
            }

            return isNoLogisticsNo;

        }

        [Click("#btn_print")]
        private void OnClickPrint(Element e)
        {
            // Same handoff as save-and-print but without saving first; a row without a number
            // blocks the callback and keeps the dialog open.
            if (args.printCb != null) { //外部回调

                if (checkNoLogisticsNo())
                {
                    return;
                }

                args.printCb ();
            }

            EndDialog(1);
        }

        [SelectChanged("#rule")]
        void OnSelectChange(Element e)
        {
            // When the rule value reads as true, the disabled state is cleared from the
            // auto-increment input; otherwise the input is disabled.
            if (e.BoolValue)
            {
                Q("#auto_inc_val").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#auto_inc_val").SetState(ElementState.STATE_DISABLED);
            }
        }
    }
}
