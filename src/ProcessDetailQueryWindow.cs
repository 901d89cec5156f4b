/*
 * Queries production order details in a paged list. Both load and each search click collect the
 * [qp] inputs from .flat_bar and bind the list with them.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
    View = "goods/bom_process/process_details_query.html",
    Title = "生产单明细",
    Style = Style.WS_DLGFRAME,
    Width = 1024,
    Height = 768
)]
    class ProcessDetailQueryWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin;
     

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                // Clearing the reference keeps a second unload from ending the same dialog again.
                errorWin = null;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> ps = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#process_detail_list").DbPageBind("process.Process.queryProcessDetails", ps);
        }
    }
}
