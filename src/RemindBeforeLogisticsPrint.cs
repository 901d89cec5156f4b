/*
 * Lists logistics whose waybill balance needs a reminder and saves the user's reminder settings.
 * checkWaybillBalance asks the server which of the given logistics ids need a reminder. OnLoad
 * lists the entries passed in args "list" next to the configured threshold. Changing either the
 * checkbox or the interval select sends both current values for the same list to
 * updateNextCheckTime.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/remind_before_printing.html", Title = "电子面单余量过低提醒", Style = Style.WS_OVERLAPPED, Width = 650, Height = 700, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class RemindBeforeLogisticsPrint : BaseWindow<IDictionary<string, object>>
    {
        List<Object> list;

        public RemindBeforeLogisticsPrint()
        {

        }

        protected override void OnLoad()
        {
            Q("#remind_count").SetText(DB.Cfg.Get("auto_check_waybill_balance_num", "0"));

            // The value must be a List<Object> whose items are dictionaries holding logistics_id,
            // logistics_name and count; any other list type fails the cast.
            list = (List<Object>)args.GetValue("list", new List<Object>());
            foreach (IDictionary<string, object> item in list)
            {
                Element tr = new Element("tr").SetAttr("rec_id", item["logistics_id"].ToString());
                Element logistics_name_td = new Element("td").SetAttr("field", "logistics_name").SetText(item["logistics_name"].ToString());
                Element count_td = new Element("td").SetAttr("field", "count").SetText(item["count"].ToString());
                tr.Append(logistics_name_td).Append(count_td);
                Q("#info_list").Append(tr);
            }
        }

        [Click("#close")]
        void close()
        {
            EndDialog(1);
        }

        public static IList<Object> checkWaybillBalance(HashSet<int> ids)
        {
            List<int> logisticsIds = new List<int>();
            // The set is copied into a list, in the set's enumeration order, before the call.
            foreach (int item in ids)
            {
                logisticsIds.Add(item);
            }
            var userEbill = DB.Call("setting.Logistics.checkIfRemindForWaybillBalance", logisticsIds);
            return (IList<Object>)userEbill;
        }

        [Click("#goto_link")]
        void gotoSetting()
        {
           DoModal<SysConfigWindow, object>(null, new object());
        }

        [Click("#remind_check")]
        void checkBox()
        {
            bool check = Q("#remind_check").GetValue().ToBool();
            // Sends the whole list, the interval from #remind_time and the checkbox state
            // together, the same as updateRemindTime.
            DB.Call("setting.Logistics.updateNextCheckTime", list, Q("#remind_time").GetValue().ToInteger(), check);
        }

        [SelectChanged("#remind_time")]
        void updateRemindTime()
        {
            bool check = Q("#remind_check").GetValue().ToBool();
            DB.Call("setting.Logistics.updateNextCheckTime", list, Q("#remind_time").GetValue().ToInteger(), check);
        }
    }
}
