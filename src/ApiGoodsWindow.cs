/*
 * Shows platform goods in a paged grid and runs the commands that act on them: search, download
 * from shops, matching to system specs or suites, stock and area stock sync rules, flags, spec
 * number upload and export. OnLoad sets up the shop filter from config, subscribes HandleMessage
 * to pushed messages and picks the first query. Most commands follow the same pattern: read the
 * selected rec ids from apiGoodsList, call a server method through DB.Call or DB.Rows, and then
 * refresh only those rows through RefreshSelected. Every rebind of the grid is followed by
 * addTitle and changeRed, because those apply the row tooltips and warning colours to the newly
 * bound rows. The window keeps a few pieces of state: errorWin and exportWin hold open dialogs,
 * and messageCookie holds the push subscription. OnUnload releases all three.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using System.Diagnostics;
using CommonUtil;
using fastJSON;



namespace LorreZo.Control
{
    /// <summary>
    /// The attribute supplies the HTML view and the window size. BaseWindow's type argument is the
    /// type of args, whose num and goodsIdList fields OnLoad reads to choose the first query.
    /// </summary>
    [Window(View = "goods/api_goods/api_goods.html", Title = "平台货品详细", Width = 1024, Height = 768, Style = Style.WS_THICKFRAME)]
    class ApiGoodsWindow : BaseWindow<ApiGoodsspecParams>
    {
        /// <summary>
        /// OnRefreshGoods compares the selection size with this threshold. For example, 150
        /// selected rows cause one full DbRefresh, while 40 rows are rebound one by one through
        /// RefreshSelected.
        /// </summary>
        protected int DEFAULT_REFRESH_GOODS_MAX_COUNT = 100;//默认刷新货品判断数量

        /// <summary>
        /// This is the area stock rule grid. Its selected rows supply the warehouse rule ids for
        /// the area rule commands, and RefreshGoodsAndRules requeries it after each change.
        /// </summary>
        [Bind("#syn_area_rule_detail")]
        Element syncAreaRuleDetail = null;//库存（区域）同步策略详情

        /// <summary>
        /// This is the main grid, and its SelectedLongRowsId feeds most commands below. After any
        /// rebind, addTitle and changeRed must run again, because the new rows come without titles
        /// or colours.
        /// </summary>
        [Bind("#api_goods_list")]
        Element apiGoodsList = null;//列表

        /// <summary>
        /// Holds the cookie returned by PushMessage.Advise in OnLoad. OnUnload passes it back to
        /// Unadvise so that the HandleMessage registration ends with the window.
        /// </summary>
        int messageCookie;
        /// <summary>
        /// onLoading sets this flag and unLoading checks it, so unLoading only re-enables the body
        /// once onLoading has run.
        /// </summary>
        bool isDownLoad;
        /// <summary>
        /// Holds the most recent error list dialog opened by a batch command. Each new batch result
        /// overwrites it, and OnUnload ends whichever dialog it still holds.
        /// </summary>
        Window errorWin = null;
        /// <summary>
        /// Holds the export dialog opened by OnClickExport. OnUnload ends it the same way as
        /// errorWin.
        /// </summary>
        Window exportWin = null;

        /// <summary>
        /// Order matters here. The shop picker that carries the qp="shop_id" attribute is chosen
        /// before any query, because ToQueryParam collects every [qp] element of .flat_bar. In
        /// multi-shop mode #more_shop supplies shop_id, and #one_shop is hidden and loses its qp
        /// attribute so the filter does not contain two values.
        /// </summary>
        protected override void OnLoad()
        {
            // When high frequency sync is off, the matching element is only hidden through its
            // style and stays in the DOM.
            var high_frequency_stock_sync = DB.Cfg.Get("high_frequency_stock_sync", false); // 库存高频同步
            if (!high_frequency_stock_sync)
            {
                this.Q("[id=stock_syn_high_frequency_id]").SetStyleAttr("display", "none");
            }

            // Registers a query name for each detail pane. OnBindTab later binds the same panes
            // with these names and the selected row's rec id.
            this.BindAttach(new Dictionary<string, string>
            {
                { "#syn_record", "goods.ApiGoods.getSyncLog" },
                { "#syn_area_rule_detail", "goods.AreaStockGoods.getSyncRuleDetail" },
                { "#change_log", "setting.SysMiscLog.query" },
                { "#api_goods_log_list", "setting.SysMiscLog.query" }
            });

            //查询多店铺
            if (DB.Cfg.Get("api_goods_search_more_shop", false))
            {
                (this.Q("#one_shop")).SetStyleAttr("display", "none");
                (this.Q("#one_shop")).RemoveAttr("qp");
                (this.Q("#more_shop")).SetAttr("qp", "shop_id");
            }
            else
            {
                (this.Q("#more_shop")).SetStyleAttr("display", "none");
                (this.Q("#more_shop")).RemoveAttr("qp");
                (this.Q("#one_shop")).SetAttr("qp", "shop_id");
            }
                // The statuses that HandleMessage handles reply to the picture update calls made
                // by updatePicUrl and OnCommandUpdatePicUrlAsync.
                messageCookie = PushMessage.Advise(36, HandleMessage);
            
            // num is compared with null, so it is a nullable number. A positive value means the
            // window opened with given goods: one id goes through the goods id filter box, and
            // several ids are passed straight to DbPageBind.
            if (args != null && args.num != null && args.num > 0)
            {
                if (args.num == 1)
                {
                    // With a single id the value is written into the filter box, so this search
                    // and every later OnClickSearch keep filtering by it until the user clears it.
                    Q("#goods_id").SetValue(args.goodsIdList[0]);
                    OnClickSearch();
                }
                else
                {
                    // Several ids go into the fifth DbPageBind argument. OnClickSearchByGoodsID
                    // uses the same slot for imported goods ids, and here the current bar filters
                    // are sent along with them.
                    Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                    apiGoodsList.DbPageBind("goods.ApiGoods.query", queryParam, null, null, args.goodsIdList, null);
                    addTitle();
                    changeRed();
                    // Returning here skips the RefreshGoodsStockFailRecordNum call at the end of
                    // OnLoad on this path.
                    return;
                }
            }
            else
            {
                // With sys_not_show_bigdata_onload on, the grid is only attached to its query name
                // instead of being searched. No filter search runs until the user asks for one.
                if (DB.Cfg.Get("sys_not_show_bigdata_onload", false))
                {
                    apiGoodsList.Xcall("attach", "goods.ApiGoods.query");
                }
                else
                {
                    OnClickSearch();
                }
            }
            // Fills the stock upload fail counter. RefreshGoodsStockFailRecordNum explains the "*"
            // case.
            RefreshGoodsStockFailRecordNum();
        }

        /// <summary>
        /// Ends any dialog still referenced by errorWin or exportWin, then passes messageCookie
        /// back to PushMessage.Unadvise.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
            if (exportWin != null)
            {
                exportWin.EndDialog(1);
            }
            PushMessage.Unadvise(messageCookie);
        }

        #region 下载
        /// <summary>
        /// Runs an incremental download. In multi-shop mode the comma list fills shop_ids and
        /// shop_id stays 0. In single-shop mode a chosen shop sets shop_id, and 0 loads every shop
        /// from setting.Shop.mine. Later, shop_id == 0 selects the batch call. For example, "3,7"
        /// gives shop_ids [3,7] and takes the batch path, while a single shop 5 takes
        /// downloadGoods.
        /// </summary>
        [MouseClick("#btn_down_increment")]
        void OnClickDownIncrement()
        {
            int shop_id = 0;
            List<int> shop_ids = new List<int>();
            if (DB.Cfg.Get("api_goods_search_more_shop", false))
            {
                // Multi-shop mode needs a non-empty shop list. Unlike the export command, an empty
                // list stops here with an alert.
                string strShopId = Q("[qp=shop_id]").StringValue;
                if (strShopId == null || strShopId == string.Empty)
                {
                    Alert("请选择店铺");
                    return;
                }
                // Every comma separated piece must be an integer, because int.Parse throws on
                // anything else, including an empty piece.
                string[] shopare = strShopId.Split(new char[] { ',' });
                foreach (string shop in shopare)
                {
                    shop_ids.Add(int.Parse(shop));
                }
            }
            else
            {
                shop_id = Q("[qp=shop_id]").IntegerValue;
                if (shop_id == 0)
                {
                    // A shop id of 0 in single-shop mode means no particular shop, so every shop
                    // returned by setting.Shop.mine is downloaded.
                    List<object> shops = (List<object>)DB.Call("setting.Shop.mine");
                    foreach (IDictionary<string, object> shop in shops)
                    {
                        shop_ids.Add(shop["shop_id"].ToInteger());
                    }
                }
            }

            IDictionary<string, object> result = null;
            IList rows = null;
            // Disables the body and shows the indicator. The finally block below undoes this even
            // when the call throws, but the exception still propagates and the result code after
            // the using block does not run.
            onLoading();
            // DB.Protect(true, 600000) wraps the call. Every download variant in this window uses
            // the same value, while the matching, import and stock sync calls use 180000.
            using (DB.Protect(true, 600000))
            {
                try
                {
                    // The second downloadGoods argument is the mode used across this window: 1
                    // here, 2 for a goods name, 3 for a goods id and 4 for a time range. The third
                    // argument carries the key for that mode, and this mode sends "none".
                    if (shop_id == 0)
                    {
                        rows = (IList)DB.Call("goods.ApiGoods.batchDownloadGoods", shop_ids, 1, "none");
                    }
                    else
                    {
                        result = (IDictionary<string, object>)DB.Call("goods.ApiGoods.downloadGoods", shop_id, 1, "none");
                    }
                }
                finally
                {
                    unLoading();
                }
            }
            if (shop_id == 0)
            {
                // The last batch row is a summary whose error value becomes the dialog span. It is
                // removed so that only per-shop rows are listed; for example, 3 returned rows show
                // 2 in the list.
                var span = ((IDictionary<string, object>)rows[rows.Count - 1]).GetValue("error", string.Empty).ToString();
                rows.RemoveAt(rows.Count - 1);
                ErrorListWindow.Show(this,
                    new ErrorListParams()
                    {
                        Title = "货品下载结果",
                        Span = span,
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "店铺" }, { "error", "错误原因" } },
                        Rows = rows,
                    });
            }
            else
            {
                // The single shop result is a dictionary whose new and chg counts are shown
                // directly.
                Alert("下载完成：新增数量" + result["new"] + " 更新数量" + result["chg"], false);
            }
            // Reruns the filter search so the downloaded goods appear. This path also reapplies
            // addTitle and changeRed.
            OnClickSearch();
        }

        /// <summary>
        /// Downloads the goods of one shop by name. In multi-shop mode any comma in the shop text
        /// is refused. ToInteger then turns the remaining text into the id, and 0 is treated as no
        /// shop chosen.
        /// </summary>
        [MouseClick("#btn_down_goodsname")]
        void OnClickDownByGoodsName()
        {
            int shop_id = 0;
            if (DB.Cfg.Get("api_goods_search_more_shop", false))
            {
                string strShopId = Q("[qp=shop_id]").StringValue;
                if (strShopId.IndexOf(",") != -1)
                {
                    Alert("请选择单个店铺");
                    return;
                }
                shop_id = strShopId.ToInteger();
            }
            else
            {
                shop_id = Q("[qp=shop_id]").IntegerValue;
            }
            if (shop_id == 0)
            {
                Alert("请选择店铺");
                return;
            }
            // The name is trimmed, so a name made only of spaces counts as empty and is refused.
            var goods_name = Q("[qp=goods_name]").StringValue.Trim();
            if (string.IsNullOrEmpty(goods_name))
            {
                Alert("请输入货品名称");
                return;
            }
            onLoading();
            IDictionary<string, object> result;
            using (DB.Protect(true, 600000))
            {
                try
                {
                    // Mode 2 passes the trimmed name as the key.
                    result = (IDictionary<string, object>)DB.Call("goods.ApiGoods.downloadGoods", shop_id, 2, goods_name);
                }
                finally
                {
                    unLoading();
                }
            }
            Alert("下载完成：新增数量" + result["new"] + " 更新数量" + result["chg"], false);
            // Only the grid is requeried here, with the current bind and filters.
            apiGoodsList.DbRefresh();
        }

        /// <summary>
        /// Follows the same flow as the name download, with mode 3 and the goods id text. DB.Row
        /// returns the result row directly, so no cast of DB.Call's result is needed.
        /// </summary>
        [MouseClick("#btn_down_goodsid")]
        void OnClickDownByGoodsID()
        {
            int shop_id = 0;
            if (DB.Cfg.Get("api_goods_search_more_shop", false))
            {
                string strShopId = Q("[qp=shop_id]").StringValue;
                if (strShopId.IndexOf(",") != -1)
                {
                    Alert("请选择单个店铺");
                    return;
                }
                shop_id = strShopId.ToInteger();
            }
            else
            {
                shop_id = Q("[qp=shop_id]").IntegerValue;
            }
            if (shop_id == 0)
            {
                Alert("请选择店铺");
                return;
            }
            var goods_id = Q("[qp=goods_id]").StringValue.Trim();
            if (string.IsNullOrEmpty(goods_id))
            {
                Alert("请输入货品ID");
                return;
            }
            onLoading();
            IDictionary<string, object> result;
            using (DB.Protect(true, 600000))
            {
                try
                {
                    // The goods id text is sent as trimmed and is not checked for format on this
                    // side.
                    result = DB.Row("goods.ApiGoods.downloadGoods", shop_id, 3, goods_id);
                }
                finally
                {
                    unLoading();
                }
            }
            Alert("下载完成：新增数量" + result["new"] + " 更新数量" + result["chg"], false);
            apiGoodsList.DbRefresh();
        }
        #endregion
        #region 库存模拟计算
        /// <summary>
        /// Q returns a single element, so only one checked data row's rec id goes to the trial
        /// calculation, even when more rows are checked. The :not(.header) part keeps the header
        /// row out.
        /// </summary>
        [Command("#mnu_syn_stock_calc_try")]
        void OnStockCalcTry()
        {
            Element el = Q("#api_goods_list > tr:checked:not(.header)");
            if (el == null) {
                Alert("请选择要计算库存同步量的平台货品");
                return;
            }

            // The dialog receives the row's rec id as a long, taken through LongRecId.
            this.DoModal<StockSyncTryCalcWindow, long>(null, el.LongRecId());
        }
        #endregion
        #region 库存策略模板
        /// <summary>
        /// Opens the template editor with type 1. Afterwards the stock_template_list element is
        /// requeried so that new or renamed templates show up in it.
        /// </summary>
        [Click("#btn_sync_template")]
        void OnStockSyncTemplate(Element btn)
        {
            this.DoModal<StockSyncTemplateWindow, int>(null, 1);
            this.Q("[name='stock_template_list']").DbRefresh();
        }
        #endregion
        #region 区域库存策略模板
        /// <summary>
        /// Opens the same editor with type 5, the type that OnAreaGoodsRefStockTemplate also passes
        /// to its template picker. No list is refreshed afterwards.
        /// </summary>
        [MouseClick("#btn_area_sync_template")]
        void OnAreaStockSyncTemplate(Element btn)
        {
            this.DoModal<StockSyncTemplateWindow, int>(null, 5);
        }
        #endregion
        /// <summary>
        /// Both date boxes go through DateTime.Parse, which throws on empty or unparsable text.
        /// TimeSpan.Days counts whole days, so 30 days and 23 hours passes the 30 day check, while
        /// 31 days is refused.
        /// </summary>
        [MouseClick("#btn_down_time")]
        void OnClickDownByTime()
        {
            int shop_id = 0;
            if (DB.Cfg.Get("api_goods_search_more_shop", false))
            {
                string strShopId = Q("[qp=shop_id]").StringValue;
                if (strShopId.IndexOf(",") != -1)
                {
                    Alert("请选择单个店铺");
                    return;
                }
                shop_id = strShopId.ToInteger();
            }
            else
            {
                shop_id = Q("[qp=shop_id]").IntegerValue;
            }
            if (shop_id == 0)
            {
                Alert("请选择店铺");
                return;
            }
            var start = DateTime.Parse(Q("#down_start").StringValue);
            var end = DateTime.Parse(Q("#down_end").StringValue);
            if ((end - start).Days > 30)
            {
                Alert("选择天数大于30天");
                return;
            }
            // The range is sent as one "start,end" string. Both parts use DateTime's default
            // ToString, so their format follows the current culture.
            var gtime = start + "," + end;
            onLoading();
            IDictionary<string, object> result;
            using (DB.Protect(true, 600000))
            {
                try
                {
                    result = (IDictionary<string, object>)DB.Call("goods.ApiGoods.downloadGoods", shop_id, 4, gtime);
                }
                finally
                {
                    unLoading();
                }
            }
            Alert("下载完成：新增数量" + result["new"] + " 更新数量" + result["chg"], false);
            apiGoodsList.DbRefresh();
        }

        /// <summary>
        /// ExportApiGoodsWindow calls this back through OnSelectGoods. An empty filter dictionary
        /// is passed, so only the given rec ids in the fourth slot decide the rows and the bar
        /// filters are ignored.
        /// </summary>
        private void ShowSelectedGoods(List<long> ids)
        {
            // The fourth DbPageBind argument carries the rec ids, a different slot from the goods
            // id, spec no and spec id lists used by the searches.
            apiGoodsList.DbPageBind("goods.ApiGoods.query", new Dictionary<string, object>(), null, ids, null, null);
            addTitle();
            changeRed();
        }

        /// <summary>
        /// A non-empty name box routes to the name download, which needs exactly one shop.
        /// Otherwise the incremental download runs for the chosen shops.
        /// </summary>
        [Click("#btn_down")]
        void OnDownGoods()
        {
            var goodsName = Q("[qp=goods_name]").StringValue.Trim();
            if (goodsName != string.Empty)
            {
                OnClickDownByGoodsName();
            }
            else
            {
                OnClickDownIncrement();
            }
        }

        /// <summary>
        /// Disables the whole body through its state. The #download indicator is optional, and the
        /// method returns quietly after disabling when the view lacks it.
        /// </summary>
        protected void onLoading()
        {
            isDownLoad = true;
            Q("body").SetState(ElementState.STATE_DISABLED);
            var el = Q("#download");
            if (el == null)
            {
                return;
            }
            el.SetStyleAttr("display", "block");
        }

        /// <summary>
        /// Does nothing until isDownLoad is true, which only onLoading sets.
        /// </summary>
        protected void unLoading()
        {
            if (!isDownLoad)
            {
                return;
            }
            Q("body").ChangeState(false, ElementState.STATE_DISABLED);
            var el = Q("#download");
            if (el == null)
            {
                return;
            }
            el.SetStyleAttr("display", "none");
        }

        /// <summary>
        /// Cancels matches for 1 to 50 selected rows. A DbException is shown and leaves the grid as
        /// it was; on success only the affected rows are rebound.
        /// </summary>
        [Command("#mnu_cancel_match")]
        void OnClickManCancelMatch()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择货品！");
                return;
            }
            if (ids.Count > 50)
            {
                Alert("一次批量解除匹配不能超过50个货品");
                return;
            }
            if (!Confirm("确定解除匹配吗？"))
            {
                return;
            }
            try
            {
                DB.Call("goods.ApiGoods.manualCancelMatch", ids, true);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }
            RefreshSelected(ids);
        }

        /// <summary>
        /// Both the command and a mouse click on the item trigger this. The selected rows are
        /// rebound after the dialog closes, whatever its result.
        /// </summary>
        [Command("#mnu_set_percent")]
        [MouseClick("#mnu_set_percent")]
        void OnClickSetPercent()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择货品！");
                return;
            }
            ApiGoodsBatchEditParams param = new ApiGoodsBatchEditParams();
            param.recIdList = ids;
            this.DoModal<ApiGoodsBatchEditWindow, ApiGoodsBatchEditParams>(null, param);
            RefreshSelected(ids);
        }
        #region 将平台货品和系统一一对应匹配
        /// <summary>
        /// Binds every selected platform row to one system spec picked in the selector. The confirm
        /// sits inside the try but returns before any call, so cancelling changes nothing and
        /// refreshes nothing.
        /// </summary>
        [Command("#mnu_match_spec")]
        [MouseClick("#btn_match_spec")]
        void OnClickManMatchSpec()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择货品！");
                return;
            }
            GoodsSpecSelectParams param = new GoodsSpecSelectParams();
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                try
                {
                    if (!Confirm("本次关联操作为永久绑定货品关系，确定执行？"))
                    {
                        return;
                    }
                    // param.SpecInfo is read only after the selector returned IDOK. GoodsType.SPEC
                    // tells manualMatch that the target id is a spec id.
                    DB.Call("goods.ApiGoods.manualMatch", GoodsType.SPEC, param.SpecInfo.SpecId, ids);
                }
                catch (DbException e)
                {
                    ShowException(e);
                    return;
                }
                RefreshSelected(ids);
            }
        }
        #endregion
        #region 将平台货品和系统组合装配对应匹配
        /// <summary>
        /// Works like OnClickManMatchSpec, but sends GoodsType.SUITE with the suite id chosen in
        /// the suite selector.
        /// </summary>
        [Command("#mnu_match_suite")]
        [MouseClick("#btn_match_suite")]
        void OnClickManMatchSuite()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择货品！");
                return;
            }
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                try
                {
                    if (!Confirm("本次关联操作为永久绑定货品关系，确定执行？"))
                    {
                        return;
                    }
                    DB.Call("goods.ApiGoods.manualMatch", GoodsType.SUITE, param.SuiteInfo.SuiteId, ids);
                }
                catch (DbException e)
                {
                    ShowException(e);
                    return;
                }
                RefreshSelected(ids);
            }
        }
        #endregion
        #region 跳转平台商品详情页
        [Command("#mnu_open_page")]
        void OnOpenPlatformPage()
        {
            // This selector has no :not(.header), unlike the trial calculation, so the element
            // returned is whatever the checked query finds first.
            var el = Q("#api_goods_list > tr:checked");
            if (el == null)
            {
                Alert("请选择货品");
                return;
            }
            // The shop id comes from the row's data attribute, with 0 as default, while goods_id
            // and spec_id are read from the row's fields.
            var shopId = el.GetData("shop_id", 0);
            var goodsId = el.Field("goods_id").StringValue;
            var specId = el.Field("spec_id").StringValue;
            GoodsFacade.LaunchGoodsPage(this, shopId, goodsId, specId);
        }

        /// <summary>
        /// Before the popup opens, the sync and update items are disabled when SelectMultipleCheck
        /// reports zero checked rows and enabled otherwise. Other menu items keep their state.
        /// </summary>
        [UpdatePopupUI("#api_goodsspec_menu")]
        void OnInitPopupMenu(Element e)
        {
            var checkedCount = apiGoodsList.SelectMultipleCheck();
            e.ForEach(el =>
            {
                el.ChangeState(checkedCount == 0, ElementState.STATE_DISABLED);
            }, "#mnu_syn_stock,#mnu_update_goods");
        }
        #endregion

        /// <summary>
        /// The confirm comes before the selection is read, so it also appears with nothing
        /// selected. The server's count is shown, and only the selected rows are rebound.
        /// </summary>
        [Command("#mnu_auto_match"), MouseClick("#btn_auto_match")]
        void OnAutoMatchGoods()
        {
            if (!Confirm("确定将所选平台货品设置自动匹配吗？"))
            {
                return;
            }
            var ids = apiGoodsList.SelectedLongRowsId();
            int cnt = (int)DB.Call("goods.ApiGoods.autoMatch", ids);
            Alert("自动完成“" + cnt + "”个货品匹配");
            RefreshSelected(ids);
        }

        /// <summary>
        /// Tries to match all unmatched goods on the server under DB.Protect with 180000. The whole
        /// grid is requeried because the changed rows are not known on this side.
        /// </summary>
        [Command("#mnu_auto_match_all"), MouseClick("#btn_auto_match_all")]
        void OnAutoMatchAllGoods()
        {
            if (!Confirm("尝试将全部未匹配货品进行自动匹配吗？"))
            {
                return;
            }
            int cnt = 0;
            using (DB.Protect(true, 180000))
            {
                cnt = (int)DB.Call("goods.ApiGoods.autoMatchAll");
            }
            Alert("自动完成“" + cnt + "”个货品匹配");
            apiGoodsList.DbRefresh();
        }

        /// <summary>
        /// Asks for confirmation first, then refuses an empty selection. The count is shown as
        /// returned, and the rows are rebound only when its integer value is positive.
        /// </summary>
        [Command("#mnu_manual_to_auto")]
        void OnCommandManualToAuto()
        {
            if (!Confirm("确定将所选手工匹配方式的货品根据自动匹配策略转成自动匹配方式吗？"))
            {
                return;
            }
            var ApiGoodsSpecRecIds = apiGoodsList.SelectedLongRowsId();
            if (ApiGoodsSpecRecIds.Count == 0)
            {
                Alert("请选择要处理的平台货品");
                return;
            }
            object cnt = DB.Call("goods.ApiGoods.manualToAuto", ApiGoodsSpecRecIds);
            Alert("自动完成“" + cnt + "”个货品匹配方式的转换");
            if (cnt.ToInteger() > 0)
            {
                RefreshSelected(ApiGoodsSpecRecIds);
            }
        }

        /// <summary>
        /// importApiGoods mode 0 with null ids imports every unmatched item, while mode 1 below
        /// passes the selected ids. In both cases the grid is requeried only when cnt &gt; 0.
        /// </summary>
        [Command("#mnu_import_goods")]
        void OnClickImportGoods()
        {
            if (!Confirm("确定导入所有未匹配的货品吗？"))
            {
                return;
            }
            int cnt = 0;
            using (DB.Protect(true, 180000))
            {
                cnt = (int)DB.Call("goods.ApiGoods.importApiGoods", 0, null);
            }
            Alert("已导入“" + cnt + "”货品");
            if (cnt > 0)
            {
                apiGoodsList.DbRefresh();
            }
        }

        [Command("#mnu_import_selgoods")]
        void OnClickImportSelectedGoods()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择平台货品");
                return;
            }
            if (!Confirm("确定导入所选平台货品吗(不包含已匹配的)？"))
            {
                return;
            }
            int cnt = 0;
            using (DB.Protect(true, 180000))
            {
                cnt = (int)DB.Call("goods.ApiGoods.importApiGoods", 1, ids);
            }
            Alert("已导入“" + cnt + "”货品");
            if (cnt > 0)
            {
                apiGoodsList.DbRefresh();
            }
        }

        #region 导入货品资料
        /// <summary>
        /// The confirm answer only chooses isManual, and cancelling means automatic matching, not
        /// abort. The import element runs goods.ApiGoodsMatchImport with that flag.
        /// </summary>
        [Click("#btn_import_releation")]
        void OnImportGoodsMatch(Element btn)
        {
            bool isManual = true;
            if (Confirm("是否设置为手动匹配?") == false)
            { isManual = false; }
            Q("[import_code=api_goodsspec_match]").Import("goods.ApiGoodsMatchImport", isManual);
        }
        #endregion

        #region 导入货品资料(新)  模版选择组件
        [Click("[import_code='mx_api_goodsspec_import'] button")]
        void OnImportNew()
        {
            // ShowException receives the import component's return value, and the grid is
            // requeried afterwards.
            ShowException(Q("[import_code=mx_api_goodsspec_import]").Xcall("import", 0));
            this.Q("#api_goods_list").DbRefresh();
        }
        #endregion

        #region 批量上架
        /// <summary>
        /// stockOnSale returns failure rows. Any row opens the error list, drawn with the
        /// #api_goods_temp row template, while an empty result shows the success alert. The
        /// selected rows are rebound in both cases.
        /// </summary>
        [Command("#mnu_onsale")]
        void OnMenuOnSale()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择需要上架的记录");
                return;
            }
            if (!Confirm("确定上架所选中的记录？"))
            {
                return;
            }
            var rows = DB.Rows("goods.ApiGoods.stockOnSale", ids);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams()
                    {
                        Title = "上架失败列表",
                        Head = new TupleList { { "goods_id", "货品ID" }, { "spec_id", "规格ID" }, { "msg", "错误原因" } },
                        Rows = rows,
                        RowTemplate = "#api_goods_temp"
                    });
            }
            else
            {
                Alert("操作成功，请查看同步记录");
            }
            RefreshSelected(ids);
        }
        #endregion

        #region 批量下架
        /// <summary>
        /// Off-sale counterpart of OnMenuOnSale, with the same failure list handling and rebinding.
        /// </summary>
        [Command("#mnu_offsale")]
        void OnMenuOffSale()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择需要下架的记录");
                return;
            }
            if (!Confirm("确定下架所选中的记录？"))
            {
                return;
            }
            var rows = DB.Rows("goods.ApiGoods.stockOffSale", ids);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams()
                    {
                        Title = "下架失败列表",
                        Head = new TupleList { { "goods_id", "货品ID" }, { "spec_id", "规格ID" }, { "msg", "错误原因" } },
                        Rows = rows,
                        RowTemplate = "#api_goods_temp"
                    });
            }
            else
            {
                Alert("操作成功，请查看同步记录");
            }
            RefreshSelected(ids);
        }
        #endregion

        /// <summary>
        /// 重新铺货
        /// </summary>
        /// <param name="bAlert"></param>
        private void BatchUpdateGoods(bool bAlert)
        {
            // With bAlert false nothing is shown, and an empty selection returns silently. The two
            // spec number upload commands call it this way after their own server call, so
            // synUpdate runs for all selected rows there as well.
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                if (bAlert) { Alert("请选择需要重新铺货的记录"); }
                return;
            }
            if (bAlert)
            {
                if (!Confirm("确定重新铺货所选中的记录？")) { return; }
            }
            DB.Call("goods.ApiGoods.synUpdate", ids);
            if (bAlert)
            {
                Alert("操作完成");
            }
            RefreshSelected(ids);
        }

        #region 重新铺货
        [Command("#mnu_update_goods")]
        void OnMenuUpdateGoods()
        {
            BatchUpdateGoods(true);
        }
        #endregion

        /// <summary>
        /// Does nothing when no row is selected. Otherwise the size of the selection decides
        /// between a full requery and per-row rebinding; OnMenuSynStock is its only caller here.
        /// </summary>
        private void OnRefreshGoods()
        {
            //刷新货品列表
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                return;
            }
            if (ids.Count > DEFAULT_REFRESH_GOODS_MAX_COUNT)
            {
                apiGoodsList.DbRefresh();// 重新查询
            }
            else
            {
                RefreshSelected(ids);
            }
        }

        #region 推送优仓
        /// <summary>
        /// The raw shop filter text, not the parsed number, is sent along with the selected ids. A
        /// comma in it is refused, and text that converts to 0 counts as no shop. Returned failure
        /// rows open an error list, and no success message is shown.
        /// </summary>
        [Command("#mnu_push_uc")]
        void OnPushUc()
        {
            int shop_id = 0;
            string strShopId = Q("[qp=shop_id]").StringValue;
            if (strShopId.IndexOf(",") != -1)
            {
                Alert("请选择单个店铺");
                return;
            }
            shop_id = strShopId.ToInteger();
            if (shop_id == 0)
            {
                Alert("请选择店铺");
                return;
            }
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要推送优仓的平台货品");
                return;
            }
            if (!Confirm("确定对所选平台货品推送优仓？"))
            {
                return;
            }
            var rows = (IList)DB.Call("goods.ApiGoods.pushApiGoodsToUc", strShopId, ids);
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "推送平台货品到天猫优仓失败列表",
                    Head = new TupleList { { "order_no", "平台货品名称" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }
        }
        #endregion

        #region 绑定天猫直送
        /// <summary>
        /// The call's result is not read, so the success alert appears whenever DB.Call returns
        /// without throwing.
        /// </summary>
        [Command("#mnu_attach_cainiao")]
        void OnAttachCainiao()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要推送到天猫直送的平台货品");
                return;
            }
            if (!Confirm("确定对所选平台货品推送到天猫直送？"))
            {
                return;
            }
            DB.Call("goods.ApiGoods.pushApiGoodsToTMZS", ids);
            Alert("绑定成功");
        }
        #endregion

        #region 解除绑定天猫直送
        [Command("#mnu_detach_cainiao")]
        void OnDttachCainiao()
        {

            // Mirrors the bind command with the detach call. The grid is not rebound by either
            // command.
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要解除天猫直送的平台货品");
                return;
            }
            if (!Confirm("确定解绑所选平台货品？"))
            {
                return;
            }
            DB.Call("goods.ApiGoods.detachApiGoodsToTMZS", ids);
            Alert("解绑成功");
        }
        #endregion

        #region 批量库存同步
        /// <summary>
        /// stockSync returns the failure rows and runs under DB.Protect with 180000. After the
        /// result is shown, OnRefreshGoods refreshes the list according to the selection size.
        /// </summary>
        [Command("#mnu_syn_stock")]
        void OnMenuSynStock()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择需要同步的记录");
                return;
            }
            if (!Confirm("确定同步所选中的记录的库存？"))
            {
                return;
            }
            // goods.ApiGoods.stockSync返回失败列表
            RowSet rows;
            using (DB.Protect(true, 180000))
            {
                rows = DB.Rows("goods.ApiGoods.stockSync", ids);
            }
            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams()
                    {
                        Title = "同步失败列表",
                        Head = new TupleList { { "goods_id", "货品ID" }, { "spec_id", "规格ID" }, { "msg", "错误原因" } },
                        Rows = rows,
                        RowTemplate = "#api_goods_temp"
                    });
            }
            else
            {
                Alert("操作已提交,请查看同步日志");
            }
            OnRefreshGoods();
        }
        #endregion

        #region 回传编码
        [Command("#mnu_upload_specno")]
        void OnMenuUploadSpecno()
        {
            // Only one checked data row is processed, and its platform_id must be one of the
            // listed values; any other value stops with an alert.
            var el = Q("#api_goods_list > tr:checked:not(.header)");
            if (el == null)
            {
                Alert("请选择要处理的记录");
                return;
            }
            int platform_id = el.GetData("platform_id", 0);
            if (platform_id != 1 && platform_id != 3 && platform_id != 39 && platform_id != 75 && platform_id != 69 && platform_id != 83)
            {
                Alert("该操作只支持淘宝、抖音、京东、快手、拼多多、微信视频号平台");
                return;
            }

            // Picks the default spec no from the matched target. Type 1 reads a system spec, type
            // 2 reads a suite, and type 0 (unmatched) leaves the box empty. A result without
            // spec_no would make the cast or lookup fail.
            int nMatchType = el.GetData("match_target_type", 0);
            int nMatchID = el.GetData("match_target_id", 0);
            string strSpecNo = string.Empty;
            if (nMatchType == 0)
            {
            }
            else if (nMatchType == 1)
            {
                var res = DB.Row("goods.GoodsSpec.get", nMatchID);
                strSpecNo = (string)res["spec_no"];
            }
            else if (nMatchType == 2)
            {
                var res = DB.Row("goods.Suite.apiMatchGet", nMatchID);
                strSpecNo = (string)res["spec_no"];
            }

            //备注：一般用于有未关联系统货品的平台货品上传了商家编码的场景，上传商家编码到平台对应的货品
            TextInput input = new TextInput() { Title = "请输入商家编码：", Value = strSpecNo, Trim = true };
            // The checkbox value is kept in the local config entry upload_specno_check_match. It
            // is both the default shown here and the value saved after OK.
            CheckInput check = new CheckInput()
            {
                Title = "未绑定平台货品允许回传编码",
                Value = LDB.Cfg.Get("upload_specno_check_match", false),
                heighTitle = "123123"
            };
            // Any result other than IDOK ends the command before anything is saved or sent.
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input, check }) != IDOK)
            {
                return;
            }
            bool checkMatch = check.Value;
            strSpecNo = input.Value;
            LDB.Cfg.Set("upload_specno_check_match", check.Value);
            // The edited text and the checkbox flag are sent together with the row's rec id.
            DB.Call("goods.ApiGoods.uploadSpecNo", el.LongRecId(), strSpecNo, checkMatch);

            // This applies synUpdate silently to every selected row, not only to the one row
            // handled above.
            BatchUpdateGoods(false);
        }
        #endregion

        #region 批量回传编码
        /// <summary>
        /// 批量回传编码
        /// </summary>
        [Command("#mnu_upload_batch_specno")]
        void OnMenuUploadBatchSpecno()
        {
            // Failure rows from batchUploadSpecNo open an error list. The silent BatchUpdateGoods
            // call runs afterwards in every case.
            var ApiGoodsSpecRecIds = apiGoodsList.SelectedLongRowsId();
            if (ApiGoodsSpecRecIds.Count == 0)
            {
                Alert("请选择要回写的平台货品");
                return;
            }
            if (!Confirm("确定对所选平台货品回写系统商家编码？"))
            {
                return;
            }
            var rows = (IList)DB.Call("goods.ApiGoods.batchUploadSpecNo", ApiGoodsSpecRecIds);

            if (rows != null && rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "回写商家编码失败列表",
                    Head = new TupleList { { "order_no", "平台货品名称" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }

            //刷新货品列表
            BatchUpdateGoods(false);
        }
        #endregion

        #region 修改商品同步策略
        /// <summary>
        /// A double click on a grid row triggers this too. When any checked row is area stock, the
        /// user must confirm before the ordinary rule editor opens with the selected ids.
        /// </summary>
        [Command("#bat_set_syn_spec")]
        [DblClickTR("#api_goods_list > tr")]
        void OnSetSynSpec()
        {
            var ids = this.apiGoodsList.SelectedLongRowsId();

            if (ids.Count == 0)
            {
                Alert("请选择需要修改的记录");
                return;
            }
            if (this.CheckAreaStockGoods() && !Confirm("包含区域库存货品，是否继续修改普通库存同步策略?"))
            {
                return;
            }
            this.DoModal<SynRuleEditWindow, System.Collections.Generic.List<long>>(null, ids);
        }

        /// <summary>
        /// Returns true as soon as a visible checked row has mask bit 4 set, which this window
        /// treats as area-stock goods; the callback's true stops the row loop.
        /// </summary>
        private bool CheckAreaStockGoods()
        {
            bool isContainAreaGoods = false;
            apiGoodsList.ForEach(delegate (Element tr)
            {
                // Bit 4 of mask marks area stock goods; for example, mask 5 (binary 101) has it
                // and mask 8 does not.
                int mask = tr.GetData("mask", 0);
                // Once a match is found, later rows only return false.
                if (isContainAreaGoods)
                {
                    return false;
                }
                if ((mask & 4) != 0)
                {
                    isContainAreaGoods = true;
                    return true;
                }
                return false;
            }, ":root > tr:checked:not([hidden])");
            return isContainAreaGoods;
        }
        #endregion

        #region 开启库存同步
        [Command("#mnu_open_syn_stock")]
        void OnClickOpenSynStock()
        {
            // setSynStockStatus takes a disable flag, so false here opens sync and true in the
            // close command turns it off. RefreshGoodsAndRules then refreshes and shows the
            // success alert.
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要开启库存同步的平台货品");
                return;
            }
            DB.Call("goods.ApiGoods.setSynStockStatus", ids, false);
            RefreshGoodsAndRules(ids);
        }
        #endregion

        #region 关闭库存同步
        [Command("#mnu_close_syn_stock")]
        void OnClickCloseSynStock()
        {
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要关闭库存同步的平台货品");
                return;
            }
            DB.Call("goods.ApiGoods.setSynStockStatus", ids, true);
            RefreshGoodsAndRules(ids);
        }
        #endregion

        #region 引用模板
        [Command("#mnu_ref_stock_template li")]
        void OnQuoteStockSynTemplate(Element e, BehaviorArguments evt)
        {
            // The template id comes from the value attribute of the dynamic menu item that raised
            // the command.
            int templateId = evt.Target.AttrInt("value");
            var ids = this.apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择平台货品");
                return;
            }
            // Uses the same area goods check as OnSetSynSpec before ordinary rules are replaced by
            // the template.
            if (this.CheckAreaStockGoods() && !Confirm("包含区域库存货品，是否继续修改普通库存同步策略?"))
            {
                return;
            }
            DB.Call("goods.ApiGoods.updateSynRuleByRefTemplate", ids, templateId);
            //刷新库存绑定规则
            RefreshSelected(ids);
        }
        #endregion

        #region 更新商品/规格图片
        [Command("#mnu_update_pic_url")]
        void OnCommandUpdatePicUrl()
        {
            updatePicUrl();
        }

        /// <summary>
        /// stopPreOper is false when called from the menu, and true when HandleMessage's -1 status
        /// asks to stop the previous run. In both cases the confirm and the selection check run
        /// again.
        /// </summary>
        private void updatePicUrl(bool stopPreOper = false)
        {
            if (!Confirm("确定将选中平台货品的图片更新到与之匹配的系统货品中吗？"))
            {
                return;
            }
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要处理的平台货品");
                return;
            }
            DB.Call("goods.ApiGoods.updateGoodsPic", ids, stopPreOper);
        }

        [Command("#mnu_update_pic_url_async")]
        void OnCommandUpdatePicUrlAsync()
        {
            if (!Confirm("确定更新所有店铺的全部平台货品图片吗?"))
            {
                return;
            }
            // Sends false first. If a run is already in progress, the -3 reply in HandleMessage
            // can resend the call with true.
            DB.Call("goods.ApiGoods.updateGoodsPicAsync", false);
        }

        /// <summary>
        /// Status values: 1 means done, 0 means started, -1 and -3 mean a previous run is still
        /// active (for the selection or for all shops), and -2 carries a message to show. Any other
        /// value is ignored. The cast needs status to arrive as a boxed int.
        /// </summary>
        private void HandleMessage(Dictionary<string, object> response)
        {
            switch ((int)response["status"])
            {
                case 1: //成功
                    Alert("更新完成");
                    break;
                case 0: //开始
                    Alert("正在更新中，更新完成后将会在右下角消息栏通知您");
                    break;
                case -1: //有货品正在更新，中断后，继续更新
                    if (!Confirm("上一次更新正在执行中，是否中止并更新当前选中的平台货品图片"))
                    {
                        break;
                    }
                    updatePicUrl(true);
                    break;
                case -2: //抛出异常
                    Alert((string)response["msg"]);
                    break;
                case -3:
                    if (!Confirm("上一次更新正在执行中,是否中止并重新开始更新所有店铺的全部平台货品图片"))
                    {
                        break;
                    }
                    DB.Call("goods.ApiGoods.updateGoodsPicAsync", true);
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region 更新货品信息
        // 商家编码，商品名称，商品类型，吊牌价，成本价 更新
        [Command("#mnu_update_info_url")]
        void OnCommandUpdateInfoUrl()
        {
            // Asks for confirmation before checking the selection, and the grid is not rebound
            // afterwards.
            if (!Confirm("确定将选中平台货品的信息更新到与之匹配的系统货品中吗？"))
            {
                return;
            }
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要更新的平台货品");
                return;
            }
            DB.Call("goods.ApiGoods.updateSpecInfo", ids);
            Alert("更新完成");
        }
        #endregion

        [Command("#manual_delete")]
        void OnCommandManualDelete()
        {
            // The confirm again comes before the selection check, so an empty selection is
            // reported only after the user agrees to delete.
            if (!Confirm("确定删除选中的平台货品吗？"))
            {
                return;
            }
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要删除的平台货品");
                return;
            }
            DB.Call("goods.ApiGoods.manualDelete", ids);
            Alert("手动删除完成");
        }

        [Command("#manual_restore")]
        void OnCommandManualRestore()
        {
            // Restore runs without a confirm. Like delete, it shows its message and leaves the
            // grid as bound.
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要恢复的平台货品");
                return;
            }
            DB.Call("goods.ApiGoods.manualRestore", ids);
            Alert("手动恢复完成");
        }
        #region 切换右下方选项卡
        /// <summary>
        /// Runs on a tab change and on a row click. It copies the row's flag into the flag select,
        /// then binds the active bottom tab through OnBindTab with the row's rec id, match type,
        /// match id and picture url. With no checked row nothing changes.
        /// </summary>
        [Expanded("#bottom_tabs")]
        [ClickTR("#api_goods_list")]
        void OnTabChanged()
        {
            var dom = Q("#api_goods_list > tr:checked");

            if (dom == null)
            {
                return;
            }
            int flag_id = dom.GetData("flag_id", 0); // 绑定敲代码时点击货品flag菜单
            Q("#api_goods_flag").SetValue(flag_id);
            this.BindTab("#bottom_tabs", OnBindTab, dom.RecId(),
                dom.GetData("match_target_type", 0),
                dom.GetData("match_target_id", 0),
                dom.GetData("pic_url", string.Empty)
            );
        }
        #endregion



        /// <summary>
        /// 点击查看原图
        /// </summary>
        /// <param name="e"></param>
        [Click("#img")]
        void OnClickImg(Element e)
        {
            // The original_image attribute is set by the picture binding; OnBindTab clears it when
            // the row has no picture. An empty value therefore returns before Process.Start is
            // called.
            var picUrl = e.Attr("original_image");
            if (string.IsNullOrEmpty(picUrl))
            {
                return;
            }
            Process.Start(picUrl);
        }

        [Command("#mnu_replace_goods_spec_id")]
        void OnCommandReplaceGoodsBySpecId(Element e)
        {
            // Passes the checked row's shop id and platform spec id, together with a fixed list of
            // trade statuses, to the replacement dialog.
            var dom = Q("#api_goods_list > tr:checked");
            if (dom == null)
            {
                Alert("请选择平台货品");
                return;
            }
            var shopId = dom.GetData("shop_id", 0);
            var specId = dom.Field("spec_id").StringValue;
            var param = new TradeReplaceByApiSpecIdParams
            {
                ShopId = shopId,
                SpecId = specId,
                TradeStatus = "25,27,30"
            };
            this.DoModal<TradeReplaceByApiSpecIdWindow, TradeReplaceByApiSpecIdParams>(null, param);
        }

        // 未处理订单批量处理导入
        [Click("#btn_batch_operate_process")]
        void OnClickBatchOperate_process()
        {
            // Opens the batch processing result dialog with the fixed TypeList "16".
            TradeIntelProcessResultParams param = new TradeIntelProcessResultParams { TypeList = "16" };

            this.DoModal<TradeIntelProcessResultWindow, TradeIntelProcessResultParams>(null, param);
        }

        /// <summary>
        /// name is the active tab. sys_goods clears the fields when matchType is 0, and otherwise
        /// binds either the spec query (type 1) or the suite query (any other type) and marks
        /// is_suite. An empty picUrl is sent as " ", and in that case the picture's value and
        /// original_image are cleared as well. The remaining tabs bind their panes by recId.
        /// </summary>
        protected void OnBindTab(string name, Element el, long recId, int matchType, int matchID, string picUrl)
        {
            switch (name)
            {
                case "sys_goods":
                    #region sys_goods
                    if (matchType == 0)
                    {
                        this.Q("#sys_goods_detail").ForEach(e => { e.SetValue(string.Empty); }, "[field]");
                        // Even an unmatched row still shows its own platform picture, or " " when
                        // its url is empty.
                        ImageService.SetElement(this.Q("[field='pic_url']>picture"), picUrl.Length > 0 ? picUrl : " ");
                    }
                    else
                    {
                        var detail = this.Q("#sys_goods_detail");
                        detail.DbBind(matchType == 1 ? "goods.GoodsSpec.get" : "goods.Suite.apiMatchGet", matchID, true);
                        detail.Field("is_suite").SetValue(matchType == 1 ? "否" : "是");
                        ImageService.SetElement(this.Q("[field='pic_url']>picture"), picUrl.Length > 0 ? picUrl : " ");
                        if (picUrl.Length <= 0)
                        {
                            var picElement = this.Q("[field='pic_url']>picture");
                            picElement.SetAttr("original_image", string.Empty);
                            picElement.SetValue(string.Empty);
                        }
                    }
                    #endregion
                    break;
                case "syn_rule":
                    #region syn_rule
                    //库存（普通）同步策略详情
                    this.Q("#syn_rule_detail").DbBind("goods.ApiGoods.get", recId);
                    #endregion
                    break;
                case "syn_area_rule":
                    #region syn_area_rule
                    //库存（区域）同步策略详情
                    this.syncAreaRuleDetail.DbBind("goods.AreaStockGoods.getSyncRuleDetail", recId);
                    #endregion
                    break;
                case "syn_record":
                    #region syn_record
                    this.Q("#syn_record").DbPageBind("goods.ApiGoods.getSyncLog", recId);
                    #endregion
                    break;
                case "syn_change_log":
                    #region syn_change_log
                    // The change log and goods log both use SysMiscLog.query, and differ only in
                    // the first argument (11 or 14) with the rec id passed as text.
                    this.Q("#change_log").DbBind("setting.SysMiscLog.query", 11, recId.ToString());
                    #endregion
                    break;
                case "syn_api_goods_log":
                    #region syn_api_goods_log
                    this.Q("#api_goods_log_list").DbBind("setting.SysMiscLog.query", 14, recId.ToString());
                    #endregion
                    break;
            }
        }

        /// <summary>
        /// 货品列表内的抖音阶梯库存处理
        /// </summary>
        private void addTitle()
        {
            // Adds the tooltip to data rows whose mask has bit 8 set; for example, mask 12 gets it
            // and mask 4 does not. Rows without that bit keep any title they already have.
            this.apiGoodsList.A(":root > tr:not(.header)").ForEach((e) =>
            {
                if (null == e)
                {
                    return;
                }
                int mask = e.GetData("mask", 0);
                if ((mask & 8) == 8)
                {
                    e.SetAttr("title", "抖音阶梯库存");
                }
            });
        }

        private void changeRed()
        {
            // 库存停止同步条件：库存小于多少时，红色显示，还有个库存同步状态，是否关闭。关闭就不显示颜色
            if (DB.Cfg.Get("api_goods_syn_warning", false))
            {
                int defVal = DB.Cfg.Get("api_goods_syn_warning_num", 0);
                // With the warning switch on and threshold N, a row turns red when its sync is not
                // disabled ("否") and 0 < last_syn_num < N. For example, with N = 10, a value of 5
                // is red while 0 and 10 are not. With the default N of 0 no row can match.
                this.apiGoodsList.A(":root > tr:not(.header)").ForEach((e) =>
                {
                    if (e.Field("is_disable_syn").StringValue == "否")
                    {
                        int lastSynNum = e.Field("last_syn_num").IntegerValue;
                        if (lastSynNum > 0 && lastSynNum < defVal)
                        {
                            e.SetStyleAttr("background-color", "red");
                        }
                    }
                });
            }
        }

        #region 搜索
        [Click("#btn_search")]
        protected void OnClickSearch()
        {
            // DbPageBind's last four arguments are optional id lists: spec nos, rec ids, goods ids
            // and spec ids, as the other searches in this region use them. A plain search passes
            // null for all four.
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            apiGoodsList.DbPageBind("goods.ApiGoods.query", queryParam, null, null, null, null);
            addTitle();
            changeRed();
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            // The Excel column dialog limits input to 3000 values of at most 39 characters. Here
            // the values go in the spec no slot, and search_by_spec_no is added to the filters.
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39, MaxRowCount = 3000 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) != IDOK)
                return;
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            queryParam.Add("search_by_spec_no", 1);
            apiGoodsList.DbPageBind("goods.ApiGoods.query", queryParam, param.ColumnData, null, null, null);
            addTitle();
            changeRed();
        }

        [MouseClick("#btn_search_by_goods_id")]
        void OnClickSearchByGoodsID()
        {
            // Imported goods ids go in the fifth slot, together with the current bar filters.
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入货品ID", ColumnName = "货品ID", MaxCharCount = 39, MaxRowCount = 3000 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) != IDOK)
                return;
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            apiGoodsList.DbPageBind("goods.ApiGoods.query", queryParam, null, null, param.ColumnData, null);
            addTitle();
            changeRed();
        }

        [MouseClick("#btn_search_by_spec_id")]
        void OnClickSearchBySpecID()
        {
            // Imported spec ids go in the last slot.
            ExcelColumnImportParams param = new ExcelColumnImportParams { Title = "导入规格ID", ColumnName = "规格ID", MaxCharCount = 39, MaxRowCount = 3000 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) != IDOK)
                return;
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            apiGoodsList.DbPageBind("goods.ApiGoods.query", queryParam, null, null, null, param.ColumnData);
            addTitle();
            changeRed();
        }
        #endregion

        #region 订单旗标
        [SelectChanged("#api_goods_flag"), Command("#mnu_chg_flag > li")]
        void OnChgApiGoodsFlag(Element e)
        {
            // This runs for both the select and the menu items. When the select picks an option
            // marked unuse, the select is reset to 0 and no server call is made.
            if (e.TagName != "li")
            {
                if (e.Q("option:checked").AttrExists("unuse"))
                {
                    e.SetValue(0);
                    return;
                }
            }
            // A menu item gives its value attribute, while the select gives its current value.
            // chgFlag then applies it to all selected rows, which are rebound afterwards.
            var flag_id = (e.TagName == "li" ? e.AttrInt("value") : e.Value);
            var apiGoods = apiGoodsList.SelectedLongRowsId();
            if (apiGoods.Count == 0)
            {
                Alert("请选择平台货品");
                return;
            }
            DB.Call("goods.ApiGoods.chgFlag", apiGoods, flag_id);
            RefreshSelected(apiGoods);
        }
        #endregion
        #region 获取库存上传失败的平台货品/刷新失败数量
        [Click("#btn_stock_fail")]
        void OnQueryInvalidGoods()
        {
            // The fail counter is refreshed after the dialog closes, so it reflects anything the
            // dialog changed.
            this.DoModal<StockFailRecordWindow, object>(null, null);
            RefreshGoodsStockFailRecordNum();
        }
        protected void RefreshGoodsStockFailRecordNum()
        {
            // A server value of -1 is shown as "*", and any other value is shown as its number.
            // The cast requires the call to return a boxed int.
            var stockFailNum = (int)DB.Call("goods.ApiGoods.getStockFailNum");
            this.Q("#stock_fail_num").SetValue(stockFailNum == -1 ? "*" : stockFailNum.ToString());
        }
        #endregion

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // After the flag editor closes, both the flag select and the flag menu reload, so new
            // or renamed flags appear in both.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.PLATFORM_GOODS);
            Q("#api_goods_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            // Builds the shop list for the export dialog. In multi-shop mode an empty filter gives
            // an empty list, with no alert. In single-shop mode 0 expands to every shop from
            // setting.Shop.mine, and any other id is used alone.
            List<int> shop_id = new List<int>();
            if (DB.Cfg.Get("api_goods_search_more_shop", false))
            {
                string strShopId = Q("[qp=shop_id]").StringValue;
                if (strShopId != null && strShopId != string.Empty)
                {
                    string[] shopare = strShopId.Split(new char[] { ',' });
                    foreach (string shop in shopare)
                    {
                        shop_id.Add(int.Parse(shop));
                    }
                }
            }
            else
            {
                int key = Q("[qp=shop_id]").IntegerValue;
                if (key == 0)
                {
                    List<object> shops = (List<object>)DB.Call("setting.Shop.mine");
            
                    foreach (IDictionary<string, object> shop in shops)
                    {
                        shop_id.Add(shop["shop_id"].ToInteger());
                    }
                }
                else
                {
                    shop_id.Add(key);
                }
            }
            // ShowSelectedGoods is handed over as the callback that loads the exported selection
            // into the grid.
            exportWin = ExportApiGoodsWindow.Show(this,new OnSelectGoods(ShowSelectedGoods), shop_id.ToArray());
        }

        protected void RefreshSelected(List<long> ids)
        {
            // Rebinds only the listed rows, fetched with batchQuery and keyed by rec_id, and
            // passes the main query name too. addTitle and changeRed then run again for the list.
            this.RebindSelected("#api_goods_list", "goods.ApiGoods.batchQuery", "rec_id", ids, "goods.ApiGoods.query");
            addTitle();
            changeRed();
        }

        #region 平台货品类目信息
        [Command("#mnu_bind_attr_info")]
        void bindAttributesInfo()
        {
            if (!Confirm("确定将选中平台货品的类目更新到与之匹配的系统货品中吗？"))
            {
                return;
            }
            var ids = this.apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要更新的平台货品");
                return;
            }
            try
            {
                // A DbException is shown to the user; on success nothing is shown and the grid
                // stays as bound.
                DB.Call("goods.ApiGoods.downloadUpdateGoodsInfo", ids);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }
        }
        #endregion

        #region 引用区域库存策略模板
        [Command("#mnu_area_good_reference_template")]
        void OnAreaGoodsRefStockTemplate()
        {
            // Collects the checked rows that are not hidden, matched by the selector. The selected
            // ids from SelectedLongRowsId are not used here.
            List<long> goodsIds = new List<long>();
            apiGoodsList.ForEach(delegate (Element tr)
            {
                goodsIds.Add(tr.LongRecId());
            }, ":root > tr:checked:not([hidden])");
            if (goodsIds.Count == 0)
            {
                Alert("请选择平台货品");
                return;
            }
            if (!Confirm("商品进行多仓库存同步后，对应的普通库存同步则不生效，且无法直接恢复普通库存同步，请谨慎操作！是否继续设置？"))
            {
                return;
            }
            // Type 5 limits the picker to area templates. An OK result with no template chosen is
            // refused before the server call.
            StockSyncTemplateSelectParam param = new StockSyncTemplateSelectParam() { type = 5 };
            if (this.DoModal<StockSyncTemplateSelectWindow, StockSyncTemplateSelectParam>(null, param) == IDOK)
            {
                if (param.templateIdList == null || param.templateIdList.Count == 0)
                {
                    Alert("请选择策略模板");
                    return;
                }
                DB.Call("goods.AreaStockGoods.referenceTemplate", goodsIds, param.templateIdList);
                RefreshGoodsAndRules(goodsIds);
            }
        }

        /// <summary>
        /// 动态菜单引用仓库策略模板
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [Command("#mnu_area_rule_reference_template li")]
        void OnWarehouseRefStockTemplate(Element e, BehaviorArguments evt)
        {
            List<long> warehouseRuleids = new List<long>();

            // Needs a checked goods row, for the refresh afterwards, and selected rows in the area
            // rule grid, which supply the ids the template is applied to.
            var goodsTr = this.Q("#api_goods_list > tr:checked");

            if (goodsTr == null)
            {
                Alert("请选择平台货品");
                return;
            }

            warehouseRuleids = this.syncAreaRuleDetail.SelectedLongRowsId();
            if (warehouseRuleids.Count == 0)
            {
                Alert("请选择需修改的同步策略");
                return;
            }

            int templateId = evt.Target.AttrInt("value");
            DB.Call("goods.AreaStockGoods.referenceTemplateByRecIds", warehouseRuleids, templateId);
            //刷新库存绑定规则
            RefreshGoodsAndRules(goodsTr.LongRecId());
        }
        #endregion

        #region 批量设置同步策略

        /// <summary>
        /// The single-id overload refreshes the rule grid and the one goods row without any alert.
        /// The list overload below shows "设置成功" after refreshing.
        /// </summary>
        private void RefreshGoodsAndRules(long apiGoodsId)
        {
            //刷新库存绑定规则

            this.syncAreaRuleDetail.DbRefresh();

            //刷新货品区域库存操作记录
            List<long> apiGoodsIdRecs = new List<long>();
            apiGoodsIdRecs.Add(apiGoodsId);
            RefreshSelected(apiGoodsIdRecs);
        }

        /// <summary>
        /// Callers use this overload after bulk changes, so the success alert follows the refresh.
        /// </summary>
        private void RefreshGoodsAndRules(List<long> apiGoodsIds)
        {
            //刷新库存绑定规则
            this.syncAreaRuleDetail.DbRefresh();
            //刷新货品区域库存操作记录
            RefreshSelected(apiGoodsIds);
            Alert("设置成功");
        }
        #endregion

        #region 开启区域库存同步
        [Command("#mnu_area_rule_open_sync")]
        void OnClickOpenWarehouseSynStock()
        {
            setWarehouseSynStockStatus(false);
        }

        [Command("#mnu_area_rule_close_sync")]
        void OnClickCloseWarehouseSynStock()
        {
            setWarehouseSynStockStatus(true);
        }

        /// <summary>
        /// The flag disables sync: the open command passes false and the close command passes true.
        /// It needs both a checked goods row and selected area rule rows.
        /// </summary>
        void setWarehouseSynStockStatus(bool isDisableSync)
        {
            List<long> warehouseRuleids = new List<long>();

            var goodsTr = this.Q("#api_goods_list > tr:checked");

            if (goodsTr == null)
            {
                Alert("请选择平台货品");
                return;
            }

            warehouseRuleids = this.syncAreaRuleDetail.SelectedLongRowsId();
            if (warehouseRuleids.Count == 0)
            {
                Alert("请选择同步策略");
                return;
            }
            DB.Call("goods.AreaStockGoods.setWarehouseSynStockStatus", warehouseRuleids, isDisableSync);
            RefreshGoodsAndRules(goodsTr.LongRecId());
        }
        #endregion

        #region 刷新区域货品库存规则
        /// <summary>
        /// Only starts a server-side refresh. Neither grid is refreshed here, and the alert tells
        /// the user the work runs in the background.
        /// </summary>
        [Command("#mnu_refresh_area_goods_rule")]
        private void OnRefreshAreaGoodsSynRule()
        {
            List<long> goodsIds = this.apiGoodsList.SelectedLongRowsId();
            if (goodsIds.Count == 0)
            {
                Alert("请选择平台货品");
                return;
            }
            if (!Confirm("商品进行多仓库存同步后，对应的普通库存同步则不生效，且无法直接恢复普通库存同步，请谨慎操作！是否继续设置？"))
            {
                return;
            }
            DB.Call("goods.AreaStockGoods.refreshAreaSynRule", goodsIds);
            Alert("后台开始刷新指定货品区域库存同步策略，请稍后");

        }
        #endregion

        #region 修改同步策略

        /// <summary>
        /// A double click on a rule row also opens this. The editor receives the selected rule ids,
        /// and both grids are refreshed only when it closes with IDOK.
        /// </summary>
        [Command("#mnu_area_rule_change")]
        [DblClickTR("#syn_area_rule_detail > tr")]
        void OnChgSynRule()
        {
            List<long> warehouseRuleids = new List<long>();

            var goodsTr = this.Q("#api_goods_list > tr:checked");

            if (goodsTr == null)
            {
                Alert("请选择平台货品");
                return;
            }

            warehouseRuleids = this.syncAreaRuleDetail.SelectedLongRowsId();
            if (warehouseRuleids.Count == 0)
            {
                Alert("请选择需要修改的记录");
                return;
            }
            AreaSyncRuleEditParam param = new AreaSyncRuleEditParam() { AreaRecIds = warehouseRuleids };
            if (this.DoModal<AreaSyncRuleEditWindow, AreaSyncRuleEditParam>(null, param) == IDOK)
            {
                RefreshGoodsAndRules(goodsTr.LongRecId());
            }
        }
        #endregion

        #region 批量修改同步策略
        /// <summary>
        /// Every checked visible row must belong to the same shop. The first row's shop_id sets
        /// shopId, and a different shop_id on a later row throws AlertException out of ForEach. For
        /// example, shops 3, 3 and 5 stop at the third row. A row with shop_id 0 before any other
        /// leaves shopId unset until the next row.
        /// </summary>
        [Command("#mnu_area_goods_chg_rule")]
        void OnAreaGoodsChgSynRule()
        {
            int shopId = 0;
            List<long> goodsIds = new List<long>();
            apiGoodsList.ForEach(delegate (Element tr)
            {
                int trShopId = tr.GetData("shop_id", 0);
                if (shopId == 0)
                {
                    shopId = trShopId;
                }
                else if (trShopId != shopId)
                {
                    throw new AlertException("平台货品对应店铺和选择的店铺不一致");
                }
                goodsIds.Add(tr.LongRecId());
            }, ":root > tr:checked:not([hidden])");
            if (goodsIds.Count == 0)
            {
                Alert("请选择平台货品");
                return;
            }

            if (!Confirm("商品进行多仓库存同步后，对应的普通库存同步则不生效，且无法直接恢复普通库存同步，请谨慎操作！是否继续设置？"))
            {
                return;
            }
            // The warehouse list is queried for the collected shopId, so the choices match the
            // shop of the checked goods.
            MultipleSelectInput input = new MultipleSelectInput()
            {
                Title = "平台仓库:",
                BindSQL = "setting.OuterCodeMap.getWarehouseListByShopId",
                BindArgs = new object[] { shopId }
            };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK)
            {
                // A null value means no warehouse was picked. Otherwise the ids and the selected
                // warehouses go to the edit dialog together.
                if (input.Value == null)
                {
                    Alert("请选择平台仓库");
                    return;
                }
                AreaSyncRuleEditParam param = new AreaSyncRuleEditParam()
                {
                    ApiGoodsIds = goodsIds,
                    ApiWarehouseIds = new List<int>(input.Value)
                };
                if (this.DoModal<AreaSyncRuleEditWindow, AreaSyncRuleEditParam>(null, param) == IDOK)
                {
                    RefreshGoodsAndRules(goodsIds);
                }
            }
        }
        #endregion

        [Command("#mnu_area_stock_calc_try")]
        void OnAreaStockCalcTry()
        {
            Element el = Q("#api_goods_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要计算区域库存同步量的平台货品");
                return;

            }
            // The checks run in order: the row must have mask bit 4 (area stock), a non-zero
            // match_target_type, and a sync state other than disabled ("是"). Only then does the
            // trial calculation open with the row's rec id.
            var mask = el.GetData("mask", 0);
            if ((mask & 4) == 0)
            {
                Alert("平台货品不是区域库存货品");
                return;
            }
            var matchId = el.GetData("match_target_type", 0);
            if (matchId == 0)
            {
                Alert("平台货品未关联系统货品");
                return;
            }
            string strIsCloseSync = el.Field("is_disable_syn").StringValue;
            if (strIsCloseSync == "是")
            {
                Alert("平台货品已关闭库存同步");
                return;
            }
            this.DoModal<AreaStockSyncTryCalcWindow, long>(null, el.LongRecId());
        }

        #region 货品改普通库存同步方式
        [Command("#mnu_area_goods_to_normal_sync")]
        void OnAreaGoodsToNormalSync()
        {
            // cancelAreaStockSync clears the area rules of the selected goods.
            // RefreshGoodsAndRules then reloads the rule grid and the rows, and shows the success
            // alert.
            var ids = apiGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择平台货品");
                return;
            }
            if (!Confirm("转普通同步方式会清除货品的区域库存同步策略，确定将选择货品转成普通库存同步方式吗"))
            {
                return;
            }
            DB.Call("goods.AreaStockGoods.cancelAreaStockSync", ids);
            RefreshGoodsAndRules(ids);
        }
        #endregion

    }
}
