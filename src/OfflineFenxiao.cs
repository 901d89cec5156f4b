/*
 * A form for creating an offline distributor. It prefills the name from the window argument and
 * checks name, level and phone before calling the backend create. Failed rows come back as a list
 * and are shown in an error window, which is kept in a field so that closing this form also closes
 * it. With no failures it confirms and closes with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections;
using static CommonUtil.ExtensionMethods;


namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/provider/account/offline_fenxiao_info.html",
        Title = "新建分销商",
        Style = Style.WS_POPUP | Style.WS_SYSMENU | Style.WS_CAPTION,
        Width = 620,
        Height = 750
    )]
    class OfflineFenxiao : BaseWindow<string>
    {
        protected ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            Q("[field=fx_nick_name]").SetValue(args);
        }

        protected override void OnUnload()
        {
            // errorWin is only assigned when a save returned failures, so it is null if the form
            // closes without a failed save.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_save")]
        void OnClickBtnSave()
        {
            var info = Q("#detail_info");
            //获取组织结构内参数
             var parameters = info.Inputs("[field]:not([not_update]):not([not_insert])");
            // An empty result means every check passed. Otherwise it holds the first failing
            // message, checked in the order name, level, phone.
            string checkFxInfo = this.checkFxInfo(parameters);
            if (!string.IsNullOrEmpty(checkFxInfo)) {
                Alert(checkFxInfo);
                return;
            }

            // An empty list means the distributor was created. Each failed entry is shown through
            // the head columns order_no and error.
            IList failList = (IList)DB.Call("fenxiao.account.FenxiaoRelation.createOfflineFx", parameters);
            if (failList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Head = new TupleList
                {
                    { "order_no", "分销商名称" },
                    { "error", "失败原因" },
                },
                    Rows = failList
                });
            }
            else
            {
                Alert("新建成功");
                EndDialog(1);
            }
        }

        private string checkFxInfo(Dictionary<string, object> pars)
        {
            string fx_nick_name = pars["fx_nick_name"].ToString();
            if (fx_nick_name == null || string.IsNullOrEmpty(fx_nick_name))
            {
                return "分销商名称不能为空";
            }

            object fx_level = pars["fx_level"];
            if (fx_level == null)
            {
                return "分销商等级不能为空";
            }
            string tel = pars["fx_tel_no"].ToString();
            if (tel==null || string.IsNullOrEmpty(tel)) {
                return "手机号不能为空";
            }
            return string.Empty;
        }
    }
}
