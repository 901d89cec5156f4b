/*
 * Hosts an embedded ActiveX browser control and, on load, navigates it to the internal customer
 * service URL built by ControlUtils.GetInternalUrl.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
		View = "help/oa_customer_service.html",
		Title = "客户服务中心",
		Style = Style.WS_DLGFRAME,
		Width = 960,
		Height = 640
    )]
    public class OACustomerServiceWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            dynamic wb = AxCtrl("#web1");
            wb.Navigate(ControlUtils.GetInternalUrl("/oa/customer_service"));
        }
    }
}
