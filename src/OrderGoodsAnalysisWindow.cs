/*
 * Builds an order-goods analysis table from the grouping fields and data fields the user places in
 * #field_group and #field_data, each of which carries a sqlid. The sqlids become three bit masks
 * that are sent to server statistics together with the filter-bar parameters. A mode value read by
 * showOrHideBtn picks the search path. Mode 2 queries live from the currently chosen fields. Any
 * other mode first starts a server-side statistic with #btn_analyse, and a later search rebuilds
 * its columns from masks stored in DB config. Both search paths clear the list, rebuild the header
 * and template row, bind the data, and append a footer row of column totals.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using fastJSON;
using System.IO.Compression;

namespace LorreZo.Control
{
    /// <summary>
    /// Loads the order_goods.html view as a visible child window that clips its children.
    /// </summary>
    [Window(Title = "订单货品分析", Width = 960, Height = 640,
         Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
        View = "statistic/sta_advance/order_goods.html")]
    class OrderGoodsAnalysisWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set only by showOrHideBtn from local config, with a default of 2. While it is 0, before
        /// OnLoad runs, OnClickSearch takes the new (stored-statistic) path.
        /// </summary>
        private int modelType;
        protected override void OnLoad()
        {
            // Fills the trade-type property names, then presets the time range to the whole
            // current day. The date part of Session.Now gets " 00:00:00" and " 23:59:59" appended,
            // and each value is also kept in the defval attribute.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);
            var date = Session.Now.ToString("yyyy-MM-dd");
            var time_from = date + " 00:00:00";
            var time_to = date + " 23:59:59";
            Q("#time_from").SetValue(time_from, true).SetAttr("defval", time_from, true);
            Q("#time_to").SetValue(time_to, true).SetAttr("defval", time_to, true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop", string.Empty, true);
            // Must run at load so modelType and the visibility of the analyse button match the
            // saved mode before the first search.
            showOrHideBtn();
        }

        protected override void OnUnload()
        {
        }
        #region 响应事件

        #region 点击事件
        [Click("#btn_export")]
        private void OnExport()
        {
            ExportListView("#trade_list",true);
        }

        /**
         * 只是用于执行查询操作，后台不耗时
         */
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Mode 2 is live querying from the chosen fields; every other value reads the masks
            // that the last server statistic saved.
            if (modelType == 2)
            {
                OnOldClickSearch();
            }
            else
            {
                OnNewClickSearch();
            }
        }

        /// <summary>
        /// Live search. It encodes the chosen fields as bit masks, rebuilds the list columns in
        /// group-then-data order, binds the query result, and then totals every data column into a
        /// footer row.
        /// </summary>
        private void OnOldClickSearch()
        {
            // The three masks are filled inside the ForEach lambdas below, so they are captured
            // locals rather than return values.
            int maskgroup1 = 0, maskgroup2 = 0, maskdata = 0;
            var arrGroup = new List<object>();
            var arrData = new List<object>();
            ForEach((element) =>
            {

                // A field without a sqlid attribute reads as 0 and therefore sets bit 0 of
                // maskgroup1.
                var sqlId = element.AttrInt("sqlid", 0).ToInteger();

                // Group sqlids below 30 map straight to bit sqlid of maskgroup1, so sqlid 3 gives
                // value 8. Sqlids of 30 and above are shifted down by 29, so sqlid 30 gives bit 1
                // (value 2) and sqlid 31 gives bit 2 (value 4) of maskgroup2.
                if(sqlId >= 30)
                {
                    maskgroup2 |= (1 << (sqlId-29));
                }
                else
                {
                    maskgroup1 |= (1 << sqlId);
                }
             
                arrGroup.Add(element);
            }, "#field_group >[field]");
            ForEach((element) =>
            {
                var sqlId = element.AttrInt("sqlid", 0).ToInteger();
                // Data sqlids start at 42, so 42 maps to bit 0 (value 1) and 45 to bit 3 (value
                // 8).
                maskdata |= (1 << (sqlId - 42));
                arrData.Add(element);
            }, "#field_data >[field]");

            // This checks the raw child counts of both containers after the masks are built. If
            // either is empty the user is alerted and the list is left untouched.
            var subGroupHfCount = Q("#field_group").ChildrenCount;
            var subDataHfCount = Q("#field_data").ChildrenCount;
            if (subGroupHfCount <= 0 || subDataHfCount <= 0)
            {
                Alert("请选择要查询的字段");
                return;
            }

            //清空列表
            var rowTr = Q("table.temp > tr");
            // The temp table row is the template for the totals footer. It is emptied so its cells
            // can be rebuilt to match the new column set.
            if (rowTr != null) rowTr.Clear(true);
            var someHead = Q("#trade_list >tr.header");
            if (someHead != null) someHead.Clear(true);
            // Drops the data rows of the previous search.
            Q("#trade_list").ListViewClear();

            // Group columns come first, then data columns, so header cells and template cells line
            // up by index. Template cells of group columns get a group_by attribute, which the
            // totals pass uses to skip them.
            foreach (Element element in arrGroup)
            {
                //添加列表
                var field = element.Attr("field");
                var headText = element.GetText();
                var hfTd = new Element("td", headText);
                hfTd.SetAttr("hf", field);
                someHead.Append(hfTd, true);
                var newEle = new Element("td", string.Empty);
                //计算需要的字段
                newEle.SetAttr("field", field);
                newEle.SetAttr("group_by", string.Empty);
                rowTr.Append(newEle, true);
            }
            foreach (Element element in arrData)
            {
                //添加列表
                var field = element.Attr("field");
                var headText = element.GetText();
                var hfTd = new Element("td", headText);
                hfTd.SetAttr("hf", field);
                someHead.Append(hfTd, true);
                var newEle = new Element("td", string.Empty);
                //计算需要的字段
                newEle.SetAttr("field", field);
                rowTr.Append(newEle, true);
            }

            // Starts from the [qp] inputs inside .flat_bar and adds the three masks under the
            // names the server statement expects.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            param.Add("maskgroup1", maskgroup1);
            param.Add("maskgroup2", maskgroup2);
            param.Add("maskdata", maskdata);
            //根据条件查询数据
            Q("#trade_list").DbBind("statistic.AdvanceAnalysisStatistic.orderGoodsAnalysis", param);//tb_advance

            //计算合计值、对null值转换为’’
            var tb_advance = Q("#trade_list");
            // Child 0 of the list is the header row, so the totals loop starts at 1. Each data row
            // is assumed to hold group plus data cells, as many as there are columns.
            var tb_advance_count = tb_advance.ChildrenCount;
            var everyColumLenth = subGroupHfCount + subDataHfCount;
            //合计tr模板
            var sum_0 = rowTr.Clone();

            // Maps each data field to its running total, kept as text. The first value is stored
            // exactly as the cell shows it. If that first value is "无权限", the column is never
            // summed and the text is shown in the footer. Later values are added as decimals, so
            // "3" followed by "4.5" becomes "7.5".
            Dictionary<string, string> sum_1 = new Dictionary<string, string>();//合计
            for (var i = 1; i < tb_advance_count; i++)
            {
                var tri = tb_advance.Child(i);
                for (var j = 0; j < everyColumLenth; j++)
                {
                    var td = tri.Child(j);
                    if (td.AttrExists("group_by"))
                    {
                        continue;
                    }
                    var column_name = td.Attr("field");
                    if (sum_1.ContainsKey(column_name))
                    {
                        if (sum_1[column_name].Equals("无权限"))
                        {
                            continue;
                        }
                        sum_1[column_name] = (sum_1[column_name].ToDecimal(0) + td.GetText().ToDecimal(0)).ToString();
                    }
                    else
                    {
                        sum_1[column_name] = td.GetText();
                    }
                }
            }
            //添加到列表
            for (var i = 0; i < everyColumLenth; i++)
            {
                var td = sum_0.Child(i);
                if (td.AttrExists("group_by"))
                {
                    continue;
                }
                var column_name = td.Attr("field");
                if (sum_1.Count > 0)
                {
                    td.SetText(sum_1[column_name]);
                }

            }
            // The template tfoot is cleared and then cloned, so the template itself stays empty
            // for the next search. Only the clone holding the totals row is appended at the end of
            // the list.
            var tfoot = Q("table.temp > tfoot");
            tfoot.Clear(true);
            var mfoot = tfoot.Clone();
            mfoot.Append(sum_0, true);
            Q("#trade_list").Append(mfoot, true);
        }

        /// <summary>
        /// Stored-statistic search. It reads the masks saved in DB config and uses them to select
        /// fields from the hidden full field lists, so the columns follow the last statistic run
        /// rather than the current selection. The defaults 2, 0 and 1 stand for sqlid 1 as the
        /// group and sqlid 42 as the data field.
        /// </summary>
        private void OnNewClickSearch()
        {
            long index = 1;
            int groupLength = 0;
            int dataLength = 0;
            var maskgroup1 = DB.Cfg.Get("sta_order_goods_analysis_group_mask1", 2);
            var maskgroup2 = DB.Cfg.Get("sta_order_goods_analysis_group_mask2", 0);
            var maskdata = DB.Cfg.Get("sta_order_goods_analysis_data_mask", 1);
            // A zero data mask, or no group bit in either group mask, means no statistic has been
            // stored yet.
            if(maskdata <= 0 || (maskgroup1 <= 0 && maskgroup2 <=0))
            {
                Alert("请先执行统计");
                return;
            }
            var arrGroup = new List<object>();
            var arrData = new List<object>();
            // Group bits start at bit 1 in both group masks, so shifting right by one makes bit k
            // match the k-th element (from 0) of the hidden list. The default 2 becomes 1, which
            // selects only the first element. The shifted values are the ones sent to the server
            // below.
            maskgroup1 >>= 1;
            ForEach((element) =>
            {
                if ((maskgroup1 & index) != 0)
                {
                    arrGroup.Add(element);
                    groupLength++;
                }
                index <<= 1;
            }, "#field_ungroup1_hide >[field]");
            // index is reset before each hidden list. Inside the maskgroup2 branch it is reset
            // again at the end, so the data list always starts at bit 0.
            index = 1;
            if(maskgroup2 != 0)
            {
                maskgroup2 >>= 1;
                ForEach((element) =>
                {
                    if ((maskgroup2 & index) != 0)
                    {
                        arrGroup.Add(element);
                        groupLength++;
                    }
                    index <<= 1;
                }, "#field_ungroup2_hide >[field]");
                index = 1;
            }
            
            // The data mask is not shifted because data bit 0 already stands for sqlid 42.
            if(maskdata != 0)
            {
                ForEach((element) =>
                {
                    if ((maskdata & index) != 0)
                    {
                        arrData.Add(element);
                        dataLength++;
                    }
                    index <<= 1;
                }, "#field_undata_hide >[field]");
            }
            //清空列表
            var rowTr = Q("table.temp > tr");
            if (rowTr != null) rowTr.Clear(true);
            var someHead = Q("#trade_list >tr.header");
            if (someHead != null) someHead.Clear(true);
            Q("#trade_list").ListViewClear();

            foreach (Element element in arrGroup)
            {
                //添加列表
                var field = element.Attr("field");
                var headText = element.GetText();
                var hfTd = new Element("td", headText);
                hfTd.SetAttr("hf", field);
                someHead.Append(hfTd, true);
                var newEle = new Element("td", string.Empty);
                //计算需要的字段
                newEle.SetAttr("field", field);
                newEle.SetAttr("group_by", string.Empty);
                rowTr.Append(newEle, true);
            }
            foreach (Element element in arrData)
            {
                //添加列表
                var field = element.Attr("field");
                var headText = element.GetText();
                var hfTd = new Element("td", headText);
                hfTd.SetAttr("hf", field);
                someHead.Append(hfTd, true);
                var newEle = new Element("td", string.Empty);
                //计算需要的字段
                newEle.SetAttr("field", field);
                rowTr.Append(newEle, true);
            }

            var param = this.ToQueryParam(".flat_bar", "[qp]");
            param.Add("maskgroup1", maskgroup1);
            param.Add("maskgroup2", maskgroup2);
            param.Add("maskdata", maskdata);
            //根据条件查询数据
            Q("#trade_list").DbBind("statistic.AdvanceAnalysisStatistic.newOrderGoodsAnalysis", param);//tb_advance

            //计算合计值、对null值转换为’’
            var tb_advance = Q("#trade_list");
            var tb_advance_count = tb_advance.ChildrenCount;
            // Uses the counts taken from the masks, because here the columns come from the hidden
            // lists and not from #field_group and #field_data.
            var everyColumLenth = groupLength + dataLength;
            //合计tr模板
            var sum_0 = rowTr.Clone();

            // Every cell, including the first one of each column, is parsed to a decimal. Two rows
            // reading "3" and "4.5" total 7.5. Unlike the live path, no text marker is checked.
            Dictionary<string, decimal> sum_1 = new Dictionary<string, decimal>();//合计
            for (var i = 1; i < tb_advance_count; i++)
            {
                var tri = tb_advance.Child(i);
                for (var j = 0; j < everyColumLenth; j++)
                {
                    var td = tri.Child(j);
                    if (td.AttrExists("group_by"))
                    {
                        continue;
                    }
                    var column_name = td.Attr("field");
                    if (sum_1.ContainsKey(column_name))
                    {
                        sum_1[column_name] += td.GetText().ToDecimal(0);                        
                    }
                    else
                    {
                        sum_1[column_name]= td.GetText().ToDecimal(0);
                    }
                }
            }
            //添加到列表
            for (var i = 0; i < everyColumLenth; i++)
            {
                var td = sum_0.Child(i);
                if (td.AttrExists("group_by"))
                {
                    continue;
                }
                var column_name = td.Attr("field");
                if (sum_1.Count > 0)
                {
                    td.SetText(sum_1[column_name].ToString());
                }
            }
            var tfoot = Q("table.temp > tfoot");
            tfoot.Clear(true);
            var mfoot = tfoot.Clone();
            mfoot.Append(sum_0, true);
            Q("#trade_list").Append(mfoot, true);
        }
        /// <summary>
        /// Saves the current selection as a field-to-sqlid map for every div[field] under
        /// #sel_fields. Dictionary.Add throws if the same field appears twice.
        /// </summary>
        public Dictionary<string, object> GetLayoutData()
        {
            var customData = new Dictionary<string, object>();
            ForEach((e) =>
            {
                var field = e.Attr("field");
                var sqlId = e.Attr("sqlid");
                customData.Add(field, sqlId);
            }, "#sel_fields div[field]");
            return customData;
        }

        /// <summary>
        /// Restores a saved selection. It first moves every selected field back to the unselected
        /// lists, then moves each saved field out of them again in the map's enumeration order. A
        /// null map falls back to OnDefaultForm.
        /// </summary>
        public void ReloadLayout(IDictionary<string, object> jsonDictionary)
        {
            var fieldUnGroup = Q("#field_ungroup");
            var fieldUnData = Q("#field_undata");
            var fieldGroup = Q("#field_group");
            var fieldData = Q("#field_data");
            OnOriginalForm();
            if (jsonDictionary != null)
            {
                jsonDictionary.ForEach((pair) =>
                {
                    var key = pair.Key;
                    var value = pair.Value.ToInteger();
                    // Sqlids of 42 and above are data fields, matching the 42 offset used for
                    // maskdata. Everything else goes to the group list.
                    if (value > 41)
                    {
                        var uData = fieldUnData.Q(string.Format("[field={0}]", key));
                        // The move is skipped when the field is not in the unselected list or is
                        // already in #field_group. When it goes ahead, a fresh div with the same
                        // text, field and sqlid is appended and the unselected copy is destroyed.
                        if (uData != null && !fieldGroup.Exists(string.Format("[field={0}]", key)))
                        {
                            var node = new Element("div", uData.Text);
                            node.SetAttr("field", key).SetAttr("sqlid", value);
                            fieldData.Append(node);
                            uData.Destroy(true, true);
                        }
                    }
                    else
                    {
                        var uGroup = fieldUnGroup.Q(string.Format("[field={0}]", key));
                        if (uGroup != null && !fieldGroup.Exists(string.Format("[field={0}]", key)))
                        {
                            var node = new Element("div", uGroup.Text);
                            node.SetAttr("field", key).SetAttr("sqlid", value);
                            fieldGroup.Append(node);
                            uGroup.Destroy(true, true);
                        }
                    }

                });
            }
            else
            {
                OnDefaultForm();
            }
        }
        /// <summary>
        /// 清空对话框中的过滤规格
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [MouseClick("#spec_txt")]
        private void OnMouseClearGoodsInfo(Element e, MouseArguments evt)
        {
            // Only a click on the field's icon clears it. Both the hidden id list and the
            // displayed count text are reset.
            if (!evt.IsOnIcon) return;
            Q("#contain_spec").SetValue(string.Empty, true);
            Q("#spec_txt").SetValue(string.Empty, true);
        }
        /// <summary>
        /// 清空对话框中的规格换算
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [MouseClick("#not_spec_txt")]
        private void OnMouseClearUnGoodsInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon) return;
            Q("#not_spec_txt").SetValue(string.Empty, true);
            Q("#not_contain_spec").SetValue(string.Empty, true);
        }
        /// <summary>
        /// 包含的规格
        /// </summary>
        [Click("#btn_contain_spec")]
        private void OnClickContainSpec()
        {
            // Turns the stored comma-separated goods ids into a list. Empty entries are dropped,
            // so "5,,7" gives [5, 7]. The list is passed to the goods picker, and the ids are read
            // back from the same params object.
            string json = Q("#contain_spec").StringValue;
            List<int> curMainGoods = new List<int>();
            if (json.ToString() != string.Empty)
            {
                json = json.ToString();
                var jsonEncoder = json.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (jsonEncoder != null)
                {
                    foreach (var p in jsonEncoder)
                    {
                        curMainGoods.Add(p.ToInteger());
                    }
                }
            }
            var selectGoodsParam = new TradeSelectGoodsParams {curTargetIds = curMainGoods,showOnly = true};
            var ret = DoModal<TradeSelectGoodsWindow, TradeSelectGoodsParams>(null, selectGoodsParam);
           //boolexpr是否选中
            if (ret == 1)
            {
                string goodsId = string.Join(",", selectGoodsParam.curTargetIds);
                var describe = string.Empty;
                if (selectGoodsParam.curTargetIds.Count > 0)
                {
                    describe = selectGoodsParam.curTargetIds.Count.ToString() + "种";
                    
                }
                Q("#spec_txt").SetValue(describe, true);
                Q("#contain_spec").SetValue(goodsId, true);
            }
            else
            {
                // On cancel the display text is cleared only when no ids are stored, so an
                // existing selection keeps its label.
                if (Q("#contain_spec").StringValue == string.Empty)
                {
                    Q("#spec_txt").SetValue(string.Empty, true); 
                }
                
            }
        }

        /// <summary>
        /// 不包含的规格
        /// </summary>
        [Click("#btn_not_contain_spec")]
        private void OnClickNotContainSpec()
        {
            // Same flow as the include filter, but with isContain set to false. Ids are parsed
            // with int.Parse, which throws FormatException on non-numeric text.
            string json = Q("#not_contain_spec").Value.ToString();
            List<int> curMainGoods = new List<int>();
            if (json != string.Empty)
            {
                 json = json.ToString();
                 var jsonEncoder = json.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                 if (jsonEncoder != null)
                 {
                     foreach (var p in jsonEncoder)
                     {
                         curMainGoods.Add(int.Parse(p));
                     }
                 }
                 else
                 {
                     curMainGoods = null;
                 }
            }
            
            
            var selectGoodsParam = new TradeSelectGoodsParams { curTargetIds = curMainGoods,showOnly = true,isContain = false};
            var ret = DoModal<TradeSelectGoodsWindow, TradeSelectGoodsParams>(null, selectGoodsParam);
            //boolexpr是否选中
            if (ret == 1)
            {
                string goodsId = string.Join(",", selectGoodsParam.curTargetIds);
                var describe = string.Empty;
                if (selectGoodsParam.curTargetIds.Count > 0)
                {
                    describe = selectGoodsParam.curTargetIds.Count.ToString() + "种";

                }
                Q("#not_spec_txt").SetValue(describe, true);
                Q("#not_contain_spec").SetValue(goodsId, true);
            }
            else
            {
                if (Q("#not_contain_spec").Value.ToString() == string.Empty)
                {
                    Q("#not_spec_txt").SetValue(string.Empty, true);
                }

            }
        }

        #endregion

        #region 功能方法
        /// <summary>
        /// Moves every selected group and data field back to its unselected list by appending a
        /// clone and marking the original with bDeleted.
        /// </summary>
        private void OnOriginalForm()
        {
            var fieldUnGroup = Q("#field_ungroup");
            var fieldUnData = Q("#field_undata");
            var fieldGroup = Q("#field_group");
            var fieldData = Q("#field_data");
            fieldGroup.ForEach((e) =>
            {
                var element = e.Clone();
                fieldUnGroup.Append(element, true);
                e.SetAttr("bDeleted", 1,true);
            }, " div[field]");
            fieldData.ForEach((e) =>
            {
                var element = e.Clone();
                fieldUnData.Append(element, true);
                e.SetAttr("bDeleted", 1,true);
            }, "div[field]");
            //GC
            var nodes_data = A("#field_data div[bDeleted]");
            if (nodes_data != null)
            {
                nodes_data.ForEach((e) =>
                {
                    e.Destroy(true, true);
                });
            }
            var nodes_group = A("#field_group div[bDeleted]");
            if (nodes_group != null)
            {
                nodes_group.ForEach((e) =>
                {
                    e.Destroy(true, true);
                });
            }
        }
        /// <summary>
        /// Resets the selection to group by picker_id (sqlid 1) and sum num (sqlid 42). These match
        /// the defaults of the stored-statistic masks, 2 and 1.
        /// </summary>
        public void OnDefaultForm()
        {
            var fieldUnGroup = Q("#field_ungroup");
            var fieldUnData = Q("#field_undata");
            var fieldGroup = Q("#field_group");
            var fieldData = Q("#field_data");
            Dictionary<string, object> defaultFieldGroup = new Dictionary<string, object>
            {
                {"picker_id",1}
            };
            Dictionary<string, object> defaultFieldData = new Dictionary<string, object>
            {
                {"num",42}
            };
            OnOriginalForm();
            foreach (KeyValuePair<string, object> kvp in defaultFieldGroup)
            {
                var key = kvp.Key;
                var value = kvp.Value.ToInteger();
                // After OnOriginalForm neither default is selected, so both are always moved. This
                // requires the field to exist in the unselected list, because uGroup is used
                // without a null check.
                var uData = fieldGroup.Q(string.Format("[field={0}]", key));
                if (uData == null)
                {
                    var uGroup = fieldUnGroup.Q(string.Format("[field={0}]", key));
                    var node = new Element("div", uGroup.Text);
                    node.SetAttr("field", key).SetAttr("sqlid", value);
                    fieldGroup.Append(node);
                    uGroup.Destroy(true, true);
                }
            }
            foreach (KeyValuePair<string, object> kvp in defaultFieldData)
            {
                //按选择框的排列顺序进行增加
                var key = kvp.Key;
                var value = kvp.Value.ToInteger();
                var uData = fieldData.Q(string.Format("[field={0}]", key));
                if (uData == null)
                {
                    var uGroup = fieldUnData.Q(string.Format("[field={0}]", key));
                    var node = new Element("div", uGroup.Text);
                    node.SetAttr("field", key).SetAttr("sqlid", value);
                    fieldData.Append(node);
                    uGroup.Destroy(true, true);
                }
            }
        }
        /// <summary>
        /// 统计
        /// </summary>
        [Click("#btn_analyse")]
        private void OnClickCollect()
        {
            // Builds the masks and columns exactly like the live search, but binds no data. It
            // asks the server to start the statistic and reports only whether the start succeeded.
            int maskgroup1 = 0, maskgroup2 = 0, maskdata = 0;
            var arrGroup = new List<object>();
            var arrData = new List<object>();
            ForEach((element) =>
            {

                var sqlId = element.AttrInt("sqlid", 0).ToInteger();

                if (sqlId >= 30)
                {
                    maskgroup2 |= (1 << (sqlId - 29));
                }
                else
                {
                    maskgroup1 |= (1 << sqlId);
                }

                arrGroup.Add(element);
            }, "#field_group >[field]");
            ForEach((element) =>
            {
                var sqlId = element.AttrInt("sqlid", 0).ToInteger();
                maskdata |= (1 << (sqlId - 42));
                arrData.Add(element);
            }, "#field_data >[field]");

            var subGroupHfCount = Q("#field_group").ChildrenCount;
            var subDataHfCount = Q("#field_data").ChildrenCount;
            if (subGroupHfCount <= 0 || subDataHfCount <= 0)
            {
                Alert("请选择要查询的字段");
                return;
            }

            //清空列表
            var rowTr = Q("table.temp > tr");
            if (rowTr != null) rowTr.Clear(true);
            var someHead = Q("#trade_list >tr.header");
            if (someHead != null) someHead.Clear(true);
            Q("#trade_list").ListViewClear();

            foreach (Element element in arrGroup)
            {
                //添加列表
                var field = element.Attr("field");
                var headText = element.GetText();
                var hfTd = new Element("td", headText);
                hfTd.SetAttr("hf", field);
                someHead.Append(hfTd, true);
                var newEle = new Element("td", string.Empty);
                //计算需要的字段
                newEle.SetAttr("field", field);
                newEle.SetAttr("group_by", string.Empty);
                rowTr.Append(newEle, true);
            }
            foreach (Element element in arrData)
            {
                //添加列表
                var field = element.Attr("field");
                var headText = element.GetText();
                var hfTd = new Element("td", headText);
                hfTd.SetAttr("hf", field);
                someHead.Append(hfTd, true);
                var newEle = new Element("td", string.Empty);
                //计算需要的字段
                newEle.SetAttr("field", field);
                rowTr.Append(newEle, true);
            }

            var param = this.ToQueryParam(".flat_bar", "[qp]");
            param.Add("maskgroup1", maskgroup1);
            param.Add("maskgroup2", maskgroup2);
            param.Add("maskdata", maskdata);

            var ret = "连接超时";
            // The call runs inside a DB.Protect scope. A returned "ok" means the server has
            // started the statistic; any other returned text is shown to the user as is.
            using (DB.Protect(true, 180000))
            {
                ret = (string)DB.Call("statistic.AdvanceAnalysisStatistic.startStaOrderGoodsAnalysis", param);
            }

            if (ret == "ok")
            {
                Alert("服务器已开始数据统计，此操作较为耗时，请注意消息提示！");
            }
            else
            {
                Alert(ret);
            }
        }
        /// <summary>
        /// 显示开窗自定义查询模式
        /// </summary>
        [Click("#search_model")]
        private void OnClickSearchModel()
        {
            // Opens the search-mode dialog with 2, then re-reads the mode so the buttons and the
            // next search follow any change.
            DoModal<CustomSearchModelWinodow, int>(null, 2);
            showOrHideBtn();
        }
        /// <summary>
        /// 获取统计方式并显示对应按钮
        /// </summary>
        private void showOrHideBtn()
        {
            // Mode 2 hides #btn_analyse and #message because live queries need no server
            // statistic. Any other value shows both.
            modelType = LDB.Cfg.Get("order_goods_analyse_search_model", 2);
            if (modelType == 2)
            {
                // 查询模式-实时查询
                Q("#btn_analyse").SetStyleAttr("display", "none");
                Q("#message").SetStyleAttr("display", "none");
            }
            else
            {
                //显示查询模式
                Q("#btn_analyse").SetStyleAttr("display", "block");
                Q("#message").SetStyleAttr("display", "block");
            }
        }
        #endregion
        #endregion
    }
}
