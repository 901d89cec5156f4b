/*
 * Dialog for picking one pack code. The caller can preset status, warehouse and spec number
 * through StockPackSelectParams, and preset status and warehouse are locked. The search runs once
 * on load, and confirming writes the chosen row's id, spec, code and quantity back into the same
 * params object before closing with IDOK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
namespace LorreZo.Control
{
    /// <summary>
    /// Status -1 and WarehouseId 0 mean no preset filter; packId, packNo, specId and num are filled
    /// only when a row is confirmed.
    /// </summary>
    class StockPackSelectParams
    {
        public int WarehouseId;
        public int packId;             //返回的箱码记录id-pack_no_id
        public string packNo;
        public int specId;            //返回的箱码对应的货品id-spec_id
        public decimal num;          //返回的箱码货品数-num
        public string SpecNo;
        public int Status = -1;						//默认-1 不过滤
    }
    /*
     * 说明：选择箱码对话框
    */
    [Window(View = "stock/stock_pack/stock_pack_select.html", Title = "选择箱码", Width = 960, Height = 640, Style = Style.WS_POPUP)]
    class StockPackSelectWindow : BaseWindow<StockPackSelectParams>
    {
        public StockPackSelectWindow()
            : base()
        {
        }
        protected override void OnLoad()
        {
            // Each preset value is applied only when given, and status and warehouse are also
            // disabled so the caller's limits cannot be changed.
            if (args != null)
            {
                if (args.Status != -1)
                {
                    Q("[qp='status']").SetValue(args.Status, true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                }
                if (args.WarehouseId != 0)
                {
                    Q("[qp='warehouse_id']").SetValue(args.WarehouseId, true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                }
                if (!string.IsNullOrEmpty(args.SpecNo))
                {
                    Q("[qp='spec_no']").SetValue(args.SpecNo, true);
                }
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The same guards as the manage window: an invalid low_num entry or an empty parameter
            // set stops the search.
            if (Q("#search_info").Exists("widget[qp='low_num'][invalid]"))
            {
                Alert("录入数字不是有效数字");
                return;
            }
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");  //获取查询条件
            if (param.Count <= 0)
            {
                Alert("请输入查询条件!");
                return;
            }
            Q("#packno_list").DbPageBind("wms.GoodsPack.queryPackNo", param);
        }

        /*
         * 选择一条箱码
         */
        [Click("#btn_ok")]
        [DblClickTR("#packno_list")]
        private void OnClickOK()
        {
            Element el = Q("#packno_list > tr:checked");
            if (el == null)
            {
                Alert("请选择箱码");
                return;
            }
            args.packId = el.RecId();
            args.specId = el.GetData("spec_id", 0);
            args.packNo = el.Field("pack_no").Value.ToString();
            args.num = el.GetData("num", 0.0M); 
            this.EndDialog(IDOK);
        }
    }
}
