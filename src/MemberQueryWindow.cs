/*
 * Manages members. It runs a paged search from the .flat_bar query fields and creates or edits
 * members through MemberEditWindow, passing 0 for a new member. It also opens level settings,
 * recalculates levels and disables the selected members. Bottom tabs show customer, trade, refund,
 * task and log data for the checked row, keyed by its customer_id and record id.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "crm/member/member_query.html", Title = "会员管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 900, Height = 600)]
    class MemberQueryWindow : BaseWindow<object>
    {
        public MemberQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#crm_customer_prop", "：", true);
            OnClickSearch();
        }
        #region 查询
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qparam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#member_list").DbPageBind("crm.Member.query", qparam);
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            // Id 0 opens the editor for a new member; the list refreshes only on IDOK.
            if (DoModal<MemberEditWindow, int>(null, 0) == IDOK) {
                Q("#member_list").DbRefresh();
            }
        }
        #endregion
        #region 修改
        [Click("#btn_modify")]
        [DblClickTR("#member_list")]
        void OnClickModify()
        {
            var row = Q("#member_list >tr:checked");
            if (row == null) {
                Alert("请选择要修改的会员");
                return;
            }
            var recId = row.RecId();
            if (DoModal<MemberEditWindow, int>(null, recId) == IDOK) {
                // Only the edited row is rebound, so the rest of the list and its selection stay
                // as they are.
                row.Bind("crm.Member.curSelect", recId);
            }
        }
        #endregion

        [Click("#btn_level")]
        void OnClickLevel()
        {
            // The level window sets this shared flag when levels changed. Only then is a refresh
            // offered, and OnClickRefresh asks for confirmation a second time.
            var levelUpdate = new RefValue<bool>(false);
            DoModal<MemberLevelWindow,RefValue<bool>>(null, levelUpdate);
            if (levelUpdate.Value && Confirm("会员等级有变化 是否刷新等级？")) {
                this.OnClickRefresh();
            }
        }

        #region 刷新
        [Click("#btn_refresh")]
        void OnClickRefresh()
        {
            if (!Confirm("确定要刷新等级吗？")) {
                return;
            }
            // Level recalculation runs on the database side, then the list reloads to show new
            // levels.
            DB.Exec("crm.Member.refresh");
            Q("#member_list").DbRefresh();
            Alert("刷新成功");
        }
        #endregion

        #region 删除

        [Click("#btn_disabled")]
        void OnClickDisabled()
        {
            // All selected ids are passed in one call; an empty selection stops with a message.
            var opIds = Q("#member_list").SelectedRowsId();
            if (opIds.Count==0) {
                Alert("请选择要停用的会员");
                return;
            }
            if (!Confirm("确定要删除会员吗？")) {
                return;
            }
            DB.Exec("crm.Member.disabled", opIds);
            Q("#member_list").DbRefresh();
         }
        #endregion
        #region 底部

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickMemberList();
        }

        [ClickTR("#member_list")]
        void OnClickMemberList()
        {
            var row = Q("#member_list > tr:checked");
            if (row == null) {
                return;
            }
            // Ids from the checked row are handed to OnBindTab through BindTab.
            int customerId = row.GetData("customer_id", 0);
            int memberId = row.RecId();

            this.BindTab("#bottom_tabs", OnBindTab, memberId, customerId);
        }

        /// <summary>
        /// Unlike the call windows, the customer-based tabs bind even when customerId is 0. Only
        /// member_log uses the member record id.
        /// </summary>
        void OnBindTab(string name, Element el, int memberId,int customerId)
        {
            switch (name) {
                case "customer_info":
                    el.Q("#customer_info").DbBind("crm.Customer.get", customerId);
                    break;
                case "his_trade":
                    var row = new Dictionary<string, object>(); ;
                    row["customer_id"] = customerId;
                    Q("#his_trade").DbBind("sales.TradeQuery.query", "0",row);
                    break;
                case "his_sellback":
                    var sellBackParam = new Dictionary<string, object>() { { "customer_id", customerId } };
                    Q("#his_sellback").DbBind("aftersales.refund.Refund.query", sellBackParam);
                    break;
                case "his_case":
                    var param = new Dictionary<string, object>() { { "object_id", customerId } };
                    Q("#his_case").DbBind("oa.Task.query", param);
                    break;
                case "member_log":
                     el.Q("#member_log").DbBind("crm.Member.logGet", memberId);
                    break;
                default:
                    return;
            }
        }
        #endregion
    }
}
