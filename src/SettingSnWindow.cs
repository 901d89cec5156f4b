/*
 * Shows a comma-separated serial-number list one per line for editing, rejects duplicates on save,
 * and writes the result back into the caller's parameter object before closing.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    class SettingSnParam
    {
        public string snListStr;
    }

    [Window(View = "stock/stock_in/sales_refund/setting_sn.html", Title = "填写序列号", Style = Style.WS_DLGFRAME, Width = 600, Height = 450)]
    class SettingSnWindow : BaseWindow<SettingSnParam>
    {
        protected override void OnLoad()
        {
            // Commas become CRLF line breaks, so "A,B" shows as two lines.
            Q("#message").SetValue(args.snListStr.Replace(",", "\r\n"));
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var content = Q("#message").GetValue().ToString();
            // Empty entries from blank lines are skipped by the duplicate check but stay in the
            // saved string, e.g. "A\r\n\r\nB" saves as "A,,B".
            var snListStr = content.Replace("\r\n", ",");
            HashSet<string> hash = new HashSet<string>();
            var snList = snListStr.Split(',');
            foreach (var item in snList)
            {
                if (string.IsNullOrEmpty(item))
                    continue;
                // The first repeated serial aborts the save, leaving args unchanged.
                if(!hash.Add(item))
                {
                    Alert("存在重复序列号");
                    return;
                }
            }
            args.snListStr = snListStr;
            EndDialog(1);
        }

        [Click(".btn_cancel")]
        void OnBtnCancel()
        {
            EndDialog(7);
        }
    }
}
