/*
 * Edits the global sender-info print settings. On load it reads a comma-separated value from the
 * database and spreads its three parts into the sender, mobile and address fields, then reads two
 * print config flags. Saving writes the fields and flags back and closes with result 1. A button
 * also opens the per-logistics sender dialog.
 */
using CommonUtil;
using Htmlayout;
using System;
using LorreZo.Model;
namespace LorreZo.Control
{
    [WindowAttribute(View = "setting/print/print_sender_info.html",
        Title = "寄件人信息",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 400,
        Height = 350)]
    class ExternalPrintSenderInfoWindows : BaseWindow<PrintTemplateType>
    {
        public ExternalPrintSenderInfoWindows() { }

        protected override void OnLoad()
        {
            string sp = (string)DB.Call("setting.Logistics.getGlobalIspPrintSenderInfo");
            if (string.IsNullOrEmpty(sp))
            {
                // Used when the stored value is null or empty; it has the same three-part comma
                // form that the split and indexing below expect.
                sp = "2,2,3";
            }
            var spArr = sp.Split(',');
            var element = Q("#sender_info");
            element.Field("sender").SetValue(spArr[0]);
            element.Field("mobile").SetValue(spArr[1]);
            element.Field("address").SetValue(spArr[2]);

            Q("[key=cfg_use_get_waybill]").Value = DB.Cfg.Get("print_info_use_get_waybill");
            Q("[key=cfg_use_print]").Value = DB.Cfg.Get("print_info_use_print");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var param = Q("#sender_info").Fields(false, "sender", "mobile", "address");
            DB.Call("setting.Logistics.setGlobalIspPrintSenderInfo", param);

            // The two config inputs are read as integers and stored under the same keys that
            // OnLoad reads, so the next load shows what was saved.
            int use_get = Q("[key=cfg_use_get_waybill]").IntegerValue;
            int use_print = Q("[key=cfg_use_print]").IntegerValue;
            DB.Cfg.Set("print_info_use_get_waybill", use_get);
            DB.Cfg.Set("print_info_use_print", use_print);

            Alert("保存成功");
            EndDialog(1);
        }

        [Htmlayout.Click("#btn_sender_info_by_logistics")]
        void OnClickChangeSenderInfoByLogistics()
        {
            // Opens the per-logistics dialog with argument 0. Its result changes nothing in this
            // window.
            if (this.DoModal<ExternalPrintSenderInfoLogisticsWindows, int>(null, 0, null) != IDOK)
                return;
        }
    }
}
