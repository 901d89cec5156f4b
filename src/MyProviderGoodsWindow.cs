/*
 * Lists goods of the provider identified by the string args and lets the user copy, update, bind
 * and unbind them against system goods. The search and the batch item-number search bind
 * #goods_list through the same server query. setSearchIndex then stores the first and last rows'
 * id and created value on the previous and next page buttons as paging cursors. Actions on checked
 * rows call server procedures, show returned failures in an ErrorListWindow kept in errorWin, and
 * reload the bottom tabs for the checked row. OnBindTab fills those tabs with the bound system
 * goods or the provider goods sync log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(View = "fenxiao/fenxiao/goods/provider_spec.html", Title = "分销-供销商商品信息", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS,
        Width = 1500, Height = 700)]
    public class MyProviderGoodsWindow : BaseWindow<string>
    {
        /// <summary>
        /// Bound to the #goods_list table; several methods declare a local list named goodsList
        /// that hides this field inside them.
        /// </summary>
        [Bind("#goods_list")]
        private Element goodsList;
        
        /// <summary>
        /// Latest error list window, so a later successful action can hide it and unloading can
        /// close it; each new error display replaces the reference.
        /// </summary>
        protected ErrorListWindow errorWin = null;
        public MyProviderGoodsWindow()
        {

        }

        protected override void OnLoad()
        {
            OnClickSearch();

            // Applies the picture toggle's initial state so the body attribute matches the button
            // at load.
            OnShowPic(Q("#show_pic"));
        }

        /// <summary>
        /// Does nothing if no error window has been shown yet.
        /// </summary>
        private void HideErrorList()
        {
            if (null != errorWin)
            {
                errorWin.Hide();
            }
        }

        protected override void OnUnload()
        {
            if (null != errorWin)
            {
                // Closes any open error window along with this window.
                errorWin.EndDialog(IDOK);
            }
        }

        /**
         * 查询
         */
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");

            // args, the provider key, is passed along with the toolbar's query parameters.
            goodsList.DbPageBind("fenxiao.goods.InFenxiaoGoods.fxQueryProviderGoodsItem", args, qp, null);


            // Cursors come from the rows now shown, so they are recomputed after every rebind.
            setSearchIndex();
        }

        /// <summary>
        /// 复制货品到系统
        /// </summary>
        [Click("#btn_copy_goods")]
        [Command("#mnu_copy_goods")]
        private void OnCopyGoods()
        {
            List<Dictionary<string, Object>> goodsList = new List<Dictionary<string, object>>();

            // For each checked data row, collects its editable fields except those marked
            // not_update or not_insert, plus its id, goods type and dimensions from row data, each
            // defaulting to 0.
            ForEach((tr) =>
            {
                Dictionary<string, Object> dic = tr.Inputs("[field]:not([not_update]):not([not_insert])");
					dic["item_id"] = tr.LongRecId();
					dic["goods_type"] = tr.GetData("goods_type", 0);
                    dic["length"] = tr.GetData("length", (decimal)0);
                    dic["width"] = tr.GetData("width", (decimal)0);
                    dic["height"] = tr.GetData("height", (decimal)0);
                goodsList.Add(dic);
            }, "#goods_list>tr:not(.header):checked");

            if (goodsList.Count == 0)
            {
                Alert("请选择要复制的货品");
                return;
            }

            if (!Confirm("确定复制所选的货品到系统货品档案？"))
            {
                return;
            }

            // The copy call runs inside a DB.Protect scope that is disposed whether the call
            // returns or throws.
            using (DB.Protect(true, 180000))
            {
                IList errors = (IList)DB.Call("fenxiao.goods.InFenxiaoGoods.fxCopyProviderGoods", goodsList, args);
                // A non-empty result is a list of failed rows; the error window offers a
                // force-bind button whose clicks go to ErrorHandle.
                if (errors.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "失败原因列表",
                        Key = "order_id",
                        Head = new TupleList()
                            {
                                { "order_no", "商家编码" },
                                { "error", "错误原因" },
                            },
                        Rows = errors,
                        Buttons = new TupleList()
                        {
                            {"btn_force_relate","强制绑定货品"}
                        },
                        Click = new Action<Window, String>((self, btn) =>
                        {
                            ErrorHandle(self, btn);
                        })
                    });
                }
                else
                {
                    HideErrorList();
                    Alert("复制成功");
                }
            }

            // Runs whether or not errors came back, so the tabs show the data as it is after the
            // copy.
            RefreshBindTab();
        }

        private void ErrorHandle(Window self, String btnId)
        {
            // self is the error window, so the selection is read from its #error_list, not from
            // this window's list; unknown button ids are ignored.
            switch (btnId)
            {
                case "btn_force_relate":

                    // Distinct drops repeated ids when several error rows share one item.
                    List<long> itemIds = self.Q("#error_list").SelectedLongRowsId().Distinct().ToList();

                    if (itemIds.Count == 0)
                    {
                        self.Alert("请选择货品");
                        return;
                    }

                    if (!Confirm("确定强制绑定？"))
                    {
                        return;
                    }

                    IList list = (IList)DB.Call("fenxiao.goods.InFenxiaoGoods.fxForceRelateProviderGoodsToSelf", itemIds);

                    // Force-bind failures open a new error list without the force button and
                    // replace errorWin; with no failures the current error window is hidden.
                    if (list.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = "失败原因列表",
                            Key = "order_id",
                            Head = new TupleList()
                            {
                                { "order_no", "商家编码" },
                                { "error", "错误原因" },
                            },
                            Rows = list,
                        });
                    }
                    else
                    {
                        errorWin.Hide();
                    }

                    break;
            }
        }

        [ButtonStateChanged("#show_pic")]
        private void OnShowPic(Element e)
        {
            // When the toggle is on the nopic attribute is removed from body; when off it is set
            // with an empty value, so its presence alone carries the state.
            if (e.BoolValue)
            {
                Q("body").RemoveAttr("nopic", true);
            }
            else
            {
                Q("body").SetAttr("nopic", string.Empty, true);
            }
        }

        [ClickTR("#goods_list")]
        [Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            // With no checked row the tabs are left as they are.
            var el = Q("#goods_list > tr:checked");

            if (el == null)
                return;

            this.BindTab("#bottom_tabs", OnBindTab, el.LongRecId());
        }

        /// <summary>
        /// 设置绑定信息
        /// </summary>
        /// <param name="name"></param>
        /// <param name="el"></param>
        /// <param name="itemId"></param>
        private void OnBindTab(String name, Element el, long itemId)
        {
            // name selects the tab being filled; any other tab name is ignored.
            switch (name)
            {
                case "sys_goods":

                    IDictionary<string, Object> data = (IDictionary<string, Object>)DB.Call("fenxiao.goods.InFenxiaoGoods.fxGetSysSpecByItemId", itemId);

                    // With no bound system goods every field is cleared, so values from a
                    // previously selected row don't remain.
                    if (null != data)
                    {
                        el.Q("#sys_goods_detail").Bind(data);
                    }
                    else
                    {
                        el.Q("#sys_goods_detail").ForEach((e) =>
                        {
                            e.SetValue(string.Empty, true);
                        }, "[field]");
                    }

                    break;

                case "provider_goods_log":
                    // 供货商货品同步日志
                    Q("#provider_goods_log_list").DbBind("fenxiao.goods.InProviderGoods.getLog", itemId, 1);
                    break;
            }
        }

        // 刷新绑定信息标签栏
        private void RefreshBindTab()
        {
            Element selectedTr = Q("#goods_list > tr:checked");
            if (selectedTr == null)
            {
                return;
            }
            // Unbinding and binding again reloads the tabs for the checked row after an action
            // changed its data.
            this.UnbindTab("#bottom_tabs");
            this.BindTab("#bottom_tabs", this.OnBindTab, selectedTr.LongRecId());
        }

        /// <summary>
        /// 绑定货品
        /// </summary>
        [Click("#btn_relate_goods")]
        [Command("#mnu_relate_goods")]
        private void OnRelateGoods()
        {
            var goodsList = A("#goods_list>tr:not(.header):checked");

            // Exactly one checked row is required.
            if (goodsList == null || goodsList.Count == 0)
            {
                Alert("请选择货品");
                return;
            }

            if (goodsList.Count > 1)
            {
                Alert("一次只能绑定一个货品");
                return;
            }

            Boolean relateUp = false;
            var itemEl = goodsList[0];
            // A nonzero result means this provider item is already bound; the user must agree to
            // change it, which sets relateUp.
            int hasRelatedSpec = DB.Call("fenxiao.goods.InFenxiaoGoods.fxGetRelateSpecIdByItemId", itemEl.LongRecId()).ToInteger();
            if (hasRelatedSpec != 0)
            {
                if (Confirm("供销商货品目前与系统单品已存在绑定关系，是否变更？"))
                {
                    relateUp = true;
                }
                else
                {
                    return;
                }
            }

            // 弹出单品选择窗口
            var param = new OmsGoodsSpecSelectParams() { SpecNo = itemEl.Field("item_no").StringValue };

            // The picker receives the item number as SpecNo; anything but IDOK cancels the
            // binding.
            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) != IDOK)
            {
                return;
            }

            // Checks the other direction: whether the chosen system spec is already bound to
            // another item of this provider. Confirming either conflict sends relateUp as true.
            String hasRelatedItem = ((String)DB.Call("fenxiao.goods.InFenxiaoGoods.fxGetRelateItemNoBySpecId", args, param.SpecInfo.SpecId));
            if (!String.IsNullOrEmpty(hasRelatedItem))
            {
                if (Confirm("指定的系统单品与该供销商下其他商品(" + hasRelatedItem + ")已建立绑定关系，是否强制变更？"))
                {
                    relateUp = true;
                }
                else
                {
                    return;
                }
            }

            var item = new Dictionary<string, Object>(3);
            item["item_id"] = itemEl.LongRecId();
            item["item_no"] = itemEl.Field("item_no").StringValue;
            item["goods_type"] = itemEl.GetData("goods_type", 0);
            // The provider key from args goes with the item so the server call knows whose goods
            // it is.
            item["provider_nick_no"] = this.args;

            // 绑定货品
            DB.Call("fenxiao.goods.InFenxiaoGoods.fxRelateProviderGoods", item, param.SpecInfo.SpecNO, relateUp);
            Alert("绑定成功！");
            RefreshBindTab();
        }

        /// <summary>
        /// 解除绑定
        /// </summary>
        [Command("#mnu_unrelate_goods")]
        private void OnUnrelateGoods()
        {
            var goodsList = new List<Dictionary<string, Object>>();

            // Each checked row yields its id, item number and the provider key for the batch
            // unbind.
            ForEach((tr) =>
            {
                Dictionary<string, Object> dic = new Dictionary<string, Object>(2);
                dic["item_id"] = tr.LongRecId();
                dic["item_no"] = tr.Field("item_no").StringValue;
                dic["provider_nick_no"] = this.args;
                goodsList.Add(dic);
            }, "#goods_list>tr:not(.header):checked");

            if (goodsList.Count == 0)
            {
                Alert("请选择要解除绑定关系的供应商货品");
                return;
            }

            if (!Confirm("确定解除绑定供应商货品与系统货品的绑定关系？"))
            {
                return;
            }

            // 移除绑定关系
            IList errors = (IList)DB.Call("fenxiao.goods.InFenxiaoGoods.fxBatchUnRelateProviderGoodsByItemId", goodsList);
            // Failures open an error list without a force button; the tabs are reloaded in both
            // cases.
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                 {
                     Title = "失败原因列表",
                     Key = "order_id",
                     Head = new TupleList()
                        {
                            { "order_no", "商家编码" },
                            { "error", "错误原因" },
                        },
                     Rows = errors,
                 });
            }
            else
            {
                Alert("解除绑定成功");
            }

            RefreshBindTab();
        }

        /// <summary>
        /// 更新货品
        /// </summary>
        [Click("#btn_update_goods")]
        private void OnUpdateGoods()
        {
            var goodsList = new List<Dictionary<string, Object>>();

            ForEach((tr) =>
            {
                // Builds the same row data as the copy action.
                Dictionary<string, Object> dic = tr.Inputs("[field]:not([not_update]):not([not_insert])");
					dic["item_id"] = tr.LongRecId();
					dic["goods_type"] = tr.GetData("goods_type", 0);
                    dic["length"] = tr.GetData("length", (decimal)0);
                    dic["width"] = tr.GetData("width", (decimal)0);
                    dic["height"] = tr.GetData("height", (decimal)0);
                goodsList.Add(dic);
            }, "#goods_list>tr:not(.header):checked");

            if (goodsList.Count == 0)
            {
                Alert("请选择要更新的货品");
                return;
            }

            if (!Confirm("确定更新所选的货品到系统货品档案？(会将供销商货品信息更新到绑定的系统单品中)"))
            {
                return;
            }

            // Unlike the copy, the update is not wrapped in DB.Protect and its error window has no
            // force-bind button.
            IList errors = (IList)DB.Call("fenxiao.goods.InFenxiaoGoods.fxUpdateProviderGoods", goodsList, args);
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "失败原因列表",
                    Key = "order_id",
                    Head = new TupleList()
                        {
                            { "order_no", "商家编码" },
                            { "error", "错误原因" },
                        },
                    Rows = errors,
                });
            }
            else
            {
                HideErrorList();
                Alert("更新成功");
            }

            RefreshBindTab();
        }

        /// <summary>
        /// 批量查询
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            // The limits of 200 rows and 39 characters per value are passed to the import window.
            var param = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxRowCount = 200,
                MaxCharCount = 39
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                var qp = this.ToQueryParam(".flat_bar", "[qp]");
                // The imported numbers are added under item_no_list, so they combine with the
                // other toolbar criteria.
                qp.Add("item_no_list", param.ColumnData);

                goodsList.DbPageBind("fenxiao.goods.InFenxiaoGoods.fxQueryProviderGoodsItem", args, qp, null);
                setSearchIndex();
            }
        }

        /// <summary>
        /// 鼠标移动至组合装类型显示装中单品情况
        /// </summary>
        /// <param name="e"></param>
        [MouseMove("#goods_list > tr[data-goods_type=2] td[field=goods_type]")]
        private void OnShowSuiteSpec(Element e)
        {
            // The first child of #combine_detail is kept and appended again after clearing, so the
            // popup keeps its first row while rows from the previous hover are removed.
            var tr = e.Parent;
            var detail = Q("#combine_detail").Child(0);
            Q("#combine_detail").Clear(true);
            detail.AppendTo(Q("#combine_detail"), true);

            int goodsType = tr.GetData("goods_type", 0);
            // The hover selector already limits rows to goods type 2; this repeats the check using
            // the row's data.
            if (goodsType != 2)
            {
                return;
            }

            String specJson = tr.GetData("spec_json", String.Empty);
            if (specJson == null || specJson.Length == 0)
            {
                return;
            }

            // spec_json must be a JSON array of objects; a missing or null item_no or goods_num
            // shows as empty text.
            IList<Object> combinList = (IList<Object>)fastJSON.JSON.Parse(specJson);
            foreach (IDictionary<string, Object> specInfo in combinList)
            {
                var detailTr = Q("#combine_detail_temp > tr").Clone();
                detailTr.AppendTo(Q("#combine_detail"), true);

                String specNo = String.Empty;
                String goodsNum = String.Empty;
                if (specInfo.ContainsKey("item_no") && specInfo["item_no"] != null)
                {
                    specNo = specInfo["item_no"].ToString();
                }

                if (specInfo.ContainsKey("goods_num") && specInfo["goods_num"] != null)
                {
                    goodsNum = specInfo["goods_num"].ToString();
                }

                detailTr.Field("item_no").SetValue(specNo, true);
                detailTr.Field("goods_num").SetValue(goodsNum, true);
            }

            // Height is 30 px per component, capped at 350: 4 components give 120, so the list is
            // 150 px and the popup 155 px; 20 components hit the cap, giving 380 and 385.
            int combineDetailTrHeight = 0;  // 详细条数对应的高度
            int combineCount = combinList.Count;
            if (combineCount > 0)
            {
                combineDetailTrHeight = 30 * combineCount;
            }

            int trMaxHeight = 350;
            combineDetailTrHeight = combineDetailTrHeight > trMaxHeight ? trMaxHeight : combineDetailTrHeight;
            Q("#combine_detail").SetStyleAttr("height", 30 + combineDetailTrHeight + "px", true);
            Q("#combine_popup").SetStyleAttr("height", (35 + combineDetailTrHeight) + "px", true);
        }


        /// <summary>
        /// 货品匹配导入
        /// </summary>
        /// <param name="btn"></param>
        [Click("[import_code='fenxiao_goods_match'] button")]
        private void OnImportOfflineFx(Element btn)
        {
            var ret = Q("[import_code='fenxiao_goods_match']").importQuery("fenxiao.goods.InFenxiaoGoods.fxImportGoodsMatch", args);

            // A null or empty result counts as full success and reruns the search.
            if (ret == null || ret.Count == 0)
            {
                Alert("导入成功");
                OnClickSearch();
            }
            else
            {
                List<Row> errorList = new List<Row>();
                foreach (Row row in ret)
                {
                    // Only rows with a non-empty msg count as failures; if every returned row has
                    // an empty msg, nothing is shown and the list is not searched again.
                    if (!row["msg"].ToString().Equals(String.Empty))
                    {
                        errorList.Add(row);
                    }
                }
                if (errorList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "货品匹配导入失败列表",
                        Head = new TupleList()
                        { 
                            {"spec_no","分销系统货品-商家编码"},
                            {"item_no","供销商货品-商家编码"},
                            {"msg","错误原因"},
                        },
                        Rows = errorList
                    });
                }
            }
        }

        /// <summary>
        /// 下一页
        /// </summary>
        [Click("#btn_next_page")]
        private void OnClickNextPage(Element e)
        {
            // Passes the cursor that setSearchIndex stored on the button to the list's next_page
            // call, then recomputes both cursors for the new page.
            this.Q("#goods_list").Xcall("next_page", e.GetData("search_after", String.Empty));
            setSearchIndex();
        }

        /// <summary>
        /// 上一页
        /// </summary>
        [Click("#btn_prev_page")]
        private void OnClickPrevPage(Element e)
        {
            this.Q("#goods_list").Xcall("prev_page", e.GetData("search_previous", String.Empty));
            setSearchIndex();
        }

        private void setSearchIndex()
        {
            // Each cursor is the row id and its created value joined by a comma: a last row with
            // id 42 and created value X gives "42,X". With no rows, the buttons keep their
            // previous cursors.
            String search_previous = String.Empty;
            String search_after = String.Empty;

            // ":root > tr" takes only the table's own rows, and the header row is excluded.
            var tr_list = this.Q("#goods_list").FindAll(":root > tr:not(.header)");

            if (tr_list == null || tr_list.Count == 0)
            {
                return;
            }

            Element start_el = tr_list[0];
            Element end_el = tr_list[tr_list.Count - 1];

            search_previous = start_el.RecId() + "," + start_el.GetData("created", String.Empty);
            search_after = end_el.RecId() + "," + end_el.GetData("created", String.Empty);

            this.Q("#btn_prev_page").SetData("search_previous", search_previous, true);
            this.Q("#btn_next_page").SetData("search_after", search_after, true);
        }

    }
}
