/*
 * Two dialogs for one target's logistics fee templates: one copies a template to another carrier,
 * the other edits a template made of area blocks, each holding a chain of weight bands. The editor
 * loads rows from the queryByLogistics query, groups adjacent rows with the same area into one
 * .content block, and places each row's band under the block whose data-postage_id matches it.
 * Edits mark their block with a "change" attribute, and stored areas that are removed collect in
 * deleteArea. OnSave reads only marked blocks plus deleteArea, checks the bands, and sends
 * everything in one oldUpdateByLogistics call. The mode fixed in OnLoad decides whether the
 * logistics_id or the new_logistics_id field is read and written.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;

using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Arguments for the copy dialog; ModelId, TargetId and isDef are passed unchanged to both copy
    /// calls in OnClickOk.
    /// </summary>
    class LogisticsCopyParams
    {
        public int TargetId;
        public int ModelId;
        public bool isDef;
    }

    /// <summary>
    /// Dialog that copies a fee template under a new name to the carrier picked in
    /// #logistics_by_fx_new, and asks the user before making a second, confirmed call if the first
    /// call returns a message.
    /// </summary>
    [Window(View = "fenxiao/fenxiao/logistics/copy_fenxiao_logistics_postage.html",
    Title = "复制物流资费模板", Style = Style.WS_BORDER | Style.WS_DLGFRAME,
    Width = 400, Height = 200)]
    class CopyFenxiaoLogisticsPostageWindow : BaseWindow<LogisticsCopyParams>
    {
        /// <summary>
        /// Fills the carrier list once when the dialog opens, so the select matches the initial
        /// logistics type before any change event fires.
        /// </summary>
        protected override void OnLoad()
        {
            OnSelectChangeLogisticsType();
        }

        [SelectChanged("#logistics_type")]
        private void OnSelectChangeLogisticsType()
        {
            // Reloads the carrier options for the chosen logistics_type from a named query, then
            // clears the value so no carrier from the previous list stays picked.
            Q("#logistics_by_fx_new").DbBindSelect("setting.Logistics.salesAllOrderByMainLogisticsWithInfoByLogisticsType", Q("[field='logistics_type']").GetValue());
            Q("[field='logistics_by_fx_new']").SetValue(string.Empty,true);
        }

        [Click("#btn_ok")]
        private void OnClickOk()
        {
             // The first call passes false as its fifth argument. An empty or null reply means the
             // copy is done; any other text is shown to the user as a question.
             string msg = (string)DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.copyLogisticsFeeByFx",
                args.ModelId, Q("[field='model_name']").GetValue(), Q("[field='logistics_by_fx_new']").GetValue(), args.TargetId, false, args.isDef);
            if (string.IsNullOrEmpty(msg))
            {
                Alert("复制成功！");
            }
            else
            {
                // Declining returns without a second call and leaves the dialog open; accepting
                // repeats the same call with true in that argument.
                if (!Confirm(msg)) return;
                string msg2 = (string)DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.copyLogisticsFeeByFx",
                    args.ModelId, Q("[field='model_name']").GetValue(), Q("[field='logistics_by_fx_new']").GetValue(), args.TargetId, true, args.isDef);
                // A non-empty second reply shows no message, but the dialog still closes below.
                if (string.IsNullOrEmpty(msg2))
                {
                    Alert("复制成功！");
                }
            }
            // Reached after a first-call success or after the confirmed second call, and closes
            // the dialog with result 1.
            EndDialog(1);

        }
    }

    /// <summary>
    /// Editor for one target's postage template for one carrier; it extends
    /// LogisticsPostageNewWindow and reads args.TargetId, args.LogisticsId and args.isNewLogistics.
    /// </summary>
    [Window(View = "fenxiao/fenxiao/logistics/logistics_postage_new.html",
    Title = "物流资费编辑", Style = Style.WS_BORDER | Style.WS_DLGFRAME,
    Width = 1340, Height = 700)]
    class FenxiaoLogisticsPostageNewWindow : Control.LogisticsPostageNewWindow
    {
        private int targetId = 0;
        /// <summary>
        /// True when each area block picks its own trunc_mode; false when the single shared
        /// trunc_mode value applies to every block at save.
        /// </summary>
        private bool diffTruncMode = false;
        /// <summary>
        /// Read from the logistics_match_mode setting and forced to 3 when fx_logistics_fee_by_fx
        /// is set. Mode 3 moves loading and saving to the new_logistics_id field.
        /// </summary>
        private int curMatchMode = 0;
        private bool isByFx = false;
        /// <summary>
        /// Carrier currently loaded in by-fx mode; used to restore the select when the user cancels
        /// a carrier switch.
        /// </summary>
        private int logisticsId = 0;
        /// <summary>
        /// Original area paths of stored blocks removed in this session, joined with "&amp;". The
        /// value "n" means none, and OnSave checks against it.
        /// </summary>
        private string deleteArea = "n";
        /// <summary>
        /// Name of the field that holds the carrier, switched in OnLoad for mode 3.
        /// </summary>
        private String logisticsField = "logistics_id";

        protected override void OnLoad()
        {

            curMatchMode = DB.Cfg.Get("logistics_match_mode", 0);
            isByFx = DB.Cfg.Get("fx_logistics_fee_by_fx", false);
            // The by-fx setting overrides whatever match mode is configured.
            if (isByFx)
            {
                curMatchMode = 3;
            }
            targetId = args.TargetId;
            // Mode 3 hides the plain carrier select and shows the by-fx one.
            if (curMatchMode == 3)
            {
                Q("#logistics").SetStyleAttr("display", "none");
                Q("#logistics_by_fx").SetStyleAttr("display", "block");
                logisticsField = "new_logistics_id";
            }
            // For an existing carrier, the matching select is preset to it and disabled.
            if (!args.isNewLogistics)
            {
                logisticsId = args.LogisticsId;
                Q(string.Format("[field={0}]", logisticsField)).SetValue(args.LogisticsId);
                Q(string.Format("[field={0}]", logisticsField)).SetState(ElementState.STATE_DISABLED);
            }
            Dictionary<string, Object> parm = new Dictionary<string, Object>();
            parm["target_id"] = targetId;
            parm["logistics_id"] = args.LogisticsId;
            RowSet rowSet = DB.Rows("fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics", parm);
            // Truncation settings come from the first row only, and trunc_scheme 1 means per-area
            // mode. With no rows, the page keeps its defaults.
            if (rowSet != null && rowSet.Count > 0)
            {
                diffTruncMode = rowSet[0]["diff_trunc_mode"].ToBool();
                A(".trunc_mode_wrap").ForEach((e) => e.SetStyleAttr("display", diffTruncMode ? "block" : "none"));
                Q("[field=trunc_scheme]").SetValue(diffTruncMode ? 1 : 0);
                Q("#trunc_mode_select").SetStyleAttr("display", !diffTruncMode ? "block" : "none");
                Q("[field=trunc_mode]").SetValue(rowSet[0]["trunc_mode"]);
            }


            //根据模板构造行
            Element content_template = Q("#logistics_content_template > div");
            Element content_rule_template = Q("#content_rule_template > div");

            //行数据填充
            string tabKey = "-1";
            // Rows of one area are expected to be adjacent. A new block starts whenever area
            // differs from the previous row, and the "-1" start value of tabKey forces a block for
            // the first row.
            foreach (Row logistics_item in rowSet)
            {
                // The "0.####" format keeps up to four decimals and drops trailing zeros, so
                // 1.5000 shows as "1.5" and 2.00 as "2".
                logistics_item["weight_begin"] = string.Format("{0:0.####}", logistics_item["weight_begin"]);
                logistics_item["weight_end"] = string.Format("{0:0.####}", logistics_item["weight_end"]);
                logistics_item["first_weight"] = string.Format("{0:0.####}", logistics_item["first_weight"]);
                logistics_item["first_fee"] = string.Format("{0:0.####}", logistics_item["first_fee"]);
                logistics_item["additional_weight"] = string.Format("{0:0.####}", logistics_item["additional_weight"]);
                logistics_item["additional_fee"] = string.Format("{0:0.####}", logistics_item["additional_fee"]);
                Object postage_id = logistics_item["postage_id"];
                //判断是否需要载入头行
                if (tabKey != logistics_item["area"].ToString())
                {
                    tabKey = logistics_item["area"].ToString();
                    // The raw path stays in tabKey for data storage below; the bound area field
                    // shows only the parsed text.
                    logistics_item["area"] = LogisticsMatchFeeNewWindow.parseArea(tabKey);
                    //需要载入头行
                    Element new_content = content_template.Clone();
                    //载入资费模板默认区域，需完全配置
                    Q("#logistics_fee_list").Append(new_content, true);
                    //载入数据
                    new_content.Bind(logistics_item, null, null);
                    // The postage_id becomes the block's data-postage_id, which the selector below
                    // uses to find where each band goes.
                    new_content.SetData("postage_id", postage_id, true);
                    // originArea keeps the stored path, so a later area edit or deletion can still
                    // send the path the block was stored under.
                    new_content.Q("[field=area]").SetData("area", tabKey, true).SetData("originArea", tabKey, true);

                }
                //载入过滤数据
                Element new_content_rule = content_rule_template.Clone();
                //实例话一条资费档位信息
                Element new_content_rule_list = Q(string.Format(".content[data-postage_id={0}]>.content-rule-list", postage_id));
                //载入资费档位模板
                new_content_rule_list.Append(new_content_rule, true);
                // Every row, including the one that opened a block, adds one band under the block
                // whose data-postage_id equals its own postage_id.
                new_content_rule.Bind(logistics_item, null, null);

            }
        }




        /// <summary>
        /// Switching trunc_scheme toggles the per-block trunc_mode selects, in the template too so
        /// later added areas match. It also marks every block changed, because the source of each
        /// block's saved trunc_mode changes.
        /// </summary>
        [SelectChanged("[field=trunc_scheme]")]
        private void OnChangeType(Element e)
        {
            diffTruncMode = e.BoolValue;
            A("#logistics_fee_list .trunc_mode_wrap, #logistics_content_template .trunc_mode_wrap").ForEach((t) => t.SetStyleAttr("display", diffTruncMode ? "block" : "none"));
            Q("#trunc_mode_select").SetStyleAttr("display", !diffTruncMode ? "block" : "none");
            A("#logistics_fee_list .content").ForEach((contentItem) =>
                {
                    if (!contentItem.AttrExists("change")) contentItem.SetAttr("change", string.Empty, true);
                });
        }

        /// <summary>
        /// Collects every area path on the page into disabledArea for the area picker, then adds a
        /// new block with one band starting at weight 0.
        /// </summary>
        [Click("#btn_add_area")]
        private void OnClickAddArea()
        {
            var disabledArea = "n";
            A("#logistics_fee_list .content [field='area']").ForEach((ele) =>
            {
                String area_path = ele.GetData("area", string.Empty);
                // Each path is followed by "&", so paths "a" and "b" give "a&b&", and a block with
                // no path adds a bare "&". With no blocks on the page, the value stays "n".
                if (disabledArea == "n")
                {
                    if (area_path == string.Empty)
                    {
                        disabledArea = "&";
                    }
                    else
                    {
                        disabledArea = area_path + "&";
                    }
                }
                else
                {
                    if (area_path == string.Empty)
                    {
                        disabledArea += "&";
                    }
                    else
                    {
                        disabledArea = disabledArea + area_path + "&";
                    }
                }
            });
            //请求区域选择
            ChooseAreaParams param = new ChooseAreaParams() { area = "n", disabledArea = disabledArea };
            // On cancel nothing is added. The new block has no postage_id or originArea data, and
            // OnSave only picks it up after an edit gives it the change attribute.
            if (this.DoModal<ChooseAreaWindow, ChooseAreaParams>(null, param) != IDOK) return;

            //创建一个行内容节点
            Element newLogisticsFeeList = Q("#logistics_content_template>div").Clone();
            Q("#logistics_fee_list").Append(newLogisticsFeeList, true);
            //创建范围显示
            newLogisticsFeeList.Q("[field=area]").SetData("area", param.area, true).SetText(LogisticsMatchFeeNewWindow.parseArea(param.area), true);
            //创建资费配置行
            Element newContentRuleDiv = Q("#content_rule_template>div").Clone();
            newLogisticsFeeList.Q(".content-rule-list").Append(newContentRuleDiv, true);
            //补全信息
            newLogisticsFeeList.Field("weight_begin").SetValue(0, true);

        }


        /// <summary>
        /// Changes the area of an existing block. Its own path is left out of disabledArea and
        /// passed as the picker's starting area, so it can be chosen again.
        /// </summary>
        [Click(".area-edit")]
        private void OnClickAddArea(Element e)
        {
            Element item = e.Parent.Field("area");
            String area_path = item.GetData("area", string.Empty);
            //获取全部存在区域
            var disabledArea = "n";
            A("#logistics_fee_list .content [field='area']").ForEach((ele) =>
            {
                if (ele != item)
                {
                    String area_path_temp = ele.GetData("area", string.Empty);
                    if (disabledArea == "n")
                    {
                        if (area_path_temp == string.Empty)
                        {
                            disabledArea = "&";
                        }
                        else
                        {
                            disabledArea = area_path_temp + "&";
                        }
                    }
                    else
                    {
                        if (area_path_temp == string.Empty)
                        {
                            disabledArea += "&";
                        }
                        else
                        {
                            disabledArea = disabledArea + area_path_temp + "&";
                        }
                    }
                }
            });
            //请求区域选择
            ChooseAreaParams param = new ChooseAreaParams() { area = area_path, disabledArea = disabledArea };
            // Only data "area" is replaced and originArea keeps the stored path, so OnSave sends
            // both the new path and the old one.
            if (this.DoModal<ChooseAreaWindow, ChooseAreaParams>(null, param) != IDOK) return;
            //修改area
            item.SetData("area", param.area, true).SetText(LogisticsMatchFeeNewWindow.parseArea(param.area), true);
            //行标记为需要修改
            ChangeEdit(e);
        }

        /// <summary>
        /// Appends a band to the clicked block, and the new band's weight_begin copies the previous
        /// band's weight_end so bands chain. After a 0-2 band, the new one starts at 2.
        /// </summary>
        [Click("#add_row")]
        private void OnClickAddItemRow(Element e)
        {
            //创建资费配置行
            Element newContentRuleDiv = Q("#content_rule_template>div").Clone();
            e.SelectParent(".content-rule-list").Append(newContentRuleDiv, true);
            Element oldContentRuleDiv = newContentRuleDiv.Prev();
            // If there is no previous band, the template's own weight_begin stays.
            if (oldContentRuleDiv == null) return;
            Object weight_end = oldContentRuleDiv.Field("weight_end").GetValue();
            //补全信息
            newContentRuleDiv.Field("weight_begin").SetValue(weight_end, true);
        }

        /// <summary>
        /// A weight_end edit marks its block changed and rewrites only the next band's
        /// weight_begin; bands after that are not touched.
        /// </summary>
        [EditValueChanged("[field='weight_end']")]
        private void ChangeNextWeightBegin(Element e)
        {
            Object weight_end = e.GetValue();
            Element thisContentRuleDiv = e.SelectParent(".content-rule");
            Element thisLogisticsFeeListDiv = e.SelectParent(".content");
            if (!thisLogisticsFeeListDiv.AttrExists("change")) thisLogisticsFeeListDiv.SetAttr("change", string.Empty, true);
            if (thisContentRuleDiv.Next() == null) return;
            Element nextContentRuleDiv = thisContentRuleDiv.Next();
            nextContentRuleDiv.Field("weight_begin").SetValue(weight_end, true);
        }

        /// <summary>
        /// Any edit inside a band marks its block, because OnSave reads only marked blocks.
        /// </summary>
        [EditValueChanged(".content-rule edit")]
        private void ChangeEdit(Element e)
        {
            Element thisLogisticsFeeListDiv = e.SelectParent(".content");
            if (!thisLogisticsFeeListDiv.AttrExists("change")) thisLogisticsFeeListDiv.SetAttr("change", string.Empty, true);
        }

        /// <summary>
        /// The shared trunc_mode applies to every block when per-area mode is off, so all blocks
        /// are marked.
        /// </summary>
        [SelectChanged("[field='trunc_mode']")]
        private void ChangeAllEdit()
        {
            A("#logistics_fee_list .content").ForEach((ele) =>
            {
                if (!ele.AttrExists("change")) ele.SetAttr("change", string.Empty, true);
            });
        }

        /// <summary>
        /// The first band, which starts at weight 0, is kept. Removing a middle band closes the gap
        /// because the next band takes the previous band's end: bands 0-1, 1-3, 3-0 become 0-1, 1-0
        /// after 1-3 is deleted.
        /// </summary>
        [Click("#del_row")]
        private void OnClickDeleteItemRow(Element e)
        {
            Element thisContentRuleDiv = e.SelectParent(".content-rule");
            //禁止删除第一行
            if (thisContentRuleDiv.Prev() == null)
            {
                Alert("重量区间为0不可删除");
                return;
            }
            Object weight_end = thisContentRuleDiv.Prev().Field("weight_end").GetValue();
            if (thisContentRuleDiv.Next() != null)
            {
                thisContentRuleDiv.Next().Field("weight_begin").SetValue(weight_end, true);
            }
            // Removing a band does not set the change attribute by itself.
            thisContentRuleDiv.Destroy();
        }

        [Click("#delete_area")]
        private void OnClickDeleteItemArea(Element e)
        {
            Element thisLogisticsFeeListDiv = e.SelectParent(".content");
            if (thisLogisticsFeeListDiv.GetData("postage_id", 0) != 0)
            {
                // Only regions already stored, with a nonzero postage_id, are queued for deletion,
                // under the area they were stored with.
                // A region added in this dialog and removed before saving is just dropped from the
                // page. Paths are joined with "&", and "n" means nothing is queued yet.
                String area_path = thisLogisticsFeeListDiv.Field("area").GetData("originArea", string.Empty);
                int postage_id = thisLogisticsFeeListDiv.GetData("postage_id", 0);
                if (postage_id != 0)
                {
                    // Removing stored areas "a" and then "b" gives "a&b", with no trailing "&",
                    // unlike disabledArea.
                    if (deleteArea == "n")
                    {
                        deleteArea = area_path;
                    }
                    else
                    {
                        deleteArea = deleteArea + "&" + area_path;
                    }
                }
            }
            // The block leaves the page whether or not it was queued.
            thisLogisticsFeeListDiv.Destroy();
        }

        /// <summary>
        /// Switching carrier in by-fx mode throws away the page. Reselecting the same carrier does
        /// nothing, and cancelling restores the select to logisticsId. After confirmation, queued
        /// deletions are reset and the new carrier's data is loaded.
        /// </summary>
        [SelectChanged("#logistics_by_fx")]
        private void OnSelectChangeLogisticsByFx(Element e)
        {
            int tempLogisticsId = Q("[field='new_logistics_id']").IntegerValue;
            if (tempLogisticsId == logisticsId) return;
            if (!Confirm("切换物流公司后当前修改数据将会丢失，确定继续吗？"))
            {
                Q("[field='new_logistics_id']").SetValue(logisticsId);
                return;
            }
            logisticsId = tempLogisticsId;
            deleteArea = "n";
            OnLoadLogisticsDetail(targetId, logisticsId);
        }

        /// <summary>
        /// Repeats OnLoad's loading for another carrier after removing every block except .title.
        /// With no rows, the truncation controls keep their previous state.
        /// </summary>
        private void OnLoadLogisticsDetail(int targetId, int logisticsId)
        {
            //清空现有模版
            A("#logistics_fee_list > div:not(.title)").ForEach((e) => e.Destroy());
            Dictionary<string, Object> parm = new Dictionary<string, Object>();
            parm["target_id"] = targetId;
            parm["logistics_id"] = logisticsId;
            RowSet rowSet = DB.Rows("fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics", parm);
            if (rowSet != null && rowSet.Count > 0)
            {
                diffTruncMode = rowSet[0]["diff_trunc_mode"].ToBool();
                A(".trunc_mode_wrap").ForEach((e) => e.SetStyleAttr("display", diffTruncMode ? "block" : "none"));
                Q("[field=trunc_scheme]").SetValue(diffTruncMode ? 1 : 0);
                Q("#trunc_mode_select").SetStyleAttr("display", !diffTruncMode ? "block" : "none");
                Q("[field=trunc_mode]").SetValue(rowSet[0]["trunc_mode"]);
            }

            //根据模板构造行
            Element content_template = Q("#logistics_content_template > div");
            Element content_rule_template = Q("#content_rule_template > div");

            //行数据填充
            string tabKey = "-1";
            // Uses the same adjacent-area grouping and postage_id placement as OnLoad.
            foreach (Row logistics_item in rowSet)
            {
                logistics_item["weight_begin"] = string.Format("{0:0.####}", logistics_item["weight_begin"]);
                logistics_item["weight_end"] = string.Format("{0:0.####}", logistics_item["weight_end"]);
                logistics_item["first_weight"] = string.Format("{0:0.####}", logistics_item["first_weight"]);
                logistics_item["first_fee"] = string.Format("{0:0.####}", logistics_item["first_fee"]);
                logistics_item["additional_weight"] = string.Format("{0:0.####}", logistics_item["additional_weight"]);
                logistics_item["additional_fee"] = string.Format("{0:0.####}", logistics_item["additional_fee"]);
                Object postage_id = logistics_item["postage_id"];
                //判断是否需要载入头行
                if (tabKey != logistics_item["area"].ToString())
                {
                    tabKey = logistics_item["area"].ToString();
                    logistics_item["area"] = LogisticsMatchFeeNewWindow.parseArea(tabKey);
                    //需要载入头行
                    Element new_content = content_template.Clone();
                    //载入资费模板默认区域，需完全配置
                    Q("#logistics_fee_list").Append(new_content, true);
                    //载入数据
                    new_content.Bind(logistics_item, null, null);
                    new_content.SetData("postage_id", postage_id, true);
                    new_content.Q("[field=area]").SetData("area", tabKey, true).SetData("originArea", tabKey, true);

                }
                //载入过滤数据
                Element new_content_rule = content_rule_template.Clone();
                //实例话一条资费档位信息
                Element new_content_rule_list = Q(string.Format(".content[data-postage_id={0}]>.content-rule-list", postage_id));
                //载入资费档位模板
                new_content_rule_list.Append(new_content_rule, true);
                new_content_rule.Bind(logistics_item, null, null);

            }

        }

        /// <summary>
        /// Checks the marked blocks, then sends all changes and queued deletions in one call.
        /// </summary>
        [Click("#btn_save")]
        private void OnSave()
        {
            // The carrier comes from the field that matches the mode. A value of 0 makes this a
            // default template (isDef), which is saved with target_id -99999 instead of targetId.
            int LogisticsId = 0;
            if (curMatchMode == 3)
            {
                LogisticsId = Q("[field='new_logistics_id']").IntegerValue;
            }
            else
            {
                LogisticsId = Q("[field='logistics_id']").IntegerValue;
            }


            List<Element> contents = A("#logistics_fee_list .content[change]");

            // There is nothing to send when no block is marked and no deletion is queued.
            if ((contents.Count == 0) && (deleteArea == "n"))
            {
                Alert("没有修改资费");
                return;
            }

            bool isDef = false;
            if (LogisticsId == 0)
            {
                isDef = true;
            }

            //数据检测-5个逻辑检测
            for (int i = 0; i < contents.Count; i++)
            {
                List<Dictionary<string, Object>> rowDetails = new List<Dictionary<string, Object>>();
                Element content = contents[i];
                content.A(".content-rule").ForEach((ele) =>
                {
                    // Fields marked not_update or not_insert are left out of each band's values.
                    rowDetails.Add(ele.Inputs("[field]:not([not_update]):not([not_insert])"));
                });
                // For each marked block, every band field must be filled. Every band but the last
                // needs a weight_end above 0, and from the second band on, above the previous
                // weight_end; the last band needs weight_end 0. Ends 1, 3, 0 pass, while 1, 1, 0
                // and 1, 3, 2 fail. A block with one band must end at 0.
                for (int j = 0; j < rowDetails.Count; j++)
                {
                    Dictionary<string, Object> detail = rowDetails[j];
                    // The casts treat the field values as strings, and one empty field stops the
                    // whole save.
                    if (
                        (((string)detail["weight_begin"]) == string.Empty) ||
                        (((string)detail["weight_end"]) == string.Empty) ||
                        (((string)detail["first_weight"]) == string.Empty) ||
                        (((string)detail["first_fee"]) == string.Empty) ||
                        (((string)detail["additional_weight"]) == string.Empty) ||
                        (((string)detail["additional_fee"]) == string.Empty)
                        )
                    {
                        Alert("不能跳行或者空格填写！");
                        return;
                    }
                    if (j != (rowDetails.Count - 1))
                    {
                        if ((detail["weight_end"].ToDecimal(0)) <= 0)
                        {
                            Alert("重量结束范围不能为0或空!");
                            return;
                        }
                        if (j != 0)
                        {
                            if ((detail["weight_end"].ToDecimal(0)).CompareTo(rowDetails[j - 1]["weight_end"].ToDecimal(0)) <= 0)
                            {
                                Alert("除最后一条，重量结束范围必须大于上一条!");
                                return;
                            }
                        }
                    }
                    else
                    {
                        if (detail["weight_end"].ToDecimal(0) != 0)
                        {
                            Alert("最后一条-重量结束范围必须为0!");
                            return;
                        }
                    }
                }
            }

            //整合成一个数据结构
            List<LogisticsPostageDTO> postageWrapList = new List<LogisticsPostageDTO>();
            // When there are only deletions, one entry with no detail or path still carries
            // target_id and logistics_id for the call.
            if((contents.Count == 0) && (deleteArea != "n"))
            {
                Dictionary<string, Object> dic = new Dictionary<string, Object>();
                if (isDef)
                {
                    dic["target_id"] = -99999;
                }
                else
                {
                    // targetId is sent as a string here, while -99999 is sent as a number.
                    dic["target_id"] = (targetId + "");
                }
                dic.Add("logistics_id", LogisticsId);
                dic.Add("type", 0);
                LogisticsPostageDTO logisticsPostageDTOTemp = new LogisticsPostageDTO();
                logisticsPostageDTOTemp.postage = dic;
                postageWrapList.Add(logisticsPostageDTOTemp);
            }
            contents.ForEach(
                (e) =>
            {
                LogisticsPostageDTO logisticsPostageDTO = new LogisticsPostageDTO();
                Dictionary<string, Object> dic = new Dictionary<string, Object>();
                if (isDef)
                {
                    dic["target_id"] = -99999;
                }
                else
                {
                    dic["target_id"] = (targetId + "");
                }
                dic.Add("logistics_id", LogisticsId);
                dic.Add("type", 0);
                // Per-area mode reads the block's own select; otherwise the shared select is used.
                dic.Add("trunc_mode", diffTruncMode ? e.Q("[field=trunc_mode]").Value : Q("[field=trunc_mode]").Value);
                String path = e.Q("[field=area]").GetData("area", string.Empty);
                // originArea falls back to "n" for blocks added in this dialog. An area edited
                // from "a" to "b" sends path "b" with originArea "a".
                String originArea = e.Q("[field=area]").GetData("originArea", "n");
                dic["path"] = path;
                dic["originArea"] = originArea;
                List<Dictionary<string, Object>> rowDetails = new List<Dictionary<string, Object>>();
                e.A(".content-rule").ForEach((ele) =>
                {
                    rowDetails.Add(ele.Inputs("[field]:not([not_update]):not([not_insert])"));
                });
                logisticsPostageDTO.postage = dic;
                logisticsPostageDTO.detail = rowDetails;
                postageWrapList.Add(logisticsPostageDTO);
            }
            );
            //保存
            DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.oldUpdateByLogistics", postageWrapList, deleteArea, isDef);
            Alert("保存成功！");
            EndDialog(1);
        }


    }

}
