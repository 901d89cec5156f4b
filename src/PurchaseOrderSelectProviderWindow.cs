/*
 * Two dialogs let the user pick a provider and a warehouse, and they write the choice back into
 * the PurchaseAlarmParams object they share with the opener. On load, each one preselects
 * args.providerID. When args.warehouseIDs is given, each one also hides every warehouse option not
 * in that list and selects the first one that remains. Save requires a non-zero provider before
 * closing with IDOK. The New variant also sets args.status on save and keeps a
 * use-default-provider flag in LDB.Cfg, which disables the provider picker and is copied into
 * args.isSelected.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(Title = "开采购单选择仓库和供应商", View = "purchase/purchase_auto/purchase_alarm_provider.html", Style = Style.WS_OVERLAPPED, Width = 300, Height = 250)]
    public class PurchaseOrderSelectProviderWindow : BaseWindow<PurchaseAlarmParams>
    {
        protected override void OnLoad()
        {
            if (args.providerID != 0)
            {
                Q("#sel_provider").SetValue(args.providerID, true);
            }

            if (!string.IsNullOrEmpty(args.warehouseIDs))
            {
                // Matching is by string, so ids must be plain digits: with warehouseIDs "2,5" and
                // options 1, 2 and 5, option 1 is hidden and 2 becomes selected, while " 5" with a
                // leading space would match nothing.
                List<string> warehouseIdList = new List<string>(args.warehouseIDs.Split(','));
                // isFirst limits the automatic selection to the first listed option in document
                // order; later matches stay visible but unselected.
                bool isFirst = true;
                ForEach((element) =>
                {
                    string showId = element.AttrInt("value", 0).ToString();
                    if (warehouseIdList.IndexOf(showId) < 0)                                     //多租户仓库视图中存在的仓库集合中不包含该仓库
                    {
                        element.SetStyleAttr("display", "none", true);
                    }
                    else if (isFirst)
                    {
                        Q("#sel_ware").SetValue(showId, true);
                        isFirst = false;
                    }
                }, "#sel_ware option");
            }
        }

        /// <summary>
        /// 确定按钮点击事件
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            args.providerID = Q("[field=provider_id]").IntegerValue;
            // Both values are written to args before the provider check, so a rejected save still
            // leaves them changed.
            args.warehouseID = Q("#sel_ware").IntegerValue;
            if (args.providerID == 0)
            {
                Alert("请选择供应商", false);
                return;
            }
            EndDialog(IDOK);
        }
    }

    [WindowAttribute(Title = "开采购单选择仓库和供应商", View = "purchase/purchase_auto/purchase_alarm_provider_new.html", Style = Style.WS_OVERLAPPED, Width = 300, Height = 250)]
    public class PurchaseOrderSelectProviderNewWindow : BaseWindow<PurchaseAlarmParams>
    {
        protected override void OnLoad()
        {
            if (args.providerID != 0)
            {
                Q("#sel_provider").SetValue(args.providerID, true);
            }

            if (!string.IsNullOrEmpty(args.warehouseIDs))
            {
                List<string> warehouseIdList = new List<string>(args.warehouseIDs.Split(','));
                bool isFirst = true;
                ForEach((element) =>
                {
                    string showId = element.AttrInt("value", 0).ToString();
                    if (warehouseIdList.IndexOf(showId) < 0)                                     //多租户仓库视图中存在的仓库集合中不包含该仓库
                    {
                        element.SetStyleAttr("display", "none", true);
                    }
                    else if (isFirst)
                    {
                        Q("#sel_ware").SetValue(showId, true);
                        isFirst = false;
                    }
                }, "#sel_ware option");
            }

            // The picker's disabled state is restored from the saved flag each time the dialog
            // opens.
            if(LDB.Cfg.Get("is_selected_provider", false))
            {
                Q("#sel_provider").SetState(ElementState.STATE_DISABLED, 0, true);
            }else
            {
                Q("#sel_provider").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// 确定按钮点击事件
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            args.status = 1;                                     //设置弹框操作状态，默认为 0，点击保存设为 1，点击取消不设置默认为0
            args.providerID = Q("[field=provider_id]").IntegerValue;
            args.warehouseID = Q("#sel_ware").IntegerValue;
            // Read from the config, which OnClickDefaultProvider updates on every click, so it
            // matches the checkbox at save time.
            args.isSelected = LDB.Cfg.Get("is_selected_provider", false);
            if (args.providerID == 0)
            {
                Alert("请选择供应商", false);
                return;
            }
            EndDialog(IDOK);
        }

        /// <summary>
        /// 使用默认供应商
        /// </summary>
        [Click("#use_default_provider")] 
        protected void OnClickDefaultProvider(Element e)
        {
            // The flag is stored at click time, so it stays changed even if the dialog is then
            // cancelled.
            LDB.Cfg["is_selected_provider"] = e.BoolValue;

            if(e.BoolValue)
            {
                Q("#sel_provider").SetState(ElementState.STATE_DISABLED, 0, true);
            }else{
                Q("#sel_provider").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }
    }
}
