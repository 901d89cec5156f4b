/*
 * Manages the table of washing label groups, loaded from the database, and saves inserts, updates
 * and deletions together. New rows are cloned from a template and have no positive rec_id. Deleted
 * rows are only marked with a deleted attribute, and changed rows carry an edit attribute. Labels
 * are chosen through GoodsWashingLabelWindow opened with editWashingLabelGroup set. After a
 * successful save the label cache is cleared and the table is rebound from the database.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(View = @"setting/washing_label_group_manager.html", Title = "水洗标组", Style = Style.WS_POPUP, Width = 800, Height = 580)]
    class WashingLabelGroupWindow : BaseWindow<object>
    {
        [Bind("#washing_label_group_list")] private Element table;
        /// <summary>
        /// Row template cloned for each new group.
        /// </summary>
        [Bind(".temp > tr")] private Element template;
        /// <summary>
        /// Holds the label each saved row had before its first edit since the last save, so changing
        /// it and then changing it back clears the edit flag.
        /// </summary>
        private Dictionary<int, string> oldWashingLabelCache = new Dictionary<int, string>();

        protected override void OnLoad()
        {
            RefreshGroup();
        }

        private void RefreshGroup()
        {
            table.DbBind("setting.WashingLabel.all");
        }

        [Click("#btn_new")]
        private void OnClickNew()
        {
            template.Clone().AppendTo(table, true);
        }

        [Click("#btn_del")]
        private void OnClickDel()
        {
            Element selected = Q("#washing_label_group_list > tr:checked");
            if (selected == null)
                throw new AlertException("请选择行");
            // The row is marked rather than removed, so save can still read its rec_id for
            // deletion.
            selected.SetAttr("deleted", string.Empty, true);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<Dictionary<string, object>> insertList = new List<Dictionary<string, object>>();
            List<int> deletedRecIdList = new List<int>();
            List<Dictionary<string, object>> updateList = new List<Dictionary<string, object>>();
            // An empty or blank name throws out of this loop before the try block, so nothing is
            // sent to the database.
            this.ForEach(element =>
            {
                int rec_id = element.RecId();
                string name = element.Field("name").StringValue;
                string washingLabel = element.Field("washing_label").StringValue;
                if (String.IsNullOrEmpty(name.Trim()))
                    throw new AlertException("名称不能为空");
                Dictionary<string, object> row = new Dictionary<string, object>();
                row.Add("name",name);
                row.Add("washing_label", washingLabel);
                if (rec_id > 0)
                {
                    // Saved rows without the edit flag are unchanged and skipped. The return only
                    // ends this row's lambda.
                    if (!element.AttrExists("edit")) return;
                    row.Add("rec_id", rec_id);
                    updateList.Add(row);
                }
                else
                {
                    insertList.Add(row);
                }
            }, "#washing_label_group_list > tr:not(.header):not([deleted])");

            // Marked rows are excluded from the first pass, so their names are not validated.
            this.ForEach(element => deletedRecIdList.Add(element.RecId()), "#washing_label_group_list > tr[deleted]:not(.header)");

            try
            {
                bool sync = false;
                // Only updates trigger the sync question. Inserts and deletions alone are sent
                // with sync false.
                if(updateList.Count != 0)
                {
                    //需要同步
                    sync = Confirm("该组的水洗标发生变更，是否同步更新全部货品？选是则全部更新；选否则忽略");
                }
                DB.Call("setting.WashingLabel.edit", insertList, updateList, deletedRecIdList, sync);
                // Cleared only after the call succeeds, so later edits compare against the newly
                // saved labels. On failure, the cache and row flags stay and a retry sends the
                // same updates.
                oldWashingLabelCache.Clear();
                RefreshGroup();
                Alert("保存成功");
            }
            catch (Exception e)
            {
                Alert("异常: " + e.Message);
            }
        }

        #region Event of click edit washing label button
        [Click("#btn_washing_label")]
        void OnClickEditWashingLabel(Element e)
        {
            Element tiem = e.SelectParent("tr");
            Element washingLabelButton = tiem.Field("washing_label");
            string oldWashingLabel = washingLabelButton.StringValue;
            GoodsWashingMarkParams parameters = new GoodsWashingMarkParams {
                editWashingLabelGroup = true, washingLabel = oldWashingLabel
            };

            // The dialog writes the chosen label back into parameters.washingLabel when it returns
            // IDOK.
            if (DoModal<GoodsWashingLabelWindow, GoodsWashingMarkParams>(initParams: parameters) == IDOK)
            {
                int recId = tiem.RecId();
                string newWashingLabel = parameters.washingLabel;
                // New rows need no edit tracking, because every one of them is inserted.
                if (recId > 0)
                {
                    // The first edit caches the label shown before it, and later edits compare
                    // against that. For example, "AB" to "ABC" sets edit, then "ABC" back to "AB"
                    // matches the cached "AB" and clears it.
                    if (oldWashingLabelCache.ContainsKey(recId))
                    {
                        oldWashingLabel = oldWashingLabelCache.GetValue(recId);
                    }
                    else
                    {
                        oldWashingLabelCache.Add(recId, oldWashingLabel);
                    }

                    if (!oldWashingLabel.Equals(newWashingLabel))
                    {
                        // A name edit also sets this flag, and a label that returns to its old
                        // value removes it only if the name was not changed.
                        tiem.SetAttr("edit", string.Empty, true);
                    }
                    else if (!tiem.AttrExists("name_edit"))
                    {
                        tiem.RemoveAttr("edit", true);
                    }
                }
                // The row's value is updated for new and saved rows alike.
                washingLabelButton.SetValue(newWashingLabel, true);
            }
        }
        #endregion Event of click edit washing laebl button

        #region Event of edit value changed
        [EditValueChanged("[field=name]")]
        void OnEditNameChange(Element e)
        {
            
            if (e == null)
            {
                return;
            }

            Element row = e.SelectParent("tr");
            if (row == null)
            {
                return;
            }
            // name_edit is never removed here, so once a name changes, the row stays flagged for
            // update until the table is reloaded.
            row.SetAttr("edit",string.Empty,true);
            row.SetAttr("name_edit", string.Empty, true);
        }
        #endregion Event of edit value changed
    }
}
