/*
 * Small dialog whose title, message and button labels come from Purchase1688ErrorTipsParam. Its
 * two buttons change behaviour by mode. ACCOUNT_ERROR offers adding a purchase account or
 * cancelling. GOODS_MAP_ERROR asks for the provider's shop domain, then either creates a system
 * provider or binds to one chosen from a list, saving the pending goods mapping in the same
 * database call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using System.Reflection.Emit;

namespace LorreZo.Control
{
    /// <summary>
    /// The field defaults describe the missing-account case. Callers in the mapping case overwrite
    /// the texts and mode.
    /// </summary>
    class Purchase1688ErrorTipsParam
    {
        public String title = "账号错误";
        public String tipsMsg = "当前登录用户没有绑定的采购账号";
        public String btnLeftTitle = "添加采购平台账号";
        public String btnRightTitle = "取消";

        public int accountId;
        public List<Dictionary<string, Object>> data;
        public Dictionary<string, Object> apiProviderInfo;
        /// <summary>
        /// When left unset, this is ACCOUNT_ERROR, the enum's first member.
        /// </summary>
        public Purchase1688ErrorTipsWindow.ViewMode mode;

    }

    
    [Window(View = "goods/1688/purchase_1688_error_tips.html", 
        Title = "账号错误",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 400, Height = 260)]
    class Purchase1688ErrorTipsWindow : BaseWindow<Purchase1688ErrorTipsParam>
    {
        public enum ViewMode
        {
            ACCOUNT_ERROR,
            GOODS_MAP_ERROR
        }

      
        protected override void OnLoad()
        {
            SetTitle(args.title);
            Q("#tips_msg").SetValue(args.tipsMsg);
            Q("#btn_left").SetValue(args.btnLeftTitle);
            Q("#btn_right").SetValue(args.btnRightTitle);
        }

        [Click("#btn_left")]
        private void OnClickBtnLeft()
        {

            // Every mode except GOODS_MAP_ERROR falls to the account path.
            switch (args.mode)
            {
                case ViewMode.GOODS_MAP_ERROR:
                    OnClickCreateSysProvider();
                    break;
                default:
                    OnClickAddPurchaseAccount();
                    break;
            }
        }

        [Click("#btn_right")]
        private void OnClickBtnRight()
        {
            switch (args.mode)
            {
                case ViewMode.GOODS_MAP_ERROR:
                    OnClickBindSysProvider();
                    break;
                default:
                    OnClickCancel();
                    break;

            }
        }

        /// <summary>
        /// 点击添加采购平台账号
        /// </summary>
        private void OnClickAddPurchaseAccount()
        {
            // The dialog closes with IDOK whatever the account window returned.
            DoModal<PurchaseAccountWindow, PurchaseAccountParams>();
            EndDialog(IDOK);
        }

        /// <summary>
        /// 点击创建系统供应商(采购商品映射复核映射保存)
        /// </summary>
        private void OnClickCreateSysProvider()
        {


            TextInput providerHost = new TextInput()
            {
                Title = "请输入供应商的店铺域名(xxx.1688.com):"

            };

            // Cancelling the domain input closes this dialog with IDCANCEL, so the caller does no
            // reset.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { providerHost }) != IDOK)
            {

                EndDialog(IDCANCEL);
                return;
            }


            try
            {
                //返回供应商编号和名称
                IDictionary result = (IDictionary)DB.Call("purchase.ProviderGoods.save1688GoodsForNotProvider", args.data, null, args.accountId, args.apiProviderInfo, providerHost.Value);
                MessageWindow.Show(this, "创建供应商成功\r供应商名称：" + result["provider_name"].ToString(), "创建供应商成功");
                EndDialog(IDOK);
            }
            catch (Exception e)
            {
                throw new AlertException(e.Message);
            }
        }

        /// <summary>
        /// 点击取消
        /// </summary>
        private void OnClickCancel()
        {

            EndDialog(IDCANCEL);
        }

        /// <summary>
        /// 点击绑定系统供应商(采购商品映射修改映射保存)
        /// </summary>
        private void OnClickBindSysProvider()
        {
            TextInput providerHost = new TextInput()
            {
                Title = "请输入供应商的店铺域名(xxx.1688.com):"

            };

            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { providerHost }) != IDOK)
            {

                EndDialog(IDCANCEL);
                return;
            }

            ProviderSelectParams selectParams = new ProviderSelectParams();

            // The same save call is used here with the chosen provider id in place of null.
            if (DoModal<ProviderSelectWindow, ProviderSelectParams>(null, selectParams) == IDOK)
            {

                try
                {
                    DB.Call("purchase.ProviderGoods.save1688GoodsForNotProvider", args.data, selectParams.ProviderId, args.accountId, args.apiProviderInfo, providerHost.Value);
                    EndDialog(IDOK);
                }
                catch (Exception e)
                {
                    throw new AlertException(e.Message);
                }

            }

            EndDialog(IDCANCEL);
        }

    }
}
