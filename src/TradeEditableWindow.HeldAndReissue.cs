/*
 * Adds batch trade operations, detail-field display helpers and menu handlers for
 * held-responsibility records, copy, reissue, logistics tracking and distribution-warehouse
 * queries to the trade editing window. Each one-line wrapper forwards a list of trade ids to a
 * named DB.Call procedure and returns the result cast to IList. Most wrappers also pass the shared
 * tradeStatusToHandle field, which OnClickBatchOperate overwrites from the selected row's
 * trade_status. Most menu and click handlers read the checked rows of #trade_list or #goods_list,
 * stop with an Alert when a required selection or precondition is missing, and then open a modal
 * window with a parameter object. After batch dialogs return IDOK, errors read back from that
 * parameter object are shown in an ErrorListWindow kept in errorWin, and the list is reloaded with
 * DbRefresh.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;


namespace LorreZo.Control
{
    abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Each wrapper below only forwards its arguments to the named procedure and casts the
        /// result straight to IList. A null result therefore comes back as null, and a result that
        /// is not a list throws InvalidCastException. These first five send no trade status, and
        /// ClearBadAndRevert passes a literal 0 ahead of the ids.
        /// </summary>
        protected System.Collections.IList RejectRefund(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.rejectRefund", tradeIds);
        protected System.Collections.IList ReplaceGoodsByCsRemark(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.batchReplaceGoodsByRemark", tradeIds);
        protected System.Collections.IList SimpleReplaceGoodsByCsRemark(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.batchSimpleReplaceGoodsByRemark", tradeIds);
        /// <summary>
        /// type is forwarded unchanged after the ids.
        /// </summary>
        protected System.Collections.IList ReplaceGoodsByStock(List<int> tradeIds, int type) => (System.Collections.IList)DB.Call("sales.TradeEdit.batchReplaceGoodsByStock", tradeIds, type);
        protected System.Collections.IList ClearBadAndRevert(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.clearBadAndRevert", 0, tradeIds);

        /// <summary>
        /// From here on, most wrappers put tradeStatusToHandle first, so their result depends on
        /// whichever status the field holds at call time, such as the status OnClickBatchOperate
        /// last read from the selected row. RefreshUnmerge and SetPriorConsign omit the status, and
        /// RefreshDepositSupplement passes it after the ids instead.
        /// </summary>
        protected System.Collections.IList RefreshArea(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshArea", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshLogistics(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshLogistics", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshWarehouse(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshWarehouse", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshPackage(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshPackage", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshLabels(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshLabels", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshFenxiaoWarehouse(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshFenxiaoWarehouse", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshTradeSuiteInfo(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.batchRefreshTradeSuiteInfo", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshGoodsInfo(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshGoodsInfo", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshReceiverArea(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshReceiverArea", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshUnmerge(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshUnmerge", tradeIds);
        protected System.Collections.IList RefreshAddr(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshAddrByRemark", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList RefreshAddrByRawTrade(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.refreshAddrByRawTrade", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList ReserveStock(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.reserveStock", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList CancalPriorReserve(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.cancelPriorReserve", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList ReleaseReserveStock(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.releaseReserveStock", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList ToExceptionTrade(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.toExceptionTrade", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList ToHandingPreorder(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.toHandingPreorder", tradeStatusToHandle, tradeIds);
        /// <summary>
        /// forceCheckPwd is passed through as a third argument after the ids.
        /// </summary>
        protected System.Collections.IList ToQueuePreorder(List<int> tradeIds, string forceCheckPwd) => (System.Collections.IList)DB.Call("sales.TradeEdit.toQueuePreorder", tradeStatusToHandle, tradeIds,forceCheckPwd);
        protected System.Collections.IList ToActivatePreorder(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.toActivatePreorder", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList ToExchangePreorder(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.toExchangePreorder", tradeStatusToHandle, tradeIds);
        protected System.Collections.IList TurntoRetryLogisticsQueue(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.TradeEdit.turntoRetryLogisticsQueue", tradeStatusToHandle, tradeIds);
        /// <summary>
        /// RedInvoice and Invoice append their extra integers after the ids, in the order given.
        /// </summary>
        protected System.Collections.IList RedInvoice(List<int> tradeIds, int x) => (System.Collections.IList)DB.Call("sales.TradeEdit.makeRedInvoice", tradeStatusToHandle, tradeIds, x);
        protected System.Collections.IList Invoice(List<int> tradeIds, int type, int invoiceType) => (System.Collections.IList)DB.Call("sales.TradeEdit.makeInvoice", tradeStatusToHandle, tradeIds, type, invoiceType);
        protected System.Collections.IList SetPriorConsign(List<int> tradeIds, bool isPrior) => (System.Collections.IList)DB.Call("sales.TradeEdit.setPriorConsign", tradeIds, isPrior);
        protected System.Collections.IList RefreshDepositSupplement(List<int> tradeIds) => (System.Collections.IList)DB.Call("sales.DepositSupplement.refreshTradeDepositSupplement", tradeIds, tradeStatusToHandle);
        /// <summary>
        /// Returns null without calling the database when tradeMergeCheckIsCpsAndHome reports true
        /// for these ids, so callers must accept a null result as well as the usual IList.
        /// </summary>
        protected System.Collections.IList BatchMerge(List<int> tradeIds)
        {
            if(tradeMergeCheckIsCpsAndHome(tradeIds))
            {
                return null;
            }

            return (System.Collections.IList)DB.Call("sales.TradeEdit.batchMerge", tradeStatusToHandle, tradeIds);
        }

        /// <summary>
        /// Uses the same guard as BatchMerge and differs only in the procedure name, so both merge
        /// paths reject the same id sets before reaching the database.
        /// </summary>
        protected System.Collections.IList BatchMergeSelectTrade(List<int> tradeIds)
        {
            if (tradeMergeCheckIsCpsAndHome(tradeIds))
            {
                return null;
            }

            return (System.Collections.IList)DB.Call("sales.TradeEdit.batchMergeSelectTrade", tradeStatusToHandle, tradeIds);
        }

        /// <summary>
        /// Marks masked values in the #trade_detail form. The receiver_mobile field first loses its
        /// virtual_mobile attribute. Then each of the five fields whose text contains an asterisk
        /// gets an empty fuzzy attribute, and fields without an asterisk are not touched.
        /// </summary>
        protected void UpdatePhoneFuzzy()
        {
            Element e = Q("#trade_detail").Field("receiver_mobile");
            e.RemoveAttr("virtual_mobile");
            string mobile = e.StringValue;
            // For example, a mobile shown as 138****1234 contains '*' and is tagged, while a fully
            // visible number is left as is.
            if (mobile.Contains(@"*"))
            {
                e.SetAttr("fuzzy",string.Empty);
            }
            Element tel = Q("#trade_detail").Field("receiver_telno");
            string telno = tel.StringValue;
            if (telno.Contains(@"*"))
            {
                tel.SetAttr("fuzzy", string.Empty);
            }
            Element f = Q("#trade_detail").Field("buyer_nick");
            string buyerNick = f.StringValue;
            if (buyerNick.Contains(@"*"))
            {
                f.SetAttr("fuzzy", string.Empty);
            }
            Element frn = Q("#trade_detail").Field("receiver_name");
            string receiverName = frn.StringValue;
            if (receiverName.Contains(@"*"))
            {
                frn.SetAttr("fuzzy", string.Empty);
            }
            Element fra = Q("#trade_detail").Field("receiver_address");
            string receiverAddress = fra.StringValue;
            if (receiverAddress.Contains(@"*"))
            {
                fra.SetAttr("fuzzy", string.Empty);
            }
        }

        /// <summary>
        /// Handles mouse-up on any of the five masked fields. One handler serves all of them and
        /// tells them apart by the element's field attribute.
        /// </summary>
        [MouseUp("#receiver_mobile,#receiver_telno,#receiver_name,#receiver_address,#buyer_nick")]
        protected void OnShowPhone(Element e, MouseArguments evt)
        {
            // A click on the field text is ignored; only a click on the field's icon continues.
            if (!evt.IsOnIcon)
            {
                return;
            }
            // The trade id comes from the trade_detail element's data and defaults to 0 when
            // absent. It is passed to setPddVirtualFields together with the clicked element and
            // its field name.
            int trade_id = Q("[name=trade_detail]").GetData("trade_id", 0);

            new PddViewCheckWindow().setPddVirtualFields(e, 0, trade_id, e.Attr("field"), false);
        }
        
        /// <summary>
        /// 发起新挂账
        /// </summary>
        [Command("#mnu_new_held_responsible")]
        void OnClickNewHeldResponsible()
        {
            // Only a checked row that is not hidden counts. Q returns a single element here, so
            // the record is started for one trade only, and null means nothing usable is checked.
            Element tr = Q("#trade_list > tr:checked:not([hidden])");
            if(tr == null)
            {
                Alert("请选择订单");
                return;
            }
            NewHeldResponsible(tr);
        }

        /// <summary>
        /// 发起新挂账（挂主要责任人）
        /// </summary>
        [Command("#mnu_held_responsible_model > li")]
        void OnClickNewHeldResponsible(Element e)
        {
            Element tr = Q("#trade_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            // The model id is read from the clicked menu item's value attribute and forwarded
            // alongside the trade row.
            int modelID = e.Attr("value").ToInteger();
            NewHeldResponsible(tr, modelID);
        }

        /// <summary>
        /// 发起新挂账（按货品）
        /// </summary>
        [Command("#mnu_new_goods_held_responsible")]
        void OnClickNewGoodsHeldResponsible()
        {
            // The goods selection is checked before the trade selection, so when both are missing
            // the user sees the goods prompt first.
            Element tr = Q("#trade_list > tr:checked:not([hidden])");
            List<int> goods_ids = Q("#goods_list").SelectedRowsId();
            if(goods_ids.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            // goods_ids is used only for the count check. The spec ids are collected separately
            // from the checked #goods_list rows, with 0 added for a row that lacks spec_id.
            List<int> specIds = new List<int>();
            ForEach((element) =>
            {
                specIds.Add(element.GetData("spec_id", 0).ToInteger());
            }, "#goods_list > tr:checked");
            NewHeldResponsible(tr, 0, specIds);
        }

        /// <summary>
        /// 发起新挂账（挂主要责任人+按货品）
        /// </summary>
        [Command("#mnu_goods_held_responsible_model > li")]
        void OnClickNewGoodsHeldResponsible(Element e)
        {
            Element tr = Q("#trade_list > tr:checked:not([hidden])");
            // This uses the same order of checks as the goods-only variant: goods first, then the
            // trade row.
            List<int> goods_ids = Q("#goods_list").SelectedRowsId();
            if (goods_ids.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            List<int> specIds = new List<int>();
            // modelID comes from the clicked item's value, as in the trade-level model variant.
            int modelID = e.Attr("value").ToInteger();
            ForEach((element) =>
            {
                specIds.Add(element.GetData("spec_id", 0).ToInteger());
            }, "#goods_list > tr:checked");
            NewHeldResponsible(tr, modelID, specIds);
        }

        /// <summary>
        /// Builds the parameters for HeldResponsibleNewWindow from the chosen trade row and opens
        /// the window modally; the dialog result is not used here. The defaults 0 and null are what
        /// the plain trade-level menu passes. The other three entry points supply a model id, spec
        /// ids, or both.
        /// </summary>
        private void NewHeldResponsible(Element tr, int modelID = 0, List<int> specIds = null)
        {
            HeldResponsibleParams p = new HeldResponsibleParams();
            p.orderID = tr.RecId();
            // orderType is fixed to 1 for every record started from this window.
            p.orderType = 1;
            p.orderNO = tr.Field("trade_no").StringValue;
            p.modelID = modelID;
            p.specIds = specIds;
            // Missing row data falls back to 0 for the warehouse and shop ids and to an empty shop
            // name.
            p.WarehouseId = tr.GetData("warehouse_id", 0);
            p.shopId = tr.GetData("shop_id", 0);
            p.shopName = tr.GetData("shop_name", string.Empty);
            p.OrderAmount = tr.Field("goods_amount").DecimalValue;
            DoModal<HeldResponsibleNewWindow, HeldResponsibleParams>(null, p);
        }

        [Command("#mnu_copy_sales")]
        void OnCommandCopySales()
        {
            Element tr = Q("#trade_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            // Rows for which FxUtils.isFx reports true are refused before any confirmation is
            // shown.
            int platformId = tr.GetData("platform_id", 0);
            if(FxUtils.isFx(platformId))
            {
                Alert("供销订单不允许复制");
                return;
            }

            var oaidMd5 = tr.GetData("oaid_md5",string.Empty);
            // Platform 103 rows that carry a non-empty oaid_md5 need an extra confirmation, and
            // declining cancels the copy. Rows without oaid_md5 skip the prompt.
            if (platformId == 103 && oaidMd5 != string.Empty)
            {
                if (!Confirm("为保障正常获取物流单号，请勿使用美团电子面单"))
                {
                    return;
                }
            }

            // src_tids may hold several ids separated by commas, and only the first is kept. For
            // example, "T1,T2" becomes "T1", while a single id or an empty string passes through
            // unchanged.
            Dictionary<string, object> fields = tr.Fields(true, "src_tids");
            string tids = fields.GetValue<string, object>("src_tids", string.Empty).ToString();
            if (tids.Contains(","))
            {
                string[] tArray = tids.Split(',');
                tids = tArray[0];
            }

            int tradeId = tr.RecId();
            // The copy is opened with Type 4 and the first source tid; OnCommandReissueSales opens
            // the same window with Type 6.
            TradeManualParams param = new TradeManualParams() { TradeId = tradeId, Type = 4, PlatformId = platformId, Tid = tids };
            DoModal<TradeManualWindow, TradeManualParams>(null, param);
        }

        [Command("#mnu_reissue_sales")]
        void OnCommandReissueSales()
        {
            Element tr = Q("#trade_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }

            // Unlike copying, reissue has no isFx check, but it applies the same platform 103
            // oaid_md5 confirmation.
            int platformId = tr.GetData("platform_id", 0);
            var oaidMd5 = tr.GetData("oaid_md5",string.Empty);
            if (platformId == 103 && oaidMd5 != string.Empty)
            {
                if (!Confirm("为保障正常获取物流单号，请勿使用美团电子面单"))
                {
                    return;
                }
            }

            int tradeId = tr.RecId();
            Dictionary<string, object> fields = tr.Fields(true, "src_tids");
            string tids = fields.GetValue<string, object>("src_tids", string.Empty).ToString();
            // Split always yields at least one element, so tArray[0] exists even without a comma.
            // An empty src_tids gives one empty string.
            string[] tArray = tids.Split(',');
            // For platform 69, all source tids go to getNoRefundTid, and an empty answer stops
            // with a message that the original order was refunded. Every other platform simply
            // takes the first tid.
            if (platformId == 69)
			{
				tids = (string)DB.Call("sales.TradeManual.getNoRefundTid", tArray.ToList<string>());
				if (tids == string.Empty)
				{
                    Alert("该原始单号已退款，无法创建补发单！");
					return;
				}
			} 
			else
			{
				tids = tArray[0];
			}
			
            TradeManualParams param = new TradeManualParams() { TradeId = tradeId, Type = 6, PlatformId = platformId};
            // The duplicate check runs only when a tid is known. With an empty or null tid, the
            // window opens without Tid and no hasReissue query is made. When hasReissue reports
            // true, the user must confirm before another reissue is created.
            if (tids != null && tids != string.Empty)
            {
                param.Tid = tids;
                bool result = (bool)DB.Call("sales.TradeManual.hasReissue", tids, tr.GetData("platform_id", 0));
                if (result == true && !Confirm("订单已经创建过补发订单了，确认继续创建？"))
                {
                    return;
                }
            }
            DoModal<TradeManualWindow, TradeManualParams>(null, param);
        }

        [Command("#mnu_batch_reissue_sales")]
        void OnCommandBatchReissueSales()
        {
            // Any number of selected rows is accepted; only an empty selection is refused.
            List<int> ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要补发的订单");
                return;
            }
            ReissueTradeParams param = new ReissueTradeParams() { TradeIds = ids };
            if (DoModal<BatchReissueTradeWindow, ReissueTradeParams>(null, param) == IDOK)
            {
                // Errors are read from the params object after the dialog closes, and the failure
                // window is stored in errorWin. The list is reloaded whether or not errors exist.
                if (param.Errorlist != null && param.Errorlist.Count > 0)
                {
                    this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "补发订单失败原因",
                        Key = "order_id",
                        Head = new CommonUtil.TupleList()
                        {
                            { "order_no", "订单编号" },
                            { "error", "失败原因" }
                        },
                        Rows = param.Errorlist
                    });
                }
                Q("#trade_list").DbRefresh();
            }
        }

        [Command("#mnu_logistics_track")]
        void OnShowLogisticsTrade()
        {
            // Uses the checked row of #trade_list. The later Field lookups query the same selector
            // again rather than reusing tr.
            Element tr = Q("#trade_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            string logisticsNo = Q("#trade_list >tr:checked").Field("logistics_no").StringValue;
            // With no tracking number, the user is told so. If a window named
            // LogisticsTrackfastWindow is open, it is closed with EndDialog(1) before returning.
            if (logisticsNo == string.Empty)
            {
                Alert("物流单号为空");
                LogisticsTrackfastWindow logisticsTrackfastWindow = (LogisticsTrackfastWindow)Window.FromName("LogisticsTrackfastWindow");
                if (logisticsTrackfastWindow != null)
                {
                    logisticsTrackfastWindow.EndDialog(1);
                }
                return;
            }
            string receiverMobile = Q("#trade_list >tr:checked").Field("receiver_mobile").StringValue;
            // Only the last four digits of the mobile are sent. For example, 13800001234 becomes
            // 1234, while any value of four characters or fewer becomes empty.
            if (receiverMobile.Length > 4)
            {
                receiverMobile = receiverMobile.Substring(receiverMobile.Length - 4, 4);
            }
            else
            {
                receiverMobile = string.Empty;
            }

            int logisticsId = tr.GetData("logistics_id", 0);
            LogisticsTrackParams param = new LogisticsTrackParams() { logisticsId = logisticsId, logisticsNo = logisticsNo, phone = receiverMobile };
	        int shopId = tr.GetData("shop_id", 0);
	        // The shop's logistics setting decides the tracking type: a trace_type other than 3
	        // sets param.type to 1. A null record, or a missing trace_type (which defaults to 3),
	        // leaves type unchanged.
	        IDictionary<string, object> queryLogisticsAppoint = (IDictionary<string, object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointByShop", shopId, logisticsId);
	        if (queryLogisticsAppoint != null)
	        {
	        	var traceType = (int)queryLogisticsAppoint.GetValue("trace_type", 3);
	        	if (traceType != 3)
	        	{
	        		param.type = 1;
	        	}
	        }

	        // The tracking view opens through OpenNewWindow.Show with the assembled parameters.
	        OpenNewWindow.Show<Dictionary<string, object>>(this, param);
        }

        /// <summary>
        /// Keeps #invoice_category in step with #invoice_type. SetState takes the flags to set
        /// first and the flags to clear second, so SetState(0, STATE_DISABLED) enables the field
        /// and SetState(STATE_DISABLED, 0) disables it.
        /// </summary>
        [SelectChanged("#invoice_type")]
        void OnInvoiceTypeChange()
        {
            string invoiceType = Q("#invoice_type").StringValue;
            // Only a one-character type is mapped. "2" resets the category to -1 and enables it;
            // "0" resets it to -1 and disables it; any other single character sets 0 and disables
            // it. An empty or longer value falls to the last branch: -1 and disabled.
            if (invoiceType.Length == 1)
            {
                if ("2".Equals(invoiceType))
                {
                    Q("#invoice_category").SetValue(-1);
                    Q("#invoice_category").SetState(0, ElementState.STATE_DISABLED);
                }
                else if ("0".Equals(invoiceType))
                {
                    Q("#invoice_category").SetValue(-1);
                    Q("#invoice_category").SetState(ElementState.STATE_DISABLED, 0);
                }
                else
                {
                    Q("#invoice_category").SetValue(0);
                    Q("#invoice_category").SetState(ElementState.STATE_DISABLED, 0);
                }
            }
            else
            {
                Q("#invoice_category").SetValue(-1);
                Q("#invoice_category").SetState(ElementState.STATE_DISABLED, 0);
            }
        }

        /// <summary>
        /// Handles the #delay_type selector by deriving its companion input id, #delay_type_value,
        /// from the element's own id. A type of -1 clears that input and disables it, and any other
        /// type enables it again and keeps its value.
        /// </summary>
        [SelectChanged("#delay_type")]
        void OnParamTypeChange(Element e)
        {
            int type = e.IntegerValue;
            string valueId = "#" + e.Attr("id") + "_value";
            if (type == -1)
                Q(valueId).SetValue(null).SetState(ElementState.STATE_DISABLED, 0);
            else
                Q(valueId).SetState(0, ElementState.STATE_DISABLED);
        }

        [Click("#btn_batch_operate")]
        void OnClickBatchOperate()
        {
            List<int> ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            // This assignment changes the shared tradeStatusToHandle used by the wrappers above.
            // The value comes from the single row SelectedRow returns, so a mixed selection is
            // judged by that row's status.
            tradeStatusToHandle = Q("#trade_list").SelectedRow().GetData("trade_status", 0).ToInteger();
            int status = 0;
            // Maps the trade status to a rights group: 24 to 27 use the pre-order rights, 30 the
            // check rights, and 23 the exception rights. Any other status leaves status at 0, with
            // both rights false. For example, status 25 checks sales_perorder_chg_trade_warehouse
            // and sales_perorder_chg_trade_logistics.
            switch (tradeStatusToHandle)
            {
                case 30:
                    status = 2;
                    break;
                case 23:
                    status = 3;
                    break;
                case 24:
                case 25:
                case 26:
                case 27:
                    status = 1;
                    break;
            }

            bool hasChg = false;
            bool hasChgLogistics = false;
            if (status == 1)
            {
                hasChg = ModelUtils.HasRight("sales_perorder_chg_trade_warehouse");
                hasChgLogistics = ModelUtils.HasRight("sales_perorder_chg_trade_logistics");
            }
            else if (status == 2)
            {
                hasChg = ModelUtils.HasRight("sales_check_chg_trade_warehouse");
                hasChgLogistics = ModelUtils.HasRight("sales_check_chg_trade_logistics");
            }
            else if (status == 3)
            {
                hasChg = ModelUtils.HasRight("sales_mgr_exception_chg_trade_warehouse");
                hasChgLogistics = ModelUtils.HasRight("sales_mgr_exception_chg_trade_logistics");
            }
            // Both the warehouse right and the logistics right are required. Lacking either one
            // ends with a message pointing to the context menu, before any dialog opens.
            if (hasChg && hasChgLogistics)
            {
                TradeBatchOperateParams param = new TradeBatchOperateParams();
                if (DoModal<TradeBatchOperateWindow, TradeBatchOperateParams>(null, param) != IDOK)
                    return;
                // After the options dialog returns IDOK, BatchProcessWithForce is given a callback
                // that hands the ids and force flag, together with the dialog params, to
                // batchOperate. Its string arguments are a confirmation question, a failure-list
                // title and a force label.
                BatchProcessWithForce<bool>((List<int> tradeIds, bool force) =>
                {
                    return this.batchOperate(tradeIds, param, force);
                }, BoolArgument, "确定对订单进行批量操作吗？", "订单批量操作失败原因", true, "强制修改", null, false, this.isNeedRefreshSetting);
            }
            else
            {
                Alert("无修改仓库或物流权限，请选择右键操作");
            }
        }

        [Click("#btn_wait_refresh_delay_to_time")]
        void OnQueryWaitRefreshTimeTask()
        {
            // The dialog gets the current tradeStatusToHandle, and the waiting-task count is
            // refreshed after it closes, whatever its result.
            DoModal<TradePeriodRefreshTimeWindow, int>(null, tradeStatusToHandle);
            RefreshDelayToTimeTaskNum();
        }

        /// <summary>
        /// Shows the number of pending timed-refresh tasks in #wait_refresh_time_num. When the
        /// element is absent, no database call is made. A count of 0 or less shows an empty label
        /// instead of 0.
        /// </summary>
        protected void RefreshDelayToTimeTaskNum()
        {
            Element taskNumElement = Q("#wait_refresh_time_num");
            if (taskNumElement == null) return;
            int taskNum = (int)DB.Call("sales.TradePeriodDelivery.getRefreshTimeTaskCount");
            taskNumElement.SetValue(taskNum > 0 ? taskNum.ToString() : string.Empty);
        }

        [Command("#mnu_query_fenxiao_price")]
        void OnCommandQueryFenxiaoPrice(Element e, BehaviorArguments evt)
        {
            Element tr = Q("#trade_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            TradeQueryFenxiaoPriceParams param = new TradeQueryFenxiaoPriceParams() {
                TradeId = tr.RecId(),
            };
            // A warehouse id of 0 is rejected first, before the configuration is read.
            int warehouseId = tr.GetData("warehouse_id", 0);
            if(warehouseId == 0)
            {
                Alert("未选择仓库");
                return;
            }
            // The warehouse named by the unknow_fenxiao_warehouse_id setting is refused, as is any
            // warehouse_type other than 126. The price window opens only after all three checks
            // pass.
            int unknowWarehouseId = DB.Cfg.Get("unknow_fenxiao_warehouse_id", 0).ToInteger();
            if(unknowWarehouseId == warehouseId)
            {
                Alert("未知分销代发仓不能查询");
                return;
            }
            int warehouseType = tr.GetData("warehouse_type", 0);
            if(warehouseType != 126)
            {
                Alert("不是分销委外代发仓");
                return;
            }
            
            if (DoModal<TradeQueryFenxiaoPriceWindow, TradeQueryFenxiaoPriceParams>(null, param) == IDOK)
            {
                return;
            }
        }

        [Command("#mnu_set_gx_logistics_template")]
        void OnCommandSetGxLogisticsTemplate()
        {
            Element tr = Q("#trade_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            // Applies the same three warehouse checks as the price query, in the same order and
            // with the same messages.
            int warehouseId = tr.GetData("warehouse_id", 0);
            if (warehouseId == 0)
            {
                Alert("未选择仓库");
                return;
            }
            int unknownWarehouseId = DB.Cfg.Get("unknow_fenxiao_warehouse_id", 0).ToInteger();
            if (unknownWarehouseId == warehouseId)
            {
                Alert("未知分销代发仓不能查询");
                return;
            }
            int warehouseType = tr.GetData("warehouse_type", 0);
            if (warehouseType != 126)
            {
                Alert("不是分销委外代发仓");
                return;
            }
            // The window is opened by class name with the trade id as its init parameter, and only
            // an IDOK result produces the success message.
            if (DoModal(className: "TradeQueryFenxiaoLogisticsTemplateWindow", initParams: tr.RecId()) == IDOK)
            {
                Alert("设置成功");
                return;
            }
        }

        [Command("#mnu_split_presell_time")]
        void OnClickSplitByPresellTime()
        {
            Element tradelist = Q("#trade_list");
            List<int> ids = tradelist.SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要拆分的订单");
                return;
            }
            // BatchForce supplies forcePwd to this callback, and it goes into the split window
            // with the ids and the current tradeStatusToHandle.
            this.BatchForce(forcePwd =>
            {
                TradeAutoSplitParams param = new TradeAutoSplitParams() {
                    TradeIds = ids,
                    TradeStatusToHandle = this.tradeStatusToHandle,
                    BatchForcePwd = forcePwd
                };
                // On IDOK, the failures gathered in param.ErrorList are listed, with
                // OnDblClickErrorList handling double-clicks on a row, and then the list reloads.
                if (DoModal<TradePresellSplitCustomWindow, TradeAutoSplitParams>(null, param) == IDOK)
                {
                    if (param.ErrorList != null && param.ErrorList.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = "拆分失败原因",
                            Key = "order_id",
                            Head = new CommonUtil.TupleList()
                            {
                                { "order_no", "订单编号" },
                                { "error", "错误原因" }
                            },
                            DblClick = OnDblClickErrorList,
                            Rows = param.ErrorList
                        });
                    }
                    tradelist.DbRefresh();
                }
            });
        }

        [Click("#btn_edit_label"), Command("#mnu_edit_label")]
        void OnClickEditLabel()
        {
            Element tradelist = Q("#trade_list");
            List<int> ids = tradelist.SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            // Runs inside BatchForce like the presell split, but the label window receives only
            // the trade ids.
            this.BatchForce(forcePwd =>
            {
                TradeEditParams param = new TradeEditParams()
                {
                    TradeIds = ids
                };
                // Errors and refresh follow the same pattern as the presell split.
                if (DoModal<TradeEditLabelCustomWindow, TradeEditParams>(null, param) == IDOK)
                {
                    if (param.ErrorList != null && param.ErrorList.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                        {
                            Title = "编辑失败原因",
                            Key = "order_id",
                            Head = new CommonUtil.TupleList()
                            {
                                { "order_no", "订单编号" },
                                { "error", "错误原因" }
                            },
                            DblClick = OnDblClickErrorList,
                            Rows = param.ErrorList
                        });
                    }
                    tradelist.DbRefresh();
                }
            });
        }

        /// <summary>
        /// 猫超审核报缺货回传
        /// </summary>
        [Command("#mnu_maochao_stockout_return")]
        void OnCommandMaochaoStockoutReturn()
        {
            Alert("您将对该订单进行缺货处理，此操作无法撤回。报缺货后，订单将锁定无法发货，等待猫超平台通知消费者。");
            List<int> ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            // Between 1 and 100 trades are sent in one call. A selection of 101 rows is refused
            // outright rather than sent in parts.
            if (ids.Count > 100)
            {
                Alert("单次回传不超过100单");
                return;
            }
            // The procedure returns a list of per-order errors. A non-empty list opens the failure
            // window, while an empty one shows nothing further.
            IList errorList = (IList)DB.Call("sales.TradeCheck.mochaoStockoutReturn", ids);
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "审核失败原因",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList()
                    {
                        { "order_no", "单据编号" },
                        { "error", "错误原因" }
                    },
                    Rows = errorList
                });
            }
        }
    }
}
