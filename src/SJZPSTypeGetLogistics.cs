/*
 * Collects a courier name and phone for each stockout row and saves them under one logistics id.
 * OnLoad binds the rows for the stockout ids in args. btnFill copies the single checked row's
 * courier details into every row. btnSave validates each row and sends parallel name and phone
 * lists to the server. Rejected rows open an error list whose force-save button repeats the save
 * with force set, and "success" is set in args only after a save with no errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/sjzps_type_logistics.html", Title = "填写配送", Style = Style.WS_OVERLAPPED, Width = 750, Height = 600, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class SJZPSTypeGetLogistics : BaseWindow<IDictionary<string, object>>
    {
        IList stockoutIds;
        int logisticsId;

        public SJZPSTypeGetLogistics()
        {
        }

        protected override void OnLoad()
        {
            stockoutIds = (IList)args.GetValue("stockoutIds", new ArrayList());
            // -1 is the default when args carry no logistics_id, and it is passed to the server
            // unchanged.
            logisticsId = (int)args.GetValue("logistics_id", -1);
            Q("#trade_list").DbBind("wms.stockout.Sales.fetchForFillSJZPSLogistics", stockoutIds);
        }

        [Click("#cancel")]
        void closeWindow()
        {
            EndDialog(1);
        }

        [Click("#btn_fill")]
        void btnFill()
        {
            List<Element> checkedRows = Q("#trade_list").A(":root > tr:not(.header):checked");
            // Exactly one checked row is the source; zero or several rows stop here.
            if (checkedRows.Count != 1)
            {
                Alert("请单选想要应用的行数据");
                return;
            }
            Element checkedRow = checkedRows[0];
            string sender_name = checkedRow.Field("sender_name").GetValue().ToString();
            string sender_phone = checkedRow.Field("sender_phone").GetValue().ToString();
            if (sender_name.Trim().Equals(string.Empty) || sender_phone.Trim().Equals(string.Empty))
            {
                Alert("请输入配送员姓名和电话!");
                return;
            }
            // Overwrites every non-header row, including rows that were already filled in.
            foreach (Element row in Q("#trade_list").A(":root > tr:not(.header)"))
            {
                row.Field("sender_name").SetValue(sender_name);
                row.Field("sender_phone").SetValue(sender_phone);
            }
        }

        [Click("#btn_save")]
        void btnSave()
        {
            if (getLogisticsNo())
            {
                // The indexer sets "success" whether or not the key already exists.
                args["success"] = 1;
                EndDialog(1);
            }
        }

        private bool getLogisticsNo(bool force = false)
        {
            List<string> sender_names = new List<string>();
            List<string> sender_phones = new List<string>();
            // Names and phones are collected in row order, so index i in both lists comes from the
            // i-th row. stockoutIds is sent separately, as given.
            List<Element> rows = Q("#trade_list").A(":root > tr:not(.header)");
            foreach (Element row in rows)
            {
                string sender_name = row.Field("sender_name").GetValue().ToString();
                string sender_phone = row.Field("sender_phone").GetValue().ToString();
                // The first invalid row shows its alert and ends the save, so nothing is sent.
                if (!checkNameAndPhone(sender_name, sender_phone))
                {
                    return false;
                }
                sender_names.Add(sender_name);
                sender_phones.Add(sender_phone);

            }
            IList error_list = (IList)DB.Call("wms.stockout.Sales.fillSJZPSLogistics", this.stockoutIds,
                logisticsId, sender_names, sender_phones, force);

            if (error_list.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "物流单号保存失败原因",
                    Key = "order_id",
                    Head = new TupleList {
                    {"order_no","订单编号"},
                    {"order_name","物流单号"},
                    {"error","错误原因"},
                },
                    RowTemplate = "#consign_error_temp",
                    Rows = error_list,
                    Buttons = new TupleList { { "btn_force_save", "强制保存" } },
                    Click = (Window self, string btn) =>
                    {
                        // A forced save that still returns errors opens another error list. On
                        // success, only the error window is closed here.
                        if (getLogisticsNo(true))
                        {
                            args["success"] = 1;
                            self.EndDialog(1);
                        }

                    }
                });
                return false;
            }
            return true;
        }

        private bool checkNameAndPhone(string name, string phone)
        {
            if (null == name || name.Trim().Equals(string.Empty))
            {
                Alert("请输入配送员姓名");
                return false;
            }
            if (null == phone || phone.Trim().Equals(string.Empty))
            {
                Alert("请输入配送员电话");
                return false;
            }
            // Lengths are measured after trimming, but the comma test covers the whole text: " abc
            // " passes with length 3, while "a,b" fails.
            if (name.Trim().Length > 10 || name.Contains(","))
            {
                Alert("配送员姓名最多长度10个字符,且不能包含,半角逗号");
                return false;
            }
            if (phone.Trim().Length > 15 || phone.Contains(","))
            {
                Alert("配送员电话最多长度15个字符,且不能包含,半角逗号");
                return false;
            }
            return true;
        }
    }

}
