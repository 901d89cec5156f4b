/*
 * An employee edit form that loads an existing record when the id in args is positive. For system
 * users it locks every div, then handles the is_disabled field on its own. On save it validates
 * the inputs, folds the checked role values into one mask, and asks before clearing the duty
 * assignments the save affects. It then writes the employee and, for an enabled account, re-checks
 * shop and warehouse rights. When the mobile number field loses focus, a change is either
 * re-verified by auth dialogs, if the user is editing their own record, or confirmed once.
 */
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using Htmlayout;
using System;

namespace LorreZo.Control {
    [WindowAttribute(View = "setting/employee/employee_edit.html", Title = "员工信息", Style = Style.WS_CHILD | Style.WS_BORDER, Width = 960, Height = 600)]
    class EmployeeEditWindow : BaseWindow<int> {
        /// <summary>
        /// Once set, later mobile changes skip the prompts: the confirm for another employee, and
        /// the first auth dialog for one's own record.
        /// </summary>
        bool isAlertMobileInfo;
        /// <summary>
        /// Numbers verified so far in this window; a new number containing any of them needs no new
        /// check.
        /// </summary>
        List<String> checkMobile = new List<string>();
        protected override void OnLoad() {
            if (args > 0) {
                this.Q("#employee").DbBind("setting.Employee.getAdapter", args);
            }
            if (this.Q("#employee [field=is_system_user]").BoolValue) {
                this.A("#employee div").ForEach(el => {
                    el.SetState(ElementState.STATE_DISABLED);
                });
                this.Q("#employee [field=is_disabled]").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Sums the checked role values, so {1, 2, 8} gives 11; null gives 0.
        /// </summary>
        private int ToBinary(int[] choice) {
            if (choice == null) {
                return 0;
            }
            int binary = 0;
            for (var i = 0; i < choice.Length; i++) {
                binary += choice[i];
            }
            return binary;
        }

        [Click("#btn_add_position")]
        void OnClickAddPosition() {
            this.DoModal<AddPositionWindow, bool>(null, false);
            this.Q("widget[field='position_id']").DbRefresh();
        }

        [Click("#btn_save")]
        void OnClickSave() {
            if (!this.Validate()) {
                return;
            }
            var kvpair = this.Q("#employee").Inputs("[field]:not([not_update]):not([not_insert])");
            kvpair["roles_mask"] = this.ToBinary((int[])kvpair["roles_mask"]);
            // This check runs before the write, so the duties are cleared only after the user
            // agrees; if the user refuses, nothing is saved.
            var isDuty = (bool)DB.Call("setting.Employee.checkEmployeeIsDuty", args, kvpair);
            if (isDuty) {
                if (!this.Confirm("该账号关联职责分配，停用会移除所有职责分配，是否强制关闭?")) {
                    return;
                }
                DB.Call("setting.Employee.clearEmployeeDuty", args);
            }
            DB.Exec("setting.Employee.insertOrUpdate", args, kvpair);
            // Rights are re-checked only for an enabled account, and only after insertOrUpdate, so
            // the check sees the saved row.
            if (!kvpair["is_disabled"].ToBool()) {
                DB.Exec("setting.EmployeeRights.checkEmpShopRights", args);
            }
            if (!kvpair["is_disabled"].ToBool()) {
                DB.Exec("setting.EmployeeRights.checkEmpWarehouseRights", args);
            }
            this.Alert("保存成功！");
            this.EndDialog(IDOK);
        }

        [LostFocus("[field=mobile_no]")]
        void OnChangeMobileNo() {
            bool IsCheckMobile = this.Q("#employee").GetData("is_check_mobile", false);
            if (!IsCheckMobile) {
                return;
            }
            string oldMobile = this.Q("#employee").GetData("mobile_no", string.Empty);
            string newMobile = this.Q("[field=mobile_no]").StringValue;
            // Nothing happens when the record had no stored number or when the value is unchanged.
            if (oldMobile == string.Empty || oldMobile.Equals(newMobile)) {
                return;
            }
            if (args == Session.UID()) {
                var prarm = new EmployeeEditAuthParams() {
                    type = 1
                };
                // When editing one's own record, the current identity is verified first (type 1),
                // unless that was already done. Cancelling this step resets the field to the old
                // number.
                if (isAlertMobileInfo || this.DoModal<EmployeeEditAuthWindow, EmployeeEditAuthParams>(null, prarm) == IDOK) {
                    if (prarm.checkMobile != string.Empty) {
                        this.checkMobile.Add(prarm.checkMobile);//验证过的手机号
                    }
                    isAlertMobileInfo = true;
                    //在验证过的手机，不需要重新验证
                    foreach (string mobile in this.checkMobile) {
                        // IndexOf is a substring match, so a new number that contains a verified
                        // number is accepted without a second check.
                        if (newMobile.IndexOf(mobile) >= 0) {
                            return;
                        }
                    }
                    var newAuth = new EmployeeEditAuthParams() {
                        type = 2,
                        mobiles = newMobile
                    };
                    // The new number is then verified (type 2); on failure the field goes back to
                    // the old number, and on success the number is added to checkMobile.
                    if (this.DoModal<EmployeeEditAuthWindow, EmployeeEditAuthParams>(null, newAuth) != IDOK) {
                        this.Alert("新手机号验证未通过，重置为修改前手机号");
                        this.Q("[field=mobile_no]").SetValue(oldMobile);
                    }
                    else {
                        this.checkMobile.Add(newAuth.checkMobile);
                    }
                    return;
                }
                this.Q("[field=mobile_no]").SetValue(oldMobile);
                return;
            }

            if (isAlertMobileInfo) {
                return;
            }

            if (this.Confirm("修改之后，该用户下次登录时需要重新验证")) {
                isAlertMobileInfo = true;
                return;
            }
            this.Q("[field=mobile_no]").SetValue(oldMobile);
        }
    }

    class EmployeeEditAuthParams {
        public int type;
        public bool loginCheck;
        public string mobiles;
        public string checkMobile = string.Empty;
    }
}
