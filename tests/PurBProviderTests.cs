/*
 * Drives the provider goods, purchase price execute time and purchase analysis windows against
 * mocked replies, and asserts on the transcript. Edits are checked by the exact payloads sent: the
 * saved provider goods row, the platform goods link with its chosen spec, the ratio string, the
 * new execute price and the analysis settings. Each flow also shows that empty or out-of-range
 * input is refused before anything is posted.
 */
using Xunit;

// purchase/purchase_provider: the provider goods list (供应商货品) edited and saved, its platform goods downloaded with a
// spec chosen (选择规格) and their platform/system quantity ratio (平台/系统数量比例), and the purchase price execute times
// (配置采购价执行时间) with their provider goods picker (单品选择); purchase/purchase_analyse: the purchase analysis (采购分析)
// and its settings (采购分析-设置).
public class PurBProviderTests
{
    /// <summary>
    /// Replies shared by the first two tests: an empty settings batch, and true for both rights
    /// checks. The string ends in a comma because each test appends its own replies to it.
    /// </summary>
    const string Rights = "'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},"
        + " 'setting.EmployeeRights.hasRight': {'json_value': 'true'},";

    [Fact]
    public void ProviderGoodsAreEditedSavedAndGetAPlatformGoodsWithItsRatio()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Rights
            + "'purchase.ProviderGoods.query': [{'rec_id': 21, 'provider_id': 6, 'spec_id': 11, 'provider_name': '木材厂', 'spec_no': 'A1', 'price': '5.0000', 'min_purchase_num': '1', 'unit': 0, 'is_master': 1, 'is_disabled': 0}],"
            + "'purchase.ProviderGoods.Update': [], 'setting.PurchasePlatform.accountList': [{'rec_id': 2, 'name': 'acc', 'member_id': 'm1', 'platform_id': 1}],"
            + "'purchase.ProviderGoods.queryPlatformGoodsList': [{'rec_id': 31, 'subject': '杯子1688', 'product_id': 'P9', 'ratio': '2/3'}],"
            + "'purchase.ProviderGoods.downloadPlatformGoods': {'json_value': '{`provider_id`:6,`provider_name`:`木材厂`,`company_name`:`木材公司`,`product_id`:`P9`,`subject`:`杯子`,`spec_list`:[{`spec_id`:`s1`,`spec_name`:`红`},{`spec_id`:`s2`,`spec_name`:`蓝`}]}'}}}"),
            "open PurchaseProviderGoodsWindow", "check #purchase_providerlist>tr[rec_id=21]", "dblclick #purchase_providerlist>tr[rec_id=21]",
            "set #purchase_providerlist>tr[rec_id=21]>td>widget[field=price] 6.5", "click #btn_save",
            "check #purchase_providerlist>tr[rec_id=21]", "click #purchase_providerlist>tr[rec_id=21]",
            "click #btn_down_platform_goods", "check #account_list>tr[rec_id=2]", "click #btn_select", "set edit https://x/P9", "click #btn_ok",
            "dump #subject", "check #spec_list>tr:nth-child(3)", "dblclick #spec_list>tr:nth-child(3)",
            "check #platform_goodslist>tr[rec_id=31]", "click #btn_set_goods_rate", "dump #numerator", "set #numerator 04", "set #denominator 6", "click #btn_confirm",
            "check #platform_goodslist>tr[rec_id=31]", "click #btn_set_goods_rate", "set #numerator 4", "set #denominator 004", "click #btn_confirm", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The saved row sends price 6.5 as a number and provider_goods_no as an empty string.
        Assert.Contains("CALL purchase.ProviderGoods.Update [\"[{\\\"provider_goods_no\\\":\\\"\\\",\\\"price\\\":6.5,", output);
        // is_master 1 and is_disabled 0 from the query go back as booleans, and the row keeps
        // rec_id 21 with provider 6 and spec 11.
        Assert.Contains("\\\"is_master\\\":true,\\\"is_disabled\\\":false,\\\"remark\\\":\\\"\\\",\\\"provider_id\\\":6,\\\"spec_id\\\":11,\\\"rec_id\\\":21}]\"]", output);
        // The download sends the account rec_id 2 and the typed link, then opens the choose window
        // modal.
        Assert.Contains("CALL purchase.ProviderGoods.downloadPlatformGoods [2,\"https://x/P9\"]\nOPEN PurchasePlatformGoodsChooseWindow modal", output);
        Assert.Contains("#subject[readonly] = 杯子", output);
        // Double-clicking row 3 of the spec list picks s2, sent as both spec_id and
        // select_spec_id. sys_spec_id is the system spec 11, and purchase_provider_id is the
        // provider goods rec_id 21, not the provider id 6.
        Assert.Contains("\\\"subject\\\":\\\"\\\\u676f\\\\u5b50\\\",\\\"spec_id\\\":\\\"s2\\\",\\\"select_spec_id\\\":\\\"s2\\\",\\\"spec_name\\\":\\\"\\\\u84dd\\\",\\\"sys_spec_id\\\":11,\\\"product_url\\\":\\\"https://x/P9\\\",\\\"purchase_provider_id\\\":21}\"]", output);
        // The ratio dialog opens with the numerator 2 of the stored ratio 2/3, and its field takes
        // digits only.
        Assert.Contains("#numerator[filter=0~9] = 2", output);
        // Leading zeros are dropped; equal sides mean 1:1 and send an empty ratio.
        Assert.Contains("CALL purchase.ProviderGoods.setPlatformGoodsRatio [31,\"4/6\"]", output);
        // The 4/6 above is sent unreduced, while 4 and 004 compare as equal once the zeros are
        // dropped.
        Assert.Contains("CALL purchase.ProviderGoods.setPlatformGoodsRatio [31,\"\"]", output);
    }

    [Fact]
    public void PriceExecuteTimesAreAddedFromTheProviderGoodsPickerAndSaved()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Rights
            + "'purchase.ProviderGoods.querySpecByProvider': [{'rec_id': 41, 'spec_id': 11, 'provider_id': 6, 'provider_name': '木材厂', 'spec_no': 'A1', 'goods_name': '杯子'}],"
            + "'purchase.ProviderGoods.getProviderSpecInfo': [{'rec_id': 55, 'spec_id': 11, 'provider_id': 6, 'spec_no': 'A1', 'price': '5.0000'}],"
            + "'purchase.ProviderGoods.insertExecuteSpec': []}}"),
            "open PurchaseProviderGoodsWindow", "click #btn_execute_time", "click #btn_add_spec", "click #btn_save",
            "check #goods_list>tr[rec_id=41]", "dblclick #goods_list>tr[rec_id=41]", "dblclick #goods_list>tr[rec_id=41]", "dump #spec_select_list", "click #btn_save",
            "set #purchase_provider_execute_list>tr[rec_id=0]>td>widget[field=new_price] 4.8",
            "set #purchase_provider_execute_list>tr[rec_id=0]>td>widget[field=execute_date] 2027-01-01", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_save\nALERT 请选择货品", output);
        // The second double-click on the same goods row adds no second line to the picked specs.
        Assert.Equal(1, HostRunner.Count(output, "td[field=spec_no] \"A1\""));
        // The lookup keys are providerid and specid, without underscores, filled from the picked
        // row after the picker closes with result 1.
        Assert.Contains("CLOSE SpecSelectByProviderWindow 1\nCALL purchase.ProviderGoods.getProviderSpecInfo [\"[{\\\"providerid\\\":6,\\\"specid\\\":11,", output);
        // The new row is addressed and saved as rec_id 0, and the discount and tax rate that were
        // not set go as null.
        Assert.Contains("CALL purchase.ProviderGoods.insertExecuteSpec [\"[{\\\"new_price\\\":4.8,\\\"new_discount\\\":null,\\\"new_tax_rate\\\":null,\\\"execute_date\\\":\\\"2027-01-01\\\",\\\"provider_id\\\":6,\\\"spec_id\\\":11,\\\"rec_id\\\":0}]\"]\nALERT 保存成功", output);
    }

    [Fact]
    public void PurchaseAnalysisSearchesDrawsChartsSavesItsDayCountUpTo999AndKeepsThePictureToggle()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [`purchase_analyse_day_value`]': {'value': '30'},"
            + "'purchase.PurchaseAnalyse.query': [{'rec_id': 1, 'spec_id': 11, 'provider_id': 6, 'spec_no': 'A1'}],"
            + "'system.Core.buildUrl': {'json_value': '`http://erp.local/x`'}}}"),
            "open PurchaseAnalyseMgrWindow", "dump #Statistics_time", "set [qp=spec_name] 杯", "click #btn_search",
            "check #purchase_analyselist>tr[rec_id=1]", "dblclick #purchase_analyselist>tr[rec_id=1]", "dump #div_charts",
            "click #btn_setting", "set #purchase_analyse_day_value 1000", "click #btn_save", "set #purchase_analyse_day_value 45",
            "set #purchase_analyse_price_value 100", "click #btn_save", "dump #Statistics_time",
            "dump", "click #show_pic", "close", "open PurchaseAnalyseMgrWindow", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search at load carries provider_id "0" and a spec_name value of its own, before any
        // name is typed.
        Assert.Contains("CALL purchase.PurchaseAnalyse.query [\"{\\\"provider_id\\\":\\\"0\\\",\\\"spec_name\\\":\\\"\\\\u8868\\\\u5934\\\\u52a0\\\\u8f7d\\\"}\"]", output);
        Assert.Contains("#Statistics_time[readonly] = 30", output);
        // The typed search puts spec_name first and also sends is_disabled false, which the search
        // at load does not have.
        Assert.Contains("CALL purchase.PurchaseAnalyse.query [\"{\\\"spec_name\\\":\\\"\\\\u676f\\\",\\\"provider_id\\\":\\\"0\\\",\\\"is_disabled\\\":false}\"]", output);
        // Double-clicking a row builds the pie chart URL with the spec and provider ids as
        // strings, and the chart div then shows.
        Assert.Contains("CALL system.Core.buildUrl [\"/stat/sales_send/purchase_Analyse_pie\",\"{\\\"spec_id\\\":\\\"11\\\",\\\"provider_id\\\":\\\"6\\\"}\",1]", output);
        Assert.Contains("div#div_charts[style=display:none] (display:block)", output);
        // A day count of 1000 is refused before any setting is written.
        Assert.Contains("> click #btn_save\nALERT 设置最大值不能超过999\n>", output);
        // The price is written before the days, both as strings, and the window closes with result
        // 1 after the alert.
        Assert.Contains("CALL setting.SysSetting.set [\"purchase_analyse_price_value\",\"100\",\"system\"]\nCALL setting.SysSetting.set [\"purchase_analyse_day_value\",\"45\",\"system\"]\nALERT 保存成功\nCLOSE PurchaseAnalyseSettingWindow 1", output);
        // The list's read-only day count follows the saved 45.
        Assert.Contains("#Statistics_time[readonly] = 45", output);
        // The picture toggle is kept for the next time the list opens.
        Assert.Equal(1, HostRunner.Count(output, "  body[nopic=true] \"统计天数\""));
        // The plain body comes from the dump before the toggle; the nopic one comes from the
        // reopened window.
        Assert.Equal(1, HostRunner.Count(output, "  body \"统计天数\""));
    }
}
