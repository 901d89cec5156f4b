/*
 * A picker that searches goods specs in pages, collects chosen specs into #spec_select_list and
 * sends their rec ids to be related as provider goods. Every search starts from the .flat_bar [qp]
 * inputs with is_fenxiao set; the import searches also send an imported list of spec numbers or
 * barcodes, capped at 500 columns. A double click or the menu copies the selected results into the
 * selection list without duplicates, removing rows clears or deletes them, and save submits
 * between 1 and 500 ids.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/provider/goods/relate_goods_spec_select.html", Title = "关联供销商货品", Width = 1000, Height = 600)]
    public class RelatedGoodsSelectWindow : BaseWindow<int>
    {
        public RelatedGoodsSelectWindow()
        { }

        protected override void OnLoad()
        {
            // A search with the current filters runs as soon as the window opens.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            queryParam.Add("is_fenxiao", true);
            Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", queryParam);//分批翻页注册
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            var args = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39 };
            // The search only runs when the import dialog returns IDOK, and its ColumnData becomes
            // no_list.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args, null) == IDOK)
            {
                Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                // no_list_type tells batchQuery whether no_list holds spec numbers or barcodes.
                queryParam["no_list_type"] = "spec_no";
                queryParam["no_list"] = args.ColumnData;
                queryParam.Add("is_fenxiao", true);
                queryParam["max_column_count"] = 500;
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", queryParam);//分批翻页注册
            }
        }

        [MouseClick("#btn_search_by_barcode")]
        void OnClickSearchByBarcode()
        {
            var args = new ExcelColumnImportParams { Title = "导入条码", ColumnName = "条码", MaxCharCount = 39 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args, null) == IDOK)
            {
                Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                queryParam["no_list_type"] = "barcode";
                queryParam["no_list"] = args.ColumnData;
                queryParam["max_column_count"] = 500;
                queryParam.Add("is_fenxiao", true);
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", queryParam);//分批翻页注册
            }
        }

        [DblClickTR("#goods_list"), Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            List<int> recIds = new List<int>();
            int currRec = 0;
            foreach (int recId in Q("#goods_list").SelectedRowsId())
            {
                // A spec already in the selection list is skipped, and only new ids are fetched.
                Element spec = Q(string.Format("#spec_select_list > tr[rec_id={0}]", recId));
                if (spec == null)
                {
                    recIds.Add(recId);
                }
                // This ends as the last selected id, even an already-present one, so that row gets
                // highlighted.
                currRec = recId;
            }
            if (recIds.Count > 0)
            {
                // One getAdapter call fetches all new specs, and each returned row is bound into a
                // clone of the #goods_spec_temp row.
                IList<object> specInfo = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", recIds);
                foreach (Row row in specInfo)
                {
                    Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list")).Bind(row, "spec_id", "goods.GoodsSpec.getAdapter");
                }
            }
            if (currRec != 0)
            {
                // Afterwards only the last selected spec is checked and scrolled into view.
                Q("#spec_select_list").UnselectAll();
                Q("#spec_select_list > tr[rec_id=" + currRec + "]").SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
            }

        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            Q("#spec_select_list").ListViewClear();
        }

        [Click("#btn_delete"), DblClickTR("#spec_select_list")]
        void OnClickDelete()
        {
            List<int> selReqId = Q("#spec_select_list").SelectedRowsId();
            if (selReqId.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }

            // All checked rows are removed; the count check above only makes sure something was
            // selected.
            A("#spec_select_list > tr:checked").ForEach(e => e.Destroy(true, true));
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            List<int> ids = new List<int>();
            // 未关联的货品ID
            ForEach(e =>
            {
                ids.Add(e.RecId());
            }, "#spec_select_list>tr:not(.header)");

            if (ids.Count == 0)
            {
                Alert("请选择货品");
                return;
            }

            // More than 500 ids are rejected and nothing is sent.
            if (ids.Count > 500)
            {
                Alert("一次只能关联500条货品");
                return;
            }

            DB.Call("fenxiao.goods.InProviderGoods.relationProviderGoods", ids);
            
            EndDialog(1);
        }
    }
}
