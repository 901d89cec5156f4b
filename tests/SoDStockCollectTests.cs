/*
 * Scripts the stock collect editor and order list through HostRunner.Run against the canned Data
 * replies, and checks the transcript for the exact server calls, alerts and windows each step
 * produces. The editor test follows one order through search, quick targets, a refused save, row
 * removal, the collect setting and split creation.
 */
using Xunit;

// Stock collect (stock/stock_collect): the collect order editor (goods search, quick target
// positions, save refused while a row has no target, split creation from the collect setting)
// and the collect order list (submit).
public class SoDStockCollectTests
{
    /// <summary>
    /// The search returns two goods, but the recommendation reply only has a position for spec 21.
    /// Row 2 is therefore left without a target, and that blocks the save.
    /// </summary>
    const string Data = @"{'calls': {
        'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}],
        'wms.StockCollect.queryCollectGoods': [{'rec_id': 1, 'spec_id': 21, 'spec_no': 'S21', 'goods_name': 'G21', 'defect': 0, 'from_position_id': 11, 'position_count': 2, 'total_stock_num': 5, 'recommend_down_num': 5},
            {'rec_id': 2, 'spec_id': 22, 'spec_no': 'S22', 'goods_name': 'G22', 'defect': 0, 'from_position_id': 12, 'position_count': 2, 'total_stock_num': 3, 'recommend_down_num': 3}],
        'wms.StockCollect.getRecommendPositions': [{'spec_id': 21, 'defect': 0, 'position_id': 15, 'position_no': 'B-15'}],
        'wms.StockCollect.query': [{'rec_id': 3, 'collect_no': 'GJ3', 'status': 20}]}}";

    [Fact]
    public void EditorRefusesARowWithoutTargetAndCreatesSplitOrdersAsSet()
    {
        // Deleting row 2 removes the row without a target. The setting then turns on split
        // creation, and closing the setting window stores that choice before the submit.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockCollectWindow", "set #warehouse_list 2", "click #btn_search", "click #btn_quick_collect",
            "click #btn_save", "close", "check #goods_list>tr[rec_id=2]", "click #btn_delete",
            "click #btn_setting", "check [name=stock_collect_batch_create][value='1']", "set [key=stock_collect_batch_create1] 1", "close", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("\\\"warehouse_id\\\":2,\\\"zone_id\\\":-1,\\\"remark\\\":\\\"\\\"}\"]", output);
        Assert.Contains("CALL wms.StockCollect.getRecommendPositions [2,0,\"[{\\\"spec_id\\\":\\\"21\\\",\\\"defect\\\":\\\"0\\\"},{\\\"spec_id\\\":\\\"22\\\",\\\"defect\\\":\\\"0\\\"}]\"]", output);
        Assert.Contains("> click #btn_save\nOPEN ErrorListWindow modal\n> close", output);
        // With one row left, the confirmation announces a single collect order.
        Assert.Contains("CONFIRM 本次将生成归集单1个，是否继续？ -> yes\nCALL wms.StockCollect.batchCreate [", output);
        Assert.Contains("\\\"to_position_no\\\":\\\"B-15\\\"", output);
        Assert.Contains("\\\"to_position_id\\\":\\\"15\\\",\\\"rec_id\\\":1}]\",1,1,1,\"\"]\nALERT 提交成功", output);
        // The deleted spec S22 must not appear anywhere in the created order.
        Assert.DoesNotContain("S22\\\"", output);
    }

    [Fact]
    public void CollectSettingOffersNoButtonItDoesNotHandle()
    {
        // The setting saves as it closes; a 确定 button would do nothing.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockCollectWindow", "click #btn_setting", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN StockColletSettingWindow modal", output);
        // Only the transcript from the setting window's dump onward is searched, so buttons of the
        // editor behind it do not count.
        Assert.DoesNotContain("button", output.Substring(output.IndexOf("WINDOW StockColletSettingWindow")));
    }

    [Fact]
    public void OrderListNeedsARowAndSubmitsTheChecked()
    {
        // The first submit comes before any search, with no row to check, and must be refused.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockCollectQueryWindow", "click #btn_submit", "click #btn_search",
            "check #order_list>tr[rec_id=3]", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择归集单", output);
        Assert.Contains("CONFIRM 确定提交归集单？ -> yes\nCALL wms.StockCollect.batchSubmit [\"[3]\"]", output);
    }
}
