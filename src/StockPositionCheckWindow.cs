/*
 * Browses warehouse positions for counting. The user filters by warehouse, zone and position,
 * views the stock on the clicked position, and opens StockFastPosCheckWindow for the selected
 * position. warehouseId is set by OnWarehouseChange and passed to both the goods query and the
 * count window. The setting stock_position_check_default_search, true by default, decides whether
 * changing the warehouse also runs the search.
 */
using System.Collections.Generic;
using Htmlayout;
using System.Numerics;

using LorreZo.Model;
using System.Security.Cryptography;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_pd/stock_position_check.html", Title = "货位清点", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockPositionCheckWindow : BaseWindow<object>
    {
        protected int warehouseId;
        protected override void OnLoad()
        {
            //加载货品信息
            this.BindAttach(new Dictionary<string, string> {
            {"#goods_list", "wms.StockSpec.getDetailByPosition"}});


            // Calling the handler at load fills the zone list and sets warehouseId before any
            // query needs it.
            OnWarehouseChange(Q("[qp=warehouse_id]"));
        }

        /// <summary>
        /// 仓库改变 
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[qp=warehouse_id]")]
        void OnWarehouseChange(Element e)
        {
            warehouseId = e.IntegerValue;
            //加载货区信息
            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId);
            bool isOpenDefaultQuery = DB.Cfg.Get("stock_position_check_default_search",true);
            if (isOpenDefaultQuery)
            {
                OnSearch();
            }
        }

        [SelectChanged("[qp=zone_id]")]
        void OnZoneChange(Element e)
        {
            OnSearch();
        }

        [SelectChanged("[qp=position_id]")]
        void OnPositionIdChange(Element e)
        {
            OnSearch();
        }

        /// <summary>
        /// 查询按钮
        /// </summary>
        [Click("#btn_search")]
        void OnSearch()
        {
            // Gathers every [qp] element inside .flat_bar into the query parameters.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#position_list").DbPageBind("wms.StockPd.queryQcAdapter", param);
        }

        /// <summary>
        /// 货位列表上点击了
        /// </summary>
        [ClickTR("#position_list")]
        void OnClickPosition()
        {
            Element selrow = Q("#position_list").SelectedRow();
            if (selrow == null)
            {
                // With no row selected, the goods list is emptied rather than left showing the
                // last position.
                Q("#goods_list").ListViewClear();
                return;
            }

            Q("#goods_list").DbPageBind("wms.StockSpec.getDetailByPosition", selrow.RecId(), warehouseId);
        }

        /// <summary>
        /// 开始清点
        /// </summary>
        [Click("#btn_make_pd")]
        [DblClickTR("#position_list")]
        void OnPositionCheck()
        {
            Element selrow = Q("#position_list").SelectedRow();
            if (selrow == null)
            {
                Alert("请选择货位");
                return;
            }

            var args = new StockFastPosCheck
            {
                PositionId = selrow.RecId(),
                PositionNo = selrow.Field("position_no").StringValue,
                WarehouseId = warehouseId
            };

            // The dialog result is ignored, and the goods list is refreshed however the count
            // window closed.
            DoModal<StockFastPosCheckWindow, StockFastPosCheck>(null, args);

            Q("#goods_list").DbRefresh();
        }
    }

}
