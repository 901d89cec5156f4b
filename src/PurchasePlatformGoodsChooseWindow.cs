/*
 * Shows a modal list of the specs of one platform product and reports which spec the user
 * double-clicks. OnLoad copies the provider name, company name, product id and subject from the
 * argument dictionary into the page. It then clones a template row for each spec_list entry and
 * stores that entry's spec_id on the row. OnSelectSpec writes the chosen row's spec_id back into
 * the same dictionary under select_spec_id and closes with IDOK, so the caller reads the choice
 * from its own dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
namespace LorreZo.Control
{
    [Window(
        View = "purchase/purchase_provider/platform_goods_choose.html",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Title = "选择规格",
        Width = 600,
        Height = 400)]
    class PurchasePlatformGoodsChooseWindow : BaseWindow<IDictionary<string, object>>
    {
        protected override void OnLoad()
        {
            this.Q("#provider_name").SetValue(args["provider_name"]);
            this.Q("#api_provider_name").SetValue(args["company_name"]);
            this.Q("#product_id").SetValue(args["product_id"]);
            this.Q("#subject").SetValue(args["subject"]);
            IList<object> specList = (IList<object>)args["spec_list"];
            Element listView = this.Q("#spec_list");
            Element template = this.Q("#spec_list_temp > tr");
            // Each spec_list entry must be a dictionary with spec_name and spec_id, or the cast
            // fails.
            foreach (IDictionary<string, Object> item in specList)
            {
                Element tr = template.Clone();
                tr.Field("spec_name").SetText(item["spec_name"]);
                tr.SetData("spec_id", item["spec_id"]);
                listView.Append(tr);
            }
        }

        [DblClickTR("#spec_list")]
        private void OnSelectSpec()
        {
            Element tr = this.Q("#spec_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            // A row without spec_id yields an empty string.
            var specId = tr.GetData("spec_id", String.Empty);
            args["select_spec_id"] = specId;
            this.EndDialog(IDOK);
        }
    }
}
