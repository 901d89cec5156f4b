/*
 * Dialog that looks up a partner by a cooperation code and binds it, together with the integer
 * args value, through the fenxiao account calls. OnLoad hides the info panel. Confirming a code
 * verifies it, enlarges the window and binds the returned record into the panel. Confirming the
 * bind reads nick_no from that panel, checks both existing bindings and calls bindSupplier,
 * closing with 1 on success.
 */
namespace LorreZo.Control 
{ 
	using System; 
	using System.Collections.Generic; 
	using System.Runtime.InteropServices; 
	using LorreZo.Model;
	using CommonUtil;
	using Htmlayout;
	[
		WindowAttribute(
			View = "fenxiao/bind_supplier.html", Title = "绑定协同商家",
			Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_DLGFRAME,
			Width = 400, Height = 100
		)
	]
	class BindSupplierWindow : BaseWindow<Int32>
	{
		/// <summary>
		/// Win32 calls used to grow the dialog once a code is verified; GetWindowRect fills RECT in
		/// screen coordinates, which MoveWindow then takes for a top-level window.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		static extern Int32 MoveWindow(IntPtr hWnd, Int32 x, Int32 y,
		Int32 Width, Int32 Height, bool bRepaint);
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetWindowRect(System.IntPtr HWND, out RECT ll);
        protected override void OnLoad()
		{	
			// The panel stays hidden until onClickConfirm gets a record back for the entered code.
			Q("#supplier_info").SetStyleAttr("display", "none");
		}

		[Click("#confirm")]
		void onClickConfirm(){
			string fxNickNo = DB.Cfg.Get("fx_nick_no");
			// checkRole is called only when the module flag is on and a nick number is configured.
			bool fxOpen = DB.Cfg.Get("sys_open_fenxiao_module", false);
			//旗舰版是否开启协同模块
			if(fxOpen && fxNickNo.Length > 0){
				//检查协同身份
				DB.Call("fenxiao.account.Account.checkRole");
			}
			string code = (string)Q("#code").GetValue();
			// A null result leads to the "code does not exist" alert below; any other result is
			// cast to an ordered dictionary for binding.
			object supplierInfo = DB.Call("fenxiao.account.Account.verifyServiceCode", code);
			if(supplierInfo != null){
				RECT rt;
                GetWindowRect(this.Hwnd(true), out rt);
                // Raise the top edge by 100 pixels and resize to 400x500 so the shown panel fits;
                // a window at top 300 moves to 200, with the left edge unchanged.
                MoveWindow(Hwnd(true),rt.Left,rt.Top-100,400,500, true);
				Q("#supplier_info").Bind((OrderedDictionary<string, object>)supplierInfo).SetStyleAttr("display", "block");
			}
			else{
				Alert("协作码不存在");
			}
		}

		[Click("#confirm_bind")]
		void onClickConfirmBind(){
			// nick_no comes from the record that onClickConfirm bound into #supplier_info.
			string nickNo = (string)Q("edit[field='nick_no']").GetValue();
			//协同便签绑定过系统供应商
			bool isBind = (bool)DB.Call("fenxiao.account.Account.isBind", nickNo, args);
			//协作码已绑定过系统供应商
			bool isBindOther = (bool)DB.Call("fenxiao.account.Account.isBindOther", nickNo, args);
			// If isBind is true, the user must confirm a rebind, and isBindOther still blocks it.
			// If isBindOther alone is true, the bind is refused. Otherwise bindSupplier runs
			// without asking.
			if(isBind){
				if(Confirm("供应商已绑定协同，是否确认换绑，换绑成功后未推送的采购单将按换绑后供应商推送，已推送的采购单不会变更")){
					if(isBindOther){
						Alert("协作码已绑定系统供应商，请解绑后重新绑定");
					}
					else{
						object res = DB.Call("fenxiao.account.Account.bindSupplier", nickNo, args);
						if((bool)res){
							Alert("绑定成功");
							// Result 1 tells the opener that the bind succeeded.
							EndDialog(1);
						}else{
							Alert("绑定失败");
						}
					}
				}
			}else if(isBindOther){
				Alert("协作码已绑定系统供应商，请解绑后重新绑定");
			}else{
				object res = DB.Call("fenxiao.account.Account.bindSupplier", nickNo, args);
				if((bool)res){
					Alert("绑定成功");
					EndDialog(1);
				}else{
					Alert("绑定失败");
				}
			}
		}
	}
}
