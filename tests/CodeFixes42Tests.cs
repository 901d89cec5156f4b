/*
 * Checks that switching the JIT label print settings to print type 1 selects the template saved
 * locally under the key ending in _1.
 */
using Xunit;

// The JIT label print settings: the template saved for a print type.
public class CodeFixes42Tests
{
    [Fact]
    public void JitLabelPrintSettingsShowTheTemplateSavedForThePrintTypeSwitchedTo()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'config': [{'key': 'cfg_jitper_stockin_barcode_template_1', 'value': '302'}]},
            'calls': {'setting.PrintTemplate.getAvailableByType': [{'rec_id': 301, 'title': '条码A'}, {'rec_id': 302, 'title': '条码B'}]}}"),
            "open CommonPrintSettingJITPerWindow", "set #goods_print_list 1", "dump #template_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Template 302 is checked because of the saved config, although 301 is offered first.
        Assert.Contains("option[value=302] {checked} \"条码B\"", output);
    }
}
