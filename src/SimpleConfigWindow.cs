/*
 * Generic key/value settings window: every element with a `key` attribute is one setting. On load,
 * all keys are fetched in a single batch call and written into their controls. Auto-dropdown
 * controls also record their displayed text. On save, each element marked `changed` is written
 * separately under the "system" scope, and the dialog then closes with result 1. Subclasses reuse
 * LoadValue and GetValueForSave.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control {
    class SimpleConfigWindow : BaseWindow<Object> {

        protected override void OnLoad() {
            List<string> keys = new List<string>();
            A("[key]").ForEach(el => {
                keys.Add(el.Attr("key"));
            });
            // The batch result maps keys to values; keys with no matching element on the page are
            // skipped below.
            IDictionary<string, Object> dict = (IDictionary<string, Object>)DB.Call("setting.SysSetting.getBatch", keys);
            foreach (KeyValuePair<string, Object> pair in dict) {
                String key = pair.Key;
                Element element = Q(String.Format("[key={0}]", key));
                if (null == element) {
                    continue;
                }
                LoadValue(element, key, pair.Value);
                if (element.AttrExists("value_type_auto_dropdown")) {
                    //加载value_type_auto_dropdown类型组件时记录老的值方便保存时比较
                    element.SetAttr("old_value", element.Child(0).GetText());
                }
            }
        }

        protected void LoadValue(Element element, string key, object value) {
            // For a radio group the key names the group. Value 2 for key k selects the element
            // matching `[name=k][value='2']`; if no radio has that value, nothing is selected.
            if (CtlType.CTL_RADIO == element.CtrlType()) {
                int intVal = value.ToInteger();
                Element valueEl = Q(String.Format("[name={0}][value='{1}']", key, intVal));
                if (null != valueEl) {
                    valueEl.SetValue(true);
                }
            } else {
                element.SetValue(value);
            }
        }

        [Click("#btn_save")]
        protected void OnClickSave() {
            Boolean OperaSuccess = true;
            // Only elements carrying both `key` and `changed` are saved, each with its own
            // database call.
            ForEach(element => {
                String key = element.Attr("key");
                object value = this.GetValueForSave(element, key);
                DB.Call("setting.SysSetting.set", key, value, "system");
                OperaSuccess = true;
            }, "[key][changed]");
            if (!OperaSuccess) {
                return;
            }
            EndDialog(1);
        }

        protected object GetValueForSave(Element element, string key) {
            object value;
            if (CtlType.CTL_RADIO == element.CtrlType()) {
                // A radio setting saves the `value` attribute of the checked radio in the group
                // named by the key.
                value = Q(String.Format("[name={0}]:checked", key)).Attr("value");
            } else {
                string val = Q(String.Format("[key={0}]", key)).StringValue;
                if (element.AttrExists("value_type_auto_dropdown")) {
                    //如果组件类型是auto dropdown，则保存值需要带上老值 例如： bg_check_error_radio;4;审核失败
                    String novalue = element.Attr("novalue");
                    String oldValue = element.Attr("old_value");
                    // An empty old or new display text is replaced by the element's `novalue`
                    // attribute before the three parts are joined with semicolons.
                    oldValue = string.IsNullOrEmpty(oldValue) ? novalue : oldValue;
                    String newVaule = Q(String.Format("[key={0}]", key)).Child(0).GetText();
                    newVaule = string.IsNullOrEmpty(newVaule) ? novalue : newVaule;
                    value = val + ";" + oldValue + ";" + newVaule;
                } else {
                    value = val;
                }
            }
            return value;
        }

    }
}
