/*
 * Edits the postage template of one logistics code for one distributor level. The template is a
 * list of blocks, one per area, and each block holds rows of weight and fee rules. The list is
 * built from a query on load and rebuilt when the logistics select changes, and areas are picked
 * through the modal area chooser. A block gets a change attribute when it is added, given a new
 * area, edited, or when the trunc_mode select changes. Deleted saved blocks are queued in
 * deleteArea and deletePostages. Saving sends only the marked blocks, using the add call when the
 * query found no rows and the edit call otherwise.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/fenxiao/logistics/display_logistics_postage_new.html",
        Title = "物流资费编辑",
        Width = 1340,
        Height = 700,
        Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME |  Htmlayout.Style.WS_MINIMIZEBOX
        )]
    internal class FenxiaoDisplayLogisticsPostageNewWindow : BaseWindow<DisplayLogisticsFeeNewParams>
    {
        /// <summary>
        /// Logistics code whose rows are shown. It is compared against the select to detect a real
        /// change, and deletions are queued only while it is non-empty.
        /// </summary>
        private string logisticsCode = string.Empty;

        private int level;
        /// <summary>
        /// Set from whether the postage query returned rows, not from the caller's flag. It picks
        /// the add or edit call in OnSave.
        /// </summary>
        private bool isNew;
        private int ruleId;
        /// <summary>
        /// Both hold "n" until a saved block is deleted. After that, deleteArea joins area codes
        /// with "&amp;" and deletePostages joins postage ids with ",", so deleting ids 5 then 9
        /// gives "5,9".
        /// </summary>
        private string deleteArea = "n";
        private string deletePostages = "n";
        protected override void OnLoad()
        {
            // The caller's flag only decides whether the code field is locked below; isNew is
            // reassigned from the query result.
            isNew = args.isNewLogistics;
            level = args.Level;
            ruleId = args.ruleId;
            if (!args.isNewLogistics)
            {
                Q("[field='logistics_code']").SetValue(args.LogisticsCode, true);
                Q("[field='logistics_code']").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
            }
            // Read back from the field, so for a new template this is whatever code the select
            // currently shows.
            logisticsCode = Q("[field='logistics_code']").StringValue;
            Dictionary<string, object> param = new Dictionary<string, object>() { { "fx_level", level }, { "logistics_code", logisticsCode } };
            RowSet fee = DB.Rows("fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsPostage", param);
            if (fee.Count <= 0)
            {
                isNew = true;
            }
            else
            {
                isNew = false;
            }
            var templateDiv = Q("#logistics_content_template > div");
            var templateContentDiv = Q("#content_rule_template > div");
            // Rows are grouped into one block per run of equal area values, so the query's row
            // order decides the grouping. Starting at "-1" makes the first row always open a
            // block.
            var lastArea = "-1";
            foreach (var fee1 in fee)
            {
                // The pattern keeps at most four decimals and drops trailing zeros, so 1.5000
                // becomes "1.5" and 2.0000 becomes "2".
                fee1["first_weight"] = string.Format("{0:0.####}", fee1["first_weight"]);
                fee1["first_fee"] = string.Format("{0:0.####}", fee1["first_fee"]);
                fee1["additional_weight"] = string.Format("{0:0.####}", fee1["additional_weight"]);
                fee1["additional_fee"] = string.Format("{0:0.####}", fee1["additional_fee"]);
                var postageId = fee1["postage_id"];
                // Every "000000" substring is removed before comparing, so a row whose area is
                // just "000000" is compared and stored as an empty area.
                if (lastArea != fee1["area"].ToString().Replace("000000", string.Empty))
                {
                    lastArea = fee1["area"].ToString();
                    lastArea = lastArea.Replace("000000", string.Empty);
                    // The row's area is replaced by its display text for binding, while the raw
                    // code stays in the area data attributes.
                    fee1["area"] = LogisticsMatchFeeNewWindow.parseArea(lastArea);
                    var newElement = templateDiv.Clone();
                    Q("#logistics_fee_list").Append(newElement, true);
                    newElement.Bind(fee1);
                    newElement.SetData("postage_id", postageId, true);
                    var area = newElement.Q("[field=area]");
                    area.SetData("area", lastArea);
                    // originArea keeps the area as loaded so OnSave can send it next to the
                    // possibly edited area.
                    area.SetData("originArea", lastArea);
                }
                var contentElement = templateContentDiv.Clone();
                // A rule row joins the block that carries its own postage_id; if no block has that
                // id, the row is skipped.
                var parent = Q(string.Format(".content[data-postage_id={0}]>.content-rule-list", postageId));
                if (parent == null)
                {
                    continue;
                }
                parent.Append(contentElement, true);
                contentElement.Bind(fee1);
            }
        }

        [Htmlayout.Click("#btn_add_area")]
        private void OnClickAddArea()
        {
            // Collects the areas already used by the blocks, each followed by "&"; an empty area
            // still adds "&". With areas "A", "" and "B" the result is "A&&B&", and with no blocks
            // it stays "n".
            var disabledArea = "n";
            A("#logistics_fee_list .content [field='area']").ForEach((ele) =>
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
            var param = new ChooseAreaParams()
            {
                area = "n",
                disabledArea = disabledArea
            };
            // The chooser returns its selection through param.area, which is read only after IDOK.
            if (this.DoModal<ChooseAreaWindow, ChooseAreaParams>(null, param, null) != IDOK)
            {
                return;
            }
            // The new block has no postage_id data, so OnSave sends 0 for it. It starts with one
            // empty rule row and is marked changed right away.
            var newElement = Q("#logistics_content_template>div").Clone();
            Q("#logistics_fee_list").Append(newElement, true);
            newElement.Q("[field=area]").SetData("area", param.area).SetText(LogisticsMatchFeeNewWindow.parseArea(param.area));
            var fee = Q("#content_rule_template>div").Clone();
            newElement.Q(".content-rule-list").Append(fee, true);
            newElement.SetAttr("change", string.Empty, true);
        }

        /// <summary>
        /// 点击修改省市区
        /// </summary>
        [Htmlayout.Click(".area-edit")]
        private void OnClickAddArea(Htmlayout.Element e)
        {
            // Same scan as adding an area, but this block's own area field is left out so its
            // current selection stays choosable, and the dialog opens with that selection.
            var parent = e.Parent;
            var area = parent.Field("area");
            var parentArea = area.GetData("area", string.Empty);
            var disabledArea = "n";
            A("#logistics_fee_list .content [field='area']").ForEach((ele) =>
            {
                if (ele != area)
                {
                    var areaOther = ele.GetData("area", string.Empty);
                    if (disabledArea == "n")
                    {
                        if (areaOther == string.Empty)
                        {
                            disabledArea = "&";
                        }
                        else
                        {
                            disabledArea = areaOther + "&";
                        }
                    }
                    else
                    {
                        if (areaOther == string.Empty)
                        {
                            disabledArea += "&";
                        }
                        else
                        {
                            disabledArea = disabledArea + areaOther + "&";
                        }
                    }
                }
            });
            var param = new ChooseAreaParams()
            {
                area = parentArea,
                disabledArea = disabledArea
            };
            if (this.DoModal<ChooseAreaWindow, ChooseAreaParams>(null, param, null) != IDOK)
            {
                return;
            }

            // Only the area data changes and originArea keeps the loaded value. ChangeEdit then
            // marks the enclosing block.
            area.SetData("area", param.area).SetText(LogisticsMatchFeeNewWindow.parseArea(param.area));
            ChangeEdit(e);
        }

        [Htmlayout.EditValueChanged(".content-rule edit")]
        private void ChangeEdit(Htmlayout.Element e)
        {
            // Marks the nearest .content ancestor so OnSave includes it; only the attribute's
            // presence matters, not its value.
            var parent = e.SelectParent(".content");
            if (!parent.AttrExists("change"))
            {
                parent.SetAttr("change", string.Empty, true);
            }
        }

        [Htmlayout.SelectChanged("[field='trunc_mode']")]
        private void ChangeAllEdit()
        {
            // trunc_mode is read per block on save, so changing it marks every block as changed.
            A("#logistics_fee_list .content").ForEach((ele) =>
            {
                if (!ele.AttrExists("change"))
                {
                    ele.SetAttr("change", string.Empty, true);
                }
            });
        }
        [Htmlayout.Click("#delete_area")]
        private void OnClickDeleteItemArea(Htmlayout.Element e)
        {
            var parent = e.SelectParent(".content");
            // A block is queued only when it came from the database (postage_id other than 0) and
            // logisticsCode is non-empty; new blocks are just removed.
            if (!logisticsCode.Equals(string.Empty))
            {
                var parentArea = parent.Field("area").GetData("area", string.Empty);
                var postageId = parent.GetData("postage_id", 0);
                if (postageId != 0)
                {
                    if (deleteArea == "n")
                    {
                        deleteArea = parentArea;
                        deletePostages = postageId + string.Empty;
                    }
                    else
                    {
                        deleteArea = deleteArea + "&" + parentArea;
                        deletePostages = deletePostages + "," + postageId;
                    }
                }
            }
            // The block is removed from the DOM whether or not it was queued.
            parent.Destroy(true, true);
        }

        [Htmlayout.SelectChanged("#logistics")]
        private void OnSelectChangeLogisticsByFx(Htmlayout.Element e)
        {
            // Selecting the same code again does nothing.
            var newLogisticsCode = Q("[field='logistics_code']").StringValue;
            if (newLogisticsCode.Equals(logisticsCode))
            {
                return;
            }
            if (!Confirm("切换物流公司后当前修改数据将会丢失，确定继续吗？", "旺店通ERP旗舰版"))
            {
                // On cancel the select is set back to the previous code, and the blocks and
                // deletion queue are left as they were.
                Q("[field='logistics_code']").SetValue(logisticsCode, true);
                return;
            }
            logisticsCode = newLogisticsCode;
            // The deletion queue belongs to the old code, so it is reset before reloading.
            deleteArea = "n";
            deletePostages = "n";
            OnLoadLogisticsDetail(level, logisticsCode);
        }
        /// <summary>
        /// Reloads the blocks for another logistics code. Unlike OnLoad, the area is not stripped
        /// of "000000" here.
        /// </summary>
        private void OnLoadLogisticsDetail(int level, string logisticsCode)
        {
            // Clear is called on every list child except the title row before the blocks are
            // rebuilt.
            A("#logistics_fee_list > div:not(.title)").ForEach((e) =>
            {
                e.Clear(true);
            });
            Dictionary<string, object> param = new Dictionary<string, object>() { { "fx_level", level }, { "logistics_code", logisticsCode } };
            RowSet fee = DB.Rows("fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsPostage", param);
            if ((fee == null) || (fee.Count <= 0))
            {
                isNew = true;
            }
            else
            {
                isNew = false;
            }
            var templateDiv = Q("#logistics_content_template > div");
            var templateContentDiv = Q("#content_rule_template > div");
            var lastArea = "-1";
            foreach (var fee1 in fee)
            {
                fee1["first_weight"] = string.Format("{0:0.####}", fee1["first_weight"]);
                fee1["first_fee"] = string.Format("{0:0.####}", fee1["first_fee"]);
                fee1["additional_weight"] = string.Format("{0:0.####}", fee1["additional_weight"]);
                fee1["additional_fee"] = string.Format("{0:0.####}", fee1["additional_fee"]);
                var postageId = fee1["postage_id"];
                if (lastArea != fee1["area"].ToString())
                {
                    lastArea = fee1["area"].ToString();
                    fee1["area"] = LogisticsMatchFeeNewWindow.parseArea(lastArea);
                    var newElement = templateDiv.Clone();
                    Q("#logistics_fee_list").Append(newElement, true);
                    newElement.Bind(fee1);
                    newElement.SetData("postage_id", postageId, true);
                    var area = newElement.Q("[field=area]");
                    area.SetData("area", lastArea);
                    area.SetData("originArea", lastArea);
                }
                var contentElement = templateContentDiv.Clone();
                var parent = Q(string.Format(".content[data-postage_id={0}]>.content-rule-list", postageId));
                if (parent == null)
                {
                    continue;
                }
                parent.Append(contentElement, true);
                contentElement.Bind(fee1);
            }
        }

        //保存
        [Htmlayout.Click("#btn_save")]
        private void OnSave()
        {
            // This local shadows the field and reads the select directly.
            var logisticsCode = Q("[field='logistics_code']").StringValue;
            // Only blocks marked with the change attribute are sent.
            var contents = A("#logistics_fee_list .content[change]");
            // With nothing changed and nothing deleted, the save stops after a notice.
            if (contents.Count == 0 && deleteArea == "n")
            {
                Alert("没有修改资费", false, "旺店通ERP旗舰版");
                return;
            }
            // All four numeric fields of every rule row in every changed block must be non-empty.
            // The first blank one shows its message and aborts the whole save before any call.
            for (var i = 0; i < contents.Count; i++)
            {
                var detailList = new List<Dictionary<string, object>>();
                var item = contents[i];
                item.A(".content-rule").ForEach((ele) =>
                {
                    // Fields flagged not_update or not_insert are left out of each rule's
                    // dictionary.
                    detailList.Add(ele.Inputs("[field]:not([not_update]):not([not_insert])"));
                });
                for (var j = 0; j < detailList.Count; j++)
                {
                    var detail = detailList[j];
                    if ((string)detail["first_weight"] == string.Empty)
                    {
                        Alert("首重不能为空！", false, "旺店通ERP旗舰版");
                        return;
                    }
                    if ((string)detail["first_fee"] == string.Empty)
                    {
                        Alert("首费不能为空！", false, "旺店通ERP旗舰版");
                        return;
                    }
                    if ((string)detail["additional_weight"] == string.Empty)
                    {
                        Alert("续重不能为空！", false, "旺店通ERP旗舰版");
                        return;
                    }
                    if ((string)detail["additional_fee"] == string.Empty)
                    {
                        Alert("续费不能为空！", false, "旺店通ERP旗舰版");
                        return;
                    }
                }
            }
            var list = new List<DisplayLogisticsPostageDTO>();
            // When only deletions are pending, one header-only entry with level and code is sent
            // so the call still receives which template to act on.
            if (contents.Count == 0 && deleteArea != "n")
            {
                var postage = new Dictionary<string, object>();
                postage["fx_level"] = level.ToString();
                postage.Add("logistics_code", logisticsCode);
                var dto = new DisplayLogisticsPostageDTO();
                dto.postage = postage;
                list.Add(dto);
            }
            contents.ForEach((e) =>
            {
                // Blocks whose own value is null or empty are skipped.
                if ((e.GetValue() == null) || (e.GetValue().Equals(string.Empty)))
                {
                    return;
                }
                var dto = new DisplayLogisticsPostageDTO();
                var postage = new Dictionary<string, object>();
                postage["fx_level"] = level.ToString();
                postage.Add("logistics_code", logisticsCode);
                postage.Add("trunc_mode", e.Q("[field=trunc_mode]").Value);

                // An empty area is sent as "000000". originArea defaults to "n" when absent, as it
                // is for blocks added in this window, and an empty one becomes "000000".
                var area = e.Q("[field=area]").GetData("area", string.Empty);
                var originArea = e.Q("[field=area]").GetData("originArea", "n");
                if (area.Equals(string.Empty))
                {
                    area = "000000";
                }
                postage["area"] = area;
                if (originArea.Equals(string.Empty))
                {
                    originArea = "000000";
                }
                postage["origin_area"] = originArea;
                // 0 for blocks created in this window, the loaded id otherwise.
                postage["postage_id"] = e.GetData("postage_id", 0);

                var detailList = new List<Dictionary<string, object>>();
                e.A(".content-rule").ForEach((ele) =>
                {
                    detailList.Add(ele.Inputs("[field]:not([not_update]):not([not_insert])"));
                });
                dto.postage = postage;
                dto.detail = detailList;
                list.Add(dto);
            });
            if (isNew)
            {
                var defaultGlobalOnce = false;
                // Read with a default of true, so the prompt below can appear until the setting is
                // written.
                var canDoOnce = DB.Cfg.Get("fx_first_add_default_display_logistics", true);
                if (logisticsCode.Equals("global_default")
                    && canDoOnce)
                {
                    // Only for the global_default code, the user may apply the template to every
                    // level. The setting is cleared whatever the answer, so the question is asked
                    // once.
                    if (Confirm(string.Format("您将为{0}级分销商设置默认展架物流资费模板，" +
                    "是否一键应用到所有分销商等级？", level), "旺店通ERP旗舰版"))
                    {
                        defaultGlobalOnce = true;
                    }
                    DB.Cfg.Set("fx_first_add_default_display_logistics", false);
                }
                // The list and the apply-to-all choice go to the add call.
                DB.Call("fenxiao.logistics.FenxiaoDisplayLogisticsFee.addDisplayLogisticsRule", list, defaultGlobalOnce);
                Alert("保存成功！", false, "旺店通ERP旗舰版");
            }
            else
            {

                // The edit call gets the rule id from the caller, the changed blocks, and the
                // comma-joined postage ids queued for deletion.
                DB.Call("fenxiao.logistics.FenxiaoDisplayLogisticsFee.editDisplayLogisticsRule", ruleId, list, deletePostages);
                Alert("更新成功！", false, "旺店通ERP旗舰版");
            }
            // Closes with result 1 after either call.
            EndDialog(1);
        }
    }
    /// <summary>
    /// Payload for one block. postage holds the header fields: level, code, trunc_mode, both areas
    /// and postage_id. detail holds one field dictionary per rule row and stays null for the
    /// header-only deletion entry.
    /// </summary>
    class DisplayLogisticsPostageDTO
    {
        public Dictionary<string, object> postage;

        public List<Dictionary<string, object>> detail;
    }
}
