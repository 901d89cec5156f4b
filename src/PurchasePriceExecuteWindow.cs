/*
 * Edits a grid of provider goods purchase price settings: new price, discount, tax rate and
 * execute date. Rows added through `SpecSelectByProviderWindow` are cloned from a template row and
 * get `rec_id` 0 and a `changed` marker. Double-click unlocks checked rows. Save sends only rows
 * carrying `changed`, split by `rec_id` into inserts and updates, and merges the error lists the
 * server returns. It then locks those rows and reloads the grid. Delete removes rows on the server
 * first, then drops the checked rows from the grid without a reload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 配置采购价(手动切换)
    /// </summary>
    [Window(View = "purchase/purchase_provider/purchase_price_execute_setting.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME,
        Title = "配置采购价执行时间", Width = 1080, Height = 600)]
    class PurchasePriceExecuteWindow : BaseWindow<bool>
    {
        /// <summary>
        /// 错误窗口
        /// </summary>
        protected ErrorListWindow errorWin;

        #region 初始化
        protected override void OnLoad()
        {
            var queryParams = this.ToQueryParam(".flat_bar");
            // The initial load uses whatever the `.flat_bar` fields hold when the page opens.
            Q("#purchase_provider_execute_list").DbPageBind("purchase.ProviderGoods.queryExecuteSpec", queryParams);
        }
        #endregion

        #region 事件处理

        #region btn_add_spec 新增供应商货品按钮
        /// <summary>
        /// 点击选择供应商货品按钮
        /// </summary>
        [Click("#btn_add_spec")]
        void OnClickNewExecuteSpec()
        {
            var param = new SpecSelectByProviderParams();
            // `param.ProviderSpecInfoList` is filled by the picker only when it ends with IDOK, so
            // it is read only after that check.
            var ret = DoModal<SpecSelectByProviderWindow, SpecSelectByProviderParams>(null, param);
            if (ret != IDOK) { return; }
            var plist = Q("#purchase_provider_execute_list");
            var temp = Q("#purchase_provider_execute_temp > tr");
            var provider_spec = param.ProviderSpecInfoList;

            Element selectEle = null;
            if (provider_spec.Count > 0)
            {
                // The server turns the chosen spec/provider pairs into full row data, one `Row`
                // per item, which feeds the template clones.
                var dev = (IList<object>)DB.Call("purchase.ProviderGoods.getProviderSpecInfo", provider_spec);
                
                foreach (Row data in dev)
                {
                    var ele = temp.Clone();
                    // Each clone is inserted at position 1, so later rows land above earlier ones.
                    // For server rows A, B, C the grid shows C, B, A, and A is the lowest new row.
                    plist.Insert(ele, 1);
                    var specId = data["spec_id"];
                    // `rec_id` 0 makes save treat the row as an insert. `changed` puts it in the
                    // save selector. Clearing `STATE_DISABLED` on the cell widgets makes the row
                    // editable at once.
                    ele.Bind(data, "rec_id", "purchase.ProviderGoods.getProviderSpecInfo")
                        .SetAttr("rec_id", 0)
                        .SetAttr("spec_id", specId)
                        .SetAttr("edit", string.Empty)
                        .SetAttr("changed", "1")
                        .ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), "td > widget");
                    // Only the first server row is kept, so the view scrolls to it once after all
                    // rows are in.
                    if (selectEle == null)
                    {
                        selectEle = ele;
                    }
                }
            }
            if (selectEle != null)
            {
                selectEle.ScrollToView();
            }
        }
        #endregion

        #region btn_search_by_spec_no 导入商家编码按钮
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
            // The import search sends only `query_spec_no`; any filters typed in the bar are left
            // out of this query.
            Dictionary<string, object> queryParams = new Dictionary<string, object>();
            queryParams["query_spec_no"] = param.ColumnData;
            Q("#purchase_provider_execute_list").DbPageBind("purchase.ProviderGoods.queryExecuteSpec", queryParams);
        }
        #endregion

        #region 供应商货品列表双击修改
        /// <summary>
        /// 供应商货品列表双击
        /// </summary>
        [DblClickTR("#purchase_provider_execute_list")]
        void OnDbProviderGoods()
        {
            // Only checked rows are unlocked: their `edit` attribute is cleared and the disabled
            // state is removed from their cell widgets.
            Q("#purchase_provider_execute_list > tr:checked")
                .SetAttr("edit", string.Empty)
                .ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), "td > widget");
        }
        #endregion

        #region 保存供应商货品
        /// <summary>
        /// 点击保存按钮
        /// </summary>
        [Click("#btn_save")]
        void OnClickSaveProviderGoods()
        {
            // Validation covers only rows marked `changed`, which are the only rows this save
            // sends.
            if (!Validate("#purchase_provider_execute_list > tr[changed]"))
            {
                return;
            }
            List<Dictionary<string, object>> insertList = new List<Dictionary<string, object>>(); //需要新增的配置
            List<Dictionary<string, object>> updateList = new List<Dictionary<string, object>>(); //需要更新的配置
            ForEach(element =>
            {
                // `Fields(false, ...)` collects the four editable values. The ids are then added
                // from the row's data attributes, defaulting to 0 when absent.
                var dic = element.Fields(false, "new_price", "new_discount", "new_tax_rate", "execute_date");

                dic["provider_id"] = element.GetData("provider_id", 0).ToInteger();
                dic["spec_id"] = element.GetData("spec_id", 0).ToInteger();
                var recId = element.RecId();
                dic["rec_id"] = recId;
                // `rec_id` 0 means the row was added in this window and has no server record yet.
                // Any other id is an existing setting to update.
                if (recId == 0)
                {
                    insertList.Add(dic);
                }
                else
                {
                    updateList.Add(dic);
                }
            }, "#purchase_provider_execute_list > tr[changed]");

            // `msgList` starts empty and is replaced by the insert call's result when there are
            // inserts. Update errors are appended to it, so one error window lists failures from
            // both calls.
            IList msgList = new List<Object>();
            if (insertList.Count > 0)
            {
                msgList = (IList)DB.Call("purchase.ProviderGoods.insertExecuteSpec", insertList);
            }
            if (updateList.Count > 0)
            {
                IList dev = (IList)DB.Call("purchase.ProviderGoods.updateExecuteSpec", updateList);
                foreach (var d in dev)
                {
                    msgList.Add(d);
                }
            }

            if (msgList.Count > 0)
            {
                // The window is kept in `errorWin`; the rows passed to it are the server's error
                // items shown under `order_no` and `error`.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "保存失败原因列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "供应商" }, { "error", "错误原因" } },
                    Rows = msgList
                });
            }
            else
            {
                Alert("保存成功");
            }
            // Rows are locked and unmarked whether or not errors came back. The refresh then
            // reloads the grid from the server.
            ForEach(element =>
            {
                element.RemoveAttr("changed")
                       .RemoveAttr("edit")
                       .ForEach(e => e.SetState(ElementState.STATE_DISABLED, 0), "td > widget,td button");
            }, "#purchase_provider_execute_list > tr[changed]");
            Q("#purchase_provider_execute_list").DbRefresh();
        }
        #endregion

        #endregion

        #region 订单提醒
        /// <summary>
        /// 点击执行时间
        /// </summary>
        [Click("#btn_execute_time")]
        void OnClickOrderRemind()
        {
            DoModal<ProcessExtFlagWindow, int>(null, 0);
        }
        #endregion

        #region btn_search 搜索按钮
        /// <summary>
        /// 点击搜索按钮
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The search is refused while either number field is flagged invalid, so no bad
            // numbers reach the query.
            if (Exists("#stock_num[invalid],#available_num[invalid]"))
            {
                Alert("录入数字不是有效数字");
                return;
            }
            var queryParams = this.ToQueryParam(".flat_bar");
            // Unlike the load query, this search always adds `is_disabled` set to false.
            queryParams["is_disabled"] = false;
            Q("#purchase_provider_execute_list").DbPageBind("purchase.ProviderGoods.queryExecuteSpec", queryParams);
        }
        #endregion

        #region btn_del 删除按钮
        /// <summary>
        /// 点击删除按钮
        /// </summary>
        [Click("#btn_del")]
        void OnClickProviderGoodsDel()
        {
            // Ids and elements both come from the checked rows, so the local removal matches what
            // the server was asked to delete.
            var selectIds = Q("#purchase_provider_execute_list").SelectedRowsId();
            var selectEle = Q("#purchase_provider_execute_list").A(":root>tr:checked");
            if (selectIds.Count == 0)
            {
                Alert("请选择要删除的供应商货品");
                return;
            }
            if (!Confirm("确定删除所选配置吗？"))
            {
                return;
            }
            // The grid is not re-queried; the checked rows are destroyed locally after the server
            // call.
            DB.Call("purchase.ProviderGoods.deleteExecuteSpec", selectIds);
            selectEle.ForEach(e => e.Destroy());
            Alert("删除成功！");
        }
        #endregion
    }
}
