/*
 * Drives the pay account windows and the income and expense item window through HostRunner
 * scripts, then checks the transcript that each run returns. Each test passes canned answers for
 * the backend calls it expects and runs its UI commands in order. It then asserts on the CALL,
 * ALERT, INVALID, WINDOW and CLOSE lines and on the dumped widgets in the output. The Accounts
 * constant is shared by the account and transfer tests, so both see the same two accounts: id 1
 * with balance 100 and id 2 with balance 30.
 */
using Xunit;

// Pay accounts (finance/payment) and the income and expense items they are booked under (setting/finance).
public class FinanceCostTestsPayAccount
{
    [Fact]
    public void PayReceiptItemsNeedANameAndBuiltInOnesCannotBeEdited()
    {
        // The script first clicks edit with nothing checked, then opens item 2 by double click. It
        // tries a blank name, saves 房租, and adds 水电 as a new item. The editor's type 2 can only
        // come from getPayReceiptById, since the list rows carry no type.
        var output = HostRunner.Run(@"{""calls"": {""finance.Payment.allPayReceipt"": [{""rec_id"": 1, ""name"": ""销售收入"", ""is_builtin"": 1}, {""rec_id"": 2, ""name"": ""租金"", ""is_builtin"": 0}],
            ""finance.Payment.getPayReceiptById"": {""name"": ""租金"", ""type"": 2}}}",
            "open FaPayReceiptWindow", "click #btn_chg", "check #fa_pay_receipt_list>tr[rec_id=\"2\"]", "dblclick #fa_pay_receipt_list>tr[rec_id=\"2\"]>td",
            "dump [field=name]", "set [field=name] ", "click #btn_save", "set [field=name] 房租", "click #btn_save",
            "click #btn_new", "set [field=name] 水电", "click #btn_save", "click #sel_disable",
            "check #fa_pay_receipt_list>tr[rec_id=\"1\"]", "click #btn_chg", "quit");
        Assert.Contains("ALERT 请选择要修改的项目", output);
        Assert.Contains("CALL finance.Payment.getPayReceiptById [2]", output);
        Assert.Contains("input[type=text][field=name] = 租金", output);
        Assert.Contains("ALERT 项目名称不能为空", output);
        // Exactly two saves are expected, because the blank-name attempt is refused before it
        // reaches the backend while the renamed item and the new one both do.
        Assert.Equal(2, HostRunner.Count(output, "CALL finance.Payment.createOrUpdatePayReceipt"));
        // An edit sends the item's own id 2 first, with the typed name JSON-escaped inside the
        // payload string. The save alert and the editor closing follow directly, in that order.
        Assert.Contains("CALL finance.Payment.createOrUpdatePayReceipt [2,\"{\\\"name\\\":\\\"\\\\u623f\\\\u79df\\\",\\\"type\\\":2,\\\"is_disabled\\\":false,\\\"remark\\\":\\\"\\\"}\"]\nALERT 保存成功\nCLOSE FaPayReceiptEditWindow 1", output);
        // A new item is sent with id 0 in place of a record id.
        Assert.Contains("CALL finance.Payment.createOrUpdatePayReceipt [0,", output);
        // Clicking the disabled filter reloads the item list, passing 1.
        Assert.Contains("CALL finance.Payment.allPayReceipt [1]", output);
        Assert.Contains("ALERT 内置项目无法修改", output);
        Assert.DoesNotContain("ERROR", output);
    }

    const string Accounts = @"""finance.Payment.allPayAccount"": [{""rec_id"": 1, ""account_name"": ""现金"", ""balance"": ""100""}, {""rec_id"": 2, ""account_name"": ""银行"", ""balance"": ""30""}]";

    [Fact]
    public void AccountsAreCreatedWithANameAndToppedUpOnlyByAPositiveAmount()
    {
        // Saves a new account first with an empty name and then with a name and a balance of 100.
        // Account 1 is then recharged with 0 and afterwards with 50 and a remark.
        var output = HostRunner.Run("{\"calls\": {" + Accounts + @", ""finance.Payment.getPayAccount"": {""account_name"": ""现金"", ""balance"": ""100""}}}",
            "open FaPayAccountWindow", "click #btn_new", "click #btn_save", "set [field=account_name] 现金", "set [field=balance] 100", "click #btn_save",
            "check #fa_pay_account>tr[rec_id=\"1\"]", "click #btn_recharge", "dump #pay_account_info", "set #amount 0", "click #btn_save",
            "set #amount 50", "set #remark 补充", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("INVALID widget[type=text][field=account_name][required]", output);
        // Only one update is expected, because the required name field stops the empty save before
        // any call.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.Payment.updatePayAccount"));
        // A new account is sent with id 0 and its balance as a number, while the recharge below
        // sends its amount as the typed string "50".
        Assert.Contains("CALL finance.Payment.updatePayAccount [0,\"{\\\"account_name\\\":\\\"\\\\u73b0\\\\u91d1\\\",\\\"account_no\\\":\\\"\\\",\\\"balance\\\":100,\\\"is_disabled\\\":false}\"]\nCLOSE FaPayAccountEditWindow 1", output);
        Assert.Contains("WINDOW FaPayAccountEditWindow \"账户充值\"", output);
        // The recharge reuses the account editor under its own title, showing the account name but
        // disabled.
        Assert.Contains("widget[type=text][field=account_name][required] = 现金 {disabled}", output);
        Assert.Contains("ALERT 充值金额必须大于0", output);
        Assert.Contains("CALL finance.Payment.rechargeAccount [1,\"50\",\"补充\"]\nCLOSE FaPayAccountEditWindow 1", output);
    }

    [Fact]
    public void TransfersNeedTwoDifferentAccountsAndTheDetailNeedsDates()
    {
        // getAccountBalance answers 100 for the out account once account 1 is chosen.
        // queryObjectMap offers one object, id 8, to pick in the detail window.
        var output = HostRunner.Run("{\"calls\": {" + Accounts + @", ""finance.Payment.getAccountBalance"": {""json_value"": ""100""},
            ""finance.CurrentAccount.queryObjectMap"": [{""rec_id"": 8, ""object_id"": 8, ""object_no"": ""KH1"", ""object_name"": ""张三""}]}}",
            "open FaPayAccountWindow", "click #btn_transfer", "set #out_account 1", "dump #out_balance", "set #in_account 1", "set [field=amount] 20", "click #btn_save",
            "set #in_account 2", "click #btn_save",
            "open FaPayAccountDetailWindow", "set #start_date ", "click #btn_search", "set #start_date 2026-12-01", "set [qp=pay_account_id] 1",
            "click #btn_sel_object", "check #current_object_list>tr[rec_id=\"8\"]", "click #btn_select", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.Payment.getAccountBalance [1]", output);
        Assert.Contains("span#out_balance \"100\"", output);
        Assert.Contains("ALERT 转出账户与转入账户不能相同", output);
        // Choosing account 1 as both ends is refused, so only the retry with account 2 as the in
        // account transfers, with the ids and the amount as numbers.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.Payment.transferAccount"));
        Assert.Contains("CALL finance.Payment.transferAccount [\"{\\\"out_account\\\":1,\\\"in_account\\\":2,\\\"amount\\\":20,\\\"remark\\\":\\\"\\\"}\"]\nCLOSE FaPayAccountTransferWindow 1", output);
        Assert.Contains("ALERT 开始日期不能为空", output);
        // After the empty start date is refused, the search sends the chosen account and the
        // picked object's id, both as strings.
        Assert.Contains("CALL finance.Payment.queryByPayAccount [\"{\\\"pay_account_id\\\":\\\"1\\\",\\\"object_id\\\":\\\"8\\\"}\"]", output);
    }
}
