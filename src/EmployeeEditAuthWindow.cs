/*
 * Verifies a mobile number with an SMS code inside a small modal dialog. args.type chooses the
 * warning text. It also chooses the source of the number list: the logged-in user's stored
 * mobile_no for every type except 2, and args.mobiles for type 2. Sending a code unlocks the code
 * field and starts a 60-second countdown whose timer id is kept in timerId. OnUnload clears that
 * timer if it is still running. Confirm checks the code, copies the number the code went to into
 * args.checkMobile, and ends the dialog with 1.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window( View = "setting/employee/employee_edit_auth.html", Title = "手机验证", Width = 350, Height = 250, Style = Style.WS_OVERLAPPED, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class EmployeeEditAuthWindow : BaseWindow<EmployeeEditAuthParams>
    {
        /// <summary>
        /// Holds the id of the running countdown timer; 0 means no timer is active.
        /// </summary>
        private int timerId;
        private int nCount;
        private string useMobile;

        public EmployeeEditAuthWindow()
        {

        }

        protected override void OnLoad()
        {
            //0:旧版本列表加载  1:员工编辑页修改手机验证  2:手机验证更换手机  3:二次授权
            if ( args.type == 1 )
            {
                // In type 1 the phone caption is read-only and disabled, so only the existing
                // number can be verified.
                Q( "#phone caption" ).SetAttr( "readonly", "true" ).SetState( ElementState.STATE_DISABLED );
                Q( "#warning_span" ).SetValue( "该手机号已经完成验证\r为了保证您的账户安全，如果要修改请再次验证。" );
            }
            else if ( args.type == 0 )
            {
                Q( "#warning_span" ).SetValue( "为了保障您的账户安全，系统将于近期开启登录风险校验。\r请您尽快补充完整的手机号并完成短信验证，\r以免在风险校验中因为无法收到验证码而不能正常操作系统。" );
            }
            else if ( args.type == 3 )
            {
                Q( "#warning_span" ).SetValue( string.Empty );
            }
            else
            {
                Q( "#warning_span" ).SetValue( "请验证新手机号" );
            }

            string _mobiles;
            if ( args.type != 2 )
            {
                var _employee = DB.Row( "setting.Employee.getAdapter", Session.UID() );
                _mobiles = _employee["mobile_no"].ToString();
            }
            else
            {
                _mobiles = args.mobiles;
            }

            // The stored value may hold several numbers separated by commas. Split always returns
            // at least one element, so "a,b" gives two options with "a" preselected, and an empty
            // string gives a single empty option.
            string[] mobileNos = _mobiles.Split( ',' );
            string first = mobileNos.Length > 0 ? mobileNos[0] : string.Empty;
            int insertPos = 0;
            foreach ( var mobile in mobileNos )
            {
                // insertPos grows by one for each number, so the options keep the order of the
                // list.
                Q( "#phone>popup" ).Insert( new Element( "option", mobile ), insertPos++ );
            }
            Q( "#phone" ).SetValue( first );
            // The code field stays read-only until a code is sent; OnClickSend clears that state.
            Q( "#authcode" ).SetState( ElementState.STATE_READONLY, ElementState.STATE_FOCUS );
        }

        protected override void OnUnload()
        {
            if ( timerId != 0 )
            {
                Window.ClearTimer( timerId );
            }
        }

        [Click( "#btn_send" )]
        private void OnClickSend()
        {
            // The number is remembered at send time, so confirm reports the number the code went
            // to and not whatever is selected later.
            useMobile = Q( "#phone" ).StringValue;
            DB.Call( "system.Core.sendAuthCodeByMobile", useMobile );

            Q( "#btn_send" ).SetState( ElementState.STATE_DISABLED );
            Q( "#authcode" ).SetState( 0, ElementState.STATE_READONLY );
            // The timer fires every 1000 ms and counts down from 60. At 0 it restores the label,
            // re-enables the button, clears itself and resets timerId to 0, so OnUnload does not
            // clear it a second time.
            nCount = 60;
            timerId = Window.SetInterval( () =>
            {
                --nCount;
                Element el = Q( "#btn_send" );
                if ( nCount == 0 )
                {
                    el.SetText( "获取验证码" );
                    Q( "#btn_send" ).SetState( 0, ElementState.STATE_DISABLED );
                    Window.ClearTimer( timerId );
                    timerId = 0;
                }
                else
                {
                    // For example, when nCount is 59 the button reads "59s" followed by the
                    // suffix.
                    el.SetText( string.Empty + nCount + "s之后获取" );
                }
            }, 1000 );
        }

        [Click( "#btn_confirm" )]
        private void OnClickConfirm()
        {
            var code = Q( "#authcode" ).StringValue;
            if ( string.IsNullOrEmpty( code ) )
            {
                Alert( "请输入验证码" );
                return;
            }
            // The flag is true only for type 0. If the call throws, the dialog stays open and
            // checkMobile is left unchanged.
            DB.Call( "system.Core.extraAuthByMobile", code, args.type == 0 );
            if ( args.type == 0 )
            {
                Alert( "验证码正确，验证完成" );
            }
            // If no code was sent while this dialog was open, useMobile is still null here.
            args.checkMobile = useMobile;
            EndDialog( 1 );
        }

        protected override bool OnWindowClosing()
        {
            // For a login-time check (type 0 with loginCheck), closing needs confirmation;
            // returning false keeps the window open.
            if ( ( args.type == 0 ) && ( args.loginCheck ) )
            {
                return Confirm( "如您放弃手机验证，则软件将会注销，是否放弃？" );
            }
            return true;
        }
    }
}
