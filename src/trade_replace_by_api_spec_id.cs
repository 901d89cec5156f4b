/*
 * Replaces goods in trades that match a shop, a platform spec id and a trade status within a date
 * range chosen in the window. The user picks one replacement spec or suite. Each add first
 * destroys the existing data rows of #replace_goods_list and then appends one clone. On replace,
 * the rows become spec_id and is_suite dictionaries and the trade count is checked through
 * sales.TradeCheck.getTradeCount. Only a nonzero count leads to
 * sales.TradeEdit.batchOperateReplaceByApiGoodsSpecId, after which the dialog closes with 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Filter values supplied by the caller, used unchanged in the trade query.
    /// </summary>
    class TradeReplaceByApiSpecIdParams {
        public int ShopId;
        public string SpecId;
        public string TradeStatus;
    }
    [Window(View = "goods/api_goods/trade_replace_by_api_spec_id.html",
        Title = "按平台货品规格ID换货", 
        Style = Style.WS_POPUPWINDOW | Style.WS_VISIBLE | Style.WS_BORDER | Style.WS_TABSTOP,
        Width = 540, Height = 288, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class TradeReplaceByApiSpecIdWindow : BaseWindow<TradeReplaceByApiSpecIdParams>
    {
        [Bind("#replace_goods_list")]
        Element goodsList;
        public TradeReplaceByApiSpecIdWindow() {

        }
        protected override void OnLoad() {
            // The default range is the last two days up to now; each value is also stored in the
            // field's defval attribute.
            string pt_to = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string pt_from = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss");
            Q("#start_date").SetValue(pt_from).SetAttr("defval", pt_from);
            Q("#end_date").SetValue(pt_to).SetAttr("defval", pt_to);
        }
        [Click("#btn_replace")]
        void OnBtnReplace() {
            List<Dictionary<String, Object>> toGoodsList = new List<Dictionary<string, object>>();
            // Reads every data row, leaving out header and filter rows, into the replacement goods
            // list.
            this.Q("#replace_goods_list").ForEach(element => {
                Dictionary<String, Object> goodsDic = new Dictionary<string, object>();
                // Both values come from row data set when the spec or suite was added; 0 and false
                // are the defaults passed in.
                goodsDic["spec_id"] = element.GetData("spec_id", 0).ToInteger();
                goodsDic["is_suite"] = element.GetData("is_suite", false).ToBool();
                toGoodsList.Add(goodsDic);
            }, "tr:not(.header):not(.lv_filter)");
            // Without a replacement row the user is alerted and no query runs.
            if (toGoodsList.Count <= 0)
            {
                this.Alert("请选择换入货品");
                return;
            }
            // The same filter dictionary drives both the count check and the batch edit.
            Dictionary<string, object> tradeQueryFilter = new Dictionary<string, object>();
            tradeQueryFilter.Add("shop_id", this.args.ShopId);
            tradeQueryFilter.Add("spec_id", this.args.SpecId);
            tradeQueryFilter.Add("trade_status", this.args.TradeStatus);
            tradeQueryFilter.Add("pt_from", Q("#start_date").GetValue());
            tradeQueryFilter.Add("pt_to", Q("#end_date").GetValue());
            // The result is read as a dictionary and its "count" entry gives the number of
            // matching trades.
            IDictionary firstRet = DB.Call("sales.TradeCheck.getTradeCount", tradeQueryFilter,16) as IDictionary;
            var totalCount = firstRet["count"].ToInteger();
            // A zero count stops here, so the batch edit never runs on an empty match.
            if (totalCount == 0)
            {
                this.Alert("当前条件无可操作订单");
                return;
            }
            // Passes the filter, the spec id being replaced, the replacement list, the counted
            // total and true.
            DB.Call("sales.TradeEdit.batchOperateReplaceByApiGoodsSpecId", tradeQueryFilter,args.SpecId, toGoodsList, totalCount, true);
            Alert("操作成功");
            EndDialog(1);
        }
        [Click("#btn_add_spec")]
        void OnBtnClickAddSpec()
        {
            GoodsSpecSelectParams param = new GoodsSpecSelectParams();
            int ret = DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param);
            if (ret == 1)
            {
                // Existing data rows are destroyed first, so the list holds only the newly chosen
                // spec.
                goodsList.A(":root > tr:not(.header)").ForEach(e => {
                    e.Destroy(true, true);
                });
                Element spec = this.Q("#goods_list_temp > tr").Clone();
                spec.AppendTo(goodsList, true);
                spec.Field("spec_no").SetValue(param.SpecInfo.SpecNO, true);
                spec.Field("spec_name").SetValue(param.SpecInfo.SpecName, true);
                // The suite column shows 否 for a plain spec, and the suite handler below writes 是.
                spec.Field("issuite").SetValue("否", true);
                // spec_id and is_suite are stored as row data because OnBtnReplace reads them from
                // there, not from the shown cells.
                spec.SetData("spec_id", param.SpecInfo.SpecId, true);
                spec.SetData("is_suite", false, true);
            }
        }
        [Click("#btn_add_suite")]
        void OnBtnClickAddSuite()
        {
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            int ret = DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param);
            if (ret == 1)
            {
                goodsList.A(":root > tr:not(.header)").ForEach(e => {
                    e.Destroy(true, true);
                });
                Element suite = this.Q("#goods_list_temp > tr").Clone();
                suite.AppendTo(goodsList, true);
                suite.Field("spec_no").SetValue(param.SuiteInfo.SuiteNO, true);
                suite.Field("spec_name").SetValue(param.SuiteInfo.SuiteName, true);
                suite.Field("issuite").SetValue("是", true);
                suite.SetData("spec_id", param.SuiteInfo.SuiteId, true);
                suite.SetData("is_suite", true, true);
            }
        }
        [Click("#btn_delete")]
        [DblClickTR("#replace_goods_list")]
        void OnBtnClickDelete()
        {
            // With no row selected the user is alerted and nothing is destroyed.
            if (goodsList.NoneSelectedRow())
            {
                Alert("请选择要删除的货品");
                return;
            }
            // Destroys every checked row.
            goodsList.A(":root > tr:checked").ForEach(e => {
                e.Destroy(true, true);
            });
        }
    }
}
