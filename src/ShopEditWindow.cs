/*
 * Edits an existing shop record or creates a new one: args is the shop id, and 0 means a new shop.
 * OnLoad binds the stored shop data and remembers the original platform, sub platform and ECLP
 * values in fields. It then runs the platform, AG and menu-hiding handlers to set up the dependent
 * controls. Choosing a platform reloads the sub platform options, which in turn reloads the
 * logistics part-sync options; the stored part-sync value is used only while the platform and sub
 * platform are unchanged. OnSave checks and normalises the input, then inserts or updates through
 * DB calls, clamping part sync to the platform's maximum and writing ECLP info only if it was
 * edited.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/shop/shop_detail.html", Title = "店铺设置", Width = 1000, Height = 560)]
    class ShopEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// These keep the loaded platform and sub platform, or 0 for a new shop. Current selections
        /// are compared against them to decide whether the stored part-sync values still apply.
        /// </summary>
        private int oldPlatformId;
        private int oldSubPlatformId;
        /// <summary>
        /// Holds the push_wms_shop_name setting. When it is false, the WMS shop name field is
        /// marked deleted and the save clears wms_shop_name.
        /// </summary>
        private bool custom;
        /// <summary>
        /// Set by the lost-focus handler when either ECLP field differs from its loaded value.
        /// Nothing resets it for the life of the window.
        /// </summary>
        private bool eclpInfoChanged;
        private int oldEclpShopId;
        private string oldEclpDeptNo;
        /// <summary>
        /// Labels for part-sync codes 0 to 2, filled in OnLoad. They give the text of a kept legacy
        /// option and of the save alert.
        /// </summary>
        private IDictionary<String, Object> partSyncMap = new Dictionary<String, Object>();

        protected override void OnLoad()
        {
            partSyncMap.Add("0", "默认");
            partSyncMap.Add("1", "子单拆单发货");
            partSyncMap.Add("2", "数量拆单发货");
            custom = DB.Cfg.Get("push_wms_shop_name", false);
            Q("#wms_shop_name").SetAttr("deleted", custom ? null : string.Empty);
            if (this.args > 0)
            {
                Element shopInfoElement = Q("#shop_info");
                shopInfoElement.DbBind("setting.Shop.get", this.args);
                oldPlatformId = shopInfoElement.GetData("platform_id", 0);
                oldSubPlatformId = shopInfoElement.GetData("sub_platform_id", 0);
                // Once the shop is authorised, or when its platform is 202, the platform and sub
                // platform selects are disabled.
                if (shopInfoElement.GetData("auth_state", 0) > 0 || oldPlatformId == 202)
                {
                    this.Field("platform_id").SetState(ElementState.STATE_DISABLED, 0);
                    this.Field("sub_platform_id").SetState(ElementState.STATE_DISABLED, 0);
                }

                // Platform 3 with sub platform 3 is the only combination that shows and saves the
                // ECLP fields.
                if (oldPlatformId == 3 && oldSubPlatformId == 3)
                {
                    var eclp_info = shopInfoElement.GetData("jd_eclp_info", string.Empty);
                    // The `as` cast turns any decoded value that is not a dictionary into null,
                    // which leaves the ECLP fields unfilled.
                    var eclp = JSON.SafeDecode(eclp_info, null) as IDictionary<String, Object>;
                    if (eclp != null && eclp.Count > 0)
                    {
                        Q("#eclp_dept_no").SetValue(eclp["eclp_dept_no"]).SetStyleAttr("display", "block"); ;
                        Q("#eclp_shop_id").SetValue(eclp["eclp_shop_id"]).SetStyleAttr("display", "block"); ;
                    }

                    if (shopInfoElement.GetData("auth_state", 0) == 1)
                    {
                        Q("#eclp_dept_no").RemoveAttr("disabled");
                        Q("#eclp_shop_id").RemoveAttr("disabled");
                    }
                    // These baselines are taken after prefilling, so the lost-focus handler sees
                    // only the user's edits as changes.
                    oldEclpShopId = Q("#eclp_shop_id").IntegerValue;
                    oldEclpDeptNo = Q("#eclp_dept_no").StringValue;
                }
              
            }
            // Runs after oldPlatformId and oldSubPlatformId are set, because the part-sync refresh
            // compares against them.
            OnPlatformChange();
            OnAgSettingChange();
            HaddenUnUsePlatform();
            if (!DB.Call("setting.EmployeeRights.hasRight", "setting_basic_shop_disable").ToBool())
            {
                Q("[field=is_disabled]").SetState(ElementState.STATE_DISABLED, 0);
            }
        }

        [SelectChanged("[field=platform_id]")]
        void OnPlatformChange()
        {
            // This local hides the field of the same name and reads the bound sub platform.
            // Picking a platform again therefore tries to restore the stored sub platform, which
            // is 0 for a new shop.
            int oldSubPlatformId = Q("#shop_info").GetData("sub_platform_id", 0);
            int platformId = this.Field("platform_id").IntegerValue;
            var shopInfo = Q("#shop_info");
            var subPlatformElement = shopInfo.Field("sub_platform_id");
            if (platformId > 0)
            {
                subPlatformElement.DbBindSelect("setting.Shop.subPlatformList", platformId);
                // A new shop on platform 56 with no stored sub platform defaults to sub platform
                // 1.
                if (this.args == 0 && oldSubPlatformId == 0 && platformId == 56)
                    oldSubPlatformId = 1;
                subPlatformElement.SetValue(oldSubPlatformId);
                // Called directly so that the ECLP visibility and the part-sync options follow the
                // sub platform just set.
                OnSubPlatformChange();
            }
            else
            {
                subPlatformElement.FillOptions(new OptionList() { { 0, "默认" } }).SetValue(oldSubPlatformId);
                // With no platform chosen, only the part-sync options are refreshed and the ECLP
                // visibility is left as it was.
                OnPlatformChangeForPartSync();
            }
        }


        [SelectChanged("[field=is_ag_supported]")]
        void OnAgSettingChange()
        {
            int isSupport = this.Field("is_ag_supported").IntegerValue;
            // A value of 0 disables both delay edits, and any other value clears that state; the
            // two SetState arguments swap between adding and clearing.
            if (isSupport == 0)
            {
                Q("edit[field=ag_delay_hour]").SetState(ElementState.STATE_DISABLED, 0);
                Q("edit[field=ag_delay_minute]").SetState(ElementState.STATE_DISABLED, 0);
            }else
            {
                Q("edit[field=ag_delay_hour]").SetState(0, ElementState.STATE_DISABLED);
                Q("edit[field=ag_delay_minute]").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        [EditValueChanged("[field=ag_delay_minute]")]
        void delayMintueChange(Element e)
        {
            int minute = e.IntegerValue;
            // Only values above 60 are flagged. The save applies the same limit when AG is
            // enabled.
            if(minute > 60)
            {
                e.SetAttr("invalid", string.Empty);
            }else
            {
                e.RemoveAttr("invalid");
            }
        }

        [SelectChanged("[field=sub_platform_id]")]
        void OnSubPlatformChange()
        {
            int subId = this.Field("sub_platform_id").IntegerValue;
            int platformId = this.Field("platform_id").IntegerValue;
            DB.Call("setting.Shop.checkSubPlatform", new object[] { platformId, subId });
            OnPlatformChangeForPartSync();
            this.A(".eclp").ForEach(el =>
            {
                el.SetStyleAttr("display", (platformId == 3 && subId == 3) ? "block" : "none");
            });
        }

        void OnPlatformChangeForPartSync()
        {
            int platformId = this.Field("platform_id").IntegerValue;
            int subId = this.Field("sub_platform_id").IntegerValue;
            var shopInfo = Q("#shop_info");
            int oldPartSync = 0;
            int maxLogisticsPartSync = 0;
            // The stored part-sync and maximum apply only to the original combination; otherwise
            // both stay 0.
            if (platformId == oldPlatformId && subId == oldSubPlatformId)
            {
                oldPartSync = Q("#shop_info").GetData("logistics_part_sync", 0);
                maxLogisticsPartSync = Q("#shop_info").GetData("max_logistics_part_sync", 0);
            }
       
            var partList = (DB.Call("setting.Shop.getPartSyncList", new object[] { platformId, subId }) as IDictionary<String, Object>) ?? new Dictionary<String, Object>();
            var partEl = shopInfo.Field("logistics_part_sync");
            // Clears the existing popup options so that each refresh does not add to the previous
            // list.
            if (partEl.Q("popup").ChildrenCount > 0)
            {
                var popuDiv = partEl.Q("popup");
                 popuDiv.Clear();
            }
           
                
            // A null result is replaced by an empty list above, so no options are added here.
            foreach (var part in partList)
            {
                partEl.FillOptions(new OptionList() { { part.Key, part.Value } }, false);
            }

            // Keeps a stored value that is above the maximum and missing from the list, so the
            // current setting can still be shown. For example, stored 2, maximum 1 and list {0,1}
            // add option "2" labelled 数量拆单发货.
            if (oldPartSync > maxLogisticsPartSync && !partList.ContainsKey(oldPartSync.ToString()))
            {
                partEl.FillOptions(new OptionList() { {oldPartSync.ToString(),partSyncMap.GetValue(oldPartSync.ToString(),string.Empty) } }, false);
            }

            // An existing shop on its original combination keeps its stored value. Otherwise the
            // value is the list count minus one: a three-entry list selects 2, and an empty list
            // selects 0.
            if (this.args > 0)
            {
                if (platformId == oldPlatformId && subId == oldSubPlatformId)
                    partEl.SetValue(oldPartSync);
                else
                {
                    if (partList == null || partList.Count == 0)
                    {
                        partEl.SetValue(0);
                    }
                    else
                    {
                        partEl.SetValue(partList.Count - 1);
                    }
                }
            }
            else
            {
                if (partList == null || partList.Count == 0)
                {
                    partEl.SetValue(0);
                }
                else
                {
                    partEl.SetValue(partList.Count - 1);
                }
            }

        }

        void HaddenUnUsePlatform()
        {
            // Options are hidden, not removed, so a stored value pointing at one of them still
            // binds.
            var platformMenu = Q("[field=platform_id] > popup");
            platformMenu.Q("option[value=5]").SetStyleAttr("display", "none");//微盟
            platformMenu.Q("option[value=6]").SetStyleAttr("display", "none");//有赞
            platformMenu.Q("option[value=31]").SetStyleAttr("display", "none");//快手
            platformMenu.Q("option[value=54]").SetStyleAttr("display", "none");//微店
            platformMenu.Q("option[value=202]").SetStyleAttr("display", "none");//系统供销
        }

        [LostFocus("#eclp_shop_id,#eclp_dept_no")]
        void OnEclpInfoLostFocus()
        {
            // The static String.Equals handles a null loaded department number without throwing.
            if (oldEclpShopId != Q("#eclp_shop_id").IntegerValue || !String.Equals(oldEclpDeptNo, Q("#eclp_dept_no").StringValue))
            {
                eclpInfoChanged = true;
            }
        }
        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
                return;
            Element shopInfoElement = Q("#shop_info");
            // Collects only fields that carry neither the not_update nor the not_insert attribute.
            Dictionary<string, object> shopInfo = shopInfoElement.Inputs("[field]:not([not_update]):not([not_insert])");
            if (shopInfo["sub_platform_id"] == null)
            {
                shopInfo["sub_platform_id"] = 0;
            }

            // Blocks choosing the FxUtils platform unless the shop was already on it when loaded.
            if (shopInfo["platform_id"].ToInteger() == FxUtils.platformId && oldPlatformId != FxUtils.platformId)
            {
                Alert("不可以手动创建系统供销店铺!");
                return;
            }

            if (shopInfo["address"] != null && shopInfo["address"].ToString().Length > 255)
            {
                Alert("地址超长!");
                return;
            }

            var isAgSupport = shopInfo["is_ag_supported"].ToBool();
            int delayMinute = shopInfo["ag_delay_minute"].ToInteger();
            if (isAgSupport)
            {
                if (delayMinute > 60)
                {
                    Alert("延迟分钟数需要介于0-60之间");
                    return;
                }
            }
            else
            {
                // With AG disabled, nonzero delays ask for confirmation, and the delays are saved
                // as 0 either way.
                if (shopInfo["ag_delay_hour"].ToInteger() > 0 || delayMinute > 0)
                {
                    if (!Confirm("未开启入库回传，输入的AG延时将无法生效，是否继续"))
                    {
                        return;
                    }
                }
                shopInfo["ag_delay_hour"] = 0;
                shopInfo["ag_delay_minute"] = 0;
            }
            if (!custom) { 
                shopInfo["wms_shop_name"] = String.Empty;
            }
            if (this.args == 0)
            {
                // A returned id of zero or more is then used to update the shop rights for the
                // current account.
                var shopId = DB.Call ("setting.Shop.insert", shopInfo);
                if (shopId != null && shopId.ToLong() >= 0)
                {
                    //更新当前账号的按店铺授权
                    LorreZo.Model.DB.Call("setting.EmployeeRights.changeEmpListShopRight", shopId);
                }
            }
            else {

                int partSync = shopInfo["logistics_part_sync"].ToInteger();
                int platformId = shopInfo["platform_id"].ToInteger();
                int subId = shopInfo["sub_platform_id"].ToInteger();
                int maxLogisticsPartSync = 0;
                // The maximum part sync comes from the loaded data if the platform pair is
                // unchanged; otherwise it is fetched for the new pair.
                if (this.oldPlatformId == platformId && this.oldSubPlatformId == subId)
                {
                    maxLogisticsPartSync = Q("#shop_info").GetData("max_logistics_part_sync", 0);
                }
                else {

                    maxLogisticsPartSync = (int)DB.Call("setting.Shop.getMaxLogisticsPartSync", new object[] { platformId, subId });
                }
                // A value above the maximum is lowered with a notice. For example, part sync 2
                // against a maximum of 1 saves 1.
                if (partSync > maxLogisticsPartSync)
                {
                    Alert("子平台已不支持" + partSyncMap.GetValue(partSync.ToString(),string.Empty) + ",拆单发货恢复到【" + partSyncMap.GetValue(maxLogisticsPartSync.ToString(), string.Empty) +"】");
                    if(shopInfo.ContainsKey("logistics_part_sync"))
                    {
                        shopInfo.Remove("logistics_part_sync");
                    }
                    shopInfo["logistics_part_sync"] = maxLogisticsPartSync;
                }


                // Only updates write jd_eclp_info from here, and only for platform 3 with sub
                // platform 3 after an ECLP field changed.
                if(platformId == 3 && subId ==3 &&eclpInfoChanged)
                {
                    var eclp_info = new Dictionary<String, Object>()
                    {
                        { "eclp_dept_no", Q("#eclp_dept_no").GetValue()},
                        { "eclp_shop_id",Q("#eclp_shop_id").GetValue()},
                    };
                    shopInfo["jd_eclp_info"] = CommonUtil.JSON.Stringify(eclp_info);
                }
                DB.Call("setting.Shop.update", new object[] { this.args, shopInfo });              
            }
            // Reached only after a successful insert or update path. Every early return leaves the
            // dialog open.
            this.EndDialog(1);
        }
    }
}
