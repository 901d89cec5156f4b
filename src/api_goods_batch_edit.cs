/*
 * Edits the stock sync percent for platform goods rows loaded by args.recIdList through
 * goods.ApiGoods.queryByRecId. Editing a cell records that cell's UID. Apply-all or apply-selected
 * then copies the cell's value into the same field of every matching row and marks those rows
 * changed. Save sends each row's record id and integer percent to
 * goods.ApiGoods.updateGoodsSpecExt, alerts, and closes with 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
namespace LorreZo.Control
{
    public class ApiGoodsBatchEditParams {
        public List<long> recIdList;
    }
    public class GoodsSpecExtParams {
        /// <summary>
        /// Filled from the row's RecId when saving.
        /// </summary>
        public long targetId;
        public int stockSynPercent;
    }
    [Window(View = "goods/api_goods/api_goods_batch_edit.html",
        Title = "设置同步平台分配比例", 
        Style = Style.WS_POPUPWINDOW | Style.WS_VISIBLE | Style.WS_BORDER | Style.WS_TABSTOP,
        Width = 1024, Height = 768, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class ApiGoodsBatchEditWindow : BaseWindow<ApiGoodsBatchEditParams>
    {
        public ApiGoodsBatchEditWindow()
            : base()
        {

        }
        protected override void OnLoad()
        {
            Q("#api_goods_list").DbBind("goods.ApiGoods.queryByRecId", args.recIdList);
        }
        [Click("#btn_reset")]
        void OnReset()
        {
            // Closes with 1 without saving any edits.
            EndDialog(1);
        }
        [Click("#btn_save")]
        void OnSave()
        {
            var apiGoodsList = Q("#api_goods_list").Rows();
            List<GoodsSpecExtParams> paramList = new List<GoodsSpecExtParams>();
            // Each row returned by Rows() becomes one parameter, whether or not it was edited.
            foreach (var row in apiGoodsList)
            {
                GoodsSpecExtParams spec = new GoodsSpecExtParams {
                        targetId = row.RecId(),
                        stockSynPercent = row.Field("percent").IntegerValue
                    };
                paramList.Add(spec);
            }
            DB.Call("goods.ApiGoods.updateGoodsSpecExt", paramList);
            this.Alert("保存成功！");
            EndDialog(1);
        }
        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Targets data rows only, leaving out header rows and rows marked deleted.
            var selector = string.Format("#api_goods_list>tr:not([deleted]):not(.header)");            
            this.OnApply(selector);
        }

        [MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            var selector = "#api_goods_list>tr:checked:not(.header):not(.tfoot)";
            // A null result means no checked data row, so nothing is applied.
            if (this.Q(selector) == null)
            {
                this.Alert("请先选中行！"); return;
            }
            this.OnApply(selector);
        }
        /// <summary>
        /// UID of the last edited cell; it stays 0 until an edit fires, and OnApply copies from
        /// this cell.
        /// </summary>
        uint lastChangeUid = 0;
        [EditValueChanged("#api_goods_list > tr:not(.header) > td:not(.readonly)")]
        void OnValueChanged(Element e) {
            lastChangeUid = e.UID;
        }
        void OnApply(string selector)
        {
            Element el = Element.ElementByUID(Hwnd(), lastChangeUid);
            // If no element is found for the remembered UID, the apply does nothing.
            if (el == null)
            {
                return;
            }
            var field = el.Attr("field");
            var val = el.Value;
            // Appending [field=...] to the row selector narrows the copy to cells of the same
            // column as the edited cell.
            this.ForEach(e =>
            {
                e.SetValue(val);
            }, String.Format("{0} [field={1}]", selector, field));
            // Percent cells are reset to their integer value, so the shown text matches what save
            // reads through IntegerValue.
            if (field == "percent")
            {
                this.ForEach(element =>
                {
                    element.Field(field).SetValue(element.Field(field).IntegerValue);
                }, selector);
            }
            // Rows are flagged with a changed attribute after the copy.
            this.ForEach(e => {
                e.SetAttr("changed", String.Empty);
            }, selector);
        }
    }
}
