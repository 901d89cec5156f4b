/*
 * Defines the account and login-security dialogs of the settings area. Each window fills its HTML
 * view from named DB procedures when it loads. Handlers are wired to elements through click,
 * command, select and tab attributes. Child dialogs are opened with DoModal, and the opener
 * refreshes its list only when the child returns IDOK. The parameter classes carry ids into those
 * children, and AccountBatchCreateParams also carries the batch result back out through errorList.
 * SecretEditWindow chooses its mode from the keys in its dictionary argument, and LoginSafeWindow
 * keeps the IP-control switch in DB.Cfg while lazily binding one list per tab.
 */
namespace LorreZo.Control
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Htmlayout;
    using CommonUtil;
    using LorreZo.Service;
    using LorreZo.Model;
    using System.Collections;

    // 导出员工权限
    [Window(Title = "导出员工权限", View = "setting/safety/employee_right_detail.html", Style = Style.WS_DLGFRAME, Width = 900, Height = 600)]
    class EmployeeRightDetailWindow : BaseWindow<object>
    {
        public EmployeeRightDetailWindow()
        {

        }
        protected override void OnLoad()
        {
            // The Xcall is made before the paged bind, and both name the same getAllUserRight
            // procedure, so the list element has that name before DbPageBind fills it.
            Q("#employee_right_details").Xcall("attach", "setting.EmployeeRights.getAllUserRight");
            Q("#employee_right_details").DbPageBind("setting.EmployeeRights.getAllUserRight");
        }
    }
    // 登录退出记录
    [Window(Title = "登录账户", Style = Style.WS_DLGFRAME, View = "setting/safety/login_account.html", Width = 900, Height = 600)]
    class LoginAccountWindow : BaseWindow<int>
    {
        
        public LoginAccountWindow()
        {
            
        }

        protected override void OnLoad()
        {
            // The search runs first so the account grid is filled, with the employee filter
            // applied, as soon as the window opens.
            this.OnClickSearch();

            Q("#account_log_list").Xcall("attach", "setting.LoginAccount.getAccountLog");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Query parameters come from the [qp] inputs inside .flat_bar, and args of 0 means no
            // employee filter. For example, args 5 adds employee_id=5, so only that employee's
            // accounts are paged in.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            if( this.args != 0 )
            {
                qp["employee_id"] = this.args;
            }

            Q("#account_detail").DbPageBind("setting.LoginAccount.all", qp);
        }

        [Click("#btn_new_account")]
        void OnNew()
        {
            // The new-account dialog gets this window's employee id. AccountEditWindow preselects
            // and locks that user when the id is nonzero.
            var param = new AccountEditParams{
                EmployeeId = this.args
            };

            if (this.DoModal<AccountEditWindow, AccountEditParams>(null, param) == IDOK)
            {
                Q("#account_detail").DbRefresh();
            }
        }

        [Click("#btn_modify_account"), DblClickTR("#account_detail")]
        void OnModify()
        {
            var tr = Q("#account_detail tr:checked");
            if (tr == null)
            {
                Alert("请先选择要编辑的帐号!");
                return;
            }

            var recId = tr.RecId();
            // Record id 1 is the built-in account, and it is refused here before any dialog opens.
            // OnDisabled applies the same check.
            if( recId == 1 )
            {
                Alert("系统内置账号，不能修改！");
                return;
            }
            var param = new AccountEditParams();
            param.AccountId = recId;

            if (this.DoModal<AccountEditWindow, AccountEditParams>(null, param) == IDOK)
            {
                // Only the edited row is rebound through RefreshOne, so the grid keeps its page
                // and its selection instead of being fully refreshed.
                this.RefreshOne(recId);
            }
        }

        [Click("#btn_disabled_account"), Command("#mnu_disabled_account")]
        void OnDisabled()
        {
            var tr = Q("#account_detail tr:checked");
            if (tr == null)
            {
                Alert("请先选择要停用的帐号！");
                return;
            }

            var recId = tr.RecId();
            if (recId == 1)
            {
                Alert("系统内置账号，不能停用！");
                return;
            }

            // The confirmation names the account by reading the row's account cell text.
            string name = tr.Q("[field='account']").GetText();
            if (!this.Confirm("确定想要停用帐号：“" + name + "”?"))
                return;

            // The same procedure serves both directions: a third argument of 1 stops the account,
            // and OnUndisabled passes 0 to restart it.
            DB.Exec("setting.LoginAccount.disabled", recId, 1);
            Q("#account_detail").DbRefresh();

        }

        [Click("#btn_undisabled_account"), Command("#mnu_undisabled_account")]
        void OnUndisabled()
        {
            var tr = Q("#account_detail tr:checked");
            if (tr == null)
            {
                Alert("请先选择要启用的帐号！");
                return;
            }

            var recId = tr.RecId();
            string name = tr.Q("[field='account']").GetText();
            if (!this.Confirm("确定想要启用帐号：“" + name + "”?"))
                return;

            DB.Exec("setting.LoginAccount.disabled", recId, 0);
            Q("#account_detail").DbRefresh();

        }

        void RefreshOne(int accountId)
        {
            // Fetches the fresh record, then looks for the visible row with the matching rec_id.
            // If that row is not on screen, for example because it is on another page, the fetched
            // data is simply dropped.
            var row = DB.Row("setting.LoginAccount.getByRecIdAdapter", accountId);

            var tr = Q("#account_detail > tr[rec_id=" + accountId + "]");
            if (tr != null)
            {
                // Rebinds the row using rec_id as its key and the list procedure's name, so its
                // cells follow the same layout as a full bind.
                tr.Bind(row, "rec_id", "setting.LoginAccount.all");
            }
        }

        [Command("#mnu_modify_secrect")]
        void OnModifySecret()
        {
            var tr = Q("#account_detail tr:checked");
            if (tr == null)
            {
                Alert("请先选择要修改的帐号！");
                return;
            }

            // param stays null when the selected row belongs to the logged-in user. A null
            // argument puts SecretEditWindow into self-service mode, which asks for the old
            // password.
            Dictionary<string, object> param = null;

            var empId = tr.GetData("employee_id", 0);

            //判断是否为系统内置账户（实际）
            if (empId == 1 && Session.UID() != 1)
            {
                Alert("权限不足，请联系管理员或售后");
                return;
            }
            if( empId != Session.UID() )
            {
                param = new Dictionary<string, object>{
                    { "accountId", tr.RecId() }
                };
            }

            this.DoModal<SecretEditWindow, Dictionary<string, object>>(null, param);
        }
        
        [ClickTR("#account_detail")]
        void OnClickCustomerList()
        {
            // Reads the checked row and hands its record id to the bottom tabs, so the open tab
            // shows data for that account.
            var className = "#account_detail > tr:checked";

            var tr = Q(className);
            if (tr == null)
                return;

            int recid = tr.RecId();

            this.BindTab("#bottom_tabs", OnBindTab, recid);
        }

        // 切换【动作详情】标签页-回调函数
        [Expanded("#bottom_tabs")]
        void OnBottomTabSwitch()
        {
            // Expanding a tab reuses the selection handler. With no checked row nothing is bound.
            OnClickCustomerList();
        }

        void OnBindTab(string name, Element el, int accountId)
        {
            // Only the account_log tab has a binding, and it loads that account's log by account
            // id.
            switch (name)
            {
                // 显示操作详情
                case "account_log":
                    {
                        //操作记录查询结果
                        Q("#account_log_list").DbBind("setting.LoginAccount.getAccountLog", accountId);
                        break;
                    }
            }
        }


    }

    /// <summary>
    /// The dictionary argument selects the mode. Null means the user changes their own password
    /// with the old one. login_is_mobile means a change through the mobile procedure. need_chgpwd
    /// means a change required at login and also needs employeeId. Otherwise accountId or
    /// employeeId names the account being reset.
    /// </summary>
    [Window(Title = "账户信息", View = "setting/safety/secret_edit.html", Style = (Style)0xD0000000, Width = 490, Height = 320)]
    class SecretEditWindow : BaseWindow<Dictionary<string, object>>
    {
        public SecretEditWindow()
        {
        }


        protected override void OnLoad()
        {


            // In login_is_mobile mode the mobile info block is shown and #show_control is still
            // hidden by the later line. In need_chgpwd mode the method returns early and
            // #show_control is left as the view set it.
            if (this.args != null)
            {

                if (this.args.ContainsKey("login_is_mobile"))
                {
                    Q("#login_change_info").SetStyleAttr("display", "block");
                }
                else if (this.args.ContainsKey("need_chgpwd"))
                {
                    // need_chgpwd equal to 1 shows the new-account notice, and any other value
                    // shows the periodic-change notice.
                    if (this.args["need_chgpwd"].ToInteger() == 1)
                    {
                        Q("#login_new_chgpwd_info").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#login_regular_chgpwd_info").SetStyleAttr("display", "block");
                    }
                    //检查员工表（ERP账户）
                    bool hasSystemEmployee = (bool)DB.Call("setting.LoginAccount.isSystemEmployee", this.args["employeeId"]);

                    if (hasSystemEmployee)
                    {
                        this.EndDialog(1);
                    }
                    return;
                }
                Q("#show_control").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#show_control").SetStyleAttr("display", "block");
            }

        }

        [ Click("#btn_save")]
        void OnSave()
        {

            // validatePwd returns null after showing its own alert, so a null result stops the
            // save quietly.
            var newPwd = this.validatePwd();

            if (newPwd == null)
                return;

            // A false result from Utils.isWeakPassword stops the save with the strong-password
            // message.
            if( !Utils.isWeakPassword(newPwd) )
            {
                Alert("请使用强密码！至少8个字符,包含大写字母、小写字母、数字和特殊符号组合");
                return;
            }

            // The length limit counts characters: 32 is accepted and 33 is rejected.
            if ( newPwd.Length > 32 )
            {
                Alert("密码长度不得多于32个字符,包含大写字母、小写字母、数字和特殊符号组合");
                return;
            }

            // When args exist without either forcing key, this is an administrative reset.
            // accountId takes priority over employeeId, and no old password is checked.
            if (this.args != null && !this.args.ContainsKey("need_chgpwd") && !this.args.ContainsKey("login_is_mobile") )
            {
                if( this.args.ContainsKey("accountId") )
                    DB.Call("setting.LoginAccount.changeAccountPasswd", this.args["accountId"], Utils.MD5String(newPwd));
                else
                    DB.Call("setting.LoginAccount.changeEmployeePasswd", this.args["employeeId"], Utils.MD5String(newPwd));
            }
            else if(this.args != null && this.args.ContainsKey("login_is_mobile") )
            {
                // The mobile path passes only the hashed new password, with no account id.
                DB.Call("setting.LoginAccount.changeEmployeePasswdByMobile", Utils.MD5String(newPwd));
            }
            else
            {

                // The null and need_chgpwd cases fall through to a self-change. It needs the old
                // password and refuses a new one equal to it, comparing the plain text before
                // hashing.
                var oldPwd = Q("#old_pwd").StringValue;
                if( oldPwd == newPwd )
                {
                    Alert("新密码与原密码不能相同！");
                    return;
                }

                DB.Call("setting.LoginAccount.changeMyPasswd", Utils.MD5String(oldPwd), Utils.MD5String(newPwd));
            }

            Alert("密码修改成功！");

            // 如需要更换密码情况
            if (this.args == null || this.args.ContainsKey("login_is_mobile") || this.args.ContainsKey("need_chgpwd") )
            {
                // RePWD gets the hashed new password in the self-service, mobile and forced cases,
                // and not after an administrative reset.
                RePWD(Utils.MD5String(newPwd));
            }


            this.EndDialog(1);
        }

        /// <summary>
        /// Returns the new password or null. The confirmation is read from the &gt;rule child of
        /// #pwd, and a mismatch alerts and returns null.
        /// </summary>
        string validatePwd()
        {
            if (!this.Validate(null, true))
            {
                return null;
            }

            var newPwd = Q("#pwd").StringValue;
            var cfmPwd = Q("#pwd").GetValueOf(">rule").StringValue;

            if (newPwd != cfmPwd)
            {
                Alert("两次输入的密码不一致！");
                return null;
            }

            return newPwd;
        }

        protected override bool OnWindowClosing()
        {
            // In the two forced modes closing asks for confirmation and returns the user's answer.
            // All other modes return true.
            if (this.args != null && ( this.args.ContainsKey("login_is_mobile") || this.args.ContainsKey("need_chgpwd")))
            {
                return this.Confirm("如您放弃修改密码，则软件将会注销，是否放弃？");
            }
            return true;
        }

    }

    //-- 新增账户信息 --
    class AccountEditParams
    {
        /// <summary>
        /// A nonzero value puts AccountEditWindow into edit mode for that login account, and 0
        /// means a new account.
        /// </summary>
        public int AccountId;
        /// <summary>
        /// A nonzero value preselects and locks this employee when a new account is created, and it
        /// is ignored when AccountId is set.
        /// </summary>
        public int EmployeeId;
    }

    // Account时间编辑器  批量编辑和单个编辑都通过(本窗口)
    [Window(Title = "账户信息", View = "setting/safety/account_edit.html", Style = (Style)0xD0000000, Width = 500, Height = 300)]
    class AccountEditWindow : BaseWindow<AccountEditParams>
    {
        public AccountEditWindow()
        {
            
        }

        protected override void OnLoad()
        {

            if (this.args != null)
            {
                // 修改单个用户登录账户，AccountId不为0
                if (this.args.AccountId != 0)
                {
                    // AccountId is checked before EmployeeId. Editing loads the record into
                    // #detail and locks the user selector, so the employee cannot be changed.
                    Q("#detail").DbBind("setting.LoginAccount.getByRecIdAdapter", this.args.AccountId);

                    Q("#select_user").SetState(ElementState.STATE_DISABLED, 0, true);
                }
                else if (this.args.EmployeeId != 0)
                {
                    Q("#select_user").SetValue(this.args.EmployeeId).SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }


            // fillAccount runs after the selector may have been set, so its suggestions and
            // password mode match the preselected employee.
            this.fillAccount();

        }

        bool validatePwd()
        {
            if (!this.Validate(null, true))
            {
                return false;
            }


            var newPwd = Q("#pwd").StringValue;
            // Unlike SecretEditWindow, the confirmation value is read from the popup child of
            // #pwd.
            var cfmPwd = Q("#pwd").GetValueOf("popup").StringValue;

            if (newPwd != cfmPwd)
            {
                Alert("两次输入的密码不一致！");
                return false;
            }

            return true;
        }
        
        [Click("#btn_save")]
        void OnSave()
        {

            // 检查
            if (!this.Validate(null, true))
                return;

            // Edit mode saves only the #detail inputs that carry neither the not_update nor the
            // not_insert attribute, and it skips the password rules.
            if (this.args.AccountId != 0)
            {
                //修改单个用户的登录名和登录密码
                var values = Q("#detail").Inputs("[field]:not([not_update]):not([not_insert])");

                DB.Call("setting.LoginAccount.update", this.args.AccountId, values);
            }
            else
            {
                var employee_id = Q("#select_user").IntegerValue;

                string password;
                // The window is in pwd mode only when fillAccount found no existing password for
                // the employee. Then the password must be confirmed, meet the strength and
                // 32-character checks, and be hashed. Otherwise an empty string is inserted.
                if (this.Attr("mode") == "pwd")
                {
                    if (!this.validatePwd())
                        return;

                    password = Q("#pwd").StringValue;
                    if (!Utils.isWeakPassword(password))
                    {
                        Alert("请使用强密码！至少8个字符,包含大写字母、小写字母、数字和特殊符号组合");
                        return;
                    }

                    if ( password.Length > 32 )
                    {
                        Alert("密码长度不得多于32个字符,包含大写字母、小写字母、数字和特殊符号组合");
                        return;
                    }
 
                    password = Utils.MD5String(password);
                }
                else
                {
                    password = string.Empty;
                }

                var account = Q("#select_account").StringValue;

                // The insert receives the selected employee id, the account name typed or picked
                // in the mixed combo, and the hashed or empty password.
                DB.Exec("setting.LoginAccount.insert", employee_id, account, password);
            }

            Alert("保存成功！");
            this.EndDialog(1);
        }

        [SelectChanged("#select_user")]
        void OnSelectUserChange()
        {
            this.fillAccount();
        }

        // 弹出混合框中自动填充的内容
        void fillAccount()
        {

            // Rebuilds the account-name suggestions for the selected employee. The popup is
            // cleared first so options from the previous user do not remain.
            var mixcombo = Q("#select_account");
            var popup = mixcombo.Q("popup");

            // 首先把下拉项目清空
            popup.Clear();

            int userId = Q("#select_user").IntegerValue;
            //ERP账户的输入框（输入框的提示用户名）
            var row = DB.Row("setting.Employee.getAdapter", userId);

            // 为了去重用的
            var dict = new Dictionary<string, bool>();

            // 如工号，简称，全称，手机，QQ，邮箱
            foreach (var item in row)
            {
                switch (item.Key)
                {
                    case "employee_no":
                    case "shortname":
                    case "fullname":
                    case "mobile_no":
                    case "qq":
                    case "email":
                        {
                            var val = item.Value.ToString();
                            // Empty fields are skipped, and a value already in dict makes continue
                            // move on to the next row entry. For example, shortname "abc" and
                            // fullname "abc" produce one option.
                            if ( val != string.Empty )
                            {
                                if (dict.ContainsKey( val ))
                                {
                                    continue;
                                }
        
                                dict[ val ] = true;
                                popup.Append(new Element("option", val));
                            }
                        }
                        break;
                }
            }

            // has_password false sets mode to pwd, which OnSave and the view use to require a new
            // password. True sets the attribute to null.
            SetAttr("mode", row["has_password"].ToBool() ? null : "pwd");

            // The password field is cleared on every user change so a value typed for one employee
            // is not saved for another.
            this.Field("password").SetValue(string.Empty);
        }

    }

    //-- 批量新增账户信息 --
    class AccountBatchCreateParams
    {
        /// <summary>
        /// Employees for whom accounts are created with one shared password.
        /// </summary>
        public List<int> EmployeeIds;
        /// <summary>
        /// Filled by OnSave with the batchInsert result, so the opener reads it after an IDOK
        /// return. It stays unset if the dialog is cancelled.
        /// </summary>
        public IList errorList;

    }

    // Account时间编辑器
    [Window(Title = "批量创建初始登录账户", View = "setting/safety/account_edit.html", Style = (Style)0xD0000000, Width = 500, Height = 300)]
    class AccountBatchCreateWindow : BaseWindow<AccountBatchCreateParams>
    {
        public AccountBatchCreateWindow()
        {
            
        }

        protected override void OnLoad()
        {
            // Reuses the single-account view and switches it to batch_create through the mode
            // attribute.
            SetAttr("mode", "batch_create");

            this.Field("password").SetValue(string.Empty);
            

        }

        bool validatePwd()
        {
            if (!this.Validate(null, true))
            {
                return false;
            }


            var newPwd = Q("#pwd").StringValue;
            var cfmPwd = Q("#pwd").GetValueOf("popup").StringValue;

            if (newPwd != cfmPwd)
            {
                Alert("两次输入的密码不一致！");
                return false;
            }

            return true;
        }

        [Click("#btn_save")]
        void OnSave()
        {

            // 检查
            if (!this.Validate(null, true))
                return;

            if( !this.validatePwd() )
                return;

            string password = Q("#pwd").StringValue;
            if( !Utils.isWeakPassword(password) )
            {
                Alert("请使用强密码！至少8个字符,包含大写字母、小写字母、数字和特殊符号组合");
                return;
            }

            if ( password.Length > 32 )
            {
                Alert("密码长度不得多于32个字符,包含大写字母、小写字母、数字和特殊符号组合");
                return;
            }

            // One hashed password is sent with the whole id list in a single batchInsert call.
            password = Utils.MD5String(password);

            // The call result is cast to IList and stored in the caller's parameter object before
            // the dialog closes with 1.
            this.args.errorList = (IList)DB.Call("setting.LoginAccount.batchInsert", this.args.EmployeeIds, password);
            this.EndDialog(1);
        }

    }

    //-- 动态口令参数 --
    class LoginSafeSecretParams
    {
        /// <summary>
        /// Employee whose TOTP secret is shown, and it is compared with the session user to pick
        /// the fetch procedure.
        /// </summary>
        public int EmployeeId;
        /// <summary>
        /// Escaped into the label of the otpauth URI, so it is the name the authenticator app
        /// displays.
        /// </summary>
        public string UserName;
        // 默认空则表示不建立重复项（即误操作的时候不新设置）
        // 如果是新设置则在增加的时候建立了二次确认（避免了旧动态口令被误清除的情况）
        public string ConfirmPwd;
    }

    // 动态口令
    [Window(Title = "动态口令", View = "setting/safety/dyncode_secret.html", Style = Style.WS_OVERLAPPED, Width = 600, Height = 300, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class LoginSafeSecretWindow : BaseWindow<LoginSafeSecretParams>
    {
        public LoginSafeSecretWindow()
        {

        }

        protected override void OnLoad()
        {
            ShowBarcode();

            // The two download images use the same barcode source format as the secret images,
            // each with its address escaped.
            var link1 = "barcode:encoding=58;notext=1;value=" + Uri.EscapeDataString("http://downloads.example/update/authenticator.apk");
            Q("#android").SetAttr("src", link1);

            link1 = "barcode:encoding=58;notext=1;value=" + Uri.EscapeDataString("https://itunes.apple.com/us/app/google-authenticator/id388497605?mt=8");
            Q("#ios").SetAttr("src", link1);
        }

        void ShowBarcode()
        {
            string secret;
            // The own-account secret is fetched with ConfirmPwd only when ConfirmPwd is non-empty.
            // Any other case, including the user's own account without ConfirmPwd, reads the
            // secret by employee id.
            if( args.EmployeeId == Session.UID() && !string.IsNullOrEmpty(args.ConfirmPwd) )
                secret = (string)DB.Call("setting.LoginAccount.getMyDyncode", args.ConfirmPwd);
            else
                secret = (string)DB.Call("setting.LoginAccount.getDyncode", args.EmployeeId);

            // Builds a totp otpauth URI from the escaped user name, the secret and an issuer. The
            // whole URI is then escaped again as the barcode value.
            var link = "otpauth://totp/LORREZO-V3:" + Uri.EscapeDataString(args.UserName) + "?secret=" + secret + "&issuer=LORREZO-V3";
            link = "barcode:encoding=58;notext=1;value=" + Uri.EscapeDataString(link);
            Q("#dyncode1").SetAttr("src", link);
            // The second image encodes the bare secret, for apps that accept typed or scanned keys
            // without the URI.
            link = "barcode:encoding=58;notext=1;value=" + Uri.EscapeDataString(secret);
            Q("#dyncode2").SetAttr("src", link);
        }

        [Click("#reset_secret")]
        void OnClickResetSecret()
        {
            if (!Confirm("确定重置动态口令？"))
                return;

            // After the reset, ShowBarcode fetches the secret again through the same branch, so
            // both images show the new secret.
            DB.Call("setting.LoginAccount.resetDyncode", args.EmployeeId);
            ShowBarcode();
            Alert("重置成功");
        }

        [Click( ".link" )]
        void OnClickUrl( Element e)
        {
            // Any element with the link class opens its href through Utils.ShellExec.
            Utils.ShellExec(e.Attr("href"));
        }
    }


    // 微信自动登录绑定
    [Window(Title = "绑定微信", View = "setting/safety/bind_weixin.html", Style = Style.WS_OVERLAPPED, Width = 300, Height = 300, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class WeixinAuthBindWindow : BaseWindow<int>
    {
        public WeixinAuthBindWindow()
        {
        }

        protected override void OnLoad()
        {
            // args is passed as the id for the QR request. The returned text is prefixed with
            // "data:", so the procedure must return the rest of a data URI.
            string img = (string)DB.Call("setting.MinProgram.wxQrCodeForAttach", args);
            Q("#weixin").SetAttr("src", "data:" + img);
        }

    }

    //-- 登录ip参数 --
    class LoginIpDetailParams
    {
        /// <summary>
        /// 0 means a new entry, and any other value is the rec_id of the entry edited in
        /// LoginIpDetailWindow.
        /// </summary>
        public int recId;
        /// <summary>
        /// Selects the whitelist when true and the blacklist when false. It defaults to true, and
        /// each opener here sets it explicitly.
        /// </summary>
        public bool isWhite = true;
    }

    // 安全登录
    [Window(View = "setting/safety/login_safe.html", Title = "安全登录", Style = Style.WS_OVERLAPPED, Width = 800, Height = 600, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class LoginSafeWindow : BaseWindow<object>
    {
        /// <summary>
        /// Cached copy of the login_enable_ip_control setting, used so that confirmation is asked
        /// only when control is switched on from off.
        /// </summary>
        int loginCtrl;

        public LoginSafeWindow()
        {
        }

        protected override void OnLoad()
        {
            if( Session.UID() == 1 )
                this.Q("#enable_login_ctl").SetState(0, ElementState.STATE_DISABLED, true);

            // The setting defaults to 0, which is off, when it has never been stored.
            loginCtrl = DB.Cfg.Get("login_enable_ip_control", 0);
            this.Q("#enable_login_ctl").SetValue(loginCtrl);

            // The client IP is fetched once and shown in two fields.
            string clientip = (string)DB.Call("system.Core.getMyIP");
            this.Q("#cur_client_ip").SetValue(clientip);
            this.Q("#cur_client_ip2").SetValue(clientip);


            //首次加载ip_list这一项
            this.Q("#ip_list").DbBind("setting.LoginSafe.allIpWhitelist");

        }

        protected override void OnUnload()
        {
        }

        // 切换标签页
        [Expanded("#login_tabs")]
        void OnTabChange()
        {
            this.BindTab("#login_tabs", this.OnBindTab, 1);
        }

        // 标签页绑定
        void OnBindTab(string name, Element el, int goodsID)
        {
            // Each tab rebinds its own list from its own procedure. The two log tabs and the disk
            // tab use paged binds, and the lists use plain binds.
            switch (name)
            {

                // 【ip控制】选项页面的逻辑绑定
                case "ip_whitelist":
                    {
                        el.Q("#ip_list").DbBind("setting.LoginSafe.allIpWhitelist");
                    }
                    break;

                // 【ip黑名单】选项页面的逻辑绑定
                case "ip_blacklist":
                    {
                        el.Q("#black_ip_list").DbBind("setting.LoginSafe.allIpBlacklist");
                    }
                    break;

                // 【用户控制】选项页面的逻辑绑定
                case "user_whitelist":
                    {
                        el.Q("#user_list").DbBind("setting.LoginSafe.allUserWhitelist");
                    }
                    break;

                // 【登录记录】选项页面的逻辑绑定
                case "login_ip_log":
                    {
                        el.Q("#login_ip_log").DbPageBind("setting.LoginSafe.ipManLog");
                    }
                    break;

                // 【操作记录】选项页面的逻辑绑定
                case "operation_log":
                    {
                        el.Q("#operation_log").DbPageBind("setting.LoginSafe.userManLog");
                    }
                    break;
                
                // 【硬盘异常】选项页面的逻辑绑定
                case "disk_login_log":
                    {
                        el.Q("#disk_login_log").DbPageBind("setting.LoginSafe.diskManLog");
                    }
                    break;
            }
            
        }

        // 是否启用ip登陆控制
        [SelectChanged("#enable_login_ctl")]
        void OnClickStateLoginCtl()
        {
            int value = this.Q("#enable_login_ctl").IntegerValue;

            // Example: with loginCtrl 0, choosing 1 and cancelling puts the selector back to 0 and
            // stores nothing. Turning control off, or changing between nonzero values, is saved
            // without asking.
            if(  value != 0 && loginCtrl == 0 && !Confirm("确定开启安全登录控制吗？")){
                this.Q("#enable_login_ctl").SetValue(0);
                return;
            }

            // The new value is written to DB.Cfg before the cache is updated, so the cache follows
            // the stored value.
            DB.Cfg["login_enable_ip_control"] = value;

            loginCtrl = value;
        }

        //---IP控制 func---
    
        //点击新增按钮-新增登录ip地址
        [Click("#btn_new_ip")]
        void OnClickNewIp()
        {
            var p = new LoginIpDetailParams();
            p.recId = 0;
            p.isWhite = true;

            
            if (this.DoModal<LoginIpDetailWindow, LoginIpDetailParams>(null, p) == IDOK)
            {
                Q("#ip_list").DbRefresh();
            }
        }

        //点击编辑按钮-编辑登录ip地址 
        [Click("#btn_modify_ip"), DblClickTR("#ip_list")]
        void OnClickModifyIp()
        {
            var tr = this.Q("#ip_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择IP地址");
                return;
            }
            var p = new LoginIpDetailParams();
            // The selected row's rec_id attribute identifies the whitelist entry to edit.
            p.recId = tr.AttrInt("rec_id");
            p.isWhite = true;

            if (this.DoModal<LoginIpDetailWindow, LoginIpDetailParams>(null, p) == IDOK)
            {
                this.Q("#ip_list").DbRefresh();
            }
        }

        //点击删除按钮-删除登录ip地址
        [Click("#btn_delete_ip")]
        void OnClickDeleteIp()
        {
            var tr = this.Q("#ip_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的IP地址");
                return;
            }
            var ip = tr.Field("ip").StringValue;
            if (!this.Confirm("确定删除IP:" + ip + "吗?"))
            {
                return;
            }

            // Deletion uses the row's rec_id, while the confirmation shows its ip field.
            int recId = tr.AttrInt("rec_id");

            //                   删除登录ip地址
            DB.Exec("setting.LoginSafe.deleteIpWhitelist", recId);
            Q("#ip_list").DbRefresh();
        }


        //---IP黑名单 func---
        
        //点击新增按钮-新增登录ip地址
        [Click("#btn_new_black_ip")]
        void OnClickNewBlackIp()
        {
            var p = new LoginIpDetailParams();
            p.recId = 0;
            p.isWhite = false;
            
            if (this.DoModal<LoginIpDetailWindow, LoginIpDetailParams>(null, p) == IDOK)
            {
                Q("#black_ip_list").DbRefresh();
            }
        }

        //点击编辑按钮-编辑登录ip地址
        [Click("#btn_modify_black_ip"), DblClickTR("#black_ip_list")]
        void OnClickModifyBlackIp()
        {
            var tr = Q("#black_ip_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择IP地址");
                return;
            }
            var p = new LoginIpDetailParams();
            p.recId = tr.AttrInt("rec_id");
            p.isWhite = false;

            if (this.DoModal<LoginIpDetailWindow, LoginIpDetailParams>(null, p) == IDOK)
            {
                Q("#black_ip_list").DbRefresh();
            }
        }

        //点击删除按钮-删除登录ip地址
        [Click("#btn_delete_black_ip")]
        void OnClickDeleteBlackIp()
        {
            var tr = this.Q("#black_ip_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的IP地址");
                return;
            }
            var ip = tr.Field("ip").StringValue;
            if (!this.Confirm("确定删除IP:" + ip + "吗?"))
            {
                return;
            }

            int recId = tr.AttrInt("rec_id");

            DB.Exec("setting.LoginSafe.deleteIpBlacklist", recId);
            Q("#black_ip_list").DbRefresh();

        }

        
        //---用户控制 func---

        //点击新增按钮-新增登录账户
        [Click("#btn_new_user")]
        void OnClickNewUser()
        {
            // Passing 0 opens LoginUserDetailWindow for a new entry, and the edit handler passes
            // the row's rec_id.
            if (this.DoModal<LoginUserDetailWindow, int>(null, 0) == IDOK)
            {
                Q("#user_list").DbRefresh();
            }
        }

        //用户控制 - 编辑按钮
        //点击编辑按钮-编辑登录账户
        [Click("#btn_modify_user"), DblClickTR("#user_list")]
        void OnClickModifyUser()
        {
            var tr = Q("#user_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择账号");
                return;
            }

            if (this.DoModal<LoginUserDetailWindow, int>(null, tr.AttrInt("rec_id")) == IDOK)
            {
                Q("#user_list").DbRefresh();
            }
        }

        //用户控制 - 删除按钮
        //点击删除按钮-删除登录账户
        [Click("#btn_delete_user")]
        void OnClickDeleteUser()
        {
            var tr = Q("#user_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的白名单用户");
                return;
            }
            var userName = tr.Field("shortname").StringValue;
            if (!this.Confirm("确定删除用户白名单”" + userName + "”"))
            {
                return;
            }
            // Whitelisted users are deleted by the row's employee_id data value, read with a
            // default of 0, not by rec_id.
            var employee_id = tr.GetData("employee_id", 0);

            //                   删除登录账户
            DB.Exec("setting.LoginSafe.deleteUserWhitelist", employee_id);
            Q("#user_list").DbRefresh();

        }

        //---登录记录 func---

        //点击加入白名单按钮
        [Click("#btn_add_whitelist")]
        void OnClickAddWhitelist()
        {
            var tr = Q("#login_ip_log>tr:checked");
            if (tr == null)
            {
                Alert("请选中要加入白名单的IP");
                return;
            }
            string ip = tr.Field("ip").StringValue;
            if (!this.Confirm("确定将IP:" + ip + "加入白名单"))
            {
                return;
            }

            // Adds the log row's IP with empty strings for the other text arguments and false for
            // the flag.
            DB.Call("setting.LoginSafe.insertIpWhitelist", ip, string.Empty, false, string.Empty);

            Alert("导入IP白名单成功!");
            // #ip_list is not refreshed here. The whitelist tab's tab_key attribute is removed,
            // and the list is rebound by OnBindTab when that tab is expanded.
            Q("[name=ip_whitelist]").RemoveAttr("tab_key");
        }

        //点击加入黑名单按钮
        [Click("#btn_add_blacklist")]
        void OnClickAddBlacklist()
        {
            var tr = Q("#login_ip_log>tr:checked");
            if (tr == null)
            {
                Alert("请选中要加入黑名单的IP");
                return;
            }
            string ip = tr.Field("ip").StringValue;
            if (!this.Confirm("确定将IP:" + ip + "加入黑名单"))
            {
                return;
            }

            DB.Call("setting.LoginSafe.insertIpBlacklist", ip, string.Empty, false, string.Empty);

            Alert("导入IP黑名单成功!");
            // The blacklist tab's tab_key attribute is removed in the same way, so its list is
            // rebound on a later expand.
            Q("[name=ip_blacklist]").RemoveAttr("tab_key");
        }
        // 硬盘异常 清除
        [Click("#btn_delete_disk")]
        void OnClickDeletedisk()
        {
            if (!this.Confirm("确定将硬盘的异常次数清空"))
            {
                return;
            }
            // The call takes no arguments, so it clears the counts for every disk, and then the
            // disk log is refreshed.
            DB.Call("setting.LoginSafe.deleteDiskCount");
            Alert("清除完成！");
            Q("#disk_login_log").DbRefresh();
        }

    }
}
