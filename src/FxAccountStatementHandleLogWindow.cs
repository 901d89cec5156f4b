/*
 * Read-only dialog that, on open, loads the handling log for one statement detail record, using
 * the record id and distribution flag passed in StatementHandleLog.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    class StatementHandleLog
    {
        public int RecId;
        public bool IsFenxiao;
    }

    [Window(View = "fenxiao/provider/statement/account_statement_operation_log.html", Title = "异常数据处理日志", Style = Style.WS_DLGFRAME, Width = 560, Height = 300)]
    class FxAccountStatementHandleLogWindow : BaseWindow<StatementHandleLog>
    {
        protected override void OnLoad()
        {
            Q("#statement_handle_log_list").DbBind("fenxiao.statement.FxStatement.queryStatementHandleLogList", args.RecId,args.IsFenxiao);
        }
    }
}
