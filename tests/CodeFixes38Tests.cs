/*
 * Drives the purchase order manager through binding an external order: it searches, checks order
 * 5, opens the correlation dialog, picks account 8, types X9 and presses OK, then reads the
 * transcript.
 */
using Xunit;

// The purchase order's 1688 order binding dialog: its OK button and the account picked in it.
public class CodeFixes38Tests
{
    [Fact]
    public void A1688OrderIsBoundWithTheAccountPickedInTheDialog()
    {
        // The order itself carries account 7 while the dialog offers 7 and 8, so picking 8 shows
        // the dialog's choice is what getAccount and the binding call receive.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurAOrderTests.Base
            + " 'purchase.PurchaseOrder.query': [{'rec_id': 5, 'purchase_id': 5, 'purchase_no': 'CG5', 'status': 20, 'platform_no': 'P77', 'account_id': 7}],"
            + " 'setting.PurchasePlatform.accountList': [{'id': 7, 'name': '甲'}, {'id': 8, 'name': '乙'}],"
            + " 'setting.PurchasePlatform.getAccount': {'json_value': '{`member_id`:`m8`}'}}}"),
            "open PurchaseOrderMgrWindow", "click #btn_search", "check #purchase_order_list > tr[rec_id=5]", "click #mnu_1688_order_correlation",
            "dump .space", "set \"[class=select] > widget\" 8", "set \"[class=text] > edit\" X9", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("button#btn_ok \"更新匹配\"\n    btn#btn_delete \"解除绑定\"", output);
        // getAccount gets the account id as a string, and the binding call then gets account 8,
        // purchase id 5 and the typed X9.
        Assert.Contains("CALL setting.PurchasePlatform.getAccount [\"8\"]\nCALL purchase.PurchaseOrder.binding1688OrderCorrelation [8,5,\"X9\"]\nALERT 绑定成功", output);
    }
}
