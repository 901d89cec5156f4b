/*
 * Drives a packing screen where goods from a chosen JIT outbound order or pick order are scanned,
 * double-clicked or copied into boxes, and each box is saved on its own. Choosing an order binds
 * three lists: the order detail rows, which carry num, pack_num and diff_num per line; the box
 * list; and the lines of the current box. Adding, editing and removing box lines call OnChangeTr,
 * which moves quantity between a detail row's diff_num and pack_num, while packedNum and
 * #scan_goods_num keep a running total. Rows with a changed attribute mark unsaved work. Switching
 * or adding boxes first saves the box named by currentRecId, and picking, resetting or closing is
 * refused while changes remain; reaching #all_goods_num saves the current box automatically.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using System.Linq;
using System.Linq.Expressions;
namespace LorreZo.Control
{
    [Window(Style=Style.WS_CHILD|Style.WS_VISIBLE|Style.WS_MAXIMIZEBOX,View="stock/stock_out/jit_stockout_pack.html",Title="装箱开单",Width=1024,Height=768)]
    internal class JitStockoutPackWindow : BaseWindow<object>
    {
        public const int ORDER_TYPE_SALES_TRADE = 1; //销售出库
        /// <summary>
        /// Passed as srcOrderType to the order selection dialog when the pack type is 0.
        /// </summary>
        public const int ORDER_TYPE_JIT_SALES = 9; //JIT出库
        public const int STATUS_NOT_SEND = -1; //待付款(未付款)
        /// <summary>
        /// Passed as the status filter to both selection dialogs in OnClickSelectOrder.
        /// </summary>
        public const int STATUS_COMPLETE = 110; //已发货

        /// <summary>
        /// Identifies the box whose lines are shown. It is -1 when no box is current, 0 for a newly
        /// added box not yet saved, and otherwise the saved rec_id. OnClickSavePack finds the box
        /// row by matching this value against the rec_id attribute.
        /// </summary>
        private int currentRecId;
        private bool openVoicePrompt = false;
        private CommonUtil.WaveOut audio;
        /// <summary>
        /// Order id passed to the save call, and the value the add, scan and double-click handlers
        /// test to see whether an order is loaded. In pack type 0 it holds stockOutId, while the
        /// header stockout_id field holds the source order id.
        /// </summary>
        private int stockoutId =0;
        /// <summary>
        /// Running packed-unit total, mirrored into #scan_goods_num. It starts from the summed
        /// pack_num when an order loads, then moves with every line add, edit and removal. When it
        /// equals #all_goods_num, the current box is saved automatically and the save call gets its
        /// all-done flag.
        /// </summary>
        private int packedNum = 0;  // 已装箱
        /// <summary>
        /// Pack type before the latest select change, so a cancelled switch can put it back.
        /// </summary>
        private int lastPackType = 0;
        /// <summary>
        /// Error list opened by a failed box delete; OnUnload closes it.
        /// </summary>
        private ErrorListWindow errorWin;

        public JitStockoutPackWindow() { }

        protected override void OnLoad()
        {
            // Registers the query names for the three lists, then restores the detail-panel and
            // voice settings from local config. lastPackType is read here so the first
            // PackTypeChanged has a value to fall back to.
            this.BindAttach(new Dictionary<string, string>() { 
                {"#stockout_order_detail_list", "wms.stockout.JitOrder.queryDiff"},
                {"#stock_pack_list", "wms.stockout.JitOrder.queryPack"},
                {"#stock_pack_detail_list", "wms.stockout.JitOrder.queryPackDetail"}
            });

            if (LDB.Cfg.Get("stockout_order_detail_show", false))
            {
                ShowStockOutDetailList();
            }

            openVoicePrompt = LDB.Cfg.Get("stockpack_open_voice_prompt", false);
            lastPackType = Q("#pack_type").IntegerValue;
            // Every later play call checks audio for null before using it.
            audio = ControlUtils.LoadStdWave(this, "sfn");
        }

        private void ShowStockOutDetailList()
        {
            // The #show_detail button is stored inverted, because OnShowSnListChange saves
            // !BoolValue. A stored true therefore reaches this method: it unsets a set button and
            // makes the detail panel visible.
            if (Q("#show_detail").BoolValue)
            {
                Q("#show_detail").SetValue(false);
                Q("#stockout_order_detail_div").SetStyleAttr("display", "block");
            }
        }

        [ButtonStateChanged("#show_detail")]
        private void OnShowSnListChange(Element e)
        {
            // Saves the inverse of the button state, which ShowStockOutDetailList reads back at
            // the next load.
            LDB.Cfg["stockout_order_detail_show"] = !e.BoolValue;
        }

        public int getPackDetailNum()
        {
            // Counts box lines that are neither the header nor marked deleted. OnClickDetailDelete
            // uses the count to stop removal of a box's last line.
            int count = 0;
            Q("#stock_pack_detail_list").ForEach(element =>
            {
                count++;
            }, "tr:not(.header):not([deleted])");

            return count;
        }

        [SelectChanged("#pack_type")]
        private void PackTypeChanged()
        {
            // Captured before anything is cleared, so a declined confirm can put the select back
            // to the previous type.
            int oldVal = lastPackType;
            int stockOutId = Q("[field = 'stockout_id']").IntegerValue;
            // A switch is only questioned once an order is loaded. With no order loaded, the new
            // type is simply recorded at the end.
            if (stockOutId != 0)
            {
                if (!Confirm("切换装箱模式，请注意检查之前装箱单是否保存，继续？"))
                {
                    Q("#pack_type").SetValue(oldVal);
                    return;
                }

                // Clears the three totals, all three lists and the header fields, and zeroes
                // stockoutId. The add, scan and double-click handlers then refuse to work until a
                // new order is picked.
                Q("#picked_goods_num").SetValue(0);
                Q("#scan_goods_num").SetValue(0);
                Q("#all_goods_num").SetValue(0);
                Q("#stock_pack_list").ListViewClear();
                Q("#stock_pack_detail_list").ListViewClear();
                Q("#stockout_order_detail_list").ListViewClear();
                Q("[field = 'stockout_id']").SetValue(string.Empty);
                stockoutId = 0;
                Q("[field = 'stockout_order']").SetValue(string.Empty);
                Q("[field = 'src_order_no']").SetValue(string.Empty);
                Q("[field = 'warehouse_id']").SetValue(0);
                Q("[field = 'remark']").SetValue(string.Empty);
                // An empty message with bSucceed true clears the tip. The call also plays the 'f'
                // sound when voice prompts are on.
                ShowErrMsg(string.Empty,true);
            }
            lastPackType = Q("#pack_type").IntegerValue;
        }

        /// <summary>
        /// 选择要装箱的单据
        /// </summary>
        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            // Picking another order rebinds the lists over any unsaved boxes, so a box row with
            // changed=1 blocks it.
            if (checkIsChangedSpec())
            {
                Alert("存在已装箱未保存数据，请先保存！");
                return;
            }

            // No box is current after a new order is picked. A following save finds no row with
            // rec_id -1 and returns true without calling the server.
            currentRecId = -1;
            int sendStatus = JitStockoutPackWindow.STATUS_COMPLETE;

            int packType = Q("#pack_type").IntegerValue;

            // Pack type 0 selects a JIT outbound order. Any other value selects a pick order and
            // shows or hides the relation panel.
            if (packType == 0)
            {
                StockOutJitOrderSelectParams args = new StockOutJitOrderSelectParams();
                args.srcOrderType = ORDER_TYPE_JIT_SALES;
                args.status = sendStatus;
                if (this.DoModal<StockOutJitOrderSelectWindow, StockOutJitOrderSelectParams>(null, args) != IDOK)
                {
                    return;
                }

                // The header field gets srcOrderId while stockoutId gets stockOutId. The detail
                // list and the pack totals below are both loaded by srcOrderId.
                Q("[field = 'stockout_id']").SetValue(args.srcOrderId);
                stockoutId = args.stockOutId;
                Q("[field = 'stockout_order']").SetValue(args.stockOutNo);
                Q("[field = 'src_order_no']").SetValue(args.srcOrderNo);
                Q("[field = 'warehouse_id']").SetValue(args.WarehouseId);
                Q("[field = 'remark']").SetValue(args.remark);


                // Bound by the same id that GetInitPackInfoByJitOrder uses next, when it looks up
                // these rows and shades them.
                Q("#stockout_order_detail_list").DbBind("wms.stockout.JitOrder.queryDiffByJitOrder",args.srcOrderId);


                //获取该出库单下的装箱单
                GetInitPackInfoByJitOrder(args.srcOrderId);
            }
            else
            {
                // Hidden first, so a pick order without related order numbers does not leave the
                // previous order's text visible.
                Q("#relation_flag").SetStyleAttr("display", "none");

                JitPickOrderSelectParams args = new JitPickOrderSelectParams();
                args.status = sendStatus;
                if (this.DoModal<JitPickOrderSelectWindow, JitPickOrderSelectParams>(null, args) != IDOK)
                {
                    return;
                }

                // In this mode the header field and stockoutId both hold orderId.
                Q("[field = 'stockout_id']").SetValue(args.orderId);
                stockoutId = args.orderId;
                Q("[field = 'stockout_order']").SetValue(args.orderNo);
                Q("[field = 'src_order_no']").SetValue(args.orderNo);
                Q("[field = 'warehouse_id']").SetValue(args.warehouseId);
                Q("[field = 'remark']").SetValue(args.remark);

                Q("#stockout_order_detail_list").DbBind("wms.stockout.JitOrder.queryDiffByJitOrder", args.orderId);

                GetInitPackInfoByJitOrder(args.orderId);

                // The relation panel is shown only when totalOrderNoStr is not an empty string.
                if (!string.Empty.Equals(args.totalOrderNoStr))
                {
                    Q("[field = 'relation_flag']").SetValue(args.totalOrderNoStr);
                    Q("#relation_flag").SetStyleAttr("display", "block");
                }

                
            }
            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }
        }

        /// <summary>
        /// 提示成功信息
        /// </summary>
        /// <param name="messge"></param>
        private void ShowSuccMsg(string messge,bool bSucceed)
        {
            // Plays the 's' sound when voice prompts are on, then writes the message to #tip in
            // blue when bSucceed is true and in red otherwise.
            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }
            if (bSucceed)
            {
                Q("#tip").SetStyleAttr("color", "blue").SetValue(messge);
            }
            else
            {
                Q("#tip").SetStyleAttr("color", "red").SetValue(messge);
            }
        }
        /// <summary>
        /// 提示错误信息
        /// </summary>
        /// <param name="messge"></param>
        private void ShowErrMsg(string messge, bool bSucceed)
        {
            // Uses the same colouring rule as ShowSuccMsg. Only the sound differs: 'f' instead of
            // 's'.
            if (openVoicePrompt && audio != null)
            {
                audio.Play("f");
            }
            if (bSucceed)
            {
                Q("#tip").SetStyleAttr("color", "blue").SetValue(messge);
            }
            else
            {
                Q("#tip").SetStyleAttr("color", "red").SetValue(messge);
            }
        }


        /// <summary>
        /// 新增装箱
        /// </summary>
        [Click("#btn_add_pack")]
        private void OnClickAddPack()
        {
            // stockoutId is zero until an order is chosen, and again after a pack type switch.
            if (stockoutId == 0)
            {
                Alert("请选择要装箱的单据");
                return;
            }

            bool haveEmpty = false;
            // A box whose goods_count is 0 blocks a new one, so no box can be added while any
            // listed box is empty.
            Q("#stock_pack_list").A(":root > tr:not(.header)").ForEach(e =>
            {
                int goodsCount = e.Field("goods_count").IntegerValue;
                if (goodsCount == 0)
                {
                    haveEmpty = true;
                }
            });

            if (haveEmpty)
            {
                Alert("存在空的装箱单，请先完成装箱单！");
                return;
            }

            // The current box is saved first. If validation or the database call fails, nothing
            // else happens and no box is added.
            if (!OnClickSavePack()) return;

            // Clearing checked and current on every row leaves the new row as the only checked
            // one. The handlers below find it with tr:checked.
            Q("#stock_pack_list").A(":root > tr:not(.header)").ForEach(e =>
            {
                e.SetState(0, ElementState.STATE_CHECKED | ElementState.STATE_CURRENT);    //去掉当前选中状态
            });


            Element packItem = Q("#stock_pack_list_temp > tr").Clone();
            Q("#stock_pack_list").Append(packItem);
            // rec_id 0 together with changed=1 marks an unsaved box. OnClickSavePack finds it
            // through currentRecId 0, printing refuses id 0, and closing is blocked while it stays
            // changed.
            packItem.SetAttr("rec_id", 0).SetAttr("changed", 1);
            packItem.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0);
            currentRecId = 0;
            // The new box has no lines yet, so the line list is emptied.
            Q("#stock_pack_detail_list").ListViewClear();

            // Reads the id from the header field. In sales mode that field holds the source
            // order id.
            int headerOrderId = Q("[field = 'stockout_id']").IntegerValue;
            // Logistics defaults for the new box are fetched for the order. A null result alerts
            // and returns, leaving the new empty row in the list.
            IDictionary<string, object> logistics = (IDictionary<string, object>)DB.Call("wms.stockout.JitOrder.getStockLogisticsInfo", headerOrderId);
            Element newPackElement = Q("#stock_pack_list > tr:checked");
            if (logistics == null)
            {
                Alert("没有对应的拣货单");
                return ;
            }
            // Each value is copied only when the result carries it. The carrier id goes into data
            // so OnClickSavePack can read it back with GetData.
            if (logistics["logistics_id"] != null)
            {
                int logisticsId = logistics["logistics_id"].ToInteger();
                newPackElement.SetData("logistics_id", logisticsId);
            }
            
            if (logistics["logistics_name"] != null)
            {
                string logisticsName = logistics["logistics_name"].ToString();
                newPackElement.Field("logistics_name").SetValue(logisticsName);
            }
            if (logistics["logistics_no"] != null)
            {
                string logisticsNo = logistics["logistics_no"].ToString();
                newPackElement.Field("logistics_no").SetValue(logisticsNo);
                // A logistics number supplied with the order is locked against editing.
                newPackElement.Field("logistics_no").SetState(ElementState.STATE_DISABLED,0);
            }

            Q("#tip").SetValue(string.Empty);
        }
        /// <summary>
        /// 是否修改装箱
        /// </summary>
        /// <returns></returns>
        private bool checkIsChangedSpec()
        {
            // Any box row with changed=1 counts as unsaved. Picking an order, resetting and
            // closing all check this.
            List<Element> stockList = A("#stock_pack_list > tr:not(.header)");
            foreach (var element in stockList)
			{
                int backChanged = element.AttrInt("changed", 0);
                if (backChanged == 1) {
                    return true;
                }
			}
            return false;
        }
        /// <summary>
        /// 保存装箱单
        /// </summary>
        /// 
        [Click("#btn_save")]
        private bool OnClickSavePack()
        {
            // Saves only the box whose rec_id equals currentRecId. It sends the box fields, the
            // changed lines and the ids of deleted saved lines in one call, then reloads the box.
            Dictionary<string, object> orderInfo = new Dictionary<string, object>();
            Element packItem = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", currentRecId));

            // A missing current row, as with currentRecId -1, or an unchanged box counts as
            // success, so callers can go on with what they were doing.
            if (packItem == null) return true;

            int changed = packItem.AttrInt("changed", 0);
            if (changed == 0) return true;

            int goodsCount = packItem.Field("goods_count").IntegerValue;
            int logisticsId = packItem.GetData("logistics_id", 0);
            string logisticsNo = packItem.Field("logistics_no").Value.ToString();
            // The cached ebill_api setting for the carrier decides whether a blank logistics
            // number is allowed. For example, carrier 5 with ebill_api 0 and an empty number
            // fails, while ebill_api 1 passes with an empty number. Carrier id 0 always fails.
            int eBillAPi = (Cache.GetItem("setting.Logistics.salesAll:ebill_api", logisticsId, "0")).ToInteger();
            if (logisticsId == 0 || (eBillAPi == 0 && logisticsNo == string.Empty))
            {
                Alert("请选择物流公司或填写物流单号");
                return false;
            }

            orderInfo["rec_id"] = packItem.GetData("rec_id", 0);
            orderInfo["order_no"] = packItem.Field("order_no").Value;
            orderInfo["package_id"] = packItem.Field("package_id").Value;
            orderInfo["logistics_id"] = logisticsId;
            orderInfo["logistics_no"] = logisticsNo;
            orderInfo["goods_count"] = packItem.Field("goods_count").Value;
            orderInfo["remark"] = packItem.Field("remark").Value;

            List<Dictionary<string, object>> orderList =
                new List<Dictionary<string, object>>();
            List<int> deleteList = new List<int>();
            Element tableItem = Q("#stock_pack_detail_list");

            // Only lines that carry a changed attribute and are not marked deleted are sent.
            // Untouched lines stay as they were saved.
            tableItem.ForEach(element =>
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["rec_id"] = element.GetData("rec_id", 0);
                item["spec_id"] = element.AttrInt("data-spec_id", 0);
                item["num"] = element.Field("num").Value;
                item["defect"] = element.Field("defect").Value;
                item["batch_id"] = element.GetData("batch_id",0);//跨平台处理 单号在明细表  批次在箱子表
                item["expire_date"] = element.Field("expire_date").Value;
                item["src_order_detail_id"] = element.GetData("src_order_detail_id", 0);
                orderList.Add(item);
            }, "tr[changed]:not([deleted])");

            // Deleted lines that were never saved have rec_id 0 and are skipped, because there is
            // nothing on the server to remove.
            tableItem.ForEach(element =>
            {
                int recId = element.RecId();
                if (recId == 0) return;
                deleteList.Add(recId);
            }, "tr[deleted]");

            // A new box (currentRecId 0) must hold at least one line before it can be saved.
            if (currentRecId == 0 && orderList.Count == 0)
            {
                Alert("请先完成空箱！");
                return false;
            }

            int allNum = Q("#all_goods_num").GetValue().ToInteger();
            try
            {
                bool bAll = false;
                // bAll tells the server that the packed total equals the order total. For example,
                // packedNum 40 with #all_goods_num 40 sends true and also shows the completion
                // alert after the save.
                if(packedNum == allNum)
                {
                    bAll = true;
                }

                // The call returns the box id. It replaces rec_id 0 on a new row, so later lookups
                // by currentRecId still find the row.
                currentRecId = (int)DB.Call("wms.stockout.JitOrder.insertOrUpdate", orderInfo, orderList, deleteList, stockoutId, bAll);
                packItem.SetAttr("rec_id", currentRecId);
                // Removing changed marks the box as saved for checkIsChangedSpec.
                packItem.RemoveAttr("changed");
                // Reloads the box row and its lines from the server.
                RefreshPack(currentRecId);
                ShowSuccMsg("装箱成功！", true);
                if (bAll)
                {
                    Alert("全部装箱完成");
                }
                return true;
            }
            catch (DbException e)
            {
                // On failure the box keeps its changed flag and its rec_id, so the user can
                // correct the data and save again.
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                ShowException(e);
                return false;
            }
        }

        [Click("#btn_query")]
        private void OnClickQuery()
        {
            DoModal("JitStockoutPackQueryWindow", null);
        }

        [Click("#btn_query_jit_stockin_no")]
        private void OnClickQueryJitStockinNo()
        {
            DoModal("JitStockinNoQueryWindow", null);
        }

        /// <summary>
        /// 刷新装箱单
        /// </summary>
        /// <param name="recId"></param>
        protected void RefreshPack(int recId)
        {
            // Rebinds the box row from the server record. The logistics number shown on screen is
            // captured before Bind and written back afterwards, so the refresh does not replace
            // it.
            Row row = DB.Row("wms.stockout.JitOrder.get", recId);
            Element el = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", recId));
            string logisticsNo = el.Field("logistics_no").Value.ToString();
            el.Bind(row, "recId", "wms.stockout.JitOrder.get");
            el.Field("logistics_no").SetValue(logisticsNo);     //保持物流单号
            // rec_id is set again after Bind so the row can still be found by id.
            el.SetAttr("rec_id", recId);

            Element detailTable = Q("#stock_pack_detail_list");
            detailTable.ListViewClear();
            // Bound by currentRecId, which the save has just set to this same recId.
            Q("#stock_pack_detail_list").DbBind("wms.stockout.JitOrder.queryPackDetail", currentRecId);
        }

        [Click("#open_voice_prompt")]
        private void OnClickChangeVoice()
        {
            // Stores the toggle both in the field that every sound call tests and in local config
            // for the next load.
            openVoicePrompt = Q("#open_voice_prompt").BoolValue;
            LDB.Cfg["stockpack_open_voice_prompt"] = openVoicePrompt;
        }

        /// <summary>
        /// 关闭此装箱界面
        /// </summary>
        protected override void OnUnload()
        {
            // Returning early leaves the audio and the error window open while unsaved boxes
            // remain.
            if (checkIsChangedSpec())
            {
                Alert("存在已装箱未保存数据，请先保存！");
                return;
            }
            if (audio != null)
            {
                audio.Close();
            }
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        //关闭弹窗
        protected override bool OnWindowClosing()
        {
            // Returning false keeps the window open while any box row has changed=1.
            if (checkIsChangedSpec())
            {
                Alert("存在已装箱未保存数据，请先保存！");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取初始装箱信息
        /// </summary>
        /// <param name="jitOrderId"></param>
        private void GetInitPackInfoByJitOrder(int jitOrderId)
        {
            // Loads the boxes of the order, then walks the order's rows to total the picked and
            // packed quantities and to shade each matching detail row. Boxes already saved get
            // their logistics number locked.
            Q("#stock_pack_list").DbBind("wms.stockout.JitOrder.queryPackByJitOrder", jitOrderId);
            int pickNum = 0;
            // packedNum is rebuilt from the server's pack_num values, not added on top of an
            // earlier order's total.
            packedNum = 0;
            int allNum = 0;
            Q("#stock_pack_list").ForEach(element =>
            {
                element.Field("logistics_no").SetState(ElementState.STATE_DISABLED, 0);
            }, "tr:not(.header)");
            RowSet rows = DB.Rows("wms.stockout.JitOrder.queryDiffByJitOrder", jitOrderId);//这个返回的是拣货出入未装箱数量(查询订单可装箱数量)
            foreach (Row row in rows)
            {
                // For example, rows with num 10 / pack_num 4 and num 5 / pack_num 5 give a picked
                // total of 15 and a packedNum of 9.
                object spec_id = row["spec_id"];
                int num = row["num"].ToInteger();
                int packNum = row["pack_num"].ToInteger();
                pickNum += num;
                packedNum += packNum;


                int src_order_detail_id = row["src_order_detail_id"].ToInteger();
                // A row is matched first by source detail id, and by spec id when no row has that
                // id. A row with neither match is skipped.
                Element tr = Q(string.Format("#stockout_order_detail_list > tr[data-src_order_detail_id={0}]", src_order_detail_id));
                if (tr == null)
                {
					tr = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}]", spec_id));
                }
                if (tr == null)
                {
                    continue;
                }
                
                // Adding zero changes no quantity. It only sets is_over and the background from
                // the row's current diff_num.
                OnChangeTr(tr, 0,true);
            }
            Q("#stock_pack_detail_list").ListViewClear();
            Q("#picked_goods_num").SetValue(pickNum);
            Q("#scan_goods_num").SetValue(packedNum);
            // The order total that packedNum is compared against for completion comes from a
            // separate query.
            allNum = (int)DB.Call("sales.jit.JitPo.getSalesJitOrderCount", jitOrderId);
            Q("#all_goods_num").SetValue(allNum);
        }

        /// <summary>
        /// 改变拣货集合的装箱信息
        /// </summary>
        /// <param name="tr">拣货集合</param>
        /// <param name="inNum">装箱数量</param>
        /// <param name="types">true:装箱;false:删除装箱</param>
        private bool OnChangeTr(Element tr, decimal inNum, bool types)
        {
            // Moves inNum between a detail row's diff_num and pack_num, then sets is_over and the
            // background from the new diff_num. For example, with num 10, pack_num 3 and diff_num
            // 7, adding 2 gives pack_num 5 and diff_num 5 and returns true. Adding 8 returns false
            // and writes nothing.
            decimal allNum = tr.Field("num").DecimalValue;
            decimal packNum = tr.Field("pack_num").DecimalValue;
            decimal diffNum = tr.Field("diff_num").DecimalValue;
            if (types)
            {
                // Adding more than diff_num is refused before any field changes. Adding zero skips
                // the update.
                if(inNum > 0)
                {
                    if(diffNum < inNum)
                    {
                        return false;
                    }
                    else
                    {
                        tr.Q("[field=pack_num]").SetValue((packNum + inNum).ToString(0, false));
                        diffNum = diffNum - inNum;
                        tr.Q("[field=diff_num]").SetValue(diffNum.ToString(0, false));
                    }
                 }
            }
            else
            {
                // In removal mode the fields are written before the range check below, so a false
                // return comes after the new values are already shown.
                tr.Q("[field=pack_num]").SetValue((packNum - inNum).ToString(0, false));
                diffNum = diffNum + inNum;
                tr.Q("[field=diff_num]").SetValue(diffNum.ToString(0, false));
            }

            // A diff_num outside 0..num returns false without touching is_over or the background.
            if (diffNum < 0 || diffNum > allNum)
            {
                return false;
            }
            // The barcode, double-click and copy handlers test is_over=1 to refuse further units
            // for this row.
            if (diffNum == 0)
            {
                tr.SetAttr("is_over", 1).SetStyleAttr("background", "gray");
            }
            else
            {
                tr.SetAttr("is_over", 0).SetStyleAttr("background", "white");
            }
            return true;
        }
        /// <summary>
        /// 删除装箱单
        /// </summary>
        [Click("#btn_delete_pack")]
        private void OnClickDeletePack()
        {
            // Exactly one box must be checked; several checked rows are rejected.
            List<Element> trs = A("#stock_pack_list > tr:checked");
            if (trs.Count > 1)
            {
                Alert("请单条选中");
                return ;
            }
            Element selectItem = Q("#stock_pack_list > tr:checked");
            if (selectItem == null)
            {
                Alert("请选择要删除的箱子");
                return;
            }

            // A saved box is deleted on the server first. An unsaved box (rec_id 0) is only
            // removed from the screen.
            int recId = selectItem.RecId();
            List<int> delList = new List<int>();
            int goodsNum = selectItem.Field("goods_count").IntegerValue;
            if (recId != 0)
            {
                delList.Add(recId);
                // A non-empty error list opens the error window and leaves the box, its lines and
                // the totals unchanged.
                IList errList = (IList)DB.Call("wms.stockout.JitOrder.delete", delList);
                if (errList != null && errList.Count >0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    { Title = "装箱单删除错误", Key = "order_id", Head = new TupleList(){
                            {"order_no","装箱单编号"},
					        {"error", "错误原因"}
				        }, Rows = errList
                    });
                }
                else
                {
                    //查询装箱明细的所有数据
                    List<Element> pickList = Q("#stock_pack_detail_list").Rows().ToList();
                    // The quantity of each line on screen goes back to its detail row, matched by
                    // source detail id and then spec id, through OnChangeTr in removal mode.
                    foreach (Element el in pickList)
                    {
                        int src_order_detail_id = el.GetData("src_order_detail_id", 0);
                        int spec_id = el.GetData("spec_id", 0);
                        Element tr = Q(string.Format("#stockout_order_detail_list > tr[data-src_order_detail_id={0}]", src_order_detail_id));
                        if (tr == null)
                        {
                            tr = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}]", spec_id));
                        }
                        decimal num = el.Field("num").DecimalValue;
                        OnChangeTr(tr, num, false);

                    }
                    Q("#stock_pack_detail_list").ListViewClear();
                    selectItem.Destroy(true, true);
                    currentRecId = -1;
                    // packedNum falls by the box's goods_count. For example, 50 packed minus a
                    // 12-unit box leaves 38.
                    packedNum = packedNum - goodsNum;
                    Q("#scan_goods_num").SetValue(packedNum);
                }
            }
            else
            {
                //查询装箱明细的所有数据
                List<Element> pickList = Q("#stock_pack_detail_list").Rows().ToList();
                foreach (Element el in pickList)
                {
                    int src_order_detail_id = el.GetData("src_order_detail_id", 0);
                    int spec_id = el.GetData("spec_id", 0);
                    Element tr = Q(string.Format("#stockout_order_detail_list > tr[data-src_order_detail_id={0}]", src_order_detail_id));
                    if(tr == null)
                    {
                        tr = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}]", spec_id));
                    }
                    decimal num = el.Field("num").DecimalValue;
                    OnChangeTr(tr, num, false);

                }
                Q("#stock_pack_detail_list").ListViewClear();
                selectItem.Destroy(true, true);
                // As in the saved branch, no box is current afterwards and the line list is empty.
                currentRecId = -1;
                packedNum = packedNum - goodsNum;
                Q("#scan_goods_num").SetValue(packedNum);
            }
            
        }
        /// <summary>
        /// 删除装箱单明细
        /// </summary>
        [Click("#btn_detail_delete")]
        private void OnClickDetailDelete()
        {
            // Needs a checked box and a checked line; if either is missing the method returns
            // silently.
            Element stockInfoElement = Q("#stock_pack_list > tr:checked");
            if (stockInfoElement == null)
            {
                return;
            }

            Element stockDetailElement = Q("#stock_pack_detail_list > tr:checked");
            if (stockDetailElement == null)
            {
                return;
            }
            // A box may not lose its last remaining line; the whole box has to be deleted instead.
            if (getPackDetailNum() == 1)
            {
                Alert("删除的是箱子的最后一条货品信息，请直接删除该箱！");
                return;
            }

            if (!Confirm("确定从装箱单明细列表中删除该货品吗？"))
            {
                return;
            }

            ForEach(element =>
            {
                int spec_id = element.GetData("spec_id", 0);
                decimal num = element.Field("num").DecimalValue;

                // This lookup matches by spec id only, not by source detail id first as the other
                // handlers do.
                Element tr = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}]", spec_id));
                

                // Saved lines are only marked deleted, so OnClickSavePack can send their ids for
                // removal. Unsaved lines are dropped at once.
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.Destroy(true, true);
                }
                if (tr != null)
                {
                    OnChangeTr(tr, num, false);
                }
                // Each removed line's quantity, converted to an integer, comes off the running
                // total.
                packedNum = packedNum - num.ToInteger();
            }, "#stock_pack_detail_list > tr:checked:not(.header)");
            Q("#scan_goods_num").SetValue(packedNum);

            // The box total is recomputed from the remaining lines, and the box is flagged for
            // saving.
            decimal goodsNum = OnCalcGoodsNum();
            stockInfoElement.Field("goods_count").SetValue(goodsNum.ToString(0, false));
            stockInfoElement.SetAttr("changed", 1);
        }

        /// <summary>
        /// 更改装箱总数量
        /// </summary>
        private decimal OnCalcGoodsNum()
        {
            // Sums num over lines that are neither the header nor marked deleted, so deleted lines
            // still waiting to be saved do not count. For example, lines of 3, 2 and a deleted 4
            // give 5.
            decimal totalNum = 0;
            ForEach(element =>
            {
                decimal num = element.Field("num").DecimalValue;
                totalNum += num;
            }, "#stock_pack_detail_list > tr:not(.header):not([deleted])");

            return totalNum;
        }
        
        /// <summary>
        /// 输入条码添加货品进装箱单
        /// </summary>
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // Scanning needs a checked box, a loaded order and a warehouse value.
            Element packInfoElement = Q("#stock_pack_list > tr:checked");
            if (packInfoElement == null)
            {
                Alert("请选择需要增加货品的箱子");
                return;
            }
			if(stockoutId == 0)
            {
                Alert("请选择装箱的单据");
                return;
            }
            object whsValue = Q("#warehouse_list").Value;
            if (whsValue == null)
            {
                Alert("仓库不存在");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            string barcode = Q("#edt_barcode").StringValue.Trim();
            
            // The input is cleared before the lookup, so the next scan starts empty even if this
            // one fails.
            Q("#edt_barcode").SetValue(string.Empty);
            if (barcode == string.Empty) return;

            GoodsBriefInfo goods = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode);
            if (goods == null)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                Alert("没找到该条码对应的货品", true);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            // For a suite whose detail query returns null, the scan stops here.
            if (goods.IsSuite)
            {                
                int suiteId = goods.TargetId;
                RowSet detailRows = DB.Rows("goods.Suite.getDetail", suiteId);
                if (detailRows == null)
                {
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }
                    Alert("未找到该商家编码的组合装明细", true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }
                
            }
            if(!goods.IsSuite)
            {
                int specId = goods.TargetId;
                Element tableElement = Q("#stock_pack_detail_list");
                // Candidate detail rows for a single item: rows with the same spec id that are not
                // part of a suite.
                List<Element> trList = A(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}][data-is_suite=0]", specId));
                if (trList == null || trList.Count == 0)
                {
                    Alert("没有找到该货品");
                    return;
                }
                int trLen = trList.Count;
                int i = 0;
                // The first candidate not fully packed takes the unit. When every candidate has
                // is_over set, the alert on the last one ends the scan.
                foreach (Element tr in trList)
                {
                    i++;
                    if (tr != null)
                    {
                        if (tr.AttrInt("is_over", 0) != 0)
                        {
                            if (i == trLen)
                            {
                                Alert("该货品已经完成装箱", true);
                                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                                return;
                            }
                            continue;
                        }
                        int src_order_detail_id = tr.GetData("src_order_detail_id", 0);
                        Element checkPackTr = null;
                        // The box line to increase must match the spec, be a non-suite line and
                        // have the same source detail id. With several matches, exactly one of
                        // them must be checked.
                        List<Element> packTrList = FindAll(string.Format("#stock_pack_detail_list > tr[data-spec_id={0}][data-is_suite=0][data-src_order_detail_id={1}]", specId,src_order_detail_id));
                        if (packTrList.Count == 1)
                        {
                            checkPackTr = packTrList[0];
                        }
                        //还是使用选中的情况的数据
                        if (packTrList.Count > 1)
                        {
                            packTrList = packTrList.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                            if (packTrList.Count == 0)
                            {
                                Alert("该货品在页面中存在多条，请选中要添加数量的行");
                                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                                if (openVoicePrompt && audio != null)
                                {
                                    audio.Play("f");
                                }
                                return;
                            }
                            if (packTrList.Count > 1)
                            {
                                Alert("请不要同时选中多行货品");
                                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                                if (openVoicePrompt && audio != null)
                                {
                                    audio.Play("f");
                                }
                                return;
                            }
                            checkPackTr = packTrList[0];
                        }

                        if (checkPackTr == null)
                        {
                            // With no matching line, a new one is cloned from the template with
                            // num 1. data-oldnum 1 gives OnEditNumChange its baseline.
                            Element newTr = Q("#stock_pack_detail_list_temp > tr").Clone().AppendTo(tableElement);
                            //绑定值
                            newTr.Q("[field=spec_no]").SetValue(tr.Field("spec_no").Value);			//商家编号
                            newTr.Q("[field=goods_no]").SetValue(tr.Field("goods_no").Value);		//货品编号
                            newTr.Q("[field=goods_name]").SetValue(tr.Field("goods_name").Value);	//货品名称
                            newTr.Q("[field=spec_code]").SetValue(tr.Field("spec_code").Value);		//规格编号
                            newTr.Q("[field=spec_name]").SetValue(tr.Field("spec_name").Value);		//规格名称
                            newTr.Q("[field=barcode]").SetValue(tr.Field("barcode").Value);		//条码
                            newTr.Q("[field=num]").SetValue(1);
                            //给data-赋值
                            newTr.SetAttr("data-spec_id", tr.GetData("spec_id", 0))
                                .SetAttr("data-goods_id", tr.GetData("goods_id", 0))
                                .SetAttr("rec_id", 0)
                                .SetAttr("data-is_suite", 0)
                                .SetAttr("data-oldnum", 1)
                                .SetAttr("changed", "1")
                                .SetAttr("data-src_order_detail_id", src_order_detail_id);
                            //选中需要量的货品组合装明细
                            Q("#stockout_order_detail_list>tr").SetState(0, ElementState.STATE_CHECKED);
                            tr.SetState(ElementState.STATE_CHECKED, 0);
                        }
                        else
                        {
                            // A matching line that was marked deleted is brought back, and its
                            // quantity is raised by one.
                            checkPackTr.RemoveAttr("deleted");
                            Element edNum = checkPackTr.Field("num");
                            decimal dNum = edNum.Value.ToDecimal() + 1;
                            edNum.SetValue(dNum.ToString());
                            checkPackTr.SetAttr("data-oldnum", dNum.ToString())
                                .SetAttr("changed", "1");
                            checkPackTr.ScrollToView();
                            //选中需要量的货品组合装明细
                            Q("#stockout_order_detail_list>tr").SetState(0, ElementState.STATE_CHECKED);
                            tr.SetState(ElementState.STATE_CHECKED, 0);
                        }


                        //改变货品状态
                        if (!OnChangeTr(tr, 1, true))
                        {
                            //已经完全装箱&是否控制超量  先设置1 箱子数量增加
                            return;
                        }

                        // Reached only when the detail row accepted the unit. Otherwise the method
                        // has already returned with the box line changed but packedNum and
                        // goods_count unchanged.
                        packedNum = packedNum + 1;
                        Q("#scan_goods_num").SetValue(packedNum);

                        //重新计算装箱总数
                        decimal goodsNum = OnCalcGoodsNum();
                        packInfoElement.Field("goods_count").SetValue(goodsNum.ToString(0, false));
                        packInfoElement.SetAttr("changed", 1);

                        if (openVoicePrompt && audio != null)
                        {
                            audio.Play("s");
                        }
                        int allNum = Q("#all_goods_num").GetValue().ToInteger();
                        // Reaching the order total saves the current box automatically.
                        if(packedNum == allNum)
                        {
                            OnClickSavePack();
                        }
                        // Only one detail row takes the scanned unit.
                        break;
                    }
                    // Every non-null row above returns, continues or breaks, so this alert runs
                    // only for a null entry.
                    Alert("当前出库单不存在该货品或已完成装箱",true);
                }
            }
            else
            {
                // A suite scan runs in two passes. The first checks every component before
                // anything changes, and the second adds each component's suite_num to the box.
                int suiteId = goods.TargetId; //扫描是组合装的编码
                if (suiteId == 0)
                {   
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }
                    Alert("组合装不存在,请重新加载",true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }
                RowSet detailRows = DB.Rows("goods.Suite.getDetail", suiteId);
                if (detailRows == null)
                {   
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }
                    Alert("组合装不存在", true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }


                foreach (Row detailRow in detailRows)
                {
                    int specId = (int)detailRow["spec_id"];
                    Element checkDetailTr = null;
                    List<Element> selPickList = A(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}][data-suite_id={1}]", specId, suiteId));
                    if (selPickList == null)
                    {
                        Alert("扫描的组合装明细还未完成拣货或不存在");
                        if (openVoicePrompt && audio != null)
                        {
                            audio.Play("f");
                        }
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }
                    // The first component row without is_over set is the one checked.
                    bool bCheck = true;
                    foreach (Element ele in selPickList)
                    {
                        if (ele.AttrInt("is_over", 0) == 0)
                        {
                            checkDetailTr = ele;
                            bCheck = false;
                            break;
                        }
                    }
                    if (bCheck)
                    {
                        Alert("该货品已经完成装箱", true);
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }

                    // suite_num is how many units of this component one suite holds; zero stops
                    // the scan.
                    int suiteNum = ((checkDetailTr.GetData("suite_num","0")) .ToInteger());
                    if (suiteNum == 0)
                    {
                        Alert("组合装数量存在问题");
                        if (openVoicePrompt && audio != null)
                        {
                            audio.Play("f");
                        }
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }

                    // For example, suite_num 2 with diff_num 1 fails here, so no component of the
                    // suite is packed.
                    decimal pickNum = checkDetailTr.Field("diff_num").DecimalValue;
                    //检查已拣货数量是否大于组合装明细数量
                    if (pickNum < suiteNum)
                    {
                        string specNo = checkDetailTr.Field("spec_no").StringValue;
                        Alert("组合装已拣货数量不满足最小组合装数量-商家编码：" + specNo);
                        if (openVoicePrompt && audio != null)
                        {
                            audio.Play("f");
                        }
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }
                }


                foreach (Row detailRow in detailRows)
                {
                    int specId = (int)detailRow["spec_id"];
                    Element tableElement = Q("#stock_pack_detail_list");
                    // The first row whose is_over attribute is 0 becomes the target for this
                    // component.
                    List<Element> pickList = A(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}][data-suite_id={1}][is_over=0]", specId, suiteId));
                    Element tr = pickList[0];
                    int src_order_detail_id = tr.GetData("src_order_detail_id", 0);
                    int suiteNum = ((tr.GetData("suite_num", "0")).ToInteger());
                    Element checkPackTr = null;
                    // Suite lines are matched on spec, suite id and source detail id, so the same
                    // item packed on its own stays on a separate line.
                    List<Element> packTrList = FindAll(string.Format("#stock_pack_detail_list > tr[data-spec_id={0}][data-suite_id={1}][data-is_suite=1][data-src_order_detail_id={2}]", specId, suiteId, src_order_detail_id));
                    if (packTrList.Count == 1)
                    {
                        checkPackTr = packTrList[0];
                    }
                    // Unlike the single-item path, several checked matches are not rejected; the
                    // first checked one is used.
                    if (packTrList.Count > 1)
                    {
                        packTrList = packTrList.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                        if (packTrList.Count == 0)
                        {
                            Alert("该货品在页面中存在多条，请选中要添加数量的行");
                            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                            if (openVoicePrompt && audio != null)
                            {
                                audio.Play("f");
                            }
                            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                            return;
                        }
                        checkPackTr = packTrList[0];
                    }

                    if (checkPackTr == null)
                    {
                        Element newTr = Q("#stock_pack_detail_list_temp > tr").Clone().AppendTo(tableElement);
                        //绑定值
                        newTr.Q("[field=spec_no]").SetValue(tr.Field("spec_no").Value);			//商家编号
                        newTr.Q("[field=goods_no]").SetValue(tr.Field("goods_no").Value);		//货品编号
                        newTr.Q("[field=goods_name]").SetValue(tr.Field("goods_name").Value);	//货品名称
                        newTr.Q("[field=spec_code]").SetValue(tr.Field("spec_code").Value);		//规格编号
                        newTr.Q("[field=spec_name]").SetValue(tr.Field("spec_name").Value);		//规格名称
                        newTr.Q("[field=barcode]").SetValue(tr.Field("barcode").Value);		    //条码
                        // A new suite line starts at suite_num and records that value as
                        // data-oldnum.
                        newTr.Q("[field=num]").SetValue(suiteNum);
                        //给data-赋值
                        newTr.SetAttr("data-spec_id", tr.GetData("spec_id", 0))
                            .SetAttr("data-goods_id", tr.GetData("goods_id", 0))
                            .SetAttr("rec_id", 0)
                            .SetAttr("data-suite_id", suiteId)
                            .SetAttr("data-is_suite", 1)
                            .SetAttr("data-oldnum", suiteNum)
                            .SetAttr("changed", "1")
                            .SetAttr("data-src_order_detail_id", src_order_detail_id);
                        //选中需要量的货品组合装明细
                        Q("#stockout_order_detail_list>tr").SetState(0, ElementState.STATE_CHECKED);
                        tr.SetState(ElementState.STATE_CHECKED, 0);
                    }
                    else
                    {
                        checkPackTr.RemoveAttr("deleted");
                        Element edNum = checkPackTr.Field("num");
                        decimal dNum = edNum.Value.ToDecimal() + suiteNum;
                        edNum.SetValue(dNum.ToString());
                        checkPackTr.SetAttr("data-oldnum", dNum.ToString())
                            .SetAttr("changed", "1");
                        checkPackTr.ScrollToView();
                        //选中需要量的货品组合装明细
                        Q("#stockout_order_detail_list>tr").SetState(0, ElementState.STATE_CHECKED);
                        tr.SetState(ElementState.STATE_CHECKED, 0);
                    }
                    //改变货品状态
                    if (!OnChangeTr(tr, suiteNum, true))
                    {
                        //已经完全装箱&是否控制超量  先设置1 箱子数量增加
                        return;
                    }
                    // packedNum grows for each component. For example, a suite of 2 units of one
                    // item and 1 of another adds 3.
                    packedNum = packedNum + suiteNum;
                    Q("#scan_goods_num").SetValue(packedNum);

                    //重新计算装箱总数
                    decimal goodsNum = OnCalcGoodsNum();
                    packInfoElement.Field("goods_count").SetValue(goodsNum.ToString(0, false));
                    packInfoElement.SetAttr("changed", 1);

                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("s");
                    }
                    int allNum = Q("#all_goods_num").GetValue().ToInteger();
                    // The completion check runs inside the component loop, after each component is
                    // added.
                    if (packedNum == allNum)
                    {
                        OnClickSavePack();
                    }
                }
            }
        }
        /// <summary>
        /// 双击添加货品进装箱单
        /// </summary>
        [DblClickTR("#stockout_order_detail_list")]
        private void OnDClickTr()
        {
            //提供手动增加功能
            int notAllowDelete = Q("#stockout_order_detail_list").AttrInt("not_allow_delete", 0);
            // A non-zero not_allow_delete attribute on the detail list turns off manual adds by
            // double-click.
            if (notAllowDelete != 0)
            {
                return;
            }
            Element packInfoElement = Q("#stock_pack_list > tr:checked");
            if (packInfoElement == null)
            {
                Alert("请选择需要增加货品的箱子");
                return;
            }
            if (stockoutId == 0)
            {
                Alert("请选择装箱的出库单");
                return;
            }
            // Unlike the barcode path, the warehouse here must be a non-zero integer.
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("仓库不存在");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            Element selectElement = Q("#stockout_order_detail_list > tr:checked");
            if (selectElement == null)
            {
                return;
            }
            if (selectElement.AttrInt("is_over", 0) != 0)
            {
                Alert("该货品已经完成装箱");
                return;
            }
            // Suites can only be added by barcode, so their component rows cannot be added by
            // double-click.
            int suiteId = selectElement.GetData("suite_id", 0);
            if (suiteId > 0)
            {
                Alert("该货品为组合装，请输入条码进行添加");
                return;
            }

            int specId = selectElement.GetData("spec_id", 0);
            Element tableElement = Q("#stock_pack_detail_list");
            int src_order_detail_id = selectElement.GetData("src_order_detail_id", 0);
            Element checkPackTr = null;
            // The box line is matched by the same rules as a single-item scan.
            List<Element> packTrList = FindAll(string.Format("#stock_pack_detail_list > tr[data-spec_id={0}][data-is_suite=0][data-src_order_detail_id={1}]", specId, src_order_detail_id));
            if (packTrList.Count == 1)
            {
                checkPackTr = packTrList[0];
            }
            if (packTrList.Count > 1)
            {
                packTrList = packTrList.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                if (packTrList.Count == 0)
                {
                    Alert("该货品在页面中存在多条，请选中要添加数量的行");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                if (packTrList.Count > 1)
                {
                    Alert("请不要同时选中多行货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                checkPackTr = packTrList[0];
            }
            if (checkPackTr == null)
            {
                Element newTr = Q("#stock_pack_detail_list_temp > tr").Clone().AppendTo(tableElement);
                //绑定值
                newTr.Q("[field=spec_no]").SetValue(selectElement.Field("spec_no").Value);			//商家编号
                newTr.Q("[field=goods_no]").SetValue(selectElement.Field("goods_no").Value);		//货品编号
                newTr.Q("[field=goods_name]").SetValue(selectElement.Field("goods_name").Value);	//货品名称
                newTr.Q("[field=spec_code]").SetValue(selectElement.Field("spec_code").Value);		//规格编号
                newTr.Q("[field=spec_name]").SetValue(selectElement.Field("spec_name").Value);		//规格名称
                newTr.Q("[field=barcode]").SetValue(selectElement.Field("barcode").Value);		    //条码
                newTr.Q("[field=num]").SetValue(1);
                //给data-赋值
                newTr.SetAttr("data-spec_id", selectElement.GetData("spec_id", 0))
                    .SetAttr("data-goods_id", selectElement.GetData("goods_id", 0))
                    .SetAttr("rec_id", 0)
                    .SetAttr("data-is_suite", 0)
                    .SetAttr("data-oldnum", 1)
                    .SetAttr("changed", "1")
                    .SetAttr("data-src_order_detail_id", src_order_detail_id);
            }
            else
            {
                checkPackTr.RemoveAttr("deleted");
                Element edNum = checkPackTr.Field("num");
                decimal dNum = edNum.Value.ToDecimal() + 1;
                edNum.SetValue(dNum.ToString());
                checkPackTr.SetAttr("data-oldnum", dNum.ToString())
                    .SetAttr("changed", "1");
                checkPackTr.ScrollToView();
            }
            //改变货品状态
            if (!OnChangeTr(selectElement, 1, true))
            {
                return;
            }
            // No sound plays on this path. The totals and the box count update as for a scan, and
            // reaching the order total saves the box.
            packedNum = packedNum + 1;
            Q("#scan_goods_num").SetValue(packedNum);
            //重新计算装箱总数
            decimal goodsNum = OnCalcGoodsNum();
            packInfoElement.Field("goods_count").SetValue(goodsNum.ToString(0, false));
            packInfoElement.SetAttr("changed", 1);
            int allNum = Q("#all_goods_num").GetValue().ToInteger();
            if (packedNum == allNum)
            {
                OnClickSavePack();
            }
        }
        
        #region 货品明细编辑
        /// <summary>
        /// 编辑装箱货品数量
        /// </summary>
        [LostFocus("[field='num']")]
        private void OnEditNumChange(Element e)
        {
            // Runs when a quantity edit loses focus. The difference from data-oldnum moves between
            // the box line and its detail row, then the baseline, the box total and packedNum are
            // updated.
            Element selectItem = Q("#stock_pack_list > tr:checked");
            if (selectItem == null)
            {
                return;
            }

            Element tr = e.SelectParent("tr");
            // An edit marked invalid is left alone until it is corrected.
            if (tr.Exists("td[field='num'][invalid]"))
            {
                return;
            }

            decimal num = tr.Field("num").DecimalValue;
            tr.Field("num").SetValue(num);

            int spec_id = tr.GetData("spec_id", 0);
            int src_order_detail_id = tr.GetData("src_order_detail_id", 0);
            // The detail row is matched by source detail id, then by spec id; without a match
            // nothing changes.
            Element pickTr = Q(string.Format("#stockout_order_detail_list > tr[data-src_order_detail_id={0}]", src_order_detail_id));
            if (pickTr == null)
            {
                pickTr = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}]", spec_id));
            }
            if (pickTr == null) return;

            decimal oldnum = tr.GetData("oldnum", string.Empty).ToDecimal();
            int suiteId = tr.GetData("suite_id", 0);
            // Suite lines keep the quantity set by the scan, so the old value is restored.
            if (suiteId != 0)
            {
                tr.Field("num").SetValue(oldnum);
                Alert("组合装数量不允许修改");
                return;
            }
            // For example, oldnum 3 and num 5 take 2 from the detail row and add 2 to packedNum.
            // Num 1 returns 2 to the detail row and subtracts 2.
            if (oldnum != num)
            {
                if (oldnum > num)
                {
                    if (!OnChangeTr(pickTr, decimal.Subtract(oldnum, num), false))
                    {
                        // A failed removal returns before data-oldnum and the totals change.
                        return;
                    }
                }
                else
                {
                    if (!OnChangeTr(pickTr, decimal.Subtract(num, oldnum), true))
                    {
                        // When the detail row cannot supply the increase, the previous value is
                        // restored and the caret is placed at its end.
                        tr.Field("num").SetValue(oldnum);
                        Element ed = tr.Q("edit[field='num']");
                        int cnt = ed.StringValue.Length;
                        ed.Xcall("setSelection", new object[] { cnt, cnt });
                        return;
                    }
                }
            }

            // The new value becomes the baseline for the next edit, and the line is flagged so the
            // save sends it.
            tr.SetAttr("data-oldnum", num).SetAttr("changed", 1);
            Element numEdit = tr.Q("edit[field='num']");
            int textLength = numEdit.StringValue.Length;
            numEdit.Xcall("setSelection", new object[] { textLength, textLength });

            //重新计算装箱总数
            decimal goodsNum = OnCalcGoodsNum();
            selectItem.Field("goods_count").SetValue(goodsNum.ToString(0, false));
            selectItem.SetAttr("changed", 1);
            packedNum = packedNum + decimal.Subtract(num, oldnum).ToInteger();
            Q("#scan_goods_num").SetValue(packedNum);
        }

        /// <summary>
        /// 编辑残次品或有效期
        /// </summary>
        [ButtonStateChanged("[field='defect']")]
        [SelectChanged("[field = 'expire_date']")]
        private void OnEditChange()
        {
            // Only the box row is flagged; the save collects lines by their own changed attribute.
            Element selectItem = Q("#stock_pack_list > tr:checked");
            if (selectItem == null)
            {
                Alert("请选择装箱单！");
                return;
            }
            selectItem.SetAttr("changed", 1);
        }

        /// <summary>
        /// 编辑装箱单包装或备注
        /// </summary>
        [SelectChanged("#stock_pack_list [field='package_id']")]
        [EditValueChanged("#stock_pack_list [field='remark']")]
        private void OnEditRemarkChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr == null)
            {
                return;
            }
            // Clears the list selection before flagging the edited box as changed.
            Q("#stock_pack_list").UnselectAll();
            tr.SetAttr("changed", 1);
        }

        /// <summary>
        /// 编辑物流单号
        /// </summary>
        [LostFocus("[field='logistics_no']")]
        private void OnEditLogisticsNo(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr == null)
            {
                return;
            }
            // oldval holds the last value seen. For example, a first edit that leaves the field
            // blank changes nothing, typing a number flags the box, and retyping the same number
            // later does not.
            string oldVal = e.Attr("oldval");
            string newVal = e.StringValue;
            if ((oldVal != null && oldVal == newVal) || (oldVal == null && newVal == string.Empty))
            {
                return;
            }
            e.SetAttr("oldval", newVal);
            tr.SetAttr("changed", 1);
        }

        /// <summary>
        /// 切换装箱单
        /// </summary>
        [MouseClick("#stock_pack_list > tr:not(.header)")]
        private void OnClickPackListTr(Element e)
        {
            // Switching boxes saves the current box first.
            Element checkedItem = Q("#stock_pack_list>tr:checked");
            if (checkedItem == null)
            {
                return;
            }
            // If the save fails, the check moves back to the box with currentRecId, so the unsaved
            // box stays selected.
            if (!OnClickSavePack())
            {
                Q("#stock_pack_list").A(":root > tr:not(.header)").ForEach(packTr =>
                {
                    packTr.SetState(0, ElementState.STATE_CHECKED | ElementState.STATE_CURRENT);
                });
                Element currentItem = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", currentRecId));
                if (currentItem == null)
                {
                    return;
                }
                currentItem.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0);
                return;
            }
            // After a successful save the clicked box becomes current and its lines are loaded.
            currentRecId = checkedItem.RecId();
            Element detailTable = Q("#stock_pack_detail_list");
            detailTable.ListViewClear();
            detailTable.DbBind("wms.stockout.JitOrder.queryPackDetail", currentRecId);
        }

        /// <summary>
        /// 重置
        /// </summary>
        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Resetting is refused while any box has changed=1.
            if (checkIsChangedSpec())
            {
                Alert("存在已装箱未保存数据，请先保存！");
                return;
            }
            currentRecId = -1;
            Q("#stock_pack_list").ListViewClear();
            Q("#stock_pack_detail_list").ListViewClear();
            Q("#stockout_order_detail_list").ListViewClear();
            Q("#stockout_order_info").Field("stockout_id").SetValue(0);
            Q("#stockout_order_info").Field("stockout_order").SetValue(string.Empty);
            Q("#stockout_order_info").Field("src_order_no").SetValue(string.Empty);
            Q("#stockout_order_info").Field("warehouse_id").SetValue(0);
            Q("#stockout_order_info").Field("remark").SetValue(string.Empty);
            Q("#tip").SetValue(string.Empty);
            Q("#scan_goods_num").SetValue(0);
            Q("#picked_goods_num").SetValue(0);
            Q("#all_goods_num").SetValue(0);
            // packedNum is zeroed together with #scan_goods_num.
            packedNum = 0;
        }

        /// <summary>
        /// 批次号选择
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("[field=batch_no]")]
        protected void OnSelectBatch(Element e)
        {
            // Opens the batch dialog filtered by warehouse, the line's spec number and its defect
            // flag. A confirmed choice writes the batch id into data, where OnClickSavePack reads
            // it.
            Element tr = e.SelectParent("tr");
            if (tr == null) return;
            int warehouseId = Q("#warehouse_list").IntegerValue;
            string specNo = tr.Field("spec_no").StringValue;
            bool defect = tr.Field("defect").BoolValue;
            StockBatchSelectParams args = new StockBatchSelectParams()
            {
                WarehouseId = warehouseId,
                OtherBatch = false, //只查询生产批次
                SpecNo = specNo,
                Defect = defect
            };

            if (this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, args) == IDOK)
            {
                tr.SetData("batch_id", args.BatchId);
                tr.Field("batch_no").SetValue(args.BatchNO);
                // The line is marked "changed", so the save collects it. The box row is flagged
                // with changed.
                tr.SetAttr("changed", 1);
                Element packInfoElement = Q("#stock_pack_list > tr:checked");
                packInfoElement.SetAttr("changed", 1);
            }
        }
        #endregion

        //复制
        [Command("#menu_copy")]
        protected void OnMenuCopy(Element e)
        {
            // Copy adds a one-unit line after the checked one, taking the unit from the detail row
            // matched by spec id.
            Element packInfoElement = Q("#stock_pack_list > tr:checked");
            if (packInfoElement == null)
            {
                Alert("请选择需要增加货品的箱子");
                return;
            }
            Element checkedElement = Q("#stock_pack_detail_list>tr:checked");
            if (checkedElement == null)
            {
                Alert("请选择复制的货品");
                return;				
            }
             
            Element copyElement = checkedElement.Clone();    //复制后的货品

            int specId = copyElement.GetData("spec_id", 0);
            Element pickDetailElement = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}]", specId));
            // With no matching detail row, nothing is copied.
            if (pickDetailElement != null)   //已拣货判断 
            {
                    if (pickDetailElement.AttrInt("is_over", 0) != 0)
                    {
                        Alert("该货品已经完成装箱", true);
                        return;
                    }
					
                // The unit is taken from the detail row before the copy is inserted, so a refused
                // unit leaves the line list unchanged.
                if (!OnChangeTr(pickDetailElement, 1, true))
                {
                    //已经完全装箱&是否控制超量  先设置1 箱子数量增加
                    return;
                }

                Q("#stock_pack_detail_list").Insert(copyElement, checkedElement.Index + 1);
                // The copy is a new unsaved line: rec_id 0, num 1 and a baseline of 1.
                copyElement.SetData("rec_id", 0);
                copyElement.Field("num").SetValue(1);
                copyElement.SetAttr("changed", 1).SetAttr("data-oldnum", 1);

                packedNum = packedNum + 1;
                Q("#scan_goods_num").SetValue(packedNum);

                //重新计算装箱总数
                decimal goodsNum = OnCalcGoodsNum();
                packInfoElement.Field("goods_count").SetValue(goodsNum.ToString(0, false));
                packInfoElement.SetAttr("changed", 1);
            }
        }

        /// <summary>
        /// 打印装箱单
        /// </summary>
        /// <param name="btn"></param>
        [Click("#btn_print")]
        [Command("#mnu_print")]
        [MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            // Ids of the selected boxes. An id of 0 is an unsaved box, which blocks printing.
            List<int> orderIds = Q("#stock_pack_list").SelectedRowsId();

            if (orderIds.Contains(0))
            {
                Alert("存在未完成的装箱单！");
                return;
            }
            if (orderIds.Count == 0)
            {
                Alert("请选择要打印的装箱单！");
                return;
            }
            // The print helper calls this with the ids to fetch the data for the template.
            Func<PrintTemplate, List<int>, object, IList> func =
                (template, orderids, ext) =>
                {
                    return DB.Call("wms.stockout.JitOrder.getPrintData", orderids) as IList;
                };
            bool sigleTemplate = true;
            // The #btn_print_more trigger passes false for the single-template flag.
            if (btn.Test("#btn_print_more"))
            {
                sigleTemplate = false;
            }
            PrintHelper.Print(this, "jit装箱单", "stockout_jit", orderIds, func,
                sigleTemplate);
        }

        [Command("#mnu_all_print")]
        private void OnClickAllPrint()
        {
            // Prints the selected boxes with two template types, under the same id checks as
            // OnClickPrint.
            List<int> orderIds = Q("#stock_pack_list").SelectedRowsId();
            if (orderIds.Contains(0))
            {
                Alert("存在未完成的装箱单！");
                return;
            }
            if (orderIds.Count == 0)
            {
                Alert("请选择要打印的装箱单！");
                return;
            }
            Func<PrintTemplate, List<int>, object, IList> func =
                (template, orderids, ext) =>
                {
                    return DB.Call("wms.stockout.JitOrder.getPrintData", orderids) as IList;
                };
            Func<PrintTemplate, List<int>, object, IList> salesJitFunc =
                (template, ids, ext) =>
                {
                    return DB.Call("wms.stockout.JitOrder.getJitOrderPrintData", ids) as IList;
                };

            // The function list and the template type list are matched by position. sales_jit uses
            // getJitOrderPrintData and stockout_jit uses getPrintData, so both lists must keep the
            // same order.
            List<Func<PrintTemplate, List<int>, object, IList>> funcList = new List<Func<PrintTemplate, List<int>, object, IList>>();
            funcList.Add(salesJitFunc);
            funcList.Add(func);

            List<string> tplTypeList = new List<string>();
            tplTypeList.Add("sales_jit");
            tplTypeList.Add("stockout_jit");

            JitPrintHelper.Print(this, "jit装箱打印", tplTypeList, orderIds, funcList,null);
        }

        #region 修改快递接口(物流揽件码)
        [Command("#mnu_logistics_list > li")]
        private void OnChgLogistics(Element e)
    {
        // Applies the chosen carrier to every checked box.
        Element tableElement = Q("#stock_pack_list");

        List<int> recIds = tableElement.SelectedRowsId();
        if (recIds.Count == 0)   //选择箱单
        {
            return;
        }

        // If any checked box has a logistics number, the user must confirm, because those numbers
        // are cleared below.
        bool isEmpty = true; 
        tableElement.ForEach(element =>
        {
            string logisticsNo = element.Field("logistics_no").Value.ToString();
            if (logisticsNo != string.Empty)
            {
                isEmpty = false;
                return true;
            }
            return false;
        },"tr:checked");

        if (!isEmpty && !Confirm("选择物流公司会将当前物流单号置空，是否继续？"))
        {
            return;
        }


        // The id comes from the li's value attribute, or from the element value otherwise; 0 is
        // rejected.
        int logisticsId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
        string logsiticdName = e.StringValue;
        if (logisticsId == 0)
        {
            Alert("请选择正确的物流公司");
            return;
        }

        // With ebill_api 0 the number field is enabled for typing; otherwise it is disabled.
        int ebillApi = (Cache.GetItem("setting.Logistics.salesAll:ebill_api", logisticsId, "0")).ToInteger();
        tableElement.ForEach(element =>
        {
            int currLogisticsId = element.GetData("logistics_id", 0).ToInteger();
            // Boxes already on this carrier keep their number and their changed state.
            if (currLogisticsId != logisticsId)
            {
                element.SetData("logistics_id", logisticsId);
                element.Field("logistics_name").SetValue(logsiticdName);
                element.Field("logistics_no").SetValue(string.Empty);       //修改物流公司时候，物流单号初始为空
                if (ebillApi == 0)
                {
                    element.Field("logistics_no").SetState( 0, ElementState.STATE_DISABLED);
                }
                else
                {
                    element.Field("logistics_no").SetState(ElementState.STATE_DISABLED, 0);
                }
                // The box is flagged so the new carrier is saved with it.
                element.SetAttr("changed", 1);
            }
            else
            {
                recIds.Remove(element.RecId());
            }
        }, "tr:checked");
    }

     #endregion
    }
}
