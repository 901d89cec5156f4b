/*
 * Edits refund-return warehouse mappings for a mode passed in as a byte argument. Modes 1, 2 and 3
 * label the rows' name column as global, shop or order outbound warehouse, and any other value
 * alerts and closes the dialog. Each row maps a from_id to a to_id picked in a lazily filled
 * select. Changing a select records its UID so that apply-all can copy that value to every row. On
 * save, only rows flagged changed are sent.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "设置策略", View = "setting/strategy/refund_return_warehouse_strategy.html", Width = 800, Height = 580)]
    class RefundReturnWarehouseStrategyWindow : BaseWindow<byte>
    {
        /// <summary>
        /// Element UID of the to_id select changed last; it is 0 until a change, and apply-all does
        /// nothing when no element is found for it.
        /// </summary>
        uint lastChangeUid = 0;

        public RefundReturnWarehouseStrategyWindow()
        {
        }

        protected override void OnLoad()
        {
            if (!init(args)) {
                // An unknown mode closes the dialog at once, with IDOK as the result.
                EndDialog(IDOK);
                return;
            }
        }

        bool init(byte mode)
        {
            string name = fillHead(mode);
            if (string.IsNullOrEmpty(name)) {
                Alert("错误的设置模式", false);
                return false;
            }

            Q("#refund_return_warehouse_setting_list > tr[class='header'] > td[hf='name']").SetText(name);
            Q("#refund_return_warehouse_setting_list").DbBind("setting.SysSettingPair.queryRefundReturnWarehous", mode);

            return true;
        }

        string fillHead(byte mode)
        {
            switch (args) {
            case 1:
                Q("#btn_apply_all").SetStyleAttr("display", "none");
                return "全局";
            case 2:
                return "店铺";
            case 3:
                return "订单发出仓库";
            default:
                return null;
            }
        }

        protected override void OnUnload()
        {
        }

        [GotFocus("#refund_return_warehouse_setting_list [delay_fill]"), UpdatePopupUI("#refund_return_warehouse_setting_list [delay_fill]")]
        void FillDelayWarehouse(Element e)
        {
            // Loads a select's deferred options when it gains focus or its popup opens.
            e.FillDelay();
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var changeLst = new List<Dictionary<string, object>>();
            Q("#refund_return_warehouse_setting_list").ForEach((e) => {
                var obj = new Dictionary<string, object>
                {
                    { "rec_id", e.RecId() },
                    { "type", args },
                    { "from_id", e.GetData("from_id", 0) },
                    { "to_id", e.Field("to_id").GetValue() },
                };
                changeLst.Add(obj);
            }, "tr[changed]");

            // With no changed rows the DB call is skipped, yet the success alert still shows and
            // the dialog closes.
            if (changeLst != null && changeLst.Count > 0) {
                DB.Call("setting.SysSettingPair.changeRefundReturnWarehous", changeLst);
            }

            Alert("保存成功！", false);
            EndDialog(IDOK);
        }

        [SelectChanged("[field=to_id]")]
        void OnPackageChange(Element e)
        {
            this.lastChangeUid = e.UID;
        }

        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            Element changed = Htmlayout.Element.ElementByUID(this.Hwnd(), this.lastChangeUid);
            if (changed == null) {
                return;
            }

            string field = changed.Attr("field");
            int val = changed.IntegerValue;

            //如果选择了要填充为 其他, 把所有延迟加载的选项先异步填充好，下面再进行 同步填充, 因为一个个设置值肯定解析计算不过来了
            if (val > 0) {
                ForEach((e) => {
                    e.FillDelay();
                }, "#refund_return_warehouse_setting_list > tr > td > widget[delay_fill]");
            }
           

            // Skips the header row and any row marked deleted.
            string rowSelector = "#refund_return_warehouse_setting_list>tr:not([deleted]):not(.header)";
            ForEach((e) => {
                e.SetValue(val);
            }, $"{rowSelector} [field={field}]");

			// Flagging each row as changed makes OnClickSave include it; applying a value to all
			// rows does not save it by itself.
			ForEach((e) => {
                e.SetAttr("changed", string.Empty);
            }, rowSelector);
        }
	}
}
