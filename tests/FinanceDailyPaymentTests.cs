/*
 * Runs the daily bookkeeping list and its entry editor through HostRunner and checks the calls,
 * alerts and widget states in the transcript. Entries supplies two list rows, 5 with status 0 and
 * 6 with status 1, and two sub-projects. Data adds the entry the editor loads, so each test
 * decides which id and status the opened entry has.
 */
using Xunit;

// Daily bookkeeping (日常记账, finance/profit/daily_payment.html) and its entry editor (新建记账): entries saved new and
// modified, the editor's refusals, confirmed entries kept from editing and deleting, and the confirmation.
public class FinanceDailyPaymentTests
{
    const string Entries = "'finance.DailyPayment.query': [{'rec_id': 5, 'order_no': 'JZ05', 'status': 0, 'amount': '100'},"
        + " {'rec_id': 6, 'order_no': 'JZ06', 'status': 1, 'amount': '50'}],"
        + "'finance.ProfitProject.getProjectsAdapter': [{'id': 21, 'name': '房租'}, {'id': 22, 'name': '水电'}]";

    /// <summary>
    /// Joins Entries with a get answer for the given id and status. Parent 2, project 21, the time,
    /// amount 100 and remark r are fixed, so an edit that changes only the amount resends all of
    /// them unchanged.
    /// </summary>
    static string Data(int id, int status)
    {
        return HostRunner.Json("{'calls': {" + Entries + ", 'finance.DailyPayment.get': {'rec_id': " + id + ", 'status': " + status
            + ", 'parent_id': 2, 'profit_project_id': 21, 'pay_time': '2026-12-01 10:00:00', 'amount': '100', 'remark': 'r'}}}");
    }

    [Fact]
    public void AnEntryIsSavedNewAndModifiedAndTheListIsReadAgain()
    {
        // Adds an entry under parent project 2 with sub-project 22 and amount 30. It then opens
        // entry 5 by double click and changes only its amount to 120.
        var output = HostRunner.Run(Data(5, 0),
            "open DailyPaymentMgrWindow", "click #btn_new", "set [field=pay_time] 2026-12-03 09:00:00", "set #project_name 2",
            "set #sub_project_name 22", "set [field=amount] 30", "click #btn_save",
            "check #daily_payment_list>tr[rec_id=5]", "dblclick #daily_payment_list>tr[rec_id=5]", "set [field=amount] 120", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Picking parent project 2 at once loads its sub-projects, with 2 as the argument.
        Assert.Contains("> set #project_name 2\nCALL finance.ProfitProject.getProjectsAdapter [2]", output);
        // A new entry carries rec_id 0 and a second argument of 0, and its amount stays the typed
        // string. The save alert, the editor closing and the list being read again come in that
        // order.
        Assert.Contains("CALL finance.DailyPayment.savePayment [\"{\\\"pay_time\\\":\\\"2026-12-03 09:00:00\\\",\\\"parent_id\\\":2,\\\"profit_project_id\\\":22,"
            + "\\\"amount\\\":\\\"30\\\",\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":0}\",0]\nALERT 保存成功\nCLOSE DailyPaymentEditWindow 1\nCALL finance.DailyPayment.query", output);
        // The modified entry keeps the loaded time, project 21 and remark r, carries rec_id 5 and
        // a second argument of 1, and reports a different success alert before the list is reread.
        Assert.Contains("CALL finance.DailyPayment.savePayment [\"{\\\"pay_time\\\":\\\"2026-12-01 10:00:00\\\",\\\"parent_id\\\":2,\\\"profit_project_id\\\":21,"
            + "\\\"amount\\\":\\\"120\\\",\\\"remark\\\":\\\"r\\\",\\\"rec_id\\\":5}\",1]\nALERT 修改成功\nCLOSE DailyPaymentEditWindow 1\nCALL finance.DailyPayment.query", output);
    }

    [Fact]
    public void AnEntryNeedsATimeAndASubProjectAndAConfirmedOneIsNeitherEditedNorDeleted()
    {
        // Entry 6 loads with status 1. The editor is tried empty, then with only a time, and is
        // closed. Modify and delete are tried with nothing checked, then row 6 is checked and its
        // menu, delete and editor are inspected.
        var output = HostRunner.Run(Data(6, 1),
            "open DailyPaymentMgrWindow", "click #btn_new", "click #btn_save", "set [field=pay_time] 2026-12-03 09:00:00",
            "click #btn_save", "close", "click #mnu_modify", "click #btn_delete",
            "check #daily_payment_list>tr[rec_id=6]", "popup #daily_menu", "dump #daily_menu", "click #btn_delete",
            "dblclick #daily_payment_list>tr[rec_id=6]", "dump #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 收付时间不能为空!", output);
        Assert.Contains("ALERT 请选择项目!", output);
        Assert.Contains("ALERT 请选择要修改的账单", output);
        Assert.Contains("ALERT 请选择需删除的单据", output);
        Assert.Contains("li#mnu_modify {disabled} \"修改\"\n    li#mnu_delete {disabled} \"删除\"", output);
        Assert.Contains("ALERT 单据状态不是待确认", output);
        // The editor for an entry that is no longer pending hides its save button, which is why no
        // savePayment appears anywhere.
        Assert.Contains("button#btn_save (display:none)", output);
        Assert.DoesNotContain("savePayment", output);
        Assert.DoesNotContain("DailyPayment.delete", output);
    }

    [Fact]
    public void ConfirmingNeedsASelectionAndListsTheEntriesThatFailed()
    {
        // confirmPayment answers with one failure, entry 6, which the error list must show.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Entries
            + ", 'finance.DailyPayment.confirmPayment': [{'order_id': 6, 'order_no': 'JZ06', 'error': '已确认'}]}}"),
            "open DailyPaymentMgrWindow", "click #btn_confirm", "check #daily_payment_list>tr[rec_id=5]", "check #daily_payment_list>tr[rec_id=6]",
            "click #btn_confirm", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要确认的单据", output);
        // Both checked ids go as one JSON array string. The error list window opens before the
        // success alert, and the list is reread after it.
        Assert.Contains("CALL finance.DailyPayment.confirmPayment [\"[5,6]\"]\nOPEN ErrorListWindow\nALERT 确认成功\nCALL finance.DailyPayment.query", output);
        Assert.Contains("td[field=order_no][first] \"JZ06\"\n      td[field=error] \"已确认\"", output);
    }
}
