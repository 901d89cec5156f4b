/*
 * Lists task templates and opens the edit dialog for new or selected ones. OnLoad loads the custom
 * property names, attaches the list to its query with those names, then runs a search. Search and
 * type change both rebind the paged list with parameters read from the [qp] inputs of .flat_bar.
 * New and modify refresh the list only when the dialog returns IDOK, and delete refreshes it after
 * the user confirms.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "oa/servicecase_model.html", Title = "事务模板", Style = Style.WS_OVERLAPPED, Width = 800, Height = 600)]
    class ServiceCaseModelWindow : BaseWindow<object>
    {     
        /// <summary>
        /// Custom property names from LoadCustomPropName, passed along when the list is attached.
        /// </summary>
        private Dictionary<string, string> TaskHeaders;
        protected override void OnLoad()
        {
            TaskHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.TASK_LABEL, "prop", "#prop");
            // Attached before OnClickSearch runs the first page bind on the same list.
            Q("#model_list").Xcall("attach2", "oa.TaskModel.query", TaskHeaders);
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#model_list").DbPageBind("oa.TaskModel.query", queryParam);
        }

        [SelectChanged("#model_type")]
        private void OnModelTypeChange()
        {
            OnClickSearch();
        }

        [Click("#btn_new")]
        private void OnClickNew()
        {
            // modelId is left at 0, so the edit dialog opens blank and inserts.
            ServiceCaseModelParams param = new ServiceCaseModelParams();
            if (DoModal<ServiceCaseModelEditWindow, ServiceCaseModelParams>(null, param) == IDOK)
            {
                Q("#model_list").DbRefresh();
            }
        }

        [Click("#btn_modify"), DblClickTR("#model_list")]
        private void OnClickModify()
        {
            Element e = Q("#model_list>tr:checked");
            if (e == null)
            {
                Alert("请选择要修改的模板");
                return;
            }
            ServiceCaseModelParams param = new ServiceCaseModelParams();
            // The checked row's RecId becomes modelId; the edit dialog loads a stored row only
            // when this is above 0.
            param.modelId = e.RecId();
            if (DoModal<ServiceCaseModelEditWindow, ServiceCaseModelParams>(null, param) == IDOK)
            {
                Q("#model_list").DbRefresh();
            }
        }

        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            // Every selected id is removed in one call after a single confirmation.
            List<int> ids = Q("#model_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要删除的模板");
                return;
            }
            if (!Confirm("确定删除选中模板？"))
                return;
            DB.Call("oa.TaskModel.delete",ids);
            Q("#model_list").DbRefresh();
        }
    }

    class ServiceCaseModelParams
    {
        /// <summary>
        /// 0 means a new template; a value above 0 is the record to edit.
        /// </summary>
        public int modelId;
    }

}
