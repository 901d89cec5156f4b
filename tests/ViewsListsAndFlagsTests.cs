/*
 * Opens the call-center window for an incoming number, registers a manual trade from it, and
 * checks which mobile the new trade form shows.
 */
using Xunit;

// Views that hold what their screens read: the manual trade opened from the call center for the caller.
public class ViewsListsAndFlagsTests
{
    [Fact]
    public void ATradeRegisteredFromACallShowsTheCallersNumberOverTheCustomersOwn()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.callcenter.CallHandle.salesTradeInfoGetByTel': {'trade_id': 81, 'trade_no': 'T81', 'customer_id': 5, 'trade_count': 1},"
            + "'crm.Customer.get': {'rec_id': 5, 'nickname': 'amy', 'mobile': '13800000000'}, 'sales.TradeManual.getShopByCustomer': {'json_value': '0'},"
            + "'setting.SysSetting.getBatch': {'json_value': '{}'}, 'system.Data.getRequestId': {'json_value': '`req1`'}}}"),
            "open CallHandleWindow {\"telno\": \"+8613900000000\"}", "click #btn_new_trade", "dump edit[field=mobile]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN TradeManualWindow modal", output);
        // The customer id 5 returned by salesTradeInfoGetByTel is the argument both follow-up
        // calls receive.
        Assert.Contains("CALL crm.Customer.get [5]\nCALL sales.TradeManual.getShopByCustomer [5]", output);
        // The caller's +8613900000000 appears without its +86 prefix and takes the place of the
        // customer record's 13800000000.
        Assert.Contains("edit[field=mobile] \"13900000000\"", output);
    }
}
