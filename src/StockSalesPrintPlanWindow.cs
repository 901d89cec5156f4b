/*
 * Shows a popup where the user picks a print plan for one logistics id, gives each of the plan's
 * print queues a printer and picks templates for the bill kinds the plan prints, then returns the
 * choices in a PrintPlanCfg. Get either replays a stored configuration without opening any window
 * or runs the dialog modally. OnLoad and OnPlanChange rebuild the window through LoadPlan, which
 * sets the fields that the change handlers and OnContinue read. Each printer or template change is
 * written to LDB.Cfg at once under keys built from planId, and drops the stored plan setting.
 * OnContinue validates the choices, stores them and serializes the result as the new stored
 * setting.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_print_plan.html", Title = "打印方案", Style = Style.WS_POPUP, Width = 600, Height = 350)]
    class StockSalesPrintPlanWindow : BaseWindow<PrintPlanCfg>
    {
        /// <summary>
        /// Caption of the selected plan, copied into the result by OnContinue.
        /// </summary>
        string planName = string.Empty;
        /// <summary>
        /// Selected plan id, part of every printer and template key written by the handlers.
        /// </summary>
        int planId;

        /// <summary>
        /// Passed to PrintConstants.GetOrderNameByType for row labels and returned to the caller.
        /// </summary>
        int pickBillSize;
        /// <summary>
        /// Union of the bill type values in all queues. Bit 1 shows the send bill template, bit 2
        /// the logistics template and print type, and bit 4 the pick list template.
        /// </summary>
        private int orderMask;
        /// <summary>
        /// One list per print queue, each holding the bill type values printed together on that
        /// queue's printer, in plan order.
        /// </summary>
        private List<List<int>> queues;

        /// <summary>
        /// Returns null when the dialog is cancelled. When slient is true and print_plan_auto is
        /// on, a stored setting for this logistics id is decoded and returned with action forced to
        /// print, and no window opens.
        /// </summary>
        public static PrintPlanCfg Get(Window win, int logistics, bool slient = true)
        {
            if (slient && LDB.Cfg.Get("print_plan_auto", 0) > 0)
            {
                string planPlanJson = LDB.Cfg.Get("print_plan_setting_" + logistics, string.Empty);
                if (!string.IsNullOrEmpty(planPlanJson))
                {
                    var dict = (IDictionary<string, object>)CommonUtil.JSON.Decode(planPlanJson);
                    PrintPlanCfg cfg = PrintPlanCfg.FromDictionary(dict);
                    cfg.action = "print"; // 自动打印 action=print
                    return cfg;
                }
            }
            PrintPlanCfg printPlanCfg = new PrintPlanCfg();
            printPlanCfg.logisticsId = logistics;
            // The dialog fills printPlanCfg in place through args. The config is returned only on
            // an IDOK result, which OnContinue produces with EndDialog(1).
            if (DoModal<StockSalesPrintPlanWindow, PrintPlanCfg>(win, null, printPlanCfg) != IDOK)
                return null;
            return printPlanCfg;
        }

        protected override void OnLoad()
        {
            int logisticsId = args.logisticsId;
            var ePlan = Q("#print_plan");
            // The plan list is loaded before LoadPlan reads its selected value.
            ePlan.Xcall("load");
            LoadPlan(logisticsId);
        }

        protected override void OnUnload()
        {
        }

        private void LoadPlan(int logisticsId)
        {
            var ePlan = Q("#print_plan");
            // A plan value of 0 means no plan is selected; planId is reset to 0 in that case, so
            // OnContinue rejects it.
            if (ePlan.IntegerValue == 0)
            {
                planId = 0;
                this.Alert("无效打印方案");
                return;
            }
            planId = ePlan.IntegerValue;
            planName = ePlan.Q("caption").Text;
            var option = ePlan.Q("option:checked");
            pickBillSize = option.GetData("pick_bill_size", 0);
            // 发货单  物流订单  分拣单
            List<object> planQueues = (List<object>)CommonUtil.JSON.Decode(option.GetData("queues", string.Empty));
            // The queues data is a JSON array of arrays. Each element is unboxed straight to int,
            // so it must decode as a boxed int.
            queues = new List<List<int>>();
            foreach (List<object> localPrintQueues in planQueues)
            {
                    var queue = new List<int>();
                    foreach (var localType in localPrintQueues)
                        queue.Add((int)localType);
                    queues.Add(queue);
            }
            var eQueueList = Q("#queue_list");
            int n = 1;
            orderMask = 0;
            // Only the first three entries of each queue count, matching the three names at most
            // shown per row below. Example: queues [[1,2],[4]] give orderMask 1|2|4 = 7.
            foreach (List<int> localQueues in queues)
            {
                orderMask |= localQueues[0]; // 一定有第一个
                int cnt = localQueues.Count;
                if (cnt > 1)
                    orderMask |= localQueues[1];
                if (cnt > 2)
                    orderMask |= localQueues[2];
            }
            // Keys get a _logisticsId suffix only when the plan prints logistics bills. Example:
            // planId 5, logistics 12, second queue reads print_queue_5_2_12. Without bit 2 the key
            // is print_queue_5_2, shared by every logistics id.
            string logisticsAndQueue = (orderMask & 2) != 0 ? "_" + logisticsId : string.Empty;
            foreach (List<int> iplist in queues)
            {
                string text = PrintConstants.GetOrderNameByType(iplist[0], pickBillSize);
                int cnt = iplist.Count;
                if (cnt > 1)
                    text += "+" + PrintConstants.GetOrderNameByType(iplist[1], pickBillSize);
                if (cnt > 2)
                    text += "+" + PrintConstants.GetOrderNameByType(iplist[2], pickBillSize);
                // Each queue becomes a copy of the template row, labelled with its bill names
                // joined by +.
                Element tre = Q(".temp > tr").Clone();
                tre.Q("td").SetText(text, true);
                eQueueList.Append(tre, true);
                string queueVal = (string)LDB.Cfg["print_queue_" + planId + "_" + n + logisticsAndQueue];
                if (!string.IsNullOrEmpty(queueVal))
                    tre.Q("widget").SetValue(queueVal, true);
                n++;
            }
            // The saved print type chooses the template source. Type 0 lists the logistics id's
            // own templates and enables the offset button. Any other type lists ISP templates for
            // that type and disables the button.
            if ((orderMask & 2) != 0)
            {
                PrintTemplateType printType = (PrintTemplateType)LDB.Cfg.Get("print_queue_service_" + planId + logisticsAndQueue, 0);
                Q("#print_type").SetValue((int)printType, true);
                Element eButton = Q("#temp_logistics button.btn_offset");
                if (printType == 0)
                {
                    eButton.SetState(0, ElementState.STATE_DISABLED, true);
                    Q("#temp_logistics > widget").DbBindSelect("setting.PrintTemplate.getByLogistics", logisticsId);
                }
                else
                {
                    eButton.SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#temp_logistics > widget").DbBindSelect("setting.PrintTemplate.getIspByLogistics", (int)printType, logisticsId);
                }

            }
            // Widget width follows the queue count; other counts keep the stylesheet width.
            if (queues.Count == 1 || queues.Count == 2)
                Q("#temp_list").ForEach(e => e.SetStyleAttr("width", "150px", true), ":root widget");
            else if (queues.Count == 3)
                Q("#temp_list").ForEach(e => e.SetStyleAttr("width", "85px", true), ":root widget");
            // Saved template ids are applied after the logistics list has been rebound above.
            var templateId = LDB.Cfg["print_queue_sendbill_" + planId + logisticsAndQueue];
            Q("#temp_sendbill > widget").SetValue(templateId, true);
            templateId = LDB.Cfg["print_queue_logistics_" + planId + logisticsAndQueue];
            Q("#temp_logistics > widget").SetValue(templateId, true);
            templateId = LDB.Cfg["print_queue_picklist_" + planId + logisticsAndQueue];
            Q("#temp_picklist > widget").SetValue(templateId, true);
            // Each template section is shown only when its bit is set in orderMask.
            Q("#temp_sendbill").SetStyleAttr("display", (orderMask & 1) != 0 ? "block" : "none", true);
            Q("#temp_logistics").SetStyleAttr("display", (orderMask & 2) != 0 ? "block" : "none", true);
            Q("#temp_picklist").SetStyleAttr("display", (orderMask & 4) != 0 ? "block" : "none", true);
            Q("#temp_print_type").SetStyleAttr("display", (orderMask & 2) != 0 ? "block" : "none", true);
        }

        [SelectChanged("#queue_list widget")]
        private void OnPrinterChange(Element e)
        {
            // The row's index is used as the queue number in the key, the same n that LoadPlan and
            // OnContinue count.
            int row = e.SelectParent("tr").Index;
            string logistics = (orderMask & 2) != 0 ? "_" + args.logisticsId : string.Empty;
            LDB.Cfg["print_queue_" + planId + "_" + row + logistics] = e.GetValue();
            // Clearing the stored setting makes the next silent Get open the dialog instead of
            // replaying the earlier choices.
            LDB.Cfg["print_plan_setting_" + args.logisticsId] = null;
        }

        [SelectChanged("#temp_sendbill widget")]
        private void OnSendbillChange(Element e)
        {
            string logisticsAsQueue = (orderMask & 2) != 0 ? "_" + args.logisticsId : string.Empty;
            LDB.Cfg["print_queue_sendbill_" + planId + logisticsAsQueue] = e.GetValue();
            LDB.Cfg["print_plan_setting_" + args.logisticsId] = null; // 清空
        }

        [SelectChanged("#temp_logistics widget")]
        private void OnLogisticsChange(Element e)
        {
            string logisticsAsQueue = (orderMask & 2) != 0 ? "_" + args.logisticsId : string.Empty;
            LDB.Cfg["print_queue_logistics_" + planId + logisticsAsQueue] = e.GetValue();
            LDB.Cfg["print_plan_setting_" + args.logisticsId] = null; // 清空
        }

        [SelectChanged("#temp_picklist widget")]
        private void OnPicklistChange(Element e)
        {
            string logisticsAsQueue = (orderMask & 2) != 0 ? "_" + args.logisticsId : string.Empty;
            LDB.Cfg["print_queue_picklist_" + planId + logisticsAsQueue] = e.GetValue();
            LDB.Cfg["print_plan_setting_" + args.logisticsId] = null;
        }

        [SelectChanged("#print_plan")]
        private void OnPlanChange(Element e)
        {
            // Old rows are cleared first, since LoadPlan only appends rows.
            var eQueue = Q("#queue_list");
            eQueue.ListViewClear();
            LoadPlan(args.logisticsId);
        }

        [SelectChanged("#print_type")]
        private void OnPrintTypeChanged(Element el)
        {
            var ewidget = Q("#temp_logistics > widget");
            PrintTemplateType type = (PrintTemplateType)el.IntegerValue;
            Element eOffsetButton = Q("#temp_logistics button.btn_offset");
            // Same choice as in LoadPlan: an ISP type lists that type's templates with offset
            // disabled, Undefined lists the logistics id's own templates.
            if (type != PrintTemplateType.Undefined)
            {
                eOffsetButton.SetState(ElementState.STATE_DISABLED, 0, true);
                ewidget.DbBindSelect("setting.PrintTemplate.getIspByLogistics", (int)type, args.logisticsId);
            }
            else
            {
                eOffsetButton.SetState(0, ElementState.STATE_DISABLED, true);
                ewidget.DbBindSelect("setting.PrintTemplate.getByLogistics", args.logisticsId);
            }
            string logisticsAsQueue = (orderMask & 2) != 0 ? "_" + args.logisticsId : string.Empty;
            // Unlike the other keys, this one has no queue number, so one print type is kept per
            // plan (and per logistics id when bit 2 is set).
            LDB.Cfg.Set("print_queue_service_" + planId + logisticsAsQueue, (int)type);
            // Saving through OnLogisticsChange stores the widget's value after the rebind and
            // clears the stored setting.
            OnLogisticsChange(ewidget);
        }

        [Click("#btn_print,#btn_preview")]
        private void OnContinue(Element e)
        {
            if (planId <= 0)
            {
                this.Alert("请选择打印方案");
                return;
            }
            List<string> printers = new List<string>();
            // map only detects repeated printers. printers keeps row order, so entry i belongs to
            // queues[i].
            var map = new Dictionary<string, int>();
            // The AlertException leaves the loop and ends OnContinue at the first empty or
            // repeated printer, before anything is stored.
            ForEach(element =>
            {
                string printer = (string)element.Q("widget").Value;
                if (string.IsNullOrEmpty(printer))
                    throw new AlertException("请选择打印机");
                if (map.ContainsKey(printer))
                    throw new AlertException("两个队列不能使用同一打印机");
                map[printer] = 1;
                printers.Add(printer);
            }, "#queue_list > tr:not(.header)");
            // #btn_print gives print and #btn_preview gives preview.
            args.action = e.Attr("id").Substring(4); // 去掉btn_
            args.planId = planId;
            args.planName = planName;
            args.pickBillSize = pickBillSize;
            args.queues = queues;
            args.printers = printers;
            args.orderMask = orderMask;
            args.sendbillTemplateId = Q("#temp_sendbill > widget").IntegerValue;
            args.logisticsTemplateId = Q("#temp_logistics > widget").StringValue;
            args.picklistTemplateId = Q("#temp_picklist > widget").IntegerValue;
            args.logisticsTemplateType = Q("#print_type").IntegerValue;
            // A template is required only for bill kinds set in orderMask. The logistics id is a
            // string checked against the template cache; the other two fail on 0.
            if ((orderMask & 1) != 0 && args.sendbillTemplateId == 0)
            {
                this.Alert("请选择发货单模板");
                return;
            }
            if ((orderMask & 2) != 0 && !SalesPrintTemplateCache.IsValidTemplateId(args.logisticsTemplateId))
            {
                this.Alert("请选择物流单模板");
                return;
            }
            if ((orderMask & 4) != 0 && args.picklistTemplateId == 0)
            {
                this.Alert("请选择分拣波次模板");
                return;
            }
            string logistics = args.logisticsId + string.Empty;
            string logisticsAsQueue = (orderMask & 2) != 0 ? "_" + args.logisticsId : string.Empty;
            // Templates are stored again here, so choices that were never changed in this session
            // are also saved.
            LDB.Cfg["print_queue_sendbill_" + planId + logisticsAsQueue] = args.sendbillTemplateId;
            LDB.Cfg["print_queue_logistics_" + planId + logisticsAsQueue] = args.logisticsTemplateId;
            LDB.Cfg["print_queue_picklist_" + planId + logisticsAsQueue] = args.picklistTemplateId;
            int n = 1;
            // Printers are rewritten under n counted from 1, matching the keys LoadPlan reads.
            ForEach(element =>
            {
                object printer = element.Q("widget").GetValue();
                LDB.Cfg["print_queue_" + planId + "_" + n + logisticsAsQueue] = printer;
                n++;
            }, "#queue_list > tr:not(.header)");
            LDB.Cfg["print_plan_auto"] = Q("[lp_key='print_plan_auto']").IntegerValue;
            // The stored setting is keyed by logistics id alone, the key Get reads in auto mode.
            LDB.Cfg["print_plan_setting_" + logistics] = CommonUtil.JSON.Stringify(args);
            EndDialog(1);
        }

        [Click(".btn_offset")]
        private void OnClickOffsetBtn(Element e)
        {
            // The template id comes from the widget in the labelled block that contains the
            // clicked button.
            int templateId = e.P(".with_label").Q("widget").IntegerValue;
            if (templateId == 0)
            {
                this.Alert("请先选择模板");
                return;
            }
            // A template id of 0 is rejected above, so the offset window always receives a
            // selected template.
            this.DoModal<PrinterOffsetWindow, int>(null, templateId);
        }
    }
}
