/*
 * A picker dialog that searches provider goods and builds a list of chosen spec/provider pairs.
 * Rows picked from `#goods_list` are copied into `#spec_select_list` from a template. A pair
 * already in that list is not added again but is still highlighted. Save writes the pairs into
 * `args.ProviderSpecInfoList` and ends with IDOK. `PurchasePriceExecuteWindow` reads the list from
 * there after the dialog closes.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo;
using LorreZo.Control;
using LorreZo.Model;
using static LorreZo.Model.ModelUtils;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 入参结构
    /// </summary>
    class SpecSelectByProviderParams
    {
        /// <summary>
        /// 货品sku信息(sku:[属性])
        /// </summary>
        public List<ProviderSpecBriefInfo> ProviderSpecInfoList;
    }


    /// <summary>
    /// 货品选择窗口
    /// </summary>
    [Window(View = "purchase/purchase_provider/spec_select_by_provider.html"
    , Title = "单品选择"
    , Width = 1080, Height = 600)]
    class SpecSelectByProviderWindow : BaseWindow<SpecSelectByProviderParams>
    {
        #region 窗口初始化
        /// <summary>
        /// 页面加载后调用
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        #endregion

        #region 事件处理
        #region btn_search 搜索按钮单击
        /// <summary>
        /// 点击搜索按钮
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = this.ToQueryParam(".flat_bar");
            Q("#goods_list").DbPageBind("purchase.ProviderGoods.querySpecByProvider", queryParams);
        }
        #endregion

        #region 商品列表双击
        /// <summary>
        /// 供应商列表双击
        /// </summary>
        [DblClickTR("#goods_list"), Command("#mnu_select")]
        void OnDbClickProviderGoodsList()
        {
            // These hold the last pair processed in the loop, so that row can be highlighted
            // afterwards.
            int specId = 0;
            int providerId = 0;

            foreach (var specIds in Q("#goods_list").SelectedRowsId())
            {
                // Selected ids are `#goods_list` row ids; the spec and provider ids are read from
                // each row's data.
                var currTr = Q($"#goods_list > tr[rec_id={specIds}]");
                //这两个id是本次进来选择的货品
                int selectSpecId = currTr.GetData("spec_id", 0);
                int selectproviderId = currTr.GetData("provider_id", 0);

                // A chosen row is matched by both ids. Picking spec 5 from provider 2 twice adds
                // one row, while spec 5 from provider 3 adds a second.
                var selectedTr = Q($"#spec_select_list > tr[data-spec_id={selectSpecId}][data-provider_id={selectproviderId}]");
                if (selectedTr == null)
                {
                    // The new row gets `rec_id` 0 and the two ids as data. Later duplicate checks
                    // and save both read those data values.
                    var newTr = Q("#goods_spec_temp > tr")
                        .Clone()
                        .AppendTo(Q("#spec_select_list"))
                        .SetAttr("rec_id", 0)
                        .SetData("spec_id", selectSpecId)
                        .SetData("provider_id", selectproviderId);
                    //赋值
                    newTr.Field("provider_name").SetValue(currTr.Field("provider_name").StringValue);
                    newTr.Field("provider_goods_no").SetValue(currTr.Field("provider_goods_no").StringValue);
                    newTr.Field("spec_no").SetValue(currTr.Field("spec_no").StringValue);
                    newTr.Field("goods_name").SetValue(currTr.Field("goods_name").StringValue);
                    newTr.Field("goods_no").SetValue(currTr.Field("goods_no").StringValue);
                    newTr.Field("spec_name").SetValue(currTr.Field("spec_name").StringValue);
                }
                specId = selectSpecId;
                providerId = selectproviderId;
            }
            //选中并滚动到对应选中方案规格子单
            if (specId != 0 && providerId != 0)
            {
                // Other chosen rows are unselected first, so only the last picked pair is checked
                // and scrolled to.
                Q("#spec_select_list").UnselectAll();
                var ele = Q($"#spec_select_list > tr[data-spec_id={specId}][data-provider_id={providerId}]");
                ele.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }
        }
        #endregion

        #region btn_clear 方案子单被选货品清空按钮
        /// <summary>
        /// 点击清空按钮
        /// </summary>
        [Click("#btn_clear")]
        void OnClickClear()
        {
            Q("#spec_select_list").ListViewClear();
        }
        #endregion

        #region btn_delete 删除按钮
        /// <summary>
        /// 点击删除按钮
        /// </summary>
        [Click("#btn_delete"), DblClickTR("#spec_select_list")]
        void OnClickDelete()
        {
            var deleteEle = Q("#spec_select_list > tr:checked");
            if (deleteEle == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            // Every checked row is destroyed, not just the first one found by the check above.
            Q("#spec_select_list").A(":root > tr:checked").ForEach(e => e.Destroy());
        }
        #endregion

        #region btn_search_by_spec_no 搜索方案子单按钮单击
        /// <summary>
        /// 点击导入商家编码按钮
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39 };
            var ret = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            if (ret != IDOK)
            {
                return;
            }
            Dictionary<string, object> queryParams = new Dictionary<string, object>();
            // The import search sends only `query_spec_no`, leaving the bar filters out.
            queryParams["query_spec_no"] = param.ColumnData;
            Q("#goods_list").DbPageBind("purchase.ProviderGoods.querySpecByProvider", queryParams);
        }
        #endregion

        #region 保存
        /// <summary>
        /// 保存
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            var items = Q("#spec_select_list").ChildrenCount;
            // The list's first child is its header row, so a count of 1 means nothing is chosen. A
            // header plus two picks gives 3 and save goes ahead.
            if (items <= 1)
            {
                Alert("请选择货品");
                return;
            }

            List<ProviderSpecBriefInfo> provider_spec_info_list = new List<ProviderSpecBriefInfo>();
            // Rows with the `header` class are skipped; each other row adds one pair, read from
            // its data with 0 when missing.
            ForEach(element =>
            {
                var info = new ProviderSpecBriefInfo();
                info.SpecId = element.GetData("spec_id", 0);
                info.ProviderId = element.GetData("provider_id", 0);
                provider_spec_info_list.Add(info);
            }, "#spec_select_list>tr:not(.header)");

            // The result goes back through the `args` object the caller passed in, which the
            // caller reads after IDOK.
            args.ProviderSpecInfoList = provider_spec_info_list;
            EndDialog(IDOK);
        }
        #endregion
        #endregion
    }
}
