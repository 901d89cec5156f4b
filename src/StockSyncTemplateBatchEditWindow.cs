/*
 * Batch-edits the stock sync templates whose ids arrive as the window argument. After form
 * validation and a min/max stock check, it sends those ids and the form's field values to one
 * batch-edit call. It then closes with 1, the value the template list window checks before
 * refreshing.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;


namespace LorreZo.Control
{
    [Window(View = "goods/api_goods/stock_sync_template_batch_edit.html", Style = Style.WS_POPUP | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS | Style.WS_CAPTION | Style.WS_SYSMENU, Title = "批量修改", Width = 500, Height = 220)]
    class StockSyncTemplateBatchEditWindow : BaseWindow<List<int>>
    {
        [Click("#btn_confirm_code")]
        private void OnClickConfirm()
        {
            // 验证必填项
            if (!Validate())
            {
                return;
            }

            // 验证最大最小库存
            decimal minValue = Q("[field='stock_syn_min']").DecimalValue;
            decimal maxValue = Q("[field='stock_syn_max']").DecimalValue;
            // Rejects min >= max unless max is 0: min 5 with max 5 fails, while min 5 with max 0
            // passes.
            if (minValue.CompareTo(maxValue) > -1 && !maxValue.Equals(0))
            {
                this.Alert("最小库存值不能大于或等于最大库存");
                return;
            }


            // Fields marked not_update or not_insert are left out of the values sent.
            Dictionary<string, Object> inputs = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");

            DB.Call("setting.strategy.StockSyncTemplate.batchEdit", new Object[] { this.args, inputs });

            
            this.Alert("修改成功");
            EndDialog(1);
        }

        [Click("#btn_cancel_code")]
        private void OnClickCancel()
        {
            // 退出对话窗
            EndDialog(7);
        }
    }
}
