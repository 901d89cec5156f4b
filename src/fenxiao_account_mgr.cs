/*
 * Manages the distributor's side of its supplier relationships. MyProviderAccountMgrWindow pages a
 * supplier list from the server and enables popup-menu actions by each checked row's auth_status
 * and control_status. Its actions (apply, cancel, terminate, remark, recharge, goods, control
 * price) send the checked rows' provider_nick_no values to server procedures via DB.Call and then
 * re-run the search. Before applying, a distributor identity (FxUtils.nickNo) and role bit 1 must
 * both exist, and either may be created on the fly. GxLogisticsPostageFee displays a supplier's
 * logistics fee templates, with a detail view built from cloned HTML template elements.
 * FenxiaoApplyOrder is the modal that fills the caller's dictionary with the apply data.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections;
using System.Linq;
using System;

namespace LorreZo.Control
{
    /// <summary>
    /// Window for browsing suppliers and acting on them. Every dialog it raises uses the same fixed
    /// title string as its caption.
    /// </summary>
    [Window(View = "fenxiao/fenxiao/account/myprovider_account_mgr.html", Title = "我是分销商-供销商管理", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    public class MyProviderAccountMgrWindow : FenxiaoFinanceMgrWindow
    {
        /// <summary>
        /// Holds the most recent failure list opened by a batch action, replaced on each batch call
        /// that reports errors.
        /// </summary>
        protected ErrorListWindow errorWin;
        
        /// <summary>
        /// Role data is loaded first because the bit test below reads FxUtils.roleMask. Without the
        /// role, the list stays empty and no alert is shown, unlike a manual search.
        /// </summary>
        protected override void OnLoad()
        {
            FxUtils.loadRole();
            if ((FxUtils.roleMask & (1 << 1)) != 0)
            {
                OnClickSearch();
            }
        }

        /// <summary>
        /// Runs before the row context menu opens and enables each item only when the checked row's
        /// status allows it. If no row is checked, item states are left as they were.
        /// </summary>
        [UpdatePopupUI("#provider_list_mnu")]
        void OnInitPopupMenu(Element e)
        {
            var tr = Q("#provider_list >tr:checked");

            if (tr != null)
            {
                var authStatus = tr.GetData("auth_status", 0);
                e.ForEach(el =>
                {
                    // Cancel-application is disabled unless the row is WAIT_PASS, terminate unless
                    // FXYES, and restore unless TERMINATED.
                    el.ChangeState(authStatus != (int)FxConst.AuthStatus.WAIT_PASS, ElementState.STATE_DISABLED, true);
                }, "#mnu_cancel_apply");

                e.ForEach(el =>
                {
                    el.ChangeState(authStatus != (int)FxConst.AuthStatus.FXYES, ElementState.STATE_DISABLED, true);
                }, "#mnu_terminate");

                e.ForEach(el =>
                {
                    el.ChangeState(authStatus != (int)FxConst.AuthStatus.TERMINATED, ElementState.STATE_DISABLED, true);
                }, "#mnu_restore");

                var controlStatus = tr.GetData("control_status", 0);
                e.ForEach(el =>
                {
                    // Agreeing to price control needs an active (FXYES) relation whose control
                    // status is neither NOT_ENABLED nor already AGREED. So APPLIED or REJECT rows,
                    // for example, can still be agreed.
                    el.ChangeState(authStatus != (int)FxConst.AuthStatus.FXYES || controlStatus == (int)FxConst.ControlStatus.NOT_ENABLED 
                        || controlStatus == (int)FxConst.ControlStatus.AGREED, ElementState.STATE_DISABLED, true);
                }, "#mnu_agree_enable_control_price");

                e.ForEach(el =>
                {
                    // Rejecting is narrower than agreeing: only FXYES rows whose control status is
                    // exactly APPLIED.
                    el.ChangeState(authStatus != (int)FxConst.AuthStatus.FXYES || controlStatus != (int)FxConst.ControlStatus.APPLIED, ElementState.STATE_DISABLED, true);
                }, "#mnu_reject_enable_control_price");
            }
            
        }

        /// <summary>
        /// Shared refresh point. Every batch action and control-price action calls this afterwards,
        /// so the role check also runs on each refresh.
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            if ((FxUtils.roleMask & (1 << 1)) != 0)
            {
                // Filter values are collected from inputs under .flat_bar and passed as named
                // parameters to the paged query.
                var param = this.ToQueryParam(".flat_bar");
                Q("#provider_list").DbPageBind("fenxiao.account.FenxiaoRelation.queryProviderList", param);
            }
            else
            {
                Alert("未开通分销商模块", false, "旺店通ERP旗舰版");
            }
        }

        /// <summary>
        /// Selecting a row fills the bottom tab area for that supplier. It returns quietly when no
        /// row is checked.
        /// </summary>
        [ClickTR("#provider_list"), Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var tr = Q("#provider_list > tr:checked");
            if (tr == null)
            {
                return;
            }

            this.BindTab("#bottom_tabs", OnBindTab, tr.Field("provider_nick_no").StringValue);
        }

        /// <summary>
        /// Only the account-log tab is handled, loading the log by the supplier's nick number with
        /// a fixed second argument of 1. Any other tab name binds nothing.
        /// </summary>
        void OnBindTab(string name, Element el, string nickNo)
        {
            switch (name)
            {
                case "provider_account_log":
                    el.Q("#provider_account_log_list").DbBind("fenxiao.account.FenxiaoRelation.getLog", nickNo, 1);
                    break;
            }
        }

        [Click("#btn_apply")]
        void OnApply()
        {
            // Because && short-circuits, the company edit dialog opens only when no distributor
            // nick number exists yet. The role bit is added only if that dialog returns IDOK.
            if (FxUtils.nickNo.Length == 0 && DoModal<CompanyEditWindow, int>(null, 1) == IDOK)
                FxUtils.addRole((int)FxConst.RoleMask.IS_FENXIAO);

            // Checked again because the dialog may have been cancelled or left nickNo empty, and
            // nothing below can proceed without an identity.
            if (FxUtils.nickNo.Length == 0)
            {
                return;
            }

            if ((FxUtils.roleMask & (1 << 1)) == 0)
            {
                if (!Confirm("确定开通分销商功能？", "旺店通ERP旗舰版"))
                {
                    return;
                }

                // After the user confirms, the role is added and roleMask is re-read. If bit 1 is
                // still unset, enabling failed, and the user is told to click again.
                FxUtils.addRole((int)FxConst.RoleMask.IS_FENXIAO);

                if ((FxUtils.roleMask & (1 << 1)) == 0)
                {
                    Alert("请重新点击申请按钮，开通分销商模块失败", false, "旺店通ERP旗舰版");
                    return;
                }
            }

            var param = new Dictionary<string, object>();
            // The dialog writes service_code and remark into param. Those keys are read only on
            // IDOK, because a cancelled dialog may leave them unset.
            if (DoModal<FenxiaoApplyOrder, Dictionary<string, object>>(null, param) == IDOK)
            {
                DB.Call("fenxiao.account.FenxiaoRelation.applyFenxiao", param["service_code"].ToString(), param["remark"].ToString(), (int)FxConst.TradingMode.Normal);
                Q("#provider_list").DbRefresh();
            }
        }

        [Click("#btn_apply_top_speed")]
        void OnClickApplyTopSpeed()
        {
            // Same identity and role steps as OnApply. Only the dialog type, the failure message
            // and the TopSpeed trading mode sent to applyFenxiao differ.
            if (FxUtils.nickNo.Length == 0 && DoModal<CompanyEditWindow, int>(null, 1) == IDOK)
                FxUtils.addRole((int)FxConst.RoleMask.IS_FENXIAO);

            if (FxUtils.nickNo.Length == 0)
            {
                return;
            }
            if ((FxUtils.roleMask & (1 << 1)) == 0)
            {
                if (!Confirm("确定开通分销商功能？", "旺店通ERP旗舰版"))
                {
                    return;
                }
                FxUtils.addRole((int)FxConst.RoleMask.IS_FENXIAO);

                if ((FxUtils.roleMask & (1 << 1)) == 0)
                {
                    Alert("请重新点击添加极速供销商按钮，开通分销商模块失败", false, "旺店通ERP旗舰版");
                    return;
                }
            }

            var param = new Dictionary<string, object>();
            if (DoModal<FenxiaoApplyTopSpeedGxOrder, Dictionary<string, object>>(null, param) == IDOK)
            {
                DB.Call("fenxiao.account.FenxiaoRelation.applyFenxiao", param["service_code"].ToString(), param["remark"].ToString(), (int)FxConst.TradingMode.TopSpeed);
                Q("#provider_list").DbRefresh();
            }
        }

        [Command("#mnu_cancel_apply"), Click("#btn_cancel_apply")]
        void OnCancelApply()
        {
            // Multi-select batch action. Display names are joined with "、" for the confirmation
            // text, while only provider_nick_no and auth_status go to the server.
            List<Element> vProvider = Q("#provider_list").A(":root > tr:checked");
            if (vProvider.Count == 0)
            {
                Alert("请选中要撤销申请的供销商", false, "旺店通ERP旗舰版");
                return;
            }

            string nickNoList = String.Join("、", vProvider.Select(tr => tr.Field("provider_real_nick_name").StringValue));
            IList rows = vProvider.Select(tr => tr.Fields(true, "provider_nick_no", "auth_status")).ToList();
            if (!Confirm("确定撤销对供应商【" + nickNoList + "】的申请？", "旺店通ERP旗舰版"))
            {
                return;
            }

            // The server returns the rows that failed, and an empty list means all succeeded.
            // Failures open a list with order_no and error columns, and the search reruns in
            // either case.
            IList errRows = (IList)DB.Call("fenxiao.account.FenxiaoRelation.fxBatchCancelApplication", rows);
            if (errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Head = new TupleList
                    {
                        { "order_no", "供销商编号" },
                        { "error",  "失败原因" },
                    },
                    Rows = errRows
                });
            }
            OnClickSearch();
        }

        [Command("#mnu_terminate"), Click("#btn_terminate")]
        void OnTerminate()
        {
            // Same batch pattern as OnCancelApply, but it calls fxBatchTerminate and lists
            // failures in the same layout.
            List<Element> vProvider = Q("#provider_list").A(":root > tr:checked");
            if (vProvider.Count == 0)
            {
                Alert("请选中要取消合作的供销商", false, "旺店通ERP旗舰版");
                return;
            }

            string nickNoList = String.Join("、", vProvider.Select(tr => tr.Field("provider_real_nick_name").StringValue));
            IList rows = vProvider.Select(tr => tr.Fields(true, "provider_nick_no", "auth_status")).ToList();

            if (!Confirm("确定取消与供应商【" + nickNoList + "】的合作吗？", "旺店通ERP旗舰版"))
                return;

            IList errRows = (IList)DB.Call("fenxiao.account.FenxiaoRelation.fxBatchTerminate", rows);
            if (errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Head = new TupleList
                    {
                        { "order_no", "供销商编号" },
                        { "error",  "失败原因" },
                    },
                    Rows = errRows
                });
            }
            OnClickSearch();
        }

        [Click("#btn_remark"), Command("#mnu_remark")]
        void OnRemark()
        {
            List<Element> vProvider = Q("#provider_list").A(":root > tr:checked");
            string oldRemark = string.Empty;
            // With one row the dialog is prefilled with its current remark. With several rows the
            // user must confirm, the dialog starts empty, and the one entered text is applied to
            // every checked row.
            if (vProvider.Count == 0)
            {
                Alert("请选中要修改备注的记录", false, "旺店通ERP旗舰版");
                return;
            }
            else if (vProvider.Count == 1)
            {
                oldRemark = vProvider[0].Field("fenxiao_remark").StringValue;
            }
            else
            {
                string nickNoList = String.Join("、", vProvider.Select(tr => tr.Field("provider_real_nick_name").StringValue));
                if (!Confirm("确定批量修改供销商【" + nickNoList + "】的我方备注吗?", "旺店通ERP旗舰版"))
                {
                    return;
                }
            }

            // Input is trimmed, may be empty and is capped at 250 characters. The same object is
            // read back after the modal closes, which is why Value is taken from remarkTextInput
            // below.
            var remarkTextInput = new TextInput
            {
                Title = string.Empty,
                Wide = true,
                Trim = true,
                Value = oldRemark,
                AllowEmpty = true,
                MaxLength = 250
            };

            if (DoModal<TextInputWindow, InputField[]>(null, new[]{ remarkTextInput }, "我方备注") != IDOK)
                return;

            IList rows = vProvider.Select(tr => tr.Fields(true, "provider_nick_no", "auth_status")).ToList();

            IList errRows = (IList)DB.Call("fenxiao.account.FenxiaoRelation.fxBatchSetRemark", rows, remarkTextInput.Value);

            if (errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Head = new TupleList
                    {
                        { "order_no", "供销商编号" },
                        { "error",  "失败原因" },
                    },
                    Rows = errRows
                });
            }
            OnClickSearch();
        }

        [Click("#btn_account_recharge_create"), Command("#mnu_account_recharge_create")]
        void OnAccountRechargeCreate()
        {
            // Single-row action: the checked row from Q supplies the supplier. Suppliers in
            // top-speed mode are turned away before the recharge dialog opens.
            var tr = Q("#provider_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中一个供销商新建充值", false, "旺店通ERP旗舰版");
                return;
            }

            var tradingMode = tr.GetData("auth_mode", 0).ToInteger();
            if (FxUtils.isFxTopSpeed(tradingMode))
            {
                Alert("极速推单模式无此功能", false, "旺店通ERP旗舰版");
                return;
            }

            var providerNickNo = tr.Field("provider_nick_no").StringValue;

            var info = new RechargeInfo();
            info.providerNickNo = providerNickNo;
            // The recharge dialog only receives the supplier's nick number, and nothing here
            // refreshes the list afterwards.
            DoModal<FenxiaoRechargeEditWindow, RechargeInfo>(null, info);
        }

        [MouseClick("#btn_account_recharge_online_create"), Command("#mnu_account_recharge_online_create")]
        void OnAccountRechargeOnlineCreate()
        {
            var tr = Q("#provider_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中一个供销商新建充值", false, "旺店通ERP旗舰版");
                return;
            }

            var tradingMode = tr.GetData("auth_mode", 0).ToInteger();
            if (FxUtils.isFxTopSpeed(tradingMode))
            {
                Alert("极速推单模式无此功能", false, "旺店通ERP旗舰版");
                return;
            }

            var providerNickNo = tr.Field("provider_nick_no").StringValue;

            // Online recharge adds a check the offline path lacks: the relation must be FXYES.
            var authStatus = tr.GetData("auth_status", 0).ToInteger();
            if (authStatus != (int)FxConst.AuthStatus.FXYES)
            {
                Alert("合作状态无效", false, "旺店通ERP旗舰版");
                return;
            }

            var info = new RechargeInfo();
            info.providerNickNo = providerNickNo;
            DoModal<FenxiaoRechargeOnlineEditWindow, RechargeInfo>(null, info);
        }

        [Command("#mnu_query_provider_goods")]
        void OnQueryProviderGoods()
        {
            List<Element> vProvider = Q("#provider_list").A(":root > tr:checked");
            if (vProvider.Count == 0)
            {
                Alert("请选中供销商", false, "旺店通ERP旗舰版");
                return;
            }

            // Only the first checked row is used, even when several are checked.
            var nickNo = vProvider[0].Field("provider_nick_no").StringValue;
            // Top-speed suppliers open a separate goods window, and only when the displayed
            // auth_status text equals the in-effect label. That test compares the shown string,
            // not the numeric status.
            if (FxUtils.isFxTopSpeed(vProvider[0].GetData("auth_mode", 0).ToInteger()))
            {
                var authStatus = vProvider[0].Field("auth_status").StringValue;
                if (authStatus.Equals("已生效"))
                    DoModal<TopSpeedGoodsWindow, string>(null, nickNo);
                else 
                {
                    Alert("供销商和分销商无合作关系", false, "旺店通ERP旗舰版");
                    return;
                }
            }
            else
            {
                DoModal<MyProviderGoodsWindow, string>(null, nickNo);
            }
        }

        [Command("#mnu_unrelate_goods")]
        void OnUnrelateGoods()
        {
            // Requires exactly one checked supplier, because unbinding removes all goods bindings
            // for that supplier.
            List<Element> vProvider = Q("#provider_list").A(":root > tr:checked");
            if (vProvider.Count == 0)
            {
                Alert("请选中供销商", false, "旺店通ERP旗舰版");
                return;
            }
            else if (vProvider.Count > 1)
            {
                Alert("每次只能操作一个供应商", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定解除与该供应商的所有货品绑定关系吗？", "旺店通ERP旗舰版"))
            {
                return;
            }

            var providerNickNo = vProvider[0].Field("provider_nick_no").StringValue;

            DB.Call("fenxiao.goods.InFenxiaoGoods.fxUnRelateProviderGoodsByProvider", providerNickNo);
            // Success is reported right after the call, and the list is not refreshed because this
            // action does not change it.
            Alert("解除绑定成功", false, "旺店通ERP旗舰版");
        }

        [Click("#btn_query_checked_order"), Command("#mnu_query_checked_order")]
        void mnuCheckedOrder()
        {
            var tr = Q("#provider_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中列表的一行", false, "旺店通ERP旗舰版");
                return;
            }

            var tradingMode = tr.GetData("auth_mode", 0).ToInteger();
            if (FxUtils.isFxTopSpeed(tradingMode))
            {
                Alert("极速推单模式无此功能", false, "旺店通ERP旗舰版");
                return;
            }

            // Opens the checked-flow dialog on its provider tab with the supplier's nick number.
            // An empty string is used if the row has no such data.
            var param = new CheckedFolwParam();
            param.Type = (int)FxConst.CheckedFolwTab.PROVIDER;
            param.no = tr.GetData("provider_nick_no", String.Empty);

            DoModal<FenxiaoRechargeCheckedOrder, CheckedFolwParam>(null, param);
        }

        [Click("#btn_query_order"), Command("#mnu_query_order")]
        void mnuOrder()
        {
            var tr = Q("#provider_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中列表的一行", false, "旺店通ERP旗舰版");
                return;
            }

            var tradingMode = tr.GetData("auth_mode", 0).ToInteger();
            if (FxUtils.isFxTopSpeed(tradingMode))
            {
                Alert("极速推单模式无此功能", false, "旺店通ERP旗舰版");
                return;
            }

            // Passes the raw field value as an object, where other actions pass StringValue.
            var providerNickNo = tr.Field("provider_nick_no").Value;

            DoModal<FenxiaoRechargeOrder, object>(null, providerNickNo);
        }

        [Click("#btn_down_all")]
        void OnDownAllRecharge()
        {
            if (!Confirm("确定下载全部充值信息？", "旺店通ERP旗舰版"))
            {
                return;
            }
            // Only submits a server-side download of all recharge data. The alert tells the user
            // to wait instead of reporting a result.
            DB.Call("fenxiao.finance.AccountRecharge.downFxRecharge");
            Alert("下载任务已提交，请稍后", false, "旺店通ERP旗舰版");
        }

        [Command("#mnu_agree_enable_control_price")]
        void mnuAgreeEnableControlPrice()
        {
            var tr = Q("#provider_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中列表的一行", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定同意控价？", "旺店通ERP旗舰版"))
            {
                return;
            }

            var providerNickNo = tr.Field("provider_nick_no").Value;

            // Sets the supplier's control status to AGREED. The popup menu gating above is the
            // only status check made before this call.
            DB.Call("fenxiao.controlPrice.FxControlPrice.updateFxControlStatus", providerNickNo, (int)FxConst.ControlStatus.AGREED);
            Alert("同意成功", false, "旺店通ERP旗舰版");
            OnClickSearch();
        }

        [Command("#mnu_reject_enable_control_price")]
        void mnuRejectEnableControlPrice()
        {
            var tr = Q("#provider_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中列表的一行", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定拒绝控价？", "旺店通ERP旗舰版"))
            {
                return;
            }

            var providerNickNo = tr.Field("provider_nick_no").Value;

            // Same flow as agreeing, but it stores REJECT.
            DB.Call("fenxiao.controlPrice.FxControlPrice.updateFxControlStatus", providerNickNo, (int)FxConst.ControlStatus.REJECT);
            Alert("拒绝成功", false, "旺店通ERP旗舰版");
            OnClickSearch();
        }

        [Click("#btn_view_gx_logistics_postage_fee")]
        [Command("#mnu_view_gx_logistics_postage_fee")]
        void OnClickViewGxLogisticsPostageFee()
        {
            Element tr = Q("#provider_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要查看供销商物流资费的供销商", false, "旺店通ERP旗舰版");
                return;
            }
            // Three gates apply before the fee dialog opens: a row must be checked, auth_status
            // must equal the literal 70, and trading mode must be Normal.
            int authStatus = tr.GetData("auth_status", 0).ToInteger(); 
            if (authStatus != 70)
            {
                Alert("选中供销商不存在分销合作关系", false, "旺店通ERP旗舰版");
                return;
            }
            int tradingMode = tr.GetData("auth_mode", 0).ToInteger();
            if (tradingMode != (int)FxConst.TradingMode.Normal)
            {
                Alert("仅支持查看普通推单模式供销商的物流资费模板（其他模式供销商暂无法设置对分销可见的物流资费模板）", false, "旺店通ERP旗舰版");
                return;
            }

            string providerNickNo = tr.Field("provider_nick_no").Value.ToString();
            string providerNickName = tr.Field("provider_real_nick_name").Value.ToString();

            // The supplier's nick number and display name travel to GxLogisticsPostageFee through
            // this object.
            GxLogisticsPostageFeeParams param = new GxLogisticsPostageFeeParams
            {
                GxNickNo = providerNickNo,
                GxNickName = providerNickName
            };
            DoModal<GxLogisticsPostageFee, GxLogisticsPostageFeeParams>(null, param);
        }
    }

    /// <summary>
    /// Argument object for GxLogisticsPostageFee. GxNickNo keys the template queries, and
    /// GxNickName is only shown in #gx_nick_name.
    /// </summary>
    public class GxLogisticsPostageFeeParams
    {
        public string GxNickNo;
        public string GxNickName;
    }

    [Window(View = "fenxiao/fenxiao/logistics/gx_logistics_postage_fee_view.html", Title = "供销端物流资费模板", Style = Style.WS_OVERLAPPED, Width = 1350, Height = 750)]
    public class GxLogisticsPostageFee : BaseWindow<GxLogisticsPostageFeeParams>
    {
        /// <summary>
        /// Copied from args in OnLoad and passed to both template queries.
        /// </summary>
        private string gxNickNo = string.Empty;

        /// <summary>
        /// Maps the numeric trunc_mode to a display label. Values 1 to 4 give the four rounding
        /// labels, and 0 gives an empty string.
        /// </summary>
        private string[] truncMode = new string[] { string.Empty, "向上取整", "向下取整", "四舍五入", "按比例" };
        /// <summary>
        /// Stores the supplier key before LoadLogistics, because LoadLogistics queries by gxNickNo.
        /// </summary>
        protected override void OnLoad()
        {
            FxUtils.loadRole();
            gxNickNo = args.GxNickNo;
            Q("#gx_nick_name").SetValue(args.GxNickName , true);
            LoadLogistics();
        }

        /// <summary>
        /// Rebuilds the detail panel for the clicked template. Old content is cleared first, so
        /// details from different templates never mix.
        /// </summary>
        [ClickTR("#logistics_list")]
        void OnClickLogisticsTr()
        {
            Element curTr = Q("#logistics_list>tr:checked");
            if (curTr == null)
            {
                Alert("请选择物流资费模板", false, "旺店通ERP旗舰版");
                return;
            }

            ResetHeader();

            var varId = curTr.GetData("id", 0);

            RowSet rows = DB.Rows("fenxiao.logistics.FenxiaoLogisticsTemple.queryLogisticsTemplateDetail", varId, gxNickNo);
            // With no detail rows the panel keeps only the header that ResetHeader just added, and
            // the truncation blocks stay hidden.
            if (rows.Count <= 0)
            {
                return;
            }

            // Truncation-mode wrappers are shown only once the template has detail rows.
            var fullMode = A(".trunc_mode_wrap");
            fullMode.ForEach(e =>
            {
                 e.SetStyleAttr("display", "block", true);
            });

            Element logisticsFeeTemp = Q("#logistics_fee_temp > div");
            Element postageTemp = Q("#postage_temp > div");
            // "-1" is a starting value that differs from any real area, so the first row always
            // opens a new area block.
            string oldArea = "-1";

            foreach (Row row in rows)
            {
                // "0.####" keeps up to four decimals and drops trailing zeros. For example, 1.5000
                // becomes "1.5" and 2 becomes "2".
                row["weight_begin"] = string.Format("{0:0.####}", row["weight_begin"]);
                row["weight_end"] = string.Format("{0:0.####}", row["weight_end"]);
                row["first_weight"] = string.Format("{0:0.####}", row["first_weight"]);
                row["first_fee"] = string.Format("{0:0.####}", row["first_fee"]);
                row["additional_weight"] = string.Format("{0:0.####}", row["additional_weight"]);
                row["additional_fee"] = string.Format("{0:0.####}", row["additional_fee"]);
                row["trunc_mode"] = truncMode[row["trunc_mode"].ToInteger()];

                var varPostageId = row["postage_id"];
                // A new area block starts only when the raw area changes from the previous row, so
                // rows with the same area must arrive next to each other. For areas A, A, B, two
                // blocks are built and the second A row adds a rule to the first block.
                if (oldArea != row["area"].ToString())
                {
                    // The raw area is saved before row["area"] is replaced with display text, so
                    // the next comparison still uses raw values.
                    oldArea = row["area"].ToString();

                    // A row alias takes priority as the block's label. Without one, the area path
                    // is turned into text by a server call.
                    if (row.ContainsKey("alias"))
                    {
                        row["area"] = row["alias"];
                    }
                    else
                    {
                        row["area"] = parseArea(oldArea);
                    }

                    Element elem = logisticsFeeTemp.Clone();
                    Q("#logistics_fee_list").Append(elem, true);
                    elem.Bind(row);
                    // The block is tagged with postage_id so that the rule rows appended below can
                    // find it.
                    elem.SetData("postage_id", varPostageId, true);
                }

                Element elemRuleTemp = postageTemp.Clone();
                // Each row, including one that just opened a block, adds one rule line into the
                // block whose data-postage_id matches the row's postage_id.
                Element elemContentRuleList = Q(string.Format(".content[data-postage_id={0}]>.content-rule-list", varPostageId));
                elemContentRuleList.Append(elemRuleTemp, true);
                elemRuleTemp.Bind(row);
            }
        }

        /// <summary>
        /// Clears the fee list and puts back a fresh clone of the header from #table_header, so
        /// headers never pile up across reloads.
        /// </summary>
        private void ResetHeader()
        {
            Q("#logistics_fee_list").Clear(true);
            Element elemHeader = Q("#table_header > div").Clone();
            Q("#logistics_fee_list").Append(elemHeader, true);
        }

        /// <summary>
        /// Runs on load and also when #btn_save is clicked. It rebuilds the template list and
        /// resets the detail panel to only its header.
        /// </summary>
        [Click("#btn_save")]
        void LoadLogistics()
        {
            var rows = (IList<object>)DB.Call("fenxiao.logistics.FenxiaoLogisticsTemple.queryLogisticsTemplate", gxNickNo);
            var elemLogisticsList = Q("#logistics_list");
            elemLogisticsList.ListViewClear();
            // A null or empty result leaves the list empty, but the header is still reset.
            if (rows != null && rows.Count > 0)
            {
                foreach (var row in rows)
                {
                    var tup = (IDictionary<string, object>)row;
                    var varName = tup.GetValue("name", string.Empty);
                    var varLogisticsName = tup.GetValue("logistics_name", string.Empty);
                    var varId = tup.GetValue("id", 0).ToInteger();
                    // Each template becomes a clone of the hidden row template, storing its id for
                    // OnClickLogisticsTr and showing the logistics and template names.
                    Element tr = Q("#logistics_list_template > tr").Clone().AppendTo(Q("#logistics_list"), true);
                    tr.SetData("id", varId, true);
                    tr.Field("logistics_typename").SetValue(varLogisticsName, true);
                    tr.Field("logistics_model_name").SetValue(varName, true);
                }
            }
            ResetHeader();
        }

        /// <summary>
        /// Asks the server to turn an area path string into its display text, and casts the result
        /// to string.
        /// </summary>
        public static string parseArea(string pathStr)
        {
            var result = DB.Call("setting.strategy.LogisticsFee.parseArea", pathStr);
            return (string)result;
        }
    }

    /// <summary>
    /// Modal apply form. args is the dictionary the caller passed in, so the values written here
    /// are what OnApply and OnClickApplyTopSpeed read after IDOK.
    /// </summary>
    [Window(View = "fenxiao/fenxiao/account/fenxiao_apply_order.html", Title = "申请", Style = Style.WS_OVERLAPPED, Width = 500, Height = 350)]
    public class FenxiaoApplyOrder : BaseWindow<Dictionary<string, object>>
    {
        [Click("#btn_submit")]
        void OnSubmit()
        {
            var applyInfo = Q("#apply_info").Fields(true, "service_code", "remark");
            string serviceCode = applyInfo["service_code"].ToString();
            // The cooperation code is required, and the dialog stays open when it is empty. The
            // remark may be empty.
            if (String.IsNullOrEmpty(serviceCode))
            {
                Alert("分销合作码不能为空", false, "旺店通ERP旗舰版");
                return;
            }
           
            args["service_code"] = applyInfo["service_code"];
            args["remark"] = applyInfo["remark"];

            // The result 1 is what the callers compare against IDOK to decide whether to submit
            // the application.
            EndDialog(1);
        }
    }
}
