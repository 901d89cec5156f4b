/*
 * Edits one reseller goods restriction rule, whose id comes in as the integer argument; 0 means a
 * new rule. On load, an existing rule fills the info block and checks its resellers in the list.
 * Its goods rows are rendered in a timer callback, and the placeholder is removed after that. Rows
 * carry their state in attributes: changed marks rows added in this session, deleted marks saved
 * rows that were removed, and unsearch marks rows outside an imported code list. Saving reads
 * these marks to send additions and deletions, then closes the dialog with 1.
 */
using CommonUtil;
using Htmlayout;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/provider/goods/goods_restrict_rule_edit.html",
        Title = "编辑分销商品限定策略",
        Style = Style.WS_DLGFRAME,//1375731712
        Width = 950,
        Height = 700
    )]
    public class FenxiaoGoodsRuleEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// Error list opened by OnImportData, kept so that OnUnload can close it together with this
        /// editor.
        /// </summary>
        private ErrorListWindow errorWin;
        //定义最大选中数量
        private int maxSize = 2000;

        /// <summary>
        /// True while a spec-code filter from OnClickSearchBySpecNo is applied; OnBtnSearchByItemNo
        /// copies it into the search attribute of the filter button.
        /// </summary>
        private bool isSearch = false;
        protected override void OnLoad()
        {
            if (args!=0)
            {
                // The result is used as a dictionary holding the rule fields plus the fenxiao_list
                // and goods_list collections read below.
                var rule = DB.Call("fenxiao.goods.InProviderGoods.getRestrictGoodsRule", args) as IDictionary<string, object>;
                Q("#rule_info").Bind(rule, "rule_id").SetAttr("rec_id", args);
                // The reseller list is filled first, so that the rule's resellers are found in it.
                Q("#fenxiao_list").DbBindSelect("fenxiao.account.FenxiaoRelation.allFenxiaoList");
                var fenxiaoLst = rule["fenxiao_list"];
                List<string> nameLst = new List<string>();
                // Each reseller of the rule whose option is found in the list is checked and its
                // nick name collected. Resellers with no matching option are skipped and left out
                // of the caption.
                foreach (IDictionary<string, object> o in (IList<object>)fenxiaoLst)
                {
                    var nickNo = o["nick_no"];
                    var optEl = Q($"#fenxiao_list > popup > widget > option[data-fenxiao_nick_no=\"{nickNo}\"]");
                    if (optEl != null)
                    {
                        optEl.SetState(ElementState.STATE_CHECKED, 0);
                        nameLst.Add((string)o["nick_name"]);
                    }
                }
                // The caption joins the matched names with commas, e.g. resellers A and B give
                // "A,B"; when none matched it shows 无.
                Q("#fenxiao_list>caption").SetText(nameLst.Count == 0 ? "无" : string.Join(",", nameLst));
                // Goods are rendered in a 1 ms timer callback that runs after OnLoad returns, and
                // the placeholder is removed only once the rows are in place.
                Window.SetTimeout(() =>
                {
                    var goodObjLst = (IList<object>)rule["goods_list"];
                    renderGoodsList(goodObjLst);
                    Q("#render_placeholder").Destroy();
                }, 1);
            }
            else
            {
                // A new rule has no goods to render, so the placeholder is removed at once.
                Q("#render_placeholder").Destroy();
            }
        }

        protected override void OnUnload()
        {
            // Closes the import error list if one was opened, so it does not stay open after this
            // dialog ends.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>渲染规则货品明细
        /// @param goodsObjLst
        /// </summary>
        private void renderGoodsList(IList<object> goodsObjLst)
        {
            // An empty list returns early and leaves #goods_list as it is.
            if (goodsObjLst.Count == 0)
            {
                return;
            }
            var sb = new System.Text.StringBuilder();
            int i = 1;
            foreach (IDictionary<string, object> goodsObj in goodsObjLst)
            {
                // Rows are numbered from 1 in the first cell, and item_id goes into both
                // data-item_id and rec_id. These rows get no changed attribute, so btnSave treats
                // them as saved rows rather than additions.
                sb.Append("<tr data-item_id=\"").Append(goodsObj["item_id"]).Append("\" rec_id=\"").Append(goodsObj["item_id"]).Append("\"><td first=\"\">").Append(i++).Append("</td>")
                    .Append("<td>").Append(goodsObj["item_no"]).Append("</td>")
                    .Append("<td>").Append(goodsObj["goods_no"]).Append("</td>")
                    .Append("<td>").Append(goodsObj["goods_name"]).Append("</td>")
                    .Append("<td>").Append(goodsObj["spec_name"]).Append("</td>")
                    .Append("<td>").Append(goodsObj["spec_code"]).Append("</td>")
                    .Append("<td>").Append(goodsObj["goods_type"]).Append("</td>")
                    .Append("</td></tr>");
            }
            // All rows replace the list content in a single SetHtml call.
            Q("#goods_list").SetHtml(sb.ToString());
        }

        /// <summary>
        /// Validates, then collects the checked resellers, the editable fields and the ids of
        /// changed rows, and creates or updates the rule. On success it alerts and closes with 1;
        /// on a DbException it shows the error and keeps the dialog open.
        /// </summary>
        [Click("#btn_save")]
        private void btnSave()
        {
            if (!Validate())
            {
                return;
            }

            var infoEl = Q("#rule_info");
            var recId = infoEl.RecId();
            var fenxiaoList = new List<Dictionary<string, string>>();
            ForEach(element =>
            {
                string nickNo = element.GetData("fenxiao_nick_no", string.Empty);
                string nickName = element.GetData("fenxiao_nick_name", string.Empty);
                fenxiaoList.Add(new Dictionary<string, string>
                {
                    { "nick_no", nickNo },
                    { "nick_name", nickName }
                });
            }, "#fenxiao_list > popup > widget > option:checked");
            // Fields marked not_update or not_insert are left out of the saved info.
            var baseInfo = infoEl.Inputs("[field]:not([not_update]):not([not_insert])");
            var addSpecIds = new List<object>();
            // Rows carrying changed were added in this session, so their RecId values are sent as
            // additions.
            ForEach(element =>
            {
                addSpecIds.Add(element.RecId());
            }, "#goods_list>tr[changed]");
            try
            {
                // A zero RecId on #rule_info means the rule is new, so it is created rather than
                // updated.
                if (recId == 0)
                {
                    recId = (int)DB.Call("fenxiao.goods.InProviderGoods.createRestrictGoodsRule", baseInfo, fenxiaoList, addSpecIds);
                }
                else
                {
                    // Deletions only apply on update: saved rows removed in this session stay in
                    // the table with deleted set, and their ids are sent here.
                    var delSpecIds = new List<object>();
                    ForEach(element =>
                    {
                        delSpecIds.Add(element.RecId());
                    }, "#goods_list>tr[deleted]");

                    // When something is being deleted, at least one row that is neither header nor
                    // deleted must remain; otherwise the save stops with an alert and no database
                    // call is made.
                    if (delSpecIds.Count > 0)
                    {
                        var tr = Q("#goods_list>tr:not(.header):not([deleted])");
                        if (tr == null)
                        {
                            Alert("货品列表不能为空", false);
                            return;
                        }
                    }

                    DB.Call("fenxiao.goods.InProviderGoods.updateRestrictGoodsRule", recId, baseInfo, fenxiaoList, addSpecIds, delSpecIds);
                }

                Alert("保存成功！", false);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }

            EndDialog(1);
        }

        /// <summary>
        /// Opens the spec picker with multiple selection and adds each pick until maxSize rows are
        /// reached. rowCount grows only for items not yet in the table. E.g. with 1999 rows and
        /// picks [present, new, new]: the present item is re-added, the first new one brings the
        /// count to 2000, and the loop stops before the third.
        /// </summary>
        [Click("#btn_add")]
        [MouseClick("#btn_add_spec")]
        private void OnNewGoodsSpec(Element e)
        {
            var contentEl = Q("#goods_list");
            int rowCount = contentEl.RowCount();
            var param = new ProviderGoodsSpecSelectParams() { Multiple = true };
            if (DoModal<ProviderGoodsSpecSelectWindow, ProviderGoodsSpecSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.Details.Count; i++)
                {
                    if (rowCount >= maxSize)
                    {
                        break;
                    }
                    var param_obj = param.Details[i];
                    var item_id = param_obj["item_id"];
                    var tr = contentEl.Q($"tr[data-item_id={item_id}]");
                    if (tr == null)
                    {
                        rowCount++;
                    }
                    AddGoods(contentEl, param.Details[i], false);
                }
                // Clears the unsearch marks and isSearch after the additions.
                OnClickBtnRefresh();
            }
        }

        /// <summary>
        /// Works like OnNewGoodsSpec, with the same maxSize cap, but opens the picker with
        /// SelectSuite set.
        /// </summary>
        [MouseClick("#btn_add_suite")]
        private void OnNewGoodsSuite(Element e)
        {
            var contentEl = Q("#goods_list");
            int rowCount = contentEl.RowCount();
            var param = new ProviderGoodsSpecSelectParams() { Multiple = true, SelectSuite = true };
            if (DoModal<ProviderGoodsSpecSelectWindow, ProviderGoodsSpecSelectParams>(null, param) == IDOK)
            {
                for (int i = 0; i < param.Details.Count; i++)
                {
                    if (rowCount >= maxSize)
                    {
                        break;
                    }
                    var param_obj = param.Details[i];
                    var item_id = param_obj["item_id"];
                    var tr = contentEl.Q($"tr[data-item_id={item_id}]");
                    if (tr == null)
                    {
                        rowCount++;
                    }
                    AddGoods(contentEl, param_obj, false);
                }
                OnClickBtnRefresh();
            }
        }

        private void AddGoods(Element el, Dictionary<string, object> detail, bool isSuite)
        {
            var itemId = detail["item_id"];
            // A row that exists loses deleted and keeps changed. A row added in this session is
            // still sent as an addition.
            var oldTr = el.Q($"tr[data-item_id={itemId}]");
            if (oldTr != null)
            {
                oldTr.RemoveAttr("deleted");
                return;
            }
            // A new row is a clone of the template row, bound to the detail and marked changed.
            // Its data item_id lets later data-item_id lookups find it.
            var tpl = Q("#goods_template > tr");
            var tr = tpl.Clone().AppendTo(el);
            tr.Bind(detail, "item_id").SetAttr("changed", string.Empty).SetData("item_id", itemId);
        }

        [Click("#btn_delete")]
        private void OnDelGoods(Element e)
        {
            var allEl = Q("#goods_list");
            var trEl = allEl.Q("tr:checked");//选中的子项
            // With no checked row the user gets an alert and nothing changes.
            if (trEl == null)
            {
                Alert("请选择要删除的单品!", false);
                return;
            }

            var deletingList = new List<Element>();
            allEl.ForEach(element =>
            {
                // Saved rows (nonzero RecId, no changed mark) are only marked deleted and
                // unchecked, so btnSave can send their ids. Rows added in this session, or rows
                // with no id, are destroyed outright.
                if (element.RecId() != 0 && !element.AttrExists("changed"))
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            // The rows are destroyed only after the walk over the checked rows has finished.
            deletingList.ForEach(el => el.Destroy(true, true));
        }

        /// <summary>
        /// Imports goods through importQuery. Rows with an empty error_message are added to the
        /// table; the others are gathered into an error list.
        /// </summary>
        [Click("[import_code=gift_rule_goods] button")]
        private void OnImportData(Element btn)
        {
            var data = Q("[import_code=gift_rule_goods]").importQuery("fenxiao.goods.InProviderGoods.importFxSpecialPriceRuleGoods", 103);
            // A null import result ends the handler with nothing changed.
            if (data == null)
            {
                return;
            }
            var notice = "导入完成";

            var rows = new List<Row>();
            var badRows = new List<Dictionary<string, object>>();
            foreach (Row row in data)
            {
                var err = row["error_message"].ToString();
                if (string.IsNullOrEmpty(err))
                {
                    rows.Add(row);
                }
                else
                {
                    var badRow = new Dictionary<string, object>();
                    // Failed rows keep the item id, item number and error text; only item_no and
                    // error are shown in the error list.
                    badRow.Add("item_id", row.GetValue("item_id", 0).ToInteger());
                    badRow.Add("item_no", row.GetValue("item_no", string.Empty).ToString());
                    badRow.Add("error", err);

                    badRows.Add(badRow);
                }
            }

            // The same maxSize cap applies here, and rowCount grows only when a new row is
            // appended.
            int rowCount = Q("#goods_list").RowCount();
            foreach (var goodsRow in rows)
            {
                if (rowCount >= maxSize)
                {
                    break;
                }

                int itemId = goodsRow["item_id"].ToInteger();
                string itemNo = goodsRow["item_no"].ToString();
                string specName = goodsRow["spec_name"].ToString();
                string specCode = goodsRow["spec_code"].ToString();
                string goodsNo = goodsRow["goods_no"].ToString();
                string goodsName = goodsRow["goods_name"].ToString();
                string goodsType = goodsRow["goods_type"].ToString();

                // Only rows not marked deleted count as present. An imported item whose row is
                // marked deleted therefore gets a second, new row marked changed.
                var tr = Q($"#goods_list > tr:not([deleted])[data-item_id={itemId}]");
                if (tr == null)
                {
                    var newTr = Q("#goods_template > tr").Clone();
                    newTr.AppendTo(Q("#goods_list"));
                    // Besides Bind, each shown field is also set explicitly from the imported row.
                    newTr.Bind(goodsRow, "item_id").SetAttr("changed", string.Empty).SetData("item_id", itemId);
                    newTr.Field("item_no").SetValue(itemNo);
                    newTr.Field("spec_name").SetValue(specName);
                    newTr.Field("spec_code").SetValue(specCode);
                    newTr.Field("goods_no").SetValue(goodsNo);
                    newTr.Field("goods_name").SetValue(goodsName);
                    newTr.Field("goods_type").SetValue(goodsType);
                    rowCount++;
                }
            }

            OnClickBtnRefresh();

            // Failures open a list window kept in errorWin; the completion alert shows only when
            // no row failed.
            if (badRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "导入失败货品",
                    Head = new TupleList
                    {
                        { "item_no", "商家编码" },
                        { "error", "错误原因"}
                    },
                    RowTemplate = "#item_temp",
                    Rows = badRows
                });
            }
            else
            {
                Alert(notice, false);
            }
        }

        /// <summary>
        /// Asks for up to 500 item codes and marks with unsearch every row that is not deleted and
        /// whose Child(1) cell value is not in the list; earlier marks are cleared first. Matching
        /// is exact string comparison. Cancelling leaves the marks and isSearch as they were.
        /// </summary>
        [Click("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            var param = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 50,
                MaxRowCount = 500,
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                A("#goods_list>tr:not(.header):not([deleted])").ForEach(r =>
                {
                    if (r.AttrExists("unsearch"))
                    {
                        r.RemoveAttr("unsearch");
                    }
                });
                string[] itms = param.ColumnData;
                IList spedNoList = new List<string>();
                itms.ForEach(n =>
                {
                    spedNoList.Add(n);
                });
                var goodslist = A("#goods_list>tr:not(.header):not([deleted])");
                goodslist.ForEach(r =>
                {
                    var spec_no = r.Child(1).StringValue;
                    if (!spedNoList.Contains(spec_no))
                    {
                        r.SetAttr("unsearch", string.Empty);
                    }
                });
                isSearch = true;
            }

            // Runs on both outcomes, so the button attribute always matches isSearch.
            OnBtnSearchByItemNo();

        }

        /// <summary>
        /// Removes every unsearch mark and clears isSearch; the add and import handlers call this
        /// too.
        /// </summary>
        [Click("#btn_refresh")]
        private void OnClickBtnRefresh()
        {
            var goodslist = A("#goods_list>tr:not(.header):not([deleted])");
            goodslist.ForEach(r =>
            {
                if (r.AttrExists("unsearch"))
                {
                    r.RemoveAttr("unsearch");
                }
            });

            isSearch = false;

            OnBtnSearchByItemNo();
        }

        private void OnBtnSearchByItemNo()
        {
            // Copies isSearch into the presence of the search attribute on the filter button.
            if (isSearch)
            {
                Q("#btn_search_by_spec_no").SetAttr("search", string.Empty);

            }
            else
            {
                Q("#btn_search_by_spec_no").RemoveAttr("search");
            }
        }
    }
}
