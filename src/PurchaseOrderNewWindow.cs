/*
 * Drives a purchase-order entry window. It loads settings, opens in one of four modes chosen by
 * args, fills detail rows from pickers, barcodes, imports, smart purchase and purchase
 * applications, and keeps each row's quantity, price and tax fields and the order totals
 * consistent as cells change. Edits follow one chain: a changed cell calls CalcRowTotal with a
 * CalType that names the field the user fixed, then CalcGoodsTotal sums the rows into the header.
 * Rows flagged "changed" are sent on save and rows flagged "deleted" become delete ids.
 * providerID, purchaseID, usePurchaseApplyIds and the modify flags are shared by every handler.
 * purchaseID decides whether OrderSave creates or updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    #region 采购开单-新界面

    /// <summary>
    /// Each detail row carries a rec_id of 0 while it is unsaved, a data-spec_id used to find it
    /// again, and optional "changed" and "deleted" attributes. New rows are cloned from
    /// #purchase_order_detail_new, or from #purchase_order_detail_stockin_num_temp while a checked
    /// order is being modified, so every add path has to choose the same template.
    /// </summary>
    [WindowAttribute(View = "purchase/purchase_order/purchase_order.html", Width = 900, Height = 600, Title = "采购开单", Style = Style.WS_POPUPWINDOW | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
    public class PurchaseOrderNewWindow : BaseWindow<PurchaseOrderParam>
    {
        #region 属性和方法

        /// <summary>
        /// Wave player loaded in LoadAudioFile; barcode scanning plays "s" on success and "f" on
        /// failure, but only while openVoicePrompt is on.
        /// </summary>
        private WaveOut audio;
        private bool openVoicePrompt;   //是否开启语音提示

        /// <summary>
        /// UID of the detail cell edited most recently. OnApply looks the element up again by this
        /// UID and copies its value to other rows, so each edit handler that should feed "apply"
        /// has to set it.
        /// </summary>
        private uint lastChangeUid;
        /// <summary>
        /// Sentinel compared with the version_id returned by the update call; a match means the
        /// update failed and its error_list is shown instead.
        /// </summary>
        private int updateErrVersionId = -1;   //更新错误返回的id
        /// <summary>
        /// Chooses which value disPriceChange and the import pricing recompute when the discounted
        /// price moves. With 1 the discount is derived from price; with 2 the price is derived from
        /// the discount.
        /// </summary>
        private int lockType = 1;        //（1）折扣优先；（2）价格优先

        /// <summary>
        /// The last non-modal error list opened by this window. OnUnload closes it so it does not
        /// outlive the window.
        /// </summary>
        private ErrorListWindow errorWin;   // 错误信息列表

        /// <summary>
        /// 0 means the order is not stored yet, so OrderSave calls create; any other value makes it
        /// call update. reset() and copy mode put it back to 0.
        /// </summary>
        private int purchaseID;     //采购单编号
        /// <summary>
        /// Purchase application ids linked to this order, sent with create and update. As a set,
        /// picking the same application twice stores it once; useApplyJustOne rejects a save when
        /// it holds more than one.
        /// </summary>
        private HashSet<int> usePurchaseApplyIds = new HashSet<int>();  //使用采购申请开采购单ID

        /// <summary>
        /// Mirrors the [qp=provider_id] selector. Most add paths refuse to run while it is 0, and
        /// the save path sends it as provider_id.
        /// </summary>
        private int providerID = 0; //供应商编号
        private bool unitColor;    //按辅助单位颜色标记
        private bool selectAllWarehouse; //默认选择全部仓库
        /// <summary>
        /// Price calculation mode from purchase_order_price_calculate_type. 1 locks tax_price and
        /// tax_amount and tests price for zero; 2 locks dis_price and tests tax_price for zero; the
        /// tax-rate and import calculations also branch on it.
        /// </summary>
        private int calculatePrice; //价格计算方式
        /// <summary>
        /// Set in OnLoad when the comma-separated setting purchase_price_not_allow_zero contains
        /// the item "1"; for example "0,1" turns it on.
        /// </summary>
        private bool notAllowZero;  //不允许单价为零

        /// <summary>
        /// Left at 0. A create result whose purchase_id equals it is treated as a failed create and
        /// its error_list is shown.
        /// </summary>
        private int createErrPurchaseId;    //生成失败的采购单ID
        /// <summary>
        /// Holds the non-positive quantity that last raised the "quantity must be above 0" alert in
        /// the TYPE_AMOUNT branch. A repeat event with the same quantity returns silently and
        /// resets it to -1, so the alert is not shown twice.
        /// </summary>
        private decimal lastAmount = -1;    //最近一次改变后的金额
        /// <summary>
        /// Same role as lastAmount, for the TYPE_TAX_AMOUNT branch.
        /// </summary>
        private decimal lastTaxAmount = -1;    //最近一次改变后的含税金额

        /// <summary>
        /// Set while OnClickSave runs a save, so a second click during the save returns at once; it
        /// is cleared again when the window stays open.
        /// </summary>
        private bool isSave = false;   //保存标志
        /// <summary>
        /// Together with allowSameGoods: only when both are true do adds and imports create a new
        /// row for a spec that is already listed; otherwise the quantity is merged into the
        /// existing row. When false, OnLoad also disables the copy-row menu.
        /// </summary>
        private bool orderStrongControll;     //同一货品的不同批次/有效期控制
        private bool allowSameGoods;          //是否同一张采购单允许同一货品占用多行

        #region 采购收货

        /// <summary>
        /// True when args asks to edit an already checked order. It switches rows to the stock-in
        /// template, locks the expected warehouse, stops deletion of rows that already have
        /// stock-in, and adds quantity checks against stock-in and arrival.
        /// </summary>
        private bool modifyCheckedOrder;        //修改已审核采购单
        /// <summary>
        /// Expected warehouse captured when a checked order is opened. OrderSave and the
        /// material-order path reject any change to it.
        /// </summary>
        private int oldWarehouseId;             //原始入库仓id
        /// <summary>
        /// Receiving warehouse ids captured at load. On save each one must still be found in the
        /// new list string, so warehouses can be added but not removed.
        /// </summary>
        private List<string> oldWarehouseList = new List<string>();
        /// <summary>
        /// True when editing a checked but unsettled order. The header and menus are disabled, rows
        /// get "edit2" instead of "edit", and OnClickDel returns without deleting.
        /// </summary>
        private bool modifyUnsettledOrder;      //修改已审核未结单

        #endregion

        /// <summary>
        /// When true, the single-spec picker is filtered by the current provider and warehouse.
        /// LoadLocalConfiguration loads it and OnClickTarget updates it.
        /// </summary>
        private bool openSpecBindSupplier = true;

        /// <summary>
        /// Loaded in OnLoad. When false, the actual stock-in and return stock-out columns are
        /// hidden in checked-order editing.
        /// </summary>
        private bool isToOldPurchase;    //采购退货回原采购单
        /// <summary>
        /// When true, OrderSave refuses to send more than one linked purchase application.
        /// </summary>
        private bool useApplyJustOne;    //应用采购申请生成采购单只能关联一张申请单

        #region 修改采购单

        //标志定制字段
        private Dictionary<string, string> specCustHeaders;

        #endregion

        #region 入库检测

        /// <summary>
        /// When on, a submit first asks checkStockForBuildOrder about stock and may stop to show
        /// the result.
        /// </summary>
        private bool isCheckStock = false;
        /// <summary>
        /// Set by the "continue" button of the stock-check dialog so the resubmit skips the check
        /// once. OrderSave clears it after a successful save.
        /// </summary>
        private bool continueAfterCheckStock = false;

        #endregion

        public PurchaseOrderNewWindow()
        {

        }

        #endregion

        #region 加载控件

        /// <summary>
        /// Reads local and shared settings, shapes the columns and menus, then fills the window by
        /// mode. No args means a blank new order. A nonzero args.purchaseID opens a stored order
        /// for edit, copy or view. args.isFromReturn prefills rows from a return. Any other args
        /// carries smart-purchase spec quantities. Row styling and price locks are reapplied in
        /// each branch, because the rows are created there.
        /// </summary>
        protected override void OnLoad()
        {
            LoadLocalConfiguration();
            LoadAudioFile();

            Q("#created_time").SetState(ElementState.STATE_DISABLED);

            // One batch read of every shared setting this method needs. Each value is read below
            // with its own default, so a missing key falls back to false, 1 or empty.
            var data = DB.Cfg.GetBatch(new string[] { "purchase_order_unit_color",
                "purchase_order_create_select_all_warehouse", "purchase_order_price_calculate_type", "purchase_order_price_lock_type", "purchase_price_not_allow_zero",
            "purchase_order_new_execute_price_opt", "purchase_order_new_strong_controll", "stockin_same_goods", "purchase_order_must_apply", "purchase_return_stockin_to_old_purchase","purchase_order_just_one_use_apply_order",
            "purchase_order_check_stock_start"
            });
            unitColor = data.GetValue("purchase_order_unit_color", false).ToBool();
            selectAllWarehouse = data.GetValue("purchase_order_create_select_all_warehouse", false).ToBool();
            calculatePrice = data.GetValue("purchase_order_price_calculate_type", 1).ToInteger();
            lockType = data.GetValue("purchase_order_price_lock_type", 1).ToInteger();
            // Splitting an empty setting gives one empty item, which never matches "1", so
            // notAllowZero stays false.
            String[] arr = data.GetValue("purchase_price_not_allow_zero", string.Empty).ToString().Split(',');
            orderStrongControll = data.GetValue("purchase_order_new_strong_controll", false).ToBool();
            allowSameGoods = data.GetValue("stockin_same_goods", false).ToBool();
            foreach (String str in arr)
            {
                if (str.Equals("1"))
                {
                    notAllowZero = true;
                }
            }
            if (!orderStrongControll)
            {
                Q("#menu_copy_goods").SetState(ElementState.STATE_DISABLED);
            }

            #region 自定义列

            // 商品档案扩客定制字段
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "gs_prop", ".specprop");
            // 采购开单货品扩客定制字段
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_GOODS_PROP, "prop", ".purchaseprop");

            // 销售开单总数和可发总数定制字段
            this.specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, ".spec_prop");
            // The sell-count headers are added to specCustHeaders, so later queryOrderAllDetail
            // bindings also fill those custom count columns.
            this.specCustHeaders.Append(ControlUtils.LoadCustomCountName(this, ".sell_count", false, true));
            this.specCustHeaders.Append(ControlUtils.LoadCustomCountName(this, ".all_sell_count", false, false));

            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_ORDER, string.Empty, "#prop");

            // 查询定制价
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, "#opt_custom_price", string.Empty);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, "#opt_tax_custom_price", string.Empty);

            #endregion

            isToOldPurchase = data.GetValue("purchase_return_stockin_to_old_purchase", false).ToBool();
            useApplyJustOne = data.GetValue("purchase_order_just_one_use_apply_order", false).ToBool();
            isCheckStock = data.GetValue("purchase_order_check_stock_start", false).ToBool();

            #region 菜单选项显示

            // Ids of the price-execute options to keep visible. Every comma item must parse as an
            // integer, because int.Parse throws on any other text. An empty setting gives an empty
            // list, which hides every non-provider option.
            List<int> executePrice = null;

            string executePriceStr = data.GetValue("purchase_order_new_execute_price_opt", string.Empty).ToString();
            if (executePriceStr != String.Empty)
            {
                string[] stringArr = executePriceStr.Split(',');
                executePrice = new List<int>(Array.ConvertAll(stringArr, new Converter<string, int>(int.Parse)));
            }
            else
            {
                executePrice = new List<int>();
            }

            // Hides each #price_execute option whose value is not in the list; options with class
            // provider stay. With the setting "1,3", options with value 1 and 3 stay visible.
            ForEach(delegate(Element e)
            {
                if (!executePrice.Contains(e.AttrInt("value", 0)))
                {
                    e.SetStyleAttr("display", "none");
                }
            }, "#price_execute > option:not(.provider)");

            // Same filter for the tax-inclusive price menu, so both menus offer the same choices.
            ForEach(delegate(Element e)
            {
                if (!executePrice.Contains(e.AttrInt("value", 0)))
                {
                    e.SetStyleAttr("display", "none");
                }
            }, "#price_execute_tax > option:not(.provider)");

            #endregion
            #region 编辑状态控制

            // Blank new order: default creator, status 20, and the warehouse remembered by the
            // last OnSelectWarehouseChange under purchase_order_warehouse_id.
            if (this.args == null)
            {
                PurchaseOrderMustApply(data.GetValue("purchase_order_must_apply", false).ToBool());
                Q("#purchase_order_detail").Xcall("attach2", "purchase.PurchaseOrder.queryOrderAllDetail", this.specCustHeaders);
                Q("#sel_creator").SetValue(Session.UID());
                Q("#purchase_order").SetAttr("data-status", 20);
                Q("#sel_ware").SetValue(LDB.Cfg.Get("purchase_order_warehouse_id", 0));
                SetWarehouseAddr(Q("#sel_ware").IntegerValue);
                if (selectAllWarehouse)
                {
                    Q("#sel_warehouse_list").Xcall("selectAll", true);
                }
                else
                {
                    Q("#sel_warehouse_list").SetValue(LDB.Cfg.Get("purchase_order_warehouse_id", 0));
                }
                // Runs without changeWarehouse, so #sel_ware options are matched to the checked
                // list without reloading stock numbers for an empty table.
                OnSelectWarehouseListChange(Q("#sel_warehouse_list"));
            }
            else if (args.purchaseID != 0)
            {
                PurchaseOrderMustApply(data.GetValue("purchase_order_must_apply", false).ToBool());
                Q("body").SetAttr("show_mode", "update_view");
                purchaseID = args.purchaseID;
                Element new_order_ele = Q("#purchase_order");
                
                // Editing hides the set-time, reset and material-order buttons.
                if (args.isEdit)
                {
                    Q("#btn_set_time").SetStyleAttr("display", "none");
                    Q("#btn_reset").SetStyleAttr("display", "none");
                    Q("#btn_create_material_purchase_order").SetStyleAttr("display", "none");
                }
                //获取主信息
                new_order_ele.Bind("purchase.PurchaseOrder.queryOneOrderInfoAdapter", this.purchaseID);
                new_order_ele.Q("[qp=provider_id]").SetValue(new_order_ele.GetData("provider_id", 0));

                // A copy gets the current time as its created value, since it is saved later as a
                // new order.
                if (args.isCopy)
                {
                    this.Q("#purchase_order").Field("created").SetValue(Session.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                this.providerID = new_order_ele.GetData<int>("provider_id", 0);

                //获取详情
                var orderStatus = Q("#purchase_order").GetData<int>("status", 0);
                // The editable path is taken for status 20, copies and both modify modes. Any
                // other status falls through to the read-only view table.
                if (orderStatus == 20 || args.isCopy || args.modifyCheckedOrder || args.modifyUnsettledOrder)
                {
                    //判断是否是修改订单
                    if (args.modifyCheckedOrder)
                    {
                        // For a checked order the detail table is rebuilt on the stock-in row
                        // template, and the original expected and receiving warehouses are kept
                        // for the save checks.
                        modifyCheckedOrder = args.modifyCheckedOrder;
                        Q("#btn_submit").SetStyleAttr("display", "none");
                        Q("#sel_ware").SetState(ElementState.STATE_DISABLED);
                        oldWarehouseId = Q("#sel_ware").IntegerValue;
                        oldWarehouseList = new List<string>(Q("#sel_warehouse_list").StringValue.Split(','));
                        Element detailEle = Q("#purchase_order_detail");
                        Element rowTemplateEle = Q("#purchase_order_detail_stockin_num_model > tr ");
                        detailEle.SetAttr("row_template", "#purchase_order_detail_stockin_num_temp > tr");
                        detailEle.RemoveAttr("relative_row_template");
                        detailEle.Clear();
                        detailEle.Append(rowTemplateEle);
                        detailEle.DbBind2("purchase.PurchaseOrder.queryOrderAllDetail", this.specCustHeaders, this.purchaseID);

                        if (args.checkedOrderNotRefApplyOrder)
                        {
                            Q("[menu='btn_use_purchase_apply']").SetState(ElementState.STATE_DISABLED);
                        }

                        //控制隐藏采退回原采购退货控制
                        if (!isToOldPurchase)
                        {
                            // Without returns going back to the original order, the actual
                            // stock-in and return columns stay hidden.
                            Q("[hf='actual_stockin_num']").SetStyleAttr("display", "none");
                            Q("[hf='return_stockout_num']").SetStyleAttr("display", "none");
                        }
                    }
                    else if (orderStatus == 20)
                    {
                        Q("#purchase_order_detail").DbBind2("purchase.PurchaseOrder.queryOrderAllDetail", this.specCustHeaders, this.purchaseID);
                    }
                    else if(args.modifyUnsettledOrder) //修改已审核未结单
                    {
                        modifyUnsettledOrder = args.modifyUnsettledOrder;
                        Element detailEle = Q("#purchase_order_detail");

                        // The unsettled mode disables the header and every menu-bar item except
                        // #btn_setting before the rows are bound.
                        Q("#purchase_order").SetState(ElementState.STATE_DISABLED);
                        Q("#btn_submit").SetStyleAttr("display", "none");
                        ForEach(delegate(Element e)
                        {
                            e.SetState(ElementState.STATE_DISABLED);
                        }, "#menu_bar > div:not(#btn_setting)");
                        
                        //获取已审核未结单明细
                        detailEle.DbBind2("purchase.PurchaseOrder.queryOrderAllDetail", this.specCustHeaders, this.purchaseID);
                    }
                    else
                    {
                        Q("#purchase_order_detail").DbBind2("purchase.PurchaseOrder.queryOrderAllDetail", this.specCustHeaders, this.purchaseID);
                    }

                    //新修改复制功能锁定关系
                    if (orderStatus == 30 || orderStatus == 35 || (orderStatus != 20 && !args.modifyCheckedOrder))
                    {
                        Q("#menu_copy_goods").SetState(ElementState.STATE_DISABLED);
                    }

                    if (args.isCopy)
                    {
                        // For a copy, each row whose spec is no longer found by specIsExist is
                        // destroyed. The survivors are marked changed so the new order sends every
                        // row.
                        A("#purchase_order_detail > tr:not(.header)").ForEach((tr) =>
                        {
                            bool isExist = DB.Call("purchase.PurchaseOrder.specIsExist", tr.GetData<int>("spec_id", 0)).ToBool();
                            if (!isExist)
                            {
                                tr.Destroy(true, true);
                            }
                        });

                        A("#purchase_order_detail > tr:not(.header)").ForEach(e => e.SetAttr("changed", ""));
                    }

                    Element order_detail = Q("#purchase_order_detail");
                    // Unsettled mode marks rows "edit2" and disables their widgets, edits and
                    // expiry pickers. The value-changed and discount handlers also accept
                    // tr[edit2], so some cells can still be recalculated.
                    if (modifyUnsettledOrder)
                    {
                        //修改已审核未结单
                        order_detail.ForEach(e => e.SetAttr("edit2", "", false), ":root > tr:not([deleted]):not(.header)");
                        order_detail.ForEach(e => e.SetState(ElementState.STATE_DISABLED, 0, false), ":root > tr > td > widget, :root > tr > td > edit, #sel_expire_date");
                    }
                    else
                    {
                        // 允许编辑
                        order_detail.ForEach(e => e.SetAttr("edit", "", false), ":root > tr:not([deleted]):not(.header) ");
                        //应用采购申请单界面动态设置这里的控件状态，所以传false(不刷新界面)
                        order_detail.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED, false), ":root > tr > td > widget");
                    }
                    // The SetAttr and SetState calls above pass false to skip redraws, so one
                    // Update repaints the table.
                    order_detail.Update();

                    OnSelectWarehouseListChange(Q("#sel_warehouse_list"));
                    
                    //列表样式设置
                    foreach (Element tr in order_detail.Rows())
                    {
                        string baseUnitName = tr.Field("base_unit_name").StringValue;
                        if (baseUnitName == "无")
                        {
                            tr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                            tr.Field("unit_ratio").SetValue("1.00");
                        }

                        LoadPriceConfig(tr);

                        ChangeColorByNum2(tr);
                    }
                    // TYPE_NONE sums the loaded values without recalculating any row.
                    CalcGoodsTotal(CalType.TYPE_NONE);

                    // Existing application links are loaded only when not copying, so a copy
                    // starts unlinked.
                    if (!args.isCopy)
                    {
                        List<object> applyIdList = (List<object>)DB.Call("purchase.PurchaseApply.getApplyIdsByPurchaseId", purchaseID);
                        foreach (object object_id in applyIdList)
                        {
                            usePurchaseApplyIds.Add(object_id.ToInteger());
                        }
                    }
                }
                else
                {
                    // Read-only view: rows go into #purchase_order_detail_view, which has its own
                    // custom columns and is bound with queryOrderDetail.
                    Element detailEle = Q("#purchase_order_detail_view");
                    //加载自定义控件
                    ControlUtils.LoadCustomPropName(detailEle, CustomAttrType.SPEC_PROP, "gs_prop", ".specprop");
                    ControlUtils.LoadCustomPropName(detailEle, CustomAttrType.PURCHASE_GOODS_PROP, "prop", ".purchaseprop");

                    Q("body").SetAttr("show_mode", "checked");

                    Q("#purchase_order_detail_view").DbBind("purchase.PurchaseOrder.queryOrderDetail", this.purchaseID);

                    //已经审核不允许修改
                    ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#purchase_order > div,#menu_copy_goods");

                    // With the price right, TYPE_OTHER makes CalcGoodsTotal sum the view table;
                    // the value -1 also skips row recalculation.
                    if (!ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
                    {
                        CalcGoodsTotal(CalType.TYPE_NUM);
                    }
                    else
                    {
                        CalcGoodsTotal(CalType.TYPE_OTHER);
                    }
                }

                MasterAndSubOrderBtnControll(args.OrderType);

                Q("#goods_count").SetValue(new_order_ele.Attr("data-goods_count"));
            }
            else if(args.isFromReturn)
            {
                Q("#purchase_order").Field("warehouse_id").SetValue(args.warehouseID);
                Q("#purchase_order").Field("warehouse_list").SetValue(args.warehouseID);
                Q("#purchase_order").QP("provider_id").SetValue(args.providerID);
                SetWarehouseAddr(args.warehouseID);
                providerID = args.providerID;
                List<int> specidarr = new List<int>();
                List<decimal> numarr = new List<decimal>();
                // The dictionary is split into two parallel lists in the same key order, since
                // AddSpecsToSpecList pairs them by index.
                foreach (var item in args.specInfo)
                {
                    specidarr.Add(item.Key);
                    numarr.Add(item.Value);
                }
                AddSpecsToSpecList(args.warehouseID, args.providerID, specidarr, numarr, null, false);
                Element detailEle = Q("#purchase_order_detail");
                //列表样式设置
                detailEle.ForEach(e => e.SetAttr("edit", ""), ":root > tr:not([deleted]):not(.header) ");
                detailEle.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), ":root > tr > td > widget");

                OnSelectWarehouseListChange(Q("#sel_warehouse_list"));

                foreach (Element tr in detailEle.Rows())
                {
                    string baseUnitName = tr.Field("base_unit_name").StringValue;
                    if (baseUnitName == "无")
                    {
                        tr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                        tr.Field("unit_ratio").SetValue("1.00");
                    }

                    LoadPriceConfig(tr);

                    ChangeColorByNum2(tr);
                }
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
            else
            {
                //开单自智能采购进入

                int warehouseId = args.warehouseID;
                providerID = args.providerID;
                Dictionary<int, decimal> specNumbers = args.specInfo;
                List<int> specIDs = new List<int>(specNumbers.Keys);

                Element scListEle = Q("#purchase_order_detail");
                // 从服务器加载数据显示
                scListEle.DbBind("purchase.PurchaseOrder.querySpecInfoListAdapter", warehouseId, providerID, specIDs);

                //列表样式设置
                scListEle.ForEach(e => e.SetAttr("edit", ""), ":root > tr:not([deleted]):not(.header)");
                scListEle.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), ":root > tr > td > widget");

                foreach (Element tr in scListEle.Rows())
                {
                    int specID = tr.GetData<int>("spec_id", 0);
                    // Each bound row's spec_id must be a key of specNumbers; a negative suggested
                    // quantity is shown as 0.
                    decimal specNum = specNumbers[specID];
                    if (specNum < 0)
                    {
                        specNum = 0;
                    }
                    tr.Field("num").SetValue(ModelUtils.ToGoodsNum(specNum));
                    tr.SetAttr("rec_id", 0).SetAttr("changed", "");
                    // The auxiliary quantity is num divided by the ratio, so the ratio must be
                    // nonzero. For num 24 and ratio 12 it gives 2.
                    tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").DecimalValue / tr.Field("unit_ratio").DecimalValue));

                    // 重置重量为按照数量计算的总重量
                    decimal gw = tr.GetData("weight", 0.0m);
                    // The bound weight is per unit and is multiplied by the quantity. For 0.5 per
                    // unit and 10 units the row shows 5.
                    tr.Field("weight").SetValue(ModelUtils.ToAmount(gw * specNum));

                    string baseUnitName = tr.Field("base_unit_name").StringValue;
                    if (baseUnitName == "无")
                    {
                        tr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                        tr.Field("unit_ratio").SetValue(ModelUtils.ToGoodsNum(1));
                    }

                    LoadPriceConfig(tr);

                    ChangeColorByNum2(tr);
                }

                // TYPE_NUM recalculates amount and tax amount of every row from the quantities
                // just set.
                CalcGoodsTotal(CalType.TYPE_NUM);
                Q("[qp=provider_id]").SetValue(providerID);
                Q("#sel_ware").SetValue(warehouseId);
                // The warehouse list is filled after the rows, and OnSelectWarehouseListChange
                // runs without changeWarehouse, so stock columns keep the values from the bind.
                if (selectAllWarehouse)
                {
                    Q("#sel_warehouse_list").Xcall("selectAll", true);
                }
                else
                {
                    Q("#sel_warehouse_list").SetValue(warehouseId);
                }
                OnSelectWarehouseListChange(Q("#sel_warehouse_list"));
                SetWarehouseAddr(warehouseId);

                Q("#sel_creator").SetValue(Session.UID());
            }
            // Price cells are locked after all branches have built their rows; false defers the
            // redraw to the Update below.
            PurchasePriceRight(false);

            #endregion

            Update();

            // Any opening with args maximises the window.
            if (this.args != null)
            {
                this.Maximize();
            }
        }
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDCANCEL);
            }
        }

        /// <summary>
        /// Without the purchase-price right every .price element is disabled. isUpdate chooses
        /// whether each change redraws at once.
        /// </summary>
        private void PurchasePriceRight(bool isUpdate = true)
        {
            if (!ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
            {
                ForEach(delegate(Element element)
                {
                    element.SetState(ElementState.STATE_DISABLED, 0, isUpdate);
                }, ".price");
            }
        }
        /// <summary>
        /// 应用采购申请生成采购单部分可以点击按钮处理
        /// </summary>
        private void MasterAndSubOrderBtnControll(int orderType)
        {
            // Only order types 2 and 3 change the buttons. Type 3 hides and disables save, submit
            // and reset; type 2 disables every way to add or import rows.
            if (orderType != 2 && orderType != 3)
            {
                return;
            }

            if (orderType == 3)
            {
                this.ForEach(e => { e.SetState(ElementState.STATE_DISABLED); e.SetStyleAttr("display", "none"); }, "#btn_save,#btn_submit,#btn_reset");
            }
            else
            {
                ////引入类型按钮都设置为不能编辑状态
                ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#btn_add_spec,#btn_add_drp,#btn_add_suite,#btn_add_suite_single,#btn_add_suite_multiple,#btn_auto," 
                                                                    + "#opt_auto_purchase,#opt_alarm_purchase,"
                                                                    + "#btn_use_purchase_apply,#btn_add_purchase_apply_single,#btn_add_purchase_apply_multiple,#btn_add_purchase_apply_detail,"
                                                                    + "[import_code=purchase_goods],[import_code=purchase_drp_goods],[import_code=purchase_barcode]");
            }
        }

        /// <summary>
        /// 设置标志
        /// </summary>
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // After the flag dialog closes, the flag selector is reloaded so new or edited flags
            // show.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.PURCHASE);
            this.Q("#purchase_flag").DbRefresh();
        }

        #region 货品属性
        [GotFocus("#sel_prop1,#sel_prop2,#sel_prop3,#sel_prop4")]
        private void OnLoadGoodsProp(Element e)
        {
            // The property dropdown is filled when it gains focus, using the id in its src
            // attribute.
            e.FillDelay(CustomAttrType.PURCHASE_ORDER, e.AttrInt("src"));
        }
        #endregion

        #region 多单位

        /// <summary>
        /// 载入辅助单位信息
        /// </summary>
        [GotFocus("#purchase_order_detail [field='unit_id']")]
        [UpdatePopupUI("#purchase_order_detail [field='unit_id']")]
        private void OnLoadAuxUnit(Element e)
        {
            // The unit list depends on the row's base unit, so each row's selector is filled from
            // its own base_unit_id.
            int baseUnitId = e.SelectParent("tr", 0).GetData<int>("base_unit_id", 0);
            e.FillDelay(baseUnitId);
        }
        #endregion

        #region 采购货品属性
        [GotFocus("#purchase_order_detail .purchase_goods_prop")]
        private void OnLoadPurchaseGoodsProp(Element e)
        {
            e.FillDelay(CustomAttrType.PURCHASE_GOODS_PROP, e.AttrInt("src"));
        }
        #endregion

        #endregion

        #region 载入配置

        /// <summary>
        /// 载入配置
        /// </summary>
        private void LoadLocalConfiguration()
        {
            // Each li[key] toggle mirrors a local setting of the same key. For
            // add_spec_bind_supplier a stored value is missing on first use, so a toggle checked
            // in markup writes true first; without that, the read below would default to false.
            foreach (Element e in A("li[key]"))
            {
                if (e.Attr("key") == "add_spec_bind_supplier")
                {
                    string addspecBindsupplier = LDB.Cfg.Get(e.Attr("key"));

                    if(addspecBindsupplier == null && e.BoolValue)
                    {
                        LDB.Cfg[e.Attr("key")] = true;
                    }
                    openSpecBindSupplier = LDB.Cfg.Get(e.Attr("key"), false);
                }

                e.SetValue(LDB.Cfg.Get(e.Attr("key"), false));
            }

            // Voice prompts and picture display are read separately from the toggle loop because
            // fields and body attributes depend on them.
            openVoicePrompt = LDB.Cfg.Get("stockout_open_voice_prompt", false);

            //查看商品页面是否显示图标
            bool showPic = LDB.Cfg.Get("purchasemodify_goodspic_show", false);
            // The nopic attribute on body hides the goods pictures.
            if (!showPic)
            {
                this.Q("body").SetAttr("nopic", "true");
            }
        }

        /// <summary>
        /// 载入声音文件
        /// </summary>
        private void LoadAudioFile()
        {
            audio = ControlUtils.LoadStdWave(this, "sfn");
        }

        /// <summary>
        /// Each toggle updates its in-memory flag or the body attribute, then stores its checked
        /// state under its key for the next load.
        /// </summary>
        [Click("[key]")]
        private void OnClickTarget(Element e)
        {
            string key = e.Attr("key");

            switch (key)
            {
                case "purchasemodify_goodspic_show":
                    bool showPic = this.Q("#show_pic").BoolValue;
                    Q("body").SetAttr("nopic", showPic ? null : "true");
                    break;
                case "stockout_open_voice_prompt":
                    openVoicePrompt = this.Q("#open_voice_prompt").BoolValue;
                    break;
                case "add_spec_bind_supplier":
                    openSpecBindSupplier = this.Q("#add_spec_bind_supplier").BoolValue;
                    break;
                default:
                    break;
            }
            LDB.Cfg[key] = e.BoolValue;
        }

        #endregion

        #region 录入单品

        /// <summary>
        /// 智能采购
        /// </summary>
        [Click("#btn_auto")]
        private void OnClickAutoPurchase(Element e, BehaviorArguments evt)
        {
            // Both smart-purchase entry points pass the clicked element, and its id picks the mode
            // in SmartPurcharse.
            SmartPurcharse(evt.Target);
        }

        [MouseClick("#opt_alarm_purchase,#opt_auto_purchase")]
        private void OnClickAlarmPurchase(Element e, MouseArguments evt)
        {
            SmartPurcharse(evt.Target);
        }

        /// <summary>
        /// 设置制单日期
        /// </summary>
        [MouseClick("#btn_set_time")]
        private void OnClickSetTime(Element e)
        {
            // The created time field is disabled at load and is enabled only through this button.
            this.Q("#created_time").SetState(0, ElementState.STATE_DISABLED);
        }

        /// <summary>
        /// 智能采购(包括自定义智能采购和预警采购)
        /// </summary>
        /// <param name="target"></param>
        private void SmartPurcharse(Element target)
        {
            // Opens the smart-purchase condition dialog and, on OK, takes its warehouse, provider
            // and spec quantities. A spec already listed has its quantity replaced, not added; new
            // specs are appended. The totals are recalculated with TYPE_NUM, and this also runs
            // when the dialog is cancelled.
            string targetId = target.Attr("id");

            string warehouseIDs = Q("#sel_warehouse_list").StringValue;
            int warehouseId = Q("#sel_ware").IntegerValue;

            PurchaseAutoConditionParams param = new PurchaseAutoConditionParams()
            {
                warehouseIDs = warehouseIDs,
                providerID = providerID,
                type = string.Empty
            };

            // Only the opt_auto_purchase item uses the "custom" mode; #btn_auto and the alarm item
            // use "alarm".
            if (targetId == "opt_auto_purchase")
            {
                param.type = "custom";
            }
            else
            {
                param.type = "alarm";
            }

            param.handleType = "btn_purchase";

            if (DoModal<PurchaseAutoConditionWindow, PurchaseAutoConditionParams>(null, param) == IDOK)
            {
                Dictionary<int, decimal> specInfo = param.specInfo;
                warehouseId = param.warehouseID;
                providerID = param.providerID;
                Q("[qp=provider_id]").SetValue(providerID);
                if (selectAllWarehouse)
                {
                    Q("#sel_warehouse_list").Xcall("selectAll", true);
                }
                else
                {
                    Q("#sel_warehouse_list").SetValue(param.warehouseIDs);
                }
                OnSelectWarehouseListChange(Q("#sel_warehouse_list"));
                Q("#sel_ware").SetValue(warehouseId);
                SetWarehouseAddr(Q("#sel_ware").IntegerValue);

                // An empty result alerts and returns after the provider and warehouses have
                // already been applied.
                if (specInfo.Count == 0)
                {
                    Alert("未找到要采购的单品");
                    return;
                }

                foreach (var kv in specInfo)
                {
                    int specId = kv.Key;
                    // A negative suggestion is clamped to 0.
                    decimal specNum = kv.Value < 0 ? 0 : kv.Value;

                    // The first non-deleted row with this spec is updated; batch and expiry are
                    // ignored here.
                    Element exist_tr = Q(String.Format("#purchase_order_detail > tr:not([deleted])[data-spec_id={0}]", specId));
                    if (exist_tr == null)
                    {
                        Element scTr = this.Q("#purchase_order_detail_new > tr").Clone();
                        if (modifyCheckedOrder)
                        {
                            scTr = Q("#purchase_order_detail_stockin_num_temp > tr").Clone().SetAttr("edit", "").SetAttr("changed", "");
                        }
                        scTr.AppendTo(Q("#purchase_order_detail")).Bind("purchase.PurchaseOrder.querySpecInfoAdapter", warehouseId, providerID, specId).SetAttr("data-spec_id", specId).SetAttr("rec_id", 0);
                        scTr.Field("num").SetValue(ModelUtils.ToGoodsNum(specNum));
                        // Example: 36 units at ratio 12 give an auxiliary quantity of 3.
                        scTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(specNum / scTr.Field("unit_ratio").DecimalValue));
                        Element goodsWeightElement = scTr.Field("weight");
                        // The bound weight is per unit, so it is scaled by the quantity.
                        goodsWeightElement.SetValue(ModelUtils.ToAmount(goodsWeightElement.DecimalValue * specNum.ToDecimal()));
                        string baseUnitName = scTr.Field("base_unit_name").StringValue;

                        if (baseUnitName == "无")
                        {
                            scTr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                            scTr.Field("unit_ratio").SetValue("1.00");
                        }

                        LoadPriceConfig(scTr);

                        ChangeColorByNum2(scTr);

                        scTr.ScrollToView(false, false);
                        listViewItemSetChecked(scTr);
                    }
                    else
                    {
                        exist_tr.SelectParent("tr", 0).SetAttr("changed", "");
                        Element numElement = exist_tr.Field("num");
                        // The suggestion replaces the row's quantity, unlike AddSpecToSpecList,
                        // which adds to it.
                        numElement.SetValue(ModelUtils.ToGoodsNum(specNum));
                        exist_tr.Field("num2").SetValue(ModelUtils.ToGoodsNum(specNum / exist_tr.Field("unit_ratio").DecimalValue));

                        CalcGoodWeight(exist_tr);

                        exist_tr.ScrollToView(false, false);

                        ChangeColorByNum2(exist_tr);
                        listViewItemSetChecked(exist_tr);
                    }
                }
            }
            CalcGoodsTotal(CalType.TYPE_NUM);
        }

        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            // A warehouse and a provider are required, because querySpecInfoAdapter binds stock
            // and price for that pair.
            int warehouseId = Q("#sel_ware").IntegerValue;

            if (warehouseId == 0)
            {
                Alert("请选择预计入库仓库");
                return;
            }

            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }

            //选择单品
            ProviderSpecSelectParams wParams = new ProviderSpecSelectParams()
            {
                Multiple = true,
                ProviderId = openSpecBindSupplier ? this.providerID : 0,
                WarehouseId = openSpecBindSupplier ? warehouseId : 0,
            };
            if (DoModal<ProviderSpecSelectWindow, ProviderSpecSelectParams>(null, wParams) == IDOK)
            {
                AddSpecsToSpecList(warehouseId, providerID, wParams.SpecIds, wParams.Numbers, null, false);

                // AddSpecToSpecList has already recalculated each row, so TYPE_NONE only sums.
                CalcGoodsTotal(CalType.TYPE_NONE);

                //弹出确定供应商货品对话框
                bool createManually = DB.Cfg.Get("purchase_provider_goods_must_create_manual", false);
                if (!createManually)
                {
                    IList noProviderGoods = DB.Call("purchase.ProviderGoods.noExistProviderGoods",
                        providerID, wParams.SpecIds) as IList;
                    if (noProviderGoods.Count > 0)
                    {
                        if (Confirm("是否创建供应商货品？"))
                        {
                            IList resultInfo = DB.Call("purchase.ProviderGoods.createdProviderGoodsBySpecId",
                                this.providerID, noProviderGoods) as IList;
                            if (resultInfo.Count > 0)
                            {
                                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                                {
                                    Title = "保存失败原因列表",
                                    Key = "order_id",
                                    Head = new TupleList { { "order_no", "供应商" }, { "error", "错误原因" } },
                                    Rows = resultInfo
                                });
                            }
                            else
                            {
                                Alert("创建成功");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 添加指定单品到开单界面
        /// </summary>
        /// <param name="warehouseId">入库仓库编号</param>
        /// <param name="providerId">供应商编号</param>
        /// <param name="specIds">指定单品编号</param>
        /// <param name="numArr">每个单品的数量</param>
        private void AddSpecsToSpecList(int warehouseId, int providerId, List<int> specIds, List<decimal> numArr, List<string> remarkArr, bool isparapply)
        {
            // specIds, numArr and remarkArr are parallel lists and must be equally long when
            // remarks are given. curI + 1 and the count let only the last row scroll into view and
            // become selected.
            if (warehouseId == 0 || providerId == 0)
            {
                Alert("请先选择供应商和仓库！");
                return;
            }
            //添加
            if (specIds.Count > 0)
            {
                int specCount = specIds.Count;
                for (int curI = 0; curI < specCount; curI++)
                {
                    if (remarkArr == null)
                    {
                        AddSpecToSpecList(warehouseId, providerId, specIds[curI], numArr[curI], curI + 1, specCount, string.Empty, isparapply);
                    }
                    else
                    {
                        AddSpecToSpecList(warehouseId, providerId, specIds[curI], numArr[curI], curI + 1, specCount, remarkArr[curI], isparapply);
                    }
                }
            }
            else
            {
                Alert("请选择单品或者组合装！");
            }
        }

        [MouseClick("#btn_add_drp")]
        private void OnClickAddDrpSpec()
        {
            int warehouseId = Q("#sel_ware").IntegerValue;

            if (warehouseId == 0)
            {
                Alert("请选择预计入库仓库");
                return;
            }

            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }

            // Passed to the picker so it can prevent a provider change when that setting is on.
            bool notAllowChangeProvider = DB.Cfg.Get("purchase_rights_using", false); 

            //选择单品
            ProviderDrpSelectParams wParams = new ProviderDrpSelectParams()
            {
                Multiple = true,
                ProviderId = providerID,
                WarehouseId = warehouseId,
                notAllowChangeProvider = notAllowChangeProvider
            };
            if (DoModal<ProviderDrpSelectWindow, ProviderDrpSelectParams>(null, wParams) == IDOK)
            {
                AddDrpsToSpecList(warehouseId, providerID, wParams.DrpIds, wParams.Numbers, null);
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
        }

        /// <summary>
        /// 添加混色商品中的单品到开单界面
        /// </summary>
        /// <param name="warehouseId">入库仓库编号</param>
        /// <param name="providerId">供应商编号</param>
        /// <param name="drpIds">混色商品编号</param>
        /// <param name="numArr">每个混色商品选择的数量</param>
        private void AddDrpsToSpecList(int warehouseId, int providerId, List<int> drpIds, List<decimal> numArr, List<string> remarkArr)
        {
            // Expands the given items into specs and quantities with two calls and pairs them by
            // index. The lists must be the same length, and their elements must be boxed int and
            // decimal for the casts below.
            if (warehouseId == 0 || providerId == 0)
            {
                Alert("请先选择供应商和仓库！");
                return;
            }

            List<object> specIds = (List<object>)DB.Call("goods.GoodsDrp.getSpecIdsInfoAdapter", drpIds, numArr);
            List<object> specNums = (List<object>)DB.Call("goods.GoodsDrp.getSpecNumsInfoAdapter", drpIds, numArr);

            //添加
            if (specIds.Count > 0)
            {
                int specCount = specIds.Count;
                for (int curI = 0; curI < specCount; curI++)
                {
                    if (remarkArr == null)
                    {
                        AddSpecToSpecList(warehouseId, providerId, (int)specIds[curI], (decimal)specNums[curI], curI + 1, specCount, string.Empty, false);
                    }
                    else
                    {
                        AddSpecToSpecList(warehouseId, providerId, (int)specIds[curI], (decimal)specNums[curI], curI + 1, specCount, remarkArr[curI], false);
                    }
                }
            }
            else
            {
                Alert("请选择混色商品！");
            }
        }

        /// <summary>
        /// 添加单品到开单界面（被调用）
        /// </summary>
        /// <param name="warehouseId">入库仓库编号</param>
        /// <param name="providerId">供应商编号</param>
        /// <param name="specId">指定单品编号</param>
        /// <param name="specNum">指定单品数量</param>
        private void AddSpecToSpecList(int warehouseId, int providerId, int specId, decimal specNum, int curI, int specCount, string remark, bool isparapply)
        {
            // Row matching follows the strong-control rule: only when both flags are on does a
            // repeated spec get its own row.
            Element exist_tr = null;
            //同一货品的不同批次/有效期控制
            if (!orderStrongControll || !allowSameGoods)
            {
                exist_tr = this.Q(String.Format("#purchase_order_detail > tr:not([deleted])[data-spec_id={0}]", specId));
            }

            if (exist_tr == null)//新添
            {
                Element scTr = this.Q("#purchase_order_detail_new > tr").Clone();
                if (modifyCheckedOrder)
                {
                    scTr = Q("#purchase_order_detail_stockin_num_temp > tr").Clone().SetAttr("edit", "").SetAttr("changed", "");
                }

                // The new row is bound for this warehouse and provider, then marked unsaved and
                // changed so OrderSave sends it.
                scTr.AppendTo(Q("#purchase_order_detail")).Bind("purchase.PurchaseOrder.querySpecInfoAdapter", warehouseId, providerId, specId)
                    .SetAttr("data-spec_id", specId).SetAttr("rec_id", 0).SetAttr("changed", "");

                scTr.Field("num").SetValue(ModelUtils.ToGoodsNum(specNum));
                Element goodsWeightElement = scTr.Field("weight");
                goodsWeightElement.SetValue(ModelUtils.ToAmount(goodsWeightElement.DecimalValue * specNum.ToDecimal()));
                // num3 holds the quantity still open on the purchase application. Rows added from
                // applications start with their quantity there, and other rows start at 0.
                if (isparapply)
                {
                    scTr.Field("num3").SetValue(ModelUtils.ToGoodsNum(specNum));
                }
                else
                {
                    scTr.Field("num3").SetValue(0);
                }
                Element numElement = scTr.Field("num");
                Element safety = scTr.Field("safe_stock_upper");
                Element stockcout = scTr.Field("avaliable_send_num");
                // Red background when the purchase plus available stock exceeds the safety upper
                // limit; for example, 30 + 80 > 100. Save reads that red as purchaseNumInvalid.
                if (numElement.DecimalValue+stockcout.DecimalValue > safety.DecimalValue)
                {
                    scTr.Field("num").SetStyleAttr("background", "red");
                    scTr.Field("num").SetAttr("title", "采购量+可发库存>警戒库存上限");
                }
                // Computed after the warning check; the ratio must be nonzero.
                scTr.Field("num2").SetValue(ModelUtils.ToGoodsNum(scTr.Field("num").DecimalValue / scTr.Field("unit_ratio").DecimalValue));
                scTr.Field("remark").SetValue(remark);
                string baseUnitName = scTr.Field("base_unit_name").StringValue;
                if (baseUnitName == "无")
                {
                    scTr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                    scTr.Field("unit_ratio").SetValue(ModelUtils.ToGoodsNum(1));
                }
                LoadPriceConfig(scTr);

                // TYPE_NUM derives amount and tax amount from the bound discounted and tax prices.
                CalcRowTotal(scTr, CalType.TYPE_NUM);

                ChangeColorByNum2(scTr);

                //滚动到末尾
                if (curI == specCount)
                {
                    scTr.ScrollToView(false, false);
                    listViewItemSetChecked(scTr);
                }
            }
            else//数目加
            {
                
                // Merge path: the quantity adds to the existing row. For example, 40 + 20 gives
                // 60.
                exist_tr.SelectParent("tr", 0).SetAttr("changed", "");
                Element numElement = exist_tr.Field("num");
                numElement.SetValue(ModelUtils.ToGoodsNum(numElement.DecimalValue + specNum));

               

                CalcGoodWeight(exist_tr);
                // For application adds, the open application quantity grows by the same amount.
                if (isparapply)
                {
                    exist_tr.Field("num3").SetValue(ModelUtils.ToGoodsNum(exist_tr.Field("num3").DecimalValue + specNum));
                }
                // Yellow when the quantity exceeds a positive open application quantity; for
                // example, num 60 against num3 50. Otherwise the background goes back to white and
                // the tooltip is removed.
                if ((exist_tr.Field("num").DecimalValue> exist_tr.Field("num3").DecimalValue)&& (exist_tr.Field("num3").DecimalValue > 0))
                {
                    exist_tr.Field("num").SetStyleAttr("background", "yellow");
                    exist_tr.Field("num").SetAttr("title", "大于采购申请单,未引用量" + exist_tr.Field("num3").DecimalValue + "");

                }
                else {
                    exist_tr.Field("num").SetStyleAttr("background", "white");
                    exist_tr.Field("num").RemoveAttr("title");              
                }
                exist_tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(exist_tr.Field("num").DecimalValue / exist_tr.Field("unit_ratio").DecimalValue));

                CalcRowTotal(exist_tr, CalType.TYPE_NUM);

                ChangeColorByNum2(exist_tr);

                //滚动到末尾
                if (curI == specCount)
                {
                    exist_tr.ScrollToView(false, false);
                    listViewItemSetChecked(exist_tr);
                }
            }

            // New rows come with enabled price cells, so the price lock is reapplied after each
            // add.
            PurchasePriceRight();
        }

        [Click("#btn_add_suite")]
        [MouseClick("#btn_add_suite_single")]
        private void OnClickAddSuite()
        {
            // A single pick always adds one set of the chosen item.
            int warehouseId = Q("#sel_ware").IntegerValue;

            if (warehouseId == 0)
            {
                Alert("请选择预计入库仓库");
                return;
            }

            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }

            //单选组合装
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                List<GoodsSuiteBriefInfo> sliSuiteList = new List<GoodsSuiteBriefInfo>();
                List<decimal> sliSuiteNumList = new List<decimal>();
                sliSuiteList.Add(param.SuiteInfo);
                sliSuiteNumList.Add(1);
                AddSuite(sliSuiteList, sliSuiteNumList, warehouseId, providerID);
                CalcGoodsTotal(CalType.TYPE_NONE);
            }

        }

        [MouseClick("#btn_add_suite_multiple")]
        private void OnClickAddSuiteMult()
        {
            int warehouseId = Q("#sel_ware").IntegerValue;

            if (warehouseId == 0)
            {
                Alert("请选择预计入库仓库");
                return;
            }

            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }

            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams()
            {
                Multiple = true,
                ShowSelectedSuite = true,
                WithNumber = true
            };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) != IDOK)
            {
                return;
            }
            List<GoodsSuiteBriefInfo> multiSuiteList = param.SuiteInfoList;
            List<decimal> suiteNumList = param.Numbers;

            //添加组合装
            AddSuite(multiSuiteList, suiteNumList, warehouseId, providerID);
            CalcGoodsTotal(CalType.TYPE_NONE);
        }

        /// <summary>
        /// Each item is expanded into its component specs, with component quantity times the item
        /// count. For example, 2 of A and 1 of B at count 3 add A 6 and B 3. An id of 0 alerts only
        /// when it is the one item picked; with several picks it is skipped silently.
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList, int warehouseId, int providerID)
        {

            //校验
            int suiteCount = suiteInfoList.Count;
            for (int curI = 0; curI < suiteCount; curI++)
            {
                int suiteId = suiteInfoList[curI].SuiteId;

                List<int> sliSpecIdList = new List<int>();
                List<decimal> sliSpecNumList = new List<decimal>();
                List<bool> sliIsDefecList = new List<bool>();

                if (suiteId > 0)
                {
                    RowSet sliSuiteDetails = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (var sliSuiteDetail in sliSuiteDetails)
                    {
                        sliSpecIdList.Add((int)sliSuiteDetail["spec_id"]);
                        sliSpecNumList.Add(sliSuiteDetail["num"].ToDecimal(0) * numberList[curI]);
                        sliIsDefecList.Add(false);
                    }
                    AddSpecsToSpecList(warehouseId, providerID, sliSpecIdList, sliSpecNumList, null, false);
                }
                else  //无组合装
                {
                    if (suiteCount == 1)
                    {
                        Alert("请选择组合装");
                        return;
                    }
                }
            }
        }

        #endregion

        #region 删除

        /// <summary>
        /// 删除选中行
        /// </summary>
        [Click("#btn_del")]
        [MouseClick("#btn_del_goods")]
        [DblClickTR("#purchase_order_detail")]
        private void OnClickDel()
        {
            // Unsaved rows (rec_id 0) are destroyed. Saved rows are marked deleted and unchecked
            // so OrderSave collects their rec_ids. When a checked order is modified, rows that
            // already have stock-in are kept and listed by spec number.
            Element detailEle = Q("#purchase_order_detail");

            //修改已审核未结单
            if (modifyUnsettledOrder)
            {
                return;
            }

            if (detailEle.NoneSelectedRow())
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }

            List<Element> deletingList = new List<Element>();
            List<String> notAllowList = new List<String>();
            detailEle.ForEach(delegate(Element element)
            {
                //新建
                if (element.RecId() != 0)
                {
                    if (modifyCheckedOrder && element.GetData("stockin_num", 0.00m) > 0)
                    {
                        String spec_no = element.Field("spec_no").StringValue;
                        notAllowList.Add(spec_no);
                    }
                    else
                    {
                        element.SetAttr("deleted", "", false).SetState(0, ElementState.STATE_CHECKED);
                    }
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");

            if (notAllowList.Count > 0)
            {
                String spec_nos = String.Join(",", notAllowList);
                Alert("已入库货品无法删除，商家编码：" + spec_nos);
            }

            deletingList.ForEach(e => e.Destroy(false));

            // fix_seq renumbers the visible rows after removals, then the totals are recomputed
            // without the deleted rows.
            detailEle.Update().Xcall("fix_seq");
            CalcGoodsTotal(CalType.TYPE_NONE);
        }

        [Htmlayout.MouseClick("#btn_del_goods_apply")]
        private void OnClickApplyDel()
        {
            if (!Confirm("确定要删除所有引用关系吗？"))
            {
                return;
            }
            // Clearing the set drops every application link on the next save; marking the order
            // changed records the edit.
            usePurchaseApplyIds.Clear();
            Q("#purchase_order").SetAttr("changed", "");
        }
        #endregion

        /// <summary>
        /// Switching the unit reloads its base ratio, then recomputes the auxiliary quantity and
        /// unit price from the unchanged base quantity and price. For example, ratio 12 and price
        /// 2.50 give a unit price of 30.00. Unit 0 means the base unit, with ratio 1 and black
        /// text.
        /// </summary>
        [Htmlayout.SelectChanged("[field=unit_id]")]
        private void OnUnitSelectChanged(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            int unitId = e.IntegerValue;
            tr.SetData("unit_id", unitId);

            Element unitRatio = tr.Field("unit_ratio");
            Element auxNumElement = tr.Field("num2");

            if (unitId == 0)
            {
                unitRatio.SetValue(ModelUtils.ToGoodsNum(1));
                tr.SetStyleAttr("color", "black");
            }
            else
            {
                Row baseRatio = DB.Row("setting.MeasureUnit.getAux", unitId);
                unitRatio.SetValue(ModelUtils.ToGoodsNum(baseRatio["base_ratio"]));
            }

            auxNumElement.SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").DecimalValue / unitRatio.DecimalValue));
            ChangeColorByNum2(tr);

            decimal price = tr.Field("price").DecimalValue;
            decimal unitPrice = unitRatio.DecimalValue * price;
            tr.Field("unit_price").SetValue(ModelUtils.ToAmount(unitPrice));

            CalcGoodsTotal(CalType.TYPE_NONE);
        }
        #region 入库仓库

        [Htmlayout.SelectChanged("#sel_warehouse_list")]
        private void OnSelectWarehouseList(Element e)
        {
            OnSelectWarehouseListChange(e, true);
        }

        /// <summary>
        /// Shows in #sel_ware only the options checked in the receiving list. With none checked,
        /// option 0 is shown and selected. If the current expected warehouse is hidden or 0, the
        /// first checked one is selected. Only the user event passes changeWarehouse, so only then
        /// does the change reload addresses and stock.
        /// </summary>
        private void OnSelectWarehouseListChange(Element e, bool changeWarehouse = false)
        {
            string warehouseIds = e.StringValue;
            Element warehouse = Q("#sel_ware");
            int checkedWarehouse = warehouse.IntegerValue;
            int count = 0;

            ForEach(delegate(Element element)
            {
                int id = element.AttrInt("value");
                if (element.GetState(ElementState.STATE_CHECKED))
                {
                    // Example: with warehouses 2 and 5 checked and 3 selected, 3 is hidden, so the
                    // selection moves to 2.
                    warehouse.Q(string.Format("option[value='{0}']", id)).SetStyleAttr("display", "block");
                    count++;
                }
                else
                {
                    warehouse.Q(string.Format("option[value='{0}']", id)).SetStyleAttr("display", "none");
                }
            }, "#sel_warehouse_list option");

            if (count == 0)
            {
                warehouse.Q("option[value=0]").SetStyleAttr("display", "block");
                warehouse.SetValue(0);
                if (changeWarehouse)
                {
                    OnSelectWarehouseChange(warehouse);
                }
                return;
            }
            else
            {
                warehouse.Q("option[value=0]").SetStyleAttr("display", "none");
                if (warehouse.Q(string.Format("option[value='{0}']", checkedWarehouse)).StyleAttr("display") == "none"
                    || warehouse.IntegerValue == 0)
                {
                    int id = (Q("#sel_warehouse_list option:checked").AttrInt("value"));
                    warehouse.SetValue(id);
                    if (changeWarehouse)
                    {
                        OnSelectWarehouseChange(warehouse);
                    }
                }
            }
        }

        /// <summary>
        /// 预计入库仓库修改
        /// </summary>
        [Htmlayout.SelectChanged("#sel_ware")]
        private void OnSelectWarehouseChange(Element e)
        {
            // The chosen warehouse sets the receiving address and is remembered locally as the
            // default for the next new order.
            SetWarehouseAddr(e.IntegerValue);

            //保存该仓库id并允许该仓库修改单价
            LDB.Cfg["purchase_order_warehouse_id"] = e.Value;

            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

            // One request row per visible detail row; the defect flag is sent as false for all of
            // them.
            ForEach(delegate(Element element)
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                row.Add("spec_id", element.GetData("spec_id", 0));
                row.Add("defect", false);
                rows.Add(row);
            }, "#purchase_order_detail > tr:not([deleted]):not(.header)");

            if (rows.Count == 0)
            {
                return;
            }

            int warehouseId = e.IntegerValue;
            // Stock and sales figures for this warehouse, matched to the rows by spec_id. A row
            // with no result gets zeros in every column, so stale numbers from the previous
            // warehouse are not kept.
            RowSet mult_specNums = DB.Rows("wms.StockSpec.purchaseGetNumAdapter", rows, warehouseId);
            string[] fieldNames = new string[] { "avaliable_send_num", "order_num", "stock_num", "actual_stock_num", 
                                                    "sending_num", "to_purchase_num", "purchase_num", "purchase_arrive_num",
                                                    "num_yesterday", "num_7days", "num_14days", "num_month", "num_all", "transfer_num" };
            ForEach(delegate(Element element)
            {
                int specId = element.GetData("spec_id", 0);
                bool isFind = false;
                foreach (Row mult_specNum in mult_specNums)
                {
                    if (specId == mult_specNum["spec_id"].ToInteger())
                    {
                        foreach (string fieldName in fieldNames)
                        {
                            element.Field(fieldName).SetValue(ModelUtils.ToGoodsNum(mult_specNum[fieldName]));
                        }

                        isFind = true;
                        break;
                    }
                }
                if (!isFind)
                {
                    string zero = ModelUtils.ToGoodsNum(0);
                    foreach (string fieldName in fieldNames)
                    {
                        element.Field(fieldName).SetValue(zero);
                    }
                }
            }, "#purchase_order_detail > tr:not([deleted]):not(.header)");
        }

        /// <summary>
        /// 设置仓库地址对应的公司联系人电话等
        /// </summary>
        /// <param name="warehouseId"></param>
        private void SetWarehouseAddr(int warehouseId)
        {
            // Fills contact, phone and receiving address from the warehouse; an unknown warehouse
            // leaves them unchanged.
            Row scQuery = DB.Row("setting.Warehouse.getDetail", warehouseId);
            if (scQuery == null)
            {
                return;
            }
            Q("[field=contact]").SetValue(scQuery["purchase_contact"]);
            Q("[field=telno]").SetValue(scQuery["purchase_telno"]);
            object address = scQuery["receive_pur_address"];
            // Only an empty-string purchase address falls back to the general warehouse address.
            if (string.Empty.Equals(address))
            {
                address = scQuery["address"];
            }
            Q("[field=receive_address]").SetValue(address);
        }
        #endregion

        #region 选中供应商更新价格

        [Htmlayout.SelectChanged("[qp=provider_id]")]
        private void OnSelectProviderChange(Element e)
        {
            // Selecting a provider updates providerID first, so the add paths use it even when the
            // repricing below stops early.
            providerID = e.IntegerValue;
            if (providerID == 0)
            {
                return;
            }

            Row providerInfo = DB.Row("setting.PurchaseProvider.get", providerID);
            int logisticsId = (int)providerInfo["logistics_id"];
            if (logisticsId > 0)
            {
                Q("[field=logistics_id]").SetValue(logisticsId);
            }

            int payType = (int)providerInfo["pay_type"];

            Q("#pay_time").SetValue(payType);
            // With any invalid numeric cell, repricing is skipped; the logistics and payment
            // defaults are already set.
            if(!OnCheckDecimal())
            {
                return;
            }

            List<int> specIDs = new List<int>();
            ForEach(delegate(Element element)
            {
                specIDs.Add(element.GetData("spec_id", 0));
            }, "#purchase_order_detail > tr:not([deleted]):not(.header)");

            if (specIDs.Count == 0)
            {
                return;
            }

            object providerId = e.Value;
            // Price type 1 is requested for the row specs. The n-th result row is paired with the
            // n-th detail row, and pairing stops when the results run out.
            RowSet specPrices = DB.Rows("purchase.PurchaseOrder.getPriceBySpec", specIDs, 1, providerId);
            if (specPrices.Count <= 0)
            {
                Alert("刷新价格失败!");
            }
            else
            {
                ForEach(delegate(Element element)
                {
                    if (!specPrices.Next())
                    {
                        return true;
                    }
                    Row specPrice = specPrices.CurrentRow;

                    //价格没变不设置
                    if (element.Field("price").DecimalValue != specPrice["price"].ToDecimal())
                    {
                        element.SetAttr("changed", false);
                    }
                    element.Field("price").SetValue(ModelUtils.ToAmount(specPrice["price"]), false);
                    return false;
                }, "#purchase_order_detail > tr:not([deleted]):not(.header)");

                Q("#purchase_order_detail").Update();
                // TYPE_PRICE_AND_DISCOUNT rebuilds discounted price, tax price and totals of every
                // row from the new prices.
                CalcGoodsTotal(CalType.TYPE_PRICE_AND_DISCOUNT);
            }
        }

        #endregion

        #region Save & Submit

        /// <summary>
        /// 保存订单
        /// </summary>
        /// <param name="isSubmit">是否提交</param>
        /// <returns></returns>
        private bool OrderSave(bool isSubmit)
        {
            #region 检查父表

            // Invalid cells block the save only for users with the purchase-price right, checked
            // here with the second argument true.
            if (Exists("[invalid]"))
            {
                bool hasPurchaseRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE, true);
                if (hasPurchaseRight)
                {
                    throw new AlertException("数据不合法，请检查！");
                }
            }

            int warehouseId = Q("#sel_ware").IntegerValue;
            if (providerID == 0)
            {
                Alert("请选择供应商");
                return false;
            }

            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return false;
            }

            // A modified checked order keeps its expected warehouse, and each original receiving
            // warehouse id must still be found in the new list string.
            if (modifyCheckedOrder)
            {
                if (oldWarehouseId != warehouseId)
                {
                    Alert("预计入库仓库不可修改");
                    return false;
                }
                string newWarehouseStr = Q("#sel_warehouse_list").StringValue;
                oldWarehouseList.ForEach(o =>
                {
                    if (newWarehouseStr.IndexOf(o) == -1)
                    {
                        throw new AlertException("收货仓库只能增加不能减少");
                    }
                });
            }

            // A missing setting counts as 0. When it is 1, any row whose quantity exceeds a
            // positive open application quantity blocks the save; for example, num 60 against num3
            // 50.
            int autoOutNum = int.Parse(DB.Cfg.Get("purchase_auto_out_num") == null ? "0" : DB.Cfg.Get("purchase_auto_out_num"));
            List<Element> detailList = A("#purchase_order_detail > tr:not(.header)");
            if (autoOutNum == 1)
            {
                for (int i = 0; i < detailList.Count; i++)
                {
                    if (detailList[i].Field("num").DecimalValue > detailList[i].Field("num3").DecimalValue && detailList[i].Field("num3").DecimalValue > 0)
                    {
                        Alert("【" + detailList[i].Field("spec_no").Value + "】大于采购申请单，未引用量" + detailList[i].Field("num3").IntegerValue + "");
                        return false;
                    }
                }
            }


            int creator = Q("#sel_creator").IntegerValue;
            // A creator value of -2 means no purchaser has been chosen.
            if (creator == -2)
            {
                Alert("请添加采购员");
                return false;
            }

            // The header totals are refreshed before the header fields are read, so goods and tax
            // fees match the rows.
            CalcGoodsTotal(CalType.TYPE_NONE);

            Element orderEle = Q("#purchase_order");
            Dictionary<string, object> dbfParams = orderEle.Fields(false, "warehouse_id", "contact", "telno", "receive_address", "expect_arrive_time", "expect_delivery_time",
                "purchaser_id", "logistics_id", "remark", "flag_id", "post_fee", "pay_type", "postfee_pay_type", "other_fee", "prop1", "prop2",
                "prop3", "prop4", "version_id", "created");

            string remark = dbfParams["remark"].ToString();
            if (remark.Length > 255)
            {
                Alert("备注超长，请修改备注");
                return false;
            }

            // The provider comes from providerID rather than from the form field.
            dbfParams["provider_id"] = providerID;

            // A copy is saved as a new order, so clearing purchaseID sends it down the create
            // path.
            if (args != null && args.isCopy) //复制时，重新生成采购单号
            {
                purchaseID = 0;
            }
            if (purchaseID != 0)
            {
                // The version read when the order was loaded is sent with the update, and the
                // update returns the next version, stored below.
                dbfParams["version_id"] = orderEle.GetData("version_id", 0);
            }

            dbfParams["warehouse_list"] = Q("#sel_warehouse_list").StringValue;

            //需解决单元格的错误问题
            Element schequerye = Q("#purchase_order_detail");
            schequerye.RemoveAttr("unit_price");

            bool hasRights = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);

            // Checks each changed, non-deleted row. The first failure throws, which leaves the
            // offending row coloured and stops the save before anything is sent. A quantity below
            // the minimum purchase only colours the row red.
            schequerye.ForEach(delegate(Element element)
            {
                decimal minPurchaseNum = element.Field("min_purchase_num").DecimalValue;
                decimal purchaseNum = element.Field("num").DecimalValue;
                if (purchaseNum <= 0)
                {
                    element.SetStyleAttr("color", "red");
                    throw new AlertException("采购量应大于0");
                }

                if(purchaseNum < minPurchaseNum)
                {
                    element.SetStyleAttr("color", "red");
                }
                else
                {
                    element.SetStyleAttr("color", "black");
                }

                //保存时需要获取颜色
                string a = element.Field("num").StyleAttr("background-color");
                if (!String.IsNullOrEmpty(a) && a.Equals("#ff0000"))
                {
                    element.Field("num").SetAttr("purchaseNumInvalid");
                }
                else
                {
                    element.Field("num").RemoveAttr("purchaseNumInvalid");
                }

                // Discounts must be positive, but only users who can see prices are held to it.
                if (hasRights)
                {
                    decimal discount = element.Field("discount").DecimalValue;
                    if (discount <= 0)
                    {
                        throw new AlertException(element.Field("spec_no").StringValue + "折扣需要大于0");
                    }
                }

                //检测采购量
                if (modifyCheckedOrder)
                {
                    // When returns go back to the original order, the actual stock-in quantity is
                    // the lower bound instead of the recorded stock-in.
                    bool isToOldPurchase = DB.Cfg.Get("purchase_return_stockin_to_old_purchase", false);
                    decimal stockinNum = element.GetData("stockin_num", 0.00m);
                    string stockinNumStr = "已入库量";

                    //采购退货回原采购单
                    if (isToOldPurchase)
                    {
                        stockinNum = element.Field("actual_stockin_num").DecimalValue;
                        stockinNumStr = "实际已入库量";
                    }

                    String spec_no = element.Field("spec_no").StringValue;
                    if (purchaseNum < stockinNum)
                    {
                        throw new AlertException("采购量需大于" + stockinNumStr + "，商家编码：" + spec_no);
                    }
                    decimal arriveNum = element.Field("arrive_num").DecimalValue;
                    if (purchaseNum < arriveNum)
                    {
                        throw new AlertException("采购量不能小于到货量，商家编码：" + spec_no);
                    }
                }

                //价格不能为0
                if (notAllowZero && hasRights)
                {
                    decimal price = element.Field("price").DecimalValue;
                    decimal taxPrice = element.Field("tax_price").DecimalValue;
                    if (calculatePrice == 1 && price == 0)
                    {
                        element.SetStyleAttr("color", "red");
                        throw new AlertException("税前单价不能为0");
                    }
                    else if (calculatePrice == 2 && taxPrice == 0)
                    {
                        element.SetStyleAttr("color", "red");
                        throw new AlertException("税后单价不能为0");
                    }
                }

                // With unit colouring on, a fractional auxiliary quantity (num2 above its integer
                // value) turns the row green and stops the save.
                if (unitColor && element.Field("unit_id").IntegerValue != 0)
                {
                    Element auxNumElement = element.Field("num2");
                    if (auxNumElement.DecimalValue > auxNumElement.IntegerValue)
                    {
                        element.SetStyleAttr("color", "green");
                        throw new AlertException("辅助采购量不为整数");
                    }
                    else
                    {
                        element.SetStyleAttr("color", "black");
                    }
                }

                String remarks = element.Field("remark").StringValue;

                if (!String.IsNullOrEmpty(remarks) && remarks.Length > 255)
                {
                    String spec_no = element.Field("spec_no").StringValue;
                    throw new AlertException(String.Format("商家编码：{0}, 备注超长, 请修改备注", spec_no));
                }
            }, "tr[changed]:not([deleted]):not(.header)");

            // Only changed rows are sent, with the listed fields; rows marked deleted that were
            // saved before (rec_id not 0) become deleteIDs.
            List<Dictionary<string, object>> odRows = schequerye.RightFields("tr[changed]:not([deleted])", "rec_id",
                "spec_id", "num", "num2", "base_unit_id", "unit_id", "unit_ratio", "remark",
                "prop1", "prop2", "prop3", "prop4", "price", "discount", "dis_price", "tax_rate", "tax_price", "amount",
                "tax_amount", "batch_id", "expire_date", "sku_arrive_date", "production_date");

            List<int> deleteIDs = new List<int>();
            schequerye.ForEach(delegate(Element element)
            {
                if (element.RecId() != 0)
                {
                    deleteIDs.Add(element.RecId());
                }
            }, "tr[deleted]");

            #endregion
            #region 检测采购单引用申请单
            // Checked after all row checks so the linked count is final.
            if (useApplyJustOne && usePurchaseApplyIds.Count > 1)
            {
                throw new AlertException("该采购单引用申请单数量超过1，请重新操作");
            }
            #endregion

            try
            {
                #region 查库存可支配数判断是否充足

                //提交时校验库存
                if (isCheckStock && !continueAfterCheckStock && isSubmit)
                {
                    int isExist = 0; //修改时明细一并传入
                    if (purchaseID != 0)
                    {
                        isExist = 1;
                        // For a stored order the check is sent every non-deleted row, not just
                        // changed ones, and it is told the order exists.
                        dbfParams["purchase_id"] = purchaseID;

                        // 全量明细提交
                        odRows = schequerye.RightFields("tr:not([deleted]):not(.header)", "rec_id",
                            "spec_id", "num", "num2", "base_unit_id", "unit_id", "unit_ratio", "remark",
                            "prop1", "prop2", "prop3", "prop4", "price", "discount", "dis_price", "tax_rate", "tax_price", "amount",
                            "tax_amount", "batch_id", "expire_date", "sku_arrive_date", "production_date");
                    }

                    IList errorInfos = (IList)DB.Call("purchase.PurchaseOrder.checkStockForBuildOrder", isExist, dbfParams, odRows);
                    if (errorInfos.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "采购库存校验",
                            Head = new TupleList { { "purchase_no", "采购单号" }, { "spec_no", "商家编码" },
                                {"can_use_stock", "其它仓库可支配库存"},{"bind_warehouse_list", "关联仓库"}},
                            Rows = errorInfos,
                            RowTemplate = "#purchase_order_check_stock_temp",
                            Buttons = new TupleList { { "btn_continue", "继续" }, { "btn_", "取消" } },
                            Click = new Action<Window, string>((self, btn) =>
                            {
                                checkStockAfterHandle(self, btn, isSubmit);
                            }),
                            Warn = "详情请查看库存明细",
                        });
                        // The save stops here; the dialog's buttons decide whether
                        // checkStockAfterHandle resubmits.
                        return false;
                    }
                }

                #endregion

                if (purchaseID == 0)
                {
                    // "copy" is true for any opening with args, not only copies.
                    dbfParams["copy"] = !(args == null);

                    IDictionary<string, object> creatOrders = (IDictionary<string, object>)DB.Call("purchase.PurchaseOrder.create",
                        dbfParams, odRows, usePurchaseApplyIds, isSubmit);

                    this.purchaseID = creatOrders["purchase_id"].ToInteger();
                    // The returned id becomes purchaseID. If it equals createErrPurchaseId the
                    // create failed and the error list is shown.
                    if (purchaseID == createErrPurchaseId)
                    {
                        IList errors = (IList)creatOrders["error_list"];
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                            {
                                Title = "采购单保存失败原因",
                                Head = new TupleList { { "no", "商家编码" }, { "error", "错误原因" } },
                                Rows = errors
                            });
                        return false;
                    }

                    Q("#purchase_order").SetAttr("rec_id", purchaseID);
                }
                else
                {
                    dbfParams["purchase_id"] = purchaseID;

                    IDictionary<string, object> updateOrders = (IDictionary<string, object>)DB.Call("purchase.PurchaseOrder.update",
                        dbfParams, odRows, deleteIDs, usePurchaseApplyIds, isSubmit);

                    // A returned version equal to updateErrVersionId means the update failed.
                    int version_id = updateOrders["version_id"].ToInteger();
                    if (version_id == updateErrVersionId)
                    {
                        IList errors = (IList)updateOrders["error_list"];
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "采购单更新失败原因",
                            Head = new TupleList { { "no", "商家编码" }, { "error", "错误原因" } },
                            Rows = errors
                        });
                        return false;
                    }
                    if (modifyCheckedOrder)
                    {
                        // When the server reports every confirmed quantity stocked in, the user
                        // may close the stock-in, and the status call's result is shown.
                        bool stockin_over = updateOrders.ContainsKey("stockin_over") ? updateOrders["stockin_over"].ToBool() : false;
                        if (stockin_over && Confirm("该采购单中采购确认量全部等于已入库量，是否完成入库？"))
                        {
                            Alert(Convert.ToBoolean(DB.Call("purchase.PurchaseOrder.updateStatus", purchaseID)) ? "采购单状态更新成功" : "采购单状态更新失败");
                        }
                    }

                    orderEle.SetData("version_id", version_id);
                }
                // After a save the continue flag is cleared, and the order is reloaded so rec_ids,
                // version and locks match what is stored.
                continueAfterCheckStock = false;
                LoadPurchaseOrder(purchaseID);
            }
            catch (DbException e)
            {
                ShowException(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes the stock-check dialog. Only "btn_continue" resubmits, and it sets the flag first
        /// so OrderSave skips the check.
        /// </summary>
        private void checkStockAfterHandle(Window self, string btnId, bool isSubmit)
        {
            self.EndDialog(IDNO);
            if (btnId.Equals("btn_continue"))
            {
                continueAfterCheckStock = true;
                OnClickSubmit();
            }
        }

        #endregion

        #region 导入商品

        /// <summary>
        /// The three import buttons share OnImport, with types 1, 2 and 3 passed through to
        /// importPurchaseGoods.
        /// </summary>
        [Click("[import_code=purchase_goods] button")]
        private void OnImportData(Element btn)
        {
            OnImport("[import_code=purchase_goods]", 1);
        }

        [Click("[import_code=purchase_drp_goods] button")]
        private void OnImportDrpData(Element btn)
        {
            OnImport("[import_code=purchase_drp_goods]", 2);
        }

        [Click("[import_code=purchase_barcode] button")]
        private void OnImportbarcode(Element btn)
        {
            OnImport("[import_code=purchase_barcode]", 3);
        }

        /// <summary>
        /// Imports rows through the button's import control. Rows with an error_message go to an
        /// error list. Other rows are merged into a matching existing row or appended with
        /// normalized prices. Price differences against the database are then marked red and the
        /// totals recalculated. Most element updates pass false and are painted by the single
        /// Update at the end.
        /// </summary>
        private void OnImport(string btnName, int type)
        {

            if (providerID == 0)
            {
                Alert("请选择供应商！");
                return;
            }

            int warehouseId = Q("#sel_ware").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请先选择仓库！");
                return;
            }

            RowSet purchaseRows = Q(btnName).importQuery("purchase.PurchaseOrder.importPurchaseGoods", warehouseId, providerID, type);
            if (purchaseRows == null)
            {
                return;
            }

            List<int> specIDArr = new List<int>();
            List<Row> spResultRows = new List<Row>();
            List<Dictionary<string, object>> resultERRRows = new List<Dictionary<string, object>>();
            foreach (Row row in purchaseRows)
            {
                string msg = row["error_message"].ToString();
                if (string.IsNullOrEmpty(msg))
                {
                    spResultRows.Add(row);
                    specIDArr.Add(row["spec_id"].ToInteger());
                }
                else
                {
                    Dictionary<string, object> resultERR = new Dictionary<string, object>();
                    resultERR.Add("spec_id", row.GetValue("spec_id", 0).ToInteger());
                    resultERR.Add("spec_no", row.GetValue("spec_no", string.Empty).ToString());
                    resultERR.Add("error", msg);
                    resultERRRows.Add(resultERR);
                }
            }

            Element newSpecificationsElement = null;
            // The row template follows the mode, as in the other add paths.
            if (!modifyCheckedOrder)
            {
                newSpecificationsElement = this.Q("#purchase_order_detail_new > tr");
            }
            else
            {
                newSpecificationsElement = this.Q("#purchase_order_detail_stockin_num_temp > tr");
            }

            Element detailsElement = Q("#purchase_order_detail");

            //填写数据
            foreach (Row row in spResultRows)
            {
                int specId = row["spec_id"].ToInteger();
                
                object discount_obj = row["discount"];
                object taxRate_obj = row["tax_rate"];
                object taxPrice_obj = row["tax_price"];

                object batchId = row.GetValue("batch_id", 0);
                object expireDate = row.GetValue("expire_date", string.Empty);

                // A null expiry becomes empty so it fits the data-expire_date selector and
                // attribute.
                if (expireDate == null)
                {
                    expireDate = string.Empty;
                }

                Element tr;
                // The match key is the spec alone, or spec, batch and expiry together when both
                // strong control and same-goods rows are on.
                if (!orderStrongControll || !allowSameGoods)
                {
                    tr = detailsElement.Q(String.Format("tr:not([deleted])[data-spec_id={0}]", specId));
                }
                else
                {
                    //同一个spec_id和过期日期
                    tr = detailsElement.Q(String.Format("tr:not([deleted])[data-spec_id={0}][data-batch_id={1}][data-expire_date='{2}']", specId, batchId, expireDate));
                }

                if (tr == null)
                {
                    Element trElement = newSpecificationsElement.Clone();
                    if (modifyCheckedOrder)
                    {
                        trElement.SetAttr("edit", false);
                    }

                    // The imported weight is per unit and is scaled by the imported quantity
                    // before binding.
                    decimal purchaseNum = row["num"].ToDecimal(0);
                    decimal goodWeight = row["weight"].ToDecimal(0);
                    row["weight"] = ModelUtils.ToAmount(goodWeight * purchaseNum);

                    // With the price right, a missing discount defaults to 1 and a missing tax
                    // rate to 0, so the full calculation below can run.
                    if (ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
                    {
                        if (discount_obj == null)
                        {
                            row["discount"] = 1M;
                        }

                        if (taxRate_obj == null)
                        {
                            row["tax_rate"] = 0M;
                        }
                    }

                    // Prices are normalized only when all eight fields are present; otherwise the
                    // row binds as imported.
                    if (row["price"] != null && row["discount"] != null && row["dis_price"] != null && row["amount"] != null 
                        && row["tax_amount"] != null && row["unit_ratio"] != null  && row["tax_price"] != null && row["tax_rate"] != null)
                    {
                        decimal price = row["price"].ToDecimal(0);
                        // A zero discount is treated as 1, so the divisions by discount below
                        // cannot divide by zero.
                        decimal discount = row["discount"].ToDecimal(0); discount = discount.Equals(0) ? 1 : discount;
                        decimal disPrice = row["dis_price"].ToDecimal(0);
                        decimal amount = row["amount"].ToDecimal(0);
                        decimal taxAmount = row["tax_amount"].ToDecimal(0);                        
                        decimal unitRate = row["unit_ratio"].ToDecimal(0);
                        decimal taxPrice = row["tax_price"].ToDecimal(0);
                        decimal tax_Rate = row["tax_rate"].ToDecimal(0);
                        price = ModelUtils.ToAmount(price).ToDecimal(0);
                        taxPrice = ModelUtils.ToAmount(taxPrice).ToDecimal(0);
                        // Mode 1 is driven by the pre-tax price. Example: price 10, discount 0.8,
                        // no discounted price and no amount, 5 units: discounted price 8, amount
                        // 40; tax rate 0.1 gives tax price 8.8 and tax amount 44. If only an
                        // amount of 40 is given, the discounted price becomes 40 / 5 = 8, so a
                        // nonzero quantity is needed.
                        if (calculatePrice == 1)
                        {
                            if (!amount.Equals(0) && disPrice.Equals(0))
                            {
                                disPrice = ModelUtils.ToAmount(amount / purchaseNum).ToDecimal(0);
                            }
                            else
                            {
                                if (disPrice.Equals(0))
                                {
                                    disPrice = ModelUtils.ToAmount(price * discount).ToDecimal(0);
                                }
                                amount = disPrice * purchaseNum;
                            }
                            row["amount"] = ModelUtils.ToAmount(amount);
                                
                            //按照价格为0，折扣不为0进行统一计算
                            price = price.Equals(0) ? disPrice / discount : price;
                            disPrice = disPrice.Equals(0) ? price * discount : disPrice;
                            discount = price.Equals(0) ? discount : disPrice / price;

                            row["price"] = ModelUtils.ToAmount(price);
                            row["dis_price"] = ModelUtils.ToAmount(disPrice);
                            row["discount"] = ModelUtils.ToAmount(discount);

                            disPrice = ModelUtils.ToAmount(disPrice).ToDecimal(0);
                                
                            taxPrice = ModelUtils.ToAmount(disPrice + disPrice * tax_Rate).ToDecimal(0);
                            row["tax_price"] = ModelUtils.ToAmount(taxPrice);
                            row["tax_amount"] = ModelUtils.ToAmount(taxPrice * purchaseNum);

                            row["unit_price"] = ModelUtils.ToAmount(price * unitRate);
                        }
                        else
                        {
                            // Mode 2 is driven by the tax-inclusive price. A zero price is first
                            // rebuilt from the amount, as amount / discount / quantity.
                            if (price.Equals(0) && !amount.Equals(0) && !purchaseNum.Equals(0))
                            {
                                price = ModelUtils.ToAmount(amount / discount / purchaseNum).ToDecimal(0);
                            }

                            // With no tax price, it is built from price, discount and tax rate.
                            // Otherwise the discounted price is backed out of it; for example,
                            // 11.3 at rate 0.13 gives 10.
                            if (taxPrice.Equals(0) && !price.Equals(0))
                            {
                                disPrice = ModelUtils.ToAmount(price * discount).ToDecimal(0);
                                taxPrice = ModelUtils.ToAmount(disPrice * (1 + tax_Rate)).ToDecimal(0);
                                row["tax_price"] = ModelUtils.ToAmount(taxPrice);
                            }
                            else
                            {
                                disPrice = ModelUtils.ToAmount(taxPrice / (1 + tax_Rate)).ToDecimal(0);
                            }

                            //amount优先计算
                            if (!amount.Equals(0))
                            {
                                disPrice = amount / purchaseNum;
                            }
                            row["dis_price"] = ModelUtils.ToAmount(disPrice);

                            //折扣优先
                            if (!price.Equals(0) && lockType == 1)//折扣保留2位数
                            {
                                discount = disPrice / price;
                                row["discount"] = ModelUtils.ToAmount(discount);
                            }

                            if (!discount.Equals(0) && lockType == 2)//价格保留2位数
                            {
                                price = disPrice / discount;
                                row["price"] = ModelUtils.ToAmount(price);
                                row["discount"] = ModelUtils.ToAmount(discount);
                            }

                            decimal unit_price = price * unitRate;
                            row["unit_price"] = ModelUtils.ToAmount(unit_price);

                            if (amount.Equals(0))
                            {
                                amount = disPrice * purchaseNum;
                            }
                            row["amount"] = ModelUtils.ToAmount(amount);

                            taxAmount = ModelUtils.ToAmount(taxPrice * purchaseNum).ToDecimal(0);
                            row["tax_amount"] = ModelUtils.ToAmount(taxAmount);
                        }
                    }

                    // The row is bound from the imported values. It is also tagged with spec,
                    // batch and expiry so later imports in the same session can find it.
                    trElement.AppendTo(detailsElement, false).Bind(row, "spec_id", "purchase.PurchaseOrder.querySpecInfoAdapter").
                        SetAttr("data-spec_id", specId, false).SetAttr("rec_id", 0, false).
                        SetAttr("data-batch_id", batchId, false).SetAttr("data-expire_date", expireDate, false).SetAttr("changed", false);

                    string baseUnitName = row["base_unit_name"].ToString();
                    if (baseUnitName == "无")
                    {
                        trElement.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0, false);
                        trElement.Field("unit_ratio").SetValue(ModelUtils.ToGoodsNum(1), false);
                    }
                    LoadPriceConfig(trElement, false);

                    // With unit colouring, a fractional num2 (num2 % 1 not 0) turns the new row
                    // green.
                    if (unitColor && row["unit_id"].ToInteger() != 0)
                    {
                        decimal auxNum = row["num2"].ToDecimal(0);
                        if (auxNum % 1 != 0)
                        {
                            trElement.SetStyleAttr("color", "green", false);
                        }
                        else
                        {
                            trElement.SetStyleAttr("color", "black", false);
                        }
                    }
                }
                else//数量叠加
                {
                    // Merge path: quantities add. Price is replaced only when is_price is set,
                    // while discount, tax rate, tax price and remark are replaced whenever the
                    // import has them. TYPE_IMPORT_CAL_TAX_PRICE then rebuilds the row.
                    decimal purchaseNum = row["num"].ToDecimal(0);
                    bool isPrice = row["is_price"].ToBool();
                    decimal price = row["price"].ToDecimal(0);
                    object remark = row["remark"];

                    tr.SetAttr("changed", false);
                    Element numElement = tr.Field("num");
                    decimal totalNum = numElement.DecimalValue + purchaseNum;
                    numElement.SetValue(ModelUtils.ToGoodsNum(totalNum), true);
                    tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(totalNum / tr.Field("unit_ratio").DecimalValue), true);
                    CalcGoodWeight(tr);
                    if (isPrice)
                    {
                        tr.Field("price").SetValue(price, false);
                    }
                    if (discount_obj != null)
                    {
                        tr.Field("discount").SetValue(discount_obj, false);
                    }
                    if (taxRate_obj != null)
                    {
                        tr.Field("tax_rate").SetValue(taxRate_obj, false);
                    }
                    if (taxPrice_obj != null)
                    {
                        tr.Field("tax_price").SetValue(taxPrice_obj, false);
                    }
                    if (remark != null)
                    {
                        tr.Field("remark").SetValue(remark, false);
                    }

                    CalcRowTotal(tr, CalType.TYPE_IMPORT_CAL_TAX_PRICE);

                    ChangeColorByNum2(tr, false);
                }
            }

            //价格改变用红色标注（根据数据库的新价格）
            if (specIDArr.Count > 0)
            {
                RowSet specPrices = DB.Rows("purchase.PurchaseOrder.getPriceBySpec", specIDArr, 2, providerID);
                detailsElement.ForEach(delegate(Element element)
                {
                    if (!specPrices.Next())
                    {
                        return true;
                    }
                    if (ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
                    {
                        Row specPrice = specPrices.CurrentRow;
                        decimal currentPrice = element.Field("price").DecimalValue;
                        decimal newPrice = specPrice["price"].ToDecimal(0);
                        if (currentPrice != newPrice)
                        {
                            element.Field("price").SetStyleAttr("color", "red", false);
                        }
                    }

                    return false;
                }, "tr:not([deleted]):not(.header)");
            }
            PurchasePriceRight(false);

            CalcGoodsTotal(CalType.TYPE_NONE);

            //列表样式设置
            detailsElement.ForEach(e => e.SetAttr("edit", "", false), "tr:not([deleted]):not(.header):not([edit])");
            detailsElement.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED, false), "tr > td > widget");
            Update();

            /////导入成功或失败提示
            if (resultERRRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "导入失败货品",
                    Head = new TupleList { { "spec_no", "商家编码" }, { "error", "错误原因" } },
                    RowTemplate = "#spec_error_temp",
                    Rows = resultERRRows
                });
            }
            else
            {
                Alert("导入完成");
            }
        }
        #endregion

        /// <summary>
        /// 保存按钮
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            #region 验证
            // Form validation, then decimal validation with field rights, then the re-entry guard,
            // then the save.
            if (!this.Validate(null, true))
            {
                return;
            }

            if (!OnCheckDecimal(true))
            {
                Alert("输入无效数据");
                return;
            }

            if (isSave == true)
            {
                return;
            }

            if (OrderSave(false) == true)
            {
                isSave = true;
                Alert("保存成功！");
            }
            else
            {
                isSave = false;
                return;
            }
            #endregion
            #region 保存后处理
            // When opened with args the window closes with IDOK; otherwise it stays open and is
            // cleared only when #after_clear is checked.
            if (args != null)
            {
                EndDialog(IDOK);
            }
            else
            {

                if (Q("#after_clear").BoolValue == true)
                {
                    reset();
                }
                // The guard is released so the next order can be saved in the same window.
                isSave = false;
            }
            #endregion
        }

        /// <summary>
        /// 提交按钮
        /// </summary>
        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            if (!this.Validate(null, true))
            {
                return;
            }

            // Submit needs at least one non-deleted row, while Save does not.
            if (!Exists("#purchase_order_detail > tr:not(.header):not([deleted])"))
            {
                Alert("请添加采购明细");
                return;
            }

            if (!OnCheckDecimal(true))
            {
                Alert("输入无效数据");
                return;
            }

            if (OrderSave(true))
            {
                Alert("提交成功！");
            }
            else
            {
                return;
            }
            #region 提交后处理
            if (args != null)
            {
                EndDialog(IDOK);
            }
            else
            {
                // After a submit in a window with no args, the form is cleared for the next order.
                reset();
            }
            #endregion
        }

        /// <summary>
        /// 重置按钮
        /// </summary>
        [Click("#btn_reset")]
        protected void OnReset()
        {
            // Clears the order, then the date and logistics-type fields. With select-all
            // warehouses on, the receiving list is reselected.
            reset();
            ForEach(e => e.SetValue(string.Empty), "[field=expect_arrive_time],[field=expect_delivery_time],[field=logistics_type]");

            if (selectAllWarehouse)
            {
                // With an expected warehouse chosen, the list is reselected once and every hidden
                // #sel_ware option except 0 is shown again. With none chosen, the list change
                // handler runs with changeWarehouse so an expected warehouse gets picked.
                int warehouseId = Q("#sel_ware").IntegerValue;
                if (warehouseId != 0)
                {
                    List<Element> warehouseListEle = A("#sel_warehouse_list option");
                    for (int i = 0; i < warehouseListEle.Count; i++)
                    {
                        Element warehouseEle = warehouseListEle[i];
                        if (!warehouseEle.GetState(ElementState.STATE_CHECKED))
                        {
                            Q("#sel_warehouse_list").Xcall("selectAll", true);

                            Element warehouse = Q("#sel_ware");
                            ForEach(delegate(Element element)
                            {
                                int id = element.AttrInt("value");
                                if (id != 0 && element.StyleAttr("display") == "none")
                                {
                                    warehouse.Q(string.Format("option[value='{0}']", id)).SetStyleAttr("display", "block");
                                }
                            }, "#sel_ware option ");

                            break;
                        }
                    }

                }
                else
                {
                    Q("#sel_warehouse_list").Xcall("selectAll", true);
                    OnSelectWarehouseListChange(Q("#sel_warehouse_list"), true);
                }
            }
        }

        /// <summary>
        /// 根据当前选择的采购单生成物料采购单
        /// </summary>
       [Click("#btn_create_material_purchase_order")]
        private void OnClickCreateMaterialOrder()
        {
            #region 检查父表
            if (Exists("[invalid]"))
            {
                bool hasPurchaseRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
                if (hasPurchaseRight)
                {
                    throw new AlertException("数据不合法，请检查！");
                }
            }

            int warehouseId = Q("#sel_ware").IntegerValue;
            if (providerID == 0)
            {
                throw new AlertException("请选择供应商");
            }

            if (warehouseId == 0)
            {
                throw new AlertException("请选择仓库");
            }

            if (modifyCheckedOrder)
            {
                if (oldWarehouseId != warehouseId)
                {
                    throw new AlertException("预计入库仓库不可修改");
                }
                string newWarehouseStr = Q("#sel_warehouse_list").StringValue;
                oldWarehouseList.ForEach(o =>
                {
                    if (newWarehouseStr.IndexOf(o) == -1)
                    {
                        throw new AlertException("收货仓库只能增加不能减少");
                    }
                });
            }

            int autoOutNum = int.Parse(DB.Cfg.Get("purchase_auto_out_num") == null ? "0" : DB.Cfg.Get("purchase_auto_out_num"));
            List<Element> detailList = A("#purchase_order_detail > tr:not(.header)");
            if (autoOutNum == 1)
            {
                for (int i = 0; i < detailList.Count; i++)
                {
                    if (detailList[i].Field("num").DecimalValue > detailList[i].Field("num3").DecimalValue && detailList[i].Field("num3").DecimalValue > 0)
                    {
                        throw new AlertException("【" + detailList[i].Field("spec_no").Value + "】大于采购申请单，未引用量" + detailList[i].Field("num3").IntegerValue + "");
                    }
                }
            }

            int creator = Q("#sel_creator").IntegerValue;
            if (creator == -2)
            {
                throw new AlertException("请添加采购员");
            }

            CalcGoodsTotal(CalType.TYPE_NONE);

            Element orderEle = Q("#purchase_order");
            Dictionary<string, object> dbfParams = orderEle.Fields(false, "warehouse_id", "contact", "telno", "receive_address", "expect_arrive_time", "expect_delivery_time",
                "purchaser_id", "logistics_id", "remark", "flag_id", "post_fee", "pay_type", "postfee_pay_type", "other_fee", "prop1", "prop2",
                "version_id", "created");

            string remark = dbfParams["remark"].ToString();
            if (remark != string.Empty && remark.Length > 255)
            {
                throw new AlertException("备注超长，请修改备注");
            }

            dbfParams["provider_id"] = providerID;

            if (args != null && args.isCopy) //复制时，重新生成采购单号
            {
                purchaseID = 0;
            }
            if (purchaseID != 0)
            {
                dbfParams["version_id"] = orderEle.GetData("version_id", 0);
            }

            dbfParams["warehouse_list"] = Q("#sel_warehouse_list").StringValue;

            //需解决单元格的错误问题
            Element schequerye = Q("#purchase_order_detail");
            schequerye.RemoveAttr("unit_price");

            bool hasRights = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);

            schequerye.ForEach(delegate(Element element)
            {
                decimal minPurchaseNum = element.Field("min_purchase_num").DecimalValue;
                decimal purchaseNum = element.Field("num").DecimalValue;
                if (purchaseNum <= 0)
                {
                    element.SetStyleAttr("color", "red");
                    throw new AlertException("采购量应大于0");
                }

                if (purchaseNum < minPurchaseNum)
                {
                    element.SetStyleAttr("color", "red");
                }
                else
                {
                    element.SetStyleAttr("color", "black");
                }

                //保存时需要获取颜色
                string a = element.Field("num").StyleAttr("background-color");
                if (!String.IsNullOrEmpty(a) && a.Equals("#ff0000"))
                {
                    element.Field("num").SetAttr("purchaseNumInvalid");
                }
                else
                {
                    element.Field("num").RemoveAttr("purchaseNumInvalid");
                }

                if (hasRights)
                {
                    decimal discount = element.Field("discount").DecimalValue;
                    if (discount <= 0)
                    {
                        throw new AlertException(element.Field("spec_no").StringValue + "折扣需要大于0");
                    }
                }

                //检测采购量
                if (modifyCheckedOrder)
                {
                    decimal stockinNum = element.GetData("stockin_num", 0.00m);
                    String spec_no = element.Field("spec_no").StringValue;
                    if (purchaseNum < stockinNum)
                    {
                        throw new AlertException("采购量需大于已入库量，商家编码：" + spec_no);
                    }
                    decimal arriveNum = element.Field("arrive_num").DecimalValue;
                    if (purchaseNum < arriveNum)
                    {
                        throw new AlertException("采购量不能小于到货量，商家编码：" + spec_no);
                    }
                }

                //价格不能为0
                if (notAllowZero)
                {
                    decimal price = element.Field("price").DecimalValue;
                    decimal taxPrice = element.Field("tax_price").DecimalValue;
                    if (calculatePrice == 1 && price == 0)
                    {
                        element.SetStyleAttr("color", "red");
                        throw new AlertException("税前单价不能为0");
                    }
                    else if (calculatePrice == 2 && taxPrice == 0)
                    {
                        element.SetStyleAttr("color", "red");
                        throw new AlertException("税后单价不能为0");
                    }
                }

                if (unitColor && element.Field("unit_id").IntegerValue != 0)
                {
                    Element auxNumElement = element.Field("num2");
                    if (auxNumElement.DecimalValue > auxNumElement.IntegerValue)
                    {
                        element.SetStyleAttr("color", "green");
                        throw new AlertException("辅助采购量不为整数");
                    }
                    else
                    {
                        element.SetStyleAttr("color", "black");
                    }
                }

                string remarks = element.Field("remark").StringValue;

                if (!string.IsNullOrEmpty(remarks) && remarks.Length > 255)
                {
                    string spec_no = element.Field("spec_no").StringValue;
                    throw new AlertException(String.Format("商家编码：{0}, 备注超长, 请修改备注", spec_no));
                }
            }, "tr[changed]:not([deleted]):not(.header)");

            List<Dictionary<string, object>> odRows = schequerye.RightFields("tr[changed]:not([deleted])", "rec_id",
                "spec_id", "num", "num2", "base_unit_id", "unit_id", "unit_ratio", "remark",
                "prop1", "prop2", "prop3", "prop4", "price", "discount", "dis_price", "tax_rate", "tax_price", "amount",
                "tax_amount", "batch_id", "expire_date", "production_date");

            List<int> deleteIDs = new List<int>();
            schequerye.ForEach(delegate(Element element)
            {
                if (element.RecId() != 0)
                {
                    deleteIDs.Add(element.RecId());
                }
            }, "tr[deleted]");

            #endregion

            #region 生成物料采购单

            // No purchaseID is sent. The create call returns an error list and a success list;
            // errors show in a modal list, and successes are looked up and shown in a non-modal
            // summary.
            dbfParams["copy"] = !(args == null);

            IDictionary createMaterials = (IDictionary)DB.Call("purchase.PurchaseOrder.createMaterialByPurchase",
                dbfParams, odRows);

            List<object> errorList = (List<object>)createMaterials["error_list"];
            List<object> successList = (List<object>)createMaterials["success_list"];
            if (errorList.Count != 0)
            {
                ErrorListParams ErrorParams = new ErrorListParams();
                ErrorParams.Title = "失败记录";
                ErrorParams.Head = new TupleList { { "no", "商家编码" }, { "name", "货品编号" }, { "error", "错误原因" } };
                ErrorParams.Rows = errorList;
                DoModal<ErrorListWindow, ErrorListParams>(null, ErrorParams);
            }
            if (successList.Count != 0)
            {                
                List<object> successInfo = (List<object>)DB.Call("purchase.PurchaseOrder.querySuccessPurchaseBomInfoForView", successList);
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "生成采购单——结果展示",
                    Head = new TupleList { { "purchase_no", "采购单编号" }, { "provider_name", "供应商名称" }, { "provider_no", "供应商编号" },{"order_type", "采购单类别"},
                        { "purchase_goods_type", "货品类别" },{"goods_type_count", "货品种类"},{ "goods_count", "货品总数" },{ "goods_fee", "货品总金额" }},
                    Rows = successInfo
                });
            }
            #endregion

            #region 提交后处理
            // The form is cleared whatever the outcome.
            reset();
            #endregion
        }

        /// <summary>
        /// 加载采购单详情
        /// </summary>
        /// <param name="purchaseID"></param>
        protected void LoadPurchaseOrder(int purchaseID)
        {
            //采购单信息
            Q("#purchase_order").Bind("purchase.PurchaseOrder.queryOneOrderInfoAdapter", purchaseID);

            Q("#purchase_order_detail").DbBind2("purchase.PurchaseOrder.queryOrderAllDetail", this.specCustHeaders, purchaseID);

            ForEach(delegate(Element e)
            {
                e.SetState(ElementState.STATE_DISABLED);
            }, "[qp=provider_id],#sel_warehouse_list,#sel_ware,[field=contact][field=telno],[field=receive_address]");

            Element detailEle = Q("#purchase_order_detail");

            // 允许编辑
            detailEle.ForEach(e => e.SetAttr("edit", ""), ":root > tr:not([deleted]):not(.header) ");
            detailEle.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), ":root > tr > td > widget");

            foreach (Element tr in detailEle.Rows())
            {
                string baseUnitName = tr.Field("base_unit_name").StringValue;
                if (baseUnitName == "无")
                {
                    tr.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                    tr.Field("unit_ratio").SetValue("1.00");
                }

                LoadPriceConfig(tr);
            }
        }

        #region 清除列表

        /// <summary>
        /// Clears totals, remark and rows and the header's rec_id and version, and sets purchaseID
        /// to 0 so the next save creates. It gives a new, empty application set and re-enables the
        /// controls locked by LoadPurchaseOrder.
        /// </summary>
        private void reset()
        {
            Q("[field=goods_fee]").SetValue(ModelUtils.ToAmount(0));
            Q("[field=other_fee]").SetValue(ModelUtils.ToAmount(0));
            Q("[field=post_fee]").SetValue(ModelUtils.ToAmount(0));
            Q("#edt_total").SetValue(ModelUtils.ToAmount(0));
            Q("[field=remark]").SetValue("");
            Q("#purchase_order_detail").ListViewClear();
            Q("#purchase_order").RemoveAttr("rec_id");
            Q("#purchase_order").RemoveAttr("data-version_id");
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(0));
            Q("#goods_count2").SetValue(ModelUtils.ToGoodsNum(0));
            Q("[field=created]").SetValue(Session.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Q("[field=tax_fee]").SetValue(ModelUtils.ToAmount(0));
            Q("#estimated_weight").SetValue(ModelUtils.ToAmount(0));
            this.purchaseID = 0;

            usePurchaseApplyIds = new HashSet<int>();

            this.ForEach(delegate(Element e)
            {
                e.SetState(ElementState.STATE_ACTIVE, ElementState.STATE_DISABLED);
            }, "[qp=provider_id],#sel_warehouse_list,#sel_ware,[field=contact][field=telno],[field=receive_address]");
        }
        #endregion

        #region 使用采购申请

        /// <summary>
        /// 打开采购申请选择界面
        /// </summary>
        [Click("#btn_use_purchase_apply")]
        [MouseClick("#btn_add_purchase_apply_single")]
        private void OnClickUsePurchaseApply()
        {
            int warehouseId = Q("#sel_ware").IntegerValue;

            if (warehouseId == 0)
            {
                Alert("请先选择仓库！");
                return;
            }

            //选择采购申请单
            PurchaseApplyParam param = new PurchaseApplyParam()
            {
                warehouseID = warehouseId,
                providerId = providerID
            };
            if (DoModal<PurchaseApplySelectWindow, PurchaseApplyParam>(null, param) == IDOK)
            {
                if (param.purchaseApplyID != 0)
                {
                    if (usePurchaseApplyIds.Contains(param.purchaseApplyID))
                    {
                        if (!Confirm("此采购申请单本次采购开单已经引用过，确认再次引用？"))
                        {
                            return;
                        }
                    }
                    usePurchaseApplyIds.Add(param.purchaseApplyID);
                }
                if (param.expectedTime != null && param.expectedTime != string.Empty)
                {
                    Q("[field=expect_arrive_time]").SetValue(param.expectedTime);
                }

                Element purchaseApplyRemark = Q("[field=remark]");
                if (!String.IsNullOrEmpty(param.purchaseApplyRemark))
                {
                    if (String.IsNullOrEmpty(purchaseApplyRemark.StringValue))
                    {
                        purchaseApplyRemark.SetValue(param.purchaseApplyRemark);
                    }
                    else
                    {
                        purchaseApplyRemark.SetValue(purchaseApplyRemark.StringValue + ";\r\n" + param.purchaseApplyRemark);
                    }
                }

                // A different provider on the application is taken only when the user has rights
                // to it; otherwise the add is abandoned after the link is already recorded.
                if (providerID != param.providerId)
                {
                    if (isHaveProviderRight(param.providerId)) 
                    {
                        providerID = param.providerId;
                        Q("#purchase_order").QP("provider_id").SetValue(param.providerId);
                        OnSelectProviderChange(Q("[qp=provider_id]"));
                    }
                    else
                    {
                        Alert("暂无该供应商权限，请重新选择!");
                        return;
                    }
                }

                AddSpecsToSpecList(warehouseId, providerID, param.specIDs, param.numArr, param.remarkArr, true);

                CalcGoodsTotal(CalType.TYPE_NONE);
            }
        }

        [MouseClick("#btn_add_purchase_apply_multiple")]
        private void OnClickUsePurchaseApplyMult()
        {
            int warehouseId = Q("#sel_ware").IntegerValue;

            if (warehouseId == 0)
            {
                Alert("请先选择仓库！");
                return;
            }

            // Any already-linked id among the picks asks once for confirmation; all ids are then
            // added.
            bool isExist = false;
            //选择多个采购申请单
            PurchaseApplyMultParam param = new PurchaseApplyMultParam()
            {
                warehouseID = warehouseId,
                providerId = providerID
            };
            if (DoModal<PurchaseApplySelectMultWindow, PurchaseApplyMultParam>(null, param) == IDOK)
            {
                if (param.purchaseApplyIDs.Count != 0)
                {
                    foreach (int id in param.purchaseApplyIDs)
                    {
                        if (usePurchaseApplyIds.Contains(id))
                        {
                            isExist = true;
                            break;
                        }
                    }

                    if (isExist && !Confirm("存在本次采购开单已经引用过的采购申请单，是否继续？"))
                    {
                        return;
                    }

                    param.purchaseApplyIDs.ForEach(id =>
                    {
                        usePurchaseApplyIds.Add(id);
                    });
                }

                // The application remarks are joined with ";" and replace the order remark; for
                // example, "a" and "b" give "a;b". With no remarks the field is cleared.
                String purchaseApplyRemark = String.Empty;
                if (param.purchaseApplyRemarks.Count != 0)
                {
                    param.purchaseApplyRemarks.ForEach(remark =>
                    {
                        purchaseApplyRemark += remark + ";";
                    });
                    purchaseApplyRemark = purchaseApplyRemark.Substring(0, purchaseApplyRemark.LastIndexOf(";"));
                }
                Q("[field=remark]").SetValue(purchaseApplyRemark);

                if (param.expectedTime != null && param.expectedTime != string.Empty)
                {
                    Q("[field=expect_arrive_time]").SetValue(param.expectedTime);
                }

                if (providerID != param.providerId)
                {
                    if (isHaveProviderRight(param.providerId))
                    {
                        providerID = param.providerId;
                        Q("#purchase_order").QP("provider_id").SetValue(param.providerId);
                        OnSelectProviderChange(Q("[qp=provider_id]"));
                    }
                    else
                    {
                        Alert("暂无该供应商权限，请重新选择!");
                        return;
                    }
                }

                AddSpecsToSpecList(warehouseId, providerID, param.specIDs, param.numArr, param.remarkArr, true);

                CalcGoodsTotal(CalType.TYPE_NONE);
            }
        }

        /// <summary>
        /// 采购明细引用
        /// </summary>
        [MouseClick("#btn_add_purchase_apply_detail")]
        private void OnClickUsePurchaseApplyDetail()
        {
            int warehouseId = Q("#sel_ware").IntegerValue;

            if (warehouseId == 0)
            {
                Alert("请先选择仓库！");
                return;
            }

            bool isExist = false;
            //选择采购申请单
            PurchaseApplyDetailSelectParam param = new PurchaseApplyDetailSelectParam()
            {
                warehouseID = warehouseId,
                provider_id = providerID
            };
            // The keys of the chosen detail map are the application ids, handled like the
            // multi-pick path; quantities come from the selected detail lines.
            if (DoModal<PurchaseApplyDetailSelectWindow, PurchaseApplyDetailSelectParam>(null, param) == IDOK)
            {
                if (param.purchaseApplyIDMapDetailNum.Count != 0)
                {
                    List<int> purchaseApplyIds = new List<int>();
                    param.purchaseApplyIDMapDetailNum.Keys.ForEach(k =>
                    {
                        purchaseApplyIds.Add(k);
                    });
                    foreach (int id in purchaseApplyIds)
                    {
                        if (usePurchaseApplyIds.Contains(id))
                        {
                            isExist = true;
                            break;
                        }
                    }

                    if (isExist && !Confirm("存在本次采购开单已经引用过的采购申请单，是否继续？"))
                    {
                        return;
                    }

                    purchaseApplyIds.ForEach(id =>
                    {
                        usePurchaseApplyIds.Add(id);
                    });
                }

                if (providerID != param.provider_id)
                {
                    if (isHaveProviderRight(param.provider_id))
                    {
                        providerID = param.provider_id;
                        Q("#purchase_order").QP("provider_id").SetValue(param.provider_id);
                        OnSelectProviderChange(Q("[qp=provider_id]"));
                    }
                    else
                    {
                        Alert("暂无该供应商权限，请重新选择!");
                        return;
                    }
                }

                AddSpecsToSpecList(warehouseId, providerID, param.specIDs, param.numArr, param.remarkArr, true);

                CalcGoodsTotal(CalType.TYPE_NONE);
            }
        }

        [Command("#history_purchase_price")]
        private void showHistroyPurchasePrice()
        {
            // Uses the selected row of the editable table, or else of the view table, so history
            // also works on checked orders.
            Element tr = Q("#purchase_order_detail").SelectedRow();
            tr = null == tr ? Q("#purchase_order_detail_view").SelectedRow() : tr;
            if (null == tr)
            {
                return;
            }
            int specId = tr.GetData("spec_id", 0);
            if (specId <= 0)
            {
                Alert("选择单品异常");
                return;
            }

            DoModal<HistoryPurchasePriceWindow, int>(null, specId);
        }
        #endregion

        #region 数值行变更

        /// <summary>
        /// A discount of 0 alerts and is reset to 1 before the row is recalculated. Invalid input
        /// keeps the focus and skips recalculation.
        /// </summary>
        [Htmlayout.LostFocus("#purchase_order_detail > tr[edit] > td[field='discount'],#purchase_order_detail > tr[edit2] > td[field='discount']")]
        private void onLostDiscountFocus(Element e)
        {
            this.lastChangeUid = e.UID;

            Element tr = e.SelectParent("tr", 0);
            string column = "discount";
            if (tr.Exists(string.Format("td[field={0}][invalid]", column))) //字段非法
            {
                e.SetState(ElementState.STATE_FOCUS);
                return;
            }

            decimal discount = e.DecimalValue;
            if (discount == 0)
            {
                Alert("折扣列需要>0");
                e.Value = ModelUtils.ToAmount(1);
            }
            CalcRowTotal(tr, CalType.TYPE_PRICE_AND_DISCOUNT);
            CalcGoodsTotal(CalType.TYPE_NONE);
        }
        /// <summary>
        /// The remark sets lastChangeUid so "apply" can copy a remark to other rows.
        /// </summary>
        [Htmlayout.EditValueChanged("#purchase_order_detail > tr > td > edit[field='remark']")]
        private void OnRemarkEdit(Element e)
        {
            this.lastChangeUid = e.UID;
        }
        /// <summary>
        /// Dispatches on the edited column. Each case calls CalcRowTotal with the type that treats
        /// this column as the given value, then refreshes the totals. An invalid cell keeps the
        /// focus and recalculates nothing.
        /// </summary>
        [Htmlayout.EditValueChanged("#purchase_order_detail > tr[edit] > td:not(.readonly),#purchase_order_detail > tr[edit2] > td:not(.readonly)")]
        private void OnValueChanged(Element e)
        {
            this.lastChangeUid = e.UID;

            Element tr = e.SelectParent("tr", 0);
            string column = e.Attr("field");
            if (tr.Exists(string.Format("td[field={0}][invalid]", column))) //字段非法
            {
                e.SetState(ElementState.STATE_FOCUS);
                return;
            }

            //选中列表左侧数值上下文动态同步数据模块

            if (column == "num")
            {
                // Editing num derives num2; for example, 24 at ratio 12 gives 2. Weight, amounts
                // and both colourings follow.
                tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").DecimalValue / tr.Field("unit_ratio").DecimalValue));

                CalcGoodWeight(tr);

                CalcRowTotal(tr, CalType.TYPE_NUM);
                CalcGoodsTotal(CalType.TYPE_NONE);
                ChangeColorByNum2(tr);
                //控制实时计算的采购量颜色
                ChangeColorByEditNum(tr);
            }
            else if (column == "num2")
            {
                // Editing num2 derives num; for example, 3 at ratio 12 gives 36.
                tr.Field("num").SetValue(ModelUtils.ToGoodsNum(tr.Field("num2").DecimalValue * tr.Field("unit_ratio").DecimalValue));

                CalcGoodWeight(tr);
                
                CalcRowTotal(tr, CalType.TYPE_NUM);
                CalcGoodsTotal(CalType.TYPE_NONE);
                ChangeColorByNum2(tr);
                //控制实时计算的采购量颜色
                ChangeColorByEditNum(tr);
            }
            else if (column == "price")
            {
                CalcRowTotal(tr, CalType.TYPE_PRICE_AND_DISCOUNT);
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
            else if (column == "discount")
            {
            }
            else if (column == "dis_price")
            {
                CalcRowTotal(tr, CalType.TYPE_DIS_PRICE);
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
            else if (column == "amount")
            {
                CalcRowTotal(tr, CalType.TYPE_AMOUNT);
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
            else if (column == "tax_rate")
            {
                CalcRowTotal(tr, CalType.TYPE_TAX_RATE);
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
            else if (column == "tax_price")
            {
                CalcRowTotal(tr, CalType.TYPE_TAX_PRICE);
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
            else if (column == "unit_price")
            {
                CalcRowTotal(tr, CalType.TYPE_UNIT_PRICE);
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
            else if (column == "tax_amount")
            {
                CalcRowTotal(tr, CalType.TYPE_TAX_AMOUNT);
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
        }
        #endregion
        #region 变更总设置

        /// <summary>
        /// The grand total includes other and post fees, so it is refreshed when either changes,
        /// unless one of them is invalid.
        /// </summary>
        [Htmlayout.EditValueChanged("#purchase_order > div > widget[field=other_fee],[field=post_fee]")]
        private void OnLostFocusTotalChange(Element e)
        {
            Element detailOrder = Q("#purchase_order");

            if (detailOrder.Exists("div>widget[field=other_fee][invalid],div>widget[field=post_fee][invalid]"))
            {
                e.SetState(ElementState.STATE_FOCUS);
            }
            else
            {
                CalcGoodsTotal(CalType.TYPE_NONE);
            }
        }
        #endregion

        /// <summary>
        /// 条码
        /// </summary>
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // Adds one unit per scan. Failures play "f", and success plays "s" when voice prompts
            // are on.
            int warehouseId = Q("#sel_ware").IntegerValue;

            if (warehouseId == 0)
            {
                Alert("请选择预计入库仓库");
                return;
            }

            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }

            String barCode = Q("#edt_barcode").StringValue.Trim();
            if (barCode == String.Empty)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            //从条码获取单品id
            GoodsBriefInfo goodsInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barCode, false);
            if (goodsInfo == null)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                Alert("没找到该条码对应的货品");
                return;
            }

            // Items whose GoodsBriefInfo has IsSuite set are rejected by barcode.
            if (goodsInfo.IsSuite)
            {
                Alert("暂不支持组合装");
                return;
            }

            int specId = goodsInfo.TargetId;

            //确定是否添加相同的商品
            Element eTr = null;
            // One matching row receives the unit. With several matching rows (strong-control
            // mode), exactly one of them must be checked.
            List<Element> sameSpecTrs = FindAll(String.Format("#purchase_order_detail>tr:not([deleted])[data-spec_id={0}]", specId));
            if (sameSpecTrs.Count == 1)
            {
                eTr = sameSpecTrs[0];
            }
            if (sameSpecTrs.Count > 1)
            {
                sameSpecTrs = sameSpecTrs.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                if (sameSpecTrs.Count == 0)
                {
                    Alert("该货品在页面中存在多条，请选中要添加数量的行");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                else if (sameSpecTrs.Count > 1)
                {
                    Alert("请不要同时选中多行货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                else
                {
                    eTr = sameSpecTrs[0];
                }
            }

            if (eTr == null)//新的
            {
                Element eTrNew = this.Q("#purchase_order_detail_new > tr").Clone();
                if (modifyCheckedOrder)
                {
                    eTrNew = Q("#purchase_order_detail_stockin_num_temp > tr").Clone().SetAttr("edit", "");
                }
                eTrNew.AppendTo(Q("#purchase_order_detail")).Bind("purchase.PurchaseOrder.querySpecInfoAdapter", warehouseId, providerID, specId)
                    .SetAttr("data-spec_id", specId).SetAttr("rec_id", 0).SetAttr("changed", "");
                string baseUnitName = eTrNew.Field("base_unit_name").StringValue;
                if (baseUnitName == "无")
                {
                    eTrNew.Field("unit_id").SetState(ElementState.STATE_DISABLED);
                    eTrNew.Field("unit_ratio").SetValue(ModelUtils.ToGoodsNum(1));
                }
                LoadPriceConfig(eTrNew);

                // A new row keeps the quantity bound by querySpecInfoAdapter; num2 and the amounts
                // are derived from it.
                eTrNew.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(eTrNew.Field("num").DecimalValue / eTrNew.Field("unit_ratio").DecimalValue));
                CalcRowTotal(eTrNew, CalType.TYPE_NUM);

                ChangeColorByNum2(eTrNew);

                eTrNew.ScrollToView(false, false);
                listViewItemSetChecked(eTrNew);
            }
            else //数目加
            {
                Element numEle = eTr.Field("num");
                numEle.SetValue(ModelUtils.ToGoodsNum(numEle.DecimalValue + 1));
                eTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(eTr.Field("num").DecimalValue / eTr.Field("unit_ratio").DecimalValue));
                CalcGoodWeight(eTr);
                CalcRowTotal(eTr, CalType.TYPE_NUM);
                eTr.SetAttr("changed", "").ScrollToView(false, false);
                listViewItemSetChecked(eTr);

                ChangeColorByNum2(eTr);
            }
            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }

            CalcGoodsTotal(CalType.TYPE_NONE);

            //清空，下次扫描新的条形码
            Q("#edt_barcode").SetValue(string.Empty);
        }

        //条码查询添加采购明细后选中
        private void listViewItemSetChecked(Element tr)
        {
            // Selects only the given row in its table, so the last added or scanned row is
            // highlighted.
            if (tr != null)
            {
                Element parent = tr.SelectParent("table", 0);
                if (parent != null)
                {
                    parent.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED);
                }
            }
        }

        #region 更新价格和折扣
        [Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            // Applies the last edited cell to every non-deleted row; the selected variant requires
            // at least one checked row.
            string selector = "#purchase_order_detail>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            string selector = "#purchase_order_detail>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        /// <summary>
        /// Copies the value of the cell identified by lastChangeUid into the same field of every
        /// matched row. It then repeats the side effects, marks the rows changed and recalculates
        /// the totals with the type for that field. Nothing happens if that cell no longer exists.
        /// </summary>
        private void OnApply(string selector)
        {
            Element editElement = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (editElement == null)
            {
                return;
            }

            string field = editElement.Attr("field");
            object value = editElement.Value;
            ForEach(delegate(Element e)
            {
                e.SetValue(value);
            }, String.Format("{0} [field={1}]", selector, field));

            if (field == "num")
            {
                ForEach(delegate(Element element)
                {
                    element.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(element.Field("num").DecimalValue / element.Field("unit_ratio").DecimalValue));
                    ChangeColorByNum2(element);
                    CalcGoodWeight(element);
                }, selector);
            }
            else if (field == "num2")
            {
                ForEach(delegate(Element element)
                {
                    element.Field("num").SetValue(ModelUtils.ToGoodsNum(element.Field("num2").DecimalValue * element.Field("unit_ratio").DecimalValue));
                    ChangeColorByNum2(element);
                    CalcGoodWeight(element);
                }, selector);
            }
            else if (field == "batch_no")
            {
                // Batch and expiry live in row data as well as in the cell, so those data values
                // are copied from the source row too.
                int batchId = editElement.SelectParent("tr",0).GetData("batch_id", 0);
                ForEach(delegate(Element e)
                {
                    e.SetData("batch_id", batchId);
                }, selector);
            }
            else if(field == "expire_date")
            {
                string expireDate = editElement.SelectParent("tr",0).GetData("expire_date", string.Empty);
                ForEach(delegate(Element e)
                {
                    e.SetData("expire_date", expireDate);
                }, selector);
            }

            ForEach(delegate(Element e)
            {
                e.SetAttr("changed", "");
            }, selector);

            // Fields without a case, such as remark, batch_no and expire_date, get no
            // recalculation.
            switch (field)
            {
                case "num":
                case "num2":
                    CalcGoodsTotal(CalType.TYPE_NUM);
                    break;
                case "price":
                case "discount":
                    CalcGoodsTotal(CalType.TYPE_PRICE_AND_DISCOUNT);
                    break;
                case "dis_price":
                    CalcGoodsTotal(CalType.TYPE_DIS_PRICE);
                    break;
                case "amount":
                    CalcGoodsTotal(CalType.TYPE_AMOUNT);
                    break;
                case "tax_rate":
                    CalcGoodsTotal(CalType.TYPE_TAX_RATE);
                    break;
                case "tax_price":
                    CalcGoodsTotal(CalType.TYPE_TAX_PRICE);
                    break;
                case "tax_amount":
                    CalcGoodsTotal(CalType.TYPE_TAX_AMOUNT);
                    break;
            }
        }
        #endregion
        #region 取得最近的单价数量（智能）



        /// <summary>
        /// Maps the clicked menu item to a price type, fetches that price per spec, and writes it
        /// into each row's pre-tax price. Every row is marked changed. The result is keyed by
        /// spec_id, so each row's spec must appear in it exactly once.
        /// </summary>
        [MouseClick("#opt_provider,#opt_wholesale,#opt_retail,#opt_member,#opt_market,#opt_lowestprice,#opt_last_price,#opt_last_second_price,#opt_low_price,#opt_custom_price7,#opt_custom_price8,#opt_cost")]
        private void OnClickPrice(Element e)
        {
            List<int> ids = new List<int>();
            Q("#purchase_order_detail").ForEach(delegate(Element element)
            {
                ids.Add(element.GetData("spec_id", 0));
                element.SetAttr("changed", "");
            }, "tr:not([deleted]):not(.header)");
            if (ids.Count <= 0)
            {
                return;
            }

            string id = e.Attr("id");
            int price_type = 0;
            switch (id)
            {
                case "opt_provider":    //最近供应商价
                    price_type = 1;
                    break;
                case "opt_last_price":    //最近采购价
                    price_type = 2;
                    break;
                case "opt_last_second_price":    //次最近采购价
                    price_type = 3;
                    break;
                case "opt_low_price":    //最低采购价
                    price_type = 4;
                    break;
                case "opt_wholesale":    //批发价
                    price_type = 5;
                    break;
                case "opt_retail":   //零售价
                    price_type = 6;
                    break;
                case "opt_member":   //会员价
                    price_type = 7;
                    break;
                case "opt_market":   //市场价
                    price_type = 8;
                    break;
                case "opt_lowestprice":  //最低售价
                    price_type = 9;
                    break;
                case "opt_custom_price7":    //自定义价格7
                    price_type = 10;
                    break;
                case "opt_custom_price8":    //自定义价格8
                    price_type = 11;
                    break;
                case "opt_cost": //成本价
                    price_type = 12;
                    break;
                default:
                    price_type = 1;
                    break;
            }

            RowSet specPrices = DB.Rows("purchase.PurchaseOrder.getPriceBySpec", ids, price_type, providerID, Q("#sel_ware").IntegerValue);
            if (specPrices.Count <= 0)
            {
                Alert("刷新价格失败!");
                return;
            }
            Dictionary<int, String> dict = new Dictionary<int, String>();
            foreach (Row specPrice in specPrices)
            {
                dict.Add((int)specPrice["spec_id"], ModelUtils.ToAmount(specPrice["price"]));
            }
            Q("#purchase_order_detail").ForEach(delegate(Element element)
            {
                element.Field("price").SetValue(dict[element.GetData("spec_id", 0)]);
            }, "tr:not([deleted]):not(.header)");
            // TYPE_PRICE_AND_DISCOUNT rebuilds each row from the new prices.
            CalcGoodsTotal(CalType.TYPE_PRICE_AND_DISCOUNT);
        }


        /// <summary>
        /// Copies a stock or sales column into the purchase quantity of every row; for example,
        /// "opt_sellcount7" uses num_7days.
        /// </summary>
        [MouseClick("#opt_tobeshipped,#opt_sellcount7,#opt_sellcount14,#opt_sellcount30,#opt_min_purchasecount")]
        private void OnClickOrderNum(Element e)
        {
            string id = e.Attr("id");
            string numName = string.Empty;
            switch (id)
            {
                case "opt_tobeshipped":
                    numName = ("sending_num");  //获取在途的值 
                    break;
                case "opt_sellcount7":
                    numName = ("num_7days");  //获取7天畅销的值 
                    break;
                case "opt_sellcount14":
                    numName = ("num_14days");  //获取14天畅销的值 
                    break;
                case "opt_sellcount30":
                    numName = ("num_month");  //获取30天畅销的值 
                    break;
                case "opt_min_purchasecount":
                    numName = ("min_purchase_num");  //获取最小采购数的值
                    break;
                default:
                    break;
            }

            Q("#purchase_order_detail").ForEach(delegate(Element element)
            {
                element.Field("num").SetValue(ModelUtils.ToGoodsNum(element.Field(numName).DecimalValue));
                element.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(element.Field("num").DecimalValue / element.Field("unit_ratio").DecimalValue));
                ChangeColorByNum2(element);
                element.SetAttr("changed", "");
                CalcGoodWeight(element);
            }, "tr:not([deleted]):not(.header)");

            CalcGoodsTotal(CalType.TYPE_NUM);
        }

        /// <summary>
        /// 价格计算模式为2时触发
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#opt_tax_provider,#opt_tax_wholesale,#opt_tax_retail,#opt_tax_member,#opt_tax_market,#opt_tax_lowestprice,#opt_tax_last_price,#opt_tax_last_second_price,#opt_tax_low_price,#opt_tax_custom_price7,#opt_tax_custom_price8,#opt_tax_cost")]
        private void OnClickTaxPrice(Element e)
        {
            List<int> ids = new List<int>();
            Q("#purchase_order_detail").ForEach(delegate(Element element)
            {
                ids.Add(element.GetData("spec_id", 0));
                element.SetAttr("changed", "");
            }, "tr:not([deleted]):not(.header)");
            if (ids.Count <= 0)
            {
                return;
            }

            string id = e.Attr("id");
            int price_type = 0;
            switch (id)
            {
                case "opt_tax_provider":    //最近供应商价
                    price_type = 1;
                    break;
                case "opt_tax_last_price":    //最近采购价
                    price_type = 2;
                    break;
                case "opt_tax_last_second_price":    //次最近采购价
                    price_type = 3;
                    break;
                case "opt_tax_low_price":    //最低采购价
                    price_type = 4;
                    break;
                case "opt_tax_wholesale":    //批发价
                    price_type = 5;
                    break;
                case "opt_tax_retail":   //零售价
                    price_type = 6;
                    break;
                case "opt_tax_member":   //会员价
                    price_type = 7;
                    break;
                case "opt_tax_market":   //市场价
                    price_type = 8;
                    break;
                case "opt_tax_lowestprice":  //最低售价
                    price_type = 9;
                    break;
                case "opt_tax_custom_price7":    //自定义价格7
                    price_type = 10;
                    break;
                case "opt_tax_custom_price8":    //自定义价格8
                    price_type = 11;
                    break;
                case "opt_tax_cost": //成本价
                    price_type = 12;
                    break;
                default:
                    price_type = 1;
                    break;
            }

            RowSet specPrices = DB.Rows("purchase.PurchaseOrder.getPriceBySpec", ids, price_type, providerID, Q("#sel_ware").IntegerValue);
            if (specPrices.Count <= 0)
            {
                Alert("刷新价格失败!");
                return;
            }

            Q("#purchase_order_detail").ForEach(delegate(Element element)
            {
                if (!specPrices.Next())
                {
                    return true;
                }
                Row specPrice = specPrices.CurrentRow;
                element.Field("tax_price").SetValue(ModelUtils.ToAmount(specPrice["price"]));
                return false;
            }, "tr:not([deleted]):not(.header)");
            CalcGoodsTotal(CalType.TYPE_OPER_PRICE);
        }
        #endregion
        #region 按警戒库存取值

        /// <summary>
        /// Works on checked rows only. autoNum returns a map keyed by the spec id as a string, and
        /// each checked spec must be in it.
        /// </summary>
        [MouseClick("#opt_alarm_count")]
        private void OnClickAlarmCount(Element e)
        {
            //list
            List<int> ids = new List<int>();
            Q("#purchase_order_detail").ForEach(delegate(Element element)
            {
                ids.Add(element.GetData("spec_id", 0));
                element.SetAttr("changed", "");
            }, "tr:not([deleted]):not(.header):checked");

            if (ids.Count <= 0)
            {
                Alert("请选择要执行采购量的单品");
                return;
            }

            //根据spec获得警戒库存采购数量
            IDictionary id_alarmcount = (IDictionary)DB.Call("purchase.PurchaseAlarm.autoNum", ids);
            if (id_alarmcount.Count <= 0)
            {
                Alert("智能采购量为0,无需采购!");
                return;
            }

            //add
            foreach (int object_id in ids)
            {
                decimal alarmNum = id_alarmcount[object_id.ToString()].ToDecimal(0);
                Element schequery = Q(String.Format("#purchase_order_detail > tr[data-spec_id={0}]", object_id));
                if (schequery != null)
                {
                    schequery.Field("num").SetValue(ModelUtils.ToGoodsNum(alarmNum));
                    schequery.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(schequery.Field("num").DecimalValue / schequery.Field("unit_ratio").DecimalValue));
                    ChangeColorByNum2(schequery);
                }
            }
            CalcGoodsTotal(CalType.TYPE_NUM);
        }
        #endregion

        /// <summary>
        /// 计算行中字段
        /// </summary>
        /// <param name="tr"></param>
        /// <param name="type">是按哪一个数据字段进行计算</param>
        private void CalcRowTotal(Element tr, CalType type)
        {
            if (!OnCheckOneTrDecimal(tr))
            {
                return;
            }

            decimal purchaseNum = tr.Field("num").DecimalValue;
            decimal price = tr.Field("price").DecimalValue;
            decimal discount = tr.Field("discount").DecimalValue; discount = discount.Equals(0) ? 1 : discount;
            decimal disPrice = tr.Field("dis_price").DecimalValue;
            decimal amount = tr.Field("amount").DecimalValue;
            decimal taxRate = tr.Field("tax_rate").DecimalValue;
            decimal taxPrice = tr.Field("tax_price").DecimalValue;
            decimal taxAmount = tr.Field("tax_amount").DecimalValue;
            decimal unitRate = tr.Field("unit_ratio").DecimalValue;
            decimal unitPrice = tr.Field("unit_price").DecimalValue;
            switch (type)
            {
                // Quantity change keeps the prices. For example, discounted price 8, tax price 8.8
                // and 5 units give amount 40 and tax amount 44.
                case CalType.TYPE_NUM:           //采购量
                    amount = disPrice * purchaseNum;
                    taxAmount = taxPrice * purchaseNum;
                    tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(taxAmount));
                    tr.Field("amount").SetValue(ModelUtils.ToAmount(amount));
                    break;
                // Price or discount change: price 10 and discount 0.8 give discounted price 8; at
                // tax rate 0.1 the tax price is 8.8; with 5 units the amounts are 40 and 44; unit
                // price is price × ratio.
                case CalType.TYPE_PRICE_AND_DISCOUNT: //税前价格、折扣
                case CalType.TYPE_UNKNOW:
                    // 按照原来采购添加货品的逻辑计算税前价格、折扣、税后价格
                    disPrice = ModelUtils.ToAmount(price * discount).ToDecimal(0);
                    tr.Field("dis_price").SetValue(disPrice);
                    tr.Field("amount").SetValue(ModelUtils.ToAmount(disPrice * purchaseNum));

                    taxPrice = ModelUtils.ToAmount(disPrice + disPrice * taxRate).ToDecimal(0);
                    tr.Field("tax_price").SetValue(taxPrice);
                    tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(taxPrice * purchaseNum));
                    tr.Field("unit_price").SetValue(ModelUtils.ToAmount(price * unitRate));
                    break;
                // The discounted price was typed; disPriceChange moves discount or price according
                // to lockType, and both taxes follow.
                case CalType.TYPE_DIS_PRICE:     //折后价格
                    disPriceChange(tr, price, discount, disPrice, unitRate);
                    tr.Field("amount").SetValue(ModelUtils.ToAmount(disPrice * purchaseNum));

                    taxPrice = ModelUtils.ToAmount(disPrice * ( 1 + taxRate)).ToDecimal(0);
                    tr.Field("tax_price").SetValue(taxPrice);
                    tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(taxPrice * purchaseNum));
                    break;
                // The amount was typed: discounted price = amount / quantity (40 / 5 = 8). A
                // non-positive quantity alerts once through lastAmount.
                case CalType.TYPE_AMOUNT:        //折后总额
                    if (purchaseNum == lastAmount)
                    {
                        lastAmount = -1;
                        return;
                    }
                    if (purchaseNum <= 0)
                    {
                        lastAmount = purchaseNum;
                        Alert("采购量必须大于0");
                        return;
                    }

                    amount = tr.Field("amount").DecimalValue;
                    //折后价格
                    disPrice = ModelUtils.ToAmount(amount / purchaseNum).ToDecimal(0);
                    tr.Field("dis_price").SetValue(disPrice);

                    disPriceChange(tr, price, discount, disPrice, unitRate);

                    //含税价格
                    taxPrice = ModelUtils.ToAmount(disPrice + disPrice * taxRate).ToDecimal(0);
                    tr.Field("tax_price").SetValue(taxPrice);
                    tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(taxPrice * purchaseNum));
                    break;
                // A tax-rate change keeps the field that drives the mode. Mode 1 keeps the
                // discounted price and recomputes tax. Otherwise the tax price is kept and the
                // discounted price is backed out; for example, 11 at 0.1 gives 10.
                case CalType.TYPE_TAX_RATE:      //税率
                    if (calculatePrice == 1)
                    {
                        //含税价格
                        taxPrice = ModelUtils.ToAmount(disPrice + disPrice * taxRate).ToDecimal(0);
                        tr.Field("tax_price").SetValue(taxPrice);
                        tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(taxPrice * purchaseNum));
                    }
                    else
                    {
                        //先根据税率计算折扣价格
                        disPrice = ModelUtils.ToAmount(taxPrice / (1 + taxRate)).ToDecimal(0);
                        tr.Field("dis_price").SetValue(disPrice);

                        disPriceChange(tr, price, discount, disPrice, unitRate);

                        tr.Field("amount").SetValue(ModelUtils.ToAmount(disPrice * purchaseNum));
                    }
                    break;
                // The tax price was typed: discounted price = tax price / (1 + rate), then the
                // amounts follow.
                case CalType.TYPE_TAX_PRICE:     //含税成交价
                    //折扣价格
                    disPrice = ModelUtils.ToAmount(taxPrice / (1 + taxRate)).ToDecimal(0);
                    tr.Field("dis_price").SetValue(disPrice);

                    disPriceChange(tr, price, discount, disPrice, unitRate);

                    //折后总价
                    tr.Field("amount").SetValue(ModelUtils.ToAmount(disPrice * purchaseNum));
                    //含税总额
                    tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(taxPrice * purchaseNum));
                    break;
                // The unit price was typed: price = unit price / ratio (30 / 12 = 2.5), so the
                // ratio must be nonzero; the rest follows from the price.
                case CalType.TYPE_UNIT_PRICE:    //辅助单位成交价
                    //采购单价
                    price = ModelUtils.ToAmount(unitPrice / unitRate).ToDecimal(0);
                    tr.Field("price").SetValue(price);

                    //折扣价格
                    disPrice = ModelUtils.ToAmount(price * discount).ToDecimal(0);
                    tr.Field("dis_price").SetValue(disPrice);

                    //折后总价
                    tr.Field("amount").SetValue(ModelUtils.ToAmount(disPrice * purchaseNum));

                    //含税单价、含税总额
                    taxPrice = ModelUtils.ToAmount(disPrice + disPrice * taxRate).ToDecimal(0);
                    tr.Field("tax_price").SetValue(taxPrice);
                    tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(taxPrice * purchaseNum));
                    break;
                case CalType.TYPE_IMPORT_CAL_DIS_PRICE: //折扣
                    break;
                // Used after tax prices are filled from a menu; it rereads tax_price from the cell
                // and works like TYPE_TAX_PRICE.
                case CalType.TYPE_OPER_PRICE:  //智能采购采单价
                    //含税单价
                    taxPrice = tr.Field("tax_price").DecimalValue;
                    //折扣价格
                    disPrice = ModelUtils.ToAmount(taxPrice / (1 + taxRate)).ToDecimal(0);
                    tr.Field("dis_price").SetValue(disPrice);

                    disPriceChange(tr, price, discount, disPrice, unitRate);

                    //折后总价
                    tr.Field("amount").SetValue(ModelUtils.ToAmount(disPrice * purchaseNum));
                    //含税总额
                    tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(taxPrice * purchaseNum));
                    break;
                // Import merge: an amount with no discounted price sets the discounted price to
                // amount / quantity; otherwise the discounted price, rebuilt from price × discount
                // when 0, sets the amount. The missing one of price and discounted price is then
                // filled, and the discount is recomputed from them.
                case CalType.TYPE_IMPORT_CAL_TAX_PRICE: //导入计算
                    // 数据的有效性： amount 和 disPrice 设置为 0 后，先根据第一个数据的有效性进行计算,进行优先级控制
                    if (!amount.Equals(0) && disPrice.Equals(0))
                    {
                        disPrice = amount / purchaseNum;
                    }
                    else
                    {
                        if (disPrice.Equals(0))
                        {
                            disPrice = ModelUtils.ToAmount(price * discount).ToDecimal(0);
                        }
                        amount = disPrice * purchaseNum;
                    }
                    tr.Field("amount").SetValue(ModelUtils.ToAmount(amount));//先根据amount计算价格

                    //按照价格为0，折扣不为0进行统一计算
                    price = price.Equals(0) ? disPrice / discount : price;
                    disPrice = disPrice.Equals(0) ? price * discount : disPrice;
                    discount = price.Equals(0) ? discount : disPrice / price;
                    tr.Field("price").SetValue(ModelUtils.ToAmount(price));
                    tr.Field("dis_price").SetValue(ModelUtils.ToAmount(disPrice));
                    tr.Field("discount").SetValue(ModelUtils.ToAmount(discount));

                    taxPrice = ModelUtils.ToAmount(disPrice + disPrice * taxRate).ToDecimal(0);
                    tr.Field("tax_price").SetValue(ModelUtils.ToAmount(taxPrice));
                    tr.Field("tax_amount").SetValue(ModelUtils.ToAmount(taxPrice * purchaseNum));

                    // 辅助采购单价随着其他改变
                    tr.Field("unit_price").SetValue(ModelUtils.ToAmount(price * unitRate));
                    break;
                // The tax amount was typed: tax price = tax amount / quantity (44 / 5 = 8.8),
                // discounted price = 8.8 / 1.1 = 8, amount = 40. A non-positive quantity alerts
                // once through lastTaxAmount.
                case CalType.TYPE_TAX_AMOUNT:
                    if (purchaseNum == lastTaxAmount)
                    {
                        lastTaxAmount = -1;
                        return;
                    }
                    if (purchaseNum <= 0)
                    {
                        lastTaxAmount = purchaseNum;
                        Alert("采购量必须大于0");
                        return;
                    }
                    //含税价格
                    taxPrice = taxAmount / purchaseNum;
                    tr.Field("tax_price").SetValue(ModelUtils.ToAmount(taxPrice));
                    //折后价格
                    disPrice = taxPrice / (1+taxRate);
                    tr.Field("dis_price").SetValue(ModelUtils.ToAmount(disPrice));

                    disPriceChange(tr, price, discount, disPrice, unitRate);
                    
                    //折后总价
                    amount = disPrice * purchaseNum;
                    tr.Field("amount").SetValue(ModelUtils.ToAmount(amount));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 根据货品档案中的参数计算货品重量
        /// </summary>
        /// <param name="e"></param>
        private void CalcGoodWeight(Element e)
        {
            if (null == e)
            {
                return;
            }
            decimal weight = 0m == e.GetData("specWeight", 0m) ? e.GetData("weight", 0m) : e.GetData("specWeight", 0m);
            if (weight <= 0.0m)
            {
                IDictionary<string, object> specDetail = (IDictionary<string, object>)DB.Call("goods.GoodsSpec.queryBySpecId", e.GetData("spec_id", 0).ToInteger());
                weight = specDetail.GetValue("weight", 0).ToDecimal(0);
                e.SetData("weight", weight);
            }
            e.Field("weight").SetValue(ModelUtils.ToAmount(e.Field("num").DecimalValue * weight));
        }
        /// <summary>
        /// 计算采购单中的总金额
        /// </summary>
        private void CalcGoodsTotal(CalType type)
        {
            //总额合法才计算采购单的总金额
            if (!OnCheckDecimal(false))
            {
                return;
            }
            decimal goodsFee = 0;
            decimal goodsCount = 0;
            decimal goodsCount2 = 0;
            decimal taxFee = 0;
            decimal totalWeight = 0;
            if (type == CalType.TYPE_OTHER)
            {
                ForEach(delegate(Element element)
                {
                    if (type.GetHashCode() > 0)
                    {
                        CalcRowTotal(element, type);
                    }
                    goodsFee += element.Field("amount").DecimalValue;
                    goodsCount += element.Field("num").DecimalValue;
                    goodsCount2 += element.Field("num2").DecimalValue;
                    taxFee += element.Field("tax_amount").DecimalValue;
                    totalWeight += element.Field("weight").DecimalValue;

                }, "#purchase_order_detail_view > tr:not([deleted]):not(.header)");
            }
            else
            {
                ForEach(delegate(Element element)
                {
                    if (type.GetHashCode() > 0)
                    {
                        CalcRowTotal(element, type);
                    }
                    goodsFee += element.Field("amount").DecimalValue;
                    goodsCount += element.Field("num").DecimalValue;
                    goodsCount2 += element.Field("num2").DecimalValue;
                    taxFee += element.Field("tax_amount").DecimalValue;
                    totalWeight += element.Field("weight").DecimalValue;

                }, "#purchase_order_detail > tr:not([deleted]):not(.header)");
            }

            this.Field("goods_fee").SetValue(ModelUtils.ToAmount(goodsFee));
            this.Field("tax_fee").SetValue(ModelUtils.ToAmount(taxFee));
            Q("#edt_total").SetValue(ModelUtils.ToAmount(this.Field("tax_fee").DecimalValue + this.Field("other_fee").DecimalValue + this.Field("post_fee").DecimalValue));
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
            Q("#goods_count2").SetValue(ModelUtils.ToGoodsNum(goodsCount2));
            Q("#estimated_weight").SetValue(ModelUtils.ToAmount(totalWeight));
        }

        /// <summary>
        /// Returns false when a header fee or any row's numeric cell is invalid. With right set,
        /// the check uses RightAndExists on the listed fields instead of the [invalid] selector.
        /// Returning true from the callback stops the row walk at the first failure.
        /// </summary>
        private bool OnCheckDecimal(bool right = false)
        {
            //检查父表
            Element detailOrder = Q("#purchase_order");

            if (detailOrder.Exists("div>widget[field=other_fee][invalid],div>widget[field=post_fee][invalid]"))
            {
                return false;
            }
            bool result = true;

            //检查行
            Element detailElement = Q("#purchase_order_detail");

            detailElement.ForEach(delegate(Element element)
            {
                if (right)
                {
                    if (element.RightAndExists("num,num2,price,discount,amount,dis_price,tax_price"))
                    {
                        result = false;
                        return true;
                    }
                }
                else
                {
                    if (element.Exists("td[field='num'][invalid],td[field='num2'][invalid],td[field='price'][invalid],td[field='discount'][invalid],td[field='amount'][invalid],td[field='dis_price'][invalid],td[field='tax_price'][invalid]"))
                    {
                        result = false;
                        return true;
                    }
                }
                return false;
            }, "tr:not([deleted]):not(.header)");

            return result;
        }

        /// <summary>
        /// Single-row form of OnCheckDecimal, used before recalculating or recolouring one row.
        /// </summary>
        private bool OnCheckOneTrDecimal(Element tr, bool right = false)
        {
            if (right)
            {
                if (tr.RightAndExists("num,num2,price,discount,amount,dis_price,tax_price"))
                {
                    return false;
                }
            }
            else
            {
                if (tr.Exists("td[field='num'][invalid],td[field='num2'][invalid],td[field='price'][invalid],td[field='discount'][invalid],td[field='amount'][invalid],td[field='dis_price'][invalid],td[field='tax_price'][invalid]"))
                {
                    return false;
                }
            }
            return true;
        }
        #region 根据辅助业务修改颜色
        /// <summary>
        /// With unit colouring on, a row with an auxiliary unit turns green when num2 is fractional
        /// and black when whole; rows on the base unit keep their colour.
        /// </summary>
        private void ChangeColorByNum2(Element tr, bool isUpdate = true)
        {
            if (unitColor)
            {
                if (!OnCheckOneTrDecimal(tr))
                {
                    return;
                }
                if (tr.Field("unit_id").IntegerValue != 0)
                {
                    Element auxNumElement = tr.Field("num2");
                    if (auxNumElement.DecimalValue > auxNumElement.IntegerValue)
                    {
                        tr.SetStyleAttr("color", "green", isUpdate);
                    }
                    else
                    {
                        tr.SetStyleAttr("color", "black", isUpdate);
                    }
                }
            }
        }
        #endregion
        //前端编辑的时候改变采购量字段颜色
        private void ChangeColorByEditNum(Element tr) {
            Element numElement = tr.Field("num");
            Element unreferencedNumElement = tr.Field("num3");
            Element safety = tr.Field("safe_stock_upper");
            Element stockcout = tr.Field("avaliable_send_num");
            decimal tip=0;
            if (unreferencedNumElement != null)
            {
                tip = unreferencedNumElement.DecimalValue;
            }
            else {
                tip = 0;
            }
            if (numElement.DecimalValue > tip && tip > 0)
            {
                tr.Field("num").SetStyleAttr("background", "yellow");
                tr.Field("num").SetAttr("title", "大于采购申请单,未引用量" + unreferencedNumElement.IntegerValue + "");

            }
            else
            {
                tr.Field("num").SetStyleAttr("background", "white");
                tr.Field("num").RemoveAttr("title");
                if (numElement.DecimalValue + stockcout.DecimalValue > safety.DecimalValue)
                {
                    tr.Field("num").SetStyleAttr("background", "red");
                    tr.Field("num").SetAttr("title", "采购量+可发库存>警戒库存上限");
                }
            }
            string a = numElement.StyleAttr("background-color");
            if (!String.IsNullOrEmpty(a) && a.Equals("#ff0000"))
            {
                numElement.SetAttr("purchaseNumInvalid");
            }
            else
            {
                numElement.RemoveAttr("purchaseNumInvalid");
            }
        }
        #region 价格配置
        /// <summary>
        /// 根据价格计算方式设置价格控件是否可编辑
        /// </summary>
        private void LoadPriceConfig(Element tr, bool isUpdate = true)
        {
            // Mode 1 locks the tax-inclusive price and amount, so the pre-tax side is entered.
            // Mode 2 locks the discounted price, so the tax-inclusive price is entered. Other
            // values lock nothing.
            switch (calculatePrice)
            {
                case 1://税后
                    tr.Field("tax_price").SetAttr("class", "readonly", isUpdate).SetState(ElementState.STATE_DISABLED, 0, isUpdate);
                    tr.Field("tax_amount").SetAttr("class", "readonly", isUpdate).SetState(ElementState.STATE_DISABLED, 0, isUpdate);
                    break;
                case 2://税前
                    tr.Field("dis_price").SetAttr("class", "readonly", isUpdate).SetState(ElementState.STATE_DISABLED, 0, isUpdate);
                    break;
                default:
                    break;
            }
        }
        #endregion
        #region 辅助单位整理
        [MouseClick("[data-int_type]")]
        private void OnClickNum2Int(Element e)
        {
            int type = e.GetData("int_type", 0);
            this.ForEach(delegate(Element element)
            {
                decimal auxNum = element.Field("num2").DecimalValue;
                // Rounding auxiliary quantities: values between 0 and 1 become 1 and non-positive
                // values become 0. Type 0 rounds up, 1 rounds down, 2 rounds half up (2.5 gives
                // 3). The base quantity is then auxNum × ratio.
                if (auxNum < 1 && auxNum > 0)
                {
                    auxNum = 1;
                }
                else if (auxNum <= 0)
                {
                    auxNum = 0;
                }
                else
                {
                    switch (type)
                    {
                        case 0:
                            auxNum = Math.Ceiling(auxNum);
                            break;
                        case 1:
                            auxNum = Math.Floor(auxNum);
                            break;
                        case 2:
                            auxNum = Math.Floor(auxNum + 0.5m);
                            break;
                        default:
                            break;
                    }
                }
                element.Field("num2").SetValue(auxNum);
                element.SetAttr("changed", "");
                element.Field("num").SetValue(ModelUtils.ToGoodsNum(element.Field("num2").DecimalValue * element.Field("unit_ratio").DecimalValue));

                ChangeColorByNum2(element);
                CalcGoodWeight(element);
            }, "#purchase_order_detail>tr:not([deleted]):not(.header)");
            CalcGoodsTotal(CalType.TYPE_NUM);
        }
        #endregion
        #region 计算

        /// <summary>
        /// 判定折后价格和折扣对应计算
        /// </summary>
        /// <param name="tr">当前行</param>
        /// <param name="price">采购单价</param>
        /// <param name="discount">折扣</param>
        /// <param name="disPrice">折后价</param>
        /// <param name="unitRate">换算比</param>
        private void disPriceChange(Element tr, decimal price, decimal discount, decimal disPrice, decimal unitRate)
        {
            if (disPrice == 0)
            {
                if (lockType == 1) //折扣优先
                {
                    tr.Field("discount").Value = ModelUtils.ToAmount(0);
                }
                else
                {
                    tr.Field("price").Value = ModelUtils.ToAmount(0);
                    tr.Field("unit_price").Value = ModelUtils.ToAmount(0);
                }
                return;
            }

            //折后价格和价格同时出发时按照顺序关系进行计算
            if (lockType == 1 && price != 0) 
            {
                discount = ModelUtils.ToAmount(disPrice / price).ToDecimal(0);
                tr.Field("discount").Value = discount;
            }
            else
            {
                if (discount == 0)
                {
                    discount = 1;
                    tr.Field("discount").Value = ModelUtils.ToAmount(discount);
                }
                price = ModelUtils.ToAmount(disPrice / discount).ToDecimal(0);
                tr.Field("price").Value = price;
                tr.Field("unit_price").Value = ModelUtils.ToAmount(price * unitRate);
            }                
        }
        #endregion

        #region 权限校验

        private bool isHaveProviderRight(int providerId)
        {
            // Asks isHaveProviderRight for the id; the application paths switch provider only when
            // it returns true.
            return DB.Call("setting.PurchaseProvider.isHaveProviderRight", providerId).ToBool();
        }

        #endregion

        #region 选择批次

        [Click(".btn_sel_batch")]
        private void OnClickSelectBatch(Element e)
        {
            // The button sits in the batch cell of a row, so the cell and row are its parent and
            // grandparent.
            Element batchTd = e.Parent;
            if (batchTd == null)
            {
                return;
            }

            Element tr = batchTd.Parent;
            if (tr == null)
            {
                return;
            }

            Element e_warehouse = Q("#sel_ware");//获取入库仓库

            int warehouseId = e_warehouse == null ? 0 : e_warehouse.IntegerValue;
            string specNo = tr.Field("spec_no").StringValue;
            bool isDefect = tr.GetData("defect", 0).ToBool();
            StockBatchSelectParams param = new StockBatchSelectParams()
            {
                //标志
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = specNo,
                Defect = isDefect
            };
            // The chosen batch goes into the cell and the row data. Setting lastChangeUid to the
            // batch cell lets "apply" copy it, and the row is marked changed.
            if (DoModal<StockBatchSelectWindow,StockBatchSelectParams>(null, param) == IDOK)
            {
                batchTd.Q("[field='batch_no']").SetValue(param.BatchNO);
                tr.SetData("batch_id", param.BatchId);
                this.lastChangeUid = tr.Field("batch_no").UID;
                tr.SetAttr("changed");
            }
        }

        [SelectChanged("[field='expire_date']")]
        protected void OnExpireChange(Element e)
        {
            this.lastChangeUid = e.UID;

            Element tr = e.SelectParent("tr", 0);
            // The expiry is kept in row data as well, because OnApply and the import matching read
            // it from there.
            tr.SetData("expire_date", e.GetValue());
            tr.SetAttr("changed", "");
        }
        #endregion

        #region 复制新增条目

        [Htmlayout.Command("#menu_copy_goods")]
        protected void OnCopyAddSpec()
        {
            // Copying a row only makes sense when one spec may occupy several rows.
            if (!allowSameGoods)
            {
                Alert("同一货品不允许多行");
                return;
            }

            Element tr = Q("#purchase_order_detail>tr:checked");
            if (tr == null)
            {
                Alert("请选择复制的货品");
                return;
            }

            // The clone is inserted after the source as an unsaved, changed row with quantity 1.
            // Its stock-in is zeroed so the delete and save checks treat it as new. OnValueChanged
            // on its num then derives num2, weight, amounts and colours.
            Element copyTr = tr.Clone();
            Q("#purchase_order_detail").Insert(copyTr, tr.Index + 1);
            copyTr.SetAttr("rec_id", 0);
            copyTr.SetAttr("changed", 1);
            copyTr.Field("num").SetValue(ModelUtils.ToGoodsNum(1));
            copyTr.Field("unit_id").SetValue(tr.Field("unit_id").IntegerValue);
            if (copyTr.Field("stockin_num") != null)
            {
                copyTr.Field("stockin_num").SetValue(ModelUtils.ToGoodsNum(0));
                copyTr.SetData("stockin_num", 0.0m);
            }
            OnValueChanged(copyTr.Field("num"));
            SelectTableRow(copyTr);
            CalcGoodsTotal(CalType.TYPE_NONE);
        }

        /// <summary>
        /// Same as listViewItemSetChecked but also scrolls the row into view; the row must sit
        /// inside a table.
        /// </summary>
        protected void SelectTableRow(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            Element parent = tr.SelectParent("table", 0);
            parent.UnselectAll();
            tr.SetState(ElementState.STATE_CHECKED);
            tr.ScrollToView(false, false);
        }
        #endregion

        #region 采购单必须使用申请单

        /// <summary>
        /// 采购单必须使用申请单
        /// </summary>
        private void PurchaseOrderMustApply(bool purchaseOrderMustApply = false)
        {
            // When the setting requires applications, every menu that adds goods without one is
            // disabled.
            if (purchaseOrderMustApply)
            {
                this.ForEach(e => e.SetState(ElementState.STATE_DISABLED), "[menu='btn_add_spec'],[menu='btn_add_suite'],[menu='btn_auto'],[menu='btn_goods_import'],[menu='btn_drp_goods_import'],[menu='btn_barcode_import']");
            }
        }
        #endregion

        /// <summary>
        /// The numeric values matter: CalcGoodsTotal recalculates rows only for values above 0, and
        /// TYPE_OTHER (-1) also makes it sum the view table instead of the editable one.
        /// </summary>
        private enum CalType
        {
            TYPE_OTHER = -1,
            TYPE_NONE = 0,
            TYPE_NUM = 1,            //采购量
            TYPE_PRICE_AND_DISCOUNT = 2, //税前价格、折扣
            TYPE_UNKNOW = 3,
            TYPE_DIS_PRICE = 4,      //折后价格
            TYPE_AMOUNT = 5,         //折后总额
            TYPE_TAX_RATE = 6,       //税率
            TYPE_TAX_PRICE = 7,      //含税成交价
            TYPE_UNIT_PRICE = 8,     //辅助单位成交价
            TYPE_IMPORT_CAL_DIS_PRICE = 9,  //导入单独计算折扣
            TYPE_OPER_PRICE = 10,      //计算价格
            TYPE_IMPORT_CAL_TAX_PRICE = 11,  //导入单独计算含折扣的税后价格
            TYPE_TAX_AMOUNT = 12//含折扣金额
        }
    }
    #endregion
}
