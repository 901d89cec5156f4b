/*
 * Lists goods specs flagged for syncing a secondary serial number. Search pages the query with
 * filters taken from .flat_bar. Add flags specs picked in a multi-select dialog with 1, and delete
 * flags the selected rows with 0. Each change reloads the list before its success alert.
 */
using System.Collections.Generic;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;
namespace LorreZo.Control
{
    [Window(View = "setting/goods_sn_sync_edit.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 1000, Height = 600, Title = "选择回传辅助序列号货品")]
    class GoodsSnSyncWindow : BaseWindow<object>
    {
        public GoodsSnSyncWindow() : base()
        {}

        protected override void OnLoad()
        {
            // The list is filled once the window opens; base.OnLoad is not called here.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar");
            Q("#goods_list").DbPageBind("goods.GoodsSpec.querySyncSecondSnGoods", queryParams);
        }

        [Click("#btn_add")]
        [Command("#mnu_add")]
        void OnAddKeyword()
        {  
            var sargs = new GoodsSpecSelectParams
            {
                Multiple = true,
            };
            // Anything but IDOK leaves the list unchanged; the chosen ids are read back from
            // sargs.SpecIds after the dialog closes.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, sargs) != IDOK) return;
            var specIds = sargs.SpecIds;
            DB.Call("goods.GoodsSpec.adjustSyncSecondSnGoods",specIds,1);
            OnClickSearch();
            Alert("添加成功", false, "星辰ERP旗舰版");
        }

        [Click("#btn_delete")]
        [Command("#mnu_delete")]
        void OnDeleteKeyword()
        {
            // An empty selection stops with an alert before the confirmation prompt is shown.
            List<int> specIds = Q("#goods_list").SelectedRowsId();
            if (specIds.Count == 0)
            {
                Alert("请选择单品", false, "星辰ERP旗舰版");
                return;
            }
            if (!Confirm("确定删除？", "星辰ERP旗舰版")) return;
            DB.Call("goods.GoodsSpec.adjustSyncSecondSnGoods", specIds, 0);
            OnClickSearch();
            Alert("删除成功", false, "星辰ERP旗舰版");
        }
    }
}
