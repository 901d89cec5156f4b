/*
 * Dialog that batch-exchanges suites across many trades. The user fills an "old" table with suites
 * to take out and a "new" table with suites to put in, from the suite picker or, for the new table
 * only, a scanned barcode. A row for a suite already in a table has its quantity raised instead of
 * being duplicated. The old table keeps a single suite, because it is cleared before each new one
 * is added. Clicking a row in either table unselects the other and shows the suite's components.
 * OnSave checks quantities and, when enabled, equal retail totals, then sends both lists with the
 * replace type to the batch service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using System.Windows.Forms;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "sales/trade_check/trade_batch_replace_suite.html", Title = "订单组合装换组合装", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_MINIMIZEBOX, Width = 1024, Height = 768)]
    class TradeBatchReplaceSuiteWindow : BaseWindow<TradeReplaceGoodsParams>
    {
        /// <summary>
        /// Both tables are cached in OnLoad; the add, delete and save handlers use these cached
        /// elements.
        /// </summary>
        protected Element oldGoodsList;
        protected Element newGoodsList;
        protected override void OnLoad()
        {
            oldGoodsList = Q("#old_goods_list");
            newGoodsList = Q("#new_goods_list");

            // The window opens maximized unless the trade_replace_window_min setting is true.
            bool IsMin = LDB.Cfg.Get("trade_replace_window_min", false);
            if (!IsMin)
            {
                this.Maximize();
            }            
        }

        /// <summary>
        /// Empty hook that a subclass can override; nothing in this class calls it.
        /// </summary>
        protected virtual void SelectRow(Element list, Element row)
        {

        }

        #region 添加订单组合装
        /// <summary>
        /// One handler serves both add buttons. The clicked button's id decides which table
        /// receives the picked suites, each with quantity 1.
        /// </summary>
        [Htmlayout.Click("#btn_add_suite,#btn_add_suite_old")]
        protected void OnAddSuite(Element e)
        {
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams() { Multiple = true };

            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                List<GoodsSuiteBriefInfo> suiteInfoList = param.SuiteInfoList;

                switch (e.Attr("id"))
                {
                    case "btn_add_suite":
                        for (int i = 0; i < suiteInfoList.Count; i++)
                        {
                            AddTradeSuite(suiteInfoList[i].SuiteId, 1);
                        }
                        break;
                    case "btn_add_suite_old":
                        for (int i = 0; i < suiteInfoList.Count; i++)
                        {
                            AddTradeOldSuite(suiteInfoList[i].SuiteId, 1);
                        }
                        break;

                    default:
                        Alert("系统异常");
                        break;
                }
            }
        }

        /// <summary>
        /// Adds a suite to the new table or merges it into an existing row. If the suite's row
        /// exists with num 2, adding 1 sets it to 3 and checks the row. Otherwise the suite is
        /// fetched and a template row is bound, with an alert if the suite is not found.
        /// </summary>
        protected void AddTradeSuite(int suiteId, decimal num)
        {
            Element element = newGoodsList.Q(string.Format(":root > tr[rec_id={0}]", suiteId));
            if (element != null)
            {
                element.Field("num").SetValue(ModelUtils.ToGoodsNum(element.Field("num").DecimalValue + num));
                element.SetState(ElementState.STATE_CHECKED);
                return;
            }

            Row row = DB.Row("goods.Suite.get", new object[] { suiteId });
            if (row == null)
            {
                Alert("没有找到相应的货品");
                return;
            }

            Element e = Q("#goods_spec_temp >tr").Clone();
            e.AppendTo(newGoodsList);

            // The row's suite_id is set from the argument before binding, which uses it as the key
            // column.
            row["suite_id"] = suiteId;
            row["suite_no"] = row["suite_no"];
            row["suite_name"] = row["suite_name"];
            row["num"] = ModelUtils.ToGoodsNum(num);
            e.Bind(row, "suite_id");
        }

        /// <summary>
        /// Same merge-or-append logic as AddTradeSuite, for the old table.
        /// </summary>
        protected void AddTradeOldSuite(int suiteId, decimal num)
        {
            Element element = oldGoodsList.Q(string.Format(":root > tr[rec_id={0}]", suiteId));
            if (element != null)
            {
                element.Field("num").SetValue(ModelUtils.ToGoodsNum(element.Field("num").DecimalValue + num));
                element.SetState(ElementState.STATE_CHECKED);
                return;
            }

            // Clears the old table before appending, so it holds only the suite being added.
            int Length = Q("#old_goods_list").Length;
            if (Length > 0)
            {
                Q("#old_goods_list").ListViewClear(); //原货品单选控制 
            }

            Element e = Q("#goods_spec_temp >tr").Clone();
            e.AppendTo(oldGoodsList);

            Row row = DB.Row("goods.Suite.get", new object[] { suiteId });
            row["suite_id"] = suiteId;
            row["suite_no"] = row["suite_no"];
            // The suite name is copied into goods_name for the old table's row.
            row["goods_name"] = row["suite_name"];
            row["num"] = ModelUtils.ToGoodsNum(num);
            e.Bind(row, "suite_id");
        }
        #endregion

        [Htmlayout.ClickTR("#old_goods_list")]
        void OnClickOldSuiteList()
        {
            // Clicking a row in one table unselects the other, so the component list below always
            // reflects the one selected suite.
            Q("#new_goods_list").UnselectAll();
            Element tr = Q("#old_goods_list > tr:checked");
            if (tr == null || !tr.IsValid())
                return;

            Q("#goodssuite_detail_list").DbBind("goods.Suite.getDetailAdapter", new object[] { tr.RecId() });
        }

        [Htmlayout.ClickTR("#new_goods_list")]
        void OnClickSuiteList()
        {
            Q("#old_goods_list").UnselectAll();
            Element tr = Q("#new_goods_list > tr:checked");
            if (tr == null || !tr.IsValid())
                return;

            Q("#goodssuite_detail_list").DbBind("goods.Suite.getDetailAdapter", new object[] { tr.RecId() });
        }

        /// <summary>
        /// The clicked button's id decides which table loses its checked rows.
        /// </summary>
        [Htmlayout.Click("#btn_delete,#btn_del_old")]
        protected void OnDelSpec(Element e)
        {
            if (!Confirm("删除所选组合装?"))
                return;

            switch (e.Attr("id"))
            {
                case "btn_delete":
                    newGoodsList.A(":root>tr:checked").ForEach(o => o.Destroy());
                    break;
                case "btn_del_old":
                    oldGoodsList.A(":root>tr:checked").ForEach(o => o.Destroy());
                    break;
            }
        }

        [Htmlayout.Click("#btn_confirm")]
        protected void OnClickConfirm()
        {
            Element edtConfirm = Q("#edt_confirm");
            String barcode = edtConfirm.StringValue;

            GoodsBriefInfo goodsInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, true, 0, false);
            if (goodsInfo == null)
            {
                Alert("没有找到相应的货品");
                edtConfirm.SetState(ElementState.STATE_FOCUS).SetValue(String.Empty);
                return;
            }
            // The scanned target id goes straight to the new table with quantity 1.
            AddTradeSuite(goodsInfo.TargetId, 1);
            edtConfirm.SetState(ElementState.STATE_FOCUS).SetValue(String.Empty);
        }

        [Htmlayout.Click("#btn_save")]
        void OnSave()
        {
            // Each list entry is a dictionary of suite_id and num, built from every data row and
            // skipping the header and filter rows.
            List<Dictionary<string, Object>> fromSuiteList = new List<Dictionary<string, Object>>();
            List<Dictionary<string, Object>> toSuiteList = new List<Dictionary<string, Object>>();
            oldGoodsList.ForEach(element =>
            {
                Dictionary<string, Object> d = new Dictionary<string, Object>();
                d["suite_id"] = element.RecId();
                decimal num = element.Field("num").DecimalValue;
                // The AlertException stops the whole save at the first row whose quantity is zero
                // or negative, and nothing is sent.
                if (num <= 0)
                    throw new AlertException("原货品数量必须大于0");

                d["num"] = num;
                fromSuiteList.Add(d);
            }, "tr:not(.header):not(.lv_filter)");
            if (fromSuiteList.Count == 0)
            {
                Alert("原货品不能为空");
                return;
            }

            newGoodsList.ForEach(element =>
            {
                Dictionary<string, Object> d = new Dictionary<string, Object>();
                d["suite_id"] = element.RecId();
                decimal num = element.Field("num").DecimalValue;
                if (num <= 0)
                    throw new AlertException("更换货品数量必须大于0");

                d["num"] = num;
                toSuiteList.Add(d);
            }, "tr:not(.header):not(.lv_filter)");
            if (toSuiteList.Count == 0)
            {
                Alert("更换货品不能为空");
                return;
            }

            // With equal-price exchange enabled, the retail totals of both tables must match. For
            // example, old 2 × 50 = 100 against new 1 × 100 = 100 passes, while new 1 × 90 is
            // refused and both totals are shown to four decimals.
            bool replaceGoodsEqualPrice = DB.Cfg.Get("replace_goods_equal_price", false);
            if (replaceGoodsEqualPrice)
            {
                decimal oldTotal = 0;
                decimal newTotal = 0;
                oldGoodsList.ForEach(element =>
                {
                    decimal num = element.Field("num").DecimalValue;
                    oldTotal = oldTotal + num * element.Field("retail_price").DecimalValue;
                }, "tr:not(.header):not(.lv_filter)");
                newGoodsList.ForEach(element =>
                {
                    decimal num = element.Field("num").DecimalValue;
                    newTotal = newTotal + num * element.Field("retail_price").DecimalValue;
                }, "tr:not(.header):not(.lv_filter)");
                if(newTotal != oldTotal)
                {
                    Alert("系统开启了等价换货，换出总价："+ oldTotal.ToString(4)+ "   和换入货品总价："+ newTotal.ToString(4)+"   的总零售价不相等，不能进行换货。");
                    return;
                }
            }

            // The replace type from the selector is passed through to the service unchanged.
            int replaceType = Q("#replace_type").IntegerValue;
            // Any errors the service returns go into args.ErrorList for the caller, and the dialog
            // then closes with result 1.
            IList errList = (IList)DB.Call("sales.TradeEdit.batchReplaceSuite", args.TradeIds, fromSuiteList, toSuiteList, replaceType);
            if (errList != null && errList.Count > 0)
            {
                args.ErrorList = errList;
            }
            EndDialog(1);
        }
    }
}
