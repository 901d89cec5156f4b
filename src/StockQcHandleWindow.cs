/*
 * Resolves the differences found by stock counts. It lists them with wms.StockPd.queryQcHandle,
 * filtered by warehouse and special position, and shows details of the checked row in two bottom
 * tabs. Selected rows can be made into a count order that sets their stock to 0, or moved to a
 * chosen position, a chosen zone or the default position. Each move comes in one variant that
 * honours batch and expiry and one that ignores them. When opened with an arguments dictionary,
 * the window presets its filters from it. warehouseId comes from the warehouse selector and is
 * passed to every server call.
 */
using System.Collections.Generic;
using Htmlayout;
using System.Numerics;

using LorreZo.Model;
using System.Security.Cryptography;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_pd/stock_qc_handle.html", Title = "清点处理", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockQcHandleWindow : BaseWindow<Dictionary<string, object>>
    {
        //按商家编码查询相关变量
        static int batchQueryBySpecNo = 1;//1：按商家编码查询
        protected int warehouseId;
        protected override void OnLoad()
        {
            Q("#pd_operator_order_detail_list").Xcall("attach", "wms.StockPd.queryPdSpecRecordDetail");
            Q("#pd_operator_type_sum_list").Xcall("attach", "wms.StockPd.queryPdSpecRecordSumList");

            // Passed arguments must contain warehouse_id and special_position_id. The first page
            // is bound with the dictionary itself rather than with ToQueryParam.
            if (args != null)
            {
                Q("[qp=warehouse_id]").SetValue(args["warehouse_id"].ToInteger());
                warehouseId = args["warehouse_id"].ToInteger();
                Q("[qp=special_position_id]").SetValue(args["special_position_id"].ToInteger());
                Q("#goods_list").DbPageBind("wms.StockPd.queryQcHandle", args);
            }
            else
            {
                OnWarehouseChange(Q("[qp=warehouse_id]"));
            }
        }

        /// <summary>
        /// 仓库改变 
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[qp=warehouse_id]")]
        void OnWarehouseChange(Element e)
        {
            warehouseId = e.IntegerValue;
            OnSearch();
        }

        [SelectChanged("[qp=special_position_id]")]
        void OnSpecialPositionChange(Element e)
        {
            OnSearch();
        }

        /// <summary>
        /// 查询按钮
        /// </summary>
        [Click("#btn_search")]
        void OnSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // Overrides the collected value with the selector's integer value.
            param["special_position_id"] = Q("[qp=special_position_id]").IntegerValue;
            Q("#goods_list").DbPageBind("wms.StockPd.queryQcHandle", param);
        }

        [Click("#btn_search_type")]
        void OnSearchType()
        {
            // Needs a checked row; without one nothing is bound.
            Element sel_el = Q("#goods_list>tr:checked");
            if (sel_el == null)
                return;

            int rec_id = sel_el.GetData("rec_id", 0);
            string operator_type = Q("#operator_type").StringValue;
            Q("#pd_operator_order_detail_list").DbBind("wms.StockPd.queryPdSpecRecordDetail", rec_id, operator_type);
        }

        /// <summary>
        /// 货品列表上点击了
        /// </summary>
        [Expanded("#bottom_tabs"), ClickTR("#goods_list")]
        void OnClickGoodsList()
        {

            Element sel_el = Q("#goods_list>tr:checked");
            if (sel_el == null)
                return;

            int rec_id = sel_el.GetData("rec_id", 0);

            // BindTab calls OnBindTab with the tab's name. This happens both on a row click and
            // when the tab area is expanded.
            this.BindTab("#bottom_tabs", OnBindTab, rec_id);
        }

        void OnBindTab(string name, Element el, int recId)
        {
            // Tab names other than these two bind nothing.
            switch (name)
            {
                case "pd_operator_order_detail":
                    string operator_type = Q("#operator_type").StringValue;
                    el.Q("#pd_operator_order_detail_list").DbBind("wms.StockPd.queryPdSpecRecordDetail", recId, operator_type);
                    break;
                case "pd_operator_type_sum":
                    el.Q("#pd_operator_type_sum_list").DbBind("wms.StockPd.queryPdSpecRecordSumList", recId);
                    break;
            }
        }

        /// <summary>
        /// 清点操作
        /// </summary>
        [Command("#mnu_make_pd")]
        [Click("#btn_make_pd")]
        void OnPdSelected()
        {
            var rec_ids = Q("#goods_list").SelectedRowsId();
            if (rec_ids.Count == 0)
            {
                Alert("请选择要盘点的明细库存");
                return;
            }

            if (!Confirm("确定对所选数据'盘点库存'置为0?"))
                return;
            // The server returns the new count order's id, which is opened for execution. The list
            // is refreshed after that window closes.
            int master_id = (int)DB.Call("wms.StockPd.makeQcPdOrder", warehouseId, rec_ids);

            DoModal<StockPdExecuteWindow, int>(null, master_id);
            Q("#goods_list").DbRefresh();
        }

        /// <summary>
        /// 自动移库
        /// </summary>
        [Command("#mnu_move_to_position")]
        void OnMoveToPositionBatchExpire()
        {
            OnMoveToPosition(false);
        }

        //自动移库，忽略批次/有效期
        [Command("#mnu_move_to_position_ignore_batch_expire")]
        void OnMoveToPositionIgnoreBatchExpire()
        {
            OnMoveToPosition(true);
        }

        /// <summary>
        /// Shared by both menu commands. Only the ignoreBatchExpire flag sent to the server
        /// differs.
        /// </summary>
        void OnMoveToPosition(bool ignoreBatchExpire)
        {
            var rec_ids = Q("#goods_list").SelectedRowsId();
            if (rec_ids.Count == 0)
            {
                Alert("请选择要移位的明细库存");
                return;
            }

            // LockZoneId is set in the position picker. Cancelling it moves nothing.
            var param = new PositionSelectParams { WarehouseId = warehouseId, LockZoneId = true };
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, param) != IDOK)
                return;

            DB.Call("wms.StockPd.neutralizeQcDiffByPosition", warehouseId, rec_ids, param.PositionId, ignoreBatchExpire);

            Q("#goods_list").DbRefresh();
        }

        /// <summary>
        /// 移动到货区；货位显示为货区下的暂存区
        /// </summary>
        [Command("#mnu_move_to_zone")]
        void OnMoveToZoneBatchExpire()
        {
            OnMoveToZone(false);
        }
        //移动到货区，忽略批次/有效期
        [Command("#mnu_move_to_zone_ignore_batch_expire")]
        void OnMoveToZoneIgnoreBatchExpire()
        {
            OnMoveToZone(true);
        }
        void OnMoveToZone(bool ignoreBatchExpire)
        {

            var rec_ids = Q("#goods_list").SelectedRowsId();
            if (rec_ids.Count == 0)
            {
                Alert("请选择要移位的明细库存");
                return;
            }

            // A single select field bound to the warehouse's zones. After OK, its Value is the
            // zone id.
            var input = new SelectInput { Title = "移位到此货区:", Hori = true, BindSQL = "setting.WarehousePosition.getZoneList", BindArgs = new object[] { warehouseId } };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK)
                return;
            int zone_id = input.Value;

            DB.Call("wms.StockPd.neutralizeQcDiff", warehouseId, rec_ids, zone_id, ignoreBatchExpire);

            Q("#goods_list").DbRefresh();
        }

        /// <summary>
        /// 移动至默认货位
        /// </summary>
        [Command("#mnu_move_to_default_position")]
        void OnMoveToDefaultPositionBatchExpire()
        {
            OnMoveToDefaultPosition(false);
        }
        //移动至默认货位，忽略批次/有效期
        [Command("#mnu_move_to_default_position_ignore_batch_expire")]
        void OnMoveToDefaultPositionIgnoreBatchExpire()
        {
            OnMoveToDefaultPosition(true);
        }
        /// <summary>
        /// The user picks a zone, and wms.StockPd.moveToDefaultPosition receives that zone id
        /// together with the rows.
        /// </summary>
        void OnMoveToDefaultPosition(bool ignoreBatchExpire)
        {
            var rec_ids = Q("#goods_list").SelectedRowsId();
            if (rec_ids.Count == 0)
            {
                Alert("请选择要移位的明细库存");
                return;
            }

            var input = new SelectInput { Title = "移位到此货区:", Hori = true, BindSQL = "setting.WarehousePosition.getZoneList", BindArgs = new object[] { warehouseId } };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK)
                return;
            int zone_id = input.Value;

            DB.Call("wms.StockPd.moveToDefaultPosition", warehouseId, rec_ids, zone_id, ignoreBatchExpire);
            Q("#goods_list").DbRefresh();
        }

        //按商家编码批量查询
        [MouseClick("#btn_search_by_specno")]
        void OnClickSearchBySpecno(Element e)
        {
            string id = e.Attr("id");
            int query_type = 0;
            // query_type stays 0 unless the clicked element's id is btn_search_by_specno.
            if (id == "btn_search_by_specno")
            {
                query_type = batchQueryBySpecNo;
            }
            ExcelColumnImportParams param = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 40,
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // These parameters replace the usual filters: only the warehouse, the query type
                // and the imported codes are sent.
                Dictionary<string, object> batc_param = new Dictionary<string, object>();
                batc_param.Add("warehouse_id", Q("[qp='warehouse_id']").Value);
                batc_param.Add("batch_query_type", query_type);
                batc_param.Add("batch_query_data", param.ColumnData);
                Q("#goods_list").DbPageBind("wms.StockPd.queryQcHandle", batc_param);
            }
        }
    }

}
