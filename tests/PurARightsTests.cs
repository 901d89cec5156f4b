/*
 * Tests two windows through HostRunner, each with its own server answers. The purchase rights
 * manager loads an employee's brand and provider rights and saves or deletes them. The stock-in
 * pre-order editor takes its goods from a picked purchase order. Both tests read the transcript of
 * calls, alerts and dumps that the script produces.
 */
using Xunit;

// Purchase rights (purchase/purchase_rights: brands and providers an employee may buy) and the
// stock-in pre-order editor (purchase/stock_in_pre: an expected stock-in made from a business order).
public class PurARightsTests
{
    [Fact]
    public void RightsOfTheChosenEmployeeAreShownAndSavedAsAllWhenAllIsTicked()
    {
        // Employee 31 has brand right -1 and provider right 3, and insertOrUpdate answers 2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {"
            + "'purchase.PurchaseRights.queryEmployee': [{'rec_id': 31, 'employee_no': 'E1', 'shortname': '张三'}, {'rec_id': 32, 'employee_no': 'E2', 'shortname': '李四'}],"
            + "'purchase.PurchaseRights.getBrandRights': [{'right_id': -1}], 'purchase.PurchaseRights.getProviderRights': [{'right_id': 3}],"
            + "'purchase.PurchaseRights.insertOrUpdate': {'json_value': '2'}}}"),
            "open PurchaseRightsMgrWindow", "click #btn_save", "check #employee_list > tr[rec_id=31]", "click #employee_list > tr[rec_id=31]", "dump #prompt_info",
            "dump [name=brand] .is_all", "check [name=provider] .is_all", "click #btn_save",
            "click #mnu_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL purchase.PurchaseRights.queryEmployee [\"{}\"]", output);
        // Saving with no employee chosen is refused.
        Assert.Contains("> click #btn_save\nALERT 请选择要修改权限的员工", output);
        // Clicking an employee reads its log before its brand rights, both by employee id.
        Assert.Contains("CALL purchase.PurchaseRights.getLog [31]\nCALL purchase.PurchaseRights.getBrandRights [31]", output);
        // The prompt names the employee by the short name from the employee list.
        Assert.Contains("div#prompt_info \"当前显示的是员工【张三】的权限列表！\"", output);
        // A brand right of -1 shows as the all box ticked.
        Assert.Contains("input[type=checkbox].is_all = true", output);
        // With the provider all box ticked, both brands and providers are sent as [-1], replacing
        // the single provider 3, and the list is then re-read.
        Assert.Contains("CALL purchase.PurchaseRights.insertOrUpdate [\"[31]\",\"[-1]\",\"[-1]\"]\nCALL purchase.PurchaseRights.queryList", output);
        // Delete asks once and removes all rights of the checked employees.
        Assert.Contains("CONFIRM 确定删除选中员工的所有采购权限么？ -> yes\nCALL purchase.PurchaseRights.deleteAll [\"[31]\"]", output);
    }

    [Fact]
    public void PreOrderTakesItsGoodsFromThePickedPurchaseOrderAndNeedsADeliveryTime()
    {
        // Opening with preOrderId 0 makes a new pre-order. The purchase order query answers one
        // order, 5, with warehouse 2 and provider 3.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},"
            + "'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'}, 'setting.Warehouse.mine': [{'id': 0, 'name': '请选择'}, {'id': 2, 'name': 'W2'}],"
            + "'purchase.PurchaseOrder.getPurchaseOrderEstimateCount': {'json_value': '12'},"
            + "'purchase.PurchaseOrder.query': [{'rec_id': 5, 'purchase_no': 'CG5', 'warehouse_id': 2, 'provider_id': 3, 'provider_name': 'P3'}],"
            + "'purchase.StockInPreOrder.getDetailByPurchaseAdapter': [{'spec_id': 11, 'spec_no': 'S11', 'goods_name': 'G11', 'num': '6', 'unit_ratio': '1'}]}}"),
            "open StockInPreOrderEditWindow {\"preOrderId\": 0}", "click #btn_select_busi_order", "set #busi_order_type 1", "click #btn_select_busi_order",
            "check #purchase_order_list > tr[rec_id=5]", "click #btn_ok", "dump #goods_count", "click #btn_save",
            "set [field=deliver_time] 2026-12-20", "set [field=remark] 周五到", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("WINDOW StockInPreOrderEditWindow \"新建入库预约单\"", output);
        // The business order type must be set before an order can be picked.
        Assert.Contains("> click #btn_select_busi_order\nALERT 请选择业务单据类型", output);
        // With type 1, the picker looks for orders with status 40, stock-in status 0, 1 or 5 and
        // order type 0, 1 or 3.
        Assert.Contains("\\\"status\\\":\\\"40\\\",\\\"stockin_status\\\":\\\"0,1,5\\\",\\\"order_type\\\":\\\"0,1,3\\\",\\\"warehouse_type\\\":1}\"]", output);
        // The arguments are the order's warehouse 2, then order id 5.
        Assert.Contains("CALL purchase.StockInPreOrder.getDetailByPurchaseAdapter [2,5]", output);
        // The single line of 6 pieces gives a goods count of 6.
        Assert.Contains("span#goods_count \"6\"", output);
        // A missing delivery time is refused at save.
        Assert.Contains("ALERT 请选择送货时间", output);
        Assert.Contains("CALL purchase.StockInPreOrder.create [\"{\\\"busi_order_type\\\":1,\\\"warehouse_id\\\":2,\\\"deliver_time\\\":\\\"2026-12-20\\\",", output);
        // busi_order_id and provider_id come from the picked order, and version_id is 0 for a new
        // pre-order.
        Assert.Contains("\\\"busi_order_id\\\":5,\\\"version_id\\\":0,\\\"provider_id\\\":3}\",\"[{\\\"num\\\":\\\"6\\\",", output);
        Assert.Contains("ALERT 保存成功！\nCLOSE StockInPreOrderEditWindow\n", output);
    }
}
