/*
 * Adds one spec or suite, given by args.targetId, to trades, or removes it when args.isDel is set.
 * On load, #goods_info is bound from a spec or suite query. Editing the order price, quantity or
 * discount recomputes the dependent amounts. Save either runs a batch gift operation over
 * args.queryParams, asynchronously or behind a progress window, or calls the insert or delete
 * procedure for args.tradeIds. Insert failures open an error list whose force button retries only
 * the selected failed trades with isForce set to true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

using static LorreZo.Control.ControlUtils;

namespace LorreZo.Control
{
    /// <summary>
    /// isAsync, queryParams and countNum only matter when isBatchOperate is true; tradeIds is used
    /// otherwise.
    /// </summary>
    internal class TradeAddOrDelGoodsParams
    {
        public List<int> tradeIds;
        public int targetId;
        public bool isSuite;
        public bool isGift;
        public bool isDel;
        /// <summary>
        /// A countNum of 10000 or more makes a batch save ask for a password.
        /// </summary>
        public int countNum = 0;
        public bool isAsync = false;
        public bool isBatchOperate = false;
        public Dictionary<string, object> queryParams;
    }

    [Window(View = "sales/trade_check/trade_add_goods.html",
       Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
       Width = 800, Height = 500, Title = "添加货品")]
    class TradeAddOrDelGoodsWindow : BaseWindow<TradeAddOrDelGoodsParams>
    {
        ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            Element info = Q("#goods_info");
            if (args.isSuite)
                info.DbBind("sales.TradeEdit.getSuiteForSales", args.targetId, args.isGift, 1, 0);
            else
                info.DbBind("sales.TradeEdit.getSpecForSales", args.targetId, args.isGift, 1, 0);

            // Editors marked gift have their read-only state set from isGift.
            ForEach((it) => { it.ChangeState(args.isGift, ElementState.STATE_READONLY); },
                "#goods_info>div>edit[gift]");

            if (args.isDel)
            {
                SetTitle("删除货品");
                // In delete mode every editor becomes read-only, and then the quantity editor is
                // released, so num is the only editable field.
                ForEach((it) => { it.SetState(ElementState.STATE_READONLY, 0); ; },
                    "#goods_info>div>edit");
                ForEach((it) => { it.SetState(0, ElementState.STATE_READONLY); ; },
                    "#goods_info > div > edit[field=num]");
            }
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        [LostFocus("[field=order_price],[field=num]")]
        void OnOrderPriceChanged(Element e)
        {
            decimal price = Q("[field=price]").Value.ToDecimal();
            decimal orderPrice = Q("[field=order_price]").Value.ToDecimal();
            decimal num = Q("[field=num]").Value.ToDecimal();
            // Example: price 10, order price 8 and num 3 give a share amount and receivable of 24,
            // and a discount of (10 − 8) × 3 = 6.
            decimal shareAmount = orderPrice * num;

            decimal receivable = shareAmount;

            decimal discount = (price - orderPrice) * num;

            Q("[field=discount]").SetValue(discount.ToString());
            Q("[field=share_amount]").SetValue(shareAmount.ToString());
            Q("[field=receivable]").SetValue(receivable.ToString());
        }

        [LostFocus("[field=discount]")]
        void OnDiscountChanged(Element e)
        {
            decimal price = Q("[field=price]").Value.ToDecimal();
            decimal num = Q("[field=num]").Value.ToDecimal();
            // With zero quantity an order price cannot be derived, so the entry is left as is.
            if (num == 0)
                return;
            decimal discount = Q("[field=discount]").Value.ToDecimal();
            // This is the inverse of OnOrderPriceChanged. For example, price 10, num 3 and
            // discount 6 give a share amount of 24 and an order price of 8.
            decimal shareAmount = (price * num) - discount;
            decimal orderPrice = shareAmount / num;

            decimal receivable = shareAmount;

            Q("[field=order_price]").SetValue(orderPrice.ToString());
            Q("[field=share_amount]").SetValue(shareAmount.ToString());
            Q("[field=receivable]").SetValue(receivable.ToString());
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // Only num, remark and share_amount are read from the form. share_amount is then
            // renamed to amount, and the target id, gift flag and goods type are added.
            var specInfo = Q("#goods_info").Fields(false, new string[] { "num", "remark", "share_amount" });
            specInfo["new_target_id"] = args.targetId;
            specInfo["is_gift"] = args.isGift;
            specInfo["new_target_type"] = (args.isSuite ? (int)GoodsType.SUITE : (int)GoodsType.SPEC);
            specInfo["amount"] = specInfo["share_amount"];
            specInfo.Remove("share_amount");
            if (args.isBatchOperate)
            {
                string pwd = null;
                // Cancelling the password input aborts the save before any call is made.
                if(args.countNum >= 10000)
                {
                    var pwdText = new TextInput { Title = "请输入筛选批量处理密码:", Password = true };
                    if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pwdText }) != IDOK)
                        return;
                    pwd = pwdText.Value;
                }
                if (args.isAsync)
                {
                    // The async path starts the server call and closes the dialog straight away.
                    OnAsyncSave(args.queryParams, specInfo, args.isAsync, pwd);
                    Alert("开始批量添加赠品");
                    EndDialog(1);
                }
                else
                {
                    // The sync path runs the call under DB.Protect with the configured
                    // message_pump_delay_exec_time, which defaults to 300000 if unset. The finally
                    // block closes the progress window even on an exception, but EndDialog is then
                    // skipped.
                    SyncBatchOperateTaskWindow.Show(this, "0", "处理中...");
                    try
                    {
                        using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)))
                        {
                            OnAsyncSave(args.queryParams, specInfo, args.isAsync, pwd);
                        }
                        Alert("操作成功");
                        SyncBatchOperateTaskWindow.setValue("100");
                    }
                    finally
                    {
                        SyncBatchOperateTaskWindow.close();
                    }
                    EndDialog(1);
                }
            }
            else
            {
                OnSave(args.tradeIds, specInfo,false);
            }
        }

        void OnAsyncSave(Dictionary<string, object> queryParams, Dictionary<string, object> specInfo, bool isAsync, String pwd)
        {
            DB.Call("sales.TradeEdit.batchOperateAddGift", queryParams, specInfo, args.countNum, isAsync, pwd);
        }

        void OnSave(List<int> tradeIds, Dictionary<string, object> specInfo,bool isForce)
        {
            IList failInfos = null;
            if (!args.isDel)
            {
                var num = specInfo["num"];
                // Only an empty value or the exact text 0 is rejected before the insert.
                if (string.Empty.Equals(num) || "0".Equals(num))
                {
                    Alert("商品数量必须大于0");
                    return;
                }
                var specInfos = new List<Dictionary<string, object>>();
                specInfos.Add(specInfo);
                failInfos = (IList)DB.Call("sales.TradeEdit.batchInsertTradeOrder", tradeIds, specInfos, isForce);
            }
            else
                failInfos = (IList)DB.Call("sales.TradeEdit.batchDeleteTradeOrder", tradeIds, specInfo);
            // Delete failures show the list without buttons. Insert failures add a force-insert
            // button that is routed to ErrorListHandle with the same specInfo.
            if (failInfos != null && failInfos.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = args.isDel ? "删除失败列表" : "添加失败列表",
                    Key = "order_id",

                    Head = new TupleList
                    {
                        { "order_no", "订单编号" },
                        { "error", "错误原因" }
                    },
                    Rows = failInfos,
                    Buttons = !args.isDel ? new TupleList {
                        {"btn_force_insert","强制添加",String.Empty}
                    } : null,
                    Click = args.isDel ? (Action<Window, String>)null :
                    (self, btn) => { ErrorListHandle(self, btn, specInfo); }
                });
                return;
            }
            EndDialog(1);
        }

        private void ErrorListHandle(Window self, string btn, Dictionary<string, object> specInfo)
        {
            // Reruns OnSave with isForce true for the rows selected in the error window. A
            // repeated failure opens another error list and replaces errorWin.
            var errorTradeIds = self.Q("#error_list").SelectedRowsId();
            if(errorTradeIds.Count == 0)
            {
                self.Alert("请选择订单");
                return;
            }
            if (!Confirm("确定强制添加货品/赠品吗？"))
                return;
            this.OnSave(errorTradeIds, specInfo,true);
        }
    }
}
