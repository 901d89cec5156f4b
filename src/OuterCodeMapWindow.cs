/*
 * Lists outer-code mapping records of one type, given as the int window argument, and manages them
 * through OuterCodeMapEditWindow. Type 1 adds a platform warehouse download, and type 2 adds a
 * per-shop auto-match switch stored in config. Clicking a record shows its store goods below;
 * goods are added through StoreGoodsSelectWindow and removed by id. The store and goods actions
 * read the checked row of #outer_code_list, so a record must be selected first.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using LorreZo.Model;
    using LorreZo.Service;

    [Window(View = "setting/outer_code/outer_code_map_mgr.html", Title = "门店管理", Width = 900, Height = 600, Style = Style.WS_SYSMENU)]
    class OuterCodeMapWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (args == 1)
            {
                Q("#btn_download").SetStyleAttr("display", "block", true);
                SetTitle("平台仓库匹配");
            }
            else if (args == 2)
            {
                SetTitle("自流转仓库匹配");
                // The checkbox starts from the stored config value, or 0 when it is unset.
                Q("[key='auto_wms_match_warehouse_by_shop']").SetValue(DB.Cfg.Get("auto_wms_match_warehouse_by_shop", 0));
                Q("#view_auto_wms_match_warehouse").SetStyleAttr("display", "block");
            }
            OnSearch();
        }
        /// <summary>
        /// 当勾选了此选项后，订单如果不符合此次匹配策略时，要检查是否有空外部编码的店铺仓库匹配策略，否则无法生效。
        /// </summary>
        [ButtonStateChanged("#view_auto_wms_match_warehouse")]
        void changeMatchWarehoseRule()
        {
            var checkState =  Q("[key='auto_wms_match_warehouse_by_shop']").BoolValue;
            // The server answers false when it refuses the change; the checkbox is then set back
            // to unchecked so the screen matches the stored state.
            var exceptionMsg = (bool)DB.Call("setting.OuterCodeMap.setMatchWarehouseByShop", checkState);
            if (!exceptionMsg) {
                Alert("请先建立一条外部编号为“空”的店铺仓库匹配策略，勾选动作无效", false , "星云ERP旗舰版");
                Q("[key='auto_wms_match_warehouse_by_shop']").SetValue(0);
            }
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var conds = this.ToQueryParam(".flat_bar", "[qp]");
            // The type is set after the filter fields are read, so it overrides any filter named
            // type.
            conds["type"] = args;
            Q("#outer_code_list").DbBind("setting.OuterCodeMap.query", conds);
        }

        [Click("#btn_new")]
        void OnClickAddOuterCode()
        {
            var editParam = new OuterCodeEditParam { Type = args };
            // The list is reloaded only when the dialog ends with IDOK, which the edit window
            // returns after a save.
            if (DoModal<OuterCodeMapEditWindow, OuterCodeEditParam>(null, editParam) == IDOK)
                Q("#outer_code_list").DbRefresh();
        }

        [Click("#btn_chg")]
        [DblClickTR("#outer_code_list")]
        void OnClickChgOuterCode()
        {
            var tr = Q("#outer_code_list > tr:checked");
            if (tr == null)
            {
                Alert("选择的门店无效,请重新选择!", false , "星云ERP旗舰版");
                return;
            }
            // Passing the row's record id makes the edit window load and update that record rather
            // than insert a new one.
            var editParam = new OuterCodeEditParam { RecId = tr.RecId(), Type = args };
            if (DoModal<OuterCodeMapEditWindow, OuterCodeEditParam>(null, editParam) == IDOK)
                Q("#outer_code_list").DbRefresh();
        }

        // The goods of the clicked store are listed below; this call stands beside relateGoods and deleteGoods.
        [ClickTR("#outer_code_list")]
        void OnClickStore()
        {
            var target = Q("#outer_code_list > tr:checked");
            if (target == null)
                return;
            Q("#store_goods_detail").DbBind("setting.OuterCodeMap.queryGoods", target.RecId(), target.GetData("shop_id", 0));
        }

        [Click("#btn_associate")]
        void OnClickAddSpec()
        {
            var target = Q("#outer_code_list > tr:checked");
            if (target == null)
            {
                Alert("请选择门店！", false, "星云ERP旗舰版");
                return;
            }
            var storeId = target.RecId();
            // shop_id falls back to 0 when the row has no such data.
            var shopId = target.GetData("shop_id", 0);
            var param = new StoreGoodsSelectParam { StoreId = storeId, ShopId = shopId };
            if (DoModal<StoreGoodsSelectWindow, StoreGoodsSelectParam>(null, param) == IDOK)
            {
                // GoodsIds is filled by the select window just before it closes with IDOK, so it
                // is read only on that path.
                DB.Call("setting.OuterCodeMap.relateGoods", storeId, shopId, param.GoodsIds);
                Q("#store_goods_detail").DbRefresh();
            }
        }

        [Click("#btn_delete_goods")]
        void OnClickDel()
        {
            var target = Q("#outer_code_list > tr:checked");
            if (target == null)
            {
                Alert("请选择门店！", false, "星云ERP旗舰版");
                return;
            }
            // A store and at least one goods row must both be checked before the confirmation is
            // shown.
            if (Q("#store_goods_detail > tr:checked") == null)
            {
                Alert("请在下方的门店货品列表中选择需要删除的货品！", false, "星云ERP旗舰版");
                return;
            }
            if (!Confirm("确认从门店中删除所选货品？", "星云ERP旗舰版"))
                return;

            var shopId = target.GetData("shop_id", 0);
            var outGoods = Q("#store_goods_detail");
            var goodsIds = outGoods.SelectedRowsId();
            // Deletion is keyed by shop id and goods ids, not by the store's record id.
            DB.Call("setting.OuterCodeMap.deleteGoods", shopId, goodsIds);
            outGoods.DbRefresh();
        }

        [Click("#btn_download")]
        void OnClickDownload()
        {
            var param = new ShopSelectParams
            {
                settingLoad = true,
                setting = "platform_check_download_warehouse_platform"
            };
            // Cancelling the shop picker downloads nothing.
            if (DoModal<ShopSelectWindow, ShopSelectParams>(null, param) != IDOK)
                return;
            var shopId = param.ShopId;
            // The chosen shop's warehouses are fetched and the record list is reloaded before the
            // success alert appears.
            DB.Call("setting.OuterCodeMap.downloadWarehouseInfo", shopId);
            Q("#outer_code_list").DbRefresh();
            Alert("下载成功", false, "星云ERP旗舰版");
        }
    }
}
