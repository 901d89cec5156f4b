/*
 * Dialog that saves a handling reason for one or more abnormal statement detail rows. The opener
 * passes the row ids and the distribution flag in StatementHandleErr. Saving sends the form fields
 * and ids to the server and closes with result 1, which tells the opener to re-query.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    class StatementHandleErr
    {
        public List<int> RecIdList;
        public bool IsFenxiao;
    }

    [Window(View = "fenxiao/provider/statement/account_statement_operation.html", Title = "对账异常子单处理", Style = Style.WS_DLGFRAME, Width = 488, Height = 290)]
    class FxAccountStatementHandleErrWindow : BaseWindow<StatementHandleErr>
    {
        protected override void OnLoad()
        {
            
        }
        [EditValueChanged("#statement_reason")]
        void OnEditRemark()
        {
            string value = Q("#statement_reason").GetValue().ToString();
            int len = value.Length;
            // The tip shows from 50 characters upward, the same threshold at which OnClickSave
            // refuses to save.
            if (len >= 50)
            {
                Q("#maxlength_tips").SetStyleAttr("display", "block");
            }
            else 
            {
                Q("#maxlength_tips").SetStyleAttr("display", "none");
            }
        }
        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            var el = Q("#handle_info");
            // Collects only inputs carrying a field attribute, leaving out those marked not_update
            // or not_insert.
            Dictionary<string, object> dictParams = el.Inputs("[field]:not([not_update]):not([not_insert])");
            dictParams.Add("is_fenxiao", args.IsFenxiao);
            string value = dictParams["statement_reason"].ToString();
            // A reason of 50 or more characters stops here, before any server call.
            if (value.Length >= 50)
            {
                Alert("备注长度不能超过50");
                return;
            }
            DB.Call("fenxiao.statement.FxStatement.statementHandleErr", args.RecIdList, dictParams);
            EndDialog(1);
        }
    }
}
