/*
 * A goods-spec picker dialog driven by a GoodsSpecSelectParams object, which carries the caller's
 * options in and the selection back out. Searches page rows from goods.GoodsSpec.batchQuery into
 * #goods_list, either from the form fields or from a code list imported from Excel. In single
 * mode, double-clicking a row fills SpecInfo and closes the dialog. In multiple mode, checked rows
 * are copied into #spec_select_list; picking a spec that is already listed adds 1 to its quantity.
 * Save then returns the listed ids with their quantities and codes, or the ids with two price maps
 * in shop SKU mode. After each search, rows already in the selected list are marked with a
 * selected attribute.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Both inputs and outputs: OnClickSave overwrites SpecIds, Numbers, SpecNos and SpecId2Num, or
    /// the price maps in shop SKU mode.
    /// </summary>
    public class GoodsSpecSelectParams
    {
        /// <summary>
        /// When false, OnLoad sets a single attribute on the body, and a double-click returns one
        /// spec through SpecInfo.
        /// </summary>
        public bool Multiple = false;
        /// <summary>
        /// When false, OnLoad sets hidden_num on the body, and preselected quantities from Numbers
        /// are not applied.
        /// </summary>
        public bool WithNumber = false;
        public bool AllowEmpty = false;
        /// <summary>
        /// A non-zero value is locked into the goods_type filter and always sent by OnClickSearch.
        /// </summary>
        public int GoodsType = 0;
        public List<int> ExcludeGoodsTypes;//排除的商品类型
        /// <summary>
        /// When true, rows whose goods_type data is 9 are rejected by throwing AlertException.
        /// </summary>
        public bool DisableAddPeriod = false;
        /// <summary>
        /// Always sent as goods_id with every search, including 0.
        /// </summary>
        public int GoodsId = 0;
        public bool IsStockCost = false;

        /// <summary>
        /// Filled only in single mode, from the double-clicked row.
        /// </summary>
        public GoodsSpecBriefInfo SpecInfo;
        /// <summary>
        /// On input in multiple mode, these ids preload the selected list. On output, they are the
        /// ids of the listed rows in display order.
        /// </summary>
        public List<int> SpecIds;
        /// <summary>
        /// Matched to SpecIds by position, both when preloading and on output.
        /// </summary>
        public List<decimal> Numbers;
        public List<string> SpecNos;
        /// <summary>
        /// Built on save as id:quantity pairs joined by commas, for example "12:2,15:1".
        /// </summary>
        public string SpecId2Num;
        /// <summary>
        /// Shows the warehouse filter and presets it from WarehouseId. Otherwise the filter is
        /// hidden.
        /// </summary>
        public bool WarehouseSearch = false;
        public int WarehouseId = 0;
        /// <summary>
        /// When true, the three import searches also send max_column_count = 100.
        /// </summary>
        public bool IsFlowChart = false;
        /// <summary>
        /// OnLoad replaces null with an empty dictionary. Its "is_uc" entry switches the owner code
        /// mode, and save then adds "owner_code" to it.
        /// </summary>
        public Dictionary<string, object> param = null;

        public bool IsShopSkuPaidSelect;//是否是淘宝SKU的拼接选择
        /// <summary>
        /// Filled by OnClickSave in shop SKU mode from each row's alert_price cell, keyed by spec
        /// id.
        /// </summary>
        public Dictionary<int, decimal> AlertPriceDict;//预警价
        /// <summary>
        /// Filled the same way from each row's dynamic_price cell.
        /// </summary>
        public Dictionary<int, decimal> DynamicPriceDict;//动态成本价
    }

    [Window(View = "goods/goods_select/goods_spec_select.html", Title = "单品选择", Width = 1000, Height = 600)]
    public class GoodsSpecSelectWindow : BaseWindow<GoodsSpecSelectParams>
    {
        /// <summary>
        /// The row template cloned for every selected row. OnLoad switches it in shop SKU mode.
        /// </summary>
        private string goodsSpecTrTemplate = "#goods_spec_temp > tr";
        protected override void OnLoad()
        {
            Queue(() =>
            {
                if (!args.WithNumber){
                    Q("body").SetAttr("hidden_num", true);
                };
            });
            // Switches to the second row template, seeds the list with its header row and records
            // the template on the list, so the preselected rows below and rows added later use the
            // price columns.
            if (args.IsShopSkuPaidSelect) {
                goodsSpecTrTemplate = "#goods_spec_temp2 > tr.row_template";
                Q("#spec_select_list").SetHtml(Q("#goods_spec_temp2 > tr.header").Html);
                Q("#spec_select_list").SetAttr("row_template", goodsSpecTrTemplate);
            }
            if(args.Multiple)
            {
                if(args.SpecIds != null && args.SpecIds.Count > 0)
                {
                    // All preselected specs are fetched in one call. The nth returned row gets
                    // Numbers[n]; rows past the end of Numbers keep the template's quantity.
                    IList<object> data = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", args.SpecIds);
                    int n = 0;
                    foreach (Row item in data)
                    {
                        Element el = Q(goodsSpecTrTemplate).Clone().AppendTo(Q("#spec_select_list")).Bind(item,"spec_id","goods.GoodsSpec.getAdapter");
                        if (args.WithNumber && args.Numbers != null && args.Numbers.Count > n )
                        {
                            el.Field("goods_num").SetValue(ModelUtils.ToGoodsNum(args.Numbers[n]));
                        }
                        n++;
                    }
                }
            }
            else
            {
                Q("body").SetAttr("single", true);
            }
            if(!args.WarehouseSearch){
                Q("#warehouse_id_search").SetStyleAttr("display","none");
            } else {
                Q("[qp='warehouse_id_search']").SetValue(args.WarehouseId);
            }
            if (args.param==null) {
                args.param = new Dictionary<string, object>();
            }
            // Owner code mode shows the owner selector and swaps Save for Save and Push. Both
            // buttons end in OnClickSave.
            if (args.param.GetValue("is_uc", false).ToBool()) {
                Q("#owner_code").SetStyleAttr("display", "block");
                Q("#btn_save").SetStyleAttr("display", "none");
            } else {
                Q("#owner_code").SetStyleAttr("display", "none");
                Q("#btn_save_uc_push").SetStyleAttr("display", "none");
            }
            if(args.GoodsType != 0)
            {
                // Disabled so the user cannot change a type the caller fixed. OnClickSearch also
                // forces the same value.
                Q("#goods_type").SetValue(args.GoodsType).SetState(ElementState.STATE_DISABLED);
            }
            if(args.IsStockCost)
            {
                Q("#is_stock_cost").SetStyleAttr("display", "block");
                // The deleted-warehouse option appears only in stock cost mode and only when this
                // global flag is set.
                bool cost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false);
                if(cost){
                    Q("#show_warehouse_deleted").SetStyleAttr("display", "block");
                }
            }
            // Runs the first search on open, so the list is filled and preselected rows are
            // marked.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // ToQueryParam collects the form's search fields. goods_id is then always set, and
            // goods_type and exclude_goods_types are added only when the caller gave them.
            Dictionary<string,object> param = this.ToQueryParam();
            param["goods_id"] = args.GoodsId;
            if (args.GoodsType != 0)
            {
                param["goods_type"] = args.GoodsType;
            }
            if (args.ExcludeGoodsTypes != null)
            {
                param["exclude_goods_types"] = args.ExcludeGoodsTypes;
            }
            Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", param);
            setSelectedColor();
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            // Each import searches only by the imported codes; the same search fields are still
            // sent through ToQueryParam, with the caller's goods and excluded goods types.
            ExcelColumnImportParams p = new ExcelColumnImportParams() { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39};
            // IDOK means the user confirmed the import. p.ColumnData then holds the imported
            // codes.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                Dictionary<string, object> param = this.ToQueryParam();
                // no_list_type tells the query which column the codes in no_list refer to.
                param["no_list_type"] = "spec_no";
                param["no_list"] = p.ColumnData;
                param["goods_id"] = args.GoodsId;
                if (args.ExcludeGoodsTypes != null)
                {
                    param["exclude_goods_types"] = args.ExcludeGoodsTypes;
                }
                if (args.IsFlowChart) {
                    param["max_column_count"] = 100;
                }
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", param);
                setSelectedColor();
            }
        }

        [MouseClick("#btn_search_by_barcode")]
        void OnClickSearchByBarcode()
        {
            // Works the same as the spec code import, but the codes are matched as barcodes.
            ExcelColumnImportParams p = new ExcelColumnImportParams() { Title = "导入条码", ColumnName = "条码", MaxCharCount = 39 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                Dictionary<string, object> param = this.ToQueryParam();
                param["no_list_type"] = "barcode";
                param["no_list"] = p.ColumnData;
                param["goods_id"] = args.GoodsId;
                if (args.ExcludeGoodsTypes != null)
                {
                    param["exclude_goods_types"] = args.ExcludeGoodsTypes;
                }
                if (args.IsFlowChart) {
                    param["max_column_count"] = 100;
                }
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", param);
                setSelectedColor();
            }
        }

        [MouseClick("#btn_search_by_goods_no")]
        void OnClickSearchByGoodsNo()
        {
            // Works the same as the spec code import, but the codes are matched as goods codes.
            ExcelColumnImportParams p = new ExcelColumnImportParams() { Title = "导入货品编码", ColumnName = "货品编码", MaxCharCount = 39 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                Dictionary<string, object> param = this.ToQueryParam();
                param["no_list_type"] = "goods_no";
                param["no_list"] = p.ColumnData;
                param["goods_id"] = args.GoodsId;
                if (args.ExcludeGoodsTypes != null)
                {
                    param["exclude_goods_types"] = args.ExcludeGoodsTypes;
                }
                if (args.IsFlowChart) {
                    param["max_column_count"] = 100;
                }
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", param);
                setSelectedColor();
            }
        }

        /// <summary>
        /// Marks each search row whose rec_id matches a row in the selected list, skipping the
        /// header. Marks are only added here; OnClickClear removes them.
        /// </summary>
        private void setSelectedColor()
        {
            ForEach((element) =>
                {
                    int specId = element.RecId();
                    Element el = Q(string.Format("#goods_list > tr[rec_id={0}]", specId));
                    if(el!=null)
                    {
                        el.SetAttr("selected", string.Empty);
                    }
                }, "#spec_select_list > tr:not(.header)");
        }

        [DblClickTR("#goods_list"), Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            // Single mode uses the one checked row and ends the dialog with its data.
            if(!args.Multiple)
            {
                Element el = Q("#goods_list > tr:checked");
                if (el == null)
                {
                    Alert("请选择货品");
                    return;
                }
                if(args.DisableAddPeriod && el.GetData("goods_type", 0) == 9)
                {
                    throw new AlertException("不可选择周期送商品");
                }
                // Text values come from the row's cells. goods_id and validity_days come from row
                // data. The three dimensions are converted with ToDecimal.
                args.SpecInfo = new GoodsSpecBriefInfo
                {
                    SpecId = el.RecId(),
                    SpecNO = el.Field("spec_no").StringValue,
                    SpecName = el.Field("spec_name").StringValue,
                    SpecCode = el.Field("spec_code").StringValue,
                    Barcode = el.Field("barcode").StringValue,
                    GoodsNO = el.Field("goods_no").StringValue,
                    GoodsName = el.Field("goods_name").StringValue,
                    GoodsId = el.GetData("goods_id", 0),
                    ShortName = el.Field("short_name").StringValue,
                    ValidityDays = el.GetData("validity_days", 0),
                    Length = el.Field("length").GetValue().ToDecimal(),
                    Width = el.Field("width").GetValue().ToDecimal(),
                    Heigth = el.Field("height").GetValue().ToDecimal()
                };
                EndDialog(1);
            }else{
                // Multiple mode handles every checked search row. If a period row throws partway
                // through, rows handled earlier are already marked or incremented, but new rows
                // are not appended.
                List<int> arrSpecId = new List<int>();
                int lastSpecId = 0;
                Q("#goods_list").ForEach((element) =>
                {
                    if (args.DisableAddPeriod && element.GetData("goods_type", 0) == 9)
                    {
                        throw new AlertException("不可选择周期送商品");
                    }

                    int specId = element.RecId();
                    element.SetAttr("selected", string.Empty);
                    Element el = Q(string.Format("#spec_select_list > tr[rec_id={0}]", specId));
                    if (el == null)
                    {
                        arrSpecId.Add(specId);
                    }
                    else
                    {
                        // A spec already listed is not added again. For example, a quantity of 2
                        // becomes 3.
                        Element elNum = el.Field("goods_num");
                        if (elNum != null)
                        {
                            elNum.SetValue(elNum.DecimalValue + 1);
                        }
                    }
                    lastSpecId = specId;
                }, "tr:not(.header):checked");

                // All new specs are fetched in one call and appended with the current template, so
                // they start with the template's quantity.
                if (arrSpecId.Count > 0)
                {
                    IList<object> data = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", arrSpecId);
                    foreach (Row row in data)
                    {
                        object specId = row["spec_id"];
                        Q(goodsSpecTrTemplate).Clone().AppendTo(Q("#spec_select_list")).Bind(row, "spec_id", "goods.GoodsSpec.getAdapter");
                    }
                }

                // Unchecks the selected list, then checks and scrolls to the last spec handled, so
                // the user sees where it went.
                if (lastSpecId != 0)
                {
                    Q("#spec_select_list").UnselectAll();
                    Element lastTr = Q(string.Format("#spec_select_list > tr[rec_id={0}]", lastSpecId));
                    lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
                }
            }
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            // These ids are used to remove the selected mark from the matching search rows before
            // the list is emptied.
            List<int> specIds = Q("#spec_select_list").SelectedRowsId(false);
            if(specIds.Count > 0){
                specIds.ForEach((specId) =>
                    {
                        Element el = Q(string.Format("#goods_list > tr[rec_id={0}]", specId));
                        if (el != null)
                        {
                            el.RemoveAttr("selected");
                        }
                    });
            }
            Q("#spec_select_list").ListViewClear();
        }

        [Click("#btn_delete"), DblClickTR("#spec_select_list")]
        void OnClickDelete()
        {
            Element el = Q("#spec_select_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            // Destroys every checked row in the selected list. Their marks in the search list are
            // left in place.
            Q("#spec_select_list").A(":root > tr:checked").ForEach((e) =>
                {
                    e.Destroy(true);
                });
        }

        /// <summary>
        /// Shown only in owner code mode, where it replaces Save.
        /// </summary>
        [Click("#btn_save_uc_push")]
        void OnClickSaveAndPush()
        {
            OnClickSave();
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Shop SKU mode returns ids and the two price maps only. It does not check for an
            // empty list and does not fill Numbers or SpecNos.
            if (args.IsShopSkuPaidSelect) {
                List<int> specIds = new List<int>();
                Dictionary<int, decimal> alertPriceDict = new Dictionary<int, decimal>();
                Dictionary<int, decimal> dynamicPriceDict = new Dictionary<int, decimal>();
                ForEach(
                (element) =>
                {
                    int specId = element.RecId();
                    specIds.Add(specId);
                    alertPriceDict.Add(specId, element.Field("alert_price").DecimalValue);
                    dynamicPriceDict.Add(specId, element.Field("dynamic_price").DecimalValue);
                }, "#spec_select_list>tr:not(.header)");
                args.SpecIds = specIds;
                args.AlertPriceDict = alertPriceDict;
                args.DynamicPriceDict = dynamicPriceDict;
                EndDialog(1);
                return;
            }
            StringBuilder specId2NumBuilder = new StringBuilder();
            List<int> ids = new List<int>();
            List<decimal> numArr = new List<decimal>();
            List<string> specNos = new List<string>();
            ForEach(
            (element) =>
            {
                // Rows are read in display order, so SpecIds[i], Numbers[i] and SpecNos[i]
                // describe the same row.
                ids.Add(element.RecId());
                numArr.Add(element.Field("goods_num").DecimalValue);
                specNos.Add(element.Field("spec_no").StringValue);
                specId2NumBuilder.Append(element.RecId());
                specId2NumBuilder.Append(":");
                specId2NumBuilder.Append(element.Field("goods_num").DecimalValue);
                specId2NumBuilder.Append(",");
            }, "#spec_select_list>tr:not(.header)");
            // An empty list is accepted only when AllowEmpty is set. SpecId2Num then becomes "".
            if(ids.Count==0 && !args.AllowEmpty)
            {
                Alert("请选择货品");
                return;
            }
            args.SpecIds = ids;
            args.Numbers = numArr;
            args.SpecNos = specNos;
            var specId2NumBuilderStr = specId2NumBuilder.ToString();
            // Drops the trailing comma: "12:2,15:1," becomes "12:2,15:1", and an empty string
            // stays empty.
            args.SpecId2Num = specId2NumBuilderStr.Substring(0, specId2NumBuilderStr.Length == 0 ? 0 : specId2NumBuilderStr.Length - 1);
            // The owner code is checked after the result lists are assigned, so those lists are
            // already overwritten when this alert returns.
            if (args.param.GetValue("is_uc", false).ToBool()) {
                string codeStr = Q("[qp='owner_code']").StringValue;
                if (string.Empty == codeStr) {
                    Alert("请选择货主编码");
                    return;
                }
                args.param.Add("owner_code", codeStr);
            }
            EndDialog(1);
        }
    }
}
