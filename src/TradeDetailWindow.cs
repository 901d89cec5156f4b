/*
 * Builds two order-detail popups on a shared base class. The base loads property options, manages
 * the remark-color selection, assembles query arguments, runs batch searches from imported
 * numbers, exports the list and opens a goods page; each subclass picks its own detail query. Each
 * subclass runs base.OnLoad first and then, after a 100 ms timer, either only attaches its query
 * or runs a full search, depending on sys_not_show_bigdata_onload. getQueryParams keeps the
 * arguments it returns in queryCommonParams, which the total link later reuses, so the total
 * reflects the last filter search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_query/trade_detail.html",
        Title = "订单明细",
        Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS,
        Width = 1024,
        Height = 768
    )]
    class TradeDetailWindow : TradeDetailBaseWindow
    {
        /// <summary>
        /// base.OnLoad must come first so that the remark mask, the hidden total panel and
        /// usePageParam are set before any search can run.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            // The choice runs from a 100 ms timer after OnLoad returns. With the setting on, the
            // list is only attached and stays empty until the user searches.
            Window.SetTimeout(delegate()
            {
                if (LorreZo.Model.DB.Cfg.Get("sys_not_show_bigdata_onload", false))
                {
                    Q("#trade_list").Xcall("attach", "sales.TradeQuery.detailQuery");
                }
                else
                {
                    OnClickSearch();
                }
            }, 100);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Each search shows the total link again and hides the old total, because that number
            // belonged to the previous arguments.
            Q("#detail_total_click").SetStyleAttr("display", "inline", true);
            Q("#detail_total_info").SetStyleAttr("display", "none", true);
            // args is the same dictionary held in queryCommonParams, so removing a key below also
            // removes it from what the total query uses.
            Dictionary<string, object> args = getQueryParams();
            // Both binds run inside the DB.Protect scope, which the using block disposes when it
            // is left, even if a bind throws.
            using (DB.Protect(true, 180000))
            {
                // The statistics checkbox selects the suite-type query; its own key is removed
                // first so that it is not passed to that query as an argument.
                if (Q("[qp=by_suite_type_statistics]").IntegerValue == 1)
                {
                    args.Remove("by_suite_type_statistics");
                    Q("#trade_list").DbPageBind("sales.TradeQuery.detailQueryBySuiteType", args);
                }
                else
                {
                    Q("#trade_list").DbPageBind("sales.TradeQuery.detailQuery", args);
                }
            }
            Q("#trade_list").Update(true);
        }
    }

    [Window(View = "sales/trade_query/trade_detail_ext.html",
        Title = "订单明细(定制)",
        Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS,
        Width = 1024,
        Height = 768
    )]
    class TradeDetailExtWindow : TradeDetailBaseWindow
    {
        /// <summary>
        /// Follows the same load pattern as TradeDetailWindow, but attaches and searches with
        /// detailExtQuery.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            Window.SetTimeout(delegate()
            {
                if (LorreZo.Model.DB.Cfg.Get("sys_not_show_bigdata_onload", false))
                {
                    Q("#trade_list").Xcall("attach", "sales.TradeQuery.detailExtQuery");
                }
                else
                {
                    OnClickSearch();
                }
            }, 100);
        }

        /// <summary>
        /// Unlike TradeDetailWindow, this search has no DB.Protect scope, no suite-type branch and
        /// no Update call afterwards.
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            Q("#detail_total_click").SetStyleAttr("display", "inline", true);
            Q("#detail_total_info").SetStyleAttr("display", "none", true);
            Dictionary<string, object> args = getQueryParams();
            Q("#trade_list").DbPageBind("sales.TradeQuery.detailExtQuery", args);
        }
    }

    /// <summary>
    /// Two pieces of state cross methods here. queryCommonParams is replaced by getQueryParams and
    /// read by OnClickTotal. firstClickRemarkMask and lastedRemarkMask are shared by
    /// InitRemarkMask, ResetRemarkMask and OnRemarkMaskChanged.
    /// </summary>
    class TradeDetailBaseWindow : BaseWindow<object>
    {
        /// <summary>
        /// Read once in OnLoad; when true, batch searches also send the filter bar's fields.
        /// </summary>
        private bool usePageParam = false;
        /// <summary>
        /// Starts empty and is replaced by each getQueryParams call.
        /// </summary>
        private Dictionary<string, object> queryCommonParams = new Dictionary<string, object>();
        protected override void OnLoad()
        {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "goods_prop", "#goods_prop", string.Empty, true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "goods_spec_prop", "#goods_spec_prop", string.Empty, true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SUITE_PROP, "goods_suite_prop", "#goods_suite_prop", string.Empty, true);
            InitRemarkMask();
            // The total number stays hidden until the total link is pressed.
            Q("#detail_total_info").SetStyleAttr("display", "none", true);
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// Reads the filter bar and normalizes trade_label, dropping the key when its value is
        /// empty. When the option with value -1 is checked, contain_no_trade_label is set and -1 is
        /// removed from the comma list. So "-1,3,5" becomes "3,5" with the flag true, while "-1"
        /// alone drops trade_label and leaves only the flag.
        /// </summary>
        protected Dictionary<string, object> getQueryParams()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            if (param.ContainsKey("trade_label"))
            {
                string tradeLabel = param["trade_label"].ToString();
                if (string.IsNullOrEmpty(tradeLabel))
                {
                    param.Remove("trade_label");
                }
                else
                {
                    // If the -1 option is missing or unchecked, the label string is sent as it
                    // was.
                    Element contain_no_trade_label = Q("[qp='trade_label'] option[value='-1']");
                    if (contain_no_trade_label != null && contain_no_trade_label.GetState(ElementState.STATE_CHECKED))
                    {
                        param["contain_no_trade_label"] = true;
                        List<string> labelStrs = new List<string>(tradeLabel.Split(','));
                        labelStrs.Remove("-1");
                        tradeLabel = string.Join(",", labelStrs);
                        if (string.IsNullOrEmpty(tradeLabel))
                        {
                            param.Remove("trade_label");
                        }
                        else
                        {
                            param["trade_label"] = tradeLabel;
                        }
                    }
                }
            }
            // Stores a reference rather than a copy, so later changes callers make to the returned
            // dictionary show up here too.
            queryCommonParams = param;
            return param;
        }

        /// <summary>
        /// Fetches the row total for the last filter search. When the list has exactly one child,
        /// it first sends a click to the search button. Then it swaps the link for the total panel
        /// and writes the formatted count from queryCommonParams.
        /// </summary>
        [MouseUp("#detail_total_click")]
        void OnClickTotal()
        {
            Element list = Q("#trade_list");
            if (list != null && list.ChildrenCount == 1)
            {
                Q("#btn_search").SendEvent(BehaviorEvents.BUTTON_CLICK);
            }
            Q("#detail_total_click").SetStyleAttr("display", "none", true);
            Q("#detail_total_info").SetStyleAttr("display", "inline", true);
            // The call's result is cast straight to int and formatted by ModelUtils.ToGoodsNum for
            // display.
            int totalNum = (int)DB.Call("sales.TradeQuery.detailTotalNumQuery", queryCommonParams);
            Q("#detail_total_num").SetValue(ModelUtils.ToGoodsNum(totalNum), true);
        }

        #region 备注

        /// <summary>
        /// Stays true until the first remark change has been recorded.
        /// </summary>
        bool firstClickRemarkMask = true;
        /// <summary>
        /// The remark selection last written by OnRemarkMaskChanged, which each new value is diffed
        /// against.
        /// </summary>
        List<int> lastedRemarkMask = new List<int>();
        /// <summary>
        /// Hides and disables the first two buttons of the remark mask and gives the third the id
        /// that ResetRemarkMask's Click handler matches. Reset therefore works only after OnLoad
        /// has run this.
        /// </summary>
        void InitRemarkMask()
        {
            Element allBtn = Q("#remark_mask div button:nth-child(1)");
            allBtn.SetAttr("disabled", "disabled", true);
            allBtn.SetStyleAttr("display", "none", true);
            Element noneBtn = Q("#remark_mask div button:nth-child(2)");
            noneBtn.SetAttr("disabled", "disabled", true);
            noneBtn.SetStyleAttr("display", "none", true);
            Element resetBtn = Q("#remark_mask div button:nth-child(3)");
            resetBtn.SetAttr("id", "reset_remark_mask", true);
        }
        /// <summary>
        /// Clearing both makes the next change a fresh first selection, which is stored without the
        /// combination rules.
        /// </summary>
        [Click("#reset_remark_mask")]
        void ResetRemarkMask()
        {
            firstClickRemarkMask = true;
            lastedRemarkMask.Clear();
        }
        /// <summary>
        /// Applies the remark combination rules on each change. More values than remembered means
        /// one was added; otherwise one was removed, and the first value that differs is taken as
        /// the change. An added YELLOW or BLACK replaces all others, while any other color keeps
        /// only the remembered values its case names, then itself. For example, with [BLUE, PINK,
        /// YELLOW] remembered and RED added, RED keeps BLUE and PINK, so the control becomes [BLUE,
        /// PINK, RED].
        /// </summary>
        [SelectChanged("#remark_mask")]
        void OnRemarkMaskChanged(Element e)
        {
            if (e.Value == null) return;
            Q("#remark_mask").SetAttr("novalue", "全部", true);
            List<int> choose_now = new List<int>((int[])e.Value);
            // The first change is only recorded; its values are not checked against the rules.
            if (firstClickRemarkMask)
            {
                choose_now.ForEach(delegate(int i)
                {
                    lastedRemarkMask.Add(i);
                });
                firstClickRemarkMask = false;
                return;
            }
            bool deal_choose_now = false;    //对副本处理
            // If the counts are equal and no value differs, changedRemark stays 0 and the removal
            // branch runs with it.
            if (lastedRemarkMask.Count < choose_now.Count)
            {
                deal_choose_now = true;
            }
            else
            {
                deal_choose_now = false;
            }
            int changedRemark = 0;
            if (deal_choose_now)
            {
                // Only the first added value is found, so adding several at once keeps just that
                // one plus whatever its case allows.
                for (int i = 0; i < choose_now.Count; i++)
                {
                    if (lastedRemarkMask.Contains(choose_now[i]))
                    {
                        continue;
                    }
                    else
                    {
                        changedRemark = choose_now[i];
                        break;
                    }
                }
            }
            else
            {
                for (int i = 0; i < lastedRemarkMask.Count; i++)
                {
                    if (choose_now.Contains(lastedRemarkMask[i]))
                    {
                        continue;
                    }
                    else
                    {
                        changedRemark = lastedRemarkMask[i];
                        break;
                    }
                }
            }

            List<int> choose = new List<int>();
            Q("#remark_mask").SetAttr("novalue", "全部", true);

            if (deal_choose_now)
            {
                // Values without a case, including the 0 default, leave choose empty, which clears
                // the selection.
                switch (changedRemark)
                {
                    case (int)RemarkType.YELLOW:
                        choose.Add((int)RemarkType.YELLOW); break;
                    case (int)RemarkType.BLACK:
                        choose.Add((int)RemarkType.BLACK); break;

                    case ((int)RemarkType.RED):
                        {
                            if (lastedRemarkMask.Contains((int)RemarkType.GREEN))
                            {
                                choose.Add((int)RemarkType.GREEN);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.BLUE))
                            {
                                choose.Add((int)RemarkType.BLUE);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.PINK))
                            {
                                choose.Add((int)RemarkType.PINK);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.BROWN))
                            {
                                choose.Add((int)RemarkType.BROWN);
                            }
                            choose.Add((int)RemarkType.RED);
                        }
                        break;

                    case ((int)RemarkType.GREEN):
                        {
                            if (lastedRemarkMask.Contains((int)RemarkType.RED))
                            {
                                choose.Add((int)RemarkType.RED);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.BLUE))
                            {
                                choose.Add((int)RemarkType.BLUE);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.PURPLE))
                            {
                                choose.Add((int)RemarkType.PURPLE);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.BROWN))
                            {
                                choose.Add((int)RemarkType.BROWN);
                            }
                            choose.Add((int)RemarkType.GREEN);
                        }
                        break;

                    case ((int)RemarkType.BLUE):
                        {
                            if (lastedRemarkMask.Contains((int)RemarkType.RED))
                            {
                                choose.Add((int)RemarkType.RED);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.GREEN))
                            {
                                choose.Add((int)RemarkType.GREEN);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.PURPLE))
                            {
                                choose.Add((int)RemarkType.PURPLE);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.PINK))
                            {
                                choose.Add((int)RemarkType.PINK);
                            }
                            choose.Add((int)RemarkType.BLUE);
                        }
                        break;
                    case ((int)RemarkType.PURPLE):
                        {
                            if (lastedRemarkMask.Contains((int)RemarkType.GREEN))
                            {
                                choose.Add((int)RemarkType.GREEN);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.BLUE))
                            {
                                choose.Add((int)RemarkType.BLUE);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.PINK))
                            {
                                choose.Add((int)RemarkType.PINK);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.BROWN))
                            {
                                choose.Add((int)RemarkType.BROWN);
                            }
                            choose.Add((int)RemarkType.PURPLE);
                        }
                        break;

                    case ((int)RemarkType.PINK):
                        {
                            if (lastedRemarkMask.Contains((int)RemarkType.RED))
                            {
                                choose.Add((int)RemarkType.RED);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.BLUE))
                            {
                                choose.Add((int)RemarkType.BLUE);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.PURPLE))
                            {
                                choose.Add((int)RemarkType.PURPLE);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.BROWN))
                            {
                                choose.Add((int)RemarkType.BROWN);
                            }
                            choose.Add((int)RemarkType.PINK);
                        }
                        break;

                    case ((int)RemarkType.BROWN):
                        {
                            if (lastedRemarkMask.Contains((int)RemarkType.RED))
                            {
                                choose.Add((int)RemarkType.RED);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.GREEN))
                            {
                                choose.Add((int)RemarkType.GREEN);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.PURPLE))
                            {
                                choose.Add((int)RemarkType.PURPLE);
                            }
                            if (lastedRemarkMask.Contains((int)RemarkType.PINK))
                            {
                                choose.Add((int)RemarkType.PINK);
                            }
                            choose.Add((int)RemarkType.BROWN);
                        }
                        break;
                }
                // Making the remembered list equal to what is written back keeps the next diff
                // correct.
                lastedRemarkMask.Clear();
                choose.ForEach(delegate(int i)
                {
                    lastedRemarkMask.Add(i);
                });
            }
            else
            {
                lastedRemarkMask.Remove(changedRemark);
                lastedRemarkMask.ForEach(delegate(int i)
                {
                    choose.Add(i);
                });
            }
            // The control is overwritten with the adjusted list, which may drop values the user
            // just selected.
            Q("#remark_mask").SetValue(choose, true);
        }
        #endregion

        /// <summary>
        /// Runs a batch search from imported source, logistics or trade numbers, chosen by button
        /// id, accepting up to 20000 rows of up to 39 characters. After binding, it asks
        /// checkBatchFindNo about the numbers. A non-empty message opens ImportSelectLackWindow,
        /// and confirming it calls this handler again for the same button, which reopens the import
        /// dialog.
        /// </summary>
        [MouseClick("#btn_search_by_tid,#btn_search_by_logistics,#btn_search_by_trades")]
        void OnClickSearchByTid(Element e)
        {
            string btnId = e.Attr("id");
            int importType = 0;
            if (btnId == "btn_search_by_tid")
            {
                importType = ImportByNoType.SRC_TID;
            }
            else if (btnId == "btn_search_by_logistics")
            {
                importType = ImportByNoType.LOGISTICS;
            }
            else if (btnId == "btn_search_by_trades")
            {
                importType = ImportByNoType.TRADE_NO;
            }
            ExcelColumnImportParams ceController = new ExcelColumnImportParams()
            {

                Title = importType == ImportByNoType.SRC_TID ? "导入原始单号" : importType == ImportByNoType.LOGISTICS ? "导入物流单号" : "导入订单编号",
                ColumnName = importType == ImportByNoType.SRC_TID ? "原始单号" : importType == ImportByNoType.LOGISTICS ? "物流单号" : "订单编号",
                MaxCharCount = 39,
                MaxRowCount = 20000
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, ceController) == Window.IDOK)
            {
                // With usePageParam false, only the import type is sent and the filter bar is
                // ignored; with it true, the whole bar is sent as well.
                Dictionary<string, object> args = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
                args.Add("import_no_type", importType);
                // The total counts by the filter alone and can't count the imported numbers, so it
                // is hidden for a batch search; the next search shows the link again.
                Q("#detail_total_click").SetStyleAttr("display", "none", true);
                Q("#detail_total_info").SetStyleAttr("display", "none", true);
                // The checkbox is read from the page even when args is a fresh dictionary; Remove
                // then finds no key and changes nothing.
                if (Q("[qp=by_suite_type_statistics]").IntegerValue == 1)
                {
                    args.Remove("by_suite_type_statistics");
                    Q("#trade_list").DbPageBind("sales.TradeQuery.detailQueryBySuiteType", args, ceController.ColumnData);
                }
                else
                {
                    Q("#trade_list").DbPageBind("sales.TradeQuery.detailQuery", args, ceController.ColumnData);
                }

                // importNoType is the value just added, so this return is taken only when the
                // button id matched none of the three and importType stayed 0.
                int importNoType = args["import_no_type"].ToInteger();
                if (importNoType != ImportByNoType.SRC_TID && importNoType != ImportByNoType.LOGISTICS && importNoType != ImportByNoType.TRADE_NO)
                {
                    return;
                }
                // The check runs after the list is bound, so the found rows are already shown when
                // the message appears.
                string checkResult = (string)DB.Call("sales.TradeQuery.checkBatchFindNo", ceController.ColumnData, importNoType);
                if (checkResult != string.Empty)
                {
                    ImportSelectLackParams isController = new ImportSelectLackParams();
                    isController.msg = checkResult;
                    if (DoModal<ImportSelectLackWindow, ImportSelectLackParams>(null, isController) == Window.IDOK)
                    {
                        // The button is looked up again by id before recursing; if it is not
                        // found, nothing more happens.
                        Element realBtn = Q(String.Format("[id={0}]", btnId));
                        if (realBtn != null)
                        {
                            OnClickSearchByTid(realBtn);
                        }
                    }
                }
            }
        }
        [Click("#btn_export")]
        void OnExport()
        {
            ExportListView("#trade_list", false);
        }

        #region 打开货品主页
        /// <summary>
        /// Opens the goods page for the checked detail row. A row whose platform_id data is missing
        /// or not above 0 is refused. The goods ids are fetched fresh by the row's record id, and a
        /// null result is treated as a changed order, so the user is asked to refresh.
        /// </summary>
        [Command("#mnu_open_api_goods_page")]
        void OnCommandOpenApiGoodsPage(Element e)
        {
            Element tr = Q("#trade_list > tr:checked");
            if (tr == null || tr.GetData("platform_id", 0) <= 0)
            {
                Alert("请选择线上平台货品");
                return;
            }
            IDictionary<string, object> info = (IDictionary<string, object>)DB.Call("sales.TradeQuery.queryApiGoodsByDetailId", tr.RecId());
            if (info == null)
            {
                Alert("订单信息发生变更，请刷新界面重新选择");
                return;
            }
            // shop_id is converted to int and the two ids to strings before the page is launched.
            int shopId = info["shop_id"].ToInteger();
            string goodsId = info["goods_id"].ToString();
            string specId = info["spec_id"].ToString();
            GoodsFacade.LaunchGoodsPage(this, shopId, goodsId, specId);
        }

        #endregion
    }
}
