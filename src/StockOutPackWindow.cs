/*
 * Drives a packing window for an outbound stock order. The user loads an order by its number,
 * picks or creates a box in the box list, and adds goods to it by barcode scan or double-click.
 * Each addition moves quantity on an order line from its remaining amount (diff_num) into its
 * packed amount (pack_num). Four bound lists share state: the order header, the boxes, the current
 * box's detail rows and the order detail lines. The field currentRecId names the box whose edits
 * are pending, and an is_changed attribute on that box's row gates saving, so switching or adding
 * boxes first offers to save. Saving sends changed and deleted detail rows to the database, then
 * may print, open a new box or print all boxes, depending on switches read from configuration.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

/*
 描述：装箱开单
 */
namespace LorreZo.Control
{
    /// <summary>
    /// The Window attribute ties the class to its HTML view, its title, a resizable frame style and
    /// an initial size of 700 by 350.
    /// </summary>
    [Window(View = "stock/stock_out/stock_out_pack.html", Title = "装箱开单", Style = Style.WS_THICKFRAME, Width = 700, Height = 350)]
    class StockOutPackWindow : BaseWindow<Object>
    {

        //是否启用声音
        private bool enableAudio;
        /// <summary>
        /// Holds the standard sounds loaded in OnLoad. It may be null, so every play call checks it
        /// together with enableAudio.
        /// </summary>
        private WaveOut audio;
        //当前装箱单ID
        private int currentRecId = 0;
        //当前出库单ID
        private int stockoutId = 0;
        //出库单类型
        private int srcOrderType = 0;
        // 出库单单号
        string srcOrderNo = string.Empty;
        /// <summary>
        /// The four Bind fields below are resolved from the view by selector and are shared by all
        /// the handlers in this class.
        /// </summary>
        [Bind("#stock_out_info")]
        Element stockOutInfoElement;
        [Bind("#stock_pack_list")]
        Element stockPackList;
        [Bind("#stock_pack_detail_list")]
        Element stockPackDetailList;
        [Bind("#stockout_order_detail_list")]
        Element stockOutOrderDetailList;

        //自动装箱配置
        bool autoAddLogistic;
        //自动生成物流单号
        bool autoLogisticNo;
        //是否启用自动打印装箱
        bool autoPrintPack;
        //自动打印装箱类型
        //1为单张
        //2为多张
        int autoPrintPackType;


        /// <summary>
        /// Reads every switch from local configuration with its default: off for the booleans, and
        /// print type 1 (single box). It also attaches the box list and the order detail list to
        /// their database procedures.
        /// </summary>
        protected override void OnLoad()
        {
            enableAudio = LDB.Cfg.Get("stockout_pack_audio", false);
            // The sounds are loaded even when audio is off, because the audio switch can be turned
            // on later through OnSwitchChange.
            audio = ControlUtils.LoadStdWave(this, "sfn");
            stockPackList.Xcall("attach", "wms.stockout.Pack.getStockOutPackList");
            stockOutOrderDetailList.Xcall("attach", "wms.stockout.Pack.queryDiff");
            autoAddLogistic = LDB.Cfg.Get("stockout_pack_add_pack_auto", false);
            autoLogisticNo = LDB.Cfg.Get("stockout_pack_auto_logistics_no", false);
            autoPrintPack = LDB.Cfg.Get("stockout_pack_auto_print_pack", false);
            // Type 1 prints the saved box alone after each save. Type 2 prints every box, but only
            // once the whole order is packed (see OnClickSavePack).
            autoPrintPackType = LDB.Cfg.Get("stockout_pack_auto_print_pack_type", 1);

        }

        /// <summary>
        /// 进入页面时，选中一个为装箱完成的物流单
        /// </summary>
        private void CheckedList()
        {
            // Picks the first box row whose data-is_contain_details is 0, checks it, loads it and
            // focuses the barcode box so scanning can start. If every box already holds details,
            // nothing is selected.
            Element tr = Q("#stock_pack_list > tr[data-is_contain_details = 0]");
            if (tr != null)
            {
                tr.SetState(ElementState.STATE_CHECKED, 0, true);
                // Setting currentRecId before calling OnClickPackListTr makes that method's
                // unsaved-change check look at this row itself, not at the box that was current
                // before.
                currentRecId = tr.RecId();
                OnClickPackListTr(tr);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
            }
        }

        #region 通用功能
        /// <summary>
        /// 通过物流单号或出库单号查询出库单信息
        /// </summary>
        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            // Loads an order by the typed logistics or order number. It clears the message, the
            // input and the header fields, fetches the header, and binds the boxes and order lines
            // for that order. It then greys fully packed lines and empties the box details. On
            // failure it resets the ids and empties all three lists. In both cases it recounts the
            // totals and tries to select an empty box.
            Element textOrder = Q("#edt_stockout_order");
            string order = textOrder.StringValue.Trim();
            // An empty or blank entry stops here, before anything on screen is cleared.
            if (order == string.Empty)
            {
                ShowMsg("请输入物流单号或出库单号", true);
                return;
            }

            //消除提示信息
            Q("#txt_tradeerror").SetValue(string.Empty, update: true);
            //文本框重置
            textOrder.SetValue(string.Empty, update: true);

            ////清除出库单信息，发送方
            stockOutInfoElement.ForEach((Element e) =>
            {
                // Only elements carrying a field attribute inside the header block are cleared, so
                // static labels keep their text.
                e.SetValue(string.Empty, update: true);
            }, "[field]");

            try
            {
                // If this call fails, or returns something that is not such a dictionary, the
                // exception goes to the catch below, which resets the window.
                IDictionary<string, object> data = (IDictionary<string, object>)DB.Call("wms.stockout.Pack.getStockOutInfo", order);
                stockOutInfoElement.Bind(data);
                //获取当前出库单ID
                stockoutId = data["stockout_id"].ToInteger();
                srcOrderType = data["src_order_type"].ToInteger();
                srcOrderNo = data["src_order_no"].ToString();
                // 装箱单列表信息
                stockPackList.DbBind("wms.stockout.Pack.getStockOutPackList", stockoutId);
                //更新待装箱商品列表
                stockOutOrderDetailList.DbBind("wms.stockout.Pack.queryDiff", stockoutId);
                // A line with diff_num 0 has nothing left to pack. It gets is_over and a grey
                // background, which the double-click and scan handlers check before adding goods.
                // The header row and rows marked deleted are skipped.
                stockOutOrderDetailList.ForEach(element =>
                {

                    decimal diffnum = (element.Field("diff_num").DecimalValue);
                    if (diffnum == 0)
                    {
                        element.SetAttr("is_over", 1, true)
                                .SetStyleAttr("background", "gray", true);
                    }
                }, "tr:not(.header):not([deleted])");
                // 清空装箱明细商品信息
                stockPackDetailList.ListViewClear();
            }
            catch (Exception ex)
            {
                //清除数据
                stockoutId = 0;
                // With stockoutId back at 0, the add, delete and check handlers all stop with a
                // prompt until an order loads successfully.
                currentRecId = 0;
                stockPackList.ListViewClear();
                stockOutOrderDetailList.ListViewClear();
                stockPackDetailList.ListViewClear();
                // The full exception text is shown in red, and the error sound plays when audio is
                // on.
                ShowMsg(ex.ToString(), true);
                textOrder.SetState(ElementState.STATE_FOCUS, 0, true);
            }
            // These run after both the success and the failure path, so the totals always match
            // the lists now on screen.
            OnCalcGoodsNum();
            CheckedList();
        }
        /// <summary>
        /// 引入出库单
        /// </summary>
        [Click("#btn_select_order")]
        void IntroduceStockinOrder()
        {
            // Lets the user pick an order from a selection dialog, filtered by the chosen type and
            // by statuses 110 and 50. On OK, the chosen number is written into the input and
            // loaded through OnClickConfirm, just as if typed.
            int type = Q("#stockout_order_type").IntegerValue;
            // Type 0 means no order type was chosen in the selector.
            if (type == 0)
            {
                Alert("请选择出库单类型", false, "星云ERP旗舰版");
                return;
            }
            StockOutOrderSelectParams param = new StockOutOrderSelectParams()
            {
                srcOrderType = type,
                status = new List<int>()
                {
                    110
                   ,50
                }
            };

            // The dialog fills param.stockOutNo. Any result other than IDOK leaves the window
            // unchanged.
            if (this.DoModal<StockOutOrderSelectWindow, StockOutOrderSelectParams>(
                null,
                param) != IDOK)
            {
                return;
            }
            Q("#edt_stockout_order").SetValue(param.stockOutNo, true);
            OnClickConfirm();
        }
        /// <summary>
        /// 界面信息提示输出
        /// </summary>
        /// <param name="msg"></param>
        void ShowMsg(string msg, bool error)
        {
            // Writes the message to the status text, red for errors and blue otherwise. The error
            // or success sound plays only when audio is enabled and the sounds loaded.
            Q("#txt_tradeerror").SetValue(msg, true)
                                    .SetStyleAttr("color", error ? "red" : "blue", true);
            if (enableAudio && audio != null)
            {
                audio.Play(error ? "f" : "s");
            }
        }
        #endregion



        #region 装箱物流单功能
        /// <summary>
        /// 新增装箱
        /// </summary>
        [Click("#btn_add_stock_pack")]
        void OnAddStockPack() 
        {
            // The button always opens the dialog with autoSave off. OnClickSavePack passes true
            // when packing should go on into a new box automatically.
            OnAddStockPack(false);
        }
        /// <summary>
        /// Opens the dialog that creates another box for the loaded order, passing the checked
        /// box's logistics id, the order identity and the auto-number switch. If the current box
        /// has unsaved edits, the user is asked to save: a failed save aborts here. Declining drops
        /// the is_changed marker, and those edits disappear when RefreshPackInfo empties the detail
        /// list.
        /// </summary>
        void OnAddStockPack(bool autoSave)
        {
            Q("#txt_tradeerror").SetValue(string.Empty, update: true);
            int logisticsId = 0;

            Element selListRow = Q("#stock_pack_list > tr:checked");
            if (selListRow != null)
            {
                // logisticsId stays 0 when no box row is checked.
                logisticsId = selListRow.GetData<int>("logistics_id", 0);

                //当前物流单有变化
                Element currTr = Q($"#stock_pack_list > tr[rec_id={currentRecId}]");
                if (currTr != null)
                {
                    if (currTr.AttrInt("is_changed", 0) == 1)
                    {
                        // When this is reached from OnClickSavePack, the marker was just removed
                        // by the save, so no second prompt appears.
                        if (Confirm("保存装箱单!", "星云ERP旗舰版") && !OnClickSavePack())
                        {
                            return;
                        }
                    }
                    //清空changed状态
                    currTr.RemoveAttr("is_changed", true);
                }
            }
            if (stockoutId == 0)
            {
                Alert("请选择出库单", false, "星云ERP旗舰版");
                return;
            }
            StockOutMultiLogisticsInfo info = new StockOutMultiLogisticsInfo()
            {
                stockoutId = this.stockoutId,
                srcOrderType = this.srcOrderType,
                srcOrderNo = this.srcOrderNo,
                autoSave = autoSave,
                logisticsID = logisticsId,
                autoLogisticNo = this.autoLogisticNo,
            };
            // The dialog's result is ignored: the lists are reloaded whether it was confirmed or
            // cancelled.
            this.DoModal<StockOutMultiLogisticsWindow, StockOutMultiLogisticsInfo>(
             null,
             info);

            // RefreshPackInfo resets currentRecId to 0, so CheckedList can then select the first
            // box without details, such as a newly added one.
            RefreshPackInfo();
            CheckedList();
        }
        /// <summary>
        /// 清空箱子
        /// </summary>
        [Click("#btn_delete_stock_pack")]
        void OnDeleteStockPack()
        {
            // Empties the checked boxes through one database call after the user confirms, then
            // reloads the lists and recounts. Nothing happens when no box is checked.
            if (stockoutId == 0)
            {
                Alert("请选择出库单", false, "星云ERP旗舰版");
                return;
            }
            List<int> selecteds = stockPackList.SelectedRowsId(false);
            if (selecteds.Count == 0)
            {
                return;
            }
            if (!Confirm("确定清空装箱单?", "星云ERP旗舰版"))
            {
                return;
            }
            DB.Call("wms.stockout.Pack.deletePack", selecteds);
            RefreshPackInfo();
            OnCalcGoodsNum();
        }
        /// <summary>
        /// 刷新页面装箱信息
        /// </summary>
        private void RefreshPackInfo()
        {
            // Forgets the current box, re-queries the box list and the order detail list, and
            // empties the detail list. pack_count is shown as 0 until a caller runs OnCalcGoodsNum
            // again.
            currentRecId = 0;
            stockPackList.DbRefresh();
            stockOutOrderDetailList.DbRefresh();
            stockPackDetailList.ListViewClear();
            Q("#pack_count").SetValue(0, true);
        }
        #endregion




        #region 装箱明细商品list功能
        /// <summary>
        /// 装箱信息单击事件
        /// </summary>
        /// <param name="e"></param>
        [ClickTR("#stock_pack_list > tr:not(.header)")]
        void OnClickPackListTr(Element e)
        {
            // Makes the checked box current. If the previous box has no unsaved edits, or the user
            // declines to save them, its marker is dropped. The new box's details are then loaded,
            // the order lines re-queried and greyed, and the totals recounted.
            Q("#txt_tradeerror").SetValue(string.Empty, update: true);

            // The clicked element e is not used; the target is whichever box row is checked.
            Element selListRow = Q("#stock_pack_list > tr:checked");
            if (selListRow == null)
            {
                return;
            }
            //查找当前装箱单
            Element currTr = Q($"#stock_pack_list > tr[rec_id={currentRecId}]");
            //当前装箱单有变化
            if (currTr != null)
            {
                if (currTr.AttrInt("is_changed", 0) == 1)
                {

                    // After a confirmed save, the newly clicked row is unchecked and the method
                    // returns without switching, so the saved or still unsaved box stays current.
                    if (Confirm("保存装箱单!", "星云ERP旗舰版"))
                    {
                        bool saved = OnClickSavePack();
                        selListRow.SetState(0, ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, true);
                        if (!saved)
                        {
                            currTr.SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, 0, true);
                        }
                        return;
                    }

                }
                // Declining the save, or having no changes, clears the marker. Any unsaved detail
                // rows are then discarded by the reload below.
                currTr.RemoveAttr("is_changed", true);
            }
            currentRecId = selListRow.RecId();

            // This local selects the same element as the bound field of the same name.
            Element stockPackDetailList = Q("#stock_pack_detail_list");
            stockPackDetailList.ListViewClear();
            // The list is emptied and then bound to the new box id, which becomes the target of
            // later saves and of RefreshPackDetailInfo.
            stockPackDetailList.DbBind("wms.stockout.Pack.queryPackDetail", currentRecId);
            // Re-querying makes packed and remaining amounts come from the database again,
            // dropping any local adjustments made for the previous box.
            stockOutOrderDetailList.DbRefresh();
            stockOutOrderDetailList.ForEach(element =>
            {

                decimal diffnum = (element.Field("diff_num").DecimalValue);
                if (diffnum == 0)
                {
                    element.SetAttr("is_over", 1, true)
                       .SetStyleAttr("background", "gray", true);
                }

            }, "tr:not(.header):not([deleted])");
            OnCalcGoodsNum();
        }
        /// <summary>
        /// 装箱保存
        /// </summary>
        [Click("#btn_save")]
        bool OnClickSavePack()
        {
            // Saves the current box and reports success. It returns true without any call when
            // there is no current row or its is_changed is 0, so callers can use it as a guard
            // before switching boxes. Changed rows not marked deleted are sent as upserts, and
            // deleted rows with a stored rec_id as deletions, in one database call.
            Element currTr = Q($"#stock_pack_list > tr[rec_id={currentRecId}]");
            if (currTr == null)
            {
                return true;
            }

            //changed为0表明没有进行任何修改
            if (currTr.AttrInt("is_changed", 0) == 0)
            {
                return true;
            }
            List<Dictionary<string, object>> orderList = new List<Dictionary<string, object>>();
            List<int> deleteList = new List<int>();

            Element stockPackDetailList = Q("#stock_pack_detail_list");
            // Each upsert entry carries the row's stored id, which is 0 for rows cloned from the
            // template, plus spec, raw num, defect flag, batch and expire date.
            stockPackDetailList.ForEach(element =>
            {
                Dictionary<string, object> paramsElement = new Dictionary<string, object>();
                paramsElement["rec_id"] = element.GetData<int>("rec_id", 0);
                paramsElement["spec_id"] = element.AttrInt("data-spec_id", 0);
                paramsElement["num"] = element.Field("num").Value;
                paramsElement["defect"] = element.GetData("defect", 0);
                paramsElement["batch_id"] = element.GetData("batch_id", 0);
                paramsElement["expire_date"] = element.Field("expire_date").Value;
                orderList.Add(paramsElement);
            }, "tr[changed]:not([deleted])");


            stockPackDetailList.ForEach(element =>
            {
                int recId = element.RecId();
                // Rows with rec_id 0 have no database record, so there is nothing to delete for
                // them.
                if (recId == 0)
                {
                    return;
                }
                deleteList.Add(recId);
            }, "tr[deleted]");

            try
            {
                DB.Call("wms.stockout.Pack.insertOrUpdate", currentRecId, orderList, deleteList);
                // On success the marker is removed, RefreshPackDetailInfo reloads the box row and
                // its details, and the row is then set current and checked again.
                currTr.RemoveAttr("is_changed", true);
                ShowMsg("装箱成功！", false);
                RefreshPackDetailInfo();
                currTr.SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, 0, true);
            }
            catch (DbException ex)
            {
                // Only DbException is caught here. The failure sound plays, and false tells
                // callers such as OnClickPackListTr and OnAddStockPack not to move on.
                if (enableAudio && audio != null)
                {
                    audio.Play("f");
                }
                ShowException(ex);
                return false;
            }
            //自动打印装箱时，如果为单张打印
            if (autoPrintPack && autoPrintPackType == 1)
            {
                //直接打印
                OnClickPrint(Q("#btn_print_pack"));
            }

            // ExamineCheck(false) silently returns null while any line still has a remaining
            // amount or is a serial-number line; a non-null list means the whole order is packed.
            // So with auto-add on, an incomplete order opens a new box, and type 2 printing fires
            // only when everything is packed.
            List<Dictionary<string, object>> detailList = ExamineCheck(false);
            if (autoAddLogistic && detailList == null)
            {
                OnAddStockPack(true);
            }
            //自动打印装箱时，如果为多张打印
            if (autoPrintPack && autoPrintPackType == 2 && detailList != null)
            {
                //直接打印
                OnClickPrintAll(Q("#btn_print_all"));
            }
            return true;
        }


        /// <summary>
        /// 验货计算
        /// </summary>
        /// <param name="check"></param>
        List<Dictionary<string, object>> ExamineCheck(bool check)
        {
            // Walks the order lines and builds one entry per line with spec, ordered num, scan
            // type and order id. At the first line with a non-zero diff_num or scan_type it
            // records an error and returns null. Example: line A with diff 0 and scan 0 is added,
            // then line B with diff 2 sets the error and null is returned. With check true that
            // error is shown; otherwise it stays silent.
            if (stockoutId == 0)
            {
                Alert("请选择出库单", false, "星云ERP旗舰版");
                return null;
            }
            List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();

            //错误信息
            string error = string.Empty;
            Element stockOutOrderDetailList = Q("#stockout_order_detail_list");
            stockOutOrderDetailList.ForEach(element =>
            {
                // Once an error is set, later rows return at once, so only the first problem is
                // reported.
                if (!error.Equals(string.Empty))
                {
                    return;
                }

                //数量为0表明该货品已全被装箱
                decimal diffnum = (element.Field("diff_num").DecimalValue);
                if (diffnum != 0)
                {
                    string spec_no = element.Field("spec_no").StringValue;
                    error = "商家编码 " + spec_no + " 未完成装箱，不能验货";
                    return;
                }

                //是否为序列号商品
                int scanType = element.GetData<int>("scan_type", 0);
                if (scanType != 0 && error.Equals(string.Empty))
                {
                    string spec_no = element.Field("spec_no").StringValue;
                    error = "商家编码 " + spec_no + " 是序列号货品，不支持此方式验货";
                    return;
                }

                int specId = element.GetData<int>("spec_id", 0);
                int num = element.Field("num").IntegerValue;
                Dictionary<string, object> temp = new Dictionary<string, object>()
                { { "spec_id",specId },
                    { "num",num },
                    { "scan_type",scanType },
                    { "stockout_id" ,stockoutId  }
                };

                detailList.Add(temp);
            }, "tr:not(.header):not([deleted])");
            if (check && !error.Equals(string.Empty))
            {
                ShowMsg(error, true);
                return null;
            }
            if (!error.Equals(string.Empty))
            {
                return null;
            }


            // On success the list holds one entry per non-deleted order line, in the order the
            // lines appear.
            return detailList;
        }

        /// <summary>
        /// 刷新装箱明细信息，（第一次装箱时刷新包裹信息和打印装箱单时使用）
        /// </summary>
        private void RefreshPackDetailInfo()
        {
            // Fetches the current box's row from the database, rebinds the matching list row with
            // it (keyed by rec_id), and then re-queries the detail list.
            Row packInfo = DB.Row("wms.stockout.Pack.get", currentRecId);
            Element stockPackElement = Q($"#stock_pack_list > tr[rec_id={currentRecId}]");
            stockPackElement.Bind(packInfo, "rec_id", "wms.stockout.Pack.getStockOutPackList", (string[])null);
            stockPackDetailList.DbRefresh();
        }


        /// <summary>
        /// 明细双击事件 
        /// </summary>
        [DblClickTR("#stockout_order_detail_list")]
        void OnDClickTr()
        {
            // Adds one unit of the double-clicked order line to the checked box. It finds a detail
            // row with the same spec and defect flag and increments it, or clones a new row from
            // the hidden template. It then moves one unit from remaining to packed on the order
            // line and marks the box changed.
            Q("#txt_tradeerror").SetValue(string.Empty, update: true);
            // A non-zero not_allow_delete attribute on the order detail list blocks every
            // double-click addition.
            int orderUpdated = stockOutOrderDetailList.AttrInt("not_allow_delete", 0);
            if (orderUpdated != 0)
            {
                return;
            }
            Element selListRow = Q("#stock_pack_list > tr:checked");
            if (selListRow == null)
            {
                ShowMsg("请选择需要增加货品的箱子", true);
                return;
            }
            Element currTr = Q("#stockout_order_detail_list > tr:checked");
            if (currTr == null)
            {
                return;
            }
            if (currTr.AttrInt("is_over", 0) != 0)
            {
                ShowMsg("该货品已经完成装箱", true);
                return;
            };
            int spec_id = currTr.GetData<int>("spec_id", 0);

            //有些货品有正品、次品区分（暂时忽略批次）
            int defect = currTr.GetData<int>("defect", 0);

            Element stockPackDetailList = Q("#stock_pack_detail_list");
            Element packDetailRow = null;
            // Detail rows are matched on both data-spec_id and data-defect, so sound and defective
            // units of one item go to separate rows. When several rows match, exactly one of them
            // must be checked.
            List<Element> elementlist = FindAll($"#stock_pack_detail_list > tr[data-spec_id={spec_id}][data-defect={defect}]");
            if (elementlist.Count == 1)
            {
                packDetailRow = elementlist[0];
            }
            if (elementlist.Count > 1)
            {
                elementlist = elementlist.FindAll(e =>
                {
                    return e.GetState(ElementState.STATE_CHECKED);
                });
                if (elementlist.Count == 0)
                {
                    ShowMsg("该货品在页面中存在多条，请选中要添加数量的行", true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                else if (elementlist.Count > 1)
                {
                    ShowMsg("请不要同时选中多行货品", true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                packDetailRow = elementlist[0];
            }
            if (packDetailRow == null)
            {
                //克隆一行货品到装箱明细中

                Element newRowContia = Q("#stock_pack_detail_list_temp > tr").Clone().AppendTo(stockPackDetailList, true);
                newRowContia.Q("[field=weight]").SetValue(currTr.Field("weight").Value, true);
                newRowContia.Q("[field=total_weight]").SetValue((currTr.Field("weight").Value).ToDecimal(0), true);
                newRowContia.Q("[field=spec_no]").SetValue(currTr.Field("spec_no").Value, true);
                newRowContia.Q("[field=goods_no]").SetValue(currTr.Field("goods_no").Value, true);
                newRowContia.Q("[field=goods_name]").SetValue(currTr.Field("goods_name").Value, true);
                newRowContia.Q("[field=spec_code]").SetValue(currTr.Field("spec_code").Value, true);
                newRowContia.Q("[field=spec_name]").SetValue(currTr.Field("spec_name").Value, true);
                newRowContia.Q("[field=barcode]").SetValue(currTr.Field("barcode").Value, true);
                newRowContia.Q("[field=num]").SetValue(1, true);
                if (defect == 0)
                {
                    newRowContia.Q("[field=defect]").SetValue("否", true);
                }
                else
                {
                    newRowContia.Q("[field=defect]").SetValue("是", true);
                }
                // data-oldnum mirrors num, so OnEditNumChange can work out the difference when the
                // user edits the quantity by hand.
                newRowContia.SetAttr("data-defect", defect, true)
                    .SetAttr("data-spec_id", currTr.GetData<int>("spec_id", 0), true)
                    .SetAttr("data-goods_id", currTr.GetData<int>("goods_id", 0), true)
                    .SetAttr("rec_id", 0, true)
                    .SetAttr("data-is_suite", 0, true)
                    .SetAttr("data-oldnum", "1", true)
                    .SetAttr("changed", "1", true);
            }
            else
            {
                // Clearing deleted brings back a row removed earlier in this session; its num was
                // set to 0 on deletion, so it returns at 1. total_weight is weight times the new
                // quantity, for example 0.5 times 3 gives 1.5.
                packDetailRow.RemoveAttr("deleted", true);
                Element currNum = packDetailRow.Field("num");
                decimal newNum = currNum.Value.ToDecimal(0) + 1;
                currNum.SetValue(newNum.ToString(), true);
                decimal totalWeight = (packDetailRow.Field("weight").Value.ToDecimal(0)) * newNum;
                packDetailRow.Field("total_weight").SetValue(totalWeight, true);
                packDetailRow.SetAttr("data-oldnum", newNum.ToString(), true)
                    .SetAttr("changed", "1", true);

                packDetailRow.ScrollToView(false, false);
            }
            // 更新是否处理过
            if (!OnChangeTr(currTr, 1, true))
            {
                return;
            }
            // The totals are recounted, and is_changed on the box row makes the next save or box
            // switch pick up this edit.
            OnCalcGoodsNum();
            selListRow.SetAttr("is_changed", 1, true);
        }
        /// <summary>
        /// 校对装箱数量是否正确
        /// <para>tr：当前正操作的tr行</para>
        /// <para>inNum：增加（减少）的量</para>
        /// <para>type：true为增加，false为减少</para>
        /// <para>返回：数量是否正确</para>
        /// </summary>
        private bool OnChangeTr(Element tr, decimal inNum, bool type)
        {
            // Moves inNum between diff_num and pack_num on an order line. Adding needs diff_num of
            // at least inNum, or it returns false with no change; removing always writes the
            // fields. Example: num 5, pack 3, diff 2, adding 2 gives pack 5, diff 0 and a grey
            // line; adding 3 returns false. An add of zero or less changes nothing but still
            // reapplies the colour.
            decimal num = (tr.Field("num").DecimalValue);
            decimal packnum = (tr.Field("pack_num").DecimalValue);
            decimal diffnum = (tr.Field("diff_num").DecimalValue);
            //增加
            if (type)
            {
                if (inNum > 0)
                {
                    if (diffnum < inNum)
                    {
                        return false;
                    }
                    tr.Q("[field=pack_num]").SetValue((packnum + inNum).ToDecimal(0), true);
                    diffnum = diffnum - inNum;
                    tr.Q("[field=diff_num]").SetValue(diffnum.ToDecimal(0), true);
                }
            }
            //减少
            else
            {
                tr.Q("[field=pack_num]").SetValue((packnum - inNum).ToDecimal(0), true);
                diffnum = diffnum + inNum;
                tr.Q("[field=diff_num]").SetValue(diffnum.ToDecimal(0), true);
            }
            // A result outside 0 to num returns false before the colour update. Example: num 5
            // with diff 4, removing 2, gives diff 6 and returns false.
            if (diffnum < 0 || diffnum > num)
            {
                return false;
            }

            if (diffnum == 0)
            {
                tr.SetAttr("is_over", 1, true)
                              .SetStyleAttr("background", "gray", true);
            }
            else
            {
                tr.RemoveAttr("is_over", true)
                                .SetStyleAttr("background", "white", true);
            }
            return true;
        }
        /// <summary>
        /// 统计商品数量
        /// </summary>
        private void OnCalcGoodsNum()
        {
            //PACK数量计算
            decimal packCount = 0;
            // Sums pack_num over lines not marked deleted into pack_count, sums num over all lines
            // into order_count, and shows the difference as last_count. Example: ordered 10 and 4,
            // packed 10 and 1, gives 11 packed, 14 ordered and 3 left.
            ForEach(element =>
            {
                packCount += element.Field("pack_num").DecimalValue;
            }, "#stockout_order_detail_list > tr:not(.header):not([deleted])");
            Q("#pack_count").SetValue(packCount, true);

            //订单数量计算
            decimal orderCount = 0;
            ForEach(element =>
            {
                orderCount += element.Field("num").DecimalValue;
            }, "#stockout_order_detail_list > tr:not(.header)");
            Q("#order_count").SetValue(orderCount, true);

            //剩余数量计算
            Q("#last_count").SetValue(orderCount - packCount, true);
        }

        /// <summary>
        /// 扫码增加商品
        /// </summary>
        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // Handles a scanned barcode. It resolves the barcode to a goods item and finds the
            // order line for its spec. It then adds the item's TargetNum units to a detail row of
            // the checked box, moves that amount from remaining to packed, and plays the success
            // sound.
            Q("#txt_tradeerror").SetValue(string.Empty, update: true);
            Element selListRow = Q("#stock_pack_list > tr:checked");
            if (selListRow == null)
            {
                ShowMsg("请选择需要增加货品的箱子", true);
                return;
            }
            string barCode = Q("#edt_barcode").StringValue.Trim();
            // The input is cleared before the checks, so the next scan starts empty even when this
            // one is rejected.
            Q("#edt_barcode").SetValue(string.Empty, update: true);
            if (barCode == string.Empty)
            {
                return;
            }
            // This literal acts as a command barcode: it saves the current box instead of adding
            // goods.
            if (barCode == "pack_save_01")
            {
                OnClickSavePack();
                return;
            }
            GoodsBriefInfo gInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barCode);
            if (gInfo == null)
            {
                ShowMsg("没找到该条码对应的货品", true);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // Items flagged as suites are rejected.
            if (gInfo.IsSuite == true)
            {
                ShowMsg("暂不支持组合装", true);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;

            }
            int specId = gInfo.TargetId;
            //克隆一行货品到明细中
            Element stockPackDetailList = Q("#stock_pack_detail_list");

            // Order lines are matched on spec only here. When several lines share the spec,
            // exactly one of them must be checked.
            List<Element> elementlist = FindAll($"#stockout_order_detail_list > tr[data-spec_id={specId}]");
            // 如果存在该货品
            if (elementlist.Count > 0)
            {
                Element newRow = elementlist[0];
                if (elementlist.Count > 1)
                {
                    elementlist = elementlist.FindAll(e =>
                    {
                        return e.GetState(ElementState.STATE_CHECKED);
                    });
                    if (elementlist.Count == 0)
                    {
                        ShowMsg("该货品在页面中存在多条，请选中要添加数量的", true);
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }
                    else if (elementlist.Count > 1)
                    {
                        ShowMsg("请不要同时选中多行货品", true);
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }
                    newRow = elementlist[0];
                }
                if (newRow.AttrInt("is_over", 0) != 0)
                {
                    ShowMsg("该货品已经完成装箱", true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                };
                // If the barcode's quantity exceeds the remaining amount, the method falls back to
                // 1. Example: a barcode worth 6 on a line with 4 left adds 1, while one worth 3
                // adds 3.
                int addNum = gInfo.TargetNum;
                int diffnum = newRow.Field("diff_num").IntegerValue;//可装数量
                if (addNum > diffnum)
                {
                    addNum = 1;
                }

                //有些货品有正品、次品区分（暂时忽略批次）
                int defect = newRow.GetData<int>("defect", 0);

                //检查装箱明细中是否已经添加过
                Element packDetailRow = FindFirst($"#stock_pack_detail_list > tr[data-spec_id={specId}][data-defect={defect}]");
                // The defect flag comes from the matched order line. Unlike the double-click path,
                // the first matching detail row is used even when several exist.
                if (packDetailRow == null)
                {
                    Element newRowContia = Q("#stock_pack_detail_list_temp > tr").Clone().AppendTo(stockPackDetailList, true);
                    newRowContia.Q("[field=weight]").SetValue(newRow.Field("weight").Value, true);
                    newRowContia.Q("[field=total_weight]").SetValue((newRow.Field("weight").Value.ToDecimal(0)) * addNum, true);
                    newRowContia.Q("[field=spec_no]").SetValue(newRow.Field("spec_no").Value, true);
                    newRowContia.Q("[field=goods_no]").SetValue(newRow.Field("goods_no").Value, true);
                    newRowContia.Q("[field=goods_name]").SetValue(newRow.Field("goods_name").Value, true);
                    newRowContia.Q("[field=spec_code]").SetValue(newRow.Field("spec_code").Value, true);
                    newRowContia.Q("[field=spec_name]").SetValue(newRow.Field("spec_name").Value, true);
                    newRowContia.Q("[field=barcode]").SetValue(newRow.Field("barcode").Value, true);
                    newRowContia.Q("[field=num]").SetValue(addNum, true);
                    if (defect == 0)
                    {
                        newRowContia.Q("[field=defect]").SetValue("否", true);
                    }
                    else
                    {
                        newRowContia.Q("[field=defect]").SetValue("是", true);
                    }
                    newRowContia.SetAttr("data-defect", defect, true)
                              .SetAttr("data-spec_id", newRow.GetData<int>("spec_id", 0), true)
                              .SetAttr("data-goods_id", newRow.GetData<int>("goods_id", 0), true)
                              .SetAttr("rec_id", 0, true)
                              .SetAttr("data-is_suite", 0, true)
                              .SetAttr("data-oldnum", addNum, true)
                              .SetAttr("changed", "1", true);
                    //全部取消选中，然后选中单前行
                    A("#stockout_order_detail_list > tr").ForEach(o =>
                    {
                        // Only the matched order line stays checked afterwards, which the
                        // multi-match check relies on for the next scan.
                        o.SetState(0, ElementState.STATE_CHECKED, true);

                    });
                    newRow.SetState(ElementState.STATE_CHECKED, 0, true);
                }
                else
                {
                    // This is the same revival as in OnDClickTr, but the increment is addNum
                    // rather than 1.
                    packDetailRow.RemoveAttr("deleted", true);
                    Element currNum = packDetailRow.Field("num");
                    decimal newNum = currNum.Value.ToDecimal(0) + addNum;
                    currNum.SetValue(newNum.ToString(), true);
                    packDetailRow.SetAttr("data-oldnum", newNum.ToString(), true)
                        .SetAttr("changed", "1", true);
                    decimal totalWeight = (packDetailRow.Field("weight").Value.ToDecimal(0)) * newNum;
                    packDetailRow.Field("total_weight").SetValue(totalWeight, true);
                    packDetailRow.ScrollToView(false, false);
                    //全部取消选中，然后选中单前行
                    A("#stockout_order_detail_list > tr").ForEach(o =>
                    {
                        o.SetState(0, ElementState.STATE_CHECKED, true);
                    });
                    newRow.SetState(ElementState.STATE_CHECKED, 0, true);
                }

                // 更新是否处理过
                if (!OnChangeTr(newRow, addNum, true))
                {

                    return;
                }
                OnCalcGoodsNum();
                selListRow.SetAttr("is_changed", 1, true);
                // The success sound plays here directly rather than through ShowMsg, so the status
                // text stays empty.
                if (enableAudio && audio != null)
                {
                    audio.Play("s");
                }
            }
            else
            {

                ShowMsg("当前出库单不存在该货品", true);
            }

        }
        /// <summary>
        /// 装箱商品删除
        /// </summary>
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            // Removes the checked detail rows from the checked box. Stored rows (rec_id not 0) are
            // kept but marked deleted, unchecked and zeroed, so OnClickSavePack can send their ids
            // for deletion; unsaved rows are destroyed. Each row's quantity goes back to the
            // matching order line through OnChangeTr, then the totals are recounted and the box
            // marked changed.
            Element currTrs = Q("#stock_pack_list > tr:checked");
            if (currTrs == null)
            {
                Alert("请选择装箱单", false, "星云ERP旗舰版");  
                return;
            }
            Element currTr = Q("#stock_pack_detail_list > tr:checked");
            if (currTr == null)
            {
                Alert("请选择删除明细", false, "星云ERP旗舰版");
                return;
            }
            ForEach(e =>
            {
                int specId = e.GetData<int>("spec_id", 0);
                int defect = e.GetData<int>("defect", 0);
                // num is read before the row is zeroed or destroyed, because it is the amount
                // handed back to the order line.
                decimal num = e.Field("num").DecimalValue;
                // This lookup matches spec and defect flag, so the quantity goes back to the
                // order line of the same kind.
                Element tr = Q($"#stockout_order_detail_list > tr[data-spec_id={specId}][data-defect={defect}]");


                if (e.RecId() != 0)
                {
                    e.SetAttr("deleted", string.Empty, true)
                                .SetState(0, ElementState.STATE_CHECKED, true);
                    e.Field("num").SetValue(0, true);
                }
                else
                {
                    e.Destroy();
                }
                //更新待装箱数量
                if (tr != null)
                {
                    // When no order line matches, the quantity simply leaves the box without being
                    // credited anywhere.
                    OnChangeTr(tr, num, false);
                }
            }, "#stock_pack_detail_list > tr:checked:not(.header)");
            OnCalcGoodsNum();
            currTrs.SetAttr("is_changed", 1, true);
        }

        /// <summary>
        /// 装箱数量值改变
        /// </summary>
        [EditValueChanged("[field='num']")]
        void OnEditNumChange(Htmlayout.Element e)
        {
            // Reacts to a typed quantity in a detail row by comparing it with data-oldnum and
            // moving the difference through OnChangeTr. A smaller value returns units to the order
            // line; a larger one takes more. Example: old 3, new 5 takes 2, but if only 1 remains
            // the field is restored to 3. On success oldnum becomes the new value, and the row and
            // box are marked changed.
            Element selListRow = Q("#stock_pack_list > tr:checked");
            if (selListRow == null)
            {
                return;
            }

            Element stockPackTr = e.SelectParent("tr");
            // An edit the view flags as invalid is ignored until it becomes valid.
            if (stockPackTr.Exists("td[field='num'][invalid]"))
            {
                return;
            }
            decimal newNum = stockPackTr.Field("num").DecimalValue;
            stockPackTr.Field("num").SetValue(newNum, true);

            int specId = stockPackTr.GetData<int>("spec_id", 0);
            int defect = stockPackTr.GetData<int>("defect", 0);
            Element orderTr = Q($"#stockout_order_detail_list > tr[data-spec_id={specId}][data-defect={defect}]");
            if (orderTr == null)
            {
                ShowMsg("当前出库单不存在该货品，请删除！", true);
                return;
            }
            // oldnum is converted with a fallback of 0, so a row without it treats the whole typed
            // value as an increase.
            decimal oldNum = stockPackTr.GetData("oldnum", string.Empty).ToDecimal(0);
            if (oldNum != newNum)
            {
                if (oldNum > newNum)
                {
                    // On failure the typed value stays in the field, and oldnum is not updated.
                    if (!OnChangeTr(orderTr, (oldNum - newNum), false))
                    {
                        return;
                    }
                }
                else
                {
                    if (!OnChangeTr(orderTr, (newNum - oldNum), true))
                    {
                        //还原数值
                        stockPackTr.Field("num").SetValue(oldNum, true);
                        // A selection from the text length to the same length puts the caret after
                        // the last character, ready for further typing.
                        Element numElement = stockPackTr.Q("edit[field='num']");
                        int numElementLength = numElement.StringValue.Length;
                        numElement.Xcall("setSelection", numElementLength, numElementLength);
                        return;
                    }
                }
            }
            stockPackTr.SetAttr("data-oldnum", newNum, true)
                       .SetAttr("changed", 1, true);
            Element todoNumElement = stockPackTr.Q("edit[field='num']");
            int todoNumLength = todoNumElement.StringValue.Length;
            todoNumElement.Xcall("setSelection", todoNumLength, todoNumLength);

            OnCalcGoodsNum();
            selListRow.SetAttr("is_changed", 1, true);
        }

        /// <summary>
        ///  打印装箱单 （一张一张的打印）
        /// </summary>
        [Click("#btn_print_pack")]
        [Command("#mnu_btn_print_pack")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            // Prints the checked boxes. The toolbar button, the menu command and the more-button
            // all use this handler, and PrintPack uses the button to choose whether to print
            // silently.
            List<int> ids = stockPackList.SelectedRowsId(false);
            PrintPack(btn, ids);
        }

        /// <summary>
        ///  打印装箱单 （多张同时打印）
        /// </summary>
        [MouseClick("#btn_print_all")]
        void OnClickPrintAll(Element btn)
        {
            // Prints every box row of the order regardless of selection. OnClickSavePack calls
            // this for type 2 printing.
            List<int> ids = stockPackList.AllRowsId();
            PrintPack(btn, ids);
        }

        /// <summary>
        /// 打印装箱单
        /// </summary>
        /// <param name="btn"></param>
        /// <param name="ids"></param>
        void PrintPack(Element btn, List<int> Ids)
        {
            // An empty id list stops with a prompt; for automatic single printing, this happens
            // when no box row is checked.
            if (Ids.Count == 0)
            {
                Alert("请选择要打印的装箱单", false, "星云ERP旗舰版");
                return;
            }

            // The print helper calls this getter with the id list. The template and extra argument
            // are not used, and the data for all ids comes from one database call.
            Func<PrintTemplate, List<int>, object, System.Collections.IList> fetchData = (template, orderIds, ext) =>
            {
                return (System.Collections.IList)DB.Call("wms.stockout.Pack.getPrintData", orderIds);
            };

            // Only the more-button turns silent printing off. The automatic prints after saving
            // pass other buttons and so run silently.
            bool allToPrint = true;
            if (btn.Test("#btn_print_more"))
            {
                allToPrint = false;
            }

            PrintHelper.Print(this,
            jobName: "装箱单",
            orderType: "stockout_pack",
            orderIdList: Ids,
            printDataGetter: fetchData,
            slient: allToPrint);
        }
        #endregion



        #region 参数配置开关
        /// <summary>
        /// 开关切换
        /// </summary>
        [ButtonStateChanged("widget[type=checkbox]")]
        void OnSwitchChange(Element e)
        {
            // Updates the in-memory switch named by the checkbox's lp_key, taking effect from the
            // next save or scan. Keys not listed are ignored.
            switch (e.Attr("lp_key"))
            {
                case "stockout_pack_audio":
                    enableAudio = e.BoolValue;
                    break;
                case "stockout_pack_add_pack_auto":
                    autoAddLogistic = e.BoolValue;
                    break;
                case "stockout_pack_auto_logistics_no":
                    autoLogisticNo = e.BoolValue;
                    break;
                case "stockout_pack_auto_print_pack":
                    this.autoPrintPack = e.BoolValue;
                    break;

            }
        }

        [ButtonStateChanged("widget[type=radio]")]
        void OnRadioChanged(Element e)
        {
            switch (e.Attr("name"))
            {
                case "stockout_pack_auto_print_pack_type":
                // The print type is read from the radio's value attribute with 0 as fallback; 0
                // matches neither 1 nor 2, which turns automatic printing off. The value is also
                // written to configuration so OnLoad reads it next time.
                this.autoPrintPackType = e.AttrInt("value", 0);
                LDB.Cfg.Set("stockout_pack_auto_print_pack_type", autoPrintPackType);

                    break;

            }
        }
        #endregion
    }
}
