/*
 * Edit dialog for one existing sales-volume strategy. OnLoad locks the shop, title, target and
 * start-date inputs, so only the ratio and ignore settings can be changed. It then fills the form
 * from the passed parameters, or closes at once when no positive record id was given. Save gathers
 * every updatable field, adds the stored record id, and sends one update. A successful save closes
 * with IDOK so the calling window knows to refresh its list.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Window(View = "setting/stock/activity_sales_volume_change.html", Title = "修改销量波动平衡策略", Width = 500, Height = 250, Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    internal class ActivitySalesVolumeChangeWindow : BaseWindow<ActivitySalesVolumeChangeParams>
    {
        /// <summary>
        /// Copied from the parameters in OnLoad; save sends it as rec_id, so it alone decides which
        /// stored strategy the update touches.
        /// </summary>
        int recId;
        protected override void OnLoad()
        {
            Q("#shop_name").SetState(ElementState.STATE_DISABLED);
            Q("#biaoti").SetState(ElementState.STATE_DISABLED);
            Q("#global").SetState(ElementState.STATE_DISABLED);
            Q("#radio_type_value").SetState(ElementState.STATE_DISABLED);
            Q("#start_date").SetState(ElementState.STATE_DISABLED);
            //传进参数
            if (args.recId > 0)
            {
                recId = args.recId;
                // Runs before the values are set, because a type of 0 closes the dialog instead of
                // showing the form.
                OnTypeTtml(args.type);
                Q("[field=target_type]").SetValue(args.type);
                Q("[field=event_date]").SetValue(args.eventDate);
                Q("[field=salse_ratio]").SetValue(args.ratio);
                Q("[field=is_ignore]").SetValue(args.isIgnore);
                Q("[field=ignore_use_day]").SetValue(args.ignoreUseDay);
                Q("#shop_name").SetValue(args.shopName);
                // Type 1 is the global strategy, which has no target name to show; brand and
                // spec-code strategies show theirs.
                if (args.type != 1) { Q("#name").SetValue(args.name); }

            }
            else
            {
                // A record id of zero or less closes with code 2, which is not IDOK, so the caller
                // does not refresh.
                EndDialog(2);
            }
        }
        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            string ratio = Q("[field=salse_ratio]").StringValue;
            // Only an empty string is rejected here; whether the text is a valid number is left to
            // the update.
            if (ratio == string.Empty)
            {
                Alert("占比不能为空！");
                return;
            }
            // Inputs marked not_update or not_insert are left out, so the locked display fields
            // are not sent.
            Dictionary<string, object> param = Q("body").Inputs("[field]:not([not_update]):not([not_insert])");
            param["rec_id"] = recId;
            try
            {
                DB.Row("setting.ActivitySales.update", param);
                Alert("保存成功！");
                EndDialog(Window.IDOK);
            }
            catch (DbException ex)
            {
                ShowException(ex);
            }
        }
        //传进来的类型判断要显示的样式
        private void OnTypeTtml(int type)
        {
            // EndDialog does not leave the method, so the switch below still runs and reaches its
            // default case.
            if (type == 0)
                EndDialog(2);
            // Brand (2) and spec code (4) show the #global row and label it; any other type hides
            // that row.
            switch (type)
            {
                case 2://品牌
                    Q("#global").SetStyleAttr("display", "block");
                    Q("#biaoti").SetValue("品牌：");
                    break;
                case 4://商家编码
                    Q("#global").SetStyleAttr("display", "block");
                    Q("#biaoti").SetValue("商家编码：");
                    break;
                default:
                    Q("#global").SetStyleAttr("display", "none");
                    break;
            }
        }
    }
}
