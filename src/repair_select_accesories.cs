/*
 * Lets the user choose which used repair parts to charge for, and how many. The left list shows
 * the valid handle details for args.repairId. Selecting rows copies them into a charge list and
 * merges repeats by spec id. Saving checks each charge quantity against the used quantity before
 * returning the charges in args.rst.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    //保修处理列表选择配件后后，拉取配件信息，携带参数回来。
    internal class RepairSelectAcesParams {
        /// <summary>
        /// Input: the repair whose handled parts are listed.
        /// </summary>
        public int repairId;
        /// <summary>
        /// Output, set only by a successful save: one dictionary per charged part, holding spec_id,
        /// spec_no, retail_price and num.
        /// </summary>
        public List<Dictionary<string, object>> rst;
    }

    [Window(View = "stock/stock_repair/repair_select_accesories.html",
        Style = Style.WS_POPUP | Style.WS_CAPTION,
        Width = 800,
        Height = 600)]
    internal class RepairSelectAccessoriesWindow : BaseWindow<RepairSelectAcesParams> {
        private ErrorListWindow errorWin;
        public RepairSelectAccessoriesWindow() {
        }

        protected override void OnLoad() {
            this.Q("#accesories_list").DbBind("aftersales.repair.TradeRepairQ.listValidHandleDetail", args.repairId);
        }

        protected override void OnUnload()
        {
            //是否弹出提示框
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        [Command("#mnu_select")]
        [DblClickTR("#accesories_list")]
        private void OnCommandSelect() {
            // Each selected source row adds 1 to its charge row; a new charge row starts at 1,
            // with the descriptive fields and retail price copied from the source.
            List<Element> items = this.Q("#accesories_list").SelectedRows();
            foreach (Element item in items) {
                int itemSpecId = item.RecId();
                Element el = this.Q("#accesories_select_list > tr[rec_id=" + itemSpecId + "]");
                if (el == null) {
                    Element temp = this.Q("#goods_spec_temp > tr").Clone();
                    temp.AppendTo(this.Q("#accesories_select_list"), true).SetAttr("rec_id", itemSpecId, true);
                    temp.Field("goods_no").SetValue(item.Field("goods_no").GetValue(), true);
                    temp.Field("goods_name").SetValue(item.Field("goods_name").GetValue(), true);
                    temp.Field("spec_no").SetValue(item.Field("spec_no").GetValue(), true);
                    temp.Field("spec_name").SetValue(item.Field("spec_name").GetValue(), true);
                    temp.Field("spec_code").SetValue(item.Field("spec_code").GetValue(), true);
                    temp.Field("retail_price").SetValue(item.Field("retail_price").GetValue(), true);
                    temp.Field("num").SetValue(1, true);
                }
                else {
                    Element numEl = el.Field("num");
                    // An empty quantity is treated as 0, so the increment below gives 1.
                    if (string.IsNullOrEmpty(numEl.StringValue)) {
                        numEl.SetValue(0.0m, true);
                    }
                    // 搜索列表存在已删除的数据，删除携带属性
                    if (el.AttrExists("deleted")) {
                        el.RemoveAttr("deleted", true);
                        numEl.SetValue(0.0m, true);
                    }
                    numEl.SetValue(numEl.DecimalValue + 1, true);
                }
            }
        }

        [Click("#btn_save")]
        private void OnClickSave() {
            List<Dictionary<string, object>> chargeDtos = new List<Dictionary<string, object>>();
            string errorMsg = string.Empty;
            ForEach((Element tr) => {
                // Once errorMsg is set, every later row returns at once, so only the first
                // violation is reported and no charges are returned.
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    //不为空则不遍历
                    return;
                }
                int specId = tr.RecId();
                // Finds the source row with the same rec_id; its num is the used quantity that
                // caps the charge.
                Element row = Q("#accesories_list > tr[rec_id=" + specId + "]");
                decimal useNum = row.Field("num").DecimalValue;
                decimal chargeNum = tr.Field("num").DecimalValue;
                // 收费数量不能比使用数量大
                if (chargeNum.CompareTo(useNum) > 0)
                {
                    errorMsg = "配件【" + tr.Field("spec_no").StringValue + "】的收费数量超过使用数量";
                    return;
                }
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("spec_id", specId);
                param.Add("spec_no", tr.Field("spec_no").StringValue);
                param.Add("retail_price", tr.Field("retail_price").DecimalValue);
                param.Add("num", chargeNum);
                chargeDtos.Add(param);
            },
             "#accesories_select_list > tr:not(.header)");     //收费零件
            if (!string.IsNullOrEmpty(errorMsg))
            {
                Alert(errorMsg);
                return;
            }
            // args.rst is replaced only after every row has passed.
            args.rst = chargeDtos;
            EndDialog(IDOK);
        }

        [Click("#btn_clear")]
        private void OnClickClear() {
            this.Q("#accesories_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#accesories_select_list")]
        private void OnClickDelete() {
            if (!Exists("#accesories_select_list > tr:checked")) {
                Alert("请选择要删除的记录");
                return;
            }
            // Removes every checked row from the charge list; the source list is left unchanged.
            this.Q("#accesories_select_list").A(":root>tr:checked").ForEach((Element e) => {
                e.Destroy(true, true);
            }
             );
        }
    }
}
