/*
 * Runs a window that receives stock against several purchase orders from one provider at once.
 * Choosing orders binds a per-spec summary list, a list of the orders and, on click, one order's
 * lines, and fills purchaseMap with each order's expected and assigned quantities. Typing,
 * scanning or copying a received quantity on a summary row goes through OnEditNumChange, which
 * spreads it over the orders in list order. SaveOrder rebuilds these assignments, joins them with
 * each spec's batch and date fields and sends them in one database call. Reset clears the lists
 * and all per-session state, and it runs whenever provider, warehouse or order selection changes
 * after orders are loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Htmlayout;
using fastJSON;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    using JSONObject = Dictionary<string, object>;
    using ParamDict = Dictionary<string, object>;

    /// <summary>
    /// Binds the class to its HTML view, title and fixed window size; the handler attributes on the
    /// methods below tie element selectors to events in that view.
    /// </summary>
    [Htmlayout.Window(
         View = "stock/stock_in/purchase/batch_purchase_stockin.html",
         Title = "批量采购入库",
         Style = Style.WS_OVERLAPPED,
         Width = 1024, Height = 768
     )]
    class BatchPurchaseStockinWindow : BaseWindow<object>
    {
        /// <summary>
        /// Master switch for capping received quantity at expected quantity, read from config in
        /// OnLoad; isCheckNumWithWarhouse narrows it per warehouse.
        /// </summary>
        bool isCheckNum = false;
        /// <summary>
        /// Sound source loaded in OnLoad and closed in OnUnload; null means no cue is played, so
        /// every Play call checks it first.
        /// </summary>
        private WaveOut audio = null;
        /// <summary>
        /// Voice and sound switch loaded from config in OnLoad and flipped by the checkbox handler.
        /// </summary>
        private bool openVoicePrompt = false;

        /// <summary>
        /// Purchase id to spec id to a four-slot list: [0] the order's expected quantity, [1] the
        /// quantity assigned to that order, [2] its remark, [3] the order's version id from the
        /// selection dialog. Slot 1 is written by OnEditNumChange, and SaveOrder reads all four.
        /// </summary>
        private Dictionary<int, Dictionary<int, List<object>>> purchaseMap = new Dictionary<int, Dictionary<int, List<object>>>();
        /// <summary>
        /// Id of the order whose lines are shown in #purchase_order_detail_list, so allocation
        /// changes can be mirrored there; 0 means none is shown.
        /// </summary>
        private int myPurchaseId = 0;
        /// <summary>
        /// Barcode that unlocks a new spec during scanning; it stays null unless loadMixedCodeCheck
        /// finds the mixing rule turned on for this window's type.
        /// </summary>
        protected String scanSwitchNo;
        /// <summary>
        /// Warehouses the quantity cap applies to; an empty list means it applies to every
        /// warehouse.
        /// </summary>
        List<int> checkNumWarehouseList = new List<int>();
        /// <summary>
        /// Spec locked in by the first scan while scanSwitchNo is set; -1 means nothing is locked
        /// yet.
        /// </summary>
        protected int lastScanSpecId = -1;

        /// <summary>
        /// Provider chosen in the select; 0 blocks opening the order selection dialog.
        /// </summary>
        int providerID = 0;
        /// <summary>
        /// Chooses which date field the date handlers derive: 0 derives expiry, 1 derives
        /// production date, 2 derives validity days. Other values derive nothing and only refresh
        /// the label.
        /// </summary>
        protected int dateType = 0;
        /// <summary>
        /// When 1, each day-based conversion counts one extra day, and a validity of 0 is still
        /// converted instead of being skipped.
        /// </summary>
        protected int expireProductionDateType = 0;
        /// <summary>
        /// When true, the summary list binds the query without batch and expiry columns and those
        /// cells are hidden.
        /// </summary>
        protected bool purchaseOrderStrongControll = false;
        /// <summary>
        /// Speech engine, created on first need in OnClickBarcode and disposed in OnUnload.
        /// </summary>
        protected TTS tts;

        /// <summary>
        /// With warehouse 0 only the master flag counts. Otherwise the warehouse must also be
        /// listed, unless the list is empty. Example: list {3,5}, flag on, warehouse 4 gives false;
        /// warehouse 5 gives true.
        /// </summary>
        public bool isCheckNumWithWarhouse(int warehouseId)
        {
            if (warehouseId == 0)
            {
                return isCheckNum;
            }
            return isCheckNum
                && (checkNumWarehouseList.Count == 0 || checkNumWarehouseList.Contains(warehouseId));
        }

        protected override void OnLoad()
        {
            isCheckNum = DB.Cfg.Get("stockin_purchase_check_num", false);
            string warehouseIds = DB.Cfg.Get("stockin_purchase_check_num_warehouse_id", string.Empty);
            // Splitting an empty setting yields one empty entry, and the check below skips it, so
            // an unset value leaves the list empty.
            string[] ids = warehouseIds.Split(',');
            checkNumWarehouseList.Clear();
            foreach (string id in ids)
            {
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                checkNumWarehouseList.Add(int.Parse(id));
            }
            // Shows 0 in the goods counter before any order is loaded.
            UpdateGoodsCount(string.Empty, "reset");

            Q("#purchase_order_detail_list").Xcall("attach", "purchase.PurchaseOrder.queryDetailByPurchaseIDAdapter");

            // Provides the "s" and "f" sounds that ShowErrMsg and OnClickBarcode play.
            audio = ControlUtils.LoadStdWave(this, "sf", false);

            IDictionary<string, object> _cfg = DB.Cfg.GetBatch(
                "scanf_batch_purchase_open_voice_prompt",
                "stockin_date_type",
                "purchase_order_new_strong_controll",
                "expire_production_date_type");

            // If the batch read returns null, the four fields keep their initial values (voice
            // off, types 0, no strong control).
            if (_cfg != null)
            {
                openVoicePrompt = _cfg.GetValue("scanf_batch_purchase_open_voice_prompt", false).ToBool();
                dateType = _cfg.GetValue("stockin_date_type", 0).ToInteger();
                expireProductionDateType = _cfg.GetValue("expire_production_date_type", 0).ToInteger();
                purchaseOrderStrongControll = _cfg.GetValue("purchase_order_new_strong_controll", false).ToBool();
            }

            //隐藏生产日期及有效期
            if (purchaseOrderStrongControll)
            {
                // Binds the summary list to the query without batch and expiry columns, then hides
                // those cells in each row of that list.
                Q("#order_detail_list").Xcall("attach", "purchase.PurchaseOrder.queryGroupDetailByPurchaseIDs");
                ForEach(delegate(Element tr)
                {
                    tr.ForEach(delegate(Element td)
                    {
                        td.SetStyleAttr("display", "none");
                    }, "[hf='batch_no'],[hf='validity_days'],[hf='validity_type'],[hf='production_date'],[hf='expire_date'],[hf='check_yellow_red']");
                }, "#order_detail_list");
            }
            else
            {
                // Without strong control the summary list carries batch and expiry columns, which
                // the date handlers and SaveOrder read.
                Q("#order_detail_list").Xcall("attach", "purchase.PurchaseOrder.queryGroupDetailByPurchaseIDsWithBatchExpire");
            }

            // Passes this window's type code so loadMixedCodeCheck can decide whether scan locking
            // applies here.
            loadMixedCodeCheck(10);
        }

        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            if (tts != null)
            {
                tts.Dispose();
            }
        }

        /// <summary>
        /// Sets scanSwitchNo only when the mixing rule is on, an order-type list is configured and
        /// it contains the given type. Example: list "3,10" with type 10 loads the switch barcode;
        /// with the default -1 nothing is loaded and scanSwitchNo keeps its value.
        /// </summary>
        protected void loadMixedCodeCheck(int type = -1)
        {
            if (DB.Cfg.Get("stockin_forbid_mixing", 0) == 0)
            {
                return;
            }
            string scan_type = DB.Cfg.Get("stockin_forbid_mixing_order_type", null);
            if (scan_type == null)
            {
                return;
            }
            string[] sps = scan_type == null ? null : scan_type.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (sps != null)
            {
                foreach (var j in sps)
                {
                    if (j.Equals(type.ToString()))
                    {
                        scanSwitchNo = DB.Cfg.Get("sku_switch_barcode", null);
                    }
                }
            }
        }

        /// <summary>
        /// Changing provider with orders loaded asks first and resets all loaded data; cancelling
        /// returns before providerID changes.
        /// </summary>
        [Htmlayout.SelectChanged("[qp=provider_id]")]
        void OnSelectProviderClick(Element el)
        {
            // A count above one is taken as orders being loaded in the list.
            if (Q("#purchase_order_list").ChildrenCount > 1)
            {
                if (!Confirm("更改供货商之后, 将会重置, 是否继续?"))
                {
                    return;
                }
                Reset();
            }
            providerID = el.IntegerValue;
        }

        /// <summary>
        /// The warehouse id is not stored; every handler reads it from the select when needed. This
        /// handler only guards loaded data with a confirm and Reset.
        /// </summary>
        [Htmlayout.SelectChanged("#warehouse_list")]
        void OnSelectWarehouse(Element e)
        {
            if (Q("#purchase_order_list").ChildrenCount > 1)
            {
                if (!Confirm("更改仓库之后, 将会重置, 是否继续?"))
                {
                    return;
                }
                Reset();
            }
        }

        /// <summary>
        /// Reset must run before the provider and warehouse checks, so a re-selection always starts
        /// from empty lists and an empty purchaseMap.
        /// </summary>
        [Htmlayout.Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            if (Q("#purchase_order_list").ChildrenCount > 1)
            {
                if (!Confirm("重新引用将会重置, 是否继续?"))
                {
                    return;
                }
                Reset();
            }
            if (providerID == 0)
            {
                Alert("请选择供货商");
                return;
            }
            int warehouseID = Q("#warehouse_list").IntegerValue;
            if (warehouseID == 0)
            {
                Alert("请选择入库仓库");
                return;
            }
            // The dialog is limited to this provider and warehouse and allows several orders; the
            // status and stock-in status codes are passed through as given.
            PurchaseOrderSelectParams prams = new PurchaseOrderSelectParams
            {
                Status = new int[] { 40 },
                ProviderId = providerID,
                WarehouseId = warehouseID,
                Multiple = true,
                StockinStatus = new int[] { 0, 1, 5 },
                OrderType = PurchaseOrderType.SELECTED_ORDER_TYPE
            };
            // The dialog fills prams.PurchaseOrderList only on IDOK; any other result leaves the
            // window unchanged.
            if (DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, prams, null) != IDOK)
            {
                return;
            }

            List<int> idList = new List<int>();
            // Keeps each order's version id so it can go into slot 3 of every detail entry; Add
            // expects each order to appear once in the selection.
            Dictionary<int, int> versdic = new Dictionary<int, int>();
            foreach (PurchaseOrderInfo orderInfo in prams.PurchaseOrderList)
            {
                idList.Add(orderInfo.PurchaseId);
                versdic.Add(orderInfo.PurchaseId, orderInfo.VersionId);
            }

            try
            {
                if (purchaseOrderStrongControll)
                {
                    // The summary list holds one row per spec across all chosen orders; which
                    // query binds it depends on strong control, as in OnLoad.
                    Q("#order_detail_list").DbBind("purchase.PurchaseOrder.queryGroupDetailByPurchaseIDs", idList);
                }
                else
                {
                    Q("#order_detail_list").DbBind("purchase.PurchaseOrder.queryGroupDetailByPurchaseIDsWithBatchExpire", idList);
                }

                Q("#purchase_order_list").DbBind("purchase.PurchaseOrder.queryBatchPurchaseAdapter", idList);

                // The per-order detail rows are loaded separately because the summary rows no
                // longer say how much each order expects.
                RowSet detailRows = DB.Rows("purchase.PurchaseOrder.queryDetailByPurchaseIDs", idList);
                foreach (Row detailRow in detailRows)
                {
                    int purchaseId = detailRow["purchase_id"].ToInteger();
                    Dictionary<int, List<object>> specDetails;
                    // Reuses an order's spec map if one exists, so several rows of the same order
                    // add to one map.
                    if (purchaseMap.GetValue(purchaseId, null) != null)
                    {
                        specDetails = purchaseMap[purchaseId];
                    }
                    else
                    {
                        specDetails = new Dictionary<int, List<object>>();
                    }
                    // Assigned quantity starts at 0M; a later row with the same spec in the same
                    // order replaces the earlier entry.
                    List<object> detail = new List<object> { detailRow["num"].ToDecimal(0M), 0M, detailRow["remark"], versdic[purchaseId] };
                    specDetails[detailRow["spec_id"].ToInteger()] = detail;
                    purchaseMap[purchaseId] = specDetails;
                }
                // Recomputes the counter from the summary rows, skipping the header and filter
                // rows.
                UpdateGoodsCount("#order_detail_list> tr:not(.header):not(.lv_filter)", "all");
            }
            catch (DbException e)
            {
                ShowException(e);
            }
        }

        /// <summary>
        /// Shows the clicked order's own lines, then overlays the quantities and remarks from
        /// purchaseMap so that amounts assigned by OnEditNumChange are visible.
        /// </summary>
        [Htmlayout.ClickTR("#purchase_order_list")]
        void OnClickPurchaseList()
        {
            Element selectorder = Q("#purchase_order_list > tr:checked");
            if (selectorder == null)
            {
                return;
            }
            Element order_detail_list = Q("#purchase_order_detail_list");
            // Clears the list before binding so lines of the previously shown order don't remain.
            order_detail_list.ListViewClear();

            int selectId = selectorder.RecId();

            // Remembered so later edits on the summary list can update this view as well.
            myPurchaseId = selectId;
            Q("#purchase_order_detail_list").DbBind("purchase.PurchaseOrder.queryDetailByPurchaseIDAdapter", selectId);

            if (purchaseMap.ContainsKey(selectId))
            {
                Dictionary<int, List<object>> specMap = purchaseMap[selectId];
                foreach (var item in specMap)
                {
                    int specId = item.Key;
                    // Rows are matched by their data-spec_id attribute; a spec with no row in this
                    // view is skipped.
                    Element specElement = Q(String.Format("#purchase_order_detail_list > tr[data-spec_id={0}]", specId));

                    if (specElement != null)
                    {
                        List<object> list = item.Value;
                        specElement.Field("num").SetValue(ModelUtils.ToGoodsNum(list[0]));
                        specElement.Field("in_num").SetValue(ModelUtils.ToGoodsNum(list[1]));
                        specElement.Field("remark").SetValue(list[2]);
                    }
                }
            }
        }

        /// <summary>
        /// Splits the quantity typed on a summary row across the chosen orders. The row's more_num
        /// shows received minus expected. Under the cap, an excess is refused with no change to
        /// purchaseMap. Otherwise each order in list order that holds the spec is filled up to its
        /// expected amount, and any excess goes on top of the last one.
        /// </summary>
        [Htmlayout.EditValueChanged("[field='in_num']")]
        void OnEditNumChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            // Rows whose expected quantity is marked invalid are ignored.
            if (tr.Exists("td[field='num'][invalid]"))
            {
                return;
            }

            int specId = tr.RecId();
            decimal inNum = tr.Field("in_num").DecimalValue;
            decimal num = tr.Field("num").Value.ToDecimal(0M);
            decimal moreNum = inNum - num;
            tr.Field("more_num").SetValue(ModelUtils.ToGoodsNum(moreNum));

            if (isCheckNumWithWarhouse(Q("#warehouse_list").IntegerValue) && inNum > num)
            {
                // Alerts only while the edited element has focus; when the element is not focused
                // the method still returns but stays silent.
                if ((e.GetState() & Htmlayout.ElementState.STATE_FOCUS) == Htmlayout.ElementState.STATE_FOCUS)
                {
                    Alert("入库数量不能大于预期数量");
                }
                return;
            }
            // The excess added later to the last order is never negative; a shortfall just leaves
            // later orders partly or wholly unfilled.
            if (moreNum < 0)
            {
                moreNum = 0;
            }
            Element lastElement = null;
            // Example: orders A (expects 5) then B (expects 3), row num 8, inNum 10. A gets 5 and
            // 5 remain, B gets 3, and moreNum is 2, so B ends at 5. Every matching order gets its
            // slot 1 rewritten on each call.
            ForEach(delegate(Element element)
            {
                int recid = element.RecId();
                if (purchaseMap.ContainsKey(recid) && purchaseMap[recid].ContainsKey(specId))
                {
                    if (inNum >= 0)
                    {
                        decimal totalNum = purchaseMap[recid][specId][0].ToDecimal(0M);
                        if (inNum >= totalNum)
                        {
                            inNum -= totalNum;
                            purchaseMap[recid][specId][1] = totalNum;
                        }
                        else
                        {
                            purchaseMap[recid][specId][1] = inNum;
                            inNum = 0;
                        }
                    }
                    lastElement = element;
                }
            }, "#purchase_order_list>tr:not(.header):not([deleted])");

            // lastElement is the last listed, non-deleted order holding this spec; if none holds
            // it, nothing is assigned.
            if (lastElement != null && moreNum > 0)
            {
                purchaseMap[lastElement.RecId()][specId][1] = moreNum + (decimal)purchaseMap[lastElement.RecId()][specId][1];
            }

            // Refreshes the row of the order shown in the detail view, if it contains this spec,
            // so it shows the new assignment.
            if (myPurchaseId != 0 && purchaseMap.ContainsKey(myPurchaseId))
            {
                Dictionary<int, List<object>> specMap = purchaseMap[myPurchaseId];
                if (specMap.ContainsKey(specId))
                {
                    Element otherElemnt = Q(String.Format("#purchase_order_detail_list > tr[data-spec_id={0}]", specId));

                    if (otherElemnt != null)
                    {
                        otherElemnt.Field("num").SetValue(ModelUtils.ToGoodsNum(specMap[specId][0]));
                        otherElemnt.Field("in_num").SetValue(ModelUtils.ToGoodsNum(specMap[specId][1]));
                        otherElemnt.Field("remark").SetValue(specMap[specId][2]);
                    }
                }
            }

            UpdateGoodsCount("#order_detail_list> tr:not(.header):not(.lv_filter)", "all");
        }

        /// <summary>
        /// Copies each row's expected quantity into its received quantity and re-runs allocation
        /// per row, so every order gets exactly its expected amount.
        /// </summary>
        [Htmlayout.Click("#btn_get_ordercount")]
        void OnClickCopyOrderCount()
        {
            ForEach(delegate(Element element)
            {
                object num = element.Field("num").Value;
                element.Field("in_num").SetValue(num);
                OnEditNumChange(element);
            }, "#order_detail_list>tr:not(.header):not(.lv_filter):not([deleted])");
        }

        /// <summary>
        /// Stores the checkbox state at once through LDB.Cfg under the key OnLoad reads, so it also
        /// becomes the current setting.
        /// </summary>
        [Htmlayout.Click("#open_voice_prompt_status")]
        void OnClickChangeVoice()
        {
            openVoicePrompt = Q("#open_voice_prompt_status").BoolValue;
            LDB.Cfg["scanf_batch_purchase_open_voice_prompt"] = openVoicePrompt;
        }

        /// <summary>
        /// status true means success. With sound on, success plays "s" and shows nothing, while
        /// failure plays "f" and still alerts. With sound off, success does nothing and failure
        /// only alerts.
        /// </summary>
        private void ShowErrMsg(string messge, bool status)
        {
            bool st = true;

            if (openVoicePrompt && audio != null)
            {
                if (!status)
                {
                    audio.Play("f");
                }
                else if (status == st)
                {
                    audio.Play("s");
                    return;
                }
            }

            if (!status)
            {
                Alert(messge);
            }
        }

        [Htmlayout.Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // The input is cleared before any check, so each scan starts on an empty field even
            // when it is rejected.
            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty);
            if (string.IsNullOrEmpty(barcode))
            {
                return;
            }
            Q("#maxied_msg").SetValue(string.Empty);

            // Scanning the switch barcode unlocks the spec lock and optionally speaks a prompt; it
            // never touches quantities.
            if (scanSwitchNo != null && scanSwitchNo.Equals(barcode))
            {
                lastScanSpecId = -1;
                if (openVoicePrompt)
                {
                    try
                    {
                        // The speech engine is created on first use; any exception from creating
                        // it or speaking shows an alert and keeps the unlock.
                        if (tts == null)
                        {
                            tts = new TTS();
                        }
                        tts.Speak("切换单品");
                    }
                    catch
                    {
                        Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
                    }
                }
                return;
            }
            GoodsBriefInfo info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode,true);
            if (info == null)
            {
                ShowErrMsg("没找到该条码对应的货品", false);
                Q("#edt_barcode").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // Suite items are refused; only single specs can match summary rows.
            if (info.IsSuite)
            {
                ShowErrMsg("暂不支持组合装", false);
                Q("#edt_barcode").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // TargetNum is the quantity one scan adds, so one barcode can add more than 1.
            int specId = info.TargetId;
            int num = info.TargetNum;

            // Only visible, non-deleted summary rows can receive scans.
            Element element = Q(String.Format("#order_detail_list > tr:not(.lv_filter):not([deleted])[data-spec_id={0}]", specId));
            if (element == null)
            {
                ShowErrMsg("入库列表中没有此条码货品", false);
                Q("#edt_barcode").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // While the lock is active, the first scan after a reset or switch code fixes the
            // spec; a different spec is refused with the fail sound and a message in #maxied_msg,
            // not an alert.
            if (scanSwitchNo != null)
            {
                if (lastScanSpecId == -1)
                {
                    lastScanSpecId = specId;
                }
                else
                {
                    if (!lastScanSpecId.Equals(specId))
                    {
                        if (openVoicePrompt && audio != null)
                        {
                            audio.Play("f");
                        }
                        Q("#maxied_msg").SetValue("货品与上次扫描不同，请先扫描切换条码", true);
                        return;
                    }
                }
            }

            decimal cmpNum = element.Field("num").DecimalValue;
            decimal inNum = element.Field("in_num").DecimalValue;
            // Example: in_num 4, TargetNum 6 gives 10; with the cap on and 8 expected, the scan is
            // refused and in_num stays 4.
            decimal ultNum = inNum + num;
            if (isCheckNumWithWarhouse(Q("#warehouse_list").IntegerValue) && ultNum > cmpNum)
            {
                ShowErrMsg("入库数量不能大于预期数量", false);
                return;
            }
            element.Field("in_num").SetValue(ModelUtils.ToGoodsNum(ultNum));

            // The row's in_num is set first, then allocation reads it back from the row.
            OnEditNumChange(element);
            ShowErrMsg(string.Empty, true);
        }

        /// <summary>
        /// "reset" sets the counter to 0; "all" sums the non-empty in_num fields of the rows
        /// matched by selector. Any other type does nothing.
        /// </summary>
        private void UpdateGoodsCount(string selector, string type)
        {
            if (type == "reset")
            {
                Q("#goods_count").SetValue(0, true);
            }
            else if (type == "all")
            {
                decimal total = 0;
                ForEach(delegate(Element element)
                {
                    string value = element.Q("[field=in_num]").StringValue;
                    if (!string.IsNullOrEmpty(value))
                    {
                        // decimal.Parse uses the current culture, so the field text must be a
                        // plain number in that format.
                        total += decimal.Parse(value);
                    }
                }, selector);
                Q("#goods_count").SetValue(total, true);
            }
        }

        /// <summary>
        /// Checks the form, re-runs allocation for every summary row, then sends one entry per
        /// order and spec whose assigned quantity is above 0. Returns true only when the database
        /// call succeeds; false after an alert or a shown exception.
        /// </summary>
        private bool SaveOrder(bool isSubmit)
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return false;
            }

            if (!Validate())
            {
                return false;
            }

            decimal allnum = 0;
            Dictionary<int, List<object>> specBatchExpire = new Dictionary<int, List<object>>();

            bool isToOldPurchase = DB.Cfg.Get("purchase_return_stockin_to_old_purchase", false);
            // Both settings are read fresh here; the check at 544 uses them without the
            // per-warehouse filter.
            bool isCheckNum = DB.Cfg.Get("stockin_purchase_check_num", false);

            ForEach(delegate(Element element)
            {
                decimal cmpNum = element.Field("num").DecimalValue;
                decimal inNum = element.Field("in_num").DecimalValue;
                if (inNum > 0)
                {
                    allnum += inNum;
                    // Throwing AlertException ends the whole ForEach, so no later row is processed
                    // and nothing is saved.
                    if (isCheckNumWithWarhouse(warehouseId) && inNum > cmpNum)
                    {
                        throw new AlertException(element.Field("spec_no").StringValue + " 入库数量大于预期");
                    }
                }

                if (isCheckNum && isToOldPurchase && inNum > cmpNum)
                {
                    throw new AlertException("入库数量不可大于采购量");
                }
                Element el = element.Field("in_num");
                if (el != null)
                {
                    // Re-running allocation here makes purchaseMap match the current row values
                    // even if an edit event was missed.
                    OnEditNumChange(el);
                }
                int specId = element.RecId();
                // Batch, dates and remark are taken per spec from the summary row, so every order
                // holding that spec is saved with the same values.
                specBatchExpire[specId] = new List<object>
                {
                    element.Attr("data-batch_id").ToInteger(),
                    element.Field("production_date").StringValue,
                    element.Field("validity_days").IntegerValue,
                    element.Field("expire_date").StringValue,
                    element.Field("remark").StringValue
                };
            }, "#order_detail_list>tr:not(.header):not(.lv_filter):not([deleted])");

            // Rows with zero or negative quantity add nothing; the save stops if no row has a
            // positive quantity.
            if (allnum == 0)
            {
                Alert("请先填写货品入库数量");
                return false;
            }
            string remark = Q("[field='in_remark']").StringValue;
            string logisticsNo = Q("[field='logistics_no']").StringValue;
            int logisticsCompanyId = Q("#logistics_list").IntegerValue;
            List<JSONObject> dataList = new List<JSONObject>();
            foreach (var keyValue in purchaseMap)
            {
                int purchaseId = keyValue.Key;
                foreach (var item in keyValue.Value)
                {
                    int specId = item.Key;
                    List<object> list = item.Value;
                    JSONObject tempValue = new JSONObject();
                    tempValue["num"] = ModelUtils.ToGoodsNum(list[0]);
                    tempValue["in_num"] = ModelUtils.ToGoodsNum(list[1]);
                    tempValue["version_id"] = list[3];
                    tempValue["spec_id"] = specId;
                    tempValue["purchase_id"] = purchaseId;
                    tempValue["defect"] = 0;
                    // Order lines with nothing assigned are left out of the payload.
                    if (list[1].ToDecimal(0) > 0)
                    {
                        List<object> batchExpire = specBatchExpire[specId];
                        tempValue["batch_id"] = batchExpire[0];
                        tempValue["production_date"] = batchExpire[1];
                        tempValue["validity_days"] = batchExpire[2];
                        tempValue["expire_date"] = batchExpire[3];
                        tempValue["remark"] = batchExpire[4];

                        dataList.Add(tempValue);
                    }
                }
            }
            // Order ids are sent in their current list order, the same order OnEditNumChange used
            // to fill them.
            List<int> sortList = new List<int>();
            ForEach(delegate(Element e)
            {
                sortList.Add(e.RecId());
            }, "#purchase_order_list>tr:not(.header):not([deleted])");
            try
            {
                DB.Call("wms.stockin.Purchase.batchCreatePurchase", warehouseId, dataList, sortList, remark, logisticsCompanyId, logisticsNo, isSubmit);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Saves without submitting; the form is cleared only after success, so a failed save keeps
        /// the user's input.
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            if (SaveOrder(false))
            {
                Alert("保存成功");
                Reset();
            }
        }

        /// <summary>
        /// Same as saving but submits; success is shown only by the cleared form.
        /// </summary>
        [Htmlayout.Click("#btn_submit")]
        void OnClickSubmit()
        {
            if (SaveOrder(true))
            {
                Reset();
            }
        }

        /// <summary>
        /// The button sits in a cell inside a row; it returns quietly if either parent is missing.
        /// </summary>
        [Htmlayout.Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            Element td = e.Parent;
            if (td == null)
            {
                return;
            }
            Element tr = td.Parent;
            if (tr == null)
            {
                return;
            }

            int warehouseId = Q("#warehouse_list").IntegerValue;
            string spec_no = tr.Field("spec_no").StringValue;

            StockBatchSelectParams batchParams = new StockBatchSelectParams
            {
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = spec_no
            };
            // On IDOK the batch number goes into the cell, and the row gets batch_id data and a
            // changed flag; SaveOrder reads data-batch_id from the row.
            if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, batchParams, null) == IDOK)
            {
                td.Q("[field='batch_no']").SetValue(batchParams.BatchNO);
                tr.SetData("batch_id", batchParams.BatchId).SetAttr("changed", "1");
            }
        }

        /// <summary>
        /// Labels a row red, blue, yellow or green by how close expiry is. Each colour's threshold
        /// is validity times its ratio percent plus its extra days; month validity counts 30 days a
        /// month. A colour applies when now plus its threshold passes the expiry date. Red is
        /// checked first, then blue, then yellow; green otherwise.
        /// </summary>
        protected void OnEditCheckYellowRedChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            string expire_date = tr.Q("[field='expire_date']").StringValue;
            // The all-zero date marks an unset expiry; the label is left unchanged. Any other text
            // that does not parse makes DateTime.Parse throw.
            if (expire_date == "0000-00-00")
            {
                return;
            }
            int validity_type = tr.GetData("validity_type", 0);
            DateTime expireTime = DateTime.Parse(expire_date);
            int validity_days = tr.Q("td[field='validity_days']").IntegerValue;
            // The thresholds are read from config on every call, so changed settings take effect
            // on the next edit.
            IDictionary<string, object> _cfg = DB.Cfg.GetBatch(
                "stock_expire_query_yellow_ratio",
                "stock_expire_query_yellow_days",
                "stock_expire_query_blue_ratio",
                "stock_expire_query_blue_days",
                "stock_expire_query_red_ratio",
                "stock_expire_query_red_days");
            int yelowRatio = _cfg.GetValue("stock_expire_query_yellow_ratio", 0).ToInteger();
            int yelowDays = _cfg.GetValue("stock_expire_query_yellow_days", 0).ToInteger();
            int blueRatio = _cfg.GetValue("stock_expire_query_blue_ratio", 0).ToInteger();
            int blueDays = _cfg.GetValue("stock_expire_query_blue_days", 0).ToInteger();
            int redRatio = _cfg.GetValue("stock_expire_query_red_ratio", 0).ToInteger();
            int redDays = _cfg.GetValue("stock_expire_query_red_days", 0).ToInteger();
            int yflag;
            int bflag;
            int rflag;
            if (validity_type == 0)
            {
                // Example: validity 100 days, red ratio 10, red days 5 gives round(10 + 5) = 15
                // days; an expiry 12 days away makes rflag 1 and the row red.
                yflag = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round((double)validity_days * yelowRatio / 100.0 + yelowDays))), expireTime);
                bflag = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round((double)validity_days * blueRatio / 100.0 + blueDays))), expireTime);
                rflag = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round((double)validity_days * redRatio / 100.0 + redDays))), expireTime);
                if (rflag == 1)
                {
                    tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "pink");
                    tr.Q("[field='check_yellow_red']").SetValue("红标");
                }
                else if (bflag == 1)
                {
                    tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightblue");
                    tr.Q("[field='check_yellow_red']").SetValue("蓝标");
                }
                else if (yflag == 1)
                {
                    tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "yellow");
                    tr.Q("[field='check_yellow_red']").SetValue("黄标");
                }
                else
                {
                    tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightgreen");
                    tr.Q("[field='check_yellow_red']").SetValue("绿标");
                }
            }
            else
            {
                // Month validity is scaled by 30.0 before applying the same ratio and day formula;
                // example: 3 months at ratio 10 gives round(9) = 9 days.
                yflag = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round(validity_days * 30.0 * yelowRatio / 100.0 + yelowDays))), expireTime);
                bflag = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round(validity_days * 30.0 * blueRatio / 100.0 + blueDays))), expireTime);
                rflag = DateTime.Compare(DateTime.Now.Add(TimeSpan.FromDays(Math.Round(validity_days * 30.0 * redRatio / 100.0 + redDays))), expireTime);
                if (rflag == 1)
                {
                    tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "pink");
                    tr.Q("[field='check_yellow_red']").SetValue("红标");
                }
                else if (bflag == 1)
                {
                    tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightblue");
                    tr.Q("[field='check_yellow_red']").SetValue("蓝标");
                }
                else if (yflag == 1)
                {
                    tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "yellow");
                    tr.Q("[field='check_yellow_red']").SetValue("黄标");
                }
                else
                {
                    tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightgreen");
                    tr.Q("[field='check_yellow_red']").SetValue("绿标");
                }
            }
        }

        /// <summary>
        /// Runs when the production date changes. With dateType 0 it derives expiry, with 2 it
        /// derives validity days, and with 1 it derives nothing. It then refreshes the expiry
        /// label.
        /// </summary>
        [Htmlayout.SelectChanged("[field='production_date']")]
        protected void OnProductChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            DateTime productionDate;
            // An unparsable production date ends the handler without refreshing the label.
            if (!DateTime.TryParse(e.Field("production_date").StringValue, out productionDate))
            {
                return;
            }
            int validity_type = tr.Q("widget[field='validity_type']").IntegerValue;
            if (dateType == 0)
            {
                int validity_days = tr.Q("td[field='validity_days']").IntegerValue;
                // Zero validity with the default type has nothing to convert, so only the label is
                // refreshed.
                if (validity_days == 0 && expireProductionDateType == 0)
                {
                    this.OnEditCheckYellowRedChange(e);
                    return;
                }
                DateTime expireDate = new DateTime();
                if (validity_type == 0)
                {
                    // Example: validity 30 days with expireProductionDateType 1 gives expiry 31
                    // days after production; with 0 it gives 30.
                    expireDate = productionDate.Add(TimeSpan.FromDays(validity_days));
                    if (expireProductionDateType == 1)
                    {
                        expireDate = expireDate.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    // Month validity adds calendar months, so day counts follow the months'
                    // lengths.
                    expireDate = productionDate.AddMonths(validity_days);
                    expireDate = TimeZone.CurrentTimeZone.ToLocalTime(expireDate);
                }
                tr.Q("[field='expire_date']").SetValue(expireDate);
            }
            else if (dateType == 2)
            {
                string expireDate = tr.Q("[field='expire_date']").StringValue;
                if (expireDate == "0000-00-00")
                {
                    return;
                }
                int validity_days = 0;

                if (validity_type == 0)
                {
                    // Counts whole days and includes both ends. Example: expiry 10 days after
                    // production with type 0 gives 11; with type 1 it gives 10. A negative span is
                    // stored as 0.
                    validity_days = DateTime.Parse(expireDate).Subtract(productionDate).Days;
                    if (expireProductionDateType == 1)
                    {
                        validity_days -= 1;
                    }
                    validity_days = validity_days < 0 ? 0 : validity_days + 1;
                }
                else
                {
                    // Validity in months cannot be worked out from two dates, so the user is told
                    // to switch to days.
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                tr.Q("td[field='validity_days']").SetValue(validity_days);
            }
            OnEditCheckYellowRedChange(e);
        }

        /// <summary>
        /// Mirror of OnProductChange for the expiry date: with dateType 1 it derives the production
        /// date, with 2 it derives validity days, then it refreshes the label.
        /// </summary>
        [Htmlayout.SelectChanged("[field='expire_date']")]
        protected void OnExpireChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            int validity_type = tr.Q("widget[field='validity_type']").IntegerValue;
            DateTime expireDate;
            if (!DateTime.TryParse(e.Field("expire_date").StringValue, out expireDate))
            {
                return;
            }
            if (dateType == 1)
            {
                int validity_days = tr.Q("td[field='validity_days']").IntegerValue;
                if (validity_days == 0 && expireProductionDateType == 0)
                {
                    this.OnEditCheckYellowRedChange(e);
                    return;
                }
                DateTime productionDate = new DateTime();
                if (validity_type == 0)
                {
                    // This subtracts the days, the inverse of OnProductChange's forward calculation.
                    productionDate = expireDate.Subtract(TimeSpan.FromDays(validity_days));
                    if (expireProductionDateType == 1)
                    {
                        productionDate = productionDate.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    // Month validity goes back by calendar months from the expiry date.
                    productionDate = expireDate.AddMonths(-validity_days);
                    productionDate = TimeZone.CurrentTimeZone.ToLocalTime(productionDate);
                }
                tr.Q("[field='production_date']").SetValue(productionDate);
            }
            else if (dateType == 2)
            {
                string productionDate = tr.Q("[field='production_date']").StringValue;
                // With no production date set only the label is refreshed; validity is left as it
                // is.
                if (productionDate == "0000-00-00")
                {
                    this.OnEditCheckYellowRedChange(e);
                    return;
                }
                int validity_days = 0;
                if (validity_type == 0)
                {
                    validity_days = expireDate.Subtract(DateTime.Parse(productionDate)).Days;
                    if (expireProductionDateType == 1)
                    {
                        validity_days -= 1;
                    }
                }
                else
                {
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                // Same inclusive count as OnProductChange: the span plus 1, or 0 when the span is
                // negative.
                tr.Q("td[field='validity_days']").SetValue((validity_days < 0 ? 0 : validity_days + 1));
            }
            OnEditCheckYellowRedChange(e);
        }

        /// <summary>
        /// Runs when validity days change. With dateType 0 it recomputes expiry from production,
        /// with 1 it recomputes production from expiry, with 2 it only refreshes the label.
        /// </summary>
        [Htmlayout.EditValueChanged("[field='validity_days']")]
        protected void OnEditValidityChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            int validity_type = tr.Q("widget[field='validity_type']").IntegerValue;
            int validity_days = e.Field("validity_days").IntegerValue;
            if (validity_days == 0 && expireProductionDateType == 0)
            {
                this.OnEditCheckYellowRedChange(e);
                return;
            }
            // Values above 30000 are refused with an alert and nothing is derived, not even the
            // label.
            if (validity_days > 30000)
            {
                Alert("保质期太长，请调整！");
                return;
            }
            if (dateType == 0)
            {
                string productionDate = tr.Q("[field='production_date']").StringValue;
                // No production date means no expiry can be derived; only the label is refreshed.
                if (productionDate == "0000-00-00")
                {
                    this.OnEditCheckYellowRedChange(e);
                    return;
                }
                DateTime expireDate = new DateTime();
                if (validity_type == 0)
                {
                    expireDate = DateTime.Parse(productionDate).Add(TimeSpan.FromDays(validity_days));
                    if (expireProductionDateType == 1)
                    {
                        expireDate = expireDate.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    expireDate = DateTime.Parse(productionDate).AddMonths(validity_days);
                    expireDate = TimeZone.CurrentTimeZone.ToLocalTime(expireDate);
                }
                tr.Q("[field='expire_date']").SetValue(expireDate);
            }
            else if (dateType == 1)
            {
                string expireDate = tr.Q("[field='expire_date']").StringValue;
                // With no expiry date set the handler returns without refreshing the label.
                if (expireDate == "0000-00-00")
                {
                    return;
                }
                DateTime productionDate = new DateTime();
                if (validity_type == 0)
                {
                    productionDate = DateTime.Parse(expireDate).Subtract(TimeSpan.FromDays(validity_days));
                    if (expireProductionDateType == 1)
                    {
                        productionDate = productionDate.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    productionDate = DateTime.Parse(expireDate).AddMonths(-validity_days);
                    productionDate = TimeZone.CurrentTimeZone.ToLocalTime(productionDate);
                }
                tr.Q("[field='production_date']").SetValue(productionDate);
            }
            OnEditCheckYellowRedChange(e);
        }

        /// <summary>
        /// Empties all three lists and every per-session field tied to them; providerID and the
        /// chosen warehouse stay as selected.
        /// </summary>
        private void Reset()
        {
            Q("#purchase_order_list").ListViewClear();
            Q("#order_detail_list").ListViewClear();
            Q("#purchase_order_detail_list").ListViewClear();
            // A new map is built rather than cleared, so no entry from earlier orders survives.
            purchaseMap = new Dictionary<int, Dictionary<int, List<object>>>();
            myPurchaseId = 0;
            UpdateGoodsCount(string.Empty, "reset");
            Q("#maxied_msg").SetValue(string.Empty);
            // Drops the scan lock so the next scan can fix a new spec.
            lastScanSpecId = -1;
        }
    }
}
