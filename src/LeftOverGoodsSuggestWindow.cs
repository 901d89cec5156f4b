/*
 * Shows slow-moving goods suggested for conversion to distribution leftover goods. The spec ids of
 * checked, visible rows are passed to one of two setting dialogs, chosen by
 * FxUtils.isCanSetLeftOverGoods. An OK result there closes this window with 1. Ignore closes with
 * 2 and, when its checkbox is ticked, turns the suggestion config off.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    using Model;

    [Window(
        View = "fenxiao/provider/leftOverGoods/fenxiao_left_over_goods_suggest.html",
        Title = "滞销货品转供销尾货功能上新提示",
        Style = Style.WS_OVERLAPPED,
        Width = 1152,
        Height = 650
        )]
    public class LeftOverGoodsSuggestWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // An argument of 1 hides the .next_not_show elements.
            if (args == 1)
            {
                A(".next_not_show").ForEach(e => e.SetStyleAttr("display", "none"));
            }
            //列表查询
            SearchImpl();
        }

        private void SearchImpl()
        {
            using (DB.Protect(true, 180000))
            {
                Q("#left_over_goods_list").DbBind("purchase.PurchaseAlarm.queryPurchaseAlarmLeftGoods");
            }
            var en内容 = Q("#left_over_goods_list").Rows();

            int rowCount = 0;
            // The bound rows are counted by enumerating them, and an empty result hides the
            // .no_fx_info elements.
            en内容.ForEach(e => rowCount++);
            if (rowCount == 0)
            {
                A(".no_fx_info").ForEach(ee => ee.SetStyleAttr("display", "none"));
            }
        }

        /// <summary>
        /// 确定按钮 添加分销货品
        /// </summary>
        [Click("#btn_sure")]
        void OnClickBtnSure()
        {
            // Hidden rows are left out even if they are checked.
            var rows = Q("#left_over_goods_list").Fields("tr:checked:not([hidden])", "spec_id");
            if (rows.Count <= 0)
            {
                Alert("请选择要转尾货的货品");
                return; ;
            }
            List<int> specIdList = new List<int>();
            rows.ForEach((e) =>
            {
                int specId = e["spec_id"].ToInteger();
                specIdList.Add(specId);
            });

            // Both branches send the same parameters; only the dialog that receives them differs.
            if (FxUtils.isCanSetLeftOverGoods())
            {
                var sendData = new FxSetLeftOverGoodsParams();
                sendData.TransformFx = true;
                sendData.SpecIdList = specIdList;
                if (DoModal<LeftOverGoodsSetWindow, FxSetLeftOverGoodsParams>(null, sendData) == IDOK)
                {
                    EndDialog(1);
                }
            }
            else
            {
                var sendData = new FxSetLeftOverGoodsParams();
                sendData.TransformFx = true;
                sendData.SpecIdList = specIdList;
                if (DoModal<FxInfoAndLeftOverGoodsSetWindow, FxSetLeftOverGoodsParams>(null, sendData) == IDOK)
                {
                    EndDialog(1);
                }
            }
        }


        [Click("#ignore")]
        void OnClickIgnore()
        {
            bool value = Q("#ignore_box").Value.ToBool();
            if (value)
            {
                // The setting is stored only when the box is ticked, and the window closes with 2
                // either way.
                LDB.Cfg.Set("cfg_fenxiao_left_over_goods_suggest_show", false);
            }
            EndDialog(2);
        }


    }

    /// <summary>
    /// Carries the chosen spec ids to the leftover setting dialogs, with TransformFx set to true by
    /// this window.
    /// </summary>
    public class FxSetLeftOverGoodsParams
    {
        public bool TransformFx = false; // 添加分销
        public int GoodsType;
        public List<int> SpecIdList = new List<int>();
        public List<long> ItemidList = new List<long>();
    }
}
