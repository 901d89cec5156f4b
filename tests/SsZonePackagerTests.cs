/*
 * Drives the packager-registration windows through HostRunner against canned backend replies and
 * checks the text transcript that comes back. Each test opens a window, scans a badge, scans order
 * or wave numbers and then searches the transcript for the calls sent, the sounds played, the
 * windows opened and the dumped elements. The shared Base replies come first in every call table
 * and each test appends its own. The badge check must succeed before any number is registered,
 * because the registering calls carry the packer's employee id taken from the getByNo reply.
 */
using Xunit;

// Registering packagers (打包员登记 and 打包员登记(新)): a packer's badge, then order or wave numbers, registered
// with the chosen package, operation table and options.
public class SsZonePackagerTests
{
    // P7 is a packer (role bit 4), K1 is not; only the batch right is granted unless a test adds one.
    const string Base = @"'setting.EmployeeRights.hasRight': {'json_value': 'false'},
        'setting.EmployeeRights.hasRight [`stock_salesout_reg_packager_reg_batch`]': {'json_value': 'true'},
        'setting.Employee.getByNo': {'json_value': 'null'},
        'setting.Employee.getByNo [`P7`]': {'json_value': '{`employee_id`:7,`roles_mask`:16,`employee_no`:`P7`,`shortname`:`amy`}'},
        'setting.Employee.getByNo [`K1`]': {'json_value': '{`employee_id`:8,`roles_mask`:1,`employee_no`:`K1`,`shortname`:`kim`}'},
        'goods.Goods.allPackage': [{'id': 3, 'name': '小箱'}, {'id': 4, 'name': '大箱'}],
        'wms.stockout.Sales.registerPackagerInPickOrder': [{'order_id': 2, 'order_no': 'LP9', 'error': '已取消'}]";

    /// <summary>
    /// Wraps Base and the test's replies in one calls object and hands it, with the script steps,
    /// to HostRunner.Run; the returned transcript is what every assertion searches.
    /// </summary>
    static string Run(string calls, params string[] script)
    {
        // A comma always follows Base, so every test here passes at least one reply of its own.
        return HostRunner.Run(HostRunner.Json("{'calls': {" + Base + ", " + calls + "}}"), script);
    }

    [Fact]
    public void PackersRegisterOrdersOneByOneAndWavesInBatch()
    {
        // The script first scans K1 and is refused, then P7 and is accepted. It registers LP1 with
        // package 3, hits the canned error on LP2, switches to batch mode and registers the wave
        // behind LP3.
        var output = Run(@"'setting.SysSetting.getBatch': {'json_value': '{}'},
            'wms.stockout.Sales.registerPackager [`LP2`,-1,7,0,null,0]': {'error': '订单已登记', 'code': 1}",
            "open PackagerRegisterWindow", "set #packager_no K1", "click #btn_packager_check", "dump #txt_error",
            "set #packager_no P7", "click #btn_packager_check", "dump #packager_name", "set #order_no LP1", "set #package_list 3", "click #btn_towards",
            "dump #txt_error", "dump #txt_package_count", "set #order_no LP2", "click #btn_towards", "dump #txt_error",
            "click #batch_regist", "dump #logistic_no", "set #order_no LP3", "click #btn_towards", "dump #error_list", "quit");
        // Every test first checks that the word ERROR appears nowhere in the transcript before it
        // looks at details.
        Assert.DoesNotContain("ERROR", output);
        // K1's roles_mask of 1 lacks the packer bit 16 that P7's mask carries, so the badge check
        // rejects K1 with this red message.
        Assert.Contains("edit#txt_error[type=text][readonly] {readonly} (color:red) \"该员工不是打包员 或者 该打包员在系统中不存在！\"", output);
        Assert.Contains("span#packager_name \"amy\"", output);
        // Arguments are the number, package 3, employee id 7 from the P7 reply, 0, null (no
        // operation table yet) and 0; the success sound follows the call.
        Assert.Contains("CALL wms.stockout.Sales.registerPackager [\"LP1\",3,7,0,null,0]\nSOUND s /wav/success.wav", output);
        Assert.Contains("(color:blue) \"登记成功：LP1\"", output);
        // The package counter counts successful registrations, so it reads 1 after LP1.
        Assert.Contains("edit#txt_package_count[type=text][readonly] {readonly} \"1\"", output);
        // The package choice is cleared after each order.
        Assert.Contains("CALL wms.stockout.Sales.registerPackager [\"LP2\",-1,7,0,null,0]\nSOUND f /wav/fail.wav", output);
        // The error text comes from the reply canned for exactly these arguments, which also
        // proves -1 is sent once the package choice is cleared.
        Assert.Contains("(color:red) \"订单已登记\"", output);
        // Batch mode swaps the hint beside the number field to ask for any logistics or stockout
        // number within the pick wave.
        Assert.Contains("span#logistic_no (color:red) \"分拣波次内任一物流/出库单号\"", output);
        // The wave call puts null fourth and 0 fifth, unlike registerPackager. Base's reply holds
        // one failed order, so ErrorListWindow opens.
        Assert.Contains("CALL wms.stockout.Sales.registerPackagerInPickOrder [\"LP3\",-1,7,null,0,0]\nOPEN ErrorListWindow", output);
        Assert.Contains("WINDOW ErrorListWindow \"部分批量登记失败原因列表\"", output);
        // The failed row shows the order number and error text exactly as Base's
        // registerPackagerInPickOrder reply gave them.
        Assert.Contains("td[field=order_no] \"LP9\"\n    td[field=error] \"已取消\"", output);
    }

    [Fact]
    public void WithTheRecommendedPackageShownThePackageChosenIsRegistered()
    {
        // With the recommended package shown, the order's trade is fetched, yet the package picked
        // by hand (3) is registered rather than the reply's 4.
        var output = Run(@"'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockout.Sales.getTrade': {'package_id': 4, 'package_name': '大箱'}",
            "open PackagerRegisterWindow", "click #display_recommend_package", "set #packager_no P7", "click #btn_packager_check",
            "set #order_no LP1", "set #package_list 3", "click #btn_towards", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.getTrade [\"LP1\",8]", output);
        Assert.Contains("CALL wms.stockout.Sales.registerPackager [\"LP1\",3,7,0,null,0]", output);
    }

    [Fact]
    public void InRegisterAgainModeAReusedNumbersPickedOrderIsRegisteredByTheScannedPacker()
    {
        // The reuse setting makes LP5 ambiguous: its print check returns two stockout orders. The
        // register-again right is granted, so the register_again switch works. The user ticks CK52
        // and confirms with the command-bar button.
        var output = Run(@"'setting.EmployeeRights.hasRight [`stock_salesout_reg_packager_reg_again`]': {'json_value': 'true'},
            'setting.SysSetting.getBatch': {'json_value': '{`stockout_reuse_logistics_no`:`1`}'},
            'wms.stockout.Sales.checkPrintStockoutList': {'json_value': '[]'},
            'wms.stockout.Sales.checkPrintStockoutList [`LP5`]': [{'order_no': 'CK51', 'error': '', 'name': '已打印'}, {'order_no': 'CK52', 'error': '重复', 'name': '已打印'}]",
            "open PackagerRegisterWindow", "click #register_again", "set #packager_no P7", "click #btn_packager_check", "set #order_no LP5", "click #btn_towards",
            "check #error_list > tr[rec_id=CK52]", "click .cmdbar > btn", "dump #packager_no", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The chosen order is checked again on its own number before it is registered under the
        // scanned packer.
        Assert.Contains("CALL wms.stockout.Sales.checkPrintStockoutList [\"CK52\"]\nCALL wms.stockout.Sales.registerPackager [\"CK52\",-1,7,0,null,0]", output);
        // The packer is cleared once the order is registered, ready for the next badge.
        Assert.Contains("edit#packager_no[type=text][changed] {focus}\n", output);
    }

    [Fact]
    public void RegistrationWaitsForItsPackerTableAndPackageAndAsksWhichOrderAReusedNumberMeans()
    {
        // No register-again right here, but reuse stays on. The script confirms with no packer and
        // turns on the operation table. It scans orders before and after entering T1, resolves LP5
        // to CK52, and then switches to scanning packages.
        var output = Run(@"'setting.SysSetting.getBatch': {'json_value': '{`stockout_reuse_logistics_no`:`1`}'},
            'wms.stockout.Sales.checkPrintStockoutList': {'json_value': '[]'},
            'wms.stockout.Sales.checkPrintStockoutList [`LP5`]': [{'order_no': 'CK51', 'error': '', 'name': '已打印'}, {'order_no': 'CK52', 'error': '重复', 'name': '已打印'}],
            'wms.stockout.Sales.getTrade': {'package_id': 4, 'package_name': '大箱'}",
            "open PackagerRegisterWindow", "click #btn_confirm", "dump #txt_error", "set #packager_no P7", "click #btn_packager_check",
            "click #packager_register_operate_table", "set #order_no LP1", "click #btn_towards", "dump #txt_error", "click #btn_operate_table", "dump #txt_error",
            "set #edt_operate_table T1", "click #btn_operate_table", "set #order_no LP1", "click #btn_towards",
            "set #order_no LP5", "click #btn_towards", "check #error_list > tr[rec_id=CK52]", "click .cmdbar > btn", "windows",
            "click #packager_register_scan_pack", "set #order_no LP6", "click #btn_towards", "dump #package_list", "dump #txt_error", "click #btn_confirm", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Confirming before any badge is checked gives this prompt.
        Assert.Contains("(color:red) \"请扫描打包员\"", output);
        // With the operation-table option on, an order scanned before a table is entered is held
        // back with this prompt.
        Assert.Contains("(color:red) \"请扫描操作台号\"", output);
        // Submitting an empty table field is refused with its own message.
        Assert.Contains("(color:red) \"操作台号为空，请重新扫描/输入\"", output);
        // With reuse on, each number goes through checkPrintStockoutList first; LP1's default
        // empty reply lets it register, now with T1 in fifth place.
        Assert.Contains("CALL wms.stockout.Sales.checkPrintStockoutList [\"LP1\"]\nCALL wms.stockout.Sales.registerPackager [\"LP1\",-1,7,0,\"T1\",0]", output);
        // The ambiguous number itself is never registered; only the order picked from the list is.
        Assert.DoesNotContain("registerPackager [\"LP5\"", output);
        Assert.Contains("CALL wms.stockout.Sales.checkPrintStockoutList [\"CK52\"]\nCALL wms.stockout.Sales.registerPackager [\"CK52\",-1,7,0,\"T1\",0]", output);
        // After the choice the error list is hidden and the registration window is current again.
        Assert.Contains("WINDOW PackagerRegisterWindow current\nWINDOW ErrorListWindow hidden", output);
        // Scanning packages: the order's package is chosen, and registering waits for the confirm.
        Assert.Contains("CALL wms.stockout.Sales.getTrade [\"LP6\",8]", output);
        // In scan-package mode the package from the getTrade reply (id 4) is preselected in the
        // list.
        Assert.Contains("option[value=4][data-id=4][data-name=大箱] {checked} \"大箱\"", output);
        Assert.Contains("(color:red) \"请选择包装物并点确定\"", output);
        // Registration happens only on confirm and uses the preselected package 4 together with
        // the table T1.
        Assert.Contains("CALL wms.stockout.Sales.registerPackager [\"LP6\",4,7,0,\"T1\",0]", output);
    }

    [Fact]
    public void NewRegistrationCountsNormalAndFailedPackagesAndItsSettingsTakeEffectOnSave()
    {
        // Scripts the newer window. It registers one order, then saves settings with
        // register-again and batch on, registers a five-order wave, and turns batch off and the
        // operation table on. It then fails one order and finally shows that a packer is needed
        // again.
        var output = Run(@"'setting.EmployeeRights.hasRight [`stock_salesout_reg_packager_reg_again`]': {'json_value': 'true'},
            'wms.stockout.Sales.getStockoutInfoByNo': {'json_value': '{`logisticsName`:`顺丰`,`stockoutNo`:`CK01`,`stockoutId`:31}'},
            'wms.stockout.Sales.registerPackager [`LP2`,-1,7,0,`T1`,0]': {'error': '订单已登记', 'code': 1},
            'wms.stockout.Sales.getPackagerNum': {'json_value': '5'}",
            "open PackagerRegisterNewWindow", "click #btn_confirm", "dump #message_info", "set #packager_no P7", "click #btn_packager_check",
            "set #order_no LP1", "set #package_list 3", "click #btn_towards", "dump #left_div",
            "click #model_open_btn", "click #register_again", "click #batch_regist", "click #setting_save",
            "dump #model", "dump #order_no", "set #order_no LP3", "click #btn_towards", "dump #all_package_num", "dump #normal_package_num", "dump #abnormal_package_num",
            "click #model_open_btn", "click #batch_regist", "click #packager_register_operate_table", "click #setting_save",
            "set #packager_no P7", "click #btn_packager_check", "set #order_no LP2", "click #btn_towards", "dump #message_info",
            "set #edt_operate_table T1", "click #btn_operate_table", "click #btn_towards", "dump #abnormal_package_num", "dump #package_message",
            "set #order_no LP4", "click #btn_towards", "dump #message_info", "wait 6000", "dump #show_message_div", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The new window shows its prompts in message_info rather than a red error field.
        Assert.Contains("span#message_info \"请扫描打包员\"", output);
        // Before registering, this window fetches the order's stockout info and fills its summary
        // panel from the reply.
        Assert.Contains("CALL wms.stockout.Sales.getStockoutInfoByNo [\"LP1\"]\nCALL wms.stockout.Sales.registerPackager [\"LP1\",3,7,0,null,0]", output);
        Assert.Contains("span#message_info \"登记成功\"", output);
        // The panel shows the logistics name and stockout number from getStockoutInfoByNo and
        // counts one normal package.
        Assert.Contains("span#logistic_name \"顺丰\"\n    span#stockout_no \"CK01\"\n    span#all_package_num \"1\"\n    span#normal_package_num \"1\"\n    span#abnormal_package_num \"0\"", output);
        // Saving the settings hides the settings pane.
        Assert.Contains("div#model[style=display:none] (display:none)", output);
        // With batch turned on and saved, the order field's placeholder asks for any number within
        // the pick wave.
        Assert.Contains("edit#order_no[type=text][novalue=分拣波次内任一物流/出库单号]", output);
        // A wave of 5 with one failure: all 5, normal 4, abnormal 1.
        Assert.Contains("CALL wms.stockout.Sales.getPackagerNum [\"LP3\"]\nCALL wms.stockout.Sales.registerPackagerInPickOrder [\"LP3\",-1,7,null,0,0]", output);
        // The wave size comes from getPackagerNum (5) and the failed row from Base's wave reply,
        // so normal is 5 - 1 = 4.
        Assert.Contains("span#all_package_num \"5\"", output);
        Assert.Contains("span#normal_package_num \"4\"", output);
        Assert.Contains("span#abnormal_package_num \"1\"", output);
        // After the second save the badge must be scanned again, and with the operation-table
        // option now on, LP2 waits for a table.
        Assert.Contains("span#message_info \"请扫描操作台号\"", output);
        // Pressing btn_towards again after entering T1 resends LP2, which was still in the field,
        // and the canned error follows.
        Assert.Contains("CALL wms.stockout.Sales.registerPackager [\"LP2\",-1,7,0,\"T1\",0]", output);
        // A failed registration adds to the abnormal count and marks the package message with the
        // fail_package class.
        Assert.Contains("span#package_message.fail_package \"登记失败\"", output);
        // Registering again needs the packer's badge again.
        Assert.DoesNotContain("\"LP4\"", output);
        // LP4 is refused with a request for the packer, and the dump comes straight after it in
        // the transcript.
        Assert.Contains("> dump #message_info\nWINDOW PackagerRegisterNewWindow \"打包员登记(新)\"\n  span#message_info \"请扫描打包员\"\n> wait 6000", output);
        // After six seconds the message banner is hidden again.
        Assert.Contains("div#show_message_div[style=display:none] (background:#FFFBE6;border:2px solid #FFE58F;display:none)", output);
    }
}
