/*
 * Records one production run of the process whose id is args; a zero id loads nothing. OnLoad
 * binds the process header and fills the material and product tables with cloned template rows.
 * reality_count is the run count. CountChange sets each row's num to that count times its
 * temp_num, and for product rows it also takes bad_num off. Editing a material's damage marks its
 * row changed, and the maximum button sends only those rows to the database to get a new count.
 * Saving gathers the header inputs and every row's quantities into one call, then closes with 1.
 */
using CommonUtil;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    #region 生产品
    [Window(View = "goods/bom_process/process_producing.html", Title = "生产", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class ProcessProducingWindow : BaseWindow<int>
    {
        #region Life
        public ProcessProducingWindow() { }

        protected override void OnLoad()
        {
            if (args != 0)
            {
                // The header query takes a list of ids, so the single id is wrapped.
                List<int> argArr = new List<int>();
                argArr.Add(args);

                Q("#process_info").DbBind("process.Process.querySome", argArr);

                // The run count starts at 0, so the CountChange call after the tables load sets
                // every num to 0 until a count is entered.
                Q("#reality_count").SetValue(ModelUtils.ToGoodsNum(0));

                //组装件原材料信息
                RowSet rows = DB.Rows("process.Process.getMaterialDetail", args);

                foreach (Row row in rows)
                {
                    Element trMat = Q("#template > tr").Clone();

                    var recId = row["rec_id"];
                    var spec_id = row["spec_id"];
                    // spec_id is kept as element data so OnClickMaximun can read it back for
                    // changed rows.
                    trMat.SetData("spec_id", row["spec_id"]);
                    trMat.AppendTo(Q("#material_list")).Bind(row).SetAttr("rec_id", recId);
                }

                //组装件成品信息
                rows = DB.Rows("process.Process.getProductDetail", args);

                foreach (Row row in rows)
                {
                    Element trProd = Q("#template > tr").Clone();

                    var recId = row["rec_id"];
                    trProd.AppendTo(Q("#product_list")).Bind(row).SetAttr("rec_id", recId);
                }

                CountChange();
            }
        }
        #endregion

        #region 输入校验
        [LostFocus("#product_list > tr [field=bad_num]")]
        private void OnProductNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            decimal inputNum = e.Value.ToDecimal();

            //temp_num为之前一次的组装件单位用量
            decimal tempNum = tr.Q("[field=temp_num]").Value.ToDecimal();

            //reality_count为根据批次计算的组装件最大可用数量
            decimal realityCount = Q("#reality_count").Value.ToDecimal();

            // The ceiling is per-run usage times the run count. With temp_num 2 and a count of 5
            // it is 10, so a bad_num of 3 leaves num at 7 and a bad_num of 12 is refused.
            decimal productTotalNum = tempNum * realityCount;

            if (inputNum > productTotalNum)
            {
                Alert("成品损坏数量大于生产出的数量，请重新输入");
                // On refusal the damage count is reset to 0 and num is set back to the full output.
                tr.Q("[field=bad_num]").SetValue(ModelUtils.ToGoodsNum(0));
                tr.Q("td[field=num]").SetValue(ModelUtils.ToGoodsNum(productTotalNum));
                return;
            }
            tr.Q("td[field=num]").SetValue(ModelUtils.ToGoodsNum(productTotalNum - inputNum));
        }
        #endregion

        #region 变更成生产最大数量
        [EditValueChanged("#material_list > tr [field=bad_num]")]
        private void OnMaterialNumChange(Element e)
        {
            // The changed attribute limits the maximum calculation to material rows whose damage
            // was edited.
            e.SelectParent("tr").SetAttr("changed", "1");
        }

        [Click("#btn_process_maximum")]
        private void OnClickMaximun()
        {
            //获取所有组装件明细损坏数
            List<Dictionary<string, object>> mateBadNumList = new List<Dictionary<string, object>>();
            Q("#material_list").ForEach(e =>
            {
                Dictionary<string, object> materialDict = new Dictionary<string, object>();
                materialDict["bad_num"] = e.Field("bad_num").Value;
                materialDict["spec_id"] = e.GetData("spec_id", 0);
                mateBadNumList.Add(materialDict);
            }, "tr[changed]");

            // The returned reality_count replaces the run count, and quantities are then
            // recomputed from it.
            Row r = DB.Row("process.Process.getMaximumAdapter", args, mateBadNumList);
            Q("#reality_count").SetValue(r["reality_count"]);

            CountChange();
        }
        #endregion

        #region 变更组装数量
        [EditValueChanged("#reality_count")]
        private void OnSelectCountChange(Element e)
        {
            CountChange();
        }

        private void CountChange()
        {
            decimal processCount = Q("#reality_count").DecimalValue;
            // A negative count leaves every row unchanged. Zero still runs and sets every num to
            // 0.
            if (processCount.CompareTo(0M) < 0)
            {
                return;
            }

            Element materialTable = Q("#material_list");
            // Header and deleted rows are skipped. Materials get the full amount, with no damage
            // taken off.
            materialTable.ForEach(element =>
            {
                decimal num = processCount * element.Q("[field=temp_num]").DecimalValue;

                element.Q("[field=num]").SetValue(ModelUtils.ToGoodsNum(num));

            }, "tr:not([deleted]):not(.header)");

            Element productTable = Q("#product_list");
            productTable.ForEach(element =>
            {
                decimal num = processCount * element.Q("[field=temp_num]").DecimalValue;
                decimal badNum = element.Q("[field=bad_num]").DecimalValue;
                // With num 10, a bad_num of 10 gives 0 and a bad_num of 3 gives 7. A bad_num above
                // num is reset to 0 and num stays at 10.
                if (badNum > 0 && badNum <= num)
                {
                    num -= badNum;
                }
                else if (badNum > num)
                {
                    element.Q("[field=bad_num]").SetValue(ModelUtils.ToGoodsNum(0));
                }

                element.Q("[field=num]").SetValue(ModelUtils.ToGoodsNum(num));

            }, "tr:not([deleted]):not(.header)");
        }
        #endregion
        
        #region 保存关闭
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Nothing is saved when validation fails.
            if (!Validate()) return;

            Element materialTable = Q("#material_list");
            Element processElement = Q("#process_info");
            // Header fields marked not_update or not_insert are left out of the saved data.
            Dictionary<string,object> data = processElement.Inputs("[field]:not([not_update]):not([not_insert])");
            
            Element productTable = Q("#product_list");
            List<Dictionary<string, object>> detailDataList = new List<Dictionary<string, object>>();

            decimal realityCount = Q("#reality_count").DecimalValue;
            //组装件原材料
            materialTable.ForEach(element =>
            {
                // Material rows also send stock_num, which product rows do not. The is_product
                // value of 0 or 1 tells the two kinds apart in the shared list.
                Dictionary<string, object> dataForDetail = element.Fields(false, new string[] { "num", "bad_num", "stock_num" });
                dataForDetail["rec_id"] = element.RecId();
                dataForDetail["is_product"] = 0;
                detailDataList.Add(dataForDetail);
            }, "tr:not([deleted]):not(.header)");

            //组装件成品
            productTable.ForEach(element =>
            {
                Dictionary<string, object> dataForDetail = element.Fields(false, new string[] { "num", "bad_num" });
                dataForDetail["rec_id"] = element.RecId();
                dataForDetail["is_product"] = 1;
                detailDataList.Add(dataForDetail);
            }, "tr:not([deleted]):not(.header)");

            // If this call throws, the success alert and EndDialog(1) are not reached.
            DB.Call("process.Process.producing", data, detailDataList);
            Alert("生产成功");
            EndDialog(1);
        }
        #endregion
    }
    #endregion
}
