/*
 * Drives a dialog for adding a shared-waybill logistics route, using four cascading dropdowns:
 * shop, then logistics, then branch, then branch address. Each change handler turns the selected
 * shop value into an auth id and binds the next dropdown from a DB query keyed by the choices made
 * so far. Click guards on the lower dropdowns warn when an earlier choice is still missing. A
 * "no_cfg_logistics" attribute on body, set on load and toggled by the logistics handler, decides
 * whether saving also needs a system logistics choice. Save posts every selection in one DB call
 * and closes with result 1.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The view file supplies the element ids that all handlers query; the window gets its
    /// arguments through GxmdLogisticsAddParams.
    /// </summary>
    [Window(View = "setting/gxmd/provider/gxmd_logistics_add.html", Title = "添加物流", Style = Style.WS_VISIBLE | Style.WS_CAPTION, Width = 500, Height = 420)]
    class GxmdLogisticsAddWindow : BaseWindow<GxmdLogisticsAddParams>
    {
        private static readonly int PLATFORM_KUAISHOU = 75; //快手小店
        private static readonly int PLATFORM_JD = 3; //京东
        private static readonly int PLATFORM_YZ = 1; //有赞
        /// <summary>
        /// The shop dropdown's value is either a shop id or this marker. Every handler maps the
        /// marker to GXMD_NO_SHOP_ID and prefixes any other value with GXMD_AUTH_ID_PREFIX, so shop
        /// 12 becomes "shareshop-12".
        /// </summary>
        private static readonly string PDD_NO_SHOP_ID = "9999"; //拼多多无店铺ID
        private static readonly string GXMD_AUTH_ID_PREFIX = "shareshop-"; //共享面单 auth_id 前缀
        private static readonly string GXMD_NO_SHOP_ID = "noshop-0"; //共享面单无店铺商家的 auth_id
        /// <summary>
        /// Set on each shop selection from the shop row, or 0 when no row is found; only used to
        /// decide whether the extra authorization prompt is shown.
        /// </summary>
        private int shopPlatformId;
        private string cpCode;

        public GxmdLogisticsAddWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            // Starts with no system logistics list required, so saving sends logisticsId -1 until
            // a logistics choice reports gxmd as true.
            this.Q("body").SetAttr("no_cfg_logistics", string.Empty);
        }

        //选择共享物流的店铺
        [SelectChanged("#edit_shop_name")]
        private void SelectBindTypeChanged()
        {
            // -1 is the dropdown's "nothing selected" value; returning leaves the logistics list
            // as it was.
            int shopId = this.Q("#edit_shop_name").IntegerValue;
            if (shopId == -1)
            {
                return;
            }
            // The integer value gives the numeric prefix suffix, but the string value is compared
            // against the marker, so "9999" maps to "noshop-0" rather than "shareshop-9999".
            string authId = this.Q("#edit_shop_name").StringValue;
            if (authId == PDD_NO_SHOP_ID)
            {
                authId = GXMD_NO_SHOP_ID;
            }
            else
            {
                authId = GXMD_AUTH_ID_PREFIX + shopId;
            }
            // Only the platform id is read from the shop row.
            var shopRow = DB.Row("setting.Shop.get", new object[] { shopId });
            if (shopRow != null)
            {
                shopPlatformId = (int)shopRow.GetValue("platform_id", 0);
            }
            else
            {
                shopPlatformId = 0;
            }

            var compensationMap = new Dictionary<string, object>();
            // For this platform the user must enter a merchant id and a customer name; these go in
            // the map passed to logisticShopAdd.
            if (shopPlatformId == PLATFORM_JD)
            {
                TextInput input1 = new TextInput
                {
                    Title = "商家ID",
                    Value = string.Empty,
                    heighTitle = "京东物流授权"
                };
                TextInput input2 = new TextInput
                {
                    Title = "客户名称",
                    Value = string.Empty
                };
                // The modal fills input1.Value and input2.Value in place; a result of 1 means the
                // user confirmed.
                var result = this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input1, input2 }, null);
                // On cancel the handler returns before logisticShopAdd and before the logistics
                // list is rebound.
                if (result != 1)
                {
                    this.Alert("请填写京东物流授权！");
                    return;
                }
                compensationMap.Add("jd_customer_code", input1.Value);
                compensationMap.Add("jd_vendor_name", input2.Value);
            }

            // Any exception from logisticShopAdd is discarded, so the logistics list below is
            // still bound even if registering the shop fails.
            try
            {
                DB.Call("setting.gxmd.GxmdRelation.logisticShopAdd", new object[] { shopId, compensationMap });
            }
            catch (Exception) { }
            // Re-binding replaces the logistics options for the new auth id.
            this.Q("#edit_logistics_name").DbBindSelect("setting.gxmd.GxmdRelation.getGxmdLogisticsList", new object[] { authId });
        }

        [Click("#edit_logistics_name")]
        private void CheckStatus()
        {
            // Runs on click only to show a warning; it does not stop the dropdown from opening.
            if (string.IsNullOrEmpty(this.Q("#edit_shop_name").StringValue) ||
                this.Q("#edit_shop_name").StringValue == "-1")
            {
                this.Alert("请先选择共享物流的店铺");
            }
        }

        //选择物流名称下拉框事件
        [SelectChanged("#edit_logistics_name")]
        private void SelectLogisticsTypeChanged()
        {
            // The auth id is rebuilt from the shop dropdown on every call, so this handler does
            // not depend on state left by the shop handler.
            string authId = this.Q("#edit_shop_name").StringValue;
            if (this.Q("#edit_shop_name").StringValue == PDD_NO_SHOP_ID)
            {
                authId = GXMD_NO_SHOP_ID;
            }
            else
            {
                authId = GXMD_AUTH_ID_PREFIX + authId;
            }

            var cpCoe = this.Q("#edit_logistics_name").StringValue;
            this.cpCode = cpCoe;
            if (authId != "-1")
            {
                this.Q("#edit_branch_name").DbBindSelect("setting.gxmd.GxmdRelation.getGxmdBranchList", new object[] { authId, cpCoe });
            }

            // The third argument is the shop dropdown's integer value; the response must contain
            // "gxmd", and when that is true it must also contain "ebillApi" and "logisticsType" as
            // ints.
            var responseMap = (IDictionary)DB.Call("setting.gxmd.GxmdLogistics.getErpLogisticsInfoByGxmdInfo", new object[] { 0, cpCoe, this.Q("#edit_shop_name").IntegerValue });
            // When gxmd is false the attribute is set again, so switching away from a gxmd
            // logistics choice clears the requirement BtnSave checks.
            if (!(bool)responseMap["gxmd"])
            {
                this.Q("body").SetAttr("no_cfg_logistics", string.Empty);
                return;
            }
            // The system logistics list is filtered by the response's ebill API and logistics
            // type, and only then is the attribute removed so BtnSave requires a choice.
            this.Q("#edit_cfg_logistics").DbBindSelect("setting.gxmd.GxmdRelation.getGxmdCfgLogistics", new object[] { (int)responseMap["ebillApi"], (int)responseMap["logisticsType"] });
            this.Q("body").RemoveAttr("no_cfg_logistics");
        }

        [Click("#edit_branch_name")]
        private void CheckBranchStatus()
        {
            // The checks run in dropdown order and stop at the first gap, so only one warning
            // appears per click.
            if (string.IsNullOrEmpty(this.Q("#edit_shop_name").StringValue) || this.Q("#edit_shop_name").StringValue == "-1")
            {
                this.Alert("请先选择共享物流的店铺");
                return;
            }
            if (string.IsNullOrEmpty(this.Q("#edit_logistics_name").StringValue) || this.Q("#edit_logistics_name").StringValue == "-1")
            {
                this.Alert("请先选择物流");
            }
        }

        //选择网点配置下拉框事件
        [SelectChanged("#edit_branch_name")]
        private void SelectBranchTypeChanged()
        {
            string authId = this.Q("#edit_shop_name").StringValue;
            if (this.Q("#edit_shop_name").StringValue == PDD_NO_SHOP_ID)
            {
                authId = GXMD_NO_SHOP_ID;
            }
            else
            {
                authId = GXMD_AUTH_ID_PREFIX + authId;
            }

            string cpCoe = this.Q("#edit_logistics_name").StringValue;
            // Branch options carry branch, segment and settlement codes as data-* attributes; all
            // three are passed on so the address list matches the exact branch chosen.
            string branchValue = this.Q("#edit_branch_name").SelectedOption().Attr("value");
            string branchCode = this.Q("#edit_branch_name").SelectedOption().Attr("data-branch_code");
            string segmentCode = this.Q("#edit_branch_name").SelectedOption().Attr("data-segment_code");
            string settlementCode = this.Q("#edit_branch_name").SelectedOption().Attr("data-settlement_code");
            
            // The "-1" placeholder option binds nothing, so the address list keeps its previous
            // options.
            if (branchValue != "-1")
            {
                this.Q("#edit_branch_address").DbBindSelect(
                    "setting.gxmd.GxmdRelation.getGxmdBranchAddressList",
                    new object[] { authId, cpCoe, branchCode, segmentCode, settlementCode });
            }
        }

        [Click("#edit_branch_address")]
        private void CheckAddressStatus()
        {
            if (string.IsNullOrEmpty(this.Q("#edit_shop_name").StringValue) || this.Q("#edit_shop_name").StringValue == "-1")
            {
                this.Alert("请先选择共享物流的店铺");
                return;
            }
            if (string.IsNullOrEmpty(this.Q("#edit_logistics_name").StringValue) || this.Q("#edit_logistics_name").StringValue == "-1")
            {
                this.Alert("请先选择物流");
                return;
            }
            if (string.IsNullOrEmpty(this.Q("#edit_branch_name").StringValue) || this.Q("#edit_branch_name").StringValue == "-1")
            {
                this.Alert("请先选择网点");
            }
        }

        //刷新授权
        [Click("#btn_refresh")]
        private void BtnRefresh()
        {
            // Refreshes authorization for the whole auth id, including the no-shop case, and tells
            // the user it succeeded once the DB call returns.
            string authId = this.Q("#edit_shop_name").StringValue;
            if (authId == "-1")
            {
                this.Alert("请先选择共享物流的店铺");
                return;
            }
            if (this.Q("#edit_shop_name").StringValue == PDD_NO_SHOP_ID)
            {
                authId = GXMD_NO_SHOP_ID;
            }
            else
            {
                authId = GXMD_AUTH_ID_PREFIX + authId;
            }
            DB.Call("setting.gxmd.GxmdRelation.refreshAuthority", new object[] { authId });
            this.Alert("刷新成功");
        }

        //刷新本店铺授权
        [Click("#btn_refresh_shop")]
        private void BtnRefreshShop()
        {
            // Unlike BtnRefresh, this refreshes just the selected shop and then closes the dialog.
            string shopId = this.Q("#edit_shop_name").StringValue;
            if (shopId == "-1")
            {
                this.Alert("请先选择共享物流的店铺");
                return;
            }
            if (this.Q("#edit_shop_name").StringValue == PDD_NO_SHOP_ID)
            {
                shopId = GXMD_NO_SHOP_ID;
            }
            else
            {
                shopId = GXMD_AUTH_ID_PREFIX + shopId;
            }

            // The prefixed id is passed in, and the method strips it back to the part after the
            // last dash.
            this.updateAuthorizationByShopId(shopId);

            // updateStatus tells the caller about the refresh; the dialog closes with 1 once the
            // update returns, including when its prompt was cancelled.
            this.args.updateStatus = true;
            this.EndDialog(1);
        }

        /// <summary>
        /// 更新此店铺授权
        /// </summary>
        private void updateAuthorizationByShopId(string id)
        {
            // Takes the text after the last '-': "shareshop-12" gives "12" and "noshop-0" gives
            // "0".
            var shopId = id.Substring(id.LastIndexOf('-') + 1);
            var shopRow = DB.Row("setting.Shop.get", new object[] { shopId });
            IDictionary<string, object> compensationMap = new Dictionary<string, object>();
            // GetValue defaults to -1 so a row without platform_id skips the prompt; the literal 3
            // matches PLATFORM_JD.
            if (shopRow != null && shopRow.GetValue("platform_id", -1).Equals(3))
            {
                TextInput input1 = new TextInput
                {
                    Title = "商家ID",
                    Value = string.Empty,
                    heighTitle = "京东物流授权"
                };
                TextInput input2 = new TextInput
                {
                    Title = "客户名称",
                    Value = string.Empty
                };
                var result = this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input1, input2 }, null);
                if (result != 1)
                {
                    this.Alert("请填写京东物流授权！");
                    return;
                }
                compensationMap.Add("jd_vender_id", input1.Value);
                compensationMap.Add("jd_vendor_name", input2.Value);
            }
            // The merchant id is sent under "jd_vender_id" here, while the shop handler sends it
            // under "jd_customer_code".
            DB.Call("setting.gxmd.GxmdRelation.singleLogisticShopUpdate", new object[] { shopId, compensationMap });
        }

        //添加
        [Click("#btn_save")]
        private void BtnSave()
        {
            //获取共享的物流编码
            string authId = this.Q("#edit_shop_name").StringValue;
            if (authId == "-1")
            {
                this.Alert("请先选择共享物流的店铺");
                return;
            }
            // Validation runs top to bottom and stops at the first missing choice: shop,
            // logistics, branch, address, then system logistics when required.
            if (authId == PDD_NO_SHOP_ID)
            {
                authId = GXMD_NO_SHOP_ID;
            }
            else
            {
                authId = GXMD_AUTH_ID_PREFIX + authId;
            }

            string cpCoe = this.Q("#edit_logistics_name").StringValue;
            if (cpCoe == "-1")
            {
                this.Alert("请先选择共享物流方式");
                return;
            }

            //网点配置名称
            string branchValue = this.Q("#edit_branch_name").SelectedOption().Attr("value");

            //获取网点配置的值
            string branchCode = this.Q("#edit_branch_name").SelectedOption().Attr("data-branch_code");
            string segmentCode = this.Q("#edit_branch_name").SelectedOption().Attr("data-segment_code");
            string settlementCode = this.Q("#edit_branch_name").SelectedOption().Attr("data-settlement_code");

            //网点配置
            if (branchValue == "-1")
            {
                this.Alert("请选择网点配置");
                return;
            }

            //网点地址
            int senderAddrId = this.Q("#edit_branch_address").IntegerValue;
            // The address dropdown is read twice: its integer value is the sender address id that
            // is sent, and its string value is only checked against "-1".
            string senderProvice = this.Q("#edit_branch_address").StringValue;
            if (senderProvice == "-1")
            {
                this.Alert("请选择网点地址");
                return;
            }

            // -1 is sent when no system logistics list applies, and it is also the value rejected
            // when one does.
            int logisticsId = -1;

            //获取选中的系统物流名称
            if (!this.Q("body").AttrExists("no_cfg_logistics"))
            {
                // Read from the selected option's value attribute and converted with ToInteger.
                logisticsId = (this.Q("#edit_cfg_logistics").SelectedOption().Attr("value")).ToInteger();
                if (logisticsId == -1)
                {
                    this.Alert("请选择系统物流名称");
                    return;
                }
            }

            // Always sent as an empty string.
            string electciOrderType = string.Empty;

            // The order of the arguments is the order the DB procedure expects; settlementCode
            // comes last, after logisticsId.
            DB.Call("setting.gxmd.GxmdRelation.cooperationLogisticAdd", new object[]
            {
                authId,
                this.args.userMerchantNo,
                cpCoe,
                branchCode,
                senderAddrId,
                electciOrderType,
                segmentCode,
                logisticsId,
                settlementCode
            });

            // Closing with 1 after the call tells the opener that a route was added.
            this.EndDialog(1);
        }

        /// <summary>
        /// 分析选项值，将选项值转换为JSON格式
        /// </summary>
        private void analysisStringValue()
        {
            //选中的option
            var texts = this.Q("#edit_branch_name").A("option");
            // Each option's text is expected to hold a JSON object with settlement_code,
            // segment_code, branch_code and branch_name.
            foreach (Element text in texts)
            {
                var getText = text.GetText();
                if (getText == string.Empty)
                {
                    continue;
                }

                IDictionary map = null;
                try
                {
                    // Text that does not parse is skipped and keeps its raw label.
                    map = (IDictionary)fastJSON.JSON.Parse(getText);
                }
                catch (Exception) { continue; }
                // An empty object is skipped, since it has no codes to copy.
                if (map.Count == 0)
                {
                    continue;
                }
                var settlementCode = map["settlement_code"].ToString();
                text.SetAttr("segmentCode", map["segment_code"].ToString());
                text.SetAttr("branchCode", map["branch_code"].ToString());
                text.SetAttr("settlementCode", settlementCode);

                //为空就用branch_name代替
                if (settlementCode.Equals(string.Empty))
                {
                    // The shown label is the settlement code, or branch_name when that code is
                    // empty, for example when segment and branch codes are set but settlement_code
                    // is "".
                    text.SetText(map["branch_name"].ToString());
                }
                else
                {
                    text.SetText(settlementCode);
                }
            }
            // Resets the dropdown to the placeholder, so no branch stays selected after the
            // options are rewritten.
            this.Q("#edit_branch_name").SetValue(-1);
        }
    }
}
