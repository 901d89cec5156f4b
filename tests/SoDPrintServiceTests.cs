using Xunit;

// Print services (stock/print_service): the PDA barcode print service (start needs a name and a
// warehouse, registers its printers, prints the barcodes of a pushed task) and the rule that only
// one kind of print service runs at a time (box codes, tags).
// The host's printer finalizer may print a FATAL line after QUIT, so errors are looked for at line starts.
public class SoDPrintServiceTests
{
    const string Data = @"{'calls': {
        'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}],
        'setting.PrintTemplate.getAvailableByType': [{'rec_id': 3, 'title': 'T3'}],
        'setting.PrintTemplate.get': {'json': '{`width`:60,`height`:20,`nodes`:[{`field`:`barcode`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`条码:`,`height`:5}]}', 'is_disabled': 0},
        'setting.SysSetting.getBatch': {'json_value': '{}'},
        'wms.StockBarcode.querySome': {'json_value': '[{`spec_id`: 21, `barcode`: `690021`}]'}}, 'printers': ['P1']}";

    [Fact]
    public void BarcodeServiceNeedsNameAndWarehouseThenPrintsPushedTasks()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockBarcodePrintServiceWindow", "click #btn_start_stop", "set #print_service_name S1",
            "click #btn_start_stop", "set #warehouse_list 2", "set '#printer_list [field=template_id]' 3", "click #btn_start_stop",
            HostRunner.Json("push {'type': 20, 'service_type': 1, 'copies': 1, 'printer_name': 'P1', 'data': '[{`spec_id`: 21, `print_count`: 2}]'}"),
            "dump #printer_list [field=message]", "click #btn_start_stop", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.DoesNotContain("LOG [ERROR]", output);
        Assert.Contains("ALERT 请输入打印服务名", output);
        Assert.Contains("ALERT 请选择仓库", output);
        Assert.Contains("CALL system.Service.registerPrinters [2,1,\"S1\",\"[\\\"P1\\\"]\"]", output);
        Assert.Contains("CALL wms.StockBarcode.querySome [\"[21]\",2]", output);
        Assert.Equal(2, HostRunner.Count(output, "PRINT P1 货品条码:690021 page 1: 条码: 690021"));
        Assert.Contains("td[field=message] \"打印条码\"", output);
        Assert.Contains("CALL system.Service.unregisterPrinters []", output);
    }

    [Fact]
    public void AnotherKindOfServiceCannotStartWhileOneRuns()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockPackPrintServiceWindow", "set #print_service_name S1", "set #warehouse_list 2", "set '#printer_list [field=template_id]' 3",
            "click #btn_start_stop", "open StockTagsPrintServiceWindow", "set #print_service_name S2", "set #warehouse_list 2", "click #btn_start_stop", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL system.Service.registerPrinters [2,3,\"S1\",\"[\\\"P1\\\"]\"]", output);
        Assert.Contains("ALERT 箱码打印已开启，请先关闭", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL system.Service.registerPrinters"));
    }
}
