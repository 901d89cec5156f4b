/*
 * Runs a dialog that changes prices for a batch of goods item ids it receives as its argument.
 * OnLoad alerts and closes with result 2 when the list is empty. On save it reads the price form,
 * requires at least one of five levels, checks the rules with FxUtils, and sends the ids and form
 * data in one batch call. It then closes with result 1.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 供销-批量调整价格
    /// </summary>
    [WindowAttribute(View = "fenxiao/provider/goods/goods_batch_chg_price.html",
        Title = "批量调整价格", 
        Style = Style.WS_DLGFRAME, 
        Width = 872, Height = 594)]
    public class GoodBatchChangePriceWindow : BaseWindow<List<long>>
    {
        protected override void OnLoad()
        {
            if (args.Count == 0)
            {
                this.Alert("请选择需要调整价格的货品");
                // Result 2 is not IDOK, so the caller skips its refresh when nothing was passed
                // in.
                this.EndDialog(2);
            }
        }

        [Click("#btn_save")]
        private void btnSave()
        {
            var inputsData = Q("#price_setting").Inputs("[field]:not([not_update]):not([not_insert])");
            //验证有没有选中任何一个等级，至少得选一个等级
            var selLvNum = 0;
            for (var i = 1; i <= 5; i++ )
            {
                // Each edit_lvN field counts as an integer and is summed over levels 1 to 5. For
                // example, ticking levels 2 and 4 gives 2, so only all-unticked yields 0.
                selLvNum = selLvNum + inputsData["edit_lv" + i].ToInteger();
            }
            if (selLvNum == 0)
            {
                this.Alert("请至少选择一个等级进行设置");
                return;
            }
            //验证设置的规则和比例合不合法
            var errorMsg = FxUtils.checkFenxiaoPriceInfo(inputsData, true);
            // The check returns the literal "succ" when valid and otherwise the message to show.
            if (errorMsg != "succ")
            {
                this.Alert(errorMsg);
                return;
            }
            DB.Call("fenxiao.goods.InProviderGoods.batchChangePriceByFormula", new object[] { args, inputsData });
            this.Alert("设置成功！");
            this.EndDialog(1);
        }
    }
}
