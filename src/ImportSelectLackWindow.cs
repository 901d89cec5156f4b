/*
 * Modal dialog that shows args.msg in #not_found_msg, closing at once with result 2 when the
 * message is empty, or with 1 when #ref_import is clicked.
 */
namespace LorreZo.Control
{
    [Htmlayout.Window(View = "common/import/select_lack.html", Title = "批量查询失败数据提示", Width = 900, Height = 500)]
    internal class ImportSelectLackWindow : BaseWindow<ImportSelectLackParams>
    {
        protected override void OnLoad()
        {
            // A null msg does not equal string.Empty, so only an empty string takes this path.
            if (args.msg == string.Empty)
            {
                this.EndDialog(2);
                return;
            }
            Q("#not_found_msg").SetValue(args.msg);

        }

        [Htmlayout.Click("#ref_import")]
        void OnCloseImportExcel()
        {
            EndDialog(1);
        }
    }
    internal class ImportSelectLackParams
    {
        public string msg;
    }
}
