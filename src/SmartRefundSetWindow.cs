/*
 * Settings window for quick sales-return stock-in, which moves option values between the local
 * config store and the page controls. OnLoad reads each key with a default and fills the matching
 * control; OnClickSave writes the controls back and closes the dialog with 1 only when the three
 * shortcuts do not clash. The shortcut edits share one scheme: function keys are caught on
 * key-down and named F1 to F12, and other typed characters become "Alt+" plus the character. Space
 * is allowed only for the refund shortcut; it shows as the label 空格 and is stored as "32".
 */
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
    /// <summary>
    /// 销退快速入库设置窗口
    /// </summary>
    [Window(View = "stock/stock_in/sales_refund/smart_refund_set.html",
        Style = Style.WS_OVERLAPPED, Title = "销退快速入库设置",
        Width = 680, Height = 850)]
    class SmartRefundSetWindow : BaseWindow<bool> {

        public SmartRefundSetWindow() {
        }

        /// <summary>
        /// Read once in OnLoad; it only ever turns the pre-stockin property blocks on, so when the
        /// flag is false they keep whatever display the page gives them.
        /// </summary>
        bool show_prop_setting = false;
        protected override void OnLoad() {
            show_prop_setting = Model.DB.Cfg.Get("custom_attr_pre_stockin_open", false);
            if(show_prop_setting) {
                A(".pre_stockin_prop").ForEach((el) => {
                    el.SetStyleAttr("display", "block", true);
                });
            }
            // 初始化界面
            int out_type = Model.LDB.Cfg.Get("smart_refund_print_type", 4);
            int search_type = Model.LDB.Cfg.Get("smart_refund_search_type", 1);
            int stock_calc_warehouse = Model.LDB.Cfg.Get("smart_refund_stock_calc_warehouse", -1);
            bool is_mask = Model.LDB.Cfg.Get("smart_logistics_no_is_mask", true);
            bool err_attention = Model.LDB.Cfg.Get("smart_err_attention", true);
            bool copy_logistics_no = Model.LDB.Cfg.Get("smart_copy_logistics_no", true);
            bool copy_logistics_name = Model.LDB.Cfg.Get("smart_copy_logistics_name", false);
            bool logistics_no_enlarge = Model.LDB.Cfg.Get("logistics_no_enlarge", true);
            bool remark_key_attention = Model.LDB.Cfg.Get("smart_remark_key_attention", false);
            bool no_dup_logistics_no = Model.LDB.Cfg.Get("no_dup_logistics_no", false);
            int voiceType = Model.LDB.Cfg.Get("open_voice_prompt", 0);
            bool lock_cust_msg = Model.LDB.Cfg.Get("lock_customer_message", false);
            bool bomb_box_hints = Model.LDB.Cfg.Get("bomb_box_hints", false); // 爆箱提示
            bool stockin_scan_case_no = Model.LDB.Cfg.Get("stockin_scan_case_no", false); // 开启快递条码模式
            bool stockin_scan_strict = Model.LDB.Cfg.Get("stockin_scan_strict", false); // 超出订单数量时播放语音
            bool use_consign_warehouse = Model.LDB.Cfg.Get("use_consign_warehouse", false); // 使用寄卖仓
            string refund_shortcut = Model.LDB.Cfg.Get("refund_shortcut", string.Empty);
            string print_shortcut = Model.LDB.Cfg.Get("print_shortcut", string.Empty);
            string swap_goods_shortcut = Model.LDB.Cfg.Get("swap_goods_shortcut", string.Empty);
            bool smart_refund_skip_barcode = Model.LDB.Cfg.Get("smart_refund_skip_barcode", false);
            bool smart_refund_weak_sn_scan = Model.LDB.Cfg.Get("smart_refund_weak_sn_scan", false);
            bool smart_refund_fill_stockin_num = Model.LDB.Cfg.Get("smart_refund_fill_stockin_num", true);
            bool smart_refund_default_defect = LDB.Cfg.Get("smart_refund_default_defect", false);
            bool smart_refund_load_customer_buy_num = LDB.Cfg.Get("smart_refund_load_customer_buy_num", false);
            bool smart_refund_stockin_zero_warning = LDB.Cfg.Get("smart_refund_stockin_zero_warning", false);
            bool force_stockin_num_cite_expect_num = LDB.Cfg.Get("force_stockin_num_cite_expect_num", false);
            bool fill_prop1_by_shop = LDB.Cfg.Get("fill_prop1_by_shop", false);
            bool fill_prop2_by_tid = LDB.Cfg.Get("fill_prop2_by_tid", false);
            bool fill_refund_remark = LDB.Cfg.Get("fill_refund_remark", false); // 自动补充退款备注
            bool smart_stockin_calc_stock_num = LDB.Cfg.Get("smart_stockin_calc_stock_num", false); // 快速入库单据中库存数量增减变化
            bool carriage_returns_no_return = LDB.Cfg.Get("carriage_returns_no_return", false); // 运费不退的售后单智能检测。

            Q("#stockout_order_type").SetValue(out_type, true);
            Q("#search_type").SetValue(search_type, true);
            Q("#stock_calc_warehouse").SetValue(stock_calc_warehouse, true);
            Q("#logistics_no_is_mask").SetValue(is_mask, true);
            Q("#err_attention").SetValue(err_attention, true);
            Q("#copy_logistics_no").SetValue(copy_logistics_no, true);
            Q("#copy_logistics_name").SetValue(copy_logistics_name, true);
            Q("#logistics_no_enlarge").SetValue(logistics_no_enlarge, true);
            Q("#remark_key_attention").SetValue(remark_key_attention, true);
            Q("#no_dup_logistics_no").SetValue(no_dup_logistics_no, true);
            Q("#open_voice_prompt").SetValue(voiceType, true);
            Q("#lock_customer_message").SetValue(lock_cust_msg, true);
            Q("#bomb_box_hints").SetValue(bomb_box_hints, true);
            Q("#stockin_scan_case_no").SetValue(stockin_scan_case_no, true);
            Q("#stockin_scan_strict").SetValue(stockin_scan_strict, true);
            Q("#use_consign_warehouse").SetValue(use_consign_warehouse, true);
            // A stored "32" is the space shortcut, so the edit gets the 空格 label through
            // setBlankspaceShortcut instead of showing the raw code.
            if (refund_shortcut.Equals("32")) {
                setBlankspaceShortcut();
            } else {
                Q("#refund_shortcut").SetValue(refund_shortcut, true);
            }
            Q("#print_shortcut").SetValue(print_shortcut, true);
            Q("#swap_goods_shortcut").SetValue(swap_goods_shortcut, true);
            Q("#smart_refund_skip_barcode").SetValue(smart_refund_skip_barcode, true);
            Q("#smart_refund_weak_sn_scan").SetValue(smart_refund_weak_sn_scan, true);
            Q("#smart_refund_fill_stockin_num").SetValue(smart_refund_fill_stockin_num, true);
            Q("#smart_refund_default_defect").SetValue(smart_refund_default_defect, true);
            Q("#smart_refund_load_customer_buy_num").SetValue(smart_refund_load_customer_buy_num, true);
            Q("#smart_refund_stockin_zero_warning").SetValue(smart_refund_stockin_zero_warning, true);
            Q("#force_stockin_num_cite_expect_num").SetValue(force_stockin_num_cite_expect_num, true);
            Q("#fill_prop1_by_shop").SetValue(fill_prop1_by_shop, true);
            Q("#fill_prop2_by_tid").SetValue(fill_prop2_by_tid, true);
            Q("#fill_refund_remark").SetValue(fill_refund_remark, true);
            Q("#smart_stockin_calc_stock_num").SetValue(smart_stockin_calc_stock_num, true);
            Q("#carriage_returns_no_return").SetValue(carriage_returns_no_return, true);
        }
        const int aA = 65; // A
        const int zZ = 90; // Z
        /// <summary>
        /// F1 to F12 form one contiguous key-code range, 112 to 123, which the key-down handler
        /// checks before naming the key with GetKey.
        /// </summary>
        const int F1 = 112;
        const int F12 = 123;
        /// <summary>
        /// Space is stored as the text "32", and the edit shows BLANKSPACE_NAME in its place.
        /// </summary>
        const int BLANKSPACE = 32; //空格
        const string BLANKSPACE_NAME = "空格";
        /// <summary>
        /// The input filter that setBlankspaceShortcut puts back on the refund shortcut edit after
        /// writing the label.
        /// </summary>
        const string REFUND_SHORTCUT_FILTER = "0~9a~zA~Z+\\s";
        [Click("#btn_save")]
        void OnClickSave() {
            int is_auto_match = Q("#search_type").IntegerValue;
            // 获取界面值
            LDB.Cfg["smart_refund_print_type"] = Q("#stockout_order_type").IntegerValue;
            LDB.Cfg["smart_refund_search_type"] = Q("#search_type").IntegerValue;
            LDB.Cfg["smart_refund_stock_calc_warehouse"] = Q("#stock_calc_warehouse").IntegerValue;
            LDB.Cfg["smart_logistics_no_is_mask"] = Q("#logistics_no_is_mask").BoolValue;
            LDB.Cfg["smart_err_attention"] = Q("#err_attention").BoolValue;
            LDB.Cfg["smart_copy_logistics_no"] = Q("#copy_logistics_no").BoolValue;
            LDB.Cfg["logistics_no_enlarge"] = Q("#logistics_no_enlarge").BoolValue;
            LDB.Cfg["smart_remark_key_attention"] = Q("#remark_key_attention").BoolValue;
            // From here on the raw control Value is stored, while the lines above convert it with
            // IntegerValue or BoolValue.
            LDB.Cfg["no_dup_logistics_no"] = Q("#no_dup_logistics_no").Value;
            LDB.Cfg["open_voice_prompt"] = Q("#open_voice_prompt").Value;
            LDB.Cfg["lock_customer_message"] = Q("#lock_customer_message").Value;
            LDB.Cfg["bomb_box_hints"] = Q("#bomb_box_hints").Value;
            LDB.Cfg["stockin_scan_case_no"] = Q("#stockin_scan_case_no").Value;
            LDB.Cfg["stockin_scan_strict"] = Q("#stockin_scan_strict").Value;
            LDB.Cfg["smart_copy_logistics_name"] = Q("#copy_logistics_name").Value;
            LDB.Cfg["use_consign_warehouse"] = Q("#use_consign_warehouse").Value;
            LDB.Cfg["smart_refund_skip_barcode"] = Q("#smart_refund_skip_barcode").Value;
            LDB.Cfg["smart_refund_weak_sn_scan"] = Q("#smart_refund_weak_sn_scan").Value;
            LDB.Cfg["smart_refund_fill_stockin_num"] = Q("#smart_refund_fill_stockin_num").Value;
            LDB.Cfg["smart_refund_default_defect"] = Q("#smart_refund_default_defect").Value;
            LDB.Cfg["smart_refund_load_customer_buy_num"] = Q("#smart_refund_load_customer_buy_num").Value;
            LDB.Cfg["smart_refund_stockin_zero_warning"] = Q("#smart_refund_stockin_zero_warning").Value;
            LDB.Cfg["force_stockin_num_cite_expect_num"] = Q("#force_stockin_num_cite_expect_num").Value;
            LDB.Cfg["fill_prop1_by_shop"] = Q("#fill_prop1_by_shop").Value;
            LDB.Cfg["fill_prop2_by_tid"] = Q("#fill_prop2_by_tid").Value;
            LDB.Cfg["fill_refund_remark"] = Q("#fill_refund_remark").Value;
            LDB.Cfg["smart_stockin_calc_stock_num"] = Q("#smart_stockin_calc_stock_num").Value;
            LDB.Cfg["carriage_returns_no_return"] = Q("#carriage_returns_no_return").Value;
            // The dialog closes with result 1 only when CheckAndSaveShortcut finds no clash;
            // otherwise it stays open so the user can change the shortcuts.
            if (CheckAndSaveShortcut()) {
                EndDialog(1);
            }
        }
        /// <summary>
        /// 检查快捷键冲突，并且保存快捷键
        /// </summary>
        /// <returns></returns>
        private bool CheckAndSaveShortcut() {
            // Reduces each shortcut to a comparable key, counts pairs that are equal and not
            // empty, and saves only when there are none. The text is normalised first: "Alt+q"
            // becomes "Q" because Substring(4) drops the "Alt+" prefix, and "F5" stays "F5". The
            // 空格 label becomes "32" only for the refund shortcut, and any other text becomes
            // empty, which never counts as a clash.
            int count = 0;
            string refund_shortcut = Q("#refund_shortcut").Value.ToString();
            string print_shortcut = Q("#print_shortcut").Value.ToString();
            string swap_goods_shortcut = Q("#swap_goods_shortcut").Value.ToString();
            refund_shortcut = refund_shortcut.StartsWith("Alt") ? refund_shortcut.Substring(4).ToUpper() :
                refund_shortcut.StartsWith("F") ? refund_shortcut : refund_shortcut.Equals(BLANKSPACE_NAME) ?
                "32" : string.Empty;
            print_shortcut = print_shortcut.StartsWith("Alt") ? print_shortcut.Substring(4).ToUpper() :
                print_shortcut.StartsWith("F") ? print_shortcut : string.Empty;
            swap_goods_shortcut = swap_goods_shortcut.StartsWith("Alt") ? swap_goods_shortcut.Substring(4).ToUpper() :
                swap_goods_shortcut.StartsWith("F") ? swap_goods_shortcut : string.Empty;

            // Refund and swap both set to "Alt+Q" add one to count; all three empty add nothing.
            // The print/swap check requires print to be non-empty, so two empty fields never
            // match.
            if (!refund_shortcut.Equals(string.Empty)) {
                if (refund_shortcut.Equals(print_shortcut)) {
                    count++;
                }
                if (refund_shortcut.Equals(swap_goods_shortcut)) {
                    count++;
                }
            }
            if (!print_shortcut.Equals(string.Empty) && print_shortcut.Equals(swap_goods_shortcut)) {
                count++;
            }
            if (count > 0) {
                Alert("存在相同的快捷键，请重新设置", false, "旺店通ERP旗舰版");
                return false;
            } else {
                // The displayed text is saved, not the normalised key, so "Alt+q" is stored as
                // typed and can be put back directly by OnLoad. Only the space label is turned
                // into "32".
                LDB.Cfg["refund_shortcut"] = Q("#refund_shortcut").Value.Equals(BLANKSPACE_NAME) ? "32" : Q("#refund_shortcut").Value;
                LDB.Cfg["print_shortcut"] = Q("#print_shortcut").Value;
                LDB.Cfg["swap_goods_shortcut"] = Q("#swap_goods_shortcut").Value;
                return true;
            }
        }

        [KeyDown("#refund_shortcut,#print_shortcut,#swap_goods_shortcut")]
        bool OnShortCutKeyDown(Element e, KeyArguments evt) {
            // Empties the edit first so each key press replaces the shortcut instead of adding to
            // it.
            string id = e.Attr("id").ToString();
            var eleShortcut = Q("#" + id);
            eleShortcut.Clear(true);
            int keyCode = evt.KeyCode.ToInteger();
            // F1 to F12 are written by name and the handler returns true to mark the key handled.
            // Other keys return false and reach the edit as normal input, which OnEditValueChanged
            // then prefixes.
            if (keyCode >= F1 && keyCode <= F12) {//输入F1-F12
                eleShortcut.SetValue(GetKey(keyCode), true);
                return true;
            } else if (keyCode == BLANKSPACE && id == "refund_shortcut") {//退款入库快捷键可以输入空格
                setBlankspaceShortcut();
                return true;
            } else {
                return false;
            }
        }
        private void setBlankspaceShortcut() {
            var element = Q("#refund_shortcut");
            // The filter attribute is taken off while the label is written and then set again with
            // REFUND_SHORTCUT_FILTER, so the label is written with no filter active.
            element.RemoveAttr("filter", true);
            element.SetValue(BLANKSPACE_NAME, true);
            element.SetAttr("filter", REFUND_SHORTCUT_FILTER, true);
        }
        [EditValueChanged("#refund_shortcut,#print_shortcut,#swap_goods_shortcut")]
        void OnEditValueChanged(Element e) {
            // Runs after a character reaches the edit. A value of one digit, or any substring of
            // "0123456789", is cleared, so digits cannot be shortcuts. Anything else except the
            // space label gets the "Alt+" prefix: typing "q" gives "Alt+q".
            var eleShortcut = Q("#" + e.Attr("id").ToString());
            string value = eleShortcut.Value.ToString();
            string num = "0123456789";
            if (num.Contains(value)) {
                eleShortcut.Clear(true);
            } else {
                if (!value.Equals(BLANKSPACE_NAME)) {
                    eleShortcut.SetValue("Alt+" + value, true);
                }
            }
        }

        /// <summary>
        /// Maps key codes 112 to 123 to "F1" to "F12". Any other code returns an empty string, but
        /// OnShortCutKeyDown only calls this inside that range.
        /// </summary>
        private string GetKey(int keyCode) {
            string key = string.Empty;
            switch (keyCode) {
                case 112: { key = "F1"; break; }
                case 113: { key = "F2"; break; }
                case 114: { key = "F3"; break; }
                case 115: { key = "F4"; break; }
                case 116: { key = "F5"; break; }
                case 117: { key = "F6"; break; }
                case 118: { key = "F7"; break; }
                case 119: { key = "F8"; break; }
                case 120: { key = "F9"; break; }
                case 121: { key = "F10"; break; }
                case 122: { key = "F11"; break; }
                case 123: { key = "F12"; break; }
            }
            return key;
        }
    }/*class end*/
}
