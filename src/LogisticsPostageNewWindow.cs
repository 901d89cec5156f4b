/*
 * Editor for one carrier's postage rates, grouped into area blocks (.content). Each block holds an
 * ordered list of weight-range rule rows (.content-rule) with first and additional weight and fee.
 * When LogisticsId is non-zero, OnLoad rebuilds the blocks from stored rows and locks the carrier;
 * otherwise the editor starts empty. Edits mark the affected blocks with a "change" attribute.
 * Deleting a stored block appends its original area to deleteArea, an "&"-joined string where "n"
 * means nothing deleted. OnSave validates the changed blocks and packs them into
 * LogisticsPostageDTO entries. It then inserts them for a new carrier, or updates them together
 * with deleteArea for an existing one.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo;
using LorreZo.Control;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/logistics_postage_new.html", Title = "物流资费编辑", Width = 1340, Height = 700,
    Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX)]
    class LogisticsPostageNewWindow : BaseWindow<LogisticsFeeNewParams>
    {
        /// <summary>
        /// Copied from args on load; sent as target_id with every saved entry and used in the load
        /// query.
        /// </summary>
        private int targetId;
        /// <summary>
        /// When true, each area block carries its own trunc_mode; when false, the single global
        /// trunc_mode select is used for all blocks.
        /// </summary>
        private bool diffTruncMode = false;//启用差异截取
        //需要删除的区间
        private string deleteArea = "n";
        protected override void OnLoad()
        {
            this.targetId = this.args.TargetId;
            // LogisticsId 0 means a new postage setup; otherwise stored rows are loaded and the
            // carrier field is locked.
            if (args.LogisticsId != 0)
            {
                Q("[field='logistics_id']").SetValue(args.LogisticsId, true);
                Q("[field='logistics_id']").SetState(STATE_DISABLED, 0, true);
                var param = new Dictionary<string, object>() { { "target_id",targetId },{ "logistics_id" , args.LogisticsId }};
                RowSet logisticsPostageInfo = DB.Rows("setting.strategy.LogisticsFee.queryByLogistics", param);
                // The trunc scheme and the shared trunc settings are read from the first returned
                // row.
                diffTruncMode = logisticsPostageInfo[0]["diff_trunc_mode"].ToBool();
                A(".trunc_mode_wrap").ForEach((e) =>
                {
                    e.SetStyleAttr("display", diffTruncMode ? "block" : "none");
                });
                Q("[field=trunc_scheme]").SetValue(diffTruncMode ? 1 : 0, true);
                // The global trunc_mode select is shown only when per-area mode is off, the
                // reverse of the per-block wrappers.
                Q("#trunc_mode_select").SetStyleAttr("display", (diffTruncMode ? false : true) ? "block" : "none");
                Q("[field=except_words_weight]").SetValue(logisticsPostageInfo[0]["except_words_weight"], true);
                Q("[field=trunc_mode]").SetValue(logisticsPostageInfo[0]["trunc_mode"], true);
                var logisticsDom = Q("#logistics_content_template > div");
                var contentDom = Q("#content_rule_template > div");
                // "-1" makes the first row always open a new block; after that a new block starts
                // each time a row's area differs from the previous row's.
                string tempArea = "-1";
                foreach (var logistics in logisticsPostageInfo)
                {
                    // The "0.####" format drops trailing zeros and keeps at most four decimals,
                    // e.g. 1.5000 becomes "1.5" and 2.0000 becomes "2".
                    logistics["weight_begin"] = string.Format("{0:0.####}", logistics["weight_begin"]);
                    logistics["weight_end"] = string.Format("{0:0.####}", logistics["weight_end"]);
                    logistics["first_weight"] = string.Format("{0:0.####}", logistics["first_weight"]);
                    logistics["first_fee"] = string.Format("{0:0.####}", logistics["first_fee"]);
                    logistics["additional_weight"] = string.Format("{0:0.####}", logistics["additional_weight"]);
                    logistics["additional_fee"] = string.Format("{0:0.####}", logistics["additional_fee"]);
                    object postageId = logistics["postage_id"];
                    if (tempArea != logistics["area"].ToString())
                    {
                        tempArea = logistics["area"].ToString();
                        // The area value is replaced by its display text before Bind, while the
                        // raw area stays in the field's data.
                        logistics["area"] = LogisticsMatchFeeNewWindow.parseArea(tempArea);
                        Element logisticDom = logisticsDom.Clone();
                        Q("#logistics_fee_list").Append(logisticDom, true);
                        logisticDom.Bind(logistics);
                        // postage_id on the block lets the selector below find this block's rule
                        // list, and lets area deletion know the block was stored.
                        logisticDom.SetData("postage_id", postageId, true);
                        // "area" changes when the user edits the area, while "originArea" keeps
                        // the loaded value; both are sent on save.
                        logisticDom.Q("[field=area]").SetData("area", tempArea, true).SetData("originArea", tempArea, true);
                    }
                    Element item = contentDom.Clone();
                    // Each loaded row becomes one rule row inside the block with the same
                    // postage_id.
                    Element contentDiv = Q($".content[data-postage_id={postageId}]>.content-rule-list");
                    contentDiv.Append(item, true);
                    item.Bind(logistics);
                }
            }
            else
            {
                // For a new setup, per-area trunc wrappers are hidden, including the template's,
                // so blocks cloned later start hidden too.
                A("#logistics_fee_list .trunc_mode_wrap, #logistics_content_template .trunc_mode_wrap").ForEach((e) =>
                {
                    e.SetStyleAttr("display", "none");
                });
            }
        }
        [SelectChanged("[field=trunc_scheme]")]
        private void OnChangeType(Element e)
        {
            // The trunc_scheme value is 1 for per-area mode, matching how OnLoad sets it.
            this.diffTruncMode = e.BoolValue;
            A("#logistics_fee_list .trunc_mode_wrap, #logistics_content_template .trunc_mode_wrap").ForEach((t) =>
            {
                t.SetStyleAttr("display", diffTruncMode ? "block" : "none");
            });
            Q("#trunc_mode_select").SetStyleAttr("display", (diffTruncMode ? false : true) ? "block" : "none");
            // Every block is marked changed because the trunc_mode sent for each block depends on
            // this scheme.
            A("#logistics_fee_list .content").ForEach(delegate(Element contentItem)
            {
                //如果不存在change属性，添加一个change属性，用于判断物流被改动了
                if (!contentItem.AttrExists("change"))
                {
                    contentItem.SetAttr("change", string.Empty, true);
                }
            });
        }

        /// <summary>
        /// 点击新增地区
        /// </summary>
        [Click("#btn_add_area")]
        private void OnClickAddArea()
        {
            // Builds an "&"-terminated list of areas already used, e.g. blocks "A" and "B" give
            // "A&B&"; a block with no area adds just "&", and no blocks leaves "n".
            string disabledArea = "n";
            A("#logistics_fee_list .content [field='area']").ForEach(delegate(Element ele)
            {
                string value = ele.GetData("area", string.Empty);
                //禁用地区
                if (disabledArea == "n")
                {
                    if (value == string.Empty)
                    {
                        disabledArea = "&";
                    }
                    else
                    {
                        disabledArea = value + "&";
                    }
                }
                else
                {
                    if (value == string.Empty)
                    {
                        disabledArea += "&";
                    }
                    else
                    {
                        disabledArea = disabledArea + value + "&";
                    }
                }
            });
            // The modal is read back through param.area after IDOK; "n" passes no preselected
            // area.
            ChooseAreaParams param = new ChooseAreaParams() { area = "n", disabledArea = disabledArea };
            if (DoModal<ChooseAreaWindow, ChooseAreaParams>(null, param) != IDOK)
            {
                return;
            }
            // A block added here has no postage_id or originArea, so deleting it records nothing
            // and saving sends originArea "n".
            Element item = Q("#logistics_content_template>div").Clone();
            Q("#logistics_fee_list").Append(item, true);
            item.Q("[field=area]").SetData("area", param.area, true).SetText(LogisticsMatchFeeNewWindow.parseArea(param.area));
            //添加规则
            Element rule = Q("#content_rule_template>div").Clone();
            // The new block starts with one rule row whose weight_begin is 0.
            item.Q(".content-rule-list").Append(rule);
            item.Field("weight_begin").SetValue(0,  true);
        }

        /// <summary>
        /// 点击编辑地区
        /// </summary>
        [Click(".area-edit")]
        private void OnClickAddArea(Element e)
        {
            // The edited block's own area is skipped when building disabledArea so it can be
            // chosen again.
            Element tempEle = e.Parent.Field("area");
            string defaultArea = tempEle.GetData("area", string.Empty);
            string disabledArea = "n";
            A("#logistics_fee_list .content [field='area']").ForEach(delegate(Element ele)
            {
                if (ele != tempEle)
                {
                    string value = ele.GetData("area", string.Empty);
                    //禁用地区
                    if (disabledArea == "n")
                    {
                        if (value == string.Empty)
                        {
                            disabledArea = "&";
                        }
                        else
                        {
                            disabledArea = value + "&";
                        }
                    }
                    else
                    {
                        if (value == string.Empty)
                        {
                            disabledArea += "&";
                        }
                        else
                        {
                            disabledArea = disabledArea + value + "&";
                        }
                    }
                }
            });
            // The block's current area is preselected in the chooser.
            ChooseAreaParams param = new ChooseAreaParams() { area = defaultArea, disabledArea = disabledArea };
            if(DoModal<ChooseAreaWindow, ChooseAreaParams>(null, param)!=IDOK)
            {
                return;
            }
            tempEle.SetData("area", param.area, true).SetText(LogisticsMatchFeeNewWindow.parseArea(param.area));
            // Marks the block as changed so the new area is saved.
            ChangeEdit(e);
        }

        /// <summary>
        /// 添加规则行
        /// </summary>
        [Click("#add_row")]
        private void OnClickAddItemRow(Element e)
        {
            //添加规则
            Element item = Q("#content_rule_template>div").Clone();
            e.SelectParent(".content-rule-list").Append(item, true);
            // The first row in a list keeps the template's weight_begin; later rows begin at the
            // previous row's weight_end, e.g. previous end 5 gives begin 5.
            Element prevRow = item.Prev();
            if(prevRow == null)
            {
                return;
            }
            //赋值其实重量
            object weightEnd = prevRow.Field("weight_end").GetValue();
            item.Field("weight_begin").SetValue(weightEnd, true);
        }
        /// <summary>
        /// 修改重量范围
        /// </summary>
        [EditValueChanged("[field='weight_end']")]
        private void ChangeNextWeightBegin(Element e)
        {
            // Keeps ranges contiguous: setting a row's end to 10 sets the next row's begin to 10,
            // and the enclosing block is marked changed.
            object value = e.GetValue();
            Element contentRule = e.SelectParent(".content-rule");
            Element content = e.SelectParent(".content");
            if(!content.AttrExists("change"))
            {
                content.SetAttr("change", string.Empty, true);
            }
            if (contentRule.Next() == null)
            {
                return;
            }
            Element dom = contentRule.Next();
            dom.Field("weight_begin").SetValue(value, true);
        }

        /// <summary>
        /// 如果修改了适用规则
        /// </summary>
        /// <param name="e"></param>
        [EditValueChanged(".content-rule edit")]
        private void ChangeEdit(Element e)
        {
            // Marks the enclosing area block as changed; it is also called directly by the area
            // edit and row delete handlers.
            Element content = e.SelectParent(".content");
            if (!content.AttrExists("change"))
            {
                content.SetAttr("change", string.Empty, true);
            }
        }

        /// <summary>
        /// 修改截取模式或其等效重量时，都为修改了资费
        /// </summary>
        [SelectChanged("[field='trunc_mode']")]
        [EditValueChanged("[field='except_words_weight']")]
        private void ChangeAllEdit()
        {
            // The global trunc mode and except_words_weight are sent with every block, so every
            // block is marked changed.
            A("#logistics_fee_list .content").ForEach(delegate(Element ele)
            {
                //如果不存在change属性，添加一个change属性，用于判断物流被改动了
                if (!ele.AttrExists("change"))
                {
                    ele.SetAttr("change", string.Empty, true);
                }
            });
        }

        /// <summary>
        /// 删除行
        /// </summary>
        [Click("#del_row")]
        private void OnClickDeleteItemRow(Element e)
        {
            //该行dom
            Element item = e.SelectParent(".content-rule");
            // The first row cannot be deleted.
            if(item.Prev() == null)
            {
                Alert("重量区间为0不可删除");
                return;
            }
            // The next row inherits the previous row's end to close the gap: with rows 0-5, 5-10,
            // 10-0, deleting the middle row makes the last row begin at 5.
            object value = item.Prev().Field("weight_end").GetValue();
            if(item.Next() !=null)
            {
                item.Next().Field("weight_begin").SetValue(value, true);
            }
            // Deleting a row sets "change", so a deletion with no other edit is still saved.
            ChangeEdit(e);
            item.Destroy(true, true);

        }

        /// <summary>
        /// 删除地区
        /// </summary>
        [Click("#delete_area")]
        private void OnClickDeleteItemArea(Element e)
        {
            //该行content dom
            Element item = e.SelectParent(".content");
            // Only blocks loaded from storage (non-zero postage_id) are recorded, by original
            // area: "n" becomes "X", then "X&Y". Blocks added in this session are just removed.
            if(args.LogisticsId!=0)
            {
                string area = item.Field("area").GetData("originArea", string.Empty);
                int postageId = item.GetData("postage_id", 0);
                if(postageId!=0)
                {
                    if(deleteArea =="n")
                    {
                        deleteArea = area;
                    }
                    else
                    {
                        deleteArea = deleteArea + "&" + area;
                    }
                }
            }
            item.Destroy(true, true);
        }

        /// <summary>
        /// 保存资费
        /// </summary>
        [Click("#btn_save")]
        private void OnSave()
        {
            int logisticsId = Q("[field='logistics_id']").IntegerValue;
            if(logisticsId ==0)
            {
                Alert("请选择物流公司");
                return;
            }
            // Any edit inside .rule_item carrying the invalid attribute blocks the save.
            var addCondition = A(".rule_item edit[invalid]");
            if (addCondition.Count != 0)
            {
                Alert("数据不合法，请检查！");
                return;
            }
            var wrapDomChange = A("#logistics_fee_list .content[change]");
            // Saving proceeds with no changed blocks only if some stored area was deleted.
            if (wrapDomChange.Count ==0)
            {
                
                if (deleteArea =="n")
                {
                    Alert("没有修改资费");
                    return;
                }
            }
            // Only blocks marked changed are validated and sent; unchanged blocks are left as
            // stored.
            for (var i = 0; i < wrapDomChange.Count; i++)
            {
                var detailList = new List<Dictionary<string, object>>();
                Element Postage = wrapDomChange[i];
                Postage.A(".content-rule").ForEach(delegate (Element ele)
                {
                    detailList.Add(ele.Inputs("[field]:not([not_update]):not([not_insert])"));
                });
                for (var j = 0; j < detailList.Count; j++)
                {
                    var detail = detailList[j];
                    // All six values of a row must be filled in.
                    if ((string)detail["weight_begin"] == string.Empty ||
                        (string)detail["weight_end"] == string.Empty ||
                        (string)detail["first_weight"] == string.Empty ||
                        (string)detail["first_fee"] == string.Empty ||
                        (string)detail["additional_weight"] == string.Empty ||
                        (string)detail["additional_fee"] == string.Empty)
                    {
                        Alert("不能跳行或者空格填写！");
                        return;
                    }
                    // Rows before the last need an end above 0 that rises strictly, and the last
                    // row's end must be 0; e.g. ends 5, 10, 0 pass, while 5, 5, 0 or 5, 10, 3
                    // fail.
                    if (j != detailList.Count - 1)
                    {
                        //不是最后一条
                        //重量结束范围判断，如果小于等于0则提示
                        if (detail["weight_end"].ToDecimal() <= 0)
                        {
                            Alert("重量结束范围不能为0或空!");
                            return;
                        }
                        //从第二条起，重量结束范围必须大于上一行的重量结束范围
                        if (j != 0)
                        {
                            //不大于上一条，则重量范围异常
                            if (detail["weight_end"].ToDecimal().CompareTo(detailList[j - 1]["weight_end"].ToDecimal()) <= 0)
                            {
                                Alert("除最后一条，重量结束范围必须大于上一条!");
                                return;
                            }
                        }
                    }
                    else
                    {
                        //最后一条的话
                        if (detail["weight_end"].ToDecimal() != 0)
                        {
                            Alert("最后一条-重量结束范围必须为0!");
                            return;
                        }
                    }
                }
            }
            List<LogisticsPostageDTO> postageWrapList = new List<LogisticsPostageDTO>();
            // A deletion-only save sends one entry with no detail, so the update call still
            // receives deleteArea.
            if (wrapDomChange.Count == 0 && deleteArea != "n")
            {
                Dictionary<string, object> pDTO = new Dictionary<string, object>();
                pDTO["target_id"] = targetId.ToString();
                pDTO.Add("logistics_id", logisticsId);
                pDTO.Add("type", 0);
                LogisticsPostageDTO pair = new LogisticsPostageDTO();
                pair.postage = pDTO;
                postageWrapList.Add(pair);
            }
            wrapDomChange.ForEach(delegate(Element e)
            {
                LogisticsPostageDTO pair = new LogisticsPostageDTO();
                Dictionary<string, object> pDTO = new Dictionary<string, object>();
                pDTO["target_id"] = targetId.ToString();
                pDTO.Add("logistics_id", logisticsId);
                pDTO.Add("type", 0);
                pDTO.Add("except_words_weight", Q("[field=except_words_weight]").Value);
                // In per-area mode each block sends its own trunc_mode; otherwise every block
                // sends the global value.
                pDTO.Add("trunc_mode", diffTruncMode ? e.Q("[field=trunc_mode]").Value : Q("[field=trunc_mode]").Value);
                string path = e.Q("[field=area]").GetData("area", string.Empty);
                // "n" is the default for blocks added in this session, which have no originArea.
                string originArea = e.Q("[field=area]").GetData("originArea", "n");
                pDTO["path"] = path;
                pDTO["originArea"] = originArea;
                List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
                e.A(".content-rule").ForEach(delegate (Element ele)
                {
                    detailList.Add(ele.Inputs("[field]:not([not_update]):not([not_insert])"));
                });
                pair.postage = pDTO;
                pair.detail = detailList;
                postageWrapList.Add(pair);
            });
            // For a new setup, a non-empty message from isExitLogistics is put into a prompt about
            // existing postage, and the user must confirm overwriting before the insert.
            if(args.LogisticsId==0)
            {
                string message = (string)DB.Call("setting.strategy.LogisticsFee.isExitLogistics", postageWrapList);
                if (message.Length > 0)
                {
                    if (!Confirm("在" + message + "已设置过物流资费，确定要新增且覆盖物流资费吗？"))
                    {
                        return;
                    }
                }
                // The insert returns failed entries; an empty list means success, otherwise they
                // are shown with "no" and "error" columns.
                IList returnList = (IList)DB.Call("setting.strategy.LogisticsFee.insertByLogistics", postageWrapList);
                if (returnList.Count == 0)
                {
                    Alert("保存成功！");
                }
                else
                {
                    ErrorListParams param = new ErrorListParams();
                    param.Title = "失败列表";
                    param.Head = new TupleList() { { "no", "地区" }, { "error", "错误原因" } };
                    param.Rows = returnList;
                    DoModal<ErrorListWindow, ErrorListParams>(null, param);
                }
            }
            else
            {
                // The update receives both the changed blocks and the "&"-joined deleted areas, or
                // "n" when none were deleted.
                DB.Call("setting.strategy.LogisticsFee.updateByLogistics", postageWrapList, deleteArea);
                Alert("保存成功！");
            }
            // The dialog closes with 1 after either path, including when a failure list was shown.
            this.EndDialog(1);
        }
    }
    /// <summary>
    /// Area chooser parameters: area is the preselected value and carries the chosen value back,
    /// and disabledArea is the "&amp;"-joined list of areas used by other blocks.
    /// </summary>
    class ChooseAreaParams
    {
        public string area;
        public string disabledArea;
    }

    /// <summary>
    /// Of these values, this window reads TargetId and LogisticsId.
    /// </summary>
    class LogisticsFeeNewParams
    {
        public int TargetId;
        public int LogisticsId;
        public int ModelId;
        public bool isNewLogistics;
        public bool isDef;//是不是公共匹配
    }

    /// <summary>
    /// One saved area: postage holds the header values and detail holds the rule rows; detail is
    /// left unset for the deletion-only entry.
    /// </summary>
    class LogisticsPostageDTO
    {
        public Dictionary<string, object> postage;
        public List<Dictionary<string, object>> detail;
    }
}
