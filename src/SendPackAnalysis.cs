/*
 * An analysis window groups shipped-package data by user-chosen columns, shows one row per group,
 * and adds a footer row of column totals. The user moves field elements into a group list and a
 * data list. Each field's sqlid becomes one bit of a 64-bit group mask or data mask sent to the
 * server. A stored search mode picks between two paths. Mode 2 queries directly from the current
 * selection. Other modes read masks saved in configuration and need a prior server-side run
 * started by OnClickCollect. ReloadLayout, OnOriginalForm and OnDefaultForm move field elements
 * between the selected and unselected lists. CustomSearchModelWinodow edits the stored mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(Title = "发货包裹分析",
         View = "statistic/sta_advance/send_package.html",
         Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
         Width = 960, Height = 640
     )]
    class SendPackAnalysisWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Cached search mode; showOrHideBtn sets it on load and after the mode dialog closes, and
        /// OnClickQuery branches on it.
        /// </summary>
        private int modelType;
        /// <summary>
        /// Presets the time range to the whole session day, 00:00:00 to 23:59:59, and stores the
        /// same strings in defval; then applies the stored search mode to the buttons.
        /// </summary>
        protected override void OnLoad()
        {
            String nowDate = Session.Now.ToString("yyyy-MM-dd");
            string date_from = nowDate + " 00:00:00";
            string date_to = nowDate + " 23:59:59";
            this["#time_from"].SetValue(date_from).SetAttr("defval", date_from);
            this["#time_to"].SetValue(date_to).SetAttr("defval", date_to);
            showOrHideBtn();
            
        }

        [Htmlayout.Click("#btn_export")]
        private void OnExport()
        {
            // Exports whatever #trade_list currently shows, including the totals footer appended
            // by the query paths.
            ExportListView("#trade_list", true);
        }

        /// <summary>
        /// Mode 2 queries straight from the current field selection; any other mode relies on masks
        /// saved after OnClickCollect's server-side run.
        /// </summary>
        [Click("#btn_search")]
        private void OnClickQuery()
        {
            if (modelType == 2)
            {
                onOldClickQuery();
            }
            else
            {
                onNewClickQuery();
            }
        }

        /// <summary>
        /// Builds both masks from the selected fields, rebuilds the header row and the template row
        /// in the same column order, binds the result, then appends a footer row of per-column
        /// totals.
        /// </summary>
        private void onOldClickQuery()
        {
            Int64 groupMask = 0;
            Int64 dataMask = 0;
            List<Object> arrGroup = new List<Object>();
            List<Object> arrData = new List<Object>();
            this.ForEach(element =>
            {
                int sqlid = element.AttrInt("sqlid", 0).ToInteger();
                // Group sqlids start at 1, so sqlid n sets bit n - 1; the default logistics_id,
                // sqlid 20, sets bit 19, 0x80000.
                groupMask |= 0x1L << (sqlid - 1);
                arrGroup.Add(element);
            }, "#field_group >[field]");
            this.ForEach(element =>
            {
                int sqlid = element.AttrInt("sqlid", 0).ToInteger();
                // Data sqlids start at 27, so sqlid n sets bit n - 27; num (27) and receivable
                // (30) set bits 0 and 3, giving dataMask 9.
                dataMask |= 0x1L << (sqlid - 27);
                arrData.Add(element);
            }, "#field_data >[field]");

            int groupChildrenCount = this["#field_group"].ChildrenCount;
            int dataChildrenCount = this["#field_data"].ChildrenCount;
            // The masks are already built at this point, but nothing is sent unless both lists
            // have at least one field.
            if (groupChildrenCount <= 0 || dataChildrenCount <= 0)
            {
                Alert("请选择要查询的字段");
                return;
            }

            // The hidden template row decides the cells of each bound row; it is emptied and
            // rebuilt so its columns match the new header one for one.
            Element temp_tr = this["table.temp > tr"];
            if (temp_tr != null)
            {
                temp_tr.Clear();
            }

            Element theader = this["#trade_list >tr.header"];
            if (theader != null)
            {
                theader.Clear();
            }

            this["#trade_list"].ListViewClear();
            // Group columns come first. Their template cells carry group_by, which the totals loop
            // uses to skip them, since group values are labels and not amounts.
            foreach (Element element in arrGroup)
            {
                string field = element.Attr("field");
                string value = element.GetText();
                Element temp = new Element("td", value);
                temp.SetAttr("hf", field);
                theader.Append(temp);

                temp = new Element("td", string.Empty);
                temp.SetAttr("field", field);
                temp.SetAttr("group_by", string.Empty);

                temp_tr.Append(temp);
            }

            // Data columns follow the group columns and carry only field, so these are the cells
            // that get summed.
            foreach (Element element in arrData)
            {
                string field = element.Attr("field");
                string value = element.GetText();
                Element temp = new Element("td", value);
                temp.SetAttr("hf", field);
                theader.Append(temp);

                temp = new Element("td", string.Empty);
                temp.SetAttr("field", field);

                temp_tr.Append(temp);
            }

            // Filter values come from every [qp] element under .flat_bar; the two masks are added
            // to that dictionary.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            param.Add("groupmask", groupMask);
            param.Add("datamask", dataMask);

            this["#trade_list"].DbBind("statistic.AdvanceAnalysisStatistic.sendPackagerAnalysis", param);

            Element child_list = this["#trade_list"];
            int child_count = child_list.ChildrenCount;
            int cols_num = groupChildrenCount + dataChildrenCount;
            var new_tr = temp_tr.Clone();
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Index 0 is the header row, so summing starts at 1. Each non-group cell's text is
            // added to a running total kept per field. For example, rows with num 3 and 5 give a
            // total of 8.
            for (int childIndex = 1; childIndex < child_count; childIndex++)
            {
                var chil_tr = child_list.Child(childIndex);
                for (int colIndex = 0; colIndex < cols_num; colIndex++)
                {
                    Element col_td = chil_tr.Child(colIndex);

                    if (col_td.AttrExists("group_by"))
                    {
                        continue;
                    }

                    string key = col_td.Attr("field");
                    if (dict.ContainsKey(key))
                    {
                        // A column whose first value is the no-permission marker text keeps that
                        // text in the footer instead of being summed.
                        if (dict[key].Equals("无权限"))
                        {
                            continue;
                        }
                        dict[key] = (dict[key].ToDecimal(0) + col_td.GetText().ToDecimal(0)).ToString();
                    }
                    else
                    {
                        dict[key] = col_td.GetText();
                    }
                }
            }

            for (int colIndex = 0; colIndex < cols_num; colIndex++)
            {
                Element col_td = new_tr.Child(colIndex);
                if (col_td.AttrExists("group_by"))
                {
                    continue;
                }
                string key = col_td.Attr("field");
                // With no data rows the dictionary stays empty and the footer cells are left
                // blank.
                if (dict.Count > 0)
                {
                    col_td.SetText(dict[key], true);
                }
            }
            // The footer template is emptied before cloning so only the new totals row ends up in
            // the appended tfoot.
            Element tempTfoot = this["table.temp > tfoot"];
            tempTfoot.Clear();
            Element new_tfoot = tempTfoot.Clone();
            new_tfoot.Append(new_tr);
            this["#trade_list"].Append(new_tfoot);
        }

        /// <summary>
        /// Uses the masks stored in configuration instead of the on-screen selection, so the
        /// columns match what the last server-side run computed.
        /// </summary>
        private void onNewClickQuery()
        {
            long cur = 0x1L;
            int groupChildrenCount = 0;
            int dataChildrenCount = 0;
            Int64 groupMask = DB.Cfg.Get("sta_packager_analysis_group_mask", 0);
            Int64 dataMask = DB.Cfg.Get("sta_packager_analysis_data_mask", 0);
            // A missing or zero mask means no run has been recorded, so the user is told to run
            // the statistics first.
            if (groupMask <= 0 || dataMask <= 0)
            {
                Alert("请先执行统计");
                return;
            }

            List<Object> arrGroup = new List<Object>();
            List<Object> arrData = new List<Object>();
            // Bit i of the mask selects the (i+1)-th field of the hidden list in document order; a
            // groupMask of 0x80000 picks the 20th group field. The hidden lists must keep the same
            // order as the sqlids for this to line up.
            this.ForEach(element =>
            {
                if ((groupMask & cur) != 0)
                {
                    arrGroup.Add(element);
                    ++groupChildrenCount;
                }
                cur <<= 1;
            }, "#field_ungroup_hide >[field]");

            // The bit cursor is reset so the data list is matched from bit 0 again.
            cur = 0x1L;
            this.ForEach(element =>
            {
                if ((dataMask & cur) != 0)
                {
                    arrData.Add(element);
                    ++dataChildrenCount;
                }
                cur <<= 1;
            }, "#field_undata_hide >[field]");

            Element temp_tr = this["table.temp > tr"];
            if (temp_tr != null)
            {
                temp_tr.Clear();
            }

            Element theader = this["#trade_list >tr.header"];
            if (theader != null)
            {
                theader.Clear();
            }

            this["#trade_list"].ListViewClear();
            foreach (Element element in arrGroup)
            {
                string field = element.Attr("field");
                string value = element.GetText();
                Element temp = new Element("td", value);
                temp.SetAttr("hf", field);
                theader.Append(temp);

                temp = new Element("td", string.Empty);
                temp.SetAttr("field", field);
                temp.SetAttr("group_by", string.Empty);

                temp_tr.Append(temp);
            }

            foreach (Element element in arrData)
            {
                string field = element.Attr("field");
                string value = element.GetText();
                Element temp = new Element("td", value);
                temp.SetAttr("hf", field);
                theader.Append(temp);

                temp = new Element("td", string.Empty);
                temp.SetAttr("field", field);

                temp_tr.Append(temp);
            }

            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");

            param.Add("groupmask", groupMask);
            param.Add("datamask", dataMask);

            // Binds a different query from the direct path but with the same parameter names.
            this["#trade_list"].DbBind("statistic.AdvanceAnalysisStatistic.newSendPackagerAnalysis", param);

            Element child_list = this["#trade_list"];
            int child_count = child_list.ChildrenCount;
            int cols_num = groupChildrenCount + dataChildrenCount;
            var new_tr = temp_tr.Clone();
            // Totals are kept as decimals here, so every data column is summed, with no text
            // marker case.
            Dictionary<string, decimal> dict = new Dictionary<string, decimal>();
            for (int childIndex = 1; childIndex < child_count; childIndex++)
            {
                var chil_tr = child_list.Child(childIndex);
                for (int colIndex = 0; colIndex < cols_num; colIndex++)
                {
                    Element col_td = chil_tr.Child(colIndex);

                    if (col_td.AttrExists("group_by"))
                    {
                        continue;
                    }

                    string key = col_td.Attr("field");
                    if (dict.ContainsKey(key))
                    {
                        dict[key] = dict[key] + col_td.GetText().ToDecimal(0);
                    }
                    else
                    {
                        dict[key] = col_td.GetText().ToDecimal(0);
                    }
                }
            }

            for (int colIndex = 0; colIndex < cols_num; colIndex++)
            {
                Element col_td = new_tr.Child(colIndex);
                if (col_td.AttrExists("group_by"))
                {
                    continue;
                }
                string key = col_td.Attr("field");
                if (dict.Count > 0)
                {
                    col_td.SetText(dict[key].ToString(), true);
                }
            }
            Element tempTfoot = this["table.temp > tfoot"];
            tempTfoot.Clear();
            Element new_tfoot = tempTfoot.Clone();
            new_tfoot.Append(new_tr);
            this["#trade_list"].Append(new_tfoot);
        }

        /// <summary>
        /// Maps each selected field name to its sqlid text; Dictionary.Add throws if two elements
        /// share a field name.
        /// </summary>
        public Dictionary<string, object> GetLayoutData()
        {
            Dictionary<string, object> customData = new Dictionary<string, object>();
            this.ForEach(e =>
            {
                string field = e.Attr("field");
                string sqlid = e.Attr("sqlid");
                customData.Add(field, sqlid);
            }, "#sel_fields div[field]");
            return customData;
        }

        /// <summary>
        /// Restores a saved selection. It first moves every selected field back to the unselected
        /// lists, then moves each saved field across. A null dictionary applies the default layout
        /// instead. Saved fields that are not found in the unselected list are skipped.
        /// </summary>
        public void ReloadLayout(IDictionary<String, Object> jsonDictionary)
        {
            Element fieldUnGroup = this["#field_ungroup"];
            Element fieldUnData = this["#field_undata"];
            Element fieldGroup = this["#field_group"];
            Element fieldData = this["#field_data"];

            this.OnOriginalForm();
            if (jsonDictionary != null)
            {
                jsonDictionary.ForEach((pair) =>
                {
                    string colName = pair.Key;
                    int colValue = pair.Value.ToInteger();
                    // sqlid above 26 means a data field, matching the 27 offset used for data mask
                    // bits; 26 and below are group fields.
                    if (colValue > 26)
                    {
                        Element element = fieldUnData.Q(string.Format("[field={0}]", colName));
                        if (element != null && !fieldGroup.Exists(string.Format("[field={0}]", colName)))
                        {
                            Element sortDiv = new Element("div", element.Text);
                            sortDiv.SetAttr("field", colName).SetAttr("sqlid", colValue);
                            fieldData.Append(sortDiv);
                            element.Destroy();
                        }
                    }
                    else
                    {
                        Element element = fieldUnGroup.Q(string.Format("[field={0}]", colName));
                        if (element != null && !fieldGroup.Exists(string.Format("[field={0}]", colName)))
                        {
                            Element sortDiv = new Element("div", element.Text);
                            sortDiv.SetAttr("field", colName).SetAttr("sqlid", colValue);
                            fieldGroup.Append(sortDiv);
                            element.Destroy();
                        }
                    }
                });
            }
            else
            {
                this.OnDefaultForm();
            }
        }

        /// <summary>
        /// Clones every selected field back into its unselected list, then removes the originals.
        /// </summary>
        void OnOriginalForm()
        {
            Element fieldUnGroup = this["#field_ungroup"];
            Element fieldUnData = this["#field_undata"];
            Element fieldGroup = this["#field_group"];
            Element fieldData = this["#field_data"];

            fieldGroup.ForEach(e =>
            {
                Element copyNode = e.Clone();
                fieldUnGroup.Append(copyNode);
                // Originals are only marked during the walk and destroyed afterwards, so the walk
                // does not remove nodes it is still visiting.
                e.SetAttr("bDeleted", 1);
            }, " div[field]");

            fieldData.ForEach(e =>
            {
                Element copyNode = e.Clone();
                fieldUnData.Append(copyNode);
                e.SetAttr("bDeleted", 1);
            }, "div[field]");

            List<Element> dataElements = this.A("#field_data div[bDeleted]");
            if (dataElements != null)
            {
                dataElements.ForEach(e =>
                {
                    e.Destroy();
                });
            }

            List<Element> groupElements = this.A("#field_group div[bDeleted]");
            if (groupElements != null)
            {
                groupElements.ForEach(e =>
                {
                    e.Destroy();
                });
            }
        }

        /// <summary>
        /// Resets to the baseline selection: one group field, logistics_id, and two data fields,
        /// num and receivable.
        /// </summary>
        public void OnDefaultForm()
        {
            Element fieldUnGroup = this["#field_ungroup"];
            Element fieldUnData = this["#field_undata"];
            Element fieldGroup = this["#field_group"];
            Element fieldData = this["#field_data"];
            Dictionary<string, object> defGroupDict = new Dictionary<string, object>();
            defGroupDict["logistics_id"] = 20;
            Dictionary<string, object> defDataDict = new Dictionary<string, object>();
            defDataDict["num"] = 27;
            defDataDict["receivable"] = 30;

            this.OnOriginalForm();
            foreach (KeyValuePair<string, object> pair in defGroupDict)
            {
                string field = pair.Key;
                int sqlid = pair.Value.ToInteger();
                Element displayElement = fieldGroup.Q(string.Format("[field={0}]", field));
                // Only fields not already selected are moved, and each must exist in the
                // unselected list, because its text is read from there.
                if (displayElement == null)
                {
                    Element element = fieldUnGroup.Q(string.Format("[field={0}]", field));
                    Element sortDiv = new Element("div", element.Text);
                    sortDiv.SetAttr("field", field).SetAttr("sqlid", sqlid);
                    fieldGroup.Append(sortDiv);
                    element.Destroy();
                }
            }

            foreach (KeyValuePair<string, object> pair in defDataDict)
            {
                string field = pair.Key;
                int sqlid = pair.Value.ToInteger();
                Element displayElement = fieldData.Q(string.Format("[field={0}]", field));
                if (displayElement == null)
                {
                    Element element = fieldUnData.Q(string.Format("[field={0}]", field));
                    Element sortDiv = new Element("div", element.Text);
                    sortDiv.SetAttr("field", field).SetAttr("sqlid", sqlid);
                    fieldData.Append(sortDiv);
                    element.Destroy();
                }
            }
        }

        /// <summary>
        /// Builds the same masks and table layout as the direct query, but instead of binding rows
        /// it asks the server to start a long statistics run. The result is read later through
        /// onNewClickQuery.
        /// </summary>
        [Click("#btn_analyse")]
        private void OnClickCollect()
        {
            Int64 groupMask = 0;
            Int64 dataMask = 0;
            List<Object> arrGroup = new List<Object>();
            List<Object> arrData = new List<Object>();
            this.ForEach(element =>
            {
                int sqlid = element.AttrInt("sqlid", 0).ToInteger();
                groupMask |= 0x1L << (sqlid - 1);
                arrGroup.Add(element);
            }, "#field_group >[field]");
            this.ForEach(element =>
            {
                int sqlid = element.AttrInt("sqlid", 0).ToInteger();
                dataMask |= 0x1L << (sqlid - 27);
                arrData.Add(element);
            }, "#field_data >[field]");

            int groupChildrenCount = this["#field_group"].ChildrenCount;
            int dataChildrenCount = this["#field_data"].ChildrenCount;
            if (groupChildrenCount <= 0 || dataChildrenCount <= 0)
            {
                Alert("请选择要查询的字段");
                return;
            }

            Element temp_tr = this["table.temp > tr"];
            if (temp_tr != null)
            {
                temp_tr.Clear();
            }

            Element theader = this["#trade_list >tr.header"];
            if (theader != null)
            {
                theader.Clear();
            }

            this["#trade_list"].ListViewClear();
            foreach (Element element in arrGroup)
            {
                string field = element.Attr("field");
                string value = element.GetText();
                Element temp = new Element("td", value);
                temp.SetAttr("hf", field);
                theader.Append(temp);

                temp = new Element("td", string.Empty);
                temp.SetAttr("field", field);
                temp.SetAttr("group_by", string.Empty);

                temp_tr.Append(temp);
            }

            foreach (Element element in arrData)
            {
                string field = element.Attr("field");
                string value = element.GetText();
                Element temp = new Element("td", value);
                temp.SetAttr("hf", field);
                theader.Append(temp);

                temp = new Element("td", string.Empty);
                temp.SetAttr("field", field);

                temp_tr.Append(temp);
            }

            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            param.Add("groupmask", groupMask);
            param.Add("datamask", dataMask);

            string msg = "连接超时";
            // The start call is given up to 180000 ms, three minutes, while DB.Protect is in
            // scope.
            using (DB.Protect(true, 180000))
            {
                msg = (string)DB.Call("statistic.AdvanceAnalysisStatistic.startStaPackagerAnalysis", param);
            }
            // Only the exact reply ok counts as started; any other returned string is shown to the
            // user as-is.
            if (msg == "ok")
            {
                Alert("服务器已开始数据统计，此操作较为耗时，请注意消息提示！");
            }
            else
            {
                Alert(msg);
            }
        }

        /// <summary>
        /// Opens the mode dialog with argument 1, the shipped-package setting, then rereads the
        /// setting so the buttons and modelType match the new choice.
        /// </summary>
        [Htmlayout.Click("#search_model")]
        private void OnClickSearchModel()
        {
            DoModal<CustomSearchModelWinodow, int>(null, 1, null);
            showOrHideBtn();
        }

        /// <summary>
        /// An unset setting reads as 2, the direct mode, which hides the analyse button and its
        /// message; any other value shows both.
        /// </summary>
        private void showOrHideBtn()
        {
            modelType = LorreZo.Model.LDB.Cfg.Get("send_package_analyse_search_model", 2);
            if (modelType == 2)
            {
                this["#btn_analyse"].SetStyleAttr("display", "none");
                this["#message"].SetStyleAttr("display", "none");
            } 
            else
            {
                this["#btn_analyse"].SetStyleAttr("display", "block");
                this["#message"].SetStyleAttr("display", "block");
            }
        }
    }

    [Htmlayout.WindowAttribute(Title = "查询方式",
        View = "statistic/sta_sell/sta_search_model.html",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_BORDER | Style.WS_DLGFRAME | Style.WS_SYSMENU,
        Width = 500, Height = 350
     )]
    public class CustomSearchModelWinodow : BaseWindow<int>
    {

        /// <summary>
        /// The argument picks which setting to show: 1 reads the shipped-package mode, 2 reads the
        /// order-goods mode. Any other value shows 2 and is never saved.
        /// </summary>
        protected override void OnLoad()
        {
            int searchModel = 2;
            if (args == 1)
            {
                searchModel = LorreZo.Model.LDB.Cfg.Get("send_package_analyse_search_model", 2);
            }
            else if (args == 2)
            {
                searchModel = LorreZo.Model.LDB.Cfg.Get("order_goods_analyse_search_model", 2);
            }
            this["[qp=search_type]"].SetValue(searchModel);
        }

        protected override void OnUnload()
        {
        }

        [Htmlayout.Click("#btn_save")]
        private void OnConfirm()
        {
            // Writes the chosen mode back under the same key chosen by the argument in OnLoad.
            int value = this["[qp=search_type]"].IntegerValue;
            if (args == 1)
            {
                LorreZo.Model.LDB.Cfg.Set("send_package_analyse_search_model", value);
            }
            else if (args == 2)
            {
                LorreZo.Model.LDB.Cfg.Set("order_goods_analyse_search_model", value);
            }
            EndDialog(1);
        }

        [Htmlayout.Click("#btn_cancle")]
        private void OnClickCancle()
        {
            // Cancel ends with the same result as save; the only difference is that no setting is
            // written.
            EndDialog(1);
        }

    }


}
