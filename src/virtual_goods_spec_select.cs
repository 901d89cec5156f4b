/*
 * Lets the user pick goods specs from a virtual warehouse stock query, either returning one spec
 * at once or building a list with quantities. VirtualGoodsSelectParams carries the options in and
 * the results out. OnLoad applies those options and the configuration to the page and may run the
 * first search. The list handlers merge checked goods into the selection table by spec and defect.
 * Saving validates the quantities, fills the index-aligned result lists and closes with IDOK.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    public class VirtualGoodsSelectParams {
        //参数
        public bool Multiple;
        public bool WithNumber;	//数量,赠品等操作需要
        public bool WithRemark;	//备注,仅当有数量时生效
        //进入前传入
        public int WarehouseId;	//选中的默认仓库ID
        public int VirtualWarehouseId; //选中虚拟仓库ID
        public bool LockWarehouse;	//是否默认调用并锁定仓库不可修改
        public string SpecNo; //生成货品Tab的过滤货品编号
        public bool allowEmptySelect; // 允许已经选择的表格为空，点击确认按钮关闭弹框
        public bool queryMyWhStockSpec; // 只查询本仓库的货品
        // 不传默认“0”
        public int CountNum;
        public bool isBatchOperate;
        //返回
        public GoodsSpecBriefInfo SpecInfo;
        /// <summary>
        /// Filled together on save with one entry per selection row in table order, so the same
        /// index refers to the same row across SpecIds, Defects, Numbers, Details and Remarks.
        /// </summary>
        public List<int> SpecIds;
        public List<bool> Defects;
        public List<decimal> Numbers;
        public List<Dictionary<string, object>> Details;
        public List<string> Remarks;
    }

    [Window(View = "sales/virtual_goods_spec_select.html",
       Title = "虚拟仓货品选择",
       Width = 1024, Height = 600)]
    public class VirtualGoodsSelectWindow : BaseWindow<VirtualGoodsSelectParams> {
        //动态属性
        private Dictionary<string, string> specCustHeaders;
        /// <summary>
        /// Read from configuration in OnLoad; when true, the Excel import search also sends the
        /// filter bar values.
        /// </summary>
        private bool usePageParam = false; //是封装param参数默认页码和pagesize到查询里，默认为false
        public VirtualGoodsSelectWindow() {

        }

        /// <summary>
        /// Read from configuration in OnLoad; when true, the quantity input accepts digits only,
        /// and the value is passed to the quantity check on save.
        /// </summary>
        private bool gblIntCheck = true;

        protected override void OnLoad() {

            //加载自定义索引
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#specprop");
            // Adds headers for the two custom price columns, reusing the labels of prop7 and
            // prop8, or an empty string when those are not defined.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7", string.Empty));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8", string.Empty));
            gblIntCheck = DB.Cfg.Get("gbl_goods_int_count", true);
            //批量操作的查询是否传页码和pagesize的选项
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
            if (gblIntCheck) {
                this.Q("#num_temp").SetAttr("filter", "0~9", true);
            }
            // The body attributes are set through Queue: single marks single selection, and
            // hidden_num and hidden_remark mark the quantity and remark columns as hidden.
            this.Queue(() => {
                if (!this.args.Multiple) {
                    this.Q("body").SetAttr("single", true);
                }
                if (!this.args.WithNumber) {
                    this.Q("body").SetAttr("hidden_num", true);
                }
                if (!this.args.WithRemark) {
                    this.Q("body").SetAttr("hidden_remark", true);
                }
            });
            if (args.WarehouseId > 0) {
                Element egWarehouse = this.Q("#warehouse_id");
                // defval records the preset warehouse next to its value; with LockWarehouse, the
                // selector is also disabled.
                egWarehouse.SetValue(args.WarehouseId).SetAttr("defval", args.WarehouseId);
                if (args.LockWarehouse) {
                    egWarehouse.SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }

            if (args.VirtualWarehouseId > 0) {
                Element egVirtualWarehouse = this.Q("#virtual_warehouse_id");
                egVirtualWarehouse.SetValue(args.VirtualWarehouseId).SetAttr("defval", args.VirtualWarehouseId);
                if (args.LockWarehouse) {
                    egVirtualWarehouse.SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }

            if (args.SpecNo != null) {
                this.Q("[qp='spec_no']").SetValue(args.SpecNo);
            }
            //添加批量操作提示文本框 buguan执行按钮是各个功能内部控制的，没有统一的入口，改变量主要是为了是否生成相应的页面
            if (args.isBatchOperate) {
                this.Q("#message").SetStyleAttr("display", "block");
                this.Q("#count_num").SetText(args.CountNum);
            }
            //查询表格设置一个xcall事件，相当于清空设置
            this.Q("#spec_select_list").Xcall("attach", "sales.TradeQuery.queryNull");

            // Searches on open unless the auto-search setting is turned off; the setting defaults
            // to on.
            if (DB.Cfg.Get("goods_spec_select_auto_search", true)) {
                OnClickSearch();
            }
        }

        protected override void OnUnload() {
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");

            // 大数据量查询长耗时
            using (DB.Protect(true, 180 * 1000)) {
                this.Q("#goods_list").DbPageBind2("setting.strategy.VirtualWarehouse.specStockQuery", specCustHeaders, param, null);
            }

        }

        /// <summary>
        /// Excel批量导入商货品编码进行搜索
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo() {
            ExcelColumnImportParams importParam = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39, MaxRowCount = 100 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParam) == IDOK) {
                // With usePageParam, the filter bar values are sent together with the imported
                // list; otherwise only no_list is sent.
                Dictionary<string, object> param = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
                param["no_list"] = importParam.ColumnData;
                // Rejects more than 100 codes before querying, matching the MaxRowCount of 100
                // given to the import.
                if (importParam.ColumnData.Length > 100) {
                    Alert("最多录入条数，不得多于100条");
                    return;
                }
                this.Q("#goods_list").DbPageBind("setting.strategy.VirtualWarehouse.specStockQuery", param, importParam.ColumnData);
            }
        }

        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChange(Element e) {
            // Any warehouse change reruns the full search.
            OnClickSearch();
        }

        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        private void OnDbClickGoodsList() {
            // In single mode the checked row is returned at once; with no checked row nothing is
            // returned.
            if (!args.Multiple) {
                // Defect is true for any nonzero data value, and GoodsId falls back to 0 when the
                // row has no goods_id data.
                Element goods = this.Q("#goods_list > tr:checked");
                if (goods == null) {
                    Alert("请选择货品");
                    return;
                }
                args.SpecInfo = new GoodsSpecBriefInfo {
                    SpecId = goods.RecId(),
                    SpecNO = goods.Field("spec_no").StringValue,
                    SpecName = goods.Field("spec_name").StringValue,
                    SpecCode = goods.Field("spec_code").StringValue,
                    Barcode = goods.Field("barcode").StringValue,
                    GoodsNO = goods.Field("goods_no").StringValue,
                    GoodsName = goods.Field("goods_name").StringValue,
                    ShortName = goods.Field("short_name").StringValue,
                    GoodsId = goods.GetData("goods_id", 0),
                    Defect = (goods.GetData("defect", 0) == 0 ? false : true),
                    ImgUrl = goods.Field("img_url").StringValue
                };
                EndDialog(IDOK);
                return;
            }
            Element temp = this.Q("#goods_spec_temp > tr");
            Element lastTr = null;
            Element selectRows = this.Q("#spec_select_list");
            // Merges each checked goods row by the pair spec_id and defect: the same spec with
            // defect 0 and with defect 1 gives two rows, and a pair already listed has its
            // goods_num raised by 1 instead of getting a new row.
            this.Q("#goods_list").ForEach((Element tr) => {
                int specId = tr.GetData("spec_id", 0);
                int defect = tr.GetData("defect", 0);
                lastTr = selectRows.Q(string.Format(":root > tr[data-spec_id={0}][data-defect={1}]", specId, defect));
                if (lastTr == null) {
                    //不存在
                    Dictionary<string, object> param = tr.Fields(true, "spec_no", "goods_no", "goods_name", "short_name", "goods_brand", "spec_code", "spec_name", "goods_label_names", "defect", "img");
                    lastTr = temp.Clone();
                    selectRows.Append(lastTr, true);
                    lastTr.Bind(param).SetData("spec_id", specId).SetData("defect", defect).Field("goods_num").SetValue(1);
                    // Shows the defect through the yes_no transform, while the raw value stays in
                    // data-defect for the lookups and for save.
                    lastTr.Field("defect").SetValue(Session.Transform("yes_no", defect));
                }
                else {
                    Element colNum = lastTr.Field("goods_num");
                    colNum.SetValue(colNum.DecimalValue + 1);
                }
            }
            , "tr:checked");
            // After merging, the last processed row is the only checked row and is scrolled into
            // view; with no checked goods, nothing changes.
            if (lastTr != null) {
                selectRows.UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
            }
        }

        [Click("#btn_clear")]
        private void OnClickClear() {
            this.Q("#spec_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#spec_select_list")]
        private void OnClickDelete() {
            if (!Exists("#spec_select_list > tr:checked")) {
                Alert("请选择要删除的记录");
                return;
            }
            this.Q("#spec_select_list").A(":root>tr:checked").ForEach((Element e) => {
                e.Destroy(true, true);
            }
             );
        }

        [Click("#btn_save")]
        private void OnClickSave() {
            int rowCnt = Q("#spec_select_list").RowCount();
            // An empty selection passes only when allowEmptySelect is set, and then every result
            // list comes back empty.
            if (!args.allowEmptySelect && rowCnt == 0) {
                Alert("请选择货品");
                return;
            }

            List<int> specIds = new List<int>();
            List<bool> defects = new List<bool>();
            List<decimal> numArr = new List<decimal>();
            List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();
            List<string> remarks = new List<string>();
            string checkMsg = string.Empty;

            ForEach((Element element) => {

                // After the first invalid quantity, the remaining rows are skipped and nothing is
                // written to args.
                if (!string.IsNullOrEmpty(checkMsg)) {
                    return;
                }
                decimal num = element.Field("goods_num").DecimalValue;
                string msg = TradeUtils.checkGoodsNum(gblIntCheck, num, string.Empty);
                if (!string.IsNullOrEmpty(msg)) {
                    checkMsg = msg;
                    return;
                }
                specIds.Add(element.GetData("spec_id", 0));
                defects.Add(element.GetData("defect", 0) == 0 ? false : true);
                numArr.Add(num);

                // Details holds each row's fields except those marked not_update or not_insert.
                details.Add(element.Inputs("[field]:not([not_update]):not([not_insert])"));
                remarks.Add(element.Field("remark").StringValue);
            }
             , "#spec_select_list>tr:not(.header)");

            if (!string.IsNullOrEmpty(checkMsg)) {
                Alert(checkMsg);
                return;
            }
            args.SpecIds = specIds;
            args.Defects = defects;
            args.Numbers = numArr;
            args.Details = details;
            args.Remarks = remarks;

            EndDialog(IDOK);

        }
    }
}
