/*
 * Collects an assignee and a note for the tasks in args.TaskIds, checks both, and sends them to
 * oa.Task.appendHandle before closing.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using EH = LorreZo.Control.ElementExtension;

namespace LorreZo.Control
{
    [Window(
        View = "oa/append_handle.html",
        Title = "事务追加处理",
        Style = Style.WS_POPUPWINDOW | Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_VISIBLE,
        Width = 480,
        Height = 320)]
    class OaTaskAppendHandleWindow : BaseWindow<OaTaskAppendHandleParams>
    {
        public OaTaskAppendHandleWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            Q("[field='responsible_id']").SetValue(args.ResponsibleId);
        }

        [Click("#btn_save")]
        void OnSave()
        {
            int responsibleId = Q("#employee_list").IntegerValue;
            // A value of -1 is treated as no assignee chosen.
            if (responsibleId == -1)
            {
                Alert("指派人不能为空！");
                return;
            }

            string content = Q("#content").StringValue;
            // Up to 256 characters pass; 257 or more are rejected before any database call.
            if (content.Length > 256)
            {
                Alert("输入内容长度不能超过256个字！");
                return;
            }
            DB.Call("oa.Task.appendHandle", args.TaskIds, responsibleId, content);
            // Returns 1, the Win32 value of IDOK, and only after DB.Call has returned without
            // throwing.
            EndDialog(1);
        }
    }
}
