/*
 * Warehouse picker dialogs for a spec. Each one loads its warehouse options from SpecId and Defect
 * and writes the choice back into the shared SelectWarehouseParams: the single picker into
 * WarehouseId, and the multi picker into WarehouseIdList.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 根据spec_id选择仓库的参数
    /// </summary>
    public class SelectWarehouseParams
    {
        /// <summary>
        /// 查找库存的spec_id
        /// </summary>
        public int SpecId;
        /// <summary>
        /// 选择的仓库的ID
        /// </summary>
        public int WarehouseId;
        /// <summary>
        /// 查找次品库存
        /// </summary>
        public bool Defect;
        /// <summary>
        /// 输出参数，选择多个仓库
        /// </summary>
        public List<int> WarehouseIdList = new List<int>();
        /// <summary>
        /// 是否查询外部仓库库存
        /// </summary>
        public bool isOuter = true;
    }

    /// <summary>
    /// 选择单据仓库, 查看库存
    /// </summary>
    [Window(View = "stock/stock_query/stock_spec_select_warehouse.html", Title = "选择仓库", Style = Style.WS_OVERLAPPED, Width = 320, Height = 200)]
    public class SelectWarehouseWindow : BaseWindow<SelectWarehouseParams>
    {
        public SelectWarehouseWindow() { }

        protected override void OnLoad()
        {
            // The option list depends on SpecId and Defect, so both must be set before the dialog
            // opens.
            Q("#warehouse_list").DbBindSelect("setting.Warehouse.queryWarehouseListForSpec", args.SpecId, args.Defect);
        }

        [Click("#btn_save")]
        private void OnSaveWarehouse()
        {
            // The selected warehouse id is stored before closing with IDOK.
            args.WarehouseId = Q("#warehouse_list").IntegerValue;
            EndDialog(IDOK);
        }
    }

    /// <summary>
    /// 选择单据多个仓库, 查看库存
    /// </summary>
    [Window(View = "stock/stock_query/stock_spec_multiselect_warehouse.html", Title = "选择仓库", Style = Style.WS_OVERLAPPED, Width = 320, Height = 200)]
    public class MultiSelectWarehouseWindow : BaseWindow<SelectWarehouseParams>
    {
        public MultiSelectWarehouseWindow(){ }

        protected override void OnLoad()
        {
            Q("#warehouse_list").DbBindSelect("setting.Warehouse.queryWarehouseListForSpecMineAll", args.SpecId, args.Defect);
        }

        [Click("#btn_save")]
        private void OnSaveWarehouse()
        {
            // The multi-select value is read as an int array. A null or empty selection keeps the
            // dialog open with an alert, and otherwise the ids are copied into a new
            // WarehouseIdList.
            var warehouseIdList = (int[])Q("#warehouse_list").Value;
            if (warehouseIdList == null || warehouseIdList.Length == 0)
            {
                Alert("仓库不能为空，请选择！");
                return;
            }
            args.WarehouseIdList = new List<int>(warehouseIdList);
            EndDialog(IDOK);
        }
    }
}
