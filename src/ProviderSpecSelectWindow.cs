/*
 * Spec picker configured and answered through ProviderSpecSelectParams. OnLoad marks the body for
 * single or defect mode, presets the provider and warehouse filters, loads custom sales-count
 * column headers and runs the first search. In single mode, choosing a row returns its details in
 * SpecInfo and closes. In multiple mode, rows are gathered into #spec_select_list and kept apart
 * by a defect flag, and #btn_save returns ids, quantities, defect flags and brief infos as
 * parallel lists. Two import buttons search by a list of merchant codes or barcodes collected in
 * ExcelColumnImportWindow.
 */
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
	/// <summary>
	/// 供应商单品选择窗口参数
	/// </summary>
    class ProviderSpecSelectParams
    {
        /// <summary>
        /// 标识是否允许多选
        /// </summary>
        public bool Multiple;

        /// <summary>
        /// 标识是否请求缺陷
        /// </summary>
        public bool getDefect;

        /// <summary>
        /// 供应商ID
        /// </summary>
        public int ProviderId;

        /// <summary>
        /// 指定的仓库ID
        /// </summary>
        public int WarehouseId;

        /// <summary>
        /// 是否允许更改供应商选项
        /// </summary>
        public bool notAllowChangeProvider;

        /// <summary>
        /// 是否独立界面打开新增采购单
        /// </summary>
        public bool IsFlowChart;
        
		/// <summary>
		/// 来源标识
		/// </summary>
		public int originTarget;

        /// <summary>
        /// 规格信息
        /// </summary>
        public GoodsSpecBriefInfo SpecInfo;

        /// <summary>
        /// 商品ID集
        /// </summary>
        public List<int> SpecIds;

        /// <summary>
        /// 商品数量集
        /// </summary>
        public List<decimal> Numbers;
        /// <summary>
        /// 缺陷列表
        /// </summary>
        public List<bool> defectList;

        /// <summary>
        /// 商品规格信息列表
        /// </summary>
        public List<GoodsSpecBriefInfo> goodsSpecInfoList;
    }

	/// <summary>
	/// 供应商单品选择窗口
	/// </summary>
	[Window(View = "purchase/purchase_order/provider_spec_select.html", Title = "单品选择", Width = 1300, Height = 600)]
	class ProviderSpecSelectWindow : BaseWindow<ProviderSpecSelectParams> {
		/// <summary>
		/// Filled once in OnLoad from the .sell_count columns and passed to every regular search,
		/// so it must be loaded before OnClickSearch first runs.
		/// </summary>
		private Dictionary<string, string> sellCountHeaders;
		protected override void OnLoad() {
			if (!args.Multiple) { this.Q("body").SetAttr("single", true); }
			if (args.getDefect) { this.Q("body").SetAttr("show_defect", true); }
			// An explicit ProviderId wins. Otherwise, when originTarget is 1 and the
			// purchase_rights_using setting is on, the first option of the provider dropdown is
			// selected; nothing is preset when that dropdown has no option.
			if (args.ProviderId > 0) {
				this.Q("#provider_id").SetValue(args.ProviderId, true).SetAttr("defval", args.ProviderId);
            } else if (args.originTarget == 1) {
                bool status = DB.Cfg.Get("purchase_rights_using", false);
                var div = this.Q("#provider_id > popup > widget > option");
                if (status && div != null) {
                    this.Q("#provider_id").SetValue(div.Attr("value").ToInteger());
                }
            }
			// Zero still presets the warehouse filter; only a negative WarehouseId leaves it as
			// loaded.
			if (args.WarehouseId >= 0) {
				this.Q("#warehouse_id").SetValue(args.WarehouseId, true).SetAttr("defval", args.WarehouseId);
			}
			if (args.notAllowChangeProvider) {
				this.Q("#provider_id").SetAttr("disabled", string.Empty, true);
			}
			sellCountHeaders = ControlUtils.LoadCustomCountName(this, ".sell_count", true, true);
			OnClickSearch();
		}

		protected override void OnUnload() {
		}

		/// <summary>
		/// 点击搜索
		/// </summary>
		[Click("#btn_search")]
		private void OnClickSearch() {
			var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
			this.Q("#goods_list").DbPageBind2("purchase.ProviderGoods.querySpec", sellCountHeaders, queryParams);
		}

		/// <summary>
		/// 添加商品
		/// </summary>
		[DblClickTR("#goods_list")]
		[Command("#mnu_select")]
		private void OnDbClickGoodsList() {
			// Single mode requires a checked row; without one it alerts and keeps the dialog open.
			if (!args.Multiple) {
				Element tr = this.Q("#goods_list > tr:checked");
				if (tr == null) {
					this.Alert("请选择货品");
					return;
				}
				// GoodsId comes from the row's goods_id data and is 0 when that data is absent.
				args.SpecInfo = new GoodsSpecBriefInfo() {
					SpecId = tr.RecId(),
					SpecNO = tr.Field("spec_no").StringValue,
					SpecName = tr.Field("spec_name").StringValue,
					SpecCode = tr.Field("spec_code").StringValue,
					Barcode = tr.Field("barcode").StringValue,
					GoodsNO = tr.Field("goods_no").StringValue,
					GoodsName = tr.Field("goods_name").StringValue,
					GoodsId = tr.GetData("goods_id", 0),
        };
        EndDialog(1);
      } else {
        addSpec(false);
      }
		}

        /// <summary>
        /// 添加定制商品
        /// </summary>
        [Command("#mnu_select_defect")]
        private void OnClickSelectDefect() {
            // Works like the multiple-mode add, but sets the defect flag, so these rows stay apart
            // from normal rows of the same spec.
            addSpec(true);
        }

        /// <summary>
        /// A selection row is keyed by rec_id plus data-defect, so one spec can appear twice, once
        /// with each flag. A repeat selection adds 1 to goods_num of the matching row. Missing ids
        /// are fetched in one getAdapter call, appended from #goods_spec_temp, tagged with the flag
        /// and shown as 是 or 否. The lookup depends on SetData storing the flag as the same text
        /// that string.Format produces for the bool.
        /// </summary>
        private void addSpec(bool defect) {
            var storeList = new List<int>();
            int last = 0;
            foreach (var id in this.Q("#goods_list").SelectedRowsId()) {
                Element e = this.Q(string.Format("#spec_select_list > tr[rec_id={0}][data-defect={1}]", id, defect));
                if (e == null) {
                    storeList.Add(id);
                } else {
                    Element num = e.Field("goods_num");
                    num.SetValue(num.DecimalValue + 1, true);
                }
                last = id;
            }
            if (storeList.Count > 0) {
                var specs = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", storeList);
                foreach (Row row in specs) {
                    var id = row["spec_id"];
                    this.Q("#goods_spec_temp > tr").Clone().AppendTo(this.Q("#spec_select_list"), true)
                        .Bind(row, "spec_id", "goods.GoodsSpec.getAdapter").SetData("defect", defect, true).Field("defect").SetValue(defect ? "是" : "否", true);
                }
            }
            // Only the last handled spec with the current flag is checked and scrolled into view.
            if (last != 0) {
                this.Q("#spec_select_list").UnselectAll();
                this.Q(string.Format("#spec_select_list > tr[rec_id={0}][data-defect={1}]", last, defect)).SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
        }

        /// <summary>
        /// 清空
        /// </summary>
        [Click("#btn_clear")]
        private void OnClickClear() {
            this.Q("#spec_select_list").ListViewClear();
        }

        /// <summary>
        /// 删除
        /// </summary>
        [Click("#btn_delete")]
        [DblClickTR("#spec_select_list")]
        private void OnClickDelete() {
            Element selected = this.Q("#spec_select_list > tr:checked");
            if (selected == null) {
                this.Alert("请选择要删除的记录");
                return;
            }
            this.Q("#spec_select_list").A(":root > tr:checked").ForEach(e => e.Destroy());
        }

        /// <summary>
        /// 按商家编码搜索
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo() {
            var param = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 40 - 1 };//规格编码的最大长度是40,需要去掉字符'\0'
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                // The imported codes are added to the usual toolbar parameters as no_list, with
                // no_list_type set to spec_no.
                var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                queryParams["no_list_type"] = "spec_no";
                queryParams["no_list"] = param.ColumnData;
                if (this.args.IsFlowChart) {//独立界面打开新增采购单支持100商品，其他界面只支持20种商品
                    queryParams["max_column_count"] = 100;//最大支持100个  
                }
                // This bind uses DbPageBind without sellCountHeaders, unlike OnClickSearch.
                this.Q("#goods_list").DbPageBind("purchase.ProviderGoods.querySpec", queryParams);
            }
        }

        /// <summary>
        /// 按条码搜索
        /// </summary>
        [MouseClick("#btn_search_by_barcode")]
        private void OnClickSearchByBarcode() {
            var param = new ExcelColumnImportParams { Title = "导入条码", ColumnName = "条码", MaxCharCount = 40 - 1 };//规格条码的最大长度是40,需要去掉字符'\0'
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                // Identical to the merchant-code search, except that no_list_type is barcode.
                queryParams["no_list_type"] = "barcode";
                queryParams["no_list"] = param.ColumnData;
                if (this.args.IsFlowChart) {//独立界面打开新增采购单支持100商品，其他界面只支持20种商品
                    queryParams["max_column_count"] = 100;//最大支持100个  
                }
                this.Q("#goods_list").DbPageBind("purchase.ProviderGoods.querySpec", queryParams);
            }
        }

        /// <summary>
        /// 选取完毕
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave() {
            // As in the other pickers, one child counts as empty, which fits the header row
            // skipped below.
            int selected = this.Q("#spec_select_list").ChildrenCount;
            if (selected <= 1) {
                this.Alert("请选择货品");
                return;
            }
            var specIds = new List<int>();
            var numArr = new List<decimal>();
            var defectList = new List<bool>();
            var goodsSpecInfoList = new List<GoodsSpecBriefInfo>();

            // All four lists are filled in row order, so one index addresses one selection row.
            // SpecId in the brief info comes from spec_id data and defaults to 0, while SpecIds
            // uses rec_id.
            this.ForEach(element => {
                specIds.Add(element.RecId());
                numArr.Add(element.Field("goods_num").DecimalValue);
                defectList.Add(element.GetData("defect", false));
                goodsSpecInfoList.Add(new GoodsSpecBriefInfo() {
                    SpecId = element.GetData("spec_id",0),
                    GoodsName = element.Field("goods_name").StringValue,
                    SpecName = element.Field("spec_name").StringValue
                });
            }, "#spec_select_list>tr:not(.header)");

            args.SpecIds = specIds;
            args.Numbers = numArr;
            args.defectList = defectList;
            args.goodsSpecInfoList = goodsSpecInfoList;
            EndDialog(1);
        }
	}
}
