/*
 * Runs the purchase-order management window. OnLoad reads settings, prepares the detail tables and
 * sets the first filters from the caller's args, then OnClickSearch binds the paged order list.
 * Clicking a row goes through OnSelectedOrder and BindTab to OnBindTab, which fills the open
 * bottom tab for that order. Most actions read the checked order ids, call a named server
 * procedure through DB.Call, then call RefreshSelectedOrders to rebind only those rows. Failure
 * rows from the server open in an ErrorListWindow kept in errorWin. Sharing prints each order to a
 * timestamp-named PDF and packs the files as base64 into a generated HTML page that is then
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using System.Threading;

using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// The window takes a Dictionary&lt;string, object&gt; as its args. OnLoad reads the keys
    /// purchase_no, status, settle_status and warehouse_id from it. Show passes the same kind of
    /// dictionary when it refocuses or reopens the window.
    /// </summary>
    [Window(View = "purchase/purchase_order/purchase_order_mgr.html", Style = Style.WS_OVERLAPPED, Title = "采购单管理", Width = 900, Height = 600)]
    internal class PurchaseOrderMgrWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// These three header maps are filled once in OnLoad. They are passed on every bind of the
        /// order list, the detail list and the stock-detail list, so those queries return the
        /// user's custom columns. Rebinding without them would drop those columns.
        /// </summary>
        Dictionary<string, string> purchaseOrderCustHeaders;
        Dictionary<string, string> purchaseSpecCustHeaders;
        Dictionary<string, string> countCustHeaders;

        /// <summary>
        /// Holds the error list window that a handler opened most recently; each new failure list
        /// overwrites it. HideErrorList hides it after a check with no failures, and OnUnload ends
        /// it when this window closes.
        /// </summary>
        private ErrorListWindow errorWin; // 错误列表
        /// <summary>
        /// When false, the stock-in and return columns (actual_stockin_num, return_stockout_num,
        /// actual_stockin_count) are hidden again after every search and detail bind. Rebinding can
        /// bring the header cells back, so each bind repeats the hiding.
        /// </summary>
        private bool isToOldPurchase;
        /// <summary>
        /// When true, OnClickSubmit runs a server stock check before it submits and can stop at a
        /// continue or cancel list.
        /// </summary>
        private bool isCheckStock;
        /// <summary>
        /// When false, OnPushToPurchasePlatform keeps only the first selected id, so one order is
        /// pushed per call.
        /// </summary>
        private bool batchPushToPurchasePlatform;
        /// <summary>
        /// Folder for share PDFs and the generated purchase_share.html. deleteSharePdf creates it
        /// if it is missing. The PDFs in it are named by 14-digit timestamps, which deleteSharePdf
        /// and printSharePdf parse as numbers.
        /// </summary>
        private string pdfPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\EShopMaster\\cache\\purchase_pdf";

        /// <summary>
        /// The order of steps matters. The custom header maps are loaded first because the attach2
        /// calls and the first search pass them. The filter controls are filled from args before
        /// OnClickSearch, so the first query already uses those filters. Column hiding runs after
        /// the search, because the search rebinds the list.
        /// </summary>
        protected override void OnLoad()
        {
            purchaseOrderCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_ORDER, "prop", "#prop", string.Empty, true);
            purchaseSpecCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "gs_prop", "#gs_prop", string.Empty, true);
            countCustHeaders = ControlUtils.LoadCustomCountName(this, string.Empty, true, true);
            // This overload takes purchaseSpecCustHeaders as its first argument and its return
            // value is ignored. It therefore works through the same dictionary that the detail
            // list is attached and bound with.
            ControlUtils.LoadCustomPropName(purchaseSpecCustHeaders, this, CustomAttrType.PURCHASE_GOODS_PROP, "prop", "#spec_prop", string.Empty, true);

            // One batch read fetches all seven settings. Each later GetValue falls back to false
            // when its key is missing, so an absent setting acts as "off".
            IDictionary<string, object> cfgs = DB.Cfg.GetBatch("purchase_return_stockin_to_old_purchase",
                                                            "batch_push_to_1688_purchase_platform", "purchase_subscribe_stockin_of_jd",
                                                            "purchase_sku_arrive_time", "purchase_order_alloc_multiple_warehouses",
                                                            "sc_open", "purchase_order_check_stock_start");

            isToOldPurchase = cfgs.GetValue("purchase_return_stockin_to_old_purchase", false).ToBool();
            isCheckStock = cfgs.GetValue("purchase_order_check_stock_start", false).ToBool();
            batchPushToPurchasePlatform = cfgs.GetValue("batch_push_to_1688_purchase_platform", false).ToBool();
            bool subscribeStockinOfJD = cfgs.GetValue("purchase_subscribe_stockin_of_jd", false).ToBool();

            // Links each bottom list to the name of its query, so a later DbBind or DbRefresh on
            // that list runs the right query. The two lists attached through attach2 below also
            // carry custom header maps.
            this.BindAttach(new Dictionary<string, string>
                {
                    {"#purchase_warehouse_list", "purchase.PurchaseOrder.queryWarehouseList"},
                    { "#purchase_order_stockin_list", "wms.stockin.Base.queryByType" },
                    { "#purchase_order_stockin_detail_list", "wms.stockin.Base.queryByPurchaseId" },
                    {"#sc_code_list", "purchase.PurchaseOrder.getScCodeDetail"}
                });

            Q("#purchase_order_detail_list").Xcall("attach2", "purchase.PurchaseOrder.queryOrderDetail", purchaseSpecCustHeaders);
            Q("#purchase_order_stockdetail_list").Xcall("attach2", "wms.StockSpec.getSpecStockByPurchase", countCustHeaders);

            // The value comes from local config, default 0, and OnChangeOnweyType saves it
            // whenever the toggle changes. The choice therefore survives reopening the window, and
            // printing reads it from the control.
            int onwayType = LDB.Cfg.Get("print_purchase_onway_type", 0);
            Q("#print_purchase_onway_type").SetValue(onwayType);

            bool scOpen = cfgs.GetValue("sc_open", false).ToBool();
            if (!scOpen)
            {
                Q("[panel='sc_code_detail']").SetStyleAttr("display", "none");
            }
            if (!subscribeStockinOfJD)
            {
                Q("#jingdong_subscribe").SetStyleAttr("display", "none");
            }

            // Only one branch applies: purchase_no wins over status, and status wins over
            // settle_status. With no args, or none of these keys, the search runs with the
            // controls' own defaults.
            if (args != null && args.ContainsKey("purchase_no"))
            {
                Q("[qp=purchase_no]").SetValue(args.GetValue("purchase_no", string.Empty));
            }
            else if (args != null && args.ContainsKey("status"))
            {
                Q("[qp=status]").SetValue(args.GetValue("status", string.Empty));
                // 填充仓库
                var warehouseIds = (string)args["warehouse_id"];
                Q("[qp=warehouse_id]").FillDelay();
                Q("[qp=warehouse_id]").RemoveAttr("auto_bind");
                // Builds a comma list of all the user's warehouse ids and trims the trailing
                // comma. For example ids 3 and 7 give "3,7," and then "3,7". With no warehouses
                // the trim is skipped and the filter stays an empty string.
                if (warehouseIds == null || warehouseIds == string.Empty)
                {
                    warehouseIds = string.Empty;
                    RowSet warehouses = DB.Rows("setting.Warehouse.mine");
                    for (int i = 0; i < warehouses.Count; i++)
                    {
                        warehouseIds += warehouses[i]["warehouse_id"] + ",";
                    }
                    if (warehouses.Count != 0)
                    {
                        warehouseIds = warehouseIds.Substring(0, warehouseIds.Length - 1);
                    }
                }
                Q("[qp=warehouse_id]").SetValue(warehouseIds);
            }
            else if (args != null && args.ContainsKey("settle_status"))
            {
                // 采购未结算单
                Q("[qp=settle_status]").SetValue("2,1");
                // 填充仓库
                var warehouseIds = (string)args["warehouse_id"];
                Q("[qp=warehouse_id]").FillDelay();
                Q("[qp=warehouse_id]").RemoveAttr("auto_bind");
                if (warehouseIds == null || warehouseIds == string.Empty)
                {
                    warehouseIds = string.Empty;
                    RowSet warehouses = DB.Rows("setting.Warehouse.mine");
                    for (int i = 0; i < warehouses.Count; i++)
                    {
                        warehouseIds += warehouses[i]["warehouse_id"] + ",";
                    }
                    if (warehouses.Count != 0)
                    {
                        warehouseIds = warehouseIds.Substring(0, warehouseIds.Length - 1);
                    }
                }
                Q("[qp=warehouse_id]").SetValue(warehouseIds);
            }

            // The first search runs before the column hiding and menu adjustments below, so those
            // changes act on the freshly bound list.
            OnClickSearch();

            if (!isToOldPurchase)
            {
                Q("[hf='actual_stockin_num']").SetStyleAttr("display", "none");
                Q("[hf='return_stockout_num']").SetStyleAttr("display", "none");
            }

            postExtensionOnLoad();

            //无采购预计到货日期修改权限，单品修改入口隐藏
            bool checkedCanBeModified = cfgs.GetValue("purchase_sku_arrive_time", false).ToBool();
            if (!checkedCanBeModified)
            {
                Q("#mnu_update_sku_arrive_time").SetStyleAttr("display", "none");
                Q("#btn_purchase_order_detail_update").SetStyleAttr("display", "none");
            }
            // The notice is deferred 100 ms so it opens after the window has finished loading. The
            // flag is cleared only when the dialog returns IDOK, so the notice comes back on every
            // open until then.
            Window.SetTimeout(() =>
            {
                if (LDB.Cfg.Get("purchase_order_first_open_changed_menu_bar", true))
                {
                    if (DoModal<MenubarUpdateNoticeWindow, string>(null, string.Empty) == IDOK)
                    {
                        LDB.Cfg["purchase_order_first_open_changed_menu_bar"] = false;
                    }
                }
            }, 100);

            // Exactly one of the two alternative elements survives. #is_not_mul_war is destroyed
            // when multi-warehouse allocation is on, and #is_mul_war when it is off.
            bool mulWar = cfgs.GetValue("purchase_order_alloc_multiple_warehouses", false).ToBool();
            if (mulWar)
            {
                Q("#is_not_mul_war").Destroy(true, true);
            }
            else
            {
                Q("#is_mul_war").Destroy(true, true);
            }

        }

        /// <summary>
        /// The date dialog opens before the selection check. With no detail rows checked, the
        /// entered date is discarded after the alert. With rows checked, one server call updates
        /// them all, then the detail list reloads.
        /// </summary>
        [Command("#mnu_update_sku_arrive_time")]
        private void OnClickSkuArriveDate()
        {
            var inputField = new DateTimeInput { Title = "预计到货日期:", CheckValid = false };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputField }) != IDOK) return;
            var SkuArriveDate = inputField.Value;
            var recIds = Q("#purchase_order_detail_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择要修改的预计到货日期！");
                return;
            }

            DB.Call("purchase.PurchaseOrder.updateSkuArriveTime", SkuArriveDate, recIds);
            Q("#purchase_order_detail_list").DbRefresh();

        }

        /// <summary>
        /// Fires on a mouse-down in a detail row's sku_arrive_date cell, so e is the cell and
        /// e.Parent is its row. Only that row's id is sent. The header row is excluded by the
        /// selector.
        /// </summary>
        [MouseDown("#purchase_order_detail_list > tr:not(.header) > td[field=sku_arrive_date]")]
        private void OnClickSkuArriveDateMouseDown(Element e)
        {
            var inputField = new DateTimeInput { Title = "预计到货日期:", CheckValid = false };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputField }) != IDOK) return;
            var SkuArriveDate = inputField.Value;

            var recId = e.Parent.RecId();
            DB.Call("purchase.PurchaseOrder.updateSkuArriveTime", SkuArriveDate, new List<int> { recId });
            Q("#purchase_order_detail_list").DbRefresh();
        }
        /// <summary>
        /// Opens PurchaseCooperateWindow in one of three modes. Mode 1 is used when the
        /// distribution module is off. Mode 2 is used when it is on but fx_nick_no is empty. Mode 3
        /// is used when it is on and fx_nick_no is set. Nothing opens when cooperation itself is
        /// off.
        /// </summary>
        [MouseClick("#btn_purchase_cooperate")]
        private void OnClickCooperate()
        {
            var enableCoorperation = DB.Cfg.Get("is_open_purchase_coorperation", false);
            if (!enableCoorperation)
            {
                Alert("协同功能未开启");
                return;
            }
            var enableFenxiao = DB.Cfg.Get("sys_open_fenxiao_module", false);
            if (!enableFenxiao)
            {
                DoModal<PurchaseCooperateWindow, int>(null, 1); return;
            }
            var fxNickno = DB.Cfg.Get("fx_nick_no", string.Empty);
            if (fxNickno.Length == 0)
            {
                DoModal<PurchaseCooperateWindow, int>(null, 2); return;
            }
            if (enableFenxiao && fxNickno.Length > 0) // 判断是否已绑定供销账号
            {
                DoModal<PurchaseCooperateWindow, int>(null, 3); return;
            }
        }

        /// <summary>
        /// Stops with an alert when cooperation is off; otherwise opens the info window with 0. The
        /// dialog result changes nothing.
        /// </summary>
        [MouseClick("#opt_cooperate_info")]
        private void OnClickCooperateInfo()
        {
            var enableCoorperation = DB.Cfg.Get("is_open_purchase_coorperation", false);
            if (!enableCoorperation)
            {
                Alert("功能未开启");
                return;
            }
            //打开协同在采购这里显示的页面
            if (DoModal<CooperateInfoWindow, int>(null, 0) == IDOK) return;

        }

        [Click("#ad_info")]
        private void OnClickAdInfo()
        {
            if (DoModal<PurchaseCoordinationDescWindow, bool>(null, true) == IDOK) return;

        }







        /// <summary>
        /// Menu items for the payment extension. postExtensionOnLoad changes their hidden attribute
        /// only when the matching jar is listed in sys_ext_jars.
        /// </summary>
        private List<string> extPurchasePaymentButtonList =
                           new List<string>
                            {
                                "#mnu_ext_purchase_payment_new",
                                "#mnu_ext_purchase_payment_submit"
                            };

        /// <summary>
        /// The check is a plain substring test on the sys_ext_jars setting. An empty setting leaves
        /// the items as the view defines them.
        /// </summary>
        void postExtensionOnLoad()
        {// 处理第三方插件功能显示
            string jars = DB.Cfg.Get("sys_ext_jars", string.Empty);
            bool showExtPurchasePayment = jars.Contains("XPurchasePayment.jar");
            if (showExtPurchasePayment)
            {
                extPurchasePaymentButtonList.ForEach(str => Q(str).SetAttr("hidden", string.Empty));
            }
        }

        /// <summary>
        /// Ends any open error list with result 1, so it does not outlive this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// If the window already exists, showNo resets its filters and searches for the given
        /// order, then the main window is asked to "Open" it. Otherwise the main window gets
        /// "ReOpen", and the new instance reads param in OnLoad.
        /// </summary>
        public static void Show(Dictionary<string, object> param)
        {
            var window = (PurchaseOrderMgrWindow)Window.FromName("PurchaseOrderMgrWindow");
            if (window != null)
            {
                window.showNo(param);
                Window.FromName("MainWindow").Xcall("Open", "PurchaseOrderMgrWindow", param);
            }
            else
            {
                Window.FromName("MainWindow").Xcall("ReOpen", "PurchaseOrderMgrWindow", param);
            }
        }

        /// <summary>
        /// Acts only when param has purchase_no. Every [qp] control without keep_qp goes back to
        /// its defval attribute, or to null when there is none. Then the order number is set and
        /// the list is searched, so stale filters cannot hide the order.
        /// </summary>
        private void showNo(Dictionary<string, object> param)
        {
            if (param != null && param.ContainsKey("purchase_no"))
            {
                ForEach(e =>
                {
                    if (e.Test("[keep_qp]")) return;
                    string defVal = e.Attr("defval");
                    if (!string.IsNullOrEmpty(defVal))
                    {
                        e.SetValue(defVal);
                    }
                    else
                    {
                        e.SetValue(null);
                    }
                }, "[qp]");
                Q("[qp=purchase_no]").SetValue(param.GetValue("purchase_no", string.Empty));
                OnClickSearch();
            }
        }

        /// <summary>
        /// Import returns either a dictionary describing an exception, which is shown and stops the
        /// handler, or a number. Only the result 1 gives the completion alert. The list reloads for
        /// any non-dictionary result.
        /// </summary>
        [Click("[import_code=purchase_order] button")]
        private void OnClickImport()
        {
            object result = Q("[import_code=purchase_order]").Import(false);
            if (result is Dictionary<string, object>)
            {
                ShowException(result);
                return;
            }
            if (result.ToInteger() == 1)
            {
                Alert("导入步骤完成");
            }
            Q("#purchase_order_list").DbRefresh();
        }

        [Click("[import_code=purchase_drp_order] button")]
        private void OnClickDrpImport()
        {
            object result = Q("[import_code=purchase_drp_order]").Import(false);
            if (result is Dictionary<string, object>)
            {
                ShowException(result);
                return;
            }
            if (result.ToInteger() == 1)
            {
                Alert("导入步骤完成");
            }
            Q("#purchase_order_list").DbRefresh();
        }

        /// <summary>
        /// The chosen warehouse is saved in local config and preselected next time, but only when
        /// the saved id is above 0. It is passed to the demand-import procedure, and the result is
        /// handled like the plain import.
        /// </summary>
        [Click("[import_code=purchase_demand_order] button")]
        private void OnClickImportAndCreate()
        {
            var warehouseInput = new SelectInput { BindSQL = "setting.Warehouse.mine", Title = "仓库" };
            var warehouseIdLast = LDB.Cfg.Get("purchase_import_create_warehouse", 0);
            if (warehouseIdLast > 0)
            {
                warehouseInput.Value = warehouseIdLast;
            }
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { warehouseInput }) != IDOK) return;
            int warehouseId = warehouseInput.Value;
            LDB.Cfg.Set("purchase_import_create_warehouse", warehouseId);
            object result = Q("[import_code=purchase_demand_order]").Import("purchase.imp.PurchaseOrderDemandImport", warehouseId);
            if (result is Dictionary<string, object>)
            {
                ShowException(result);
                return;
            }
            if (result.ToInteger() == 1)
            {
                Alert("导入步骤完成");
            }
            Q("#purchase_order_list").DbRefresh();
        }

        /// <summary>
        /// Same flow as OnClickImportAndCreate, using the same remembered warehouse key, but with
        /// the drp demand import procedure.
        /// </summary>
        [Click("[import_code=purchase_drp_demand_order] button")]
        private void OnClickImportAndCreateDrp()
        {
            var warehouseInput = new SelectInput { BindSQL = "setting.Warehouse.mine", Title = "仓库" };
            var warehouseIdLast = LDB.Cfg.Get("purchase_import_create_warehouse", 0);
            if (warehouseIdLast > 0)
            {
                warehouseInput.Value = warehouseIdLast;
            }
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { warehouseInput }) != IDOK) return;
            int warehouseId = warehouseInput.Value;
            LDB.Cfg.Set("purchase_import_create_warehouse", warehouseId);
            object result = Q("[import_code=purchase_drp_demand_order]").Import("purchase.imp.PurchaseOrderDrpDemandImport", warehouseId);
            if (result is Dictionary<string, object>)
            {
                ShowException(result);
                return;
            }
            if (result.ToInteger() == 1)
            {
                Alert("导入步骤完成");
            }
            Q("#purchase_order_list").DbRefresh();
        }

        /// <summary>
        /// Start and end keys in pairs: even indexes are starts and the next odd index is the
        /// matching end. haveDate walks this array in steps of two, so keys must be added in pairs.
        /// </summary>
        string[] timeParams = new[] { "check_from", "check_to", "arrive_begin", "arrive_end", "delivery_begin", "delivery_end", "create_begin", "create_end", "print_begin", "print_end", "final_stockin_begin", "final_stockin_end" };

        /// <summary>
        /// Filters are read from [qp] controls inside .flat_bar. checkQueryParams may throw an
        /// AlertException, and then nothing is rebound. The bottom lists are reattached to their
        /// queries, overdue dates in the new page are coloured, and RefTotal resets the totals line
        /// and the progress-update button.
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");

            checkQueryParams(param);
            Q("#purchase_order_list").DbPageBind2("purchase.PurchaseOrder.query", purchaseOrderCustHeaders, param);

            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");

            Q("#purchase_order_apply_list").Xcall("attach", "purchase.PurchaseApply.querySimpleByPurchaseID");
            Q("#purchase_order_log_list").Xcall("attach", "purchase.PurchaseOrder.getLog");
            Q("#purchase_order_logistics_list").Xcall("attach", "purchase.PurchaseOrder.queryPurchaseLogistics");
            Q("#sc_code_list").Xcall("attach", "purchase.PurchaseOrder.getScCodeDetail");
            // A row's delivery countdown turns red when the expected delivery time is now or past
            // and either logistics_no is null or it is empty with status 40 and stockin_status 0.
            // The arrival countdown turns red when the expected arrival is now or past, with
            // status 40 and stockin_status 0. For example, delivery due yesterday, empty tracking
            // number, status 40, stockin 0 turns delivery red.
            Q("#purchase_order_list").ForEach(element =>
            {
                var trackNo = element.Field("logistics_no").StringValue;
                var deliveryDate = element.Field("expect_delivery_time");
                var arriveDate = element.Field("expect_arrive_time");
                var status = element.GetData("status", 0);
                var stockinStatus = element.GetData("stockin_status", 0);
                var now = Session.Now;
                if (deliveryDate.DateValue != null)
                {
                    // DateValue is tested first, so DateTime.Parse only sees cells that already
                    // hold a date. Comparing with Session.Now means the session clock decides what
                    // counts as overdue.
                    if (DateTime.Parse(deliveryDate.StringValue).CompareTo(now) <= 0)
                    {
                        if ((trackNo == null) || (trackNo == string.Empty && status == 40 && stockinStatus == 0))
                        {
                            element.Field("delivery_remain_time").SetStyleAttr("color", "red");
                        }
                    }
                }
                if (arriveDate.DateValue != null)
                {
                    if (DateTime.Parse(arriveDate.StringValue).CompareTo(now) <= 0 && (status == 40 && stockinStatus == 0))
                    {
                        element.Field("arrive_remain_time").SetStyleAttr("color", "red");
                    }
                }
            }, "tr:not([deleted]):not(.header)");

            // The list was just rebound, which can show the column again, so it is hidden after
            // each search while isToOldPurchase is false.
            if (!isToOldPurchase)
            {
                Q("[hf='actual_stockin_count']").SetStyleAttr("display", "none");
            }
            // 查询之后数量没记录，无须刷新
            RefTotal();
        }

        /// <summary>
        /// Applies only when apply_ref_status is in the query and is not -1. Then at least one time
        /// range must be present, otherwise an AlertException stops the search. For example
        /// apply_ref_status 0 with no time key throws, while -1 never does.
        /// </summary>
        private void checkQueryParams(Dictionary<string, object> param)
        {
            if (!param.ContainsKey("apply_ref_status"))
                return;
            var status = param["apply_ref_status"].ToInteger();
            if (status == -1)
                return;
            // 以下为申请单“未采购”、“部分采购”情况情况，需检查是否设置时间条件
            if (!haveDate(param))
            {
                throw new AlertException("为提升您的搜索效率，请设置搜索时间范围。");
            }
        }

        /// <summary>
        /// Returns true as soon as one start/end pair passes the check in the overload below, and
        /// stops looking after that. Only the presence of keys is checked, not their values. A pair
        /// with an end but no start throws before any later pair is looked at.
        /// </summary>
        private bool haveDate(Dictionary<string, object> param)
        {// 检查是否有一个时间查询项
            bool res = false;
            for (int i = 0; i < timeParams.Length; i += 2)
            {
                if (res)
                {
                    break;
                }
                if (param.ContainsKey(timeParams[i]) || param.ContainsKey(timeParams[i + 1]))
                {
                    if (haveDate(param, timeParams[i], timeParams[i + 1]))
                    {
                        res = true;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Both keys missing gives false. End without start throws the "choose a start time" alert.
        /// A start, with or without an end, gives true. For example only create_end set throws,
        /// while only create_begin set passes.
        /// </summary>
        private bool haveDate(Dictionary<string, object> param, string startName, string endName)
        {
            if (!param.ContainsKey(startName) && !param.ContainsKey(endName))
            {
                return false;
            }
            if (!param.ContainsKey(startName) && param.ContainsKey(endName))
            {
                throw new AlertException("请选择开始时间");
            }
            return true;
        }

        /// <summary>
        /// Binds the list with an empty filter dictionary plus the imported column of order
        /// numbers, so the filter bar is ignored for this search. Entries are limited to 39
        /// characters by the import dialog. The column hiding is repeated because of the rebind.
        /// </summary>
        [MouseClick("#btn_search_by_purchaseNo")]
        private void OnClickSearchByTid(Element e)
        {
            var param = new ExcelColumnImportParams
            {
                Title = "导入采购单号",
                ColumnName = "采购单号",
                MaxCharCount = 39
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                var queryParam = new Dictionary<string, object>();
                Q("#purchase_order_list").DbPageBind2("purchase.PurchaseOrder.query", purchaseOrderCustHeaders, queryParam, param.ColumnData);
            }
            if (!isToOldPurchase)
            {
                Q("[hf='actual_stockin_count']").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// Uses the first checked order row. With none, only the note counter is cleared and the
        /// tabs keep their old content. The flag selector shows the row's flag. The note counter is
        /// blank at 0. BindTab then calls OnBindTab for the open tab with this order's id and
        /// warehouse id.
        /// </summary>
        [ClickTR("#purchase_order_list")]
        private void OnSelectedOrder()
        {
            Element e = Q("#purchase_order_list > tr:checked");
            if (e == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }
            int purchaseID;
            purchaseID = e.RecId();
            int flagID = e.GetData("flag_id", 0);
            int warehouseID = e.GetData("warehouse_id", 0); ;

            Q("#purchase_flag").SetValue(flagID);
            int noteCount = e.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            this.BindTab("#bottom_tabs", OnBindTab, purchaseID, warehouseID);
        }

        /// <summary>
        /// Reads spec, warehouse and purchase ids from the checked detail row, not from the cell
        /// that was clicked. With no checked detail row nothing opens.
        /// </summary>
        [MouseDblClick("[field='actual_stockin_num']")]
        private void OnActualStockinNumSelectedDClick(Element e)
        {
            Element ele = Q("#purchase_order_detail_list > tr:checked");
            if (ele == null)
            {
                return;
            }

            int specID = ele.GetData("spec_id", 0);
            int warehouseID = ele.GetData("warehouse_id", 0);
            int purchaseID = ele.GetData("purchase_id", 0);
            var param = new ActualStockChangeParams()
            {
                specId = specID,
                warehouseId = warehouseID,
                purchaseId = purchaseID
            };
            this.DoModal<PurchaseActualStockChangeWindow, ActualStockChangeParams>(null, param);
        }

        /// <summary>
        /// Expanding another tab reruns the selection handler, so the newly shown tab is loaded for
        /// the order that is checked now.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnSelectedOrder();
        }

        /// <summary>
        /// Loads one bottom tab, chosen by its name, for the given order. The detail tab marks rows
        /// whose price_diff is not zero in yellow. The stock-detail tab marks rows flagged
        /// ext_is_mark 1 in red and is the only one that uses warehouseID. An unknown name loads
        /// nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, int purchaseID, int warehouseID)
        {
            switch (name)
            {
                case "purchase_order_detail":
                    el.Q("#purchase_order_detail_list").DbBind2("purchase.PurchaseOrder.queryOrderDetailForTab", purchaseSpecCustHeaders, purchaseID);
                    el.Q("#purchase_order_detail_list").ForEach(element =>
                    {
                        decimal diff = element.GetData("price_diff", 0.0m);
                        if (diff != 0.0m)
                        {
                            element.Q("td[field=price_diff]").SetStyleAttr("background-color", "yellow");
                            element.Q("td[field=last_price]").SetStyleAttr("background-color", "yellow");
                        }
                    }, "tr:not(.header)");
                    if (!isToOldPurchase)
                    {
                        Q("[hf='actual_stockin_num']").SetStyleAttr("display", "none");
                        Q("[hf='return_stockout_num']").SetStyleAttr("display", "none");
                    }
                    break;
                case "purchase_warehouse_list":
                    Q("#purchase_warehouse_list").DbBind("purchase.PurchaseOrder.queryWarehouseList", purchaseID);
                    break;
                case "purchase_order_stockdetail":
                    el.Q("#purchase_order_stockdetail_list").DbBind2("wms.StockSpec.getSpecStockByPurchase", countCustHeaders, purchaseID, warehouseID);
                    ForEach(element => { element.SetStyleAttr("background-color", "red"); }, "#purchase_order_stockdetail_list > tr:not(.header)[data-ext_is_mark='1']");
                    break;
                case "purchase_order_log":
                    Q("#purchase_order_log_list").DbBind("purchase.PurchaseOrder.getLog", purchaseID);
                    break;
                case "purchase_order_stockin":
                    // The stock-in list is queried with type 10 together with the order id.
                    Q("#purchase_order_stockin_list").DbBind("wms.stockin.Base.queryByType", 10, purchaseID);
                    break;
                case "purchase_order_stockin_detail":
                    Q("#purchase_order_stockin_detail_list").DbBind("wms.stockin.Base.queryByPurchaseId", purchaseID);
                    break;
                case "purchase_order_apply":
                    Q("#purchase_order_apply_list").DbBind("purchase.PurchaseApply.querySimpleByPurchaseID", purchaseID);
                    break;
                case "note_list":
                    // The note list is queried with type 10, the same type that OnAddNote passes
                    // when it creates notes.
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 10, purchaseID);
                    break;
                case "purchase_order_return":
                    Q("#purchase_order_return_list").DbBind("purchase.PurchaseReturn.getPurchaseReturnAdapter", purchaseID);
                    break;
                case "purchase_order_return_detail":
                    Q("#purchase_order_return_detail_list").DbBind("purchase.PurchaseReturn.getPurchaseReturnDetailAdapter", purchaseID);
                    break;
                case "purchase_order_logistics":
                    Q("#purchase_order_logistics_list").DbBind("purchase.PurchaseOrder.queryPurchaseLogistics", purchaseID);
                    break;
                case "sc_code_detail":
                    Q("#sc_code_list").DbBind("purchase.PurchaseOrder.getScCodeDetail", purchaseID);
                    break;
            }
        }

        /// <summary>
        /// Every checked visible row must match the first one: status 20, the same provider, the
        /// same warehouse and the same logistics type. The first mismatch sets checkOK, and later
        /// rows are skipped. At least two orders are required. purchaseInfoList keeps one entry per
        /// distinct purchaser, the first order seen for each. For example orders A and B by
        /// purchaser 5 and C by purchaser 8 give entries for A and C.
        /// </summary>
        [Click("#btn_merge")]
        [Command("#mnu_merge")]
        private void OnclickOrderMerge(Element e)
        {
            if (!Exists("#purchase_order_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要合并的订单！");
                return;
            }
            var orderList = Q("#purchase_order_list");
            var purchaseIds = new List<int>();
            bool checkOK = true;
            string wrongMsg = string.Empty;

            //将选中的采购单的供应商、仓库、货运方式取出
            Element firstElem = Q("#purchase_order_list>tr:checked:not([hidden])");
            int baseProviderId = firstElem.GetData("provider_id", 0);
            int baseWarehouseId = firstElem.GetData("warehouse_id", 0);
            int baseLogisticsType = firstElem.GetData("data_logistics_type", 0);
            // 保存采购员下拉 采购单 信息
            var purchaseInfoList = new List<Dictionary<string, object>>();
            // The selector runs from the list root, so only direct row children that are checked
            // and not hidden count. Hidden checked rows are neither validated nor merged.
            orderList.ForEach(element =>
                            {
                                if (!checkOK)
                                {
                                    return;
                                }
                                int status = element.GetData("status", 0);
                                if (status != 20)
                                {
                                    checkOK = false;
                                    wrongMsg = "合并失败：采购单状态必须为“编辑中” ";
                                    return;
                                }
                                int providerId = element.GetData("provider_id", 0);
                                if (providerId != baseProviderId)
                                {
                                    checkOK = false;
                                    wrongMsg = "合并失败：供应商必须相同";
                                    return;
                                }
                                int warehouseId = element.GetData("warehouse_id", 0);
                                if (warehouseId != baseWarehouseId)
                                {
                                    checkOK = false;
                                    wrongMsg = "合并失败：收货仓库必须相同";
                                    return;
                                }
                                int whereLogisticsType = element.GetData("data_logistics_type", 0);
                                if (whereLogisticsType != baseLogisticsType)
                                {
                                    checkOK = false;
                                    wrongMsg = "合并失败：货运方式必须相同";
                                    return;
                                }

                                int purchaseID = element.RecId();
                                // 保存采购员下拉 采购单 信息
                                int purchaserId = element.GetData("purchaser_id", 0);
                                string purchaserN = element.Field("purchaser_name").StringValue;
                                if (!purchaseInfoList.Exists(p => (int)p["purchaserID"] == purchaserId))
                                {
                                    purchaseInfoList.Add(
                                        new Dictionary<string, object>
                                                { 
                                                    {"purchaserID", purchaserId},
                                                    {"purchaseID", purchaseID},
                                                    {"name", purchaserN}
                                                }
                                    );
                                }
                                purchaseIds.Add(purchaseID);
                            }, ":root > tr:checked:not([hidden])");
            if (!checkOK)
            {
                Alert(wrongMsg);
                return;
            }
            if (purchaseIds.Count < 2)
            {
                Alert("请至少选择两个采购单进行合并！");
                return;
            }
            var param = new PurchaseOrderMergeParams { purchaseIDs = purchaseIds, purchaseInfoList = purchaseInfoList };
            // The merge dialog writes the surviving order id into param.purchaseID. The other
            // merged rows are removed from the list, and the survivor's row is rebound from a
            // single-order query instead of reloading the whole page.
            if (this.DoModal<PurchaseOrderMerge, PurchaseOrderMergeParams>(null, param) == IDOK)
            {
                Alert("合并完成!");
                int mainId = param.purchaseID;
                foreach (int purchaseId in purchaseIds)
                {
                    if (purchaseId != mainId)
                    {
                        orderList.Q(string.Format("[rec_id={0}]", purchaseId)).Destroy(true, true);
                    }
                }

                Row order = DB.Row("purchase.PurchaseOrder.queryOneOrderInfoAdapter", mainId);
                Element mainOrderTr = Q(string.Format("#purchase_order_list >tr[rec_id = {0}]", mainId));
                mainOrderTr.Bind(order, "purchase_id", "purchase.PurchaseOrder.query");
                Q("#purchase_order_detail_list").DbRefresh();
            }
        }

        /// <summary>
        /// Collects the spec id of every detail line of the checked order and opens the
        /// responsibility window. It uses order type 10 and object type 5 with an empty object
        /// name.
        /// </summary>
        [Command("#mnu_servicecase_held_responsible_new")]
        private void OnClickNewServicecaseHeldResponseible()
        {
            var o = Q("#purchase_order_list > tr:checked");
            if (o == null)
            {
                Alert("请选择采购单");
                return;
            }
            int orderId = o.RecId();
            var rows = DB.Rows("purchase.PurchaseOrder.queryOrderDetail", orderId);
            var specIds = new List<int>();
            foreach (Row dr in rows)
            {
                var id = dr["spec_id"].ToInteger();
                specIds.Add(id);
            }
            string orderNO = o.Field("purchase_no").StringValue;
            var param = new HeldResponsibleParams
            {
                orderNO = orderNO,
                orderType = 10,
                orderID = o.RecId(),
                objectType = 5,//采购员
                objectName = string.Empty,
                specIds = specIds
            };
            this.DoModal<HeldResponsibleNewWindow, HeldResponsibleParams>(null, param);
        }

        /// <summary>
        /// One handler serves both split items, and the clicked item decides cancel. The
        /// confirmation text gains the cancel wording only in that case. Both lists reload
        /// afterwards because the split changes orders and their lines.
        /// </summary>
        [Command("#mnu_spec_split,#mnu_spec_split_cancel")]
        private void OnClickSpecSplit(Element e)
        {
            var o = Q("#purchase_order_list > tr:checked");
            if (o == null)
            {
                Alert("请先选择采购单");
                return;
            }
            int purchaseID = o.RecId();

            var selectedDetailIds = Q("#purchase_order_detail_list").SelectedRowsId(false);
            if (selectedDetailIds.Count == 0)
            {
                Alert("请选择要拆分的采购单明细！");
                return;
            }

            bool cancel = e.Test("#mnu_spec_split_cancel");

            if (!Confirm("确定要拆分" + (cancel ? "并取消" : string.Empty) + "这部分货品吗？", "旺店通ERP旗舰版")) return;

            DB.Call("purchase.PurchaseOrder.splitOrderDetail", purchaseID, selectedDetailIds, cancel);

            Q("#purchase_order_list").DbRefresh();
            Q("#purchase_order_detail_list").DbRefresh();
        }

        /// <summary>
        /// Allowed only when the order status is 40 and stockin_status is 0, 1 or 5. A detail row
        /// must also be checked. The remark is trimmed and must not be empty. The server gets the
        /// order id, the detail row id and the text.
        /// </summary>
        [Command("#mnu_edit_remark")]
        private void OnClickQuoteUserRight()
        {
            var o = Q("#purchase_order_list > tr:checked");
            if (o == null)
            {
                Alert("请先选择采购单");
                return;
            }
            if (o.GetData("status", 0) != 40 ||
                (o.GetData("stockin_status", 0) != 1 &&
                o.GetData("stockin_status", 0) != 0 &&
                o.GetData("stockin_status", 0) != 5))
            {
                Alert("采购单状态是已审核且入库状态是部分入库或者是未入库状态，才允许修改单品备注");
                return;
            }

            var od = Q("#purchase_order_detail_list > tr:checked");
            if (od == null)
            {
                Alert("请先选择一条采购单明细");
                return;
            }
            var inputField = new TextInput { Title = "请输入备注内容:" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputField }) != IDOK)
                return;

            var remark = inputField.Value.Trim();
            if (remark == string.Empty)
            {
                Alert("备注内容不能为空");
                return;
            }
            if (!Confirm("确定要修改备注？", "旺店通ERP旗舰版")) return;
            DB.Call("purchase.PurchaseOrder.updateDetailRemark", o.RecId(), od.RecId(), remark);
            Q("#purchase_order_detail_list").DbRefresh();

        }

        /// <summary>
        /// Works out the edit permissions passed to the edit window. modifyCheckedOrder needs the
        /// config switch, status 40, stockin 0, 1 or 5, and push_status below 20.
        /// checkedOrderNotRefApplyOrder needs status 40 and stockin 1 or 5. The unsettled-edit flag
        /// needs fa_system_running_cost on, fa_settle_cost_type off and settle_status below 3.
        /// Missing statuses default to -1, which makes the status-based flags false.
        /// </summary>
        [DblClickTR("#purchase_order_list")]
        private void OnSelectedDClick()
        {
            Element tr = Q("#purchase_order_list > tr:checked");
            if (tr == null)
            {
                Alert("未选中列表！");
                return;
            }
            int orderID = tr.RecId();
            int status = tr.GetData("status", -1);
            int stockinStatus = tr.GetData("stockin_status", -1);
            int settleStatus = tr.GetData("settle_status", -1);
            int orderType = tr.GetData("order_type", 0);
            int pushStatus = tr.GetData("push_status", 0);

            bool checkedCanBeModified = DB.Cfg.Get("purchase_checked_can_be_modified", false);
            bool modifyCheckedOrder = checkedCanBeModified && status == 40 && (stockinStatus == 0 || stockinStatus == 1 || stockinStatus == 5 ) && pushStatus < 20;
            bool checkedOrderNotRefApplyOrder = status == 40 && (stockinStatus == 1 || stockinStatus == 5);//已审核但是未入库的采购单（部分入库或者是未入库）
            // Both config reads default to true, so with neither setting stored the second
            // condition fails and unsettled editing stays off. For example status 40, stockin 5,
            // push 10 with the switch on gives modifyCheckedOrder true and
            // checkedOrderNotRefApplyOrder true.
            bool allowModifyFANonsentement = DB.Cfg.Get("fa_system_running_cost", true) && !DB.Cfg.Get("fa_settle_cost_type", true) && settleStatus < 3 /*财务未审核*/;



            var param = new PurchaseOrderParam()
            {
                purchaseID = orderID,
                isEdit = true,
                modifyCheckedOrder = modifyCheckedOrder,
                modifyUnsettledOrder = allowModifyFANonsentement,
                checkedOrderNotRefApplyOrder = checkedOrderNotRefApplyOrder,
                OrderType = orderType
            };
            // On IDOK only this row is rebound from the single-order query, then the detail list
            // reloads; the rest of the page keeps its data.
            if (DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, param) == IDOK)
            {
                Row order = DB.Row("purchase.PurchaseOrder.queryOneOrderInfoAdapter", orderID);
                tr.Bind(order, "purchase_id", "purchase.PurchaseOrder.query");
                Q("#purchase_order_detail_list").DbRefresh();
            }
        }

        /// <summary>
        /// After the flag editor closes, for any result, the flag selector and the flag menu (with
        /// -2) reload so new or renamed flags show up.
        /// </summary>
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.PURCHASE);
            Q("#purchase_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        /// <summary>
        /// A two-step toggle that uses the button text as its state. The first click turns the
        /// checked rows into inline editors for logistics type, delivery time and arrival time. The
        /// second click saves every row marked changed, puts plain cells back, and restores the
        /// text. RefTotal also restores the text after any search.
        /// </summary>
        [Click("#btn_refresh")]
        private void OnClickRefresh()
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }
            string height = "30";
            var btnText = Q("#btn_refresh").GetText();
            bool isCheck = true;
            if (btnText == "采购单进度更新")
            {
                //此时用户刚刚点击"采购单进度更新"
                ForEach(e =>
                {
                    int status = e.GetData("status", 0);
                    if (status != 40 && isCheck)
                    {
                        Alert("采购单状态需为已审核");
                        isCheck = false;
                        return;
                    }

                    Element logisticsType = Q("#hide_logistics").Field("logistics_type").Clone();
                    Element deliveryTime = Q("#hide_delivery").Field("expect_delivery_time").Clone();
                    Element arriveTime = Q("#hide_arrive").Field("expect_arrive_time").Clone();
                    int currentLogisticsType = e.Attr("data-data_logistics_type").ToInteger();
                    DateTime? currentDeliveryTime = e.Field("expect_delivery_time").DateValue;
                    DateTime? currentArriveTime = e.Field("expect_arrive_time").DateValue;
                    string currentDeliveryTimeStr = currentDeliveryTime == null ? string.Empty : currentDeliveryTime.Value.ToString("yyyy-MM-dd");
                    string currentArriveTimeStr = currentArriveTime == null ? string.Empty : currentArriveTime.Value.ToString("yyyy-MM-dd");

                    e.Field("logistics_type").SetValue(null);
                    e.Field("expect_delivery_time").SetValue(null);
                    e.Field("expect_arrive_time").SetValue(null);

                    e.Field("logistics_type").Insert(logisticsType, 0).RemoveAttr("field").RemoveAttr("data_type");
                    e.Field("expect_delivery_time").Insert(deliveryTime, 0).RemoveAttr("field").RemoveAttr("data_type");
                    e.Field("expect_arrive_time").Insert(arriveTime, 0).RemoveAttr("field").RemoveAttr("data_type");

                    e.Q("[field=logistics_type]").SetValue(currentLogisticsType);
                    e.Q("[field=expect_delivery_time]").SetValue(currentDeliveryTimeStr);
                    e.Q("[field=expect_arrive_time]").SetValue(currentArriveTimeStr);

                    height = e.StyleAttr("height");
                    e.SetStyleAttr("height", "30px");
                }, "#purchase_order_list > tr:checked");
                // Only when no non-40 row was met do the rows get edit and changed attributes,
                // with their widgets enabled. The button then switches to its save text, which is
                // what sends the next click down the save branch.
                if (isCheck)
                {
                    ForEach(tr =>
                    {
                        tr.SetAttr("edit", string.Empty).SetAttr("changed", string.Empty).ForEach(o =>
                        {
                            o.SetState(0, ElementState.STATE_DISABLED).RemoveAttr("disabled").SetAttr("edit", string.Empty);
                        }, "td > widget");
                    }, "#purchase_order_list > tr:checked");

                    Q("#btn_refresh").SetText("保存更新");
                }

            }
            else
            {
                //此时可以认为用户进行了文本输入、焦点转移等操作
                var purchaseList = new List<Dictionary<string, object>>();
                // Only rows with the changed attribute are saved. post_fee is left out when the
                // cell shows the no-permission text, so the server gets no value for it. Dates are
                // sent as yyyy-MM-dd HH:mm:ss, or null when empty.
                ForEach(element =>
                 {
                     var d = new Dictionary<string, object>();
                     d["purchase_id"] = element.RecId();
                     d["logistics_id"] = element.GetData("logistics_id", 0);
                     d["logistics_no"] = element.Field("logistics_no").StringValue;
                     d["logistics_type"] = element.Field("logistics_type").StringValue;
                     var postFeeStr = element.Field("post_fee").StringValue;
                     if (!"无权限".Equals(postFeeStr))
                     {
                         d["post_fee"] = element.Field("post_fee").DecimalValue;
                     }
                     d["postfee_pay_type"] = element.GetData("postfee_pay_type", 0);
                     DateTime? deliveryValue = element.Field("expect_delivery_time").DateValue;
                     d["expect_delivery_time"] = deliveryValue == null ? null : deliveryValue.Value.ToString("yyyy-MM-dd HH:mm:ss");
                     DateTime? arriveValue = element.Field("expect_arrive_time").DateValue;
                     d["expect_arrive_time"] = arriveValue == null ? null : arriveValue.Value.ToString("yyyy-MM-dd HH:mm:ss");
                     purchaseList.Add(d);
                 }, "#purchase_order_list > tr[changed]");
                DB.Call("purchase.PurchaseOrder.refreshProgress", purchaseList);


                // Each saved row is checked again and its widget values are copied back to the
                // parent cell. The cell gets its field attribute back, and the logistics cell also
                // its string data_type. This happens before RefreshSelectedOrders, which rebinds
                // and recolours rows by their field cells and checked state.
                var worked = A("#purchase_order_list > tr[changed]:not(.header)");
                List<int> orderIds = new List<int>();
                foreach (Element tr in worked)
                {
                    tr.SetAttr("checked", string.Empty).SetState(ElementState.STATE_CHECKED, 0);
                    orderIds.Add(tr.RecId());

                    var curlogisticsTypeValue = tr.Attr("data-logistics_type").ToString();
                    var curdeliveryValue = tr.Q("widget[field='expect_delivery_time']").StringValue;
                    var curarriveValue = tr.Q("widget[field='expect_arrive_time']").StringValue;
                    tr.Q("widget[field='logistics_type']").Parent.SetValue(curlogisticsTypeValue).SetAttr("field", "logistics_type").SetAttr("data_type", "string");
                    tr.Q("widget[field='expect_delivery_time']").Parent.SetValue(curdeliveryValue).SetAttr("field", "expect_delivery_time");
                    tr.Q("widget[field='expect_arrive_time']").Parent.SetValue(curarriveValue).SetAttr("field", "expect_arrive_time");
                }

                RefreshSelectedOrders(orderIds);

                // Once rebound, the rows lose edit and changed and their widgets are disabled, so
                // a later save cannot send them again. The row height is cleared, and the button
                // text sends the next click back to the edit branch.
                foreach (Element tr in worked)
                {
                    tr.RemoveAttr("edit").RemoveAttr("changed").ForEach(o =>
                    {
                        o.SetState(ElementState.STATE_DISABLED, 0).SetAttr("disabled", string.Empty);
                    }, "td > widget");
                }

                ForEach(element =>
                {
                    element.SetStyleAttr("height", null);
                }, "#purchase_order_list > tr:checked");
                Q("#btn_refresh").SetText("采购单进度更新");
            }
        }

        /// <summary>
        /// Runs for both the flag selector and the flag menu items. A selector option marked unuse
        /// only resets the selector to 0. A menu item gives the flag from its value attribute, and
        /// the selector gives its integer value. The confirmation comes before the selection check,
        /// and only the changed rows are rebound.
        /// </summary>
        [SelectChanged("#purchase_flag")]
        [Command("#mnu_chg_flag > li")]
        private void OnChgPurchaseFlag(Element e)
        {
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            if (!Confirm("确定修改采购单标记吗？", "旺店通ERP旗舰版")) return;
            int flag = (e.TagName == "li") ? e.AttrInt("value", 0) : e.IntegerValue;
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }
            // 修改采购单标记
            DB.Call("purchase.PurchaseOrder.changeFlag", ids, flag);
            // 仅刷新变化的行
            RefreshSelectedOrders(ids);
        }

        /// <summary>
        /// Rebuilds the order menu's enabled states each time it opens. Merge needs at least two
        /// checked rows. A base set of items is first enabled, then a gated set is disabled, then
        /// the status, stock-in and order-type rules enable or disable items. Later SetState calls
        /// override earlier ones, so the order of these blocks sets the final state.
        /// </summary>
        [UpdatePopupUI("#purchase_order_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // 选中数量
            int checkCount = Q("#purchase_order_list").SelectMultipleCheck();
            e.Q("#mnu_merge").ChangeState(checkCount < 2, ElementState.STATE_DISABLED);
            Element tr = Q("#purchase_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中要操作的行!");
                return;
            }
            // SetState(0, STATE_DISABLED) clears the disabled state and SetState(STATE_DISABLED,
            // 0) sets it. Items such as #mnu_check appear in both lists, so they end disabled
            // unless a case below enables them again.
            e.ForEach(el =>
            {
                el.SetState(0, ElementState.STATE_DISABLED);
            }, "#mnu_copy,#mnu_edit,#mnu_push_wms,#mnu_cancel_wms,#mnu_stopwait_wms,#mnu_query_wms,#mnu_push_order,#mnu_check,#mmu_froce_check,#mnu_facheck,#mnu_uncheck,#mnu_submit,#mnu_force_submit,#mnu_merge,#mnu_abolish,#mnu_resume,#mnu_confirm,#mnu_stop_wait,#mnu_stop_wait_settle,#jingdong_subscribe");
            //菜单默认按钮全部置灰,由菜单的状态statecase:开放需要的菜单
            e.ForEach(el =>
            {
                el.SetState(ElementState.STATE_DISABLED, 0);
            }, "#mnu_check,#mnu_uncheck,#mmu_froce_check,#mnu_submit,#mnu_force_submit,#mnu_resume,#mnu_edit,#mnu_abolish,#mnu_facheck,#mnu_stop_wait,#mnu_stop_wait_settle,#mnu_confirm,#jingdong_subscribe,#mnu_1688_order_correlation");
            e.Q("#mnu_modify_expectime").SetState(0, ElementState.STATE_DISABLED);
            int status = tr.GetData("status", 0);
            var platformNo = tr.Field("platform_no").GetValue();
            int isManualBinding = tr.GetData("is_manual_binding", 0);
            // Order linking is enabled for a manually linked order that has a platform number. In
            // the status 40 case it is also enabled when there is no platform number.
            if (isManualBinding.ToBool() && platformNo != null && !string.IsNullOrEmpty(platformNo.ToString()))
            {
                e.Q("#mnu_1688_order_correlation").SetState(0, ElementState.STATE_DISABLED);
            }
            // For example status 30 enables check, return-to-edit and force check. Status 20
            // enables submit, force submit and abolish. Status 35 enables the finance check,
            // reject and force check. Statuses 43, 45, 48 and 50 change nothing here.
            switch (status)
            {
                // 编辑中
                case 10:
                    e.Q("#mnu_resume").SetState(0, ElementState.STATE_DISABLED);
                    e.Q("#mnu_modify_expectime").SetState(ElementState.STATE_DISABLED, 0);
                    break;
                // 待审核
                case 20:
                    e.ForEach(el =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_submit,#mnu_force_submit,#mnu_abolish");
                    break;
                // 审核中
                case 30:
                    e.ForEach(el =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_check,#mnu_edit,#mmu_froce_check");
                    break;
                // 财审
                case 35:
                    e.ForEach(el =>
                    {
                        el.SetState(0, ElementState.STATE_DISABLED);
                    }, "#mnu_facheck,#mnu_uncheck,#mmu_froce_check");
                    break;
                // 已审核
                case 40:
                    {
                        e.Q("#mnu_uncheck").SetState(0, ElementState.STATE_DISABLED);
                        if (platformNo == null || string.IsNullOrEmpty(platformNo.ToString()))
                        {
                            e.Q("#mnu_1688_order_correlation").SetState(0, ElementState.STATE_DISABLED);
                        }
                        object wmsCode = tr.Field("wms_code").GetValue();
                        if (wmsCode != null && !string.IsNullOrEmpty(wmsCode.ToString()))
                        {
                            Q("#jingdong_subscribe").SetState(0, ElementState.STATE_DISABLED);
                        }

                        break;
                    }
                // 已作废
                case 43:
                    {
                        break;
                    }
                // 已取消
                case 45:
                    {
                        break;
                    }
                // 已拒绝
                case 48:
                    {
                        break;
                    }
                // 全部到货
                case 50:
                    {
                        break;
                    }
                // 完成
                case 90:
                    {
                        e.Q("#mnu_modify_expectime").SetState(ElementState.STATE_DISABLED, 0);
                        break;
                    }
                default:
                    break;
            }

            // 入库状态
            int stockinStatus = tr.GetData("stockin_status", 0);
            int settleStatus = tr.GetData("settle_status", 0);
            // Stock-in status 1 or 5 enables stop-wait, and stop-wait-with-settle as well when
            // settle_status is 1. Stock-in status 2 or 3 disables the expected-time change. Other
            // values change nothing here.
            switch (stockinStatus)
            {
                case 1:
                case 5:
                    e.Q("#mnu_stop_wait").SetState(0, ElementState.STATE_DISABLED);
                    if (settleStatus == 1)
                    {
                        e.Q("#mnu_stop_wait_settle").SetState(0, ElementState.STATE_DISABLED);
                    }
                    break;
                case 2: // 已入库
                case 3: // 工厂返单中
                    e.Q("#mnu_modify_expectime").SetState(ElementState.STATE_DISABLED, 0);
                    break;
            }

            if (status == 40 && stockinStatus == 0)
            {
                e.Q("#mnu_confirm").SetState(0, ElementState.STATE_DISABLED);
            }

            // order_type defaults to 1 when missing. Type 1 disables copy, edit and the WMS items.
            // MasterAndSubOrderBtnControll runs last, so its rules for types 2 and 3 override
            // everything above.
            int orderType = tr.GetData("order_type", 1);
            // 查询调整单/中转单都只需要判断审核/反审核/查询三个按钮。
            // 且其他单的按钮控制会让查询调整单或中转单的相关按钮被置灰，所以直接控制
            if (orderType == 1)
            {
                e.ForEach(el =>
                {
                    el.SetState(ElementState.STATE_DISABLED, 0);
                }, "#mnu_copy,#mnu_edit,#mnu_push_wms,#mnu_cancel_wms,#mnu_stopwait_wms,#mnu_query_wms");
            }
            MasterAndSubOrderBtnControll(orderType);
        }
        /// <summary>
        /// Asks once and then runs a normal check (type 0, no password) on all selected ids. Those
        /// rows are rebound whether or not some failed.
        /// </summary>
        [Command("#mnu_check")]
        [Click("#btn_check")]
        private void OnClickOrderCheck()
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }
            if (!Confirm("确定要审核吗？", "旺店通ERP旗舰版"))
                return;
            MakePurchaseOrderCheck(ids, "采购单审核失败原因", 0, string.Empty);
            RefreshSelectedOrders(ids);
        }

        /// <summary>
        /// A password dialog replaces the confirmation. Cancelling it leaves the orders unchanged.
        /// The password is passed through with check type 1.
        /// </summary>
        [Command("#mmu_froce_check")]
        [Click("#btn_force_check")]
        private void OnClickForceCheck()
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }
            var param = new TextInput { Title = "请输入采购单强制审核密码", Password = true };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { param }) == IDOK)
            {
                MakePurchaseOrderCheck(ids, "采购单强制审核失败原因", 1, param.Value);
                RefreshSelectedOrders(ids);
            }
        }

        /// <summary>
        /// Any failure rows open an error list keyed by order_id, with retry and force-retry
        /// buttons handled by ErrorListHandle. When no order fails, an error list left from an
        /// earlier attempt is hidden rather than closed.
        /// </summary>
        private void MakePurchaseOrderCheck(List<int> ids, string error, int type, string password)
        {
            IList fails = DB.Call("purchase.PurchaseOrder.check", ids, type, password) as IList;
            if (fails != null && fails.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = error,
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "采购单编号" }, { "error", "错误原因" } },
                        Buttons = new TupleList { { "mnu_force_check", "强制审核", "purchase_query_force_check" }, { "mnu_check", "重新审核", "purchase_query_btn_check" } },
                        Click = new Action<Window, string>((self, btn) => ErrorListHandle(self, btn)),
                        Rows = fails
                    });
            }
            else
            {
                HideErrorList();
            }
        }

        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        /// <summary>
        /// Retries use the ids selected inside the error list, not the ones in the main list. Each
        /// retry runs MakePurchaseOrderCheck again, which replaces errorWin with a new list or
        /// hides it. The selected rows are then rebound and the whole order list reloads.
        /// </summary>
        private void ErrorListHandle(Window self, string btnId)
        {
            switch (btnId)
            {
                case "mnu_check":
                    List<int> ids = self.Q("#error_list").SelectedRowsId(true);
                    if (ids.Count == 0)
                    {
                        self.Alert("选择采购单");
                        return;
                    }
                    if (!Confirm("确定要审核吗？", "旺店通ERP旗舰版")) return;
                    MakePurchaseOrderCheck(ids, "采购单审核失败原因", 0, string.Empty);
                    RefreshSelectedOrders(ids);
                    Q("#purchase_order_list").DbRefresh();
                    break;
                case "mnu_force_check":
                    List<int> forceCheckIds = self.Q("#error_list").SelectedRowsId(true);
                    if (forceCheckIds.Count == 0)
                    {
                        self.Alert("选择采购单");
                        return;
                    }
                    var param = new TextInput { Title = "请输入采购单强制审核密码", Password = true };
                    if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { param }) == IDOK)
                    {
                        MakePurchaseOrderCheck(forceCheckIds, "采购单强制审核失败原因", 1, param.Value);
                        RefreshSelectedOrders(forceCheckIds);
                        Q("#purchase_order_list").DbRefresh();
                    }
                    break;
            }
        }

        [Command("#mnu_facheck")]
        [Click("#btn_facheck")]
        private void OnClickFaCheck()
        {
            BatchProcess("purchase.PurchaseOrder.facheck", "确定要财务审核选中的采购单吗？", "采购单财务审核失败原因");
        }

        /// <summary>
        /// Opens the linking dialog with the order's platform account, the current platform number
        /// and the order id passed in through DeliverArgInput. Only a result of IDOK rebinds that
        /// one row.
        /// </summary>
        [Command("#mnu_1688_order_correlation")]
        private void onClick1688OrderCorrelation()
        {
            var e = Q("#purchase_order_list").SelectedRow();
            int purchaseId = e.GetData("purchase_id", 0).ToInteger();
            var platformNo = e.Field("platform_no");
            string platformNoStr = platformNo == null ? string.Empty : platformNo.StringValue;
            int purchasePlatAccoundId = e.GetData("account_id", 0);
            var purchaseAccountInput = new SelectInput
             {
                 Title = "采购平台账号",
                 BindSQL = "setting.PurchasePlatform.accountList",
                 Hori = true,
                 Value = purchasePlatAccoundId
             };
            var platformCode = new TextInput
            {
                Title = "平台订单号：",
                Value = platformNoStr
            };
            var purchaseIdInput = new DeliverArgInput
            {
                args = new Dictionary<string, object> { 
            { "purchaseId", purchaseId },
        }
            };
            if (DoModal<Order1688CorrelationTextInputWindow, InputField[]>(null, new InputField[] { purchaseAccountInput, platformCode, purchaseIdInput }) != IDOK) return;


            List<int> ids = new List<int>();
            ids.Add(purchaseId);
            RefreshSelectedOrders(ids);
        }

        /// <summary>
        /// A reason must be chosen, and a reason id of 0 stops the handler. Failures open an error
        /// list, and the selected rows are rebound either way.
        /// </summary>
        [Command("#mnu_uncheck")]
        [Click("#btn_uncheck")]
        private void OnClickUnCheck()
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }
            var param = new ReasonSelectParams { Title = "驳回审核原因", Type = OPER_REASON_TYPE.PURCHASE_REVERT };
            if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, param) != IDOK) return;
            var reasonId = param.ReasonID;
            if (reasonId == 0)
            {
                Alert("请选择或者添加采购单驳回原因");
                return;
            }
            IList failure = DB.Call("purchase.PurchaseOrder.uncheck", ids, reasonId) as IList;
            if (failure != null && failure.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "采购单驳回审核失败原因",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "采购单编号" }, { "error", "错误原因" } },
                    Rows = failure
                });
            }
            RefreshSelectedOrders(ids);
        }

        [Command("#mnu_edit")]
        [Click("#btn_edit")]
        private void OnClickEdit()
        {
            BatchProcess("purchase.PurchaseOrder.toEditStatus", "确定将选中的采购单返回编辑吗？", "采购单返回编辑失败原因");
        }

        /// <summary>
        /// The confirmation is asked before anything else. With isCheckStock on, any rows from the
        /// stock check open a list whose continue button goes to checkStockAfterHandle, and nothing
        /// is submitted yet. With no rows, or with the check off, the orders are submitted through
        /// BatchProcessForce with isForce false.
        /// </summary>
        [Click("#btn_submit")]
        [Command("#mnu_submit")]
        private void OnClickSubmit()
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单"); return;
            }

            if (!Confirm("确定提交选中的采购单吗？", "旺店通ERP旗舰版")) return;

            if (isCheckStock)
            {
                var errorOrderList = (IList)DB.Call("purchase.PurchaseOrder.checkStockForSubmit", ids);

                if (errorOrderList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "采购库存校验",
                        Head = new TupleList {
                            { "purchase_no", "采购单号" },
                            {"spec_no", "商家编码"},
                            {"can_use_stock", "其它仓库可支配库存"},
                            {"bind_warehouse_list", "关联仓库"}
                        },
                        Rows = errorOrderList,
                        RowTemplate = "#purchase_order_check_stock_temp",
                        Buttons = new TupleList { { "btn_continue", "继续" }, { "btn_", "取消" } },
                        Click = new Action<Window, string>((self, btn) => checkStockAfterHandle(self, btn)),
                        Warn = "详情请查看库存明细"
                    });
                }
                else BatchProcessForce("purchase.PurchaseOrder.submit", "确定提交选中的采购单吗？", false, "采购单提交失败原因");
            }
            else BatchProcessForce("purchase.PurchaseOrder.submit", "确定提交选中的采购单吗？", false, "采购单提交失败原因");
        }

        /// <summary>
        /// Ends the stock-check list with 7 before acting. Only the continue button submits, and it
        /// passes an empty tip, so BatchProcessForce asks nothing more. The ids are read again from
        /// the main list's current selection at that moment.
        /// </summary>
        private void checkStockAfterHandle(Window self, string btnId)
        {
            self.EndDialog(7);
            if (btnId.Equals("btn_continue"))
            {
                BatchProcessForce("purchase.PurchaseOrder.submit", string.Empty, false, "采购单提交失败原因");
            }
        }

        /// <summary>
        /// Same submission as the normal path but with isForce true, and without the stock check.
        /// </summary>
        [Command("#mnu_force_submit")]
        private void OnClickForceSubmit()
        {
            BatchProcessForce("purchase.PurchaseOrder.submit", "确定提交选中的采购单吗？", true, "采购单提交失败原因");
        }

        [Command("#mnu_abolish")]
        [Click("#btn_abolish")]
        private void OnClickDel()
        {
            BatchProcess("purchase.PurchaseOrder.cancel", "确定取消选中的采购单吗？", "采购单取消失败原因");
        }

        [Command("#mnu_resume")]
        [Click("#btn_resume")]
        private void OnClickResume()
        {
            BatchProcess("purchase.PurchaseOrder.resume", "确定恢复选中的采购单吗？", "采购单恢复失败原因");
        }

        /// <summary>
        /// If any selected order has a wms_code, the standard question is asked here first. The tip
        /// then becomes a warning that only the ERP record stops waiting, and BatchProcess asks
        /// that as a second question. Without such orders BatchProcess asks the standard question
        /// once.
        /// </summary>
        [Command("#mnu_stop_wait")]
        [Click("#btn_stop_wait")]
        private void OnClickStopWait()
        {
            var tip = "确定停止等待选中的采购单吗？";
            var purchaseElementList = Q("#purchase_order_list").SelectedRows();
            if (purchaseElementList.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }
            foreach (var purchaseElement in purchaseElementList)
            {
                var wmsCode = purchaseElement.Q("td[field=wms_code]").StringValue;
                if (!string.IsNullOrEmpty(wmsCode))
                {
                    if (!Confirm(tip, "旺店通ERP旗舰版")) return;
                    tip = "采购单仓库为委外仓，停止等待只针对erp单据，是否继续？";
                    break;
                }
            }

            BatchProcess("purchase.PurchaseOrder.stopWait", tip, "采购单停止等待失败的原因");
        }
        /// <summary>
        /// Same two-question flow as OnClickStopWait, but it calls the stop-wait-and-settle
        /// procedure.
        /// </summary>
        [Command("#mnu_stop_wait_settle")]
        private void OnClickStopWaitSettle()
        {
            var tip = "确定停止等待并结算选中的采购单吗？";
            var purchaseElementList = Q("#purchase_order_list").SelectedRows();
            if (purchaseElementList.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }
            foreach (var purchaseElement in purchaseElementList)
            {
                var wmsCode = purchaseElement.Q("td[field=wms_code]").StringValue;
                if (!string.IsNullOrEmpty(wmsCode))
                {
                    if (!Confirm(tip, "旺店通ERP旗舰版")) return;
                    tip = "采购单仓库为委外仓，停止等待只针对erp单据，是否继续？";
                    break;
                }
            }

            BatchProcess("purchase.PurchaseOrder.stopWaitAndSettle", tip, "采购单停止等待并结算失败的原因");
        }
        /// <summary>
        /// The four WMS actions pass a success message, so BatchProcess shows it when the server
        /// returns no failures.
        /// </summary>
        [Command("#mnu_push_wms")]
        private void OnClickPushWms()
        {
            BatchProcess("purchase.PurchaseOrder.pushToWms", "确定推送到WMS吗？", "推送WMS失败的原因", "推送到WMS成功");
        }
        [Command("#mnu_cancel_wms")]
        private void OnClickCancelWms()
        {
            BatchProcess("purchase.PurchaseOrder.revertFromWms", "确定从WMS撤回吗？", "从WMS撤回失败原因", "从WMS撤回成功");
        }
        [Command("#mnu_stopwait_wms")]
        private void OnClickStopWaitWms()
        {
            BatchProcess("purchase.PurchaseOrder.stopWaitFromWms", "确定WMS停止等待吗？", "WMS停止等待失败原因", "WMS停止等待成功");
        }
        [Command("#mnu_query_wms")]
        private void OnClickQueryWms()
        {
            BatchProcess("purchase.PurchaseOrder.queryFromWms", "确定WMS单据查询吗？", "WMS单据查询失败原因", "WMS单据查询成功");
        }

        [Command("#mnu_view_provider")]
        private void OnClickViewProvider()
        {
            var e = Q("#purchase_order_list").SelectedRow();
            if (e == null)
            {
                Alert("请选择采购单");
                return;
            }
            int providerID = e.GetData("provider_id", 0);
            var pvOpt = new ProviderEditParams { ProviderId = providerID, IsEdit = false };
            this.DoModal<ProviderEditWindow, ProviderEditParams>(null, pvOpt);
        }

        /// <summary>
        /// An empty or blank remark ends the handler silently after the dialog. Failures from
        /// addRemark open an error list, and all selected rows are rebound.
        /// </summary>
        [Command("#mnu_add_remark")]
        private void OnClickAddRemark()
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }
            var inputField = new TextInput { Title = "请输入追加备注:" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputField }) != IDOK) return;
            var remark = inputField.Value.Trim();
            if (string.IsNullOrEmpty(remark))
            {
                return;
            }
            IList error = DB.Call("purchase.PurchaseOrder.addRemark", ids, remark) as IList;
            if (error != null && error.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "追加备注错误列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "采购单编号" }, { "error", "错误原因" } },
                    Rows = error
                });
            }
            RefreshSelectedOrders(ids);
        }

        /// <summary>
        /// The check compares strings, not dates. The entered value's text is compared character by
        /// character with the current time formatted yyyy-MM-dd HH:mm:ss:ffff, and anything equal
        /// or earlier is rejected. Only the selected row is rebound after the update.
        /// </summary>
        [Command("#mnu_modify_expectime")]
        private void OnClickModifyExpecTime()
        {
            var e = Q("#purchase_order_list").SelectedRow();
            if (e == null)
            {
                Alert("请选择采购单");
                return;
            }
            string expecTime = string.Empty;
            var inputField = new DateTimeInput { Title = "请输入预到货时间:" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputField }) != IDOK) return;
            expecTime = inputField.Value.ToString();
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:ffff");
            if (expecTime.CompareTo(now) <= 0)
            {
                Alert("设置时间不能比当前时间小");
                return;
            }

            DB.Call("purchase.PurchaseOrder.modifyExpecTime", e.RecId(), expecTime);
            RefreshSelectedOrders(new List<int> { e.RecId() });
            Alert("预到货时间更新成功！");
        }

        /// <summary>
        /// The account window returns 0 when no account is chosen, and then nothing is pushed. The
        /// rows are rebound before the result is shown, so the list shows the new push state even
        /// when some orders failed.
        /// </summary>
        [Command("#mnu_push_order")]
        private void OnPushToPurchasePlatform()
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单");
                return;
            }
            if (!batchPushToPurchasePlatform)
            {
                ids = ids.GetRange(0, 1);
            }

            var accountID = PurchaseAccountWindow.Select(this);

            if (accountID == 0)
            {
                return;
            }

            IList failure = DB.Call("purchase.PurchaseOrder.pushToPurchasePlatform", ids, accountID, 1) as IList;
            RefreshSelectedOrders(ids);
            if (failure != null && failure.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "采购单推送失败原因",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "采购单编号" }, { "error", "错误原因" } },
                    Rows = failure
                });
            }
            else
            {
                Alert("推送成功！");
            }
        }

        // 推送采购订单到供销协同平台
        [Command("#mnu_purchase_cooperate")]
        private void OnPushToFenxiao()
        {
            var target = Q("#purchase_order_list").SelectedRow();
            if (target == null)
            {
                Alert("请选择采购单");
                return;
            }
            int pushStatus = target.GetData("push_status", 0);
            DB.Call("purchase.PurchaseOrder.pushToFenxiao", target.RecId(), pushStatus);
            Q("#purchase_order_list").DbRefresh();
        }

        /// <summary>
        /// Delivery info opens only for orders whose push_status is above 10. For example 10 gives
        /// the not-pushed alert and 20 opens the window.
        /// </summary>
        [Command("#mnu_query_delivery_info")]
        private void OnQueryDelieveryInfo()
        {
            var target = Q("#purchase_order_list").SelectedRow();
            if (target == null)
            {
                Alert("请选择采购单");
                return;
            }
            int pushStatus = target.GetData("push_status", 0);
            if (pushStatus > 10)
            {
                DoModal<QueryPurchaseDeliveryWindow, int>(null, target.RecId());
            }
            else
            {
                Alert("采购单未推送供销平台");
            }
        }

        /// <summary>
        /// Rebinds only the given ids through the batch query, matched on purchase_id, without
        /// reloading the page. Afterwards each checked row has both countdown colours reset to
        /// black, then gets the same red rules as OnClickSearch. Without the reset, a row that is
        /// no longer overdue would stay red.
        /// </summary>
        private void RefreshSelectedOrders(List<int> ids)
        {
            this.RebindSelected("#purchase_order_list",
                "purchase.PurchaseOrder.batchQuery", "purchase_id", ids, "purchase.PurchaseOrder.query");
            Q("#purchase_order_list").ForEach(element =>
            {
                var trackNo = element.Field("logistics_no").StringValue;
                var deliveryDate = element.Field("expect_delivery_time");
                var arriveDate = element.Field("expect_arrive_time");
                var status = element.GetData("status", 0);
                var stockinStatus = element.GetData("stockin_status", 0);
                var now = Session.Now;
                element.Field("delivery_remain_time").SetStyleAttr("color", "black");
                element.Field("arrive_remain_time").SetStyleAttr("color", "black");

                if (deliveryDate.DateValue != null)
                {
                    if (DateTime.Parse(deliveryDate.StringValue).CompareTo(now) <= 0)
                    {
                        if ((trackNo == null) || (trackNo == string.Empty && status == 40 && stockinStatus == 0))
                        {
                            element.Field("delivery_remain_time").SetStyleAttr("color", "red");
                        }
                    }
                }
                if (arriveDate.DateValue != null)
                {
                    if (DateTime.Parse(arriveDate.StringValue).CompareTo(now) <= 0 && (status == 40 && stockinStatus == 0))
                    {
                        element.Field("arrive_remain_time").SetStyleAttr("color", "red");
                    }
                }
            }, "tr:checked");
        }

        // 批量处理订单
        private void BatchProcess(string sql, string tip, string error, string success = null)
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单"); return;
            }
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip, "旺店通ERP旗舰版")) return;
            IList failure = DB.Call(sql, ids) as IList;
            RefreshSelectedOrders(ids);
            if (failure != null && failure.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "采购单编号" }, { "error", "错误原因" } },
                    Rows = failure
                });
            }
            else if (!string.IsNullOrEmpty(success))
            {
                Alert(success);
            }
        }

        /// <summary>
        /// Same as BatchProcess except that the procedure also receives isForce. Callers pass an
        /// empty tip to skip the confirmation.
        /// </summary>
        private void BatchProcessForce(string sql, string tip, bool isForce, string error, string success = null)
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单"); return;
            }
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip, "旺店通ERP旗舰版")) return;
            IList failure = DB.Call(sql, ids, isForce) as IList;
            RefreshSelectedOrders(ids);
            if (failure != null && failure.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "采购单编号" }, { "error", "错误原因" } },
                    Rows = failure
                });
            }
            else if (!string.IsNullOrEmpty(success))
            {
                Alert(success);
            }
        }

        /// <summary>
        /// One handler serves both print buttons. #btn_print_more skips the print dialog. The data
        /// callback uses the sort and in-transit choices read at click time. The print log is
        /// written only when PrintHelper.Print returns true.
        /// </summary>
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要打印的采购单");
                return;
            }

            int sortType = Q("#print_purchase_sort_type").IntegerValue;
            int onwayType = Q("#print_purchase_onway_type").IntegerValue;

            var acquire = new Func<PrintTemplate, List<int>, object, IList>((template, orderIds, ext) =>
            {
                return (IList)DB.Call("purchase.PurchaseOrder.getPrintData", orderIds, sortType, onwayType);
            });
            var printAction = getPrintAction();

            bool isShowDialog = true;

            if (btn.Test("#btn_print_more"))
            {
                isShowDialog = false;
            }

            if (PrintHelper.Print(this, "采购单", "purchase", ids, acquire, isShowDialog, printAction, copies: 1))
            {
                DB.Call("purchase.PurchaseOrder.setPrintLog", ids);
            }
        }

        //分享或打印自动化，增加处理，将商品相同但规格不同的商品合并为一个商品，规格的名称后续拼接到商品名称后
        private Func<IDictionary<string, object>, PrintData, string, PrintData> getPrintAction()
        {
            return (order, printData, detailPrintName) =>
        {
            if (printData == null)
            {
                return null;
            }

            var tablesBeforeMerged = printData.Tables.GetValue(detailPrintName, null);
            IList<IDictionary<string, object>> tablesMerged = null;
            tablesMerged = new List<IDictionary<string, object>>();


            IDictionary<string, object> mergedRow = null;
            // For example rows (Shirt, Red, 2), (Shirt, Blue, 3), (Hat, one size, 1) give two
            // rows. The Shirt row gets goods_spec_name_num "Red*2\nBlue*3" and the Hat row stays
            // single. The quantities are formatted with ToGoodsNum.
            foreach (var itemTable in tablesBeforeMerged)
            {
                if (mergedRow != null && itemTable["goods_name"].Equals(mergedRow["goods_spec_goods_name"]))
                {
                    // 如果图片为空就用其他的商品进行覆盖
                    if (mergedRow.GetValue("goods_img_url", string.Empty).Equals(string.Empty) && !itemTable.GetValue("img_url", string.Empty).Equals(string.Empty))
                    {
                        mergedRow.Add("goods_img_url", itemTable.GetValue("img_url", string.Empty));
                    }

                    mergedRow["goods_spec_name_num"] =
                        mergedRow["goods_spec_name_num"] + "\n" +
                        itemTable.GetValue("spec_name", string.Empty) + "*" +
                        itemTable.GetValue("num", 0).ToGoodsNum();

                    mergedRow["goods_spec_no_num"] =
                        mergedRow["goods_spec_no_num"] + "\n" +
                        itemTable.GetValue("spec_no", string.Empty);

                    mergedRow["goods_spec_code_num"] =
                        mergedRow["goods_spec_code_num"] + "\n" +
                        itemTable.GetValue("spec_code", string.Empty);

                    mergedRow["goods_spec_column_num"] =
                        mergedRow["goods_spec_column_num"] + "\n" +
                        itemTable.GetValue("num", 0).ToGoodsNum();
                    mergedRow["goods_spec_remark"] =
                        mergedRow["goods_spec_remark"] + "\n" +
                        itemTable.GetValue("remark", string.Empty);
                }
                else if (mergedRow == null || !itemTable["goods_name"].Equals(mergedRow["goods_spec_goods_name"]))
                {
                    mergedRow = new OrderedDictionary<string, object>();
                    mergedRow["goods_spec_goods_name"] = itemTable["goods_name"];
                    // 如果图片为空就用其他的商品进行覆盖
                    if (mergedRow.GetValue("goods_img_url", string.Empty).Equals(string.Empty) && !itemTable.GetValue("img_url", string.Empty).Equals(string.Empty))
                    {
                        mergedRow.Add("goods_img_url", itemTable.GetValue("img_url", string.Empty));
                    }
                    mergedRow["goods_spec_name_num"] =
                        itemTable.GetValue("spec_name", string.Empty) + "*" +
                        itemTable.GetValue("num", 0).ToGoodsNum();

                    mergedRow["goods_spec_no_num"] =
                        itemTable.GetValue("spec_no", string.Empty);

                    mergedRow["goods_spec_code_num"] =
                        itemTable.GetValue("spec_code", string.Empty);

                    mergedRow["goods_spec_column_num"] =
                        itemTable.GetValue("num", 0).ToGoodsNum();

                    mergedRow["goods_spec_remark"] = itemTable.GetValue("remark", string.Empty);
                    tablesMerged.Add(mergedRow);
                }
            }

            // The merged rows are added as a new details_goods table next to the original detail
            // table, which stays unchanged. With no merged rows nothing is added.
            if (tablesMerged != null && tablesMerged.Count > 0)
            {
                printData.Tables.Add("details_goods", tablesMerged);
            }
            return printData;
        };
        }

        /// <summary>
        /// Opens the goods summary for the selected orders. The dialog result changes nothing in
        /// this window.
        /// </summary>
        [Click("#btn_purchase_goods_summary")]
        private void OnClickPurchaseSummary(Element btn)
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要进行汇总的采购单");
                return;
            }

            var param = new PurchaseGoodsSummaryParams
            {
                purchaseIds = ids
            };
            if (this.DoModal<PurchaseGoodsSummaryWindow, PurchaseGoodsSummaryParams>(null, param) == IDOK)
            {
            }
        }

        /// <summary>
        /// The note is created with type 10 for the checked order. On IDOK the row's note_count
        /// data and the counter show the new total from the dialog, and the note list reloads
        /// without a full search.
        /// </summary>
        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            var tr = Q("#purchase_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择采购单");
                return;
            }
            int orderId = tr.RecId();
            var param = new NoteEditParams { Type = 10, OrderId = orderId };
            if (this.DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                Q(string.Format("#purchase_order_list > tr[rec_id={0}]", orderId)).SetData("note_count", param.NoteCount, true);
                Q("#note_count").SetValue(param.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }

        /// <summary>
        /// Also fires on a double click in the note list. With no checked note it does nothing. The
        /// current message is passed in for editing, and the list reloads only on IDOK.
        /// </summary>
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            var tr = Q("#note_list > tr:checked");
            if (tr == null) return;
            var param = new NoteEditParams { NoteRecId = tr.RecId(), Message = tr.Field("message").Text };
            if (this.DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        /// <summary>
        /// The service case is filed against the order (type 10), with the provider as its object
        /// (type 2) and the order's warehouse.
        /// </summary>
        [Command("#mnu_new_servicecase")]
        private void OnCommandNewServiceCase()
        {
            var tr = Q("#purchase_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择采购单");
                return;
            }

            var param = new TaskParams();
            param.orderType = 10;
            param.orderID = tr.RecId();
            param.orderNO = tr.Field("purchase_no").StringValue;
            param.warehouseID = tr.GetData("warehouse_id", 0);
            param.objectId = tr.GetData("provider_id", 0);
            param.objectName = tr.Field("provider_name").StringValue;
            param.objectType = 2;

            if (DoModal<NewServiceCaseWindow, TaskParams>(null, param) != IDOK) return;
        }

        /// <summary>
        /// Looks up an existing case for the order with type 10. A null result means there is none.
        /// Otherwise the window opens in view mode with the stored image URLs and order id.
        /// </summary>
        [Command("#mnu_show_servicecase")]
        private void OnCommandLookServiceCase()
        {
            Element tr = Q("#purchase_order_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择采购单");
                return;
            }
            int orderID = tr.RecId();
            IDictionary<string, object> d = (IDictionary<string, object>)DB.Call("oa.Task.queryByTradeId", orderID, 10);
            if (d == null)
            {
                Alert("当前采购单不存在事务");
                return;
            }
            var param = new TaskParams();
            param.imageUrls = d["image_urls"].ToString();
            param.orderID = d["order_id"].ToInteger();
            param.orderType = 10;
            param.isNewServiceCase = false;
            this.DoModal<NewServiceCaseWindow, TaskParams>(null, param);
        }

        /// <summary>
        /// Prefills the payment method from the order row and the expected arrival from the order.
        /// The post fee input accepts digits and dots and defaults to "0". The five inputs are sent
        /// as one dictionary keyed by column name, and only the logistics tab list reloads.
        /// </summary>
        [Click("#btn_add_logistics")]
        private void OnClickAddLogistics()
        {
            var tr = Q("#purchase_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择采购单");
                return;
            }
            int purchaseId = tr.RecId();
            int postPay = tr.GetData("postfee_pay_type", 0); // 最近创建的一单的付款方式
            var logisticsNoInput = new TextInput { Title = "物流单号:", AllowEmpty = true, MaxLength = 40 };
            var logisticsCoIdInput = new SelectInput
            {
                Title = "物流公司:",
                BindSQL = "setting.Logistics.purchaseList",
                Options = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(0, "无") },
                Value = 0
            };
            var postFeePayTypeInput = new SelectInput
            {
                Title = "付款方式:",
                Options = new List<KeyValuePair<int, string>> { 
                 new KeyValuePair<int, string>(0, "无"),
                new KeyValuePair<int, string>(1, "现付"),
                new KeyValuePair<int, string>(2, "到付"),
                new KeyValuePair<int, string>(3, "包邮")
                }, Value = postPay
            };
            var postFeeInput = new TextInput
            {
                Title = "邮费:",
                NoValue = "0",
                Value = "0",
                Filter = "0~9.",
                AllowEmpty = true
            };
            // 采购单预到货时间
            string expectArriveTimeStr = tr.Field("expect_arrive_time").StringValue;

            var estiArriveTimeInput = new DateTimeInput { Title = "预计到货时间:", Value = expectArriveTimeStr, CheckValid = false };
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { logisticsNoInput, logisticsCoIdInput, postFeePayTypeInput, postFeeInput, estiArriveTimeInput }) == IDOK)
            {
                var param = new Dictionary<string, object>();
                param.Add("logistics_no", logisticsNoInput.Value);
                param.Add("logistics_id", logisticsCoIdInput.Value);
                param.Add("postfee_pay_type", postFeePayTypeInput.Value);
                param.Add("post_fee", postFeeInput.Value);
                param.Add("purchase_id", purchaseId);
                param.Add("esti_arrive_time", estiArriveTimeInput.Value);
                DB.Call("purchase.PurchaseOrder.createPurchaseLogistics", param);
                Q("#purchase_order_logistics_list").DbRefresh();
            }
        }

        /// <summary>
        /// Also fires on a double click of a checked logistics row. The inputs are prefilled from
        /// that row. The row's stock-in numbers and rec_id are sent with the edited values, and
        /// only the logistics list reloads.
        /// </summary>
        [Click("#btn_chg_logistics")]
        [DblClickTR("#purchase_order_logistics_list>tr:checked:not(.header)")]
        private void OnClickChgLogistics()
        {
            var logisticsTr = Q("#purchase_order_logistics_list>tr:checked:not(.header)");
            if (logisticsTr == null)
            {
                Alert("请选择要修改的物流信息");
                return;
            }
            var logisticsNoInput = new TextInput { Title = "物流单号:", AllowEmpty = true, Value = logisticsTr.Field("logistics_no").StringValue };
            var logisticsCoIdInput = new SelectInput
            {
                Title = "物流公司:",
                BindSQL = "setting.Logistics.purchaseList",
                Options = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(0, "无") },
                Value = logisticsTr.GetData("logistics_id", 0)
            };
            var postFeePayTypeInput = new SelectInput
            {
                Title = "付款方式:",
                Options = new List<KeyValuePair<int, string>> { 
                 new KeyValuePair<int, string>(0, "无"),
                new KeyValuePair<int, string>(1, "现付"),
                new KeyValuePair<int, string>(2, "到付"),
                new KeyValuePair<int, string>(3, "包邮")
                },
                Value = logisticsTr.GetData("postfee_pay_type", 0)
            };
            var postFeeInput = new TextInput
            {
                Title = "邮费:",
                NoValue = "0",
                Value = logisticsTr.Field("post_fee").StringValue,
                Filter = "0~9.",
                AllowEmpty = true
            };

            var estiArriveTimeInput = new DateTimeInput
            {
                Title = "预计到货时间:",
                Value = logisticsTr.GetData("esti_arrive_time", null),
                CheckValid = false
            };

            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { logisticsNoInput, logisticsCoIdInput, postFeePayTypeInput, postFeeInput, estiArriveTimeInput }) == IDOK)
            {
                var param = new Dictionary<string, object>();
                param.Add("logistics_no", logisticsNoInput.Value);
                param.Add("logistics_id", logisticsCoIdInput.Value);
                param.Add("stockin_nos", logisticsTr.Field("stockin_nos").StringValue);
                param.Add("postfee_pay_type", postFeePayTypeInput.Value);
                param.Add("post_fee", postFeeInput.Value);
                param.Add("rec_id", logisticsTr.RecId());
                param.Add("esti_arrive_time", estiArriveTimeInput.Value);
                DB.Call("purchase.PurchaseOrder.updatePurchaseLogistics", param);
                Q("#purchase_order_logistics_list").DbRefresh();
            }
        }

        /// <summary>
        /// Deletes the checked logistics record after a confirmation, then reloads only the
        /// logistics list.
        /// </summary>
        [Click("#btn_del_logistics")]
        private void OnClickDelLogistics()
        {
            var logisticsTr = Q("#purchase_order_logistics_list>tr:checked:not(.header)");
            if (logisticsTr == null)
            {
                Alert("请选择要删除的物流信息");
                return;
            }
            if (!Confirm("确认删除所选物流记录？", "旺店通ERP旗舰版"))
            {
                return;
            }
            DB.Call("purchase.PurchaseOrder.deletePurchaseLogistics", logisticsTr.RecId());
            Q("#purchase_order_logistics_list").DbRefresh();
        }

        /// <summary>
        /// Allowed only when push_platform_status is 10 or 20. The server's message is shown as it
        /// comes back, then the order row and the logistics list are refreshed to pick up fetched
        /// logistics.
        /// </summary>
        [Click("#btn_get_logistics")]
        private void OnClickGetLogistics()
        {
            var tr = Q("#purchase_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择采购单");
                return;
            }
            int purchaseId = tr.RecId();
            int push_platform_status = tr.GetData("push_platform_status", 0);
            if (push_platform_status != 10 && push_platform_status != 20)
            {
                Alert("采购单推送平台状态非[推送成功]或[已发货]状态");
                return;
            }
            var message = (string)DB.Call("purchase.PurchaseOrder.query1688PurchaseOrderInfoManual", purchaseId);
            Alert(message);
            RefreshSelectedOrders(new List<int> { purchaseId });
            Q("#purchase_order_logistics_list").DbRefresh();
        }

        [Click("#btn_auto")]
        private void OnClickAutoPurchase(Element e, BehaviorArguments evt)
        {
            SmartPurcharse(evt.Target);
        }

        [MouseClick("#opt_alarm_purchase,#opt_auto_purchase")]
        private void OnClickAlarmPurchase(Element e, MouseArguments evt)
        {
            SmartPurcharse(evt.Target);
        }

        /// <summary>
        /// The clicked element's id picks the mode: opt_auto_purchase gives "custom" and any other
        /// id, including the toolbar button's target, gives "alarm". Both open the condition window
        /// in bulk-purchase handling.
        /// </summary>
        private void SmartPurcharse(Element target)
        {
            string val = target.Attr("id");
            var param = new PurchaseAutoConditionParams { type = string.Empty };
            if (val == "opt_auto_purchase")
            {
                param.type = "custom";
            }
            else
            {
                param.type = "alarm";
            }
            param.handleType = "btn_bulk_purchase";
            this.DoModal<PurchaseAutoConditionWindow, PurchaseAutoConditionParams>(null, param);
        }


        /// <summary>
        /// The share template comes from user config 5, and 0 means none is set; the user is then
        /// offered the share settings instead. The number of orders is limited by
        /// purchase_order_share_limit, default 10. Old PDFs are cleared, each order is printed to
        /// PDF, and the HTML page is built from the files and opened.
        /// </summary>
        [Click("#btn_share")]
        [MouseClick("#btn_share")]
        private void OnClickSharePurchase()
        {
            int templateId = (int)DB.Call("setting.UserCfgData.getUserCfg", 5);
            var purchaseIds = Q("#purchase_order_list").SelectedRowsId(false);
            int limitCount = DB.Cfg.Get("purchase_order_share_limit", 10);
            if (purchaseIds.Count > limitCount)
            {
                Alert("采购单模板分享上限为10单，请重新选择");
                return;
            }
            if (templateId == 0)
            {
                if (!Confirm("模板不存在，是否前往分享内容配置选择图片模板？", "旺店通ERP旗舰版")) return;
                this.DoModal<PurchaseOrderShareSettingWindow, bool>(null, true);
                return;
            }
            var maxLong = deleteSharePdf();
            var files = printSharePdf(templateId, maxLong);
            // A null list means printSharePdf already showed its own alert. An empty list means no
            // print reported success.
            if (files == null)
            {
                return;
            }
            if (files.Count == 0)
            {
                Alert("生成PDF失败");
                return;
            }
            var path = createShareHtml(files);
            if (!string.IsNullOrEmpty(path))
            {
                Utils.ShellExec(path);
            }
        }

        /// <summary>
        /// Ensures the folder exists and deletes PDFs whose 14-character name, read as a
        /// yyyyMMddHHmmss number, is more than two days older than the session time. Delete errors
        /// are ignored. It returns the largest such name, counting deleted files, and printSharePdf
        /// uses it so new names stay above every existing one. Names of other lengths are skipped.
        /// </summary>
        private long deleteSharePdf()
        {
            if (!Directory.Exists(pdfPath))
            {
                Directory.CreateDirectory(pdfPath);
            }
            var files = Directory.GetFiles(pdfPath, "*.pdf");
            var oldTime = Session.Now.AddDays(-2).ToString("yyyyMMddHHmmss");
            var oldLong = long.Parse(oldTime);
            long maxLong = 0;
            foreach (var filePath in files)
            {
                var fileName = Path.GetFileNameWithoutExtension(filePath);
                if (fileName.Length != 14)
                {
                    continue;
                }
                long fileLong = long.Parse(fileName);
                if (fileLong < oldLong)
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception)
                    {
                    }
                }
                maxLong = maxLong < fileLong ? fileLong : maxLong;
            }
            return maxLong;
        }

        /// <summary>
        /// Picks a printer from #printer_list_tmp. An exact match with findPdf wins and ends the
        /// search; otherwise the last name containing PDF or pdf is used. With none, the user is
        /// told to install a PDF printer. The three local config keys select automatic printing,
        /// the printer and the template for the purchase_share print type.
        /// </summary>
        private List<string> printSharePdf(int templateId, long maxLong)
        {
            var ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要分享的采购单");
                return null;
            }

            string printType = "purchase_share";
            string findPdf = "Microsoft Print to PDF";
            string findPrint = string.Empty;
            foreach (var o in A("#printer_list_tmp option"))
            {
                string printerName = o.Text;
                if (printerName.Equals(findPdf))
                {
                    findPrint = findPdf;
                    break;
                }
                if (printerName.Contains("PDF") || printerName.Contains("pdf"))
                {
                    findPrint = printerName;
                }
            }
            if (string.IsNullOrEmpty(findPrint))
            {
                Alert("分享功能需借助PDF打印功能实现，请先安装支持PDF打印的组件，如office/wps");
                return null;
            }

            LDB.Cfg.Set("print_" + printType + "_auto", true);
            LDB.Cfg.Set("print_printer_" + printType, findPrint);
            LDB.Cfg.Set("print_temp_" + printType, templateId.ToString());

            int sortType = Q("#print_purchase_sort_type").IntegerValue;
            int onwayType = Q("#print_purchase_onway_type").IntegerValue;

            var acquire = new Func<PrintTemplate, List<int>, object, IList>((template, orderIds, ext) =>
            {
                return (IList)DB.Call("purchase.PurchaseOrder.getPrintData", orderIds, sortType, onwayType);
            });
            var printAction = getPrintAction();
            bool isShowDialog = true;
            //加上时间命名，防止重名
            string endTime = Session.Now.ToString("yyyyMMddHHmmss");
            long endLong = long.Parse(endTime);
            if (endLong < maxLong)
            {
                endLong = maxLong + 1;
            }

            string path = pdfPath + "\\";
            var files = new List<string>();
            // Each order is printed on its own to its own file. Only prints that report success
            // are listed, so the list can be shorter than ids.
            foreach (var id in ids)
            {
                string savePath = path + endLong + ".pdf";
                endLong++;

                List<int> oneId = new List<int> { id };
                if (PrintHelper.Print(this, savePath, printType, oneId, acquire, isShowDialog, printAction, copies: 1))
                {
                    files.Add(savePath);
                }
            }
            // 可能有未能下载的
            bool allFilesExist = false;
            for (int t = 0; t < 50 && !allFilesExist; t++)
            {
                allFilesExist = true;
                foreach (var filePath in files)
                {
                    if (!File.Exists(filePath))
                    {
                        allFilesExist = false;
                        break;
                    }
                }
                if (!allFilesExist)
                {
                    Thread.Sleep(100);
                }
            }
            return files;
        }

        /// <summary>
        /// Overwrites purchase_share.html with startHtml and then each existing PDF as a quoted
        /// base64 string. The strings are separated by commas, which fills the srcList array that
        /// startHtml opens and endHtml closes. Missing files are skipped, and the first flag keeps
        /// a comma from coming before the first item.
        /// </summary>
        private string createShareHtml(List<string> paths)
        {
            bool first = true;
            string filePath = pdfPath + "\\purchase_share.html";
            using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                using (var sw = new System.IO.StreamWriter(fs))
                {
                    // 先写开始部分
                    sw.Write(startHtml);
                    foreach (var localPath in paths)
                    {
                        if (!File.Exists(localPath))
                        {
                            continue;
                        }
                        //处理占用情况，防止无法删除
                        while (true)
                        {
                            try
                            {
                                byte[] bytes = File.ReadAllBytes(localPath);
                                string base64 = Convert.ToBase64String(bytes);
                                if (first)
                                {
                                    first = false;
                                }
                                else
                                {
                                    sw.Write(",");
                                }
                                sw.Write("\"");
                                sw.Write(base64);
                                sw.Write("\"");
                                try
                                {
                                    File.Delete(localPath);
                                }
                                catch (Exception)
                                {
                                }
                                break;
                            }
                            catch (IOException)
                            {
                                //主动等待占用进程释放，将其转化为字符串后再进行删除
                                Thread.Sleep(10);
                            }
                        }
                    }
                    // 最后写结束
                    sw.Write(endHtml);
                }
            }
            GC.Collect();
            return filePath;
        }

        /// <summary>
        /// Start of the share page: a header with copy and page buttons and an iframe, then a
        /// script that loads pdfjsLib and opens the srcList array. It must stay paired with
        /// endHtml, which closes that array.
        /// </summary>
        string startHtml = "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"UTF-8\"/><meta name=\"viewport\"content=\"width=device-width, initial-scale=1.0\"/><title>采购单分享</title><style>body,html{margin:0;padding:0}.container{display:flex;flex-direction:column;height:100vh}.header{display:flex;justify-content:space-between;padding:16px}</style></head><body><div class=\"container\"><div class=\"header\"><div class=\"title\"><span class=\"title-tex\">采购单预览</span><a href=\"javascript:void(0)\"class=\"title-copy\"onclick=\"copyClick()\">复制</a></div><div class=\"page-box\"><button id=\"lastBtn\"onclick=\"lastClick()\">上一页</button><span id=\"pageText\"></span><button id=\"nextBtn\"onclick=\"nextClick()\">下一页</button></div><div class=\"holder\"></div></div><iframe id=\"pdfIframe\"style=\"flex: 1\"><p>您的浏览器不支持预览PDF</p></iframe></div><script src=\"https://static.example/js/pdf.min.js\"></script><script>const srcList=[";
        /// <summary>
        /// Closes srcList and shows one PDF at a time in the iframe as a base64 data URL, with
        /// previous and next buttons disabled at the ends. Copy renders every page of the current
        /// PDF at scale 2 to a canvas and puts each page on the clipboard as a PNG.
        /// </summary>
        string endHtml = "];</script><script>let iframeDOM,lastDOM,nextDOM,pageText;let currentNum=0;window.onload=(e)=>{iframeDOM=document.getElementById(\"pdfIframe\");lastDOM=document.getElementById(\"lastBtn\");nextDOM=document.getElementById(\"nextBtn\");pageTextDOM=document.getElementById(\"pageText\");setPrevew(srcList[0]);changePageText();judgeBtnDisabled()};function setPrevew(b){iframeDOM.src=`data:application/pdf;base64,${b}`}function lastClick(){currentNum--;setPrevew(srcList[currentNum]);judgeBtnDisabled();changePageText()}function nextClick(){currentNum++;setPrevew(srcList[currentNum]);judgeBtnDisabled();changePageText()}function judgeBtnDisabled(){lastDOM.disabled=currentNum<=0;nextDOM.disabled=currentNum>=srcList.length-1}function changePageText(){pageTextDOM.innerText=`${currentNum+1}/${srcList.length}`}function copyClick(){renderCanvas(iframeDOM.src)}async function clipboardImg(url){try{const data=await fetch(url);const blob=await data.blob();await navigator.clipboard.write([new window.ClipboardItem({[blob.type]:blob}),]);alert(\"复制成功\")}catch(err){alert(\"复制失败\")}}function renderCanvas(src){pdfjsLib.getDocument(src).promise.then((pdf)=>{const pagesCount=pdf.numPages;for(let i=1;i<=pagesCount;i++){pdf.getPage(i).then((page)=>{const canvas=document.createElement(\"canvas\");const context=canvas.getContext(\"2d\");const viewport=page.getViewport({scale:2});canvas.height=viewport.height;canvas.width=viewport.width;page.render({canvasContext:context,viewport:viewport,}).promise.then(()=>{const imgUrl=canvas.toDataURL(\"image/png\");clipboardImg(imgUrl)})})}})}</script></body></html>";

        [MouseClick("#btn_share_setting")]
        private void OnClickSharePurchaseSetting()
        {
            this.DoModal<PurchaseOrderShareSettingWindow, bool>(null, true);
        }

        /// <summary>
        /// Swaps the "click to total" link for the totals line. When #total_count is 0 it shows a
        /// formatted zero without querying. Otherwise it runs the totals query with the same filter
        /// controls as OnClickSearch.
        /// </summary>
        [MouseUp("#total_click")]
        private void OnClickTotal()
        {
            Q("#total_click").SetStyleAttr("display", "none");
            Q("#total_info").SetStyleAttr("display", "inline");
            // 有数据才查询
            if (Q("#total_count").IntegerValue == 0)
            {
                Q("#total_goods").SetValue(0.ToGoodsNum());
                return;
            }
            Row total = DB.Row("purchase.PurchaseOrder.queryTotalPurchaseInfo", this.ToQueryParam(".flat_bar", "[qp]"));
            Q("#total_goods").SetValue(total["total_goods"].ToGoodsNum());
        }

        /// <summary>
        /// Called after each search so the totals line goes back to its unqueried state and the
        /// progress button returns to its first step. A new search would otherwise leave totals
        /// from old filters on screen.
        /// </summary>
        private void RefTotal()
        {
            Q("#total_click").SetStyleAttr("display", "inline");
            Q("#total_info").SetStyleAttr("display", "none");
            Q("#total_goods").SetValue(string.Empty);
            Q("#btn_refresh").SetText("采购单进度更新");
        }

        /// <summary>
        /// Opens the confirmation window for the checked order. Its result changes nothing in this
        /// list.
        /// </summary>
        [Command("#mnu_confirm")]
        private void OnClickConfirm()
        {
            var tr = Q("#purchase_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择采购单");
                return;
            }
            int purchaseId = tr.RecId();
            if (this.DoModal<PurchaseOrderConfirmWindow, int>(null, purchaseId) != IDOK) return;
        }

        /// <summary>
        /// Saves the in-transit print choice to the same local key that OnLoad reads.
        /// </summary>
        [ButtonStateChanged("#print_purchase_onway_type")]
        private void OnChangeOnweyType()
        {
            int val = Q("#print_purchase_onway_type").IntegerValue;
            LDB.Cfg.Set("print_purchase_onway_type", val);
        }

        /// <summary>
        /// Acts only on clicks on the cell's icon. An empty tracking number gives an alert and
        /// closes any open tracking window. A logistics company id of 0 stops with an alert. The
        /// phone hint is the last four characters of telno when it is longer than four, for example
        /// 123456 gives 3456; otherwise it is empty.
        /// </summary>
        [MouseClick("#purchase_order_list > tr > td[field=logistics_no]")]
        private void OnLogisticsTrace(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return;
            }
            var trackNo = e.StringValue;
            if (trackNo == string.Empty)
            {
                Alert("物流单号为空");
                LogisticsTrackfastWindow win = (LogisticsTrackfastWindow)Window.FromName("LogisticsTrackfastWindow");
                if (win != null) win.EndDialog(1);
                return;
            }
            int logisticsId = e.Parent.GetData("logistics_id", 0);
            if (logisticsId == 0)
            {
                Alert("请维护采购对应物流公司");
                return;
            }
            string telno = e.Parent.Field("telno").StringValue;
            if (telno.Length > 4)
            {
                telno = telno.Substring(telno.Length - 4, 4);
            }
            else
            {
                telno = string.Empty;
            }

            var param = new LogisticsTrackParams { logisticsId = logisticsId, logisticsNo = trackNo, phone = telno };

            // The lookup uses shop 0 and the logistics id. A missing trace_type is treated as 3,
            // and any other value switches the tracking window to type 1.
            IDictionary<string, object> logisticsAppoint = (IDictionary<string, object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointByShop", 0, logisticsId);
            if (logisticsAppoint != null)
            {
                int traceType = (int)logisticsAppoint.GetValue("trace_type", 3);
                if (traceType != 3)
                {
                    param.type = 1;
                }
            }

            OpenNewWindow.Show<Dictionary<string, object>>(this, param);
        }

        /// <summary>
        /// Same tracking flow for the checked row in the logistics tab. Here the phone hint comes
        /// from the checked order row, not the logistics row.
        /// </summary>
        [Command("#mnu_logistics_track")]
        [MouseClick("#purchase_order_logistics_list > tr > td[field=logistics_no]")]
        private void OnShowLogisticsTrade()
        {
            var tr = Q("#purchase_order_logistics_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            string trackNo = tr.Field("logistics_no").StringValue;
            if (trackNo == string.Empty)
            {
                Alert("物流单号为空");
                LogisticsTrackfastWindow win = (LogisticsTrackfastWindow)Window.FromName("LogisticsTrackfastWindow");
                if (win != null) win.EndDialog(1);
                return;
            }
            int logisticsCoId = Q("#purchase_order_logistics_list >tr:checked").GetData("logistics_id", 0);
            if (logisticsCoId == 0)
            {
                Alert("请维护采购对应物流公司");
                return;
            }
            // 手机号后4位
            string telno = Q("#purchase_order_list >tr:checked").Field("telno").StringValue;
            if (telno.Length > 4)
            {
                telno = telno.Substring(telno.Length - 4, 4);
            }
            else
            {
                telno = string.Empty;
            }

            var param = new LogisticsTrackParams { logisticsId = logisticsCoId, logisticsNo = trackNo, phone = telno };

            //专用物流轨迹跳转链接判断
            IDictionary<string, object> logisticsAppoint = (IDictionary<string, object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointByShop", 0, logisticsCoId);
            if (logisticsAppoint != null)
            {
                int traceType = (int)logisticsAppoint.GetValue("trace_type", 3);
                if (traceType != 3)
                {
                    param.type = 1;
                }
            }

            OpenNewWindow.Show<Dictionary<string, object>>(this, param);
        }

        /// <summary>
        /// The function acts as a cursor. The first call loads the SPU detail rows, each call moves
        /// to the next row and returns it, and null marks the end. ExcelUtils.Export pulls rows
        /// through it with the given grouping, image and column header arguments.
        /// </summary>
        [Command("#mnu_export_excel")]
        private void OnExportExcel()
        {
            Element tr = Q("#purchase_order_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择采购单");
                return;
            }
            int purchaseId = tr.RecId();
            RowSet odr = null;
            Func<IDictionary<string, object>> func = () =>
            {
                if (odr == null)
                {
                    odr = DB.Rows("purchase.PurchaseOrder.querySpuDetail", purchaseId);
                }
                if (!odr.Next())
                {
                    return null;
                }
                return odr.CurrentRow;
            };
            // 导出列表
            ExcelUtils.Export(this, func, "goods_no", new string[] { "goods_name" }, new string[] { "spec_name", "img_url", "num" }, "img_url", new Dictionary<string, string> { { "goods_name", "货品名称" }, { "img_url", "图片" }, { "spec_name", "规格" }, { "num", "数量" } }, new Dictionary<string, string> { { "num", "goods_count" } }
            );
        }

        /// <summary>
        /// Opens the order editor in copy mode for the checked order. On IDOK the whole list and
        /// the detail list reload so the new order appears.
        /// </summary>
        [Command("#mnu_copy")]
        private void OnClickCopy()
        {
            Element tr = Q("#purchase_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择采购单");
                return;
            }
            int orderID = tr.RecId();
            var param = new PurchaseOrderParam()
            {
                purchaseID = orderID,
                isCopy = true
            };
            if (DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, param) == IDOK)
            {
                Q("#purchase_order_list").DbRefresh();
                Q("#purchase_order_detail_list").DbRefresh();
            }
        }

        /// <summary>
        /// Uses the Excel template path saved by OnClickSelectExcelTemplate in local config.
        /// Without one it stops with an alert. The sheet is filled from the single-order query and
        /// the all-details query for the checked order.
        /// </summary>
        [Click("#btn_export_by_template")]
        private void OnClickImportAreaAlias()
        {
            Element tr = Q("#purchase_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择采购单");
                return;
            }
            int orderID = tr.RecId();

            // 获取当前默认使用模板,且为采购单管理独有
            string template = LDB.Cfg.Get("purchase_order_mgr_export_template");
            if (template == null)
            {
                Alert("请指定导出使用模板");
                return;
            }
            ExportSheetBySQL("purchase.PurchaseOrder.queryOneOrderInfoForExportAdapter", "purchase.PurchaseOrder.queryOrderAllDetail", template, orderID);
        }

        /// <summary>
        /// Lets the user pick an .xls or .xlsx file. A cancelled dialog returns an empty path and
        /// keeps the old template.
        /// </summary>
        [MouseClick("#opt_select_template")]
        private void OnClickSelectExcelTemplate(Element e, MouseArguments evt)
        {
            // 选择默认模板
            string sourcePath = Utils.GetOpenFile(this.Hwnd(), "Excel(*.xls)|*.xls;|Excel(*.xlsx)|*.xlsx;|");
            if (string.IsNullOrEmpty(sourcePath)) return;
            LDB.Cfg.Set("purchase_order_mgr_export_template", sourcePath);

        }

        /// <summary>
        /// Applies to order types 2 and 3 only. Type 3 disables the review, submit, merge, edit,
        /// abolish and resume items. Type 2 disables confirm, stop-wait, merge, the WMS items, push
        /// and resume. It runs after all other menu rules, so these items stay disabled for those
        /// types.
        /// </summary>
        private void MasterAndSubOrderBtnControll(int orderType)
        {
            if (orderType != 2 && orderType != 3)
            {
                return;
            }
            if (orderType == 3)
            {
                ForEach(e =>
                {
                    e.SetState(ElementState.STATE_DISABLED, 0);
                }, "#mnu_check,#mmu_froce_check,#mnu_facheck,#mnu_uncheck,#mnu_submit,#mnu_force_submit,#mnu_merge,#mnu_edit,#mnu_abolish,#mnu_resume");
            }
            else
            {
                ForEach(e =>
                {
                    e.SetState(ElementState.STATE_DISABLED, 0);
                }, "#mnu_confirm,#mnu_stop_wait,#mnu_stop_wait_settle,#mnu_merge,#mnu_push_wms,#mnu_cancel_wms,#mnu_stopwait_wms,#mnu_query_wms,#mnu_push_order,#mnu_resume");
            }
        }

        /// <summary>
        /// Requires exactly one checked order row. The warehouse lookup may return null, and then
        /// the provider number and account stay empty. Arrival time and wms_code are passed as
        /// text, and the list reloads only on IDOK.
        /// </summary>
        [Command("#jingdong_subscribe")]
        private void OnSubsribeOfJD()
        {
            if (!Exists("#purchase_order_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要预约的采购单！");
                return;
            }
            var selectedTr = Q("#purchase_order_list").A(":root > tr:not(.header):checked");
            if (selectedTr.Count != 1)
            {
                Alert("仅支持单一采购单的预约");
                return;
            }
            Element firstElem = selectedTr[0];
            int warehouseId = firstElem.GetData("warehouse_id", 0);
            IDictionary<string, object> WarehouseInfo = (IDictionary<string, object>)DB.Call("purchase.PurchaseOrder.checkPurchaseOfJD", warehouseId);
            int purchaseId = firstElem.RecId();
            string arriveTime = firstElem.Field("expect_arrive_time").GetValue().ToString();
            string wmsCode = firstElem.Field("wms_code").GetValue().ToString();
            string jdProviderNo = string.Empty;
            string jdMallAccount = string.Empty;
            if (WarehouseInfo != null)
            {
                jdProviderNo = WarehouseInfo["jd_provider_no"].ToString();
                jdMallAccount = WarehouseInfo["jd_mall_account"].ToString();
            }

            PurchaseSubcribeParams param = new PurchaseSubcribeParams
            {
                purchaseID = purchaseId,
                arriveTime = arriveTime,
                jdProviderNo = jdProviderNo,
                jdMallAccount = jdMallAccount,
                wmsCode = wmsCode
            };

            if (DoModal<PurchaseJdSubscribeStockinWindow, PurchaseSubcribeParams>(null, param) == IDOK)
            {
                Q("#purchase_order_list").DbRefresh();
            }
        }

        [Command("#mnu_ext_purchase_payment_new")]
        private void OnClickExtPurchasePaymentNew()
        {
            ExtOrderSavePurchasePayment(false);
        }
        [Command("#mnu_ext_purchase_payment_submit")]
        private void OnClickExtPurchasePaymentSubmit()
        {
            ExtOrderSavePurchasePayment(true);
        }
        /// <summary>
        /// One handler for both payment items, where submit decides between creating and
        /// submitting. Each checked row becomes a dictionary holding only purchase_id. Failures
        /// open a list keyed on the no column, and all selected rows are rebound whether or not
        /// some failed.
        /// </summary>
        private void ExtOrderSavePurchasePayment(bool submit)
        {
            if (!Exists("#purchase_order_list>tr:checked:not([hidden])"))
            {
                Alert("请选择采购单");
                return;
            }
            var selectedTr = Q("#purchase_order_list").A(":root > tr:not(.header):checked");
            if (selectedTr.Count <= 0)
            {
                Alert("请选择采购单");
                return;
            }
            var purchaseOrderList = new List<Dictionary<string, object>>();
            var refreshIdList = new List<int>();
            selectedTr.ForEach(o =>
            {
                var param = new Dictionary<string, object>();
                var purchaseId = o.RecId();
                param.Add("purchase_id", purchaseId);
                refreshIdList.Add(purchaseId);
                purchaseOrderList.Add(param);
            });

            var failure = (IList)DB.Call("ExtPurchasePayment.batchCreate", purchaseOrderList, submit);
            if (failure.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "提交付款单失败列表",
                    Head = new TupleList { { "no", "采购单号" }, { "error", "错误原因" } },
                    Rows = failure
                });

            }
            RefreshSelectedOrders(refreshIdList);
        }

        /// <summary>
        /// Allows 1 to 50 checked orders. purchaseNos collects order numbers only while the string
        /// is shorter than 25 characters. For example with 12-character numbers, the first gives 13
        /// characters, the second gives 26, and the rest are skipped. The trailing comma is cut
        /// before the dialog opens.
        /// </summary>
        [Click("#btn_create_vir_allocation")]
        private void OnCreateVirAllocation()
        {
            var selectedTr = Q("#purchase_order_list").A(":root > tr:not(.header):checked");
            if (selectedTr.Count <= 0)
            {
                Alert("请选择采购单");
                return;
            }
            if (selectedTr.Count > 50)
            {
                Alert("最多选择50条采购单");
                return;
            }

            var purchaseOrderIds = new List<int>();
            List<string> purchaseOrderNoList = new List<string>();
            var purchaseNos = string.Empty;
            selectedTr.ForEach(o =>
            {
                var purchaseId = o.RecId();
                purchaseOrderIds.Add(purchaseId);
                purchaseOrderNoList.Add(o.Field("purchase_no").StringValue);
                if (purchaseNos.Length < 25)
                {
                    purchaseNos += o.Field("purchase_no").StringValue + ",";
                }
            });

            // The server first checks that every order qualifies; then several orders need a
            // confirmation. A second server check returns blocking rows, shown in an error list
            // that is not stored in errorWin. Only with none does the strategy dialog open, with
            // type 0.
            bool statusRight = (bool)DB.Call("purchase.PurchaseOrder.checkPurchaseForVirtualWarehouseAllocation", purchaseOrderIds);
            if (statusRight)
            {
                if (selectedTr.Count > 1 && !Confirm("是否要针对所选的多个单据创建虚拟仓库存分配策略？", "旺店通ERP旗舰版"))
                {
                    return;
                }
            }
            else
            {
                Alert("只有采购单已审核，入库状态为未入库、部分入库时才可以生成");
                return;
            }

            var checkFailure = (IList)DB.Call("setting.strategy.VirtualWarehouse.queryPurchaseInAllocation", purchaseOrderIds, 0, 0, new ArrayList());

            if (checkFailure.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "生成失败原因",
                    Head = new TupleList { { "order_no", "单据编号" }, { "error", "错误原因" } },
                    Rows = checkFailure
                });
                return;
            }
            else
            {
                purchaseNos = purchaseNos.Remove(purchaseNos.LastIndexOf(","), 1);
                var param = new VirtualWarehouseAllocationParams();
                param.purchaseOrderIds = purchaseOrderIds;
                param.purchaseNos = purchaseNos;
                param.purchaseOrderNos = purchaseOrderNoList;
                param.type = 0;
                if (DoModal<VirtualWarehouseAllocationStrategyWindow, VirtualWarehouseAllocationParams>(null, param) == IDOK)
                {
                    Alert("创建成功");
                    return;
                }
            }
        }

        /// <summary>
        /// Reads product_url from the button's nearest row and opens it with the system shell.
        /// </summary>
        [Click("#btn_show_product")]
        private void OnClickShowProduct(Element e)
        {
            Element tr = e.SelectParent("tr", 0);

            var productUrl = tr.GetData("product_url", string.Empty).ToString();
            Utils.ShellExec(productUrl);
        }
    }
}
