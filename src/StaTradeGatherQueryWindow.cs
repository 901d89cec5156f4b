/*
 * Drives the out-of-stock order summary window. The type field holds the summary mode: 1 by spec,
 * 2 by goods, 3 by spec plus shop, 4 by goods plus shop, per the field comment and the button
 * texts. The mode is saved in LDB.Cfg and chooses the grid's row template, the server query name
 * and which filters are shown. OnLoad reads the settings, runs changeType and attaches the grid,
 * and OnClickSearch and OnClickQueryMode rebuild the grid from the current .flat_bar query
 * parameters. In the goods modes, openOrShrink inserts detail rows under a summary row and removes
 * them again. The other handlers pass selected rows or the current query to purchase, pre-purchase
 * and statistics dialogs, several of them only in modes 1 and 2.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(Title = "订单缺货汇总-新版", View = "statistic/sta_sell/sta_trade_gather_query.html", Style = Style.WS_DLGFRAME, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    public class StaTradeGatherQueryWindow : BaseWindow<object>
    {
        /** 类型，1按单品2按货品 */
        private int type = 1;
        /// <summary>
        /// Attribute names used by openOrShrink: isChild marks inserted detail rows, which can
        /// never be expanded, and isParent marks a summary row that currently has detail rows
        /// beneath it.
        /// </summary>
        private readonly string isChild = "isChild";
        private readonly string isParent = "isParent";
        /// <summary>
        /// The four mode template rows, one per mode, are looked up under #trade_gather_model in
        /// OnLoad. They are then moved between the model table and the grid, and OnLoad must run
        /// before OnClickSearch can use them.
        /// </summary>
        private Element bySpec;
        private Element byGoods;
        private Element bySpecShop;
        private Element byGoodsShop;
        /// <summary>
        /// Starts true and is changed only by OnLackTradeChange; btnShowOrHidden reads it to show
        /// or hide #btn_show_lack_trade.
        /// </summary>
        private bool isShowLack = true;
        /// <summary>
        /// Loaded from DB.Cfg in OnLoad; while false, changeType hides both lack-trade controls
        /// whatever the mode.
        /// </summary>
        private bool tmpType = false;

        /// <summary>
        /// Order matters: tmpType and type must be loaded before changeType reads them, and the
        /// template rows must be captured before the switch appends one of them to the grid.
        /// </summary>
        protected override void OnLoad()
        {
            // Read before changeType runs a few lines below, because changeType's final check
            // depends on it.
            tmpType = DB.Cfg.Get("cfg_show_lack_trade_db", false);
            //是否显示图片
            if (!LDB.Cfg.Get("trade_gather_new_pic_show", false))
            {
                // The same config key is written by OnPicShow, so the picture setting chosen by
                // the user survives reopening the window.
                Q("body").SetAttr("nopic", "true", true);
            }

            //查询方式
            type = LDB.Cfg.Get("sta_trade_gather_query_type", 1);

            // The checkbox starts from isShowLack, which is true here, not from a stored config
            // value.
            Q("#cfg_show_lack_trade").Value = isShowLack;
            // changeType resets any stored mode outside 1–4 to 1, so the switch below only ever
            // sees 1 to 4.
            changeType();

            //初始化界面标题
            object title = DB.Call("statistic.StaTradeGatherLack.getMessage");
            // Shows the text returned by the server as the title attribute; OnClickCollect later
            // replaces it after a successful statistics run.
            Q("#title").SetAttr("title", title, true);

            // 不同的汇总方式去分别获取数据
            bySpec = Q("#trade_gather_model > tr[mode='by_spec']");
            // Each selector picks the tr with the matching mode attribute directly under
            // #trade_gather_model; the spec-plus-shop and goods-plus-shop rows belong to modes 3
            // and 4.
            byGoods = Q("#trade_gather_model > tr[mode='by_goods']");
            bySpecShop = Q("#trade_gather_model > tr[mode='by_spec_shop']");
            byGoodsShop = Q("#trade_gather_model > tr[mode='by_goods_shop']");
            // Each case does the same three steps with mode-specific names: the grid's
            // row_template points at the mode's data-row template, the mode's model row is
            // appended, and the grid is attached to that mode's server query.
            switch (type)
            {
                case 1:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_spec > tr", true);
                    Q("#tradegoods_gather").Append(bySpec, true);
                    Q("#tradegoods_gather").Xcall("attach", "statistic.StaTradeGatherLack.getTradeGatherInfoBySpec");

                    break;
                case 2:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_goods > tr", true);
                    Q("#tradegoods_gather").Append(byGoods, true);
                    Q("#tradegoods_gather").Xcall("attach", "statistic.StaTradeGatherLack.getTradeGatherInfoByGoods");

                    break;
                case 3:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_spec_shop > tr", true);
                    Q("#tradegoods_gather").Append(bySpecShop, true);
                    Q("#tradegoods_gather").Xcall("attach", "statistic.StaTradeGatherLack.getTradeGatherInfoBySpecShop");

                    break;
                case 4:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_goods_shop > tr", true);
                    Q("#tradegoods_gather").Append(byGoodsShop, true);
                    Q("#tradegoods_gather").Xcall("attach", "statistic.StaTradeGatherLack.getTradeGatherInfoByGoodsShop");

                    break;
                // Same as mode 1, matching the fallback that changeType uses.
                default:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_spec > tr", true);
                    Q("#tradegoods_gather").Append(bySpec, true);
                    Q("#tradegoods_gather").Xcall("attach", "statistic.StaTradeGatherLack.getTradeGatherInfoBySpec");

                    break;
            }
        }

        // 搜索按钮，需要根据不同的情况进行搜索
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects every element marked with a qp attribute inside .flat_bar into the
            // parameter map that is sent with the paged query.
            Dictionary<string, object> queryParam = Q(".flat_bar").ToQueryParam("[qp]");

            // 恢复非表头数据，然后清空子表并根据情况显示首行
            Q("#trade_gather_model").Append(bySpec, true);
            // All four saved rows go back to #trade_gather_model first, so the one currently in
            // the grid is not lost by the Clear below.
            Q("#trade_gather_model").Append(byGoods, true);
            Q("#trade_gather_model").Append(bySpecShop, true);
            Q("#trade_gather_model").Append(byGoodsShop, true);
            // Empties the grid, including any detail rows that openOrShrink inserted, before the
            // mode's row is appended again.
            Q("#tradegoods_gather").Clear(true);
            // Mirrors the switch in OnLoad, but DbPageBind runs the mode's query with queryParam,
            // where OnLoad only attaches the query name.
            switch (type)
            {
                case 1:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_spec > tr", true);
                    Q("#tradegoods_gather").Append(bySpec, true);
                    Q("#tradegoods_gather").DbPageBind("statistic.StaTradeGatherLack.getTradeGatherInfoBySpec", queryParam);

                    break;
                case 2:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_goods > tr", true);
                    Q("#tradegoods_gather").Append(byGoods, true);
                    Q("#tradegoods_gather").DbPageBind("statistic.StaTradeGatherLack.getTradeGatherInfoByGoods", queryParam);

                    break;
                case 3:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_spec_shop > tr", true);
                    Q("#tradegoods_gather").Append(bySpecShop, true);
                    Q("#tradegoods_gather").DbPageBind("statistic.StaTradeGatherLack.getTradeGatherInfoBySpecShop", queryParam);

                    break;
                case 4:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_goods_shop > tr", true);
                    Q("#tradegoods_gather").Append(byGoodsShop, true);
                    Q("#tradegoods_gather").DbPageBind("statistic.StaTradeGatherLack.getTradeGatherInfoByGoodsShop", queryParam);

                    break;
                default:
                    Q("#tradegoods_gather").SetAttr("row_template", "#trade_gather_by_spec > tr", true);
                    Q("#tradegoods_gather").Append(bySpec, true);
                    Q("#tradegoods_gather").DbPageBind("statistic.StaTradeGatherLack.getTradeGatherInfoBySpec", queryParam);

                    break;
            }
        }

        /// <summary>
        /// Expands (type true) or collapses (type false) the detail rows under summary row e. The
        /// parameter type hides the field, so this.type is the summary mode. Detail rows are
        /// inserted straight after e and are tagged with a parent key so that a later collapse can
        /// find them again.
        /// </summary>
        private void openOrShrink(Element e, bool type)
        {
            // 首行和子行不能进行展开和收缩操作
            if (this.type == 1 || this.type == 3 || null == e || e.AttrExists(isChild))
            {
                // Only the goods modes 2 and 4 have detail rows; spec modes, a null row and rows
                // that are themselves details are ignored.
                return;
            }

            // 逻辑操作已由该状态激发，不需要再次反应
            if (type && e.AttrExists(isParent) || !type && !e.AttrExists(isParent))
            {
                // Skips an expand on a row that is already expanded and a collapse on a row that
                // is not, so repeated clicks never insert duplicate detail rows.
                return;
            }

            // 生成查询语句，此处逻辑解释如下：
            // 子表的对应数据是可以由父行的key直接取值的，而父行的key的查找方式取决于
            // 查询方式的不同。无论按货品还是按货品+仓库，其货品id是肯定可以提供的，
            // 那么最后生成的拼接结果应为：
            // goodsId + warehouseId
            //   或者
            // goodsId + warehouseId + shopId
            int goodsId = e.GetData("goods_id", 0);
            int warehouseId = e.GetData("warehouse_id", 0);
            int shopId = e.GetData("shop_id", 0);
            // Key digits are joined with no separator, for example goods 12 and warehouse 3 give
            // "123"; in mode 4 shop 5 makes it "1235". The same string is written to each child's
            // parent attribute.
            string headString = "" + goodsId.ToString() + warehouseId.ToString();
            if (this.type == 4)
            {
                headString += shopId.ToString();
            }

            // Collapse: the isParent flag is cleared first, then the tagged sibling rows are
            // destroyed and the spans are removed.
            if (!type && e.AttrExists(isParent))
            {
                e.RemoveAttr(isParent, true);

                // 移除子表
                e.Parent.A(String.Format("tr[parent={0}]", headString)).ForEach(o =>
                {
                    // Matches only rows whose parent attribute equals this row's key, so detail
                    // rows of other expanded rows stay in place.
                    o.Destroy();
                });

                // 对应字段交还span控制
                e.A(":root > td[rowspan]").ForEach(o =>
                {
                    // Only td cells directly under this row that carry rowspan are reset, so the
                    // row goes back to one line.
                    o.RemoveAttr("rowspan", true);
                });
            }
            else
            {
                // 子表的插入位置
                int rowIndex = e.Index + 1;

                // 采用直接载入数据集的方式进行绘制
                RowSet rows = this.type == 4 ?  DB.Rows("statistic.StaTradeGatherLack.getDetailShop", goodsId, warehouseId, shopId) :
                                                DB.Rows("statistic.StaTradeGatherLack.getDetail", goodsId, warehouseId);
                // These columns repeat for every detail row, so the summary row's cells are
                // stretched to cover the rows below instead of being drawn again; mode 4 adds the
                // shop column.
                List<string> _headList = new List<string>() { "goods_no", "goods_name", "api_goods_name", "short_name", "warehouse_name" };
                if (this.type == 4)
                {
                    _headList.Add("shop_name");
                }
                _headList.ForEach(o =>
                {
                    // A span of rows.Count + 1 covers the summary row plus every detail row; for
                    // example, 3 detail rows give rowspan 4.
                    e.Field(o.ToString()).SetAttr("rowspan", rows.Count + 1, true);
                });

                // 所有的确定之后根据查询方式载入
                if (this.type == 4)
                {
                    // rowIndex++ places each clone straight after the previous one, so detail rows
                    // keep the order the query returned.
                    foreach (Row r in rows)
                    {
                        Element child = Q("#trade_gather_by_goods_shop > tr").Clone();
                        child.SetAttr(isChild, String.Empty, true);
                        // Set inside the loop, so when the detail query returns no rows the
                        // summary row stays unmarked and can be expanded again.
                        e.SetAttr(isParent, String.Empty, true);
                        Q("#tradegoods_gather").Insert(child, rowIndex++, true);

                        // 展开其他列，父行和子行数据结构属于4行
                        child.Bind(r, "rec_id", "statistic.StaTradeGatherLack.getTradeGatherInfoByGoodsShop").SetAttr("parent", headString, true);
                    }
                }
                else
                {
                    // Mode 2 uses the by-goods template and query; otherwise the same as the mode
                    // 4 loop above.
                    foreach (Row r in rows)
                    {
                        Element child = Q("#trade_gather_by_goods > tr").Clone();
                        child.SetAttr(isChild, String.Empty, true);
                        e.SetAttr(isParent, String.Empty, true);
                        Q("#tradegoods_gather").Insert(child, rowIndex++, true);

                        // 展开其他列，父行和子行数据结构属于3行
                        child.Bind(r, "rec_id", "statistic.StaTradeGatherLack.getTradeGatherInfoByGoods").SetAttr("parent", headString, true);
                    }
                }
            }
        }

        // 由于触发方式在不同的查询方式下不同，所以进行了对应的限制处理
        [Command("#open_detail,#shrink_detail")]
        private void OnOpenDetail(Element e)
        {
            // Called with the element of the command that fired; a null element is ignored.
            if (null == e)
            {
                return;
            }

            // The element id chooses the direction: #open_detail expands and #shrink_detail
            // collapses.
            bool point = "open_detail".Equals(e.Attr("id").ToString()) ? true : false;

            //按图片打开的必定是选中的数据，所以也无需进行过滤，只要进行一下对应的判断即可
            List<Element> rows = Q("#tradegoods_gather").SelectedRows();
            // Each selected row is handled on its own; openOrShrink ignores child rows, rows in
            // spec modes and rows already in the requested state.
            rows.ForEach(o => {
                if (null == o)
                {
                    return;
                }

                openOrShrink(o, point);
                
            });
        }

        // 采购生成
        [Click("#btn_purchase")]
        [MouseClick("#opt_select_purchase")]
        private void OnClickPurchase()
        {
            // The first checked data row, excluding the header, supplies the default provider and
            // warehouse for the dialog.
            Element firstRow = Q("#tradegoods_gather>tr:checked:not(.header)");
            if (firstRow == null)
            {
                Alert("请选择要采购的货品", false);
                return;
            }
            // Missing data falls back to 0, which leaves the dialog without a preset value.
            int providerId = firstRow.GetData("provider_id", 0);
            int warehouseId = firstRow.GetData("warehouse_id", 0);
            // An empty result set means no rows to report if no purchase query runs.
            RowSet purchaseErrorData = new RowSet(0, new string[0]);
            switch (type)
            {
                case 1:
                    PurchaseAlarmParams purchaseParams = new PurchaseAlarmParams()
                    {
                        providerID = providerId,
                        warehouseID = warehouseId
                    };
                    // The dialog writes the chosen provider and warehouse back into
                    // purchaseParams; they are copied only when it returns IDOK.
                    if (IDOK == DoModal<PurchaseOrderSelectProviderNewWindow, PurchaseAlarmParams>(null, purchaseParams))
                    {
                        providerId = purchaseParams.providerID;
                        warehouseId = purchaseParams.warehouseID;
                    }
                    // A status of 0 from the dialog ends the purchase without calling the server.
                    if (purchaseParams.status == 0)
                    {
                        return;
                    }
                    // A warehouse is required; with warehouse 0 nothing is sent.
                    if (warehouseId == 0)
                    {
                        return;
                    }

                    // One entry per checked row: its RecId as spec_id and its lack_count as the
                    // quantity, defaulting to 0.
                    List<object> specInfoList = new List<object>();
                    //如果回调参数里有选择，表示按选择打组采购 
                    if (purchaseParams.isSelected)
                    {
                        // When isSelected is set, entries carry no provider_id, and the same flag
                        // is passed to the server.
                        ForEach(e =>
                        {
                            int specId = e.RecId();
                            decimal num = e.GetData("lack_count", (decimal)0);
                            specInfoList.Add(new Dictionary<string, object>() {
                                { "spec_id",specId}, { "num", num},{ "purchase_page", "purchaseTradeGatherNew" }
                            });
                        }, "#tradegoods_gather>tr:checked:not(.header)");
                        purchaseErrorData = DB.Rows("statistic.StaTradeGatherLack.createPurchaseOnSelectBySpec", warehouseId, specInfoList, purchaseParams.isSelected);
                    }
                    //否则是单个供应商打组采购
                    else
                    {
                        // Otherwise every entry carries the one provider chosen in the dialog.
                        ForEach(e =>
                        {
                            int specId = e.RecId();
                            decimal num = e.GetData("lack_count", (decimal)0);
                            specInfoList.Add(new Dictionary<string, object>() {
                                { "provider_id" ,providerId},{ "spec_id",specId}, { "num", num },{ "purchase_page", "purchaseTradeGatherNew" }
                            });
                        }, "#tradegoods_gather>tr:checked:not(.header)");
                        purchaseErrorData = DB.Rows("statistic.StaTradeGatherLack.createPurchaseOnSelectBySpec", warehouseId, specInfoList, purchaseParams.isSelected);
                        
                    }

                    break;
                case 2:
                    PurchaseAlarmParams purchaseParam = new PurchaseAlarmParams()
                    {
                        providerID = providerId,
                        warehouseID = warehouseId
                    };
                    if (IDOK == DoModal<PurchaseOrderSelectProviderNewWindow, PurchaseAlarmParams>(null, purchaseParam))
                    {
                        providerId = purchaseParam.providerID;
                        warehouseId = purchaseParam.warehouseID;
                    }
                    if (purchaseParam.status == 0)
                    {
                        return;
                    }
                    if (warehouseId == 0)
                    {
                        return;
                    }

                    // Goods-mode purchase sends goods_id only, no quantity, together with the
                    // current filter parameters, which the spec branch does not send.
                    List<object> goodsList = new List<object>();
                    Dictionary<string, object> queryParam = Q(".flat_bar").ToQueryParam("[qp]");

                    //按货品排序时是没有provider的，需要特殊处理
                    if (purchaseParam.isSelected)
                    {
                        // Same split as mode 1: without provider_id when isSelected is set, with
                        // the chosen provider otherwise.
                        ForEach(e =>
                        {
                            int providerGoodsId = e.RecId();
                            goodsList.Add(new Dictionary<string, object>(){
                                { "goods_id", providerGoodsId},{ "purchase_page", "purchaseTradeGatherNew" }
                            });
                        },  "#tradegoods_gather>tr:checked:not(.header)");

                        purchaseErrorData = DB.Rows("statistic.StaTradeGatherLack.createPurchaseOnSelectByGoods", warehouseId, goodsList, purchaseParam.isSelected, queryParam);
                    }
                    else
                    {
                        ForEach(e =>
                        {
                            int providerGoodsId = e.RecId();
                            goodsList.Add(new Dictionary<string, object>(){
                                {"provider_id", providerId },{ "goods_id", providerGoodsId},{ "purchase_page", "purchaseTradeGatherNew" }
                            });
                        }, "#tradegoods_gather>tr:checked:not(.header)");

                        purchaseErrorData = DB.Rows("statistic.StaTradeGatherLack.createPurchaseOnSelectByGoods", warehouseId, goodsList, purchaseParam.isSelected, queryParam);
                    }
                    break;
                // The other modes create no purchase and show nothing.
                default: return;
            }
            // Any returned rows are shown as a three-column result list: spec code, purchase type
            // and message.
            if (purchaseErrorData.Count > 0)
            {
                //填充采购生成参数
                PurchaseErrorListNewParams p_params = new PurchaseErrorListNewParams()
                {
                    title = "采购选中货品详情",
                    head = new List<List<string>>() {
                        new List<string>() { "spec_no", "商品编码" },
                        new List<string>() { "purchase_type", "类型" },
                        new List<string>() { "msg", "操作信息" }
                    },
                    rows = purchaseErrorData
                };
                //弹出采购生成窗口
                DoModal<PurchaseErrorListNewWindow, PurchaseErrorListNewParams>(null, p_params);
            }
        }

        //决定是否显示图片按钮
        [Click("#show_pic")]
        protected void OnClickTarget(Element e)
        {
            // e.BoolValue is the new state of the picture toggle.
            OnPicShow("trade_gather_new_pic_show", e.BoolValue);
        }

        // 图片配置参数
        protected void OnPicShow(string cfgName, bool value)
        {
            // The choice is saved under the same key that OnLoad reads, then the nopic attribute
            // on body is set or removed to match.
            LDB.Cfg[cfgName] = value;
            if (value == false)
            {
                Q("body").SetAttr("nopic", true, true);
            }
            else
            {
                Q("body").RemoveAttr("nopic", true);
            }
        }

        // 生成分析统计
        [Click("#btn_analyse")]
        private void OnClickCollect()
        {
            // The statistics run starts only when the StaWayWindow dialog ends with status 1.
            StaWayParams staWayParams = new StaWayParams();
            DoModal<StaWayWindow, StaWayParams>(null, staWayParams);
            if (staWayParams.status == 1)
            {
                String title = staWayParams.message;
                string msg = "连接超时";
                // The server call runs inside DB.Protect with the given arguments; msg keeps its
                // preset text until the call returns.
                using (DB.Protect(true, 180000))
                {
                    msg = (String)DB.Call("statistic.StaTradeGatherLack.startStaTradeGatherLack", staWayParams);
                }
                // On "ok" the title takes the dialog's message and the user is told the run is
                // asynchronous; any other reply is shown as it is.
                if (msg == "ok")
                {
                    Q("#title").SetAttr("title", title, true);
                    Alert("服务器已开始数据统计，此操作较为耗时，请注意消息提示！");
                }
                else
                {
                    Alert(msg);
                }
            }
        }

        // 是否显示仅有已付款订单按钮
        [ButtonStateChanged("#cfg_show_lack_trade")]
        private void OnLackTradeChange(Element e)
        {
            // The config key comes from the checkbox's own key attribute, and the new state is
            // stored there and in isShowLack before the button is updated.
            String cfgKey = e.Attr("key");
            bool isTargetChecked = e.BoolValue;
            isShowLack = isTargetChecked;
            LDB.Cfg[cfgKey] = isTargetChecked;
            btnShowOrHidden();
        }

        /// <summary>
        /// Shows or hides #btn_show_lack_trade from isShowLack; changeType calls it for modes 1 and
        /// 3.
        /// </summary>
        private void btnShowOrHidden()
        {
            if (isShowLack)
            {
                Q("#btn_show_lack_trade").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#btn_show_lack_trade").SetStyleAttr("display", "none", true);
            }
        }

        //仅有已付款订单按钮逻辑
        [Click("#btn_show_lack_trade")]
        private void OnClickShowLackTrade()
        {
            Dictionary<string, object> queryParam = new Dictionary<string, object>();
            // Uses the same .flat_bar qp parameters as a search, so the detail window matches the
            // current filters.
            queryParam = this.ToQueryParam(".flat_bar", "[qp]");

            DoModal<LackTradeDetailWindow, Dictionary<string, object>>(null, queryParam);
        }

        //采购方式按钮
        [MouseUp("#opt_all_purchase")]
        private void OnClickAllPurchase()
        {
            // Purchases for everything the current filters match, not only checked rows, and with
            // no check on the summary mode.
            Dictionary<string, object> queryParam = Q(".flat_bar").ToQueryParam("[qp]");

            RowSet result = DB.Rows("statistic.StaTradeGatherLack.createPurchaseOnSearch", queryParam);
            // Result rows are shown with two columns, spec code and message.
            if (result.Count > 0)
            {
                PurchaseErrorListNewParams p_params = new PurchaseErrorListNewParams()
                {
                    title = "采购选中货品详情",
                    head = new List<List<string>>() {
                        new List<string>() { "spec_no", "商品编码" },
                        new List<string>() { "msg", "操作信息" }
                    },
                    rows = result
                };
                DoModal<PurchaseErrorListNewWindow, PurchaseErrorListNewParams>(null, p_params);
            }
        }

        /** 修改统计类型 */
        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // A mode attribute that is missing gives 0, which is saved as it is and then turned
            // into mode 1 by changeType.
            this.type = e.AttrInt("mode", 0);
            LDB.Cfg["sta_trade_gather_query_type"] = this.type;

            // changeType must run before the search, because OnClickSearch picks the template and
            // query from this.type.
            changeType();

            //重载参数
            OnClickSearch();
        }

        /** 修改检索方式及所有附带重载 */
        private void changeType()
        {
            // Per mode, sets the mode button text and uses the deleted attribute to take filters
            // out of the bar; the final tmpType check can then hide the lack-trade controls.
            Element selectedTypeEle = Q("#btn_query_type");
            switch (this.type)
            {
                case 1:
                    selectedTypeEle.SetText("按单品汇总");
                    // Spec modes 1 and 3 remove deleted from the spec and order-type filters;
                    // goods modes set it and tag the grid with a goods attribute.
                    Q("#spec_no").RemoveAttr("deleted");
                    Q("#tradegoods_gather").RemoveAttr("goods");
                    Q("#order_type").RemoveAttr("deleted");
                    // The purchase1 and purchase2 elements are kept in modes 1 and 2 and marked
                    // deleted in the shop modes 3 and 4.
                    Q("#purchase1").RemoveAttr("deleted");
                    Q("#purchase2").RemoveAttr("deleted");
                    //仓库查询条件
                    Q("#warehouse_shop").SetAttr("deleted", String.Empty);
                    Q("#warehouse_spec").RemoveAttr("deleted");
                    //订单来源查询条件
                    Q("#shop_list").SetAttr("deleted", String.Empty);
                    Q("#cfg_show_lack_trade").SetStyleAttr("display", "block");
                    btnShowOrHidden();
                    break;
                case 2:
                    selectedTypeEle.SetText("按货品汇总");
                    Q("#spec_no").SetAttr("deleted", String.Empty);
                    Q("#tradegoods_gather").SetAttr("goods", String.Empty);
                    Q("#order_type").SetAttr("deleted", String.Empty);
                    Q("#purchase1").RemoveAttr("deleted");
                    Q("#purchase2").RemoveAttr("deleted");
                    //仓库查询条件
                    Q("#warehouse_shop").SetAttr("deleted", String.Empty);
                    Q("#warehouse_spec").RemoveAttr("deleted");
                    //订单来源查询条件
                    Q("#shop_list").SetAttr("deleted", String.Empty);
                    // In goods modes the checkbox and its button are both hidden, whatever
                    // isShowLack holds.
                    Q("#cfg_show_lack_trade").SetStyleAttr("display", "none");
                    Q("#btn_show_lack_trade").SetStyleAttr("display", "none");
                    break;
                case 3:
                    selectedTypeEle.SetText("按单品+店铺汇总");
                    Q("#spec_no").RemoveAttr("deleted");
                    Q("#tradegoods_gather").RemoveAttr("goods");
                    Q("#order_type").RemoveAttr("deleted");
                    Q("#purchase1").SetAttr("deleted", String.Empty);
                    Q("#purchase2").SetAttr("deleted", String.Empty);
                    //仓库查询条件
                    Q("#warehouse_shop").RemoveAttr("deleted");
                    Q("#warehouse_spec").SetAttr("deleted", String.Empty);
                    //订单来源查询条件
                    Q("#shop_list").RemoveAttr("deleted");
                    Q("#cfg_show_lack_trade").SetStyleAttr("display", "block");
                    btnShowOrHidden();
                    break;
                case 4:
                    selectedTypeEle.SetText("按货品+店铺汇总");
                    Q("#spec_no").SetAttr("deleted", String.Empty);
                    Q("#tradegoods_gather").SetAttr("goods", String.Empty);
                    Q("#order_type").SetAttr("deleted", String.Empty);
                    Q("#purchase1").SetAttr("deleted", String.Empty);
                    Q("#purchase2").SetAttr("deleted", String.Empty);
                    //仓库查询条件
                    Q("#warehouse_shop").RemoveAttr("deleted");
                    Q("#warehouse_spec").SetAttr("deleted", String.Empty);
                    //订单来源查询条件
                    Q("#shop_list").RemoveAttr("deleted");
                    Q("#cfg_show_lack_trade").SetStyleAttr("display", "none");                 
                    Q("#btn_show_lack_trade").SetStyleAttr("display", "none");
                    break;
                // Only the mode and the button text are reset here; the filter elements keep
                // whatever state they already had.
                default:
                    // 默认的查询方式为按照SPEC查询
                    this.type = 1;
                    selectedTypeEle.SetText("按单品汇总");
                    Q("#cfg_show_lack_trade").SetStyleAttr("display", "block");
                    btnShowOrHidden();
                    break;
            }
            // When the DB setting is off, the lack-trade checkbox and button stay hidden in every
            // mode.
            if (!tmpType)
            {
                Q("#cfg_show_lack_trade").SetStyleAttr("display", "none");
                Q("#btn_show_lack_trade").SetStyleAttr("display", "none");
            }
        }

        // 订单预配
        [Click("#btn_pre_create_purchase")]
        [MouseClick("#opt_select_pre_purchase")]
        private void OnClickSelectPreCreatePurchase()
        {
            // At least one selected row is needed; null and an empty list are both rejected.
            List<Element> selectedRows = Q("#tradegoods_gather").SelectedRows();
            if (selectedRows == null || selectedRows.Count < 1)
            {
                Alert("请选中行");
                return;
            }
            PrePurchaseOrderParams prePurchaseParams = new PrePurchaseOrderParams();
            // type 0 marks a pre-purchase built from selected rows; OnClickAllPreCreatePurchase
            // uses 1 for the whole query.
            prePurchaseParams.type = 0;
            if (type == 1)//按单品 
            {
                // Mode 1 passes the row elements themselves to the dialog.
                prePurchaseParams.rows = selectedRows;
                prePurchaseParams.srcType = 1;
            }
            else if (type == 2)//按货品
            {
                // Mode 2 builds two lists filled in the same loop, so goodsIds[i] and
                // warehouseIds[i] come from the same row.
                List<int> goodsIds = new List<int>();
                List<int> warehouseIds = new List<int>();
                foreach (var item in selectedRows)
                {
                    goodsIds.Add(item.GetData("goods_id", 0).ToInteger());
                    warehouseIds.Add(item.GetData("warehouse_id", 0).ToInteger());
                }
                prePurchaseParams.goodsIds = goodsIds;
                prePurchaseParams.warehouseIds = warehouseIds;
                prePurchaseParams.srcType = 2;
            }
            else
            {
                // Modes 3 and 4 open no pre-purchase dialog.
                return;
            }
            DoModal<PrePurchaseOrderWindow, PrePurchaseOrderParams>(null, prePurchaseParams);
        }

        [MouseClick("#opt_all_pre_purchase")]
        private void OnClickAllPreCreatePurchase()
        {
            // A warehouse value of -1 is taken as no warehouse selected.
            int warehouseId = Q("[qp=warehouse_id]").IntegerValue;
            int[] providerIds = (int[])Q("[qp=provider_id]").Value;
            if (warehouseId == -1)
            {
                Alert("请选择仓库");
                return;
            }
            // The provider filter must hold at least one id; null and an empty array are both
            // rejected.
            if (providerIds == null || providerIds.Length == 0)
            {
                Alert("请选择供应商");
                return;
            }
            PrePurchaseOrderParams prePurchaseParams = new PrePurchaseOrderParams();
            prePurchaseParams.queryParams = Q(".flat_bar").ToQueryParam("[qp]");
            // type 1 sends the filter parameters instead of rows, so the dialog works on
            // everything the query matches.
            prePurchaseParams.type = 1;
            if (type == 1)//按单品 
            {
                prePurchaseParams.srcType = 1;
            }
            else if (type == 2)//按货品
            {
                prePurchaseParams.srcType = 2;
                List<int> goodsIds = new List<int>();
                // Runs the same by-goods query as the grid, with the same parameters, to collect
                // every goods_id that needs purchasing.
                RowSet goodsList = DB.Rows("statistic.StaTradeGatherLack.getTradeGatherInfoByGoods", prePurchaseParams.queryParams);
                if (goodsList.Count < 1)
                {
                    Alert("没有需要生成采购单的货品");
                    return;
                }
                // goods_id is converted with ToInteger; unlike the selected-rows handler, no
                // warehouse ids are collected here.
                foreach (Row item in goodsList)
                {
                    goodsIds.Add(item["goods_id"].ToInteger());
                }
                prePurchaseParams.goodsIds = goodsIds;
            }
            else
            {
                return;
            }
            DoModal<PrePurchaseOrderWindow, PrePurchaseOrderParams>(null, prePurchaseParams);
        }

        [Command("#mun_open_page")]
        private void OnClickOpenPage(Element e)
        {
            //只能按Spec数据
            if(type !=1){return;}

            // Needs a selected data row; with none the command does nothing.
            Element selectedRow = Q("#tradegoods_gather:not(.header)").SelectedRow();
            if(selectedRow == null){return;}

            // The selected row's spec_id, converted with ToInteger, is the only value passed to
            // SelectOpenPageWindow.
            int specId = selectedRow.GetData("spec_id", 0).ToInteger();
            DoModal<SelectOpenPageWindow,int>(null,specId);

        }
    }

    /// <summary>
    /// Parameter bag for PrePurchaseOrderWindow. Selected-row pre-purchase fills rows (mode 1) or
    /// goodsIds with warehouseIds (mode 2); whole-query pre-purchase fills queryParams and, in mode
    /// 2, goodsIds.
    /// </summary>
    class PrePurchaseOrderParams
    {
        //datagrid providerId、warehouseId查询参数
        public Dictionary<string, object> queryParams { get; set; }

        /// <summary>
        /// 1 for spec-mode sources and 2 for goods-mode sources, as set by both pre-purchase
        /// handlers.
        /// </summary>
        public int srcType { get; set; } = 1;

        /// <summary>
        /// Filled only by the selected-rows handler in mode 2, index-aligned with goodsIds.
        /// </summary>
        public List<int> warehouseIds { get; set; }

        //汇总数据行
        public List<Element> rows { get; set; }

        //预配方式 0、明细预配 1、汇总预配
        public int type { get; set; }

        /// <summary>
        /// Goods ids from selected rows or from the whole query, depending on which handler filled
        /// the object.
        /// </summary>
        public List<int> goodsIds { get; set; }

        //缺货单
        public List<int> stockoutIds { get; set; }
    }
}
