/*
 * Loads two on/off settings and a shop dropdown value from DB.Cfg into the dialog, and on save
 * writes each changed keyed control back through "setting.SysSetting.set" under "system". The
 * dropdown's saved value joins the main value, the display text captured at load, and the current
 * display text with semicolons. That is why OnLoad stores the loaded text in an old_value
 * attribute before the user can change it. Only controls matching "[key][changed]" are written,
 * each key at most once.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using fastJSON;

namespace LorreZo.Control
{
    /// <summary>
    /// 自动创建场次设置窗口
    /// </summary>
    [Window(View = "setting/strategy/anchor_performance/auto_create_live.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX, Title = "自动创建场次设置", Width = 600, Height = 350)]
    internal class AutoCreateLiveWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Both flags default to false when no setting is stored, so a fresh install shows both
            // checkboxes cleared.
            bool auto_create_not_live_broadcast = DB.Cfg.Get("auto_create_not_live_broadcast", false);
            this.Q("#auto_create_not_live_broadcast").ChangeState(auto_create_not_live_broadcast, ElementState.STATE_CHECKED, true);

            bool auto_create_live_broadcast = DB.Cfg.Get("auto_create_live_broadcast", false);
            this.Q("#auto_create_live_broadcast").ChangeState(auto_create_live_broadcast, ElementState.STATE_CHECKED, true);

            string auto_create_not_live_broadcast_shop = DB.Cfg.Get("auto_create_not_live_broadcast_shop", string.Empty);
            // The shop control is found by its key attribute; if the view has no such element, the
            // shop value is not loaded at all.
            var input = this.Q("[key=auto_create_not_live_broadcast_shop]");
            if (input != null)
            {
                this.LoadValue(input, "value_type_auto_dropdown", auto_create_not_live_broadcast_shop);
                if (input.AttrExists("key"))
                {
                    // Captures the display text of the dropdown's first child right after loading,
                    // so GetValueForSave can report what was shown before the user edited it.
                    input.SetAttr("old_value", input.Child(0).GetText());
                }
            }
        }

        protected override void OnUnload()
        {
            // Closing the window ends the dialog with result 1, the same result a successful save
            // returns.
            this.EndDialog(1);
        }

        [Click("#btn_save")]
        private void onClickSave()
        {
            // Remembers keys already handled, so a second element with the same key is skipped
            // rather than written again.
            Dictionary<string, bool> setCfg = new Dictionary<string, bool>();

            bool isShopList = false;
            // Only elements having both a key and a changed attribute are visited, so untouched
            // controls are never written.
            this.ForEach(element =>
            {
                var key = element.Attr("key");
                if (setCfg.ContainsKey(key)) return;

                setCfg[key] = true;
                object value;
                switch(key)
                {
                    case "auto_create_not_live_broadcast_shop":
                        isShopList = true;
                        value = GetValueForSave(element, key);
                        string[] shop = value.ToString().Split(new char[] { ';' });
                        // Only the part before the first ';' is checked against 512 characters,
                        // because the saved string also carries old and new display text; for
                        // "3,7,9;Shop A;Shop B" only "3,7,9" is measured.
                        if(shop[0].Length > 512)
                        {
                            throw new AlertException("选择店铺太多了，请减少重试");
                        }
                        break;
                    default:
                        value = GetValueForSave(element, key);
                        break;
                }

                // 超过最大长度，无法保存
                if (!isShopList && value.ToString().Length > 512)
                {
                    throw new AlertException("该参数的值太长(超过了512个字符)");
                }

                // Each value is stored immediately, so an exception on a later element leaves
                // earlier ones already saved and keeps the dialog open.
                DB.Call("setting.SysSetting.set", key, value, "system");
            }, "[key][changed]");

            // Reached only when no element threw, so the dialog closes only after every changed
            // value was stored.
            this.EndDialog(1);
        }

        #region 特殊值处理

        /// <summary>
        /// 预处理要保存入库的值
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected object GetValueForSave(Element element, string key)
        {
            object value;
            if (element.CtrlType() == CtlType.CTL_CHECKBOX)
            {
                // For a checkbox group the saved value is the value attribute of the checked input
                // inside the element whose name equals the key.
                value = element.Q(string.Format("[name={0}]:checked", key)).Attr("value");
            }
            else
            {
                // The main value is read from the first element in the window carrying this key,
                // not necessarily from element itself.
                string main_value = this.Q(string.Format("[key={0}]", key)).StringValue;
                if (element.AttrExists("value_type_auto_dropdown"))
                {
                    string novalue = element.Attr("novalue");
                    var old_value = element.Attr("old_value");
                    // An empty old or new text falls back to the element's novalue attribute.
                    old_value = string.IsNullOrEmpty(old_value) ? novalue : old_value;
                    string new_value = this.Q(string.Format("[key={0}]", key)).Child(0).GetText();
                    new_value = string.IsNullOrEmpty(new_value) ? novalue : new_value;

                    // With main value "12", no old_value, novalue "none" and new text "Shop B",
                    // the result is "12;none;Shop B".
                    value = main_value + ";" + old_value + ";" + new_value;
                }
                else
                {
                    value = main_value;
                }
            }
            return value;
        }

        /// <summary>
        /// 将读取的值显示在控件上
        /// </summary>
        /// <param name="element"></param>
        protected void LoadValue(Element element, string key, object value)
        {
            if (element.CtrlType() == CtlType.CTL_CHECKBOX)
            {
                // The stored value is turned into an integer and the input whose name is the key
                // and whose value equals it gets checked; if no input matches, nothing is checked.
                var intVal = value.ToInteger();
                var input = this.Q(string.Format("[name={0}][value='{1}']", key, intVal));
                if (input != null)
                {
                    input.SetValue(true);
                }
            }
            else
            {
                element.SetValue(value);
            }
        }

        #endregion
    }
}
