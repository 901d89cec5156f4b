/*
 * Lets the user pick tax goods codes from a paged, searchable list into a list of selected codes
 * and save that list. Selecting copies checked rows from #goods_taxcode_list into
 * #tax_code_selected_list as master rows (data-is_master=1), built from the #tax_code_temp row
 * template. Customize adds one editable non-master row per code for a custom rate. Delete and
 * clear call the backend at once. New and edited rows reach the database only when save sends the
 * whole list to finance.invoice.TaxGoods.updateTaxCode.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class TaxGoodsCodeSelectParams
    {
        public int TaxCodeId = 0;
        public string TaxCode = string.Empty;

    }
    //税务编码设置
    [Window(View = "finance/invoice/tax_goods_code_select.html", Title = "税务编码选择", Width = 1000, Height = 600)]
    class TaxGoodsCodeSelectWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The stored selection is bound first, then the first search fills the code list using
            // the default conditions.
            Q("#tax_code_selected_list").DbBind("finance.invoice.TaxGoods.getTaxCodeDetailList");
            OnClickSearch();
        }

        protected override void OnUnload()
        {            
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Conditions come from inputs marked qp inside .flat_bar; results are bound page by
            // page.
            var condition = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#goods_taxcode_list").DbPageBind("finance.invoice.TaxGoods.query", condition);
        }

        [DblClickTR("#goods_taxcode_list>tr"), Command("#mnu_select")]
        void OnClickSelect()
        {
            var selectedList = A("#goods_taxcode_list>tr:checked");
            if (selectedList == null) return;
            foreach (var item in selectedList)
            {
                int taxCodeId = item.RecId();
                var selectedEle = Q(string.Format("#tax_code_selected_list > tr[data-tax_goods_code_id={0}][data-is_master=1]", taxCodeId));
                // A code that already has a master row is skipped, so selecting it twice adds no
                // duplicate.
                if (selectedEle != null) continue;
                var data = new Dictionary<string, object>();
                data["rec_id"] = 0;
                data["tax_code"] = item.Field("tax_code").StringValue;
                data["name"] = item.Field("name").StringValue;
                data["tax_general_rate"] = item.Field("tax_general_rate").DecimalValue;
                data["is_master"] = "是";
                // The template row is bound and then cloned, so the template stays in
                // #tax_code_temp for later use. The clone drops the edit attribute that the
                // customize path sets on the template.
                var newtr = Q("#tax_code_temp > tr"); ;
                newtr.Bind(data, "rec_id");
                newtr.Clone().AppendTo(Q("#tax_code_selected_list")).SetData("tax_goods_code_id", taxCodeId).SetData("is_master", 1).RemoveAttr("edit").ScrollToView();
            }
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            if (!Confirm("确定要删除所有的税务编码吗？", "示例ERP旗舰版"))
                return;
            // A null id list with true deletes every stored code. The on-screen list is then
            // emptied to match.
            DB.Call("finance.invoice.TaxGoods.deleteTaxCode", null, true);
            Q("#tax_code_selected_list").ListViewClear();

        }

        /// <summary>
        /// A double click on a selected row also deletes.
        /// </summary>
        [Click("#btn_delete"),DblClickTR("#tax_code_selected_list")]
        void OnClickDelete()
        {
            var delIdList = Q("#tax_code_selected_list").SelectedRowsId();
            if (delIdList.Count == 0)
            {
                Alert("请选择要删除的记录", false, /*Alert_Caption*/ "示例ERP旗舰版");
                return;
            }
            if (!Confirm("确定要删除所选的税务编码吗？", "示例ERP旗舰版"))
                return;
            // The selected ids are deleted in the database first, then the checked rows are
            // removed from the view.
            DB.Call("finance.invoice.TaxGoods.deleteTaxCode", delIdList, false);
            A("#tax_code_selected_list > tr:checked").ForEach(e => e.Destroy());
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var dataList = new List<Dictionary<string, object>>();
            var checkgoods= true;
            // Every non-header row is gathered. An empty rate shows an alert for that row and
            // blocks the save, but the loop still runs over the remaining rows.
            this.ForEach(e =>
            {
                var ret = e.Fields(true, "tax_goods_code_id", "is_master", "tax_code", "tax_general_rate");
                var taxGeneralRate = ret["tax_general_rate"].ToString();
                if (string.IsNullOrEmpty(taxGeneralRate))
                {
                    Alert("税率不能为空", false, /*Alert_Caption*/ "示例ERP旗舰版");
                    checkgoods = false;
                }
                dataList.Add(ret);

            }, "#tax_code_selected_list > tr:not(.header)");
            if (checkgoods)
            {       
                // Saving with no rows asks first, because the prompt warns that this clears the
                // stored codes.
                if(dataList.Count == 0 && !Confirm("未选择税务编码，保存后将清空税务编码数据，是否继续？", "示例ERP旗舰版"))
                    return;
                //存次数据至数据库
                DB.Call("finance.invoice.TaxGoods.updateTaxCode", dataList);
                //关闭窗口
                EndDialog(IDOK);
            }
            else
            {
                return;
            }
        }

        [Click("#btn_cutomize")]
        void OnClickCutomize()
        {
            // Works on the checked row. Its tax_goods_code_id links the custom row to the master
            // code, and a second custom row for the same code is refused.
            var selectData = Q("#tax_code_selected_list > tr:checked");
            if (selectData == null) return;
            int taxGoodscodeId = selectData.GetData("tax_goods_code_id", 0);
            var selectedEle = Q(string.Format("#tax_code_selected_list > tr[data-tax_goods_code_id={0}][data-is_master=0]", taxGoodscodeId));
            if (selectedEle != null) {
                Alert("税务编码已设置过自定义税务", false, /*Alert_Caption*/ "示例ERP旗舰版");
                return;
            }

            var wrapper = Q("#tax_code_selected_list");
            var data = new Dictionary<string, object>();
            data["rec_id"] = 0;
            data["tax_code"] = selectData.Field("tax_code").StringValue;
            data["name"] = selectData.Field("name").StringValue;
            // The custom rate starts empty, so save is blocked until a rate is entered.
            data["tax_general_rate"] = string.Empty;
            data["is_master"] = "否";
            // The template gets the edit attribute, so the custom row's clone carries it, unlike
            // master rows.
            var newtr = Q("#tax_code_temp > tr").SetAttr("edit",string.Empty); ;
            newtr.Bind(data, "rec_id");
            newtr.SetData("tax_goods_code_id", taxGoodscodeId).SetData("is_master", 0);
            //将新建的子结点插入到第二个位置
            Element customTr = newtr.Clone();
            // The clone goes in at child index 1 of the list, and focus moves to its rate field.
            wrapper.Insert(customTr, 1);
            customTr.Field("tax_general_rate").SetState(ElementState.STATE_FOCUS);
        }

        [EditValueChanged("[field='tax_general_rate']")]
        void OnEditRateChange(Element e)
        {
            // Accepted rates are numbers from 0 to 99 inclusive. Out-of-range or unparseable
            // input, such as 120, abc or an empty string, clears the field.
            string value = e.StringValue;
            try
            {
                decimal rate = Convert.ToDecimal(value);
                if (rate >= 0 && rate <= 99)
                    return;
                else
                {
                    e.SetValue(string.Empty);
                }
            }
            catch
            {
                e.SetValue(string.Empty);
            }
        }
    }
}
