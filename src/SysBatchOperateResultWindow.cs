/*
 * Two dialogs for batch operation results: a list of operation records, and a detail list for one
 * record. Clicking the `#operate2` element in a record row opens the detail dialog with that row's
 * rec id. The detail list first loads with a status of -1, then reloads with the chosen status
 * each time the status selector changes.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 批量选择异步处理类
    /// </summary>
    [Window(View = "sales/sys_batch_operate_result.html", Title = "批量处理结果",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
        Width = 1060, Height = 640)]
    class SysBatchOperateResultWindow : BaseWindow<int>
    {

        #region 窗口加载
        /// <summary>
        /// 页面加载后调用
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        #endregion

        #region 刷新
        [Click("#btn_refresh")]
        void OnClickSearch()
        {
            // The record query is always sent the value 1, whatever `args` holds.
            Q("#record_list").DbPageBind("sales.SysBatchOperate.query", 1);
        }
        #endregion

        //操作详情
        [Click("#operate2")]
        void OnClickChangeInfo(Element e)
        {
            // The clicked element's parent is taken as the record row whose id opens the details.
            Element tr = e.Parent;
            if (tr == null)
            {
                Alert("请选择记录");
                return;
            }
            if (DoModal<SysBatchOperateResultDetailWindow, int>(null, tr.RecId()) != IDOK)
            {
                return;
            }
        }
    }

    /// <summary>
    /// 右键批量选择异步处理结果
    /// </summary>
    [Window(View = "sales/sys_batch_operate_detail_result.html", Title = "右键批量选择异步处理结果",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
        Width = 960, Height = 640)]
    class SysBatchOperateResultDetailWindow : BaseWindow<int>
    {

        #region 窗口加载
        /// <summary>
        /// 页面加载后调用
        /// </summary>
        protected override void OnLoad()
        {
            // `args` is the record id from the list window; -1 is the status value used for the
            // first load.
            Q("#detail_list").DbPageBind("sales.SysBatchOperate.detailQuery", args, -1);
        }

        #endregion

        #region 查询
        [SelectChanged("#handle_status")]
        void HandleStatusChanged()
        {
            var handleStatus = Q("#handle_status").GetValue();
            // The same record id is reused with the newly chosen status value.
            Q("#detail_list").DbPageBind("sales.SysBatchOperate.detailQuery", args, handleStatus);
        }
        #endregion

    }
}
