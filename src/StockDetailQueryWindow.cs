/*
 * Drives a stock detail query window. OnLoad restores the saved warehouse choice and attaches
 * adapters to the main list and the bottom tab lists. It also applies sales-day labels and the
 * summary-field selection from configuration, and can schedule a return-rate check. Searches bind
 * the main list with the filter bar's [qp] values and store parameters in totalParams; these
 * searches can be plain, batch by imported codes, or triggered by the return-rate check.
 * OnClickTotal sends totalParams only when the user opens the totals, after RefTotal has collapsed
 * them. Clicking a main-list row binds the active bottom tab through OnBindTab, and context-menu
 * commands act on the checked rows and selected warehouses. The warehouseIDs field keeps the
 * selection as of the last plain or batch search for later comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using CommonUtil;

using Htmlayout;

using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// The view path and fixed 1024x768 size are declared here; every selector used in this class
    /// refers to elements of that view.
    /// </summary>
    [Window(View = "stock/stock_query/stock_details_query.html", Title = "库存明细", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class StockDetailQueryWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Main result list, cached in OnLoad; every search path binds it with DbPageBind2 and the
        /// same adapter name and header map.
        /// </summary>
        private Element stockSpecList;
        /// <summary>
        /// Header map holding custom spec props, custom counts and user-defined stock fields; it is
        /// passed to each main-list bind and released in OnUnload.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;
        /// <summary>
        /// Filter values captured at the last plain search; only OnClickSearch writes and reads
        /// this field.
        /// </summary>
        private Dictionary<string, Object> queryParams;
        /// <summary>
        /// Parameters that OnClickTotal sends to compute totals. Each search path overwrites it,
        /// and batch and return-rate searches add a queryNOs entry so the totals cover the same
        /// code list.
        /// </summary>
        private Dictionary<string, Object> totalParams;
        /// <summary>
        /// Warehouse selection captured at the last plain or batch search. It can differ from what
        /// is selected in the filter bar now, and getWarehouse, getWarehousesForFlag and
        /// OnCommandModifyRemark compare the two.
        /// </summary>
        private int[] warehouseIDs;
        /// <summary>
        /// Holds the result list window most recently opened by the zero-stock delete, the detail
        /// delete or the push command.
        /// </summary>
        private Window errorWin;
        /// <summary>
        /// 库存统计模式
        /// </summary>
        private int tabZoneQueryMode = 0;

        /// <summary>
        /// Read once in OnLoad from purchase_return_stockin_to_old_purchase; when false, OnBindTab
        /// hides three columns of the purchasing tab.
        /// </summary>
        private bool isToOldPurchase = false;

        /// <summary>
        /// 加载时调用
        /// </summary>
        protected override void OnLoad()
        {
            // Sets the zone-mode button caption from the mode=0 option, matching the initial
            // tabZoneQueryMode of 0.
            Q("#btn_zone_query_type").SetText(Q("#opt_zone_query_mode>option[mode=0]").GetText(), true);
            // Cached before the attach2 call below, because that call and every later search go
            // through this element.
            stockSpecList = Q("#stock_spec_list");

            // Restores the comma-joined warehouse ids that OnWarehouseChange and the search
            // handlers save under this same key.
            String warehouse = LDB.Cfg.Get("stock_other_query_sel_warehouse", String.Empty);
            // An empty saved value leaves the warehouse list at its default selection.
            if (warehouse != string.Empty)
            {
                Q("#warehouse_list").SetValue(warehouse, true);
            }

            // Zones are loaded even when nothing is restored; LoadZoneList then binds the all-zone
            // list with -1.
            LoadZoneList(warehouse);

            // One batch read of six settings used below: the purchase-return flag, the three
            // sales-day counts, and the return-rate alarm switch and threshold.
            var purchaseSetting = DB.Cfg.GetBatch("purchase_return_stockin_to_old_purchase", "stock_sellcount_7day"
                , "stock_sellcount_14day", "stock_sellcount_30day", "refresh_stat_goods_class_return_rate_alarm_alert"
                , "refresh_stat_goods_class_return_rate_alarm_alert_rate");
            isToOldPurchase = purchaseSetting.GetValue("purchase_return_stockin_to_old_purchase", false).ToBool();

            // Attaches each bottom-tab list to an adapter name; OnBindTab later calls DbBind or
            // DbPageBind on these same elements.
            this.BindAttach(new Dictionary<string, string>()
            {
                {"#goods_position_stock_list" , "wms.StockSpec.getPositionStockBySpecIDAdapter"}
                , {"#warehouse_stock_list" , "wms.StockSpec.getStockBySpecIDAdapterExt"}
                , {"#goods_stock_detail_list" , "wms.StockSpec.detailStockGetPositionAdapter"}
                , {"#alarm_stock_spec_list" , "wms.StockSpec.getAlarmAdapter"}
                , {"#selling_detail_list" , "wms.StockSpec.sellingStockSpecWithNumAdapter"}
                , {"#purchasing_detail_list" , "wms.StockSpec.purchasingStockSpecAdapter"}
                , {"#transfering_detail_list" , "wms.StockSpec.transferingStockSpecAdapter"}
                , {"#api_goodsspec_list" , "goods.ApiGoods.getBySpecId"}
                , {"#goods_zone_stock_list", "wms.StockSpec.detailStockGetZone"}
            });

            // 自定义属性
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop", String.Empty);

            // The prop7 and prop8 headers are reused as the headers of custom_price1 and
            // custom_price2; Dictionary.Add throws if either key is already in the loaded map.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7", String.Empty));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8", String.Empty));
            // 自定义数值
            var countHeaders = ControlUtils.LoadCustomCountName(this, String.Empty, false, true);
            // 自定义库存信息
            var stockCustOptions = ControlUtils.GetSettingPropCache(CustomAttrType.USER_DEFINE_STOCK, true);
            // Count headers and user-defined stock options are appended to specCustHeaders, so the
            // main list receives all three header sets in one map.
            specCustHeaders.Append(countHeaders);
            specCustHeaders.Append(stockCustOptions);
            // Attaches the main list with the combined headers; later DbPageBind2 calls pass the
            // same adapter name and header map.
            stockSpecList.Xcall("attach2", "wms.StockSpec.detailQuery", specCustHeaders);
            // 库存详情子行
            Q("#warehouse_stock_list").Xcall("attach2", "wms.StockSpec.getStockBySpecIDAdapterExt", countHeaders);
            //动销数据分析-默认天数不可选，隐藏选择项
            Q("#stock_num_type_div").SetAttr("hidden");
            // These range divs start hidden; OnSelectChange shows one only when its select's value
            // becomes 6.
            Q("#available_num_type_div").SetAttr("hidden");
            Q("#subscribe_num_type_div").SetAttr("hidden");
            Q("#purchase_num_type_div").SetAttr("hidden");
            // Restores the summary-field selection that OnLostFocusTotalChange saves.
            setFieldChecked();
            // Totals start collapsed and are fetched only when the user clicks the total area.
            RefTotal();
            // Each configured sales-day count that differs from its default (7, 14, 30) relabels
            // the matching option (value 0, 1, 2) in both sales-day selects. For example, a 7-day
            // setting of 10 turns option 0 into 10天销量.
            String day7 = purchaseSetting.GetValue("stock_sellcount_7day", String.Empty).ToString();
            if (!String.IsNullOrEmpty(day7) && !"7".Equals(day7))
            {
                String day7Value = day7 + "天销量";
                // Only this branch also rewrites the caption of the selected entry; the 14- and
                // 30-day branches change the options alone.
                Q("[qp=available_num_usedays_type]>caption[selected]").SetValue(day7Value, true);
                Q("[qp=available_num_usedays_type]").Q("option[value=0]").SetValue(day7Value, true);

                Q("[qp=stock_num_usedays_type]>caption[selected]").SetValue(day7Value, true);
                Q("[qp=stock_num_usedays_type]").Q("option[value=0]").SetValue(day7Value, true);
            }

            String day14 = purchaseSetting.GetValue("stock_sellcount_14day", String.Empty).ToString();
            if (!String.IsNullOrEmpty(day14) && !"14".Equals(day14))
            {
                String day14Value = day14 + "天销量";
                Q("[qp=available_num_usedays_type]").Q("option[value=1]").SetValue(day14Value, true);

                Q("[qp=stock_num_usedays_type]").Q("option[value=1]").SetValue(day14Value, true);
            }

            String day30 = purchaseSetting.GetValue("stock_sellcount_30day", String.Empty).ToString();
            if (!String.IsNullOrEmpty(day30) && !"30".Equals(day30))
            {
                String day30Value = day30 + "天销量";
                Q("[qp=available_num_usedays_type]").Q("option[value=2]").SetValue(day30Value, true);

                Q("[qp=stock_num_usedays_type]").Q("option[value=2]").SetValue(day30Value, true);
            }
            // 退货率异常提醒
            var returnRateAlarm = purchaseSetting.GetValue("refresh_stat_goods_class_return_rate_alarm_alert", false).ToBool();
            // When the alarm is on, the check is scheduled through a 10 ms timeout instead of
            // running inline, so the query and confirm dialog come after OnLoad returns.
            if (returnRateAlarm == true)
            {
                // A missing rate defaults to 0; the rate is used only in the message text.
                int alarmRate = purchaseSetting.GetValue("refresh_stat_goods_class_return_rate_alarm_alert_rate", 0).ToInteger();
                Window.SetTimeout(() =>
                {
                    checkAlarmReturnRate(alarmRate);
                }, 10, false);
            }
        }

        /// <summary>
        /// 退货率异常启窗后检查
        /// </summary>
        /// <param name="alarmRate">异常货品超过当前分类货品的退货率</param>
        private void checkAlarmReturnRate(int alarmRate)
        {
            // 检查异常分类货品
            var specNos = (IList)DB.Call("wms.StockSpec.checkReturnRate");
            // A null or empty result means nothing to report, and no dialog appears.
            if (specNos == null || specNos.Count == 0)
            {
                return;
            }

            var specCount = specNos.Count;
            // The message shows the count of flagged specs and the configured rate; choosing the
            // ignore button returns without touching the list.
            if (ConfirmTwoBtn(String.Format("检测到您有{0}个单品的退货率已经超出所在分类的平均退货率的{1}%，请及时处理！", specCount, alarmRate), "示例管理系统", "查看异常货品", "忽略") == false)
            {
                return;
            }

            // Each returned spec code is converted to a string to form the code list passed to the
            // query.
            List<string> queryNOs = new List<string>();
            foreach (var specNo in specNos)
            {
                queryNOs.Add(specNo.ToString());
            }

            // The current filter bar values are kept and narrowed by the code list; no_list_type
            // tells the query that the codes are spec numbers.
            Dictionary<string, Object> qp = this.ToQueryParam(".flat_bar", "[qp]");

            qp["no_list_type"] = "spec_no";

            // 查询相关商家编码
            stockSpecList.DbPageBind2("wms.StockSpec.detailQuery", specCustHeaders, qp, queryNOs);
            // totalParams takes the same parameters plus queryNOs so the on-demand total matches
            // the filtered list; warehouseIDs is not updated on this path.
            this.totalParams = qp;
            this.totalParams["queryNOs"] = queryNOs;
            this.RefTotal();
        }

        /// <summary>
        /// Maps the saved stock_detail_query_type onto the field selector. Values 1, 2 and 4 each
        /// check one option, and 3, 5, 6 and 7 check the sums of those, so 5 = 1 + 4 checks options
        /// 1 and 4. Any other value, including the default 0, leaves the selector untouched.
        /// </summary>
        private void setFieldChecked()
        {
            int type = DB.Cfg.Get("stock_detail_query_type", 0);
            switch (type)
            {
                case 1:
                    // The caption text is written by hand to match the checked options; it is not
                    // built from them.
                    Q("[qp=field] > caption").SetText("可用库存", true);
                    Q("[qp=field] > popup >widget > option[value='1']").SetAttr("checked").
                        SetState(ElementState.STATE_CHECKED);
                    break;
                case 2:
                    Q("[qp=field] > caption").SetText("成本价", true);
                    Q("[qp=field] > popup >widget > option[value='2']").SetAttr("checked").
                        SetState(ElementState.STATE_CHECKED);
                    break;
                case 3:
                    Q("[qp=field] > caption").SetText("可用库存,成本价", true);
                    Q("[qp=field] > popup >widget > option[value='1']").SetAttr("checked").
                        SetState(ElementState.STATE_CHECKED);
                    Q("[qp=field] > popup >widget > option[value='2']").SetAttr("checked").
                        SetState(ElementState.STATE_CHECKED);
                    break;
                case 4:
                    Q("[qp=field] > caption").SetText("7/14天销量", true);
                    Q("[qp=field] > popup >widget > option[value='4']").SetAttr("checked").
                        SetState(ElementState.STATE_CHECKED);
                    break;
                case 5:
                    Q("[qp=field] > caption").SetText("可用库存,7/14天销量", true);
                    Q("[qp=field] > popup >widget > option[value='1']").SetAttr("checked").
                        SetState(ElementState.STATE_CHECKED);
                    Q("[qp=field] > popup >widget > option[value='4']").SetAttr("checked").
                        SetState(ElementState.STATE_CHECKED);
                    break;
                case 6:
                    Q("[qp=field] > caption").SetText("成本价,7/14天销量", true);
                    Q("[qp=field] > popup >widget > option[value='2']").SetAttr("checked").
                        SetState(ElementState.STATE_CHECKED);
                    Q("[qp=field] > popup >widget > option[value='4']").SetAttr("checked").
                        SetState(ElementState.STATE_CHECKED);
                    break;
                case 7:
                    Q("[qp=field] > caption").SetText("可用库存,成本价,7/14天销量", true);
                    // Case 7 is the full combination 1 + 2 + 4 and checks all three options.
                    Q("[qp=field] > popup > widget > option[value='1']").SetAttr("checked").SetState(ElementState.STATE_CHECKED);
                    Q("[qp=field] > popup > widget > option[value='2']").SetAttr("checked").SetState(ElementState.STATE_CHECKED);
                    Q("[qp=field] > popup > widget > option[value='4']").SetAttr("checked").SetState(ElementState.STATE_CHECKED);
                    break;
            }
        }

        /// <summary>
        /// 删除所选仓库下库存数量为0的货品
        /// </summary>
        [Click("#btn_del")]
        private void DelZeroNum()
        {
            // Warehouses come from the current filter bar, not from the last search.
            int[] warehouseIds = (int[])this.Q("[qp='warehouse_id']").Value;
            // An empty selection is rejected before the confirmation, so no delete runs without
            // named warehouses.
            if (warehouseIds == null || warehouseIds.Length == 0)
            {
                this.Alert("仓库不能为空，请选择！");
                return;
            }
            if (!this.Confirm("确定要删除当前所选仓库库存为0货品吗?"))
            {
                return;
            }

            List<int> ids = new List<int>(warehouseIds);
            // Returned rows list per-warehouse outcomes with a deleted count and are shown in a
            // result window keyed by warehouse_id.
            RowSet result = DB.Rows("wms.StockSpec.delGoodsStockNumByZero", ids);
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "已删除库存为0的仓库信息",
                    Key = "warehouse_id",
                    Head = new TupleList {
                        { "warehouse_no", "仓库名称" },
                        { "error", "删除数量" }
                    },
                    Rows = result
                });
            }
            // The list is re-queried whatever the result count, so removed items disappear.
            OnClickSearch();
        }

        /// <summary>
        /// 库存详情删除
        /// </summary>
        [Command("#mnu_stock_detail_delete")]
        private void OnCommandStockDetailDelete()
        {
            // Only a null result is rejected here; the 500-row limit is checked before the
            // confirmation.
            List<Element> rows = stockSpecList.SelectedRows();
            if (rows == null)
            {
                this.Alert("请选择需要删除的货品");
                return;
            }
            if (rows.Count > 500)
            {
                this.Alert("需要删除的货品不能大于500条");
                return;
            }
            if (!this.Confirm("确定要删除货品吗?"))
            {
                return;
            }
            // Each checked row contributes a spec_id and defect pair, so one spec with and without
            // defect gives two entries.
            List<Dictionary<String, Object>> specInfoList = new List<Dictionary<string, object>>();
            this.ForEach((Element element) =>
            {
                int specId = element.GetData("spec_id", 0);
                int defect = element.GetData("defect", 0);
                Dictionary<String, Object> specInfo = new Dictionary<string, object>();
                specInfo["spec_id"] = specId;
                specInfo["defect"] = defect;
                specInfoList.Add(specInfo);
            }, "#stock_spec_list>tr:checked");
            // Warehouses are checked only after the user has confirmed, so an empty selection
            // alerts after agreement.
            int[] warehouseIds = (int[])this.Q("[qp='warehouse_id']").Value;
            if (warehouseIds == null || warehouseIds.Length == 0)
            {
                this.Alert("仓库不能为空，请选择！");
                return;
            }
            List<int> ids = new List<int>(warehouseIds);
            // The delete covers every pair in every selected warehouse in one call; returned rows
            // are shown with their spec_no and error text.
            RowSet rowSet = DB.Rows("wms.StockSpec.delGoodsBySpec", ids, specInfoList);
            if (rowSet.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "已删除库存为0的仓库信息",
                    Key = "warehouse_id",
                    Head = new TupleList {
                        { "spec_no", "货品信息" },
                        { "error", "错误日志" }
                    },
                    Rows = rowSet
                });
            }
            // The main list is searched again so deleted rows vanish.
            OnClickSearch();
        }

        /// <summary>
        /// 改变合计字段
        /// </summary>
        /// <param name="e"></param>
        [LostFocus("[qp=field] > popup")]
        private void OnLostFocusTotalChange(Element e)
        {
            // Compares the saved field type with the value now in the bar and writes only on
            // change, so SetNoSaveLog runs only for real edits.
            int queryType = DB.Cfg.Get("stock_detail_query_type", 0);

            object curQueryType = this.ToQueryParam(".flat_bar", "[qp]").GetValue("field", 0);
            if (queryType != curQueryType.ToInteger())
            {
                DB.Cfg.SetNoSaveLog("stock_detail_query_type", curQueryType);
            }
        }

        /// <summary>
        /// 加载货品属性
        /// </summary>
        /// <param name="e"></param>
        [GotFocus("widget[delay_fill]")]
        private void OnLoadGoodsSpecProp(Element e)
        {
            // Fills the widget on first focus, passing SPEC_PROP and its src attribute (default
            // 0).
            e.FillDelay(CustomAttrType.SPEC_PROP, e.AttrInt("src", 0));
        }

        /// <summary>
        /// 关闭时调用
        /// </summary>
        protected override void OnUnload()
        {
            // Dropping the header map is the only cleanup done on close.
            specCustHeaders = null;
        }

        [SelectChanged("#stock_num_type,#subscribe_num_type,#available_num_type,#purchase_num_type")]
        private void OnSelectChange(Element e)
        {
            // Each of the four number-type selects owns a div whose id is its own id plus _div.
            // Value 6 reveals that div and any other value hides it; for example, stock_num_type
            // set to 6 shows stock_num_type_div. OnClickSearch validates the range only under
            // value 6.
            int newValue = e.IntegerValue;
            String eid = e.Attr("id").ToString();
            String divid = eid + "_div";
            if (newValue != 6)
            {
                Q("#" + divid).SetAttr("hidden");
            }
            else
            {
                Q("#" + divid).RemoveAttr("hidden");
            }
        }

        /// <summary>
        /// 仓库改变时, 改变仓区为对应仓库的仓区
        /// </summary>
        [SelectChanged("#warehouse_list")]
        private void OnWarehouseChange()
        {
            // Saves the new selection at once so the next window load restores it, then reloads
            // the zones for it.
            String warehouseIds = GetWarehouseIds();
            LDB.Cfg["stock_other_query_sel_warehouse"] = warehouseIds;
            LoadZoneList(warehouseIds);
        }

        // 按照仓库id查询对应的仓区
        private void LoadZoneList(String warehouseIds)
        {
            // A single id loads that warehouse's zones; an empty string or a comma-joined list
            // falls back to -1. For example, "3" binds the zones of 3, while "3,5" binds -1.
            if (!warehouseIds.Equals(String.Empty) && (!warehouseIds.Contains(",")))
            {
                Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseIds);
            }
            else
            {
                // 全部仓区
                Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", -1);
            }
            // DbRefresh runs after DbBindSelect so the options reload with the new argument.
            Q("#zone_list").DbRefresh();
        }
        // 重置仓区
        private void ResetZoneList()
        {
            // 仓区
            Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", -1);
            // Same binding as the fallback branch of LoadZoneList, used after the filter bar is
            // cleared.
            Q("#zone_list").DbRefresh();
        }

        /// <summary>
        /// 点击商品列表
        /// </summary>
        [ClickTR("#stock_spec_list")]
        private void OnClickGoodsList()
        {
            // Reads the checked row rather than the click target; with no checked row, no tab is
            // bound.
            Element element = Q("#stock_spec_list>tr:checked");
            if (element == null) return;
            int specId = element.GetData("spec_id", 0);
            String warehouseIds = GetWarehouseIds();
            // defect is read as a number and passed on as a bool, true when greater than 0.
            int invalid = element.GetData("defect", 0);
            // BindTab calls OnBindTab with the tab name and element, followed by recId, specId,
            // the comma-joined warehouse ids and the defect flag.
            this.BindTab("#bottom_tabs", this.OnBindTab, element.RecId(), specId, warehouseIds, invalid > 0);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Switching bottom tabs reuses the row-click handler, so the newly shown tab is bound
            // for the checked row.
            this.OnClickGoodsList();
        }

        private int GetWarehouseId()
        {
            int[] warehouseIDs = (int[])this.Q("[qp='warehouse_id']").Value;
            int warehouseId = 0;
            // Returns 0 unless exactly one non-negative warehouse is selected; null, multiple or
            // negative selections all map to 0, which the purchase handlers pass on.
            if (warehouseIDs == null || warehouseIDs.Length != 1 || warehouseIDs[0] < 0)
            {
                // 选中所有仓库
                warehouseId = 0;
            }
            else
            {
                warehouseId = warehouseIDs[0];
            }
            return warehouseId;
        }

        private int GetFirstWarehouseId()
        {
            int[] warehouseIDs = (int[])this.Q("[qp='warehouse_id']").Value;
            int warehouseId = 0;
            // With nothing selected, falls back to the value of the first option in the warehouse
            // list; otherwise takes the first selected id even when several are selected.
            if (warehouseIDs == null || warehouseIDs.Length == 0)
            {
                warehouseId = Q("#warehouse_list").Q("option").Attr("value").ToInteger();
            }
            else
            {
                warehouseId = warehouseIDs[0];
            }
            return warehouseId;
        }

        private String GetWarehouseIds()
        {
            int[] warehouseIDs = (int[])this.Q("[qp='warehouse_id']").Value;
            String warehouseIds = String.Empty;
            if (warehouseIDs != null)
            {
                // Joins ids with commas, so [3, 5] gives "3,5"; null gives an empty string, which
                // LoadZoneList treats as all zones.
                warehouseIds = String.Join(",", warehouseIDs);
            }

            return warehouseIds;
        }

        /// <summary>
        /// 绑定tab
        /// </summary>
        /// <param name="name">tab名称</param>
        /// <param name="el"></param>
        /// <param name="recId"></param>
        /// <param name="specId"></param>
        /// <param name="warehouseIds"></param>
        /// <param name="defect"></param>
        private void OnBindTab(string name, Element el, int recId, int specId, string warehouseIds, bool defect)
        {
            // Binds only the tab named by name. Most cases pass specId, the warehouse id string
            // and defect, and the cases below that take other arguments are noted where they
            // differ.
            switch (name)
            {
                // 库位库存
                case "goods_position_stock":
                    el.Q("#goods_position_stock_list").DbBind("wms.StockSpec.getPositionStockBySpecIDAdapter"
                    , specId, warehouseIds, defect);
                    break;
                // 仓库库存
                case "warehouse_stock":
                    // The warehouse stock tab also takes the current #status value as a fourth
                    // argument.
                    int status = Q("#status").GetValue().ToInteger();
                    el.Q("#warehouse_stock_list").DbBind("wms.StockSpec.getStockBySpecIDAdapterExt"
                    , specId, warehouseIds, defect, status);
                    break;
                // 从明细获取
                case "goods_stock_detail":
                    el.Q("#goods_stock_detail_list").DbBind("wms.StockSpec.detailStockGetPositionAdapter"
                    , specId, warehouseIds, defect);
                    break;
                // 警戒库存
                case "alarm_stock_spec":
                    el.Q("#alarm_stock_spec_list").DbBind("wms.StockSpec.getRealBatchAlarmAdapter"
                        , specId, warehouseIds, defect);
                    break;
                // 销售
                case "selling_detail":
                    // The selling tab is the only one bound with DbPageBind.
                    el.Q("#selling_detail_list").DbPageBind("wms.StockSpec.sellingStockSpecWithNumAdapter"
                    , specId, warehouseIds, defect);
                    break;
                // 采购
                case "purchasing_detail":
                    // The purchasing tab is bound without the defect argument.
                    el.Q("#purchasing_detail_list").DbBind("wms.StockSpec.purchasingStockSpecAdapter"
                    , specId, warehouseIds);
                    // When the old-purchase setting is off, the stocked-in, lacking and returned
                    // quantity columns are hidden.
                    if (!this.isToOldPurchase)
                    {
                        // 隐藏- 已入库数量，欠货数量， 退货数量
                        Q("[hf='actual_stockin_num']").SetStyleAttr("display", "none", true);
                        Q("[hf='lack_num']").SetStyleAttr("display", "none", true);

                        Q("[hf='return_stockout_num']").SetStyleAttr("display", "none", true);
                    }

                    break;
                // 退货
                case "returning_detail":
                    // The returning tab binds nothing.
                    break;
                // 调拨
                case "transfering_detail":
                    el.Q("#transfering_detail_list").DbBind("wms.StockSpec.transferingStockSpecAdapter"
                    , specId, warehouseIds, defect);
                    break;
                //API货品
                case "api_goodsspec":
                    // API goods take a fixed true as the second argument instead of warehouses and
                    // defect.
                    el.Q("#api_goodsspec_list").DbBind("goods.ApiGoods.getBySpecId", specId, true);
                    break;
                case "goods_zone_stock":
                    // The caption is reset from the option matching tabZoneQueryMode, so the
                    // button shows the mode last chosen in OnClickZoneQueryMode.
                    Q("#btn_zone_query_type").SetText(Q(String.Format("#opt_zone_query_mode>option[mode={0}]", this.tabZoneQueryMode)).GetText(), true);

                    String zoneProExc = "wms.StockSpec.detailStockGetZone";
                    // Mode 1 selects the alternative zone adapter; any other mode uses the default
                    // one.
                    if (this.tabZoneQueryMode == 1)
                    {
                        zoneProExc = "wms.StockSpec.detailStockGetZoneGBE";
                    }

                    el.Q("#goods_zone_stock_list").DbBind(zoneProExc, specId, warehouseIds, defect);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 切换库存统计模式
        /// </summary>
        [MouseClick("#opt_zone_query_mode>option")]
        private void OnClickZoneQueryMode(Element e)
        {
            // A checked main-list row is required; without one the mode is not changed at all, not
            // even the caption.
            Element element = Q("#stock_spec_list>tr:checked");
            if (element == null) return;
            int specId = element.GetData("spec_id", 0);
            String warehouseIds = this.GetWarehouseIds();
            int invalid = element.GetData("defect", 0);

            Q("#btn_zone_query_type").SetText(e.GetText(), true);
            // Stores the mode so OnBindTab uses it the next time the zone tab is bound; AttrInt
            // yields 0 when mode is absent.
            this.tabZoneQueryMode = e.AttrInt("mode", 0);
            String zoneProExc = "wms.StockSpec.detailStockGetZone";
            if (this.tabZoneQueryMode == 1)
            {
                zoneProExc = "wms.StockSpec.detailStockGetZoneGBE";
            }

            // Rebinds the zone list at once with the adapter for the new mode.
            Q("#goods_zone_stock_list").DbBind(zoneProExc, specId, warehouseIds, invalid);
        }

        /// <summary>
        /// 右键设置默认位置
        /// </summary>
        [Command("#mnu_set_default_position")]
        private void OnClickSetDefaultPosition()
        {
            // Both a main-list row and a row in the position stock tab must be checked.
            Element element = Q("#stock_spec_list > tr:checked");
            Element positionTr = Q("#goods_position_stock_list > tr:checked");
            if (element == null)
            {
                Alert("请选择单品");
                return;
            }
            if (positionTr == null)
            {
                Alert("请选择货位");
                return;
            }
            if (this.Confirm("是否要将该货位设置成默认货位？") == false)
            {
                return;
            }

            // spec_id, defect and position_id all come from the position row, not from the
            // main-list row.
            int spec_id = positionTr.GetData("spec_id", 0);
            bool defect = positionTr.GetData("defect", false);
            int position_id = positionTr.GetData("position_id", 0);
            DB.Call("wms.PositionCapacity.setDefaultPosition"
                , spec_id, defect, position_id);

            // Only the position list is refreshed, so the default marker updates without a full
            // search.
            Q("#goods_position_stock_list").DbRefresh();
        }

        /// <summary>
        /// 双击打开API商品
        /// </summary>
        [DblClickTR("#api_goodsspec_list > tr")]
        private void OnDblClickApiGoods(Element tr)
        {
            // Opens the goods page from the row's shop id and its goods and spec ids read as
            // strings.
            if (tr == null) return;
            int shopId = tr.GetData("shop_id", 0);
            var goodsId = tr.Field("goods_id").StringValue;
            var specId = tr.Field("spec_id").StringValue;
            GoodsFacade.LaunchGoodsPage(this, shopId, goodsId, specId);
        }

        /// <summary>
        /// 点击清除 清除查询条件
        /// </summary>
        [MouseClick("[class=clear_search]")]
        private void OnClickClearSearch()
        {
            // Clears first and then searches, so the list reflects the reset filters.
            ClearConditions();
            OnClickSearch();
        }
        /// <summary>
        /// 清除查询条件
        /// </summary>
        /// 
        private void ClearConditions()
        {
            // Finds the filter bar through the clear button's parent; if either is missing,
            // nothing is reset.
            Element element = Q(".clear_search");
            if (element == null)
                return;
            var flat = element.SelectParent(".flat_bar");
            if (flat == null)
                return;
            // Every [qp] element without keep_qp is reset to its defval attribute, or to an empty
            // string when it has none, and loses its not_empty attribute.
            var qps = flat.FindAll("[qp]:not([keep_qp])");
            foreach (var e in qps)
            {
                String defVal = String.Empty;
                var val = e.Attr("defval");
                if (val != null)
                    defVal = val;
                e.SetValue(defVal);
                e.RemoveAttr("not_empty");
            }
            // The hq attribute is removed from the .more_search block if one exists.
            var moreSearch = flat.FindFirst(".more_search");
            if (moreSearch != null)
                moreSearch.RemoveAttr("hq");

            // Zones return to the all-zone list because the warehouse selection may have been
            // cleared.
            ResetZoneList();
        }

        /// <summary>
        /// 点击搜索
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Any input marked invalid blocks the search before the range checks run.
            if (Exists("#low_num[invalid],#available_num[invalid],#purchase_num[invalid]"))
            {
                Alert("录入数字不是有效数字");
                return;
            }
            bool prohibit = false;
            string prohibitDescription = string.Empty;
            // For each number type set to 6, the lower bound must not exceed the upper bound, and
            // only the first failing check is reported. For example, low_num 10 with low_num_to 5
            // under type 6 gives the 库存数量 message.
            if (Q("#stock_num_type").IntegerValue == 6 && Q("#low_num").IntegerValue > Q("#low_num_to").IntegerValue)
            {
                prohibitDescription = "库存数量";
                prohibit = true;
            }
            else if (Q("#subscribe_num_type").IntegerValue == 6 && Q("#subscribe_low_num").IntegerValue > Q("#subscribe_low_num_to").IntegerValue)
            {
                prohibitDescription = "预订单量";
                prohibit = true;
            }
            else if (Q("#available_num_type").IntegerValue == 6 && Q("#available_num").IntegerValue > Q("#available_low_num_to").IntegerValue)
            {
                prohibitDescription = "可发货库存";
                prohibit = true;
            }
            else if (Q("#purchase_num_type").IntegerValue == 6 && Q("#purchase_num").IntegerValue > Q("#purchase_low_num_to").IntegerValue)
            {
                prohibitDescription = "采购在途量";
                prohibit = true;
            }

            if (prohibit)
            {
                Alert(prohibitDescription + "非法输入");
                return;
            }

            // Both dictionaries are built from the filter bar at this moment; totalParams is what
            // OnClickTotal sends later.
            this.queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            this.totalParams = this.ToQueryParam(".flat_bar", "[qp]");

            // By default the bind runs inside DB.Protect with message_pump_delay_exec_time
            // (default 300000); enabling not_use_message_pump_delay skips that wrapper.
            if (DB.Cfg.Get("not_use_message_pump_delay", false))
            {
                stockSpecList.DbPageBind2("wms.StockSpec.detailQuery", specCustHeaders, queryParams);
            }
            else
            {
                using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)))
                {
                    stockSpecList.DbPageBind2("wms.StockSpec.detailQuery", specCustHeaders, queryParams);
                }
            }

            // The selection is saved and copied into warehouseIDs only after the bind, so flag and
            // remark edits treat it as the searched warehouses.
            String warehouseIds = GetWarehouseIds();
            LDB.Cfg["stock_other_query_sel_warehouse"] = warehouseIds;

            warehouseIDs = (int[])this.Q("[qp='warehouse_id']").Value;
            // Totals are collapsed rather than recomputed; they are fetched on demand for the new
            // parameters.
            this.RefTotal();
            this.Update(true);
        }

        /// <summary>
        /// 点击批量查询-商家编码
        /// 点击批量查询-货品编码
        /// 点击批量查询-货品简称
        /// </summary>
        [MouseClick("#btn_search_by_spec_no,#btn_search_by_goods_no,#btn_search_by_short_name")]
        private void OnClickSearchByShortName(Element e)
        {
            // The clicked button's id chooses the import title, column name, per-value length
            // limit and the no_list_type sent to the query; all three buttons share the 3000-row
            // cap.
            String id = e.Attr("id");

            String title = String.Empty;
            String columnName = String.Empty;
            int maxCharCount = 0;
            int maxRowCount = 3000;
            String noListType = String.Empty;

            switch (id)
            {
                case "btn_search_by_spec_no":
                    title = "导入商家编码";
                    columnName = "商家编码";
                    // Spec and goods codes allow up to 39 characters and short names up to 254.
                    maxCharCount = 39;
                    noListType = "spec_no";
                    break;
                case "btn_search_by_goods_no":
                    title = "导入货品编码";
                    columnName = "货品编码";
                    maxCharCount = 39;
                    noListType = "goods_no";
                    break;
                case "btn_search_by_short_name":
                    title = "导入货品简称";
                    columnName = "货品简称";
                    maxCharCount = 254;
                    noListType = "short_name";
                    break;
                // Any other id leaves an empty title and type and a length limit of 0.
                default:
                    break;
            }

            // 单列导入
            ExcelColumnImportParams param = new ExcelColumnImportParams()
            {
                Title = title,
                ColumnName = columnName,
                MaxCharCount = maxCharCount,
                MaxRowCount = maxRowCount,
            };
            // Only a confirmed import runs the query; ColumnData is read from the same param
            // object after the dialog closes.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                Dictionary<string, Object> qp = this.ToQueryParam(".flat_bar", "[qp]");

                String warehouseIds = GetWarehouseIds();
                LDB.Cfg["stock_other_query_sel_warehouse"] = warehouseIds;

                warehouseIDs = (int[])this.Q("[qp='warehouse_id']").Value;

                // The query receives the imported list together with the current filters, and
                // no_list_type names which field the list matches.
                qp["no_list_type"] = noListType;

                // 查询相关商家编码
                stockSpecList.DbPageBind2("wms.StockSpec.detailQuery", specCustHeaders, qp, param.ColumnData);
                // Totals get the same parameters plus the imported list under queryNOs; RefTotal
                // only collapses the total area until the next click.
                this.totalParams = qp;
                this.totalParams["queryNOs"] = param.ColumnData;
                this.RefTotal();
            }
        }

        /// <summary>
        /// 快速采购
        /// </summary>
        [Command("#mnu_quick_purchase")]
        private void OnQuickPurchase()
        {
            // The warehouse is 0 unless exactly one warehouse is selected.
            int warehouseId = GetWarehouseId();
            int providerId = Q("[qp=provider_id]").IntegerValue;
            // A negative provider selection is treated as 0, meaning no provider chosen in the
            // bar.
            if (providerId < 0)
            {
                providerId = 0;
            }
            if (!Exists("#stock_spec_list>tr:checked"))
            {
                Alert("请选择要采购的货品");
                return;
            }
            Dictionary<int, Decimal> specInfo = new Dictionary<int, decimal>();
            ForEach((Element element) =>
            {
                int specId = element.GetData("spec_id", 0);
                // With no provider in the bar, the first checked row that has both a positive
                // provider_id and a provider name supplies it; later rows cannot replace it
                // because providerId is then nonzero.
                if (providerId == 0)
                {
                    int curProviderId = element.GetData("provider_id", 0);
                    String providerName = element.Field("provider_name").StringValue;
                    if (!String.IsNullOrEmpty(providerName) && curProviderId > 0)
                    {
                        providerId = curProviderId;
                    }
                }
                // Each spec starts at quantity 1, and a spec that appears on two checked rows,
                // such as its defect and non-defect rows, becomes one entry.
                specInfo[specId] = 1;
            }, "#stock_spec_list>tr:checked");

            PurchaseOrderParam purchaseOrderParam = new PurchaseOrderParam
            {
                specInfo = specInfo,
                providerID = providerId,
                warehouseID = warehouseId
            };
            this.DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, purchaseOrderParam);
        }

        /// <summary>
        /// 右键采购退货
        /// </summary>
        [Command("#mnu_purchase_return")]
        private void OnQuickPurchaseReturn()
        {
            // Same setup as quick purchase, except the provider comes only from the filter bar.
            int warehouseId = GetWarehouseId();
            int providerId = Q("[qp=provider_id]").IntegerValue;
            if (providerId < 0)
            {
                providerId = 0;
            }
            if (!Exists("#stock_spec_list>tr:checked"))
            {
                Alert("请选择要采购退货的货品");
                return;
            }
            Dictionary<int, Decimal> specInfo = new Dictionary<int, decimal>();
            ForEach((Element element) =>
            {
                int specId = element.GetData("spec_id", 0);
                specInfo[specId] = 1;
            }, "#stock_spec_list>tr:checked");

            PurchaseOrderReturnParam purchaseOrderReturnParam = new PurchaseOrderReturnParam
            {
                specInfo = specInfo,
                providerID = providerId,
                warehouseID = warehouseId
            };
            this.DoModal<PurchaseReturnNewWindow, PurchaseOrderReturnParam>(null, purchaseOrderReturnParam);

        }

        /// <summary>
        /// 右键采购明细
        /// </summary>
        [Command("#mnu_purchase_detail")]
        private void OnCommandPurchaseDetail()
        {
            // A spec_id that reads as 0 is treated as no selection.
            int specId = Q("#stock_spec_list > tr:checked").GetData("spec_id", 0);
            if (specId == 0)
            {
                Alert("请选择单品");
                return;
            }
            // Passes type 1, the spec and the comma-joined warehouse ids to the detail window as
            // one dictionary.
            Dictionary<String, Object> param = new Dictionary<String, Object>() { { "specId", specId }, { "type", 1 }, { "warehouseIds", GetWarehouseIds() } };
            this.DoModal<SpecDetailTypeWindow, Dictionary<String, Object>>(null, param);
        }

        /// <summary>
        /// 库存调整
        /// </summary>
        [Command("#mnu_stock_change")]
        private void OnCommandStockChange()
        {
            Element element = Q("#stock_spec_list > tr:checked");
            if (element == null)
            {
                return;
            }

            int spec_id = element.GetData("spec_id", 0);
            bool defect = element.GetData("defect", false);
            // The adjustment uses the first selected warehouse, or the first listed warehouse when
            // none is selected.
            StockChangeParams param = new StockChangeParams() { SpecId = spec_id, Defect = defect, WarehouseId = GetFirstWarehouseId() };
            this.DoModal<StockChangeWindow, StockChangeParams>(null, param);
        }

        /// <summary>
        /// 右键销售明细
        /// </summary>
        [Command("#mnu_stockout_sales")]
        private void OnCommandStockoutSales()
        {
            Element element = Q("#stock_spec_list > tr:checked");
            if (element == null)
            {
                return;
            }
            // The spec number string is the only thing passed to the sales detail window.
            Object specNo = element.Field("spec_no").StringValue;
            this.DoModal<StockSalesDetailWindow, Object>(null, specNo);
        }

        /// <summary>
        /// 点击统计区域
        /// </summary> 
        [MouseUp("#total_click")]
        private void OnClickTotal()
        {
            // Shows the total info and the more link in place of the clickable placeholder, the
            // reverse of RefTotal.
            Q("#total_click").SetStyleAttr("display", "none", true);
            Q("#total_info").SetStyleAttr("display", "inline", true);
            Q("#more").SetStyleAttr("display", "inline", true);

            // When #total_count is 0, all three headline totals are shown as zero without a query.
            if (Q("#total_count").IntegerValue == 0)
            {
                Q("#total_stock").SetValue(ModelUtils.ToGoodsNum(0), true);
                Q("#total_price_cost").SetValue(ModelUtils.ToAmount(0), true);
                Q("#total_retail_price").SetValue(ModelUtils.ToAmount(0), true);
                return;
            }
            // totalParams holds the parameters of the last search, including queryNOs after a
            // batch or return-rate search.
            var totalRow = (IDictionary<string, object>)DB.Call("wms.StockSpec.queryTotalStockInfo", totalParams);

            // A null stock total means no data, so the headline values are shown as zero.
            if (totalRow["total_stock_num"] == null)
            {
                Q("#total_stock").SetValue(ModelUtils.ToGoodsNum(0), true);
                Q("#total_price_cost").SetValue(ModelUtils.ToAmount(0), true);
                Q("#total_retail_price").SetValue(ModelUtils.ToAmount(0), true);
                return;
            }
            // A null cost or retail total is shown as 无权限 rather than zero.
            Q("#total_stock").SetValue(ModelUtils.ToAmount(totalRow["total_stock_num"]), true);
            if (totalRow["total_stock_cost"] != null)
            {
                Q("#total_price_cost").SetValue(ModelUtils.ToAmount(totalRow["total_stock_cost"]), true);
            }
            else
            {
                Q("#total_price_cost").SetValue("无权限", true);
            }
            if (totalRow["total_stock_retail_price"] != null)
            {
                Q("#total_retail_price").SetValue(ModelUtils.ToAmount(totalRow["total_stock_retail_price"]), true);
            }
            else
            {
                Q("#total_retail_price").SetValue("无权限", true);
            }
            // The three in-transit costs follow the same rule where null shows 无权限; the quantities
            // and retail prices are formatted directly.
            string total_purchase_cost, total_transfer_cost, total_refund_onway_cost;
            total_purchase_cost = totalRow["total_purchase_cost"] != null ? ModelUtils.ToAmount(totalRow["total_purchase_cost"]) : "无权限";
            total_transfer_cost = totalRow["total_transfer_cost"] != null ? ModelUtils.ToAmount(totalRow["total_transfer_cost"]) : "无权限";
            total_refund_onway_cost = totalRow["total_refund_onway_cost"] != null ? ModelUtils.ToAmount(totalRow["total_refund_onway_cost"]) : "无权限";
            // total_volume is divided by 1000000 before formatting, so 2500000 becomes 2.5.
            Q("#more_total_info").SetValue(
            String.Format("采购在途:{0} 采购在途总成本:{1} 采购在途总零售价:{2} \r\r" +
"调拨在途:{3} 调拨在途总成本:{4} 调拨在途总零售价:{5} \r\r" +
"退货在途:{6} 退货在途总成本:{7} 退货在途总零售价:{8} \r\r" +
"总体积:{9} 可发库存:{10}  未发货订单总数:{11} "
            , ModelUtils.ToGoodsNum(totalRow["total_purchase_num"])
            , total_purchase_cost
            , ModelUtils.ToAmount(totalRow["total_purchase_retail_price"])
            , ModelUtils.ToGoodsNum(totalRow["total_transfer_num"])
            , total_transfer_cost
            , ModelUtils.ToAmount(totalRow["total_transfer_retail_price"])
            , ModelUtils.ToGoodsNum(totalRow["total_refund_onway_num"])
            , total_refund_onway_cost
            , ModelUtils.ToAmount(totalRow["total_refund_onway_retail_price"])
            , ModelUtils.ToAmount(totalRow["total_volume"].ToDecimal(0) / 1000000)
            , ModelUtils.ToGoodsNum(totalRow["total_avaliable_num"])
            , ModelUtils.ToGoodsNum(totalRow["total_sending_num"])
            ), true);
        }

        /// <summary>
        /// 刷新合计栏
        /// </summary>
        private void RefTotal()
        {
            // Collapses the totals to the clickable placeholder and clears the headline values, so
            // figures from an earlier search are not left on screen.
            Q("#total_click").SetStyleAttr("display", "inline", true);
            Q("#total_info").SetStyleAttr("display", "none", true);
            Q("#more").SetStyleAttr("display", "none", true);

            Q("#total_stock").SetValue(String.Empty, true);
            Q("#total_price_cost").SetValue(String.Empty, true);
            Q("#total_retail_price").SetValue(String.Empty, true);
        }

        /// <summary>
        /// 双击弹出修改单个单品警戒库存信息
        /// </summary>
        /// <param name="e"></param>
        [DblClickTR("#alarm_stock_spec_list")]
        private void OnDClickChgAlarmStock(Element e)
        {
            // The checked alarm row is read again instead of using the event element.
            Element wmsStockElement = Q("#alarm_stock_spec_list > tr:checked");
            if (wmsStockElement == null)
            {
                Alert("请选择要修改警戒库存的单品");
                return;
            }
            Int64 recId = wmsStockElement.LongRecId();
            // The window receives the row's long record id, and the list is refreshed only when
            // the dialog returns IDOK.
            if (this.DoModal<SpecChgAlarmStockWindow, Int64>(null, recId) == IDOK)
            {
                Q("#alarm_stock_spec_list").DbRefresh();
            }
        }

        /// <summary>
        /// 修改标记
        /// </summary>
        [Command("#mnu_chg_flag > li")]
        private void OnChgFlag(Element e)
        {
            // A command from something other than an li item resets that element's value to 0 and
            // stops.
            if (e.TagName != "li")
            {
                e.SetValue(0, true);
                return;
            }
            List<int> warehouseIdList;
            // Starts from the warehouses of the last search, or an empty list when no search has
            // stored any.
            if (warehouseIDs != null)
            {
                warehouseIdList = new List<int>(warehouseIDs);
            }
            else
            {
                warehouseIdList = new List<int>();
            }
            List<int> specList = new List<int>();
            List<Boolean> defectList = new List<bool>();
            List<Element> rows_selected = A("#stock_spec_list > tr:checked");
            String confirmText = "确定要修改标记吗?";
            if (rows_selected.Count == 0)
            {
                this.Alert("请选择要修改的货品");
                return;
            }
            foreach (var row in rows_selected)
            {
                specList.Add(row.GetData("spec_id", 0));
                defectList.Add(row.GetData("defect", false));
            }
            // For one row, the warehouses are resolved per spec by getWarehousesForFlag and
            // replace the search list; an empty result, such as a cancelled selection, aborts.
            if (rows_selected.Count == 1)
            {
                warehouseIdList = this.getWarehousesForFlag(specList[0], defectList[0]);
                if (warehouseIdList.Count == 0)
                {
                    return;
                }
            }
            else if (rows_selected.Count > 1 && rows_selected.Count <= 500)
            {
                // For 2 to 500 rows, the searched warehouses are used as they are, and the confirm
                // text names the scope: one warehouse, all permitted warehouses (empty list), or
                // several.
                if (warehouseIdList.Count == 1)
                {
                    confirmText = "确定要修改单个仓库的标记吗？";
                }
                else if (warehouseIdList.Count == 0)
                {
                    confirmText = "确定要修改所有有权限仓库的标记吗？";
                }
                else if (warehouseIdList.Count > 1)
                {
                    confirmText = "确定要修改多个仓库的标记吗？";
                }
            }
            else if (rows_selected.Count > 500)
            {
                // More than 500 rows is refused before any confirmation.
                this.Alert("一次性修改库存货品标记不得超过500条!");
                return;
            }

            if (!this.Confirm(confirmText))
            {
                return;
            }
            // The li's value attribute is the flag id, defaulting to 0.
            int flagId = e.AttrInt("value", 0);
            DB.Call("wms.StockSpec.chgFlagOfStockDetails", warehouseIdList, specList, defectList, flagId);
            // Styles are applied on screen after the call, so the rows show the new flag without a
            // new query.
            this.setFlagStyle(rows_selected, flagId);
        }
        /// <summary>
        /// 修改备注
        /// </summary>
        [Command("#mnu_stock_modify_remark")]
        private void OnCommandModifyRemark()
        {
            // Remark edits take two paths. A single row resolves its warehouse and prefills the
            // existing remark. Several rows require the current selection to equal a single
            // searched warehouse.
            int warehouseId = 0;
            int specId = 0;
            bool defect = false;
            String remark = String.Empty;
            List<long> rowIds = stockSpecList.SelectedLongRowsId();
            List<Element> rows_selected = A("#stock_spec_list > tr:checked");
            if (rowIds.Count == 0)
            {
                this.Alert("请选择要修改的货品");
                return;
            }
            if (rowIds.Count == 1)
            {
                specId = rows_selected[0].GetData("spec_id", 0);
                defect = rows_selected[0].GetData("defect", false);
                // getWarehouse returns 0 when no warehouse is found or the selection dialog is
                // cancelled, and that ends the edit.
                warehouseId = this.getWarehouse(specId, defect);
                if (warehouseId == 0)
                {
                    return;
                }
                // The existing remark for that warehouse, spec and defect prefills the input,
                // defaulting to empty.
                var row = DB.Row("wms.StockSpec.get", warehouseId, specId, defect);
                remark = row.GetValue("remark", String.Empty).ToString();
            }
            else if (rowIds.Count > 1)
            {
                int[] curWarehouseIds = (int[])this.Q("[qp='warehouse_id']").Value;

                // A batch edit needs exactly one warehouse both in the bar now and at the last
                // search, and the two must match; otherwise the user is told to choose one
                // warehouse and search.
                if (curWarehouseIds != null && warehouseIDs != null && curWarehouseIds.Length == 1 && warehouseIDs.Length == 1 && curWarehouseIds[0] == warehouseIDs[0])
                {
                    warehouseId = curWarehouseIds[0];
                }
                else
                {
                    Alert("若进行批量修改，请选择单一仓库并执行搜索！");
                    return;
                }
            }

            TextInput input = new TextInput()
            {
                Title = "备注:",
                Value = remark,
                Wide = true
            };
            // Nothing is written unless the input dialog returns IDOK.
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK)
            {
                if (rowIds.Count == 1)
                {
                    // A single edit targets one warehouse, spec and defect; a batch edit passes
                    // the selected long row ids.
                    DB.Exec("wms.StockSpec.updateRemarkOfStockDetail", warehouseId, specId, defect, input.Value);
                }
                else
                {
                    DB.Exec("wms.StockSpec.updateRemark", rowIds, input.Value);
                }
                // Displayed rows change only when the edited warehouse was part of the last
                // search, or when no search warehouses are stored. For example, editing warehouse
                // 7 after a search over 3 and 5 saves the remark but leaves the shown text.
                if (warehouseIDs != null)
                {
                    ArrayList wareIds = new ArrayList(warehouseIDs);
                    if (wareIds.Contains(warehouseId))
                    {
                        rows_selected.ForEach((Element element) =>
                        {
                            element.Field("remark").SetValue(input.Value, true);
                        });
                    }
                }
                else
                {
                    rows_selected.ForEach((Element element) =>
                    {
                        element.Field("remark").SetValue(input.Value, true);
                    });
                }
            }
        }

        private int getWarehouse(int specId, bool defect)
        {
            int[] curWarehouseIds = (int[])this.Q("[qp='warehouse_id']").Value;
            // Returns the searched warehouse directly when it is the single, unchanged selection;
            // otherwise asks which warehouses hold this spec and defect.
            if (curWarehouseIds != null && warehouseIDs != null && curWarehouseIds.Length == 1 && warehouseIDs.Length == 1 && curWarehouseIds[0] == warehouseIDs[0])
            {
                return curWarehouseIds[0];
            }

            RowSet warehouseRows = DB.Rows("setting.Warehouse.queryWarehouseListForSpec", specId, defect);
            int result = 0;
            // With several candidates, the user picks one in SelectWarehouseWindow; cancelling
            // leaves 0.
            if (warehouseRows.Count > 1)
            {
                SelectWarehouseParams param = new SelectWarehouseParams() { SpecId = specId, Defect = defect };
                if (this.DoModal<SelectWarehouseWindow, SelectWarehouseParams>(null, param) == IDOK)
                {
                    result = param.WarehouseId;
                }
            }
            else if (warehouseRows.Count == 1)
            {
                // A single warehouse row is read directly. No rows leaves the result at 0.
                result = (int)warehouseRows[0].GetValue("warehouse_id", 0);
            }
            return result;
        }

        private List<int> getWarehousesForFlag(int specId, bool defect)
        {
            List<int> result = new List<int>();
            int[] curWarehouseIds = (int[])this.Q("[qp='warehouse_id']").Value;
            // Same shortcut as getWarehouse: a single, unchanged searched warehouse is returned as
            // a one-item list.
            if (curWarehouseIds != null && warehouseIDs != null && curWarehouseIds.Length == 1 && warehouseIDs.Length == 1 && curWarehouseIds[0] == warehouseIDs[0])
            {
                result.Add(curWarehouseIds[0]);
                return result;
            }

            RowSet warehouseRows = DB.Rows("setting.Warehouse.queryWarehouseListForSpec", specId, defect);
            // Several candidates go to a multi-select window, and every chosen id is added; a
            // cancelled dialog or no matching rows yields an empty list.
            if (warehouseRows.Count > 1)
            {
                SelectWarehouseParams param = new SelectWarehouseParams() { SpecId = specId, Defect = defect };
                if (this.DoModal<MultiSelectWarehouseWindow, SelectWarehouseParams>(null, param) == IDOK)
                {
                    result.AddRange(param.WarehouseIdList);
                }
            }
            else if (warehouseRows.Count == 1)
            {
                result.Add((int)warehouseRows[0].GetValue("warehouse_id", 0));
            }
            return result;
        }

        private void setFlagStyle(List<Element> selectRows, int flagId)
        {
            // A flag with a style row applies that style; no row resets the styles.
            var row = DB.Row("setting.CommonFlag.getFlagStyle", flagId);
            if (row != null)
            {
                String styleText = row.GetValue("style", String.Empty).ToString();
                // The style string has at least six comma-separated parts in a fixed order:
                // background, color, font family, then 1/0 switches for underline, italic and
                // bold. For example, "#fff,#000,Arial,1,0,0" underlines only.
                String[] styles = styleText.Split(',');
                foreach (var element in selectRows)
                {
                    element.SetStyleAttr("background-color", styles[0], true);
                    element.SetStyleAttr("color", styles[1], true);
                    element.SetStyleAttr("font-family", styles[2], true);
                    element.SetStyleAttr("text-decoration", styles[3].Equals("1") ? "underline" : null, true);
                    element.SetStyleAttr("font-style", styles[4].Equals("1") ? "italic" : null, true);
                    element.SetStyleAttr("font-weight", styles[5].Equals("1") ? "bold" : null, true);
                }
            }
            else
            {
                foreach (var element in selectRows)
                {
                    // On reset, rows titled 库存不足 keep red text, and all other style properties
                    // return to default.
                    object title = element.Attr("title");
                    element.SetStyleAttr("background-color", null, true);
                    element.SetStyleAttr("color", title != null && title.ToString().Equals("库存不足") ? "red" : null, true);
                    element.SetStyleAttr("font-family", null, true);
                    element.SetStyleAttr("text-decoration", null, true);
                    element.SetStyleAttr("font-style", null, true);
                    element.SetStyleAttr("font-weight", null, true);
                }
            }
        }


        /// <summary>
        /// 导出库存明细
        /// </summary>
        [Click("#btn_export_new")]
        private void ExportWarehouseGoodsDetail()
        {
            // The export window receives the current filter values, not those of the last search.
            Dictionary<String, Object> queryParam = new Dictionary<string, object>();
            queryParam = this.ToQueryParam(".flat_bar", "[qp]");

            if (this.DoModal<ExportWarehouseGoodsDetailWindow, Dictionary<String, Object>>(null, queryParam) == IDOK)
            {
                return;
            }
        }

        /// <summary>
        /// 右击打开功能页面
        /// </summary>
        [Command("#mnu_open_page")]
        private void OnCommandOpenPage()
        {
            // Uses the selected row of the main list; nothing happens without one.
            Element currentRow = stockSpecList.SelectedRow();
            if (currentRow == null)
            {
                return;
            }
            Int32 specId = currentRow.GetData("spec_id", 0).ToInteger();
            this.DoModal<SelectOpenPageWindow, Int32>(null, specId);
        }


        /// <summary>
        /// 打开采购单
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#purchasing_detail_list > tr:not(.header) > td[field=purchase_no]>text")]
        private void ClickPurchasingListNo(Element e)
        {
            // The clicked text is the purchase number, handed to the main window to reopen the
            // purchase order window filtered by it.
            String purchaseNo = e.Text;
            Dictionary<String, Object> param = new Dictionary<string, object> { { "purchase_no", purchaseNo } };
            Window.FromName("MainWindow").Xcall("ReOpen", "PurchaseOrderMgrWindow", param);
        }

        /// <summary>
        /// 快速采购申请
        /// </summary>
        [Command("#mun_quick_purchase_apply")]
        private void OnCommandQuickPurchaseApply()
        {
            List<Element> rows = stockSpecList.SelectedRows();
            if (rows == null || rows.Count == 0)
            {
                return;
            }
            var numberList = new List<Decimal>();
            var specIdSet = new HashSet<int>();

            // Rows with spec_id 0 are skipped; each other row adds its spec to a set and a
            // quantity of 1 to the number list.
            rows.ForEach(o =>
            {
                int specId = o.GetData("spec_id", 0);
                if (specId == 0)
                {
                    return;
                }
                specIdSet.Add(specId);
                numberList.Add(1);
            });
            List<int> specIds = new List<int>(specIdSet);
            // With no warehouse value, a one-element array holding 0 is used; otherwise the first
            // selected warehouse becomes the applying warehouse.
            var warehouseids = Q("#warehouse_list").Value == null ? new int[1] : (int[])Q("#warehouse_list").Value;
            var applyParams = new PurchaseApplyParams()
            {
                fromType = 1,
                SpecIds = specIds,
                WarehouseId = warehouseids[0],
                ApplicantId = Session.UID(),
                Numbers = numberList,
            };

            this.DoModal<PurchaseApplyWindow, PurchaseApplyParams>(null, applyParams);
        }

        /// <summary>
        /// 跳转到订单页面
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#selling_detail_list > tr:not(.header) > td[field=trade_no]>text")]
        private void OnCommandJump(Element e, MouseArguments evt)
        {
            // Uses the checked visible order row, not the clicked cell. trade_status picks which
            // window the main window reopens, and any unlisted status goes to the general query
            // window.
            Element tr = Q("#selling_detail_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            int tradeStatus = tr.GetData("trade_status", 0).ToInteger();
            Dictionary<String, Object> param = new Dictionary<string, object>();
            param.Add("trade_no", tr.Field("trade_no").StringValue);
            if (tradeStatus == 23)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "TradeExceptionWindow", param);
            }
            else if (tradeStatus == 24)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "PreOrderExchangeWindow", param);
            }
            else if (tradeStatus == 25)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "PreOrderHandingWindow", param);
            }
            else if (tradeStatus == 26)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "PreOrderActivatingWindow", param);
            }
            else if (tradeStatus == 27)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "PreOrderQueueWindow", param);
            }
            else if (tradeStatus == 30)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "TradeCheckWindow", param);
            }
            else if (tradeStatus == 35)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "TradeFaCheckWindow", param);
            }
            else
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "TradeQueryWindow", param);
            }
        }


        [Command("#mnu_turnto_trade_query_page")]
        private void OnCommandBatchJump(Element e)
        {
            // All checked visible rows must share one trade_status, taken from the first row. Only
            // statuses 25, 27, 30 and 35 open a window; any other status does nothing.
            List<Element> tr = Q("#selling_detail_list").FindAll(":root > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            int last_trade_status = 0;
            List<String> trade_no_list = new List<string>();
            foreach (var element in tr)
            {
                trade_no_list.Add(element.Field("trade_no").StringValue);
                if (last_trade_status == 0)
                {
                    last_trade_status = element.GetData("trade_status", 0).ToInteger();
                }
                else if (last_trade_status != element.GetData("trade_status", 0).ToInteger())
                {
                    this.Alert("仅支持相同订单状态单据跳转，请重新选择");
                    return;
                }
            }
            Dictionary<String, Object> param = new Dictionary<string, object>();
            // Trade numbers are passed as one comma-joined string.
            param.Add("trade_no_list", String.Join(",", trade_no_list));
            if (last_trade_status == 25)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "PreOrderHandingWindow", param);
            }
            else if (last_trade_status == 27)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "PreOrderQueueWindow", param);
            }
            else if (last_trade_status == 30)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "TradeCheckWindow", param);
            }
            else if (last_trade_status == 35)
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "TradeFaCheckWindow", param);
            }
        }

        /// <summary>
        /// 右键联系单据买家（旺旺）
        /// </summary>
        [MouseClick("#wang")]
        private void OnCommandWangWang(Element e, MouseArguments evt)
        {
            // Reacts only to clicks on the icon part of the element.
            if (!evt.IsOnIcon)
            {
                return;
            }
            Element tr = Q("#selling_detail_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            // Rows for which FxUtils.isFx is true are refused before the customer lookup.
            if (FxUtils.isFx(tr.GetData("platform_id", 0)))
            {
                Alert("系统供销单不能联系");
                return;
            }
            int customerId = tr.GetData("customer_id", 0);
            if (customerId == 0)
            {
                Alert("系统中不存在该用户");
                return;
            }
            // The contact record is fetched by trade_id; a null row means no such customer.
            var customer = DB.Row("sales.TradeEdit.getWangWang", tr.GetData("trade_id", 0));
            if (customer == null)
            {
                Alert("系统中不存在该用户");
                return;
            }
            String wangwang = customer["wangwang"].ToString();
            int platformId = customer["platform_id"].ToInteger();
            // Platform 9 goes to a separate launcher without the encrypt flag; every other
            // platform passes customer["encrypt"].
            if (platformId == 9)
            {
                Utils.LaunchAliBaBaWangWang(wangwang);
                return;
            }
            Utils.LaunchTaoBaoWangWang(wangwang, customer["encrypt"].ToBool());
        }

        /// <summary>
        /// 右键从线上平台货品打开
        /// </summary>
        /// <param name="e"></param>
        [Command("#mnu_open_api_goods_page")]
        private void OnCommandOpenApiGoodsPage(Element e)
        {
            Element tr = Q("#selling_detail_list > tr:checked");
            // Rows without a positive platform_id are refused as not platform goods.
            if (tr == null || tr.GetData("platform_id", 0) <= 0)
            {
                Alert("请选择线上平台货品");
                return;
            }
            // Looks up the platform goods through the row's sto_id; a null result means the order
            // changed after the list was loaded.
            var apiGoods = (IDictionary<string, object>)DB.Call("sales.TradeQuery.queryApiGoodsByDetailId", tr.GetData("sto_id", 0));
            if (apiGoods == null)
            {
                Alert("订单信息发生变更，请刷新界面重新选择");
                return;
            }
            int shopId = apiGoods["shop_id"].ToInteger();
            String goodsId = apiGoods["goods_id"].ToString();
            String specId = apiGoods["spec_id"].ToString();
            GoodsFacade.LaunchGoodsPage(this, shopId, goodsId, specId);
        }

        /// <summary>
        /// 打开采购提醒窗口
        /// </summary>
        [Click("#btn_open_purchase_stock_warning")]
        private void OnClickOpenPurchaseStockWarning()
        {
            Window.FromName("MainWindow").Xcall("Open", "PurchaseStockWarningWindow");
        }


        /// <summary>
        /// 推送wms
        /// 
        /// </summary>
        [Command("#mnu_push_wms")]
        private void OnUploadWms()
        {
            // Only a null result is rejected; checked rows are then collected into spec_id and
            // defect pairs, as in the delete command.
            List<Element> rows = stockSpecList.SelectedRows();
            if (rows == null)
            {
                this.Alert("请选择需要推送的货品");
                return;
            }

            if (!this.Confirm("确定将所选货品推送到WMS?"))
                return;

            List<Dictionary<String, Object>> specInfoList = new List<Dictionary<string, object>>();
            this.ForEach((Element element) =>
            {
                int specId = element.GetData("spec_id", 0);
                int defect = element.GetData("defect", 0);
                Dictionary<String, Object> specInfo = new Dictionary<string, object>();
                specInfo["spec_id"] = specId;
                specInfo["defect"] = defect;
                specInfoList.Add(specInfo);
            }, "#stock_spec_list>tr:checked");
            // The warehouse check comes after the confirm dialog.
            int[] warehouseIds = (int[])this.Q("[qp='warehouse_id']").Value;
            if (warehouseIds == null || warehouseIds.Length == 0)
            {
                this.Alert("仓库不能为空，请选择！");
                return;
            }
            List<int> ids = new List<int>(warehouseIds);
            // Any returned rows are shown in a result window with warehouse, goods and error
            // columns; an empty result shows a success alert.
            RowSet rowSet = DB.Rows("wms.StockSpec.uploadMultiWareGoodsToWms", ids, specInfoList);
            if (rowSet.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "推送货品结果",
                    Key = "order_id",
                    Head = new TupleList {
                        { "order_name", "仓库" },
                        { "order_no", "货品信息" },
                        { "error", "错误原因" }
                    },
                    Rows = rowSet
                });
            }
            else
            {
                Alert("推送成功");
            }
            // The main list is searched again in both cases.
            OnClickSearch();
        }
    }
}
