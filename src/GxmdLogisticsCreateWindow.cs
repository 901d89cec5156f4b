/*
 * A dialog that binds the shared record in args.Id to a logistics entry, either an existing one
 * picked from a dropdown (bind type 1) or a new one typed in. OnLoad stops early when the
 * sys_gxmd_auth config value is empty. Otherwise it runs the bind-type handler, which fills the
 * dropdown and switches which fields are shown. Picking an entry copies its logistics_no into the
 * form. Saving checks the input, may ask for confirmation, sends everything with the args to
 * addUserSharedLogistics, and closes with IDOK.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Argument bag filled by GxmdUserLogisticsWindow from the selected list row before it opens
    /// this dialog.
    /// </summary>
    class GxmdLogisticsCreateParams
    {
        //云物流单id
        public int Id;
        //托管的物流编码
        public string LogisticsCode;
        //物流商子账号id 和物流编码只能有一个
        public int WaybillSource;
        //商家传递的地址信息
        public Dictionary<string, object> AddrMap;
    }

    /// <summary>
    /// 共享物流绑定物流
    /// </summary>
    [Window(View = "setting/gxmd/users/gxmd_logistics_create.html", Title = "绑定系统物流", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 500, Height = 380)]
    class GxmdLogisticsCreateWindow : BaseWindow<GxmdLogisticsCreateParams>
    {
        protected override void OnLoad()
        {
            // With no auth value the form keeps its HTML defaults: the dropdown is not filled and
            // field visibility is not set.
            if (DB.Cfg.Get("sys_gxmd_auth", "").Equals(""))
            {
                return;
            }
            // Called directly so the starting bind type's dropdown and layout apply when the
            // dialog opens, not only after the user changes the select.
            SelectBindTypeChanged();
        }

        [SelectChanged("#bind_type")]
        void SelectBindTypeChanged()
        {
            var el = Q("#bind_type");
            // A value of 1 means bind an existing logistics entry; any other value means create a
            // new one.
            var bindType = el.IntegerValue;
            var code = this.args.LogisticsCode;
            var logWaybillSource = this.args.WaybillSource;
            // Only type 1 loads the dropdown, filtered by the caller's logistics code and waybill
            // source; other types leave it hidden by BindTypeCss.
            if (bindType == 1)
            {
                //查询系统已使用的物流数据
                Q("#edit_logistics_name").DbBindSelect("setting.gxmd.GxmdRelation.getSelectLogistics", code, logWaybillSource);
            }

            BindTypeCss(bindType);
        }


        /// <summary>
        /// 绑定界面样式
        /// </summary>
        /// <param name="bindType"></param>
        void BindTypeCss(int bindType)
        {
            // Type 1 shows the dropdown, hides the new-entry fields and disables .not_edit, since
            // SelectEditLogistics fills those values from the chosen entry.
            if (bindType == 1)
            {
                Q(".edit_logistics").SetStyleAttr("display", "block");
                A(".new_logistics").ForEach(e => e.SetStyleAttr("display", "none"));
                //自动绑定数据
                Q(".not_edit").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q(".edit_logistics").SetStyleAttr("display", "none");
                A(".new_logistics").ForEach(e => e.SetStyleAttr("display", "block"));
                // Turns the disabled state back off and clears the number, so a value copied from
                // an earlier picked entry does not carry into a new one.
                Q(".not_edit").SetState(0, ElementState.STATE_DISABLED);
                Q("#logistics_no").SetValue(string.Empty);
            }
        }

        /// <summary>
        /// 保存共享物流绑定关系
        /// </summary>
        [Click("#btn_save")]
        void BtnSave()
        {
            var bindType = Q("#bind_type").IntegerValue;
            var senderName = Q("#sender_name").StringValue;
            var senderPhone = Q("#sender_phone").StringValue;
            // The dropdown's integer value is the chosen logistics id; 0 or less means nothing is
            // chosen.
            var editLogisticsCode = Q("#edit_logistics_name").IntegerValue;
            // Only type 1 checks a chosen id; every other type sends 0 as the id, which the
            // comment below marks as creating a new entry.
            if (bindType == 1)
            {
                //已有物流
                if (editLogisticsCode <= 0)
                {
                    Alert("请选择物流!");
                    return;
                }

                //检测物流是否已被使用过
                var useFlag = (bool)DB.Call("setting.Logistics.checkIsUseLogistics", editLogisticsCode);

                // An entry already in use needs the user's consent to become shared; cancelling
                // returns without saving.
                if (useFlag && !Confirm("当前物流已使用过，是否将其修改为共享物流?"))
                {
                    return;
                }
            }
            else
            {
                //不已有 就会新建物流
                editLogisticsCode = 0;
            }
            //物流名称
            var logisticsName = Q("#logistics_name").StringValue;
            //物流编码
            var logisticsNo = Q("#logistics_no").StringValue;

            //添加物流共享
            DB.Call("setting.gxmd.GxmdRelation.addUserSharedLogistics",
                args.Id,
                //绑定类型
                editLogisticsCode,
                //物流名称
                logisticsName,
                senderName,
                senderPhone,
                logisticsNo,
                //物流编码 刷新需要
                this.args.LogisticsCode,
                //云单号id 刷新需要
                this.args.WaybillSource,
                this.args.AddrMap);
            // IDOK lets the calling window refresh its bound-logistics list.
            Alert("添加成功!");
            // 上层窗口执行刷新
            EndDialog(IDOK);
        }

        [SelectChanged("#edit_logistics_name")]
        void SelectEditLogistics()
        {
            var logisticsId = Q("#edit_logistics_name").IntegerValue;
            // A non-positive id means nothing is selected, so #logistics_no keeps its current
            // value.
            if (logisticsId <= 0)
            {
                return;
            }

            // Loads the whole logistics row only to copy its logistics_no into the form, where
            // BtnSave later reads it.
            var row = DB.Row("setting.Logistics.get", logisticsId);

            var logisticsNo = row["logistics_no"].ToString();
            Q("#logistics_no").SetValue(logisticsNo);
        }
    }
}
