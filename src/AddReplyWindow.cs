/*
 * Sends one batch reply for a list of record ids, using the content text and the checked result
 * radio. It opens an error-list dialog when the backend call returns failure rows.
 */
using System.Collections.Generic;
using Htmlayout;

using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    class AddReplyParams
    {
        public List<int> recIds;
    }

    [Window(View = "crm/evaluate/add_reply.html", Title = "评价回复", Style = Style.WS_BORDER | Style.WS_THICKFRAME | Style.WS_CAPTION, Width = 380, Height = 300)]
    class AddReplyWindow : BaseWindow<AddReplyParams>
    {
        /// <summary>
        /// Rows returned by the last batch reply call. It is null until OK is clicked, and a null
        /// or empty list means there is nothing to show.
        /// </summary>
        public IList<object> errorList;
        [Click("#btn_ok")]
        void OnClickOK()
        {
            var content = this.Q("[field=content]").StringValue;
            var replyResult = this.Q("[name=result]:checked").IntegerValue;
            // The whole id list goes in one call. Each returned row is shown through the #no_temp
            // template under the two columns declared below.
            errorList = (IList<object>)DB.Call("crm.evaluate.Evaluate.batchReply", args.recIds, replyResult, content);
            if (errorList != null && errorList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "回复失败原因",
                    Head = new TupleList
                    {
                        {"no","原始子单编号" },
                        {"error","错误原因" }
                    },
                    RowTemplate = "#no_temp",
                    Rows = errorList,
                });
            }
        }
    }
}
