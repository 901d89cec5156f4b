/*
 * Each test gives HostRunner.Run a JSON setup (login, local tables, canned replies under calls)
 * and a command script, then asserts on the transcript of CALL, ALERT, CONFIRM, OPEN, CLOSE and
 * dump lines. The tests cover pushed notices, the upgrade request, the implementation tools and
 * the column import dialog. Verified and Verify belong together: the setup's sid s1 and true
 * replies match what the steps type, and Script splices those steps among a test's own commands.
 */
using Xunit;

public class HelpImplementImportTests
{
    /// <summary>
    /// checkInitDate true keeps SysCleanWindow open (false makes it alert and close, see
    /// SysCleanRules), and checkPassWord true accepts whatever password was typed.
    /// </summary>
    const string Verified = @"{""login"": {""uid"": 7, ""username"": ""amy"", ""sid"": ""s1""},
        ""calls"": {""setting.SysDataChange.checkInitDate"": [{""json_value"": ""true""}],
                    ""setting.LoginAccount.checkPassWord"": [{""json_value"": ""true""}]}}";
    /// <summary>
    /// An empty dyn_code, or a sid other than the login's, makes the dialog alert before any server
    /// call.
    /// </summary>
    static readonly string[] Verify = { "set [field=sid] s1", "set [field=password] pw", "set [field=dyn_code] 1", "click #btn_check" };
    /// <summary>
    /// What checkPassWord must receive after Verify types pw. The typed text is not sent as typed,
    /// so changing the password in Verify means changing this value too.
    /// </summary>
    const string PwMd5 = "[\"8fe4c11451281c094a6578e6ddbf5eed\"]";

    /// <summary>
    /// For example, Script("a", Verify) yields six commands: a, the four verification steps and
    /// quit. A part that is neither string nor string[] fails the cast with InvalidCastException.
    /// </summary>
    static string[] Script(params object[] parts)
    {
        var list = new System.Collections.Generic.List<string>();
        foreach (var p in parts) if (p is string[] a) list.AddRange(a); else list.Add((string)p);
        list.Add("quit");
        return list.ToArray();
    }

    // help: a pushed popup message opens the notice window; a second one waits behind it.
    [Fact]
    public void PopupMessagesQueueInTheNotifyWindow()
    {
        // The first push names its sender, hence 来自Bob in the title. The second names none, hence
        // 来自系统, and its html_msg is shown rather than msg. The (1) counts the message still
        // waiting behind the first.
        var output = HostRunner.Run("{}",
            @"push {""type"": 10, ""popup"": 1, ""from_name"": ""Bob"", ""msg"": ""first""}",
            @"push {""type"": 10, ""popup"": 1, ""html_msg"": ""second"", ""msg"": ""plain"", ""topic"": ""task""}",
            "dump", "click #btn_next", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("WINDOW NotifyMsgWindow \"消息通知(来自Bob)\"", output);
        Assert.Contains("div#msg_info \"first\"", output);
        Assert.Contains("span#msg_num \"(1)\"", output);
        Assert.Contains("WINDOW NotifyMsgWindow \"消息通知(来自系统)\"", output);
        Assert.Contains("div#msg_info \"second\"", output);
        // Once the second message is shown nothing waits, so btn_next turns disabled.
        Assert.Contains("button#btn_next {focus,disabled}", output);
    }

    [Fact]
    public void UpgradeRequestNeedsTheUpgradeRight()
    {
        var output = HostRunner.Run(@"{""calls"": {""setting.EmployeeRights.hasRight"": [{""json_value"": ""false""}]}}",
            "open UpgradeLogWindow", "click #btn_upgrade", "quit");
        Assert.Contains("CALL setting.EmployeeRights.hasRight [\"other_register_upgrade\"]", output);
        Assert.Contains("ALERT 没有权限", output);
        Assert.DoesNotContain("OPEN UpdateLogWindow", output);

        // This run grants the right. The opened address carries the uid, then the username
        // percent-encoded as UTF-8 with %20 for the space, then the reply's time, then its secret
        // as sign.
        output = HostRunner.Run(@"{""login"": {""uid"": 7, ""username"": ""张 三"", ""sid"": ""s1""},
            ""calls"": {""setting.EmployeeRights.hasRight"": [{""json_value"": ""true""}],
                ""setting.SysUpgradeLog.getUpgradeApplyURLInfo"": [{""json_value"": ""{\""time\"":\""100\"",\""secret\"":\""ab\""}""}]}}",
            "open UpgradeLogWindow", "click #btn_upgrade", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN UpdateLogWindow modal", output);
        Assert.Contains("CALL setting.SysUpgradeLog.getUpgradeApplyURLInfo []", output);
        Assert.Contains("&uid=7&uname=%E5%BC%A0%20%E4%B8%89&time=100&sign=ab&pl=%E6%97%97%E8%88%B0%E7%89%88", output);
    }

    // implement: the checked clear option is sent only after the seller is verified.
    [Fact]
    public void SysCleanClearsTheCheckedContentAfterVerification()
    {
        // btn_exec first opens the verification dialog. Only after Verify passes come the password
        // check, extraAuth with the typed code, the confirm, and clear with the checked value 2.
        var output = HostRunner.Run(Verified, Script("open SysCleanWindow", "check input[name=options][value=2]", "click #btn_exec", Verify));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN ImplementChecklWindow modal", output);
        Assert.Contains("CALL setting.LoginAccount.checkPassWord " + PwMd5, output);
        Assert.Contains("CALL system.Core.extraAuth [\"1\"]", output);
        Assert.Contains("CONFIRM 确认执行所选清理操作？ -> yes", output);
        Assert.Contains("CALL setting.SysDataChange.clear [2]", output);
        Assert.Contains("ALERT 清理成功！", output);
    }

    [Fact]
    public void VerificationRefusesMissingFieldsAnotherSellerAndAWrongPassword()
    {
        // There are three submits. The first lacks dyn_code and the second has sid s2 against the
        // login's s1, so both are refused locally. Only the third reaches checkPassWord, which
        // answers false, and the dialog stays current.
        var output = HostRunner.Run(@"{""login"": {""sid"": ""s1""}, ""calls"": {""setting.LoginAccount.checkPassWord"": [{""json_value"": ""false""}]}}",
            "open ImplementChecklWindow", "set [field=sid] s1", "set [field=password] pw", "click #btn_check",
            "set [field=dyn_code] 1", "set [field=sid] s2", "click #btn_check", "set [field=sid] s1", "click #btn_check", "windows", "quit");
        Assert.Contains("ALERT 请输入动态验证码！！！", output);
        Assert.Contains("ALERT 卖家账号错误", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.LoginAccount.checkPassWord"));
        Assert.Contains("ALERT 登录密码不正确!", output);
        Assert.DoesNotContain("system.Core.extraAuth", output);
        Assert.Contains("WINDOW ImplementChecklWindow current", output);
    }

    [Fact]
    public void SysCleanRules()
    {
        // After seven days the tool closes itself.
        var output = HostRunner.Run(@"{""calls"": {""setting.SysDataChange.checkInitDate"": [{""json_value"": ""false""}]}}", "open SysCleanWindow", "quit");
        Assert.Contains("ALERT 实施助手已开启超过7天", output);
        Assert.Contains("CLOSE SysCleanWindow", output);
        Assert.DoesNotContain("CALL setting.SysSetting.get", output);

        // The amount precision flips 2 -> 4; a clear with no option checked is refused after verification.
        output = HostRunner.Run(Verified, Script("open SysCleanWindow", "click #gbl_amount_precision", Verify,
            "dump #gbl_amount_precision_text", "click #btn_exec", Verify));
        // The precision toggle is gated by Verify as well. After set sends 4, the label offers the
        // way back to 2.
        Assert.Contains("CONFIRM 确认要金额小数位改为4位(当前为2位)？ -> yes", output);
        Assert.Contains("CALL setting.SysSetting.set [\"gbl_amount_precision\",4,\"system\"]", output);
        Assert.Contains("span#gbl_amount_precision_text \"金额小数位改为2位(当前为4位)\"", output);
        Assert.Contains("ALERT 请选择清除内容", output);
        Assert.DoesNotContain("setting.SysDataChange.clear", output);

        // Ending the implementation turns off part-consign submitting and removes both tool entries.
        output = HostRunner.Run("{}", "open CloseDoorWindow", "click #btn_complete", "dump #sys_clean", "dump #finish_init", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.SysSetting.finish []", output);
        Assert.Contains("CALL setting.SysSetting.set [\"rawtrade_part_consign_submit\",0,\"system\"]", output);
        Assert.Contains("ALERT 操作成功！", output);
        // This matches any line that starts with indentation and then a selector holding
        // #sys_clean or #finish_init, the shape a dump prints. No match means both entries were
        // removed.
        Assert.DoesNotMatch(@"(?m)^\s+\S*#(sys_clean|finish_init)", output);
    }

    // common/import: the typed list is saved as a common search under a new group.
    [Fact]
    public void ColumnImportSavesTheTypedListAsACommonSearch()
    {
        // MaxRowCount 3 against four typed entries raises the alert, yet the whole list is still
        // saved. The reply's tag 57 makes the newly created group the parent of the saved search.
        var output = HostRunner.Run(@"{""login"": {""uid"": 7}, ""calls"": {""setting.UserCfgData.insertMenu2"": {""tag"": 57, ""priority"": 3}}}",
            @"open ExcelColumnImportWindow {""idType"": 3, ""morePopupFlag"": ""trade"", ""MaxRowCount"": 3, ""queryParams"": {""shop_id"": 2}}",
            "set [field=tids_separator] 3", "set #src_tids T1 , T2,T3,T4", "click #save_search_condition2", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 输入数据超过3,超过部分忽略!", output);
        // This call creates the group with parent -1 and tag 0. Its key joins idType 3 and
        // morePopupFlag trade.
        Assert.Contains("CALL setting.UserCfgData.insertMenu2 [3,\"fixed3_qc_trade\",-1,0,\"{\\\"memo\\\":\\\"订单编号常用搜索\\\"}\",\"private\"]", output);
        Assert.Contains("CALL setting.UserCfgData.insertMenu2 [3,\"fixed3_qc_trade\",0,57,\"{\\\"memo\\\":\\\"订单编号批量查询_", output);
        // The list goes untrimmed, together with the separator, the idType, and the caller's
        // queryParams as qps.
        Assert.Contains("\\\"qps\\\":{\\\"shop_id\\\":2},\\\"list\\\":\\\"T1 , T2,T3,T4\\\",\\\"separator\\\":3,\\\"idType\\\":3}\",\"private\"]", output);
    }

    [Fact]
    public void ColumnImportRules()
    {
        // A saved group is found in user_data and its tag read from the key's suffix.
        var output = HostRunner.Run(@"{""login"": {""uid"": 7}, ""local"": {""user_data"": [{""key"": ""fixed4_qc_trade--3--41"", ""data"": ""{}"", ""parent_tag"": ""0"", ""user_id"": 7}]},
            ""calls"": {""setting.UserCfgData.insertMenu2"": {""tag"": 42, ""priority"": 1}}}",
            @"open ExcelColumnImportWindow {""idType"": 4, ""morePopupFlag"": ""trade""}", "set #src_tids amy", "click #save_search_condition2", "quit");
        Assert.DoesNotContain("ERROR", output);
        // No group is created here. The single insertMenu2 call goes straight to parent 41, the
        // part after the last --, with the idType 4 memo.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.UserCfgData.insertMenu2"));
        Assert.Contains("CALL setting.UserCfgData.insertMenu2 [3,\"fixed4_qc_trade\",0,41,\"{\\\"memo\\\":\\\"客户网名批量查询_", output);

        // Empty input and an entry longer than MaxCharCount (after trimming) keep the dialog open.
        output = HostRunner.Run("{}", @"open ExcelColumnImportWindow {""MaxCharCount"": 3}", "click #btn_save",
            "set [field=tids_separator] 4", "set #src_tids ab ; abcd", "click #btn_save", "windows", "quit");
        Assert.Contains("ALERT 请输入数据", output);
        // The second entry, abcd, has 4 characters against MaxCharCount 3, while ab passes. The
        // alert counts entries from 1.
        Assert.Contains("ALERT 第2个数据abcd超过3个字符!", output);
        Assert.Contains("WINDOW ExcelColumnImportWindow current", output);
    }
}
