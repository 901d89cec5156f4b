/*
 * Lists goods specs flagged as deleted and lets the user restore one. Loading first gathers the
 * custom property headers, then runs the search and maximizes the window. Restoring calls the
 * database for the checked row and removes that row from the list.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_spec/goods_spec_deleted.html", Title = "单品回收站",
        Style = Style.WS_TABSTOP,
    Width = 1000, Height = 600)]
    class GoodsSpecDeletedWindow : BaseWindow<bool>
    {
        private Dictionary<string, string> specCustHeaders;

        protected override void OnLoad()
        {
            specCustHeaders = ControlUtils.LoadCustomPropName(this, Model.CustomAttrType.SPEC_PROP, "prop", "#prop");

            // The two custom price columns reuse the labels of prop7 and prop8.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7"));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8"));

            OnClickSearch();

            this.Maximize();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");

            // This forces the query to deleted specs, whatever the filter bar holds.
            param["deleted"] = true;

            Q("#spec_list").DbPageBind2("goods.GoodsSpec.query", specCustHeaders, param);
        }

        [GotFocus("widget[delay_fill]")]
        private void OnLoadDelSpecProp(Element e)
        {
            // A delayed widget is filled only when it first gets focus. Its src attribute selects
            // the spec property to load.
            e.FillDelay(Model.CustomAttrType.SPEC_PROP, e.AttrInt("src", 0));
        }

        [Click("#btn_restore")]
        private void OnClickRestore()
        {
            Element selTr = Q("#spec_list > tr:checked");

            if (selTr == null)
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要恢复该单品吗？"))
                return;

            int specId = selTr.RecId();
            DB.Call("goods.GoodsSpec.restore", specId);

            // The row is dropped only after the restore call returns. A failing call leaves it
            // listed.
            selTr.Destroy(true, true);
        }
    }
}
