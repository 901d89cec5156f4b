/*
 * Shows a top-up dialog for one logistics branch's waybill quantity. The caller fills a
 * GxmdLogisticsChargeAddParams from the clicked logistics row. OnLoad copies those values into
 * read-only fields and, for non-direct types, looks up how much can still be topped up. The save
 * button sends the entered amount and memo against the record Id and closes with IDOK, which tells
 * the caller to refresh its list.
 */
using System;
using System.Web;
using System.Net.Sockets;
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    class GxmdLogisticsChargeAddParams
    {
        public int Id;
        public string companyName;
        public string ShopName;
        public string BranchName;
        public string LogisticsName;
        public string WaybillSource;
        public int LogisticType;
        public int WaybillSourceCode;
        public string LogisticsCode;
        public string branchCode;
        public string AuthId;
        public Dictionary<string, object> AddrMap;
    }

    [Window(View = "setting/gxmd/provider/gxmd_logistics_charge_add.html", Title = "快递单量充值", Style = Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 516, Height = 525)]
    class GxmdLogisticsChargeAddWindow : BaseWindow<GxmdLogisticsChargeAddParams>
    {
        protected override void OnLoad()
        {
            Q("#company_name").SetValue(args.companyName);
            Q("#shop_name").SetValue(args.ShopName);
            Q("#waybill_source").SetValue(args.WaybillSource);
            Q("#logistics_name").SetValue(args.LogisticsName);
            Q("#branch_name").SetValue(args.BranchName);

            var logisticsType = args.LogisticType;
            string param = "加盟";
            // LogisticType 1 is labelled direct-operated and shows dashes instead of a balance;
            // any other value keeps the franchise label and goes through the balance lookup.
            if (logisticsType == 1)
            {
                param = "直营(非充值扣减,可充值单量不受限)";
                Q("#can_add_num").SetValue("---");

                Q("#can_not_show_num").SetStyleAttr("display", "block");
            }
            else
            {
                // The lookup returns a row with a string code: "200" puts its data value in the
                // field, "500" shows dashes, and any other code aborts loading with an alert
                // exception.
                var row = DB.Row("setting.gxmd.GxmdRelation.getWaybillCodeBalance", args.AuthId, args.branchCode, args.LogisticsCode, args.Id);
                var code = row["code"].ToString();
                if (code.Equals("200"))
                {
                    Q("#can_add_num").SetValue(row["data"].ToString());
                }
                else if (code.Equals("500"))
                {
                    Q("#can_add_num").SetValue("---");
                }
                else
                {
                    throw new AlertException("可充值单量查询ERROR");
                }
            }
            Q("#logistic_type").SetValue(param);

            Dictionary<string, object> argsMap = args.AddrMap;
            // Missing address keys become empty strings, but their separating spaces stay, e.g.
            // only city "C" and detail "D" give the label " C  D".
            string strProvince = argsMap.GetValue<string, object>("province", string.Empty).ToString();
            string strCiy = argsMap.GetValue<string, object>("city", string.Empty).ToString();
            string strDistrict = argsMap.GetValue<string, object>("district", string.Empty).ToString();
            string strDetail = argsMap.GetValue<string, object>("detail", string.Empty).ToString();

            Q("#branch_address").SetValue(strProvince + " " + strCiy + " " + strDistrict + " " + strDetail);
        }
        [Click("#btn_save")]
        void BtnSave()
        {
            // The amount is parsed as a long; the dialog closes with IDOK only after the DB call
            // returns without throwing.
            var addNum = Q("#add_num").Value.ToLong();

            string memo = Q("#memo").Value.ToString();
            DB.Call("setting.gxmd.GxmdRelation.providerAddCharge",args.Id, addNum, memo);

            Alert("充值成功!");
            EndDialog(IDOK);
        }
    }
}
