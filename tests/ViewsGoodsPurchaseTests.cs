/*
 * Saves a new purchase order and checks that the logistics company chosen from the server's
 * purchase list reaches the create call. The stubs are appended after PurAOrderTests.Base. The
 * script picks provider 3, warehouse 2 and logistics 6, then adds spec 11 from the goods picker.
 * It saves again after typing 4 into the detail row's num cell.
 */
using Xunit;

// Goods and purchase views against their screens: lists of server records are filled by the call their view names.
public class ViewsGoodsPurchaseTests
{
    [Fact]
    public void APurchaseOrderIsSavedWithTheLogisticsCompanyChosenFromTheServersList()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurAOrderTests.Base
            + "'setting.Employee.allPerson': [{'id': 1, 'name': 'amy'}], 'setting.PurchaseProvider.get': {'logistics_id': 0, 'pay_type': 1},"
            + "'setting.Logistics.purchaseList': [{'logistics_id': 5, 'logistics_name': '德邦'}, {'logistics_id': 6, 'logistics_name': '安能'}],"
            + "'purchase.ProviderGoods.querySpec': [{'rec_id': 11, 'spec_no': 'S11', 'goods_name': 'G11'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 11, 'spec_no': 'S11', 'goods_name': 'G11'}],"
            + "'purchase.PurchaseOrder.querySpecInfoAdapter': {'spec_no': 'S11', 'goods_name': 'G11', 'price': '10', 'discount': '1', 'dis_price': '10', 'tax_rate': '0', 'tax_price': '10', 'unit_ratio': '1'},"
            + "'goods.GoodsSpec.queryBySpecId': {'json_value': '{`weight`: 0.5}'},"
            + "'purchase.PurchaseOrder.create': {'json_value': '{`purchase_id`: 88}'}}}"),
            "open PurchaseOrderNewWindow", "set [qp=provider_id] 3", "set #sel_warehouse_list 2", "set [field=logistics_id] 6",
            "click #btn_add_spec", "check #goods_list > tr[rec_id=11]", "click #mnu_select", "click #btn_save",
            "set \"#purchase_order_detail > tr > td[field=num]\" 4", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.Logistics.purchaseList []", output);
        // purchaser_id 1 is the id of the only employee the allPerson stub returns. logistics_id 6
        // is the second entry of purchaseList and is sent as a number, not a string.
        Assert.Contains("CALL purchase.PurchaseOrder.create [\"{\\\"warehouse_id\\\":2,\\\"purchaser_id\\\":1,\\\"logistics_id\\\":6,", output);
    }
}
