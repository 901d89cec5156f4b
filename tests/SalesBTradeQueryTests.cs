using Xunit;

// Sales trade query (sales/trade_query): batch reissue, the PDD order details with their remark flag
// filter, the SMS sent for an order, the stock-out block reason and the asynchronous batch results.
public class SalesBTradeQueryTests
{
    [Fact]
    public void BatchReissueSendsTheChosenOrdersAndRefusesCustomGoodsWithPaidAmountOrNone()
    {
        var output = HostRunner.Run("{}", "open BatchReissueTradeWindow {\"TradeIds\":[1,2]}",
            "click widget[field=reissue_type] option[value=2]", "dismiss widget[field=reissue_type]", "dump #goodsspec_list",
            "click [field=retain_paid_amount]", "click #btn_reissue", "click [field=retain_paid_amount]",
            "click #btn_reissue", "set edit pw", "click #btn_ok",
            "click widget[field=reissue_type] option[value=1]", "dismiss widget[field=reissue_type]", "click [field=allow_repeat]",
            "set [field=cs_remark] 补寄", "set [field=trade_type] 1", "click #btn_reissue", "set edit pw", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#goodsspec_list (display:block)", output);
        Assert.Contains("> click #btn_reissue\nALERT 自定义单品暂不支持保留原单已付金额", output);
        Assert.Contains("CLOSE TextInputWindow 1\nALERT 尚未选择货品", output);
        Assert.Contains("CLOSE TextInputWindow 1\nCALL sales.TradeManual.batchReissueTrade [\"[1,2]\",1,\"[]\",\"补寄\",\"pw\",1,1,0]\nCLOSE BatchReissueTradeWindow", output);
    }

    [Fact]
    public void PddDetailsWarnOfOldPaymentsImportNumbersAndKeepRemarkFlagRules()
    {
        var output = HostRunner.Run("{}", "open PddTradeDetailWindow", "set [qp=pt_from] 2020-01-01 00:00:00", "click #btn_search",
            "click #btn_search_by_logistics", "set [field=tids_separator] 3", "set #src_tids SF1,SF2", "click #btn_save",
            "click #remark_mask option[value=1]", "click #remark_mask option[value=3]", "click #remark_mask option[value=4]", "dump #remark_mask",
            "click #remark_mask option[value=2]", "dump #remark_mask", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 仅支持付款时间48小时内的订单检索\nCALL sales.TradeQuery.pddDetailQuery [\"{\\\"shop_id\\\":\\\"0\\\",\\\"pt_from\\\":\\\"2020-01-01 00:00:00\\\"", output);
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nCALL sales.TradeQuery.pddDetailQuery [\"{\\\"import_no_type\\\":2,\\\"shop_id\\\":0}\",\"[\\\"SF1\\\",\\\"SF2\\\"]\"]", output);
        // Red, green and blue combine; yellow replaces them all.
        Assert.Contains("widget#remark_mask[qp=remark_mask][type=select][multiple][novalue=全部] = 1,3,4", output);
        Assert.Contains("[novalue=全部] = 2\n", output);
    }

    [Fact]
    public void SmsIsSentToTheChosenMobileWithTheTemplateAndEmptyContentIsRefused()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradeQuery.getTradeForSmsAdapter': [{'json_value': '{`receiver_name`: `张三`, `mobiles`: {`11`: `138****0001`, `12`: `139****0002`}, `logistics_no_list`: `SF1,SF2`}'}],
            'setting.strategy.SmsRule.getTemplateByType': [{'id': 3, 'name': '发货通知'}]}}"),
            "open SmsSendByTradeWindow [5]", "dump #receiver_name", "set #mobiles 12", "click #btn_send", "set #message 你好", "click #btn_send", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeQuery.getTradeForSmsAdapter [\"[5]\"]", output);
        Assert.Contains("#receiver_name[readonly] = 张三", output);
        Assert.Contains("> click #btn_send\nALERT 短信内容不能为空！", output);
        Assert.Contains("CALL sales.TradeQuery.sendSmsByTrade [12,3,\"\",\"SF1,SF2\"]\nALERT 短信发送成功！\nCLOSE SmsSendByTradeWindow", output);
    }

    [Fact]
    public void StockoutBlockReasonIsChosen()
    {
        var output = HostRunner.Run("{}", "open StockoutBlockReasonWindow 0", "set #block_id 2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_save\nCLOSE StockoutBlockReasonWindow", output);
    }

    [Fact]
    public void AsyncResultsShowAnOperationsTextAndItsOrdersByHandleStatus()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.SysAsyncOperate.query': [{'rec_id': 7, 'operate_type': '批量审核', 'change_info': '审核10单'}, {'rec_id': 8, 'operate_type': '批量驳回', 'change_info': ''}],
            'sales.SysAsyncOperate.get': [{'trade_no': 'JY1', 'handle_status': '失败', 'message': '库存不足'}]}}"),
            "open SysAsyncProcessResultWindow", "click #record_list > tr[rec_id=7] > #operate1", "dump #message", "close",
            "click #record_list > tr[rec_id=8] > #operate2", "set #handle_status 2", "close", "click #btn_refresh", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("WINDOW SysAsyncProcessChangeInfoWindow \"操作内容\"\n  plaintext#message[readonly] {readonly} \"审核10单\"", output);
        Assert.Contains("CALL sales.SysAsyncOperate.get [8,\"\"]\n> set #handle_status 2\nCALL sales.SysAsyncOperate.get [8,2]", output);
        Assert.Equal(2, HostRunner.Count(output, "CALL sales.SysAsyncOperate.query []"));
    }
}
