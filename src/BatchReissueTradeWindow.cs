/*
 * Collects settings for reissuing a batch of selected trades and submits them in one call to
 * sales.TradeManual.batchReissueTrade. The caller passes trade ids in ReissueTradeParams, and
 * after a successful submit the returned error list is stored back into the same object and the
 * dialog ends with 1. The goods table is shown and read only for reissue type 2. Its rows come
 * from the spec and suite pickers through AddGoods and can be removed with OnDelGoods. A password
 * is prompted for before submitting and is sent with the other fields.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using LorreZo.Model;

    /// <summary>
    /// Shared between caller and dialog: TradeIds goes in, and Errorlist comes back filled after a
    /// successful submit.
    /// </summary>
    internal class ReissueTradeParams
    {
        public List<int> TradeIds;
        public IList Errorlist;
    }

    [WindowAttribute(View = "sales/trade_query/reissue_trade.html", Title = "批量补发", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Width = 900, Height = 450)]
    internal class BatchReissueTradeWindow : BaseWindow<ReissueTradeParams>
    {
        protected override void OnLoad()
        {
            // With no trades selected, the user is alerted and the dialog is ended with code 7.
            if (this.args.TradeIds.Count <= 0)
            {
                this.Alert("请选择要批量补发的订单", false, "星河ERP旗舰版");
                this.EndDialog(7);
            }
            this.Q("#trade_desc").SetText("将选中的" + this.args.TradeIds.Count + "单进行批量补发，请先在订单管理页面核查好要补发的订单信息", true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);
            // Runs once on load so the goods table's visibility matches the reissue type that is
            // initially selected.
            this.OnReissueTypeChanged();
        }

        [PopupDismissed("widget[field='reissue_type']")]
        private void OnReissueTypeChanged()
        {
            int reissueType = this.Q("widget[field='reissue_type']").IntegerValue;
            // Only type 2 uses the goods table, so every other type hides #goodsspec_list.
            if (reissueType != 2)
            {
                this.Q("#goodsspec_list").SetStyleAttr("display", "none", true);
            }
            else
            {
                this.Q("#goodsspec_list").SetStyleAttr("display", "block", true);
            }
        }

        [Click("#btn_add"), MouseClick("#btn_add_spec")]
        private void OnClickSelectGoodsSpec()
        {
            Element elem = this.Q("#goods_list");
            OmsGoodsSpecSelectParams args = new OmsGoodsSpecSelectParams
            {
                Multiple = true,
                WithNumber = true,
                allowEmptySelect = true
            };
            // SpecIds and Numbers are read by the same index, so the picker must return them as
            // parallel lists of equal length.
            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, args, null) == IDOK)
            {
                for (int i = 0; i < args.SpecIds.Count; i++)
                {
                    this.AddGoods(elem, args.SpecIds[i], args.Numbers[i], false);
                }
            }
        }

        [MouseClick("#btn_add_suite")]
        private void OnNewGoodsSuite(Element e)
        {
            Element elem = this.Q("#goods_list");
            GoodsSuiteSelectParams args = new GoodsSuiteSelectParams
            {
                Multiple = true,
                ShowSelectedSuite = true,
                WithNumber = true
            };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, args, null) == IDOK)
            {
                for (int i = 0; i < args.SuiteInfoList.Count; i++)
                {
                    // Suites go through the same AddGoods path with isSuite true, which keys the
                    // row by data-is_suite 1.
                    this.AddGoods(elem, args.SuiteInfoList[i].SuiteId, args.Numbers[i], true);
                }
            }
        }

        private void AddGoods(Element el, int specId, decimal nums, bool isSuite)
        {
            // A row is identified by rec_id plus data-is_suite, so a spec and a suite with the
            // same id stay in separate rows. Adding spec 5 with 2 and then again with 3 finds the
            // existing row and sets num to 5. It also clears any deleted mark instead of adding a
            // duplicate row.
            Element elem = el.Q(string.Format("tr[rec_id={0}][data-is_suite={1}]", specId, (isSuite ? 1 : 0)));
            if (elem != null)
            {
                decimal old = elem.Field("num").DecimalValue;
                elem.Field("num").SetValue(old + nums, true);
                elem.RemoveAttr("deleted", true);
            }
            else if (!isSuite)
            {
                Row spec = DB.Row("goods.GoodsSpec.queryBySpecId", new object[] { specId });
                // New rows are cloned from the #goods_template row and bound to the spec's record
                // before the requested quantity is written.
                Element specTr = this.Q("#goods_template > tr").Clone().AppendTo(el, true);
                specTr.Bind(spec, "spec_id", "goods.GoodsSpec.queryBySpecId", (string[])null).SetAttr("data-is_suite", 0, true);
                specTr.Q("[field=num]").SetValue(nums, true);
            }
            else
            {
                Row suite = DB.Row("goods.Suite.queryBySuiteId", new object[] { specId });
                Element suiteTr = this.Q("#goods_template > tr").Clone().AppendTo(el, true);
                suiteTr.Bind(suite, "spec_id", "goods.Suite.queryBySuiteId", (string[])null).SetAttr("data-is_suite", 1, true);
                suiteTr.Q("[field=num]").SetValue(nums, true);
            }
        }

        [Click("#btn_del"), DblClickTR("#goods_list")]
        private void OnDelGoods()
        {
            Element goodsEl = this.Q("#goods_list");
            Element getsEl = goodsEl.Q("tr:checked");
            if (getsEl == null)
            {
                this.Alert("请选择要删除的包含货品!", false, "星河ERP旗舰版");
            }
            else
            {
                List<Element> deletingList = new List<Element>();
                // Matched rows are first copied into a list and destroyed afterwards, so the
                // element tree is not changed while it is being walked.
                goodsEl.ForEach(delegate (Element element) {
                    deletingList.Add(element);
                }, "tr:not(.header):checked");
                deletingList.ForEach(delegate (Element el) {
                    el.Destroy(true, true);
                });
            }
        }

        [Click("#btn_reissue")]
        private void OnClickReissue()
        {
            string password = string.Empty;
            int reissueType = this.Q("[field='reissue_type']").IntegerValue;
            bool rpaid = this.Q("[field='retain_paid_amount']").BoolValue;
            // Retaining the paid amount is refused for type 2 before any password prompt appears.
            if (rpaid && (reissueType == 2))
            {
                this.Alert("自定义单品暂不支持保留原单已付金额", false, "星河ERP旗舰版");
            }
            else
            {
                TextInput input = new TextInput
                {
                    Title = "请输入批量补发密码:",
                    Password = true
                };
                // If the password prompt is cancelled, the reissue is not sent and the dialog stays
                // open.
                if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }, null) != IDOK)
                {
                    return;
                }
                password = input.Value;
                bool allowRepeat = this.Q("[field=allow_repeat]").GetValue().ToBool();
                string csRemark = this.Q("[field=cs_remark]").StringValue;
                int trade_type = this.Q("[field=trade_type]").IntegerValue;
                List<object> goodsList = new List<object>();
                // Goods are gathered only for type 2; for every other type an empty list is sent.
                if (reissueType == 2)
                {
                    this.ForEach(delegate (Element element) {
                        int specNum = element.Field("num").IntegerValue;
                        Dictionary<string, object> item = new Dictionary<string, object> {
                            { 
                                "spec_id",
                                element.RecId()
                            },
                            { 
                                "is_suite",
                                element.GetData("is_suite", 0)
                            },
                            { 
                                "num",
                                element.Field("num").IntegerValue
                            }
                        };
                        goodsList.Add(item);
                    }, "#goods_list>tr:not([deleted]):not(.header)");
                    // For type 2, an empty goods table stops the submit after the password has
                    // already been entered.
                    if (goodsList.Count <= 0)
                    {
                        this.Alert("尚未选择货品", false, "星河ERP旗舰版");
                        return;
                    }
                }
                // The trade ids, repeat flag, goods, remark, password, trade type, reissue type
                // and retain flag go as one argument array in this order. The result is cast to
                // IList for the caller to read.
                this.args.Errorlist = (IList) DB.Call("sales.TradeManual.batchReissueTrade", new object[] { this.args.TradeIds, allowRepeat, goodsList, csRemark, password, trade_type, reissueType, rpaid });
                this.EndDialog(1);
            }
        }
    }

    public class ButtonParams
    {
        public string ButtonName;
        public string ButtonTitle;
        public string RightCode;
    }
}
