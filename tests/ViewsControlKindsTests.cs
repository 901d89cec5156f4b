using Xunit;

// Elements that a handler on a job's path reads, as the kind of control the code reads them as.
public class ViewsControlKindsTests
{
    // The order lists (check, query, finance check, exception, import and pre-order lists share the filters):
    // one invoice type chosen sets the invoice category (2 lets it be chosen, another fixes it at 0); several
    // or none reset it; delay type 无 (-1) clears and disables its value box.
    [Fact]
    public void OrderListsInvoiceTypeGatesItsCategoryAndDelayTypeItsValueBox()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`batch_search_use_page_param`:`0`}'}}}"),
            "open TradeQueryWindow", "click #invoice_type option[value=2]", "set #invoice_category 1", "dump #invoice_category",
            "click #invoice_type option[value=2]", "click #invoice_type option[value=1]", "dump #invoice_category",
            "click #invoice_type option[value=0]", "dump #invoice_category",
            "set #delay_type 0", "set #delay_type_value 3", "dump #delay_type_value", "set #delay_type -1", "dump #delay_type_value", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("select#invoice_category = 1 {focus}", output);
        Assert.Contains("select#invoice_category = 0 {disabled}", output);
        Assert.Contains("select#invoice_category = -1 {disabled}", output);
        Assert.Contains("#delay_type_value = 3 {focus}", output);
        Assert.Contains("#delay_type_value =  {disabled}", output);
    }
}
