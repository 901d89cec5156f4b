/*
 * Lists call records with a paged search built from the .flat_bar query fields and shows the
 * checked row's details in bottom tabs: customer, call properties, trade and notes. On each row
 * click or tab expansion, customer_id, rec_id and trade_id are read from the row and passed
 * through BindTab to OnBindTab. Notes use type 26 with the call record id as order id. Saving
 * properties or customer info writes back for the checked row.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "crm/call_center/call_query.html", Title = "呼叫查询", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class CallQueryWindow : BaseWindow<object>
    {
        private Dictionary<string, string> callCenterCustHeaders; 
        public CallQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#call_reason").Xcall("bind_select", "setting.OperationReason.queryByClass", OPER_REASON_TYPE.INCOMING_CALL);
            // The property names loaded with prefix prop are kept and passed to the paged list as
            // extra column headers.
            callCenterCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.CALL_CENTER_PROP, "prop", "#call_center_prop", "：", true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CALL_CENTER_PROP, string.Empty, "#tabs_prop", "：", true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#crm_customer_prop", "：", true);
            OnClickSearch();
        }
        protected override void OnUnload()
        {

        }
        #region 查询
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qparam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#crm_call_list").DbPageBind2("crm.callcenter.CallQuery.query", callCenterCustHeaders, qparam);
            // The note count is cleared and the note list is reattached to its query on each
            // search.
            Q("#note_count").SetValue(string.Empty,true); 
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }
        [GotFocus("[delay_fill]")]
        void OnLoadCallProp(Element e)
        {
            // On focus, fills the element from call-center properties, using its src attribute.
            e.FillDelay(CustomAttrType.CALL_CENTER_PROP, e.AttrInt("src"));
        }

        #region 底部

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickCrmCallList();
        }

        [ClickTR("#crm_call_list")]
        void OnClickCrmCallList()
        {
            // With no checked row only the count is cleared. Otherwise the count shows when
            // positive, and 0 leaves it blank.
            var row = Q("#crm_call_list > tr:checked");
            if (row == null) {
                Q("#note_count").SetValue(string.Empty,true);
                return;
            }
            int noteCount = row.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount >0 ? noteCount.ToString() : string.Empty,true);
            int customerId = row.GetData("customer_id", 0);
            int callId = row.GetData("rec_id", 0);
            var tradeId = row.GetData("trade_id", 0);
            this.BindTab("#bottom_tabs", OnBindTab, callId, customerId, tradeId);
        }

        [Expanded("#bottom_tabs")]
        void OnChangeTabs()
        {
            OnClickCrmCallList();
        }

        /// <summary>
        /// The customer and trade tabs bind only for non-zero ids. The property and note tabs use
        /// the call record id.
        /// </summary>
        void OnBindTab(string name, Element el, int recId, int customerId, int tradeId)
        {
            switch (name) {
                case "customer_info":
                    if (customerId != 0) {
                        el.Q("#customer_info").DbBind("crm.Customer.get", customerId);
                    }
                    break;
                case "prop_info":
                     el.Q("#prop_info").DbBind("crm.callcenter.CallQuery.detail", recId);
                    break;
                case "trade_info":
                    if (tradeId != 0) {
                        var row = DB.Row("sales.TradeQuery.get", tradeId);
                        el.Bind(row, "trade_id", "sales.TradeQuery.query");
                    }
                    break;
                case "note_list":
                     // Same note type 26 that OnAddNote uses for new call notes.
                     el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 26,recId);
                    break;
                default:
                    return;
            }
        }
        #endregion
        #endregion

        #region 跟踪日志
        /// <summary>
        /// 新建备注记录
        /// </summary>
        [Click("#btn_add_note")]
        void OnAddNote()
        {
            var row = Q("#crm_call_list > tr:checked");
            if (row == null) {
                Alert("请选择来电记录");
                return;
            }
            // A new note is linked to the checked call record; the list refreshes only on IDOK.
            int recId = row.RecId();
            var param = new NoteEditParams() {
                Type = 26,
                OrderId = recId
            };

            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK) { 
                this.Q("#note_list").DbRefresh();
            }
        }
        /// <summary>
        /// 修改备注记录
        /// </summary>
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list >tr")]
        void OnModeifyNote()
        {
            var row = Q("#note_list > tr:checked");
            if (row == null) {
                return;
            }
            // Edits an existing note by its record id, prefilled with its current message text.
            var param = new NoteEditParams() {
                NoteRecId = row.RecId(),
                Message = row.Field("message").Text
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK) { 
                this.Q("#note_list").DbRefresh();
            }
        }
        #endregion

        #region 基础信息

        [Click("#btn_save_prop")]
        void OnClickSaveProp()
        {
            // The inputs are read before the row check, but nothing is saved when no row is
            // checked.
            var info = Q("#prop_info").Inputs("[field]:not([not_update]):not([not_insert])");
            var row = Q("#crm_call_list > tr:checked");
            if (row == null) {
                Alert("请选择来电记录");
                return;
            }
            var recId = row.RecId();
            DB.Call("crm.callcenter.CallQuery.updateProp", info, recId);
            Alert("保存成功");
        }

        /// <summary>
        /// 保存客户信息
        /// </summary>
        [Click("#btn_save_cusinfo")]
        void OnClickSaveCusInfo()
        {
            var row = Q("#crm_call_list > tr:checked");
            if (row == null) {
                Alert("请选择来电记录");
                return;
            }
            // The customer comes from the checked row's data; 0 means the call has no customer.
            var customerId = row.GetData("customer_id", 0);
            if (customerId == 0) {
                Alert("客户不存在");
                return;
            }
            var param = Q("#customer_info").Inputs("[field]:not([not_update]):not([not_insert])");
            DB.Call("crm.Customer.update", customerId, param);
            Alert("保存成功");
        }
        #endregion

    }
}
