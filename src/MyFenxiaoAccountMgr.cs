/*
 * Lists the partner rows of a role-gated module and runs batch actions on the checked rows: agree,
 * reject, terminate, restore, remark, level and sales-person assignment, plus import, create,
 * invite and detail dialogs. OnLoad checks bit 1 of FxUtils.roleMask, may show a first-time setup
 * dialog, and then loads the list through OnClickSearch, which each data-changing action calls
 * again to refresh. Each batch action collects the checked rows of #fenxiao_list and asks for
 * input in a modal TextInputWindow. It then sends chosen row fields to a named DB procedure and
 * shows any returned failure rows in an ErrorListWindow kept in errorWin. The sales-person setter
 * is a separate child window that shares a SetSellManParam object with its caller: it reads FxList
 * and writes ErrorList back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using System.Linq;
using System.Media;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    //签约主体的发送的分销商的合作申请
	[Window(View = "fenxiao/provider/account/myfenxiao_account_mgr.html", Title = "我是供销商-分销商管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 1024, Height = 768)]
    
    public class MyFenxiaoAccountMgrWindow : BaseWindow<object>
	{
         /// <summary>
         /// Holds only the most recently opened failure list; each batch action that gets failures
         /// overwrites it, and OnUnload closes whichever one it still points to.
         /// </summary>
         protected ErrorListWindow errorWin;
        #region 事件绑定

        /// <summary>
        /// Throws AlertException before any binding if bit 1 of the role mask is clear, so the list
        /// is never loaded for accounts without that bit.
        /// </summary>
        protected override void OnLoad()
        {
            //控制角色权限
            FxUtils.loadRoleMask();
            // The mask must be loaded first because this bit test and the one in OnClickSearch
            // both read FxUtils.roleMask.
            if ((FxUtils.roleMask & 1) == 0)
                throw new AlertException("未开通供销商模块");

            //供销商第一次打开分销业务的时候提示 设置信息
            if (!FxUtils.hasMobile() && FxUtils.hasArriveTimeToAlert())//控制旧账号使用者才第一次打开分销业务的时候提示
            {
                // Runs before the setup dialog, and both run only when the account has no mobile
                // and the alert time check passes.
                FxUtils.firstLoadGxMarketingClass();
                DoModal<FenxiaoSetBaseInfoWindow, int>(null, 0);
            }
           
            // Attaches the log list element to the same procedure that OnBindTab later binds with
            // a selected row's nick number.
            this.BindAttach(new Dictionary<string, string> {
                { "#fenxiao_account_log_list"     ,"fenxiao.account.FenxiaoRelation.getLog" },
            });

            // Fills the list once on open with the current .flat_bar filter values, the same path
            // as clicking #btn_search.
            OnClickSearch();
        }

         protected override void OnUnload()
         {
             if (errorWin != null)
                 errorWin.EndDialog(1);
         }

        #region 表格加载相关事件
        //分销商列表
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Checks the role bit again on every search, so a mask without bit 1 gives an alert
            // instead of a query.
            if ((FxUtils.roleMask & 1) != 0)
            {
                // Builds the query parameters from the filter controls under .flat_bar, so the
                // list always reflects the current filter inputs.
                var qp = this.ToQueryParam(".flat_bar");
                Q("#fenxiao_list").DbPageBind("fenxiao.account.FenxiaoRelation.queryFenxiaoList", qp);
            }
            else
            {
                Alert("未开通供销商模块");
            }
            
        }

        //右键菜单
        [UpdatePopupUI("#fenxiao_list_mnu")]
        void OnInitPopupMenu(Element e)
        {
            // If no row is checked, the menu items keep whatever enabled state they already had.
            var tr = Q("#fenxiao_list >tr:checked");
            if (tr != null)
            {
                // Missing auth_status reads as 0, which disables all four gated items below.
                int auth_status = tr.GetData("auth_status", 0);
                // Example: status 50 enables agree, reject and restore and disables terminate;
                // status 70 enables only terminate; status 100 enables only restore.
                e.ForEach(el => el.ChangeState(auth_status != 50, ElementState.STATE_DISABLED), "#mnu_agree,#mnu_reject");
                e.ForEach(el => el.ChangeState(auth_status != 70, ElementState.STATE_DISABLED), "#mnu_terminate");
                e.ForEach(el => el.ChangeState(auth_status != 100 && auth_status != 50, ElementState.STATE_DISABLED), "#mnu_restore");
            }
        }

        //table行选中时候加载标签页
        [ClickTR("#fenxiao_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            // Runs both on a row click and when the bottom tabs are expanded, and does nothing
            // when no row is checked.
            var tr = Q("#fenxiao_list > tr:checked");
            if (tr == null)
                return;
            // The selected row's fenxiao_nick_no is passed through BindTab as the third argument
            // of OnBindTab.
            this.BindTab("#bottom_tabs", OnBindTab, tr.Field("fenxiao_nick_no").StringValue);
        }

        //根据选中标签绑定后加载数据
        void OnBindTab(string name, Element el, string nickNo)
        {
            // Only the log tab is handled; any other tab name falls through and binds nothing.
            switch (name)
            {
                case "fenxiao_account_log":
                    el.Q("#fenxiao_account_log_list").DbBind("fenxiao.account.FenxiaoRelation.getLog", nickNo, 0);
                    break;
            }
       }

        #endregion

        #region 菜单操作相关事件

        /// <summary>
        /// Bound to both a toolbar button and the popup menu; the menu entry is enabled only for
        /// status 50 by OnInitPopupMenu, the button is not gated.
        /// </summary>
        [Click("#btn_agree")]
        [Command("#mnu_agree")]
        void onClickAgree()
        {
            // Collects every checked row, so one confirmation covers a whole batch.
            var sel_fenxiao = Q("#fenxiao_list").A(":root > tr:checked");
            if (sel_fenxiao.Count == 0)
            {
                Alert("请选中要同意的分销商");
                return;
            }
            // Names are joined with "、" only to show in the prompt; the server receives the row
            // fields built below.
            var nicks = string.Join("、", sel_fenxiao.Select(tr => tr.Field("fenxiao_nick_name").StringValue));
            // Options 1 to 5 are the grade values; the chosen key, not the label, is read back
            // through fxGrade.Value.
            var fxGrade = new SelectInput
            { 
                Title = "确定同意分销商【" + nicks + "】的申请。\n \n分销商等级：",
                Options = new List<KeyValuePair<int, string>> {
                    new KeyValuePair<int, string>(1, "1级"),
                    new KeyValuePair<int, string>(2, "2级"),
                    new KeyValuePair<int, string>(3, "3级"),
                    new KeyValuePair<int, string>(4, "4级"),
                    new KeyValuePair<int, string>(5, "5级")
                }
            };

            // Nothing is sent unless the dialog returns IDOK.
            if (DoModal<TextInputWindow, InputField[]>(null, new[] { fxGrade }, "同意") == IDOK)
            {
                int id = fxGrade.Value;
                // Fields(true, ...) takes the listed columns from each row; nick number, nick name
                // and auth_status all go to the server for every selected row.
                var fxlist = sel_fenxiao.Select(tr => tr.Fields(true, "fenxiao_nick_no", "fenxiao_nick_name", "auth_status")).ToList();
                // The procedure returns a list of failure rows, empty when every row succeeded.
                var rs = (IList)DB.Call("fenxiao.account.FenxiaoRelation.gxBatchPassApplication", fxlist, id);
                if (rs.Count > 0)
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败列表",
                        Head = new TupleList { { "order_no", "分销商编号" }, { "error", "失败原因" } },
                        Rows = rs
                    });
                // The list is refreshed even when some rows failed, so the grid shows the partial
                // result beside the failure window.
                OnClickSearch();
            }
        }

        [Click("#btn_reject")]
        [Command("#mnu_reject")]
        void onClickRefuse()
        {
            var sel_fenxiao = Q("#fenxiao_list").A(":root > tr:checked");
            if (sel_fenxiao.Count == 0)
            {
                Alert("请选中要拒绝的分销商");
                return;
            }
            var nicks = string.Join("、", sel_fenxiao.Select(tr => tr.Field("fenxiao_nick_name").StringValue));
            // The remark is trimmed, limited to 250 characters and may be empty, so a reject can
            // be confirmed without a note.
            var input = new TextInput { Title = "确定拒绝分销商【" + nicks + "】的申请。\n备注：", MaxLength = 250, Wide = true, Trim = true, AllowEmpty = true };
            if (DoModal<TextInputWindow, InputField[]>(null, new[] { input }, "拒绝") == IDOK)
            {
                // Only nick number and auth_status are sent, not the nick name used in the prompt.
                var fxlist = sel_fenxiao.Select(tr => tr.Fields(true, "fenxiao_nick_no", "auth_status")).ToList();
                var rs = (IList)DB.Call("fenxiao.account.FenxiaoRelation.gxBatchReject", fxlist,input.Value);
                if (rs.Count > 0)
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败列表",
                        Head = new TupleList { { "order_no", "分销商编号" },  { "error", "失败原因" } },
                        Rows = rs
                    });
                OnClickSearch();
            }
        }

        /// <summary>
        /// The menu entry is enabled only for status 70; the toolbar button runs the same code
        /// without that check.
        /// </summary>
        [Click("#btn_terminate")]
        [Command("#mnu_terminate")]
        void onClickCancel()
        {
            var sel_fenxiao = Q("#fenxiao_list").A(":root > tr:checked");
            if (sel_fenxiao.Count == 0)
            {
                Alert("请选中要取消合作的分销商");
                return;
            }
            var nicks = string.Join("、", sel_fenxiao.Select(tr => tr.Field("fenxiao_nick_name").StringValue));
            var input = new TextInput { Title = "确定取消与分销商" + nicks + "的合作。\n 备注：", MaxLength = 250, Wide = true, Trim = true, AllowEmpty = true };
            if (DoModal<TextInputWindow, InputField[]>(null, new[] { input }, "取消合作") == IDOK)
            {
                // Like reject, each row sends its nick number and auth_status, and the single
                // remark applies to every selected row.
                var fxlist = sel_fenxiao.Select(tr => tr.Fields(true, "fenxiao_nick_no", "auth_status")).ToList();
                var rs = (IList)DB.Call("fenxiao.account.FenxiaoRelation.gxBatchTerminate", fxlist, input.Value);
                if (rs.Count > 0)
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败列表",
                        Head = new TupleList { { "order_no", "分销商编号" }, { "error", "失败原因" } },
                        Rows = rs
                    });
                OnClickSearch();
            }
        }

        /// <summary>
        /// The menu entry is enabled for status 50 or 100; the toolbar button is not gated.
        /// </summary>
        [Click("#btn_restore")]
        [Command("#mnu_restore")]
        void onClickRestore()
        {
            var sel_fenxiao = Q("#fenxiao_list").A(":root > tr:checked");
            if (sel_fenxiao.Count == 0)
            {
                Alert("请选中要恢复的分销商");
                return;
            }
            var nicks = string.Join("、", sel_fenxiao.Select(tr => tr.Field("fenxiao_nick_name").StringValue));
            var input = new TextInput { Title = "确定恢复与分销商" + nicks + "的合作。\n 备注：", MaxLength = 250, Wide = true, Trim = true, AllowEmpty = true };
            if (DoModal<TextInputWindow, InputField[]>(null, new[] { input }, "恢复") == IDOK)
            {
                // The single remark from the dialog is sent once for the whole batch of rows.
                var fxlist = sel_fenxiao.Select(tr => tr.Fields(true, "fenxiao_nick_no", "auth_status")).ToList();
                var rs = (IList)DB.Call("fenxiao.account.FenxiaoRelation.gxBatchRestore", fxlist, input.Value);
                if (rs.Count > 0)
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败列表",
                        Head = new TupleList { { "order_no", "分销商编号" }, { "error", "失败原因" } },
                        Rows = rs
                    });
                OnClickSearch();
            }
        }

        [Command("#mnu_remark")]
        [Click("#btn_remark")]
        void OnRemark()
        {
            // With one row checked, the dialog is prefilled with that row's provider_remark; with
            // several it starts empty after a confirmation.
            var sel_fenxiao = Q("#fenxiao_list").A(":root > tr:checked");
            var remark = string.Empty;
            if (sel_fenxiao.Count == 0)
            {
                Alert("请选中要修改备注的记录");
                return;
            }
            else if (sel_fenxiao.Count > 1)
            {
                var nicks = string.Join("、", sel_fenxiao.Select(tr => tr.Field("fenxiao_nick_name").StringValue));
                // Declining the confirmation leaves every remark unchanged and sends nothing.
                if (!Confirm("确定批量修改分销商【" + nicks + "】的我方备注吗?"))
                    return;
            }
            else
                remark = sel_fenxiao[0].Field("provider_remark").StringValue;
            // Title is empty because the dialog caption "我方备注" labels the input; an empty value is
            // allowed.
            var input = new TextInput { Title = string.Empty, Wide = true, Trim = true, Value = remark, AllowEmpty = true, MaxLength = 250 };
            if (DoModal<TextInputWindow, InputField[]>(null, new[] { input }, "我方备注") == IDOK)
            {
                // Only the nick number is needed per row; the same entered text is written for
                // every selected row.
                var fxlist = sel_fenxiao.Select(tr => tr.Fields(true, "fenxiao_nick_no"))
                 .ToList();
                var rs = (IList)DB.Call("fenxiao.account.FenxiaoRelation.gxSetProviderRemark", fxlist, input.Value);
                if (rs.Count > 0)
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败列表",
                        Head = new TupleList { { "order_no", "分销商编号" }, { "error", "失败原因" } },
                        Rows = rs
                    });
                OnClickSearch();
            }
        }

        //设置分销商等级
        [Command("#mnu_set_level")]
        void OnSetFenxiaoLeven()
        {
            // Reached only from the popup menu, and OnInitPopupMenu does not gate it by status.
            var sel_fenxiao = Q("#fenxiao_list").A(":root > tr:checked");
            if (sel_fenxiao.Count == 0)
            {
                Alert("请选中要设置分销等级的分销商");
                return;
            }
            var nicks = string.Join("、", sel_fenxiao.Select(tr => tr.Field("fenxiao_nick_name").StringValue));

            var fxGrade = new SelectInput
            {
                Title = "设置分销商【" + nicks + "】的分销等级。\n \n分销商等级：",
                Options = new List<KeyValuePair<int, string>> {
                    new KeyValuePair<int, string>(1, "1级"),
                    new KeyValuePair<int, string>(2, "2级"),
                    new KeyValuePair<int, string>(3, "3级"),
                    new KeyValuePair<int, string>(4, "4级"),
                    new KeyValuePair<int, string>(5, "5级")
                }
            };
            if(DoModal<TextInputWindow, InputField[]>(null, new[] { fxGrade },"分销商等级设置")==IDOK)
            {
                int id = fxGrade.Value;
                // Only the nick number is sent, together with the grade key chosen in the dialog.
                var fxlist = sel_fenxiao.Select(tr => tr.Fields(true, "fenxiao_nick_no")).ToList();
                var rs = (IList)DB.Call("fenxiao.account.FenxiaoRelation.gxBatchSetFenxiaoLevel", fxlist, id);
                if (rs.Count > 0)
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败列表",
                        Head = new TupleList { { "order_no", "分销商编号" }, { "error", "失败原因" } },
                        Rows = rs
                    });
                OnClickSearch();
            }

        }

        //编辑详细列表
        [Click("#btn_detail")]
        [Command("#mnu_detail")]
        void onClickSetDetail()
        {
            // Uses only the single checked row that Q returns, unlike the batch actions.
            var tr = Q("#fenxiao_list>tr:checked");
            if (tr == null)
            {
                Alert("请选中行");
                return;
            }

            // Missing status reads as 0 and is refused; example: 50 is refused, while 70 and 100
            // pass.
            if (tr.GetData("auth_status", 0) < 70)
            {
                Alert("只能为生效分销商设置详情");
                return;
            }
            var nickNo = tr.Field("fenxiao_nick_no").StringValue;
            if (DoModal<FenxiaoDetail, string>(null, nickNo) == IDOK)
            {
                // The list is not refreshed here; only the success alert follows IDOK.
                Alert("保存成功");
            }
        }

        //邀请分销商
        [Click("#btn_invite")]
        void onClickInviteFenxiaoAccount()
        {
            // Opens the invite dialog with argument 1 and ignores its result.
            DoModal<FenxiaoInviteWindow, int>(null, 1);
        }

        //导入线下分销商
        [Click("[import_code='offline_fenxiao'] button")]
        void OnImportOfflineFx(Element btn)
        {
            // A null return means the import had no failures, so the list is refreshed and the
            // method ends.
            var ret = Q("[import_code='offline_fenxiao']").importQuery("fenxiao.account.FenxiaoRelation.importOfflineFx");
            if (ret == null)
            {
                Alert("导入成功");
                OnClickSearch();
                return;
            }

            List<Row> failure_list = new List<Row>();
            foreach (Row item in ret)
            {
                // Rows with an empty msg are dropped; only rows carrying a message are shown as
                // failures.
                if (!item["msg"].ToString().Equals(string.Empty))
                    failure_list.Add(item);
            }
            // When ret is non-null but no row has a message, nothing is shown and the list is not
            // refreshed.
            if(failure_list.Count>0)
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "线下分销商导入失败列表",
                    Head = new TupleList { { "nick_name", "商家名称" }, { "msg", "错误原因" } },
                    RowTemplate= "#fenxiao_nick_temp",
                    Rows = failure_list
                });
        }

        //新建线下分销商
        [Click("#btn_create_fenxiao")]
        void OnBtnCreateFenxiao()
        {
            // Passes an empty string as the argument and refreshes the list whatever the dialog
            // returns.
            DoModal<OfflineFenxiao, string>(null, string.Empty);
            OnClickSearch();
        }

        //设置业务员
        [Click("#btn_set_sellman")]
        [Command("#mnu_set_sellman")]
        void OnBtnSetSellman()
        {
            var sel_fenxiao = Q("#fenxiao_list").A(":root > tr:checked");
            if (sel_fenxiao.Count == 0)
            {
                Alert("请选中要设置业务员的分销商");
                return;
            }
            // The row list goes into the shared parameter object; the child window reads FxList
            // and may write ErrorList back.
            var fxlist = sel_fenxiao.Select(tr => tr.Fields(true, "fenxiao_nick_no")).ToList();
            var input = new SetSellManParam { FxList = fxlist };
            // IDOK means every row was set; any other result is checked for failures the child
            // stored in ErrorList.
            if (DoModal<FxSetSellManWindow, SetSellManParam>(null, input) == IDOK)
                OnClickSearch();
            else
                if (input.ErrorList != null && input.ErrorList.Count>0)
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Head = new TupleList { { "order_no", "分销商编号" }, { "error", "失败原因" } },
                    Rows = input.ErrorList
                });
        }
        #endregion
        #endregion
    }

    /// <summary>
    /// Two-way argument for FxSetSellManWindow: the caller fills FxList, the child fills ErrorList
    /// only when the server reports failures.
    /// </summary>
    class SetSellManParam
    {
        public IList FxList;
        public IList ErrorList;
    }

    [Window(View = "fenxiao/provider/account/fenxiao_set_sellman.html", Title = "分销业务员设置", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 400, Height = 200)]
    class FxSetSellManWindow : BaseWindow<SetSellManParam>
    {
        protected ErrorListWindow errorWin;
        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        protected override void OnLoad()
        {
            // Repeats the module check so this window is gated by the same role bit as its caller.
            FxUtils.loadRoleMask();
            if ((FxUtils.roleMask & 1) == 0)
                throw new AlertException("未开通供销商模块");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Reads the chosen employee id before the confirmation, so declining sends nothing and
            // leaves the dialog open.
            var employeeId = Q("[field=employee_id]").GetValue();
            if (Confirm("确定设置选择的分销商业务员？"))
            {
                var rs = (IList)DB.Call("fenxiao.account.FenxiaoRelation.setFxEmployee", args.FxList, employeeId);
                if (rs.Count > 0)
                {
                    // Failures are handed back through the shared args object and the dialog ends
                    // with 7, which the caller treats as not IDOK.
                    args.ErrorList = rs;
                    EndDialog(7);
                }
                else
                {
                    Alert("设置业务员成功");
                    // Ends with 1 after a full success, which the caller treats as IDOK and then
                    // refreshes its list.
                    EndDialog(1);
                }
            }
        }
    }
}
