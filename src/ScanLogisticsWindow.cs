/*
 * Collects orders, found by a scanned logistics or order number, into a list and keeps a running
 * per-spec goods total beside it. OnInputLogisticsNO looks up the matching trades and rejects
 * trades with no logistics company, a company different from the list's, duplicates, and, when the
 * check-status setting is on, cancelled, frozen or refunded trades. It appends each accepted trade
 * and adds the trade's spec quantities to the goods table. OnClickDel subtracts the quantities of
 * checked trades and removes them, and OnClickCle empties both tables. The sum field counts listed
 * trades and also decides when logisticsName is replaced.
 */
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/scan_logistics.html", Title = "扫描物流单", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 960, Height = 640)]
    class ScanLogisticsWindow : BaseWindow<object>
    {
        /// <summary>
        /// Logistics company that every listed trade must share. It is assigned from a scanned row
        /// whenever sum is 0, before the duplicate and status checks run.
        /// </summary>
        private string logisticsName = string.Empty; //物流公司

        /// <summary>
        /// Number of trades currently in the order list. It rises per appended row, falls on
        /// delete, is zeroed by cleanup, and is shown in #logistics_order_count.
        /// </summary>
        int sum = 0;

        protected override void OnLoad()
        {
            // The show-goods preference is read from LDB.Cfg, while the status-check setting comes
            // from DB.Cfg.
            if (LDB.Cfg.Get("scan_logistics_show_goods", false))
            {
                ShowGoodsList();
            }
            checkStatus = DB.Cfg.Get("scan_logistics_check_status", false);

            // Focus is set through a 10 ms timeout instead of directly, which defers it past the
            // rest of OnLoad.
            Window.SetTimeout(() => 
            {
                Q("#logistics_no").SetState(ElementState.STATE_FOCUS);
            }, 10);

            // Each table is attached to the same procedure name that OnInputLogisticsNO later
            // queries.
            Q("#logistics_order_list").Xcall("attach", "wms.ScanLogistics.getSalesTrade");
            Q("#goods_info").Xcall("attach", "wms.ScanLogistics.getSpecList");
        }

        /// <summary>
        /// Read once in OnLoad, so the handler uses the value from load time.
        /// </summary>
        bool checkStatus;
        [Click("#btn_input_logisticsno")]
        void OnInputLogisticsNO()
        {
            // The input is trimmed, so input made only of whitespace counts as empty.
            string no = Q("#logistics_no").StringValue.Trim();
            if (no == string.Empty)
            {   
                Alert("物流单号或订单编号不能为空！");
                Q("#logistics_no").SetState(Htmlayout.ElementState.STATE_FOCUS);
                return;
            }
            // One number may match several trades. All of them are processed, with a warning first
            // when there is more than one.
            RowSet rr = DB.Rows("wms.ScanLogistics.getSalesTrade",no);
            int rowCount = rr.Count;
            if(rowCount == 0)
            {
                Alert("输入的物流单号或订单编号不存在");
                Q("#logistics_no").SetValue(string.Empty);
                Q("#logistics_no").SetState(Htmlayout.ElementState.STATE_FOCUS);
                return;
            }
            if(rowCount > 1)
            {
                Alert("扫描结果有多条订单请注意！");
            }
            Q("#logistics_no").SetValue(string.Empty);
            Q("#logistics_no").SetState(Htmlayout.ElementState.STATE_FOCUS);
            foreach (Row r in rr)
            {
                int tradeID = (int)r["trade_id"];
                string nameTemp = (string)r["logistics_name"];
                // A trade without logistics_name stops the whole loop with return, so later rows
                // from the same scan are skipped. The other rejections use continue and do not
                // stop the loop.
                if (nameTemp == null)
                {
                    Alert("订单" + (string)r["trade_no"] + "没有分配物流！");
                    return;
                }
                // The first row processed while the list is empty sets the company. Because this
                // runs before the status checks, a row those checks later reject still fixes the
                // company.
                if(sum == 0)
                {
                    logisticsName = nameTemp;
                }
                if (!logisticsName.Equals(nameTemp))
                {
                    Alert("订单" + (string)r["trade_no"] + "与列表中订单物流公司不一致");
                    continue;
                }
                int countFlag = 0;
                //循环列表判断是否已存在该订单
                Q("#logistics_order_list").ForEach(element =>
                {
                    if (tradeID == element.GetData("trade_id", 0))
                    {
                        countFlag++;
                    }
                }, "tr:not(.header)");

                if (countFlag > 0)
                {
                    Alert("订单" + (string)r["trade_no"] + "已在列表中！");
                    continue;
                }
                else
                {
                    // Status checks apply only with scan_logistics_check_status on. A trade_status
                    // of 5, any positive freeze_reason or any positive refund_status rejects the
                    // trade with its own alert.
                    if (checkStatus)
                    {
                        if ((int)r["trade_status"] == 5)
                        {
                            Alert("订单" + (string)r["trade_no"] + "已经取消！");
                            continue;
                        }

                        if ((int)r["freeze_reason"] > 0)
                        {
                            Alert("订单" + (string)r["trade_no"] + "已经冻结！");
                            continue;
                        }

                        if ((int)r["refund_status"] > 0)
                        {
                            Alert("订单" + (string)r["trade_no"] + "有退款！");
                            continue;
                        }
                    }
                    // The new row is cloned from the template, bound to the trade row and tagged
                    // with trade_id, which lets both the duplicate check and OnClickDel find it.
                    Element _row = Q(".template >tr").Clone();
                    _row.AppendTo(this.Q("#logistics_order_list")).Bind(r).SetAttr("data-trade_id",tradeID).SetAttr("rec_id", tradeID);
                    sum++;
                    Q("#logistics_order_count").SetValue(sum);

                    // The trade's spec lines are merged into #goods_info. A spec not yet shown
                    // gets a new row cloned from #goods_info_temp; otherwise its num grows. For
                    // example, an existing 2 plus a line of 3 shows 5, formatted by
                    // ModelUtils.ToGoodsNum.
                    RowSet res = DB.Rows("wms.ScanLogistics.getSpecList", tradeID);
                    foreach (Row rows in res)
                    {
                        int specID = (int)rows["spec_id"];
                        Element _spec = Q(string.Format("#goods_info > tr[data-spec_id={0}]", specID));
                        if (_spec == null)
                        {
                           Element _speclist = Q("#goods_info_temp >tr").Clone();                           
                           _speclist.AppendTo(Q("#goods_info")).Bind(rows).SetAttr("data-spec_id", specID);
                        }
                        else
                        {
                            Element oldNum = _spec.Field("num");
                            oldNum.SetValue(ModelUtils.ToGoodsNum(oldNum.DecimalValue + rows["num"].ToDecimal(0)));
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Deletion runs in two passes: checked rows are first marked with delayDeleted while their
        /// quantities are subtracted, and are then destroyed together.
        /// </summary>
        [Click("#btn_delete")]
        void OnClickDel()
        {
            Element listView = this.Q("#logistics_order_list");

            // This only tests whether any row is checked; the later ForEach selector excludes the
            // header row.
            Element _select = listView.Q("tr:checked");
            if (_select == null)
            {
                Alert("请选择要删除的物流信息");
                return;
            }
            if (!Confirm("确定删除选定物流信息吗？"))
            {
                return;
            }

            
            int count = 0;
            listView.ForEach((element) =>
            {
                int trade_id = element.GetData("trade_id", 0);
                // Each trade's spec lines are fetched again from the database rather than read
                // from the displayed goods rows.
                RowSet rows = DB.Rows("wms.ScanLogistics.getSpecList", trade_id);
                foreach(Row r in rows)
                {
                    int speID = (int)r["spec_id"];
                    Element specList = this.Q(string.Format("#goods_info > tr[data-spec_id={0}]", speID));
                    if (specList != null)
                    {
                        Element field = specList.Field("num");
                        // A spec whose remaining total is exactly 0 loses its row; otherwise the
                        // remainder is written with ToString(4, false). For example, 5 minus 3
                        // leaves 2, while 3 minus 3 removes the row. A spec with no row is
                        // skipped.
                        decimal ret = field.Value.ToDecimal(0) - r["num"].ToDecimal(0);
                        if (ret.Equals(0))
                        {
                            specList.Destroy(true, true);
                        }
                        else
                        {
                            field.SetValue(ret.ToString(4, false));
                        }
                    }
                }
                // Rows are marked instead of destroyed inside ForEach, which leaves the
                // enumeration of the list undisturbed; the following A call destroys every marked
                // row.
                element.SetAttr("delayDeleted", string.Empty); 
                count++;
            }, "tr:not(.header):checked");
            listView.A(":root>tr[delayDeleted]").ForEach(o => o.Destroy(true, true));
            // sum drops by the number of trades removed. logisticsName is kept, but once sum
            // reaches 0 the next scan replaces it.
            sum -= count;
            Q("#logistics_order_count").SetValue(sum);
        }

        [Click("#btn_cleanup")]
        void OnClickCle()
        {
            if (!Confirm("确定清空此次物流信息统计？"))
            {
                return;
            }
            // Both tables and sum are reset; logisticsName is replaced on the next scan because
            // sum is now 0.
            Q("#logistics_order_list").ListViewClear();
            sum = 0;
            Q("#logistics_order_count").SetValue(0);
            Q("#goods_info").ListViewClear();
        }
        //显示商品明细
        [ButtonStateChanged("#chk_show_goods")]
        void OnShowGoodsListChange(Element e)
        {
            // Stores the negation of the checkbox value as the show-goods preference.
            LDB.Cfg["scan_logistics_show_goods"] = !e.BoolValue;
        }

        private void ShowGoodsList()
        {
            // Called only from OnLoad when the preference is set: a checked #chk_show_goods is
            // unchecked and the goods panel is displayed.
            if (Q("#chk_show_goods").BoolValue)
            {
                Q("#chk_show_goods").SetValue(false);
                Q("#div_goods_info").SetStyleAttr("display", "block");
            }
        }

        //导出单据信息列表
        [Click("#btn_export")]
        void OnClickExport()
        {
            ExportListView("#logistics_order_list");
        }
        //导出商品信息列表
        [Click("#btn_export_goods")]
        void OnClickExportGoods()
        {
            ExportListView("#goods_info");
        }

    }
}
