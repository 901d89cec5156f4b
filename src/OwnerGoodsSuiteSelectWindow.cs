/*
 * Lets the user pick combination suites for one warehouse's goods owner and returns the choice
 * through the shared args object. Search results fill the paged #goodssuite_list. Double-clicking
 * or the select command copies the chosen rows into #suite_select_list, skipping suites already
 * there. Save writes the owner code, the upload flag and the ids of every row in the chosen list
 * into args, then ends the dialog with 1.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_select/owner_goods_suite_select.html", Title = "组合装选择", Width = 1000, Height = 600)]
    public class OwnerGoodsSuiteSelectWindow : BaseWindow<WarehouseGoodsOwnerParams>
    {

        /// <summary>
        /// Copied from args on load; ownerCodeSelect uses it to fetch the owner codes.
        /// </summary>
        private int warehouseId;

        public OwnerGoodsSuiteSelectWindow() { }

        protected override void OnLoad()
        {
            warehouseId = args.warehouseId;
            ownerCodeSelect();
            OnClickSearch();
        }

        protected override void OnUnload() { }

        [Click(Selector = "#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            // deleted=false is set after the filter bar is read, so deleted suites are excluded
            // whatever the bar holds.
            param["deleted"] = false;
            Q("#goodssuite_list").DbPageBind("goods.Suite.query", param);
            // Runs after binding so the newly bound rows can be marked. For example, a suite with
            // rec_id 12 in the chosen list marks the result row with rec_id 12 as selected.
            setSelectedColor();
        }

        private void setSelectedColor()
        {

            this.ForEach(element =>
            {
                var suiteId = element.RecId();
                var select = Q(string.Format("#goodssuite_list > tr[rec_id={0}]", suiteId));
                if (select != null)
                {
                    select.SetAttr("selected");
                }
            }, "#suite_select_list > tr:not(.header)");
        }

        [DblClickTR(Selector = "#goodssuite_list"), Command(Selector = "#mnu_select")]
        void OnDbClickSuiteList()
        {
            // Collects only ids missing from the chosen list, while lastId follows every selected
            // id, so picking a suite that is already chosen still highlights it.
            var encodeGoodsId = new List<int>();
            int lastId = 0;
            foreach (var recId in Q("#goodssuite_list").SelectedRowsId())
            {
                var exist = Q(string.Format("#suite_select_list > tr[rec_id={0}]", recId));
                if (exist == null)
                {
                    encodeGoodsId.Add(recId);
                }
                lastId = recId;
            }
            if (encodeGoodsId.Count > 0)
            {
                var rows = DB.Call("goods.Suite.batchQuery", encodeGoodsId) as IList<object>;
                foreach (Row item in rows)
                {
                    var suiteId = item["suite_id"];
                    // Each new suite is a clone of the template row #goods_suite_temp > tr,
                    // appended to the chosen list and bound to the fetched row.
                    Q("#goods_suite_temp > tr").Clone().AppendTo(Q("#suite_select_list")).Bind(item, "suite_id", "goods.Suite.get");
                }
            }
            // lastId stays 0 when nothing was selected, so the chosen list's selection is left
            // alone.
            if (lastId != 0)
            {
                Q("#suite_select_list").UnselectAll();
                var select = Q(string.Format("#suite_select_list > tr[rec_id={0}]", lastId));
                select.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
        }

        [Click(Selector = "#btn_save")]
        void OnClickSave()
        {
            save(false);
        }

        [Click(Selector = "#btn_save_and_upload")]
        void onClickSaveAndUpload()
        {
            save(true);
        }

        private void save(bool isUpload)
        {
            // These args fields are written before the checks below, so they change even when save
            // returns early.
            args.isUpload = isUpload;
            args.ownerCode = Q("#owner_code").StringValue;
            if (args.ownerCode == null || string.Empty == args.ownerCode)
            {
                Alert("请选择货主编码");
                return;
            }

            var ownerIdValue = Q("#owner_code").GetValue();
            if (ownerIdValue == null)
            {
                Alert("请选择货主");
                return;
            }
            var ids = new List<int>();
            this.ForEach(element =>
            {
                // Every non-header row counts, not only the checked ones.
                ids.Add(element.RecId());
            }, "#suite_select_list>tr:not(.header)");
            if (ids.Count == 0)
            {
                Alert("请选择组合装");
                return;
            }
            args.suiteIdList = ids;
            EndDialog(1);
        }

        [Click(Selector = "#btn_delete"), DblClickTR(Selector = "#suite_select_list")]
        void OnClickDelete()
        {
            var rowIds = Q("#suite_select_list").SelectedRowsId(false);
            if (rowIds.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }
            // Only rows in the checked state are destroyed; double-clicking a chosen row also
            // leads here.
            A("#suite_select_list > tr:checked").ForEach(e => e.Destroy());
        }

        [Click(Selector = "#btn_clear")]
        void OnClickClear()
        {
            Q("#suite_select_list").ListViewClear();
        }

        private void ownerCodeSelect()
        {
            var select = Q("#owner_code widget");
            select.Clear();
            // The first column of each row is used as both the option value and its text.
            var rowSet = DB.Rows("setting.OuterCodeMap.getOwnerCode", warehouseId);
            foreach (Row row in rowSet)
            {
                Element item = new Element("option")
                    .SetAttr("value", row[0])
                    .SetText(row[0].ToString());
                select.Append(item);
            }
        }

    }
}
