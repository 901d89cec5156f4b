/*
 * Edits the stored rules for pre-generating goods and spec fields. OnLoad reads all seven settings
 * in one batch into the inputs. OnClickSave writes each back through setting.SysSetting.set under
 * the system scope, then closes with 1. The spec-name filter is saved as a composite string built
 * from the selection's value and from the caption text seen at load and at save.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/api_goods/goods_generate_rule.html", Title = "生成规则", Style = Style.WS_CAPTION, Width = 470, Height = 450)]
    class GoodsGenerateRuleWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            var ret = DB.Cfg.GetBatch("goods_spec_no_pre_generate_rule",
                                      "goods_spec_no_pre_generate_spec_name_filter",
                                      "goods_spec_no_pre_generate_spec_name_filter_keyword",
                                      "goods_goods_name_pre_generate_rule",
                                      "goods_spec_name_pre_generate_rule",
                                      "goods_goods_no_pre_generate_rule",
                                      "goods_barcode_pre_generate_rule"
                );
            // A stored rule of 0 leaves #rule at its default from the view.
            if (ret["goods_spec_no_pre_generate_rule"].ToInteger() != 0)
            {
                Q("#rule").SetValue(ret["goods_spec_no_pre_generate_rule"]);
            }
            Q("#goodsname_rule").SetValue(ret["goods_goods_name_pre_generate_rule"]);
            Q("#specname_rule").SetValue(ret["goods_spec_name_pre_generate_rule"]);
            Q("#goodsno_rule").SetValue(ret["goods_goods_no_pre_generate_rule"]);
            Q("#barcode_rule").SetValue(ret["goods_barcode_pre_generate_rule"]);
            Q("#sign_type").SetValue(ret["goods_spec_no_pre_generate_spec_name_filter"]);
            // Records the caption of #sign_type's first child right after loading, so save can
            // include the text that was shown before any edit.
            Q("#sign_type").SetAttr("old_value", Q("#sign_type").Child(0).GetText());
            Q("#filter_word").SetValue(ret["goods_spec_no_pre_generate_spec_name_filter_keyword"]);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            DB.Call("setting.SysSetting.set", "goods_spec_no_pre_generate_rule", Q("#rule").GetValue(), "system");
            DB.Call("setting.SysSetting.set", "goods_goods_name_pre_generate_rule", Q("#goodsname_rule").GetValue(), "system");
            DB.Call("setting.SysSetting.set", "goods_spec_name_pre_generate_rule", Q("#specname_rule").GetValue(), "system");
            DB.Call("setting.SysSetting.set", "goods_goods_no_pre_generate_rule", Q("#goodsno_rule").GetValue(), "system");
            DB.Call("setting.SysSetting.set", "goods_barcode_pre_generate_rule", Q("#barcode_rule").GetValue(), "system");
            var value = Q("#sign_type").StringValue;
            // A null value becomes empty, so the composite below still starts with its separator.
            if (value is null)
            {
                value = string.Empty;
            }
            // Builds value;old caption;new caption, putting a fixed placeholder in place of an
            // empty caption; e.g. value 2 with old caption A and new caption B gives 2;A;B, and an
            // empty value gives a string that starts with a semicolon.
            var newValue = value + ";";
            var oldValue = Q("#sign_type").Attr("old_value");
            oldValue = string.IsNullOrEmpty(oldValue) ? "无" : oldValue;
            newValue += oldValue + ";";
            var newValue2 = Q("#sign_type").Child(0).GetText();
            newValue2 = string.IsNullOrEmpty(newValue2) ? "无" : newValue2;
            newValue += newValue2;
            // The composite string is saved under the filter setting, while the keyword box is
            // saved as its raw value.
            DB.Call("setting.SysSetting.set", "goods_spec_no_pre_generate_spec_name_filter", newValue, "system");
            DB.Call("setting.SysSetting.set", "goods_spec_no_pre_generate_spec_name_filter_keyword", Q("#filter_word").GetValue(), "system");
            EndDialog(1);
        }
    }
}
