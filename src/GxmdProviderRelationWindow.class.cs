/*
 * Provider-side screen that lists the accounts using its shared waybill service, reviews their
 * cooperation and manages each user's logistics rows. Clicking a user row in #gxmd_list enables
 * one review button based on that row's cooperation state. It also binds the bottom tabs (log and
 * logistics lists) to the row's merchant number. Logistics actions work either on the checked row
 * through a command or on the row of a clicked cell, and several derive a shop id from the text
 * after the last '-' of auth_id. Most actions call a named DB routine, show an alert and then
 * refresh the affected lists.
 */
using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Linq;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View="setting/gxmd/provider/gxmd_user_account_mgr.html",Title="使用方列表",Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP,Width=1024,Height=768)]
    class GxmdProviderRelationWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // All three review buttons start disabled and grey; OnSelectOrder enables at most one
            // of them once a user row is picked.
            Q("#btn_check").SetState(ElementState.STATE_DISABLED).SetStyleAttr("color", "gray");
            Q("#btn_uncheck").SetState(ElementState.STATE_DISABLED).SetStyleAttr("color", "gray");
            Q("#btn_merge").SetState(ElementState.STATE_DISABLED).SetStyleAttr("color", "gray");

            // When the sys_gxmd_auth setting is empty the user list is left unbound and stays
            // blank.
            var auth = DB.Cfg.Get("sys_gxmd_auth", string.Empty);
            if (auth.Equals(string.Empty))
                return;

            OnClickSearch();
        }

        [MouseClick("#gxmd_list > tr > td[field=provider_memo]")]
        void OnProviderCommandWangWang(Element e, MouseArguments evt)
        {
            // Only clicks on the cell's icon open the editor; other clicks on the memo cell do
            // nothing.
            if (!evt.IsOnIcon) return;
            string memo = e.Parent.Field("provider_memo").StringValue;
            int recId = e.Parent.GetData("rec_id", 0).ToInteger();
            var tb = new TextInput { Title = "输入我方备注:", AllowEmpty = false, MaxLength = 1024, Wide = true, Value = memo };
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { tb }) != IDOK)
            {
                return;
            }

            string newMemo = tb.Value;
            // The edited memo is stored for the row's rec_id, and the list is re-fetched so the
            // cell shows the stored text.
            DB.Call("setting.gxmd.GxmdRelation.updateProcessRemark", recId, newMemo, true);
            Alert("修改成功");
            Q("#gxmd_list").DbRefresh();
        }
        [Command("#logistic_stop")]
        void OnCommandLogisticStop(Element e)
        {
            var targetLogistic = Q("#gxmd_account_logistics_list > tr:checked");
            if (targetLogistic == null)
            {
                Alert("请选择数据!");
                return;
            }
            // rec_id and status are read as text; int.Parse below throws if rec_id is not numeric.
            var Id = targetLogistic.GetData("rec_id", "0");
            var status = targetLogistic.GetData("status", "0");
            // Toggles the status: a row whose status is "0" is set to 1, any other status is set
            // to 0, e.g. "1" becomes 0.
            if (status == "0")
            {
                DB.Call("setting.gxmd.GxmdRelation.logisticStatusUpdate", int.Parse(Id), 1);
                Alert("操作成功");
                Q("#gxmd_account_logistics_list").DbRefresh();
                Q("#gxmd_account_log_list").DbRefresh();
            }
            else
            {
                DB.Call("setting.gxmd.GxmdRelation.logisticStatusUpdate", int.Parse(Id), 0);
                Alert("操作成功");
                Q("#gxmd_account_logistics_list").DbRefresh();
                Q("#gxmd_account_log_list").DbRefresh();
            }
        }

        //刷新物流数据
        [Htmlayout.Click("#btn_apply")]
        void UpdateLogisticSq()
        {
            // A user row must be checked before refreshing, even though the shop ids come from the
            // logistics list.
            var item = Q("#gxmd_list > tr:checked");
            if (item == null)
            {
                Alert("请选择数据!");
                return;
            }
            var list = Q("#gxmd_account_logistics_list");

            List<int> listId = new List<int>();
            foreach (var e in list.Rows())
            {
                string authId= e.GetData("auth_id", "0");
                // The shop id is the tail after the last '-': auth_id "12-345" gives 345; with no
                // dash LastIndexOf returns -1, so the whole text is parsed.
                var t = authId.Substring(authId.LastIndexOf('-') + 1);
                listId.Add(int.Parse(t));
            }
            // Removes duplicate shop ids so each shop is sent only once in the refresh call.
            listId = listId.Distinct().ToList();

            DB.Call("setting.gxmd.GxmdRelation.logisticShopUpdate", listId);

            Alert("刷新成功");
            Q("#gxmd_account_logistics_list").DbRefresh();
        }

        //添加物流
        [Htmlayout.Click("#btn_add")]
        void AddGxmdLogistic()
        {
            var item = Q("#gxmd_list > tr:checked");
            if (item == null)
            {
                Alert("请选择数据!");
                return;
            }
            string userMerchantNo = item.Field("user_merchant_no").StringValue;
            // updateStatus starts false; after IDOK its value decides between the "updated" and
            // "added" messages.
            var args = new GxmdLogisticsAddParams{
                userMerchantNo = userMerchantNo,
                    updateStatus = false
            };
            if (DoModal<GxmdLogisticsAddWindow, GxmdLogisticsAddParams>(null, args) == IDOK)
            {
                Q("#gxmd_account_logistics_list").DbRefresh();
                Q("#gxmd_account_log_list").DbRefresh();
                if (args.updateStatus) {
                    Alert("更新成功!");
                } else {
                    Alert("添加成功!");
                }
            }
        }
        [Click("#btn_check")]//审核
        void CheckGxmdLogistic()
        {
            var item = Q("#gxmd_list > tr:checked");
            if (item == null)
            {
                Alert("请选择数据!");
                return;
            }
            int recId = item.GetData("rec_id", 0);
            // getGxmdAuthority type codes used in this window: 2 approves, 1 refuses, 3 resumes
            // cooperation, each keyed by rec_id and merchant number.
            int type = 2;
            var merchantNoEl = item.Q("[field='user_merchant_no']");
            var ret = DB.Call("setting.gxmd.GxmdRelation.getGxmdAuthority", recId, type, merchantNoEl.StringValue);
            Alert("审核成功!");
            Q("#gxmd_list").DbRefresh();
        }

        [Click("#btn_uncheck")]//拒绝合作
        void UnCheckGxmdLogistic()
        {
            var item = Q("#gxmd_list > tr:checked");
            if (item == null)
            {
                Alert("请选择数据!");
                return;
            }
            int recId = item.GetData("rec_id", 0);
            int type = 1;
            var merchantNoEl = item.Q("[field='user_merchant_no']");
            var ret = DB.Call("setting.gxmd.GxmdRelation.getGxmdAuthority", recId, type, merchantNoEl.StringValue);
            Alert("已拒绝合作");
            Q("#gxmd_list").DbRefresh();
        }

        [Htmlayout.Click("#btn_merge")]//重新合作
        void MergeGxmdLogistic()
        {
            var item = Q("#gxmd_list > tr:checked");
            if (item == null)
            {
                Alert("请选择数据!");
                return;
            }
            int recId = item.GetData("rec_id", 0);
            int type = 3;
            var merchantNoEl = item.Q("[field='user_merchant_no']");
            var ret = DB.Call("setting.gxmd.GxmdRelation.getGxmdAuthority", recId, type, merchantNoEl.StringValue);
            Alert("已重新合作!");
            Q("#gxmd_list").DbRefresh();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the [qp] inputs under .flat_bar as query parameters and adds provider_flag
            // = true before the paged bind.
            var qps = this.ToQueryParam(".flat_bar", "[qp]");
            qps.Add("provider_flag", true);
            Q("#gxmd_list").DbPageBind("setting.gxmd.GxmdRelation.queryGxmdUserList", qps);
        }

        /// <summary>
        /// Runs when a user row is clicked and when the bottom tabs are expanded, so the tabs are
        /// always rebound to the current row.
        /// </summary>
        [ClickTR("#gxmd_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var item = Q("#gxmd_list >tr:checked");
            if (item == null)
            {
                return;
            }
            var merchantNo = item.Field("user_merchant_no").StringValue;
            var cooperateState = item.Field("cooperate_State").StringValue;
            // "待审核" enables only approve, "拒绝合作" enables only resume, and any other state enables
            // only refuse. The two-argument SetState paired with black text re-enables a button.
            if (cooperateState == "待审核")
            {
                Q("#btn_check").SetState(0, ElementState.STATE_DISABLED).SetStyleAttr("color", "black");
                Q("#btn_uncheck").SetState(ElementState.STATE_DISABLED).SetStyleAttr("color", "gray");
                Q("#btn_merge").SetState(ElementState.STATE_DISABLED).SetStyleAttr("color", "gray");
            }
            else if (cooperateState == "拒绝合作")
            {
                Q("#btn_check").SetState(ElementState.STATE_DISABLED).SetStyleAttr("color", "gray");
                Q("#btn_uncheck").SetState(ElementState.STATE_DISABLED).SetStyleAttr("color", "gray");
                Q("#btn_merge").SetState(0, ElementState.STATE_DISABLED).SetStyleAttr("color", "black");
            }
            else
            {
                Q("#btn_check").SetState(ElementState.STATE_DISABLED).SetStyleAttr("color", "gray");
                Q("#btn_uncheck").SetState(0, ElementState.STATE_DISABLED).SetStyleAttr("color", "black");
                Q("#btn_merge").SetState(ElementState.STATE_DISABLED).SetStyleAttr("color", "gray");

            }
            // BindTab passes the row's rec id and merchant number through to OnBindTab for the tab
            // being bound.
            this.BindTab("#bottom_tabs", new Action<string, Element, int, string>(OnBindTab), item.RecId(), merchantNo);
        }

        /// <summary>
        /// Binds only the named tab's list: the log list gets the merchant number directly, the
        /// logistics list gets it inside a merchant_no map; other tab names are ignored.
        /// </summary>
        void OnBindTab(string name, Element el, int recId, string merchantNo)
        {
            switch (name)
            {
                case "gxmd_account_log":
                    el.Q("#gxmd_account_log_list").DbPageBind("setting.gxmd.GxmdRelation.getMerchantUserLog", merchantNo);
                    break;
                case "gxmd_account_logistics":
                    Dictionary<string, object> param = new Dictionary<string, object>()
                    {
                        {"merchant_no",merchantNo}
                    };
                    el.Q("#gxmd_account_logistics_list").DbPageBind("setting.gxmd.GxmdRelation.getUserMerchantLogisticsQuery", param);
                    break;
                default:
                    break;
            }
        }
        [Command("#update_extra")]//更新授权信息
        void updateExtra()

        {
            // Exactly one checked logistics row is required; none or several show the same prompt.
            var unSelectLogistics = Q("#gxmd_account_logistics_list").A(":root > tr:checked");
            if (unSelectLogistics.Count != 1)
            {
                Alert("请选中一条数据!");
                return;
            }

            var targetLogistics = unSelectLogistics[0];
            var authId = targetLogistics.GetData("auth_id", "0");
            var logisticsCode = targetLogistics.GetData("logistics_code", "0");
            var waybillSource = targetLogistics.GetData("waybill_source", 0);
            var shopId = authId.Substring(authId.LastIndexOf('-')+1).ToInteger();
            long cooperationLogisticId = targetLogistics.GetData("rec_id", 0).ToLong();
            // The command and the cell click gather the same row data and both hand off to the
            // shared overload below.
            updateExtra(shopId, cooperationLogisticId, waybillSource, logisticsCode);
        }
        [MouseClick("#gxmd_account_logistics_list > tr > td[class=update_extra]")]//更新授权信息
        void updateExtra(Element e, MouseArguments evt)
        {
            var targetLogistics = e.Parent;
            var authId = targetLogistics.GetData("auth_id", "0");
            var logisticsCode = targetLogistics.GetData("logistics_code", "0");
            var waybillSource = targetLogistics.GetData("waybill_source", 0);
            var shopId = authId.Substring(authId.LastIndexOf('-') + 1).ToInteger();
            long cooperationLogisticId = targetLogistics.GetData("rec_id", 0).ToLong();
            updateExtra(shopId, cooperationLogisticId, waybillSource, logisticsCode);
        }
        void updateExtra(int shopId, long cooperationLogisticId, int waybillSourceCode, string logisticsCode)
        {
            var authorizeInfo = string.Empty;
            // Looks up the ERP logistics entry matching the row's waybill source code and
            // logistics code. The gxmd, ebillApi, logisticsType and authParams entries are cast
            // directly, so the result must contain them with those types.
            var ret = DB.Call("setting.gxmd.GxmdLogistics.getErpLogisticsInfoByGxmdInfo", waybillSourceCode, logisticsCode, 0) as IDictionary;
            var isGxmd = (bool)ret["gxmd"];
            if (!isGxmd)
            {
                Alert("该物流暂不支持此操作!");
                return;
            }
            var erpLogisticsId = (int)ret["ebillApi"];
            var logisticsType = (int)ret["logisticsType"];
            // The authorization dialog writes its result back into authorize_info of this same
            // dictionary, which is read after it closes.
            var args = new Dictionary<string, object>()
            {
                {"authorize_info", string.Empty },
                {"logistics_type", logisticsType },
                {"ebill_api", erpLogisticsId },
                {"logistics_id",0 },
                {"auth_json", (string)ret["authParams"] }
            };
            if (DoModal<LogisticAuthorizeWindow, Dictionary<string, object>>(null, args) != IDOK)
            {
                return;
            }
            authorizeInfo = (string)args["authorize_info"];
            // An empty authorization after IDOK means nothing to store, so no update is sent and
            // no message is shown.
            if (authorizeInfo == string.Empty)
            {
                return;
            }
            DB.Call("setting.gxmd.GxmdRelation.updateExtra", erpLogisticsId, logisticsType, shopId, authorizeInfo, cooperationLogisticId);

            Alert("更新成功");
        }

        [Command("#update_authorization")]
        void updateAuthorization()
        {
            var unSelectLogistics = Q("#gxmd_account_logistics_list").A(":root > tr:checked");
            if (unSelectLogistics.Count != 1)
            {
                Alert("请选中一条数据!");
                return;
            }
            var targetLogistics = unSelectLogistics[0];
            var authId = targetLogistics.GetData("auth_id", "0");
            // Here the shop id stays a string and is passed unchanged to the shop lookup and
            // update.
            var shopId = authId.Substring(authId.LastIndexOf('-') + 1);
            updateAuthorizationByShopId(shopId);
        }
        [MouseClick("#gxmd_account_logistics_list > tr > td[class=update_authorization]")]
        void GxmdDetailUpdateAuthorization(Element e, MouseArguments evt)
        {
            var targetLogistics = e.Parent;
            var authId = targetLogistics.GetData("auth_id", "0");
            var shopId = authId.Substring(authId.LastIndexOf('-') + 1);
            updateAuthorizationByShopId(shopId);
        }

        void updateAuthorizationByShopId(string shopId)
        {
            var shop = DB.Row("setting.Shop.get", shopId);
            IDictionary<string, object> param = new Dictionary<string, object>();
            // Shops whose platform_id equals 3 must first give a vendor id and customer name;
            // cancelling that prompt aborts the update. Other shops send an empty map.
            if (shop.GetValue<string, object>("platform_id", -1).Equals(3))
            {
                var tb_jd_vendor_id = new TextInput { Title = "商家ID", Value = string.Empty,heighTitle = "京东物流授权" };
                var tb_jd_vendor_name = new TextInput { Title = "客户名称", Value = string.Empty };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { tb_jd_vendor_id, tb_jd_vendor_name }) != IDOK)
                {
                    Alert("请填写京东物流授权！");
                    return;
                }
                param.Add("jd_vender_id", tb_jd_vendor_id.Value);
                param.Add("jd_vendor_name", tb_jd_vendor_name.Value);
            }
            DB.Call("setting.gxmd.GxmdRelation.singleLogisticShopUpdate", shopId,param);
            Alert("更新成功");
        }
        [MouseClick("#gxmd_account_logistics_list > tr > td[class=add_charge]")]
        void GxmdDetailChargeAdd(Element e, MouseArguments evt)
        {
            var targetLogistics = e.Parent;
            int recId = targetLogistics.GetData("rec_id", 0).ToInteger();
            // A row without a rec_id (read as 0) is ignored.
            if (recId == 0)
            {
                return;
            }

            // The company name comes from the checked user row, so a user must be selected as well
            // as the clicked logistics row.
            var curSelectedRow = Q("#gxmd_list > tr:checked");
            if (curSelectedRow == null)
            {
                Alert("请选择使用方!");
                return;
            }
            var companyName = curSelectedRow.Field("user_nick_name").Value.ToString();
            var shopName = targetLogistics.Field("shop_name").StringValue;
            var waybillSource = targetLogistics.Field("waybill_source").StringValue;
            var logisticName = targetLogistics.Field("logistics_name").StringValue;
            var branchName = targetLogistics.Field("branch_name").StringValue;
            int logisticType = targetLogistics.GetData("logistics_type", 0).ToInteger();
            string logisticCode = targetLogistics.GetData("logistics_code", string.Empty);
            string branchcode = targetLogistics.GetData("branch_code", string.Empty);
            // waybill_source is read twice: as display text from its field for the label, and as
            // an int code from the row data.
            var WaybillSourceCode = targetLogistics.GetData("waybill_source", 0);
            var authId = targetLogistics.GetData("auth_id", string.Empty);

            // Address parts travel as a map; the charge dialog joins them with spaces for its
            // branch address field.
            var addrMap = new Dictionary<string, object>()
            {
                {"province",targetLogistics.Field("province").StringValue },
                {"city",targetLogistics.Field("city").StringValue },
                {"district",targetLogistics.Field("district").StringValue },
                {"detail",targetLogistics.Field("detail").StringValue}
            };

            GxmdLogisticsChargeAddParams args = new GxmdLogisticsChargeAddParams
            {
                Id = recId,
                companyName = companyName,
                WaybillSource = waybillSource,
                WaybillSourceCode = WaybillSourceCode,
                ShopName = shopName,
                LogisticsName = logisticName,
                BranchName = branchName,
                LogisticType = logisticType,
                LogisticsCode = logisticCode,
                AuthId = authId,
                AddrMap = addrMap,
                branchCode = branchcode
            };
            // Only a confirmed top-up refreshes the logistics list, so the new figures appear.
            if (DoModal<GxmdLogisticsChargeAddWindow, GxmdLogisticsChargeAddParams>(null, args) == IDOK)
            {
                Q("#gxmd_account_logistics_list").DbRefresh();
            }
        }


        [MouseClick("#gxmd_account_logistics_list > tr > td[field=memo]")]
        void OnCommandProvideMemo(Element e, MouseArguments evt)
        {
            // Only clicks on the cell's icon open the editor, as with the user memo above.
            if (!evt.IsOnIcon) return;
            int el = e.Parent.GetData("rec_id", 0).ToInteger();
            string memo = e.Parent.Field("memo").Value.ToString();
            var tb = new TextInput { Title = "输入使用方备注:", AllowEmpty = false, MaxLength = 1024, Wide = true, Value = memo };
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { tb }) != IDOK)
            {
                return;
            }
            string newMemo = tb.Value;
            // Unlike the user memo editor, an unchanged value skips the DB call, message and
            // refresh.
            if (memo.Equals(newMemo))
                return;
            DB.Call("setting.gxmd.GxmdRelation.setProviderLogisticsRemark", el, newMemo);
            Alert("修改成功");
            Q("#gxmd_account_logistics_list").DbRefresh();
        }

    }
}
