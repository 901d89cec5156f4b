/*
 * Merges several trades into one chosen main trade. The caller supplies the trades keyed by trade
 * id, each with its field values. Load fills the main-trade dropdown with their trade numbers,
 * selects the first and shows its details. Receiver fields start marked fuzzy, and clicking a
 * field's icon reveals its plain value, possibly after a password dialog. Confirming sends every
 * trade id and the main id to the merge call and writes the main id back into the arguments.
 */
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;
using System.Collections.Generic;
using KeyValue = System.Collections.Generic.KeyValuePair<string, string>;

namespace LorreZo.Control
{
    class TradeMergeParams
    {
        /// <summary>
        /// Keyed by trade id. Each value must contain trade_no, which becomes the option text, and
        /// the fields bound into the info panel.
        /// </summary>
        public System.Collections.Generic.IDictionary<int, Dictionary<string, object>> TradeList;

        /// <summary>
        /// When true, the dropdown is disabled once the first trade is shown, so the main trade
        /// cannot be changed.
        /// </summary>
        public bool LockMainTrade;

        /// <summary>
        /// Output value, set from the dropdown on confirm so the caller can read it after IDOK.
        /// </summary>
        public int MainTradeId;
    }

    [Window(View = "sales/trade_check/trade_merge.html",
        Title = "订单合并", Style = Style.WS_DLGFRAME, Width = 600, Height = 400)]
    class TradeMergeWindow : BaseWindow<TradeMergeParams>
    {
        public TradeMergeWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            var mainTrade = Q("#main_trade");
            var popup = mainTrade.Q("popup");
            foreach (var item in args.TradeList) //将选中的订单放到select下拉框
            {
                popup.Append(new Element("option", item.Value["trade_no"]).SetAttr("value", item.Key.ToString()));
            }            
            mainTrade.SelectFirstOption();    //默认选择第一个
            OnSelectMainTrade(mainTrade);
        }

        [SelectChanged("#main_trade")]
        private void OnSelectMainTrade(Element e)
        {
            // Option values are the TradeList keys, so an option with value 1024 reads
            // TradeList[1024].
            int selValue = e.IntegerValue;
            //将主订单的相关信息设置到界面上
            var kvList = args.TradeList[selValue];
            Q("#merge_info").Bind(kvList);
            if (this.args.LockMainTrade)
            {
                Q("#main_trade").SetState(ElementState.STATE_DISABLED, 0);
            }
            // Every selection re-adds fuzzy to the four receiver widgets. OnShowPlainInfo removes
            // that attribute once a widget's value is revealed.
            Q("widget[field=receiver_name]").SetAttr("fuzzy", string.Empty);
            Q("widget[field=receiver_mobile]").SetAttr("fuzzy", string.Empty);
            Q("widget[field=receiver_telno]").SetAttr("fuzzy", string.Empty);
            Q("widget[field=receiver_address]").SetAttr("fuzzy", string.Empty);
        }

        [Click("#btn_ok")]
        private void OnClickMerge()    //点击执行合并
        {
            this.args.MainTradeId = Q("#main_trade").IntegerValue;
            // Sends all keys of TradeList, including the main trade id itself.
            DB.Call("sales.TradeEdit.merge", 0, this.args.MainTradeId, this.args.TradeList.Keys);
            this.EndDialog(IDOK);
        }

        [Event(Code = 1, Cmd = 0x8003,
            Target = "widget[field=receiver_name],widget[field=receiver_mobile],widget[field=receiver_telno],widget[field=receiver_address]")]
        private bool OnShowPlainInfo(Element e, MouseArguments evt)
        {
            // Acts only when the click lands on the widget's icon, and returns false on every
            // path.
            if (!evt.IsOnIcon)
                return false;
            var field = e.Attr("field");
            var plain = GetTradePlain(Q("#main_trade").IntegerValue, field);
            // STOP_CODE means the password dialog was cancelled, so the widget keeps its current
            // value and attribute.
            if (plain == STOP_CODE)
                return false;
            e.SetValue(plain).RemoveAttr("fuzzy");
            return false;
        }
        protected string GetTradePlain(int tradeId, string field)
        {
            string plain = string.Empty;
            //获取权限报表校验密码类型
            var reportTypeSet = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", tradeId);
            int decryptType = 0;
            int expireDate = 0;
            // A positive report type requires the password dialog, which supplies the decrypt type
            // and expire date. Otherwise both stay 0.
            if (reportTypeSet > 0) //弹窗校验密码窗口
            {
                var password = new DecryptSettingParam() { ReportType = reportTypeSet };
                if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, password) == IDOK)
                {
                    decryptType = password.DecryptType;
                    expireDate = password.ExpireDate;
                }
                else
                {
                    return STOP_CODE; //不进行查看明文操作
                }
            }
            string eventId = Utils.CallFxgEventId();
            var plainInfo = (IDictionary<string, object>)DB.Call("sales.TradeQuery.getTradePlain",
                                                            tradeId, field, decryptType, expireDate, eventId);
            // When pdd_decode is false, the server's pwd value is used as the plain text.
            // Otherwise pwd, shop_id, tid, field and account are passed to Utils.CallPddGetPlain.
            if (!plainInfo["pdd_decode"].ToBool()) //需要调用接口
            {
                plain = plainInfo["pwd"].ToString();
            }
            else
            {
                plain = Utils.CallPddGetPlain(plainInfo["shop_id"].ToString(), plainInfo["tid"].ToString(), plainInfo["pwd"].ToString(),
                                                plainInfo["field"].ToString(), plainInfo["account"].ToString(), "0");
            }
            return plain;
        }

    }
}
