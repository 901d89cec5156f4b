/*
 * Edits the sender name, mobile, landline and address of one logistics record. OnLoad loads the
 * record and remembers its current values. It renders one radio per entry of args' "address_list"
 * and checks the entry whose key matches the record's joined address. btnSave validates the inputs
 * and closes without writing when nothing changed. Otherwise it writes the new contact fields into
 * the chosen address entry and sends that entry to updateSender. Only a successful update puts
 * "success" into args.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/new_setting_toys/edit_ship_address.html", Title = "编辑发件人信息", Style = Style.WS_OVERLAPPED, Width = 700, Height = 450, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class EditLogisticsAddressWindow : BaseWindow<IDictionary<string, object>>
    {
        /// <summary>
        /// Original values from the stored record; btnSave compares the inputs against them to
        /// detect a change.
        /// </summary>
        int logisticsId;
        int shopId;
        string contact = string.Empty;
        string phone = string.Empty;
        string detail = string.Empty;
        string telno = string.Empty;
        /// <summary>
        /// Same list object as args' "address_list", so edits to its entries are visible to the
        /// caller.
        /// </summary>
        IList addressMap;

        public EditLogisticsAddressWindow()
        {

        }

        protected override void OnLoad()
        {
            logisticsId = (int)args.GetValue("logistics_id", 0);
            shopId = (int)args.GetValue("shop_id", 0);
            //网点地址数据为空
            IList address_list = (IList)args.GetValue("address_list", new List<object>());
            // With no addresses there is nothing to choose, so the dialog closes before the record
            // is read.
            if (address_list.Count == 0)
            {
                Alert("网点地址数据为空！");
                EndDialog(1);
                return;
            }
            IDictionary<string, object> logistic = (IDictionary<string, object>)DB.Call("setting.LogisticsSetting.get", logisticsId);
            if (logistic == null || logistic.Count == 0) throw new Htmlayout.AlertException("此物流不存在!");
            addressMap = address_list;
            contact = (string)logistic.GetValue("contact", string.Empty);
            phone = (string)logistic.GetValue("mobile", string.Empty);
            Q("[qp='sender_name']").SetValue(contact);
            Q("[qp='sender_phone']").SetValue(phone);
            telno = (string)logistic.GetValue("telno", string.Empty);
            Q("[qp='sender_telno']").SetValue(telno);//座机
            // Parts are joined with single spaces, empty ones included. Province "A", city "B",
            // district "C", an empty town and address "D" give "A B C  D". That text must equal an
            // entry's "key" for its radio to start checked.
            detail = logistic.GetValue("province", string.Empty) + " " + logistic.GetValue("city", string.Empty) + " " + logistic.GetValue("district", string.Empty) + " " + logistic.GetValue("town", string.Empty) + " " + logistic.GetValue("address", string.Empty);
            Q("#address_info_redio").Clear();
            foreach (var item in address_list)
            {
                IDictionary<string, object> address = (IDictionary<string, object>)item;
                // The radio's text is the entry's key, and btnSave matches entries by reading this
                // text back.
                Element e = new Element("widget", (string)address["key"]).SetAttr("type", "radio");
                if (address.GetValue("key", string.Empty).Equals(detail))
                {
                    e.SetAttr("checked", "checked");
                }
                Q("#address_info_redio").Append(e);
            }
        }

        [Click("#close")]
        void close()
        {
            EndDialog(1);
        }

        [Click("#btn_save")]
        void btnSave()
        {
            string name = Q("[qp='sender_name']").GetValue().ToString();
            if (name.Trim().Equals(string.Empty))
            {
                Alert("请输入正确的姓名");
                return;
            }
            // These locals hide the fields of the same name, so the originals are read through
            // this.
            string phone = Q("[qp='sender_phone']").GetValue().ToString();
            string telno = Q("[qp='sender_telno']").GetValue().ToString();
            if (phone.Trim().Equals(string.Empty))
            {
                Alert("请输入正确的手机");
                return;
            }
            Element checkedEl = Q("#address_info_redio > widget:checked");
            if (checkedEl == null)
            {
                Alert("请选择发货人地址");
                return;
            }
            // Nothing changed, so the dialog closes without writing. The landline number is also
            // part of this comparison.
            if (name.Equals(contact) && phone.Equals(this.phone) && telno.Equals(this.telno) && checkedEl.GetText().Equals(detail))
            {
                EndDialog(1);
                return;
            }

            // Contact fields are cleared on every entry, not only the chosen one.
            foreach (var item in addressMap)
            {
                IDictionary<string, object> temp = (IDictionary<string, object>)item;
                temp.Remove("contact");
                temp.Remove("phone");
                temp.Remove("telno");
                if (temp.GetValue("key", string.Empty).Equals(checkedEl.GetText()))
                {
                    temp.Add("contact", name);
                    temp.Add("phone", phone);
                    temp.Add("telno", telno);
                    // The whole entry, with its other keys and the three new values, is sent as
                    // the sender data for logisticsId.
                    bool result = (bool)DB.Call("setting.LogisticsSetting.updateSender", logisticsId, temp);
                    if (result)
                    {
                        Alert("修改成功");
                        args.Add("success", 1);
                        EndDialog(1);
                        return;
                    }
                    else
                    {
                        Alert("更新失败");
                        //将修改的数据还原
                        temp.Remove("contact");
                        temp.Remove("phone");
                        temp.Remove("telno");
                        break;
                    }
                }
            }
        }
    }
}
