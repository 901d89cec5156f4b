/*
 * Drives an implementation-time maintenance dialog. On load it checks through the database that
 * the implementation period is still valid, then shows the current state of each configuration
 * toggle. Every action handler first opens ImplementChecklWindow and goes on only when it returns
 * 1. Most handlers then ask for confirmation before they write DB.Cfg or call a
 * setting.SysDataChange routine. Long refresh and clear calls run inside DB.Protect scopes.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "implement/sys_clean.html",
        Title = "实施-系统数据处理", Style = Style.WS_OVERLAPPED,
        Width = 960, Height = 560)]
    internal class SysCleanWindow : BaseWindow<object>
    {
        private static Dictionary<string, int> diw;

        public SysCleanWindow()
        {
        }

        /// <summary>
        /// The init-date check runs first. A false result strips the main window's init attribute
        /// and closes this dialog. Any exception, including a non-bool result failing the cast,
        /// also closes it, so no labels are set in either case.
        /// </summary>
        protected override void OnLoad()
        {
            try
            {
                bool calRes = (bool)DB.Call("setting.SysDataChange.checkInitDate");

                if (!calRes)
                {
                    Window.FromName("MainWindow").RemoveAttr("init", true);
                    Alert("实施助手已开启超过7天，将自动关闭\n如需要继续使用请联系技术人员重新开启");
                    EndDialog(1);
                    return;
                }
            }
            catch
            {
                Alert("系统配置校验失败，请重新登录系统");
                EndDialog(1);
                return;
            }
            // A stored 0 means decimal goods quantities are allowed, as the confirm texts in
            // OnChangeGoodsInt show, so only that case marks the label as enabled in red.
            int gbl_goods_int_count = DB.Cfg.Get("gbl_goods_int_count", 0);
            if (gbl_goods_int_count == 0)
            {
                Q("#span_goods_int_count").SetValue("已启用", true).SetStyleAttr("color", "red", true);
            }

            // The default is 2. Only at 2 is the label rewritten; otherwise it keeps the page
            // markup's text.
            int gbl_amount_precision = DB.Cfg.Get("gbl_amount_precision", 2);
            if (gbl_amount_precision == 2)
            {
                Q("#gbl_amount_precision_text").SetText("金额小数位改为4位(当前为2位)", true);
            }

            // The default 0 means disabled; only the enabled state, 1, rewrites the label.
            int rawtrade_part_consign_submit = DB.Cfg.Get("rawtrade_part_consign_submit", 0);
            if (rawtrade_part_consign_submit == 1)
            {
                Q("#rawtrade_part_consign_submit_text").SetText("原始订单部分发货递交 (已启用)", true);
            }

            // Here the default is 1, meaning phone numbers are checked. A stored 0 means the check
            // is skipped, and the label then says enabled.
            int api_trade_check_phone = DB.Cfg.Get("api_trade_check_phone", 1);
            if (api_trade_check_phone == 0)
            {
                Q("#api_trade_check_phone_text").SetText("接口推送的订单和收件地址为海外的订单，在递交和审核的时候不检验手机号格式 (已启用)", true);
            }

            // Preselects the dropdown with the stored state, which
            // OnClickSalesPartPaidSetStockStateSubmit later compares against.
            Q("#sales_part_paid_set_stock_state").SetValue(DB.Cfg.Get("sales_part_paid_set_stock_state", 0));
            //窗体最大化
            WindowExtension.Maximize(this);
        }

        /// <summary>
        /// Verification comes first, so a cancelled or failed ImplementChecklWindow, with any
        /// result other than 1, ends the handler before the selection is read.
        /// </summary>
        [Click("#btn_exec")]
        private void OnExec()
        {
            int result = DoModal<ImplementChecklWindow,bool>(null, false);
            if (result != 1)
            {
                return;
            }
            // Only the checked element of the options group is used. Its integer value attribute,
            // defaulting to 0, tells the clear routine what to remove.
            Element node = Q("[name=options]:checked");
            if (node == null)
            {
                Alert("请选择清除内容");
                return;
            }
            if (!Confirm("确认执行所选清理操作？"))
            {
                return;
            }
            // The using block disposes the DB.Protect scope even if the clear call throws; in that
            // case the success alert is not reached.
            using (DB.Protect(true, 360000))
            {
                DB.Call("setting.SysDataChange.clear",
                    node.AttrInt("value", 0));
            }
            Alert("清理成功！");
        }

        /// <summary>
        /// The label is refreshed from the stored value before verification, so a cancelled
        /// verification still leaves it matching the database.
        /// </summary>
        [Click("#gbl_goods_int_count")]
        void OnChangeGoodsInt()
        {
            int gbl_goods_int_count = DB.Cfg.Get("gbl_goods_int_count", 0);
            if (gbl_goods_int_count == 0)
            {
                Q("#span_goods_int_count").SetText("已启用", true).SetStyleAttr("color", "red", true);
            }
            else
            {
                Q("#span_goods_int_count").SetText("未启用(不建议启用)", true).SetStyleAttr("color", "black", true);
            }
            int result = DoModal<ImplementChecklWindow,bool>(null, false);
            if (result != 1)
            {
                return;
            }
            // An old value of 1 means decimals are currently forbidden, so the double confirmation
            // asks to allow them. An old value of 0 asks to forbid them.
            if (gbl_goods_int_count == 1)
            {
                if (!Confirm("确认允许货品数量录入小数？！！！"))
                {
                    return;
                }
                if (!Confirm("请再次确认允许货品数量录入小数？（请在与实施人员进行确认前不要执行此操作）"))
                {
                    return;
                }
            }
            else
            {
                if (!Confirm("确认禁止货品数量录入小数？！！！"))
                {
                    return;
                }
                if (!Confirm("请再次确认禁止货品数量录入小数？（请在与实施人员进行确认前不要执行此操作）"))
                {
                    return;
                }
            }

            // 1 minus the value flips between 0 and 1, so 0 becomes 1 and 1 becomes 0.
            DB.Cfg["gbl_goods_int_count"] = 1 - gbl_goods_int_count;
            Alert("已修改配置");
            // This branch tests the old value: an old 1 means the new value is 0, the
            // decimals-allowed state shown in red.
            if (gbl_goods_int_count == 1)
            {
                Q("#span_goods_int_count").SetText("已启用", true).SetStyleAttr("color", "red", true);
            }
            else
            {
                Q("#span_goods_int_count").SetText("当前未启用(不建议开启)", true).SetStyleAttr("color", "black", true);
            }
        }

        [Click("#gbl_amount_precision")]
        void OnChangeAmount()
        {
            // The label is set from the stored value before verification so the confirm text below
            // reads correctly.
            int gbl_amount_precision = DB.Cfg.Get("gbl_amount_precision", 2);

            if (gbl_amount_precision == 2)
            {
                Q("#gbl_amount_precision_text").SetText("金额小数位改为4位(当前为2位)", true);
            }
            else
            {
                Q("#gbl_amount_precision_text").SetText("金额小数位改为2位(当前为4位)", true);
            }
            int result = DoModal<ImplementChecklWindow,bool>(null, false);
            if (result != 1)
            {
                return;
            }

            // The confirm question reuses the label text set above, so the prompt always names the
            // change that will be made.
            if (!Confirm("确认要" + Q("#gbl_amount_precision_text").GetText() + "？"))
            {
                return;
            }
            // 6 minus the value swaps 2 and 4: a stored 2 writes 4, and a stored 4 writes 2.
            DB.Cfg["gbl_amount_precision"] = 6 - gbl_amount_precision;
            Alert("已修改金额小数位设置");
            // This tests the old value: an old 4 means the new value is 2, so the label offers the
            // change back to 4.
            if (gbl_amount_precision == 4)
            {
                Q("#gbl_amount_precision_text").SetText("金额小数位改为4位(当前为2位)", true);
            }
            else
            {
                Q("#gbl_amount_precision_text").SetText("金额小数位改为2位(当前为4位)", true);
            }
        }

        [Click("#rawtrade_part_consign_submit")]
        private void onChangePartConsignSubmit()
        {
            // With the default 0 the label shows disabled and the prompt becomes "confirm enable".
            // With 1 it shows enabled and the prompt offers to disable.
            int rawtrade_part_consign_submit = DB.Cfg.Get("rawtrade_part_consign_submit", 0);

            string alertText = "确定";

            if (rawtrade_part_consign_submit == 0)
            {
                Q("#rawtrade_part_consign_submit_text").SetText("原始订单部分发货递交 (已禁止)", true);
                alertText += "启用";
            }
            else
            {
                Q("#rawtrade_part_consign_submit_text").SetText("原始订单部分发货递交 (已启用)", true);
                alertText += "禁止";
            }
            int result = DoModal<ImplementChecklWindow,bool>(null, false);
            if (result != 1)
            {
                return;
            }

            if (!Confirm(alertText + "原始订单部分发货递交？"))
            {
                return;
            }
            // Flips 0 and 1 and stores the result. CloseDoorWindow also forces this key to 0 when
            // implementation ends.
            rawtrade_part_consign_submit = 1 - rawtrade_part_consign_submit;
            DB.Cfg["rawtrade_part_consign_submit"] = rawtrade_part_consign_submit;
            Alert("修改成功");
            // Unlike the two toggles above, this label follows the new value.
            if (rawtrade_part_consign_submit == 0)
            {
                Q("#rawtrade_part_consign_submit_text").SetText("原始订单部分发货递交 (已禁止)", true);
            }
            else
            {
                Q("#rawtrade_part_consign_submit_text").SetText("原始订单部分发货递交 (已启用)", true);
            }
        }

        [Click("#api_trade_check_phone")]
        private void onApiTradeCheckPhone()
        {
            // A stored 1 keeps the phone-format check, so the label shows not enabled and the
            // prompt offers to enable skipping it.
            int api_trade_check_phone = DB.Cfg.Get("api_trade_check_phone", 1);

            string alertText = "确定";

            if (api_trade_check_phone == 1)
            {
                Q("#api_trade_check_phone_text").SetText("接口推送的订单和收件地址为海外的订单，在递交和审核的时候不检验手机号格式 (未开启)", true);
                alertText += "启用";
            }
            else
            {
                Q("#api_trade_check_phone_text").SetText("接口推送的订单和收件地址为海外的订单，在递交和审核的时候不检验手机号格式 (已启用)", true);
                alertText += "禁止";
            }
            int result = DoModal<ImplementChecklWindow,bool>(null, false);
            if (result != 1)
            {
                return;
            }

            if (!Confirm(alertText + "接口推送的订单和收件地址为海外的订单，在递交和审核的时候不检验手机号格式？"))
            {
                return;
            }
            // Flips 1 to 0 or 0 to 1, and the label below then follows the new value.
            api_trade_check_phone = 1 - api_trade_check_phone;
            DB.Cfg["api_trade_check_phone"] = api_trade_check_phone;
            Alert("修改成功");
            if (api_trade_check_phone == 1)
            {
                Q("#api_trade_check_phone_text").SetText("接口推送的订单和收件地址为海外的订单，在递交和审核的时候不检验手机号格式 (未开启)", true);
            }
            else
            {
                Q("#api_trade_check_phone_text").SetText("接口推送的订单和收件地址为海外的订单，在递交和审核的时候不检验手机号格式 (已启用)", true);
            }
        }

        [Click("#sales_part_paid_set_stock_state_submit")]
        private void OnClickSalesPartPaidSetStockStateSubmit() { 
            // Reads the option chosen in the dropdown's popup. Picking the state already stored
            // ends with a notice before any verification is asked for.
            int state = DB.Cfg.Get("sales_part_paid_set_stock_state", 0);
            var node = Q("#sales_part_paid_set_stock_state > popup > option:checked");
            var newState = node.AttrInt("value", 0);
            if(state == newState)
            {
                Alert("已经是" + node.StringValue);
                return;
            }
            int result = DoModal<ImplementChecklWindow, bool>(null, false);
            if (result != 1)
            {
                return;
            }
            if (!Confirm("确定修改为：" + node.StringValue + "？"))
            {
                return;
            }
            // The change goes through a database routine with the new state rather than a direct
            // DB.Cfg write, and no success alert follows it.
            DB.Exec("setting.SysDataChange.salesPartPaidSetStockState", newState);

        }

        /// <summary>
        /// Handles every element that carries a ref_key attribute. The key picks the routine, after
        /// verification and a confirm built from the element's text. Cases that abort return before
        /// the final alert. An unknown key also returns there, after both prompts have been
        /// answered.
        /// </summary>
        [Click("[ref_key]")]
        void OnClickTarget(Element e)
        {
            string s = e.Attr("ref_key");
            int result = DoModal<ImplementChecklWindow,bool>(null, false);
            if (result != 1)
            {
                return;
            }
            if (!Confirm("确认要" + e.GetText() + "？"))
            {
                return;
            }
            switch (s)
            {
                case "ref_days":
                    // The stock and sales refreshes run inside DB.Protect scopes, while the
                    // position and cache calls further down do not.
                    using (DB.Protect(true, 360000))
                    {
                        DB.Call("setting.SysDataChange.refDaysStockNum");
                    }
                    break;
                case "ref_all":
                    using (DB.Protect(true, 360000))
                    {
                        DB.Call("setting.SysDataChange.refAllStockNum");
                    }
                    break;
                case "ref_shop_sales_num":
                    {
                        // A cancelled date dialog gives null and aborts without the completion
                        // alert.
                        string startDate = getStartDate();
                        if (startDate == null)
                        {
                            return;
                        }
                        using (DB.Protect(true, 360000))
                        {
                            DB.Call("setting.SysDataChange.refShopSalesNum",
                                startDate);
                        }
                    }
                    break;
                case "ref_sales_num":
                    {
                        string startDate = getStartDate();
                        if (startDate == null)
                        {
                            return;
                        }
                        using (DB.Protect(true, 360000))
                        {
                            DB.Call("setting.SysDataChange.refSalesNum",
                                startDate);
                        }
                    }
                    break;
                case "ref_alarm":
                    using (DB.Protect(true, 360000))
                    {
                        DB.Call("setting.SysDataChange.refAlarmStock");
                    }
                    break;
                case "add_def_position":
                    {
                        // Warehouse, initial max capacity (default 100) and alarm value (default
                        // -1) are edited together in one HeighTextInputWindow. Both numbers are
                        // passed to the routine as the entered strings.
                        var iid = new SelectInput
                        {
                            Title = "选择仓库:",
                            BindSQL = "setting.Warehouse.list",
                            Value = 0
                        };
                        var initMaxCapacity = new TextInput
                        {
                            Title = "初始最大容量:",
                            AllowEmpty = false,
                            Filter = "0~9",
                            Value = "100"
                        };
                        var initAlarmValue = new TextInput
                        {
                            Title = "初始上架提示值:",
                            AllowEmpty = false,
                            Filter = "-0~9",
                            Value = "-1"
                        };
                        result = DoModal<HeighTextInputWindow,InputField[]>(null, new InputField[] { iid, initMaxCapacity, initAlarmValue });
                        if (result != 1)
                        {
                            return;
                        }
                        int warehouseId = iid.Value;
                        string maxCapacity = initMaxCapacity.Value;
                        string alarmValue = initAlarmValue.Value;
                        // Warehouse id 0 is the select's starting value, so it means nothing was
                        // chosen and ends the handler.
                        if (warehouseId == 0)
                        {
                            return;
                        }
                        DB.Call("setting.SysDataChange.addDefaultPosition",
                            warehouseId, maxCapacity, alarmValue);
                    }
                    break;
                case "del_def_position":
                    {
                        // getWarehouseId returns 0 both on cancel and when no warehouse is chosen.
                        int warehouseId = getWarehouseId();
                        if (warehouseId == 0)
                        {
                            return;
                        }
                        DB.Call("setting.SysDataChange.delDefaultPosition",
                            warehouseId);
                    }
                    break;
                // This call has no DB.Protect scope, and the completion alert still follows it.
                case "clear_sys_config_cache":
                    DB.Call("setting.SysDataChange.clearCacheByPrefix",
                        "sys_setting");
                    break;
                case "ref_using_time":
                    {
                        // The start date defaults to 30 days before the local clock, and the day
                        // count defaults to 1.
                        var start = new DateInput
                        {
                            Title = "起始时间:",
                            CheckValid = true,
                            Value = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd")
                        };
                        var days = new TextInput
                        {
                            Title = "刷新天数:",
                            AllowEmpty = false,
                            Filter = "0~9",
                            Value = "1"
                        };
                        result = DoModal<TextInputWindow,InputField[]>(null, new InputField[] { start, days });
                        if (result != 1)
                        {
                            return;
                        }
                        string startDate = start.Value;
                        // The days text is converted with ToInteger. A zero or negative count
                        // aborts before any call, the same as a cancel.
                        int dayCount = days.Value.ToInteger();
                        if (startDate == null || dayCount <= 0)
                        {
                            return;
                        }
                        using (DB.Protect(true, 360000))
                        {
                            DB.Call("setting.SysDataChange.refTradeUsingTime",
                                startDate, dayCount);
                        }
                    }
                    break;
                case "ref_stock_account":
                {
                    var start = new DateInput
                    {
                        Title = "起始时间:",
                        CheckValid = true,
                        Value = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd")
                    };
                    result = DoModal<TextInputWindow,InputField[]>(null, new InputField[] { start });
                    if (result != 1)
                    {
                        return;
                    }
                    string startDate = start.Value;
                    if (startDate == null)
                    {
                        return;
                    }
                    // The multiple-warehouse cost setting picks the routine. When it is set,
                    // accounts are rebuilt from the start date up to today, taken from
                    // Session.Now. Otherwise only the start date is passed.
                    bool useMultipleWarehouse = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse").ToBool();
                    using (DB.Protect(true, 360000))
                    {
                        if (useMultipleWarehouse)
                        {
                            DateTime now = Session.Now;
                            string today = now.ToString("yyyy-MM-dd");
                            DB.Call("setting.SysDataChange.onlyRefStockAccount3",
                                startDate, today);
                        }
                        else
                        {
                            DB.Call("setting.SysDataChange.refStockAccount", startDate);
                        }
                    }
                }
                break;

                default:
                    return;
            }
            Alert("数据刷新完成");
        }

        /// <summary>
        /// Shows a single date field that defaults to 30 days ago and returns its value only when
        /// the dialog returns 1. The callers in OnClickTarget take null as a cancel.
        /// </summary>
        private string getStartDate()
        {
            DateInput start = new DateInput
            {
                Title = "起始时间:",
                CheckValid = true,
                Value = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd")
            };
            int result = DoModal<TextInputWindow,InputField[]>(null, new InputField[] { start });
            if (result == 1)
            {
                return start.Value;
            }
            return null;
        }

        /// <summary>
        /// Same pattern for a warehouse select bound to setting.Warehouse.list. 0 is both the
        /// cancel result and the unselected starting value, and callers treat it as abort.
        /// </summary>
        private int getWarehouseId()
        {
            SelectInput input = new SelectInput
            {
                Title = "选择仓库:",
                BindSQL = "setting.Warehouse.list",
                Value = 0
            };
            int result = DoModal<TextInputWindow,InputField[]>(null, new InputField[] { input });
            if (result == 1)
            {
                return input.Value;
            }
            return 0;
        }

        /// <summary>
        /// After verification and a warehouse choice, passes the warehouse id to Import on the
        /// stock_in_init section. This handler has no confirm step.
        /// </summary>
        [Click("[import_code='stock_in_init'] button")]
        void OnImportGoods(Element btn)
        {
            int result = DoModal<ImplementChecklWindow,bool>(null, false);
            if (result != 1)
            {
                return;
            }

            int wid = getWarehouseId();
            if (wid == 0)
            {
                return;
            }
            Q("[import_code='stock_in_init']").Import(wid);
            Alert("导入完成");

        }
    }
}
