/*
 * Edits receiver details for a set of period-delivery orders in one grid and saves the edited rows
 * in one batch call. Each edit stores the edited element's UID in lastChangeUid and marks its row
 * "changed". The apply buttons then copy that last-edited value, or the whole
 * province/city/district triple, to all, checked or same-source rows. Province, city and district
 * lists are filled from local tables on focus, and changing a higher level resets the levels
 * below. Save sends only the marked rows and hands the backend's error list back through
 * args.ErrorList.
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
    [WindowAttribute(View = "sales/trade_period/trade_modify_receiver.html", Title = "修改周期送收件信息", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_OVERLAPPED | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX | Style.WS_POPUP, Width = 900, Height = 600)]
    class TradeModifyPeriodReceiverWindow : BaseWindow<TradePeriodModifyParams>
    {
        /// <summary>
        /// UID of the last edited field; the apply buttons look the element up by this id and copy
        /// its value.
        /// </summary>
        uint lastChangeUid;

        [BindAttribute("#trade_list")]
        Element tradeList;

        protected override void OnLoad()
        {
            try
            {
                // A failed query alerts and closes the dialog at once.
                tradeList.DbBind("sales.TradePeriodDelivery.queryForChangeReceiver", args.TradeIds);
            }
            catch (Exception e)
            {
                Alert(e.Message);
                EndDialog(1);
                return;
            }

            //无法修改收件人信息时直接关闭窗口
            if (tradeList.RowCount() == 0)
            {
                Alert("未找到符合条件的订单");
                EndDialog(1);
                return;
            }

            tradeList.ForEach(tr =>
            {
                // The row matching the first trade id passed in is shown in blue; every row gets
                // character filters on its phone fields.
                if (tr.RecId() == args.TradeIds[0])
                    tr.SetStyleAttr("color", "blue");
                tr.Field("receiver_mobile").SetAttr("filter", "0~9");
                tr.Field("receiver_telno").SetAttr("filter", "0~9-+");

            }, "tr:not(.header)");

            this.Maximize();
        }

        #region LinkAge

        [GotFocus("[field='province']")]
        void LoadProvince(Element e)
        {
            // The "loaded" marker makes the province list load only on the first focus of each
            // field.
            if (e.AttrExists("loaded"))
                return;

            // The current text is saved before the options are appended and set back afterwards,
            // so the shown province stays the same.
            var oldValue = e.StringValue;
            var provinces = LDB.Rows("SELECT province_id,name FROM province");
            Element popup = e.FindFirst("popup");
            provinces.ForEach(row =>
            {
                popup.Append(new Element("option", row["name"]).SetAttr("value", row["province_id"]));
            });
            popup.Update(true);
            e.SetAttr("loaded", string.Empty);
            e.SetValue(oldValue);
        }

        [SelectChanged("[field='province']")]
        void RefreshCity(Element e)
        {
            // A province change counts as the last edit and marks the row changed. City and
            // district are then reset to "无".
            OnChgReceiverArea(e);
            var tr = e.SelectParent("tr");
            var tdCity = tr.Field("city");
            LoadDistrict(tdCity);
            tdCity.SetValue("无");
            tr.Field("district").SetValue("无");
        }

        [GotFocus("[field='city']")]
        private void OnFocusCity(Element e)
        {
            var cityName = e.StringValue;
            LoadCity(e);
            e.SetValue(cityName);
        }

        // 根据省加载市
        private void LoadCity(Element e)
        {
            var provName = e.SelectParent("tr").Field("province").StringValue.Trim();
            Element popup = e.FindFirst("popup");
            Row rowProv = LDB.Row("SELECT province_id FROM province WHERE name=?", provName);
            // A province name with no match gives id 0, and then the list is left as it is.
            int provIntId = rowProv == null ? 0 : rowProv["province_id"].ToInteger();
            if (provIntId == 0 || popup.AttrInt("province") == provIntId)
                return;

            e.ListViewClear();
            try
            {
                // Any failure while reading or filling cities is rethrown as an AlertException
                // with a fixed message.
                RowSet rows = LDB.Rows("SELECT city_id, name FROM city WHERE province_id=?", provIntId);
                rows.ForEach(row =>
                {
                    popup.Append(new Element("option", row["name"]).SetAttr("value", row["city_id"]));
                });
                e.SetAttr("province_id", provIntId);
            }
            catch (Exception)
            {
                throw new AlertException("地区异常");
            }
            popup.Update(true);
        }

        // 根据市加载区
        [SelectChanged("[field='city']")]
        void RefreshDistrict(Element e)
        {
            // A city change counts as the last edit, and the district is reset to "无" after its
            // options are reloaded.
            OnChgReceiverArea(e);
            var tdDistrict = e.SelectParent("tr").Field("district");
            LoadDistrict(tdDistrict);
            tdDistrict.SetValue("无");
        }

        [GotFocus("[field='district']")]
        private void OnFocusDistrict(Element e)
        {
            var districtName = e.StringValue;
            LoadDistrict(e);
            e.SetValue(districtName);
        }

        private void LoadDistrict(Element e)
        {
            var cityName = e.SelectParent("tr").Field("city").StringValue.Trim();
            Element popup = e.FindFirst("popup");
            Row rowCity = LDB.Row("SELECT city_id FROM city WHERE name=?", cityName);
            // Same pattern as LoadCity: an unknown city name gives id 0 and changes nothing.
            int cityIntId = rowCity == null ? 0 : rowCity["city_id"].ToInteger();
            if (cityIntId == 0 || popup.AttrInt("city") == cityIntId)
                return;

            e.ListViewClear();
            try
            {
                RowSet rows = LDB.Rows("SELECT district_id, name FROM district WHERE city_id=?", cityIntId);
                rows.ForEach(row =>
                {
                    popup.Append(new Element("option", row["name"]).SetAttr("value", row["district_id"]));
                });
                e.SetAttr("city_id", cityIntId);
            }
            catch (Exception)
            {
                throw new AlertException("地区异常");
            }
            popup.Update(true);
        }
        #endregion

        [EditValueChanged("[field='receiver_name'],[field='receiver_address'],[field='receiver_mobile'],[field='receiver_telno']")]
            [SelectChanged("[field='district']")]
        //收件地址有修改的行，设置标记
            void OnChgReceiverArea(Element e)
            {
                // Called directly by the province and city handlers too, so those changes also
                // become the value that the apply buttons copy.
                lastChangeUid = e.UID;
                e.SelectParent("tr").SetAttr("changed", string.Empty);
            }

        //将省市区地址应用到所有订单
        [Click("#btn_apply_all")]
        void RefreshAll()
        {
            RefreshReceiver("#trade_list>tr:not(.header)");
        }

        //将省市区地址应用到选中订单
        [MouseClick("#btn_apply_checked")]
        void RefreshChecked()
        {
            string selector = "#trade_list>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请选择订单");
                return;
            }
            RefreshReceiver(selector);
        }

        //将省市区地址应用到相同子母单
        [MouseClick("#btn_apply_same_tid")]
        void RefreshSameTidTr()
        {
            // Does nothing if no field has been edited yet or the edited element is gone.
            Element lastChangeElement = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (lastChangeElement == null)
                return;
            string field = lastChangeElement.Attr("field");
            object value = lastChangeElement.Value;
                // For a province, city or district edit, the row's whole triple is copied, because
                // a lone city would not match another row's province.
                bool isPCD =  field=="province" || field=="city" || field == "district";
            string provName = null;
            string cityName = null;
            string distName = null;
            if(isPCD)
                {
                Element tr = lastChangeElement.SelectParent("tr");
                provName =tr.Field("province").StringValue;
                    cityName = tr.Field("city").StringValue;
                    distName= tr.Field("district").StringValue;
                }
            string srcTids = lastChangeElement.SelectParent("tr").Field("src_tids").StringValue;
            // Starts at child 1, so child 0 of the list is never changed. Every row whose src_tids
            // text equals the edited row's, including that row itself, is updated and marked
            // changed.
            for (int i = 1; i < tradeList.ChildrenCount; i++)
            {
                Element tr = tradeList.Child(i);
                if(tr.Field("src_tids").StringValue != srcTids) continue;
                tr.SetAttr("changed", string.Empty);
                if (isPCD)
                {
                    tr.Field("province").SetValue(provName);
                    tr.Field("city").SetValue(cityName);
                    tr.Field("district").SetValue(distName);
                }
                else
                tr.Field(field).SetValue(value);
            }
        }

        void RefreshReceiver(string selector)
        {
            Element lastChangeElement = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (lastChangeElement == null)
                return;

            string field = lastChangeElement.Attr("field");
            object value = lastChangeElement.Value;

            // A non-address field is copied alone into that field of each row matching selector.
            // For example, editing receiver_name in one row and pressing apply-all sets the same
            // name in every row.
            if (field != "province" && field !="city" && field !="district")
            {
                ForEach(e => e.SetValue(value).SelectParent("tr").SetAttr("changed", string.Empty), $"{selector} [field={field}]");
                return;
            }

            Element tr = lastChangeElement.SelectParent("tr");
            string province = tr.Field("province").StringValue;
            string city = tr.Field("city").StringValue;
            string district = tr.Field("district").StringValue;
            tradeList.ForEach(tr1 =>
            {
                tr1.Field("province").SetValue(province);
                tr1.Field("city").SetValue(city);
                tr1.Field("district").SetValue(district);
                tr1.SetAttr("changed", string.Empty);
            }, selector);
        }

        //复制省市区地址
        [Click("#btn_copy")]
        void CopyPCD()
        {
            string selector = "#trade_list>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请选择订单");
                return;
            }

            // Resets each checked row's province, city and district from values held in the row's
            // data. It also clears their option lists and the ids set by LoadCity and
            // LoadDistrict.
            tradeList.ForEach(tr =>
            {
                tr.Field("province").SetValue(tr.GetData("province",""));
                tr.Field("city").SetValue(tr.GetData("city","")).RemoveAttr("province_id").ListViewClear();
                tr.Field("district").SetValue(tr.GetData("district","")).RemoveAttr("city_id").ListViewClear();
            }, selector);
        }

        [Click("#btn_save")]
        void Save()
        {
            //tradeList 所有要修改的行
            var tradeInfoList = new List<Dictionary<string, object>>();
            // Only rows marked "changed" are collected, and each one's RecId is added as trade_id.
            tradeList.ForEach(tr =>
            {
                var tradeinfo = tr.Fields(false, "trade_no", "receiver_name", "receiver_mobile", "receiver_telno", "province", "city", "district", "receiver_address");
                tradeinfo.Add("trade_id", tr.RecId());
                tradeInfoList.Add(tradeinfo);
            }, "tr[changed]:not(.header)");

            if (tradeInfoList.Count == 0)
                throw new AlertException("未修改收件信息，无需保存");

            // All rows are checked before any call, so one row without a mobile or a landline
            // aborts the whole save and names that trade.
            foreach (var dict in tradeInfoList)
            {
                var mobile = dict["receiver_mobile"].ToString();
                var tel = dict["receiver_telno"].ToString();
                if (mobile.Equals(string.Empty) && tel.Equals(string.Empty))
                {
                    throw new AlertException("单据" + dict["trade_no"] + "收件人手机号和固话至少要有一个！");
                }
            }

            IList errlist = (IList) DB.Call("sales.TradePeriodDelivery.batchChangeReceiverInfo", tradeInfoList);
            // The backend error list is handed back to the caller through args, and the dialog
            // closes whether or not that list is empty.
            args.ErrorList = errlist;
            EndDialog(1);
        }
    }
}
