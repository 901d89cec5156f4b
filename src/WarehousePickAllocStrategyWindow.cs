/*
 * Main window listing warehouse pick-group strategy assignments, bound to a paged query from the
 * filter bar on load and on search. New and modify open WarehousePickAddStrategyWindow modally,
 * with 0 for create or the selected record id for edit, and refresh the list when the dialog
 * returns success. Delete removes every selected id after confirmation.
 */
using LorreZo.Model;
using Htmlayout;
using System.Security;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/warehouse_pick_alloc_strategy.html", Title = "仓库拣货分组货位分配策略", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class WarehousePickAllocStrategyWindow : BaseWindow<object>
    {
        private Element identicalGoodsList;
        protected override void OnLoad()
        {
            identicalGoodsList = Q("#identical_goods_list");
            var qp = Q(".flat_bar").ToQueryParam();
            // Runs the search right away so the list is filled when the window opens.
            OnClickSearch();
        }
        protected override void OnUnload()
        {

        }

        [ClickAttribute("#btn_search")]
        private void OnClickSearch()
        {
            var qp = Q(".flat_bar").ToQueryParam();
            identicalGoodsList.DbPageBind("wms.WarehousePickAllocStrategy.query", qp);
        }

        [ClickAttribute("#btn_new")]
        private void OnClickNew()
        {
            // The dialog ends with 1 after saving; any other result is a cancel and leaves the
            // list unchanged.
            var rec_id = DoModal<WarehousePickAddStrategyWindow, int>(null, 0);
            if (rec_id != 1)
            {
                return;
            }

            Alert("新建成功！", false, DESKTOP);
#pragma warning disable 618
            identicalGoodsList.Xcall("refresh"); 
#pragma warning restore 618
        }

        [ClickAttribute("#btn_delete")]
        private void OnClickDelete()
        {
            var id_list = identicalGoodsList.SelectedRowsId();
            // Only an empty selection is rejected; several selected rows are all deleted.
            if (id_list.Count == 0)
            {
                Alert("请单选要删除的策略", false, DESKTOP);
                return;
            }
            if (!Confirm("确定删除选中策略？", DESKTOP)) return;
            DB.Call("wms.WarehousePickAllocStrategy.allocDelete", id_list);
#pragma warning disable 618
            identicalGoodsList.Xcall("refresh");
#pragma warning restore 618
        }

        [ClickAttribute("#btn_modify")]
        private void OnClickModify()
        {
            var recId_list = identicalGoodsList.SelectedRowsId();
            // Edit needs exactly one row because the dialog takes a single record id, and passing
            // 0 would open it in create mode.
            if (recId_list == null || recId_list.Count != 1)
            {
                Alert("请单选要修改的策略", false, DESKTOP);
                return;
            }

            var element = identicalGoodsList.SelectedRow();
            var recId = element.RecId();
            if (DoModal<WarehousePickAddStrategyWindow, int>(null, recId) != IDOK)  //取消
            {
                return;
            }
            Alert("保存成功！", false, DESKTOP);
#pragma warning disable 618
            identicalGoodsList.Xcall("refresh");
#pragma warning restore 618
        }
    }
}
