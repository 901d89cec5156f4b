/*
 * Edits the collect settings kept in LDB.Cfg: two radio groups (source position type and batch
 * split mode) and three batch sizes, one per split mode. Values are loaded on open and written
 * back on close, and StockCollectWindow reads the same keys when it recommends positions and
 * splits orders.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(View = "stock/stock_collect/stock_collect_setting.html", Title = "归集设置", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 468, Height = 330)]
    class StockColletSettingWindow : BaseWindow<object>
    {
        private string[] radioNames = new string[] { "stock_collect_position", "stock_collect_batch_create" };
        private string[] keys = new string[] { "stock_collect_batch_create0", "stock_collect_batch_create1", "stock_collect_batch_create2" };

        public StockColletSettingWindow()
        {
        }

        protected override void OnLoad()
        {
            foreach (var name in radioNames)
            {
                var value = LDB.Cfg.Get(name, 0);
                // Checks the radio whose value equals the stored setting, which defaults to 0.
                var radio = Q(string.Format("[name={0}][value='{1}']", name, value));
                radio.SetValue(true);
            }

            foreach (var key in keys)
            {
                var value = LDB.Cfg.Get(key, 0);
                var input = Q(string.Format("[key={0}]", key));
                input.SetValue(value);
            }
        }

        protected override void OnUnload()
        {
            foreach (var name in radioNames)
            {
                // Radio choices are stored as integers; the size inputs are stored as their text.
                var value = Q(string.Format("[name={0}]:checked", name)).Attr("value").ToInteger();
                LDB.Cfg[name] = value;
            }

            foreach (var key in keys)
            {
                var value = Q(string.Format("[key={0}]", key)).GetText();
                LDB.Cfg[key] = value;
            }
        }

        [LostFocus("[key='stock_collect_batch_create0'],[key='stock_collect_batch_create1'],[key='stock_collect_batch_create2']")]
        protected void OnLostFocus(Element el)
        {
            var text = el.GetText();
            // Any text beginning with "0" becomes 0, e.g. "0" stays 0 and "012" becomes 0.
            if (text.StartsWith("0"))
            {
                el.SetValue(0);
            }
        }
    }
}
