/*
 * Manages goods cases: a searchable, paged case list with dialogs to create, rename, delete or
 * clear a case, and bottom tabs that show the selected case's goods, positions and log. Each write
 * calls a wms.GoodsCase procedure and then rebinds or refreshes the affected list so the screen
 * shows the change. The selected row of #case_list is the shared state: each action reads its
 * record id, and clicking a row or expanding a tab rebinds the active tab for that id.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;
using CommonUtil;

namespace LorreZo.Control{
    [Window(View = "stock/stock_sales/goods_case_query.html", Title = "上架筐管理"
        , Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX
        , Width = 1024, Height = 768)]
    class GoodsCaseQueryWindow : BaseWindow<Object>
    {
        public GoodsCaseQueryWindow() { }

        /// <summary>
        /// Attaches the goods tab before the first search, so the case list is filled as soon as
        /// the window opens.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#goods_list").Xcall("attach", "wms.GoodsCase.getGoodsList");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The query parameters are built from the inputs inside .flat_bar.
            var param = Q(".flat_bar").ToQueryParam();
            Q("#case_list").DbPageBind("wms.GoodsCase.query", param);
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            int warehouseId = Q("#sel_warehouse").IntegerValue;
            // A warehouse id of 0 means no warehouse is selected, and a new case needs one, so the
            // dialog is not opened.
            if (warehouseId == 0) { Alert("请选择仓库"); return; }
            var input = new TextInput { Title = "筐号", Trim = true };
            // Any result other than IDOK, such as a cancel, leaves the list unchanged; input.Value
            // is read only after the dialog closes with OK.
            if (BaseWindow<Object>.DoModal<TextInputWindow, InputField[]>(this, null, new InputField[] { input }, null) != IDOK) return;

            DB.Call("wms.GoodsCase.insert", warehouseId, input.Value);
            Q("#case_list").DbRefresh();
        }


        [Click("#btn_add_position")]
        void OnClickAddPosition()
        {
            Element caseItem = Q("#case_list").SelectedRow();
            if (caseItem == null) { Alert("请选择要添加货位的上架筐"); return; }
            
            List<int> positionID = new List<int>();
            var posParam = new PositionSelectParams()
            {
                WarehouseId = Q("#sel_warehouse").IntegerValue,
                ZoneType = 2
            };
            // If the dialog is cancelled, positionID stays empty, so the count check below covers
            // both a cancel and an empty selection.
            if (this.DoModal<PositionMoreSelectWindow, PositionSelectParams>(null, posParam, null) == IDOK) positionID = posParam.PositionIds;

            if (positionID.Count == 0) { Alert("未选中货位"); return; }

            int caseID = caseItem.RecId();
            DB.Call("wms.GoodsCase.addPositionList", caseID, positionID);
            // Rebinding the positions tab directly shows the new positions for this case without
            // running the case search again.
            Q("#position_list").DbBind("wms.GoodsCase.getPositionList", caseID);
        }

        [Click("#btn_delete_position")]
        void OnClickDeletePosition()
        {
            Element caseItem = Q("#case_list").SelectedRow();
            if (caseItem == null) { Alert("请选择要上架筐"); return; }

            List<Element> selRow =  Q("#position_list").SelectedRows();
            if (selRow == null || selRow.Count < 1) { Alert("请选择货位"); return; }

            List<int> posIDList = new List<int>();
            // A row without a position_id adds 0 to the list.
            foreach (var row in selRow) posIDList.Add(row.GetData("position_id", 0));
            int caseID = caseItem.RecId();
            DB.Call("wms.GoodsCase.deletePositionList", caseID, posIDList);
            Q("#position_list").DbBind("wms.GoodsCase.getPositionList", caseID);
        }

        [Click("#btn_modify"), DblClickTR("#case_list")]
        void OnClickChg()
        {
            Element caseItem = Q("#case_list").SelectedRow();
            if (caseItem == null ) { Alert("请选择修改的上架筐"); return; }

            // The field starts with the current case number; this handler also runs on a
            // double-click of a case row.
            var input = new TextInput{ Title = "筐号", Trim = true, Value = caseItem.Field("case_no").StringValue };
            if (BaseWindow<Object>.DoModal<TextInputWindow, InputField[]>(this, null, new InputField[] { input }, null) != IDOK) return;

            DB.Call("wms.GoodsCase.update", caseItem.RecId(), input.Value);
            Q("#case_list").DbRefresh();
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element caseItem = Q("#case_list").SelectedRow();
            if (caseItem == null) { Alert("请选择要删除的上架筐"); return; }

            string strCaseNo = caseItem.Field("case_no").StringValue ;
            // Deleting and clearing both ask for a confirmation that names the case, then refresh
            // the case list.
            if (!Confirm("确定删除筐" + strCaseNo + "吗?")) return;

            int caseID = caseItem.RecId();
            DB.Call("wms.GoodsCase.delete", caseID);
            Q("#case_list").DbRefresh();
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            Element caseItem = Q("#case_list").SelectedRow();
            if (caseItem == null) { Alert("请选择要清空的上架筐"); return; }

            string strCaseNo = caseItem.Field("case_no").StringValue;
            if (!Confirm("确定清空筐" + strCaseNo + "吗?")) return;

            int caseID = caseItem.RecId();
            DB.Call("wms.GoodsCase.clear", caseID);
            Q("#case_list").DbRefresh();
        }

        /* 下边的tab切换时 */
        [Expanded("#bottom_tabs")]
         void OnBottomTabsSwitch()
         {
             OnSelectedOrder();
         }

        [ClickTR("#case_list")]
        void OnSelectedOrder()
        {
            // Reads the checked row by selector rather than through SelectedRow; with no checked
            // row, the tabs keep their previous contents.
            Element caseItem = Q("#case_list > tr:checked");
            if (caseItem == null) return;
            int caseID = caseItem.RecId();
            // OnBindTab receives the tab name, its element and this caseID.
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), caseID);
        }

        private void OnBindTab(string name, Element el, int caseID)
        {
            // Tab names other than the three below bind nothing.
            switch (name)
            {
                case "goods_list": el.Q("#goods_list").DbBind("wms.GoodsCase.getGoodsList", caseID); break;
                case "position_list": el.Q("#position_list").DbBind("wms.GoodsCase.getPositionList", caseID); break;
                case "log_list": el.Q("#log_list").DbBind("wms.GoodsCase.getLog", caseID); break;
            }
        }
    }
}
