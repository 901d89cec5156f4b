/*
 * Daily purchase-alarm window that shows restock rows in one of five summary tables and turns the
 * user's selected rows into purchase orders, purchase applies, production orders or a purchase
 * basket. The integer mode (1 spec, 2 goods, 3 provider, 4 shop+spec, 5 warehouse+spec) drives
 * everything: it picks the backend query, the table held in selector, which menu items are enabled
 * and which actions are allowed. Any code that changes mode must call changeType and then
 * getDetailListEmt, which OnClickSearch already does, before rows are read from selector.
 * Double-click and back move between modes 3, 2 and 1. Search clears the warehouseChanged and
 * shopChanged flags, and the batch actions refuse to run while either is set. providerGoodsInfo is
 * a basket shared by the add-to-list command, the purchase-list window and the purchase-by-goods
 * window.
 */
using fastJSON;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using Action = System.Action;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Keys = System.Windows.Forms.Keys;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购预警
    /// </summary>
    [Htmlayout.Window(Style=Style.WS_OVERLAPPED,
        Title = "每日预警",
        View = "purchase/purchase_auto/purchase_alarm_perday.html",
        Height = 580,
        Width = 800)]
    internal class PurchaseDayWarningWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the last non-modal result window opened by the batch and material actions. Each of
        /// those actions overwrites it with its newest window, and closeShowList ends whatever it
        /// holds when the window unloads.
        /// </summary>
        private ErrorListWindow showlist;
        //仓库变化后是否需要重新计算
        private bool warehouseChanged;
        //店铺仓库变化后是否需要重新计算
        private bool shopChanged;
        //是否启用按店铺的采购方式
        private bool alarmStockByShop;
        //自定义列表头
        private Dictionary<String, String> specCustHeaders;
		/// <summary>
        /// 查询方式：1 按单品件数合计 2 按货品件数合计 3 按供应商件数合计 4 按店铺单品合计 5 按仓库单品合计
        /// </summary>
        private int mode;
        //安全库存数：10 下限，其他 上限
        private int perdayAlarmStock = 10;
        //当前查询方式对应的明细列表
        private Element selector;
        //已加入采购表的货品单品——string key为货品单品ID+供应商ID
        private Dictionary<string, Dictionary<string, object>> providerGoodsInfo = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Empty constructor; all setup runs in OnLoad once the view is available.
        /// </summary>
        public PurchaseDayWarningWindow()
        {

        }
        protected override void OnLoad()
        {
            //列表头定制——货品单品 和 商家库存、可发库存
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, ".spec_prop", string.Empty, true);
            // Adds the sell-count column names to the spec property header map, so the single
            // specCustHeaders dictionary passed as the first argument of every query in
            // OnClickSearch covers both kinds of custom column.
            specCustHeaders.Append(ControlUtils.LoadCustomCountName(this, ".sell_count", false, true));
            // The picture column is hidden by default (the setting defaults to false);
            // OnClickTarget writes the same key, so the checkbox state carries over to the next
            // time the window opens.
            bool hasShowPic = LDB.Cfg.Get("purchaseday_goodspic_show", false);
            if (!hasShowPic)
            {
                Q("body").SetAttr("nopic", "true");
            }
            //根据上次缓存的结果初始化查询方式，默认为按单品合计
            mode = LDB.Cfg.Get("purchase_alarm_perday_query_type_config", 1);
            //是否启用按店铺的采购方式
            alarmStockByShop = DB.Cfg.Get("purchase_auto_alarmstock_by_shop", false);
            // When shop-based alarm is off, the shop+spec option is hidden so the user cannot pick
            // mode 4 from the menu.
            if (!alarmStockByShop)
            {
                Q("#opt_query_mode option[mode=4]").SetStyleAttr("display", "none");
            }
            // A saved mode 4 falls back to 1 when shop-based alarm is off. For example, saved 4
            // with the setting false gives 1, and saved 4 with the setting true stays 4. Other
            // saved values pass through unchanged; changeType resets any that have no matching
            // menu option.
            mode = mode == 4 ? (alarmStockByShop ? 4 : 1) : mode;
            // A value of 10 selects the safe_stock field and any other value selects
            // safe_stock_upper when shop-mode quantities are built in the batch actions.
            perdayAlarmStock = DB.Cfg.Get("perday_alarm_stock", 10);
            // The mode attribute on body is set before the table is chosen, so mode-dependent
            // markup is already in place when changeType runs.
            Q("body").SetAttr("mode", mode);
            // changeType may reset mode to 1 when no menu option matches, so getDetailListEmt must
            // run after it, or selector would point at a table for a mode that is no longer
            // current.
            changeType();
            getDetailListEmt();
        }
        /// <summary>
        /// Closing the result window here means a non-modal result list does not stay open after
        /// its parent is gone.
        /// </summary>
        protected override void OnUnload()
        {
            closeShowList();
        }
        /// <summary>
        ///按单品汇总货品菜单信息
        /// </summary>
        /// <param name="e"></param>
        [UpdatePopupUI("#purchase_menu")]
        private void OnInitPopupMenu(Element e)
        {
            //禁用字段
            e.ForEach(el =>
            {
                // Starts by disabling all four context-menu items, then the switch re-enables the
                // ones that fit the current mode. Modes 3 and 5 hit no case and leave all four
                // disabled. The command handlers still check mode themselves, so the menu state is
                // only a hint.
                el.SetState(ElementState.STATE_DISABLED);
            }, "#mnu_sel_provider,#mnu_back,#mnu_add_spec_to_purchase_list,#mnu_purchase_by_goods");
            // Mode 1 enables all four items, mode 2 enables back and purchase-by-goods, and mode 4
            // enables add-to-basket and purchase-by-goods.
            switch (mode)
            {
                case 1:
                    e.ForEach(el =>
                    {
                        // SetState(0, STATE_DISABLED) clears the disabled state set above,
                        // re-enabling the matched items.
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_sel_provider,#mnu_back,#mnu_add_spec_to_purchase_list,#mnu_purchase_by_goods");
                    break;
                case 2:
                    e.ForEach(el =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_back,#mnu_purchase_by_goods");
                    break;
                case 4:
                    e.ForEach(el =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_add_spec_to_purchase_list,#mnu_purchase_by_goods");
                    break;
            }
        }

        /// <summary>
        /// 当选中==显示图片
        /// </summary>
        [Htmlayout.Click("#show_pic")]
        private void OnClickTarget(Element e)
        {
            // Saves the checkbox value under the same key OnLoad reads, then updates the nopic
            // attribute on body at once so the visible table matches the stored choice.
            bool result = e.BoolValue;
            LDB.Cfg["purchaseday_goodspic_show"] = result;
            if (!result)
            {
                Q("body").SetAttr("nopic", true);
            }
            else
            {
                Q("body").RemoveAttr("nopic");
            }

        }

        /// <summary>
        /// 加载数据：采购提醒
        /// </summary>
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            // The query parameters come from the [qp] fields under .flat_bar. Extra keys are added
            // below before the mode-specific query is bound.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // Adds whether to query by main provider only, taken from the #query_main_provider
            // checkbox.
            param["is_query_for_main_provider"] = Q("#query_main_provider").BoolValue;
            // Drill-down, back and mode switching only change the mode field and then call this
            // method, so re-running changeType and getDetailListEmt here is what makes selector
            // and the menu label follow the new mode.
            changeType();
            getDetailListEmt();
            //标签处理
            var noTradeFlag = Q("[qp='goods_label'] option[value='0']");
            Element caption = Q("[qp='goods_label'] > caption");
            if (caption != null)
            {
                // oldcont is the length of the caption text; 0 means the label caption is
                // currently empty.
                var oldcont = caption.GetValue().ToString().Length.ToInteger();
                // temp_goods_label is set to 1 by changeTradeLable when the null option was
                // checked. Here that choice is written back onto the option and the caption text.
                // For example, with temp 0 and caption "无,A", the caption becomes "A".
                if (Q("[qp='temp_goods_label']").GetValue().ToInteger() == 1)
                {
                    Q("[qp='goods_label'] option[value='0']").SetState(ElementState.STATE_CHECKED);
                    //选了含null的且原先没有内容，显示无
                    if (oldcont == 0) { caption.SetText("无"); }
                }
                else
                {
                    Q("[qp='goods_label'] option[value='0']").SetState(0, ElementState.STATE_CHECKED);
                    //原先选了含null的，去掉null，没选含null的，不作变动
                    if (oldcont > 0) { caption.SetText(caption.GetText().ToString().Replace("无,", String.Empty)); }
                }
            }
            // The contain_no_goods_label key is set only when the null option ends up checked;
            // otherwise it is left out of param entirely.
            if (noTradeFlag != null && noTradeFlag.GetState(ElementState.STATE_CHECKED))
            {
                param["contain_no_goods_label"] = true;
            }

            // In shop mode the warehouse_id2 value replaces warehouse_id, so the backend sees the
            // shop-mode warehouse under the same key as the other modes.
            if (mode == 4)
            {
                param["warehouse_id"] = param["warehouse_id2"];
            }
            // The table binding runs inside a using block around DB.Protect(true, 60000), and it
            // is disposed after the switch even if a bind throws.
            using (DB.Protect(true, 60000))
            {
                // Each mode binds its own query into the table held in selector. Unknown modes use
                // the spec-level query, the same as mode 1.
                switch (mode)
                {
                    case 1:
                        selector.DbPageBind2("purchase.PurchaseAlarm.query", new object[] { specCustHeaders, param });
                        break;
                    case 2:
                        selector.DbPageBind2("purchase.PurchaseAlarm.queryForGoods", new object[] { specCustHeaders, param });
                        break;
                    case 3:
                        selector.DbPageBind2("purchase.PurchaseAlarm.queryForProvider", new object[] { specCustHeaders, param });
                        break;
                    case 4:
                        selector.DbPageBind2("purchase.PurchaseAlarm.queryForShop", new object[] { specCustHeaders, param });
                        break;
                    case 5:
                        selector.DbPageBind2("purchase.PurchaseAlarm.queryForWarehouse", new object[] { specCustHeaders, param });
                        break;
                    default:
                        selector.DbPageBind2("purchase.PurchaseAlarm.query", new object[] { specCustHeaders, param });
                        break;
                }
            }
            // Both change flags are cleared only after binding completes; if a bind throws, they
            // stay set and the batch actions keep asking for a recalculation.
            warehouseChanged = false;
            shopChanged = false;
            // Each table has its own total field. For example, mode 3 reads #total_count3, and a
            // zero total raises the no-results alert.
            int total_count = Q("#total_count" + mode).IntegerValue;
            if (total_count == 0)
            {
                Alert("没有找到任何需要采购的预警货品");
            }
        }


        //改变交易标记选择状态
        [Htmlayout.SelectChanged("[qp=goods_label]")]
        private void changeTradeLable(Element e)
        {
            //将null选项置为不选
            Element noTradeFlag = Q("[qp='goods_label'] option[value='0']");
            // The null option's checked state is stored in #temp_goods_label as "1" or "0" so that
            // OnClickSearch can restore it later.
            if (noTradeFlag != null && noTradeFlag.GetState(ElementState.STATE_CHECKED))
            {
                Q("#temp_goods_label").SetValue("1");
            }
            else
            {
                Q("#temp_goods_label").SetValue("0");
            }
        }

        //如果仓库发生变化，则提示要重新计算
        [Htmlayout.SelectChanged("#warehouse_id")]
        private void OnSelectChangeWarehouse()
        {
            // Marks the result as stale after a warehouse change; the batch actions for modes 1
            // and 5 refuse to run until the next search clears this flag.
            this.warehouseChanged = true;
        }
        //如果店铺发生变化，提示要重新计算
        [Htmlayout.SelectChanged("#warehouse_id2")]
        private void OnSelectChangeWarehouse2()
        {
            // Marks the shop-mode result as stale; the batch actions for mode 4 check this flag in
            // the same way.
            this.shopChanged = true;
        }

        private void closeShowList()
        {
            // Ends the result window with code 1 and drops the reference, so a second call does
            // nothing.
            if (showlist != null)
            {
                showlist.EndDialog(1);
                showlist = null;
            }
        }

        /// <summary>
        /// 单品汇总查询下按单个管理采购
        /// </summary>
        [Htmlayout.Click("#btn_purchase")]
        [Htmlayout.MouseClick("#opt_select_purchase")]
        private void OnClickPurchase()
        {
            // Only the spec and warehouse+spec tables carry spec-level rows with a num field.
            if (mode != 1 && mode != 5)
            {
                Alert("请在单品汇总、仓库+单品汇总下使用！");
                return;
            }
            // At least one checked row is required; the provider and quantities are taken from
            // checked rows below.
            if (selector.SelectedRow() == null)
            {
                Alert("请选择要采购的货品");
                return;
            }
            // Because the guard above allows only modes 1 and 5, the branch below always runs, and
            // the #warehouse_id2 value read here is replaced by the [qp=warehouse_id] selection.
            var warehouse_id = Q("#warehouse_id2").IntegerValue;
            var warehouse_ids = new[] { warehouse_id };
            if (mode == 1 || mode == 5)
            {
                //从内容获取
                warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
                // A null selection stops with an alert. Otherwise the first ID becomes the single
                // warehouse, and the whole list is joined for warehouseIDs. For example, [3,7]
                // gives warehouseID 3 and warehouseIDs "3,7".
                if (warehouse_ids != null)
                {
                    warehouse_id = warehouse_ids[0];
                }
                else
                {
                    Alert("请选择仓库");
                    return;
                }
            }
            // The provider comes from the first checked row. If that row has none (0), the first
            // ID in the provider filter is used; if the filter is empty too, providerID stays 0.
            int providerID = selector.Q("tr:checked").GetData("provider_id", 0);
            if (providerID <= 0)
            {
                int[] provider_ids = (int[])Q("[qp=provider_id]").Value;
                if (provider_ids != null && provider_ids.Length > 0) { providerID = provider_ids[0]; }
            }
            PurchaseAlarmParams param = new PurchaseAlarmParams()
            {
                providerID = providerID,
                warehouseID = warehouse_id,
                warehouseIDs = String.Join(",", warehouse_ids)
            };
            // After the provider dialog returns IDOK, providerID and warehouseID are read back
            // from param, so whatever the dialog leaves there is used for the new order.
            if (this.DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, param) == IDOK)
            {
                //采购单录入
                Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
                // Quantities are summed per spec over the checked rows of the current table, using
                // absolute values. For example, two rows for spec 5 with num -3 and 2 give 5. Rows
                // without a spec_id are skipped.
                ForEach(element =>
                {
                    int spec_id = element.GetData("spec_id", 0);
                    if (spec_id == 0) { return; }
                    Decimal num = element.Field("num").DecimalValue;
                    num = Math.Abs(num);
                    specInfo[spec_id] = num + specInfo.GetValue(spec_id, 0m);
                }, String.Format("#purchase_auto_spec_list{0} > tr:checked", mode));
                PurchaseOrderParam orderParams = new PurchaseOrderParam()
                {
                    providerID = param.providerID,
                    warehouseID = param.warehouseID,
                    specInfo = specInfo
                };

                // Opens the new purchase order window pre-filled with the chosen provider,
                // warehouse and per-spec quantities.
                this.DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, orderParams);
            }
        }

        /// <summary>
        /// 单品汇总查询下按单个管理采购(针对全选的情况)
        /// </summary>
        [Htmlayout.MouseClick("#opt_all_purchase")]
        private void OnClickPurchaseAll()
        {
            // Same flow as OnClickPurchase, but quantities come from every data row in the table,
            // not just the checked ones.
            if (mode != 1 && mode != 5)
            {
                Alert("请在单品汇总、仓库+单品汇总下使用！");
                return;
            }
            else if (selector.Q("tr:not(.header)") == null)
            {
                Alert("请查询出要采购的货品列表");
                return;
            }
            var warehouse_id = Q("#warehouse_id2").IntegerValue;

            var warehouse_ids = new[] { warehouse_id };
            if (mode == 1 || mode == 5)
            {
                //从内容获取
                warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
                if (warehouse_ids != null)
                {
                    warehouse_id = warehouse_ids[0];
                }
                else
                {
                    Alert("请选择仓库");
                    return;
                }
            }
            int provider_id = 0;
            // The provider comes from the first checked row if one exists, otherwise from the
            // first data row. The provider filter is used as a fallback when that row has provider
            // 0.
            if (selector.SelectedRow() == null)
            {
                provider_id = selector.Q("tr:not(.header)").GetData("provider_id", 0);
            }
            else
            {
                provider_id = selector.Q("tr:checked").GetData("provider_id", 0);
            }
            if (provider_id <= 0)
            {
                int[] provider_ids = (int[])Q("[qp=provider_id]").Value;
                if (provider_ids != null && provider_ids.Length > 0) { provider_id = provider_ids[0]; }
            }
            PurchaseAlarmParams param = new PurchaseAlarmParams()
            {
                providerID = provider_id,
                warehouseID = warehouse_id,
                warehouseIDs = String.Join(",", warehouse_ids)
            };
            if (this.DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, param) == IDOK)
            {
                //采购单录入
                Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
                // The tr:not(.header) selector takes every data row, so the order covers the whole
                // result list.
                ForEach(element =>
                {
                    int spec_id = element.GetData("spec_id", 0);
                    if (spec_id == 0) { return; }
                    Decimal num = element.Field("num").DecimalValue;
                    num = Math.Abs(num);
                    specInfo[spec_id] = num + specInfo.GetValue(spec_id, 0m);
                }, String.Format("#purchase_auto_spec_list{0} > tr:not(.header)", mode));
                PurchaseOrderParam orderParams = new PurchaseOrderParam()
                {
                    providerID = param.providerID,
                    warehouseID = param.warehouseID,
                    specInfo = specInfo
                };

                this.DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, orderParams);
            }
        }
        /// <summary>
        /// 根据选中货品批量生成采购单
        /// </summary>
        [Htmlayout.Click("#btn_bulk_purchase")]
        private void OnBtnBulkPurchase()
        {
            // Batch purchase works only on spec-level tables: spec, shop+spec and warehouse+spec.
            if (mode != 1 && mode != 4 && mode != 5)
            {
                Alert("请在单品汇总、店铺+单品汇总、仓库+单品汇总查询下使用！");
                return;
            }
            var warehouse_id = Q("#warehouse_id2").IntegerValue;
            var warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;

            if (mode == 1)
            {
                // Mode 1 needs a single warehouse, because all created orders go into
                // warehouse_id. A null selection or more than one warehouse stops with an alert.
                if (warehouse_ids == null || warehouse_ids.Length > 1)
                {
                    Alert("请选择一个仓库并重新计算");
                    return;
                }
                // A warehouse change since the last search means the rows no longer match the
                // selected warehouse, so the user must search again first.
                if (warehouseChanged)
                {
                    Alert("请重新计算");
                    return;
                }
                warehouse_id = warehouse_ids[0];
            }
            else if (mode == 4)
            {
                // In shop mode, warehouse_id keeps the #warehouse_id2 value read above.
                if (shopChanged)
                {
                    Alert("请重新计算");
                    return;
                }
            }
            else if (mode == 5)
            {
                // Mode 5 accepts several warehouses, because the rows are grouped by their own
                // warehouse_id below.
                if (warehouse_ids == null || warehouse_ids.Length == 0)
                {
                    Alert("请选择仓库并重新计算");
                    return;
                }
                if (warehouseChanged)
                {
                    Alert("请重新计算");
                    return;
                }
            }
            if (selector.SelectedRow() == null)
            {
                Alert("请选择要采购的货品");
                return;
            }
            //批量生成采购单不区分是哪个供应商的货品，只要有供应商即可，不需要传供应商ID
            if (!Confirm("是否根据选中的货品批量生成采购单？")) { return; }
            // specInfo collects entries for modes 1 and 4. warehouseSpecInfo collects them per
            // warehouse for mode 5. Each entry holds provider_id, spec_id, num and purchase_page.
            List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
            Dictionary<int, List<Dictionary<string, object>>> warehouseSpecInfo = new Dictionary<int, List<Dictionary<string, object>>>();
            //按仓库进行分组
            ForEach(element =>
            {
                // The first pass creates an empty list for each distinct non-zero warehouse among
                // the checked rows. The second pass looks these lists up and appends to them
                // without creating any, so this pass must run first.
                int warehouseId = element.GetData("warehouse_id", 0);
                if (warehouseId != 0 && !warehouseSpecInfo.ContainsKey(warehouseId))
                {
                    warehouseSpecInfo.Add(warehouseId, new List<Dictionary<string, object>>());
                }
            }, String.Format("#purchase_auto_spec_list{0} > tr:checked", mode));
            ForEach(element =>
            {
                int spec_id = element.GetData("spec_id", 0);
                if (spec_id == 0) { return; }
                int provider_id = element.GetData("provider_id", 0);
                // In shop mode the quantity is the safety-stock field chosen by perdayAlarmStock.
                // A new spec and provider pair subtracts similar_purchase_num, while a repeated
                // pair only adds its stock value. For example, stock 20 with similar 5 gives 15; a
                // second row of the same pair with stock 8 makes it 23.
                if (mode == 4)
                {
                    decimal stock_num = element.Field((perdayAlarmStock == 10 ? "safe_stock" : "safe_stock_upper")).DecimalValue;
                    if (provider_id != 0)
                    {
                        //单品件数是否在List中
                        Boolean existsInList = this.existsInList(specInfo, spec_id, provider_id, stock_num);
                        //如果单品件数不在List中
                        if (!existsInList)
                        {
                            //相似货品未采购数量
                            var similarPurchaseNum = element.GetData("similar_purchase_num", 0m);
                            var num = stock_num - similarPurchaseNum;
                            specInfo.Add(new Dictionary<string, object>() { { "provider_id", provider_id }, { "spec_id", spec_id }, { "num", num }, { "purchase_page", "purchaseDayWarning" } });
                        }
                    }
                }
                else if (mode == 1)
                {
                    // In spec mode the absolute num is used. Rows with the same spec and provider
                    // are merged by existsInList into one entry with a summed quantity.
                    decimal num = element.Field("num").DecimalValue;
                    num = Math.Abs(num);
                    if (provider_id != 0)
                    {
                        //单品件数是否在List中
                        Boolean existsInList = this.existsInList(specInfo, spec_id, provider_id, num);
                        //如果单品件数不在List中
                        if (!existsInList)
                        {
                            specInfo.Add(new Dictionary<string, object>() { { "provider_id", provider_id }, { "spec_id", spec_id }, { "num", num }, { "purchase_page", "purchaseDayWarning" } });
                        }
                    }
                }
                else
                {
                    // In warehouse mode each row goes into the list for its own warehouse, so the
                    // same spec and provider in two warehouses gives two separate entries.
                    int warehouseId = element.GetData("warehouse_id", 0);
                    decimal num = element.Field("num").DecimalValue;
                    num = Math.Abs(num);
                    if (provider_id != 0)
                    {
                        List<Dictionary<string, object>> warehouseSpecs = warehouseSpecInfo.GetValue(warehouseId, null);
                        //单品件数是否在该仓库的List中
                        Boolean existsInList = this.existsInList(warehouseSpecs, spec_id, provider_id, num);
                        //如果单品件数不在List中
                        if (!existsInList)
                        {
                            warehouseSpecs.Add(new Dictionary<string, object>() { { "provider_id", provider_id }, { "spec_id", spec_id }, { "num", num }, { "purchase_page", "purchaseDayWarning" } });
                        }
                    }
                }

            }, String.Format("#purchase_auto_spec_list{0} > tr:checked", mode));
            // Mode 5 goes on if any warehouse list has at least one entry. The other modes need a
            // non-empty specInfo; rows without a provider are never added.
            if (mode == 5)
            {
                bool hasSpec = false;
                foreach (List<Dictionary<string, object>> warehouseSpecs in warehouseSpecInfo.Values)
                {
                    if (warehouseSpecs.Count != 0)
                    {
                        hasSpec = true;
                    }
                }
                if (!hasSpec)
                {
                    Alert("请选择有供应商信息的单品进行采购单生成");
                    return;
                }
            }
            else if (specInfo.Count == 0)
            {
                Alert("请选择有供应商信息的单品进行采购单生成");
                return;
            }
            if (mode == 5)
            {
                // insertPurchase is called once per warehouse key, including warehouses whose list
                // stayed empty. Each returned row gets the warehouse name under "warehouse" so
                // that the combined result can show the target warehouse.
                List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();
                foreach (int warehouseId in warehouseSpecInfo.Keys)
                {
                    object warehouseName = DB.Call("setting.Warehouse.getWarehouseNameById", new object[] { warehouseId });
                    IList result = (IList)DB.Call("purchase.PurchaseAlarm.insertPurchase", new object[] { warehouseId, warehouseSpecInfo.GetValue(warehouseId, null) });
                    foreach (IDictionary<string, object> row in result)
                    {
                        row.Add("warehouse", warehouseName);
                        rows.Add(row);
                    }
                }
                // Results are shown in a non-modal window kept in showlist. The mode 5 layout adds
                // the warehouse column that the other modes leave out.
                if (rows.Count > 0)
                {
                    showlist = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "批量生成采购单明细——结果展示",
                        Head = new TupleList
                        {
                            {"purchase_no", "采购单编号"},
                            {"provider_name", "供应商名称"},
                            {"provider_no", "供应商编号"},
                            {"warehouse", "预计入库仓库"},
                            {"goods_type_count", "货品种类"},
                            {"goods_count", "货品总数"},
                            {"goods_fee", "货品总额"}
                        },
                        Rows = rows
                    });
                }
            }
            else
            {
                // Modes 1 and 4 create all orders in one call against warehouse_id, which is the
                // single selected warehouse or the #warehouse_id2 value.
                IList createdOrders = DB.Call("purchase.PurchaseAlarm.insertPurchase", new object[] { warehouse_id, specInfo }) as IList;
                if (createdOrders.Count > 0)
                {
                    showlist = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "批量生成采购单明细——结果展示",
                        Head = new TupleList
                        {
                            {"purchase_no", "采购单编号"},
                            {"provider_name", "供应商名称"},
                            {"provider_no", "供应商编号"},
                            {"goods_type_count", "货品种类"},
                            {"goods_count", "货品总数"},
                            {"goods_fee", "货品总额"}
                        },
                        Rows = createdOrders
                    });
                }
            }
        }

        //判定该单品件数是否在List中
        private Boolean existsInList(List<Dictionary<string, Object>> specInfo, int specID, int providerId, decimal num)
        {
            // Looks for an entry with the same provider_id and spec_id. On a match, num is added
            // to that entry's quantity and the method returns true. Callers add a new entry only
            // when it returns false, so at most one entry per pair exists, and repeated rows
            // accumulate into it.
            var exists = false;
            specInfo.ForEach(info =>
            {
                if (providerId == info.GetValue("provider_id", 0).ToInteger() && specID == info.GetValue("spec_id", 0).ToInteger())
                {
                   
                        info["num"] = info.GetValue("num", 0).ToDecimal() + num;
                        exists = true;
                   
                }
                if (exists) { return; }
            });
            return exists;
        }

        /// <summary>
        /// 单品汇总查询下批量生成采购申请单
        /// </summary>
        [Htmlayout.Click("#btn_batch_create_purchase_apply")]
        private void OnClickBatchCreatePurchaseApply()
        {
            // Same grouping and checks as OnBtnBulkPurchase, but it creates purchase applies.
            // After this guard, the final else branch below covers mode 5 only.
            if (mode != 1 && mode != 4 && mode != 5)
            {
                Alert("请在单品汇总、店铺+单品、仓库+单品汇总查询下使用！");
                return;
            }
            var warehouse_id = Q("#warehouse_id2").IntegerValue;
            var warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
            // Mode 1 needs exactly one warehouse and a fresh search, mode 4 needs a fresh search
            // after a shop change, and mode 5 needs at least one warehouse and a fresh search.
            if (mode == 1)
            {
                if (warehouse_ids == null || warehouse_ids.Length > 1)
                {
                    Alert("请选择一个仓库并重新计算");
                    return;
                }
                if (warehouseChanged)
                {
                    Alert("请重新计算");
                    return;
                }
                warehouse_id = warehouse_ids[0];
            }
            else if (mode == 4)
            {
                if (shopChanged)
                {
                    Alert("请重新计算");
                    return;
                }
            }
            else
            {
                if (warehouse_ids == null || warehouse_ids.Length == 0)
                {
                    Alert("请选择仓库并重新计算");
                    return;
                }
                if (warehouseChanged)
                {
                    Alert("请重新计算");
                    return;
                }
            }
            if (selector.SelectedRow() == null)
            {
                Alert("请选择要采购的货品");
                return;
            }
            //批量生成采购申请单不区分是哪个供应商的货品，只要有供应商即可，不需要传供应商ID
            if (!Confirm("是否根据选中的货品批量生成采购申请单？")) { return; }
            List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
            Dictionary<int, List<Dictionary<string, object>>> warehouseSpecInfo = new Dictionary<int, List<Dictionary<string, object>>>();
            //按仓库进行分组
            ForEach(element =>
            {
                // Creates one empty list per distinct warehouse before the quantity pass, for the
                // same reason as in the bulk purchase action.
                int warehouseId = element.GetData("warehouse_id", 0);
                if (warehouseId != 0 && !warehouseSpecInfo.ContainsKey(warehouseId))
                {
                    warehouseSpecInfo.Add(warehouseId, new List<Dictionary<string, object>>());
                }
            }, String.Format("#purchase_auto_spec_list{0} > tr:checked", mode));
            ForEach(element =>
            {
                int spec_id = element.GetData("spec_id", 0);
                if (spec_id == 0) { return; }
                int provider_id = element.GetData("provider_id", 0);
                if (mode == 4)
                {
                    // Shop-mode quantity: the safety-stock field, minus similar_purchase_num only
                    // when the spec and provider pair is first added.
                    decimal stock_num = element.Field((perdayAlarmStock == 10 ? "safe_stock" : "safe_stock_upper")).DecimalValue;
                    if (provider_id != 0)
                    {
                        //单品件数是否在List中
                        Boolean existsInList = this.existsInList(specInfo, spec_id, provider_id, stock_num);
                        //如果单品件数不在List中
                        if (!existsInList)
                        {
                            //相似货品未采购数量
                            var similarPurchaseNum = element.GetData("similar_purchase_num", 0m);
                            //相似货品采购时计算的库存下限需要减去相似货品的采购数量
                            var num = stock_num - similarPurchaseNum;
                            specInfo.Add(new Dictionary<string, object>() { { "provider_id", provider_id }, { "spec_id", spec_id }, { "num", num }, { "purchase_page", "purchaseDayWarning" } });
                        }
                    }
                }
                else if (mode == 1)
                {
                    decimal num = element.Field("num").DecimalValue;
                    num = Math.Abs(num);
                    if (provider_id != 0)
                    {
                        //单品件数是否在List中
                        Boolean existsInList = this.existsInList(specInfo, spec_id, provider_id, num);
                        //如果单品件数不在List中
                        if (!existsInList)
                        {
                            specInfo.Add(new Dictionary<string, object>() { { "provider_id", provider_id }, { "spec_id", spec_id }, { "num", num }, { "purchase_page", "purchaseDayWarning" } });
                        }
                    }
                }
                else
                {
                    int warehouseId = element.GetData("warehouse_id", 0);
                    decimal num = element.Field("num").DecimalValue;
                    num = Math.Abs(num);
                    if (provider_id != 0)
                    {
                        List<Dictionary<string, object>> warehouseSpecs = warehouseSpecInfo.GetValue(warehouseId, null);
                        //单品件数是否在该仓库的List中
                        Boolean existsInList = this.existsInList(warehouseSpecs, spec_id, provider_id, num);
                        //如果单品件数不在List中
                        if (!existsInList)
                        {
                            warehouseSpecs.Add(new Dictionary<string, object>() { { "provider_id", provider_id }, { "spec_id", spec_id }, { "num", num }, { "purchase_page", "purchaseDayWarning" } });
                        }
                    }
                }
            }, String.Format("#purchase_auto_spec_list{0} > tr:checked", mode));
            // The empty-selection check mirrors the bulk purchase action: any non-empty warehouse
            // list is enough for mode 5.
            if (mode == 5)
            {
                bool hasSpec = false;
                foreach (List<Dictionary<string, object>> warehouseSpecs in warehouseSpecInfo.Values)
                {
                    if (warehouseSpecs.Count != 0)
                    {
                        hasSpec = true;
                    }
                }
                if (!hasSpec)
                {
                    Alert("请选择有供应商信息的单品进行采购申请单生成");
                    return;
                }
            }
            else if (specInfo.Count == 0)
            {
                Alert("请选择有供应商信息的单品进行采购申请单生成");
                return;
            }
            if (mode == 5)
            {
                List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();
                foreach (int warehouseId in warehouseSpecInfo.Keys)
                {
                    object warehouseName = DB.Call("setting.Warehouse.getWarehouseNameById", new object[] { warehouseId });
                    // One batchCreatePurchaseApply call per warehouse; each returned row is tagged
                    // with the warehouse name before all rows are shown together.
                    IList result = (IList)DB.Call("purchase.PurchaseAlarm.batchCreatePurchaseApply", new object[] { warehouseId, warehouseSpecInfo.GetValue(warehouseId, null) });
                    foreach (IDictionary<string, object> row in result)
                    {
                        row.Add("warehouse", warehouseName);
                        rows.Add(row);
                    }
                }
                if (rows.Count > 0)
                {
                    showlist = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "批量生成采购申请单明细——结果展示",
                        Head = new TupleList
                        {
                            {"purchase_apply_no", "采购申请单编号"},
                            {"provider_name", "供应商名称"},
                            {"provider_no", "供应商编号"},
                            {"warehouse", "预计入库仓库"},
                            {"goods_type_count", "货品种类"},
                            {"goods_count", "货品总数"}
                        },
                        Rows = rows
                    });
                }
            }
            else
            {
                // Single call for modes 1 and 4. The result columns show apply numbers and have no
                // amount column.
                IList createdApplies = DB.Call("purchase.PurchaseAlarm.batchCreatePurchaseApply", new object[] { warehouse_id, specInfo }) as IList;
                if (createdApplies.Count > 0)
                {
                    showlist = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "批量生成采购申请单明细——结果展示",
                        Head = new TupleList
                        {
                            {"purchase_apply_no", "采购申请单编号"},
                            {"provider_name", "供应商名称"},
                            {"provider_no", "供应商编号"},
                            {"goods_type_count", "货品种类"},
                            {"goods_count", "货品总数"}
                        },
                        Rows = createdApplies
                    });
                }
            }
        }

        /// <summary>
        /// 单品汇总查询下批量生成生产单
        /// </summary>
        [Htmlayout.Click("#btn_batch_produce")]
        private void OnClickBatchProduce()
        {
            // Production orders are created only from the spec summary table.
            if (mode != 1)
            {
                Alert("请在单品汇总查询下使用！");
                return;
            }
            var warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
            if (mode == 1)
            {

                // Exactly one warehouse is required and the list must be fresh; the first, and
                // only, warehouse ID is then used for every production order.
                if (warehouse_ids == null || warehouse_ids.Length > 1)
                {
                    Alert("请选择一个仓库并重新计算");
                    return;
                }
                if (warehouseChanged)
                {
                    Alert("请重新计算");
                    return;
                }
            }
            int warehouse_id = warehouse_ids[0];
            // Header rows are excluded explicitly, so a checked header does not become a
            // production line.
            List<Element> checkedRows = this.selector.A("tr:checked:not(.header)");
            int count = checkedRows.Count;
            if (count <= 0)
            {
                Alert("请选择货品！");
                return;
            }
            //选中的列表
            List<Dictionary<string, object>> productDetailList = new List<Dictionary<string, object>>();

            foreach (Element element in checkedRows)
            {

                // The spec ID here comes from RecId on the row, not from its spec_id data as in
                // the purchase actions, and rows are not merged per spec.
                int spec_id = element.RecId();
                decimal num = element.Field("num").DecimalValue;
                num = Math.Abs(num);
                productDetailList.Add(new Dictionary<string, object>() { 
                    { "spec_id", spec_id},  
                    { "num", num }
                });
            }
            //生产员
            int producer_id = LDB.Cfg.Get("process_producer_id", 0);
            //生成生产单
            int successCnt = (int)DB.Call("process.Process.createForAlert", productDetailList, warehouse_id, producer_id);
            // createForAlert is given the spec and quantity list, the warehouse and the producer
            // setting (default 0), and its integer result is shown as the number of production
            // orders created.
            Alert("生产单成功创建" + successCnt + "个");


        }

        /// <summary>
        /// 单品汇总查询下批量合并成套件生产单
        /// </summary>
        [Htmlayout.Click("#btn_merge_produce")]
        private void OnClickMergeProduce()
        {
            // Only the spec table is allowed, and only a stale warehouse flag is checked; unlike
            // the batch produce action, no warehouse selection is required.
            if (mode != 1)
            {
                Alert("请在单品汇总查询下使用！");
                return;
            }
            if (mode == 1)
            {
                if (warehouseChanged)
                {
                    Alert("请重新计算");
                    return;
                }
            }
            List<Element> checkedRows = this.selector.A("tr:checked:not(.header)");
            int count = checkedRows.Count;
            if (count <= 0)
            {
                Alert("请选择货品！");
                return;
            }
            //选中的列表
            List<Dictionary<string, object>> productDetailList = new List<Dictionary<string, object>>();

            foreach (Element element in checkedRows)
            {

                int spec_id = element.RecId();
                decimal num = element.Field("num").DecimalValue;
                num = Math.Abs(num);
                productDetailList.Add(new Dictionary<string, object>() { 
                    { "spec_id", spec_id},  
                    { "num", num }
                });
            }
            // The checked specs and absolute quantities go to getBomInfo, and its result is passed
            // unchanged under the "bom" key to the process entry window.
            object bomInfo = DB.Call("process.Process.getBomInfo", new object[] { productDetailList });
            Dictionary<string, object> param = new Dictionary<string, object>() { { "bom", bomInfo } };
           this.DoModal<ProcessNewWindow,  Dictionary<string, object>>(null, param);


        }


        /// <summary>
        ///【按单品汇总】选择供应商,并跳转到该供应商进行采购 
        /// </summary>
        [Htmlayout.Command("#mnu_sel_provider")]
        private void OnCommandSelProvider()
        {
            // Picks providers for a single spec and then re-queries. It works only in the spec
            // summary table.
            if (mode != 1)
            {
                Alert("请在单品汇总查询下选择！");
                return;
            }
            //当前选中的单品件数
            int curSpecId = selector.Q("tr:checked").RecId();
            //如果没有选择，直接提示错误
            if (curSpecId == 0)
            {
                Alert("请选择要调整供应商的货品");
                return;
            }
            // The first checked row's provider is preselected in the provider picker.
            int[] provider_ids = new int[] { selector.Q("tr:checked").GetData("provider_id", 0) };
            //选择供应商
            int sales_days = Q("[qp=sales_days]").IntegerValue;
            // The current sales-day settings are copied into the dialog fields so that the dialog
            // opens with the values used by the last search.
            bool sales_days_add_purchase_cycle_days = Q("[qp=sales_days_add_purchase_cycle_days]").BoolValue;
            bool sales_days_add_safe_days = Q("[qp=sales_days_add_safe_days]").BoolValue;

            // The day-count input takes digits only and may be left empty. The other three inputs
            // are two checkboxes and a provider multi-select loaded for the current spec.
            TextInput sales_day = new TextInput
            {
                Title = "填写要采购销量的天数:",
                NoValue = "0",
                Value = sales_days.ToString(),
                Filter = "0~9",
                AllowEmpty = true
            };

            CheckInput sales_days_add_purchase_cycle = new CheckInput
            {
                Title = "按销售周期计算并加上采购周期",
                Value = sales_days_add_purchase_cycle_days
            };

            CheckInput sales_days_add_safe = new CheckInput
            {
                Title = "按销售周期计算时加上警戒天数",
                Value = sales_days_add_safe_days
            };
            MultipleSelectInput provider = new MultipleSelectInput
            {
                Title = "选择供应商:",
                BindSQL = "purchase.PurchaseAlarm.getPurchaseBySpecID",
                BindArgs = new object[] { curSpecId },
                Value = provider_ids
            };
            // On IDOK the four dialog values are written back into the matching query fields, and
            // the search runs again with them. Cancelling changes nothing.
            if (this.DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { sales_day, sales_days_add_purchase_cycle, sales_days_add_safe, provider }) == IDOK)
            {
                //供应商多选框
                Q("[qp=provider_id]").SetValue(provider.Value);
                //按销售周期计算的天数
                Q("[qp=sales_days]").SetValue(sales_day.Value);
                //按销售周期计算并加上采购周期
                Q("[qp=sales_days_add_purchase_cycle_days]").SetValue(sales_days_add_purchase_cycle.Value);
                //按销售周期计算时加上警戒天数
                Q("[qp=sales_days_add_safe_days]").SetValue(sales_days_add_safe.Value);
                //重新查询
                OnClickSearch();
            }
        }

        //改变查询方式
        private void changeType()
        {
            // The menu button shows the text of the option whose mode attribute matches. If no
            // option matches, mode is reset to 1 and the spec label is shown.
            var dom = Q(String.Format("#opt_query_mode > [mode={0}]", mode));
            if (dom != null)
            {
                Q("#btn_query_type").SetText(dom.GetText());
            }
            else
            {
                mode = 1;
                Q("#btn_query_type").SetText("按单品汇总");
            }
            // Shop mode shows the shop list and removes the three sales-day controls. Every other
            // mode does the opposite, so the controls sent with the query match the mode.
            if (mode == 4)
            {
                Q("#shop_list").RemoveAttr("deleted");
                Q(".search_bar").SetAttr("mode", 4);
                //隐藏按销售周期查询、按采购周期查询并加上周期、加上警戒天数
                Q("#sales_days").SetAttr("deleted", String.Empty);
                Q("#sales_days_cycle_days").SetAttr("deleted", String.Empty);
                Q("#sales_days_safe_days").SetAttr("deleted", String.Empty);
            }
            else
            {
                Q("#shop_list").SetAttr("deleted", String.Empty);
                Q(".search_bar").SetAttr("mode", 0);
                //显示按销售周期查询、按采购周期查询并加上周期、加上警戒天数
                Q("#sales_days").RemoveAttr("deleted");
                Q("#sales_days_cycle_days").RemoveAttr("deleted");
                Q("#sales_days_safe_days").RemoveAttr("deleted");
            }
        }

        //预警方式改变
        [Htmlayout.MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // A missing mode attribute gives 0. The value is saved before changeType, so a mode
            // with no matching option can be stored and is only reset to 1 in memory; the next
            // OnLoad resets it the same way.
            mode = e.AttrInt("mode", 0);
            LDB.Cfg["purchase_alarm_perday_query_type_config"] = mode;
            Q("body").SetAttr("mode", mode);
            changeType();
            getDetailListEmt();
            // Switching mode runs a search right away, so the newly chosen table is filled.
            OnClickSearch();
        }


        /// <summary>
        /// Maps mode to its table: modes 2 to 5 use #purchase_auto_spec_listN, and every other
        /// value uses the spec table. The result is stored in selector, which every row-based
        /// action reads.
        /// </summary>
        private Element getDetailListEmt()
        {
            if (this.mode == 2)
            {
                this.selector = Q("#purchase_auto_spec_list2");
            }
            else if (this.mode == 3)
            {
                this.selector = Q("#purchase_auto_spec_list3");
            }
            else if (this.mode == 4)
            {
                this.selector = Q("#purchase_auto_spec_list4");
            }
            else if (this.mode == 5)
            {
                this.selector = Q("#purchase_auto_spec_list5");
            }
            else
            {
                this.selector = Q("#purchase_auto_spec_list1");
            }
            return this.selector;
        }

        /// <summary>
        /// 双击行进入下一级汇总查询
        /// </summary>
        [DblClickTR("#purchase_auto_spec_list1,#purchase_auto_spec_list2,#purchase_auto_spec_list3")]
        private void OnDBLClickList()
        {
            // Drill-down: a goods row in mode 2 copies its goods_no into the filter and switches
            // to mode 1, and a provider row in mode 3 sets the provider filter and switches to
            // mode 2. Mode 1 returns without searching. The handler is attached to tables 1 to 3
            // only.
            Element selectElement = this.selector.SelectedRow();
            switch (mode)
            {
                case 1: return;
                case 2:
                    Q("[qp=goods_no]").SetText(selectElement.Field("goods_no").StringValue);
                    mode = 1;
                    LDB.Cfg["purchase_alarm_perday_query_type_config"] = mode;
                    Q("body").SetAttr("mode", mode);
                    break;
                case 3:
                    Q("[qp=provider_id]").SetValue(selectElement.GetData("provider_id", 0));
                    mode = 2;
                    LDB.Cfg["purchase_alarm_perday_query_type_config"] = mode;
                    Q("body").SetAttr("mode", mode);
                    break;
            }
            // The search re-runs changeType and getDetailListEmt, so the table and menu label
            // follow the mode changed above.
            this.OnClickSearch();
        }

        //表格按键状态回调
        [KeyDown("#purchase_auto_spec_list1,#purchase_auto_spec_list2,#purchase_auto_spec_list3")]
        private bool OnTradeCheckKey(Element e, KeyArguments evt)
        {
            // Ctrl+Left goes up one level and returns onBack's result. Every other key returns
            // false.
            if (evt.KeyCode == (uint)Keys.Left && (evt.AltState & (uint)KeyboardStates.CONTROL_KEY_PRESSED) != 0)
            {
                return onBack();
            }
            return false;
        }
        //返回上一步
        [Htmlayout.Command("#mnu_back")]
        private void OnCommandBack()
        {
            onBack();
        }

        //返回上一步
        private bool onBack()
        {
            // Goes back up: mode 1 clears goods_no and goes to mode 2, and mode 2 clears goods_no
            // and the provider filter and goes to mode 3. Mode 3 returns false without a search.
            // Modes 4 and 5 keep their mode, search again and return true.
            switch (mode)
            {
                case 1:
                    Q("[qp=goods_no]").SetText(String.Empty);
                    mode = 2;
                    LDB.Cfg["purchase_alarm_perday_query_type_config"] = mode;
                    Q("body").SetAttr("mode", mode);
                    break;
                case 2:
                    Q("[qp=goods_no]").SetText(String.Empty);
                    Q("[qp=provider_id]").SetValue(String.Empty);
                    mode = 3;
                    LDB.Cfg["purchase_alarm_perday_query_type_config"] = mode;
                    Q("body").SetAttr("mode", mode);
                    break;
                case 3:
                    return false;
            }
            this.OnClickSearch();
            return true;
        }
        /// <summary>
        /// 打开采购单预览页面
        /// </summary>
        [Htmlayout.Click("#btn_purchase_list")]
        private void OnBtnPurchaseList()
        {
            // The basket is handed to the purchase-list window. Only when the dialog does not
            // return IDOK is the basket read back from param and the badge count refreshed.
            PurchaseListParams param = new PurchaseListParams
            {
                ProviderGoodsInfo = providerGoodsInfo
            };
            if (this.DoModal<PurchaseListWindow, PurchaseListParams>(null, param) != IDOK)
            {
                if (param.ProviderGoodsInfo.Count == 0)
                {
                    Q("#note_count").SetText(String.Empty);
                }
                else
                {
                    Q("#note_count").SetText(param.ProviderGoodsInfo.Count);
                }
                this.providerGoodsInfo = param.ProviderGoodsInfo;
            }
        }



        /// <summary>
        /// 将单品件数添加到采购单
        /// </summary>
        [Htmlayout.Command("#mnu_add_spec_to_purchase_list")]
        private void OnCommandAddProviderToPurchaseList()
        {
            // Adds checked spec rows to the basket; only the spec summary table carries all the
            // columns read below.
            if (mode != 1)
            {
                Alert("请在单品汇总下使用！");
                return;
            }
            if (selector.SelectedRow() == null)
            {
                this.Alert("请选择单品");
                return;
            }
            ForEach(element =>
            {
                //单品件数ID
                int specId = element.GetData("spec_id", 0);
                if (specId == 0) { return; }
                //供应商ID
                int providerId = element.GetData("provider_id", 0);
                string providerName = element.Field("provider_name").StringValue;
                string providerNo = element.Field("provider_no").StringValue;
                string specNo = element.Field("spec_no").StringValue;
                string goodsName = element.Field("goods_name").StringValue;
                string goodsNo = element.Field("goods_no").StringValue;
                string specName = element.Field("spec_name").StringValue;
                string specCode = element.Field("spec_code").StringValue;
                decimal num = element.Field("num").DecimalValue;
                num = Math.Abs(num);
                decimal num2 = element.Field("num2").DecimalValue;
                num2 = Math.Abs(num2);
                // unit_ratio is read from the row data as text and converted to decimal. num and
                // num2 are stored as absolute values, like the quantities in the order actions.
                decimal unit_ratio = element.GetData("unit_ratio", String.Empty).ToDecimal();
                decimal minPurchaseNum = element.Field("min_purchase_num").DecimalValue;
                // The basket key is spec ID plus "+" plus provider ID; for example, spec 12 with
                // provider 3 gives "12+3". A key that already exists is not overwritten, so
                // re-adding a row keeps the quantities from the first time.
                if (this.providerGoodsInfo == null || this.providerGoodsInfo.GetValue(specId + "+" + providerId) == null)
                {
                    //采购单的相关信息
                    Dictionary<string, object> specInfo = new Dictionary<string, object>();
                    specInfo["specId"] = specId;
                    specInfo["providerId"] = providerId;
                    specInfo["providerName"] = providerName;
                    specInfo["providerNo"] = providerNo;
                    specInfo["specNo"] = specNo;
                    specInfo["goodsName"] = goodsName;
                    specInfo["goodsNo"] = goodsNo;
                    specInfo["specName"] = specName;
                    specInfo["specCode"] = specCode;
                    specInfo["num"] = num;
                    specInfo["num2"] = num2;
                    specInfo["unit_ratio"] = unit_ratio;
                    specInfo["minPurchaseNum"] = minPurchaseNum;
                    this.providerGoodsInfo[specId + "+" + providerId] = specInfo;
                }
            }, String.Format("#purchase_auto_spec_list{0} > tr:checked", mode));
            // The badge shows the number of basket entries and is cleared when the basket is
            // empty.
            if (this.providerGoodsInfo.Count == 0)
            {
                Q("#note_count").SetText(String.Empty);
            }
            else
            {
                Q("#note_count").SetText(this.providerGoodsInfo.Count);
            }
        }

        /// <summary>
        ///按货品弹出选择生成采购计划单
        /// </summary>
        [Htmlayout.Command("#mnu_purchase_by_goods")]
        private void OnBtnPurchaseByGoods()
        {
            // Creates purchase plans goods by goods from the spec or goods summary table.
            if (mode != 1 && mode != 2)
            {
                Alert("请在货品汇总或单品汇总下使用！");
                return;
            }
            List<Element> checkedRows = this.selector.A("tr:checked:not(.header)");
            int count = checkedRows.Count;
            if (count <= 0)
            {
                Alert("请选择货品！");
                return;
            }
            else if (count == 1)
            {
                // A single checked row opens its dialog directly; several rows ask for
                // confirmation first and then open the dialogs one after another.
                this.PurchaseByGoods(checkedRows[0], count);
                return;
            }

            if (!this.Confirm("是否对" + count + "个货品逐行确认"))
            {
                return;
            }

            foreach (Element element in checkedRows)
            {
                // The loop stops as soon as PurchaseByGoods returns true, which happens only when
                // the dialog does not return IDOK and sets IsEnd.
                bool ret = this.PurchaseByGoods(element, count);
                if (ret)
                {
                    break;
                }
            }
        }

        //按货品弹出选择生成采购计划单
        private Boolean PurchaseByGoods(Element element, int count)
        {
            // A row without a provider raises an alert and returns false, so the caller moves on
            // to the next row.
            int provider_id = element.GetData("provider_id", 0);
            if (provider_id == 0)
            {
                Alert("请选择有供应商信息的货品或单品");
                return false;
            }

            Dictionary<string, object> param = new Dictionary<string, object>();
            // Mode 4 sends the single warehouse_id2 warehouse with sales days 0. The other modes
            // send the warehouse selection both as a comma-joined string and as an array, together
            // with the current sales-day settings.
            if (mode == 4)
            {
                int warehouse_id = Q("[qp=warehouse_id2]").IntegerValue;
                param["warehouse_id"] = warehouse_id;
                param["warehouse_ids"] = new[] { warehouse_id };
                param["sales_days_add_safe_days"] = false;
                param["sales_days"] = 0m;
            }
            else
            {
                var warehouse_id = String.Join(",", (int[])Q("[qp=warehouse_id]").Value);
                param["warehouse_id"] = warehouse_id;
                param["warehouse_ids"] = (int[])Q("[qp=warehouse_id]").Value;
                param["sales_days_add_safe_days"] = Q("[qp=sales_days_add_safe_days]").Value;
                param["sales_days"] = Q("[qp=sales_days]").Value;
            }
            param["provider_id"] = provider_id;
            param["goods_id"] = element.GetData("goods_id", 0);
            param["provider_name"] = element.Field("provider_name").StringValue;
            param["provider_no"] = element.Field("provider_no").StringValue;
            PurchaseListParams listParams = new PurchaseListParams
            {
                ProviderGoodsInfo = providerGoodsInfo,
                ParamsMap = param,
                Count = count,
                IsEnd = false

            };
            // On IDOK the basket and badge are updated, and IsEnd is forced to false so that the
            // caller continues with the next row. Otherwise, the IsEnd value left by the dialog
            // decides whether the loop stops.
            if (this.DoModal<PurchaseByGoodsWindow, PurchaseListParams>(null, listParams) == IDOK)//返回1，说明采购成功
            {
                if (listParams.ProviderGoodsInfo.Count == 0)
                {
                    Q("#note_count").SetText(String.Empty);
                }
                else
                {
                    Q("#note_count").SetText(listParams.ProviderGoodsInfo.Count);
                }
                this.providerGoodsInfo = listParams.ProviderGoodsInfo;
                listParams.IsEnd = false;
            }
            return listParams.IsEnd;
        }

        //成品及原料采购
        //单品汇总查询下按单个管理采购
        [Htmlayout.Click("#btn_purchase_material")]
        [Htmlayout.MouseClick("#opt_select_purchase_material")]
        private void OnClickPurchaseMaterial()
        {
            // Purchases a finished product together with its raw materials for the checked spec
            // rows. It works only in the spec summary table.
            if (mode != 1)
            {
                Alert("请在单品汇总下使用！");
                return;
            }
            if (selector.SelectedRow() == null)
            {
                Alert("请选择要采购的货品");
                return;
            }
            // As in OnClickPurchase, the mode 1 branch always runs, so the first selected
            // warehouse replaces the #warehouse_id2 value, and a null selection stops with an
            // alert.
            var warehouse_id = Q("#warehouse_id2").IntegerValue;
            var warehouse_ids = new[] { warehouse_id };
            if (mode == 1)
            {
                //从内容获取
                warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
                if (warehouse_ids != null)
                {
                    warehouse_id = warehouse_ids[0];
                }
                else
                {
                    Alert("请选择仓库");
                    return;
                }
            }
            // Provider from the first checked row, falling back to the first provider in the
            // filter when the row has none.
            int providerID = selector.Q("tr:checked").GetData("provider_id", 0);
            if (providerID <= 0)
            {
                int[] provider_ids = (int[])Q("[qp=provider_id]").Value;
                if (provider_ids != null && provider_ids.Length > 0) { providerID = provider_ids[0]; }
            }
            PurchaseAlarmParams param = new PurchaseAlarmParams()
            {
                providerID = providerID,
                warehouseID = warehouse_id,
                warehouseIDs = String.Join(",", warehouse_ids)
            };
            if (this.DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, param) == IDOK)
            {
                //采购单录入
                Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
                // Absolute quantities are summed per spec over the checked rows before the detail
                // list is built.
                ForEach(element =>
                {
                    int spec_id = element.GetData("spec_id", 0);
                    if (spec_id == 0) { return; }
                    Decimal num = element.Field("num").DecimalValue;
                    num = Math.Abs(num);
                    specInfo[spec_id] = num + specInfo.GetValue(spec_id, 0m);
                }, String.Format("#purchase_auto_spec_list{0} > tr:checked", mode));
                // The header map carries the provider and warehouse chosen in the dialog. Each
                // detail entry repeats that provider with one spec and its summed quantity.
                Dictionary<string, object> product = new Dictionary<string, object>();
                product.Add("provider_id", param.providerID);
                product.Add("warehouse_id", param.warehouseID);

                List<Dictionary<string, object>> productDetailList = new List<Dictionary<string, object>>();
                specInfo.Keys.ForEach(k =>
                {
                    Dictionary<string, object> productDetail = new Dictionary<string, object>();
                    productDetail.Add("spec_id", k);
                    productDetail.Add("provider_id", param.providerID);
                    productDetail.Add("num", specInfo.GetValue(k, 0m));
                    productDetailList.Add(productDetail);
                });
                // createBomOrder returns a map with error_list and success_list. Failures are
                // shown first in a modal list. The successes are then expanded by
                // querySuccessPurchaseBomInfoForView and shown in the non-modal result window.
                IDictionary<string, object> retMap = (IDictionary<string, object>)DB.Call("purchase.PurchaseOrder.createBomOrder", new object[] { product, productDetailList });
                List<Object> error_list = (List<Object>)retMap["error_list"];
                List<Object> success_list = (List<Object>)retMap["success_list"];
                if (error_list.Count != 0)
                {
                    ErrorListParams errorListParams = new ErrorListParams();
                    errorListParams.Title = "失败记录";
                    errorListParams.Head = new TupleList
                        {
                            {"no","商家编码"},
                            {"name","货品编号"},
                            {"error","错误原因"}
                        };
                    errorListParams.Rows = error_list;
                    this.DoModal<ErrorListWindow, ErrorListParams>(null, errorListParams);
                }
                if (success_list.Count != 0)
                {
                    List<Object> showList = (List<Object>)DB.Call("purchase.PurchaseOrder.querySuccessPurchaseBomInfoForView", new object[] { success_list });
                    showlist = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "生成采购单——结果展示",
                        Head = new TupleList
				        {
					        {"purchase_no", "采购单编号"},
					        {"provider_name", "供应商名称"},
				            {"provider_no", "供应商编号"},
                            {"order_type", "采购单类别"},
                            {"purchase_goods_type", "货品类别"},
					        {"goods_type_count", "货品种类"},
					        {"goods_count", "货品总数"},
					        {"goods_fee", "货品总金额"}
				        },
                        Rows = showList
                    });

                }
            }
        }
        /// <summary>
        /// 单品汇总查询下按单个管理采购(针对全选的情况)
        /// </summary>
        [Htmlayout.MouseClick("#opt_all_purchase_material")]
        private void OnClickPurchaseAllMaterial()
        {
            // All-rows variant of OnClickPurchaseMaterial: quantities come from every data row,
            // not just the checked ones.
            if (mode != 1)
            {
                Alert("请在单品汇总下使用！");
                return;
            }
            else if (selector.Q("tr:not(.header)") == null)
            {
                Alert("请查询出要采购的货品列表");
                return;
            }
            var warehouse_id = Q("#warehouse_id2").IntegerValue;

            var warehouse_ids = new[] { warehouse_id };
            if (mode == 1)
            {
                //从内容获取
                warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
                if (warehouse_ids != null)
                {
                    warehouse_id = warehouse_ids[0];
                }
                else
                {
                    Alert("请选择仓库");
                    return;
                }
            }
            int provider_id = 0;
            // The provider is taken from the first checked row if there is one, otherwise from the
            // first data row, with the provider filter as a fallback.
            if (selector.SelectedRow() == null)
            {
                provider_id = selector.Q("tr:not(.header)").GetData("provider_id", 0);
            }
            else
            {
                provider_id = selector.Q("tr:checked").GetData("provider_id", 0);
            }
            if (provider_id <= 0)
            {
                int[] provider_ids = (int[])Q("[qp=provider_id]").Value;
                if (provider_ids != null && provider_ids.Length > 0) { provider_id = provider_ids[0]; }
            }
            PurchaseAlarmParams param = new PurchaseAlarmParams()
            {
                providerID = provider_id,
                warehouseID = warehouse_id,
                warehouseIDs = String.Join(",", warehouse_ids)
            };
            if (this.DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, param) == IDOK)
            {
                //采购单录入
                Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
                // The sum runs over every non-header row of the spec table, merging rows that
                // share a spec.
                ForEach(element =>
                {
                    int spec_id = element.GetData("spec_id", 0);
                    if (spec_id == 0) { return; }
                    Decimal num = element.Field("num").DecimalValue;
                    num = Math.Abs(num);
                    specInfo[spec_id] = num + specInfo.GetValue(spec_id, 0m);
                }, String.Format("#purchase_auto_spec_list{0} > tr:not(.header)", mode));
                Dictionary<string, object> product = new Dictionary<string, object>();
                product.Add("provider_id", param.providerID);
                product.Add("warehouse_id", param.warehouseID);

                List<Dictionary<string, object>> productDetailList = new List<Dictionary<string, object>>();
                specInfo.Keys.ForEach(k =>
                {
                    Dictionary<string, object> productDetail = new Dictionary<string, object>();
                    productDetail.Add("spec_id", k);
                    productDetail.Add("num", specInfo.GetValue(k, 0m));
                    productDetail.Add("provider_id", param.providerID);
                    productDetailList.Add(productDetail);
                });
                // Same result handling as the single-selection version: a modal list of failures,
                // then a non-modal view of the created orders.
                IDictionary<string, object> retMap = (IDictionary<string, object>)DB.Call("purchase.PurchaseOrder.createBomOrder", new object[] { product, productDetailList });
                List<Object> error_list = (List<Object>)retMap["error_list"];
                List<Object> success_list = (List<Object>)retMap["success_list"];
                if (error_list.Count != 0)
                {
                    ErrorListParams errorListParams = new ErrorListParams();
                    errorListParams.Title = "失败记录";
                    errorListParams.Head = new TupleList
                        {
                            {"no","商家编码"},
                            {"name","货品编号"},
                            {"error","错误原因"}
                        };
                    errorListParams.Rows = error_list;
                    this.DoModal<ErrorListWindow, ErrorListParams>(null, errorListParams);
                }
                if (success_list.Count != 0)
                {
                    List<Object> showList = (List<Object>)DB.Call("purchase.PurchaseOrder.querySuccessPurchaseBomInfoForView", new object[] { success_list });
                    showlist = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "生成采购单——结果展示",
                        Head = new TupleList
				        {
					        {"purchase_no", "采购单编号"},
					        {"provider_name", "供应商名称"},
					        {"provider_no", "供应商编号"},
                            {"order_type", "采购单类别"},
                            {"purchase_goods_type", "货品类别"},
					        {"goods_type_count", "货品种类"},
					        {"goods_count", "货品总数"},
					        {"goods_fee", "货品总金额"}
				        },
                        Rows = showList
                    });

                }
            }
        }
        /// <summary>
        /// 根据选中货品批量生成成品及对应原料的采购单
        /// </summary>
        [Htmlayout.Click("#btn_bulk_purchase_material")]
        private void OnClickBatchPurchaseMaterial()
        {
            // Batch finished-product and material orders are allowed from the spec table and the
            // shop+spec table.
            if (mode != 1 && mode != 4)
            {
                Alert("请在单品汇总或店铺+单品汇总查询下使用！");
                return;
            }
            var warehouse_id = Q("#warehouse_id2").IntegerValue;
            // Mode 1 needs one warehouse and a fresh search; mode 4 needs a fresh search and uses
            // the #warehouse_id2 value.
            if (mode == 1)
            {
                var warehouse_ids = (int[])Q("[qp=warehouse_id]").Value;
                if (warehouse_ids == null || warehouse_ids.Length > 1)
                {
                    Alert("请选择一个仓库并重新计算");
                    return;
                }
                if (warehouseChanged)
                {
                    Alert("请重新计算");
                    return;
                }
                warehouse_id = warehouse_ids[0];
            }
            else
            {
                if (shopChanged)
                {
                    Alert("请重新计算");
                    return;
                }
            }
            if (selector.SelectedRow() == null)
            {
                Alert("请选择要采购的货品");
                return;
            }
            if (!Confirm("本操作将根据选中货品批量生成一个或多个成品及对应原料的采购单，是否继续？")) { return; }
            //    批量采购不区分是哪个供应商的货品，只要有供应商即可，不需要传供应商ID
            List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
            // Builds one entry per spec and provider pair, as in the bulk purchase action, but
            // without the purchase_page key. Mode 4 uses the safety-stock field minus
            // similar_purchase_num for first-time pairs.
            ForEach(element =>
            {
                int spec_id = element.GetData("spec_id", 0);
                if (spec_id == 0) { return; }
                int provider_id = element.GetData("provider_id", 0);
                if (mode == 4)
                {
                    decimal stock_num = element.Field((perdayAlarmStock == 10 ? "safe_stock" : "safe_stock_upper")).DecimalValue;
                    if (provider_id != 0)
                    {
                        //单品件数是否在List中
                        Boolean existsInList = this.existsInList(specInfo, spec_id, provider_id, stock_num);
                        //如果单品件数不在List中
                        if (!existsInList)
                        {
                            //相似货品未采购数量
                            var similarPurchaseNum = element.GetData("similar_purchase_num", 0m);
                            var num = stock_num - similarPurchaseNum;
                            specInfo.Add(new Dictionary<string, object>() { { "provider_id", provider_id }, { "spec_id", spec_id }, { "num", num } });
                        }
                    }
                }
                else
                {
                    decimal num = element.Field("num").DecimalValue;
                    num = Math.Abs(num);
                    if (provider_id != 0)
                    {
                        //单品件数是否在List中
                        Boolean existsInList = this.existsInList(specInfo, spec_id, provider_id, num);
                        //如果单品件数不在List中
                        if (!existsInList)
                        {
                            specInfo.Add(new Dictionary<string, object>() { { "provider_id", provider_id }, { "spec_id", spec_id }, { "num", num } });
                        }
                    }
                }
            }, String.Format("#purchase_auto_spec_list{0} > tr:checked", mode));
            if (specInfo.Count == 0)
            {
                Alert("请选择有供应商信息的单品进行采购单生成");
                return;
            }
            Dictionary<string, object> product = new Dictionary<string, object>();
            // Only the warehouse goes in the header map; each detail entry carries its own
            // provider, so one call can create orders for several providers.
            product.Add("warehouse_id", warehouse_id);
            IDictionary<string, object> retMap = (IDictionary<string, object>)DB.Call("purchase.PurchaseOrder.createBomOrder", new object[] { product, specInfo });
            List<Object> error_list = (List<Object>)retMap["error_list"];
            List<Object> success_list = (List<Object>)retMap["success_list"];
            if (error_list.Count != 0)
            {
                ErrorListParams errorListParams = new ErrorListParams();
                errorListParams.Title = "失败记录";
                errorListParams.Head = new TupleList
                        {
                            {"no","商家编码"},
                            {"name","货品编号"},
                            {"error","错误原因"}
                        };
                errorListParams.Rows = error_list;
                this.DoModal<ErrorListWindow, ErrorListParams>(null, errorListParams);
            }
            if (success_list.Count != 0)
            {
                List<Object> showList = (List<Object>)DB.Call("purchase.PurchaseOrder.querySuccessPurchaseBomInfoForView", new object[] { success_list });
                showlist = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "生成采购单——结果展示",
                    Head = new TupleList
				        {
					        {"purchase_no", "采购单编号"},
					        {"provider_name", "供应商名称"},
				            {"provider_no", "供应商编号"},
                            {"order_type", "采购单类别"},
                            {"purchase_goods_type", "货品类别"},
					        {"goods_type_count", "货品种类"},
					        {"goods_count", "货品总数"},
					        {"goods_fee", "货品总金额"}
				        },
                    Rows = showList
                });

            }
        }

        /// <summary>
        /// SKU采购试算
        /// </summary>
        [Htmlayout.Command("#mnu_purchase_try_spreadsheet")]
        private void OnBtnPurchaseTrySpreadsheet()
        {
            // Opens the purchase trial calculation for the checked rows of the spec or
            // warehouse+spec table.
            if (mode != 1 && mode != 5)
            {
                Alert("请在单品汇总或单品+仓库汇总下使用！");
                return;
            }

            //选中的列表
            List<Element> checkedRows = this.selector.A("tr:checked:not(.header)");
            int count = checkedRows.Count;
            if (count <= 0)
            {
                Alert("请选择货品！");
                return;
            }
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (var element in checkedRows)
            {
                // Copies the listed display columns from the row. try_num and try_num2 start at 0,
                // and the spec, provider and unit ratio come from the row data.
                var newRow = element.Fields(false, "provider_name", "provider_no", "brand_id", "class_id", "spec_no", "goods_name", "short_name"
					, "goods_no", "spec_name", "spec_code", "barcode", "stock_num", "goods_label_names", "available_num", "sales_days_forecast", "num_7days",
					"num_14days", "num_month", "num_60days", "num_90days", "num_all", "today_num", "num_yesterday", "num_average_sales", "num", "num2", "purchase_num");
                newRow.Add("try_num", 0);
                newRow.Add("try_num2", 0);
                newRow.Add("spec_id", element.GetData("spec_id", 0));
                newRow.Add("provider_id", element.GetData("provider_id", 0));
                newRow.Add("unit_ratio", element.GetData("unit_ratio", String.Empty).ToDecimal());
                // Warehouse name and ID are added only in mode 5, where each row belongs to its
                // own warehouse.
                if(mode == 5)
                {
                    newRow.Add("warehouse_name", element.Field("warehouse_name").GetValue());
                    newRow.Add("warehouse_id", element.GetData("warehouse_id", 0));
                }
                rows.Add(newRow);
            }
            String warehouseIdStr = String.Empty;
            // Only mode 1 passes the #warehouse_id string; in mode 5 the warehouse travels on each
            // row, so warehouseIdStr stays empty.
            if(mode == 1)
            {
                warehouseIdStr = Q("#warehouse_id").StringValue;
            }
            PurchaseTrySpreadsheetParams param = new PurchaseTrySpreadsheetParams();
            param.rows = rows;
            param.warehouseIdStr = warehouseIdStr;
            param.mode = mode;
            this.DoModal<PurchaseTrySpreadsheetWindow, PurchaseTrySpreadsheetParams>(null, param);
        }


        /// <summary>
        /// 点击清空货品单品编码
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [Htmlayout.Event(Code = 1, Cmd = 0x8003, Target = "#spec_txt_new")]
        private void OnMouseClearGoodsInfoNew(Element e, MouseArguments evt)
        {
            // Only a click on the field's icon clears it; clicks on the text are ignored. The ID
            // list and the display text are cleared together.
            if(!evt.IsOnIcon)
            {
                return;
            }
            Q("#contain_spec").SetValue(String.Empty);
            Q("#spec_txt_new").SetValue(String.Empty);
        }

        /// <summary>
        /// 点击选择货品单品编码
        /// </summary>
        [Htmlayout.Click("#btn_contain_spec_new")]
        private void OnClickContainSpecNew()
        {
            // #contain_spec holds the selected spec IDs as a comma-separated list. Empty entries
            // are dropped when split, so "1,,5" gives [1, 5].
            var contain_spec = Q("#contain_spec").Value.ToString();
			List<int> specIdList = new List<int>();
			if(contain_spec != String.Empty){
				contain_spec = contain_spec.ToString();
				var containSpecList = contain_spec?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if(containSpecList != null)
                {
                    foreach(var item in containSpecList)
                    {
                        specIdList.Add(int.Parse(item));
                    }
                }else
                {
                    specIdList = null;
                }
			}
			// The current IDs are passed in as curSpecIds so the picker opens with the previous
			// selection.
			TradeSelectGoodsParams param = new TradeSelectGoodsParams
			{
				curSpecIds = specIdList,
				showOnly = false,
				onlySpec = false,
                isFromAlarmPerdayInto = true
			};
			if (this.DoModal<TradeSelectGoodsNewWindow, TradeSelectGoodsParams>(null, param) == IDOK)
			{
				// After IDOK the new ID list is saved back into #contain_spec, and the count is
				// shown as text. For example, three IDs show "3种", and an empty list shows
				// nothing.
				var result_spec_ids = string.Join(",", param.curSpecIds);
				string showSpecTxt = String.Empty;
				if(param.curSpecIds.Count > 0) {
					showSpecTxt = param.curSpecIds.Count.ToString() + "种";
				}
				Q("#spec_txt_new").SetValue(showSpecTxt);
				Q("#contain_spec").SetValue(result_spec_ids);
			}else
			{
				// On cancel the display text is cleared only when no IDs are stored, so an
				// existing selection keeps its label.
				if(Q("#contain_spec").GetValue().ToString() == String.Empty){
					Q("#spec_txt_new").SetValue(String.Empty);
				}
			}
        }

    }
}
