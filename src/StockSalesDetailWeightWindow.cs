/*
 * Records actual weights for the detail lines of one stock-out order. The operator scans a
 * logistics or trade number, and the server returns the order header and details that fill the
 * goods table. Pressing weigh sends the stored stock-out id with each row's rec_id, prop2 and
 * actual_weight, then resets the form. stockoutId links a scan to the weigh call and is reset to 0
 * by clearing.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using WebSocketSharp.Server;
using WebSocketSharp;
using System.Collections;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_detail_weight.html",
    Title = "明细称重",
    Width = 700, Height = 350,
    Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_CLIPCHILDREN)]
    internal class StockSalesDetailWeightWindow : BaseWindow<object>
    {
        private int stockoutId;
        protected bool showStockActualWeightManageRules;
        protected int stockActualWeightManageRules;
        public StockSalesDetailWeightWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            showStockActualWeightManageRules = LorreZo.Model.DB.Cfg.Get("show_stock_actual_weight_manage_rules", false);
            stockActualWeightManageRules = LorreZo.Model.DB.Cfg.Get("stock_actual_weight_manage_rules", 0);

            // The scan box stays enabled only when the show-rules setting is on and the mode
            // equals OPEN_ALLOW_ENTER; if either check fails the input is disabled.
            if(!showStockActualWeightManageRules || stockActualWeightManageRules != (int)StockActualWeightManageRuleModes.OPEN_ALLOW_ENTER)
            {
                Q("#edt_scan_no").SetState(ElementState.STATE_DISABLED, 0, true);
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_input_scan_no")]
        private void OnBtnInputScanNo()
        {
            Element edt_scan_no = Q("#edt_scan_no");
            string logisticsOrtradeNo = edt_scan_no.StringValue.Trim();
            ScanTradeNo(logisticsOrtradeNo);
            // The input is cleared and refocused after every scan, successful or not.
            Q("#edt_scan_no").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
        }

        void ShowErrorMsg(string msg, bool isSucceed)
        {
            Element _error_tip = Q("#error_tip");
            _error_tip.SetValue(msg, true);
            if (isSucceed)
            {
                _error_tip.SetStyleAttr("color", "blue", true);
            }
            else
            {
                _error_tip.SetStyleAttr("color", "red", true);
            }
        }

        /// <summary>
        /// 扫描物流单号或订单号查询订单信息
        /// </summary>
        /// <param name="logisticsOrtradeNo">物流单号或订单号</param>
        bool ScanTradeNo(string logisticsOrtradeNo)
        {
            if (string.IsNullOrEmpty(logisticsOrtradeNo))
            {
                ShowErrorMsg("输入不能为空", false);
                return false;
            }
            IDictionary<string, object> dict;
            try
            {
                // A failed lookup shows the exception message in red and keeps focus on the scan
                // box; the table is not touched.
                dict = (IDictionary<string, object>)LorreZo.Model.DB.Call("wms.stockout.SalesDetailWeight.getTradeAndDetail", logisticsOrtradeNo);
            }
            catch (Exception ex)
            {
                ShowErrorMsg(ex.Message, false);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return false;
            }
            return loadTrade(dict);
        }

        /// <summary>
        /// Replaces the table with the returned details; rows whose sn_type is SN_TYPE_BACT get
        /// their weight field disabled. A null result returns false and leaves the form unchanged.
        /// </summary>
        bool loadTrade(IDictionary<string, object> dict)
        {
            if (dict == null)
            {
                return false;
            }
            IList dataList = (IList)dict["details"];
            stockoutId = (int)dict["stockout_id"];
            Q("#sales_trade_base_info").Bind(dict, null, null);
            Element tableList = Q("#goods_list");
            tableList.ListViewClear();
            foreach (var item in dataList)
            {
                IDictionary<string, object> dic = (IDictionary<string, object>)item;
                Element tr = Q("#goods_list_temp>tr").Clone().AppendTo(tableList).Bind(dic, "rec_id", "wms.stockout.SalesDetailWeight.getStockoutDetail");
                int snType = dic.GetValue("sn_type", 0).ToInteger();
                if (snType == (int)Constants.SystemGoodsSNType.SN_TYPE_BACT)
                {
                    tr.Field("actual_weight").SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }
            return true;
        }


        [Click("#btn_weight")]
        private void OnClickWeight()
        {
            // Only rows that are neither the header nor marked deleted are sent.
            List<Dictionary<string, object>> dataList =Q("#goods_list").Fields("tr:not([deleted]):not(.header)", "rec_id", "prop2", "actual_weight");
            Dictionary<string, object> stockoutInfo = new Dictionary<string, object>();
            stockoutInfo["stockout_id"] = stockoutId;
            LorreZo.Model.DB.Call("wms.stockout.SalesDetailWeight.weight", stockoutInfo, dataList);
            ShowErrorMsg("称重成功", true);
            OnClickClear();
        }

        [Click("#btn_clear_weight")]
        private void OnClickClear()
        {
            // Prepares for the next order: clears stockoutId, the table, and every field in the
            // header block, removing any fuzzy attribute.
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
            stockoutId = 0;
            Q("#goods_list").ListViewClear();
            Element d = Q("#sales_trade_base_info");
            d.ForEach(c => c.SetValue(String.Empty, true).RemoveAttr("fuzzy", true), "edit[field],widget[field]");
        }
    }
}
