/*
 * Lists shops with their sub-account authorisation state in #shop_list and reloads the list on
 * open and after each relation change. Authorising builds a signed state token from the session
 * and the selected row, then opens a web page through the shell. Adjusting relations requires an
 * authorised shop. It fills a RelationEmployeeParam through the modal RelationEmployeeWindow and
 * stores the result only when that window returns IDOK.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using fastJSON;
using LorreZo.Model;
using LorreZo.Service;
using Dictionary_ = System.Collections.Generic.IDictionary<string, object>;

namespace LorreZo.Control
{
    ///<summary>
    ///淘宝子账号授权
    ///</summary>
    ///<date>2016-02-23 15:05:29</date>
    [Window(View = "setting/shop/sub_account_auth.html", Style = Style.WS_CAPTION, Title = "淘宝子账号授权", Width = 1000, Height = 560)]
    class SubAccountAuthWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            OnClickRefresh();
        }

        /// <summary>
        /// 点击【授权】按钮触发的操作
        /// </summary>
        [Click("#btn_auth")]
        void OnClickAuth(Element te)
        {
            Element owner = Q("#shop_list > tr:checked");
            if (owner == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            if (!Confirm("确认对店铺【" + owner.Field("shop_name").Value + "】授权？"))
            {
                return;
            }

            int shopId = owner.RecId();
            int platformId = owner.GetData("platform_id", 0);
            var secret = DB.Call("setting.Shop.getSecret", shopId);

            // The state is the session id, shop id, platform id and user id, joined by dashes with
            // a trailing dash. For example, session s, shop 5, platform 1 and user 9 give
            // s-5-1-9-.
            var state = Session.SID() + string.Format("-{0}-{1}-", shopId, platformId) + Session.UID() + "-";
            // The MD5 hash covers the per-shop value fetched above, the session id, the shop id
            // and the platform id, but not the user id.
            var md5key = Utils.MD5String(secret + Session.SID() + string.Format("-{0}-{1}-", shopId, platformId));
            // The escaped state is followed by the hash and then a suffix that repeats the user
            // id.
            string url = "http://erp.shop-auth.example/sub_auth_forward.php?p=1&sp=0&state=" + Uri.EscapeDataString(state) + md5key + "-sub" + Session.UID() + "-v3";
            // The page opens in the system's default handler. Nothing is read back, so the list is
            // not refreshed here.
            Utils.ShellExec(url, null);
        }

        /// <summary>
        /// 点击【调整关联】按钮触发的操作
        /// </summary>
        [Click("#btn_ref")]
        void OnClickRef()
        {
            Element owner = Q("#shop_list > tr:checked");
            if (owner == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }

            // Relations can only be adjusted for shops in the authorised state.
            var authState = owner.GetData("auth_state", 0);
            if (authState != (int)ShopAuthState.STATUS_AUTHED)
            {
                Alert("选择的店铺未授权");
                return;
            }

            RelationEmployeeParam relParams = new RelationEmployeeParam()
            {
                shopId = owner.GetData("shop_id", 0)
            };

            var ret = this.DoModal<RelationEmployeeWindow, RelationEmployeeParam>(null, relParams);
            if (ret == IDOK)
            {
                // Stores the employee and department that the dialog wrote into relParams, then
                // reloads the list.
                DB.Call("setting.Shop.relationSubAccount", relParams.shopId, relParams.employee, relParams.department);
                OnClickRefresh();
            }
        }

        /// <summary>
        /// 点击【刷新】按钮触发的操作
        /// </summary>
        [Click("#btn_refresh")]
        void OnClickRefresh()
        {
            Q("#shop_list").DbBind("setting.Shop.querySubAccount");
        }
    }

    /// <summary>
    /// Carries the shop id into the relation dialog and the chosen employee and department back
    /// out.
    /// </summary>
    internal class RelationEmployeeParam
    {
        public int shopId;
        public string employee;
        public string department;
    }

    ///<summary>
    ///关联员工弹出框
    ///</summary>
    ///<date>2016-02-23 16:01:24</date>
    [Window(View = "setting/shop/relation_employee.html", Style = Style.WS_CAPTION, Title = "关联员工", Width = 400, Height = 200)]
    class RelationEmployeeWindow : BaseWindow<RelationEmployeeParam>
    {
        protected override void OnLoad()
        {
            // A null result means no relation exists yet, and both fields keep their defaults.
            var shopSub = DB.Call("setting.Shop.getSubRelation", args.shopId);
            if (shopSub != null)
            {
                Dictionary_ tmp = (Dictionary_)shopSub;
                var employee = tmp["relation_employee_id"].ToString();
                if (!string.IsNullOrEmpty(employee))
                {
                    Q("[field=relation_employee_id]").SetValue(employee);
                }

                var department = tmp["relation_department_id"].ToString();
                if (!string.IsNullOrEmpty(department))
                {
                    Q("[field=relation_department_id]").SetValue(department);
                }
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Writes the choices into the shared args object, which the caller reads after IDOK.
            args.employee = Q("[field=relation_employee_id]").StringValue;
            args.department = Q("[field=relation_department_id]").StringValue;

            EndDialog(IDOK);
        }
    }
}
