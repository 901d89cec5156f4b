/*
 * The detail dialog for one distributor relation. On load, when the argument string is not empty,
 * it queries the row with that argument and binds it into the form. Saving sends the editable
 * fields back with the same argument and closes the dialog with 1.
 */
using Htmlayout;
using static CommonUtil.ExtensionMethods;
using LorreZo.Model;


namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/provider/account/fenxiao_detail.html",
        Title = "详情",
        Style = Style.WS_SYSMENU | Style.WS_POPUP | Style.WS_CAPTION,
        Width = 488,
        Height = 600
    )]
    class FenxiaoDetail : BaseWindow<string>
    {
        protected override void OnLoad()
        {
            if (this.args.Length > 0)
            {
                var row = DB.Row("fenxiao.account.FenxiaoRelation.queryFenxiaoDetail", this.args);
                if (row != null)
                {
                    this.Q("#detail_info").Bind(row);
                }
            }
        }

        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            var info = this.Q("#detail_info");
            //获取组织结构内参数
             var parameters = info.Inputs("[field]:not([not_update]):not([not_insert])");
            DB.Call("fenxiao.account.FenxiaoRelation.updateFenxiaoDetail", this.args, parameters);
            this.EndDialog(1);
           

        }

    }
}
