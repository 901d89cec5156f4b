/*
 * Saves a scanned refund stock-in as a return order, and handles the window's video recording,
 * voice prompts and code printing around that save. SaveOrder reads header fields, per-row goods
 * details, serial-number data and scanned unique-code rows from the window. It runs a chain of
 * checks and confirmations, then calls the server create procedure, and retries once with surplus
 * pre-stock enabled when the server rejects extra goods. It calls batchCheck before reading rows,
 * and in order-print mode it prints through PrintTradeAndScCode. After a successful save it clears
 * the form and the shared customer and trade state, stops recording and restores the search type.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;
using LorreZo.Service;

namespace LorreZo.Control
{
	partial class SmartRefundStockinWindow : BaseWindow<object>
	{
		#region noClear
        /// <summary>
        /// isSwap routes the save through the swap-order dialog and sends its order data. preStock
        /// sends customer_id 0 instead of the current customer. Every early return leaves the form
        /// and the shared state untouched, so the user can correct the input and save again.
        /// </summary>
        private void SaveOrder(bool isSwap = false, bool preStock = false)
        {
            if (isFx && isSwap)
            {
                Alert("系统供销订单不可创建换货类型退换单", false, "示例ERP旗舰版");
                return;
            }
            // When stock-in positions are required, the stock-in warehouse and the position
            // warehouse must have the same id. For example, ids 3 and 5 stop the save before
            // anything is read.
            if (needStockinPosition)
            {
                int stockin_warehouse_id = Q("#stockin_warehouse_list").IntegerValue;
                int warehouse_id = Q("#warehouse_list").IntegerValue;
                if (!stockin_warehouse_id.Equals(warehouse_id))
                {
                    Alert("入库仓与货位仓不一致,不允许进行选择", false, "示例ERP旗舰版");
                    return;
                }
            }
            if (remarkKeyAttention)
            {
                string remark = Q("#api_trade_cs_remark").StringValue;
                // A remark that contains either keyword only asks for confirmation. Declining
                // aborts the save; accepting continues with no other effect.
                if (remark.Contains("换") || remark.Contains("邮"))
                {
                    if (!Confirm("备注中提取到关键字，是否继续保存?", "示例ERP旗舰版"))
                    {
                        return;
                    }
                }
            }
            if (logisticsNoMustHave && Q("#logistics_no").StringValue == string.Empty)
            {
                ShowErrMsg("物流单号必须填写，否则后期无法查找退回包裹！", false, errAttention);
                // Focus moves to the logistics number box so the user can type the missing number
                // at once.
                Q("#logistics_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                
                return;
            }

            Element body = Q("body");
            Dictionary<string, object> order = body.Fields(false, "return_warehouse_id", "return_logistics_no", "return_logistics_name", "buyer_nick", "return_name", "return_mobile", "reason_id");  // 读取基本字段
            // A pre-stock save is sent with customer 0, so it is not tied to the customer found by
            // the current search.
            if (preStock)
            {
                order["customer_id"] = 0;
            }
            else
            {
                order["customer_id"] = currentCustomerId;
            }
            // When the checked reason option is the "none" entry, only the free-text message is
            // sent. Otherwise the reason and the message are joined with ";", so reason A and
            // message B give "A;B".
            if (Q("#refund_remark_reason option:checked").GetValue().ToString() == "无")
            {
                order["remark"] = Q("#refund_message").StringValue;
            }
            else
            {
                order["remark"] = Q("#refund_remark_reason option:checked").GetValue() + ";" + Q("#refund_message").StringValue;
            }

            // case_id keeps the scanned basket id unless the basket box is empty. In that case a
            // save fails when baskets are required, and otherwise sends 0.
            int case_id = caseId;	// 筐号
            if (Q("#goods_case").StringValue == string.Empty)
            {
                if (needCaseNo)
                {
                    ShowErrMsg("未扫描筐号！", false, errAttention);
                    Q("#goods_case_scan").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    return;
                }
                else
                {
                    case_id = 0;
                }
            }

            // refundDetail carries refund-level settings to the create call. case_id, video_id and
            // the search fields come from window state set earlier by scanning and recording, so
            // these values must still be current at save time.
            Dictionary<string, object> refundDetail = new Dictionary<string, object> {
                    { "remark_flag", GetRemarkFlag() },
                    { "remark", Q("#refund_message").StringValue },
                    { "refund_reason", Q("#refund_reason").StringValue },
                    {"no_dup_logistics_no", noDupLogisticsNo}, // 是否允许物流单号重复

                    {"search_type", currentSearchType}, 
                    {"search_value", currentSearchValue},

                    { "case_id", case_id },
                    { "video_id", lastVideoId },
                    { "pre_sotckin_prop1", Q("#sotckin_prop1").StringValue },
                    { "pre_sotckin_prop2", Q("#sotckin_prop2").StringValue },
                };

            List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();	// 货品明细记录
            // platform_id ends as the last positive platform id among the saved rows, or 0 if none
            // has one. The swap dialog receives this value.
            int platform_id = 0;
            string mismatchSpecNos = string.Empty;

            List<int> tradeOrderIds = new List<int>();
            List<int> stockSpecIds = new List<int>();

            // batchCheck runs first so each row's batch_id data matches its batch number before
            // batch_id is copied into the details.
            batchCheck();
            foreach (Element tr in goodsDetailList.Rows())  // 遍历每种规格在货品table中所在的tr节点
            {
                // Rows with zero stock-in are left out of details. When the zero warning is on,
                // their merchant codes still join the mismatch list, so the user is asked about
                // them.
                decimal stockin_num = tr.Field("stockin_num").DecimalValue;
                if (stockin_num == 0)
                {
                    if(enableStockInZeroWarning)
                    {
                        mismatchSpecNos += " " + ElementExtension.Field(tr, "spec_no").StringValue;
                    }
                    continue;
                }
                int trade_order_id = tr.GetData("trade_order_id", 0);
                decimal refund_num = tr.Field("refund_num").DecimalValue;
                // Any row whose stock-in quantity differs from the refund quantity adds its
                // merchant code to mismatchSpecNos, which triggers the confirmation below.
                if (stockin_num != refund_num)
                {
                    mismatchSpecNos += " " + ElementExtension.Field(tr, "spec_no").StringValue;
                }

                Dictionary<string, object> goods_item = new Dictionary<string, object>();
                goods_item["spec_id"] = tr.GetData("spec_id", 0);
                goods_item["defect"] = tr.GetData("defect", 0);
                goods_item["refund_num"] = refund_num;
                goods_item["stockin_num"] = stockin_num;
                goods_item["trade_order_id"] = trade_order_id;
                goods_item["remark"] = tr.Field("remark").StringValue;
                goods_item["position_id"] = tr.GetData("position_id", 0);
                // A row with no batch data falls back to -1 here, but batchCheck has already
                // written 0 on rows whose batch number is blank.
                goods_item["batch_id"] = tr.GetData("batch_id", -1);
                goods_item["expire_date"] = tr.Field("expire_date").StringValue;
                goods_item["production_date"] = tr.Field("production_date").StringValue;
                goods_item["actual_weight"] = tr.Field("actual_weight").DecimalValue;

                details.Add(goods_item);

                int rowPlatformId = tr.GetData("platform_id", 0).ToInteger();
                if (rowPlatformId>0)
                {
                    platform_id = rowPlatformId;
                }

                // With stock calculation on, a row whose stock_num is negative records its spec
                // id. Any recorded id makes the success path announce that shippable orders exist.
                if(smartStockinCalcStockNum)
                {
                    decimal stock_num = tr.Field("stock_num").DecimalValue;
                    if (stock_num < 0)
                    {
                        stockSpecIds.Add(tr.GetData("spec_id", 0));
                    }
                }

                tradeOrderIds.Add(trade_order_id);
            }

            // 货品序列号数据
            List<Dictionary<string, object>> stockGoodsSnList = getStockGoodsSnList();

            // The mismatch question comes before the empty check. A form whose rows all have zero
            // stock-in can therefore first ask to continue and then report that nothing is left to
            // save.
            if (mismatchSpecNos != string.Empty && !Confirm("商家编码:" + mismatchSpecNos + " 的入库数量不等于预期数量，是否继续?", "示例ERP旗舰版"))
            {
                return;
            }
            if (details.Count == 0)
            {
                ShowErrMsg("没有需要保存的货品信息，入库数量为0的将被自动删除。", false, errAttention);
                return;
            }

            // 增量打印条码
            if (printType == PRINT_TYPE_ORDER && !PrintTradeAndScCode() && !Confirm("条码打印失败,是否继续保存?", "示例ERP旗舰版"))
            {
                // Reached only in order-print mode, when printing reported failure and the user
                // chose not to continue.
                return;
            }

            Dictionary<string, object> orderData = null;
            List<Dictionary<string, object>> swapGoodsList = null;
            // A swap needs a known system trade. The dialog fills orderData and swapGoodsList, and
            // this method then blanks platform_id and tid on the swap order and links it through
            // ref_trade_id.
            if (isSwap)
            {
                if (tradeId == 0)
                {
                    Alert("未找到对应的系统订单，不能创建换货单。", false, "示例ERP旗舰版");
                    return;
                }

                SmartRefundCreateSwapOrderParams smartRefundCreateSwapOrderParams = new SmartRefundCreateSwapOrderParams
                {
                    refundGoodsList = details,
                    tradeId = tradeId,
                    platformId = platform_id,
                    tradeOrderList = tradeOrderIds
                };
                // Cancelling the swap dialog aborts the whole save. Nothing has been sent to the
                // server at this point.
                if (DoModal<SmartRefundCreateSwapOrderWindow, SmartRefundCreateSwapOrderParams>(null, smartRefundCreateSwapOrderParams) != IDOK)
                {
                    return;
                }
                orderData = smartRefundCreateSwapOrderParams.orderData;
                orderData["platform_id"] = 0;
                orderData["tid"] = string.Empty;
                refundDetail["ref_trade_id"] = tradeId;
                swapGoodsList = smartRefundCreateSwapOrderParams.swapGoodsList;

                refundDetail["phone_from"] = smartRefundCreateSwapOrderParams.phoneFrom;
                refundDetail["phone_from_id"] = smartRefundCreateSwapOrderParams.phoneFromId;
            }

            // The rec ids of all scanned unique-code rows go with the create call. printScCode
            // prints from the same scRows list.
            List<int> predictionRecIds = new List<int>();
            foreach (IDictionary<string,object> row in scRows)
            {
                predictionRecIds.Add(row["rec_id"].ToInteger());
            }

            if(checkRefundType==1)
            {
                // The rule check returns a message or null. Only a non-null message asks the user,
                // and declining stops before any create call.
                string ruleCheckDisplay = (string)DB.Call("wms.stockin.SmartRefund.checkCreate", new object[] { order["customer_id"], details });
                if(ruleCheckDisplay!=null)
                {
                    if(!Confirm(ruleCheckDisplay + " 是否继续入库？", "示例ERP旗舰版"))
                    {
                        return;
                    }
                }
            }

			try
			{
                // The seventh argument false means goods beyond the refundable quantity are not
                // pre-stocked on the first attempt.
                DB.Call("wms.stockin.SmartRefund.create", new object[] { order, refundDetail, tradeIds, details, orderData, swapGoodsList, false, stockGoodsSnList, predictionRecIds });
			}
			catch(DbException db)
			{
				// Only the too-many-goods sub code leads to a retry with pre-stock set to true,
				// and only after the user confirms. Any other database error is shown and stops
				// the save. An exception from the retry call is not caught here.
				if (db.SubCode == "refund.return_too_many_goods")
				{
					if(!Confirm("确定将多出货品预入库？", "示例ERP旗舰版"))
					{
						return;
					}
                    DB.Call("wms.stockin.SmartRefund.create", new object[] { order, refundDetail, tradeIds, details, orderData, swapGoodsList, true, stockGoodsSnList, predictionRecIds });
				}
				else
				{
					ShowException(db);
					return;
				}
			}

            // Everything from here runs only after a create call returned without throwing. It
            // resets the form for the next package.
            retainRefundInfo = false;
            SetRemarkFlag(uploadFlag);
            searchValueElement.SetValue(string.Empty, true);
            Q("#logistics_no").SetValue(string.Empty, true);

            // The buyer, name and mobile boxes lose their fuzzy mark and their read-only state,
            // together with the matching plain-text toggles, so the next scan can fill them again.
            Q("#buyer_nick").SetValue(string.Empty, true).RemoveAttr("fuzzy", true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true);
            Q(".show_plain[plainType=0]").RemoveAttr("fuzzy", true);
            Q("#return_name").SetValue(string.Empty, true).RemoveAttr("fuzzy", true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true);
            Q(".show_plain[plainType=1]").RemoveAttr("fuzzy", true);
            Q("#return_mobile").SetValue(string.Empty, true).RemoveAttr("fuzzy", true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true);
            Q(".show_plain[plainType=2]").RemoveAttr("fuzzy", true);
            Q("#refund_reason").SetValue(string.Empty, true);
            Q("#refund_type_info").SetValue(string.Empty, true);
            Q("#refund_message").SetValue(string.Empty, true);
            Q("#api_trade_cs_remark").SetValue(string.Empty, true);
            Q("#refund_erp_reason").SetValue(0, true);
            Q("#logistics_name").SetValue(string.Empty, true);
            Q("#tid").SetValue(string.Empty, true);
            Q("#shop_name").SetValue(string.Empty, true);
            Q("#sotckin_prop1").SetValue(string.Empty, true);
            Q("#sotckin_prop2").SetValue(string.Empty, true);
            goodsDetailList.ListViewClear();
            stockinDetailSnList.ListViewClear();

            Element preview_window = Q("#picture_preview_popup");
            if (preview_window != null)
            {
                preview_window.HidePopup();
            }

            // The shared trade and customer state is zeroed and tradeIds is set to null, so the
            // next search starts without links to the saved trade.
            currentCustomerId = 0;
            currentSearchType = 0;
            currentSearchValue = string.Empty;
            tradeId = 0;
            tradeIds = null;
            tradeActualWeightCacheList = new List<IDictionary<string, object>>();
            selectCustomerId = 0;
            if (isRecordVideo && isRecordVideoRight)
            {
                CloseRecordVideo();
            }
            ShowErrMsg("入库成功", true, false);
            clearTable();
            if (stockSpecIds.Count > 0)
            {
                errorTip("存在可发出的订单");
                playVoice("存在可发订单");
            }

            // The configured default search type is restored, whatever type the user switched to
            // while scanning.
            ChangeSearchType(searchType);
        }
        #endregion
		#region Fun

        /// <summary>
        /// Returns false when voice prompts are off or speech fails. The TTS object is created once
        /// with rate 0 and then reused. Any exception while creating it or speaking shows an alert
        /// instead of being thrown.
        /// </summary>
        private bool playVoice(string speakStr)
        {
            if (openVoicePrompt == 0)
            {
                return false;
            }
            try
            {
                if (this.tts == null)
                {
                    tts = new TTS();
                    tts.SetRate(0);
                }
                this.tts.Speak(speakStr);
                return true;
            }
            catch
            {
                Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报", false, "示例ERP旗舰版");
                return false;
            }
        }

        /// <summary>
        /// Works in two passes over the detail rows. The first pass collects non-blank batch
        /// numbers, duplicates included, and resets batch_id to 0 on rows whose number is blank.
        /// The second pass writes each server-returned batch_id to every row with that number. For
        /// example, rows B1, B1 and a blank row send [B1, B1]; if B1 maps to 12, both B1 rows get
        /// 12 and the blank row keeps 0.
        /// </summary>
        public void batchCheck()
        {
            List<string> batchNoList = new List<string>();
            this.goodsDetailList.ForEach(e =>
            {
                string batch_no = e.Field("batch_no").StringValue;
                int curBatchId = e.GetData("batch_id", 0);
                if(string.IsNullOrWhiteSpace(batch_no))
                {
                    if (curBatchId > 0)
                    {
                        e.SetData("batch_id", 0, true);
                    }
                    return;
                }
                batchNoList.Add(batch_no);
            }, "tr:not(.header)");

            // The server call checks the batch numbers and creates missing ones. It is made even
            // when the list is empty, and each returned row pairs a batch_no with its batch_id.
            IList batchRows = (IList)DB.Call("wms.stockin.Base.batchNoCheckAndCreate", new Object[] { batchNoList });
            foreach (IDictionary<string, object> row in batchRows)
            {
                string goodsBatchNo = row["batch_no"].ToString();
                int batchId = CommonUtil.ExtensionMethods.ToInteger(row["batch_id"]);

                goodsDetailList.ForEach(e =>
                {
                    string batch_no = e.Field("batch_no").StringValue;
                    if (batch_no.Equals(goodsBatchNo))
                    {
                        e.SetData("batch_id", batchId, true);
                    }
                }, "tr:not(.header)");
            }
        }
		
		/// <summary>
		/// 点击《开始录制》按钮的处理
		/// </summary>
		[Click("#btn_start_video")]
		void OnClickStartVideo()
		{
			if (isRecordVideo && isRecordVideoRight)
			{
				BeginRecordVideo();
			}
		}

		/// <summary>
		/// 点击《结束录制》按钮的处理
		/// </summary>
		[Click("#btn_end_video")]
		void OnClickEndVideo()
		{
			if (isRecordVideo && isRecordVideoRight)
			{
                ReasonSelectParams p = new ReasonSelectParams
                {
                    Type = OPER_REASON_TYPE.REFUND_STOCKIN_VIDEO_END,
                    Title = "结束录制原因"
                };
                // Cancelling the reason dialog leaves recording as it is. Confirming calls
                // BeginRecordVideo again with the chosen reason as the remark.
                if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, p) != IDOK)
				{
					return;
				}
                BeginRecordVideo(p.ReasonStr);
			}
		}

		/// <summary>
		/// The returned id is stored in lastVideoId, which SaveOrder sends as video_id. orderId is
		/// 0 because no return order exists while recording. The preview opens at the small 150x100
		/// size.
		/// </summary>
		public void BeginRecordVideo(string remark = "")
		{
			if (isRecordVideo && isRecordVideoRight)
			{
                if (video == null)
				{
					return;
				}
				lastVideoId = video.RecordAndPreviewVideo(new VideoParam
				{
					orderType = (int)VIDEO_ORDER_TYPE.ORDER_TYPE_REFUND_IN,
					orderId = 0,
                    remark = remark,
				}
														 , new PreviewVideoParam
														 {
															 previewElement = previewArea,
															 width = 150,
															 height = 100
														 }
				 );
				openVideoRecord = true;
			}
		}

		/// <summary>
		/// Stops recording and preview and clears openVideoRecord. It does nothing when recording
		/// is disabled or no video object exists.
		/// </summary>
		public void CloseRecordVideo()
		{
			if (isRecordVideo && isRecordVideoRight)
			{
                if (video == null)
				{
					return;
				}
				video.CloseRecordAndPreviewVideo(false);
				openVideoRecord = false;
			}
		}

		/// <summary>
		/// Subtitles are ignored when recording is off, when no video object exists, or when the
		/// set is null or empty.
		/// </summary>
		public void SetSubtitleVideo(RowSet subtitles)
		{
			if(video == null || !isRecordVideo || !isRecordVideoRight)
			{
				return;
			}
			if (subtitles == null || subtitles.Count <= 0)
			{
				return;

			}

			video.SetSubTitle(subtitles);
		}

		/// <summary>
		/// 处理KEY_DOWN事件
		/// </summary>
		[KeyDown("html")]
		bool OnKeyDown(Element el, KeyArguments evt)
		{
			// Escape shrinks the video preview and marks the key as handled. Returning false for
			// other keys lets other handlers process them.
			if (evt.KeyCode == (uint)KeyCode.VK_ESCAPE)
			{
				setVideoMix();
				return true;
			}
			return false;
		}

		/// <summary>
		/// 设置视频大窗口（播放器窗口缩小）
		/// </summary>
		[MouseClick("#close_video")]
		void setVideoMix()
		{
			// Pins the video box to the bottom-right corner at 150x100 and swaps the close and
			// enlarge buttons. For plan 0 the size goes to PreviewVideo; for other plans it is set
			// on the widget and preview elements, and PreviewVideo gets only the element.
			if (video == null) return;

			Q("#video_show").SetStyleAttr("margin-left", "1em", true);
			Q("#video_show").SetStyleAttr("position", "fixed", true);
			Q("#video_show").SetStyleAttr("margin-top", "0em", true);
			Q("#video_show").SetStyleAttr("width", "0em", true);
			Q("#video_show").SetStyleAttr("right", "-140px", true);
			Q("#video_show").SetStyleAttr("bottom", "5px", true);
			if (videoRecordPlan == 0)
			{
				Q("#video_widget").SetStyleAttr("width", "150", true);
				Q("#video_widget").SetStyleAttr("height", "100", true);
                Q("#close_video").SetStyleAttr("display", "none", true);
                Q("#max_video").SetStyleAttr("display", "block", true);
                Q("#max_video").SetStyleAttr("margin-left", "0", true);
				video.PreviewVideo(new PreviewVideoParam
				{
					previewElement = previewArea,
					width = 150,
					height = 100
				});
			}
			else
			{
				Q("#hk_video_widget").SetStyleAttr("width", "150", true);
				Q("#hk_video_widget").SetStyleAttr("height", "100", true);
                Q("#close_video").SetStyleAttr("display", "none", true);
                Q("#max_video").SetStyleAttr("display", "block", true);
                Q("#max_video").SetStyleAttr("margin-left", "0", true);
                previewArea.SetStyleAttr("width", "150", true);
                previewArea.SetStyleAttr("height", "100", true);
				video.PreviewVideo(new PreviewVideoParam
				{
					previewElement = previewArea,
				});
			}
			
		}

		/// <summary>
		/// 设置视频小窗口（播放器窗口变大）
		/// </summary>
		[MouseClick("#max_video")]
		void setVideoMax()
		{

            // Mirrors setVideoMix at 940x520, with a different corner offset. It shows the close
            // button and hides the enlarge button.
            Q("#video_show").SetStyleAttr("margin-left", "1em", true);
			Q("#video_show").SetStyleAttr("position", "fixed", true);
			Q("#video_show").SetStyleAttr("margin-top", "0em", true);
			Q("#video_show").SetStyleAttr("width", "0em", true);
			Q("#video_show").SetStyleAttr("right", "-120px", true);
			Q("#video_show").SetStyleAttr("bottom", "80px", true);

			if (videoRecordPlan == 0)
			{
				Q("#video_widget").SetStyleAttr("width", "940", true);
				Q("#video_widget").SetStyleAttr("height", "520", true);
                Q("#close_video").SetStyleAttr("display", "block", true);
                Q("#close_video").SetStyleAttr("margin-left", "0", true);
                Q("#max_video").SetStyleAttr("display", "none", true);
				video.PreviewVideo(new PreviewVideoParam
				{
					previewElement = previewArea,
					width = 940,
					height = 520
				});
			}
			else
			{
				Q("#hk_video_widget").SetStyleAttr("width", "940", true);
				Q("#hk_video_widget").SetStyleAttr("height", "520", true);
                Q("#close_video").SetStyleAttr("display", "block", true);
                Q("#close_video").SetStyleAttr("margin-left", "0", true);
                Q("#max_video").SetStyleAttr("display", "none", true);
                previewArea.SetStyleAttr("width", "940", true);
                previewArea.SetStyleAttr("height", "520", true);
				video.PreviewVideo(new PreviewVideoParam
				{
					previewElement = previewArea,
				});
			}
		}

        [Click("#print_setting")]
        void OnClickPrintSetting()
        {
            // Settings are reloaded only after OK. The template key comes from the print type, so
            // type 1 reads sc_template_list_1.
            if (DoModal("CommonPrintScSettingWindow") == IDOK)
            {
                goodsPrintType = LDB.Cfg.Get("sc_goods_print_list", 0);
                selectedPrinter = LDB.Cfg.Get("sc_printer_list", string.Empty);
                selectedPrintTemplate = LDB.Cfg.Get("sc_template_list_" + goodsPrintType, 0);
            }
        }

        /// <summary>
        /// 《重置选中行》
        /// </summary>
        [Click("#btn_reset")]
        void OnClickResetTr()
        {
            // For each selected row, every table row with the same trade_no and spec_no loses its
            // serial numbers and gets stock-in 0 through the change handler. Matching scanned code
            // rows then move from scRows back to allRows, the row map is rebuilt and the table is
            // redrawn.
            var row_list = this.Q("#stock_refund_goods_detail").SelectedRows();
            if (row_list == null)
            {
                return;
            }
            foreach (var tr in row_list)
            {
                this.Q("#stock_refund_goods_detail").ForEach(
                    element =>
                    {
                        if (element.Field("trade_no").StringValue == tr.Field("trade_no").StringValue && element.Field("spec_no").StringValue == tr.Field("spec_no").StringValue)
                        {
                            deleteGoodsSn(element);
                            element.Field("stockin_num").SetValue(0, true);
                            OnInNumChange(element.Field("stockin_num"));
                        }
                    }, "tr:not(.header)");

                // Matches are collected first and removed afterwards, because changing scRows
                // while the foreach walks it would throw.
                IList<IDictionary<string, object>> removeRowList = new List<IDictionary<string, object>>();
                foreach(IDictionary<string, object>row in scRows)
                {
                    if (row["trade_no"].ToString()== tr.Field("trade_no").StringValue &&
                        row["spec_no"].ToString() == tr.Field("spec_no").StringValue)
                    {
                        removeRowList.Add(row);
                    }
                }
                foreach (IDictionary<string, object> row in removeRowList)
                {
                    scRows.Remove(row);
                    allRows.Add(row);
                }
                ResetScRowMap();
                DrawTable();
            }
        }

		[Click("#btn_print_order_all")]
		void OnClickPrintTradeAll()
		{
			PrintTradeAndScCode();
		}

        /// <summary>
        /// Prints one unique-code label per print-data row for every scanned code. It clears their
        /// print status before fetching data, and returns true even when scRows is empty.
        /// </summary>
        private bool printScCode()
        {
            List<int> rec_id_list = new List<int>();
            foreach (IDictionary<string, object> row in scRows)
            {
                rec_id_list.Add(row["rec_id"].ToInteger());
            }
            if (rec_id_list.Count == 0)
            {
                return true;
            }

            // Clearing the print status before getPrintData lets codes that were printed before be
            // fetched and printed again.
            DB.Call("wms.sc.StockGoodsScCode.clearPrintStatus", new Object[] { rec_id_list });

            var printRows = (IList)DB.Call("wms.sc.StockGoodsScCode.getPrintData", new Object[] { rec_id_list, 0, false, false });
            List<PrintData> datas = PrintHelper.ListMapToPrintData(printRows, null);
            PrintTemplate template = PrintTemplate.Load(LDB.Cfg.Get("sc_template_list", 0), LDB.Cfg.Get("printer_list_sc", "0"));

            foreach (PrintData data in datas)
            {
                PrintTemplate.SimplePrint(template, "销退入库唯一码打印", data);
            }
            return true;
        }
        /// <summary>
        /// Same sequence as printScCode, but for a single unique-code id.
        /// </summary>
        private bool printOnceScCode(int scCodeId)
        {
            List<int> rec_id_list = new List<int>();
            rec_id_list.Add(scCodeId);

            DB.Call("wms.sc.StockGoodsScCode.clearPrintStatus", new Object[] { rec_id_list });

            var printRows = (IList)DB.Call("wms.sc.StockGoodsScCode.getPrintData", new Object[] { rec_id_list, 0, false, false });
            List<PrintData> datas = PrintHelper.ListMapToPrintData(printRows, null);
            PrintTemplate template = PrintTemplate.Load(LDB.Cfg.Get("sc_template_list", 0), LDB.Cfg.Get("printer_list_sc", "0"));

            foreach (PrintData data in datas)
            {
                PrintTemplate.SimplePrint(template, "销退入库唯一码打印", data);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the scanned-row map, prints unique codes, then prints goods codes. Only the
        /// goods print result becomes the return value, which SaveOrder checks.
        /// </summary>
        private bool PrintTradeAndScCode()
        {
            ResetScRowMap();

            printScCode();
            return PrintTradeAll();
        }

        /// <summary>
        /// Print type 0 returns the BarTender result. Any other type prints locally and always
        /// reports success.
        /// </summary>
        private bool PrintTradeAll()
        {
            if (goodsPrintType == 0)
            {
                return OnBarTenderPrint();
            }
            else
            {
                OnLocalPrint();
                return true;
            }
        }
        #endregion

    }
}
