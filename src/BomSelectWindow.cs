/*
 * Lets the user pick an enabled BOM from a paged, searchable list and returns its name, fee, id
 * and remark through args. Clicking a row, or expanding a bottom tab, binds the checked BOM's
 * material or product details into the tab being shown. A double click or the select command fills
 * args and closes with result 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Window(View = "goods/bom_process/bom_select.html",Title="物料单选择", Width = 800, Height = 600)]
    internal class BomSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        //窗体构造函数
        public BomSelectWindow()
        { }

        #region 窗口加载事件
        protected override void OnLoad()
        {
            //附加DB绑定操作
            Q("#material_list").Xcall("attach", "process.Bom.getDetail");
            Q("#product_list").Xcall("attach", "process.Bom.getDetail");
            //启动初始查询
            OnClickSearch();
        }
        #endregion

        #region 选中清单查看清单详细
        //点击搜索按钮
        [Click("#btn_search")]
        void OnClickSearch()
        {
            //构造查询条件
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            //只查询未停用的清单
            queryParams["is_disabled"] = 0 ;
            //绑定数据
            Q("#bom_list").DbPageBind("process.Bom.query", queryParams);
        }

        //双击列表行,选择行并关闭窗口
        [DblClickTR("#bom_list>tr:not(.header)")]
        [Command("#mnu_select")]
        void OnDbClickBomList()
        {
            //获取清单
            Element chkBom=Q("#bom_list > tr:checked");
            // With no checked row the window stays open and args is unchanged.
            if (chkBom == null)
            {
                return;
            }
            //传出参数
            args["bom_name"] = chkBom.Field("bom_name").Value;
            args["bom_fee"] = chkBom.Field("fee").Value;
            // bom_id is the checked row's record id, the same id OnClickView passes to the detail
            // tabs.
            args["bom_id"] = chkBom.RecId();
            args["bom_remark"] = chkBom.Field("remark").Value;
            //结束窗口模式
            EndDialog(1);
        }

        //单击清单,查看清单
        [ClickTR("#bom_list>tr:not(.header)")]
        void OnClickView()
        {
            Element chkBom = Q("#bom_list > tr:checked");
            if (chkBom==null)
            {
                return;
            }
            int bomId = chkBom.RecId();
            //扩展命令绑定数据
            this.BindTab("#bottom_tabs",OnBindTab,bomId);
        }
        //单击清单,查看清单扩展信息

        [Expanded("#bottom_tabs")]
        void OnChangeTabs()
        {
            // Re-runs the view so the newly expanded tab is bound for the checked BOM.
            OnClickView();
        }
        //绑定清单标签查看清单
        void OnBindTab(string name, Element el, int bomId)
        {
            // name identifies the tab; the second DbBind argument is 0 for materials and 1 for
            // products, and any other tab binds nothing.
            switch (name)
            {
                case "raw_material":      //原料
                    Q("#material_list").DbBind("process.Bom.getDetail", 0, bomId);
                    break;
                case "product":      //成品
                    Q("#product_list").DbBind("process.Bom.getDetail", 1, bomId);
                    break;
                
                default:
                    break;
            }
        }
        #endregion


    }
}
