/*
 * Collects a goods label, a split reason and a split-alone flag for splitting a trade by label.
 * The dialog ends with 1 only once both a label and a reason are chosen.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;

    [WindowAttribute(View = "sales/trade_check/trade_label_split.html", Title = "按货品标签拆分", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Width = 420, Height = 280)]
    internal class TradeLabelSplitWindow : BaseWindow<TradeLabelSplitParams>
    {
        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            long splitLabel = this.Q("#split_label").GetValue().ToLong();
            // A value of 0 from #split_label counts as no label chosen.
            if (splitLabel == 0L)
            {
                this.Alert("请选择要拆分的标签", false, "星河ERP旗舰版");
            }
            else
            {
                string str = this.Q("#split_reason").GetValue().ToString();
                // A reason of "0" or an empty string counts as unselected, so a placeholder entry
                // can't be submitted.
                if ((str == "0") || (str == string.Empty))
                {
                    this.Alert("请选择拆分原因", false, "星河ERP旗舰版");
                }
                else
                {
                    bool splitAlone = this.Q("#split_alone").GetValue().ToBool();
                    this.args.splitAlone = splitAlone;
                    // The label value is stored as a long in labelMask, and the reason is stored
                    // in its string form.
                    this.args.labelMask = splitLabel;
                    this.args.reasonId = str;
                    this.EndDialog(1);
                }
            }
        }

        [Click("#btn_cancel")]
        private void OnClickCancel()
        {
            this.EndDialog(IDCANCEL);
        }
    }

    internal class TradeLabelSplitParams
    {
        public bool splitAlone;
        public long labelMask;
        public string reasonId;
    }
}
