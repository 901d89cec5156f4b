/*
 * Editor that assigns positions to heat classes a, b and c. The left list finds positions by
 * toolbar filters or by position numbers imported from an Excel column. The tree picks a class,
 * which is kept in treeNodeValue, and checked positions are copied into the right list under that
 * class. The right list is written to the database through batchModifyPositionHot both when
 * another class is picked and when Save is clicked. Removing rows, by contrast, clears their class
 * at once through batchModifyPositionHotEmpty.
 */
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    ///     调优设置窗口
    /// </summary>
    [Window(Title = "货位选择", View = "stock/position_optimize/positions_hot_setting.html", Width = 860, Height = 680, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_DLGFRAME | Style.WS_SYSMENU)]
    class PositionsHotSettingWindow : BaseWindow<PositionOptimizeSettingParams>
    {
        /// <summary>
        /// Follows the warehouse dropdown; a value of 0 makes the position-number import refuse to
        /// run.
        /// </summary>
        private int warehouseId;

        protected override void OnLoad()
        {
            // Called directly so the zone dropdown matches whatever warehouse is selected when the
            // window opens.
            OnWarehouseChange(Q("#warehouse_list"));

            //设置参数
            Element setupHotPositionList = Q("#position_hot_list");
            setupHotPositionList.Xcall("attach", new object[] { "setting.WarehousePosition.queryPositionHot" });

            //货位熟强列表
            loadHotClassify();
        }

        /// <summary>
        /// Class value of the selected tree node (a, b or c). It stays empty until a node is
        /// picked, and adding positions is refused while it is empty.
        /// </summary>
        private string treeNodeValue = string.Empty;
        /// <summary>
        ///  加载热度分类
        /// </summary>
        private void loadHotClassify() {
            // The tree is rebuilt from scratch: existing options are destroyed, the p attribute is
            // removed, and the checked and incomplete states are cleared. Then one option per
            // class is appended, with value a, b or c, a label prefixed by that letter, and
            // parent_id 0.
            Element treeDiv = Q("#position_hot_classify_tree > option:first-child");
            treeDiv.A(":root > option").ForEach(e => e.Destroy());
            treeDiv.RemoveAttr("p");
            treeDiv.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE);
            for (int i = 0; i < 3; i++)
            {
                string group = "a";
                string groupName = "热销货位";
                if (i == 1)
                {
                    group = "b";
                    groupName = "平销货位";

                }

                if (i == 2)
                {
                    group = "c";
                    groupName = "滞销货位";
                }
                Element curTreeOption = new Element("option", group + "-" + groupName);
                curTreeOption.SetAttr("value", group);
                curTreeOption.SetAttr("parent_id", 0);
                curTreeOption.SetState(ElementState.STATE_COLLAPSED);
                treeDiv.Append(curTreeOption);
            }
            treeDiv.SetState(ElementState.STATE_EXPANDED);

        }

        /// <summary>
        /// 选择仓库
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#warehouse_list")]
        private void OnWarehouseChange(Element e)
        {
            warehouseId = e.IntegerValue;
            // Reloads the zone dropdown for the new warehouse, passing the warehouse id and 2 as
            // the query arguments.
            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", new object[] { warehouseId,2});
        }

        protected override void OnUnload()
        {
            
            
        }

        /// <summary>
        ///  单击热度分类树
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#position_hot_classify_tree")]
        private void OnClickHotClassifyTree(Element e)
        {
            // A node without a value does nothing. Otherwise, rows already in the right list are
            // saved first with their rec_id and position_hot, so edits made under the previous
            // class survive the reload that follows.
            if (e.Value != null)
            {
                treeNodeValue = e.Value.ToString();
                Element setupHotPositionList = Q("#setup_position_hot_list");
                //点击热度分类的树时，先保存右侧已编辑的数据，再清空
                if (setupHotPositionList != null && setupHotPositionList.ChildrenCount > 1)
                {
                    //批量修改货位热度
                    List<Dictionary<string, object>> positionHotList = new List<Dictionary<string, object>>();

                    setupHotPositionList.ForEach(tr =>
                    {
                        Dictionary<string, object> param = new Dictionary<string, object>();

                        int position_rec_id = tr.Attr("data-rec_id").ToInteger();
                        param.Add("rec_id", position_rec_id);

                        string position_hot = tr.Field("position_hot").Value.ToString();
                        param.Add("position_hot", position_hot);

                        positionHotList.Add(param);

                    }, "tr:not([deleted]):not(.header)");

                    Model.DB.Call("setting.WarehousePosition.batchModifyPositionHot", new object[] { positionHotList });
                }

                // The right list is reloaded using the toolbar filters plus the newly chosen
                // class.
                Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar");
                queryParams.Add("position_hot", treeNodeValue);

                setupHotPositionList.DbBind("setting.WarehousePosition.querySetupPositionHot", new object[] { queryParams });
            }
        }

        /// <summary>
        ///  查询按钮
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar");

            Element positionHotList = Q("#position_hot_list");
            // Paged search over the toolbar filters; the tree selection is not included.
            positionHotList.DbPageBind("setting.WarehousePosition.queryPositionHot", new object[] { queryParams });
        }

        /// <summary>
        /// 导入货位编号
        /// </summary>
        [MouseClick("#btn_search_by_positionno")]
        private void OnClickSearchByPositionsNo() {

            // The import needs a warehouse because its query is scoped by warehouse_id.
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return;
            }

            ExcelColumnImportParams columnImport = new ExcelColumnImportParams
            {
                Title = "导入货位编号",
                ColumnName = "货位编号",
                MaxCharCount = 39
            };

            // The import dialog fills columnImport.ColumnData, which is used only when the dialog
            // returns 1.
            int result = DoModal<ExcelColumnImportWindow,ExcelColumnImportParams>(null,
               columnImport);

            if (result == 1)
            {
                Dictionary<string, object> queryParams = new Dictionary<string, object>
                {
                    {"warehouse_id", warehouseId},
                    {"position_no_list", columnImport.ColumnData }
                };

                // The zone filter is added only when a zone is selected.
                if (Q("#zone_id").Value != null)
                {
                    queryParams.Add("zone_id", Q("#zone_id").IntegerValue);
                }

                Element positionHotList = Q("#position_hot_list");
                positionHotList.DbPageBind("setting.WarehousePosition.queryPositionHot", new object[] { queryParams });
            }
        }

        /// <summary>
        /// 添加货位带参数 - 批量选择货位
        /// </summary>
        [DblClickTR("#position_hot_list"),
         Command("#batch_select")]
        private void OnClickPositionHot() {
            // Adds every checked left-list row to the right list under the selected class; nothing
            // is saved until the class changes or Save is clicked.
            if (treeNodeValue == string.Empty) {
                Alert("请先选择左边的货位热度分类!");
                return;
            }

            Element positionHotList = Q("#position_hot_list > tr:checked");
            if (positionHotList == null)
            {
                Alert("选择货位无效，请重新选择!");
                return;
            }

            //目标列表
            Element selectGoodsList = Q("#setup_position_hot_list");
            // The first checked row serves as the template cloned for every new right-list row;
            // each clone is then rebound with its own source row's data.
            Element tempTr = Q("#position_hot_list > tr:checked");

            bool marked = false;
            ForEach(element =>
            {
                int positionRecId = element.GetData("rec_id", 0);

                //查询目标列表是否已存在该货位,若已存在，则选中该货位，若不存在，则克隆临时节点到目标列表
                Element selectPositionHot = selectGoodsList.Q($"tr[data-rec_id='{positionRecId}']");
                // A position already in the right list is not added again. The first such position
                // is checked and scrolled into view; any later duplicates are skipped silently.
                if (selectPositionHot != null)
                {
                    if (!marked)
                    {
                        selectPositionHot.SetState(ElementState.STATE_CHECKED).ScrollToView();
                        marked = true;
                    }
                    return;
                }

                //构建数据（是更新的，且没有添加是不需要更新的选项）
                Dictionary<string, object> data = element.Inputs("[field]:not([not_update]):not([not_insert])");
                // The class is overwritten with the selected tree node, so added rows take that
                // class whatever they had before.
                data["position_hot"] = treeNodeValue;

                Element newNode = tempTr.Clone().AppendTo(selectGoodsList);
                newNode.Bind(data).SetData("rec_id", positionRecId);

            }, "#position_hot_list > tr:checked");
        }

        /// <summary>
        /// 从列表中货位 
        /// </summary>
        [DblClickTR("#setup_position_hot_list"),
        Command("#batch_delete")]
        private void OnClickSetupPositionHot()
        {

            // Removes the checked right-list rows and clears their class in the database
            // immediately, without waiting for Save.
            if (Confirm("确定删除记录？") == false)
            {
                return;
            }

            Element pickingList = Q("#setup_position_hot_list > tr:checked");

            if (pickingList == null)
            {
                Alert("选择货位无效，请重新选择!");
                return;
            }

            List<int> updateListForDB = new List<int>();
            int rowCount = pickingList.RowCount();

            //批量修改货位热度为空串
            ForEach(element =>
            {

                // Rows are destroyed only after every id has been collected, in a separate loop
                // that finds each row by its rec_id.
                int rec_id = element.Attr("data-rec_id").ToInteger();
                updateListForDB.Add(rec_id);

            }, "#setup_position_hot_list > tr:checked");

            foreach (int rec_id in updateListForDB)
            {
                //删除记录
                Element goodsTR = Q("#setup_position_hot_list").Q("tr[data-rec_id=" + rec_id + "]");
                goodsTR.Destroy();
            }

            Model.DB.Call("setting.WarehousePosition.batchModifyPositionHotEmpty", new object[] { updateListForDB});
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        [Click("#position_hot_save")]
        private void OnClickPositionHotSave()
        {
            //货位列表为空，不保存
            Element positionHotList = Q("#setup_position_hot_list");
            // ChildrenCount 1 means only the header row remains, so there is nothing to save.
            if (positionHotList != null && positionHotList.ChildrenCount == 1) {
                Alert("列表没有数据，无需保存");
                return;
            }

            //批量修改货位热度
            List<Dictionary<string, object>> updateList  = new List<Dictionary<string, object>>();

            positionHotList.ForEach(tr =>
            {
                Dictionary<string, object> param = new Dictionary<string, object>();

                int position_rec_id = tr.Attr("data-rec_id").ToInteger();
                param.Add("rec_id", position_rec_id);

                string position_hot = tr.Field("position_hot").Value.ToString();
                param.Add("position_hot", position_hot);

                updateList.Add(param);

            }, "tr:not([deleted]):not(.header)");

            // Every non-deleted data row is written with its current position_hot, then the dialog
            // closes with 1. The layout step re-queries its position counts after this returns.
            Model.DB.Call("setting.WarehousePosition.batchModifyPositionHot", new object[] { updateList });
            EndDialog(1);
        }
    }
}
