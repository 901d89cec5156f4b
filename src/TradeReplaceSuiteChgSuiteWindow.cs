/*
 * Dialog that replaces chosen order lines of one trade with suites. OnLoad fills the old table
 * from args.OrderIds and focuses the barcode box. Suites are added to the new table by barcode,
 * picker or file import, and a suite already present has its num2 quantity raised instead of
 * gaining a second row. Selecting a new row shows its components, and deleting clears that view.
 * OnSave sends the old rows' record ids and the new suites with their quantities, together with
 * the trade id and version, to the suite-replace service. When equal-price exchange is enabled,
 * mismatched retail totals block the save.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Input for the dialog: the trade, the order lines to replace, and the version passed on to
    /// the save service.
    /// </summary>
    class TradeReplaceParams
    {
        public int TradeId;
        public List<int> OrderIds;
        public int VersionId;
    }

    [Htmlayout.Window(View = "sales/trade_check/trade_replace_suite_chg_suite.html", Title = "订单组合装换组合装", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_MINIMIZEBOX, Width = 1024, Height = 768)]
    class TradeReplaceSuiteChgSuiteWindow : BaseWindow<TradeReplaceParams>
    {
        protected override void OnLoad()
        {
            Q("#old_goods_list").DbBind("sales.TradeEdit.getOrderDetails", args.OrderIds);

            Q("#edt_confirm").SetState(ElementState.STATE_FOCUS);
        }
        [Htmlayout.Click("[import_code=import_goods1] button")]
        void OnImportData(Element btn)
        {
            // A null result means nothing was imported. Otherwise each imported row is added
            // through AddTradeSuite with its own quantity, so repeated targets merge.
            RowSet rs = Q("[import_code=import_goods1]").importQuery("sales.TradeEdit.queryImport", true);
            if (rs == null)
                return;

            foreach (Row row in rs)
            {
                AddTradeSuite(row["target_id"].ToInteger(), row["num"].ToDecimal(0));
            }
        }

        #region 添加订单组合装

        [Htmlayout.Click("#btn_confirm")]
        void OnClickconfirm()
        {
            String barcode = Q("#edt_confirm").StringValue;

            GoodsBriefInfo goodsInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, true, 0, false);
            if (goodsInfo == null)
            {
                Alert("没有找到相应的货品");
                Q("#edt_confirm").SetState(ElementState.STATE_FOCUS);
                return;
            }
            // Only suites are accepted by barcode; a single spec is refused with an alert.
            if (goodsInfo.IsSuite)
            {
                AddTradeSuite(goodsInfo.TargetId, 1);
            }
            else 
            {
                Alert("添加的货品必须是组合装！"); 
            }
            Q("#edt_confirm").SetState(ElementState.STATE_FOCUS);
        }

        [Htmlayout.Click("#btn_add_suite")]
        void OnAddSuite(Element e)
        {
            // The picker is used in single-select mode here, so the result is read from
            // param.SuiteInfo.
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();

            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                AddTradeSuite(param.SuiteInfo.SuiteId, 1);
               
            }
        }

        /// <summary>
        /// Merges into an existing row by adding to num2. For example, a row at 2 with 1.5 added
        /// becomes 3.5, formatted by ToGoodsTrimNum. If there is no row, a template row from
        /// .new_goods is cloned, appended and bound to the fetched suite.
        /// </summary>
        void AddTradeSuite(int suiteId, decimal selNum)
        {
            Element tr = Q(String.Format("#new_goods_list > tr[rec_id={0}]", suiteId));
            if (tr != null)
            {
                decimal suiteNum = tr.Field("num2").DecimalValue;
                decimal selectNum = selNum.ToDecimal(0);
                tr.Field("num2").SetValue((suiteNum + selectNum).ToGoodsTrimNum());
                tr.SetState(ElementState.STATE_CHECKED);
                return;
            }
            Element e = Q(".new_goods > tr").Clone().AppendTo(Q("#new_goods_list"));

            Row row = DB.Row("goods.Suite.get", new object[] { suiteId });
            row["num2"] = selNum.ToGoodsTrimNum();
            e.Bind(row, "suite_id");

        }

        [Htmlayout.ClickTR("#new_goods_list")]
        void OnClickSuiteList()
        {
            
            Element tr = Q("#new_goods_list > tr:checked");
            if (tr == null)
                return;

            Q("#new_goods_spec_list").DbBind("goods.Suite.getDetailAdapter", new object[] { tr.RecId() });
        }

        [Htmlayout.Click("#btn_delete")]
        [Htmlayout.DblClickTR("#new_goods_list")]
        void OnDelSuite(Element e)
        { 
            // Deleting needs a checked row, which makes the double-click path remove the clicked
            // row after confirmation.
            Element suiteItem = Q("#new_goods_list > tr:checked");
            if (suiteItem == null)
            {
                Alert("请选择货品");
                return;
            }
            if (!Confirm("删除所选货品?"))
                return;

            // Only visible checked rows are removed, and the component list is then cleared.
            Q("#new_goods_list").A(":root>tr:checked:not([hidden])").ForEach<Element>(o => o.Destroy());

            Q("#new_goods_spec_list").ListViewClear();
        }

        #endregion

        [Htmlayout.Click("#btn_save")]
        void OnSave()
        {
            List<Dictionary<string, Object>> fromGoodsList = new List<Dictionary<string, Object>>();
            List<Dictionary<string, Object>> toGoodsList = new List<Dictionary<string, Object>>();

            // The old rows contribute only their record ids, which are the order detail ids loaded
            // in OnLoad.
            Q("#old_goods_list").ForEach(element =>
            {
                Dictionary<string, Object> dic = new Dictionary<string, Object>();
                dic["rec_id"] = element.RecId();

                fromGoodsList.Add(dic);
            }, "tr:not(.header):not(.lv_filter)");
            if (fromGoodsList.Count == 0)
            {
                Alert("原货品不能为空");
                return;
            }

            Q("#new_goods_list").ForEach(element =>
            {
                Dictionary<string, Object> d = new Dictionary<string, Object>();
                // The suite's record id is sent under the spec_id key, with its num2 quantity.
                d["spec_id"] = element.RecId();
                d["num"] = element.Field("num2").DecimalValue;

                toGoodsList.Add(d);
            }, "tr:not(.header):not(.lv_filter)");

            if (toGoodsList.Count == 0)
            {
                Alert("更换货品不能为空");
                return;
            }

            if (DB.Cfg.Get("replace_goods_equal_price", false))
            {
                decimal oldTotal = 0;
                decimal newTotal = 0;
                int oldSuiteId = 0;
                Q("#old_goods_list").ForEach(element =>
                {
                    // Each old row carries its suite id and suite quantity as data attributes. A
                    // suite's price is added only when its id differs from the previous row's. For
                    // rows with suite ids 7, 7 and 9, suite 7 counts once and suite 9 counts once.
                    // Because oldSuiteId starts at 0, leading rows with suite id 0 add nothing.
                    decimal num = element.Attr("data-suite_num").ToDecimal(0);
                    int suiteId = element.AttrInt("data-suite_id", 0);
                    if(oldSuiteId != suiteId)
                    {
                        Row row = DB.Row("goods.Suite.get", new object[] { element.AttrInt("data-suite_id", 0) });
                        oldTotal = oldTotal + num * row["retail_price"].ToDecimal(0);                        
                        oldSuiteId = suiteId;
                    }
                }, "tr:not(.header):not(.lv_filter)");
                Q("#new_goods_list").ForEach(element =>
                {
                    decimal num = element.Field("num2").DecimalValue;
                    // Each new row's retail price is fetched from the server and multiplied by its
                    // num2.
                    Row row = DB.Row("goods.Suite.get", new object[] { element.RecId() });
                    newTotal = newTotal + num * row["retail_price"].ToDecimal(0);
                }, "tr:not(.header):not(.lv_filter)");
                if (newTotal != oldTotal)
                {
                    Alert("系统开启了等价换货，换出总价：" + oldTotal.ToString(4) + "   和换入货品总价：" + newTotal.ToString(4) + "   的总零售价不相等，不能进行换货。");
                    return;
                }
            }

            // The dialog closes with result 1 once the service call returns.
            DB.Call("sales.TradeEdit.suiteReplaceGoods", args.TradeId, args.VersionId, fromGoodsList, toGoodsList);
            EndDialog(1);
        }
    }
}
