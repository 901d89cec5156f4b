/*
 * Runs the print plan window on the same canned data in each test. The first test checks what is
 * required before printing, that a finished print closes the window, and that reopening for the
 * same carrier restores the printer and template. The second picks a two-queue plan, leaves both
 * queues on one printer, and checks that printing is refused and the window stays open.
 */
using Xunit;

// Sales stock-out (stock/stock_sales): the print plan dialog (打印方案) that picks a plan, a printer for each of its
// queues and the carrier template of its print type, and keeps them for the next print of that carrier.
public class SsDPrintPlanTests
{
    /// <summary>
    /// Two printers and two plans: plan 3 has one queue and plan 4 has two. Carrier 9's templates
    /// come from getByLogistics at first, and from getIspByLogistics once print type 1 is chosen.
    /// </summary>
    const string Plans = "{'printers': ['P1', 'P2'], 'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},"
        + " 'setting.PrintPlan.all': [{'rec_id': 3, 'plan_name': '物流单方案', 'pick_bill_size': 0, 'queues': '[[2]]'}, {'rec_id': 4, 'plan_name': '两队列', 'pick_bill_size': 0, 'queues': '[[2],[1]]'}],"
        + " 'setting.PrintTemplate.getByLogistics': [{'id': 12, 'title': '圆通模板'}], 'setting.PrintTemplate.getIspByLogistics': [{'id': 77, 'title': '菜鸟模板'}]}}";

    [Fact]
    public void PlanPrintersAndCarrierTemplateAreKeptForTheNextPrint()
    {
        // The first print click has no template yet and must alert. The second, after printer P2,
        // print type 1 and template 77 are chosen, closes the window.
        var output = HostRunner.Run(HostRunner.Json(Plans), "open StockSalesPrintPlanWindow {'logisticsId': 9}", "click #btn_print",
            "set #queue_list>tr>td>widget P2", "set #print_type 1", "set #temp_logistics>widget 77", "click #btn_print",
            "open StockSalesPrintPlanWindow {'logisticsId': 9}", "dump #queue_list", "dump #temp_logistics", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.PrintPlan.all []\nCALL setting.PrintTemplate.getByLogistics [9]", output);
        Assert.Contains("> click #btn_print\nALERT 请选择物流单模板", output);
        Assert.Contains("> set #print_type 1\nCALL setting.PrintTemplate.getIspByLogistics [1,9]", output);
        Assert.Contains("> click #btn_print\nCLOSE StockSalesPrintPlanWindow", output);
        // On reopening, the kept print type 1 makes the window ask for the ISP templates straight
        // after the plans.
        Assert.Contains("CALL setting.PrintPlan.all []\nCALL setting.PrintTemplate.getIspByLogistics [1,9]\n> dump", output);
        Assert.Contains("widget[type=printer] = P2", output);
        Assert.Contains("option[value=77][data-id=77][data-title=菜鸟模板] {checked} \"菜鸟模板\"", output);
    }

    [Fact]
    public void TwoQueuesOnOnePrinterAreRefused()
    {
        // Plan 4's two queues stay on the same printer, so print must alert and no CLOSE may
        // appear.
        var output = HostRunner.Run(HostRunner.Json(Plans), "open StockSalesPrintPlanWindow {'logisticsId': 9}", "set #print_plan 4",
            "dump #queue_list", "click #btn_print", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("td \"物流单\"", output);
        Assert.Contains("td \"发货单\"", output);
        Assert.Contains("ALERT 两个队列不能使用同一打印机", output);
        Assert.DoesNotContain("CLOSE", output);
    }
}
