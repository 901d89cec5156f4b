/*
 * Edits one shop record whose id arrives in args. When args is positive, OnLoad binds the record
 * into #shop_info and remembers its original platform, sub-platform and ECLP values. A platform
 * change reloads the sub-platform list. A sub-platform change shows or hides the .eclp elements.
 * Both paths end in OnPlatformChangeForPartSync, which rebuilds the logistics_part_sync options
 * from the database. OnSave checks the form, applies the AG delay, wms_shop_name, part-sync and
 * ECLP rules to the collected inputs, writes them through setting.NewShop.update and closes the
 * dialog with 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/shop/shop_detail_new.html", Title = "店铺编辑", Width = 1000, Height = 560)]
    class NewShopEditWindow : BaseWindow<int>
    {
        [Bind("#shop_info")]
        Element shopInfo;

        /// <summary>
        /// Original platform pair of the loaded record; both stay 0 when args is not positive, so
        /// the "platform unchanged" checks then match only a 0/0 selection.
        /// </summary>
        int oldPlatformId;
        int oldSubPlatformId;
        /// <summary>
        /// Labels for part-sync codes, used for the re-added option and for the save alert; a code
        /// missing from the map gets an empty label.
        /// </summary>
        IDictionary<string, object> partSyncMap = new Dictionary<string, object>();
        bool custom;
        /// <summary>
        /// Set only by OnEclpInfoLostFocus and never reset, so once set it stays true even if the
        /// user types the old values back; it gates writing jd_eclp_info in OnSave.
        /// </summary>
        bool eclpInfoChanged = false;
        /// <summary>
        /// Baseline for detecting ECLP edits; it is filled only for a loaded record with platform 3
        /// and sub-platform 3, and otherwise stays 0 and null.
        /// </summary>
        int oldEclpShopId;
        string oldEclpDeptNo;
        protected override void OnLoad()
        {
            partSyncMap.Add("0", "默认");
            partSyncMap.Add("1", "子单拆单发货");
            partSyncMap.Add("2", "数量拆单发货");

            custom = DB.Cfg.Get("push_wms_shop_name", false);
            // When push_wms_shop_name is off, the element gets an empty "deleted" attribute, and
            // OnSave also blanks the value.
            Q("#wms_shop_name").SetAttr("deleted", custom ? null : string.Empty);

            if (args > 0)
            {
                shopInfo.DbBind("setting.NewShop.get", args);

                // These must be read before OnPlatformChange runs below, because the part-sync
                // refill compares the current selection against them.
                oldPlatformId = shopInfo.GetData("platform_id", 0);
                oldSubPlatformId = shopInfo.GetData("sub_platform_id", 0);

                // An authorized shop cannot have its platform pair changed.
                if (shopInfo.GetData("auth_state", 0) > 0)
                {
                    this.Field("platform_id").SetState(ElementState.STATE_DISABLED, 0);
                    this.Field("sub_platform_id").SetState(ElementState.STATE_DISABLED, 0);
                }

                if (oldPlatformId == 3 && oldSubPlatformId == 3)
                {
                    var content = shopInfo.GetData("jd_eclp_info", string.Empty);
                    IDictionary<string, object> data = (IDictionary<string, object>)CommonUtil.JSON.SafeDecode(content);
                    if (data != null && data.Count != 0)
                    {
                        Q("#eclp_dept_no").SetValue(data["eclp_dept_no"]).SetStyleAttr("display", "block");
                        Q("#eclp_shop_id").SetValue(data["eclp_shop_id"]).SetStyleAttr("display", "block");
                    }
                    /// 未授权状态编辑弹窗时，京东物流相关信息需要为可编辑的
                    if (shopInfo.GetData("auth_state", 0) <= 0)
                    {
                        Q("#eclp_dept_no").RemoveAttr("disabled");
                        Q("#eclp_shop_id").RemoveAttr("disabled");
                    }
                    
                    // Captured after the fields are filled, so the blur handler reacts only to
                    // user edits.
                    oldEclpShopId = Q("#eclp_shop_id").IntegerValue;
                    oldEclpDeptNo = Q("#eclp_dept_no").StringValue;
                }
            }
            // Runs once at load to fill the sub-platform list and part-sync options, and to set
            // the initial enabled state of the AG delay fields.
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
            // This reads the stored record value, not the current selection, so after a platform
            // switch the old sub-platform id is tried against the new list.
            int subPlatformIdData = shopInfo.GetData("sub_platform_id", 0);

            int platformId = this.Field("platform_id").IntegerValue;
            Element subPlatformIdField = shopInfo.Field("sub_platform_id");
            if (platformId > 0)
            {
                subPlatformIdField.DbBindSelect("setting.Shop.subPlatformList", platformId);
                subPlatformIdField.SetValue(subPlatformIdData);
                OnSubPlatformChange();
            }
            else
            {
                // Platform 0 gets a single option with value 0. It calls the part-sync refill
                // directly, skipping checkSubPlatform and the .eclp toggle.
                subPlatformIdField.FillOptions(new OptionList { { 0, "默认" } })
                    .SetValue(subPlatformIdData);
                OnPlatformChangeForPartSync();
            }
        }

        [SelectChanged("[field=sub_platform_id]")]
        void OnSubPlatformChange()
        {
            OnPlatformChangeForPartSync();

            int subId = this.Field("sub_platform_id").IntegerValue;
            int platformId = this.Field("platform_id").IntegerValue;
            DB.Call("setting.Shop.checkSubPlatform", platformId, subId);
            // The ECLP inputs are visible only for platform 3 with sub-platform 3.
            A(".eclp").ForEach(el => el.SetStyleAttr("display", platformId == 3 && subId == 3 ? "block" : "none"));
        }

        [SelectChanged("[field=is_ag_supported]")]
        void OnAgSettingChange()
        {
            int isAgSupported = this.Field("is_ag_supported").IntegerValue;
            // The first SetState argument adds the disabled state and the second clears it, so 0
            // disables both delay edits and any other value enables them.
            if (isAgSupported == 0)
            {
                Q("edit[field=ag_delay_hour]").SetState(ElementState.STATE_DISABLED, 0);
                Q("edit[field=ag_delay_minute]").SetState(ElementState.STATE_DISABLED, 0);
            }
            else
            {
                Q("edit[field=ag_delay_hour]").SetState(0, ElementState.STATE_DISABLED);
                Q("edit[field=ag_delay_minute]").SetState(0, ElementState.STATE_DISABLED);
            }
        }
        [EditValueChanged("[field=ag_delay_minute]")]
        void delayMintueChange(Element e)
        {
            int minute = e.IntegerValue;
            // Only values above 60 are flagged; OnSave blocks them only when AG is enabled.
            if (minute > 60) //大于最大分钟数
            {
                e.SetAttr("invalid", string.Empty);
            }
            else
            {
                e.RemoveAttr("invalid");
            }
        }

        void OnPlatformChangeForPartSync()
        {
            int platformId = this.Field("platform_id").IntegerValue;
            int subId = this.Field("sub_platform_id").IntegerValue;
            Element form = Q("#shop_info");
            
            // These stay 0 when the platform pair differs from the original, so a switched
            // platform never brings back the stored value.
            int partSyncData = 0;
            int maxLogisticsPartSync = 0;

            /// 编辑状态选择编辑的平台子平台和原有一致,回显这两个字段
            if (platformId == oldPlatformId && subId == oldSubPlatformId)
            {
                partSyncData = Q("#shop_info").GetData("logistics_part_sync", 0);
                maxLogisticsPartSync = Q("#shop_info").GetData("max_logistics_part_sync", 0);
            }

            IDictionary<string, object> optionsMap = (IDictionary<string, object>)DB.Call("setting.Shop.getPartSyncList", platformId, subId) ?? new Dictionary<string, object>();

            Element eleLogisticsPartSync = form.Field("logistics_part_sync");
            
            if (eleLogisticsPartSync.Q("popup").ChildrenCount > 0)
            {
                // The old options are cleared first so that entries from a previously selected
                // platform do not stay in the popup.
                eleLogisticsPartSync.Q("popup").Clear(true);
            }

            foreach (var item in optionsMap)
            {
                eleLogisticsPartSync.FillOptions(new OptionList { { item.Key, item.Value } }, false);
            }
            /// 因平台选择被切换, partSyncData不在可选folat,但需要将其回显到folat中
            if (partSyncData > maxLogisticsPartSync && !optionsMap.ContainsKey(partSyncData + ""))
            {
                // This keeps a stored value that the current list lacks. For example, stored 2,
                // record maximum 1 and returned options "0" and "1": 2 > 1 and "2" is absent, so
                // option "2" is added with its label from partSyncMap.
                eleLogisticsPartSync.FillOptions(new OptionList
                {
                    { partSyncData.ToString(), partSyncMap.GetValue(partSyncData.ToString(), string.Empty) }
                }, false);
            }
          
            ///编辑状态且选择编辑的平台子平台和原有一致 回显拆单发货和是否开启拆单发货两项（先回显该项之后再判断是否为智能拆单发货
            if (args > 0 && platformId == oldPlatformId && subId == oldSubPlatformId)
            {
                // The echo needs args > 0 as well, because for a new shop an original pair of 0/0
                // would otherwise match.
                eleLogisticsPartSync.SetValue(partSyncData);
            }
            else if (optionsMap == null || optionsMap.Count == 0)
            {
                eleLogisticsPartSync.SetValue(0);
            }
            else
            {
                // This picks the value equal to the option count minus one; for example, three
                // returned options select 2.
                eleLogisticsPartSync.SetValue(optionsMap.Count - 1);
            }
        }

        void HaddenUnUsePlatform()
        {
            // These platform values are hidden from the dropdown only; their options remain in the
            // popup.
            Element el = Q("[field=platform_id] > popup");
            el.Q("option[value=5]").SetStyleAttr("display", "none");
            el.Q("option[value=6]").SetStyleAttr("display", "none");
            el.Q("option[value=31]").SetStyleAttr("display", "none");
            el.Q("option[value=54]").SetStyleAttr("display", "none");
            
        }

        [LostFocus("#eclp_shop_id,#eclp_dept_no")]
        void OnEclpInfoLostFocus()
        {
            if (oldEclpShopId != Q("#eclp_shop_id").IntegerValue 
                || !string.Equals(oldEclpDeptNo, Q("#eclp_dept_no").StringValue))
            {
                eclpInfoChanged = true;
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate(null, true))
            {
                return;
            }

            // Fields marked not_update or not_insert are left out of the saved map.
            var parts = shopInfo.Inputs("[field]:not([not_update]):not([not_insert])");
            if (parts["sub_platform_id"] == null)
            {
                parts["sub_platform_id"] = 0;
            }
            // The FxUtils.platformId platform can be chosen only by a shop that already had it.
            if (parts["platform_id"].ToInteger() == FxUtils.platformId && oldPlatformId != FxUtils.platformId)
            {
                Alert("不可以手动创建系统供销店铺!");
                return;
            }
            if (parts["address"] != null && parts["address"].ToString().Length > 255)
            {
                Alert("地址超长!");
                return;
            }

            ///入库回传配置检查
            var agSuprot = parts["is_ag_supported"].ToBool();
            // A delay above 60 minutes blocks saving only when AG is enabled. When AG is disabled,
            // any nonzero delay asks for confirmation, and both delays are then saved as 0.
            var agMinute = parts["ag_delay_minute"].ToInteger();
            if (agSuprot)
            {
                //入库回传打开时： 分钟 > 60 不允许保存
                if (agMinute > 60)
                {
                    Alert("延迟分钟数需要介于0-60之间");
                    return;
                }
            }
            else
            {
                //入库回传关闭时： 分钟 > 0 时提醒保存
                var agHour = parts["ag_delay_hour"].ToInteger();
                if (agHour > 0 || agMinute > 0)
                {
                    if (!Confirm("未开启入库回传，输入的AG延时将无法生效，是否继续"))
                    { return; }
                }
                parts["ag_delay_hour"] = 0;
                parts["ag_delay_minute"] = 0;
            }

            if (!custom)
            {
                parts["wms_shop_name"] = string.Empty;
            }

            /// 拆单发货的更新逻辑
            int partSyncValue = parts["logistics_part_sync"].ToInteger();
            int platformId = parts["platform_id"].ToInteger();
            int subId = parts["sub_platform_id"].ToInteger();
            int maxLogisticsPartSync = 0; ///平台支持的最大值
            // For an unchanged platform pair, the limit comes from the loaded record; otherwise it
            // is fetched for the newly chosen pair.
            if (oldPlatformId == platformId && oldSubPlatformId == subId)
            {
                maxLogisticsPartSync = Q("#shop_info").GetData("max_logistics_part_sync", 0);
            }
            else
            {
                maxLogisticsPartSync = (int)DB.Call("setting.Shop.getMaxLogisticsPartSync", platformId, subId);
            }
            ///子平台变更以后 拆单发货还是小于可选的最大值的情况下不回显最大值，要保存数据库当前的值
            if (partSyncValue > maxLogisticsPartSync)
            {
                // For example, a value of 2 against a maximum of 1 shows the labels for 2 and 1,
                // and 1 is saved in place of 2.
                Alert($"子平台已不支持{partSyncMap.GetValue<string, object>(partSyncValue.ToString(), string.Empty)},拆单发货恢复到【{partSyncMap.GetValue<string, object>(maxLogisticsPartSync.ToString(), string.Empty)}】");
                if (parts.ContainsKey("logistics_part_sync"))
                {
                    parts.Remove("logistics_part_sync");

                }
                parts["logistics_part_sync"] = maxLogisticsPartSync;
            }

            /// 以下为京东物流特殊处理的部分
            if (platformId == 3 && subId == 3 && eclpInfoChanged)
            {
                // jd_eclp_info is rebuilt from the two inputs only for platform 3 with
                // sub-platform 3 after an ECLP edit; otherwise the map keeps whatever the form
                // inputs supplied.
                IDictionary<string, object> eclpInfo = new Dictionary<string, object>
                {
                    { "eclp_dept_no", Q("#eclp_dept_no").GetValue() },
                    { "eclp_shop_id", Q("#eclp_shop_id").GetValue() }
                };

                parts["jd_eclp_info"] = CommonUtil.JSON.Stringify(eclpInfo);
            }

            DB.Call("setting.NewShop.update", args, parts);
            // 1 tells the caller that the save went through; every earlier return leaves the
            // dialog open.
            EndDialog(1);
        }
    }
}
