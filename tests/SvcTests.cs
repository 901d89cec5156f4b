/*
 * Each test runs the host through HostRunner.Run with a table of canned server answers and a
 * scripted list of UI commands. It then checks the returned transcript for windows opened and
 * closed, alerts, and server calls with their JSON arguments. The shared Data table is used as is
 * or altered with string Replace, and every test first asserts that no ERROR line appeared.
 */
using Xunit;

// OA new dialogs opened from other screens: the new service case (oa/servicecase_new, from the service case
// handling) and the new held-responsible order (oa/held_responsible/held_responsible_new, from its manager).
public class SvcTests
{
    /// <summary>
    /// Canned answers keyed by server method. Backtick-quoted text inside a json_value shows up as
    /// double quotes in the asserted calls, so HR9 from getSysNO becomes the responsible_no sent to
    /// insert.
    /// </summary>
    const string Data = "{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`batch_search_use_page_param`:`0`}'},"
        + "'setting.Employee.query': [{'rec_id': 2, 'fullname': '小王', 'shortname': '小王'}], 'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],"
        + "'setting.Employee.checkEmployeeIsDisabled': {'json_value': 'false'}, 'oa.Task.create': [], 'oa.HeldResponsible.insert': [],"
        + "'setting.SysNoCfg.getSysNO': {'json_value': '`HR9`'}}}";

    [Fact]
    public void ServiceCaseNeedsAnOwnerAndIsCreatedFromTheHandling()
    {
        // The first save comes before anyone is chosen as responsible, so it must be refused. The
        // employee picker then supplies rec_id 2, which is later sent both as responsible_id and
        // in the string list of responsible ids.
        var output = HostRunner.Run(HostRunner.Json(Data),
            "open ServiceCaseHandleWindow", "click #btn_new", "set #edt_title 客户投诉", "set [field=body] 物流太慢", "click #warehouse", "click #warehouse option[value=1]", "click #btn_save",
            "click #btn_responsible_id", "check #employee_table_detail>tr[rec_id=2]", "click #btn_ok", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN NewServiceCaseWindow modal", output);
        // The echoed next command directly after the alert ties the refusal to that first save,
        // made before the picker was opened.
        Assert.Contains("ALERT 请选择责任人！\n> click #btn_responsible_id", output);
        Assert.Contains("CALL oa.Task.create [\"{\\\"order_type\\\":0,", output);
        Assert.Contains("\\\"responsible_id\\\":2,", output);
        Assert.Contains("\\\"warehouse_id\\\":1,", output);
        Assert.Contains("\\\"title\\\":\\\"\\\\u5ba2\\\\u6237\\\\u6295\\\\u8bc9\\\",\\\"body\\\":\\\"\\\\u7269\\\\u6d41\\\\u592a\\\\u6162\\\"", output);
        Assert.Contains("\"[\\\"2\\\"]\",null,\"{\\\"dd_chat_ids\\\":\\\"\\\",\\\"dd_mem_ids\\\":\\\"\\\",\\\"wx_chat_ids\\\":\\\"\\\",\\\"wx_mem_ids\\\":\\\"\\\"}\"]\nALERT 保存成功！", output);
        Assert.Contains("CLOSE NewServiceCaseWindow 1", output);
    }

    [Fact]
    public void HeldResponsibleOrderIsNumberedAndInsertedFromTheManager()
    {
        var output = HostRunner.Run(HostRunner.Json(Data),
            "open HeldResponsibleMgrWindow", "click #btn_new", "set [field=loss_amount] 12", "set [field=info] 发错货", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN HeldResponsibleNewWindow modal", output);
        Assert.Contains("CALL setting.SysNoCfg.getSysNO [\"held_responsible\"]", output);
        Assert.Contains("CALL oa.HeldResponsible.insert [\"{\\\"responsible_no\\\":\\\"HR9\\\"", output);
        Assert.Contains("\\\"loss_amount\\\":\\\"12\\\"", output);
        Assert.Contains("CLOSE HeldResponsibleNewWindow 1", output);
    }

    // The template remembered from the last new order is applied to the next one too.
    [Fact]
    public void HeldResponsibleOrderKeepsTheRememberedTemplate()
    {
        // Data holds "}}}" only at its end. The replace therefore closes the getSysNO answer, adds
        // a getInfoByModel answer inside calls, and puts a local config
        // held_responsible_model_list of 5 beside calls; that 5 is the first argument asserted
        // below.
        var output = HostRunner.Run(HostRunner.Json(Data.Replace("}}}", "}, 'oa.HeldResponsible.getInfoByModel': {'json_value': '{`object_type`:0,`duty_list`:``,`info`:`模板`,"
            + "`object_id`:0,`object_name`:``,`responsible_type`:0}'}}, 'local': {'config': [{'key': 'held_responsible_model_list', 'value': '5'}]}}")),
            "open HeldResponsibleMgrWindow", "click #btn_new", "close", "click #btn_new", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Two lookups, one per new-order dialog opened, show the remembered template is read again
        // on the second open.
        Assert.Equal(2, HostRunner.Count(output, "CALL oa.HeldResponsible.getInfoByModel [5,0,0]"));
    }

    // An order number typed for a shipment fills the order's warehouse, which is saved by its id.
    [Fact]
    public void HeldResponsibleOrderTakesTheWarehouseOfTheTypedOrderNumber()
    {
        // Adds warehouse 3, so a saved warehouse_id of 3 can only come from the trade lookup's
        // answer for order T1.
        var output = HostRunner.Run(HostRunner.Json(Data.Replace("'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],",
            "'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 3, 'name': '北仓'}], 'oa.HeldResponsible.exsitsCount': {'json_value': '0'},"
            + "'sales.TradeQuery.getTradeInfoByOrderNo': {'json_value': '{`trade_id`:11,`trade_no`:`T1`,`shop_id`:2,`shop_name`:`店`,`warehouse_id`:3,`warehouse_name`:`北仓`}'},")),
            "open HeldResponsibleMgrWindow", "click #btn_new", "click widget[field=order_type] > option[value=1]", "set edit[field=order_no] T1",
            "click edit[field=order_no]", "set [field=loss_amount] 12", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The second argument 1 is the order type chosen before the number was typed.
        Assert.Contains("CALL sales.TradeQuery.getTradeInfoByOrderNo [\"T1\",1]", output);
        Assert.Contains("\\\"order_no\\\":\\\"T1\\\",\\\"warehouse_id\\\":3,", output);
        Assert.Contains("CLOSE HeldResponsibleNewWindow 1", output);
    }
}
