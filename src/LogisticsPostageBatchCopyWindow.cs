/*
 * Modal dialog, opened with a target id and a source logistics company, that copies the source's
 * fee rules to the company chosen in the target list. The source selector is set and disabled on
 * load. Before copying, the database is asked whether the destination already has rules, only to
 * pick the confirmation wording; the batch call then returns failure rows.
 */
using System.Collections;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/logistics_postage_copy.html", Title = "物流资费复制", Style = Style.WS_POPUP | Style.WS_SYSMENU, Width = 450, Height = 300)]
    class LogisticsPostageBatchCopyWindow : BaseWindow<LogisticsBatchCopyParams>
    {
        ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            Q("#logistics_list").SetValue(args.FromLogisticsId);//设置值
            Q("#logistics_list").SetState(ElementState.STATE_DISABLED);//设置为无效控件
        }

        [Click("#btn_logistics_copy")]
        void OnClickBtnLogisticsCopy()
        {
            var value = this.Q("#target_logistics_list").Value;
            if (value == null)
            {
                Alert("请选择复制对象");
                return;
            }
            // Either answer leads to the same copy; only the prompt text differs.
            bool isExit = (bool)Model.DB.Call("setting.strategy.LogisticsFee.isExitLogisticsPostage", args.TargetId, value);
            string text = "确定要复制物流资费吗？";
            if (isExit)
            {
                text = "目标物流已存在资费规则，是否进行覆盖";
            }
            bool confirm = Confirm(text);
            if (!confirm)
            { return; }

            IList rows = (IList)Model.DB.Call("setting.strategy.LogisticsFee.batchCopyLogisticsFee", args.TargetId, args.FromLogisticsId, value);
            // Any failure row keeps the dialog open and lists the failures; an empty list ends it
            // with result 1.
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "复制失败列表",
                    Head = new TupleList() {
                                    {"order_no","物流名称"},
                                    {"error","错误原因"}
                                },
                    Rows = rows
                });
            }
            else
            {
                Alert("复制成功");
                EndDialog(1);
            }
        }

    }
}
