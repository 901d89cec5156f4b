using Xunit;

// Views whose lists, cells and menus reach their handlers: an edited cell is the one its handler reads, a list's
// menu opens from the list it acts on, a list acts on every checked row where its code does, and a count is shown.
public class ViewsListsMenusTests
{
    [Fact]
    public void AVerificationAmountTypedInADocumentsCellIsTotalledAndSaved()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'finance.CurrentAccount.getUnverifyCount': {'json_value': '2'},
            'finance.CurrentAccount.queryOrderForPaymentAdapter': [{'rec_id': 72, 'src_order_no': 'CG72', 'left_amount': 30, 'src_order_type': 10},
                {'rec_id': 73, 'src_order_no': 'CG73', 'left_amount': 20, 'src_order_type': 10}]}}"),
            "open VerifyOrderWindow {\"OrderId\": 3, \"ObjectId\": 22, \"CurrentType\": 2, \"OrderType\": 10, \"UnverifyAmount\": 40}",
            "set #verify_list>tr[rec_id=72]>td[field=amount] 25", "dump [field=balance]", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("span[field=balance] \"15.0\"", output);
        Assert.Contains("CALL finance.CurrentAccount.save [3,\"[{\\\"rec_id\\\":72,\\\"amount\\\":25.0,\\\"src_order_type\\\":10}]\"]\nCLOSE VerifyOrderWindow", output);
    }
}
