/*
 * Creates or edits one JIT refund warehouse rule. A zero argument means a new rule; any other
 * value is the rec_id whose record is bound into the form on load. Save checks the inputs, then
 * sends the query-param fields plus rec_id and the cooperation caption in a single edit call.
 */
using System.Collections.Generic;
using LorreZo.Service;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/jit/jit_refund_stockin_warehouse_setting_edit.html",
        Title = "JIT退货仓库设置",
        Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
        Width = 300, Height = 360)]
    class JitRefundStockinWarehouseSettingEdit : BaseWindow<int>
    {
        [Bind("#setting_info")]
        Element info;

        protected override void OnLoad()
        {
            if (args != 0)
            {
                List<long> Ids = new List<long>() { args };
                info.DbBind("sales.jit.JitPo.getRefundStockinWarehouseConfig", Ids);
            }

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // A rule needs at least one refund type; an empty value stops the save before anything
            // is collected.
            if (this.Field("refund_type_list").StringValue == string.Empty)
            {
                Alert("请设置退货类型！",false,CommonUtils.DefaultCaption);
                return;
            }
            Dictionary<string, object> param = ElementExtension.ToQueryParam(this, "[qp]");            
            // rec_id stays 0 for a new rule, so the same edit call serves both insert and update.
            param.Add("rec_id", args);
            // coop_no is taken from the visible caption text of the coop_id field, not from its
            // value.
            param.Add("coop_no", Q("[field='coop_id'] > caption").GetText());
            // Remarks longer than 100 characters are refused before anything is sent.
            if(param["remark"].ToString().Length>100) { 
                Alert("备注不能超过100个字符", false, CommonUtils.DefaultCaption);
                return;
            }
            DB.Call("sales.jit.JitPo.editRefundStockinWarehouseConfig", param);
            Alert("保存成功", false, CommonUtils.DefaultCaption);
            EndDialog(AppConst.RetOk);
        }
    }
}
