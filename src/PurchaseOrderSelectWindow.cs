/*
 * Lets the user search purchase orders and pick one or several, returning them through
 * PurchaseOrderSelectParams. OnLoad picks a default creation-date range, locks the filters the
 * caller fixed and runs a first search. OnClickSearch reads the filter bar and then lays the
 * caller's constraints over it. Clicking a row loads its detail lines. Confirming turns checked
 * rows into PurchaseOrderInfo through RowToOrderInfo, filling either SinglePurchaseOrder or
 * PurchaseOrderList depending on Multiple. A config flag read in OnLoad decides whether the actual
 * stock-in and return stock-out columns are shown.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

#pragma warning disable 0169

namespace LorreZo.Control
{
    /// <summary>
    /// Holds one row of the order list as returned to the caller, filled only by RowToOrderInfo.
    /// </summary>
    public class PurchaseOrderInfo
    {
        public int PurchaseId;
        public string PurchaseNo;
        public Int32 LogisticsId;
        public int ProviderId;
        public string ProviderName;

        public Int32 WarehouseId;
        public string WarehouseName;
        public decimal TotalFee;
        public decimal OtherFee;
        public string Remark;
        public Int32 VersionId;
    }

    #region PurchaseOrderSelectParams
    public class PurchaseOrderSelectParams
    {
        /// <summary>
        /// When non-empty, the status filter is hidden. The values are joined with commas into the
        /// status parameter unless the filter bar already provides one.
        /// </summary>
        public int[] Status;

        public int[] StockinStatus;

        /// <summary>
        /// Zero means no provider restriction. Any other id is forced into every search, and the
        /// provider control is disabled.
        /// </summary>
        public int ProviderId;

        public string FollowerName;

        public int WarehouseId;

        /// <summary>
        /// When false, only the single checked row is returned and the order menu is hidden. When
        /// true, all checked rows are returned.
        /// </summary>
        public bool Multiple;

        /// <summary>
        /// Bit flags: bit 1 binds the internal warehouses and bit 2 the outer ones. For example, 3
        /// binds both, and the outer list is bound last. The raw value is also sent as
        /// warehouse_type.
        /// </summary>
        public int WarehouseType;

        /// <summary>
        /// 可以进行应付的采购单查询
        /// </summary>
        public bool Settleable;

        /// <summary>
        /// Set only in single mode, and only when a row is checked.
        /// </summary>
        public PurchaseOrderInfo SinglePurchaseOrder;

        /// <summary>
        /// Set only in multiple mode, and only when at least one row is checked.
        /// </summary>
        public List<PurchaseOrderInfo> PurchaseOrderList;

        /// <summary>
        /// Joined with commas into order_type. A null value sends no filter.
        /// </summary>
        public int[] OrderType;
    }
    #endregion

    [Htmlayout.Window(View = "purchase/purchase_order/purchase_order_select.html", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_BORDER,
        Title = "选择采购单", Width = 960, Height = 640)]
    public class PurchaseOrderSelectWindow : BaseWindow<PurchaseOrderSelectParams>
    {
        /// <summary>
        /// Custom property headers, reloaded on every search and passed to DbPageBind2 with the
        /// query.
        /// </summary>
        Dictionary<string, string> purchaseOrderCustHeaders;

        private bool isToOldPurchase;//判断采购退货后是否入到原采购单

        protected override void OnLoad()
        {
            #region 设置查询初始时间
            // The default range covers the last 90 days through the end of today. If the order
            // count over the past year is below the threshold, the start moves back one year. For
            // example, 12000 orders with the default threshold of 50000 gives a one-year range.
            var    now = Session.Now;
            string createBegin = now.AddDays(-90).ToString("yyyy-MM-dd") + " 00:00:00";
            string createEnd = now.ToString("yyyy-MM-dd") + " 23:59:59";
            var lastYear = now.AddYears(-1).ToString("yyyy-MM-dd") + " 00:00:00";
            var qqp = new Dictionary<string, object> { { "create_begin", lastYear }, { "create_end", createEnd } };
            // The count is always taken over the one-year window, whichever range is finally used.
            int purchaseOrderCount = (int)DB.Call("purchase.PurchaseOrder.getPurchaseOrderEstimateCount", qqp);
            int purchaseSelectorCountThreshold = DB.Cfg.Get("purchase_selector_count_threshold",50000);
            if (purchaseOrderCount < purchaseSelectorCountThreshold)
            {
                createBegin = lastYear;
            }
            // The start and end dates are written both as the value and as the defval attribute.
            Q("#create_begin").SetValue(createBegin, true).SetAttr("defval", createBegin, true);
            Q("#create_end").SetValue(createEnd, true).SetAttr("defval", createEnd, true);
            #endregion

            #region 设置采购单列表默认参数
            isToOldPurchase = DB.Cfg.Get("purchase_return_stockin_to_old_purchase",false);
            
            if (args.Status != null && args.Status.Length > 0)
            {
                // Hides the control's parent element, because the status comes from args.Status
                // rather than from the user.
                this.QP("status").Parent.SetStyleAttr("display", "none", true);
            }

            if (args.ProviderId != 0)
            {
                this.QP("provider_id").SetValue(args.ProviderId, true).SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
            }

            if (!args.Multiple)
            {
                Q("#purchase_order_menu").SetStyleAttr("display","none" , true);
            }
            
            if (args.WarehouseId != 0)
            {
                this.QP("warehouse_id").SetValue(args.WarehouseId, true).SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
            }
            if (args.Settleable)
            {
                // Settleable mode locks the settle status and fixes the status at 40, with keep_qp
                // set and the control disabled. The search also sends settle_status -1.
                this.QP("settle_status").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
                this.QP("status").SetValue(40, true)
                .SetAttr("keep_qp", string.Empty, true).SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
            }
            // The two bit checks are independent, so both binds run when both bits are set.
            if ((args.WarehouseType & 1) != 0)
                this.QP("warehouse_id").DbBindSelect("setting.Warehouse.mineInternal");

            if ((args.WarehouseType & 2) != 0)
                this.QP("warehouse_id").DbBindSelect("setting.Warehouse.outerMine");
            #endregion

            #region 设置采购明细的属性列表
            // The Xcall attaches the detail list to the queryOrderDetail procedure before the
            // first search runs.
            Q("#purchase_order_detail_list").Xcall("attach", "purchase.PurchaseOrder.queryOrderDetail");
            #endregion

            //查询采购单 
            OnClickSearch();

            // This runs after the first search, so the two stock columns are hidden when returning
            // to the old order is not configured.
            if(!isToOldPurchase)
            {
                Q("[hf='actual_stockin_num']").SetStyleAttr("display","none",true);
                Q("[hf='return_stockout_num']").SetStyleAttr("display", "none", true);
            }
       }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            // Starts from the values of the [qp] elements inside .flat_bar. The caller's arguments
            // below are then merged on top.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");

            // container的状态优先
            if (args.Status != null && !qp.ContainsKey("status"))
                qp["status"] = string.Join(",", args.Status);
            // Like status, the caller's stock-in statuses apply only when the filter bar has no
            // value of its own.
            if (args.StockinStatus != null && !qp.ContainsKey("stockin_status"))
                qp["stockin_status"] = string.Join(",", args.StockinStatus);
            // The provider and warehouse always overwrite the filter bar values, and their
            // controls are reset and disabled again on every search.
            if (args.ProviderId != 0)
            {
                qp["provider_id"] = args.ProviderId.ToString();
                this.QP("provider_id").SetValue(args.ProviderId, true).SetState(Htmlayout.ElementState.STATE_DISABLED, Htmlayout.ElementState.STATE_NONE, true);
            }
            if (args.WarehouseId != 0)
            {
                qp["warehouse_id"] = args.WarehouseId;
                this.QP("warehouse_id").SetValue(args.WarehouseId, true).SetState(Htmlayout.ElementState.STATE_DISABLED, Htmlayout.ElementState.STATE_NONE, true);
            }
            if (args.OrderType != null)
                qp["order_type"] = string.Join(",", args.OrderType);
            if (args.Settleable)
                qp["settle_status"] = -1;
            // warehouse_type is sent even when it is 0.
            qp["warehouse_type"] = args.WarehouseType; 
            purchaseOrderCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_ORDER, "prop", string.Empty, string.Empty, true);
            Q("#purchase_order_list").DbPageBind2("purchase.PurchaseOrder.query", purchaseOrderCustHeaders, qp);

        }

        /// <summary>
        /// Rebinds the detail list for the checked row. If no row is checked, nothing happens.
        /// </summary>
        [Htmlayout.ClickTR("#purchase_order_list")]
        void OnSelectOrderList()
        {
            var select = Q("#purchase_order_list>tr:checked");
            if (select == null)
                return;

            var purchaseId = select.RecId();

            Q("#purchase_order_detail_list").DbBind("purchase.PurchaseOrder.queryOrderDetail", purchaseId);

            // After each bind the actual stock-in header gets a help icon, whose tooltip explains
            // the value as arrival stock-in minus return stock-out.
            Q("#purchase_order_detail_list").Q("[hf=actual_stockin_num]").SetHtml("<img src='/theme/help.png' title='到货入库量 - 采购退货出库量，在开启了【采购退货后再入库可直接入到原采购单中】时使用' />实际入库量");

            // The two stock columns are hidden again after every detail bind while the config flag
            // is off.
            if (!isToOldPurchase)
            {
                Q("[hf='actual_stockin_num']").SetStyleAttr("display", "none", true);
                Q("[hf='return_stockout_num']").SetStyleAttr("display", "none", true);
            }

        }

        /// <summary>
        /// The id comes from the row's record id. Other values come from visible fields or data
        /// attributes, with 0 or empty as defaults. A fee cell showing "无权限" becomes 0 instead of
        /// being parsed as a decimal.
        /// </summary>
        private PurchaseOrderInfo RowToOrderInfo(Htmlayout.Element tr)
        {
            return new PurchaseOrderInfo
            {
                PurchaseId = tr.RecId(),
                PurchaseNo = tr.Field("purchase_no").StringValue,
                WarehouseId = tr.GetData("warehouse_id", 0),
                WarehouseName = tr.Field("warehouse_name").StringValue,
                LogisticsId = tr.GetData("logistics_id", 0),
                ProviderId = tr.GetData("provider_id", 0),
                ProviderName = tr.Field("provider_name").StringValue,
                TotalFee = tr.Field("total_fee").StringValue.Equals("无权限") ? 0 : tr.Field("total_fee").DecimalValue,
                OtherFee = tr.Field("other_fee").StringValue.Equals("无权限") ? 0 : tr.Field("other_fee").DecimalValue,
                Remark = tr.GetData("remark", string.Empty),
                VersionId = tr.GetData("version_id", 0)
            };
        }

        /// <summary>
        /// OK, a double-click on a row and the add menu command all share this handler.
        /// </summary>
        [Htmlayout.Click("#btn_ok")]
        [Htmlayout.DblClickTR("#purchase_order_list")]
        [Htmlayout.Command("#mnu_add")]
        private void OnSelectedDClick()
        {
            // Single mode returns without closing when no row is checked.
            if (!args.Multiple)
            {
                var ordertr = Q("#purchase_order_list > tr:checked");
                if (ordertr == null)
                {
                    return;
                }
                args.SinglePurchaseOrder = RowToOrderInfo(ordertr);
            }
            else
            {
                var orderList = new List<PurchaseOrderInfo>();
                var providerId = 0;
                // In settleable mode every checked row must have the same provider. For example,
                // providers 7, 7, 9 throw an AlertException at the third row, so nothing is
                // returned.
                ForEach(delegate (Htmlayout.Element tr)
                {
                    if (args.Settleable)
                    {
                        var tmp = tr.GetData("provider_id", 0);
                        if (providerId == 0)
                            providerId = tmp;
                        else if (providerId != tmp)
                            throw new Htmlayout.AlertException("供货商不一致,请选择同一供货商采购单!!!");
                    }
                    orderList.Add(RowToOrderInfo(tr));
                }, "#purchase_order_list > tr:checked");

                // If nothing is checked, the window stays open and PurchaseOrderList is left
                // unchanged.
                if (orderList.Count == 0) return;
                args.PurchaseOrderList = orderList;
            }
            // FollowerName is read from the checked row returned by Q, in both modes.
            args.FollowerName = Q("#purchase_order_list > tr:checked").Field("follower_name").StringValue;
            EndDialog(IDOK);
        }
    }
    #pragma warning restore 0169
}
