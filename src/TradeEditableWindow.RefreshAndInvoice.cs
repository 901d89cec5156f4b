/*
 * Handles the menu and button commands of a trade-editing window. These cover batch splits of gx
 * trades (by weight, goods stock, volume or per-item spec), refreshing derived trade data, marking
 * and issuing invoices, reserving or releasing stock, moving trades between queues, editing one
 * trade and uploading remarks with flags. Most handlers pass a lambda over trade ids to
 * BatchProcess or one of its force variants, with a confirmation text, an error-list title, two
 * flags and isNeedRefreshSetting. The split handlers read the selection themselves and cap it with
 * a configured count. They warn about gift removal before calling the server. Single-row handlers
 * work on the checked row of #trade_list and refresh that trade afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// Order of checks: first a non-empty selection, then the count cap, then a positive
        /// weight, then the gift warning, and only then the split call; any failed check returns
        /// before anything is sent to the server.
        /// </summary>
        [Htmlayout.Command("#mnu_split_gx_trade_by_weight")]
        void OnSplitGxTradeByWeight(Element e)
        {
            var tradeIds = this.Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                this.Alert("请选择要拆分的订单", "青禾订单系统");
                return;
            }
            // The cap comes from configuration and falls back to 500. With the default, selecting
            // 501 trades shows the limit message and stops, while exactly 500 passes. The weight
            // split reads count1, the stock split count4, and the volume and spec splits share
            // count2.
            int nMaxSplit = DB.Cfg.Get("sys_batch_async_operate_max_count1", 500);
            if (tradeIds.Count > nMaxSplit)
            {
                this.Alert("批量按照重量拆分，一次操作不能超过" + nMaxSplit + "个单据", "青禾订单系统");
                return;
            }

            // The params are built from the id of the triggering menu element. The weight, stock
            // and volume splits all call the same gxTradeSplit, and each differs only in these
            // params and the extra keys it adds.
            var param = getAsyncOperateParams(e.Attr("id"));
            var pInput = new DecimalInput() { Title = "输入拆分重量上限[KG]:" };
            // Cancelling the input dialog ends the handler silently, so nothing is split.
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pInput }) == IDOK)
            {
                param["weight"] = pInput.Value;
                // Zero and negative weights are rejected, so 0 or -2 stop here while 0.5 continues
                // on to the gift check.
                if (pInput.Value.CompareTo(0) <= 0)
                {
                    this.Alert("重量不能为空或者小于等于0", "青禾订单系统");
                    return;

                }
                // gxTradeExitGift is asked about the whole selection. When it returns true, the
                // user must accept that splitting removes the existing gifts, and declining aborts
                // before gxTradeSplit.
                bool exitRetime = (bool)DB.Call("fenxiao.sales.TradeGxEdit.gxTradeExitGift", tradeIds);
                if (exitRetime)
                {
                    if (!this.Confirm("请注意：供销订单拆分时会删除原有赠品，拆分完成后如果设置了赠品策略会重算赠品策略，否则，需要手动重新添加赠品", "青禾订单系统"))
                    {
                        return;
                    }
                }
                // No result of the split call is inspected; the alert that follows only reports
                // that the batch has started.
                DB.Call("fenxiao.sales.TradeGxEdit.gxTradeSplit", tradeIds, param);

                this.Alert("开始执行批量按重量拆分", "青禾订单系统");
            }
        }

        /// <summary>
        /// Unlike the weight split, this one has no input dialog. It always asks for confirmation
        /// first, because the split syncs the supplier trade with the distributor trade, and only
        /// then runs the gift check.
        /// </summary>
        [Htmlayout.Command("#mnu_split_gx_trade_by_goods_stock")]
        void OnSplitGxTradeByGoodsStock(Element e)
        {
            var tradeIds = this.Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                this.Alert("请选择要拆分的订单", "青禾订单系统");
                return;
            }
            int nMaxSplit = DB.Cfg.Get("sys_batch_async_operate_max_count4", 500);
            if (tradeIds.Count > nMaxSplit)
            {
                this.Alert("批量按照货品库存不足拆分，一次操作不能超过" + nMaxSplit + "个单据", "青禾订单系统");
                return;
            }
            if (!Confirm("拆分完成后，供销商订单将与分销商订单同步，请谨慎拆分", "青禾订单系统"))
            {
                return;
            }
            bool exitRetime = (bool)DB.Call("fenxiao.sales.TradeGxEdit.gxTradeExitGift", tradeIds);
            if (exitRetime)
            {
                if (!this.Confirm("请注意：供销订单拆分时会删除原有赠品，拆分完成后如果设置了赠品策略会重算赠品策略，否则，需要手动重新添加赠品", "青禾订单系统"))
                {
                    return;
                }
            }
            // Here the params are built only after both confirmations, so a decline never builds
            // them.
            var param = getAsyncOperateParams(e.Attr("id"));
            DB.Call("fenxiao.sales.TradeGxEdit.gxTradeSplit", tradeIds, param);

            this.Alert("开始执行批量按货品库存不足拆分", "青禾订单系统");

        }

        /// <summary>
        /// The volume bounds come from TradeSplitVolumeWindow, which fills pParams in place. The
        /// bounds are read only after the dialog returns OK.
        /// </summary>
        [Htmlayout.Command("#mnu_split_gx_trade_by_volume")]
        void OnSplitGxTradeByGoodsVolume(Element e)
        {
            var tradeIds = this.Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                this.Alert("请选择要拆分的订单", "青禾订单系统");
                return;
            }
            int nMaxSplit = DB.Cfg.Get("sys_batch_async_operate_max_count2", 500);
            if (tradeIds.Count > nMaxSplit)
            {
                this.Alert("批量按照体积拆分，一次操作不能超过" + nMaxSplit + "个单据", "青禾订单系统");
                return;
            }
            var pParams = new TradeSplitVolumeParams();
            if (this.DoModal<TradeSplitVolumeWindow, TradeSplitVolumeParams>(null, pParams) != IDOK)
            {
                return;
            }
            bool exitRetime = (bool)DB.Call("fenxiao.sales.TradeGxEdit.gxTradeExitGift", tradeIds);
            if (exitRetime)
            {
                if (!this.Confirm("请注意：供销订单拆分时会删除原有赠品，拆分完成后如果设置了赠品策略会重算赠品策略，否则，需要手动重新添加赠品", "青禾订单系统"))
                {
                    return;
                }
            }
            var param = getAsyncOperateParams(e.Attr("id"));
            // Both bounds are added on top of the params built from the element id before the
            // split call.
            param.Add("max_volume", pParams.maxVolume);
            param.Add("min_volume", pParams.minVolume);
            DB.Call("fenxiao.sales.TradeGxEdit.gxTradeSplit", tradeIds, param);

            this.Alert("开始执行批量按体积拆分", "青禾订单系统");

        }

        /// <summary>
        /// The gift warning is shown before the dialog opens here, whereas the volume split shows
        /// it after its dialog. This handler makes no split call itself: after OK it only shows the
        /// start notice, so the split goes through TradeAutoSplitWindow, which receives the ids and
        /// isGX = true.
        /// </summary>
        [Htmlayout.Command("#mnu_split_gx_trade_by_spec")]
        void OnSplitGxTradeBySpec(Element e)
        {
            var tradeIds = this.Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                this.Alert("请选择要拆分的订单", "青禾订单系统");
                return;
            }
            int nMaxSplit = DB.Cfg.Get("sys_batch_async_operate_max_count2", 500);
            if (tradeIds.Count > nMaxSplit)
            {
                this.Alert("单品自定义拆分，一次操作不能超过" + nMaxSplit + "个单据", "青禾订单系统");
                return;
            }
            bool exitRetime = (bool)DB.Call("fenxiao.sales.TradeGxEdit.gxTradeExitGift", tradeIds);
            if (exitRetime)
            {
                if (!this.Confirm("请注意：供销订单拆分时会删除原有赠品，拆分完成后如果设置了赠品策略会重算赠品策略，否则，需要手动重新添加赠品", "青禾订单系统"))
                {
                    return;
                }
            }

            var pParams = new TradeAutoSplitParams { TradeIds = tradeIds , isGX = true};
            if (this.DoModal<TradeAutoSplitWindow, TradeAutoSplitParams>(null, pParams) != IDOK)
            {
                return;
            }
            this.Alert("开始执行单品自定义拆分拆分", "青禾订单系统");

        }

        /// <summary>
        /// One handler serves a menu command and three click selectors. An unmerge attribute on the
        /// event target selects BatchProcessUnmerge instead of BatchProcess. Both paths get the
        /// same lambda, texts and flags.
        /// </summary>
        [Command("#mnu_clear_badAndRevert")]
        [Click("#btn_clear_revert,#mnu_clear_exception,#mnu_clear_badAndRevert")]
        void OnCommandClearBadAndRevert(Element e, BehaviorArguments evt)
        {
            if (evt.Target.AttrExists("unmerge"))
            {
                BatchProcessUnmerge(tradeIds => this.ClearBadAndRevert(tradeIds),
                  "确定清除订单的异常、驳回标记吗？", "订单清除异常、驳回标记失败原因", false, false, this.isNeedRefreshSetting);
            }
            else
            {
                BatchProcess(tradeIds => this.ClearBadAndRevert(tradeIds),
                "确定清除订单的异常、驳回标记吗？", "订单清除异常、驳回标记失败原因", false, false, this.isNeedRefreshSetting);
            }
            
        }

        /// <summary>
        /// The refresh handlers below share one pattern. Each passes BatchProcess a lambda that
        /// refreshes one aspect of the given trades, a confirmation text, an error-list title, two
        /// false flags and isNeedRefreshSetting.
        /// </summary>
        [Command("#mnu_refresh_area_alias")]
        [MouseClick("#mnu_refresh_area_alias")]
        void OnCommandRefreshArea(Element e)
        {
            BatchProcess(tradeIds => this.RefreshArea(tradeIds), "确定刷新区县别名吗？", "订单区县别名 刷新失败原因", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_refresh_logistics")]
        [MouseClick("#mnu_refresh_logistics,#btn_refresh_logistics")]
        void OnCommandRefreshLogistics(Element e)
        {
            BatchProcess(tradeIds => this.RefreshLogistics(tradeIds), "确定刷新物流公司吗？", "订单物流公司 刷新失败原因", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_refresh_warehouse")]
        [MouseClick("#mnu_refresh_warehouse,#btn_refresh_warehouse")]
        void OnCommandRefreshWarehouse(Element e)
        {
            BatchProcess(tradeIds => this.RefreshWarehouse(tradeIds), "确定刷新仓库吗？", "刷新订单仓库失败", false, false, this.isNeedRefreshSetting);

        }

        [Command("#mnu_refresh_package")]
        [MouseClick("#mnu_refresh_package")]
        void OnCommandRefreshPackage(Element e)
        {
            BatchProcess(tradeIds => this.RefreshPackage(tradeIds), "确定刷新包装吗？", "刷新订单包装失败", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_refresh_labels")]
        [MouseClick("#mnu_refresh_labels")]
        void OnCommandRefreshLabels(Element e)
        {
            BatchProcess(tradeIds => this.RefreshLabels(tradeIds), "确定刷新订单标签吗？", "刷新订单标签失败", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_refresh_fenxiao_warehouse")]
        [MouseClick("#mnu_refresh_fenxiao_warehouse")]
        void OnCommandRefreshFenxiaoWarehouse(Element e)
        {
            BatchProcess(tradeIds => this.RefreshFenxiaoWarehouse(tradeIds), "确定刷新订单分销仓库吗？", "刷新订单分销仓库失败", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_refresh_trade_suite_info")]
        [MouseClick("#mnu_refresh_trade_suite_info")]
        void OnCommandRefreshTradeSuiteInfo(Element e)
        {
            // The suite refresh changes goods rows, so #goods_list is reloaded afterwards. The
            // reload is unconditional and also runs when BatchProcess did nothing.
            BatchProcess(tradeIds => this.RefreshTradeSuiteInfo(tradeIds), "确定刷新订单组合装以及明细吗？", "刷新订单组合装以及明细失败", false, false, this.isNeedRefreshSetting);
            this.Q("#goods_list").DbRefresh();
        }

        [Command("#mnu_refresh_goods_name")]
        [MouseClick("#mnu_refresh_goods_name")]
        void OnCommandRefreshGoodsName(Element e)
        {
            // The goods list is reloaded after the goods-name refresh for the same reason,
            // whatever the batch outcome.
            BatchProcess(tradeIds => this.RefreshGoodsInfo(tradeIds), "确定刷新货品名称吗？", "货品名称 刷新失败原因", false, false, this.isNeedRefreshSetting);
            this.Q("#goods_list").DbRefresh();
        }

        [Command("#mnu_refresh_receiver_area")]
        [MouseClick("#mnu_refresh_receiver_area")]
        void OnCommandRefreshReceiverArea(Element e)
        {
            BatchProcess(tradeIds => this.RefreshReceiverArea(tradeIds), "确定刷新三级地址吗？", "三级地址 刷新失败原因", false, false, this.isNeedRefreshSetting);
        }


        [Command("#mnu_refresh_unmerge")]
        [MouseClick("#mnu_refresh_unmerge")]
        void OnCommandRefreshUnmerge(Element e)
        {
            // Unlike the other refresh handlers, this one passes empty text for both the
            // confirmation and the error-list title.
            BatchProcess(tradeIds => this.RefreshUnmerge(tradeIds), "", "", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_refresh_addr")]
        [MouseClick("#mnu_refresh_addr")]
        void OnCommandRefreshAddr(Element e)
        {
            // The confirmation text is empty here, but an error-list title is given. The next
            // handler follows the same pattern.
            BatchProcess(tradeIds => this.RefreshAddr(tradeIds), "", "更收件人失败错误列表", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_refresh_addr_by_rawtrade")]
        [MouseClick("#mnu_refresh_addr_by_rawtrade")]
        void OnCommandRefreshAddrByRawTrade(Element e)
        {
            BatchProcess(tradeIds => this.RefreshAddrByRawTrade(tradeIds), "", "更新收件人失败错误列表", false, false, this.isNeedRefreshSetting);
        }

        /// <summary>
        /// Works on a single checked row, not on the multi-selection. The user types the raw trade
        /// number to copy the receiver from.
        /// </summary>
        [Command("#mnu_refresh_addr_by_nick")]
        void OnCommandRefreshAddrByNick(Element e)
        {
            var checkedTrade = this.Q("#trade_list > tr:checked");
            if (checkedTrade == null)
            {
                this.Alert("请选择要重新引用的订单", "青禾订单系统");
                return;
            }

            var tradeId = checkedTrade.RecId();
            var pInput = new TextInput() { Title = "请输入原始单号(同网名)" };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pInput }) != IDOK)
            {
                return;
            }

            // tradeStatusToHandle is sent with the trade id. No return value is checked, so the
            // success alert appears whenever the call returns.
            DB.Call("sales.TradeEdit.refreshAddrByNick", tradeStatusToHandle, tradeId, pInput.Value);
            this.Alert("引用原始单收件人信息成功", "青禾订单系统");
        }

        /// <summary>
        /// Needs two selections: a checked raw trade in #apitrade_list and a checked, non-hidden
        /// trade in #trade_list. A missing one shows its own message.
        /// </summary>
        [Command("#mnu_update_addr_by_specifyrawtrade")]
        void OnCommandUploadAddrBySpecifyRawTrade(Element e)
        {
            var checkedApiTrade = this.Q("#apitrade_list > tr:checked");
            if (checkedApiTrade == null)
            {
                this.Alert("请选择原始单", "青禾订单系统");
                return;
            }
            var checkedTrade = this.Q("#trade_list > tr:checked:not([hidden])");
            if (checkedTrade == null)
            {
                this.Alert("请选择要更新收货信息的订单", "青禾订单系统");
                return;
            }

            // Only raw trades whose platform_id is 0 are accepted; a row without the data also
            // reads as 0.
            var platformId = checkedApiTrade.GetData("platform_id", 0);
            if (platformId != 0)
            {
                this.Alert("只能线下单使用此功能", "青禾订单系统");
                return;
            }

            var tradeId = checkedTrade.RecId();
            var rawTradeId = checkedApiTrade.RecId();
            // The raw-trade count is the list's child count minus one. The refund prompt appears
            // only when more than one raw trade is counted and refund_status is above 1. For
            // example, 3 children and refund_status 2 ask for confirmation, while 2 children never
            // ask.
            int rawTradeCount = this.Q("#apitrade_list").ChildrenCount - 1;
            if (rawTradeCount > 1 && checkedApiTrade.GetData("refund_status", 0) > 1)
            { //原始单退款
                if (!this.Confirm("原始单申请退款，确定还要按该原始单更新？", "青禾订单系统"))
                {
                    return;
                }
            }

            // A non-empty result list means failures. They open an error window keyed by order_id,
            // with order number and reason columns and a double-click handler, and the window is
            // kept in errorWin. Only an empty or null result refreshes the trade.
            var rl = (IList)DB.Call("sales.TradeEdit.uploadAddrBySpecifyRawTrade", tradeStatusToHandle, tradeId, rawTradeId);
            if (rl != null && rl.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "更新失败原因",
                    Key = "order_id",
                    Head = new TupleList{
                { "order_no","订单编号"},
                { "error","错误原因"}},
                    DblClick = OnDblClickErrorList,
                    Rows = rl
                });
            }
            else
            {
                this.RefreshTrade(tradeId);
            }
        }

        [Command("#mnu_need_make_invoice")]
        [MouseClick("#mnu_need_make_invoice")]
        void OnCommandNeedMakeInvoice(Element e)
        {
            // The need-invoice handlers all call Invoice with 2 as the first number. They differ
            // only in the second (1 here, 2 and 3 below) and share the same texts. Making invoices
            // uses 1 and 0.
            BatchProcess(tradeIds => this.Invoice(tradeIds, 2, 1), "确定选中订单都需要开发票吗？", "设置发票类型失败原因", false, false, this.isNeedRefreshSetting);
        }
        [Htmlayout.Click("#btn_make_invoice")]
        [Command("#mnu_make_invoice")]
        void OnCommandMakeInvoice(Element e)
        {
            BatchProcess(tradeIds => this.Invoice(tradeIds, 1, 0), "确定选中订单都开发票吗？", "订单开具发票操作结果", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_red_invoice")]
        void OnCommandFincheck(Element e)
        {
            // Despite its name, this handler issues red-letter invoices by calling RedInvoice with
            // 1. The handler further below calls it with 2, which its confirmation text describes
            // as marking trades as not needing an invoice.
            this.BatchProcess(tradeIds => this.RedInvoice(tradeIds, 1), "确定选中订单都开红字发票吗？", "订单开具红字发票操作结果", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_need_make_vat_invoice")]
        [MouseClick("#mnu_need_make_vat_invoice")]
        void OnCommandNeedMakeVatInvoice(Element e)
        {
            BatchProcess(tradeIds => this.Invoice(tradeIds, 2, 2), "确定选中订单都需要开发票吗？", "设置发票类型失败原因", false, false, this.isNeedRefreshSetting);
        }


        [Command("#mnu_need_make_vat_invoice_specia")]
        [MouseClick("#mnu_need_make_vat_invoice_specia")]
        void OnCommandNeedMakeVatInvoiceSpecia(Element e)
        {
            BatchProcess(tradeIds => this.Invoice(tradeIds, 2, 3), "确定选中订单都需要开发票吗？", "设置发票类型失败原因", false, false, this.isNeedRefreshSetting);
        }

        [Htmlayout.Command("#mnu_need_red_make_invoice")]
        [Htmlayout.MouseClick("#mnu_need_red_make_invoice")]
        void OnCommandNeedRedMakeInvoice(Htmlayout.Element e)
        {
            this.BatchProcess(tradeIds => this.RedInvoice(tradeIds, 2), "确定选中订单都设置为不需要开具发票吗？", "设置订单不需要开具发票操作结果", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_reserve_stock")]
        [MouseClick("#mnu_reserve_stock")]
        void OnCommandReserveStock(Element e)
        {
            BatchProcess(tradeIds => this.ReserveStock(tradeIds), "确定优先占用库存吗？", "占用库存失败原因", false, false, this.isNeedRefreshSetting);
        }

        [Command("#mnu_cancel_prior_reserve")]
        [MouseClick("#mnu_cancel_prior_reserve")]
        void OnCommandCancalPriorReserve(Element e)
        {
            // Cancelling the prior reservation reuses the error-list title of the reserve handler.
            BatchProcess(tradeIds => this.CancalPriorReserve(tradeIds), "取消优先占用库存吗？", "占用库存失败原因", false, false, this.isNeedRefreshSetting);
        }
        [Command("#mnu_release_stock")]
        [MouseClick("#mnu_release_stock")]
        void OnCommandReleaseReserveStock(Element e)
        {
            BatchProcess(tradeIds => this.ReleaseReserveStock(tradeIds), "确定释放库存吗？", "释放库存占用失败原因", false, false, this.isNeedRefreshSetting);
        }


        [Htmlayout.Click("#btn_batch_trade_invoice")]
        void OnClickTradeInvoice()
        {
            // Electronic invoices go through the force-enabled batch helper. GetForceInvoicePwd
            // supplies the password, and the lambda passes a null payer, so each trade is invoiced
            // on its own data. The helper also receives the force label, a right name and the
            // success text.
            BatchForceProcessSuccessTips<string>(
                (tradeIds, forcePwd) => this.TradeInvoice(tradeIds, null, forcePwd),
                GetForceInvoicePwd,
                "确定选中订单都开电子发票吗",
                "开票失败原因",
                true,
                "强制开票",
                "sales_mgr_query_batch_invoice_force",
                false,
                "创建成功，请在发票管理中查看"
                );
        }


        [Htmlayout.MouseClick("#btn_batch_trade_invoice_to_one")]
        void OnClickTradeInvoiceToOne()
        {
            // The selection is checked before the payer dialog, so an empty selection never opens
            // it. The payerInfo filled by the dialog is captured by the lambda and sent for every
            // trade in the batch.
            var selectedTradeIds = this.Q("#trade_list").SelectedRowsId();
            if (selectedTradeIds.Count == 0)
            {
                this.Alert("请选择批量对一方开票的订单", "青禾订单系统");
                return;
            }
            var payerInfo = new PayerParams();
            if (this.DoModal<InvoicePayerInfoWindow, PayerParams>(null, payerInfo) != IDOK)
            {
                return;
            }
            BatchForceProcessSuccessTips<string>(
                (tradeIds, forcePwd) => this.TradeInvoice(tradeIds, payerInfo, forcePwd),
                GetForceInvoicePwd,
                "确定选中订单都开电子发票吗",
                "开票失败原因",
                true,
                "强制开票",
                "sales_mgr_query_batch_invoice_force",
                false,
                "创建成功，请在发票管理中查看"
                );

        }

        /// <summary>
        /// Makes a single server call for the whole list and returns its result as an IList.
        /// payerInfo may be null, as in the per-trade invoice handler above.
        /// </summary>
        protected IList TradeInvoice(List<int> tradeIds, PayerParams payerInfo, string forcePwd)
        {
            return (IList)DB.Call("finance.invoice.InvoiceOrder.batchCreateInvoice", tradeIds, payerInfo, forcePwd);
        }

        [Htmlayout.Command("#mnu_upload_remark")]
        [Htmlayout.Click("#mnu_upload_remark")]
        void OnCommandUpLoadRemark()
        {
            var ids = this.Q("#trade_list").SelectedRowsId();
            int id_count = ids.Count;
            if (id_count == 0)
            {
                this.Alert("请选择订单", "青禾订单系统");
                return;
            }
            // Trim and AllowEmpty let the remark be blank after trimming, so a flag can be written
            // back without any remark text.
            var pInput = new TextInput() { Title = "追加备注", Trim = true, AllowEmpty = true};
            // Flag options are keyed by integers; the default -1 is the option that writes no flag
            // back.
            var pSelect = new SelectInput()
            {
                Title = "选择标旗",
                Options = new List<KeyValuePair<int, string>>
            {
                new KeyValuePair<int,string>(-1,"不回写" ),
                new KeyValuePair<int, string>(0, "灰色旗子" ),
                new KeyValuePair<int, string>(1, "红色旗子" ),
                new KeyValuePair<int, string>(2, "黄色旗子" ),
                new KeyValuePair<int, string>(3, "绿色旗子" ),
                new KeyValuePair<int, string>(4, "蓝色旗子" ),
                new KeyValuePair<int, string>(5, "紫色旗子" ),
            },
                Value = -1
            };

            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pInput, pSelect }) == IDOK)
            {
                var remark = pInput.Value;
                var flagColor = pSelect.Value;

                // The upload runs inside a DB.Protect scope created with true and 180 * 1000.
                // Failures are listed by order number and reason.
                using (DB.Protect(true, 180 * 1000))
                {
                    var rl = (IList)DB.Call("sales.TradeQuery.uploadRemark", ids, flagColor, remark);
                    if (rl != null && rl.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "回传备注和标旗失败原因",
                            Key = "order_id",
                            Head = new TupleList{
                        { "order_no","订单编号"},
                        { "error","错误原因"}},
                            Rows = rl
                        });
                    }
                }
                // The trade list reloads after the protected scope ends, whether or not failures
                // were listed.
                this.Q("#trade_list").DbRefresh();
            }
        }
        /// <summary>
        /// Opens on a row double-click, a button or a menu. A missing or hidden checked row is
        /// rejected first. Then bTradeEdit being false returns silently without any message.
        /// </summary>
        [Htmlayout.DblClickTR("#trade_list>tr")]
        [Htmlayout.Click("#btn_modify,#mnu_modify")]
        [Command("#mnu_modify")]
        protected void OnModifyTrade(Element e)
        {
            var checked_tr = this.Q("#trade_list > tr:checked:not([hidden])");
            if (checked_tr == null)
            {
                this.Alert("选择订单无效，请重新选择!", "青禾订单系统");
                return;
            }
            if (!bTradeEdit)
            {
                return;
            }
            string right = string.Empty;
            int tradeType = 0;
            // The status maps to a required right and an editor mode. For example, statuses 24 to
            // 27 all need sales_preorder_modify and open in PREORDER mode. Status 0 needs no
            // right, and any unlisted status keeps an empty right and tradeType 0, which skips the
            // right check.
            switch (tradeStatusToHandle)
            {
                case 30:
                    right = "sales_check_modify";
                    tradeType = (int)TradeModifyWindow.TradeType.CHECK;
                    break;
                case 23:
                    right = "sales_mgr_exception_modify";
                    tradeType = (int)TradeModifyWindow.TradeType.EXCEPTION;
                    break;
                case 24:
                case 25:
                case 26:
                case 27:
                    right = "sales_preorder_modify";
                    tradeType = (int)TradeModifyWindow.TradeType.PREORDER;
                    break;
                case 0:
                    tradeType = (int)TradeModifyWindow.TradeType.LOGISTICS_RETRY_QUEUE;
                    break;
            }
            if (!right.Equals(string.Empty)&&!ModelUtils.HasRight(right))
            {
                this.Alert("权限不足", "青禾订单系统");
                return;
            }

            int tradeId = checked_tr.RecId();

            //在修改前校验，如果这个订单不可编辑，则弹出这个订单不可编辑的提示
            DB.Call("sales.TradeEdit.checkEditable", tradeStatusToHandle, tradeId);

            // Goods editing is disabled for trades whose platform_id FxUtils.isFx accepts; a
            // missing platform_id reads as 0.
            bool goodsModify = !FxUtils.isFx(checked_tr.GetData("platform_id", 0).ToInteger());
            var pInput = new TradeModifyParams
            {
                TradeId = tradeId,
                NotCheck = this.notCheck,
                GoodsModify = goodsModify,
                TradeType = tradeType,
                gitfRightType = giftRightType
            };
            // Only an OK result refreshes the edited trade and reloads the goods list.
            if (this.DoModal<TradeModifyWindow, TradeModifyParams>(null, pInput) == IDOK)
            {
                this.RefreshTrade(tradeId);
                this.Q("#goods_list").DbRefresh();
            }
        }

        [Command("#mnu_to_exception")]
        void OnToExceptionTrade()
        {
            // The queue-transfer handlers pass true for both flags, unlike the refresh and invoice
            // handlers.
            BatchProcess(tradeIds => this.ToExceptionTrade(tradeIds), "确定将订单转入异常单吗？", "转异常单失败原因", true, true, this.isNeedRefreshSetting);
        }

        [Command("#mnu_to_handing_preorder")]
        void OnToHandingPreorder()
        {
            BatchProcess(tradeIds => this.ToHandingPreorder(tradeIds), "确定将订单转入待处理预订单吗?", "转待处理预订单失败原因", true, true, this.isNeedRefreshSetting);
        }

        [Command("#mnu_to_queue_preorder")]
        void OnToQueuePreorder()
        {
            // Moving trades to the pending-allocation queue can need the force-check password.
            // GetForceCheckPwd is passed in for that, along with the force label and a null right
            // name.
            BatchProcessWithForce<string>(
                (tradeIds, forcePwd) => ToQueuePreorder(tradeIds, forcePwd),
                GetForceCheckPwd,
                "确定将订单转入待分配预订单吗?",
                "转待分配预订单失败原因",
                true,
                "强制审核",
                null,
                true,
                this.isNeedRefreshSetting
            );
        }

        [Command("#mnu_to_exchange_preorder")]
        void OnToExchangePreorder()
        {
            BatchProcess(tradeIds => this.ToExchangePreorder(tradeIds), "确定将订单转入换货预订单吗?", "转换货预订单失败原因", true, true, this.isNeedRefreshSetting);
        }

        [Command("#mnu_turnto_retry_logistics_queue")]
        void OnTurntoRetryLogisticsQueue()
        {
            BatchProcess(tradeIds => this.TurntoRetryLogisticsQueue(tradeIds), "确定将订单转入自动重选物流队列吗?", "自动转入重选物流队列失败原因", true, true, this.isNeedRefreshSetting);
        }

        /// <summary>
        /// Returns the selected ids, or null when nothing is selected or the user declines. Callers
        /// must check for null. A null or empty msg skips the confirmation entirely.
        /// </summary>
        protected List<int> PrepareTrades(string msg)
        {
            var ids = this.Q("#trade_list").SelectedRowsId();
            int id_count = ids.Count;
            if (id_count == 0)
            {
                this.Alert("请选择订单", "青禾订单系统");
                return null;
            }

            if (!string.IsNullOrEmpty(msg))
            {
                if (!this.Confirm(msg, "青禾订单系统"))
                {
                    return null;
                }
            }
            return ids;
        }

        /// <summary>
        /// Returns the force-check password for force operations. The setting is read from the
        /// server only once and then cached in the nullable forceCheckPwdOpen. Later calls reuse
        /// that value without querying again.
        /// </summary>
        protected string GetForceCheckPwd(Window owner)
        {
            // A null value means the setting has not been read yet; after the first call it holds
            // true or false.
            if (forceCheckPwdOpen == null)
            {
                this.forceCheckPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_check_force_check_pwd");
            }

            if (!(bool)forceCheckPwdOpen)
            {
                //不需要密码也把函数的结果设值，修改后没刷新数据库的情况下也能达到要求
                return "1";
            }

            //不管是审核还是取消审核都需要二次强制审核密码
            var pInput = new TextInput() { Title = "请输入强制审核密码:", Password = true };
            // The prompt is opened with the owner passed in, not with this window.
            if (DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] { pInput }) == IDOK)
            {
                return pInput.Value;
            }

            // A cancelled prompt throws a bare Exception instead of returning a value, so no
            // string is produced that could be taken for a password or for the "1" used when no
            // password is set.
            throw new Exception();
        }
    }
}
