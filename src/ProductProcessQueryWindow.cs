/*
 * Lets the user pick one product process and read its procedure estimates. The opener passes a
 * `ProductProcessSelectParams` and reads it back after `EndDialog(1)`. Loading sets the label,
 * hides save for `status` above 10, and runs the search. Clicking a row binds its details, and the
 * estimate cells are disabled in the `status` above 10 mode. Double click or save writes the
 * chosen row's id and name back. Save also fills `estimateList`.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Shared between the opener and this dialog. The dialog reads `status` and writes the other
    /// fields it sets.
    /// </summary>
    class ProductProcessSelectParams
    {
        public int ProductId;
        public string ProductName;
        /// <summary>
        /// One estimate per detail row, in row order, filled on save. It is cleared at the start of
        /// each save, so it holds only the rows of the last save.
        /// </summary>
        public List<decimal> estimateList = new List<decimal>();
        public int processExtId;
        /// <summary>
        /// Above 10, the dialog is read-only: save is hidden and estimate cells are disabled.
        /// </summary>
        public int status;
    }
    [Window(View = "goods/bom_process/product_process_query.html",Title = "生产工序管理",Style = Style.WS_CHILD|Style.WS_VISIBLE|Style.WS_MAXIMIZEBOX,Width = 1024,Height = 768)]
    class  ProductProcessQueryWindow : BaseWindow<ProductProcessSelectParams>
    {
        int type = LDB.Cfg.Get("product_process_type", 1);
        protected override void OnLoad()
        {
            changeType();
            if(args.status > 10)
                Q("#btn_save").SetStyleAttr("display", "none");
            OnClickSearch();
        }

        protected override void OnUnload()
        {

        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            // Every search adds `is_disabled` 0 to the bar's parameters.
            param.Add("is_disabled", 0);
            Q("#product_process_list").DbPageBind("process.ext.ProductExt.queryProductProcess", param, type);
        }
        [ClickTR("#product_process_list")]
        void OnClickGoodsDrp()
        {
            var el = Q("#product_process_list > tr:checked");
            if (el == null) return;
            var recId = el.RecId();
            Q("#product_process_detail").DbBind("process.ext.ProductExt.getProcessDetail", recId, type);
            if (args.status>10)
            {
                // Runs after the details are bound, so the freshly bound estimate edits and cells
                // are the ones disabled.
                Q("#product_process_detail").ForEach((e) => { e.SetState(ElementState.STATE_DISABLED, 0); }, "edit[field='estimate_time'],#product_process_detail edit[field='estimate_time']");
                ForEach((e) => 
                {  e.SetState(ElementState.STATE_DISABLED,0); }, "#product_process_detail td[field='estimate_time']");
            }
        }

        [DblClickTR("#product_process_list")]
        void OnDblCLick()
        {
            var rowCheckEl = Q("#product_process_list>tr:not(.header):checked");
            if (rowCheckEl == null)
                return;
            // Double click leaves `estimateList` untouched. It keeps whatever the last save put
            // there.
            args.ProductId = rowCheckEl.RecId();
            args.ProductName = rowCheckEl.Field("product_name").StringValue;
            this.EndDialog(1);
        }
        [Click("#btn_save")]
        void OnClickSave()
        {
            // `A` collects every checked row, so selecting more than one is rejected.
            var count = A("#product_process_list>tr:checked").Count;
            if (count > 1)
            {
                Alert("请勿多选，谢谢");
                return;
            }
            var detailEl = Q("#product_process_detail");
            // The estimates are refilled before a row is known to be chosen. With no row checked,
            // the list is still replaced but the dialog stays open.
            args.estimateList.Clear();
            foreach (var el in detailEl.Rows())
            {
                decimal estimate = el.Field("estimate_time").DecimalValue;
                args.estimateList.Add(estimate);
            }
            var rowCheckEl = Q("#product_process_list>tr:not(.header):checked");
            if (rowCheckEl == null)
                return;
            args.ProductId = rowCheckEl.RecId();
            args.ProductName = rowCheckEl.Field("product_name").StringValue;
            this.EndDialog(1);
        }

        void changeType()
        {
            switch (type)
            {
                case 1:
                    Q("#btn_query_type").SetText("按小时展示");
                    break;
                case 2:
                    Q("#btn_query_type").SetText("按天数展示");
                    break;
                default:
                    break;
            }
        }


    }
}
