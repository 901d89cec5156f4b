/*
 * Edits a platform-to-system quantity ratio stored in a StringBuilder that the caller passes in
 * and reads back after IDOK. OnLoad splits "a/b" into the two fields, or puts a plain value into
 * the numerator. Confirm rewrites the builder in normalised form.
 */
using System.Text;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "purchase/purchase_provider/platform_goods_ratio.html",
            Style = Style.WS_SYSMENU | Style.WS_CAPTION | Style.WS_MAXIMIZEBOX,
            Title = "平台/系统数量比例", Width = 600, Height = 400)]
    class PurchasePlatformGoodsRatioWindow: BaseWindow<StringBuilder>
    {
        override protected void OnLoad()
        {
            string ratio = args.ToString();
            if (string.IsNullOrEmpty(ratio))
            {
                return;
            }
            if (ratio.Contains("/"))
            {
                // Only the first two parts are used; for example, "2/3/5" shows 2 and 3.
                string[] parts = ratio.Split('/');
                Q("#numerator").SetValue(parts[0]);
                Q("#denominator").SetValue(parts[1]);
            }
            else
            {
                Q("#numerator").SetValue(ratio);
            }
        }
        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            // Leading zeros are removed and an empty value becomes 1; for example, "004" and ""
            // give "4" and "1".
            string numerator = Q("#numerator").StringValue.TrimStart('0');
            string denominator = Q("#denominator").StringValue.TrimStart('0');
            if (numerator == string.Empty)
            {
                numerator = "1";
            }
            if (denominator == string.Empty)
            {
                denominator = "1";
            }
            args.Clear();
            // Equal parts, such as 3 and 3, leave the builder empty for a 1:1 ratio; 4 and 1
            // produce "4/1".
            if (numerator == denominator)
            {
                EndDialog(IDOK);
                return;
            }
            args.Append(numerator);
            args.Append('/');
            args.Append(denominator);
            EndDialog(IDOK);
        }
     }
}
