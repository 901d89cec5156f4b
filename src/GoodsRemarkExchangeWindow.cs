/*
 * Maintains the remark-based goods exchange entries in one grid that is bound to a server query,
 * filled from a spec picker, edited inline and saved in one batch. On load the grid is attached to
 * its query and searched, then two config values decide which columns and import buttons stay
 * visible. Save gathers every row marked "changed" and sends them to insertOrUpdate. If error rows
 * come back, an ErrorListWindow opens, and its force button resends the chosen rows through
 * ForceDefaultHandle. errorWin is shared by the save and force paths and is closed when the window
 * unloads.
 */
using System;
using System.Linq;
using LorreZo.Model;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using System.Collections.Concurrent;
using CommonUtil;


namespace LorreZo.Control
{
    /// <summary>
    /// 备注换货货品
    /// </summary>
    [Window(View = "goods/goods_stock/goods_exchange.html",Title="备注换货货品", Width = 970, Height = 600)]
    internal class GoodsRemarkExchangeWindow : BaseWindow<object>
    {
        /// <summary>
        /// 备注换货货品功能 0：关闭，1：单品，2：通用品，3：通用品和单品，4：单品和通用品
        /// </summary>
        private int exchangeMode;

        //是否开启限制
        private bool quantityLimit;

        /// <summary>
        /// Holds the most recently shown error list so OnUnload can close it. Save and force save
        /// both overwrite it, so only the last one opened is tracked.
        /// </summary>
        protected ErrorListWindow errorWin;

        #region 重写方法

        protected override void OnLoad()
        {
            // The query method is attached to the grid before OnClickSearch runs, and
            // OnClickSearch pages the grid through that same method.
            Q("#goods_exchangelist").Xcall("attach", "goods.goodsExchange.GoodsRemarkExchange.query");
            this.OnClickSearch();

            // Both settings are read after the first search has been issued. If they are missing,
            // the mode defaults to 0 and the limit defaults to false.
            exchangeMode = DB.Cfg.Get("remark_exchange_mode", 0);
            quantityLimit = DB.Cfg.Get("swapout_quantity_limit", false);
            // Mode 1 hides the is_virtual_spec and num columns, the virtualQp area and the goods
            // import button. Every other mode, 0 included, hides the code import button, and it
            // also hides num when the quantity limit is off.
            if (exchangeMode == 1)
            {
                Q("#goods_exchangelist").ForEach(e=> e.SetStyleAttr("display","none"),":root > tr.header>td[hf=is_virtual_spec] ");
                Q("#goods_exchangelist").ForEach(e => e.SetStyleAttr("display", "none"), ":root > tr.header>td[hf=num] ");
                Q("#virtualQp").SetStyleAttr("display", "none");
                Q("#btn_import_goods").SetStyleAttr("display", "none");//导入货品按钮
            }
            else
            {
                Q("#btn_import_cross").SetStyleAttr("display", "none");//导入编码按钮
                if (!quantityLimit)// 没开启限制仓库和数量隐藏
                {
                    Q("#goods_exchangelist").ForEach(e => e.SetStyleAttr("display", "none"), ":root > tr.header>td[hf=num] ");
                }
            }
        }

        /// <summary>
        /// Closes an error list that is still open so it does not outlive this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog();
        }

        #endregion 重写方法

        #region 货品行按钮增删查改事件

        #region 货品行按钮

        /// <summary>
        /// Opens the spec picker in multi-select mode. On OK it loads adapter rows for the chosen
        /// spec ids and clones the template row once for each spec not already listed.
        /// </summary>
        [Click("#btn_new")]
        private void OnClickNewGoodsRemark()
        {


            GoodsSpecSelectParams p = new GoodsSpecSelectParams() { Multiple = true };
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, p) == IDOK)
            {

                IList<object> rowList = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", p.SpecIds);
                Element row;
                var goodsRemarkRowTemp = this.Q("#goods_exchangelist_temp_new > tr");
                foreach (Row oneRow in rowList)
                {
                    row = goodsRemarkRowTemp.Clone();
                    var specId = oneRow["spec_id"].ToInteger();
                    // Looks for a row with this spec that has no deleted attribute. For example,
                    // if spec 12 is already shown, choosing it again adds no row.
                    var clickRow = Q($"#goods_exchangelist > tr:not([deleted])[data-spec_id={specId }]");
                    if (clickRow == null)
                    {
                       
                        // The clone is attached to the grid first, and its fields are filled
                        // afterwards.
                        row.AppendTo(Q("#goods_exchangelist"));
                        row.Field("spec_no").SetValue(oneRow["spec_no"].ToString()); //商家编码
                        row.Field("brand_name").SetValue(oneRow["brand_name"].ToString()); //品牌
                        row.Field("class_name").SetValue(oneRow["class_name"].ToString()); //类目
                        row.Field("goods_name").SetValue(oneRow["goods_name"].ToString()); //货品名称
                        row.Field("short_name").SetValue(oneRow["short_name"].ToString()); //简称3
                        row.Field("goods_no").SetValue(oneRow["goods_no"].ToString());//商品编码1
                        row.Field("spec_name").SetValue(oneRow["spec_name"].ToString());//规格名称
                        row.Field("spec_code").SetValue(oneRow["spec_code"].ToString());//规格条码2


                        // rec_id 0 marks the row as unsaved, and the delete handler relies on
                        // that. "changed" makes the save collect the row. data-spec_id feeds both
                        // the duplicate check above and the spec_id read on save.
                        row.SetAttr("rec_id", 0)
                            .SetAttr("data-spec_id", oneRow["spec_id"].ToInteger())//赋值前端标识
                            .SetAttr("data-goods_id", oneRow["goods_id"].ToInteger())
                            .SetAttr("changed", "1").SetAttr("edit", string.Empty);
                        // num stays locked on a new row until is_virtual_spec is checked, the same
                        // rule the double-click and checkbox handlers apply.
                        row.Field("num").SetAttr("class", "readonly").SetState(ElementState.STATE_DISABLED, 0);
                    }
                    
                }
                
            }
        }

        /// <summary>
        /// Double-click enables the widgets and buttons of the checked row and marks it "edit". num
        /// is then unlocked only when the row is a virtual spec.
        /// </summary>
        [DblClickTR("#goods_exchangelist")]
        private void OnDbGoodsRemark()
        {
            this.Q("#goods_exchangelist > tr:checked").SetAttr("edit", string.Empty).ForEach(o =>
            {
                o.SetState(0, ElementState.STATE_DISABLED);
            }, "td > widget,td button");

            var row = this.Q("#goods_exchangelist > tr:checked");
            
            if (row.Field("is_virtual_spec").BoolValue)
            {
                row.Field("num").RemoveAttr("class").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                row.Field("num").SetAttr("class", "readonly").SetState(ElementState.STATE_DISABLED, 0);
            }
        }

        /// <summary>
        /// e.Parent.Parent is taken as the row that owns the checkbox. Toggling the checkbox locks
        /// or unlocks that row's num field.
        /// </summary>
        [ButtonStateChanged("#goods_exchangelist [field='is_virtual_spec']")]
        private void OnIsVirtualSpecChange(Element e)
        {

            var row = e.Parent.Parent;
            if (row.Field("is_virtual_spec").BoolValue)
            {
                
                row.Field("num").RemoveAttr("class").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                row.Field("num").SetAttr("class", "readonly").SetState(ElementState.STATE_DISABLED, 0);
            }
            
        }

        #endregion 货品行按钮

        #region 保存按钮

        [Click("#btn_save")]
        private void OnClickSaveGoodsRemark()
        {
            // Validation failure stops the save before any row is collected or locked.
            if (!Validate(null, true))
                return;

            var insertOrUpdateList = new List<Dictionary<string, object>>();
            var emptySpecList = new List<string>();
            // Only rows that carry the changed attribute are sent. New rows carry it from
            // creation.
            this.ForEach(element =>
            {
                // Only the three editable fields are read from the row. The ids come from data
                // attributes instead.
                Dictionary<string, object> param = element.Fields(false, "is_virtual_spec","exchange_name", "num");
                param["goods_id"] = element.GetData("goods_id", 0).ToInteger();//赋值商品id
                param["spec_id"] = element.GetData("spec_id", 0).ToInteger();//赋值单品id
                int recId = element.RecId();
                param["rec_id"] = recId;

                //记录商家编码是否为空
                if (string.IsNullOrEmpty(element.Field("exchange_name").StringValue))
                {
                    emptySpecList.Add(element.Field("spec_no").StringValue);
                }

                insertOrUpdateList.Add(param);
                // Each row loses its changed and edit flags and is locked again before the server
                // call, whatever the call returns.
                element.RemoveAttr("changed").RemoveAttr("edit").ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, 0);
                }, "td > widget,td button");
            }, "#goods_exchangelist > tr[changed]");

            // The server returns a list of failed rows, and an empty list means everything saved.
            IList rows = (IList)DB.Call("goods.goodsExchange.GoodsRemarkExchange.insertOrUpdate", insertOrUpdateList);
            // The grid is refreshed right after the call, before any errors are shown.
            this.Q("#goods_exchangelist").DbRefresh();
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "保存失败原因列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList() { { "order_no", "商家编码" }, { "error", "错误原因"} },
                    Rows = rows,
                    Buttons = new CommonUtil.TupleList(){{ "btn_force", "强制保存" }},
                    Click = new Action<Window, string>((self, btn) =>
                    {
                        // The full save list is passed in, and ForceDefaultHandle narrows it to
                        // the rows ticked in the error list.
                        ForceDefaultHandle(self, btn, insertOrUpdateList);
                    })
                });
                // The list is queried again while the error window stays open.
                OnClickSearch();
            }
            else
            {
                Alert("保存成功");
            }
        }

        //强制保存
        private void ForceDefaultHandle(Window self, string btn, List<Dictionary<string, object>> insertOrUpdateList)
        {
            // Ids ticked in the error list are matched against each saved row's rec_id. For
            // example, ticking 5 and 9 when rows 5, 7 and 9 were saved resends only 5 and 9.
            var rec_ids = self.Q("#error_list").SelectedRowsId().Distinct().ToList();
            // Nothing ticked means nothing is forced, and the error dialog stays open.
            if (rec_ids.Count == 0)
            {
                Alert("请选择");
                return;
            }

            var forceInsertOrUpdateList = new List<Dictionary<string, object>>();

            foreach (var param in insertOrUpdateList)
            {
                if (rec_ids.Contains((int)param["rec_id"]))
                {
                    forceInsertOrUpdateList.Add(param);
                }
            }

            // The trailing true is the extra flag that separates the force call from the normal
            // save. A null result counts the same as success.
            IList rows = (IList)DB.Call("goods.goodsExchange.GoodsRemarkExchange.insertOrUpdate", forceInsertOrUpdateList, true);
            if (rows != null && rows.Count > 0)
            {
                // A second error list without buttons replaces the reference held in errorWin.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "强制保存失败原因列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList() { { "order_no", "商家编码" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }
            else
            {
                // On success the main grid is queried again and the first error dialog is closed.
                this.OnClickSearch();
                self.EndDialog();
            }
        }

        #endregion 保存按钮

        #region 查询按钮

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Query parameters are built from the inputs inside the .flat_bar element.
            var qp = this.ToQueryParam(".flat_bar");
            this.Q("#goods_exchangelist").DbPageBind("goods.goodsExchange.GoodsRemarkExchange.query", qp);
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            var qp = this.ToQueryParam(".flat_bar");
            // Imports a column of spec codes of up to 39 characters. The imported values go to the
            // query as an extra argument beside the filter bar parameters.
            ExcelColumnImportParams p = new ExcelColumnImportParams() { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                this.Q("#goods_exchangelist").DbPageBind("goods.goodsExchange.GoodsRemarkExchange.query", qp, p.ColumnData);
            }
        }

        #endregion 查询按钮

        #region 删除按钮

        [Click("#btn_del")]
        private void OnClickGoodsRemarkDel()
        {
            // Rows are selected by id, and unsaved rows report id 0.
            List<int> ids = Q("#goods_exchangelist").SelectedRowsId();
            List<Element> selectedRows = Q("#goods_exchangelist").A(":root>tr:checked");
            if (ids.Count == 0)
            {
                Alert("请选择要删除的货品关系");
                return;
            }

            // If every selected id is 0 (for example [0, 0]), the rows are only removed from the
            // grid, with no confirm and no server call. A mix such as [0, 15] confirms first,
            // sends both ids to delete, then removes both rows.
            List<int> newIds = ids.FindAll(e => e == 0);
            if (ids.Count == newIds.Count)
            {
                selectedRows.ForEach(o => { o.Destroy(); });
                return;
            }

            if (!Confirm("确定删除所选货品关系吗？"))
                return;

            DB.Call("goods.goodsExchange.GoodsRemarkExchange.delete", ids);
            selectedRows.ForEach(o => { o.Destroy(); });
            Alert("删除成功！");
        }

        #endregion

        #endregion
    }
}
