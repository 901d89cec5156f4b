/*
 * Collects the details for booking a JD stock-in appointment for a purchase order. OnLoad
 * pre-fills the expected date, provider code and mall account from the caller's
 * PurchaseSubcribeParams. OnSave checks the fields, copies them under the server's parameter names
 * and calls purchase.PurchaseOrder.subscribeStockIn. The server's message is always shown, and the
 * dialog closes with IDOK only when the server reports success. On failure the window stays open
 * so the user can correct the input.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 京东预约入库窗口
    /// </summary>
    [Htmlayout.Window(View = "purchase/purchase_order/purchase_jd_subsribe_stockin.html", Style=Htmlayout.Style.WS_BORDER | Htmlayout.Style.WS_VISIBLE,
        Title = "京东预约入库", Width = 300, Height = 260)]
    class PurchaseJdSubscribeStockinWindow : BaseWindow<PurchaseSubcribeParams>
    {
        protected override void OnLoad()
        {
            // The expected date is written to the [field=jd_expect_date] element, and OnSave reads
            // it back through the same selector.
            Q("[field=jd_expect_date]").SetValue(args.arriveTime, true);
            Q("#jd_provider_no").SetValue(args.jdProviderNo, true);
            Q("#jd_mall_account").SetValue(args.jdMallAccount, true);
        }
        /// <summary>
        /// 保存
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        void OnSave()
        {
            //预约入库类型(键值对: 1=收货通知单 2=大件订单)
            int jdBusinessType = Q("[field=jd_business_type]").IntegerValue;
            //收货入库单预约时间
            string arriveTime = Q("[field=jd_expect_date]").StringValue;
            //供应商编码
            string jdProviderNo = Q("[field=jd_provider_no]").StringValue;
            //商城账号
            string jdMallAccount = Q("[field=jd_mall_account]").StringValue;
            // The all-zero datetime text is rejected just like an empty value, so an unset date
            // cannot be submitted.
            if (string.IsNullOrEmpty(arriveTime)|| arriveTime.Equals("0000-00-00 00:00:00"))
            {
                Alert("预约日期不能为空");
                return;
            }
            if (string.IsNullOrEmpty(jdProviderNo))
            {
                Alert("供应商编码不能为空");
                return;
            }
            if (string.IsNullOrEmpty(jdMallAccount))
            {
                Alert("商城账号不能为空");
                return;
            }
            //预约入库参数
            var qp = new Dictionary<string, object>();
            // Only business type 1 is sent as "po". Every other value, for example 2 for large
            // orders, is sent as "big".
            if (jdBusinessType == 1)
            {
                qp.Add("po_type","po");
            }
            else
            {
                qp.Add("po_type","big");
            }
            qp.Add("book_date", arriveTime);
            qp.Add("supplier_code", jdProviderNo);
            qp.Add("user_pin", jdMallAccount);
            // purchase_id and wms_code come from the caller's arguments, not from the form.
            qp.Add("purchase_id", args.purchaseID);
            qp.Add("wms_code", args.wmsCode);
            // The result must be a dictionary that holds both "message" and "isSuccess". If either
            // key is missing, the indexer throws before the dialog can close.
            IDictionary<string, object> t = (IDictionary<string, object>)DB.Call("purchase.PurchaseOrder.subscribeStockIn", qp);
            Alert(t["message"].ToString());
            // On a failed booking the message has already been shown and the window stays open.
            if (t["isSuccess"].ToBool())
            {
                EndDialog(IDOK);
            }
        }
    }
}
