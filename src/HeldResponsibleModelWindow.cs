/*
 * Shows the list of accountability templates with search, create, edit, delete and reordering.
 * Searches bind #model_list page by page from the query fields in the .flat_bar area; create and
 * edit open HeldResponsibleModelEditWindow modally and refresh the list only when it returns IDOK.
 * Moving a row up or down swaps its priority data with its neighbour and marks both rows changed,
 * and nothing is written until save sends the changed rows' ids and priorities in one call.
 * HeldResponsibleModelParams carries the template id to the edit dialog, with 0 meaning a new
 * template.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 追责状态模板Window
    /// </summary>
    [Window(Title = "追责模板", Width = 800, Height = 600, View = "oa/held_responsible/held_responsible_model.html", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    class HeldResponsibleModelWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 查询模板
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the values of elements marked qp inside .flat_bar as query parameters.
            Dictionary<string, object> query = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#model_list").DbPageBind("oa.HeldResponsibleModel.query", query);
        }

        /// <summary>
        /// 模板类型下拉菜单切换
        /// </summary>
        [SelectChanged("#model_type")]
        void OnModelTypeChange()
        {
            OnClickSearch();
        }

        /// <summary>
        /// 新建
        /// </summary>
        [Click("#btn_new")]
        void OnClickNew()
        {
            HeldResponsibleModelParams modelParams = new HeldResponsibleModelParams();
            // The dialog returns IDOK only after a successful save, so the list is refreshed
            // only when something was written.
            int result = DoModal<HeldResponsibleModelEditWindow, HeldResponsibleModelParams>(null, modelParams);
            if (result == IDOK)
            {
                Q("#model_list").DbRefresh();
            }
        }

        /// <summary>
        /// 修改
        /// </summary>
        [Click("#btn_modify")]
        [DblClickTR("#model_list")]
        void OnClickModify()
        {
            //修改页面
            Element model = Q("#model_list>tr:checked");
            // The same handler serves the modify button and double-clicking a row; with no checked
            // row the user is warned and no dialog opens.
            if (model == null)
            {
                Alert("请选择要修改的模板");
                return;
            }

            HeldResponsibleModelParams modelParams = new HeldResponsibleModelParams();
            modelParams.modelId = model.RecId();

            int result = DoModal<HeldResponsibleModelEditWindow, HeldResponsibleModelParams>(null, modelParams);
            if (result == IDOK)
            {
                Q("#model_list").DbRefresh();
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            //删除
            List<int> modelIDs = Q("#model_list").SelectedRowsId();
            // Deletes every selected row in one call, but only after the user confirms.
            if (modelIDs.Count == 0)
            {
                Alert("请选择要删除的模板");
                return;
            }

            if (!Confirm("确定删除选中模板？"))
            {
                return;
            }

            DB.Call("oa.HeldResponsibleModel.delete", modelIDs);
            Q("#model_list").DbRefresh();
        }

        /// <summary>
        /// 上移
        /// </summary>
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            Element self = Q("#model_list> tr:checked");
            if (self == null)
            {
                Alert("请选择行！");
                return;
            }

            Element prev = self.Prev();
            // The first data row has the header as its previous sibling, at index 0, so it stays
            // where it is.
            if (prev == null || prev.Index < 1)     //TR前面是THEAD
            {
                return;
            }

            // Swaps the two rows' priority values, e.g. 3 and 5 become 5 and 3, and marks both
            // rows changed so save picks them up; the rows are then swapped on screen to match.
            int priority = prev.GetData("priority", 0);
            prev.SetAttr("changed", true).SetData("priority", self.GetData("priority", 0));
            self.SetAttr("changed", true).SetData("priority", priority);
            self.Swap(prev);
            Q("#model_list").Update();
        }

        /// <summary>
        /// 下移
        /// </summary>
        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            Element self = Q("#model_list> tr:checked");
            if (self == null)
            {
                Alert("请选择行！");
                return;
            }

            Element next = self.Next();
            // No next sibling means the row is already last.
            if (next == null)
            {
                return;
            }

            int priority = next.GetData("priority", 0);
            next.SetAttr("changed", true).SetData("priority", self.GetData("priority", 0));
            self.SetAttr("changed", true).SetData("priority", priority);
            self.Swap(next);
            Q("#model_list").Update();
        }

        /// <summary>
        /// 保存列表页模板顺序
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            List<object> detailParams = new List<object>();

            // Only rows with the changed attribute are collected, each as an object holding recid
            // and priority.
            Q("#model_list").ForEach((element) => {
                int recid = element.RecId();
                int priority = element.GetData("priority", 0);
                detailParams.Add(new { recid, priority });
            }, "tr[changed]");

            // With no moved rows there is no database call and no message.
            if (detailParams.Count == 0)
            {
                return;
            }

            DB.Call("oa.HeldResponsibleModel.updatePriority", detailParams);
            Alert("保存成功");
            Q("#model_list").DbRefresh();
        }
    }

    /// <summary>
    /// modelId stays 0 for a new template; the edit window treats any value above 0 as editing an
    /// existing one.
    /// </summary>
    class HeldResponsibleModelParams
    {
        public int modelId;
    }
}
