/*
 * Lets the user replace goods inside one or more combo suites: one selection dialog picks the
 * specs to remove, and a second pick gives the specs and quantities to add. Each pick opens
 * SuiteGoodsSpecSelectWindow through specSelect, which copies the dialog's results into the
 * window's fields. The pick buttons show those fields as text, and the clean buttons reset them.
 * Saving checks the counts against the chosen mode, asks for a password when several suites are
 * affected, and sends everything in one server call. Failed rows open an error list window, which
 * is closed again when this window unloads.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    class GoodsSuiteExchangeGoodsParams
    {
        /// <summary>
        /// Suites the replacement applies to. A count above one makes saving ask for a batch
        /// password.
        /// </summary>
        public List<int> ids;
    }

    [Window(View = "goods/goods_suite/goods_suite_exchange_goods.html",
    Title = "组合装货品替换",
    Width = 490, Height = 200)]
    class GoodsSuiteExchangeGoodsWindow : BaseWindow<GoodsSuiteExchangeGoodsParams>
    {
        /// <summary>
        /// Kept so OnUnload can close an error list that is still open.
        /// </summary>
        protected ErrorListWindow errorWin;
        /// <summary>
        /// Spec ids chosen for removal. After a pick, this is the list object from the dialog's
        /// params, not a copy.
        /// </summary>
        private List<int> deletedSpecIds = new List<int>();
        /// <summary>
        /// Specs to add, keyed by spec id as a string, with their quantity. Save checks its count,
        /// and the server receives the whole map.
        /// </summary>
        private Dictionary<string, object> insertSpecId2NumMap = new Dictionary<string, object>();
        /// <summary>
        /// Same quantities keyed by spec number, used only to build the readable
        /// insertSpecNoNumStr.
        /// </summary>
        private Dictionary<string, object> insertSpecNo2NumMap = new Dictionary<string, object>();
        private List<string> deletedSpecNos = new List<string>();
        /// <summary>
        /// Readable add list sent to the server alongside the maps, for example "A01*2，B02*1". It
        /// is reset by the clean-new button.
        /// </summary>
        private string insertSpecNoNumStr = string.Empty;

        protected override void OnLoad()
        {
            Q("#edit_exchange_goods").SetValue("直接删除所选货品");
            Q("#edit_new_goods").SetValue("根据输入数量，添加所选货品");
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                // Ends the error dialog before this window goes away, and drops the reference so
                // it is not closed twice.
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }

        [Click("#btn_exchange_goods")]
        private void OnClickExchangeGoods()
        {
            // Picks without quantities. If the dialog is cancelled, the previous selection stays
            // and is shown again.
            specSelect(true, false);
            string delSpecNoStr = string.Join(",", deletedSpecNos.ToArray());
            Q("#edit_exchange_goods").SetValue(delSpecNoStr);
        }

        [Click("#btn_new_goods")]
        private void OnClickNewGoods()
        {
            specSelect(false, true);
            // An empty result leaves the edit box with its earlier text.
            if (insertSpecNo2NumMap.Count <= 0)
            {
                return;
            }
            StringBuilder tmpSb = new StringBuilder();
            foreach (var item in insertSpecNo2NumMap)
            {
                tmpSb.AppendFormat("{0}*{1}，", item.Key, item.Value);
            }
            // Drops the final full-width comma. For a map {A01:2, B02:1} the builder holds
            // "A01*2，B02*1，", and this yields "A01*2，B02*1".
            insertSpecNoNumStr = tmpSb.ToString().Substring(0, tmpSb.ToString().Length - 1);
            Q("#edit_new_goods").SetValue(insertSpecNoNumStr);
        }

        //清除待替换货品
        [Click("#btn_clean_exchange_goods")]
        private void OnClickCleanExchangeGoods()
        {
            deletedSpecIds.Clear();
            deletedSpecNos.Clear();
            Q("#edit_exchange_goods").SetValue(string.Empty);
        }

        //清除替换后货品
        [Click("#btn_clean_new_goods")]
        private void OnClickCleanNewGoods()
        {
            insertSpecId2NumMap.Clear();
            insertSpecNoNumStr = string.Empty;
            insertSpecNo2NumMap.Clear();
            Q("#edit_new_goods").SetValue(string.Empty);
        }

        private void specSelect(bool isExchange, bool withNumber)
        {
            GoodsSpecSelectParams param = new GoodsSpecSelectParams()
            {
                Multiple = true,
                WithNumber = withNumber
            };
            // Only an OK result changes any state, so cancelling keeps the earlier selection.
            if (this.DoModal<SuiteGoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                if (isExchange)
                {
                    deletedSpecIds = param.SpecIds;
                    deletedSpecNos = param.SpecNos;
                }
                else
                {
                    // Rebuilds both maps from scratch, so each pick replaces the earlier add list
                    // instead of merging with it. A repeated key keeps the quantity of its last
                    // index.
                    insertSpecId2NumMap.Clear();
                    insertSpecNo2NumMap.Clear();
                    List<int> specIdList = param.SpecIds;
                    List<decimal> numberList = param.Numbers;

                    // The dialog's save fills SpecIds, SpecNos and Numbers in the same row order,
                    // so index i describes one row in all three lists.
                    for (int i = 0; i < specIdList.Count; i++)
                    {
                        insertSpecId2NumMap[specIdList[i].ToString()] = numberList[i];
                        insertSpecNo2NumMap[param.SpecNos[i].ToString()] = numberList[i];
                    }
                }
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (deletedSpecIds.Count == 0 && insertSpecId2NumMap.Count == 0)
            {
                Alert("请选择需删除货品或需添加的货品");
                return;
            }

            bool isExchangeNum = Q("widget[type=radio]").BoolValue;
            if (isExchangeNum)
            {
                // In quantity-exchange mode, one removal may pair with at most one addition, and
                // several removals may not come with any addition. For example, remove 1 and add 2
                // is rejected, remove 2 and add 1 is rejected, remove 1 and add 1 passes, and
                // remove 2 and add 0 passes.
                if (deletedSpecIds.Count == 1 && insertSpecId2NumMap.Count > 1 || deletedSpecIds.Count > 1 && insertSpecId2NumMap.Count != 0)
                {
                    Alert("一次只能替换一个货品");
                    return;
                }
            }

            if (!Confirm("确定要替换此货品？"))
                return;

            // Stays empty for a single suite. Otherwise it carries the typed password to the
            // server call.
            string action = string.Empty;
            if (args.ids.Count > 1)
            {
                TextInput input = new TextInput { Title = "请输入批量替换组合装货品密码", Password = true };
                if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK)
                {
                    action = input.Value;
                }
                else
                {
                    return;
                }
            }
            bool keepPriceRatio = false;
            // The keep-price-ratio checkbox may be absent from the view. In that case false is
            // sent.
            Element priceRatioElement = Q("[name=keep_price_ratio]");
            if (priceRatioElement != null)
            {
                keepPriceRatio = priceRatioElement.BoolValue;
            }
            IList failRows = (IList)DB.Call("goods.Suite.batchExchangeSuiteGoods", args.ids,
                deletedSpecIds, insertSpecId2NumMap, string.Join(",", deletedSpecNos), insertSpecNoNumStr, action, isExchangeNum, keepPriceRatio);

            // A null or empty result counts as full success and closes this window with 1.
            // Otherwise the window stays open beside the failure list.
            if (failRows == null || failRows.Count == 0)
            {
                Alert("批量替换成功");
                EndDialog(1);
            }
            else
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Head = new TupleList{{"order_no","组合装名称"},{"error","错误原因"}},
                    Rows = failRows
                });
            }
        }

        [ButtonStateChanged("[name=exchangeRole]")]
        private void OnRatioChange(Element e)
        {
            string value = e.Attr("value");
            // Throws if the radio's value attribute is not an integer. A value of 1 is the
            // quantity-exchange mode.
            bool isExchangeNum = int.Parse(value) == 1;
            Element element = Q("[name=keep_price_ratio]");
            if (element == null)
            {
                return;
            }
            if (isExchangeNum)
            {
                // Enables the price-ratio checkbox only in quantity-exchange mode. The else branch
                // unticks it before disabling it, so a hidden true value is never sent.
                element.SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                element.SetValue(false);
                element.SetState(ElementState.STATE_DISABLED, 0);
            }
        }
    }
}
