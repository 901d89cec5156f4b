using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 移位开单窗口
    /// </summary>
    [Window(View = "stock/move/stock_move.html", Title = "移位开单", Width = 1200, Height = 640, Style = Style.WS_CAPTION)]
    class StockMoveReserveWindow : BaseWindow<List<object>>
    {
    }
}
