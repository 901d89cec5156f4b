/*
 * Dialog for finding and picking sales orders, with TradeSelectParams carrying both the caller's
 * preset filters and the picked result. OnLoad copies the presets into the query bar and either
 * searches at once or only attaches the query to the list. Searches either read the bar's [qp]
 * fields or import a column of numbers from Excel and may repeat the import for numbers not found.
 * OK copies the checked rows back into the same params object, as one order or as a list when
 * Multiple is set, and closes with result 1.
 */
using System;
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    //选择销售订单窗口参数
    class TradeSelectParams
    {
        /// <summary>
        /// When nonzero, this status is sent to every search instead of the status select's values.
        /// </summary>
        public int Status;
        /// <summary>
        /// Preselects the status select and disables it so the user cannot change it.
        /// </summary>
        public int[] TradeStatus;
        public int CustomerId;
        public string PhoneNO;
        public int TradeId;
        public string TradeNo;                  //订单编号
        public int ShopId;
        public string ShopName;
        public int WarehouseId;
        public string WarehouseName;
        public string Nickname;
        public decimal GoodsAmount;
        /// <summary>
        /// When false, the picked nickname is fetched from the server instead of taken from the
        /// list cell.
        /// </summary>
        public bool fuzzy = true;//是否模糊处理
        public string ttFrom;               //开始时间
        public string ttTo;                 //结束时间
        /// <summary>
        /// -1 leaves the invoice filter unset.
        /// </summary>
        public int InvoiceId = -1;          //是否已开发票
        /// <summary>
        /// A value of 1 skips the default date range and the search on load.
        /// </summary>
        public int windowType;              //窗口类型
        /// <summary>
        /// When true, OK fills tradeOrderList and leaves the single-order fields untouched.
        /// </summary>
        public bool Multiple;               //是否多选
        public List<TradeOrderInfo> tradeOrderList;
    }
    /// <summary>
    /// One picked row in multi-select mode; unlike single mode it carries no customer id or
    /// nickname.
    /// </summary>
    class TradeOrderInfo
    {
        public int TradeId;
        public string TradeNo;                  //订单编号
        public int ShopId;
        public string ShopName;
        public int WarehouseId;
        public string WarehouseName;
        public decimal GoodsAmount;
    }
    [Window(
        View = "sales/trade_query/trade_select.html",
        Title = "选择销售订单",
        Width = 960,
        Height = 640,
        Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX
    )]
    class TradeSelectWindow : BaseWindow<TradeSelectParams>
    {
        /// <summary>
        /// Read from config at the end of OnLoad; when true, batch imports also send the bar's own
        /// filters.
        /// </summary>
        private bool usePageParam = false;

        public TradeSelectWindow()
        {
        }

        protected override void OnLoad()
        {
            if (args.windowType != 1)//出库版EP-9261 中已生成发货单页面 不需要查询条件 
            {
                // The range runs from seven days before today to tomorrow: now plus 1 day gives
                // ttTo, then minus 8 days gives ttFrom, replacing any dates the caller set.
                var now = DateTime.Now;
                now = now.AddDays(1);
                args.ttTo = now.ToString("yyyy-MM-dd");
                now = now.AddDays(-8);
                args.ttFrom = now.ToString("yyyy-MM-dd");
                Q("[qp=tt_from]").SetValue(args.ttFrom).SetAttr("defval", args.ttFrom);
                Q("[qp=tt_to]").SetValue(args.ttTo).SetAttr("defval", args.ttTo);
            }
           
            if(!string.IsNullOrEmpty(args.PhoneNO))
            {
                Q("[qp=phone_no]").SetValue(args.PhoneNO);
            }
            if (args.Status != 0)
            {
                //强制锁定订单状态
                Q("[qp=trade_status]").Value = args.Status.ToString();
            }
            // Checked after Status, so when both are set this selection is what the select shows,
            // while searches still use Status.
            if (args.TradeStatus != null && args.TradeStatus.Length > 0)
            {
                //强制锁定订单状态
                Q("[qp=trade_status]").SetValue(args.TradeStatus)
                    .SetState(ElementState.STATE_DISABLED);
            }
            // When windowType is not 1 these equal the defaults just set, so this only changes the
            // bar for windowType 1.
            if (args.ttFrom != null && args.ttFrom.Length > 0)
            {
                //指定时间范围
                Q("[qp=tt_from]").SetValue(args.ttFrom);
            }
            if (args.ttTo != null && args.ttTo.Length > 0)
            {
                Q("[qp=tt_to]").SetValue(args.ttTo);
            }
            if (args.ShopId != 0)
            {
                Q("[qp=shop_id]").SetValue(args.ShopId);
            }
            if (args.WarehouseId != 0)
            {
                Q("[qp=warehouse_id]").SetValue(args.WarehouseId);
            }
            if (args.InvoiceId != -1)
            {
                Q("[qp=invoice_id]").SetValue(args.InvoiceId);
            }
            // Without a search the list is still attached to the query so later paging and
            // searching work.
            if (args.windowType != 1 && !DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                OnClickSearch();
            }
            else {
                Q("#trade_list").Xcall("attach", "sales.TradeQuery.query");
            }

            var cfgs = DB.Cfg.GetBatch("batch_search_use_page_param", "sys_open_fenxiao_module", "sys_not_show_bigdata_onload");
            this.usePageParam = cfgs.GetValue<string, object>("batch_search_use_page_param", false).ToBool();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects every [qp] element inside the bar as a name-to-value map.
            var options = Q(".flat_bar").ToQueryParam( "[qp]");
            if(args.CustomerId > 0)
            {
                options["customer_id"] = args.CustomerId;
            }
            string status;
            // Status becomes a comma-joined string, for example selected statuses 30 and 55 give
            // "30,55"; no selection gives "0".
            if (args.Status != 0)
            {
                status = args.Status.ToString();
            }
            else
            {
                var arr = (int[])Q("[qp=trade_status]").Value;
                
                status = arr == null ? "0": string.Join(",", arr);
            }

            
            // An all-zero date means no bound, so the key is dropped rather than sent.
            if(options.ContainsKey("tt_from") && "0000-00-00 00:00:00".Equals(options["tt_from"]))
            {
                options.Remove("tt_from");
            }
            if(options.ContainsKey("tt_to") && "0000-00-00 00:00:00".Equals(options["tt_to"]))
            {
                options.Remove("tt_to");
            }

            Q("#trade_list").DbPageBind("sales.TradeQuery.query", status, options);
        }

        [MouseClick("#btn_search_by_tid,#btn_search_by_tradenos,#btn_search_by_logistics")]
        void OnClickSearchByTid(Element e)
        {
            string id = e.Attr("id");
            int max = 500;  //最大查询条数
            int type = 0;//导入类型 2：物流单号 3：订单编号 1：原始单号，批量搜索不可查询商家编码、客户电话等
            // The button id picks the import type and row cap; each of the three ids bound above
            // raises the cap from 500 to 20000.
            if (id == "btn_search_by_tid")
            {
                type = 1;
                max = 20000;
            }
            else if (id == "btn_search_by_logistics")
            {
                type = 2;
                max = 20000;
            }
            else if (id == "btn_search_by_tradenos")
            {
                type = 3;
                max = 20000;
            }
            else if (id == "btn_search_by_buyernick")
            {
                type = 4;
            }
            else if (id == "btn_search_by_telno")
            {
                type = 5;
            }
            else if (id == "btn_search_by_fenxiao_tid")
            {
                type = 6;
            }

            // Any type other than 1 to 5 falls through the ternaries to the last title and column
            // name.
            var param = new ExcelColumnImportParams()
            {
                Title = type == 1 ? "导入原始单号" : type == 2 ? "导入物流单号" : type == 3 ? "导入订单编号" : type == 4 ? "导入客户网名" : type == 5 ? "导入电话号码" : "导入分销原始单号",
                ColumnName = type == 1 ? "原始单号" : type == 2 ? "物流单号" : type == 3 ? "订单编号" :type == 4 ? "客户网名" : type == 5 ? "电话号码" : "分销原始单号",
                MaxCharCount = 39,
                MaxRowCount = max
            };

            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // Without usePageParam only the imported numbers, the import type and the customer
                // filter reach the query.
                var options = this.usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
                options.Add("import_no_type", type);
                if(args.CustomerId > 0)
                {
                    options["customer_id"] = args.CustomerId;
                }
                var arr = (int[])Q("[qp=trade_status]").Value;

                // Same status rule as in OnClickSearch.
                var status = args.Status != 0 ? args.Status.ToString() : (arr == null ? "0" : string.Join(",", arr));
                Q("#trade_list").DbPageBind("sales.TradeQuery.query", status, options, param.ColumnData);
                int import_no_type = options["import_no_type"].ToInteger();
                // The check for numbers not found runs only for types 1 to 3.
                if (!(import_no_type == 1 || import_no_type == 2 || import_no_type == 3))
                {
                    return;
                }
                string nofind = (string)DB.Call("sales.TradeQuery.checkBatchFindNo",param.ColumnData, import_no_type);
                // A non-empty result lists the numbers that matched no order.
                if(nofind != string.Empty)
                {
                    var no_find_param = new ImportSelectLackParams();
                    no_find_param.msg = nofind;
                    // Confirming re-runs this handler with the same button, reopening the import
                    // dialog; this repeats for as long as the user keeps confirming.
                    if(DoModal<ImportSelectLackWindow, ImportSelectLackParams>(null, no_find_param) == IDOK)
                    {
                        var ele = Q(string.Format("[id={0}]", id));
                        if(ele != null)
                        {
                            OnClickSearchByTid(ele);
                        }
                    }
                }
            }
        }

        [Command("#trade_info")]
        void onCommandTradeInfo()
        {
            // Q returns the first checked, visible row, or null when none is checked.
            var tr = Q("#trade_list > tr:checked:not([hidden])");
            if(tr == null)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            DoModal<TradeInfoWindow, int>(null, tr.RecId());
        }

        [Click("#btn_ok"), DblClickTR("#trade_list")]
        void OnClickOK()
        {
            // Hidden rows are skipped even if checked.
            var items = A("#trade_list > tr:checked:not([hidden])");
            if (items.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }

            // In single-select mode more than one checked row is rejected rather than trimmed to
            // the first.
            if(!args.Multiple && items.Count > 1)
            {
                Alert("不支持多选单据！", false, "旺店通ERP旗舰版");
                return;
            }
            if (args.Multiple)
            {
                List<TradeOrderInfo> tradeOrderList = new List<TradeOrderInfo>();
                foreach (var tr in items)
                {
                    tradeOrderList.Add( rowToOrderInfo(tr));
                }
                args.tradeOrderList = tradeOrderList;
            }
            else {
                // Single mode overwrites the caller's presets, CustomerId included, with the row's
                // values, defaulting to 0 when the row has no data.
                var tr = items[0];
                args.TradeId = tr.RecId();
                args.TradeNo = tr.Field("trade_no").StringValue;
                args.CustomerId = tr.GetData("customer_id", 0);
                if (!args.fuzzy)
                {
                    args.Nickname = (string)DB.Call("sales.TradeQuery.getUnFuzzyInfo", args.TradeId, "buyer_nick", 0, 0, string.Empty);
                }
                else
                {
                    args.Nickname = tr.Field("buyer_nick").StringValue;
                }
                args.ShopId = tr.GetData("shop_id", 0);
                args.ShopName = tr.Field("shop_name").StringValue;
                args.WarehouseId = tr.GetData("warehouse_id", 0);
                args.WarehouseName = tr.Field("warehouse_name").StringValue;

                // Config value 2 reports the receivable amount; any other value, default 1,
                // reports goods_amount; rowToOrderInfo uses the same rule.
                if (DB.Cfg.Get("oa_task_sales_trade_amount", 1) == 2)
                    args.GoodsAmount = tr.Field("receivable").DecimalValue;
                else
                    args.GoodsAmount = tr.Field("goods_amount").DecimalValue;
            }
            // Result 1 tells the caller that args now holds the selection.
            EndDialog(1);
        }

        /// <summary>
        /// Builds one TradeOrderInfo from a list row, reading the amount config once per row.
        /// </summary>
        private TradeOrderInfo rowToOrderInfo(Element tr)
        {
            var order = new TradeOrderInfo();
            order.TradeId = tr.RecId();
            order.TradeNo = tr.Field("trade_no").StringValue;
            order.ShopId = tr.GetData("shop_id", 0);
            order.ShopName = tr.Field("shop_name").StringValue;
            order.WarehouseId = tr.GetData("warehouse_id", 0);
            order.WarehouseName = tr.Field("warehouse_name").StringValue;
            if (DB.Cfg.Get("oa_task_sales_trade_amount", 1) == 2)
                order.GoodsAmount = tr.Field("receivable").DecimalValue;
            else
                order.GoodsAmount = tr.Field("goods_amount").DecimalValue;

            return order;
        }
    }
}
