/*
 * Holds the print window's handlers for the selected trades. They request parent/child waybills,
 * open a buyer chat, view the linked service case, upload remarks and flags to the source orders,
 * toggle goods pictures, open an online goods page and search from a clicked cell. Most handlers
 * read the checked, visible rows of #trade_list, call a named server procedure and then refresh
 * the affected trades. Server errors are shown in a non-modal ErrorListWindow kept in errorWin.
 * The parent/child flow can pass through a modal confirmation whose buttons end it through
 * subParentGetHandleErrorList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    internal partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        private static int pageSize = 200;


        [Command("#mun_get_parent_waybill")]
        [Click("#mun_get_parent_waybill")]
        void CommandParentWaybillUnSplit()
        {
            // One modal shows two inputs: a count starting at 1 and a checkbox, off by default,
            // for clearing existing logistics first.
            DecimalInput decimalInput = new DecimalInput()
            {
                Title = "请输入包裹数量:",
                Value = 1
            };
            CheckInput parentWaybill = new CheckInput()
            {
                Title = "清除已有物流并获取子母单",
                Value = false
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { decimalInput, parentWaybill }) == IDOK)
            {
                var decimalValue = decimalInput.Value;

                // A count whose integer value is below 1 stops the flow before any server call.
                if ((decimalValue.ToInteger()) < 1)
                {
                    Alert("输入的数量不能小于1");
                    return;
                }
                
                List<int> ids = new List<int>();
                List<Dictionary<string, object>> dtos = new List<Dictionary<string, object>>();
                // Builds two parallel lists from the selected rows: stockout ids from rec_id for
                // the checks and refresh, and id pairs with the row's logistics_id, 0 when absent,
                // for the waybill request. int.Parse throws if rec_id is not numeric.
                Q("#trade_list").SelectedRows().ForEach(m =>
                {
                    int stockoutId = int.Parse(m.Attr("rec_id"));
                    ids.Add(stockoutId);
                    dtos.Add(new Dictionary<string, object>
                    {
                        {"stockoutId", stockoutId},
                        {"logisticsId", m.GetData("logistics_id", 0)}
                    });
                });

                bool isParentWaybill = parentWaybill.Value;
                // Only when the clear option is checked is the server asked for already-printed
                // logistics orders among the selection; any it finds need explicit confirmation.
                if (isParentWaybill)
                {
                    IList statusErrors = (IList)DB.Call("wms.stockout.waybill.SubParentWaybill.getPrintedLogisticsOrder", ids);
                    if (statusErrors.Count > 0)
                    {
                        ErrorListParams errorMessageParams = new ErrorListParams
                        {
                            Title = "已打印物流单列表",
                            Warn = "继续操作会删除已打印的物流单，请谨慎操作",
                            Buttons = new TupleList
                            {
                                {"sub_parent_btn_break", "返回"},
                                {"sub_parent_btn_continue", "继续"}
                            },
                            Click = new Action<Window, string>((self, btn) =>
                            {
                                subParentGetHandleErrorList(self, btn);
                            }),
                            Head = new TupleList
                            {
                                {"stockout_no", "出库单"},
                                {"logistics_no", "物流单号"},
                                {"msg", "打印状态"}
                            },
                            Rows = statusErrors
                        };

                        // The confirmation's buttons end it with 1 for continue or 7 for back. Any
                        // result other than 1 returns without requesting waybills.
                        int resultFlag = DoModal<ErrorListWindow, ErrorListParams>(null, errorMessageParams);
                        if (resultFlag != 1)
                        {
                            return;
                        }
                    }
                }

                // Reached when no confirmation was needed or the user chose continue; the clear
                // flag is passed along with the count.
                IList errors = (IList)DB.Call("wms.stockout.waybill.SubParentWaybill.getParentWaybill", dtos, decimalValue.ToInteger(), isParentWaybill);
                if (errors.Count > 0)
                {
                    // Kept in errorWin, the same field the remark upload uses for its error
                    // window.
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "子母单错误信息",
                        Head = new TupleList { 
                            { "no", "出库单号"},
                            { "error", "错误原因"},
                        },
                        Rows = errors,
                        RowTemplate = "#no_temp"
                    });
                }
                else
                {
                    Alert("获取成功");
                }

                // Selected trades are refreshed after both outcomes, so any new waybills appear in
                // the list.
                RefreshSelectedTrades(ids, true);
            }
            
        }

        /// <summary>
        /// Ends the confirmation window: sub_parent_btn_continue gives 1, and every other button id
        /// gives 7, which the caller treats as abort.
        /// </summary>
        void subParentGetHandleErrorList(Window self, string btnId)
        {
            if (btnId.Equals("sub_parent_btn_continue"))
            {
                self.EndDialog(1);
            }
            else
            {
                self.EndDialog(7);
            }
        }

        [MouseClick("#wang")]
        void OnCommandBuyerNick(Element e, MouseArguments evt)
        {
            // Only clicks on the icon part of #wang open a chat; clicks elsewhere on the element
            // are ignored.
            if (!evt.IsOnIcon)
            {
                return;
            }
            OnCommandWangWang(e, evt);
        }

        private void OnCommandWangWang(Element e, MouseArguments evt)
        {
            // Works on the checked, visible trade row that Q returns; null means nothing is
            // selected.
            Element item = Q("#trade_list > tr:checked:not([hidden])");
            if (item == null)
            {
                Alert("请选择订单");
                return;
            }
            int custmoerId = item.GetData("customer_id", 0);
            // customer_id 0, which is also the default when the data is missing, stops before the
            // server lookup.
            if (custmoerId == 0)
            {
                Alert("系统中不存在该用户");
                return;
            }
            Row row = DB.Row("sales.TradeEdit.getWangWang", item.GetData("trade_id", 0));
            if (row == null)
            {
                Alert("系统中不存在该用户");
                return;
            }
            string datas = row["wangwang"].ToString();
            int platFormId = row["platform_id"].ToInteger();
            // platform_id 9 uses one launcher and ignores the encrypt flag; every other platform
            // uses the launcher that takes it.
            if (platFormId == 9)
            {
                Utils.LaunchAliBaBaWangWang(datas);
                return;
            }
            Utils.LaunchTaoBaoWangWang(datas, row["encrypt"].ToBool());
        }

        [Command("#mnu_show_servicecase")]
        [Click("#mnu_show_servicecase")]
        void OnCommandLookServiceCase()
        {
            Element item = Q("#trade_list > tr:checked:not([hidden])");
            if (item == null)
            {
                Alert("请选择订单");
                return;
            }
            // The case is looked up by the row's src_order_id with 1 as the second argument, and
            // the same 1 is passed as orderType below.
            IDictionary<string, object> res = (IDictionary<string, object>)DB.Call("oa.Task.queryByTradeId", item.GetData("src_order_id", 0), 1);
            if (res == null)
            {
                Alert("当前订单不存在事务");
                return;
            }
            // The modal opens on the existing case rather than a new one, with the case's image
            // urls and order id.
            TaskParams para = new TaskParams
            {
                imageUrls = res["image_urls"].ToString(),
                orderID = res["order_id"].ToInteger(),
                orderType = 1,
                isNewServiceCase = false
            };

            DoModal<NewServiceCaseWindow, TaskParams>(null, para);
        }

        [Command("#mnu_upload_remark")]
        [Click("#mnu_upload_remark")]
        void OnCommandUploadRemark()
        {
            // Two id lists are kept: rec ids to refresh the rows afterwards, and src_order_id
            // values to send to the server. Rows without src_order_id contribute 0.
            List<int> recIds = tradeList.SelectedRowsId(false);
            List<int> ids = new List<int>();
            tradeList.ForEach(element =>
            {
                int id = element.GetData("src_order_id", 0);
                ids.Add(id);
            }, ":root > tr:checked:not([hidden])");
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            
            TextInput text = new TextInput
            {
                Title = "追加备注",
                Trim = true
            };
            // Option keys run from 0 to 6. Subtracting 1 on submit turns option 0 into -1 and
            // options 1 to 6 into 0 to 5.
            SelectInput flag = new SelectInput
            {
                Options = new System.Collections.Generic.List<KeyValuePair<int, string>>
                {
                    new KeyValuePair<int, string>(0, "不回写"),
                    new KeyValuePair<int, string>(1, "灰色旗子"),
                    new KeyValuePair<int, string>(2, "红色旗子"),
                    new KeyValuePair<int, string>(3, "黄色旗子"),
                    new KeyValuePair<int, string>(4, "绿色旗子"),
                    new KeyValuePair<int, string>(5, "蓝色旗子"),
                    new KeyValuePair<int, string>(6, "紫色旗子")
                },
                Title = "选择标旗",
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { text, flag }) == IDOK)
            {
                string value = text.Value;
                int flagValue = flag.Value - 1;
                // The loading state ends in finally, so an exception from the upload call still
                // clears it.
                onLoading(0);
                using (DB.Protect(true, 180000))
                {
                    try
                    {
                        IList errors = (IList)DB.Call("sales.TradeQuery.uploadRemark", ids, flagValue, value);
                        // A null or empty result shows nothing; otherwise the failures open an
                        // error window keyed by order_id.
                        if (errors != null && errors.Count > 0)
                        {
                            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                            {
                                Title = "回传备注和标旗失败原因",
                                Key = "order_id",
                                Head = new TupleList
                                    {
                                        {"order_no", "订单编号"},
                                        {"error", "错误原因"}
                                    },
                                Rows = errors
                            });
                        }
                    }
                    finally
                    {
                        unLoading();
                    }
                }
                // The refresh runs whether or not errors came back.
                RefreshSelectedTrades(recIds, true);
                RefreshTradeInfo(null);
            }
        }

        [Click("#show_goods_ext")]
        void OnClickTarget()
        {
            var state = Q("#show_goods_ext").BoolValue;
            // A checked box removes the nopic attribute by setting it to null; an unchecked box
            // sets it to "true".
            Q("body").SetAttr("nopic", state ? null : "true");
        }

        [Command("#mnu_open_api_goods_page")]
        void OnCommandOpenApiGoodsPage(Element e)
        {
            var selectElement = Q("#goods_list > tr:checked");
            // The selected goods row must have platform_id above 0; a missing or zero value is
            // refused before any server call.
            if (selectElement == null || selectElement.GetData("platform_id", 0) <= 0)
            {
                Alert("请选择线上平台货品");
                return;
            }
            var data = (IDictionary<string, object>)DB.Call("sales.TradeQuery.queryApiGoodsByDetailId",
                selectElement.GetData("src_order_detail_id", 0));
            // A null answer means the detail no longer matches, so the user is asked to refresh
            // and choose again.
            if (data == null)
            {
                Alert("订单信息发生变更，请刷新界面重新选择");
                return;
            }
            int shopId = data["shop_id"].ToInteger();
            string opIid = data["goods_id"].ToString();
            string specId = data["spec_id"].ToString();
            GoodsFacade.LaunchGoodsPage(this, shopId, opIid, specId);
        }

        [MouseClick("#search")]
        public void OnCommandSearch(Element e, MouseArguments evt)
        {
            // Clicks off the icon, outside a td, or in a cell without a [field] element are
            // ignored.
            if (!evt.IsOnIcon)
            {
                return;
            }
            var td = e.SelectParent("td");
            if (td == null)
            {
                return;
            }
            var element = td.Q("[field]");
            if (element == null)
            {
                return;
            }
            // buyer_nick fetches the nick from the server by the row's rec id, and stockout_no
            // copies the cell text. Each fills the matching search box and then clicks search; any
            // other field returns without searching.
            switch (element.Attr("field"))
            {
                case "buyer_nick":
                    var tr = td.SelectParent("tr");
                    if (tr == null)
                    {
                        return;
                    }
                    string buyerNick = (string)DB.Call("wms.stockout.Sales.getNick", tr.RecId());
                    Q("edit[qp=buyer_nick]").SetText(buyerNick);
                    break;
                case "stockout_no":
                    string no = element.GetText();
                    Q("edit[qp=stockout_no]").SetText(no);
                    break;

                default:
                    return;
            }
            
            Q("#btn_search").SendEvent(BehaviorEvents.BUTTON_CLICK);
        }
    }
}
