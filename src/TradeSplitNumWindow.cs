/*
 * Collects the options for splitting a trade by goods quantity. The per-order quantity, goods type
 * and mode are read from the form and written into the caller's parameters. They are also saved to
 * the local config under the split_by_num_ keys, then the dialog closes with result 1. A warning
 * block is shown on load when changePrint is set.
 */
using LorreZo.Model;
using CommonUtil;

using Htmlayout;

namespace LorreZo.Control
{
    class TradeSplitNumParam
    {
        public int goodsType;
        public int mode;
        public int num;
        public bool changePrint;
    }

    [Window(View = "sales/trade_check/trade_split_num.html", Title = "按货品数量拆分", Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_MINIMIZEBOX | Htmlayout.Style.WS_SYSMENU, Width = 540, Height = 120)]
    class TradeSplitNumWindow : BaseWindow<TradeSplitNumParam>
    {
        public TradeSplitNumWindow() { }
        protected override void OnLoad()
        {
            if (args.changePrint)
            {
                Q("#change_print_warning").SetStyleAttr("display", "block");
            }
        }

        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            int splitNum = Q("edit[field=split_num]").IntegerValue;
            // Quantities below 1, zero included, are rejected before anything is stored.
            if (splitNum < 1)
            {
                this.Alert("每单数量最小为1");
                return;
            }
            
            args.num = splitNum;
            args.goodsType = Q("widget[field=split_goods_type]").IntegerValue;
            args.mode = Q("widget[field=split_mode]").IntegerValue;
            // The config is written only after the quantity check passes, so a rejected entry
            // leaves the saved values unchanged.
            LDB.Cfg.Set("split_by_num_goods_type", args.goodsType);
            LDB.Cfg.Set("split_by_num_mode", args.mode);
            LDB.Cfg.Set("split_by_num_num", args.num);
            
            EndDialog(1);
        }
    }
}
