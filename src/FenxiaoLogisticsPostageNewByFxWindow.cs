/*
 * Edits one logistics postage template for a target inside a dialog that reuses the base postage
 * window. OnLoad fills the header from a stored model, from a local default when ModelId is 0, or
 * leaves it blank for a new template. It then loads stored fee rows into cloned area blocks, each
 * holding cloned weight-range rows. Edit handlers mark an area block with a "change" attribute,
 * and OnSave validates and sends only the marked blocks. Deleted stored areas collect in
 * deleteArea until OnSave passes them to updateByLogistics together with the changed blocks.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/fenxiao/logistics/logistics_postage_new_by_fx.html",
        Title = "物流资费编辑",
        Style = Style.WS_DLGFRAME,
        Width = 1340,
        Height = 650)]
    class FenxiaoLogisticsPostageNewByFxWindow : FenxiaoLogisticsPostageNewWindow
    {
        /// <summary>
        /// The ids and the isDef flag are copied from args first because the header lookup, the fee
        /// query below and OnSave all read these fields rather than args.
        /// </summary>
        protected override void OnLoad()
        {
            this.targetId = args.TargetId;
            this.modelId = args.ModelId;
            this.isDef = args.isDef;

            if (!args.isNewLogistics)
            {
                this.modelId = args.ModelId;
                // For ModelId 0 a local dictionary with the default name, logistics type 0 and an
                // empty erp_id replaces the database lookup. Any other id is fetched, and a null
                // result stops the load at the check below before any fee rows are read.
                IDictionary<string, object> model =
                    this.modelId == 0 ? 
                        new Dictionary<string, object>() { { "model_name", "默认" }, {"logistics_type",0},{"erp_id",string.Empty } } : 
                        DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.getLogisticsPostageModel", this.modelId) as IDictionary<string, object>;
                if (model == null)
                {
                    Alert("资费模板不存在，请刷新后重试");
                    return;
                }
                // The logistics type is fixed for an existing template. The change handler is
                // called by hand after setting it because it rebinds the logistics list for that
                // type and clears the selection, so the selection made in the next branch must
                // come after this call or it would be wiped.
                this.Q("[field=logistics_type]").SetValue(model["logistics_type"].ToString(), true);
                this.Q("[field=logistics_type]").SetAttr("disabled", "disabled", true);
                this.OnSelectChangeLogisticsType();
                // Default models (ModelId 0 or isDef) are pinned to logistics id 0 with the
                // logistics and name fields locked. Other models select their stored logistics_ids
                // and take the first selected id as args.LogisticsId, which keys the fee query
                // below.
                if (this.modelId == 0 || this.isDef)
                {
                    this.Q("[field=logistics_by_fx_new]").SetValue(new int[] { 0 }, true);
                    this.Q("[field=logistics_by_fx_new]").SetAttr("disabled", "disabled", true);
                    this.args.LogisticsId = 0;
                    this.Q("[field=model_name]").SetAttr("disabled", "disabled", true);
                }
                else
                {
                    this.Q("[field=logistics_by_fx_new]").SetValue(model["logistics_ids"].ToString(), true);
                    this.args.LogisticsId = (this.Q("[field='logistics_by_fx_new']").GetValue() as int[])[0];
                }
                Q("[field=model_name]").SetValue(model["model_name"].ToString(), true);
                // An empty erp_id is shown as placeholder text rather than left blank; OnSave
                // sends whatever text the field holds at that time.
                if (string.IsNullOrEmpty(model["erp_id"].ToString()))
                {
                    Q("[field=erp_id]").SetValue("无");
                }
                else
                {
                    Q("[field=erp_id]").SetValue(model["erp_id"].ToString());
                }
            }
            else
            {
                this.OnSelectChangeLogisticsType();
                // A new template starts with the per-area truncation controls hidden, both in the
                // list and in the block template that later clones copy.
                A("#logistics_fee_list .trunc_mode_wrap, #logistics_content_template .trunc_mode_wrap").ForEach(x => x.SetStyleAttr("display", "none", true));
            }

            // For a new template with no logistics chosen, -1 is sent instead of 0, so the query
            // is not keyed on the 0 that default models use above.
            Dictionary<string, object> query = new Dictionary<string, object>()
            {
                {"target_id",this.targetId},
                {"logistics_id",args.isNewLogistics && args.LogisticsId == 0 ?   -1 : args.LogisticsId}
            };
            RowSet fee_rows = DB.Rows("fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics",query);

            // 装载旧的明细数据
            if (fee_rows != null && fee_rows.Count > 0)
            {
                // The truncation scheme comes from the first stored row only and applies to the
                // whole form. True shows each block's own trunc_mode and hides the shared
                // selector; false does the opposite.
                this.diffTruncMode = fee_rows[0]["diff_trunc_mode"].ToBool();
                A(".trunc_mode_wrap").ForEach(x => x.SetStyleAttr("display", diffTruncMode ? "block" : "none", true));
                this.Q("[field=trunc_scheme]").SetValue(diffTruncMode ? 1 : 0, true);
                this.Q("#trunc_mode_select").SetStyleAttr("display", diffTruncMode ? "none" : "block", true);
                this.Q("[field=trunc_mode]").SetValue(fee_rows[0]["trunc_mode"], true);
            }

            var contentDiv = Q("#logistics_content_template > div");
            var contentRuleDiv = Q("#content_rule_template > div");
            // Rows are grouped by runs of equal area values, so rows of one area must arrive next
            // to each other; "-1" only forces a new block for the first row. Areas A, A, B give
            // two blocks, A with two rule rows and B with one.
            string lastArea = "-1";
            foreach (var fee_row in fee_rows)
            {
                // The "0.####" format drops trailing zeros and keeps at most four decimals, so
                // 1.5000 shows as 1.5, 2.00000 as 2 and 1.23456 as 1.2346.
                fee_row["weight_begin"] = string.Format("{0:0.####}", fee_row["weight_begin"]);
                fee_row["weight_end"] = string.Format("{0:0.####}", fee_row["weight_end"]);
                fee_row["first_weight"] = string.Format("{0:0.####}", fee_row["first_weight"]);
                fee_row["first_fee"] = string.Format("{0:0.####}", fee_row["first_fee"]);
                fee_row["additional_weight"] = string.Format("{0:0.####}", fee_row["additional_weight"]);
                fee_row["additional_fee"] = string.Format("{0:0.####}", fee_row["additional_fee"]);
                var logistics_fee_id = fee_row["postage_id"];
                if (lastArea != fee_row["area"].ToString())
                {
                    lastArea = fee_row["area"].ToString();
                    // The raw area code stays in lastArea and goes into the block's area and
                    // originArea data, while fee_row gets parseArea's display text before Bind.
                    // originArea keeps the stored value after the area is edited, for deletion and
                    // saving.
                    fee_row["area"] = LogisticsMatchFeeNewWindow.parseArea(lastArea);
                    var area_div = contentDiv.Clone();
                    Q("#logistics_fee_list").Append(area_div, true);
                    area_div.Bind(fee_row);
                    area_div.SetData("postage_id", logistics_fee_id, true);
                    area_div.Q("[field=area]").SetData("area", lastArea, true).SetData("originArea", lastArea, true);
                }
                var content_rule_div = contentRuleDiv.Clone();
                // Each rule row is placed, by postage_id, into the block created for its area,
                // which carries the postage_id of that area's first row.
                var parent_div = Q($".content[data-postage_id={logistics_fee_id}]>.content-rule-list");
                parent_div.Append(content_rule_div, true);
                content_rule_div.Bind(fee_row);
            }
        }

        /// <summary>
        /// Switching between one shared truncation mode and per-area modes changes the trunc_mode
        /// every block would send, so all blocks are marked changed.
        /// </summary>
        [SelectChanged("[field=trunc_scheme]")]
        void OnChangeType(Element e)
        {
            this.diffTruncMode = e.BoolValue;
            A("#logistics_fee_list .trunc_mode_wrap, #logistics_content_template .trunc_mode_wrap").ForEach(x => x.SetStyleAttr("display", diffTruncMode ? "block" : "none", true));
            this.Q("#trunc_mode_select").SetStyleAttr("display", this.diffTruncMode == false ? "block" : "none", true);
            A("#logistics_fee_list .content").ForEach(contentItem =>
            {
                if (!contentItem.AttrExists("change"))
                {
                    contentItem.SetAttr("change", string.Empty);
                }
            });
        }
        /// <summary>
        /// Rebinds the logistics choices for the selected type and clears the current choice;
        /// OnLoad also calls it directly.
        /// </summary>
        [SelectChanged("#logistics_type")]
        void OnSelectChangeLogisticsType()
        {
            this.Q("#logistics_by_fx_new").DbBindSelect("setting.Logistics.salesAllOrderByMainLogisticsWithInfoByLogisticsType",
                this.Q("[field='logistics_type']").GetValue());
            this.Q("[field='logistics_by_fx_new']").SetValue(string.Empty, true);
        }

        /// <summary>
        /// Builds the list of areas already in use so the picker can disable them. Each area is
        /// followed by "&amp;", a block without area data adds only "&amp;", and "n" remains when
        /// there is no block. Areas "a", "" and "b" give "a&amp;&amp;b&amp;".
        /// </summary>
        [Click("#btn_add_area")]
        void OnClickAddArea()
        {
            var disabledArea = "n";
            A("#logistics_fee_list .content [field='area']").ForEach(ele =>
            {
                var area = ele.GetData("area", string.Empty);
                if (disabledArea == "n")
                {
                    if (area == string.Empty)
                    {
                        disabledArea = "&";
                    }
                    else
                    {
                        disabledArea = area + "&";
                    }
                }
                else
                {
                    if (area == string.Empty)
                    {
                        disabledArea += "&";
                    }
                    else
                    {
                        disabledArea = disabledArea + area + "&";
                    }
                }
            });
            ChooseAreaParams param = new ChooseAreaParams()
            {
                area = "n",
                disabledArea = disabledArea
            };
            // On OK the picker has written the chosen area into param.area. The new block gets it
            // as area data and display text, and its first rule row starts at weight 0.
            if (DoModal<ChooseAreaWindow, ChooseAreaParams>(null, param) != IDOK)
            {
                return;
            }
            var areaDiv = Q("#logistics_content_template>div").Clone();
            Q("#logistics_fee_list").Append(areaDiv, true);
            areaDiv.Q("[field=area]").SetData("area", param.area, true).SetText(LogisticsMatchFeeNewWindow.parseArea(param.area), true);
            var contentDiv = Q("#content_rule_template>div").Clone();
            areaDiv.Q(".content-rule-list").Append(contentDiv, true);
            areaDiv.Field("weight_begin").SetValue(0, true);
        }
        /// <summary>
        /// Builds the same area list as for adding, but skips the edited block's own element, so
        /// its current area stays selectable in the picker, which opens with that area preset.
        /// </summary>
        [Click(".area-edit")]
        void OnClickAddArea(Element e)
        {
            var area_ele = e.Parent.Field("area");
            var area = area_ele.GetData("area", string.Empty);
            var disabledArea = "n";
            A("#logistics_fee_list .content [field='area']").ForEach(ele =>
            {
                if (ele != area_ele)
                {
                    var ele_area = ele.GetData("area", string.Empty);
                    if (disabledArea == "n")
                    {
                        if (ele_area == string.Empty)
                        {
                            disabledArea = "&";
                        }
                        else
                        {
                            disabledArea = ele_area + "&";
                        };
                    }
                    else
                    {
                        if (ele_area == string.Empty)
                        {
                            disabledArea += "&";
                        }
                        else
                        {
                            disabledArea = disabledArea + ele_area + "&";
                        }
                    }
                };
            });
            ChooseAreaParams param = new ChooseAreaParams()
            {
                area = area,
                disabledArea = disabledArea
            };
            if (DoModal<ChooseAreaWindow, ChooseAreaParams>(null, param) != IDOK)
            {
                return;
            }
            // Only the area data and text change; originArea keeps the loaded value, and
            // ChangeEdit marks the block for saving.
            area_ele.SetData("area", param.area, true).SetText(LogisticsMatchFeeNewWindow.parseArea(param.area), true);
            ChangeEdit(e);
        }

        /// <summary>
        /// A new weight row starts where the row before it ends, so the ranges stay contiguous. A
        /// row with no previous row keeps the template's value.
        /// </summary>
        [Click("#add_row")]
        void OnClickAddItemRow(Element e)
        {
            var newRow = this.Q("#content_rule_template>div").Clone();
            e.SelectParent(".content-rule-list").Append(newRow, true);
            var prevRow = newRow.Prev();
            if (prevRow == null)
            {
                return;
            }
            var weightEnd = prevRow.Field("weight_end").GetValue();
            newRow.Field("weight_begin").SetValue(weightEnd, true);
        }

        /// <summary>
        /// Keeps the following row's weight_begin equal to this row's weight_end and marks the
        /// block changed. The last row has no follower, so only the mark is set.
        /// </summary>
        [EditValueChanged("[field='weight_end']")]
        void ChangeNextWeightBegin(Element e)
        {
            var weightEnd = e.GetValue();
            var contentRow = e.SelectParent(".content-rule");
            var contentDiv = e.SelectParent(".content");
            if (!contentDiv.AttrExists("change"))
            {
                contentDiv.SetAttr("change", string.Empty);
            }
            if (contentRow.Next() == null)
            {
                return;
            }
            var nextRow = contentRow.Next();
            nextRow.Field("weight_begin").SetValue(weightEnd, true);
        }


        /// <summary>
        /// Marks the enclosing area block so OnSave includes it; only the attribute's presence
        /// matters, and its value is empty.
        /// </summary>
        [EditValueChanged(".content-rule edit")]
        void ChangeEdit(Element e)
        {
            var contentDiv = e.SelectParent(".content");
            if (!contentDiv.AttrExists("change"))
            {
                contentDiv.SetAttr("change", string.Empty);
            }
        }

        /// <summary>
        /// The shared truncation mode is sent with every block when per-area modes are off, so all
        /// blocks are marked changed.
        /// </summary>
        [SelectChanged("[field='trunc_mode']")]
        void ChangeAllEdit()
        {
            A("#logistics_fee_list .content").ForEach(ele =>
            {
                if (!ele.AttrExists("change"))
                {
                    ele.SetAttr("change", string.Empty);
                }
            });
        }

        /// <summary>
        /// The first row, which starts the weight range, cannot be deleted. Otherwise the next
        /// row's weight_begin takes the previous row's weight_end, so deleting the middle row of
        /// 0–1, 1–3, 3–0 leaves 0–1 and 1–0.
        /// </summary>
        [Click("#del_row")]
        void OnClickDeleteItemRow(Element e)
        {
            var contentRow = e.SelectParent(".content-rule");
            if (contentRow.Prev() == null)
            {
                Alert("重量区间为0不可删除");
                return;
            }
            var weightEnd = contentRow.Prev().Field("weight_end").GetValue();
            if (contentRow.Next() != null)
            {
                var nextRow = contentRow.Next();
                nextRow.Field("weight_begin").SetValue(weightEnd, true);
            }
            contentRow.Destroy();
        }

        private Boolean diffTruncMode = false;//是否选择舍去规则不同
        /// <summary>
        /// Areas of deleted stored blocks, joined with "&amp;"; "n" means none has been deleted
        /// yet.
        /// </summary>
        string deleteArea = "n";
        /// <summary>
        /// Records the loaded originArea rather than the current area, so a block whose area was
        /// edited is deleted under its stored value. Blocks whose postage_id data is 0 are only
        /// removed from the view.
        /// </summary>
        [Click("#delete_area")]
        void OnClickDeleteItemArea(Element e)
        {
            var contentRow = e.SelectParent(".content");
            var area = contentRow.Field("area").GetData("area", string.Empty);
            var originArea = contentRow.Field("area").GetData("originArea", "n");
            if (!string.IsNullOrEmpty(originArea) && originArea != "n")
            {
                area = originArea;
            }
            var postageId = contentRow.GetData("postage_id", 0) as int?;
            if (postageId != 0)
            {
                if (deleteArea == "n")
                {
                    deleteArea = area;
                }
                else
                {
                    deleteArea = deleteArea + "&" + area;
                }
            }
            contentRow.Destroy();
        }

        /// <summary>
        /// Set from args in OnLoad; OnSave uses targetId and isDef to choose the target id it
        /// sends.
        /// </summary>
        int targetId = default(int);
        int logisticsId = default(int);
        int modelId = default(int);
        bool isDef = default(bool);

        /// <summary>
        /// Validates the header and the weight rows of each changed block, builds one
        /// LogisticsPostageDTO per changed block, and saves them with deleteArea in one call.
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            var chosenLogisticsIds = Q("[field='logistics_by_fx_new']").GetValue() as int[];
            // Default templates may be saved without a chosen logistics company.
            if (!isDef)
            {
                if (chosenLogisticsIds == null || chosenLogisticsIds.Length <= 0)
                {
                    Alert("请选择物流公司");
                    return;
                }
            }
            if (string.IsNullOrEmpty(Q("[field=model_name]").GetValue().ToString()))
            {
                Alert("请填写模板名称");
                return;
            }
            // Each postage entry carries only the first chosen logistics id, while options further
            // down lists every chosen id.
            int logistics_id = 0;
            if (chosenLogisticsIds != null)
            {
                logistics_id = chosenLogisticsIds[0];
            }

            var contentList = A("#logistics_fee_list .content[change]");

            for (int i = 0; i < contentList.Count; i++)
            {
                var detailList = new List<Dictionary<string, object>>();
                var ele = contentList[i];
                ele.A(".content-rule").ForEach(s =>
                {
                    var row = s.Inputs("[field]:not([not_update]):not([not_insert])");
                    detailList.Add(row);
                });

                // Every field must be filled. Every row except the last needs a weight_end above 0
                // and, after the first row, above the previous row's end; the last row must end at
                // 0. Ends 1, 3, 0 pass; 1, 1, 0 fails on the second row; 1, 3, 5 fails on the
                // last.
                for (int j = 0; j < detailList.Count; j++)
                {
                    var item = detailList[j];
                    if ((string)item["weight_begin"] == string.Empty
                        || (string)item["weight_end"] == string.Empty
                        || (string)item["first_weight"] == string.Empty
                        || (string)item["first_fee"] == string.Empty
                        || (string)item["additional_weight"] == string.Empty
                        || (string)item["additional_fee"] == string.Empty)
                    {
                        Alert("不能跳行或者空格填写！");
                        return;
                    }

                    if (j != (detailList.Count - 1))
                    {
                        if ((item["weight_end"] as string).ToDecimal(0) <= 0)
                        {
                            Alert("重量结束范围不能为0或空!");
                            return;
                        }
                        else if (j != 0)
                        {
                            if ((item["weight_end"] as string).ToDecimal(0).CompareTo((detailList[j - 1]["weight_end"] as string).ToDecimal(0)) <= 0)
                            {
                                Alert("除最后一条，重量结束范围必须大于上一条!");
                                return;
                            }
                        }
                    }
                    else if ((item["weight_end"] as string).ToDecimal(0) != 0)
                    {
                        Alert("最后一条-重量结束范围必须为0!");
                        return;
                    }
                }
            }

            List<LogisticsPostageDTO> postageWrapList = new List<LogisticsPostageDTO>();//新添加修改的资费

            // When no block changed but stored areas were deleted, a header-only entry with
            // target, logistics id and type but no detail rows is added, so the list is not empty
            // when only deletions are saved.
            if (contentList.Count == 0 && deleteArea != "n")
            {
                Dictionary<string, object> logisticsPostage_0 = new Dictionary<string, object>();
                // Default templates use the fixed target id -99999 in place of targetId, here, for
                // each block and in options.
                if (isDef)
                {
                    logisticsPostage_0["target_id"] = -99999;
                }
                else
                {
                    logisticsPostage_0["target_id"] = targetId.ToString();
                }
                logisticsPostage_0.Add("logistics_id", logistics_id);
                logisticsPostage_0.Add("type", 0);
                LogisticsPostageDTO LogisticsPostage_0 = new LogisticsPostageDTO();
                LogisticsPostage_0.postage = logisticsPostage_0;
                postageWrapList.Add(LogisticsPostage_0);
            }

            contentList.ForEach(e =>
            {
                LogisticsPostageDTO LogisticsPostage = new LogisticsPostageDTO();
                Dictionary<string, object> logisticsPostageOpers = new Dictionary<string, object>();
                if (isDef)
                {
                    logisticsPostageOpers["target_id"] = -99999;
                }
                else
                {
                    logisticsPostageOpers["target_id"] = targetId.ToString();
                }
                logisticsPostageOpers.Add("logistics_id",logistics_id);
                logisticsPostageOpers.Add("type", 0);
                // With per-area modes each block sends its own trunc_mode; otherwise every block
                // sends the shared selector's value.
                logisticsPostageOpers.Add("trunc_mode", diffTruncMode == true ? e.Q("[field=trunc_mode]").Value : this.Q("[field=trunc_mode]").Value);
                var area = e.Q("[field=area]").GetData("area", string.Empty);
                var originArea = e.Q("[field=area]").GetData("originArea", "n");
                // path is the current area and originArea the loaded one, or "n" for a block added
                // in this dialog.
                logisticsPostageOpers["path"] = area;
                logisticsPostageOpers["originArea"] = originArea;
                List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
                e.A(".content-rule").ForEach(s =>
                {
                    var row = s.Inputs("[field]:not([not_update]):not([not_insert])");
                    detailList.Add(row);
                });
                LogisticsPostage.postage = logisticsPostageOpers;
                LogisticsPostage.detail = detailList;
                postageWrapList.Add(LogisticsPostage);
            });

            Dictionary<string, object> options = new Dictionary<string, object>();
            if (isDef)
            {
                options["targetId"] = -99999;
                options["logisticsIds"] = "0";
            }
            else
            {
                options["targetId"] = targetId.ToString();
                options["logisticsIds"] = string.Join(",", chosenLogisticsIds);
            }
            options["logisticsType"] = Q("#logistics_type").GetValue();
            options["modelName"] = Q("[field=model_name]").GetValue();
            options["modelId"] = args.ModelId;
            options["erpId"] = Q("[field=erp_id]").GetValue();
            // The first call passes false as the last argument, and a non-empty string is a
            // message the user must confirm. After confirmation the same call repeats with true; a
            // message from that second call is shown and the dialog stays open.
            var result = DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.updateByLogistics", postageWrapList, options, deleteArea, isDef, false) as string;
            if (string.IsNullOrEmpty(result))
            {
                Alert("保存成功！");
            }
            else
            {
                if (!Confirm(result))
                {
                    return;
                }
                var forcedResult = DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.updateByLogistics", postageWrapList, options, deleteArea, isDef, true) as string;
                if (string.IsNullOrEmpty(forcedResult))
                {
                    Alert("保存成功！");
                }
                else
                {
                    Alert(forcedResult);
                    return;
                }
            }
            // The dialog closes with result 1 once the save has succeeded.
            EndDialog(1);
        }
    }
}
