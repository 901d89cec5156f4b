/*
 * A dialog for picking platform goods, plus two smaller windows for choosing specs by merchant
 * code and for listing merchant codes. When the picker opens it sets up the shop filter from a
 * config flag, pre-checks the shops passed in, and attaches the goods query to the list. The
 * search buttons page-bind that query, optionally with an imported column of values, and then mark
 * up the rows with tooltips and a red warning background. In single mode a chosen row is returned
 * as one brief record. In multi mode checked rows are copied into a second list, and saving
 * returns every row of that list through the args object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control {
    [WindowAttribute(View = "goods/goods_select/api_goods_select.html", Title = "平台货品选择", Width = 1000, Height = 600)]
    public class ApiGoodsSelectWindow : BaseWindow<ApiGoodsSelectParams> {
        [Bind("#api_goods_list")]
        private Element apiGoodsList;

        protected override void OnLoad() {
            if (args.Multiple) {
                if (args.ApiGoodsIds != null && args.ApiGoodsIds.Count > 0) {
                }
            }
            else {
                // Single mode only sets a marker attribute on the body, and the markup reacts to
                // it; multi mode adds nothing here.
                this.Q("body").SetAttr("single", true);
            }
            //启用搜索多个平台店铺
            if (DB.Cfg.Get("api_goods_search_more_shop", false)) {
                // Only one of the two shop controls keeps the qp attribute, so only the visible
                // control feeds shop_id into the query built by ToQueryParam.
                this.Q("#one_shop").SetStyleAttr("display", "none");
                //清除单选查询条件
                this.Q("#one_shop").RemoveAttr("qp");

                //启用查询客户下拉框条件
                this.Q("#more_shop").SetAttr("qp", "shop_id");

                //优先执行传递过来的客户编号
                if (args.shopIds !=null && !args.shopIds.Equals(string.Empty)) {
                    List<string> shopIds = new List<string>();
                    // Empty entries are dropped, so "3,,7" gives the ids 3 and 7.
                    shopIds = new List<string>(args.shopIds.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));

                    for(int i = 0; i < shopIds.Count; i++) {
                        string shop_id = shopIds[i];
                        // Each id that has a matching option in the multi-select popup is checked;
                        // ids with no option are skipped, and the raw comma string is then set as
                        // the control value.
                        var option = Q(string.Format("#more_shop > popup > widget > option[value={0}]", shop_id));
                        if (option != null) {
                            option.SetAttr("checked", string.Empty).SetState(ElementState.STATE_CHECKED);
                        }
                    }
                    //处理满足过滤条件的客户ID
                    this.Q("#more_shop").SetValue(args.shopIds);
                }
            }
            else { 
                this.Q("#more_shop").SetStyleAttr("display", "none");
                this.Q("#more_shop").RemoveAttr("qp");
                this.Q("#one_shop").SetAttr("qp","shop_id");

                if (args.shopIds != null && !args.shopIds.Equals(string.Empty)) {
                    List<string> shopIds = new List<string>();
                    shopIds = new List<string>(args.shopIds.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));

                    for (int i = 0; i < shopIds.Count; i++) {
                        string shop_id = shopIds[i];
                        // A single-shop control can hold only one value, so the loop stops at the
                        // first id that has an option. With "9,3", where 9 has no option, shop 3
                        // is chosen.
                        var option = Q(string.Format("#one_shop > popup > optgroup > option[value={0}]", shop_id));
                        if (option != null) {
                            option.SetAttr("checked", string.Empty).SetState(ElementState.STATE_CHECKED);
                            //处理满足过滤条件的客户ID
                            this.Q("#one_shop").SetValue(shop_id);
                            break;
                        }
                    }
                }
            }
            // The list is tied to the query name here, so later paged binds and refreshes use it.
            apiGoodsList.Xcall("attach", "goods.ApiGoods.query");
        }

        [Click("#btn_search")]
        protected void OnClickSearch() {
            var qparam = this.ToQueryParam(".flat_bar");
            // The row decorations read the freshly bound rows, so they must run after DbPageBind;
            // on an earlier call they would mark stale rows.
            this.apiGoodsList.DbPageBind("goods.ApiGoods.query", qparam, null, null, null, null);
            this.addTitle();
            this.changeRed();
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo() {
            // The import dialog limits each value to 39 characters and the list to 3000 rows; its
            // result comes back in ColumnData.
            var eciparam = new ExcelColumnImportParams() {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, eciparam) == IDOK) {
                var qparam = this.ToQueryParam(".flat_bar");

                // The spec-number search passes both a flag in the query params and the imported
                // values in the third DbPageBind argument; the goods-ID and spec-ID searches use
                // the fifth and sixth arguments instead.
                qparam.Add("search_by_spec_no", 1);
                this.apiGoodsList.DbPageBind("goods.ApiGoods.query", qparam, eciparam.ColumnData, null, null, null);
                this.addTitle();
                this.changeRed();
            }
        }
        [MouseClick("#btn_search_by_goods_id")]
        void OnClickSearchByGoodsID() {
            var eciparam = new ExcelColumnImportParams() {
                Title = "导入货品ID",
                ColumnName = "货品ID",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, eciparam) == IDOK) {
                var qparam = this.ToQueryParam(".flat_bar");
                this.apiGoodsList.DbPageBind("goods.ApiGoods.query", qparam, null, null, eciparam.ColumnData, null);
                this.addTitle();
                this.changeRed();
            }
        }
        [MouseClick("#btn_search_by_spec_id")]
        void OnClickSearchBySpecID() {
            var eciparam = new ExcelColumnImportParams() {
                Title = "导入规格ID",
                ColumnName = "规格ID",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, eciparam) == IDOK) {
                var qparam = this.ToQueryParam(".flat_bar");
                this.apiGoodsList.DbPageBind("goods.ApiGoods.query", qparam, null, null, null, eciparam.ColumnData);
                this.addTitle();
                this.changeRed();
            }
        }

        /// <summary>
        /// Paints a row red only when sync is not disabled and the last sync count is greater than
        /// 0 but below the configured threshold. With a threshold of 10, a count of 3 turns red,
        /// while 0 or 10 do not. With the default threshold of 0, no row can turn red.
        /// </summary>
        private void changeRed() {
            if (DB.Cfg.Get("api_goods_syn_warning", false)) {
                int warningNum = DB.Cfg.Get("api_goods_syn_warning_num", 0);
                this.apiGoodsList.A(":root > tr:not(.header)").ForEach(e => {
                    if (e.Field("is_disable_syn").StringValue == "否") {
                        int lastSynNum = e.Field("last_syn_num").IntegerValue;
                        if (lastSynNum > 0 && lastSynNum < warningNum) {
                            e.SetStyleAttr("background-color", "red");
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Sets a tooltip on rows whose mask has bit 0x8 set. For mask 12, 12 &amp; ~8 is 4, and 12
        /// - 4 is 8, so the tooltip is set. For mask 5 the difference is 0, so it is not.
        /// </summary>
        private void addTitle() {
            this.apiGoodsList.A(":root > tr:not(.header)").ForEach(e => {
                if (null == e) {
                    return;
                }
                int mask = e.GetData("mask", 0);
                //添加抖音阶梯库存提示
                if (mask - (mask & ~0x8) == 8)
                    e.SetAttr("title", "抖音阶梯库存");
            });
        }
        /// <summary>
        /// Handles both a double-click on a row and the menu command. Single mode returns the
        /// checked row and closes the dialog, and multi mode appends rows to the selection list.
        /// </summary>
        [DblClickTR("#api_goods_list"), Command("#mnu_select")]
        void OnDbClickGoodsList() {

            //单选，关闭
            if (!args.Multiple) {
                // The double-click comes from a row; the menu command may come with none checked.
                var ele = this.Q("#api_goods_list > tr:checked");
                // With the menu command no row may be checked, so the handler alerts and leaves
                // the dialog open.
                if (ele == null) {
                    this.Alert("请选择货品");
                    return;
                }
                args.GoodsInfo = new ApiGoodsBriefInfo {
                    recId = ele.RecId(),
                    ShopName = ele.Field("shop_name").StringValue,
                    GoodsName = ele.Field("goods_name").StringValue,
                    SpecName = ele.Field("spec_name").StringValue,
                    OuterId = ele.Field("outer_id").StringValue,
                    SpecOuterId = ele.Field("spec_outer_id").StringValue,
                    GoodsId = ele.Field("goods_id").StringValue,
                    SpecId = ele.Field("spec_id").StringValue,
                };

                this.EndDialog(IDOK);
                return;
            }

            //多选，模拟点击“选择”，防止重复
            List<int> arrRecId = new List<int>();
            // Stays 0 only when no row is checked, and the final scroll step relies on that.
            int lastRecId = 0;
            //记录所选运营商货品ID
            this.Q("#api_goods_list").ForEach(element => {
                // Every checked row is flagged as selected in the source list, even one already in
                // the selection list. Only rows whose rec_id is not yet in that list are queued,
                // which keeps out duplicates.
                int recId = element.RecId();

                //设置运营商list已选择
                element.SetAttr("selected", string.Empty);
                //运营商货品配置list位置
                var ele = this.Q(string.Format("#api_goods_select_list > tr[rec_id={0}]", recId));
                //如果货品不存在则选择
                if (ele == null) {
                    arrRecId.Add(recId);
                }
                lastRecId = recId;
            }, "tr:not(.header):checked");

            // All new rows are fetched in one database call, then each record fills a clone of the
            // hidden template row appended to the selection list.
            if (arrRecId.Count > 0) {
                //数据库查询
                var dataArr = DB.Call("goods.ApiGoods.getAdapter", arrRecId) as IList<object>;
                foreach (Row data in dataArr) {
                    var spec_id = data["spec_id"];
                    //Clone对应模板数据
                    this.Q("#api_goods_temp > tr").Clone()
                        //追加到list中
                        .AppendTo(this.Q("#api_goods_select_list"))
                        .Bind(data, "rec_id", "goods.ApiGoods.getAdapter");
                }
            }

            // The last checked row becomes the only checked row in the selection list and is
            // scrolled into view, whether it was just added or was already there.
            if (lastRecId != 0) {
                this.Q("#api_goods_select_list").UnselectAll();
                //选中最后添加的条目
                var last = this.Q(string.Format("#api_goods_select_list > tr[rec_id={0}]", lastRecId));
                last.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
        }

        [Click("#btn_clear")]
        void OnClickClear() {
            // Before the whole selection list is emptied, the selected flag is removed from
            // source-list rows that match the selected rows of the selection list.
            var recIds = this.Q("#api_goods_select_list").SelectedRowsId();
            if (recIds.Count > 0) {
                recIds.ForEach(delegate (int specId) {
                    // 查询运行商货品list中是否存在该运营商
                    var e = this.Q(string.Format("#api_goods_list > tr[rec_id={0}]", specId));
                    if (e != null) {
                        e.RemoveAttr("selected");//取消指定element的选中状态
                    }
                });
            }
            this.Q("#api_goods_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#api_goods_select_list")]
        void OnClickDelete() {
            // The check only guards the alert; every checked row is then destroyed.
            var checkedRows = this.Q("#api_goods_select_list > tr:checked");
            if (checkedRows == null) {
                this.Alert("请选择要删除的记录");
                return;
            }
            this.Q("#api_goods_select_list").A(":root > tr:checked").ForEach(e => {
                e.Destroy();
            });
        }

        [Click("#btn_save")]
        void OnClickSave() {
            StringBuilder sb = new StringBuilder();
            var ids = new List<int>();
            var apiInfos = new List<Dictionary<string, object>>();
            // Every non-header row of the selection list is collected, checked or not, both as an
            // id and as a dictionary of its displayed fields.
            this.ForEach(element => {
                ids.Add(element.RecId());
                Dictionary<string, object> goodsInfo = new Dictionary<string, object>();

                goodsInfo["rec_id"] = element.RecId();
                goodsInfo["shop_name"] = element.Field("shop_name").StringValue;
                goodsInfo["goods_name"] = element.Field("goods_name").StringValue;
                goodsInfo["spec_name"] = element.Field("spec_name").StringValue;
                goodsInfo["outer_id"] = element.Field("outer_id").StringValue;
                goodsInfo["spec_outer_id"] = element.Field("spec_outer_id").StringValue;
                goodsInfo["goods_id"] = element.Field("goods_id").StringValue;
                goodsInfo["spec_id"] = element.Field("spec_id").StringValue;

                apiInfos.Add(goodsInfo);

            }, "#api_goods_select_list>tr:not(.header)");
            // An empty selection is returned only when the caller allows it through AllowEmpty.
            if (ids.Count == 0 && !args.AllowEmpty) {
                this.Alert("请选择货品");
                return;
            }

            args.RecIds = ids;
            args.GoodsInfos = apiInfos;
            this.EndDialog(IDOK);
        }
    }

    /// <summary>
    /// The caller passes specNo in, and BriefInfos is filled with the ticked rows on confirm.
    /// </summary>
    class GoodsSpecSelectMoreParams {
        public List<ScanGoodsInfo> BriefInfos;
        public string specNo = string.Empty;
        public List<int> specIds;
    }

    /// <summary>
    /// The spec rows for args.specNo are bound on load. A double-click ticks the select_is box of
    /// the checked row, and confirming turns each ticked row into a ScanGoodsInfo.
    /// </summary>
    [WindowAttribute(View = "goods/goods_select/goods_spec_more_select.html", Title = "选择货品", Width = 700, Height = 450)]
    class GoodsSpecMoreSelectWindow : BaseWindow<GoodsSpecSelectMoreParams> {
        protected override void OnLoad() {
            this.Q("#goods_spec_list").DbBind("goods.MerchantNo.querySpecInfoByMerchantNo", args.specNo);
        }
        protected override void OnUnload() {
        }
        [DblClickTR("#goods_spec_list>tr:not(.header)")]
        void OnDoubleClick() {
            var e = this.Q("#goods_spec_list>tr:checked");
            if (e == null) {
                return;
            }
            e.Field("select_is").SetValue(true);
        }

        [Click("#btn_sure")]
        void OnBtnSave() {
            var goodsInfos = new List<ScanGoodsInfo>();
            this.A("#goods_spec_list > tr:not(.header)").ForEach(e => {
                if (e.Field("select_is").BoolValue) {
                    var briefInfo = new ScanGoodsInfo();
                    briefInfo.TargetId = e.GetData("target_id", 0);
                    // IsSuite is true only when the cell text equals "是" exactly.
                    briefInfo.IsSuite = (e.Field("is_suite").StringValue.Equals("是"));
                    goodsInfos.Add(briefInfo);
                }
            });
            args.BriefInfos = goodsInfos;
            this.EndDialog(IDOK);
        }

    }


    /// <summary>
    /// Runs the paged merchant-code search at once on load, and again on each click of the search
    /// button.
    /// </summary>
    [WindowAttribute(View = "goods/goods_merchant_no/goods_merchant_no.html", Title = "商家编码管理", Style = Style.WS_DLGFRAME, Width = 700, Height = 350, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class GoodsMerchantNoWindow : BaseWindow<object> {
        protected override void OnLoad() {
            this.OnClickSearch();
        }
        protected override void OnUnload() {
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            var qparam = this.ToQueryParam(".flat_bar");
            this.Q("#goods_merchant_no_list").DbPageBind("goods.MerchantNo.query", qparam);
        }


    }
}
