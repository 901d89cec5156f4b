/*
 * Holds the shared Q helper and the tests for the abnormal log, the charge state and the
 * undelivered counts. Each test scripts one or two HostRunner sessions and checks the recorded
 * calls and displayed values. Example: Q turns {'a':'1'} into {\"a\":\"1\"}, the escaped form in
 * which params objects appear inside the JSON call arguments.
 */
using Xunit;

// Statistic (sta-a): operation abnormal statistics, service state (charge records) and undelivered orders and goods.
public class StaATests
{
    // Expected output written with ' for \" (a quote inside the JSON string of a params object).
    internal static string Q(string s) { return s.Replace("'", "\\\""); }

    [Fact]
    public void AbnormalLogSearchesTheDatesTyped()
    {
        // The typed start and end dates are the only params sent.
        var output = HostRunner.Run("{}", "open AbnormalLogWindow", "set #start_date 2024-03-01", "set #end_date 2024-03-05", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains(Q("CALL statistic.StaAbnormalLog.query [\"{'start_date':'2024-03-01','end_date':'2024-03-05'}\"]"), output);
    }

    [Fact]
    public void ServiceStateShowsTheBalanceOrTheExpiryAndTheRecordDetails()
    {
        // Charge mode 1 shows the balance in charge_value and keeps the prompt hidden.
        // Double-clicking record 8 loads its details by rec_id.
        var byCount = HostRunner.Run(HostRunner.Json("{'calls': {'system.Service.chargeRecord': [{'rec_id': 8, 'created': '2024-01-02', 'charge_num': 5000}],"
            + " 'setting.SysSetting.queryByClass': [{'key': 'sys_charge_mode', 'value': '1'}, {'key': 'sys_charge_balance', 'value': '1234'}]}}"),
            "open SysChargeInfoWindow", "check #charge_list > tr[rec_id=8]", "dblclick #charge_list > tr[rec_id=8]", "dump #charge_value", "dump #prompt_box", "quit");
        Assert.DoesNotContain("ERROR", byCount);
        Assert.Contains("CALL setting.SysSetting.queryByClass [\"charge\"]", byCount);
        Assert.Contains("span#charge_value \"1234\"", byCount);
        Assert.Contains("CALL system.Service.queryRecordDetail [8]", byCount);
        Assert.Contains("div#prompt_box (display:none)", byCount);
        // Charge mode 2 shows the to-date value instead, hides the return button and shows the
        // prompt inline.
        var byTime = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.queryByClass': [{'key': 'sys_charge_mode', 'value': '2'},"
            + " {'key': 'sys_charge_todate', 'value': '2025-01-01'}]}}"), "open SysChargeInfoWindow", "dump #charge_value", "dump #btn_return", "dump #prompt_box", "quit");
        Assert.DoesNotContain("ERROR", byTime);
        Assert.Contains("span#charge_value \"2025-01-01\"", byTime);
        Assert.Contains("button#btn_return (display:none)", byTime);
        Assert.Contains("div#prompt_box (display:inline)", byTime);
    }

    [Fact]
    public void UndeliveredCountsAreShownAndRefreshed()
    {
        // The counts arrive as a JSON string in json_value, and each field fills the readonly
        // input of the same name.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.StaSchedulesStatistic.staUndelivered': {'json_value': '{`sales_pay_count`:3,`sales_peorder_count`:1,"
            + "`sales_check_count`:7,`sales_fa_check_count`:2,`sales_checked_count`:9,`sales_exception_count`:4,`undelivered_goods_num`:31}'}}}"),
            "open UndeliveredOrderWindow", "click #refresh", "dump [field=sales_check_count]", "dump [field=undelivered_goods_num]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The query runs once when the window opens and once more for the refresh click.
        Assert.Equal(2, HostRunner.Count(output, "CALL statistic.StaSchedulesStatistic.staUndelivered []"));
        Assert.Contains("input[field=sales_check_count][readonly] = 7", output);
        Assert.Contains("input[field=undelivered_goods_num][readonly] = 31", output);
    }
}
