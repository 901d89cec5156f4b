/*
 * Runs the search step of a refund stock-in window. Depending on the chosen search type, it looks
 * up a refund by logistics number, SN, buyer mobile, buyer nick or raw order number through
 * DB.Call. When there are several matches it lets the user pick one in modal windows, fills the
 * form and goods table, and switches the input to barcode scanning. A search that finds nothing
 * keeps the typed value in its field and sets retainRefundInfo, which changes how much the next
 * search clears. The same fields (tradeId, tradeIdScs, currentCustomerId, selectCustomerId,
 * tradeIds, tradeOrderIds) are shared by the search branches, addRefundInfo and the decrypt
 * handler. Warehouse, stock-in warehouse and zone selects form a chain in which each change
 * cascades to the next and is saved in LDB.Cfg under a key built from its parent's id.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
namespace LorreZo.Control
{
    internal partial class SmartRefundStockinWindow : BaseWindow<object>
    {
        /// <summary>
        /// Search button handler, and the single entry point for every search type; barcode, SN and
        /// logistics searches finish inside their own branch, while mobile, nick and raw-number
        /// searches fall through to the shared lookup at the end.
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // With consign warehouse mode on, a search may start without a warehouse, because
            // CheckUseConsignWarehouse can pick one from the loaded goods.
            if (warehouseId == 0 && !useConsignWarehouse)
            {
                ShowErrMsg("请先选择入库仓！", false, errAttention);
                return;
            }
            // When a goods case is required, it must have been scanned into #goods_case by
            // OnScanGoodsCase first; focus moves to the scan box so the user can scan it straight
            // away.
            if (needCaseNo && Q("#goods_case").StringValue == string.Empty)
            {
                ShowErrMsg("未扫描筐号！", false, errAttention);
                Q("#goods_case_scan").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            int searchType = Q("#search_type").IntegerValue;
            string searchValue = searchValueElement.StringValue.Trim();

            // An empty search clears the form; an empty mobile search also steps the type over to
            // nick name.
            if (string.IsNullOrEmpty(searchValue))
            {
                ClearUiInfo(CLEAR_FLAG_ZERO);
                if (searchType == SEARCH_BY_MOBILE)
                {
                    ChangeSearchType(SEARCH_BY_NICK_NAME);
                }
                return;
            }

            // SpecialBarcodeHandle returning true means it consumed the value itself, so no lookup
            // is made.
            if (SpecialBarcodeHandle(searchValue))
            {
                return;
            }

            // Recording starts on the first non-empty, non-special value, before both barcode
            // scans and refund lookups.
            if (!openVideoRecord)
            {
                BeginRecordVideo();
            }

            // In barcode mode the value is a goods scan against the already loaded refund, not a
            // refund lookup; the box is emptied ready for the next scan.
            if (searchType == SEARCH_BY_BARCODE)
            {
                ScanGoodsBarcode(searchValue);
                searchValueElement.SetValue(string.Empty);
                return;
            }

            // retainRefundInfo is true after a search that found nothing and left its value in a
            // form field; the two flag values choose which parts of the UI are cleared in that
            // case and after a normal load.
            if (retainRefundInfo)
            {
                ClearUiInfo(3);
            }
            else
            {
                ClearUiInfo(27);
            }

            if (searchValue == null)
            {
                ShowErrMsg("请输入查询内容！", false, errAttention);
                return;
            }

            // refundInfo stays null unless a refund is really loaded, and the remark, subtitle and
            // other checks further down test it.
            IDictionary<string, object> refundInfo = null;
            if (searchType == SEARCH_BY_LOGISTICS)
            {
                // The goods table and any trade or customer picked by an earlier search are reset
                // before the lookup, so nothing from the previous refund carries over.
                clearTable();
                bool isException = false;
                try
                {
                    searchValue = RefundUtils.subStrByKey(searchValue, keyWordList, 7);//单号带换行符会导致无法识别
                    // The lookup is limited by the current stock-in warehouse and zone, which the
                    // select chain at the end of this file keeps in step.
                    IList<object> refundInfoList = (IList<object>)DB.Call("wms.stockin.SmartRefund.findRefundListByLogisticsNo", searchValue, stockinWarehouseId, stockinZoneId);
                    tradeId = 0;
                    tradeIds = null;
                    selectCustomerId = 0;
                    tradeOrderIds= null;
                    // Nothing found: the number is kept in #logistics_no, and the input moves on
                    // to barcode (only if skipbarcode is set and the saved default search type is
                    // logistics) or else to mobile search.
                    if (refundInfoList == null || refundInfoList.Count == 0)
                    {
                        retainRefundInfo = true;
                        if (skipbarcode && LDB.Cfg.Get("smart_refund_search_type", SEARCH_BY_LOGISTICS) == SEARCH_BY_LOGISTICS)
                        {
                            ChangeSearchType(SEARCH_BY_BARCODE);
                        }
                        else
                        {
                            ChangeSearchType(SEARCH_BY_MOBILE);
                        }
                        Q("#logistics_no").SetValue(searchValue, true);
                        ClearUiInfo(CLEAR_FLAG_ZERO);
                        ShowErrMsg("没找到数据", false, errAttention);
                    }
                    else if (refundInfoList.Count == 1)
                    {
                        retainRefundInfo = false;
                        refundInfo = (IDictionary<string, object>)refundInfoList[0];
                        List<object> refundGoodsList = (List<object>)refundInfo["goods_list"];
                        // The direct (int) cast needs customer_id to be a boxed int and throws
                        // InvalidCastException otherwise; the other ids go through ToInteger.
                        currentCustomerId = (int)refundInfo["customer_id"];
                        currentSearchType = SEARCH_BY_LOGISTICS;
                        currentSearchValue = searchValue;
                        tradeId = refundInfo["ref_trade_id"].ToInteger();
                        // The trade id is appended to tradeIdScs, whereas addRefundInfo rebuilds
                        // that list from the goods rows.
                        tradeIdScs.Add(tradeId);
                        OnInitRefundGoodsWeightInfo();
                        AddGoodsList(refundGoodsList);    //填充列表
                        Q("#logistics_no").SetValue(searchValue, true);
                        Q("#buyer_nick").SetValue(refundInfo["buyer_nick"], true);
                        Q("#customer_buy_num").SetValue(refundInfo["trade_count"], true);
                        Q("#return_mobile").SetValue(refundInfo["receiver_mobile"], true);
                        Q("#return_name").SetValue(refundInfo["receiver_name"], true);
                        Q("#api_trade_cs_remark").SetValue(refundInfo["raw_cs_remark"], true);
                        Q("#refund_reason").SetValue(refundInfo["raw_refund_reason"], true);//退款原因
                        Q("#refund_type_info").SetValue(refundInfo["refund_type_info"], true);
                        Q("#shop_name").SetValue(refundInfo["shop_name"], true);
                        // fillPropByTidShop runs after the tid and shop name are both set, so it
                        // reads both.
                        Q("#tid").SetValue(refundInfo["tid"], true);//必须要在店铺名称之后
                        fillPropByTidShop();
                        Q("#logistics_name").SetValue(refundInfo["return_logistics_name"].ToString(), true);
                        Q("#refund_erp_reason").SetValue(refundInfo["reason_id"].ToInteger(), true);
                        ChangeSearchType(SEARCH_BY_BARCODE);
                        ClearUiInfo(CLEAR_FLAG_ZERO);
                        fuzzyReceiverInfo();
                        // allRows holds the sc-code rows already recorded for these trades; when
                        // there are any, the goods rows are disabled.
                        allRows = (IList)DB.Call("wms.sc.StockGoodsScCode.getScCodeByTradeIds",tradeIdScs);
                        // The stock-in numbers are copied automatically only when the trades have
                        // no sc codes, the refund has trade_logistics set and fillStockinNum is
                        // on.
                        if (allRows.Count == 0 && refundInfo["trade_logistics"].ToBool() && fillStockinNum )
                        {
                            OnClickCopyNum();
                        }
                        if (allRows.Count != 0)
                        {
                            setRowsDisabled();
                        }
                        CheckUseConsignWarehouse(refundGoodsList);
                    }
                    else
                    {
                        //弹出窗口
                        SmartRefundSelectOrderParams param = new SmartRefundSelectOrderParams() { refundInfoList = refundInfoList };
                        // Several refunds share the number, so the user picks one. Cancelling
                        // leaves refundInfo null and the form unfilled. The fill below matches the
                        // single-match case, except that it neither sets #refund_erp_reason nor
                        // auto-copies the stock-in numbers.
                        if (DoModal<SmartRefundSelectOrderWindow, SmartRefundSelectOrderParams>(null, param) == IDOK)
                        {
                            retainRefundInfo = false;
                            refundInfo = param.refundInfo;
                            List<object> refundGoodsList = (List<object>)refundInfo["goods_list"];
                            currentCustomerId = (int)refundInfo["customer_id"];
                            currentSearchType = SEARCH_BY_LOGISTICS;
                            currentSearchValue = searchValue;
                            tradeId = refundInfo["ref_trade_id"].ToInteger();
                            tradeIdScs.Add(tradeId);
                            OnInitRefundGoodsWeightInfo();
                            AddGoodsList(refundGoodsList);    //填充列表
                            Q("#logistics_no").SetValue(searchValue, true);
                            Q("#buyer_nick").SetValue(refundInfo["buyer_nick"], true);
                            Q("#customer_buy_num").SetValue(refundInfo["trade_count"], true);
                            Q("#return_mobile").SetValue(refundInfo["receiver_mobile"], true);
                            Q("#return_name").SetValue(refundInfo["receiver_name"], true);
                            Q("#api_trade_cs_remark").SetValue(refundInfo["raw_cs_remark"], true);
                            Q("#refund_reason").SetValue(refundInfo["raw_refund_reason"], true);//退款原因
                            Q("#refund_type_info").SetValue(refundInfo["refund_type_info"], true);
                            Q("#shop_name").SetValue(refundInfo["shop_name"], true);
                            Q("#tid").SetValue(refundInfo["tid"], true);//必须要在店铺名称之后
                            fillPropByTidShop();
                            Q("#logistics_name").SetValue(refundInfo["return_logistics_name"].ToString(), true);
                            ChangeSearchType(SEARCH_BY_BARCODE);
                            ClearUiInfo(CLEAR_FLAG_ZERO);
                            fuzzyReceiverInfo();
                            allRows = (IList)DB.Call("wms.sc.StockGoodsScCode.getScCodeByTradeIds",tradeIdScs);
                            if (allRows.Count != 0)
                            {
                                setRowsDisabled();
                            }
                            CheckUseConsignWarehouse(refundGoodsList);
                        }
                    }

                    // These message steps also run when nothing was found. copyLogisticsNo
                    // overwrites #refund_message, and the steps after it append to the result. For
                    // example, number 123 and logistics name X give "----123--[X]", followed by
                    // the refund remark when fillRefundRemark is on.
                    if (copyLogisticsNo)
                    {
                        Q("#refund_message").SetValue("----" + searchValue, true);
                    }

                    string logisticsName = Q("#logistics_name").StringValue;
                    if (copyLogisticsName && logisticsName != string.Empty)
                    {
                        string msg = Q("#refund_message").StringValue;
                        Q("#refund_message").SetValue(msg + "--[" + logisticsName + "]", true);
                    }
                    // refundInfo is null when nothing was found or the selection dialog was
                    // cancelled; then there is no remark to add.
                    if (fillRefundRemark && refundInfo != null && refundInfo["remark"].ToString() != string.Empty)
                    {
                        string msg = Q("#refund_message").StringValue;
                        Q("#refund_message").SetValue(msg + refundInfo["remark"], true);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the lookup or fill clears the order info and shows the full
                    // exception text twice: in the error message and in the timed errorTip popup.
                    ClearUiInfo(CLEAR_FLAG_ORDER_INFO);
                    isException = true;
                    ShowErrMsg(ex.ToString());
                    errorTip(ex.ToString());
                }
                // After a lookup without exceptions, the searched number is shown enlarged for
                // 1500 ms.
                if (!isException && logisticsNoEnlarge)
                {
                    Q("#logistics_no_tip > div").SetValue(searchValue, true);
                    Q("#logistics_no_tip").SetAttr("show", string.Empty, true);
                    Window.SetTimeout(() => Q("#logistics_no_tip").RemoveAttr("show"), 1500);
                }
                // forceStockinNumCiteExpectNum copies the numbers whatever the lookup result,
                // unlike the conditional copy in the single-match case.
                if (forceStockinNumCiteExpectNum)
                {
                    OnClickCopyNum();
                }
                OnRefreshStockNum();
                OnLoadRefundSwapGoodsInfo();
                OnInitRefreshGoodsActualWeightInfo();
                // Subtitles for the video are fetched only when a refund was loaded, keyed by
                // search type, value and tid.
                if (refundInfo!=null)
                {
                    SetSubtitleVideo(DB.Rows("setting.Video.videoSmartRefundShowSubtitlesGet",SEARCH_BY_LOGISTICS, searchValue, refundInfo["tid"]));
                }

                OnAfterLoadCheck();
                return;
            }
            else if (searchType == SEARCH_BY_SN)
            {
                // SN search resets the same selection state as logistics search, but expects a
                // single refund record rather than a list.
                clearTable();
                tradeId = 0;
                tradeIds = null;
                selectCustomerId = 0;
                tradeOrderIds = null;

                refundInfo = (IDictionary<string, object>)DB.Call("wms.stockin.SmartRefund.findRefundListBySn", searchValue, stockinWarehouseId, stockinZoneId);
                // Unlike the other not-found paths, this one leaves retainRefundInfo and the
                // search type unchanged.
                if (refundInfo == null)
                {
                    ShowErrMsg("没找到数据", false, errAttention);
                    return;
                }
                // isFx follows the platform of the loaded refund, and stays as set until the next
                // refund is loaded.
                int platformIdTmp = refundInfo["platform_id"].ToInteger();
                if (FxUtils.isFx(platformIdTmp))
                {
                    isFx = true;
                }
                else
                {
                    isFx = false;
                }
                retainRefundInfo = false;
                addRefundInfo(refundInfo, searchType, searchValue);
                OnRefreshStockNum();
                OnLoadRefundSwapGoodsInfo();
                // The SN goods are added after addRefundInfo has filled the goods table, and the
                // numbers are copied after that.
                AddSnGoods(searchValue);
                if (forceStockinNumCiteExpectNum)
                {
                    OnClickCopyNum();
                }
                OnAfterLoadCheck();
                return;
            }
            else if (searchType == SEARCH_BY_MOBILE || searchType == SEARCH_BY_NICK_NAME)
            {
                if (searchType == SEARCH_BY_MOBILE)
                {
                    clearTable();
                }
                clearTable();

                // The customer and trade picks from any earlier search are reset, so the lookups
                // below start from zero and null.
                tradeId = 0;
                tradeIds = null;
                selectCustomerId = 0;
                tradeOrderIds = null;
                // Matching customers come first; the refund lookup is then narrowed to the chosen
                // customer.
                IList<object> customerList = (IList<object>)DB.Call("wms.stockin.SmartRefund.findCustomerByPhoneOrNickList", searchValue, searchType);
                // No customer: the typed mobile or nick is put into its field, made editable and
                // no longer marked fuzzy, so it can be stored with a refund entered by hand.
                if (customerList != null && customerList.Count == 0)
                {
                    ClearUiInfo(CLEAR_FLAG_GOODS_DETAIL);
                    if (searchType == SEARCH_BY_MOBILE)
                    {
                        Q("#return_mobile").SetValue(searchValue, true).RemoveAttr("fuzzy").SetState(0, ElementState.STATE_READONLY, true);
                        Q(".show_plain[plainType=2]").RemoveAttr("fuzzy");
                        if (skipbarcode && LDB.Cfg.Get("smart_refund_search_type", SEARCH_BY_MOBILE) == SEARCH_BY_MOBILE)
                        {
                            ChangeSearchType(SEARCH_BY_BARCODE);
                        }
                        else
                        {
                            // Without the skipbarcode shortcut, a mobile search moves to the next
                            // search type by numeric value.
                            ChangeSearchType(searchType + 1);
                        }
                    }
                    else
                    {
                        Q("#buyer_nick").SetValue(searchValue, true).RemoveAttr("fuzzy").SetState(0, ElementState.STATE_READONLY, true);
                        Q(".show_plain[plainType=0]").RemoveAttr("fuzzy");
                        // A nick search switches only under the skipbarcode setting; otherwise the
                        // type stays on nick.
                        if (skipbarcode && LDB.Cfg.Get("smart_refund_search_type", SEARCH_BY_NICK_NAME) == SEARCH_BY_NICK_NAME)
                        {
                            ChangeSearchType(SEARCH_BY_BARCODE);
                        }
                    }
                    retainRefundInfo = true;
                    ShowErrMsg("没找到数据", false, errAttention);
                    return;
                }
                // A single customer is taken without asking. With several, a picker opens;
                // cancelling it leaves selectCustomerId at 0.
                if (customerList.Count == 1)
                {
                    IDictionary<string, object> customerInfo = (IDictionary<string, object>)customerList[0];
                    selectCustomerId = customerInfo["customer_id"].ToInteger();
                }
                else
                {
                    //弹出窗口
                    SmartRefundSelectCustomerParams param = new SmartRefundSelectCustomerParams() { refundInfoList = customerList };
                    if (DoModal<SmartRefundSelectCustomerWindow, SmartRefundSelectCustomerParams>(null, param) == IDOK)
                    {
                        selectCustomerId = param.selectCustomerId;
                    }
                }
            }



            // Mobile and nick searches may narrow the lookup further by trade and trade-order ids.
            if (searchType == SEARCH_BY_MOBILE || searchType == SEARCH_BY_NICK_NAME)
            {
                clearTable();

                IList<object> tradeList = (IList<object>)DB.Call("wms.stockin.SmartRefund.queryRefundTradeList", searchValue, searchType, this.selectCustomerId);
                // Only more than four trades bring up the goods picker. For example, 5 trades open
                // it, while 4 pass null ids to the lookup. Cancelling the picker also leaves the
                // ids null.
                if (tradeList != null && tradeList.Count > 4)
                {
                    //弹出窗口
                    tradeIds = null;
                    tradeOrderIds = null;
                    SmartRefundSelectGoodsParams param = new SmartRefundSelectGoodsParams() { searchValue = searchValue, selectType = searchType, selectCustomerId = selectCustomerId };
                    if (DoModal<SmartRefundSelectGoodsWindow, SmartRefundSelectGoodsParams>(null, param) == IDOK)
                    {
                        tradeIds = param.tradeList;
                        tradeOrderIds = param.tradeOrderIdList;
                    }
                }
            }

            // Only mobile, nick and raw order number reach here with a lookup; any other type
            // returns without one.
            switch (searchType)
            {
                case SEARCH_BY_MOBILE:
                    refundInfo = (IDictionary<string, object>)DB.Call("wms.stockin.SmartRefund.findRefundListByPhone", searchValue, tradeIds, tradeOrderIds, stockinWarehouseId, stockinZoneId, selectCustomerId);
                    break;
                case SEARCH_BY_NICK_NAME:
                    refundInfo = (IDictionary<string, object>)DB.Call("wms.stockin.SmartRefund.findRefundListByNick", searchValue, tradeIds, tradeOrderIds, stockinWarehouseId, stockinZoneId, selectCustomerId);
                    break;
                case SEARCH_BY_RAW_NO:
                    refundInfo = (IDictionary<string, object>)DB.Call("wms.stockin.SmartRefund.findRefundListByTid", searchValue, stockinWarehouseId, stockinZoneId);
                    break;
                default:
                    return;
            }

            // Not found: mobile and nick keep the typed value editable in the form, and a
            // raw-number search moves the type on like the customer case above.
            if (refundInfo == null)
            {
                switch (searchType)
                {
                    case SEARCH_BY_MOBILE:
                        Q("#return_mobile").SetValue(searchValue, true).RemoveAttr("fuzzy").RemoveAttr("virtual_mobile").SetState(0, ElementState.STATE_READONLY, true);
                        Q(".show_plain[plainType=2]").RemoveAttr("fuzzy");
                        break;
                    case SEARCH_BY_NICK_NAME:
                        Q("#buyer_nick").SetValue(searchValue, true).RemoveAttr("fuzzy").SetState(0, ElementState.STATE_READONLY, true);
                        Q(".show_plain[plainType=0]").RemoveAttr("fuzzy");
                        break;
                    case SEARCH_BY_RAW_NO:
                        if (skipbarcode && LDB.Cfg.Get("smart_refund_search_type", SEARCH_BY_RAW_NO) == SEARCH_BY_RAW_NO)
                        {
                            ChangeSearchType(SEARCH_BY_BARCODE);
                        }
                        else
                        {
                            ChangeSearchType(searchType + 1);
                        }
                        break;
                }
                retainRefundInfo = true;
                ShowErrMsg("没找到数据", false, errAttention);
                return;
            }

            // From here on, the path matches the SN branch: set isFx, fill through addRefundInfo,
            // copy if forced, refresh, then run the server check.
            int platformId = refundInfo["platform_id"].ToInteger();
            if (FxUtils.isFx(platformId))
            {
                isFx = true;
            }
            else
            {
                isFx = false;
            }
            retainRefundInfo = false;
            addRefundInfo(refundInfo, searchType, searchValue);
            if (forceStockinNumCiteExpectNum)
            {
                OnClickCopyNum();
            }
            OnRefreshStockNum();
            OnLoadRefundSwapGoodsInfo();
            OnAfterLoadCheck();
        }

        /// <summary>
        /// Sends every goods row to the server-side creation check for currentCustomerId, and shows
        /// any warning string it returns; a null return means nothing to report.
        /// </summary>
        private void OnAfterLoadCheck()
        {
            // A checkRefundType of 1 turns this check off.
            if (checkRefundType == 1)
            {
                return;
            }

            List<Dictionary<string, object>> goodsList = new List<Dictionary<string, object>>();

            // Each row is turned into a dictionary of its spec, defect, counts, trade order,
            // remark, position, batch, dates and actual weight.
            foreach (Element er in goodsDetailList.Rows())
            {
                decimal stockinNum = er.Field("stockin_num").DecimalValue;
                int tradeOrderId = er.GetData("trade_order_id", 0);
                decimal refundNum = er.Field("refund_num").DecimalValue;
                Dictionary<string, object> goods = new Dictionary<string, object>();
                goods["spec_id"] = er.GetData("spec_id", 0);
                goods["defect"] = er.GetData("defect", 0);
                goods["refund_num"] = refundNum;
                goods["stockin_num"] = stockinNum;
                goods["trade_order_id"] = tradeOrderId;
                goods["remark"] = er.Field("remark").StringValue;
                goods["position_id"] = er.GetData("position_id", 0);
                // A missing batch id defaults to -1 rather than the 0 used for the other ids.
                goods["batch_id"] = er.GetData("batch_id", -1);
                goods["expire_date"] = er.Field("expire_date").StringValue;
                goods["production_date"] = er.Field("production_date").StringValue;
                goods["actual_weight"] = er.Field("actual_weight").DecimalValue;
                goodsList.Add(goods);
            }

            string msgWarning = (string)DB.Call("wms.stockin.SmartRefund.checkCreate", currentCustomerId, goodsList);
            if (msgWarning != null)
            {
                Alert(msgWarning);
            }
        }

        /// <summary>
        /// Recomputes the actual weight of each live goods row, skipping deleted, header and filter
        /// rows.
        /// </summary>
        private void OnInitRefreshGoodsActualWeightInfo()
        {
            this.ForEach((Element o) =>
            {
                refreshSeletrActualWeight(o);
            }, "#stock_refund_goods_detail>tr:not([deleted]):not(.header):not(.lv_filter)");
        }

        /// <summary>
        /// A '*' in the nick, receiver name or mobile marks it as masked. The field becomes
        /// read-only, and its .show_plain button gets the fuzzy attribute; plainType 0, 1 and 2
        /// match the three fields as in OnClickPlain.
        /// </summary>
        private void fuzzyReceiverInfo()
        {
            if (Q("#buyer_nick").StringValue.Contains("*"))
            {
                Q("#buyer_nick").SetAttr("fuzzy").SetState(ElementState.STATE_READONLY, 0, true);
                Q(".show_plain[plainType=0]").SetAttr("fuzzy", true, true);
            }
            if (Q("#return_mobile").StringValue.Contains("*"))
            {
                Q("#return_mobile").SetAttr("fuzzy").SetState(ElementState.STATE_READONLY, 0, true);
                Q(".show_plain[plainType=2]").SetAttr("fuzzy", true, true);
            }
            if (Q("#return_name").StringValue.Contains("*"))
            {
                Q("#return_name").SetAttr("fuzzy").SetState(ElementState.STATE_READONLY, 0, true);
                Q(".show_plain[plainType=1]").SetAttr("fuzzy", true, true);
            }

        }

        /// <summary>
        /// Shows the error text in the #error_tip popup and hides it again after 1500 ms.
        /// </summary>
        private void errorTip(string error)
        {
            Q("#error_tip > div").SetValue(error, true);
            Q("#error_tip").SetAttr("show", string.Empty, true);
            Window.SetTimeout(() => Q("#error_tip").RemoveAttr("show", true), 1500);
        }

        /// <summary>
        /// Reveals one masked field of the loaded trade (tradeId) when its .show_plain button is
        /// clicked. Any other plainType value does nothing.
        /// </summary>
        [Click(".show_plain")]
        void OnClickPlain(Element e)
        {
            int plainType = e.AttrInt("plainType");
            string tag;
            string zalnozaCodeKey;

            if (plainType == 0)
            {
                tag = "#buyer_nick";
                zalnozaCodeKey = "buyer_nick";
            }
            else if (plainType == 1)
            {
                tag = "#return_name";
                zalnozaCodeKey = "receiver_name";
            }
            else if (plainType == 2)
            {
                tag = "#return_mobile";
                zalnozaCodeKey = "receiver_mobile";
            }
            else
            {
                return;
            }
            // A report type above 0 means decrypting needs a decrypt type and expiry from
            // DecryptSettingWindow. Cancelling that window aborts; otherwise both values stay 0.
            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", tradeId);
            int decryptType = 0;
            int decryptExpire = 0;
            if (reportType > 0)
            {
                DecryptSettingParam data = new DecryptSettingParam() { ReportType = reportType };
                if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, data) == IDOK)
                {
                    decryptType = data.DecryptType;
                    decryptExpire = data.ExpireDate;
                }
                else
                {
                    return;
                }
            }
            // An event id is fetched first and passed along with the plain-text request.
            string eventId = Utils.CallFxgEventId();
            IDictionary<string, object> result = (IDictionary<string, object>)DB.Call("sales.TradeQuery.getTradePlain", 
                tradeId, zalnozaCodeKey, decryptType, decryptExpire, eventId);
            string deCode = string.Empty;
            // When pdd_decode is false, the plain value is read from pwd directly. Otherwise it is
            // fetched through CallPddGetPlain using the shop, tid, field and account the server
            // returned.
            if (!result["pdd_decode"].ToBool())
            {
                deCode = result["pwd"].ToString();
            }
            else
            {
                deCode = Utils.CallPddGetPlain(result["shop_id"].ToString(), result["tid"].ToString(),
                    result["pwd"].ToString(), result["field"].ToString(), result["account"].ToString(), "0");
            }
            // The field is made editable and no longer marked fuzzy; removing "changed" keeps the
            // revealed value from counting as a user edit.
            e.RemoveAttr("fuzzy", true);
            Q(tag).SetState(0, ElementState.STATE_READONLY, true).SetValue(deCode, true).RemoveAttr("changed", true).RemoveAttr("fuzzy", true);
        }

        /// <summary>
        /// Shared fill for the SN, mobile, nick and raw-number paths. It loads the refund's goods,
        /// ids and receiver fields, appends the message parts, and records which search produced
        /// the refund.
        /// </summary>
        private void addRefundInfo(IDictionary<string, object> refundInfo, int selectTypeIn, string searchValue)
        {
            tradeId = refundInfo["ref_trade_id"].ToInteger();
            List<object> refundGoodsList = (List<object>)refundInfo["goods_list"];
            AddGoodsList(refundGoodsList);    //填充列表
            // tradeIdScs is rebuilt from each goods row's trade_id, because one refund's goods can
            // come from several trades; the sc-code lookup then covers all of them.
            tradeIdScs = new List<int>();
            foreach (object goodsRefund in refundGoodsList)
            {
                IDictionary<string, object> refundGoods = (IDictionary<string, object>)goodsRefund;
                tradeIdScs.Add(refundGoods["trade_id"].ToInteger());
            }
            allRows = (IList)DB.Call("wms.sc.StockGoodsScCode.getScCodeByTradeIds",tradeIdScs);
            if (allRows.Count != 0)
            {
                setRowsDisabled();
            }

            // The search box is emptied and switched to barcode, so the next scan adds goods to
            // this refund.
            searchValueElement.SetValue(string.Empty);
            ChangeSearchType(SEARCH_BY_BARCODE);
            Q("#buyer_nick").SetValue(refundInfo["buyer_nick"], true);
            Q("#customer_buy_num").SetValue(refundInfo["trade_count"], true);
            Q("#return_mobile").SetValue(refundInfo["receiver_mobile"], true);
            Q("#return_name").SetValue(refundInfo["receiver_name"], true);
            Q("#api_trade_cs_remark").SetValue(refundInfo["raw_cs_remark"], true);
            Q("#refund_type_info").SetValue(refundInfo["refund_type_info"], true);
            Q("#shop_name").SetValue(refundInfo["shop_name"], true);
            // Unlike the logistics path, refund_message is only appended to here and never reset
            // with a "----" prefix.
            string logisticsName = refundInfo["return_logistics_name"].ToString();
            Q("#tid").SetValue(refundInfo["tid"], true);//必须要在店铺名称之后
            fillPropByTidShop();
            Q("#logistics_name").SetValue(logisticsName, true);
            fuzzyReceiverInfo();

            if (copyLogisticsName && logisticsName != string.Empty)
            {
                string msg = Q("#refund_message").StringValue;
                Q("#refund_message").SetValue(msg + "--[" + logisticsName + "]", true);
            }
            if (fillRefundRemark && refundInfo["remark"].ToString() != string.Empty)
            {
                string msg = Q("#refund_message").StringValue;
                Q("#refund_message").SetValue(msg + refundInfo["remark"], true);
            }
            // currentCustomerId is used by OnAfterLoadCheck, which runs after this fill in both
            // callers. The same (int) cast rule applies as in the logistics path.
            currentCustomerId = (int)refundInfo["customer_id"];
            currentSearchType = selectTypeIn;
            currentSearchValue = searchValue;

            CheckUseConsignWarehouse(refundGoodsList);
        }

        /// <summary>
        /// Active only with consign warehouse mode and at least one goods row. If all goods share
        /// the first row's warehouse_id, that warehouse is selected without a confirm. For example,
        /// ids 3,3 select warehouse 3, while 3,5 ask the user to choose by hand.
        /// </summary>
        private void CheckUseConsignWarehouse(List<object> goodsList)
        {
            //如果商家开启全国入库后，检查所有商品是否来自相同寄售仓，是否有修改仓库权限，自动切换到寄售仓
            if (useConsignWarehouse && goodsList.Count > 0)
            {
                IDictionary<string, object> goods = (IDictionary<string, object>)goodsList[0];
                int firstWarehouseId = goods["warehouse_id"].ToInteger();
                bool allTheSame = goodsList.TrueForAll(o =>
                     {
                         IDictionary<string, object> item = (IDictionary<string, object>)o;
                         return item["warehouse_id"].ToInteger() == firstWarehouseId;
                     });
                if (!allTheSame)
                {
                    ShowErrMsg("发货仓库不一致，请手动选择入库仓", false, errAttention);
                    return;
                }
                Q("#warehouse_list").SetValue(firstWarehouseId);
                ChangeWarehouse(false);
                // A warehouseId of 0 after the switch is reported as missing permission for that
                // shipping warehouse.
                if (warehouseId == 0)
                {
                    ShowErrMsg("无发货仓库权限，请手动选择入库仓", false, errAttention);
                    return;
                }
            }
        }

        /// <summary>
        /// Scans a goods case for the current warehouse. caseId falls back to 0 when the returned
        /// row has no rec_id. The code goes into #goods_case, which the search handler checks when
        /// needCaseNo is set.
        /// </summary>
        [Click("#goods_case_scan")]
        void OnScanGoodsCase(Element el)
        {
            string goodsCase = el.StringValue.Trim();
            if (goodsCase == string.Empty)
            {
                Alert("请输入筐号");
                return;
            }

            Row goodsCaseRow = DB.Row("wms.GoodsCase.scan", warehouseId, goodsCase);
            caseId = goodsCaseRow.GetValue<string, object>("rec_id", 0).ToInteger();

            Q("#goods_case").SetValue(goodsCase);
            el.SetValue(string.Empty);
        }

        /// <summary>
        /// The reason editor is modal; the #refund_erp_reason options are reloaded from the
        /// database afterwards, so newly added reasons show up.
        /// </summary>
        [Click("#btn_reason")]
        void OnClickReason()
        {
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.SALES_REFUND);
            Q("#refund_erp_reason").DbRefresh();
        }

        /// <summary>
        /// Edits the refund-remark reasons, then reloads the same #refund_erp_reason select as the
        /// handler above.
        /// </summary>
        [Click("#btn_refund_reason")]
        void OnClickRefundReason()
        {
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.REFUND_REMARK);
            Q("#refund_erp_reason").DbRefresh();
        }

        [SelectChanged("#warehouse_list")]
        void OnChangeWarehouse()
        {
            ChangeWarehouse();
        }

        /// <summary>
        /// Head of the select chain: warehouse, then stock-in warehouse, then zone, then default
        /// position. confirm is false when CheckUseConsignWarehouse switches the warehouse.
        /// </summary>
        private void ChangeWarehouse(bool confirm = true)
        {
            int newWarehouseId = Q("#warehouse_list").IntegerValue;
            // Each warehouse remembers its own stock-in warehouse under a config key ending in its
            // id. For example, warehouse 12 reads "smart_refund_stockin_warehouse_id12", and gets
            // 0 if nothing is saved.
            Q("#stockin_warehouse_list").SetValue(LDB.Cfg.Get("smart_refund_stockin_warehouse_id" + newWarehouseId, 0));
            var oldWarehouse = (IDictionary<string, object>)DB.Call("setting.Warehouse.getSimple", warehouseId);
            var newWarehouse = (IDictionary<string, object>)DB.Call("setting.Warehouse.getSimple", newWarehouseId);

            // Asks only when a warehouse was already chosen and the new one exists. Declining
            // restores the select and keeps the old warehouseId.
            if (warehouseId > 0 && newWarehouse != null && confirm && !Confirm("是否把仓库从 " + oldWarehouse["name"] + " 修改成 " + newWarehouse["name"] + " ？"))
            {
                Q("#warehouse_list").SetValue(warehouseId);
                return;
            }
            // warehouseId is set before OnChangeInWarehouse, so the stock-in choice is saved under
            // the new warehouse's key.
            LDB.Cfg["smart_refund_warehouse_id"] = newWarehouseId;
            warehouseId = newWarehouseId;
            OnChangeInWarehouse();
            // The scanned case was looked up against the old warehouse, so it is cleared; the
            // rows' stock flags are dropped and the stock numbers refreshed.
            Q("#goods_case").SetValue(string.Empty);
            goodsDetailList.Rows().ForEach(e => e.RemoveAttr("stock_flag"));
            OnRefreshStockNum();
        }

        [SelectChanged("#stockin_warehouse_list")]
        void OnChangeInWarehouse()
        {
            // The zone list is rebound for the new stock-in warehouse, and that warehouse is saved
            // for the current warehouse.
            stockinWarehouseId = Q("#stockin_warehouse_list").IntegerValue;
            Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", stockinWarehouseId);
            LDB.Cfg["smart_refund_stockin_warehouse_id" + warehouseId] = stockinWarehouseId;
            // The saved zone for this stock-in warehouse is restored (0 if none), and
            // OnStockinZoneChange is called directly to carry the change on.
            Q("#zone_list").SetValue(LDB.Cfg.Get("smart_refund_stockin_zone_id" + stockinWarehouseId, 0));
            OnStockinZoneChange();
        }

        [SelectChanged("#zone_list")]
        void OnStockinZoneChange()
        {
            // The zone is saved per stock-in warehouse, and the default position is filled from
            // it.
            stockinZoneId = Q("#zone_list").IntegerValue;
            LDB.Cfg["smart_refund_stockin_zone_id" + stockinWarehouseId] = stockinZoneId;
            FillDefaultPosition();
        }
    }
}
