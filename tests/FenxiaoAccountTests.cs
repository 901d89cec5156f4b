/*
 * Each test drives one distribution screen through HostRunner.Run and then asserts on the text
 * transcript it returns. Run takes a JSON fixture and a script of UI commands. The fixture holds
 * local config, replies keyed by remote method name, and values under "returns". The transcript
 * shows remote calls as CALL lines, prompts as ALERT/CONFIRM lines, window changes as
 * OPEN/CLOSE/WINDOW lines, and element dumps. Fixtures used by several tests are constants, and
 * Script turns mixed command pieces into one list ending in "quit". HostRunner.Count pins how
 * often a call or prompt happened, so a refused action is proved to reach no server.
 */
using System;
using Xunit;

// Distribution: the distributor's account statements, supplier goods, top-speed supplier goods,
// the merchant profile and purchase cooperation screens.
public class FenxiaoAccountTests
{
    /// <summary>
    /// Fixture for the statement screen. Local config sets fx_role_mask to 2, and GX1 is the only
    /// supplier. Statement 11 has 2 delivery errors and statement 12 has none. The detail query
    /// gives sub-orders 31 and 32. The batch download reply's json_value is itself a JSON string,
    /// and the test expects it back as a SHELL line.
    /// </summary>
    const string Statement = @"{""local"": {""config"": [{""key"": ""fx_role_mask"", ""value"": ""2""}]},
        ""calls"": {""fenxiao.account.FenxiaoRelation.queryProviderList"": [{""provider_nick_no"": ""GX1"", ""provider_nick_name"": ""甲供销""}],
            ""fenxiao.statement.FxStatement.queryStatementList"": [{""rec_id"": 11, ""statement_date"": ""2026-12-10"", ""sub_delivery_err_num"": 2},
                {""rec_id"": 12, ""statement_date"": ""2026-12-11"", ""sub_delivery_err_num"": 0}],
            ""fenxiao.statement.FxStatement.queryStatementDetailList"": [{""rec_id"": 31, ""fx_trade_no"": ""T1""}, {""rec_id"": 32, ""fx_trade_no"": ""T2""}],
            ""fenxiao.statement.FxStatement.statementBatchDownFile"": [{""json_value"": ""\""http://fx/s.xlsx\""""}]}}";
    /// <summary>
    /// Opens the statement window and fills both the supplier name and number with GX1, so a
    /// following search has a supplier and passes the first check.
    /// </summary>
    static readonly string[] ChooseProvider = { "open FxAccountStatementWindow", "set #gx_nick_name GX1", "set #gx_nick_no GX1" };

    /// <summary>
    /// Builds the command list in argument order: a string[] is spliced in element by element, and
    /// anything else is cast to string. Any other argument type throws InvalidCastException. For
    /// example, Script(ChooseProvider, "click #btn_search") gives the three chosen-provider
    /// commands, the click, and then "quit", five commands in all.
    /// </summary>
    static string[] Script(params object[] parts)
    {
        var list = new System.Collections.Generic.List<string>();
        foreach (var p in parts) if (p is string[] a) list.AddRange(a); else list.Add((string)p);
        // The trailing "quit" is always added so every run ends, even when the caller forgets it.
        list.Add("quit");
        return list.ToArray();
    }

    // statement: the chosen supplier's period is reconciled, days with errors turn red, checked sub-orders are handled.
    [Fact]
    public void StatementSearchMarksErrorDaysAndHandlesTheCheckedSubOrders()
    {
        // The order matters. The search fills the list, clicking day 12 loads its detail rows, and
        // checking every detail row gives the handling dialog its sub-orders. The two downloads
        // run last against the reloaded list.
        var output = HostRunner.Run(Statement, Script(ChooseProvider, "click #btn_search", "dump #account_list",
            "click #account_list > tr[rec_id=12] > td", "check #account_detail_list > tr[rec_id]", "click #operation",
            "set #statement_reason 已核对", "click #btn_save", "click #batch_download_refund", "click #account_list > tr[rec_id=12] #download_trade_statement"));
        // Any error reported by the host fails the test, even when every expected line is present.
        Assert.DoesNotContain("ERROR", output);
        // The expected filter is built from the clock at run time: start is today minus 7 days at
        // 00:00:00 and end is today at 00:00:00, both in the escaped form the CALL line prints.
        // This keeps the test valid on any day it runs.
        var period = "\"start_time\\\":\\\"" + DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd") + " 00:00:00\\\",\\\"end_time\\\":\\\"" + DateTime.Now.ToString("yyyy-MM-dd") + " 00:00:00\\\",\\\"gx_nick_no\\\":\\\"GX1\\\",\\\"is_fenxiao\\\":true}";
        // Prefixing "{\\" means start_time must be the first key of the first argument, not just
        // appear somewhere in it.
        Assert.Contains("CALL fenxiao.statement.FxStatement.queryStatementList [\"{\\" + period, output);
        // Only the day whose sub_delivery_err_num is non-zero is red; here that is statement 11,
        // with 2.
        Assert.Contains("td[field=sub_delivery_err_num] (color:red) \"2\"", output);
        // Clicking statement 12 queries its details over that single day, from 00:00:00 to
        // 23:59:59 of its statement_date.
        Assert.Contains("CALL fenxiao.statement.FxStatement.queryStatementDetailList [\"{\\\"start_time\\\":\\\"2026-12-11 00:00:00\\\",\\\"end_time\\\":\\\"2026-12-11 23:59:59\\\"", output);
        Assert.Contains("CALL fenxiao.statement.FxStatement.statementHandleErr [\"[31,32]\",\"{\\\"statement_reason\\\":\\\"\\\\u5df2\\\\u6838\\\\u5bf9\\\",\\\"is_fenxiao\\\":true}\"]", output);
        // Two list queries: the search, and one more after the handling is saved.
        Assert.Equal(2, HostRunner.Count(output, "CALL fenxiao.statement.FxStatement.queryStatementList"));
        // The batch download sends both listed statement ids, the number 2, and the current
        // filter. Here is_fenxiao comes before gx_nick_no and start_time, an order different from
        // the list query's.
        Assert.Contains("CALL fenxiao.statement.FxStatement.statementBatchDownFile [\"[11,12]\",2,\"{\\\"is_fenxiao\\\":true,\\\"gx_nick_no\\\":\\\"GX1\\\",\\\"start_time\\\":\\\"" + DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd"), output);
        // The address returned by the batch download is handed to the shell to open.
        Assert.Contains("SHELL http://fx/s.xlsx", output);
        // The per-row download sends that row's rec_id 12 followed by 1 and 1.
        Assert.Contains("CALL fenxiao.statement.FxStatement.statementDownFile [12,1,1]", output);
    }

    [Fact]
    public void StatementRules()
    {
        // Without the distributor module the screen refuses to open.
        var output = HostRunner.Run("{}", "open FxAccountStatementWindow", "dump [qp=start_time]", "quit");
        // An empty fixture has no fx_role_mask, so opening the window only alerts.
        Assert.Contains("ALERT 未开通分销商模块", output);
        // The period inputs stay empty when the window refuses to open; no default dates are
        // filled.
        Assert.Contains("input[type=text][qp=start_time] = \n", output);

        // No supplier chosen, or a period older than 60 days, is refused before the query; the log takes one sub-order,
        // and a handling remark of 50 characters is refused.
        output = HostRunner.Run(Statement, Script("open FxAccountStatementWindow", "click #btn_search", "set #gx_nick_name GX1", "set #gx_nick_no GX1",
            "set [qp=start_time] " + DateTime.Now.AddDays(-61).ToString("yyyy-MM-dd") + " 00:00:00", "click #btn_search",
            "set [qp=start_time] " + DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd") + " 00:00:00", "click #btn_search",
            "click #operation_log", "dump #tips", "check #account_detail_list > tr[rec_id]", "click #operation_log", "dump #tips_width",
            "click #operation", "set #statement_reason " + new string('备', 50), "dump #maxlength_tips", "click #btn_save", "windows"));
        // The first search runs before any supplier is set.
        Assert.Contains("ALERT 请选择供销商", output);
        // The second search has a start 61 days back, one day past the limit.
        Assert.Contains("ALERT 请选择过去60天内的对账日期", output);
        // Three searches run, but only the third, starting 3 days back, reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.statement.FxStatement.queryStatementList"));
        // Asking for the log with nothing checked shows a fading tip rather than an alert.
        Assert.Contains("span#tips[fade=请选择子单] \"请选择子单\"", output);
        // With both sub-orders checked, the log is refused with a different tip, and no log window
        // opens.
        Assert.Contains("span#tips_width[fade=不支持查看多个异常数据的处理日志", output);
        Assert.DoesNotContain("OPEN FxAccountStatementHandleLogWindow", output);
        // Typing 50 characters reveals the hidden length tip.
        Assert.Contains("div#maxlength_tips[style=display:none] (display:block)", output);
        // The save with that remark is refused.
        Assert.Contains("ALERT 备注长度不能超过50", output);
        Assert.DoesNotContain("statementHandleErr", output);
        // After the refused save the handling dialog is still the current modal window, so the
        // user can shorten the remark.
        Assert.Contains("WINDOW FxAccountStatementHandleErrWindow modal current", output);
    }

    /// <summary>
    /// Fixture for supplier goods of GX1. Goods 101 is type 1 with length 1.5, and goods 102 is
    /// type 2 with no dimensions. Copying reports 102 as failed. The spec lookup gives SYS-A1. The
    /// match import returns a clean row A1 and a failing row A9. The "importQuery" return 5 is the
    /// import handle later passed as the first argument of fxImportGoodsMatch.
    /// </summary>
    const string SupplierGoods = @"{""calls"": {""fenxiao.goods.InFenxiaoGoods.fxQueryProviderGoodsItem"": [
            {""rec_id"": 101, ""item_no"": ""A1"", ""goods_name"": ""杯子"", ""goods_type"": 1, ""length"": 1.5, ""created"": ""2026-12-01 10:00:00""},
            {""rec_id"": 102, ""item_no"": ""S1"", ""goods_name"": ""套装"", ""goods_type"": 2, ""created"": ""2026-12-02 11:00:00""}],
        ""fenxiao.goods.InFenxiaoGoods.fxCopyProviderGoods"": [{""order_id"": 102, ""order_no"": ""S1"", ""error"": ""编码已存在""}],
        ""fenxiao.goods.InFenxiaoGoods.fxGetSysSpecByItemId"": [{""json_value"": ""{\""spec_no\"":\""SYS-A1\""}""}],
        ""fenxiao.goods.InFenxiaoGoods.fxImportGoodsMatch"": [{""spec_no"": ""SYS1"", ""item_no"": ""A1"", ""msg"": """"}, {""spec_no"": ""SYS2"", ""item_no"": ""A9"", ""msg"": ""供销商货品不存在""}]},
        ""returns"": {""importQuery"": 5}}";

    // supplier goods: the checked goods are copied; failures can be force-bound from the failure list.
    [Fact]
    public void SupplierGoodsCopyListsFailuresAndForceBindsThem()
    {
        // The supplier number "GX1" is the window argument. Every later call on this screen
        // carries it without the script setting it again.
        var output = HostRunner.Run(SupplierGoods, Script("open MyProviderGoodsWindow \"GX1\"", "set [qp=goods_name] 杯", "click #btn_search",
            "check #goods_list > tr[rec_id]", "click #btn_copy_goods", "check #error_list > tr[rec_id=102]", "click #btn_force_relate", "windows",
            "dump #sys_goods_detail", "dump #btn_next_page", "click #btn_next_page"));
        Assert.DoesNotContain("ERROR", output);
        // The query sends the supplier, the filter as JSON with the name escaped, and null as the
        // third argument because no paging cursor exists yet.
        Assert.Contains("CALL fenxiao.goods.InFenxiaoGoods.fxQueryProviderGoodsItem [\"GX1\",\"{\\\"goods_name\\\":\\\"\\\\u676f\\\"}\",null]", output);
        // Copying asks first; the host answers yes unless a script line says otherwise.
        Assert.Contains("CONFIRM 确定复制所选的货品到系统货品档案？ -> yes", output);
        // Each copied good sends a blank barcode and retail price and its rec_id as item_id.
        // Dimensions are always present: 1.5 is kept, and missing width and height become 0.0.
        Assert.Contains("\\\"goods_type\\\":1,\\\"barcode\\\":\\\"\\\",\\\"retail_price\\\":\\\"\\\",\\\"item_id\\\":101,\\\"length\\\":1.5,\\\"width\\\":0.0,\\\"height\\\":0.0},{\\\"item_no\\\":\\\"S1\\\"", output);
        // Goods 102 had no dimensions, so all three are 0.0. The supplier is the second argument
        // after the goods array.
        Assert.Contains("\\\"item_id\\\":102,\\\"length\\\":0.0,\\\"width\\\":0.0,\\\"height\\\":0.0}]\",\"GX1\"]", output);
        // Force-binding sends the order_id of the checked failure row, 102.
        Assert.Contains("CALL fenxiao.goods.InFenxiaoGoods.fxForceRelateProviderGoodsToSelf [\"[102]\"]", output);
        // After force-binding, the failure list window is hidden, not closed.
        Assert.Contains("WINDOW ErrorListWindow hidden", output);
        // The spec_no shown for a good comes from the JSON inside fxGetSysSpecByItemId's
        // json_value.
        Assert.Contains("span[field=spec_no] \"SYS-A1\"", output);
        // The next page is asked for with a cursor made from the last row's rec_id and created
        // time joined by a comma, here goods 102.
        Assert.Contains("XCALL table#goods_list[multiple][style=context-menu: selector(#goods_list_mnu)] next_page [\"102,2026-12-02 11:00:00\"]", output);
    }

    [Fact]
    public void SupplierGoodsActionsNeedCheckedGoodsAndBindOneAtATime()
    {
        // The first four actions run with nothing checked. Once both goods are checked, binding is
        // refused because there are two. The preset "answer no" declines the unbind confirm that
        // follows.
        var output = HostRunner.Run(SupplierGoods, Script("open MyProviderGoodsWindow \"GX1\"", "click #btn_copy_goods", "click #btn_update_goods",
            "click #mnu_unrelate_goods", "click #btn_relate_goods", "check #goods_list > tr[rec_id]", "click #btn_relate_goods",
            "answer no", "click #mnu_unrelate_goods"));
        Assert.Contains("ALERT 请选择要复制的货品", output);
        Assert.Contains("ALERT 请选择要更新的货品", output);
        Assert.Contains("ALERT 请选择要解除绑定关系的供应商货品", output);
        Assert.Contains("ALERT 请选择货品", output);
        Assert.Contains("ALERT 一次只能绑定一个货品", output);
        // Only one remote call happens in the whole run, so none of the refused or declined
        // actions reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL "));
    }

    // supplier goods import: the picked file is matched for this supplier and only rows with a message are failures.
    [Fact]
    public void GoodsMatchImportListsOnlyTheFailedRows()
    {
        // The import is started from the button inside the element whose import_code selects the
        // goods-match import.
        var output = HostRunner.Run(SupplierGoods, Script("open MyProviderGoodsWindow \"GX1\"", "click [import_code='fenxiao_goods_match'] button", "dump #error_list"));
        Assert.DoesNotContain("ERROR", output);
        // Arguments are the import handle 5 from "returns" and the supplier list as a JSON array
        // holding only the window's supplier.
        Assert.Contains("CALL fenxiao.goods.InFenxiaoGoods.fxImportGoodsMatch [5,\"[\\\"GX1\\\"]\"]", output);
        Assert.Contains("WINDOW ErrorListWindow \"货品匹配导入失败列表\"", output);
        // A9 carries a message, so it is listed.
        Assert.Contains("td[field=item_no] \"A9\"", output);
        // A1 has an empty msg, so it appears nowhere in the transcript.
        Assert.DoesNotContain("\"A1\"", output);
    }

    // top-speed supplier goods: goods picked in the selector are linked to the supplier and the list reloads; a row's 移除 unlinks its item.
    [Fact]
    public void TopSpeedSupplierLinksThePickedGoods()
    {
        // The fixture returns an import error text and lists goods 9, whose item_id is 77. The
        // script first removes row 9, toggles pictures and runs the import. It then opens the
        // goods selector, tries to save with nothing picked, and finally picks goods by
        // double-click and saves.
        var output = HostRunner.Run(@"{""calls"": {""goods.GoodsSpec.topSpeedBatchQuery"": [{""rec_id"": 501, ""spec_no"": ""P1""}, {""rec_id"": 502, ""spec_no"": ""P2""}],
            ""fenxiao.factoryDistributor.FenxiaoDistributorFactoryGoods.query"": [{""rec_id"": 9, ""item_id"": 77, ""spec_no"": ""P9""}],
            ""goods.GoodsSpec.getAdapter"": [{""spec_id"": 501, ""spec_no"": ""P1""}, {""spec_id"": 502, ""spec_no"": ""P2""}]},
            ""returns"": {""import"": {""error"": ""第2行商家编码不存在""}}}",
            Script("open TopSpeedGoodsWindow \"GX1\"", "click #goods_list > tr[rec_id=9] > #operate", "click #show_pic", "dump body", "click [import_code='fenxiao_factory_distributor_goods_import'] button",
                "click #btn_add_goods", "click #btn_save", "check #goods_list > tr[rec_id]", "click #mnu_select", "dblclick #goods_list > tr[rec_id=501] > td",
                "dblclick #spec_select_list > tr[rec_id=502] > td", "click #btn_save"));
        // Only lines starting with ERROR fail the test here.
        Assert.DoesNotContain("\nERROR", output);
        // The picture toggle marks the body with nopic.
        Assert.Contains("body[nopic]", output);
        // The import widget's import call gets the supplier wrapped as [["GX1"]].
        Assert.Contains("XCALL div[import_code=fenxiao_factory_distributor_goods_import] import [[\"GX1\"]]", output);
        // An error returned by the import is shown as-is.
        Assert.Contains("ALERT 第2行商家编码不存在", output);
        // The selector's query marks the request as a factory distribution for supplier GX1.
        Assert.Contains("CALL goods.GoodsSpec.topSpeedBatchQuery [\"{\\\"is_factory_fenxiao\\\":true,\\\"provider_nick_no\\\":\\\"GX1\\\"}\"]", output);
        Assert.Contains("ALERT 请选择货品", output);
        // The adapter lookup for the picked specs runs once.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.GoodsSpec.getAdapter"));
        // The save sends only spec 501 for GX1.
        Assert.Contains("CALL fenxiao.factoryDistributor.FenxiaoDistributorFactoryGoods.addFactoryDistributorGoods [\"GX1\",\"[501]\"]", output);
        // Removal asks first, and after yes the unlink sends the row's item_id 77, not its rec_id
        // 9.
        Assert.Contains("CONFIRM 移除后将无法成功推单，是否确认移除？ -> yes\nCALL fenxiao.factoryDistributor.FenxiaoDistributorFactoryGoods.delFactoryDistributorGoods [\"GX1\",\"[77]\"]", output);
        // The list query with an empty filter runs three times, including the reloads after
        // removal and after adding.
        Assert.Equal(3, HostRunner.Count(output, "CALL fenxiao.factoryDistributor.FenxiaoDistributorFactoryGoods.query [\"GX1\",\"{}\"]"));
    }

    // merchant profile: creating it needs the privacy consent; the new number is kept and the profile is locked after.
    [Fact]
    public void MerchantProfileIsCreatedOnlyWithConsentThenLocked()
    {
        // Window argument 1 is passed as the second argument of createMerchantInfo. The first save
        // lacks consent; the second has it. Reopening without an argument shows the saved profile.
        var output = HostRunner.Run(@"{""calls"": {""fenxiao.account.Account.createMerchantInfo"": [{""json_value"": ""\""M100\""""}],
            ""fenxiao.account.Account.getMerchantInfo"": {""nick_no"": ""M100"", ""nick_name"": ""我司""}}}",
            Script("open CompanyEditWindow 1", "set [field=nick_name] 我司", "click #btn_save", "click [field=agree_privacy_policy]", "click #btn_save",
                "open CompanyEditWindow", "dump", "click #show_privacy_policy"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 必须勾选“我已阅读并同意《隐私政策》”才能保存", output);
        // Fields left untouched are sent as empty strings; only nick_name and the consent have
        // values.
        Assert.Contains("CALL fenxiao.account.Account.createMerchantInfo [\"{\\\"nick_no\\\":\\\"\\\",\\\"nick_name\\\":\\\"\\\\u6211\\\\u53f8\\\",\\\"contact\\\":\\\"\\\",\\\"mobile\\\":\\\"\\\",\\\"address\\\":\\\"\\\",\\\"email\\\":\\\"\\\",\\\"agree_privacy_policy\\\":true}\",1]", output);
        // The save refused for missing consent made no call.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.account.Account.createMerchantInfo"));
        // A successful creation closes the window.
        Assert.Contains("CLOSE CompanyEditWindow", output);
        // The second opening finds the number in the local config and asks the server for no setting.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysSetting.get [\"fx_nick_no\"]"));
        // On reopening, the consent box is checked and disabled.
        Assert.Contains("input[type=checkbox][field=agree_privacy_policy] = true {checked,disabled}", output);
        // The save button is disabled, so the profile cannot be changed.
        Assert.Contains("button#btn_save {disabled}", output);
        Assert.Contains("OPEN PrivacyPolicyContentWindow modal", output);
    }

    // cooperation: a supplier is bound by its service code; the invite is copied; the push settings are saved.
    [Fact]
    public void SupplierIsBoundByServiceCodeAndInvitedByLink()
    {
        // The fixture verifies code C-1 as N9. It says the code is already bound (isBind true) and
        // not bound elsewhere. The bind succeeds, the invite gives an address, and N9's info has a
        // name differing from the verified one.
        var output = HostRunner.Run(@"{""calls"": {""fenxiao.account.Account.verifyServiceCode"": [{""json_value"": ""{\""nick_no\"":\""N9\"",\""nick_name\"":\""协同甲\""}""}],
            ""fenxiao.account.Account.isBind"": [{""json_value"": ""true""}], ""fenxiao.account.Account.isBindOther"": [{""json_value"": ""false""}],
            ""fenxiao.account.Account.bindSupplier"": [{""json_value"": ""true""}],
            ""fenxiao.account.Account.getInviteUrl"": [{""json_value"": ""\""https://fx/i/5\""""}],
            ""fenxiao.purchase.FenxiaoPurchase.fxViewGxInfoByNickNo"": {""nick_no"": ""N9"", ""nick_name"": ""协同乙""}}}",
            Script("open BindSupplierWindow 3", "dump #supplier_info", "set #code C-1", "click #confirm", "dump #supplier_info", "click #confirm_bind",
                "open CreateCooperateWindow {\"providerName\":\"P1\",\"providerNo\":\"PN1\",\"providerId\":5}", "dump #provider_no", "click #copy",
                "open SupplierInfoWindow {\"nickNo\":\"N9\"}", "dump #supplier_info", "click #change_bind"));
        Assert.DoesNotContain("ERROR", output);
        // The supplier panel is hidden until a code is verified.
        Assert.Contains("div#supplier_info (display:none)", output);
        Assert.Contains("CALL fenxiao.account.Account.verifyServiceCode [\"C-1\"]", output);
        // After verification the nick_no comes from the server and is read-only.
        Assert.Contains("edit[field=nick_no][readonly] {readonly} \"N9\"", output);
        // isBind true makes binding ask before rebinding.
        Assert.Contains("CONFIRM 供应商已绑定协同，是否确认换绑", output);
        // The bind sends the verified nick_no and the window argument 3.
        Assert.Contains("CALL fenxiao.account.Account.bindSupplier [\"N9\",3]", output);
        Assert.Contains("ALERT 绑定成功\nCLOSE BindSupplierWindow", output);
        // The invite call takes providerName and providerId from the window's JSON argument.
        Assert.Contains("CALL fenxiao.account.Account.getInviteUrl [\"P1\",5]", output);
        // providerNo is shown read-only.
        Assert.Contains("input[type=text]#provider_no[readonly] = PN1", output);
        // The copied invite text ends with the address returned by getInviteUrl.
        Assert.Contains("CLIPBOARD 我是，邀请您开启线上采购协同，点击下方链接入驻.\n专属邀请链接：https://fx/i/5", output);
        Assert.Contains("CALL fenxiao.purchase.FenxiaoPurchase.fxViewGxInfoByNickNo [\"N9\"]", output);
        // The info window shows the name from fxViewGxInfoByNickNo, not the one verifyServiceCode
        // gave.
        Assert.Contains("span[field=nick_name] \"协同乙\"", output);
        // Change-bind closes the info window.
        Assert.Contains("CLOSE SupplierInfoWindow", output);
    }

    [Fact]
    public void BindingRefusesAnUnknownCodeAndACodeBoundElsewhere()
    {
        // A json_value of "null" from verifyServiceCode means the code is unknown.
        var output = HostRunner.Run(@"{""calls"": {""fenxiao.account.Account.verifyServiceCode"": [{""json_value"": ""null""}]}}",
            "open BindSupplierWindow 3", "set #code X", "click #confirm", "dump #supplier_info", "quit");
        Assert.Contains("ALERT 协作码不存在", output);
        // The panel stays hidden when the code is unknown.
        Assert.Contains("div#supplier_info (display:none)", output);

        // isBindOther true blocks the bind.
        output = HostRunner.Run(@"{""calls"": {""fenxiao.account.Account.verifyServiceCode"": [{""json_value"": ""{\""nick_no\"":\""N9\""}""}],
            ""fenxiao.account.Account.isBind"": [{""json_value"": ""false""}], ""fenxiao.account.Account.isBindOther"": [{""json_value"": ""true""}]}}",
            "open BindSupplierWindow 3", "set #code C-1", "click #confirm", "click #confirm_bind", "windows", "quit");
        Assert.Contains("ALERT 协作码已绑定系统供应商，请解绑后重新绑定", output);
        // The blocked bind sends nothing to bindSupplier.
        Assert.DoesNotContain("bindSupplier", output);
        // The bind window stays open as the current one.
        Assert.Contains("WINDOW BindSupplierWindow current", output);
    }

    [Fact]
    public void PushSettingsSaveTheMerchantAndEverySwitch()
    {
        // The merchant number M7 is in local config. Only the price switch is clicked and the
        // address set before saving.
        var output = HostRunner.Run(@"{""local"": {""config"": [{""key"": ""fx_nick_no"", ""value"": ""M7""}]},
            ""calls"": {""fenxiao.account.Account.getMerchantInfo"": {""nick_no"": ""M7"", ""nick_name"": ""我司""}}}",
            Script("open CooperateInfoWindow", "dump #base_info", "click [key=purchase_push_price]", "set [field=address] 杭州", "click #btn_save"));
        Assert.DoesNotContain("ERROR", output);
        // The base info section is disabled once a merchant exists.
        Assert.Contains("div#base_info {disabled}", output);
        // The update sends nick_no, name, contact, mobile and the new address, JSON-escaped.
        Assert.Contains("CALL fenxiao.account.Account.updateMerchantInfo [\"{\\\"nick_no\\\":\\\"M7\\\",\\\"nick_name\\\":\\\"\\\\u6211\\\\u53f8\\\",\\\"contact\\\":\\\"\\\",\\\"mobile\\\":\\\"\\\",\\\"address\\\":\\\"\\\\u676d\\\\u5dde\\\"}\"]", output);
        // Every push switch is saved, changed or not, each as 1 or 0 with "system" as the third
        // argument. The spec number switch is on without being clicked.
        Assert.Contains("CALL setting.SysSetting.set [\"purchase_push_spec_no\",1,\"system\"]", output);
        // The clicked price switch is saved on.
        Assert.Contains("CALL setting.SysSetting.set [\"purchase_push_price\",1,\"system\"]", output);
        // The remark switch is left off.
        Assert.Contains("CALL setting.SysSetting.set [\"purchase_push_remark\",0,\"system\"]", output);
        Assert.Contains("ALERT 保存成功！\nCLOSE CooperateInfoWindow", output);
    }

    // distributors: an offline distributor needs a name, a level and a phone; a relation's details are edited.
    [Fact]
    public void OfflineDistributorNeedsNameAndPhoneAndDetailsAreSaved()
    {
        // createOfflineFx's reply is a JSON array of failures carrying order_no and error. The
        // first save lacks a name and the second a phone; only the third has name, phone and level
        // 3.
        var output = HostRunner.Run(@"{""calls"": {""fenxiao.account.FenxiaoRelation.createOfflineFx"": [{""json_value"": ""[{\""order_no\"":\""新店\"",\""error\"":\""名称重复\""}]""}],
            ""fenxiao.account.FenxiaoRelation.queryFenxiaoDetail"": {""fenxiao_nick_name"": ""分销甲"", ""contact"": ""王""}}}",
            Script("open OfflineFenxiao", "set [field=fx_tel_no] 139", "click #btn_save", "set [field=fx_nick_name] 新店", "set [field=fx_tel_no] ", "click #btn_save",
                "set [field=fx_tel_no] 139", "set [field=fx_level] 3", "click #btn_save", "dump #error_list", "close", "close",
                "open FenxiaoDetail \"FX1\"", "set [field=contact] 李", "click #btn_save"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 分销商名称不能为空", output);
        Assert.Contains("ALERT 手机号不能为空", output);
        // Both refused saves make no call.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.account.FenxiaoRelation.createOfflineFx"));
        // fx_level may be sent as a number or a string; the pattern accepts either.
        Assert.Matches(@"CALL fenxiao.account.FenxiaoRelation.createOfflineFx \[""\{\\""fx_nick_name\\"":\\""\\\\u65b0\\\\u5e97\\"",\\""fx_level\\"":(\\"")?3(\\"")?,\\""fx_tel_no\\"":\\""139\\""", output);
        // The failure from the create reply is shown in the error list.
        Assert.Contains("td[field=error] \"名称重复\"", output);
        // Editing a relation sends its nick number, then only contact, telno and provider_remark;
        // the untouched ones are empty.
        Assert.Contains("CALL fenxiao.account.FenxiaoRelation.updateFenxiaoDetail [\"FX1\",\"{\\\"contact\\\":\\\"\\\\u674e\\\",\\\"telno\\\":\\\"\\\",\\\"provider_remark\\\":\\\"\\\"}\"]", output);
        Assert.Contains("CLOSE FenxiaoDetail", output);
    }

    /// <summary>
    /// Fixture for the supplier role (mask 1). Relation FX1 has status 50, and relation FX2 has
    /// status 70 and a remark. Agreeing fails for FX2. The offline import gives one clean row and
    /// one failing row, and "importQuery" 9 is its handle.
    /// </summary>
    const string Distributors = @"{""local"": {""config"": [{""key"": ""fx_role_mask"", ""value"": ""1""}]},
        ""calls"": {""fenxiao.account.Account.getBusinessMerchantMobile"": [{""json_value"": ""\""138\""""}],
            ""fenxiao.account.FenxiaoRelation.queryFenxiaoList"": [{""rec_id"": 1, ""fenxiao_nick_no"": ""FX1"", ""fenxiao_nick_name"": ""分销甲"", ""auth_status"": 50},
                {""rec_id"": 2, ""fenxiao_nick_no"": ""FX2"", ""fenxiao_nick_name"": ""分销乙"", ""auth_status"": 70, ""provider_remark"": ""老客户""}],
            ""fenxiao.account.FenxiaoRelation.gxBatchPassApplication"": [{""json_value"": ""[{\""order_no\"":\""FX2\"",\""error\"":\""状态不符\""}]""}],
            ""fenxiao.account.FenxiaoRelation.gxSetProviderRemark"": [{""json_value"": ""[]""}],
            ""fenxiao.account.FenxiaoRelation.setFxEmployee"": [{""json_value"": ""[]""}],
            ""fenxiao.account.FenxiaoRelation.importOfflineFx"": [{""nick_name"": ""线下甲"", ""msg"": """"}, {""nick_name"": ""线下乙"", ""msg"": ""手机号已存在""}],
            ""setting.Employee.getAdapter"": [{""id"": 3, ""name"": ""小王""}]},
        ""returns"": {""importQuery"": 9}}";

    // distributor accounts: the checked applications are agreed at the chosen level; failures are listed; the list reloads.
    [Fact]
    public void DistributorApplicationsAreAgreedAtTheChosenLevel()
    {
        // The level is chosen in the dd_search widget of the agree dialog before OK. The salesman
        // is chosen by employee id 3 from the adapter list.
        var output = HostRunner.Run(Distributors, Script("open MyFenxiaoAccountMgrWindow", "set [qp=fenxiao_nick_name] 分销", "click #btn_search",
            "check #fenxiao_list > tr[rec_id]", "click #btn_agree", "set widget.dd_search 3", "click #btn_ok", "dump #error_list", "close",
            "check #fenxiao_list > tr[rec_id]", "click #btn_set_sellman", "set [field=employee_id] 3", "click #btn_save"));
        Assert.DoesNotContain("ERROR", output);
        // The search filter is sent with the name JSON-escaped.
        Assert.Contains("CALL fenxiao.account.FenxiaoRelation.queryFenxiaoList [\"{\\\"fenxiao_nick_name\\\":\\\"\\\\u5206\\\\u9500\\\"}\"]", output);
        // Each agreed relation sends its nick number, name and auth_status, the status as a
        // string.
        Assert.Contains("CALL fenxiao.account.FenxiaoRelation.gxBatchPassApplication [\"[{\\\"fenxiao_nick_no\\\":\\\"FX1\\\",\\\"fenxiao_nick_name\\\":\\\"\\\\u5206\\\\u9500\\\\u7532\\\",\\\"auth_status\\\":\\\"50\\\"},{\\\"fenxiao_nick_no\\\":\\\"FX2\\\"", output);
        // The chosen level 3 is the second argument.
        Assert.Contains("\\\"auth_status\\\":\\\"70\\\"}]\",3]", output);
        // A failure from gxBatchPassApplication's reply is listed by its error text.
        Assert.Contains("td[field=error] \"状态不符\"", output);
        // setFxEmployee sends only the nick numbers of the checked rows and the employee id, which
        // may be quoted.
        Assert.Matches(@"CALL fenxiao.account.FenxiaoRelation.setFxEmployee \[""\[\{\\""fenxiao_nick_no\\"":\\""FX1\\""\},\{\\""fenxiao_nick_no\\"":\\""FX2\\""\}\]"",""?3""?\]", output);
        Assert.Contains("ALERT 设置业务员成功", output);
        // Four list queries run in this script; the count fails on a missing or extra reload.
        Assert.Equal(4, HostRunner.Count(output, "CALL fenxiao.account.FenxiaoRelation.queryFenxiaoList"));
    }

    [Fact]
    public void DistributorActionsNeedARowAndDetailsAnActiveOne()
    {
        // The supplier role bit is missing here, so opening only alerts.
        var output = HostRunner.Run("{}", "open MyFenxiaoAccountMgrWindow", "quit");
        Assert.Contains("ALERT 未开通供销商模块", output);
        // With the module refused, no list is queried.
        Assert.DoesNotContain("queryFenxiaoList", output);

        // The first five actions run with nothing checked. The remark dialog is then opened for
        // FX2 and given " VIP " with spaces. Details are tried on FX1, whose status 50 is not
        // active.
        output = HostRunner.Run(Distributors, Script("open MyFenxiaoAccountMgrWindow", "click #btn_agree", "click #btn_reject", "click #mnu_restore", "click #btn_remark",
            "click #btn_detail", "check #fenxiao_list > tr[rec_id=2]", "click #btn_remark", "dump textarea", "set textarea  VIP ", "click #btn_ok",
            "check #fenxiao_list > tr[rec_id=1]", "click #btn_detail", "click #btn_invite", "dump"));
        Assert.Contains("ALERT 请选中要同意的分销商", output);
        Assert.Contains("ALERT 请选中要拒绝的分销商", output);
        Assert.Contains("ALERT 请选中要恢复的分销商", output);
        Assert.Contains("ALERT 请选中要修改备注的记录", output);
        // Details with no row give a generic alert.
        Assert.Contains("ALERT 请选中行", output);
        Assert.Contains("ALERT 只能为生效分销商设置详情", output);
        // Details on an inactive relation never open the window.
        Assert.DoesNotContain("OPEN FenxiaoDetail", output);
        // The remark box is prefilled with the row's provider_remark and capped at 250 characters.
        // Enter triggers OK.
        Assert.Contains("textarea[def_btn=#btn_ok][maxlength=250] = 老客户", output);
        // The remark is trimmed, so " VIP " is sent as "VIP" for FX2 only.
        Assert.Contains("CALL fenxiao.account.FenxiaoRelation.gxSetProviderRemark [\"[{\\\"fenxiao_nick_no\\\":\\\"FX2\\\"}]\",\"VIP\"]", output);
        // Inviting with the distribution module off shows the first step of the process.
        Assert.Contains("OPEN ApproveFenxiaoProcessWindow modal", output);
        // The process window marks step 1 red.
        Assert.Contains("div[field=1] (color:red)", output);
    }

    // distributor import: offline distributors come from the picked file; only rows with a message are failures.
    [Fact]
    public void OfflineDistributorImportListsTheRowsWithAMessage()
    {
        // The offline import is started from the button of its import_code.
        var output = HostRunner.Run(Distributors, Script("open MyFenxiaoAccountMgrWindow", "click [import_code='offline_fenxiao'] button", "dump #error_list"));
        Assert.DoesNotContain("ERROR", output);
        // The import sends handle 9 and an empty JSON array.
        Assert.Contains("CALL fenxiao.account.FenxiaoRelation.importOfflineFx [9,\"[]\"]", output);
        // The failure list opens because one row has a message.
        Assert.Contains("OPEN ErrorListWindow", output);
        // The failing row's message is shown.
        Assert.Contains("td[field=msg] \"手机号已存在\"", output);
        // The row with an empty msg never appears.
        Assert.DoesNotContain("线下甲", output);
    }

    // refund import records: progress is refreshed, a record re-imported, and its failed refunds retried from the details.
    [Fact]
    public void RefundImportRecordRetriesTheFailedRefunds()
    {
        // Record 8 (IMP8) reports 3 successes and 2 failures. Failure 81 has an HTML solution, and
        // failure 82 has only a message. In the record row, column 4 refreshes, column 6
        // re-imports and column 5 opens the details, as the assertions below show.
        var output = HostRunner.Run(@"{""calls"": {""fenxiao.refund.GxRefundRecord.queryRecord"": [{""rec_id"": 8, ""import_no"": ""IMP8""}],
            ""fenxiao.refund.GxRefundRecord.queryCountInfo"": [{""json_value"": ""{\""success_refund_count\"":3,\""fail_refund_count\"":2}""}],
            ""fenxiao.refund.GxRefundRecord.queryRecordFailDetail"": [{""rec_id"": 81, ""refund_no"": ""R1"", ""message"": ""退款单不存在"", ""solution"": ""<b>请先同步</b>""},
                {""rec_id"": 82, ""refund_no"": ""R2"", ""message"": ""重复""}]}}",
            Script("open GxImportRecordWindow", "click #offline_fx_record_list > tr > td:nth-child(4)", "click #offline_fx_record_list > tr > td:nth-child(6)",
                "click #offline_fx_record_list > tr > td:nth-child(5)", "dump .strip", "dump #fail_result_list > tr[rec_id=81]",
                "click #btn_import_again", "check #fail_result_list > tr[rec_id=81]", "click #btn_import_again",
                "click #fail_result_list > tr[rec_id=82] a", "click #fail_result_list > tr[rec_id=82] .edit_with_btn", "dump #message"));
        Assert.DoesNotContain("ERROR", output);
        // Refreshing sends the record id and import number and then alerts.
        Assert.Contains("CALL fenxiao.refund.GxRefundRecord.queryImportRefundResult [8,\"IMP8\"]\nALERT 成功刷新进度", output);
        // Re-importing the whole record sends null for the ids and 0.
        Assert.Contains("CALL fenxiao.refund.GxRefundRecord.importGxRefundAgain [8,\"IMP8\",null,0]\nALERT 重新导入完成", output);
        // The record list is queried with a ct_from filter three times.
        Assert.Equal(3, HostRunner.Count(output, "CALL fenxiao.refund.GxRefundRecord.queryRecord [\"{\\\"ct_from\\\":\\\""));
        // The details window opens modally and then reads the counts for record 8.
        Assert.Contains("OPEN GxRefundRecordDetailWindow modal\nCALL fenxiao.refund.GxRefundRecord.queryCountInfo [8]", output);
        // fail_refund_count feeds the fail count.
        Assert.Contains("span.fail_count \"2\"", output);
        // The solution's HTML is rendered as markup, not shown as text.
        Assert.Contains("b \"请先同步\"", output);
        // Re-import from the details needs a checked failure.
        Assert.Contains("ALERT 请选择记录", output);
        // The checked failure 81 is retried alone.
        Assert.Contains("CALL fenxiao.refund.GxRefundRecord.importGxRefundAgain [8,\"IMP8\",\"[81]\",0]", output);
        // The link in row 82 retries only that row without checking it.
        Assert.Contains("CALL fenxiao.refund.GxRefundRecord.importGxRefundAgain [8,\"IMP8\",\"[82]\",0]", output);
        // Both detail retries ask first and both are confirmed.
        Assert.Equal(2, HostRunner.Count(output, "CONFIRM 确定导入失败结果中所有可重试导入的数据吗？ -> yes"));
        // The editor next to a message opens it in a larger modal window.
        Assert.Contains("OPEN ExpandEditDisplayWindow modal", output);
        // The larger window shows row 82's message.
        Assert.Contains("= 重复", output);
    }
}
