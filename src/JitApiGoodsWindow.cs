/*
 * Drives a list of JIT platform goods. Searches page the #api_goods_list table from
 * sales.jit.JitApiGoods.query. Clicking a row or expanding a bottom tab loads that row's details
 * into the named tab. Most menu and button handlers read the checked row ids, call a sales.jit or
 * goods routine (match, cancel match, auto match, stock sync, sync rule change) and then call
 * RefreshSelected, which rebinds just those rows and reloads the tabs so the details follow the
 * new match state. Long calls run inside DB.Protect scopes, and GetGoodsStock keeps its error
 * window in errorWin so OnUnload can close it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "jit平台货品", Width = 1024, Height = 768, View = "sales/jit/api_goods.html", Style = Style.WS_OVERLAPPED)]
    class JitApiGoodsWindow : BaseWindow<object>
    {
        /// <summary>
        /// Error list opened by GetGoodsStock, kept so OnUnload can end it together with this
        /// window.
        /// </summary>
        private ErrorListWindow errorWin;

        //手动单品匹配
        private int GOODS_SPEC = 1;
        /// <summary>
        /// Match kind codes passed as the last argument of sales.jit.JitPo.manualGoodsMatch:
        /// GOODS_SPEC (1) goes with a spec id and GOODS_SUIT (2) with a suite id.
        /// </summary>
        private int GOODS_SUIT = 2;
        private static Action<Element> gly;

        /// <summary>
        /// Ends the error list dialog with IDOK only when one was opened.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            { errorWin.EndDialog(IDOK); }
        }

        protected override void OnLoad()
        {
            // Registers each element selector with the routine used to fill it, then runs the
            // initial search so the list is filled on open.
            this.BindAttach(new Dictionary<string, string>(){
                { "#syn_record","sales.jit.JitApiGoods.getSyncLog"},
                { "#change_log","sales.jit.JitApiGoods.apiGoodsLog"},
                { "#api_goods_log_list" , "sales.jit.JitApiGoods.apiGoodsLog"},
                { "#syn_stock_detail_list" , "wms.StockSpec.queryStockBySpecId"},
            });
            BtnSearch();
        }

        [Click("#btn_search")]
        void BtnSearch()
        {
            // Collects every [qp] input inside the .flat_bar search bar as query parameters. The
            // two null arguments below mean no column data and no id filter, unlike
            // OnClickSearchBySpecNo and ShowSelectedGoods.
            var qs = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#api_goods_list").DbPageBind("sales.jit.JitApiGoods.query", qs, null, null);
        }

        [Click("#add_cooperation")]
        void ClickAddCooperation()
        {
            // Opens the cooperation detail window with 0 as its argument; the goods list is not
            // refreshed afterwards.
            this.DoModal<JitCooperationDetailWindow, int>(null, 0);
        }

        [Click("#btn_download")]
        private void DownloadGoods()
        {
            // Hands this window's own args straight to the download window.
            this.DoModal<JitGoodsDownloadWindow, object>(null, args);
        }

        //=============================jit同步日志=======================================

        [Expanded("#bottom_tabs")]
        [ClickTR("#api_goods_list")]
        void OnTabChanged()
        {
            // Runs on both a row click and a tab expand, and binds nothing when no row is checked.
            // Each GetData falls back to 0 when the row lacks that attribute, and BindTab passes
            // the record id, match status, spec id and match type on to OnBindTab.
            var item = Q("#api_goods_list > tr:checked");
            if (item == null) { return; }
            this.BindTab("#bottom_tabs", OnBindTab, item.RecId(),
                item.GetData("match_status",0),
                item.GetData("spec_id",0),
                item.GetData("match_type",0)
                );
        }
        /// <summary>
        /// Fills the bottom tab whose name is given, for one platform goods record. specId holds a
        /// spec id when matchType is SINGLE and a suite id otherwise, both in the system goods tab
        /// and in the stock tab.
        /// </summary>
        void OnBindTab(String name, Element el, long recId,int matchStatus,int specId,int matchType)
        {
            switch (name)
            {
                case "sys_goods":
                    // Unmatched goods have no system goods to show, so every [field] in the detail
                    // is blanked instead of still showing the previously selected row.
                    if (matchStatus != (int)API_GOODS_MATCH.MATCH_SUCCESS)
                    {
                        Q("#sys_goods_detail").ForEach(e => e.SetValue(string.Empty), "[field]");
                    }
                    else {
                        var sys_goods_detail = Q("#sys_goods_detail");
                        // A SINGLE match loads from goods.GoodsSpec.get. Any other match type is
                        // read as a suite and loads from goods.Suite.apiMatchGet, and is_suite
                        // shows 否 for SINGLE and 是 otherwise.
                        sys_goods_detail.DbBind(matchType == (int)API_GOODS_MATCH_TYPE.SINGLE ? "goods.GoodsSpec.get" : "goods.Suite.apiMatchGet", specId);
                        sys_goods_detail.Field("is_suite").SetValue(matchType == (int)API_GOODS_MATCH_TYPE.SINGLE ? "否" : "是");
                    }
                    break;
                case "syn_rule":
                    Q("#syn_rule_detail").DbBind("sales.jit.JitApiGoods.get", recId);
                    break;
                case "syn_record":
                    var synRecQps = new Dictionary<string, object>();
                    synRecQps.Add("rec_id", recId);
                    Q("#syn_record").DbPageBind("sales.jit.JitApiGoods.getSyncLog", synRecQps);
                    break;
                case "syn_change_log":
                    // The change log tab and the platform goods log tab call the same routine and
                    // differ only in its first argument: 5 here and 6 below.
                    Q("#change_log").DbBind("sales.jit.JitApiGoods.apiGoodsLog", 5, recId);
                    break;
                case "syn_api_goods_log":
                    Q("#api_goods_log_list").DbBind("sales.jit.JitApiGoods.apiGoodsLog", 6, recId);
                    break;
                case "syn_stock_detail":
                    var qps = new Dictionary<string, object>();
                    // The stock query takes spec_id for a single match and suite_id otherwise, and
                    // only one of the two keys is set.
                    if (matchType == (int)API_GOODS_MATCH_TYPE.SINGLE)
                    {
                        qps["spec_id"] = specId;
                    }
                    else {
                        qps["suite_id"] = specId;
                    }
                    Q("#syn_stock_detail_list").DbBind("wms.StockSpec.queryStockBySpecId", qps);
                    break;
                default:
                    break;
            }
        }

        [MouseClick("#btn_match_spec")]
        [Command("#mnu_match_spec")]
        void OnClickManMatchSpec()
        {
            // An empty selection stops before the spec picker opens.
            var values = Q("#api_goods_list").SelectedLongRowsId();
            if (values.Count == 0)
            {
                Alert("请选择货品！");
                return;
            }
            var param = new GoodsSpecSelectParams();
            // The match is written only when the spec picker ends with IDOK, and every selected
            // goods gets the same spec. The rows are then rebound so the list and tabs show the
            // new match.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                DB.Call("sales.jit.JitPo.manualGoodsMatch", values, param.SpecInfo.SpecId, GOODS_SPEC);
                Alert("关联成功！");
                RefreshSelected(values);
            }
        }

        [MouseClick("#btn_match_suit")]
        [Command("#mnu_match_suit")]
        void OnClickManMatchSuit()
        {
            // Same flow as OnClickManMatchSpec, except that the picker returns a suite and
            // GOODS_SUIT marks the id as a suite id.
            var values = Q("#api_goods_list").SelectedLongRowsId();
            if (values.Count == 0)
            {
                Alert("请选择货品！");
                return;
            }
            var param = new GoodsSuiteSelectParams();
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                DB.Call("sales.jit.JitPo.manualGoodsMatch", values, param.SuiteInfo.SuiteId, GOODS_SUIT);
                Alert("关联成功！");
                RefreshSelected(values);
            }
        }
        /// <summary>
        /// 刷新平台货品并重新绑定详情
        /// </summary>
        /// <param name="ids"></param>
        protected void RefreshSelected(List<long> ids)
        {
            var nameIds = this.Fields(false, "warehouse_id");
            // Re-reads only the given rows through batchQuery, keyed by rec_id, and passes along
            // the field names from Fields(false, "warehouse_id").
            this.RebindSelected("#api_goods_list", "sales.jit.JitApiGoods.batchQuery", "rec_id", ids, "sales.jit.JitApiGoods.query", false, nameIds);
            var curItem = Q("#api_goods_list > tr:checked");
            // If no row is checked after the rebind, the tabs keep their current content.
            if (curItem == null) { return; }
            // The tabs are unbound first so that BindTab reloads them with the refreshed row's
            // match status, spec id and match type, instead of keeping content bound for the old
            // values.
            this.UnbindTab("#bottom_tabs");
            this.BindTab("#bottom_tabs", OnBindTab, curItem.RecId(), 
                curItem.GetData("match_status",0), 
                curItem.GetData("spec_id",0), 
                curItem.GetData("match_type",0)
            );
        }

        [Click("#btn_sync_template")]
        void OnStockSyncTemplate(Element btn)
        {
            // Opens the template window for the TRANSFER sync type and refreshes the template list
            // whatever the dialog returns.
            this.DoModal<StockSyncTemplateWindow, int>(null, (int)STOCK_SYN_TYPE.TRANSFER);
            Q("[name='stock_template_list']").DbRefresh();
        }

        #region 手工同步库存
        [Click("#btn_sync_manual")]
        void OnBtnManualStock()
        {
            var goodsIds = Q("#api_goods_list").SelectedLongRowsId();
            // More than 500 ids are refused before any row is inspected. An empty selection is not
            // refused here, so the editor opens with an empty list.
            if (goodsIds.Count > 500)
            {
                Alert("选择的数量不能超过500");
                return;
            }
            // Looks at every checked data row, skipping the header. A single row whose match_type
            // is NORMAL shows the unmatched alert and aborts the whole batch.
            var rows = A("#api_goods_list > tr:checked:not(.header)");
            foreach (var r in rows)
            {
                var matchType = r.GetData("match_type", 0).ToInteger();
                if (matchType == (int)API_GOODS_MATCH_TYPE.NORMAL)
                {
                    Alert("存在未匹配的系统货品");
                    return;
                }
            }
            if (DoModal<JitSynManualEditWindow, List<long>>(null, goodsIds) == IDOK)
            {
                return;
            }
        }
        #endregion

        [Click("#btn_save")]
        void OnSave()
        {
            // A failed Validate stops the save. The radio's boolean chooses between two paths:
            // restoring the default rule through restoreSynRule, or saving a custom rule built
            // from the form. Both paths end the dialog with IDOK.
            if (Validate() == false) { return; }
            var isDefault = Q("widget[type=radio]").BoolValue;
            if (isDefault)
            {
                DB.Exec("goods.ApiGoods.restoreSynRule", args);
            }
            else
            {
                var warehouses = Q("[field=stock_syn_warehouses]").Value;
                if (warehouses == null)
                {
                    Alert("请选择仓库");
                    return;
                }
                var min = Q("[field=stock_syn_min]").DecimalValue;
                var max = Q("[field=stock_syn_max]").DecimalValue;
                // For decimal, CompareTo gives -1 only when min < max, so this branch refuses min
                // >= max unless max is 0. For example, min 10 with max 10 is refused, min 10 with
                // max 0 passes, and min 5 with max 10 passes.
                if (min.CompareTo(max) > -1 && !max.Equals(new decimal(0)))
                {
                    Alert("最大库存不能小于或等于最小库存");
                    return;
                }
                // Each widget with stock n sets bit n-1. Ordinary widgets set their bit when
                // checked, while the widget whose n equals API_SYN_STOCK.TOTAL_STOCK sets it when
                // unchecked. Example with the total widget checked: ordinary widgets 1 and 3
                // checked give 1 + 4 = 5. Each n should appear once, because += equals a bitwise
                // OR only when no bit is added twice.
                int stockMask = 0;
                ForEach(element =>
                {
                    int n = element.AttrInt("stock", 0);
                    if (n != (int)API_SYN_STOCK.TOTAL_STOCK)
                    {
                        if (element.BoolValue == true)
                        {
                            stockMask += 1 << (n - 1);
                        }
                    }
                    else if (!element.BoolValue)
                    {
                        stockMask += 1 << (n - 1);
                    }
                }, "#condition>div>widget[stock]");
                Q("[field=stock_syn_mask]").SetValue(stockMask);
                // The rule number is blanked on the form and also removed from the dictionary
                // below, so the update does not carry it.
                Q("[field=stock_syn_rule_no]").SetValue(string.Empty);

                // Takes [field] inputs in #rule_info, skipping those marked not_update or
                // not_insert. The warehouse entry is then replaced with the control's StringValue,
                // whereas the null check above used Value.
                Dictionary<string, object> synRuleInfo = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
                synRuleInfo["stock_syn_warehouses"] = Q("[field=stock_syn_warehouses]").StringValue;
                synRuleInfo.Remove("stock_syn_rule_no");
                DB.Call("goods.ApiGoods.updateSynRule", args, synRuleInfo);
            }
            Alert("设置成功！");
            EndDialog(IDOK);
        }

        [Command("#mnu_ref_stock_template li")]
        void OnQuoteStockSynTemplate(Element e, BehaviorArguments evt)
        {
            // The clicked menu item's value attribute is the template number to apply, and it is 0
            // when the attribute is missing.
            int n = evt.Target.AttrInt("value", 0);
            var goodsIds = Q("#api_goods_list").SelectedLongRowsId();
            if (goodsIds.Count == 0)
            {
                Alert("请选择平台货品");
                return;
            }
            if (!Confirm("是否让选中的货品使用该同步策略?")) { return; }
            DB.Call("sales.jit.JitApiGoods.updateSynRuleByRefTemplate", goodsIds, n, true);
            RefreshSelected(goodsIds);
        }

        [Command("#bat_set_syn_spec")]
        [DblClickTR("#api_goods_list > tr")]
        void OnSetSynSpec()
        {
            // Reached from the menu or by double-clicking a row. The rows are rebound only when
            // the rule editor ends with IDOK.
            var ids = Q("#api_goods_list").SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择需要修改的记录");
                return;
            }
            if (DoModal<JitSynRuleEditWindow, List<long>>(null, ids) == IDOK)
            {
                RefreshSelected(ids);
                return;
            }
        }

        /// <summary>
        /// 试算菜单
        /// </summary>
        [Command("#mnu_syn_stock_calc_try")]
        void OnStockCalcTry()
        {
            // Q yields one checked data row, skipping the header, or null when none is checked.
            // With several rows checked, only that one row's id is used.
            var apiGoods = Q("#api_goods_list > tr:checked:not(.header)");
            if (apiGoods == null)
            {
                Alert("请选择要计算库存同步量的平台货品");
                return;
            }
            var id = apiGoods.LongRecId();
            this.DoModal<JitStockSyncTryCalcWindow, long>(null, id);
        }

        /// <summary>
        /// 获取平台库存菜单
        /// </summary>
        [Click("#get_goods_stock")]
        void GetGoodsStock()
        {
            var goodsIds = Q("#api_goods_list").SelectedLongRowsId();
            if (goodsIds.Count == 0)
            {
                Alert("请选择货品！");
                return;
            }
            // The result is read as a list of failures with order_no and error columns; an empty
            // list gets the success alert instead.
            var errorList = DB.Call("sales.jit.JitApiGoods.getGoodsStock", goodsIds) as IList;
            if (errorList.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this,
                            new ErrorListParams()
                            {
                                Title = "获取失败列表",
                                Head = new TupleList() { { "order_no", "平台编码" }, { "error", "错误原因" } },
                                Rows = errorList
                            }
                        );
            }
            else
            {
                Alert("获取平台库存成功！");
            }
        }

        /// <summary>
        /// 自动匹配菜单
        /// </summary>
        [Command("#mnu_auto_match")]
        void OnAutoMatchGoods()
        {
            // The confirm comes first and the selection is not checked for emptiness. The
            // routine's return value is shown as the matched count, and the selected rows are then
            // rebound.
            if (!Confirm("确定将所选平台货品进行自动匹配吗？(已匹配成功货品不会再进行自动匹配)")) { return; }
            var ids = Q("#api_goods_list").SelectedLongRowsId();
            var count = DB.Call("sales.jit.JitApiGoods.autoMatch", ids).ToInteger();
            Alert("自动完成“" + count + "”个货品匹配");
            RefreshSelected(ids);
        }

        /// <summary>
        /// 取消匹配菜单
        /// </summary>
        [Command("#mnu_cancel_match")]
        void OnCancelMatchGoods()
        {
            if (!Confirm("确定将所选平台货品取消匹配？"))
            { return; }
            // A second prompt sets the flag passed with the ids: 1 when confirmed, 0 otherwise.
            int isManual = 0;
            if (Confirm("是否设置为手动状态？(自动匹配不会对手动状态平台货品进行匹配)"))
            {
                isManual = 1;//设置为手工方式
            }
            var ids = Q("#api_goods_list").SelectedLongRowsId();
            var count = DB.Call("sales.jit.JitApiGoods.cancelApiGoodsMatch", ids, isManual).ToInteger();
            Alert("完成“" + count + "”个货品的取消匹配");
            RefreshSelected(ids);
        }

        [Command("#mnu_auto_match_all")]
        [MouseClick("#btn_auto_match_all")]
        void OnAutoMatchAllGoods()
        {
            if (!Confirm("尝试将全部未匹配货品进行自动匹配吗？"))
            { return; }
            int count = 0;
            // Runs inside a DB.Protect scope opened with true and 180000, and using disposes the
            // scope even if the call throws. The call takes no ids, so the whole list is refreshed
            // afterwards rather than just the selection.
            using (DB.Protect(true, 180000))
            {
                count = DB.Call("sales.jit.JitApiGoods.autoMatchAll").ToInteger();
            }
            Alert("自动完成“" + count + "”个货品匹配");
            Q("#api_goods_list").DbRefresh();
        }

        [Command("#mnu_syn_stock")]
        void OnMenuSynStock()
        {
            var ids = Q("#api_goods_list").SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择需要同步的记录");
                return;
            }
            if (!Confirm("确定同步所选中的记录的库存？")) { return; }
            RowSet errorList;
            // Same scope pattern, here with 300000. DB.Rows returns the failures as rows, and null
            // or empty is treated as success. The selected rows are rebound in both cases.
            using (DB.Protect(true, 300000))
            {
                errorList = DB.Rows("sales.jit.JitApiGoods.stockSync", ids);
            }
            if (errorList != null && errorList.Count > 0)
            {
                ErrorListWindow.Show(this,
                    new ErrorListParams()
                    {
                        Title = "同步失败列表",
                        Head = new TupleList() { { "order_no", "平台编码" }, { "error", "错误原因" } },
                        Rows = errorList
                    }
                );
            }
            else
            {
                Alert("操作已提交,请查看同步日志");
            }
            RefreshSelected(ids);
        }

        [Click("#btn_import_releation")]
        void OnImportGoodsMatch(Element btn)
        {
            // Imports through goods.JitApiGoodsMatchImport on the element with that import_code.
            // The whole list is then refreshed and the completion alert is shown.
            Q("[import_code=jit_api_goodsspec_match]").Import("goods.JitApiGoodsMatchImport");
            Q("#api_goods_list").DbRefresh();
            Alert("导入完成");
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            // The picker takes one Excel column of codes, each at most 39 characters. On IDOK, the
            // current search bar params plus search_by_spec_no = 1 are sent, with the column data
            // as the third bind argument.
            var param = new ExcelColumnImportParams() { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                var qps = this.ToQueryParam(".flat_bar", "[qp]");
                qps.Add("search_by_spec_no", 1);
                Q("#api_goods_list").DbPageBind("sales.jit.JitApiGoods.query", qps, param.ColumnData, null);
            }
        }

        /// <summary>
        /// 手动匹配方式的货品，转为自动匹配方式
        /// </summary>
        [Command("#mnu_manual_to_auto")]
        void OnCommandManualToAuto()
        {
            // The prompt appears before the empty-selection check. The count is shown as returned,
            // and the rows are rebound only when ToInteger reads it as above 0.
            if (!Confirm("确定将所选手工匹配方式的货品根据自动匹配转成自动匹配方式吗？"))
            { return; }
            var ids = Q("#api_goods_list").SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要处理的平台货品");
                return;
            }
            var count = DB.Call("sales.jit.JitApiGoods.manualToAuto", ids);
            Alert("自动完成“" + count + "”个货品匹配方式的转换");
            if (count.ToInteger() > 0)
            {
                RefreshSelected(ids);
            }
        }

        /// <summary>
        /// 打开导出窗口
        /// </summary>
        [Click("#btn_export")]
        private void OnClickExport()
        {
            // ShowSelectedGoods is the callback the export window calls with a list of ids.
            ExportJitApiGoodsWindow.Show(this, ShowSelectedGoods);
        }

        private void ShowSelectedGoods(List<long> ids)
        {
            // Binds with empty search parameters and the ids as the last argument, so the search
            // bar's params are not applied.
            Q("#api_goods_list").DbPageBind("sales.jit.JitApiGoods.query", new Dictionary<string, object>(), null,ids);
        }
    }
}
