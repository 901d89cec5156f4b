/*
 * Settings window that only declares its view, title and size; all loading and saving of keyed
 * settings is inherited from SimpleConfigWindow.
 */
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control {
	 [Window(View = "setting/simple/trade_fa_check.html", Title = "财审配置", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 300, Height = 200)]
	 class TradeFaCheckConfigWindow : SimpleConfigWindow {

	 }
}
