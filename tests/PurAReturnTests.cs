/*
 * Runs the purchase return windows through HostRunner with the order tests' Base answers and
 * checks the transcript the same way. The editor test picks a warehouse, a provider and spec 11,
 * runs over the available stock and then saves. The manager test submits returns and turns their
 * lines into a purchase order. The picker test opens with a fixed status, provider and warehouse
 * type, and the menu test reads which actions each return state allows.
 */
using System.Linq;
using Xunit;

// Purchase returns (purchase/purchase_return): the return editor with its spec picker, the return
// manager (batch actions, a purchase order made from returns) and the return picker.
public class PurAReturnTests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).
    const string Base = PurAOrderTests.Base;

    [Fact]
    public void EditorSavesAReturnOfPickedSpecsAndAsksBeforeGoingPastTheAvailableStock()
    {
        // The provider answer supplies the contact, address and phone for the return header. Spec
        // 11 has 5 available and a prior return amount of 4, and the create answer gives the new
        // id 77.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base
            + "'setting.PurchaseProvider.get': {'json_value': '{`contact`: `老王`, `address`: `杭州`, `province`: 1, `city`: 2, `district`: 3, `mobile`: ``, `telno`: `0571`}'},"
            + "'purchase.ProviderGoods.querySpec': [{'rec_id': 11, 'spec_no': 'S11', 'goods_name': 'G11'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 11, 'spec_no': 'S11', 'goods_name': 'G11'}],"
            + "'purchase.PurchaseReturn.getPurchaseReturnAmount': {'json_value': '{`11`: 4}'},"
            + "'purchase.PurchaseOrder.querySpecInfoAdapter': {'rec_id': 1, 'spec_no': 'S11', 'goods_name': 'G11', 'price': '10', 'discount': '1', 'tax_rate': '0', 'avaliable_num': '5', 'unit_ratio': '1', 'base_unit_name': '无'},"
            + "'purchase.PurchaseReturn.create': {'json_value': '77'}, 'purchase.PurchaseReturn.queryOne': {'rec_id': 77, 'status': 20}}}"),
            "open PurchaseReturnNewWindow", "click #btn_add_goods", "set #sel_ware 2", "click #btn_add_goods", "set [qp=provider_id] 3",
            "click #btn_add_goods", "check #goods_list > tr[rec_id=11]", "click #mnu_select", "click #btn_save",
            "dump #purchase_return_detail > tr > td[field=purchase_return_num]",
            "set \"#purchase_return_detail > tr > td[field=num]\" 9", "click #btn_save", "click #btn_break",
            "set \"#purchase_return_detail > tr > td[field=num]\" 2", "dump #edt_total", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The warehouse is checked before the provider when adding goods.
        Assert.Contains("> click #btn_add_goods\nALERT 请选择出库仓库", output);
        Assert.Contains("> click #btn_add_goods\nALERT 请选择供应商", output);
        // The arguments are warehouse 2, provider 3 and the spec ids as a JSON list. The answer,
        // keyed by spec id 11, fills the readonly returned column with 4.
        Assert.Contains("CALL purchase.PurchaseReturn.getPurchaseReturnAmount [2,3,\"[11]\"]", output);
        // This is the same spec info call as in the order editor, with an extra trailing 0.
        Assert.Contains("CALL purchase.PurchaseOrder.querySpecInfoAdapter [2,3,11,0]", output);
        Assert.Contains("td[field=purchase_return_num].readonly \"4\"", output);
        // A quantity of 9 against 5 available opens the error list.
        Assert.Contains("OPEN ErrorListWindow modal", output);
        // Leaving the error list with btn_break closes it with result 2, and the save is reported
        // as failed.
        Assert.Contains("CLOSE ErrorListWindow 2\nALERT 保存失败", output);
        // 2 pieces at price 10 give 20.0.
        Assert.Contains("input[type=text]#edt_total[readonly] = 20.0 {readonly}", output);
        // Only the save at quantity 2 creates the return.
        Assert.Equal(1, HostRunner.Count(output, "CALL purchase.PurchaseReturn.create"));
        Assert.Contains("CALL purchase.PurchaseReturn.create [\"{\\\"provider_id\\\":3,\\\"warehouse_id\\\":2,", output);
        // The contact and telno come from the provider answer, whose mobile is empty.
        Assert.Contains("\\\"contact\\\":\\\"\\\\u8001\\\\u738b\\\",\\\"telno\\\":\\\"0571\\\"", output);
        Assert.Contains("\\\"receive_address\\\":\\\"\\\\u676d\\\\u5dde\\\"", output);
        // num2 equals num at unit_ratio 1.
        Assert.Contains("\"[{\\\"num\\\":\\\"2\\\",\\\"num2\\\":\\\"2\\\"", output);
        Assert.Contains("\\\"amount\\\":\\\"20.0\\\"", output);
        // The line goes out with batch_id "0" and rec_id 0, followed by 0 and an empty list.
        Assert.Contains("\\\"spec_id\\\":\\\"11\\\",\\\"batch_id\\\":\\\"0\\\",\\\"rec_id\\\":0}]\",0,\"[]\"]\nALERT 保存成功!", output);
        // The id 77 from create is used to read back the saved lines.
        Assert.Contains("CALL purchase.PurchaseReturn.getDetail [77]", output);
    }

    [Fact]
    public void ManagerSubmitsReturnsAndMakesOnePurchaseOrderOfTheirGoods()
    {
        // Returns 21 and 22 belong to provider 3 and return 23 to provider 4. submit reports 22 as
        // failed, and the two detail lines answered for 21 and 22 are both spec 7, with 2 and 3
        // pieces.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base
            + "'purchase.PurchaseReturn.query': [{'rec_id': 21, 'return_no': 'TH21', 'status': 20, 'provider_id': 3, 'warehouse_id': 2, 'note_count': 2},"
            + " {'rec_id': 22, 'return_no': 'TH22', 'status': 20, 'provider_id': 3, 'warehouse_id': 2}, {'rec_id': 23, 'return_no': 'TH23', 'status': 20, 'provider_id': 4, 'warehouse_id': 2}],"
            + "'purchase.PurchaseReturn.submit': [{'order_id': 22, 'order_no': 'TH22', 'error': '无明细'}],"
            + "'purchase.PurchaseReturn.getDetailByReturnIds': [{'spec_id': 7, 'num': 2}, {'spec_id': 7, 'num': 3}],"
            + "'setting.Warehouse.getDetail': {'purchase_contact': '小李', 'purchase_telno': '139', 'receive_pur_address': '仓库路1号'},"
            + "'purchase.PurchaseOrder.querySpecInfoAdapter': {'spec_no': 'S7', 'goods_name': 'G7', 'unit_ratio': '1', 'base_unit_name': '无', 'safe_stock_upper': '100'}}}"),
            "open PurchaseReturnMgrWindow", "check #purchase_return_list > tr[rec_id=21]", "click #purchase_return_list > tr[rec_id=21]", "dump #note_count",
            "check #purchase_return_list > tr[rec_id=22]", "click #btn_submit", "close", "click #mun_create_purchase", "dump #goods_count", "close",
            "check #purchase_return_list > tr[rec_id=23]", "click #mun_create_purchase", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Clicking return 21 loads its lines, and the note count comes from its row.
        Assert.Contains("CALL purchase.PurchaseReturn.getDetailByReturnID [21]", output);
        Assert.Contains("span#note_count \"2\"", output);
        // Both checked returns are submitted, and the failure answer makes the manager re-read
        // those returns before opening the error list.
        Assert.Contains("CONFIRM 确定提交选中的退货单吗？ -> yes\nCALL purchase.PurchaseReturn.submit [\"[21,22]\"]\nCALL purchase.PurchaseReturn.querySomeOrderInfo [\"[21,22]\"]\nOPEN ErrorListWindow", output);
        // Creating a purchase order reads the lines of the checked returns and opens the order
        // editor with them.
        Assert.Contains("CALL purchase.PurchaseReturn.getDetailByReturnIds [\"[21,22]\"]\nOPEN PurchaseOrderNewWindow modal", output);
        // The spec is read with the returns' warehouse 2 and provider 3.
        Assert.Contains("CALL purchase.PurchaseOrder.querySpecInfoAdapter [2,3,7]", output);
        // The two spec 7 lines of 2 and 3 pieces make a goods count of 5.
        Assert.Contains("span#goods_count \"5\"", output);
        // With return 23 of provider 4 also checked, creation is refused.
        Assert.Contains("ALERT 请选择相同供应商的采购退货单!", output);
    }

    [Fact]
    public void PickerKeepsTheCallersStatusAndProviderAndNeedsAPickedReturn()
    {
        // The picker is opened with statuses 40 and 60, provider 3 and warehouse type 1.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base
            + "'purchase.PurchaseReturn.query': [{'rec_id': 21, 'return_no': 'TH21', 'provider_id': 3, 'provider_name': 'P3', 'follower_name': 'amy'}],"
            + "'purchase.PurchaseReturn.getDetailByReturnID': [{'spec_no': 'S7', 'num': '2'}]}}"),
            "open PurchaseReturnSelectWindow {\"Status\": [40, 60], \"ProviderId\": 3, \"WarehouseType\": 1}", "dump [qp=provider_id]", "click #btn_ok",
            "check #purchase_return_list > tr[rec_id=21]", "click #purchase_return_list > tr[rec_id=21]", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Here the warehouse list comes from mineInternal, called with no arguments.
        Assert.Contains("CALL setting.Warehouse.mineInternal []", output);
        // The statuses are joined as "40,60", the provider is sent as a string and the warehouse
        // defaults to "0".
        Assert.Contains("CALL purchase.PurchaseReturn.query [\"{\\\"provider_id\\\":\\\"3\\\",\\\"warehouse_id\\\":\\\"0\\\",\\\"status\\\":\\\"40,60\\\",\\\"warehouse_type\\\":1}\"]", output);
        // The provider select holds 3 and is disabled, so the caller's provider stays fixed.
        Assert.Contains("[qp=provider_id][delay_fill=setting.PurchaseProvider.listByRight][loaded] = 3 {disabled}", output);
        // OK without a checked return is refused. After return 21 is checked and clicked, its
        // lines are loaded and OK closes the picker.
        Assert.Contains("> click #btn_ok\nALERT 请选择采购退货单", output);
        Assert.Contains("CALL purchase.PurchaseReturn.getDetailByReturnID [21]", output);
        Assert.Contains("> click #btn_ok\nCLOSE PurchaseReturnSelectWindow", output);
    }

    [Fact]
    public void ReturnMenuOffersWhatEachStateAllows()
    {
        // Rows checked from the last up: the newest checked row is the first checked one, the row the menu reads.
        var states = new[] { "20, 'stockout_status': 0", "30, 'stockout_status': 0", "40, 'stockout_status': 0", "10, 'stockout_status': 0", "60, 'stockout_status': 1" };
        // Builds five rows with ids 21 to 25, each taking one status from states.
        var rows = string.Join(", ", Enumerable.Range(0, 5).Select(i => "{'rec_id': " + (21 + i) + ", 'status': " + states[i] + "}"));
        var script = new System.Collections.Generic.List<string> { "open PurchaseReturnMgrWindow" };
        // For each row from 25 down to 21, the script checks it, opens the menu and dumps it.
        for (int i = 4; i >= 0; i--) script.AddRange(new[] { "check #purchase_return_list > tr[rec_id=" + (21 + i) + "]", "popup #purchase_return_menu", "dump #purchase_return_menu" });
        script.Add("quit");
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base + "'purchase.PurchaseReturn.query': [" + rows + "]}}"), script.ToArray());
        Assert.DoesNotContain("ERROR", output);
        var ids = new[] { "mnu_submit", "mnu_check", "mnu_uncheck", "mnu_edit", "mnu_cancel", "mnu_resume", "mnu_stopwait", "mnu_reserve_stock", "mnu_append_remark" };
        // Splitting the transcript at each menu dump and dropping the text before the first leaves
        // one piece per dump. An id counts only when it is followed by a quoted label, so disabled
        // items, printed without a label, are left out.
        var menus = output.Split(new[] { "> dump #purchase_return_menu" }, System.StringSplitOptions.None).Skip(1)
            .Select(m => string.Join(",", ids.Where(id => m.Contains("li#" + id + " \"")))).ToArray();
        // In script order the rows have status 60 with stockout 1, then 10, 40, 30 and 20.
        Assert.Equal(new[] { "mnu_stopwait,mnu_append_remark", "mnu_resume", "mnu_uncheck,mnu_reserve_stock,mnu_append_remark", "mnu_check,mnu_edit", "mnu_submit,mnu_cancel" }, menus);
    }
}
