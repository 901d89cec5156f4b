/*
 * Two windows manage the goods linked to one distributor, whose identifier arrives as the window
 * argument string. The main window lists those goods, imports or removes them, shows a change log
 * for the checked row and toggles pictures. Its add button opens the selection window modally with
 * the same identifier. The selection window searches specs by filters or by an imported column of
 * spec numbers or barcodes, gathers chosen rows into a second list, and saves at most 500 of them.
 * It then ends with 1, which the caller compares against IDOK before refreshing its list.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using LorreZo.Model;

    [Window(View="fenxiao/fenxiao/goods/top_speed_spec.html", Title="分销-供销商商品信息", Style=Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width=0x5dc, Height=700, ExStyle = ExStyle.WS_EX_TOPMOST)]
    public class TopSpeedGoodsWindow : BaseWindow<string>
    {
        protected ErrorListWindow errorWin;
        [Bind("#goods_list")]
        private Element goodsList;
        /// <summary>
        /// Distributor identifier taken from the window argument in OnLoad; search, import and
        /// remove all return early while it is empty.
        /// </summary>
        private string nickNo = string.Empty;

        protected override void OnLoad()
        {
            // Must be stored before the search runs, because OnClickSearch binds nothing while
            // this is still empty.
            this.nickNo = base.args;
            this.OnClickSearch();
            // Applying the toggle's current state at load makes the picture display match the
            // button before the user touches it.
            this.OnShowPic(base.Q("#show_pic"));
        }

        protected override void OnUnload()
        {
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            if (string.IsNullOrEmpty(this.nickNo))
            {
                return;
            }
            // Filter fields under the .flat_bar container become the query map, sent after the
            // identifier so the server query gets both.
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar");
            this.goodsList.DbPageBind("fenxiao.factoryDistributor.FenxiaoDistributorFactoryGoods.query", new object[] { this.nickNo, queryParams });
        }

        [Click("[import_code='fenxiao_factory_distributor_goods_import'] button")]
        private void OnImportOfflineFx(Element btn)
        {
            if (string.IsNullOrEmpty(this.nickNo))
            {
                return;
            }
            // The import element gets the identifier as its argument; whatever it returns goes to
            // ShowException, and the list is refreshed afterwards so imported rows appear.
            object data = base.Q("[import_code='fenxiao_factory_distributor_goods_import']").Import(new object[] { this.nickNo });
            base.ShowException(data);
            this.goodsList.DbRefresh();
        }

        [Click("#btn_add_goods")]
        private void OnBtnAddGoods()
        {
            // The selection window ends with 1 only after a successful save, so only that result
            // refreshes the list; cancelling leaves it untouched.
            if (this.DoModal<RelatedTopSpeedGoodsSelectWindow, string>(null, this.nickNo, null) != IDOK)
            {
                return;
            }
            this.goodsList.DbRefresh();
        }

        [Click("#operate")]
        private void OnOperate(Element e)
        {
            if (string.IsNullOrEmpty(this.nickNo))
            {
                return;
            }
            // The clicked control's parent is taken as the row, whose item_id (default 0) names
            // the goods to remove.
            Element r = e.Parent;
            if (r == null)
            {
                base.Alert("请选择记录", false);
                return;
            }
            if (!base.Confirm("移除后将无法成功推单，是否确认移除？"))
            {
                return;
            }
            // The delete call takes a list, so the single id is wrapped in one; the list is
            // refreshed only after the call returns.
            List<long> itemIds = new List<long>();
            itemIds.Add(r.GetData("item_id", 0L));
            DB.Call("fenxiao.factoryDistributor.FenxiaoDistributorFactoryGoods.delFactoryDistributorGoods", new object[] { this.nickNo, itemIds });
            this.goodsList.DbRefresh();
        }

        [Expanded("#bottom_tabs"), ClickTR("#goods_list")]
        private void OnSelectOrder()
        {
            // Runs both when the bottom tabs expand and when a row is clicked; with no checked row
            // nothing is bound.
            Element r = base.Q("#goods_list > tr:checked");
            if (r != null)
            {
                long itemId = r.GetData("item_id", 0L);
                // OnBindTab receives this item id as its third argument.
                this.BindTab("#bottom_tabs", new Action<string, Element, long>(this.OnBindTab), itemId, new object[0]);
            }
        }

        private void OnBindTab(string name, Element el, long itemId)
        {
            // Only the log tab loads data; any other tab name is ignored.
            if (name == "top_speed_goods_log")
            {
                base.Q("#top_speed_goods_log_list").DbBind("fenxiao.factoryDistributor.FenxiaoDistributorFactoryGoods.getLog", new object[] { itemId, 1 });
            }
        }

        [ButtonStateChanged("#show_pic")]
        private void OnShowPic(Element e)
        {
            // A pressed button removes the nopic attribute from body; otherwise the attribute is
            // set with an empty value.
            if (e.BoolValue)
            {
                base.Q("body").RemoveAttr("nopic", true);
            }
            else
            {
                base.Q("body").SetAttr("nopic", string.Empty, true);
            }
        }
    }

    [Window(View="fenxiao/provider/goods/relate_top_speed_goods_spec_select.html", Title="关联供销商货品", Width=1000, Height=600)]
    public class RelatedTopSpeedGoodsSelectWindow : BaseWindow<string>
    {
        /// <summary>
        /// Provider identifier passed by the caller; added to the filter search and sent with the
        /// save.
        /// </summary>
        private string nickNo = string.Empty;

        protected override void OnLoad()
        {
            this.nickNo = base.args;
            this.OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar");
            // Dictionary.Add throws if .flat_bar already yields either key, so these names must
            // not appear among the filter fields.
            queryParams.Add("is_factory_fenxiao", true);
            queryParams.Add("provider_nick_no", this.nickNo);
            base.Q("#goods_list").DbPageBind("goods.GoodsSpec.topSpeedBatchQuery", new object[] { queryParams });
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39 };
            // Only when the import dialog returns IDOK is its ColumnData used as the list of spec
            // numbers.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param, null) == IDOK)
            {
                Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar");
                // These imported-column searches use batchQuery with is_fenxiao instead of the
                // provider filters, and allow up to 500 entries through max_column_count.
                queryParams["no_list_type"] = "spec_no";
                queryParams["no_list"] = param.ColumnData;
                queryParams.Add("is_fenxiao", true);
                queryParams["max_column_count"] = 500;
                base.Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", new object[] { queryParams });
            }
        }

        [MouseClick("#btn_search_by_barcode")]
        private void OnClickSearchByBarcode()
        {
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入条码", ColumnName = "条码", MaxCharCount = 39 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param, null) == IDOK)
            {
                Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar");
                queryParams["no_list_type"] = "barcode";
                queryParams["no_list"] = param.ColumnData;
                queryParams["max_column_count"] = 500;
                queryParams.Add("is_fenxiao", true);
                base.Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", new object[] { queryParams });
            }
        }

        [DblClickTR("#goods_list"), Command("#mnu_select")]
        private void OnDbClickGoodsList()
        {
            // Copies selected search rows into the chosen list without duplicates. For example,
            // with rows 5 and 7 selected and 7 already chosen, only 5 is fetched and appended,
            // then row 7 is checked and scrolled into view.
            List<int> newIds = new List<int>();
            int lastId = 0;
            foreach (int id in base.Q("#goods_list").SelectedRowsId(false))
            {
                // Presence is tested by rec_id in the chosen list, so a spec already added is
                // never fetched again.
                Element existing = base.Q(string.Format("#spec_select_list > tr[rec_id={0}]", id));
                if (existing == null)
                {
                    newIds.Add(id);
                }
                lastId = id;
            }
            if (newIds.Count > 0)
            {
                // One call fetches every new row; each is bound into a clone of the template row.
                IList<object> rows = (IList<object>) DB.Call("goods.GoodsSpec.getAdapter", new object[] { newIds });
                foreach (Row row in rows)
                {
                    base.Q("#goods_spec_select_temp > tr").Clone().AppendTo(base.Q("#spec_select_list"), true).Bind( row, "spec_id", "goods.GoodsSpec.getAdapter", attrs: null);
                }
            }
            // lastId stays 0 when nothing is selected, which leaves the chosen list's selection
            // alone.
            if (lastId != 0)
            {
                base.Q("#spec_select_list").UnselectAll();
                Element r = base.Q(string.Format("#spec_select_list > tr[rec_id={0}]", lastId));
                r.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false, false);
            }
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            base.Q("#spec_select_list").ListViewClear();
        }

        [Click("#btn_delete"), DblClickTR("#spec_select_list")]
        private void OnClickDelete()
        {
            // The ids are read only to detect an empty selection; the checked rows themselves are
            // then destroyed.
            List<int> selected = base.Q("#spec_select_list").SelectedRowsId(false);
            if (selected.Count == 0)
            {
                base.Alert("请选择要删除的记录", false);
                return;
            }
            base.A("#spec_select_list > tr:checked").ForEach(delegate (Element e) {
                e.Destroy(true, true);
            });
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<int> ids = new List<int>();
            // Every non-header row of the chosen list counts, checked or not.
            base.ForEach(delegate (Element element) {
                ids.Add(element.RecId());
            }, "#spec_select_list>tr:not(.header)");
            if (ids.Count == 0)
            {
                base.Alert("请选择货品", false);
                return;
            }
            if (ids.Count > 500)
            {
                base.Alert("一次只能关联500条货品", false);
                return;
            }
            DB.Call("fenxiao.factoryDistributor.FenxiaoDistributorFactoryGoods.addFactoryDistributorGoods", new object[] { this.nickNo, ids });
            // Ending with 1 is what the opening window tests as IDOK before it refreshes.
            base.EndDialog(1);
        }
    }
}
