/*
 * Lets the user choose which purchase order a group of orders is merged into. OnLoad fills the
 * purchase_id select from purchaseInfoList, using name as the text and purchaseID as the value,
 * and selects the first option. Confirming calls the mergeOrder procedure with the chosen target
 * and args.purchaseIDs. The chosen id is then written back into args.purchaseID so the caller can
 * read it after IDOK.
 */
using System.Linq;
using System.Collections.Generic;
using CommonUtil;

#pragma warning disable 0169

namespace LorreZo.Control
{
    class PurchaseOrderMergeParams
    {
        /// <summary>
        /// Each entry must contain a "name" and a "purchaseID" key, because OnLoad reads both with
        /// the indexer.
        /// </summary>
        public List<Dictionary<string, object>> purchaseInfoList;
        public List<int> purchaseIDs;
        public int purchaseID;
    }

    [Htmlayout.Window(View = "purchase/purchase_order/purchase_order_merge.html", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_BORDER,
        Title = "采购单合并", Width = 600, Height = 400)]
    class PurchaseOrderMerge : BaseWindow<PurchaseOrderMergeParams>
    {
        protected override void OnLoad()
        {
            var purchaseInfoList = args.purchaseInfoList;

            var selectPopup = Q("[qp = purchase_id] popup");
            foreach (var item in purchaseInfoList)
            {
                selectPopup.Append(new Htmlayout.Element("option", item["name"].ToString()).SetAttr("value", item["purchaseID"].ToInteger(), true),true);
            }
                
            this.QP("purchase_id").SelectFirstOption();
        }

        [Htmlayout.Click("#btn_ok")]
        void OnClickMerge()
        {
            // An empty selection stops here with an alert, and nothing is merged.
            if (!this.QP("purchase_id").BoolValue)
            {
                Alert("采购员不能为空！");
                return;
            }
            int realPurchaseID = this.QP("purchase_id").IntegerValue;
            Model.DB.Call("purchase.PurchaseOrder.mergeOrder", realPurchaseID, args.purchaseIDs);
            // The merge call runs first, so args.purchaseID is only updated after the call returns
            // without throwing.
            args.purchaseID = realPurchaseID;
            EndDialog(IDOK);
        }
    }
}
