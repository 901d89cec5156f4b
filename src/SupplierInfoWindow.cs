/*
 * Dialog that shows a partner's info, loaded by args.nickNo and bound to #supplier_info. The
 * change-bind button sets changeBind on the shared params and closes with 1, so the caller can
 * tell that this option was chosen.
 */
namespace LorreZo.Control 
{ 
	using System.Collections.Generic; 
	using LorreZo.Model;
	using Htmlayout;
	
	class supplierInfoParams{
		public string nickNo;
		public bool changeBind;
	}

	[
		WindowAttribute(
			View = "fenxiao/supplier_info.html", Title = "协同商家信息",
			Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_DLGFRAME,
			Width = 400, Height = 450
		)
	]
	class SupplierInfoWindow : BaseWindow<supplierInfoParams>
	{
		protected override void OnLoad() {	
			Row supplierInfo = DB.Row("fenxiao.purchase.FenxiaoPurchase.fxViewGxInfoByNickNo", args.nickNo);
			Q("#supplier_info").Bind(supplierInfo);
		}

		[Click("#change_bind")]
		void OnClickChangeBind(){
			args.changeBind = true;
			EndDialog(1);
		}
	}
}
