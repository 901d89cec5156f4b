/*
 * ChooseWarehouseWindow takes a warehouse id and name and fills a selection list with that
 * warehouse's inner warehouses. On save it reads the chosen ids and asks for confirmation before
 * applying. It stores the ids back into the shared ChooseWarehouseParams and closes with result 1,
 * so the caller reads warehouseIds only after that result.
 */
using System.Collections.Generic;
using LorreZo;
using LorreZo.Control;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    public class ChooseWarehouseParams
    {
        public int WarehouseId;

        public string WarehouseName = string.Empty;

        /// <summary>
        /// Filled only by a confirmed save; until then it stays the empty list created here.
        /// </summary>
        public List<int> warehouseIds = new List<int>();
    }

    [Htmlayout.Window(View = "setting/warehouse/choose_warehouse.html", Title = "选择仓库", Width = 600, Height = 600, Style = Htmlayout.Style.WS_VISIBLE
        | Htmlayout.Style.WS_CAPTION
        | Htmlayout.Style.WS_SYSMENU
        | Htmlayout.Style.WS_MAXIMIZEBOX)]
    class ChooseWarehouseWindow : BaseWindow<ChooseWarehouseParams>
    {
        override protected void OnLoad()
        {
            // An id of zero or below shows an alert and returns, so the name label and
            // inner-warehouse list are never bound.
            if (args.WarehouseId <= 0)
            {
                Alert("请选择仓库", false);
                return;
            }
            Q("#warehouse_name").SetText(args.WarehouseName);
            Htmlayout.Element list = Q("#sel_warehouse_list");
            list.DbBindSelect("setting.Warehouse.queryInnerWarehouseList", new object[]{args.WarehouseId});
        }

        override protected void OnUnload()
        {
        }

        [Htmlayout.Click("#btn_save")]
        private void OnClickSave()
        {
            // Only the warehouse_list field is read from the form. It is expected to hold an int
            // array, and a null value means nothing was chosen.
            Dictionary<string, object> field = Q("#warehouse_info").Fields(false, new string[] { "warehouse_list" });
            int[] warehouseList = (int[])(field["warehouse_list"]);
            if (warehouseList == null) {
                Alert("请选择仓库", false);
                return;
            }
            if (!Confirm("是否将出库流程及分组流程应用至选中仓库？")) {
                return;
            }

            // The array is copied into a new List so the caller gets the selection through args
            // after EndDialog(1).
            args.warehouseIds = new List<int>(warehouseList);
            EndDialog(1);
        }
    }
}
