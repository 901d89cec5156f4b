/*
 * Loads the system settings into the setting/sys_config.html form, keeps dependent controls in
 * step while the user edits, then checks and writes back only the changed values. OnLoad reads a
 * batch of config keys and every "system" class row, pushes each row's value into the element
 * whose key attribute matches, and then replays the dependent-control handlers with isUpdate false
 * before one Update(true). The attribute-bound handlers enforce the same show/hide and
 * mutual-exclusion rules at edit time, and several also write config keys directly. onClickSave
 * walks every [key][changed] element, validates it by key, and calls setting.SysSetting.set for
 * each one. The openPopup bit field blocks saving while a shop-list popup is open, and the
 * logistics table at the end is bound, edited and saved on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections;

namespace LorreZo.Control
{
    /// <summary>
    /// The handler attributes below (SelectChanged, Click, LostFocus, PopupDismissed and others)
    /// take CSS-style selectors that refer to elements of this view. The base class receives
    /// control events and, per those attributes, calls the matching private methods.
    /// </summary>
    [Window(View = "setting/sys_config.html", Title = "系统设置", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 900, Height = 650)]
    internal class SysConfigWindow : SimpleConfigWindow
    {
        protected string selectLogisticsName = "未知";
        protected int selectLogisticsType = 0;

        /// <summary>
        /// Bit field of open shop-list popups. Bit 1 is set while a .sync_shop_list popup is open
        /// and bit 2 while a .pre_sync_shop_list popup is open. Each dismiss handler clears its own
        /// bit in a finally block. onClickSave returns at once while any bit is still set, so a
        /// save click cannot write a list that is still being edited.
        /// </summary>
        protected int openPopup;
        /// <summary>
        /// Order matters here: batch config first, then row values, then derived states that read
        /// the just-loaded control values, then one Update(true), then panel selection on a timer.
        /// Most UI calls pass false as their last argument, and the single Update(true) at the end
        /// follows them.
        /// </summary>
        protected override void OnLoad()
        {
            // Reads all the listed keys in one call. Each later read goes through GetValue with
            // its own default, so a key absent from the result falls back to 0, false or an empty
            // string instead of throwing.
            IDictionary<string, object> batchCfg = DB.Cfg.GetBatch("model_error_info_validation",
                "alloc_logistics_spec_switch",
                "wms_push_allocate_ebill_switch",
                "close_tracking_switch_show",
                "sys_split_remark_to_suborder",
                "is_show_fa_stockout_settle_typelist",
                "is_show_fa_stockin_settle_typelist",
                "sc_provider_symbol",
                "sc_spec_split_symbol",
                "sc_purchase_price_split_symbol",
                "auto_clear_zero_position_date",
                "is_clear_zero_position_date",
                "sales_special_merge_split_rule");

            int autoClearZeroPositionDate = batchCfg.GetValue("auto_clear_zero_position_date", 0).ToInteger();
            bool isClearZeroPositionDate = batchCfg.GetValue("is_clear_zero_position_date", false).ToBool();
            // Hides the date block when neither the day count is positive nor the flag is set, or
            // when the day count is negative while the flag is set. Examples: date 0 and flag
            // false hides the block; date 5 and flag false shows it; date -1 and flag true hides
            // it; date 0 and flag true shows it, because only negative counts hide.
            if (!(autoClearZeroPositionDate > 0 || isClearZeroPositionDate) || (autoClearZeroPositionDate < 0 && isClearZeroPositionDate))
            {
                Q("#show_auto_clear_zero_position_date").SetStyleAttr("display", "none", false);
                Q("#is_clear_zero_position_date").SetValue(0, false);
                // In the hidden branch the flag is written back only when it is already false; a
                // true flag paired with a negative day count leaves the stored flag untouched even
                // though the checkbox shows 0.
                if (!isClearZeroPositionDate)
                {
                    DB.Cfg.Set("is_clear_zero_position_date", false);
                }
            }
            else
            {
                Q("#show_auto_clear_zero_position_date").SetStyleAttr("display", "block", false);
                Q("#is_clear_zero_position_date").SetValue(1, false);
                // Mirror rule: the stored flag is rewritten only when it is already true, so a
                // positive day count with a false flag ticks the checkbox without changing config.
                if (isClearZeroPositionDate)
                {
                    DB.Cfg.Set("is_clear_zero_position_date", true);
                }
            }

            // When this switch is off, both log position blocks are hidden; when it is on they
            // keep the display the view gives them.
            bool modelErrorInfoValidation = batchCfg.GetValue("model_error_info_validation", false).ToBool();
            if (!modelErrorInfoValidation)
            {
                Q("#caoniao_log_position").SetStyleAttr("display", "none", false);
                Q("#pdd_log_position").SetStyleAttr("display", "none", false);
            }

            // GetValue(true) supplies true as the default, so the test button and its description
            // are hidden only when that print setting explicitly yields false.
            if (!PrintSetting.NorvitoPrintHelpTest.GetValue(true))
            {
                Q("#norvito_print_help_print_test").SetStyleAttr("display", "none", false);
                Q("#norvito_print_help_print_test_desc").SetStyleAttr("display", "none", false);
            }

            // Each of the next switches only hides its section when off; nothing here shows a
            // section, so a section that the view hides stays hidden.
            bool sys_split_remark_to_suborder = batchCfg.GetValue("sys_split_remark_to_suborder", false).ToBool();
            if (!sys_split_remark_to_suborder)
            {
                Q("#split_remark_to_suborder").SetStyleAttr("display", "none", false);
            }

            bool wms_push_allocate_ebill_switch = batchCfg.GetValue("wms_push_allocate_ebill_switch", false).ToBool();
            if (!wms_push_allocate_ebill_switch)
            {
                Q("#wms_ebill").SetStyleAttr("display", "none", false);
            }

            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, String.Empty, "#custom_price");

            // Each row carries a key and a raw value. The loop below looks up the element with the
            // same key attribute and loads the value into it, either by LoadValue or by a
            // case-specific rule.
            RowSet rows = DB.Rows("setting.SysSetting.queryByClass", "system");
            if (!batchCfg.GetValue("sales_special_merge_split_rule", false).ToBool())
            {
                Q("#merge_spilt_setting").SetStyleAttr("display", "none", false);
            }
            // The picture directory value is held back until after
            // OnSelectChangeImageServerSpeace(false) has run, because that call empties
            // #pic_contents_list and rebuilds its options. Applying the value inside the loop
            // would be wiped out.
            String picContent = String.Empty;

            // Collects the raw values of the two cost keys for changeSystemRunningInit at the end
            // of OnLoad; those keys skip LoadValue here. Dictionary.Add throws on a repeated key,
            // so the rows must not contain either key twice.
            Dictionary<String, Object> CostEvaluate = new Dictionary<string, object>();
            foreach (Row row in rows)
            {
                String key = (String)row["key"];
                Element el = Q(string.Format("[key={0}]", key));
                // A row whose key has no matching element is skipped entirely, special cases
                // included, so a setting that the view does not show never drives any dependent
                // control.
                if (el == null)
                {
                    continue;
                }
                // Cases that omit LoadValue (the cost keys, the spec switch, delay consign, the
                // production-num edit key, the SN rule, the three bitmask keys, the auto-print
                // choice, the picture directory and the goods list) only adjust other elements or
                // defer their value. Their own keyed element is not filled here.
                switch (key)
                {
                    case "goods_suite_price_compute_rate":
                    case "fa_calculate_cost_by_multiple_warehouse":
                        CostEvaluate.Add(key, row["value"]);
                        break;
                    // A nonzero value hides #sales_refund_all_into_div, the same rule
                    // changeRefundOrderType applies when the refund type dropdown changes.
                    case "sales_refund_auto_sent":
                        int value = row["value"].ToInteger();
                        if (value != 0)
                        {
                            Q("#sales_refund_all_into_div").SetAttr("hidden", String.Empty, false);
                        }
                        LoadValue(el, key, row["value"]);
                        break;
                    // Only hides the print-with-spec block when the switch is 0; the keyed element
                    // itself is left as the view sets it.
                    case "alloc_logistics_spec_switch":
                        int stockoutPrintSpecSetting = row["value"].ToInteger();
                        if (stockoutPrintSpecSetting == 0)
                        {
                            Q("#stockout_print_with_spec_setting").SetStyleAttr("display", "none", false);
                        }
                        break;
                    case "sales_refund_restore_trade_status":
                        int sales_refund_restore_trade_status_value = row["value"].ToInteger();
                        if (sales_refund_restore_trade_status_value != 0)
                        {
                            Q("#sales_refund_restore_auto_to_queue").SetAttr("hidden", String.Empty, false);
                        }
                        LoadValue(el, key, row["value"]);
                        break;
                    // A nonzero video plan hides the maximum time field.
                    // OnSelectChangeVideoPlanType keeps this in step at edit time but reacts only
                    // to 0 and 1.
                    case "sys_video_plan":
                        int sys_video_plan_value = row["value"].ToInteger();
                        if (sys_video_plan_value != 0)
                        {
                            Q("#max_video_time").SetStyleAttr("display", "none", false);
                        }
                        LoadValue(el, key, row["value"]);
                        break;
                    // Only the exact value 1 removes the delayconsign attribute from every element
                    // that carries it. Any other value leaves those elements marked, and the keyed
                    // element's value is not loaded.
                    case "wms_enable_delay_consign":
                        int enableDelayConsign = row["value"].ToInteger();
                        if (enableDelayConsign == 1)
                        {
                            A("[delayconsign]").ForEach(element2 =>
                            {
                                element2.RemoveAttr("delayconsign", false);
                            });
                        }
                        break;
                    // The lock checkbox is loaded as the inverse of the edit flag: edit 1 loads
                    // lock 0, and any other value, 0 included, loads lock 1. The edit flag's own
                    // element is not loaded.
                    case "goods_product_order_production_num_is_edit":
                        var goodsProductOrderProductionNumIsEditValue = row["value"].ToInteger();
                        var goodsProductOrderProductionNumIsLock = "goods_product_order_production_num_is_lock";
                        Element goodsProductOrderProductionNumIsLockElement = Q("[key=goods_product_order_production_num_is_lock]");
                        if (goodsProductOrderProductionNumIsEditValue == 1)
                        {
                            LoadValue(goodsProductOrderProductionNumIsLockElement, goodsProductOrderProductionNumIsLock, 0);
                        }
                        else
                        {
                            LoadValue(goodsProductOrderProductionNumIsLockElement, goodsProductOrderProductionNumIsLock, 1);
                        }
                        break;
                    case "open_strong_sn_montage_identify_rule":
                        bool open_strong_sn_montage_identify_rule_value = row["value"].ToBool();
                        if (!open_strong_sn_montage_identify_rule_value)
                        {
                            Q("#open_strong_sn_montage_identify_rule").SetStyleAttr("display", "none", false);
                        }
                        break;
                    // The value is a bit set over widgets numbered from 1. Bit 0 maps to stock=1,
                    // bit 1 to stock=2, and so on. Example: 5 is binary 101, so the widgets with
                    // stock=1 and stock=3 are checked and stock=2 is left alone. A zero or
                    // negative value checks nothing. onClickSave rebuilds the number from the
                    // checked widgets with the same mapping.
                    case "sys_available_stock":
                        int availableStockFlag = row["value"].ToInteger();
                        int availableStock = 1;
                        while (availableStockFlag > 0)
                        {
                            if ((availableStockFlag & 1) != 0)
                            {
                                // A set bit with no matching widget is skipped, so extra high bits
                                // in stored data cause no error.
                                Element widget = Q(String.Format("#condition>div>widget[stock={0}]", availableStock));
                                if (widget != null)
                                {
                                    widget.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, false);
                                }
                            }
                            availableStock++; availableStockFlag >>= 1;
                        }
                        break;
                    // Same bit-to-widget decoding as sys_available_stock, scoped to the
                    // #per_condition group.
                    case "purchase_per_alarm_stock":
                        int perAlarmStockFlag = row["value"].ToInteger();
                        int perAlarmStock = 1;
                        while (perAlarmStockFlag > 0)
                        {
                            if ((perAlarmStockFlag & 1) != 0)
                            {
                                Element widget = Q(String.Format("#per_condition>div>widget[stock={0}]", perAlarmStock));
                                if (widget != null)
                                {
                                    widget.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, false);
                                }
                            }
                            perAlarmStock++; perAlarmStockFlag >>= 1;
                        }
                        break;
                    // Stores one choice and not a bit set: the single widget under #condition
                    // whose value_type equals the stored number is checked. When no widget has
                    // that value_type, nothing is checked.
                    case "stockin_auto_print_logistics_and_consign":
                        int consignValueType = row["value"].ToInteger();
                        Element autoPrintLogisticsConsign = Q(String.Format("#condition>div>widget[value_type={0}]", consignValueType));
                        if (autoPrintLogisticsConsign != null)
                        {
                            autoPrintLogisticsConsign.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, false);
                        }
                        break;
                    // These multi-select lists take the raw stored string through SetValue and not
                    // through LoadValue.
                    case "order_fc_shop_list":
                    case "order_fc_flag_list":
                        el.SetValue(row["value"], false);
                        break;
                    // A non-empty split character disables the shop interfere-code button.
                    // OnMatchSplitCharLostFocus applies the same rule whenever the field loses
                    // focus.
                    case "goods_match_split_char":
                        LoadValue(el, key, row["value"]);
                        if (row["value"].ToString() != string.Empty)
                        {
                            Q("#btn_shop_interfere_code").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, false);
                        }
                        break;
                    // The value is compared as the string "0". Only that value hides both the open
                    // switch block and the detail block.
                    case "trade_simple_goods":
                        LoadValue(el, key, row["value"]);
                        if (row["value"].ToString() == "0")
                        {
                            Q("#div_trade_simple_goods_open").SetStyleAttr("display", "none", false);
                            Q("#div_trade_simple_goods").SetStyleAttr("display", "none", false);
                        }
                        break;
                    // Same rule as trade_simple_goods for the URL pair: only the string "0" hides
                    // both blocks.
                    case "trade_simple_url":
                        LoadValue(el, key, row["value"]);
                        if (row["value"].ToString() == "0")
                        {
                            Q("#div_trade_simple_url_open").SetStyleAttr("display", "none", false);
                            Q("#div_trade_simple_url").SetStyleAttr("display", "none", false);
                        }
                        break;
                    // Node value "1" hides the flush-and-remake option, matching
                    // OnSelectChangeAutoFlushNode.
                    case "invoice_auto_flush_red_node":
                        LoadValue(el, key, row["value"]);
                        if (row["value"].ToString() == "1")
                        {
                            Q("#flush_and_remake").SetStyleAttr("display", "none", false);
                        }
                        break;
                    // Zone supply "1" forces the allocation position mode to 1 and disables it.
                    // onClickSave rejects zone supply 1 while that mode reads "0", so the two stay
                    // consistent.
                    case "sales_stock_supply_goods_by_zone":
                        LoadValue(el, key, row["value"]);
                        if (row["value"].ToString() == "1")
                        {
                            Q("[key=stockout_order_allocation_position_mode]").SetValue(1, false).ChangeState(true, ElementState.STATE_DISABLED, false);
                        }
                        break;
                    // Display type "2" hides the tax code field; OnSelectChangePostDisPlayType
                    // shows it again for type 1.
                    case "invoice_post_display_type":
                        LoadValue(el, key, row["value"]);
                        if (row["value"].ToString() == "2")
                        {
                            Q("#invoice_post_tax_code").SetStyleAttr("display", "none", false);
                        }
                        break;
                    // The selected spec ids live in the button's value attribute, not in a keyed
                    // input. OnClickNotCalPerformanceGoodslist edits that attribute, and
                    // onClickSave reads it back for this key.
                    case "stockout_not_cal_performance_goods_values":
                        Q("#btn_not_cal_performance_goodslist").SetAttr("value", row["value"], false);
                        break;
                    case "pic_upload_content":
                        picContent = row["value"].ToString();
                        break;
                    // Only shows the warehouse block when true. A false value leaves it with
                    // whatever display the view sets, and OnClickStockinPurchaseCheckNum toggles
                    // it later.
                    case "stockin_purchase_check_num":
                        var stockinPurchaseCheckNum = row["value"];
                        LoadValue(el, key, stockinPurchaseCheckNum);
                        if (stockinPurchaseCheckNum.ToBool())
                        {
                            Q("#stockin_purchase_check_num_warehouse").SetStyleAttr("display", "block", false);
                        }
                        break;
                    // Price-last and purchase-price are mutually exclusive. When this one is on,
                    // the other is disabled and set false. Convert.ToInt32 turns null into 0 but
                    // throws on a non-numeric string, which ends OnLoad.
                    case "purchase_order_pcm_pc_price_last":
                        var purchaseOrderPriceLast = row["value"];
                        LoadValue(el, key, purchaseOrderPriceLast);
                        if (System.Convert.ToBoolean(System.Convert.ToInt32(purchaseOrderPriceLast)))
                        {
                            Q("#purchase_order_pcm_pc_purchaseprice").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, false);
                            Q("[key='purchase_order_pcm_pc_purchaseprice']").SetValue(false, false);
                        }
                        break;
                    // Mirror of the price-last case: a true purchase-price setting disables and
                    // clears price-last.
                    case "purchase_order_pcm_pc_purchaseprice":
                        var purchaseOrderPriceCheck = row["value"];
                        LoadValue(el, key, purchaseOrderPriceCheck);
                        if (System.Convert.ToBoolean(System.Convert.ToInt32(purchaseOrderPriceCheck)))
                        {
                            Q("#purchase_order_pcm_pc_price_last").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, false);
                            Q("[key='purchase_order_pcm_pc_price_last']").SetValue(false, false);
                        }
                        break;
                    // Delivery type "1" hides every element that carries the
                    // order_auto_wms_delivery_type attribute.
                    // OnSelectChangeOrderAutoWmsDeliveryType shows them again for type 2.
                    case "order_auto_wms_delivery_type":
                        LoadValue(el, key, row["value"]);
                        if (row["value"].ToString() == "1")
                        {
                            A("[order_auto_wms_delivery_type]").ForEach(element =>
                            {
                                element.SetStyleAttr("display", "none", false);
                            });
                        }
                        break;
                    // Unlike most cases, both branches set display, so the statistics type block
                    // always ends up matching the stored flag.
                    case "check_sales_volume":
                        var check_sales_volume = row["value"];
                        LoadValue(el, key, check_sales_volume);
                        if (check_sales_volume.ToBool())
                        {
                            Q("#sales_volume_statistics_type").SetStyleAttr("display", "block", false);
                        }
                        else
                        {
                            Q("#sales_volume_statistics_type").SetStyleAttr("display", "none", false);
                        }
                        break;
                    // Third bit-set key, with the same decoding as sys_available_stock but over
                    // #virtual_warehouse_stock_condition.
                    case "virtual_warehouse_available_num":
                        int virtalAvailableNumFlag = row["value"].ToInteger();
                        int virtalAvailableNum = 1;
                        while (virtalAvailableNumFlag > 0)
                        {
                            if ((virtalAvailableNumFlag & 1) != 0)
                            {
                                Element widget = Q(String.Format("#virtual_warehouse_stock_condition>div>widget[stock={0}]", virtalAvailableNum));
                                if (widget != null)
                                {
                                    widget.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, false);
                                }
                            }
                            virtalAvailableNum++; virtalAvailableNumFlag >>= 1;
                        }
                        break;
                    default:
                        LoadValue(el, key, row["value"]);
                        break;
                }
                // 因为下拉中的子项是有序号和文本，值为其他数据，取到的value属性不符合，而下拉列表选中的子项会给对应的dropdown的old_value属性进行赋值
                if (el.AttrExists("value_type_auto_dropdown"))
                {
                    // Runs for every matched element after its case, including the cases that
                    // skipped LoadValue, so those dropdowns still get old_value from their current
                    // first child's text.
                    el.SetAttr("old_value", el.Child(0).GetText(), false);
                }
            }
            // Rebuilds the Taobao picture directory options with isUpdate false. It returns early
            // unless image_server_type is 1, and it clears #pic_contents_list, which is why
            // picContent is applied only after it.
            OnSelectChangeImageServerSpeace(false);
            if (picContent != string.Empty)
            {
                Q("#pic_contents_list").SetValue(picContent, false);
                // old_value is taken from the first child's text right after the value is set,
                // following the same dropdown rule as the loop above.
                Q("#pic_contents_list").SetAttr("old_value", Q("#pic_contents_list").Child(0).GetText(), false);
            }

            // The handlers below recompute dependent states from the values just loaded and pass
            // isUpdate false where they accept it. changeUpdateLogisticsNoAutoMerge has no such
            // parameter and updates immediately.
            OnSelectChangeWeightExceedType(Q("[key='stockout_alarm_weight_exceed_type']"), false);
            OnSelectChangeImageServerType(Q("[key='image_server_type']"), false);
            // The Init variant works from the CostEvaluate values and does no server check, unlike
            // changeSystemRunning, which runs on user edits and can revert the selection.
            changeSystemRunningInit(Q("[key='fa_system_running_cost']"), CostEvaluate, false);
            // Both typelist switches default to 0 (hidden) when absent from the batch result.
            changeFaStockinSettleTypelist(batchCfg.GetValue("is_show_fa_stockin_settle_typelist", 0).ToBool(), false);
            changeFaStockoutSettleTypelist(batchCfg.GetValue("is_show_fa_stockout_settle_typelist", 0).ToBool(), false);
            changeUpdateLogisticsNoAutoMerge(Q("[key='raw_refund_update_logistics_no_auto_merge']"));

            // Fills the preview labels of the three parsing symbols. The spec split symbol is
            // stored as an index and turned into its character by getSplitSymbol. Every element
            // with the #sc_spec_split_symbol_label id is updated, while the other two keys' raw
            // strings go to a single label each.
            string[] keys = new string[] { "sc_provider_symbol", "sc_spec_split_symbol", "sc_purchase_price_split_symbol" };
            keys.ForEach(key =>
            {
                if ("sc_spec_split_symbol".Equals(key))
                {
                    A("#sc_spec_split_symbol_label").ForEach(label =>
                    {
                        label.SetValue(getSplitSymbol(batchCfg.GetValue(key, 0).ToInteger()), false);
                    });
                }
                else
                {
                    Q(string.Format("#{0}_label", key)).SetValue(batchCfg.GetValue(key, string.Empty), false);
                }
            });
            // OnClickScOpen decides from the loaded checkbox and allow_sc_open whether the stall
            // controls show. pushWmsLogisticsNoSetting(false) binds and fills the logistics table.
            OnClickScOpen();
            OnSelectChangeInvoiceRemarkOptionalContent();
            pushWmsLogisticsNoSetting(false);
            // This option is always disabled on load, whatever value the loop loaded into it.
            Q("[key='stockout_print_logistics_before_consign']").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, false);

            Update(true);
            // Panel selection runs on a 1 ms timer, after Update(true). When args equals
            // "purchase", the purchase panel is selected. When args is null, the first panel whose
            // display style is "block" is selected. Any other args value selects nothing. Each
            // branch breaks at its first match.
            Htmlayout.Window.SetTimeout(() =>
            {
                List<Element> allPanel = A("[panel]");
                foreach (var item in allPanel)
                {
                    // Display is read per panel, so panels hidden by the earlier steps are never
                    // chosen by the null-args branch.
                    var itemDisplay = item.StyleAttr("display");
                    var itemPanel = item.Attr("panel");
                    if (args != null && "purchase".Equals(args) && "purchase".Equals(itemPanel))
                    {
                        item.SetAttr("selected", String.Empty);
                        item.PostEvent(BehaviorEvents.ACTIVATE_CHILD, IntPtr.Zero, 0);
                        break;
                    }
                    if (args == null && "block".Equals(itemDisplay))
                    {
                        item.SetAttr("selected", String.Empty);
                        item.PostEvent(BehaviorEvents.ACTIVATE_CHILD, IntPtr.Zero, 0);
                        break;
                    }
                }
            }, 1, false);
        }

        /// <summary>
        /// 清除0库存货位天数配置显示与隐藏
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='is_clear_zero_position_date']")]
        private void OnSelectChangeClearZeroPositionDate(Element e)
        {
            // Turning the option on shows both date blocks. A stored day count of -1, the off
            // value written by the other branch, is reset to 0 both in the field and in config.
            // Turning it off hides the blocks and writes -1 at once, without waiting for the save
            // button. OnLoad treats a negative count with the flag set as off.
            bool isAutoClear = e.BoolValue;
            if (isAutoClear)
            {
                Q("#show_auto_clear_zero_position_date").SetStyleAttr("display", "block", false);
                Q("#show_is_clear_exist_default_position").SetStyleAttr("display", "block", false);
                int date = DB.Cfg.Get("auto_clear_zero_position_date", -1);
                if (date == -1)
                {
                    Q("#auto_clear_zero_position_date").SetValue(0, true);
                    DB.Cfg.Set("auto_clear_zero_position_date", 0);
                }
            }
            else
            {
                Q("#show_auto_clear_zero_position_date").SetStyleAttr("display", "none", false);
                Q("#show_is_clear_exist_default_position").SetStyleAttr("display", "none", false);
                DB.Cfg.Set("auto_clear_zero_position_date", -1);
            }
        }
        #region 同步指定店铺列表

        /// <summary>
        /// 同步指定店铺列表 - 确认选择
        /// </summary>
        /// <param name="e"></param>
        [PopupDismissed(".sync_shop_list")]
        private void OnSelectChangeSyncShopList(Element e)
        {
            // Keeps every shop in at most one .sync_shop_list. Example: this list becomes "3,5,7"
            // while another list holds "5,9". Shop 5 is reported with its option text and the
            // other list's sync time caption, and this list is reset to "3,7". The value is split
            // on commas and compared as plain strings.
            try
            {
                var thisElement = e;
                string currentKey = thisElement.Attr("key");
                String multiValue = thisElement.StringValue;
                // 取消所有
                if (multiValue == string.Empty)
                {
                    return;
                }

                List<Element> keyElements = thisElement.A("popup widget option");
                string[] newValues = multiValue.Split(',');
                // Other lists are told apart by key, so lists that share this element's key are
                // skipped as well.
                var otherShopList = A(".sync_shop_list").FindAll(f => !f.Attr("key").Equals(currentKey));
                List<string> allSelectedShop = new List<string>();
                List<string> alerts = new List<string>();
                foreach (var et in otherShopList)
                {
                    if (et.StringValue == null || et.StringValue == string.Empty)
                    {
                        continue;
                    }
                    string[] values = et.StringValue.Split(',');
                    // The time shown in the alert is the caption of the disabled element in the
                    // other list's parent.
                    string preSyncTime = et.Parent.Q("[disabled='disabled'] caption").Text;
                    List<string> selectedShopNames = new List<string>();
                    foreach (var value in values)
                    {
                        bool isSelected = newValues.Contains(value);
                        if (!isSelected)
                        {
                            continue;
                        }
                        // A conflicting id without a matching option still gets removed; it only
                        // drops out of the alert's name list.
                        Element element = keyElements.Find(m => m.Attr("value") == value);
                        if (element != null)
                        {
                            selectedShopNames.Add(element.Text);
                        }
                        allSelectedShop.Add(value);
                    }
                    if (selectedShopNames.Count > 0)
                    {
                        alerts.Add(string.Format("店铺： {0} 已经设置在同步时间为 {1} 的特殊处理店铺列表中，请取消后再添加！", string.Join(",", selectedShopNames), preSyncTime));
                    }
                }
                if (alerts.Count > 0)
                {
                    Alert(string.Join("\n", alerts), false);
                }
                if (allSelectedShop.Count > 0)
                {
                    // Except is a set difference, so besides removing the conflicts it also
                    // collapses duplicate ids in the new value.
                    thisElement.SetValue(String.Join(",", newValues.Except(allSelectedShop)));
                }
            }
            finally
            {
                // Runs on the early return for an empty selection and on exceptions too, so a
                // failed dismiss cannot leave bit 1 set and block saving.
                openPopup = openPopup & ~1;
            }
        }

        [UpdatePopupUI(".sync_shop_list")]
        private void OpenSelectChangeSyncShopList(Element e)
        {
            // Fires when the popup UI is shown, marking it open until the dismiss handler clears
            // the bit.
            openPopup = openPopup | 1;
        }
        #endregion

        #region 预同步指定店铺列表

        /// <summary>
        /// 同步指定店铺列表 - 确认选择
        /// </summary>
        /// <param name="e"></param>
        [PopupDismissed(".pre_sync_shop_list")]
        private void OnSelectChangePreSyncShopList(Element e)
        {
            // Same conflict removal as the sync shop lists, with one difference: the alert names
            // the other list by its 1-based position among all .pre_sync_shop_list elements
            // instead of by a caption. Example: when the current list is second and conflicts with
            // the third, the alert names entry 3.
            try
            {
                var thisElement = e;
                string currentKey = thisElement.Attr("key");
                String multiValue = thisElement.StringValue;
                // 取消所有
                if (multiValue == string.Empty)
                {
                    return;
                }

                List<Element> keyElements = thisElement.A("popup widget option");
                string[] newValues = multiValue.Split(',');
                var otherShopList = A(".pre_sync_shop_list");
                List<string> allSelectedShop = new List<string>();
                List<string> alerts = new List<string>();
                var index = 0;
                foreach (var et in otherShopList)
                {
                    // The counter advances before the current-key skip, so positions follow
                    // document order including the current list.
                    index = index + 1;
                    if (et.Attr("key").Equals(currentKey))
                    {
                        continue;
                    }
                    if (et.StringValue == null || et.StringValue == string.Empty)
                    {
                        continue;
                    }
                    string[] values = et.StringValue.Split(',');
                    string preSyncTime = string.Format("预同步特殊处理店铺（第{0}条）", index);
                    List<string> selectedShopNames = new List<string>();
                    foreach (var value in values)
                    {
                        bool isSelected = newValues.Contains(value);
                        if (!isSelected)
                        {
                            continue;
                        }
                        Element element = keyElements.Find(m => m.Attr("value") == value);
                        if (element != null)
                        {
                            selectedShopNames.Add(element.Text);
                        }
                        allSelectedShop.Add(value);
                    }
                    if (selectedShopNames.Count > 0)
                    {
                        alerts.Add(string.Format("店铺： {0} 已经设置在预同步时间为 {1} 的预同步特殊处理店铺列表中，请取消后再添加！", string.Join(",", selectedShopNames), preSyncTime));
                    }
                }
                if (alerts.Count > 0)
                {
                    Alert(string.Join("\n", alerts), false);
                }
                if (allSelectedShop.Count > 0)
                {
                    thisElement.SetValue(String.Join(",", newValues.Except(allSelectedShop)));
                }
            }
            finally
            {
                // Clears bit 2 on every exit path, as in the sync-list handler.
                openPopup = openPopup & ~2;
            }
        }
        [UpdatePopupUI(".pre_sync_shop_list")]
        private void OpenSelectChangePreSyncShopList(Element e)
        {
            openPopup = openPopup | 2;
        }
        #endregion

        /// <summary>
        /// 采购订单是否按照最新单价采购
        /// </summary>
        /// <param name="e"></param>
        [Click("[key='purchase_order_pcm_pc_price_last']")]
        private void OnClickPurchaseOrderPriceLastCheck(Element e)
        {
            // Checking price-last disables purchase-price and unchecks it. Unchecking only
            // re-enables purchase-price and does not restore its earlier value.
            if (e.BoolValue)
            {
                Q("#purchase_order_pcm_pc_purchaseprice").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                Q("[key='purchase_order_pcm_pc_purchaseprice']").SetValue(false, true);
            }
            else
            {
                Q("#purchase_order_pcm_pc_purchaseprice").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// 订单自动流转外仓发货方式切换时显示或隐藏相关配置
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='order_auto_wms_delivery_type']")]
        private void OnSelectChangeOrderAutoWmsDeliveryType(Element e)
        {
            // Type 1 hides and type 2 shows the elements that carry the
            // order_auto_wms_delivery_type attribute. Any other value leaves them as they are.
            int loseType = e.IntegerValue;
            if (loseType == 1)
            {
                A("[order_auto_wms_delivery_type]").ForEach(element =>
                {
                    element.SetStyleAttr("display", "none", true);
                });
            }
            else if (loseType == 2)
            {
                A("[order_auto_wms_delivery_type]").ForEach(element =>
                {
                    element.SetStyleAttr("display", "block", true);
                });
            }
        }

        /// <summary>
        /// 视频方案切换时显示或隐藏最大视频时长
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='sys_video_plan']")]
        private void OnSelectChangeVideoPlanType(Element e)
        {
            // Plan 0 shows and plan 1 hides the maximum video time field. OnLoad hides it for any
            // nonzero plan.
            int loseType = e.IntegerValue;
            if (loseType == 0)
            {
                Q("#max_video_time").SetStyleAttr("display", "block", true);
            }
            else if (loseType == 1)
            {
                Q("#max_video_time").SetStyleAttr("display", "none", true);
            }
        }
        /// <summary>
        /// 采购订单是否按照采购价采购
        /// </summary>
        /// <param name="e"></param>
        [Click("[key='purchase_order_pcm_pc_purchaseprice']")]
        private void OnClickPurchaseOrderPriceCheck(Element e)
        {
            // Mirror of OnClickPurchaseOrderPriceLastCheck: checking purchase-price disables and
            // clears price-last.
            if (e.BoolValue)
            {
                Q("#purchase_order_pcm_pc_price_last").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                Q("[key='purchase_order_pcm_pc_price_last']").SetValue(false, true);
            }
            else
            {
                Q("#purchase_order_pcm_pc_price_last").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// 是否勾选销量信息
        /// </summary>
        /// <param name="e"></param>
        [Click("[key='check_sales_volume']")]
        private void OnClicSalesVolumeCheck(Element e)
        {
            // Toggles the statistics type block. onClickSave refuses formula 2 for
            // check_pre_supply_goods_num_formula unless this box is checked.
            if (e.BoolValue)
            {
                Q("#sales_volume_statistics_type").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#sales_volume_statistics_type").SetStyleAttr("display", "none", true);
            }
        }

        /// <summary>
        /// 发票打印配置
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='invoice_post_display_type']")]
        private void OnSelectChangePostDisPlayType(Element e)
        {
            // Type 1 shows and type 2 hides the tax code field. Other values leave it unchanged.
            int selectType = e.IntegerValue;
            if (selectType == 1)
            {
                Q("#invoice_post_tax_code").SetStyleAttr("display", "block", true);
            }
            else if (selectType == 2)
            {
                Q("#invoice_post_tax_code").SetStyleAttr("display", "none", true);
            }
        }
        /// <summary>
        /// 开启档口模式
        /// </summary>
        [Click("[key='sc_open']")]
        private void OnClickScOpen()
        {
            // Called by the checkbox click and once from OnLoad. The stall controls show only when
            // the box is on and the allow_sc_open config is true. The save path rejects sc_open
            // outright when allow_sc_open is false.
            if (Q("[key='sc_open']").GetValue().ToBool() && DB.Cfg.Get("allow_sc_open", false))
            {
                Q("#sc_open_control").SetStyleAttr("display", "block", false);
            }
            else
            {
                Q("#sc_open_control").SetStyleAttr("display", "none", false);
            }
        }

        /// <summary>
        /// 处理图片服务器类型下拉切换，显示对应的配置区块
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='image_server_type']")]
        private void OnSelectChangeImageServerType(Element e)
        {
            // The event entry point always passes true; OnLoad calls the two-argument overload
            // with false.
            OnSelectChangeImageServerType(e, true);
        }
        private void OnSelectChangeImageServerType(Element e, bool isUpdate = true)
        {
            // Type 0 shows the tx block and hides tb; type 1 does the reverse. Any other value
            // leaves both as they are.
            int selectedValue = e.IntegerValue;
            if (selectedValue == 0)
            {
                Q("#image_server_type_tx").SetStyleAttr("display", "block", isUpdate);
                Q("#image_server_type_tb").SetStyleAttr("display", "none", isUpdate);
            }
            else if (selectedValue == 1)
            {
                Q("#image_server_type_tb").SetStyleAttr("display", "block", isUpdate);
                Q("#image_server_type_tx").SetStyleAttr("display", "none", isUpdate);
            }
        }

        /// <summary>
        /// 处理选好淘宝对应的图片空间后显示出其配置
        /// </summary>
        [SelectChanged("[key='pic_upload_space_taobao']")]
        [Click("#btn_contents_download")]
        private void OnSelectChangeImageServerSpeace()
        {
           // Also bound to the download button, so a click rebuilds the directory list for the
           // currently selected picture space.
           OnSelectChangeImageServerSpeace(true);
        }

        /// <summary>
        /// 根据发票备注可选内容显示前缀和货品标签配置
        /// </summary>
        [SelectChanged("[key='invoice_remark_optional_content']")]
        private void OnSelectChangeInvoiceRemarkOptionalContent()
        {
            // The multi-select value is checked as a plain string: containing "1" shows the prefix
            // block and containing "4" shows the goods label block. Both are tested by substring,
            // not by a split list.
            string val = Q("[key='invoice_remark_optional_content']").StringValue;
            Q("#invoice_remark_prefix").SetStyleAttr("display", val.Contains("1") ? "block" : "none", false);
            Q("#invoice_remark_goods_label").SetStyleAttr("display", val.Contains("4") ? "block" : "none", false);
        }

        /// <summary>
        /// Does nothing unless image_server_type is 1. Otherwise it empties the directory popup and
        /// value first, then stops when no shop is selected (id 0). For a selected shop it decodes
        /// the JSON list of spaces and appends one option per space, using Name as the text and ID
        /// as the value.
        /// </summary>
        private void OnSelectChangeImageServerSpeace(bool isUpdate = true)
        {
            int imageServerType = Q("[key='image_server_type']").IntegerValue;
            if (imageServerType != 1)
            {
                return;
            }
            int shop_id = Q("#pic_space_list").IntegerValue;
            Element element = Q("#pic_contents_list popup");
            element.Clear(true);
            Q("#pic_contents_list").SetValue(string.Empty, isUpdate);
            if (shop_id == 0)
            {
                return;
            }
            try
            {
                string spaceData = (string)DB.Call("setting.Shop.getPicSpaceByShopId", shop_id);
                List<Object> picSpaces = (List<Object>)CommonUtil.JSON.SafeDecode(spaceData, null);
                foreach (var space in picSpaces)
                {
                    OrderedDictionary<String, Object> subSpaces = (OrderedDictionary<String, Object>)space;
                    element.Append(new Element("option", subSpaces["Name"]).SetAttr("value", subSpaces["ID"]));
                }
            }
            catch (Exception ex)
            {
                Alert("淘宝图片空间获取失败：" + ex.Message, false);
            }
        }

        /// <summary>
        /// 根据序号获取解析符
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string getSplitSymbol(int index)
        {
            // Maps the stored index to its separator: 0 gives "/", 1 gives "-", 2 gives "#", 3
            // gives "*", and any other index falls back to "/". OnLoad's label fill and
            // onClickSave's distinct-symbols check both use it.
            string splitSymbol = "/";
            switch (index)
            {
                case 0:
                    splitSymbol = "/";
                    break; 
                case 1:
                    splitSymbol = "-";
                    break;
                case 2:
                    splitSymbol = "#";
                    break;
                case 3:
                    splitSymbol = "*";
                    break;
                default:
                    splitSymbol = "/";
                    break;
            }
            return splitSymbol;
        }

        /// <summary>
        /// 退换单类型
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#refund_order_type")]
        private void changeRefundOrderType(Element e)
        {
            // Any nonzero type hides #sales_refund_all_into_div and type 0 shows it by removing
            // the hidden attribute. OnLoad applies the same rule from sales_refund_auto_sent.
            int refundHideType = e.IntegerValue;
            if (refundHideType != 0)
            {
                Q("#sales_refund_all_into_div").SetAttr("hidden", String.Empty, true);
            }
            else
            {
                Q("#sales_refund_all_into_div").RemoveAttr("hidden");
            }
        }
        [SelectChanged("#sales_refund_restore_trade_status")]
        private void changeRefundRestoreTradeStatus(Element e)
        {
            // Only value 1 hides the auto-to-queue block and every other value shows it. OnLoad
            // hides it for any nonzero value.
            int restoreType = e.IntegerValue;
            if (restoreType == 1)
            {
                Q("#sales_refund_restore_auto_to_queue").SetAttr("hidden", String.Empty, true);
            }
            else
            {
                Q("#sales_refund_restore_auto_to_queue").RemoveAttr("hidden");
            }
        }
        /// <summary>
        /// 当化零为整比例选中商品成本时，需要显示执行仓库
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='goods_suite_price_compute_rate']")]
        private void changeGoodsSuitePriceComputeRate(Element e)
        {
            // Rate 4 shows the execute warehouse block only when
            // fa_calculate_cost_by_multiple_warehouse is true in config at the time of the change.
            // changeSystemRunningInit uses the loaded row value for the same test instead.
            int val = e.IntegerValue;
            if (val == 4 && DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false))
            {
                Q("#execute_warehouse").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#execute_warehouse").SetStyleAttr("display", "none", true);
            }
        }

        /// <summary>
        /// 已合并退换单再与订单合并时，开启了"同买家昵称物流单号不同退换单不自动合并"配置时才显示
        /// </summary>
        /// <param name="e"></param>
        [ButtonStateChanged("[key='raw_refund_update_logistics_no_auto_merge']")]
        private void changeUpdateLogisticsNoAutoMerge(Element e)
        {
            // Value 1 shows the same-buyer-nick option and anything else hides it. OnLoad also
            // calls this once.
            int val = e.IntegerValue;
            if (val == 1)
            {
                Q("#same_buyer_nick_unmerge").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#same_buyer_nick_unmerge").SetStyleAttr("display", "none", true);
            }
        }
        /// <summary>
        /// 失去焦点事件处理：采购入库检查指定单据类型
        /// </summary>
        /// <param name="el"></param>
        [LostFocus("[key='stockin_check_production_date_order_type']")]
        protected void OnMatchCheckProductionDateOrderLostFocus(Element el)
        {
            // Keeps the enable checkbox in step with the order type list on focus loss: an empty
            // list unchecks it and writes 0, and a non-empty list checks it and writes 1. Both
            // writes go straight to config without waiting for the save button.
            if (string.IsNullOrEmpty(Q("[key=stockin_check_production_date_order_type]").StringValue))
            {
                Q("[key=stockin_check_production_date]").SetValue(false, true);
                DB.Cfg.Set("stockin_check_production_date", 0);
            }
            else
            {
                Q("[key=stockin_check_production_date]").SetValue(true, true);
                DB.Cfg.Set("stockin_check_production_date", 1);
            }
        }

        /// <summary>
        /// 选择启用事件处理：采购入库检查指定单据类型
        /// </summary>
        /// <param name="el"></param>
        [ButtonStateChanged("[key='stockin_check_production_date']")]
        protected void OnChangeStockinCheckProductionDate(Element el)
        {
            // Unchecking clears the order type list and its config. Checking fills in the default
            // "2,10" in both the field and config.
            if (Q("[key=stockin_check_production_date]").StringValue == "0")
            {
                Q("[key=stockin_check_production_date_order_type]").SetValue(null, true);
                DB.Cfg.Set("stockin_check_production_date_order_type", string.Empty);
            }
            else
            {
                Q("[key=stockin_check_production_date_order_type]").SetValue("2,10", true);
                DB.Cfg.Set("stockin_check_production_date_order_type", "2,10");
            }
        }
        /// <summary>
        /// 失去焦点事件处理：其它入库需要检验的单据类型
        /// </summary>
        /// <param name="el"></param>
        [LostFocus("[key='stockin_inspect_order_type']")]
        protected void OnMatchInspectOrderLostFocus(Element el)
        {
            // Same focus-loss pairing as the production date check, for the other-inspect
            // checkbox.
            if (string.IsNullOrEmpty(Q("[key=stockin_inspect_order_type]").StringValue))
            {
                Q("[key=stockin_other_inspect]").SetValue(false, true);
                DB.Cfg.Set("stockin_other_inspect", 0);
            }
            else
            {
                Q("[key=stockin_other_inspect]").SetValue(true, true);
                DB.Cfg.Set("stockin_other_inspect", 1);
            }
        }

        /// <summary>
        /// 选择启用事件处理：其它入库需要检验的单据类型 ，
        /// 添加检验时，所有交小件（辅料）类单据均在检验范围内（交小件、采购小件入库、容器上架、内部小件）
        /// </summary>
        /// <param name="el"></param>
        [ButtonStateChanged("[key='stockin_other_inspect']")]
        protected void OnChangeStockinOtherInspect(Element el)
        {
            // Checking fills the default "2,5,10,13,20" and unchecking clears the list; each
            // change is written to config right away.
            if (Q("[key=stockin_other_inspect]").StringValue == "0")
            {
                Q("[key=stockin_inspect_order_type]").SetValue(null, true);
                DB.Cfg.Set("stockin_inspect_order_type", string.Empty);
            }
            else
            {
                Q("[key=stockin_inspect_order_type]").SetValue("2,5,10,13,20", true);
                DB.Cfg.Set("stockin_inspect_order_type", "2,5,10,13,20");
            }
        }

        /// <summary>
        /// 选择启用事件处理：打印时跳过已经打印过的单据
        /// </summary>
        /// <param name="el"></param>
        [ButtonStateChanged("[key='stock_print_skip_block_print']")]
        protected void OnChangeStockPrintSkipBlockPrint(Element el)
        {
            // Skip-printed and allow-block-print are mutually exclusive. Turning one on unchecks
            // the other and marks it changed, so onClickSave's [key][changed] pass also writes the
            // other's false value.
            if (Q("[key=stock_print_skip_block_print]").StringValue == "1")
            {
                Q("[key=stock_print_allow_block_print]").SetValue(false, true).SetAttr("changed", string.Empty, true);
            }
        }

        /// <summary>
        /// 选择启用事件处理：允许未打印快递单/出仓单的打印包裹单/打印包裹单出装箱单
        /// </summary>
        /// <param name="el"></param>
        [ButtonStateChanged("[key='stock_print_allow_block_print']")]
        protected void OnChangeStockPrintAllowBlockPrint(Element el)
        {
            // Mirror of OnChangeStockPrintSkipBlockPrint.
            if (Q("[key=stock_print_allow_block_print]").StringValue == "1")
            {
                Q("[key=stock_print_skip_block_print]").SetValue(false, true).SetAttr("changed", string.Empty, true);
            }
        }

        /// <summary>
        /// 失去焦点事件处理：其它入库批次效期控制-单据类型
        /// </summary>
        /// <param name="el"></param>
        [LostFocus("[key='other_stockin_must_batch_expire_date_type']")]
        protected void OnSelectChangeOtherMustBatchExpireDateType(Element el)
        {
            // Three linked controls: master switch, order type and goods type. A type of "0" turns
            // the master off and clears the goods type. Any other type turns the master on and,
            // when the goods type is "0", defaults it to "3". Every change is also written to
            // config immediately.
            if (Q("[key=other_stockin_must_batch_expire_date_type]").StringValue == "0")
            {
                Q("[key=other_stockin_must_batch_expire_date]").SetValue(false, true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date", 0);
                Q("[key=other_stockin_must_batch_expire_date_select]").SetValue(null, true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date_select", string.Empty);

            }
            else
            {
                Q("[key=other_stockin_must_batch_expire_date]").SetValue(true, true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date", 1);
                if (Q("[key=other_stockin_must_batch_expire_date_select]").StringValue == "0")
                {
                    Q("[key=other_stockin_must_batch_expire_date_select]").SetValue("3", true);
                    DB.Cfg.Set("other_stockin_must_batch_expire_date_select", "3");
                }
            }
        }
        /// <summary>
        /// 失去焦点事件处理：其它入库批次效期控制-按货品类型
        /// </summary>
        /// <param name="el"></param>
        [LostFocus("[key='other_stockin_must_batch_expire_date_select']")]
        protected void OnSelectChangeOtherMustBatchExpireDateSelect(Element el)
        {
            // Mirror for the goods type: "0" turns the master off and clears the order type.
            // Otherwise the master goes on and an order type of "0" is defaulted to "7".
            if (Q("[key=other_stockin_must_batch_expire_date_select]").StringValue == "0")
            {
                Q("[key=other_stockin_must_batch_expire_date]").SetValue(false, true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date", 0);
                Q("[key=other_stockin_must_batch_expire_date_type]").SetValue(null, true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date_type", string.Empty);

            }
            else
            {
                Q("[key=other_stockin_must_batch_expire_date]").SetValue(true, true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date", 1);
                if (Q("[key=other_stockin_must_batch_expire_date_type]").StringValue == "0")
                {
                    Q("[key=other_stockin_must_batch_expire_date_type]").SetValue("7", true);
                    DB.Cfg.Set("other_stockin_must_batch_expire_date_type", "7");
                }
            }
        }
        /// <summary>
        /// 选择启用事件处理：其它入库批次效期控制
        /// </summary>
        /// <param name="e"></param>
        [ButtonStateChanged("[key='other_stockin_must_batch_expire_date']")]
        protected void OnSelectChangeOtherMustBatchExpireDate(Element e)
        {
            // Master off clears both type fields. Master on always sets the defaults "15" and "3",
            // overwriting any earlier choice.
            if (Q("[key=other_stockin_must_batch_expire_date]").StringValue == "0")
            {
                Q("[key=other_stockin_must_batch_expire_date_type]").SetValue(null, true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date_type", string.Empty);
                Q("[key=other_stockin_must_batch_expire_date_select]").SetValue(null, true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date_select", string.Empty);

            }
            else {
                Q("[key=other_stockin_must_batch_expire_date_type]").SetValue("15", true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date_type", "15");
                Q("[key=other_stockin_must_batch_expire_date_select]").SetValue("3", true);
                DB.Cfg.Set("other_stockin_must_batch_expire_date_select", "3");
            }
        }

        /// <summary>
        /// 此事件只是为了在配置有变更（日志需要检测）的时候，补偿激活修改按钮
        /// </summary>
        /// <param name="e"></param>
        [KeyUp("[key='goods_match_split_char']")]
        private void onGoodsMatchSplitCharChange(Element e, KeyArguments evt)
        {
            // Typing in the split character field enables the save button and marks the field
            // changed, so the [key][changed] pass in onClickSave includes it.
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            e.SetAttr("changed", true, true);
        }

        /// <summary>
        /// 会计科目设置-财务：财务结算设置改变时，需要联动“进财账款结算单获取方式”的值
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='fa_settle_cost_type']")]
        private void OnSelectChangeSettleCostType(Element e)
        {
            // Passes the element looked up again by key; changeSettleCostType reads the controls
            // by id and does not use its argument.
            changeSettleCostType(Q("[key='fa_settle_cost_type']"));
        }

        /// <summary>
        /// 会计科目设置-财务：当财务结算设置，进财账款结算单生成模式为“自动/完全自动”时，需要检查财务结算开关是否打开
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='fa_system_running_cost']")]
        private void OnSelectChangeSystemRunning(Element e)
        {
            // Same pattern: changeSystemRunning ignores its argument and reads
            // #fa_system_running_cost itself.
            changeSystemRunning(Q("[key='fa_system_running_cost']"));
        }

        /// <summary>
        /// 状态加载时，处理状态联动
        /// </summary>
        /// <param name="e"></param>
        private void changeSystemRunning(Element e)
        {
            // Validates the new running mode with the server first. On failure the control reverts
            // to the value saved in config, an alert shows the server message, and nothing else
            // changes. Modes 0 and 2 clear and disable the three settle controls and mark them
            // changed. Any other mode sets the settle type to "0", enables it, and runs
            // changeSettleCostType, which can itself revert the type to 1.
            int runningValue = Q("#fa_system_running_cost").GetValue().ToInteger();
            int saveCost = DB.Cfg.Get("fa_system_running_cost", 0);
            IDictionary<string, object> rs = (IDictionary<string, object>)DB.Call("setting.SysSetting.checkSystemRunningCostConfig", runningValue);
            if (!(bool)rs["success"])
            {
                Q("#fa_system_running_cost").SetValue(saveCost, true);
                Alert((string)rs["msg"], false);
                return;
            }
            if (runningValue == 0 || runningValue == 2)
            {
                Q("#fa_settle_cost_type").SetValue(string.Empty, true).SetAttr("changed", "1", true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                Q("#fa_stockin_settle_typelist").SetValue(string.Empty, true).SetAttr("changed", "1", true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                Q("#fa_stockout_settle_typelist").SetValue(string.Empty, true).SetAttr("changed", "1", true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
            }
            else
            {
                Q("#fa_settle_cost_type").SetValue("0", true).SetAttr("changed", "1", true).SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
                changeSettleCostType(Q("#fa_settle_cost_type"));
            }
            // Mode 2 forbids suite rate 4: the rate is reset to "0" and marked changed, cost price
            // is disabled and the execute warehouse block is hidden. Other modes re-enable cost
            // price and show the block only for rate 4 with multi-warehouse costing.
            int rate = Q("[key=goods_suite_price_compute_rate]").GetValue().ToInteger();
            if (runningValue == 2)
            {
                if (rate == 4)
                {
                    Q("[key=goods_suite_price_compute_rate]").SetValue("0", true).SetAttr("changed", String.Empty, true);
                }
                Q("#cost_price").SetAttr("disabled", true, true);
                Q("#execute_warehouse").SetStyleAttr("display", "none", true);
            }
            else
            {
                if (rate == 4 && DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false))
                {
                    Q("#execute_warehouse").SetStyleAttr("display", "block", true);
                }
                else
                {
                    Q("#execute_warehouse").SetStyleAttr("display", "none", true);
                }
                Q("#cost_price").RemoveAttr("disabled", true);
            }
        }
        /// <summary>
        /// Load-time version of changeSystemRunning. It does no server check and does not mark the
        /// settle controls changed, so merely opening the window queues none of them for saving.
        /// For modes 0 and 2 it sets the settle type to "2" instead of empty. The rate and
        /// multi-warehouse flag come from the collected row values, not from the controls.
        /// </summary>
        private void changeSystemRunningInit(Element e, Dictionary<string, object> SystemRunningInitDic, bool isUpdate = true)
        {
            int runningValue = Q("#fa_system_running_cost").GetValue().ToInteger();
            if (runningValue == 0 || runningValue == 2)
            {
                Q("#fa_settle_cost_type").SetValue("2", true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, isUpdate);
                Q("#fa_stockin_settle_typelist").SetValue(string.Empty, true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, isUpdate);
                Q("#fa_stockout_settle_typelist").SetValue(string.Empty, true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, isUpdate);
            }
            else
            {
                int cost_type_value = Q("#fa_settle_cost_type").GetValue().ToInteger();
                // Settle type 0 clears and disables both type lists, and type 1 enables them.
                // Other values leave the lists in their loaded state.
                if (cost_type_value == 0)
                {
                    Q("#fa_stockin_settle_typelist").SetValue(string.Empty, true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, isUpdate);
                    Q("#fa_stockout_settle_typelist").SetValue(string.Empty, true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, isUpdate);
                }
                else if (cost_type_value == 1)
                {
                    Q("#fa_stockin_settle_typelist").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, isUpdate);
                    Q("#fa_stockout_settle_typelist").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, isUpdate);
                }
            }
            int rate = SystemRunningInitDic.GetValue("goods_suite_price_compute_rate", 0).ToInteger();
            bool multiple = SystemRunningInitDic.GetValue("fa_calculate_cost_by_multiple_warehouse", false).ToBool();
            if (runningValue == 2)
            {
                if (rate == 4)
                {
                    // This reset is marked changed, so a stored rate 4 under mode 2 is written
                    // back as 0 on the next save.
                    Q("[key=goods_suite_price_compute_rate]").SetValue("0", false).SetAttr("changed", String.Empty, isUpdate);
                }
                Q("#cost_price").SetAttr("disabled", true, isUpdate);
                Q("#execute_warehouse").SetStyleAttr("display", "none", isUpdate);
            }
            else
            {
                if (rate == 4 && multiple)
                {
                    Q("#execute_warehouse").SetStyleAttr("display", "block", isUpdate);
                }
                else
                {
                    Q("#execute_warehouse").SetStyleAttr("display", "none", isUpdate);
                }
                Q("#cost_price").RemoveAttr("disabled", isUpdate);
            }
        }

        /// <summary>
        /// 状态加载时，处理进财账款结算单获取方式联动
        /// </summary>
        /// <param name="e"></param>
        private void changeSettleCostType(Element e)
        {
            // Only type 0 is checked with the server. On failure the type is set to 1 and an alert
            // shows, and the return skips the list updates below. Type 0 clears and disables both
            // lists. Type 1 enables them and keeps their values. Both branches mark the lists
            // changed.
            int runningValue = Q("#fa_system_running_cost").GetValue().ToInteger();
            int cost_type_value = Q("#fa_settle_cost_type").GetValue().ToInteger();
            if (cost_type_value == 0)
            {
                IDictionary<string, object> rs = (IDictionary<string, object>)DB.Call("setting.SysSetting.checkSettleCostTypeConfig", runningValue, cost_type_value);
                if (!(bool)rs["success"])
                {
                    Q("#fa_settle_cost_type").SetValue(1, true);
                    Alert((string)rs["msg"], false);
                    return;

                }
            }
            if (cost_type_value == 0)
            {
                Q("#fa_stockin_settle_typelist").SetValue(string.Empty, true).SetAttr("changed", "1", true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                Q("#fa_stockout_settle_typelist").SetValue(string.Empty, true).SetAttr("changed", "1", true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
            }
            else if (cost_type_value == 1)
            {
                Q("#fa_stockin_settle_typelist").SetAttr("changed", "1", true).SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
                Q("#fa_stockout_settle_typelist").SetAttr("changed", "1", true).SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// 会计科目设置-入库：当账款流程图配置了入库完全自动生成结算单时，才启动适用入库类型设置
        /// </summary>
        private void changeFaStockinSettleTypelist(bool isShowConfig, bool isUpdate = true)
        {
            // Toggles only the .sot1 options inside #fa_stockin_settle_typelist, leaving the
            // control itself alone.
            Element e = Q("#fa_stockin_settle_typelist");
            if (isShowConfig)
                e.A(".sot1").ForEach(element =>
                {
                    element.SetStyleAttr("display", "block", isUpdate);
                });
            else
                e.A(".sot1").ForEach(element =>
                {
                    element.SetStyleAttr("display", "none", isUpdate);
                });
        }

        /// <summary>
        /// 会计科目设置-出库：当账款流程图配置了出库完全自动生成结算单时，才启动适用出库类型设置
        /// </summary>
        private void changeFaStockoutSettleTypelist(bool isShowConfig, bool isUpdate = true)
        {

            // Unlike the stockin version, .sot2 is matched across the whole document and not
            // inside #fa_stockout_settle_typelist.
            if (isShowConfig)
                A(".sot2").ForEach(element =>
                {
                    element.SetStyleAttr("display", "block", isUpdate);
                });
            else
                A(".sot2").ForEach(element =>
                {
                    element.SetStyleAttr("display", "none", isUpdate);
                });
        }

        /// <summary>
        /// 称重状态加载时，处理联动
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='stockout_alarm_weight_exceed_type']")]
        private void OnSelectChangeWeightExceedType(Element e)
        {
            // Event entry point with isUpdate true; OnLoad passes false.
            OnSelectChangeWeightExceedType(e, true);
        }
        private void OnSelectChangeWeightExceedType(Element e, bool isUpdate = true)
        {
            // The chosen type is signalled by attributes on body: value 0 keeps only weightover, 1
            // keeps only percentover, and any other value removes both.
            int val = e.IntegerValue;
            Element body = Q("body");
            if (val == 0)
            {
                body.RemoveAttr("percentover", isUpdate);
                body.RemoveAttr("comprehensive", isUpdate);
                body.SetAttr("weightover", isUpdate);
            }
            else if (val == 1)
            {
                body.RemoveAttr("weightover", isUpdate);
                body.RemoveAttr("comprehensive", isUpdate);
                body.SetAttr("percentover", isUpdate);
            }
            else
            {
                body.RemoveAttr("weightover", isUpdate);
                body.RemoveAttr("percentover", isUpdate);
            }
        }

        /// <summary>
        /// 发票设置，根据【发票红冲节点】判断是否显示【相同原因红冲后重新生成发票】
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[key='invoice_auto_flush_red_node']")]
        private void OnSelectChangeAutoFlushNode(Element e)
        {
            // Node 1 forces the red-flush type to "1", marks it changed and hides the remake
            // option. Node 2 shows the option. Other values change nothing.
            int val = e.IntegerValue;
            if (val == 1)
            {
                Q("[key=invoice_auto_flush_red_type]").SetValue("1", true).SetAttr("changed", String.Empty, true);
                Q("#flush_and_remake").SetStyleAttr("display", "none", true);
            }
            else if (val == 2)
            {
                Q("#flush_and_remake").SetStyleAttr("display", "block", true);
            }
        }

        /// <summary>
        /// 关闭设置窗口并打开审单黑名单窗口
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_goto_blacklist")]
        private void OnClickGoToBlackList(Element e)
        {
            // Without the blacklist right, an alert shows and the window stays open. Otherwise
            // this dialog ends with 1 before MainWindow is asked through Xcall to reopen the
            // blacklist window.
            if (!ModelUtils.HasRight("setting_policy_blacklist"))
            {
                Alert("无审单黑名单权限");
                return;
            }
            EndDialog(1);
            Htmlayout.Window.FromName("MainWindow").Xcall("ReOpen", "BlackListWindow");
        }

        /// <summary>
        /// 设置-退换货管理-补发商品自动上传软件备注模板：点击按钮弹出补发商品自动上传软件备注模板设置弹窗
        /// </summary>
        [Click("#btn_sales_reissue_auto_upload_remark_template")]
        private void OnClickReSalesRemarkTemplate()
        {
            // The sub-window edits its own data; once it closes, the save button is enabled
            // unconditionally, whatever the sub-window returned.
            DoModal<ReSalesRemarkTemplateEditWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 店铺干扰码
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_shop_interfere_code")]
        private void OnClickInterfereCode(Element e)
        {
            // Same pattern as the remark template: modal editor, then the save button is enabled.
            DoModal<ShopInterfereCodeWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        [Click("#btn_user_define_stock_spec")]
        private void OnClickUserDefineStockSpec(Element e)
        {
            // Same modal-then-enable-save pattern for the user-defined stock spec editor.
            DoModal<UserDefinedStockSpecWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 配置JIT订单自动化
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_jit_order_automate_config")]
        private void OnClickJitOrderAutomateConfig(Element e)
        {
            DoModal<JitOrderAutomateConfigWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 退款自动备注
        /// </summary>
        [Click("#btn_set_refund_remark_template")]
        private void OnClickRefuneRemarkTemplate()
        {
            DoModal<RefundRemarkTemplateEditWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 智能匹配快递规则
        /// </summary>
        [Click("#btn_goto_smart_match_consign_rule")]
        private void OnClickSmartMatchConsignRule()
        {
            DoModal<SmartMatchConsignRuleWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        ///  库存不足的商品确认人设置
        /// </summary>
        [Click("#purchase_order_check_stock")]
        private void OnClickPurchaseCheckStock()
        {
            DoModal<PurchaseOrderCheckStockWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 快递策略配置
        /// </summary>
        [Click("#btn_goto_qic_config")]
        private void OnClickQicConsign()
        {
            DoModal<QicConfigWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        ///  自动配置归集金额的备注关键词设置
        /// </summary>
        [Click("#invoice_discount")]
        private void OnClickInvoiceDiscount()
        {
            DoModal<FaRawDiscountKeywordWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 发票配置
        /// </summary>
        [Click("#invoice_setting")]
        private void OnClickInvoiceSetting()
        {
            DoModal<InvoiceSettingWindow, object>();
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 商品匹配解析截取符内容发生变更，需要在失去焦点时候激活或禁用店铺商家编码
        /// </summary>
        /// <param name="el"></param>
        [LostFocus("[key='goods_match_split_char']")]
        protected void OnMatchSplitCharLostFocus(Element el)
        {
            // An empty split character enables the interfere-code button and a non-empty one
            // disables it, the rule OnLoad applies to the stored value.
            string s = el.StringValue;
            if (s == string.Empty)
            {
                Q("#btn_shop_interfere_code").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            }
            else
            {
                Q("#btn_shop_interfere_code").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
            }
        }

        /// <summary>
        /// 预售策略配置
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_presell_time_strategy")]
        private void OnClickPresellTimeStrategy(Element e)
        {
            // Unlike most sub-window buttons, this one does not enable the save button afterwards.
            DoModal<PresellTimeRuleWindow, Object>();
        }

        /// <summary>
        /// 二次SN商品同步配置
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_second_sn_goods")]
        private void OnClickSecondSnGoods(Element e)
        {
            // Also leaves the save button state as it is after the modal closes.
            DoModal<GoodsSnSyncWindow, object>();
        }

        /// <summary>
        /// 排除勾稽/定金计算绩效金额的货品 选择框
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_not_cal_performance_goodslist")]
        private void OnClickNotCalPerformanceGoodslist(Element e)
        {
            // The button's value attribute holds comma-separated spec ids. Empty entries are
            // dropped, and int.Parse throws on any non-numeric entry.
            string specIdValue = e.Attr("value");
            String[] array = specIdValue == null ? null : specIdValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> specIds = new List<int>();
            if (array != null)
            {
                foreach (string idStr in array)
                {
                    specIds.Add(int.Parse(idStr));
                }
            }
            GoodsSpecSelectParams modalParams = new GoodsSpecSelectParams
            {
                Multiple = true,
                SpecIds = specIds,
                AllowEmpty = true,
                IsFlowChart = false
            };
            // The selection comes back through the same params object. Only a result of 1 writes
            // modalParams.SpecIds back as a comma-joined list and marks the button changed. The
            // save button is enabled either way.
            int rt = DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, modalParams);
            if (rt == 1)
            {
                e.SetAttr("value", string.Join(",", modalParams.SpecIds)).SetAttr("changed", String.Empty);
            }
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 按计划售后退货入库仓库选择策略
        /// </summary>
        /// <param name="e"></param>
        [Click("#btn_sales_refund_return_warehouse")]
        private void OnClickRefundReturnWarehouseStrategy(Element e)
        {
            int mode = Q("[key=sales_refund_return_warehouse_mode]").IntegerValue;
            // The mode is narrowed to byte for the window's parameter type, so values above 255
            // wrap.
            DoModal<RefundReturnWarehouseStrategyWindow, byte>(null, (byte)mode);
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// 库存货位与商品唯一
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#stock_position_goods_uniq")]
        private void OnSelectChangeGoodsUniq(Element e)
        {
            // Any nonzero uniqueness setting disables and unchecks pick-default-position; 0 only
            // re-enables it and does not restore its value.
            int val = e.IntegerValue;
            if (val != 0)
            {
                Q("#stock_goods_pick_default_position").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                Q("#stock_goods_pick_default_position").SetValue(false, true);
            }
            else
            {
                Q("#stock_goods_pick_default_position").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// 选择客服通设置-查找库存功能字段显示-popup.dismiss,最多只能选择三个
        /// </summary>
        /// <param name="e"></param>
        [PopupDismissed("[key='search_inventory_function_fields_display']")]
        private void OnSelectChangeFieldsDisplay(Element e)
        {
            // The value must name 1 to 3 fields. An empty value counts as 0 and is reset to "1"
            // after an alert. More than three keeps the first three in order: "1,2,3,4,5" becomes
            // "1,2,3", and the Substring drops the trailing comma. onClickSave repeats the count
            // check silently.
            int num = 0;
            string stringValue = e.StringValue;
            string[] newValues = stringValue.Split(',');
            if (stringValue != string.Empty)
            {
                num = newValues.Length;
            }
            if (num == 0)
            {
                Alert("客服通设置-查找库存功能字段显示：最少需要选择一个功能字段显示");
                e.SetValue("1", true);
            }
            else if (num > 3)
            {
                Alert("客服通设置-查找库存功能字段显示：最多只能选择三个功能字段显示");
                string strValue = string.Empty;
                for (int i = 0; i < 3; i++)
                {
                    strValue += newValues[i]+','; 
                }
                e.SetValue(strValue.Substring(0,strValue.Length -1), true);
            }
        }
        /// <summary>
        /// 点击保存
        /// </summary>
        [Click("#btn_save")]
        private void onClickSave()
        {
            // Saving is refused while a shop-list popup is open, so its dismiss handler can finish
            // conflict removal first.
            if (openPopup != 0)
            {
                return;
            }
            // Records each key already handled in this pass. When several changed elements share a
            // key, only the first is validated and written.
            Dictionary<string, bool> setCfg = new Dictionary<string, bool>();
            // 任一配置校验失败时不关闭窗口
            bool flag = true;
            // 是否需要弹出开启同步提示
            bool echelon = false;
            // 是否是店铺列表
            bool isShopList = false;

            // 打包出库出错解除码与开启多人打包发货条码指令不能相同
            string stockSalesPackConsignUnblockCode = Q("[key=stock_sales_pack_consign_unblock_code]").StringValue;
            string stockoutPackageStartBarcodeInstruction = Q("[key=stockout_package_start_barcode_instruction]").StringValue;
            // The clash is checked only when both codes are non-empty; an empty code never
            // conflicts.
            if (!string.IsNullOrEmpty(stockSalesPackConsignUnblockCode) && !string.IsNullOrEmpty(stockoutPackageStartBarcodeInstruction)
                && stockSalesPackConsignUnblockCode == stockoutPackageStartBarcodeInstruction)
            {
                Alert("打包出错解除码与开启多人打包发货条码指令不能相同!");
                return;
            }
            // These cross-field checks run before any write, so a conflict aborts the whole save
            // and leaves every setting untouched.
            int rawRefundOperationAutoMerge = Q("[key='raw_refund_update_logistics_no_auto_merge']").GetValue().ToInteger();
            int splitRefundAndOrder = Q("[key='sales_refund_split_by_trade_order']").GetValue().ToInteger();
            if (rawRefundOperationAutoMerge == 1 && splitRefundAndOrder == 1)
            {
                Alert("退换单自动合并和自动拆分配置不允许同时勾选");
                return;
            }

            int preStockinOrderSplitByRefund = Q("[key='pre_stockin_order_split_by_refund']").GetValue().ToInteger();
            int refundForceAutoRelationStockinOrder = Q("[key='refund_force_auto_relation_stockin_order']").GetValue().ToInteger();
            if (preStockinOrderSplitByRefund == 1 && refundForceAutoRelationStockinOrder == 1)
            {
                Alert("<支持同一个预入库单根据退换单拆分成多个>和<同物流单号多仓库预入库单能和同一个退换单自动关联>不允许同时勾选");
                return;
            }

            bool taobaoDiscountTradeAutoWms = Q("[key='taobao_discount_trade_auto_wms']").GetValue().ToBool();
            string taobaoDiscountTradeAutoWmsCode = Q("[key='taobao_discount_trade_auto_wms_code']").GetValue().ToString();
            bool taobaoShoppingBonusTradeAutoWms = Q("[key='taobao_shopping_bonus_trade_auto_wms']").GetValue().ToBool();
            string taobaoShoppingBonusTradeAutoWmsCode = Q("[key='taobao_shopping_bonus_trade_auto_wms_code']").GetValue().ToString();
            // The two warehouse codes must differ only when both auto-WMS switches are on.
            if (taobaoDiscountTradeAutoWms && taobaoShoppingBonusTradeAutoWms && taobaoDiscountTradeAutoWmsCode.Equals(taobaoShoppingBonusTradeAutoWmsCode))
            {
                Alert("淘宝有价优惠券订单自流转发货仓库编码和淘宝购物金订单自流转发货仓库编码不能相同！");
                return;
            }

            // Runs once per element carrying both key and changed. Each case computes value, the
            // shared checks after the switch apply, and setting.SysSetting.set writes it under
            // class "system". A return inside the lambda leaves only the current element's
            // callback. Elements written before a failing one stay written, and flag false then
            // keeps the dialog open.
            ForEach(element =>
            {
                string name = element.Attr("key");
                if (setCfg.ContainsKey(name))
                {
                    return;
                }

                setCfg[name] = true;
                object value;
                switch (name)
                {
                    case "alipay_account_check_file_interval":
                    case "stockout_order_auto_file_interval":
                    case "stockin_order_auto_file_interval":
                    case "jit_refund_file_interval":
                    case "jit_order_file_interval":
                    case "jit_instant_order_file_interval":
                    case "order_refund_file_interval":
                    case "order_file_interval":
                    case "specific_cost_interval":
                        value = element.GetValue();
                        // Every auto-archive interval must be at least 90; smaller values stop
                        // this key's write and keep the dialog open.
                        if (value.ToInteger() < 90)
                        {
                            Alert("自动归档时间最小为90天");
                            flag = false;
                            return;
                        }
                        break;
                    case "auto_clear_zero_position_date":
                        value = element.GetValue();
                        // Day count capped at 60; zero and negative values pass this check.
                        if (value.ToInteger() > 60)
                        {
                            Alert("自动清除0库存货位天数最大为60天");
                            flag = false;
                            return;
                        }
                        break;
                    case "open_wms_stock_spec_detail":
                        value = element.GetValue();
                        // Value 1 only adds an informational alert; the value is still written.
                        if (value.ToInteger() == 1)
                        {
                            Alert("首次开启需要初始化库存，夜间执行该任务，请您次日查看");
                        }
                        break;
                    case "stock_cost_detail_interval":
                        value = element.GetValue();
                        if (value.ToInteger() > 120)
                        {
                            Alert("自动归档时间最大为120天");
                            flag = false;
                            return;
                        }
                        break;
                    case "check_pre_supply_goods_num_formula":
                        value = element.GetValue();
                        // Formula 2 requires the sales-volume box to be checked on the form at
                        // save time.
                        if (value.ToInteger() == 2 && !Q("[key='check_sales_volume']").GetValue().ToBool())
                        {
                            Alert("请增加销量信息");
                            flag = false;
                            return;
                        }
                        break;
                    case "fa_amount_error":
                        value = element.Value;
                        // The value is cast to string, so it must be text or null. Empty is
                        // refused, and anything that parses above 1 is refused.
                        if (string.IsNullOrEmpty((string)value))
                        {
                            Alert("应付和已付金额允许误差值不能为空。");
                            flag = false;
                            return;
                        }
                        if (value.ToDecimal(0) > 1)
                        {
                            Alert("应付和已付金额允许误差值不能大于1。");
                            flag = false;
                            return;
                        }
                        break;
                    case "sales_stock_supply_goods_by_zone":
                        value = element.Value;
                        // Zone supply 1 is refused while the allocation position mode reads "0".
                        // When it passes, checkWarehouseSupplyInfo is called before the value is
                        // written.
                        if (value.ToDecimal(0) == 1 && Q("[key=stockout_order_allocation_position_mode]").StringValue == "0")
                        {
                            Alert("货品货位绑定为默认货位，不能修改补货模式");
                            flag = false;
                            return;
                        }
                        DB.Call("setting.SysSetting.checkWarehouseSupplyInfo");
                        break;
                    case "sales_volume_days":
                        value = element.Value;
                        if (value.ToInteger() > 7 || value.ToInteger() < 0.5)
                        {
                            Alert("销量天数应大于0.5天并且小于7天");
                            flag = false;
                            return;
                        }
                        break;
                    // Encodes checked widgets back into a bit set: stock=n adds 1 shifted left by
                    // n-1. Checking stock=1 and stock=3 gives 1 + 4 = 5, which OnLoad decodes back
                    // into the same two widgets.
                    case "sys_available_stock":
                        int availableStockFlag = 0;
                        element.ForEach(element2 =>
                        {
                            var bv = element2.BoolValue;
                            if (bv)
                            {
                                int stock = element2.AttrInt("stock", 0);
                                availableStockFlag += (1 << (stock - 1));
                            }
                        }, "#condition>div>widget[stock]");
                        value = availableStockFlag;
                        break;
                    case "purchase_per_alarm_stock":
                        int perAlarmStockFlag = 0;
                        element.ForEach(element2 =>
                        {
                            var bv = element2.BoolValue;
                            if (bv)
                            {
                                int stock = element2.AttrInt("stock", 0);
                                perAlarmStockFlag += (1 << (stock - 1));
                            }
                        }, "#per_condition>div>widget[stock]");
                        value = perAlarmStockFlag;
                        break;
                    case "perday_alarm_stock":
                        value = element.Value;
                        break;
                    // Single choice stored as the value_type of the checked widget under
                    // #condition. No checked widget saves 0, and more than one counted checked
                    // widget throws an AlertException.
                    case "stockin_auto_print_logistics_and_consign":
                        int autoPrintLogisticsConsignFlag = 0;
                        int chooseNum = 0;
                        element.ForEach(element2 =>
                        {
                            var bv = element2.BoolValue;
                            if (bv)
                            {
                                int valueType = element2.AttrInt("value_type", 0);
                                autoPrintLogisticsConsignFlag = valueType;
                                chooseNum++;
                            }
                        }, "#condition>div>widget");
                        if (chooseNum > 1)
                        {
                            throw new AlertException("采购入库展示可发件数，入库【提交并审核】配置，最多只能选择一个");
                        }
                        value = autoPrintLogisticsConsignFlag;
                        break;
                    // Changing any of the five sell-count days checks all five: they must be
                    // non-decreasing from 7 to 90. Example: 7-day 10 with 14-day 8 is refused;
                    // equal neighbours pass.
                    case "stock_sellcount_7day":
                    case "stock_sellcount_14day":
                    case "stock_sellcount_30day":
                    case "stock_sellcount_60day":
                    case "stock_sellcount_90day":
                        value = element.Value;
                        int sellCountDay7 = Q("[key=stock_sellcount_7day]").IntegerValue;
                        int sellCountDay14 = Q("[key=stock_sellcount_14day]").IntegerValue;
                        int sellCountDay30 = Q("[key=stock_sellcount_30day]").IntegerValue;
                        int sellCountDay60 = Q("[key=stock_sellcount_60day]").IntegerValue;
                        int sellCountDay90 = Q("[key=stock_sellcount_90day]").IntegerValue;
                        if (sellCountDay7 > sellCountDay14 || sellCountDay14 > sellCountDay30
                            || sellCountDay30 > sellCountDay60 || sellCountDay60 > sellCountDay90)
                        {
                            Alert("自定义7/14/30/60/90天销量，天数设置必须从小到大");
                            flag = false;
                            return;
                        }
                        break;
                    case "invoice_tax_rate":
                        value = element.GetValue();
                        // Tax rate must be below 1; a value of exactly 1 is refused.
                        if (value.ToDecimal(0) >= 1)
                        {
                            Alert("税率必须小于1");
                            flag = false;
                            return;
                        }
                        break;
                    case "stockout_weight_critical":
                    case "stockout_weight_over":
                    case "stockout_weight_low":
                    case "stockout_weight_percent_over":
                    case "stockout_weight_percent_low":
                    case "order_check_edit_weight":
                    case "purchase_order_stock_file_percentage":
                    case "purchase_order_safe_stock_file_percentage":
                    case "purchase_order_pcm_cost_percent_last":
                    case "stockout_scan_once_weight_time":
                    case "stockout_weight_over_weight":
                        value = element.GetValue();
                        value.ToDecimal(0);
                        break;
                    #region 退换单相关
                    case "purchase_return_stockin_to_old_purchase":
                        value = GetValueForSave(element, name);
                        break;
                    #endregion
                    case "stockin_purchase_check_num":
                        value = GetValueForSave(element, name);
                        break;
                    case "sales_refund_auto_agree_shoplist":
                        // Shop lists are split on ";" and only the first segment is limited to 512
                        // characters. isShopList is set first so the general 512 limit after the
                        // switch does not apply.
                        isShopList = true;
                        value = GetValueForSave(element, name);
                        string[] refundShoplist = value.ToString().Split(';');
                        if (refundShoplist[0].Length > 512)
                        {
                            throw new AlertException("退换设置-售前退款单自动同意的店铺太多了，请减少重试");
                        }
                        break;
                    case "fa_alipay_check_by_num_shoplist":
                        isShopList = true;
                        value = GetValueForSave(element, name);
                        string[] numCheckShoplist = value.ToString().Split(';');
                        if (numCheckShoplist[0].Length > 512)
                        {
                            throw new AlertException("账款设置-结算-按数量对账的店铺太多了，请减少重试");
                        }
                        break;
                    case "invoice_auto_shop":
                        isShopList = true;
                        value = GetValueForSave(element, name);
                        string[] invoiceAuotoShoplist = value.ToString().Split(';');
                        if (invoiceAuotoShoplist[0].Length > 512)
                        {
                            throw new AlertException("账款设置-发票-自动开票的店铺太多了，请减少重试");
                        }
                        break;
                    case "sales_refund_auto_push_shoplist":
                        isShopList = true;
                        value = GetValueForSave(element, name);
                        string[] salesRefundAutoPushShoplist = value.ToString().Split(';');
                        if (salesRefundAutoPushShoplist[0].Length > 512)
                        {
                            throw new AlertException("自动向外仓推送的店铺太多了，请减少重试");
                        }
                        break;
                    case "pre_sync_logistics_support_shops":
                        isShopList = true;
                        value = GetValueForSave(element, name);
                        string[] preSyncLogisticsSupportShops = value.ToString().Split(';');
                        if (preSyncLogisticsSupportShops[0].Length > 512)
                        {
                            throw new AlertException("设置店铺过多，请减少重试");
                        }
                        break;
                    case "start_sync_store_to_echelon":
                        value = GetValueForSave(element, name);
                        // The notice is queued only when a stored value exists, equals 0, and the
                        // new value differs, i.e. on a switch from off to on. It is shown after
                        // the dialog closes.
                        object originalValue = DB.Call("setting.SysSetting.get", name);
                        echelon = originalValue != null && originalValue.ToInteger() == 0 && originalValue.ToInteger() != value.ToInteger();
                        break;
                    case "sc_provider_symbol":
                    case "sc_purchase_price_split_symbol":
                        value = GetValueForSave(element, name);
                        // Each of the two editable symbols must be at most one character. All
                        // three symbols, with the spec symbol taken through getSplitSymbol, must
                        // differ pairwise. Example: provider "/" with spec index 0 ("/") is
                        // refused. Provider and price symbols must also be non-empty.
                        if (value.ToString().Length > 1)
                        {
                            throw new AlertException("档口供应商识别符号和采购价解析截取符号只能取一位");
                        }
                        string preSymbol = Q("[key='sc_provider_symbol']").StringValue;
                        string betweenSymbol = getSplitSymbol(Q("[key='sc_spec_split_symbol']").GetValue().ToInteger());
                        string nextSymbol = Q("[key='sc_purchase_price_split_symbol']").StringValue;
                        if (preSymbol.Equals(betweenSymbol) || preSymbol.Equals(nextSymbol) || betweenSymbol.Equals(nextSymbol))
                        {
                            throw new AlertException("三种解析符号不能够有相同");
                        }
                        if (string.IsNullOrEmpty(preSymbol))
                        {
                            throw new AlertException("供应商识别符号不能为空");
                        }
                        if (string.IsNullOrEmpty(nextSymbol))
                        {
                            throw new AlertException("采购价截取符号不能为空");
                        }
                        break;
                    case "sc_open":
                        // Refused outright when allow_sc_open is false, whichever way the box was
                        // turned.
                        if (!DB.Cfg.Get("allow_sc_open", false))
                        {
                            throw new AlertException("不允许开启档口模式，如要开启请联系实施");
                        }
                        value = GetValueForSave(element, name);
                        int count = (int)DB.Call("wms.sc.StockGoodsScCode.getUsingScCodeCount");
                        // Turning the mode off while stall codes are still in use re-checks the
                        // box, re-runs OnClickScOpen so the controls show again, and throws.
                        // Otherwise turning it off asks for confirmation, and a refusal skips
                        // writing this key.
                        if (!(Q("[key='sc_open']").GetValue()).ToBool() && count > 0)
                        {
                            Q("[key='sc_open']").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                            OnClickScOpen();
                            throw new AlertException("仓库中存在还在使用的唯一码，不能关闭档口模式");
                        }
                        if (!(Q("[key='sc_open']").GetValue()).ToBool() && !Confirm("关闭档口模式，档口相关配置将恢复默认值，是否确认操作?"))
                        {
                            return;
                        }
                        break;
                    case "sys_video_max_time":
                        value = GetValueForSave(element, name);
                        int max_video_time = Q("[key='sys_video_max_time']").GetValue().ToInteger();
                        // Video length must lie in 5 to 30 inclusive.
                        if (max_video_time < 5 || max_video_time > 30)
                        {
                            throw new AlertException("视频时间长度不合法，视频最小时间为5分钟，最大时间为30分钟，请调整视频时间");
                        }
                        break;
                    case "sc_per_day_purchase_time":
                        value = GetValueForSave(element, name);
                        // Saving this key also writes stall_purchase_order_auto_stop_wait as
                        // "23:59:00" directly to config.
                        DB.Cfg.Set("stall_purchase_order_auto_stop_wait", "23:59:00");
                        break;

                    case "stockout_not_cal_performance_goods_values":
                        // The value is the spec-id list held in the button's value attribute, not
                        // the keyed element's own value.
                        value = Q("#btn_not_cal_performance_goodslist").Attr("value").ToString();
                        break;
                    case "return_amount_calculate_day":
                        value = GetValueForSave(element, name);
                        int return_amount_calculate_day = Q("[key='return_amount_calculate_day']").GetValue().ToInteger();
                        // Accepted range is 0 to 90 inclusive.
                        if (return_amount_calculate_day < 0 || return_amount_calculate_day > 90)
                        {
                            throw new AlertException("可退货量计算天数不合法");
                        }
                        break;
                    case "stockin_forbid_mixing":
                    case "stockin_forbid_mixing_order_type":
                    case "sku_switch_barcode":
                        value = GetValueForSave(element, name);
                        // A change to any of the three mixing keys runs the same check. When
                        // forbid-mixing is 1, an order type must be selected and the switch
                        // barcode must not be blank or whitespace.
                        int forbid_mixing = Q("[key='stockin_forbid_mixing']").GetValue().ToInteger();
                        if (forbid_mixing == 1)
                        {
                            object order_type = Q("[key='stockin_forbid_mixing_order_type']").GetValue();
                            if (order_type == null)
                            {
                                throw new AlertException("仓库开启了入库禁止混码功能，但未选择入库禁止混码的单据类型");
                            }
                            string switch_barcode = Q("[key='sku_switch_barcode']").GetValue().ToString();
                            if (string.IsNullOrWhiteSpace(switch_barcode))
                            {
                                throw new AlertException("仓库开启了入库禁止混码功能，切换sku指示条码不能为空或空字符串");
                            }
                        }
                        break;
                    case "trade_package_smart_stats_day":
                        value = GetValueForSave(element, name);
                        object originalTradePackageSmartStatsDay = DB.Call("setting.SysSetting.get", name);
                        // When the stored value exists and differs from the new one, the
                        // trade_package_smart_stats_day_changed flag is set true as well.
                        if (originalTradePackageSmartStatsDay != null && originalTradePackageSmartStatsDay.ToInteger() != value.ToInteger())
                        {
                            DB.Call("setting.SysSetting.set", "trade_package_smart_stats_day_changed", true, "system");
                        }
                        break;
                    case "pre_stockin_auto_transfer_other_stockin_date":
                        value = element.Value;
                        // Accepted range is 0 to 366 days inclusive.
                        if (value.ToInteger() > 366 || value.ToInteger() < 0)
                        {
                            Alert("预入库单自动转换其它入库单,距离入库最大时间366天");
                            flag = false;
                            return;
                        }
                        break;
                    case "stock_transfer_diff_price":
                        value = GetValueForSave(element, name);
                        // The server decides whether the price setting may change; false stops the
                        // write with an alert.
                        bool isCheckStockTransferDiffPrice = (bool)DB.Call("setting.SysSetting.checkStockTransferDiffPrice", value);
                        if (!isCheckStockTransferDiffPrice)
                        {
                            Alert("存在已审核、调拨中或待结算的调拨单，不可修改异价调拨配置");
                            flag = false;
                            return;
                        }
                        break;
                    case "fa_settle_cost_type":
                        value = GetValueForSave(element, name);
                        int runningCost = Q("#fa_system_running_cost").GetValue().ToInteger();
                        int[] stockinSettleTypes = (int[])Q("[key=fa_stockin_settle_typelist]").Value;
                        int[] stockoutSettleTypes = (int[])Q("[key=fa_stockout_settle_typelist]").Value;
                        // With running cost 1 and both type lists empty, the settle type is forced
                        // to 0 and both lists are cleared and disabled. The server check then uses
                        // the control's current value, which reflects that reset.
                        if (runningCost == 1 && (stockinSettleTypes == null || stockinSettleTypes.Length <= 0))
                        {
                            if (runningCost == 1 && (stockoutSettleTypes == null || stockoutSettleTypes.Length <= 0))
                            {
                                value = 0;
                                Q("#fa_settle_cost_type").SetValue(0, true);
                                Q("#fa_stockin_settle_typelist").SetValue(string.Empty, true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                                Q("#fa_stockout_settle_typelist").SetValue(string.Empty, true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                            }
                        }
                        IDictionary<string, object> rs = (IDictionary<string, object>)DB.Call("setting.SysSetting.checkSettleCostTypeConfig", runningCost, Q("#fa_settle_cost_type").GetValue().ToInteger());
                        if (!(bool)rs["success"])
                        {
                            Alert((string)rs["msg"], false);
                            flag = false;
                            return;
                        }
                        break;
                    case "fa_stockin_settle_typelist":
                        value = GetValueForSave(element, name);
                        int[] stockinType = (int[])Q("[key=fa_stockin_settle_typelist]").Value;
                        // A null selection is sent to the server check as an empty array.
                        if (stockinType == null)
                            stockinType = new int[0];
                        IDictionary<string, object> stockinTypeList = (IDictionary<string, object>)DB.Call("setting.SysSetting.checkStockinSettleTypeListConfig", stockinType);
                        if (!(bool)stockinTypeList["success"])
                        {
                            Alert((string)stockinTypeList["msg"], false);
                            flag = false;
                            return;
                        }
                        break;
                    case "fa_stockout_settle_typelist":
                        value = GetValueForSave(element, name);
                        int[] stockoutType = (int[])Q("[key=fa_stockout_settle_typelist]").Value;
                        // Same null-to-empty handling as the stockin list before the server check.
                        if (stockoutType == null)
                            stockoutType = new int[0];
                        IDictionary<string, object> stockoutTypeList = (IDictionary<string, object>)DB.Call("setting.SysSetting.checkStockoutSettleTypeListConfig", stockoutType);
                        if (!(bool)stockoutTypeList["success"])
                        {
                            Alert((string)stockoutTypeList["msg"], false);
                            flag = false;
                            return;
                        }
                        break;
                    case "purchase_settle_is_stockin":
                        value = GetValueForSave(element, name);
                        int fa_open = Q("[key=fa_open_settle]").GetValue().ToInteger();
                        int[] fa_auto_settle_typelist = (int[])Q("[key=fa_auto_settle_typelist]").Value;
                        bool isPurchaseSettleNoauto = false;
                        if (fa_auto_settle_typelist != null)
                            isPurchaseSettleNoauto = fa_auto_settle_typelist.Contains(1);
                        int[] fa_auto_settle_check_typelist = (int[])Q("[key=fa_auto_settle_check_typelist]").Value;
                        bool isPurchaseSettleAutoCheck = false;
                        if (fa_auto_settle_check_typelist != null)
                            isPurchaseSettleAutoCheck = fa_auto_settle_check_typelist.Contains(1);
                        int[] fa_auto_settle_check_warehouse_list = (int[])Q("[key=fa_auto_settle_check_warehouse_list]").Value;
                        int fa_auto_settle_allow_zerocost_check = Q("[key=fa_auto_settle_allow_zerocost_check]").GetValue().ToInteger();
                        int[] fa_auto_settle_stock_cost_typelist = (int[])Q("[key=fa_auto_settle_stock_cost_typelist]").Value;
                        bool isPurchaseSettleAutoCheckFreeCostPrice = false;
                        if (fa_auto_settle_stock_cost_typelist != null)
                            isPurchaseSettleAutoCheckFreeCostPrice = fa_auto_settle_stock_cost_typelist.Contains(1);
                        // Turning this setting on (value 1) requires auto-settle without type 1,
                        // auto-check with type 1, the warehouse list unset (all warehouses),
                        // zero-cost check 1, free cost type 1 and financial settlement open. Any
                        // mismatch refuses the write.
                        if (value.ToInteger() == 1 && (isPurchaseSettleNoauto || !isPurchaseSettleAutoCheck ||
                            fa_auto_settle_check_warehouse_list != null || fa_auto_settle_allow_zerocost_check != 1 ||
                             !isPurchaseSettleAutoCheckFreeCostPrice || fa_open != 1))
                        {
                            Alert("开启该配置前，需要关闭以下配置：自动结算【采购结算】；需要开启以下配置：财务结算、自动审核【采购自动审核】允许自动审核的仓库为全部仓库、自动结算允许包含0成本结算单自动审核、货品无成本按零结算【采购结算】");
                            flag = false;
                            return;
                        }
                        break;
                    case "stock_cost_detail_auto_file":
                        value = GetValueForSave(element, name);
                        // The server call with the new value is made before the value is written.
                        DB.Call("setting.SysSetting.closeStockCostAutoFile", value);
                        break;
                    case "unblock_the_platform_or_warehouse":
                        value = String.Empty;
                        // Joins the selected ids with commas, e.g. {3,7} becomes "3,7"; no
                        // selection saves an empty string.
                        int[] platformOrWarehouseTradePrex = (int[])Q("[key=unblock_the_platform_or_warehouse]").Value;
                        var platformOrWarehouseTradePrexList = Q("[key=unblock_the_platform_or_warehouse]").A("option");
                        for (int i = 0; platformOrWarehouseTradePrex != null && i < platformOrWarehouseTradePrex.Length; i++)
                        {
                            value = string.Concat(value, platformOrWarehouseTradePrex[i].ToString());
                            if (i != platformOrWarehouseTradePrex.Length - 1)
                            {
                                value = string.Concat(value, ",");
                            }
                        }
                        break;
                    case "virtual_warehouse_available_num":
                        // Same bit-set encoding as sys_available_stock, over the virtual warehouse
                        // widgets.
                        int virtalAvailableNumFlag = 0;
                        element.ForEach(element2 =>
                        {
                            var bv = element2.BoolValue;
                            if (bv)
                            {
                                int stock = element2.AttrInt("stock", 0);
                                virtalAvailableNumFlag += (1 << (stock - 1));
                            }
                        }, "#virtual_warehouse_stock_condition>div>widget[stock]");
                        value = virtalAvailableNumFlag;
                        break;
                    case "wms_inventory_batch_config_start_time":
                    case "wms_inventory_batch_config_end_time":
                        value = GetValueForSave(element, name);
                        string start = GetValueForSave(element, "wms_inventory_batch_config_start_time").ToString();
                        string end = GetValueForSave(element, "wms_inventory_batch_config_end_time").ToString();
                        // Start and end times must differ; the check runs when either of the two
                        // keys changed.
                        if (start.Equals(end))
                        {
                            throw new AlertException("开启/关闭外仓库存明细功能的起止时间不能相同");
                        }

                        break;
                    case "search_inventory_function_fields_display":
                        // Repeats the 1-to-3 count rule of OnSelectChangeFieldsDisplay without an
                        // alert. An invalid count skips the write and keeps the dialog open.
                        Element checkBox = Q("[key='search_inventory_function_fields_display']");
                        int num = 0;
                        string stringValue = checkBox.StringValue;
                        string[] newValues = stringValue.Split(',');
                        if (stringValue != string.Empty )
                        {
                            num = newValues.Length;
                        }

                        if (num == 0)
                        {
                            flag = false;
                            return;
                            
                        }
                        else if (num > 3)
                        {
                            flag = false;
                            return;
                        }
                        value = GetValueForSave(element, name);
                        break;
                    case "purchase_sku_arrive_time":
                        // The server config map is cleared before the new value is read and
                        // written.
                        DB.Call("system.Core.clearErpServiceConfigMap");
                        value = GetValueForSave(element, name);
                        break;
                    case "pre_sync_logistics_one_item_hour":
                    case "pre_sync_logistics_two_item_hour":
                    case "pre_sync_logistics_three_item_hour":
                    case "pre_sync_logistics_hour":
                        value = GetValueForSave(element, name);
                        // A change to any of the four hour keys checks all four. None may be
                        // empty, all must differ, and none may be 0. Example: 1,2,2,4 yields a set
                        // of 3 and is refused.
                        if (string.IsNullOrEmpty(Q("[key='pre_sync_logistics_one_item_hour']").StringValue) ||
                           string.IsNullOrEmpty(Q("[key='pre_sync_logistics_two_item_hour']").StringValue) ||
                           string.IsNullOrEmpty(Q("[key='pre_sync_logistics_three_item_hour']").StringValue) ||
                           string.IsNullOrEmpty(Q("[key='pre_sync_logistics_hour']").StringValue))
                        {
                            throw new AlertException("预物流同步/特殊处理店铺预同步时间不能为空!");
                        }

                        HashSet<int> items = new HashSet<int>();
                        items.Add(Q("[key='pre_sync_logistics_one_item_hour']").IntegerValue);
                        items.Add(Q("[key='pre_sync_logistics_two_item_hour']").IntegerValue);
                        items.Add(Q("[key='pre_sync_logistics_three_item_hour']").IntegerValue);
                        items.Add(Q("[key='pre_sync_logistics_hour']").IntegerValue);
                        if (items.Count != 4)
                        {
                            throw new AlertException("预物流同步/特殊处理店铺预同步时间不能相同!");
                        }
                        if (items.Contains(0))
                        {
                            throw new AlertException("预物流同步/特殊处理店铺预同步时间不能为零，请输入正整数!");
                        }
                        break;
                    default:
                        value = GetValueForSave(element, name);
                        break;
                }
                //物流设置-物流同步-特殊处理的店铺
                if (name.StartsWith("logistics_auto_sync_shoplist_"))
                {
                    isShopList = true;
                    value = GetValueForSave(element, name);
                    string[] autoSyncLogisticsShoplist = value.ToString().Split(';');
                    if (autoSyncLogisticsShoplist[0].Length > 512)
                    {
                        throw new AlertException("基本设置-物流同步-特殊处理的店铺太多了，请减少重试");
                    }
                }
                if (name.StartsWith("pre_sync_logistics_") && name.EndsWith("item_shops"))
                {
                    isShopList = true;
                    value = GetValueForSave(element, name);
                    string[] preSyncLogisticsShoplist = value.ToString().Split(';');
                    if (preSyncLogisticsShoplist[0].Length > 512)
                    {
                        throw new AlertException("基本设置-物流同步-预同步特殊处理的店铺太多了，请减少重试");
                    }
                }
                // Non-shop-list values longer than 512 characters throw before the write.
                if (!isShopList && value.ToString().Length > 512)
                {
                    throw new AlertException("该参数的值太长(超过了512个字符)");
                }
                DB.Call("setting.SysSetting.set", name, value, "system");
                // For these two print keys the in-memory PrintSetting cache is updated right after
                // the write.
                if (name.Equals("use_norvito_print_help_print") || name.Equals("external_print_with_sequence"))
                {
                    PrintSetting.ChangeCacheValue(name, value);
                }
            }, "[key][changed]");
            // Any element that set flag false keeps the dialog open, even though other changed
            // keys were already written.
            if (!flag)
            {
                return;
            }
            if (echelon)
            {
                // The 10 ms timeout lets EndDialog below run first, so the notice opens after this
                // window closes.
                Htmlayout.Window.SetTimeout(() =>
                {
                    DoModal<StartEchelonNoticeWindow, String>(null, string.Empty);
                }, 10, false);
            }
            EndDialog(1);
        }

        [Click("#btn_extract_barcode")]
        private void OnClickExtractBarcode(Element e)
        {
            // Sends the sample barcode with the current prefix and suffix fields to the server and
            // shows the extracted code in #barcode_end; nothing is saved.
            string prefix = Q("[key='barcode_prefix']").StringValue;
            string suffix = Q("[key='barcode_suffix']").StringValue;
            string barcode = Q("#barcode_start").StringValue;
            object code = DB.Call("goods.Barcode.extractBarcode", barcode, prefix, suffix);
            Q("#barcode_end").SetValue(code);
        }

        [Click("#flowchart")]
        private void OnClickDataDiv(Element e)
        {
            // Without the flow chart right, an alert shows and the window stays open. The local
            // args comes from the clicked element's args attribute and is passed to the flow chart
            // window.
            if (!ModelUtils.HasRight("setting_flow_chart_trade_fa_check"))
            {
                Alert("无进财审条件权限");
                return;
            }
            string args = e.Attr("args");
            DoModal<FlowChartWindow, String>(null, args);
        }

        /// <summary>
        /// 档口供应商识别符号
        /// </summary>
        /// <param name="e"></param>
        [EditValueChanged("[key='sc_provider_symbol']")]
        private void onProviderSymbolChanged(Element e)
        {
            // Keeps the preview label in step as the provider symbol is edited.
            Q("#sc_provider_symbol_label").SetValue(e.GetValue());
        }
        [SelectChanged("[key='sc_spec_split_symbol']")]
        private void onSpecSplitSymbolChanged(Element e)
        {
            // Copies the dropdown caption, the visible symbol and not its stored index, to every
            // label with that id.
            object val = e.Q("caption").GetValue();
            A("#sc_spec_split_symbol_label").ForEach(label =>
            {
                label.SetValue(val);
            });
        }
        [EditValueChanged("[key='sc_purchase_price_split_symbol']")]
        private void onPurchasePriceSplitSymbolChanged(Element e)
        {
            Q("#sc_purchase_price_split_symbol_label").SetValue(e.GetValue());
        }

        [Click("#btn_setting_no_barcode_pick_num_limit_by_employee")]
        private void OnClickSettingNoBarcodePickNumLimitByEmployee(Element e)
        {
            DoModal<SysNoBarcodePickNumLimitByEmployeeWindow, string>(null, string.Empty);
        }

        [Click("#btn_auto_set_outer_batch_expire_date")]
        private void OnClickAutoSetOuterBatchExpireDate(Element e)
        {
            DoModal<AllocationRuleWindow, object>();
        }

        [Click("#btn_setting_extract_barcode")]
        private void OnClickSettingExtractBarcode(Element e)
        {
            DoModal<SysExtractBarcodeWindow, string>(null, string.Empty);
        }

        [Click("[key='stockin_purchase_check_num']")]
        private void OnClickStockinPurchaseCheckNum(Element e)
        {
            // Shows the warehouse block exactly while the check box is on.
            Q("#stockin_purchase_check_num_warehouse").SetStyleAttr("display", e.BoolValue ? "block" : "none", true);
        }

        [SelectChanged("widget[field='ebill_api']")]
        private void OnTypeEbillApiChanged(Element element)
        {
            // Works on the whole table row so the row's logistics field can be rebuilt for the new
            // WMS type.
            OnDoTypeEbillApiChanged(element.SelectParent("tr"));
        }

        /// <summary>
        /// Caches one logistics select per WMS type, keyed by the ebill_api value. It is recreated
        /// on every full table fill by the parameterless OnDoTypeEbillApiChanged and stays null
        /// until then.
        /// </summary>
        private Dictionary<int, Element> doTypeEbillApiChangedMap;
        private void OnDoTypeEbillApiChanged(Element element)
        {
            int wmsTypeApi = element.Field("ebill_api").IntegerValue;
            // A type seen before replaces the row's logistics field with a clone of the cached
            // element. A new type binds the row's own field through setting.Logistics.wmsTypeApi
            // and caches that element, so each type is bound at most once per fill.
            if (doTypeEbillApiChangedMap.ContainsKey(wmsTypeApi))
            {
                var wrapper = element.Q("[field=logistics_id]").Parent;
                var template = doTypeEbillApiChangedMap[wmsTypeApi];
                wrapper.Clear(false).Append(template.Clone());
            }
            else
            {
                var template = element.Q("[field=logistics_id]");
                element.Q("[field=logistics_id]").DbBindSelect("setting.Logistics.wmsTypeApi", wmsTypeApi);
                doTypeEbillApiChangedMap.Add(wmsTypeApi, template);
            }
        }

        private void OnDoTypeEbillApiChanged()
        {
            // Resets the cache, then processes each non-header row: fills its logistics select,
            // restores the saved choice from fill_logistics_id, and disables the type, sub type
            // and logistics fields. Rows loaded from the server are therefore read-only. Rows
            // added later by OnAddLogsiticsSetting are not processed here and stay editable.
            doTypeEbillApiChangedMap = new Dictionary<int, Element>();
            Q("#logistics_list").ForEach((element2 =>
            {
                OnDoTypeEbillApiChanged(element2);
                element2.Field("logistics_id").SetValue(element2.Field("fill_logistics_id").StringValue);
                element2.Field("ebill_api").SetState(ElementState.STATE_DISABLED);
                element2.Field("sub_type").SetState(ElementState.STATE_DISABLED);

                element2.Field("logistics_id").SetState(ElementState.STATE_DISABLED);
            }), "tr:not(.header)");
        }

        /// <summary>
        /// The switch state is set first, then the table is bound, then the per-row fill runs; the
        /// fill needs the bound rows.
        /// </summary>
        private void pushWmsLogisticsNoSetting(bool isUpdate = true)
        {
            changeWmsSwitch(isUpdate);
            Q("#logistics_list").DbBind("setting.Logistics.wmsPushTypeSetting");
            OnDoTypeEbillApiChanged();
        }

        [Click("widget[key='wms_ebill_all_type'],widget[key='wms_ebill_custom_type']")]
        private void changeWmsSwitch()
        {
            changeWmsSwitch(true);
        }
        private void changeWmsSwitch(bool isUpdate = true)
        {
            // Checking either WMS e-bill widget disables the other and unchecking re-enables it.
            // Both checked leaves both disabled.
            var aState = Q("widget[key=wms_ebill_all_type]").GetState();
            var bState = Q("widget[key=wms_ebill_custom_type]").GetState();
            if ((aState & ElementState.STATE_CHECKED) > 0)
            {
                Q("widget[key=wms_ebill_custom_type]").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, isUpdate);
            }
            else
            {
                Q("widget[key=wms_ebill_custom_type]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, isUpdate);
            }
            if ((bState & ElementState.STATE_CHECKED) > 0)
            {
                Q("widget[key=wms_ebill_all_type]").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, isUpdate);
            }
            else
            {
                Q("widget[key=wms_ebill_all_type]").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, isUpdate);
            }
        }

        [Click("#add_logistics_setting")]
        private void OnAddLogsiticsSetting()
        {
            // Clones the template row into the list, marked changed with rec_id 0, so
            // OnSaveLogsiticsSetting collects it as a new record.
            Q("#logistics_list_tmp > tr")
            .Clone().AppendTo(Q("#logistics_list"), true)
            .SetAttr("changed", String.Empty, true).SetAttr("rec_id", 0, true);
        }

        [Click("#delete_logistics_setting")]
        private void OnDeleteLogsiticsSetting()
        {
            // Nothing happens without a checked row or without confirmation.
            var selecterItems = A("#logistics_list tr:not(.header):checked");
            if (selecterItems == null || selecterItems.Count == 0)
            {
                Alert("请选中要处理的值");
                return;
            }
            if (!Confirm("确定删除所选请选择要删除的外仓推送仓库物流配置？"))
            {
                return;
            }
            List<Element> deletingList = new List<Element>();
            selecterItems.ForEach(element2 =>
            {
                // Saved rows (rec id not 0) are only marked deleted and hidden, so the save step
                // can send their ids. Unsaved rows are destroyed straight away, outside the
                // selection loop.
                if (element2.RecId() != 0)
                {
                    element2.SetAttr("deleted", String.Empty, false).SetStyleAttr("display", "none", true);
                }
                else
                {
                    deletingList.Add(element2);
                }
            });
            deletingList.ForEach(e =>
            {
                e.Destroy(true, true);
            });
        }

        [Click("#save_logistics_setting")]
        private void OnSaveLogsiticsSetting()
        {
            // Collects changed rows for saving and deleted rows by rec id. A changed row with
            // type, logistics and sub type all null marks the batch invalid, and nothing is sent.
            // Logistics and sub type arrays are joined with commas, null becoming empty. Deletes
            // go before saves, then the table is refreshed and refilled so the cache matches the
            // new rows.
            var addList = new List<Dictionary<String, Object>>();
            var deleteRecIds = new List<int>();
            var valid = true;
            Q("#logistics_list").ForEach(tr =>
            {
                var fields = tr.Fields(false, "ebill_api", "logistics_id", "sub_type");
                var ebill_api = fields.GetValue("ebill_api", string.Empty);
                var logistics_id = (int[])fields.GetValue("logistics_id", null);
                var sub_type = (int[])fields.GetValue("sub_type", null);

                if (ebill_api == null && logistics_id == null && sub_type == null)
                {
                    valid = false;
                    return;
                }
                fields["ebill_api"] = ebill_api;
                fields["logistics_id"] = logistics_id == null ? string.Empty : string.Join(",", logistics_id);
                fields["sub_type"] = sub_type == null ? string.Empty : string.Join(",", sub_type);
                addList.Add(fields);
            }, "tr[changed]:not(.header)");

            Q("#logistics_list").ForEach(tr =>
            {
                deleteRecIds.Add(tr.RecId());
            }, "tr[deleted]:not(.header)");

            if (!valid)
            {
                Alert("请选择对应的WMS类型或者物流类型");
                return;
            }

            if (deleteRecIds.Count > 0)
            {
                DB.Call("setting.Logistics.delelteWmsPushTypeSetting", deleteRecIds);
            }

            if (addList.Count > 0)
            {
                DB.Call("setting.Logistics.saveWmsPushTypeSetting", addList);
            }

            Q("#logistics_list").DbRefresh();
            OnDoTypeEbillApiChanged();
        }

        [Click("#jit_refund_stockin_warehouse_setting")]
        private void OnSettingJitRefundStockinWarehouse()
        {
            int mode = Q("[key='jit_refund_stockin_warehouse_mode']").IntegerValue;
            // Passes the current mode to the warehouse setting window; nothing here enables the
            // save button afterwards.
            DoModal<JitRefundStockinWarehouseSetting, int>(null, mode);
        }
    }
}
