/*
 * Exercises the shop settings and logistics setup dialogs end to end: each test passes
 * HostRunner.Run a JSON object of canned backend answers keyed by method name, plus a script of UI
 * commands, then asserts on the returned transcript of CALL, ALERT, CONFIRM, OPEN, CLOSE, SHELL
 * and dump lines. The string constants are shared fragments of that answer object, spliced into
 * the calls map so several tests reuse the same counts, rights and platform data. Md5 rebuilds the
 * signature inside expected authorisation links, so assertions follow whatever secret and session
 * the stubs supply.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The shop settings (setting/shop) and the logistics setup dialogs (setting/logistics/new_setting_toys).
public class ShopSettingTests
{
    // Data files are written with ' for " to keep them readable.

    static string Md5(string text)
    {
        // Hashes the UTF-8 bytes and joins them as two-digit lowercase hex, giving the
        // 32-character form that the signed authorisation links carry.
        using (var md5 = MD5.Create())
            return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// The enabled count of 3 is what the shop limit is compared with: a SysSetting.get value of 9
    /// leaves room, while a value of 3 means the limit is already reached.
    /// </summary>
    const string Counts = @"'setting.NewShop.getEnableShopsNum': {'json_value': '3'}, 'setting.NewShop.getWaitExpireShopsNum': {'json_value': '1'},
        'setting.NewShop.getInvalidShopsNum': {'json_value': '2'}, 'setting.EmployeeRights.hasRight': {'json_value': 'true'}";

    /// <summary>
    /// Tab clicks add their own filter to the query (expire_shop gives auth_state 2, all_shop gives
    /// is_disabled 0), and a name search keeps the active tab's filter. Moving shop 5 to the
    /// bottom: rows 5, 6 and 7 are enabled and row 8 is disabled, so 5 lands after 7; 6 takes 30, 7
    /// takes 20 and 5 takes 10.
    /// </summary>
    [Fact]
    public void ShopManagerFiltersByTabReordersAndSwitchesShops()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Counts + @", 'setting.SysSetting.get': {'value': '9'},
            'setting.NewShop.query': [{'rec_id': 5, 'shop_name': '甲店', 'is_disabled': 0, 'priority': 30, 'auth_state': 1},
                {'rec_id': 6, 'shop_name': '乙店', 'is_disabled': 0, 'priority': 20, 'auth_state': 1},
                {'rec_id': 7, 'shop_name': '丙店', 'is_disabled': 0, 'priority': 10, 'auth_state': 1},
                {'rec_id': 8, 'shop_name': '丁店', 'is_disabled': 1, 'priority': 5, 'auth_state': 1}]}}"),
            "open ShopManageNewWindow", "click #expire_shop", "set [qp=shop_name] 甲", "click #btn_search", "click #all_shop", "dump #enable_shops_num",
            "check #shop_list tr[rec_id=5]", "click #bottoming",
            "click #shop_list tr[rec_id=6] #btn_disabled", "click #shop_list tr[rec_id=7] #btn_undownload_trade", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.NewShop.query [\"{\\\"auth_state\\\":2}\"]", output);
        Assert.Contains("CALL setting.NewShop.query [\"{\\\"shop_name\\\":\\\"\\\\u7532\\\",\\\"auth_state\\\":2}\"]", output);
        Assert.Contains("CALL setting.NewShop.query [\"{\\\"is_disabled\\\":0}\"]", output);
        Assert.Contains("widget[type=integer]#enable_shops_num[readonly] = 3", output);
        // To the bottom: the row before the first disabled one is the lowest place; each row moved past takes the next one's priority.
        Assert.Contains("CALL setting.Shop.updatePriority [\"[{\\\"record_id\\\":6,\\\"priority\\\":30},{\\\"record_id\\\":7,\\\"priority\\\":20},{\\\"record_id\\\":5,\\\"priority\\\":10}]\"]", output);
        // Disabling asks first; the confirm is answered yes, and only then is the flag 1 sent for
        // shop 6.
        Assert.Contains("CONFIRM 确定要停用乙店店铺吗? -> yes\nCALL setting.NewShop.changeIsDisabled [6,1]", output);
        Assert.Contains("CALL setting.NewShop.changeUndownloadTrade [7,1]", output);
    }

    /// <summary>
    /// The link is built from the login sid, the shop id, the platform and the secret. With sid
    /// "sid", shop 5, platform 1 and secret "sec", the state reads sid-5-1-, then
    /// Md5("secsid-5-1-"), then the sub-platform 2 and v3.
    /// </summary>
    [Fact]
    public void ShopManagerAuthorisationOpensTheSignedLinkOverHttps()
    {
        // getSecret's json_value is a quoted string, so the secret decodes to sec.
        var output = HostRunner.Run(HostRunner.Json(@"{'login': {'sid': 'sid'}, 'calls': {" + Counts + @", 'setting.Shop.getSecret': {'json_value': '\'sec\''},
            'setting.NewShop.query': [{'rec_id': 5, 'shop_name': '甲店', 'platform_id': 1, 'sub_platform_id': 2}]}}"),
            "open ShopManageNewWindow", "click #shop_list tr[rec_id=5] #shop_auth", "quit");
        Assert.Contains("SHELL https://erp.example/auth_forward.php?p=1&sp=2&state=sid-5-1-" + Md5("secsid-5-1-") + "-2-v3", output);
    }

    /// <summary>
    /// The limit value 3 equals the enabled count 3. The first click disables the enabled row and
    /// is sent. The second click would enable it again and is refused, and so is adding a shop.
    /// auth_state 0 blocks the logistics dialog, and a shop with no platform_id is refused the
    /// delivery-time dialog.
    /// </summary>
    [Fact]
    public void ShopManagerLimitsRightsAndAuthorisationAreCheckedBeforeAnythingIsSent()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Counts + @", 'setting.SysSetting.get': {'value': '3'},
            'setting.NewShop.query': [{'rec_id': 5, 'shop_name': '甲店', 'is_disabled': 0, 'auth_state': 0}]}}"),
            "open ShopManageNewWindow", "click #shop_list tr[rec_id=5] #btn_disabled", "click #shop_list tr[rec_id=5] #btn_disabled",
            "click #btn_new", "click #shop_list tr[rec_id=5] #logistics_company", "click #shop_list tr[rec_id=5] #set_latest_delivery_time", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Exactly one change is sent, so the refused re-enable reached no backend call.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.NewShop.changeIsDisabled"));
        // Enabling again, and adding a shop, are refused once the enabled count reaches sys_shop_max_count.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 启用店铺已达到上限，可以对不用的店铺进行停用后再添加店铺!"));
        Assert.DoesNotContain("OPEN ShopsPlatformSelectWindow", output);
        Assert.Contains("ALERT 店铺未授权", output);
        Assert.Contains("ALERT 仅支持淘宝平台，请选择淘宝店铺", output);
        Assert.DoesNotContain("OPEN LogisticsCompanyWindow", output);

        // A second run with hasRight false: both edit and add stop at the rights alert before any
        // editor opens.
        output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRights.hasRight': {'json_value': 'false'}, 'setting.NewShop.getEnableShopsNum': {'json_value': '0'},
            'setting.NewShop.getWaitExpireShopsNum': {'json_value': '0'}, 'setting.NewShop.getInvalidShopsNum': {'json_value': '0'},
            'setting.NewShop.query': [{'rec_id': 5, 'shop_name': '甲店'}]}}"),
            "open ShopManageNewWindow", "click #shop_list tr[rec_id=5] #shop_edit", "click #btn_new", "quit");
        // Two alerts, one from the edit button and one from the add button.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 权限不足！"));
        Assert.DoesNotContain("OPEN NewShopEditWindow", output);
    }

    /// <summary>
    /// Row 6 has disabled row 7 below it, so moving it down is refused. The first move up swaps it
    /// above row 5 and their priorities trade places (6 gets 30, 5 gets 20). The save sends the
    /// id/priority pairs.
    /// </summary>
    [Fact]
    public void OldShopManagerMovesAndSavesPrioritiesSetsTheCutOffTimesAndShowsTheShopsTabs()
    {
        // sentLastDateForShop answers the quoted string 1; the success alert after the call in the
        // later assertion follows from that answer.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.sentLastDateForShop': {'json_value': '\'1\''},
            'setting.Shop.query': [{'rec_id': 5, 'shop_name': '甲店', 'platform_id': 1, 'is_disabled': 0, 'priority': 30},
                {'rec_id': 6, 'shop_name': '乙店', 'platform_id': 1, 'is_disabled': 0, 'priority': 20},
                {'rec_id': 7, 'shop_name': '丙店', 'platform_id': 1, 'is_disabled': 1, 'priority': 10}]}}"),
            "open ShopManageWindow", "check #shop_list tr[rec_id=6]", "click #btn_movedown", "click #btn_moveup", "click #btn_moveup", "click #btn_save_priority",
            "check #shop_list tr[rec_id=5]", "click #mnu_set_last_send_date", "set #last_pay_time 18:30:00", "click #btn_save",
            "set #last_delivery_time 20:00:00", "click #btn_save", "click #bottom_tabs .strip > [panel=install_company]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_movedown\nALERT 已停用的店铺不可移动！", output);
        // The second move up stops under the list's filter row.
        Assert.Contains("CALL setting.Shop.updatePriority [\"[{\\\"id\\\":6,\\\"priority\\\":30},{\\\"id\\\":5,\\\"priority\\\":20}]\"]", output);
        // The first save has only a pay time, which gives the time alert. The second save sends
        // both times without their seconds, as 18:30 and 20:00.
        Assert.Contains("ALERT 请填写合理的最晚接单时间/最晚发货时间", output);
        Assert.Contains("CALL setting.Shop.sentLastDateForShop [5,\"18:30\",\"20:00\"]\nALERT 淘宝催发货调用成功", output);
        // The bottom tab shows what belongs to the checked shop.
        Assert.Contains("> click #bottom_tabs .strip > [panel=install_company]\nCALL setting.Shop.getInstallerList [5]", output);
    }

    /// <summary>
    /// Shared answers for the shop editors: two sub-platforms, three part-sync modes, and a maximum
    /// part-sync mode of 1 for any sub-platform asked about.
    /// </summary>
    const string ShopRow = @"'setting.Shop.subPlatformList': [{'id': 0, 'name': '默认'}, {'id': 3, 'name': '京东自营'}],
        'setting.Shop.getPartSyncList': {'json_value': '{\'0\':\'默认\',\'1\':\'子单拆单发货\',\'2\':\'数量拆单发货\'}'},
        'setting.Shop.getMaxLogisticsPartSync': {'json_value': '1'}, 'setting.EmployeeRights.hasRight': {'json_value': 'true'}";

    /// <summary>
    /// The shop starts at part-sync mode 2 with a maximum of 2. Moving it to sub-platform 0, whose
    /// maximum answer is 1, pulls the mode down to 1 with an alert, and that 1 is what gets saved.
    /// </summary>
    [Fact]
    public void ShopEditorsSaveTheFormWithTheEclpInfoAndClampPartSyncToTheNewSubPlatform()
    {
        // jd_eclp_info is itself a JSON string; its two keys are split into form fields and joined
        // again on save.
        var shop = @"{'shop_id': 5, 'shop_no': 'S5', 'shop_name': '京东店', 'platform_id': 3, 'sub_platform_id': 3, 'auth_state': 1,
            'logistics_part_sync': 2, 'max_logistics_part_sync': 2, 'jd_eclp_info': '{\'eclp_dept_no\':\'D1\',\'eclp_shop_id\':9}',
            'is_ag_supported': 1, 'ag_delay_hour': 1, 'ag_delay_minute': 10, 'address': '杭州'}";
        // The old editor gets the authorised record and the new editor gets a copy with auth_state
        // 0, so only the new one leaves sub_platform_id open to change.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + ShopRow + ", " + Counts + ", 'setting.Shop.get': " + shop + ", 'setting.NewShop.get': " + shop.Replace("'auth_state': 1", "'auth_state': 0") + @",
            'setting.NewShop.query': [{'rec_id': 5, 'shop_name': '京东店'}]}}"),
            "open ShopEditWindow 5", "dump #shop_info", "set #eclp_dept_no D2", "click #btn_save",
            "open ShopManageNewWindow", "click #shop_list tr[rec_id=5] #shop_edit", "set edit[field=ag_delay_minute] 61", "click #btn_save",
            "set edit[field=ag_delay_minute] 20", "set [field=sub_platform_id] 0", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("widget[type=select-dropdown][field=sub_platform_id] = 3 {disabled}", output);
        Assert.Contains("widget[type=text]#eclp_dept_no = D1", output);
        // The eclp info is rebuilt from the edited department D2 plus the untouched eclp_shop_id
        // 9. The delay hour and minute go out as strings, and is_disabled as false.
        Assert.Contains("CALL setting.Shop.update [5,\"{\\\"shop_no\\\":\\\"S5\\\",\\\"shop_name\\\":\\\"\\\\u4eac\\\\u4e1c\\\\u5e97\\\",\\\"platform_id\\\":3,\\\"sub_platform_id\\\":3,\\\"logistics_part_sync\\\":2,\\\"address\\\":\\\"\\\\u676d\\\\u5dde\\\",\\\"is_ag_supported\\\":1,\\\"ag_delay_hour\\\":\\\"1\\\",\\\"ag_delay_minute\\\":\\\"10\\\",\\\"wms_shop_name\\\":\\\"\\\",\\\"is_disabled\\\":false,\\\"jd_eclp_info\\\":\\\"{\\\\\\\"eclp_dept_no\\\\\\\":\\\\\\\"D2\\\\\\\",\\\\\\\"eclp_shop_id\\\\\\\":9}\\\"}\"]", output);
        // The minute value 61 is refused by the 0-60 range check before anything is saved.
        Assert.Contains("ALERT 延迟分钟数需要介于0-60之间", output);
        Assert.Contains("CALL setting.Shop.getMaxLogisticsPartSync [3,0]\nALERT 子平台已不支持数量拆单发货,拆单发货恢复到【子单拆单发货】", output);
        Assert.Contains("CALL setting.NewShop.update [5,\"{\\\"shop_no\\\":\\\"S5\\\",\\\"shop_name\\\":\\\"\\\\u4eac\\\\u4e1c\\\\u5e97\\\",\\\"platform_id\\\":3,\\\"sub_platform_id\\\":0,\\\"logistics_part_sync\\\":1,", output);
        // One update only: the save with 61 minutes sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.NewShop.update"));
        // The editor closes with result 1 and the manager list is queried again.
        Assert.Contains("CLOSE NewShopEditWindow 1\nCALL setting.NewShop.query", output);
    }

    /// <summary>
    /// Wizard answers: insert returns 21 as the new shop id, which every later wizard call uses;
    /// the ticket status answer is 3; and the default name supplies the shop name and number.
    /// </summary>
    const string Wizard = @"'setting.NewShop.getDefaultName': {'json_value': '{\'shop_name\':\'淘宝店1\',\'shop_no\':\'TB001\'}'},
        'setting.Shop.getPartSyncList': {'json_value': '{\'0\':\'默认\'}'}, 'setting.Shop.subPlatformList': [{'id': 0, 'name': '默认'}],
        'setting.Employee.allPerson': [{'id': 7, 'name': 'amy'}, {'id': 8, 'name': 'bob'}], 'setting.Shop.insert': {'json_value': '21'},
        'setting.NewShop.getOrderUrl': {'json_value': '\'https://fuwu.example/tb\''}, 'setting.NewShop.createTicket': {'json_value': '\'TK1\''},
        'setting.NewShop.getTicketProcessStatus': {'json_value': '\'3\''}, 'setting.Shop.getSecret': {'json_value': '\'sec\''}, 'setting.SysSetting.get': {'value': '9'}";

    /// <summary>
    /// Typing a partial platform name hides the non-matching platform tiles. The first step inserts
    /// the shop, grants shop rights and then gives them to employee 7 by id. The order number is
    /// trimmed before the ticket is created, and the status poll fires after the wait command.
    /// Later steps lead to the signed link for shop 21 and to the final download-trade call.
    /// </summary>
    [Fact]
    public void NewShopWizardSavesTheShopThenWalksTheOrderingStepsToAuthorisation()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Wizard + ", " + Counts + "}}"),
            "open ShopManageNewWindow", "click #btn_new", "set #platform_name 淘", "dump .shop_platform", "click div[platform_id=1]",
            "set [field=is_ag_supported] 1", "set #right_auth 7", "click #set_up", "click #set_up",
            "click #submit_check", "set #order_no  TB-9 ", "click #submit_check", "wait 360000",
            "click #order_buy_bottom #next", "click #order_confirm_bottom #next", "click #order_refund_bottom #next", "dump #status_block",
            "click #sucess_download_trade", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div[platform_id=7][sub_platform_id=0] (display:none)", output);
        Assert.Contains("CALL setting.NewShop.getDefaultName [\"淘宝\"]", output);
        Assert.Contains("CALL setting.Shop.insert [\"{\\\"platform_id\\\":1,\\\"sub_platform_id\\\":0,\\\"shop_name\\\":\\\"\\\\u6dd8\\\\u5b9d\\\\u5e971\\\",\\\"shop_no\\\":\\\"TB001\\\",", output);
        Assert.Contains("CALL setting.EmployeeRights.changeEmpListShopRight [21]\nCALL setting.EmployeeRights.changeEmpListShopRightByIds [21,\"[7]\"]", output);
        Assert.Contains("HOST WebBrowser.Navigate https://fuwu.example/tb", output);
        // A second click on the first step's button would add the shop twice.
        Assert.Contains("> click #set_up\nALERT 操作异常", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Shop.insert"));
        // An empty order number fails the format check; the next submit sends TB-9 with its
        // surrounding spaces removed.
        Assert.Contains("ALERT 请输入正确格式的订单编号", output);
        Assert.Contains("CALL setting.NewShop.createTicket [\"TB-9\",\"淘宝\"]", output);
        Assert.Contains("> wait 360000\nCALL setting.NewShop.getTicketProcessStatus [\"TK1\"]", output);
        // The state is built from shop 21, platform 1 and sub-platform 0, hashed as
        // Md5("secsid-21-1-").
        Assert.Contains("HOST WebBrowser.Navigate http://erp.vendor.example/auth_forward.php?p=1&sp=0&state=sid-21-1-" + Md5("secsid-21-1-") + "-0-v3", output);
        Assert.Contains("div#order_new_step[finished=1]", output);
        // Finishing sends the download-trade flag, then resets extra_info_mask to 0, then closes
        // the wizard.
        Assert.Contains("CALL setting.NewShop.UpdateDownloadTrade [21]\nCALL setting.NewShop.updateExtraInfoMask [21,0]\nCLOSE ShopProgressNewWindow", output);
    }

    /// <summary>
    /// getMyPrevUnfinishedShop returns shop 21, so the add button asks to resume instead of
    /// starting fresh. The yes answer loads that shop with NewShop.get.
    /// </summary>
    [Fact]
    public void AnUnfinishedNewShopResumesAtItsFirstUnfinishedStep()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Wizard + ", " + Counts + @",
            'setting.NewShop.getMyPrevUnfinishedShop': {'json_value': '{\'shop_id\':21,\'extra_info_mask\':3}'},
            'setting.NewShop.get': {'shop_id': 21, 'platform_id': 1, 'sub_platform_id': 0, 'shop_name': '淘宝店1', 'shop_no': 'TB001', 'extra_info_mask': 3},
            'setting.NewShop.getAuthorizedEmployeesByShopId': {'json_value': '[7]'}}}"),
            "open ShopManageNewWindow", "click #btn_new", "dump #status_block", "click #set_up", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 您上次添加店铺未完成，继续之前的操作吗？ -> yes\nOPEN ShopProgressNewWindow\nCALL setting.NewShop.get [21]", output);
        // Steps 0 and 1 are marked done in extra_info_mask 3, so the wizard stands on the confirmation step.
        Assert.Contains("div#order_buy_step[finished=2]", output);
        Assert.Contains("div#order_confirm_step[finished=1]", output);
        Assert.Contains("> click #set_up\nALERT 操作异常", output);
        // Resuming inserts nothing, and closing midway writes no mask.
        Assert.DoesNotContain("CALL setting.Shop.insert", output);
        Assert.DoesNotContain("CALL setting.NewShop.updateExtraInfoMask", output);
    }

    /// <summary>
    /// The offline path checks the same 0-60 minute range. The 61 attempt inserts nothing; the 0
    /// attempt inserts once, grants employee 8 by id and closes the wizard.
    /// </summary>
    [Fact]
    public void NewShopWizardRefusesALongAgDelayAndClosesAfterSavingAnOfflineShop()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Wizard + "}}"),
            "open ShopsPlatformSelectWindow", "click #create_offline_shop", "set [field=is_ag_supported] 1", "set edit[field=ag_delay_minute] 61",
            "set #offline_right_auth 8", "click #offline_shop_bottom #set_up", "set edit[field=ag_delay_minute] 0", "click #offline_shop_bottom #set_up", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 延迟分钟数需要介于0-60之间", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Shop.insert"));
        Assert.Contains("CALL setting.EmployeeRights.changeEmpListShopRightByIds [21,\"[8]\"]\nCLOSE ShopProgressNewWindow", output);
    }

    /// <summary>
    /// Guided authorisation opens a signed link for platform 3 and sub-platform 7. The disable-auth
    /// confirm is answered no the first time and yes the second, so only the second sends
    /// disableAuth. Manual authorisation loads key, secret and session from getAuth. In the
    /// sub-account dialog, row 6 with auth_state 0 is refused, while row 5 gets a sub-account link.
    /// </summary>
    [Fact]
    public void ShopAuthorisationByHandByBrowserAndForTaobaoSubAccounts()
    {
        // getAuth's json_value is a quoted JSON string holding key k1, secret s1 and session x.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {
            'setting.Shop.query': [{'rec_id': 5, 'shop_name': '京东店', 'platform_id': 3, 'sub_platform_id': 7}],
            'setting.Shop.get': {'shop_name': '京东店', 'account_nick': 'jd', 'platform_id': 3, 'sub_platform_id': 7},
            'setting.Shop.getAuth': {'json_value': '\'{\\\'key\\\':\\\'k1\\\',\\\'secret\\\':\\\'s1\\\',\\\'session\\\':\\\'x\\\'}\''},
            'setting.Shop.getSecret': {'json_value': '\'sec\''},
            'setting.Shop.querySubAccount': [{'rec_id': 5, 'shop_id': 5, 'shop_name': '甲店', 'platform_id': 1, 'auth_state': 1},
                {'rec_id': 6, 'shop_id': 6, 'shop_name': '乙店', 'platform_id': 1, 'auth_state': 0}],
            'setting.Shop.getSubRelation': {'json_value': '{\'relation_employee_id\':\'8\',\'relation_department_id\':\'\'}'},
            'setting.Employee.allPerson': [{'id': 7, 'name': 'amy'}, {'id': 8, 'name': 'bob'}]}}"),
            "open ShopManageWindow", "check #shop_list tr[rec_id=5]", "click #btn_guide_auth", "answer no", "click #mnu_disable_auth", "click #mnu_disable_auth",
            "check #shop_list tr[rec_id=5]", "click #btn_manual_auth", "dump", "set #edt_appkey k2", "click #btn_save",
            "open SubAccountAuthWindow", "check #shop_list tr[rec_id=6]", "click #btn_ref", "check #shop_list tr[rec_id=5]", "click #btn_auth",
            "click #btn_ref", "dump [field=relation_employee_id]", "set [field=relation_employee_id] 7", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // As in the other links, the hash covers only the secret, the sid, the shop and the
        // platform; the sub-platform 7 follows it unhashed.
        Assert.Contains("SHELL http://erp.vendor.example/auth_forward.php?p=3&sp=7&state=sid-5-3-" + Md5("secsid-5-3-") + "-7-v3", output);
        Assert.Contains("CONFIRM 确定停用此店铺授权吗？ -> no\n> click #mnu_disable_auth\nCONFIRM 确定停用此店铺授权吗？ -> yes\nCALL setting.Shop.disableAuth [5]", output);
        // The EDI sub-platform of JD names its inputs for a supplier account and keeps the session locked.
        Assert.Contains("widget[type=text]#edt_account[novalue=供货商名称] = jd", output);
        Assert.Contains("widget[type=text]#edt_sessionkey[novalue] = x {readonly}", output);
        // Only the app key was edited, so account jd, secret s1 and session x are sent as loaded,
        // and the dialog closes with 1.
        Assert.Contains("CALL setting.Shop.setEDIAuth [5,\"jd\",\"k2\",\"s1\",\"x\"]\nCLOSE ShopAuthInputWindow 1", output);
        Assert.Contains("ALERT 选择的店铺未授权", output);
        // The sub-account state inserts an extra 1- after the platform and ends in sub1, yet the
        // hash is still Md5("secsid-5-1-").
        Assert.Contains("SHELL http://erp.shop-auth.example/sub_auth_forward.php?p=1&sp=0&state=sid-5-1-1-" + Md5("secsid-5-1-") + "-sub1-v3", output);
        // The relation dialog shows employee 8, taken from getSubRelation; the search is limited
        // to the text after the dump command.
        Assert.Contains("= 8", output.Substring(output.IndexOf("> dump [field=relation_employee_id]", StringComparison.Ordinal)));
        // The chosen employee 7 is sent as a string, and the empty department as an empty string.
        Assert.Contains("CLOSE RelationEmployeeWindow 1\nCALL setting.Shop.relationSubAccount [5,\"7\",\"\"]", output);
    }

    /// <summary>
    /// Modify with no row, saving with no shop, and saving with two shops each stop at an alert. A
    /// new mapping is saved with rec_id 0. Modifying row 2 reloads it by rec_id, then saves under
    /// rec_id 2 with the loaded shop 5.
    /// </summary>
    [Fact]
    public void ShopOwnerMappingNeedsExactlyOneShopAndEditsTheChosenMapping()
    {
        // getShopOwnerMap returns shop_id as the string 5, and that string form is what the modify
        // save sends back.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'shop_id': 5, 'shop_name': '甲店'}, {'shop_id': 6, 'shop_name': '乙店'}],
            'setting.Shop.queryShopOwnerMap': [{'rec_id': 2, 'shop_name': '甲店', 'owner_no': 'OW1'}],
            'setting.Shop.getShopOwnerMap': {'shop_id': '5', 'owner_no': 'OW1'}}}"),
            "open ShopOwnerMapWindow", "click #btn_modify", "set [qp=shop_id] 5,6", "click #btn_search",
            "click #btn_new", "click #btn_save", "set #shop_id 5,6", "click #btn_save", "set #shop_id 6", "set #owner_no OW3", "click #btn_save",
            "check #shop_owner_map_list tr[rec_id=2]", "click #btn_modify", "set #owner_no OW2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 未选择行！", output);
        Assert.Contains("CALL setting.Shop.queryShopOwnerMap [\"{\\\"shop_id\\\":\\\"5,6\\\"}\"]", output);
        Assert.Contains("ALERT 请选择店铺", output);
        Assert.Contains("ALERT 请选择单个店铺", output);
        Assert.Contains("CALL setting.Shop.saveShopOwnerMap [\"{\\\"shop_id\\\":\\\"6\\\",\\\"owner_no\\\":\\\"OW3\\\",\\\"rec_id\\\":0}\"]", output);
        Assert.Contains("CALL setting.Shop.getShopOwnerMap [2]", output);
        Assert.Contains("CALL setting.Shop.saveShopOwnerMap [\"{\\\"shop_id\\\":\\\"5\\\",\\\"owner_no\\\":\\\"OW2\\\",\\\"rec_id\\\":2}\"]", output);
        // Two saves: the new mapping for shop 6 and the edit of row 2; the refused attempts send
        // nothing.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.Shop.saveShopOwnerMap"));
    }

    /// <summary>
    /// Save maps codes to types. ZTO has type 1, YTO has 0 and is dropped, and STO's 89,2111 yields
    /// STO twice, giving codes [ZTO,STO,STO] and types [1,89,2111]. Loading installers without a
    /// type alerts; with type 2 it downloads for shop 5. The daifa download then rereads role info
    /// and relations.
    /// </summary>
    [Fact]
    public void ShopLogisticsCompaniesHomeDecorationAndDaifaInfoOfOneShop()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {
            'setting.Shop.getLogisticsList': [{'rec_id': 1, 'logistics_code': 'ZTO', 'logistics_type': '1'}, {'rec_id': 2, 'logistics_code': 'YTO', 'logistics_type': '0'},
                {'rec_id': 3, 'logistics_code': 'STO', 'logistics_type': '89,2111'}],
            'setting.Shop.getInstallerList': [{'rec_id': 4, 'installer_name': '安装A'}],
            'setting.Shop.getShopRoleInfo': {'json_value': '{\'role_type\':\'供应商\',\'role_id\':\'R1\',\'role_name\':\'代发A\',\'shop_name\':\'甲店\'}'}}}"),
            "open LogisticsCompanyWindow 5", "click #btn_save", "click #btn_download",
            "open HomeDecorationWindow 5", "click #loaddown_install", "set #install_type 2", "click #loaddown_install",
            "check #install_list tr[rec_id=4]", "click #set_install",
            "open NewDaiFaInfoWindow 5", "dump [field=role_name]", "click #btn_download", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Rows without a type are left out; a row of several types sends its code once per type.
        Assert.Contains("CALL setting.Shop.setLogisticsMap [5,\"[\\\"ZTO\\\",\\\"STO\\\",\\\"STO\\\"]\",\"[1,89,2111]\"]\nALERT 保存成功", output);
        Assert.Contains("CALL setting.Shop.downloadLogistics [5]", output);
        Assert.Contains("ALERT 请选择家装服务商类型", output);
        Assert.Contains("CALL setting.Shop.downloadTopLogisticsInstall [5,2]", output);
        // The checked installer 4 becomes the default for shop 5 through a sales-side call.
        Assert.Contains("CALL sales.LogisticsSync.setDefaultInstaller [5,4]", output);
        Assert.Contains("widget[type=text][field=role_name][readonly] = 代发A", output);
        Assert.Contains("CALL setting.Shop.downloadDaiFaInfo [5]\nCALL setting.Shop.getShopRoleInfo [5]\nCALL setting.Shop.queryShopRoleRelation [5]", output);
    }

    /// <summary>
    /// With settingLoad true, the setting string and the flag 1 go to queryByPlatformList, and a
    /// double click closes the dialog. The multi-select refuses an empty save and closes once shop
    /// 5 is set.
    /// </summary>
    [Fact]
    public void ShopSelectDialogsBindTheShopsAndRefuseAnEmptyChoice()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'shop_id': 5, 'shop_name': '甲店'}],
            'setting.Shop.queryByPlatformList': [{'rec_id': 5, 'shop_name': '甲店'}, {'rec_id': 6, 'shop_name': '乙店'}]}}"),
            "open ShopSelectWindow {\"settingLoad\":true,\"setting\":\"1#3#\"}", "check #shop_list tr[rec_id=6]", "dblclick #shop_list tr[rec_id=6]",
            "open ShopMultiSelectWindow {}", "click #btn_save", "set [qp=shop_id] 5", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Shop.queryByPlatformList [\"1#3#\",1]", output);
        Assert.Contains("> dblclick #shop_list tr[rec_id=6]\nCLOSE ShopSelectWindow", output);
        Assert.Contains("ALERT 请先选择店铺", output);
        Assert.Contains("> click #btn_save\nCLOSE ShopMultiSelectWindow", output);
    }

    /// <summary>
    /// Authorising returns the shop list and an error text. The list is passed unchanged to
    /// successTable, whose two rows set the count. Saving with nothing checked alerts. Saving
    /// checked row 2 sends its name, type and ebill_api, with its shop_id 6 wrapped as the app_key
    /// JSON. The child dialog closes with 1, then the parent closes.
    /// </summary>
    [Fact]
    public void ShopAuthorisationForLogisticsSavesOnlyTheChosenLogistics()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {
            'setting.LogisticsSetting.authShopAutoGetLogistics': {'json_value': '{\'list\':[{\'shop_id\':5}],\'error\':\'乙店授权失败\'}'},
            'setting.LogisticsSetting.errorTable': [{'shop_name': '乙店', 'logistics_name': '圆通', 'reason': '已存在'}],
            'setting.LogisticsSetting.successTable': [{'rec_id': 1, 'shop_id': 5, 'shop_name': '甲店', 'logistics_name': '中通', 'logistics_type': '3', 'ebill_api': 4},
                {'rec_id': 2, 'shop_id': 6, 'shop_name': '丙店', 'logistics_name': '韵达', 'logistics_type': '5', 'ebill_api': 4}],
            'setting.LogisticsSetting.inserts': {'json_value': '\'L0001\''}}}"),
            "open AuthShopWindow {}", "click #auth", "dump #success_count", "dump #error_msg", "click #btn_save",
            "check #success_logistics_list tr[rec_id=2]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.LogisticsSetting.successTable [\"[{\\\"shop_id\\\":5}]\"]", output);
        Assert.Contains("span#success_count \"2\"", output);
        Assert.Contains("span#error_msg \"乙店授权失败\"", output);
        Assert.Contains("ALERT 请至少选择一条要保存的物流！", output);
        Assert.Contains("CALL setting.LogisticsSetting.inserts [\"[{\\\"logistics_name\\\":\\\"\\\\u97f5\\\\u8fbe\\\",\\\"logistics_type\\\":\\\"5\\\",\\\"ebill_api\\\":4,\\\"app_key\\\":\\\"{\\\\\\\"shop_id\\\\\\\":6}\\\"}]\"]", output);
        Assert.Contains("CLOSE AuthorizeLogisticsWindow 1\nCLOSE AuthShopWindow", output);
    }

    /// <summary>
    /// The first save changes nothing and closes without a call. Clearing the phone fails the
    /// mobile check. A new phone plus the second address sends one update, with the stored contact
    /// and an empty landline. Opening with no address_list alerts.
    /// </summary>
    [Fact]
    public void SenderAddressNeedsNameAndPhoneAndWritesOnlyAChange()
    {
        // The two address keys are whole strings, matched against the stored province, city,
        // district and address, with a double space before the street.
        var open = "open EditLogisticsAddressWindow {\"logistics_id\":3,\"address_list\":[{\"key\":\"浙江省 杭州市 西湖区  文一路1号\"},{\"key\":\"浙江省 杭州市 滨江区  网商路2号\"}]}";
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.LogisticsSetting.updateSender': {'json_value': 'true'},
            'setting.LogisticsSetting.get': {'json_value': '{\'contact\':\'张三\',\'mobile\':\'13800000000\',\'province\':\'浙江省\',\'city\':\'杭州市\',\'district\':\'西湖区\',\'town\':\'\',\'address\':\'文一路1号\'}'}}}"),
            open, "click #btn_save", open, "set [qp=sender_phone] ", "click #btn_save", "set [qp=sender_phone] 13900000000",
            "click #address_info_redio > widget:nth-child(2)", "click #btn_save", "open EditLogisticsAddressWindow {\"logistics_id\":3}", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_save\nCLOSE EditLogisticsAddressWindow", output);
        Assert.Contains("ALERT 请输入正确的手机", output);
        Assert.Contains("CALL setting.LogisticsSetting.updateSender [3,\"{\\\"key\\\":\\\"\\\\u6d59\\\\u6c5f\\\\u7701 \\\\u676d\\\\u5dde\\\\u5e02 \\\\u6ee8\\\\u6c5f\\\\u533a  \\\\u7f51\\\\u5546\\\\u8def2\\\\u53f7\\\",\\\"contact\\\":\\\"\\\\u5f20\\\\u4e09\\\",\\\"phone\\\":\\\"13900000000\\\",\\\"telno\\\":\\\"\\\"}\"]\nALERT 修改成功", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.LogisticsSetting.updateSender"));
        Assert.Contains("ALERT 网点地址数据为空！", output);
    }

    /// <summary>
    /// Only the landline differs from the stored record, and that alone counts as a change: the
    /// stored mobile is sent with the new landline.
    /// </summary>
    [Fact]
    public void SenderLandlineChangedAloneIsSaved()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.LogisticsSetting.updateSender': {'json_value': 'true'},
            'setting.LogisticsSetting.get': {'json_value': '{\'contact\':\'张三\',\'mobile\':\'13800000000\',\'telno\':\'0571-1\',\'province\':\'浙江省\',\'city\':\'杭州市\',\'district\':\'西湖区\',\'town\':\'\',\'address\':\'文一路1号\'}'}}}"),
            "open EditLogisticsAddressWindow {\"logistics_id\":3,\"address_list\":[{\"key\":\"浙江省 杭州市 西湖区  文一路1号\"}]}",
            "set [qp=sender_telno] 0571-2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("\"phone\\\":\\\"13800000000\\\",\\\"telno\\\":\\\"0571-2\\\"}\"]\nALERT 修改成功", output);
    }

    /// <summary>
    /// The preview shows perviewUrl. The print window names the current template T1, and an empty
    /// choice alerts. Creating asks for type 1 and opens the returned url. Choosing T2 loads it,
    /// editing asks for type 2 with its id, and saving sends T2 with logistics 3. A second run with
    /// ebill_api 0 alerts and queries no templates.
    /// </summary>
    [Fact]
    public void PrintTemplateIsPreviewedChosenAndSavedForAPlatformLogistics()
    {
        // The first template entry has an empty id and serves as the placeholder that the empty
        // choice selects.
        var data = @"'setting.LogisticsSetting.getLogisticsInfo': {'platformName': '拼多多', 'logisticsType': '中通', 'templateId': 'T1'},
            'setting.LogisticsSetting.getTemplates': [{'id': '', 'name': '请选择'}, {'id': 'T1', 'name': '一联单'}, {'id': 'T2', 'name': '二联单'}],
            'setting.LogisticsSetting.getTemplate': {'templateUrl': 'u', 'customFields': '', 'customAreaUrl': '', 'perviewUrl': 'https://p.example/t.png'}";
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Logistics.get': {'ebill_api': 18}, " + data + @",
            'setting.PrintTemplate.printTemplateSettingForTm': {'json_value': '{\'url\':\'https://tpl.example/edit\'}'}}}"),
            "open PrevLogisticsPrintWindow {\"logistics_id\":3}", "dump #show_img", "close",
            "open LogisticsPrintWindow {\"logistics_id\":3}", "dump #template_name", "set \"#template_lines > widget\"", "click #btn_save",
            "click #create_template", "set \"#template_lines > widget\" T2", "click #edit_model_btn", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("img#show_img[src=https://p.example/t.png]", output);
        // ebill_api 18 is Douyin's template type.
        Assert.Contains("CALL setting.LogisticsSetting.getTemplates [5,3]", output);
        Assert.Contains("div#template_name[title=一联单] \"模板名称：一联单\"", output);
        Assert.Contains("ALERT 选择一个可用的的模板", output);
        Assert.Contains("CALL setting.PrintTemplate.printTemplateSettingForTm [\"{\\\"type\\\":1}\"]\nSHELL https://tpl.example/edit", output);
        Assert.Contains("CALL setting.LogisticsSetting.getTemplate [\"T2\"]", output);
        Assert.Contains("CALL setting.PrintTemplate.printTemplateSettingForTm [\"{\\\"type\\\":2,\\\"template_id\\\":\\\"T2\\\"}\"]", output);
        Assert.Contains("CALL setting.LogisticsSetting.saveTemplate [\"T2\",3]\nALERT 更新成功\nCLOSE LogisticsPrintWindow", output);

        output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Logistics.get': {'ebill_api': 0}, " + data + "}}"), "open LogisticsPrintWindow {\"logistics_id\":3}", "quit");
        Assert.Contains("ALERT 只可以选择陶京拼抖快五个平台的物流！", output);
        Assert.DoesNotContain("CALL setting.LogisticsSetting.getTemplates", output);
    }

    /// <summary>
    /// The saved app_key holds shop_id as the string 5 plus a timed-delivery value. The auth
    /// template gives a shop field with shop_type 4 and a timed-delivery field whose format maps
    /// option ids to labels.
    /// </summary>
    const string Setting = @"'setting.Logistics.ebillLogisticsUsed': {'json_value': 'false'}, 'setting.EmployeeRights.hasRight': {'json_value': 'true'},
        'setting.Shop.queryByPlatform': [{'shop_id': 5, 'shop_name': '拼多多店'}], 'setting.LogisticsSetting.update': {'json_value': '\'\''},
        'setting.LogisticsSetting.get': {'json_value': '{\'ebill_api\':4,\'logistics_type\':2111,\'logistics_no\':\'SFKY\',\'logistics_name\':\'顺丰快运\',\'app_key\':\'{\\\'shop_id\\\':\\\'5\\\',\\\'$TIMED-DELIVERY-value\\\':\\\'SE0100\\\'}\',\'is_support_cod\':1,\'commission_ratio\':0.05,\'main_logistics_id\':0}'},
        'setting.Logistics.getAuthParamTemplate': {'json_value': '\'[{\\\'name\\\':\\\'shop_id\\\',\\\'title\\\':\\\'店铺\\\',\\\'shop_type\\\':4},{\\\'name\\\':\\\'$TIMED-DELIVERY-value\\\',\\\'title\\\':\\\'时效\\\',\\\'format\\\':{\\\'SE010101\\\':\\\'特快\\\',\\\'SE0100\\\':\\\'标快\\\'}}]\''}";

    /// <summary>
    /// The auth template is fetched with the saved ebill_api 4 and logistics_type 2111, and shops
    /// are fetched with the field's shop_type 4. The saved values preselect both dropdowns. The
    /// save checks the assembled key first, then writes it with shop_id as the number 5 and
    /// transmit_weight 1 added.
    /// </summary>
    [Fact]
    public void LogisticsSettingBuildsTheAuthorisationFieldsAndSavesThemAsTheAppKey()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Setting + "}}"),
            "open SettingWindow {\"logistics_id\":3}", "dump #logistics_app_key", "set [field=transmit_weight] 1", "click #is_support_cod", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Logistics.getAuthParamTemplate [4,2111]\nCALL setting.Shop.queryByPlatform [4]", output);
        Assert.Contains("widget[type=select-dropdown].dd_search[field=shop_id] = 5", output);
        Assert.Contains("widget[type=select-dropdown][field=$TIMED-DELIVERY-value] = SE0100", output);
        // PDD may pass the weight, and a saved key that lacks it must be chosen again.
        Assert.Contains("widget[type=select-dropdown][field=transmit_weight][prohibit=1] = -37", output);
        Assert.Contains("CALL setting.LogisticsAppKey.check [4,2111,\"{\\\"shop_id\\\":5,\\\"$TIMED-DELIVERY-value\\\":\\\"SE0100\\\",\\\"transmit_weight\\\":1}\"]", output);
        // Turning cash on delivery off zeroes the commission.
        Assert.Contains("\\\"is_support_cod\\\":\\\"0\\\",\\\"commission_ratio\\\":\\\"0.0\\\"", output);
        Assert.Contains("\\\"app_key\\\":\\\"{\\\\\\\"shop_id\\\\\\\":5,\\\\\\\"$TIMED-DELIVERY-value\\\\\\\":\\\\\\\"SE0100\\\\\\\",\\\\\\\"transmit_weight\\\\\\\":1}\\\",\\\"ebill_api\\\":4,\\\"logistics_type\\\":2111}\"]\nALERT 保存成功！\nCLOSE SettingWindow", output);
    }

    /// <summary>
    /// A commission of 1.5 alerts. Then 0.1 passes, but the unchosen transmit_weight stops the
    /// save. With the weight set, the service SE010101 is looked up under a barrier key built from
    /// its id, and the answer refuses it. No update is ever sent.
    /// </summary>
    [Fact]
    public void LogisticsSettingRefusesABigCommissionAnUnchosenServiceAndAnUnreleasedPddService()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Setting + "}}"),
            "open SettingWindow {\"logistics_id\":3}", "set [qp=commission_ratio] 1.5", "click #btn_save", "set [qp=commission_ratio] 0.1", "click #btn_save",
            "set [field=transmit_weight] 0", "set \"[field='$TIMED-DELIVERY-value']\" SE010101", "click #btn_save", "quit");
        // This run checks only for ERROR at the start of a line.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 佣金比例不能大于1", output);
        Assert.Contains("ALERT 存在未选择的增值服务, 请选择后再保存", output);
        // The barrier key ends in the chosen service id SE010101.
        Assert.Contains("CALL setting.SysSetting.get [\"pdd_sfky_service_barrier_SE010101\"]\nALERT 该类型需联调后使用，请联系您的实施人员。", output);
        Assert.DoesNotContain("CALL setting.LogisticsSetting.update", output);
    }
}
