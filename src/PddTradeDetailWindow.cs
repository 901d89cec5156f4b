/*
 * Shows a popup of order detail rows bound to the sales.TradeQuery.pddDetailQuery query, searched
 * either from the filter bar or from numbers imported through a column-import dialog. A filter
 * search is refused unless its pt_from date falls within minDays of Session.Now, and minDays is
 * read from configuration on load. The remark multi-select keeps its own remembered selection, so
 * InitRemarkMask, ResetRemarkMask and OnRemarkMaskChanged share lastedRemarkMask and the
 * firstClickRemarkMask flag and rewrite the control's value on each change. After each search,
 * closeAndShowPromptText shows or hides the prompt box depending on whether rows came back.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_query/pdd_trade_detail.html",
        Title = "PDD订单明细",
        Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS,
        Width = 1024,
        Height = 768
    )]
    class PddTradeDetailWindow : BaseWindow<object>
    {
        /// <summary>
        /// Prepares the page: it fills the custom trade-type property options, rewires the
        /// remark-mask buttons, attaches the list to the detail query and reads the day window. The
        /// config default of 2 matches the field initializer, so the check in OnClickSearch uses 2
        /// whenever the key is absent.
        /// </summary>
        protected override void OnLoad()
        {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);
            InitRemarkMask();
            // Nothing here binds rows; the list is filled only by the DbPageBind calls in the two
            // search handlers.
            Q("#trade_list").Xcall("attach", "sales.TradeQuery.pddDetailQuery");
            minDays = DB.Cfg.Get("trade_detail_query_pdd_min_days", 2);
        }

        protected override void OnUnload()
        {

        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The query arguments come from the [qp] fields under .flat_bar, and pt_from is also
            // read on its own for the window check.
            Dictionary<string, object> args = this.ToQueryParam(".flat_bar", "[qp]");
            var pt_from = Q("[qp=pt_from]").DateValue;
            // The cutoff is now minus minDays whole days, so with minDays 2 a pt_from 47 hours ago
            // passes and one 49 hours ago is refused.
            var time = Session.Now.AddDays(-minDays);
            // An empty start date, or one before the window, raises an alert. The query does not
            // run in that case.
            if(!pt_from.HasValue || (pt_from.HasValue && pt_from.Value < time))
            {
                // The message states the window in hours, so minDays 2 shows 48.
                Alert("仅支持付款时间" + minDays * 24 + "小时内的订单检索");
                return;
            }
            Q("#trade_list").DbPageBind("sales.TradeQuery.pddDetailQuery", args);
            // This must follow the bind, because it looks at the rows the bind just produced.
            closeAndShowPromptText("#trade_list", "#prompt_box");
        }

        /// <summary>
        /// Stays true until the first selection change has been recorded; ResetRemarkMask sets it
        /// back.
        /// </summary>
        bool firstClickRemarkMask = true;
        /// <summary>
        /// Holds the selection as this window last wrote it, so the next change can be diffed
        /// against it to find the single value added or removed.
        /// </summary>
        List<int> lastedRemarkMask = new List<int>();
        /// <summary>
        /// The pt_from window in days; OnLoad overwrites it from configuration.
        /// </summary>
        int minDays = 2;

        /// <summary>
        /// Hides and disables the first two buttons in the mask's button row and gives the third an
        /// id. That id is what the Click handler on #reset_remark_mask matches, so reset works only
        /// after this has run.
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
        /// Clearing both makes the next change count as a fresh first selection, which is stored
        /// without the combination rules.
        /// </summary>
        [Click("#reset_remark_mask")]
        void ResetRemarkMask()
        {
            firstClickRemarkMask = true;
            lastedRemarkMask.Clear();
        }
        /// <summary>
        /// Rewrites each change so that some remark values can't be combined. A count larger than
        /// the remembered one means a value was added; otherwise one was removed. The first value
        /// that differs is taken as the change. An added YELLOW or BLACK replaces everything else,
        /// while an added color keeps only the remembered values its case lists, plus itself. For
        /// example, with [RED, PURPLE] remembered and GREEN added, GREEN's case keeps both, giving
        /// [RED, PURPLE, GREEN]. Adding RED to [PURPLE] gives [RED].
        /// </summary>
        [SelectChanged("#remark_mask")]
        void OnRemarkMaskChanged(Element e)
        {
            // A null value ends the handler without touching the remembered list.
            if (e.Value == null) return;
            Q("#remark_mask").SetAttr("novalue", "全部", true);
            List<int> choose_now = new List<int>((int[])e.Value);
            // On the first change the selection is only recorded as it is; no combination rule is
            // applied and the control is left unchanged.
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
            // Equal counts fall into the removal branch; if no value differs, dealGoods_id stays
            // 0.
            if (lastedRemarkMask.Count < choose_now.Count)
            {
                deal_choose_now = true;
            }
            else
            {
                deal_choose_now = false;
            }
            int dealGoods_id = 0;
            if (deal_choose_now)
            {
                // Only the first new value is found, so when several are added at once the others
                // are dropped by the case rules below.
                for (int i = 0; i < choose_now.Count; i++)
                {
                    if (lastedRemarkMask.Contains(choose_now[i]))
                    {
                        continue;
                    }
                    else
                    {
                        dealGoods_id = choose_now[i];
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
                        dealGoods_id = lastedRemarkMask[i];
                        break;
                    }
                }
            }

            List<int> choose = new List<int>();
            Q("#remark_mask").SetAttr("novalue", "全部", true);

            if (deal_choose_now)
            {
                // A value with no case here, including the 0 default, leaves choose empty, which
                // clears both the remembered list and the control.
                switch (dealGoods_id)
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
                // Replacing the remembered list with the rebuilt selection means the next change
                // is diffed against what the control will show.
                lastedRemarkMask.Clear();
                choose.ForEach(delegate(int i)
                {
                    lastedRemarkMask.Add(i);
                });
            }
            else
            {
                // Removal needs no rule: the one missing value is dropped and the rest are written
                // back unchanged.
                lastedRemarkMask.Remove(dealGoods_id);
                lastedRemarkMask.ForEach(delegate(int i)
                {
                    choose.Add(i);
                });
            }
            // Writes the rule-adjusted selection back to the control, which may differ from what
            // the user picked.
            Q("#remark_mask").SetValue(choose, true);
        }

        /// <summary>
        /// Searches by a list of source, logistics or trade numbers, chosen by which button was
        /// clicked. Only the import type and shop_id are sent, so the other filters and the pt_from
        /// window check do not apply here. An id matching none of the three leaves importType 0,
        /// which the ternaries below title as trade numbers. At most 1000 rows of up to 39
        /// characters are accepted.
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
                MaxRowCount = 1000
            };
            // The search runs only when the dialog returns IDOK; the dialog's ColumnData is then
            // passed to the bind as the number list.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, ceController) == Window.IDOK)
            {
                Dictionary<string, object> args = new Dictionary<string, object>();
                args.Add("import_no_type", importType);
                args.Add("shop_id", Q("[qp=shop_id]").GetValue());
                Q("#trade_list").DbPageBind("sales.TradeQuery.pddDetailQuery", args, ceController.ColumnData);
                closeAndShowPromptText("#trade_list", "#prompt_box");
            }
        }
        [Click("#btn_export")]
        void OnExport()
        {
            ExportListView("#trade_list", false);
        }

        /// <summary>
        /// Shows the empty-result prompt when the list has no non-header row. Otherwise it removes
        /// the inline style set by showPromptText and hides the box. Both arguments default to the
        /// selectors this window uses.
        /// </summary>
        void closeAndShowPromptText(string selector = "#trade_list", string boxSelector = "#prompt_box")
        {
            Element el = Q(selector + " > tr:not(.header)");
            if (el == null)
            {
                showPromptText(selector, boxSelector);
                return;
            }
            Q(selector).RemoveAttr("style", true);
            Q(boxSelector).SetStyleAttr("display", "none", true);
        }

        void showPromptText(string selector, string boxSelector)
        {
            // This overwrites the list's whole inline style, and closeAndShowPromptText later
            // removes it entirely, so any other inline style on the list is lost.
            Q(selector).SetAttr("style", "border-bottom:0px;", true);
            Q(boxSelector).SetStyleAttr("display", "inline", true);
        }
    }
}
