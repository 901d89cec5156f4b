/*
 * Asks for a maximum volume and an optional minimum volume for splitting. Both are returned in
 * TradeSplitVolumeParams with result 1.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using System;

    [WindowAttribute(View = "sales/trade_check/trade_split_volume.html", Title = "请输入......", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Width = 420, Height = 280)]
    internal class TradeSplitVolumeWindow : BaseWindow<TradeSplitVolumeParams>
    {
        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            // The maximum must pass the field's validation and must not be empty. Validity is
            // checked first, so an invalid entry gets its own message.
            if (!this.Q("#split_volume_max").IsValid())
            {
                this.Alert("请输入正确的最大体积", false, "星河ERP旗舰版");
            }
            else if ((this.Q("#split_volume_max").GetValue() == null) || this.Q("#split_volume_max").GetValue().Equals(string.Empty))
            {
                this.Alert("请输入最大体积", false, "星河ERP旗舰版");
            }
            else
            {
                decimal maxVolume = this.Q("#split_volume_max").GetValue().ToDecimal(0M);
                if (!this.Q("#split_volume_min").IsValid())
                {
                    this.Alert("请输入正确的最小体积", false, "星河ERP旗舰版");
                }
                else
                {
                    // The minimum is optional: only its validity is required, and a null value
                    // leaves it at 0.
                    decimal minVolume = 0M;
                    if (this.Q("#split_volume_min").GetValue() != null)
                    {
                        minVolume = this.Q("#split_volume_min").GetValue().ToDecimal(0M);
                    }
                    // Both values are copied into args as read, and only then does the dialog end
                    // with 1.
                    this.args.maxVolume = maxVolume;
                    this.args.minVolume = minVolume;
                    this.EndDialog(1);
                }
            }
        }

        [Click("#btn_cancel")]
        private void OnClickCancel()
        {
            // Cancel leaves args untouched and ends with IDCANCEL.
            this.EndDialog(IDCANCEL);
        }
    }

    internal class TradeSplitVolumeParams
    {
        public decimal maxVolume;
        public decimal minVolume;
    }
}
