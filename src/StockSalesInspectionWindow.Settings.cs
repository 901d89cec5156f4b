/*
 * Loads the inspection window's saved settings into fields and page state, keeps them in step as
 * the user toggles setting checkboxes, and releases resources when the window unloads.
 * LoadLocalConfiguration reads Cfg once, applies permission checks and settles conflicts between
 * the picklist, unique-code, identical and fast examine modes, writing any forced change back to
 * Cfg. OnClickTarget then enforces the same exclusions one toggle at a time. Both share the
 * window's flags (fastExamine, useScCode, examineByPicklist, IdenticalExamine and the package
 * flags) with the rest of the class, and controlList's selected option value (2, 3 or 5) follows
 * whichever mode wins. Scale readings arrive through WeightChanged once ElectronicScale.Advise has
 * registered it, and the error list opened by ShowCheckErrorList sends a chosen order number back
 * into the scan box.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using fastJSON;
using System.Collections;
using WebSocketSharp;
using static LorreZo.Model.LDB;
namespace LorreZo.Control
{
    partial class StockSalesInspectionWindow : BaseWindow<object>
    {
        /// <summary>
        /// Fills the goods label control from one comma-separated config value, passing the whole
        /// list to SetValue in a single call.
        /// </summary>
        private void loadLDBGoodsLabels()
        {
            var goodsLabels = Cfg.Get("stockout_sales_examine_labels", string.Empty);
            // Split on an empty string returns one empty item, so with no saved labels the control
            // receives a list holding "" rather than an empty list; a value of "a,b" gives two
            // items.
            var goodsLabelType = new List<string>(goodsLabels.Split(','));
            Q("#goods_label").SetValue(goodsLabelType, true);
        }
        /// <summary>
        /// Acts only when the show-SN checkbox is ticked: it clears the tick and reveals the SN
        /// list, so a second call does nothing until the box is ticked again.
        /// </summary>
        private void ShowSnList()
        {
            if (!Q("#chk_show_sn").BoolValue)
                return;
            Q("#chk_show_sn").SetValue(false, true);
            Q("#stockout_sn_list").SetStyleAttr("display", "block", true);
        }
        /// <summary>
        /// Reads every saved inspection setting into fields and page state. The order of the blocks
        /// matters, because the later mode checks read flags set earlier (fastExamine,
        /// IdenticalExamine, useScCode) and may overwrite them both in the fields and in Cfg.
        /// </summary>
        private void LoadLocalConfiguration()
        {
            //页面显示配置项
            var configs = new string[]{"nosortername", "nopackager",
                "nowarehouse", "nocustomerremark", "noreceivable",  "noremark",
                "nocheck","noappendremark", "nopic", "nobarcode", "noreceivername",
                "nobuyernick", "noreceiveraddress", "nologisticsinfo", "nopreview","check_customer_label"};
            var body = Q("body");
            foreach (var cfg in configs)
            {
                // For each display option whose stockout_exam_ setting is false, body gets an
                // attribute with the bare name; for example stockout_exam_nopic false adds nopic.
                // OnClickTarget later adds or removes the same attributes.
                if (!Cfg.Get("stockout_exam_" + cfg, false))
                {
                    body.SetAttr(cfg, string.Empty, true);
                }
            }
            //验货台设置打印快递面单
            var hasAutoPrtTagRight = ModelUtils.HasRight("stock_print_tags_print", true);
            autoPrintTags = Cfg.Get("auto_print_tags", false);
            // The saved switch alone isn't enough: without the print-tags right the field is
            // forced off, while Cfg keeps its stored value.
            if (!hasAutoPrtTagRight)
            {
                autoPrintTags = false;
            }

            // The tags setting button is visible only while autoPrintTags is true after the right
            // check.
            if (autoPrintTags)
            {
                Q("#btn_tags_setting").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#btn_tags_setting").SetStyleAttr("display", "none", true);
            }


            //声音提示开关
            openVoicePrompt = Cfg.Get("stockout_open_voice_prompt", false);
            //验货成功后播放声音开关
            speakVoiceAfterExamine = Cfg.Get("stockout_speak_voice_after_examine", false);
            //用于右键菜单
            openGoodsSequence = Cfg.Get("stockout_open_goods_sequence", false);
            //是否记录工位
            operateTable = Cfg.Get("stockout_register_operate_table", false);
            //是否唯一码验货
            useScCode = Cfg.Get("stockout_inspection_use_sc_code", false);
            //是否显示组装商品明细
            suiteInfo = Cfg.Get("stockout_inspection_suit_info", false);
            //是否爆款验货
            IdenticalExamine = Cfg.Get("stockout_inspection_idential", false);
            // These two flags read the same keys as the nopackager and check_customer_label body
            // attributes above, so they start out agreeing with that display state.
            isOpenPackageId = Cfg.Get("stockout_exam_nopackager", false);
            isCheckCustomerLabel = Cfg.Get("stockout_exam_check_customer_label", false);
            //快速验货
            var hasFastExamineRight = ModelUtils.HasRight("stock_salesout_check_out_check_fast_examine", true);
            fastExamine = Cfg.Get("stockout_fast_examine", false);
            // Same right-gating as print tags; the fast examine type box is shown and filled only
            // when the final value is true.
            if (!hasFastExamineRight)
            {
                fastExamine = false;
            }
            if (fastExamine)
            {
                Q("#inspection_type").SetStyleAttr("display", "block", true);
                Q("#inspection_type").SetValue("快速验货", true);
            }
            else
            {
                Q("#inspection_type").SetStyleAttr("display", "none", true);
            }

            //关闭验货快捷键
            var canUseCloesAccesskey = Cfg.Get("stockout_close_accesskey", false);
            // Removes the save button's shortcut; the click handler puts back "!SPACE" when the
            // option is turned off.
            if (canUseCloesAccesskey)
            {
                Q("#btn_save").RemoveAttr("accesskey", true);
            }
            if (operateTable)
            {
                Q("#operate_table").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#operate_table").SetStyleAttr("display", "none", true);
                // When stations are not recorded the station name is dropped, so no earlier value
                // is carried into later inspections.
                operateTableName = null;
            }
            //开启打包台
            registerPackage = Cfg.Get("stockout_register_package", false);
            // With package registration on, the display-recommended checkbox is disabled and
            // unticked; with it off, the three package-scanning checkboxes are disabled and
            // unticked instead, since they depend on registration.
            if (registerPackage)
            {
                Q("#package").SetStyleAttr("display", "block", true);
                Q("#stockout_display_recommend_package").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
            }
            else
            {
                Q("#package").SetStyleAttr("display", "none", true);
                Q("#stockout_use_recommend_package").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
                Q("#scan_packager_after_examin").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
                Q("#scan_mutil_package").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
            }


            //验货后扫描打包筐
            scanPackagerAfterExamin = Cfg.Get("scan_packager_after_examin", false);
            //扫描合并验货
            scanMutilPackage = Cfg.Get("scan_mutil_package", false);

            // Either scan option disables the recommended-package checkbox, the same exclusion the
            // click handler enforces.
            if (scanPackagerAfterExamin || scanMutilPackage)
            {
                Q("#stockout_use_recommend_package").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
            }
            //推荐打包筐
            useRecommendPackage = Cfg.Get("stockout_use_recommend_package", false);

            //显示推荐的打包筐
            isDisplayPack = Cfg.Get("stockout_display_recommend_package", false);
            if (isDisplayPack)
            {
                Q("#display_pack").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#display_pack").SetStyleAttr("display", "none", true);
            }

            //自动读取计重秤重量
            autoReadEscale = Cfg.Get("stock_outInspect_auto_read_escale", true);
            // The weight field's read-only state follows autoReadEscale, so with auto read on the
            // value comes from WeightChanged rather than from typing.
            this.Field("weight").ChangeState(autoReadEscale, ElementState.STATE_READONLY, true);

            // Without isScOpen unique-code examine can't stay on, and the forced false is written
            // to Cfg so it persists into the next load.
            if (!isScOpen)
            {
                useScCode = false;
                Cfg.Set("stockout_inspection_use_sc_code", false);
            }

            examineByPicklist = Cfg.Get("stockout_examine_by_picklist", false);
            // Picklist examine takes priority: fast, identical and unique-code modes are each
            // turned off, their checkboxes cleared and Cfg updated, then controlList is set to
            // value 5 and option 2 hidden.
            if (examineByPicklist)
            {
                if (fastExamine)
                {
                    fastExamine = false;
                    Q("#stockout_fast_examine").SetValue(fastExamine, true);
                    Cfg.Set("stockout_fast_examine", fastExamine);
                    Q("#inspection_type").SetStyleAttr("display", "none", true);
                }
                if (IdenticalExamine)
                {
                    IdenticalExamine = false;
                    Q("#stockout_inspection_idential").SetValue(IdenticalExamine, true);
                    Cfg.Set("stockout_inspection_idential", IdenticalExamine);
                    Q("#weigh").SetStyleAttr("display", "none", true);
                    // After option 2 is renamed, controlList is set to its own current index
                    // again.
                    controlList.Q("option[value='{0}']", 2).SetText("物流单/出库单", true);
                    var index = controlList.IntegerValue;
                    controlList.SetValue(index, true);
                }
                if (useScCode)
                {
                    useScCode = false;
                    Q("#stockout_inspection_use_sc_code").SetValue(useScCode, true);
                    Cfg.Set("stockout_inspection_use_sc_code", useScCode);
                }
                controlList.SetValue(5, true);
                controlList.Q("option[value='{0}']", 2).SetStyleAttr("display", "none", true);
                Q("#chk_show_stockoutlist").SetStyleAttr("display", "block", true);
                Q("#stockout_list").SetStyleAttr("display", "block", true);
                // The split-and-examine button is hidden in picklist mode, and only touched at all
                // when hasSplitAndExamineRight is true.
                if (hasSplitAndExamineRight)
                {
                    Q("#btn_split_and_examine").SetStyleAttr("display", "none", true);
                }
            }
            else
            {
                // Next in priority is unique-code examine, only when isScOpen: it switches off
                // identical and fast modes, shows option 2, hides option 5 and the stockout list,
                // and selects option value 3.
                if (isScOpen && useScCode)
                {
                    if (examineByPicklist)
                    {
                        examineByPicklist = false;
                        Q("#stockout_examine_by_picklist").SetValue(examineByPicklist);
                        Cfg.Set("stockout_examine_by_picklist", examineByPicklist);
                    }
                    if (IdenticalExamine)
                    {
                        IdenticalExamine = false;
                        Q("#stockout_inspection_idential").SetValue(IdenticalExamine, true);
                        Cfg.Set("stockout_inspection_idential", IdenticalExamine);
                        Q("#weigh").SetStyleAttr("display", "none", true);
                        controlList.Q("option[value='{0}']", 2).SetText("物流单/出库单", true);
                        var index = controlList.IntegerValue;
                        controlList.SetValue(index, true);
                    }
                    if (fastExamine)
                    {
                        fastExamine = false;
                        Q("#stockout_fast_examine").SetValue(fastExamine, true);
                        Cfg.Set("stockout_fast_examine", fastExamine);
                        Q("#inspection_type").SetStyleAttr("display", "none", true);
                    }
                    controlList.Q("option[value='{0}']", 2).SetStyleAttr("display", "block", true);
                    controlList.Q("option[value='{0}']", 5).SetStyleAttr("display", "none", true);
                    Q("#stockout_list").SetStyleAttr("display", "none", true);
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "none", true);
                    if (hasSplitAndExamineRight)
                    {
                        Q("#btn_split_and_examine").SetStyleAttr("display", "block", true);
                    }
                    controlList.SetValue(3, true);
                }
                else
                {
                    // Default mode: option value 2, with the picklist-only controls hidden and
                    // split-and-examine shown when the right allows it.
                    controlList.SetValue(2, true);
                    controlList.Q("option[value='{0}']", 5).SetStyleAttr("display", "none", true);
                    Q("#stockout_list").SetStyleAttr("display", "none", true);
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "none", true);
                    if (hasSplitAndExamineRight)
                    {
                        Q("#btn_split_and_examine").SetStyleAttr("display", "block", true);
                    }
                }

            }
        }

        /// <summary>
        /// Releases what the window holds: closes audio, clears templates, disposes tts and ends
        /// both error dialogs with result 1, nulling those two fields so their null checks treat
        /// them as gone.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)//关闭窗口时，关闭音频端口
            {
                audio.Close();
            }
            if (templates != null)
            {
                templates.Clear();
            }
            if (tts != null)
            {
                tts.Dispose();
            }
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
            if (errorWinSnImport != null)
            {
                errorWinSnImport.EndDialog(1);
                errorWinSnImport = null;
            }
        }
        /// <summary>
        /// Handles clicks on any element carrying lp_key; the key picks the branch and e.BoolValue
        /// is read as the checkbox's new state.
        /// </summary>
        [Click("[lp_key]")]
        private void OnClickTarget(Element e)
        {
            var theKey = e.Attr("lp_key");
            // Keys with the stockout_exam_ prefix drive the body attributes set in
            // LoadLocalConfiguration; three of them also update fields first.
            if (theKey.StartsWith("stockout_exam_"))
            {
                // Ticking nocheck while isScOpen is refused: the box is unticked, Cfg reset to
                // false and the body attribute left unchanged.
                if (theKey == "stockout_exam_nocheck" && e.BoolValue && isScOpen)
                {
                    Alert("开启档口模式，不允许使用勾选验货", false);
                    e.SetValue(false, true);
                    Cfg.Set("stockout_exam_nocheck", false);
                    return;
                }
                if (theKey == "stockout_exam_nopackager")
                {
                    if (!e.BoolValue)
                    {
                        // Unticking nopackager also resets packager_list to 0 along with the flag.
                        Q("#packager_list").SetValue(0, true);
                        isOpenPackageId = false;
                    }
                    else
                    {
                        isOpenPackageId = true;
                    }
                }
                if (theKey == "stockout_exam_check_customer_label")//检查客户标签
                {
                    if (e.BoolValue)
                    {
                        isCheckCustomerLabel = true;
                    }
                    else
                    {
                        // Turning the check off also empties the customer label area.
                        Q("#customer_label_div").SetValue(string.Empty, true);
                        isCheckCustomerLabel = false;
                    }
                }
                // Strips the prefix to get the attribute name, e.g. stockout_exam_nocheck becomes
                // nocheck; ticked removes it from body and unticked adds it, the inverse of the
                // false-adds rule at load.
                theKey = theKey.Substring("stockout_exam_".Length);
                if (e.BoolValue)
                {
                    Q("body").RemoveAttr(theKey, true);
                }
                else
                {
                    Q("body").SetAttr(theKey, string.Empty, true);
                }
            }
            else if (theKey == "stockout_open_goods_sequence")
            {
                // These keys only mirror the checkbox into a field; this handler writes nothing to
                // Cfg for them.
                openGoodsSequence = e.BoolValue;
            }
            else if (theKey == "stockout_open_voice_prompt")
            {
                openVoicePrompt = e.BoolValue;
            }
            else if (theKey == "stockout_speak_voice_after_examine")
            {
                speakVoiceAfterExamine = e.BoolValue;
            }
            else if (theKey == "stockout_close_accesskey")
            {
                if (e.BoolValue)
                {
                    Q("#btn_save").RemoveAttr("accesskey", true);
                }
                else
                {
                    // Restores the save button's shortcut when the close option is turned off.
                    Q("#btn_save").SetAttr("accesskey", "!SPACE", true);
                }
            }
            else if (theKey == "auto_print_tags")
            {
                autoPrintTags = e.BoolValue;
                if (autoPrintTags)
                {
                    Q("#btn_tags_setting").SetStyleAttr("display", "block", true);
                }
                else
                {
                    Q("#btn_tags_setting").SetStyleAttr("display", "none", true);
                }
            }
            else if (theKey == "stockout_fast_examine")
            {
                // Fast examine can't be turned on with picklist or unique-code examine: an alert
                // is shown, the box reverts, Cfg gets false and the field is flipped back.
                // Example: ticking with useScCode true sets fastExamine true, SetValue(!true)
                // unticks, then the flip leaves false.
                fastExamine = e.BoolValue;
                if (fastExamine)
                {
                    if (examineByPicklist)
                    {
                        Alert("按波次验货，不允许使用快速验货",false);
                        e.SetValue(!fastExamine);
                        Cfg.Set("stockout_fast_examine", false);
                        fastExamine = !fastExamine;
                        return;
                    }
                    if (useScCode)
                    {
                        Alert("唯一码验货，不允许使用快速验货", false);
                        e.SetValue(!fastExamine);
                        Cfg.Set("stockout_fast_examine", false);
                        fastExamine = !fastExamine;
                        return;
                    }
                    Q("#inspection_type").SetStyleAttr("display", "block", true);
                    Q("#inspection_type").SetValue("快速验货", true);
                }
                else
                {
                    Q("#inspection_type").SetStyleAttr("display", "none", true);
                }
                // Reached only when the change was accepted, so Cfg ends up matching the field.
                Cfg.Set("stockout_fast_examine", fastExamine);
            }
            else if (theKey == "stockout_register_operate_table")
            {
                // Turning stations on focuses the station input; turning off clears it, makes it
                // read-only and drops operateTableName.
                operateTable = e.BoolValue;
                //显示工位输入框
                if (operateTable)
                {
                    Q("#operate_table").SetStyleAttr("display", "block", true);
                    Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                }
                else
                {
                    Q("#operate_table").SetStyleAttr("display", "none", true);
                    Q("#edt_operate_table").Clear(true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true);
                    operateTableName = null;
                }
            }
            else if (theKey == "stockout_register_package")
            {
                // Turning registration on hides the recommended display and forces it off in Cfg
                // and the field, and re-enables the two scan checkboxes unticked; the
                // recommended-package box is re-enabled only when neither scan flag is set.
                registerPackage = e.BoolValue;
                //显示打包筐
                if (registerPackage)
                {
                    Q("#package").SetStyleAttr("display", "block", true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    Q("#display_pack").SetStyleAttr("display", "none", true);
                    Q("#stockout_display_recommend_package").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false, true);
                    Cfg.Set("stockout_display_recommend_package", false);
                    isDisplayPack = false;
                    Q("#scan_packager_after_examin").ChangeState(false, ElementState.STATE_DISABLED, true).SetValue(false);
                    Q("#scan_mutil_package").ChangeState(false, ElementState.STATE_DISABLED, true).SetValue(false);
                    if (!scanPackagerAfterExamin && !scanMutilPackage)
                    {
                        Q("#stockout_use_recommend_package").ChangeState(false, ElementState.STATE_DISABLED, true).SetValue(false);
                    }
                }
                else
                {
                    // Turning registration off clears pending scan flags, resets packageId and
                    // lastPackageId to -1 and writes -1 into the package_id field, then disables
                    // and clears all three dependent options in fields and Cfg.
                    toScanPackage = false;
                    toScanMutilPackage = false;
                    Q("#package").SetStyleAttr("display", "none", true);
                    Q("#edt_barcode").Clear(true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true);
                    packageId = -1;
                    lastPackageId = packageId;
                    Q("[field='package_id']").SetValue(packageId, true);
                    Q("#stockout_display_recommend_package").ChangeState(false, ElementState.STATE_DISABLED, true).SetValue(false, true);
                    Q("#scan_packager_after_examin").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
                    Cfg.Set("scan_packager_after_examin", false);
                    scanPackagerAfterExamin = false;
                    Q("#scan_mutil_package").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
                    Cfg.Set("scan_mutil_package", false);
                    scanMutilPackage = false;
                    Q("#stockout_use_recommend_package").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
                    Cfg.Set("stockout_use_recommend_package", false);
                    useRecommendPackage = false;
                }
                // Submission checks the package only while registration is on; the recommended
                // package text is emptied in either direction.
                needCheckPackageBeforeSubmit = registerPackage;
                Q("#recommend_package").SetValue(string.Empty, true);
            }

            else if (theKey == "scan_packager_after_examin")//记录是否需要扫描
            {
                // Scan-after-examine and multi-package scanning each exclude the recommended
                // package, which is enabled again only when both are off; e.g. turning this off
                // while scanMutilPackage is true keeps it disabled.
                scanPackagerAfterExamin = e.BoolValue;

                if (scanPackagerAfterExamin)
                {
                    Q("#stockout_use_recommend_package").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
                    Cfg.Set("stockout_use_recommend_package", false);
                    useRecommendPackage = false;
                }
                else if (!scanMutilPackage)
                {
                    Q("#stockout_use_recommend_package").ChangeState(false, ElementState.STATE_DISABLED, true).SetValue(false);
                }
                Q("#recommend_package").SetValue(string.Empty, true);
            }

            else if (theKey == "scan_mutil_package")//记录是否需要扫描
            {
                // Mirror of the scan-after-examine branch with the two flags swapped.
                scanMutilPackage = e.BoolValue;
                if (scanMutilPackage)
                {
                    Q("#stockout_use_recommend_package").ChangeState(true, ElementState.STATE_DISABLED, true).SetValue(false);
                    Cfg.Set("stockout_use_recommend_package", false);
                    useRecommendPackage = false;
                }
                else if (!scanPackagerAfterExamin)
                {
                    Q("#stockout_use_recommend_package").ChangeState(false, ElementState.STATE_DISABLED, true).SetValue(false);
                }
                Q("#recommend_package").SetValue(string.Empty, true);
            }

            else if (theKey == "stockout_use_recommend_package")//推荐打包筐联动开关
            {
                useRecommendPackage = e.BoolValue;
            }

            else if (theKey == "stockout_display_recommend_package")//显示推荐打包筐开关
            {
                // Hiding the recommended display also resets packageId and lastPackageId to -1.
                isDisplayPack = e.BoolValue;
                if (isDisplayPack)
                {
                    Q("#display_pack").SetStyleAttr("display", "block", true);
                }
                else
                {
                    packageId = -1;
                    lastPackageId = packageId;
                    Q("#display_pack").SetStyleAttr("display", "none", true);
                }
                Q("#recommend_package").SetValue(string.Empty, true);
            }


            else if (theKey == "stockout_inspection_use_sc_code")
            {
                useScCode = e.BoolValue;


                // The mode can't change mid-inspection: an open stockout or any collected unique
                // code reverts the box and Cfg, then AlertException is thrown to end the handler.
                if (stockoutId > 0 || allScCodeList.Count > 0 || scanScCodeList.Count > 0 || allScCode2Spec.Count > 0)
                {
                    useScCode = !useScCode;
                    e.SetValue(useScCode, true);
                    Cfg.Set("stockout_inspection_use_sc_code", useScCode);
                    throw new AlertException("当前验货未完成，无法修改");
                }

                if (useScCode)
                {
                    // Enabling asks for confirmation; declining reverts the box and Cfg and
                    // returns before anything is cleared.
                    if (!Confirm("唯一码验货模式下，不支持波次验货、爆款验货、快速验货，是否要开启？", "示例ERP旗舰版"))
                    {
                        useScCode = !useScCode;
                        e.SetValue(useScCode, true);
                        Cfg.Set("stockout_inspection_use_sc_code", useScCode);
                        return;
                    }

                    // Accepting turns off picklist, identical and fast modes with the same page
                    // changes as at load, then selects controlList value 3; disabling selects
                    // value 2.
                    if (examineByPicklist)
                    {
                        examineByPicklist = false;
                        Q("#stockout_examine_by_picklist").SetValue(examineByPicklist);
                        Cfg.Set("stockout_examine_by_picklist", examineByPicklist);

                        controlList.Q("option[value='{0}']", 2).SetStyleAttr("display", "block", true);
                        controlList.Q("option[value='{0}']", 5).SetStyleAttr("display", "none", true);
                        Q("#stockout_list").SetStyleAttr("display", "none", true);
                        Q("#chk_show_stockoutlist").SetStyleAttr("display", "none", true);
                        if (hasSplitAndExamineRight)
                        {
                            Q("#btn_split_and_examine").SetStyleAttr("display", "block", true);
                        }
                    }
                    if (IdenticalExamine)
                    {
                        IdenticalExamine = false;
                        Q("#stockout_inspection_idential").SetValue(IdenticalExamine, true);
                        Cfg.Set("stockout_inspection_idential", IdenticalExamine);
                        Q("#weigh").SetStyleAttr("display", "none", true);
                        controlList.Q("option[value='{0}']", 2).SetText("物流单/出库单", true);
                        var index = controlList.IntegerValue;
                        controlList.SetValue(index, true);
                    }
                    if (fastExamine)
                    {
                        fastExamine = false;
                        Q("#stockout_fast_examine").SetValue(fastExamine, true);
                        Cfg.Set("stockout_fast_examine", fastExamine);
                        Q("#inspection_type").SetStyleAttr("display", "none", true);
                    }
                    controlList.SetValue(3, true);
                }
                else
                {
                    controlList.SetValue(2, true);
                }
                // In both directions the goods list and all unique-code collections are emptied
                // and stockoutId reset to 0, so the next scan starts under the new mode.
                Q("#goods_list").ListViewClear();
                allScCodeList.Clear();
                scanScCodeList.Clear();
                allScCode2Spec.Clear();
                stockoutId = 0;
                Cfg.Set("stockout_inspection_use_sc_code", useScCode);
            }

            else if (theKey == "stockout_inspection_suit_info")
            {
                suiteInfo = e.BoolValue;
            }
            else if (theKey == "stockout_inspection_idential")
            {
                IdenticalExamine = e.BoolValue;
                // Identical examine is refused under picklist or unique-code mode with the same
                // revert pattern as fast examine.
                if (IdenticalExamine)
                {
                    if (examineByPicklist)
                    {
                        Alert("按波次验货，不允许使用爆款验货",false);
                        e.SetValue(!IdenticalExamine);
                        Cfg.Set("stockout_inspection_idential", false);
                        IdenticalExamine = !IdenticalExamine;
                        return;
                    }
                    if (useScCode)
                    {
                        Alert("唯一码验货，不允许使用爆款验货", false);
                        e.SetValue(!IdenticalExamine);
                        Cfg.Set("stockout_inspection_idential", false);
                        IdenticalExamine = !IdenticalExamine;
                        return;
                    }
                }
                if (useScCode && IdenticalExamine)
                {
                    useScCode = false;
                    Q("[lp_key='stockout_inspection_use_sc_code']").SetValue(useScCode, true);
                    Cfg.Set("stockout_inspection_use_sc_code", false);
                }
                // Turning it on shows the weigh area and, with auto read on, registers
                // WeightChanged with the scale, reporting success or failure through ShowErrorMsg.
                if (IdenticalExamine)
                {
                    Q("#weigh").SetStyleAttr("display", "block", true);
                    if (autoReadEscale)
                    {
                        if (!ElectronicScale.Advise(Hwnd(true), (Action<decimal>)WeightChanged))
                        {
                            ShowErrorMsg("电子称链接失败", false, 0);
                        }
                        else
                        {
                            ShowErrorMsg("电子称链接成功", true, 0);
                        }
                    }
                }
                else
                {
                    Q("#weigh").SetStyleAttr("display", "none", true);
                }
                Cfg.Set("stockout_inspection_idential", IdenticalExamine);
                // Option 2's text switches with the mode, and controlList is re-set to its current
                // index afterwards.
                if (IdenticalExamine)
                {
                    controlList.Q("option[value='{0}']", 2).SetText("分拣波次/物流单", true);
                    var index = controlList.IntegerValue;
                    controlList.SetValue(index, true);
                }
                else
                {
                    controlList.Q("option[value='{0}']", 2).SetText("物流单/出库单", true);
                    var index = controlList.IntegerValue;
                    controlList.SetValue(index, true);
                }
            }
            else if (theKey == "stock_outInspect_auto_read_escale")
            {
                // Persists the switch, updates the weight field's read-only state to match and
                // registers the scale callback only when turning it on.
                autoReadEscale = e.BoolValue;
                Cfg.Set("stock_outInspect_auto_read_escale", autoReadEscale);
                this.Field("weight").ChangeState(autoReadEscale, ElementState.STATE_READONLY, true);
                if (autoReadEscale)
                {
                    if (!ElectronicScale.Advise(Hwnd(true), (Action<decimal>)WeightChanged))
                    {
                        ShowErrorMsg("电子称链接失败", false, 0);
                    }
                    else
                    {
                        ShowErrorMsg("电子称链接成功", true, 0);
                    }
                }
            }
            else if (theKey == "stockout_examine_by_picklist")
            {
                examineByPicklist = e.BoolValue;
                // Turning picklist on needs stockoutId to be 0 and a confirmation; either refusal
                // reverts the box and Cfg. Once accepted it turns off fast, identical and
                // unique-code modes, hides split-and-examine, selects value 5 and shows an emptied
                // stockout list.
                if (examineByPicklist)
                {
                    if (stockoutId != 0)
                    {
                        Alert("有未完成验货的订单，无法切换波次验货", false);
                        examineByPicklist = !examineByPicklist;
                        e.SetValue(examineByPicklist);
                        Cfg.Set("stockout_examine_by_picklist", examineByPicklist);
                        return;
                    }

                    if (!Confirm("波次验货模式下，不支持快速验货、爆款验货、唯一码验货、拆分验货，是否要开启？", "示例ERP旗舰版"))
                    {
                        e.SetValue(!examineByPicklist);
                        Cfg.Set("stockout_examine_by_picklist", false);
                        examineByPicklist = !examineByPicklist;
                        return;
                    }

                    if (fastExamine)
                    {
                        fastExamine = false;
                        Q("#stockout_fast_examine").SetValue(fastExamine, true);
                        Cfg.Set("stockout_fast_examine", fastExamine);
                        Q("#inspection_type").SetStyleAttr("display", "none", true);
                    }
                    if (IdenticalExamine)
                    {
                        IdenticalExamine = false;
                        Q("#stockout_inspection_idential").SetValue(false, true);
                        Cfg.Set("stockout_inspection_idential", false);
                        Q("#weigh").SetStyleAttr("display", "none", true);
                        controlList.Q("option[value='{0}']", 2).SetText("物流单/出库单", true);
                        var index = controlList.IntegerValue;
                        controlList.SetValue(index, true);
                    }
                    if (useScCode)
                    {
                        useScCode = false;
                        Q("#stockout_inspection_use_sc_code").SetValue(false, true);
                        Cfg.Set("stockout_inspection_use_sc_code", false);
                    }
                    if (hasSplitAndExamineRight)
                    {
                        Q("#btn_split_and_examine").SetStyleAttr("display", "none", true);
                    }


                    controlList.SetValue(5, true);
                    controlList.Q("option[value='{0}']", 2).SetStyleAttr("display", "none", true);
                    controlList.Q("option[value='{0}']", 5).SetStyleAttr("display", "block", true);
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "block", true);
                    Q("#stockout_list").SetStyleAttr("display", "block", true);
                    Q("#stockout_list").ListViewClear();
                }
                else
                {
                    // Turning it off is refused while lastPickOrderId is non-zero and not all is
                    // examined; otherwise controlList goes back to value 2 and the picklist
                    // controls hide.
                    if (lastPickOrderId != 0 && !isAllExamined)
                    {
                        Alert("有未完成验货的订单，无法切换波次验货", false);
                        examineByPicklist = !examineByPicklist;
                        e.SetValue(examineByPicklist);
                        Cfg.Set("stockout_examine_by_picklist", examineByPicklist);
                        return;
                    }
                    controlList.SetValue(2, true);
                    controlList.Q("option[value='{0}']", 2).SetStyleAttr("display", "block", true);
                    controlList.Q("option[value='{0}']", 5).SetStyleAttr("display", "none", true);
                    Q("#stockout_list").SetStyleAttr("display", "none", true);
                    Q("#chk_show_stockoutlist").SetStyleAttr("display", "none", true);
                    if (hasSplitAndExamineRight)
                    {
                        Q("#btn_split_and_examine").SetStyleAttr("display", "block", true);
                    }
                }
                // Both accepted directions clear the goods list and persist the new value.
                Q("#goods_list").ListViewClear();
                Cfg.Set("stockout_examine_by_picklist", examineByPicklist);
            }
        }

        [Click("#btn_escale_setting")]
        private void OnClickEscaleSetting()
        {
            // Only when the scale settings dialog returns IDOK is the callback registered again;
            // other results leave the current registration as it was.
            if (DoModal<EScaleSettingWindow, bool>() == IDOK)
            {
                if (!ElectronicScale.Advise(Hwnd(true), (Action<decimal>)WeightChanged))
                {
                    ShowErrorMsg("电子称链接失败", false, 0);
                }
                else
                {
                    ShowErrorMsg("电子称链接成功", true, 0);
                }
            }
        }

        /// <summary>
        /// Typed edits update weight directly; with auto read on the field is read-only, so values
        /// arrive through WeightChanged instead.
        /// </summary>
        [EditValueChanged("[field='weight']")]
        private void OnEditChangeWeight(Element e)
        {
            weight = e.DecimalValue;
        }

        /// <summary>
        /// Scale callback: with auto read on, the reading is written into the field and stored;
        /// with it off the reading is discarded and weight is taken from the field.
        /// </summary>
        private void WeightChanged(decimal weight)
        {
            if (autoReadEscale)
            {
                Q("[field='weight']").SetValue(weight, true);
                this.weight = weight;
            }
            else
            {
                this.weight = Q("[field='weight']").DecimalValue;
            }
        }

        /// <summary>
        /// Returns false and hides any open list when errorList is empty; otherwise opens a list
        /// keyed by order_no, keeps it in errorWin for HideErrorList and OnUnload, and returns
        /// true.
        /// </summary>
        private bool ShowCheckErrorList(Window owner, IList errorList)
        {
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }

            // A single button with an empty id; ErrorListHandle ignores the id and acts on the
            // selected row.
            var buttons = new CommonUtil.TupleList { { string.Empty, "选择出库单" }, };
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams()
            {
                Title = "出库单信息列表",
                Head = new CommonUtil.TupleList { { "order_no", "出库单单号" }, { "error", "备注信息" }, { "name", "状态" } },
                Rows = errorList,
                Key = "order_no",
                Buttons = buttons,
                Click = ErrorListHandle,
                DblClick = OnDblClickErrorList
            });
            return true;
        }

        private void OnDblClickErrorList(Window self, Element tr)
        {
            // Double-clicking a row with an order number puts it in the scan box and runs the same
            // path as a manual scan entry; rows with an empty number are ignored.
            var orderNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo))
            {
                return;
            }
            Q("#edt_scan_no").SetValue(orderNo, true);
            OnBtnInputScanNo();
        }

        private void ErrorListHandle(Window self, string btnId)
        {
            // Button clicks act on the selected row of error_list and do nothing when no row is
            // selected.
            var selectedRow = self.Q("#error_list").SelectedRow();
            if (selectedRow == null)
            {
                return;
            }

            var orderNo = selectedRow.Field("order_no").Text;
            Q("#edt_scan_no").SetValue(orderNo, true);
            OnBtnInputScanNo();
        }

        private void HideErrorList()
        {
            // Hides without closing, so errorWin stays set and OnUnload still ends the dialog.
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }
    }
}
