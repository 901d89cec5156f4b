/*
 * Drives a packing-station registration screen. An operator scans a packager's employee number,
 * optionally an operate-table code and a package barcode, then an order or logistics number, and
 * the window calls database routines that register the packager against one stockout or against a
 * whole pick wave. OnLoad restores the setting checkboxes from local config, combines them with
 * user rights into private flags, and shows or hides page sections; OnClickTarget keeps those
 * flags in step whenever a setting checkbox is clicked. OnScanOrderNo decides whether to wait for
 * a package barcode or to call OnClickConfirm directly, and OnClickConfirm does the registration,
 * sound feedback, counting and optional video recording. An optional ranking table beside the form
 * is rebound from the database on load, on demand and every five minutes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Binds the class to its HTML view and creates it as a visible child window that clips its
    /// children, sized 1024 by 768.
    /// </summary>
    [Window(View = "stock/stock_sales/packager_register.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
        Title = "打包员登记", Width = 1024, Height = 768)]
    class PackagerRegisterWindow : BaseWindow<object>
    {
        /// <summary>
        /// Sound set loaded in OnLoad; ShowErrorMsg plays a success or failure clip on it and
        /// OnUnload closes it, each after a null check.
        /// </summary>
        private WaveOut audio;
        /// <summary>
        /// Package sent to both registration routines; OnClickConfirm reads it from the hidden
        /// package_id field, which the form resets to -1.
        /// </summary>
        int packageId = -1;
        //是否开启操作台标记
        private bool operateTable = false;
        //存储扫码的操作台的内容
        private string operateTableName;
        // 是否开启“扫描打包盒”功能
        private bool isScanPack = false;
        // 是否展示操作员排行
        private bool isShowPackRank = false;
        // 是否“绑盒”
        private bool isPackageBarcode = false;
        //是否展示打包台推荐的包装
        private bool isDisplayPack = false;
        //是否开启固定包装登记
        private bool isFixedPack = false; 
        // 是否在出现异常时查看详细列表
        private bool showErrorList = false;
        // 错误列表窗
        protected ErrorListWindow errorWin;
        //是否有批量登记的权限
        private bool batchRegRight = false;
        //是否有寄售登记的权限
        private bool isConsignRight = false;

        // 批量登记功能
        private bool batchReg = false;
        //覆盖功能右键
        private bool overRegRight = false;
        //覆盖登记
        private bool overReg = false;
        //二次登记权限
        private bool againRegRight = false;
        // 二次登记
        private bool againReg = false;
        //是否寄售
        private bool isConsign = false;
        //所有扫描包裹个数
        private int packageCount = 0;
        //是否开启录屏功能
        private bool isRecordVideo = false;
        // 是否拥有录屏权限
        private bool isRecordVideoRight = false;
        // 录屏对象
        private IVideo video;

        // 海康威视录屏方案 0代表 小附件 1代表 插件
        private int videoRecordPlan = 0;
        // 预览区域
        private Element previewArea;

        //重用物流单号
        private bool reuseLogisticsNo = false;

        /// <summary>
        /// Restores settings first, then derives the flags from checkbox values and rights, then
        /// lays out the page, so every later layout step reads the already-restored checkboxes.
        /// </summary>
        protected override void OnLoad()
        {
            // Playback is null-checked later, so a failed load leaves the window working without
            // sound.
            audio = ControlUtils.LoadStdWave(this, "sfn");

            // Focus is set on a 10 ms timer instead of directly, so it runs after this load
            // handler has finished.
            SetTimeout(() =>
            {
                // 移动光标到订单号输入框 并光标闪烁
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);
            // 初始化设置项
            Q("#register_again").SetValue(LDB.Cfg.Get("packager_register_again", false), true);
            // Each checkbox gets its stored local value with false as the default; the flags below
            // are read back from these elements, not from the config.
            Q("#overwrite").SetValue(LDB.Cfg.Get("overwrite", false), true);
            Q("#batch_regist").SetValue(LDB.Cfg.Get("batch_regist", false), true);
            Q("#isconsign").SetValue(LDB.Cfg.Get("isconsign", false), true);
            Q("#show_error_list").SetValue(LDB.Cfg.Get("show_error_list", false), true);
            Q("#isconsign").SetValue(LDB.Cfg.Get("isconsign", false), true);
            Q("#fixed_pack").SetValue(LDB.Cfg.Get("fixed_pack", false), true);
            Q("#packager_register_operate_table").SetValue(LDB.Cfg.Get("packager_register_operate_table", false), true);
            Q("#packager_register_scan_pack").SetValue(LDB.Cfg.Get("packager_register_scan_pack", false), true);
            Q("#display_recommend_package").SetValue(LDB.Cfg.Get("display_recommend_package", false), true);
            Q("#packager_register_show_pack_ranking").SetValue(LDB.Cfg.Get("packager_register_show_pack_ranking", false), true);
            // The scanned-package counter is per window session and is not persisted.
            packageCount = 0;
            // 根据设置项调整界面
            // 权限
            againRegRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_again");
            // Right checks are taken once here; OnClickTarget reuses these cached values instead
            // of asking again.
            overRegRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_over");
            batchRegRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_batch");
            isConsignRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_send");
            // Effective mode is checkbox AND right, e.g. register_again checked but the right
            // missing gives againReg false, so a stored setting cannot enable a feature the user
            // is not allowed.
            againReg = Q("#register_again").BoolValue && againRegRight;
            overReg = Q("#overwrite").BoolValue && overRegRight;
            // These three flags have no right attached and follow the checkbox alone.
            showErrorList = Q("#show_error_list").BoolValue;
            isConsign = Q("#isconsign").BoolValue && isConsignRight;
            isFixedPack = Q("#fixed_pack").BoolValue;
            operateTable = Q("#packager_register_operate_table").BoolValue;
            isShowPackRank = Q("#packager_register_show_pack_ranking").BoolValue;
            // Ranking on gives a 30/70 split between ranking and form; off gives the form the full
            // width. OnClickTarget repeats the same two layouts.
            if (isShowPackRank)
            {
                Q("#rank_div").SetStyleAttr("display", "block", true).SetStyleAttr("width", "30%", true);
                Q("#other_div").SetStyleAttr("width", "70%", true);
                Q("#div_table").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#other_div").SetStyleAttr("width", "100%", true);
                Q("#rank_div").SetStyleAttr("display", "none", true);
                Q("#div_table").SetStyleAttr("display", "none", true);
            }

            // Batch mode relabels the number field and hides the package widget; OnClickTarget
            // applies the same pair of layouts when the box is toggled.
            batchReg = Q("#batch_regist").BoolValue && batchRegRight;
            if (batchReg)
            {
                Q("#logistic_no")
                    .SetStyleAttr("color", "red", true)
                    .SetText("分拣波次内任一物流/出库单号", true);
                Q("#widget_package").SetStyleAttr("display", "none", true);
            }
            else
            {
                Q("#logistic_no")
                    .SetStyleAttr("color", "blue", true)
                    .SetText("物流/出库单号", true);
                Q("#widget_package").SetStyleAttr("display", "block", true);
            }
            // Only the checkbox is hidden; isConsign above is already false without the right,
            // whatever the stored value.
            if (!isConsignRight)
            {
                Q("#isconsign")
                    .SetStyleAttr("display", "none", true);
            }
            // With the operate table off, operateTableName is cleared so the operate-table check
            // in OnClickConfirm never asks for it.
            operateTable = Q("#packager_register_operate_table").BoolValue;
            if (operateTable)
            {
                Q("#operate_table")
                    .SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#operate_table")
                    .SetStyleAttr("display", "none", true);
                operateTableName = null;
            }
            // Package-barcode binding is read from DB.Cfg, not from the local LDB.Cfg used for the
            // checkboxes, and decides whether the barcode box is usable and where OnScanOrderNo
            // puts focus.
            isPackageBarcode = DB.Cfg.Get("stockout_register_package_barcode", false);

            isScanPack = Q("#packager_register_scan_pack").BoolValue;
            // Scan-pack overrides the recommended package: with both boxes stored as checked,
            // isDisplayPack becomes false.
            isDisplayPack = isScanPack ? false : Q("#display_recommend_package").BoolValue;
            if (isDisplayPack)
            {
                Q("#display_pack")
                    .SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#display_pack")
                    .SetStyleAttr("display", "none", true);
            }
            if (isScanPack)
            {
                Q("#choose_pack")
                    .SetStyleAttr("display", "block", true);
                Q("#display_pack")
                    .SetStyleAttr("display", "none", true);
                // The recommended-package checkbox is disabled and unchecked so both modes cannot
                // be active together.
                Q("#display_recommend_package")
                    .ChangeState(true, ElementState.STATE_DISABLED, true)
                    .SetValue(false, true);
                // The barcode box has its disabled state cleared only when binding is on.
                if (isPackageBarcode)
                {
                    Q("#edt_barcode")
                        .SetState(0, ElementState.STATE_DISABLED, true);
                }
            }
            else
            {
                Q("#choose_pack")
                    .SetStyleAttr("display", "none", true);
            }

            // Both shared settings are fetched in one batched read; missing keys fall back to
            // false.
            var cfg = DB.Cfg.GetBatch(new string[] { "stockout_reuse_logistics_no", "sys_video_ext_open" });
            isRecordVideo = cfg.GetValue("sys_video_ext_open", false).ToBool();
            reuseLogisticsNo = cfg.GetValue("stockout_reuse_logistics_no", false).ToBool();
            isRecordVideoRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_video");
            // Video needs both the system switch and the user right; otherwise its panel is hidden
            // and no video instance is created, so video stays null.
            if (!isRecordVideo || !isRecordVideoRight)
            {
                Q("#video_show").SetStyleAttr("display", "none", true);
            }
            else
            {
                LoadVideo();
            }
            // Fills the ranking now and then every 300000 ms, i.e. five minutes; initPerform
            // itself returns at once while the ranking is hidden.
            initPerform();
            SetInterval(() =>
            {
                initPerform();
            }, 300000
            );
        }
        /// <summary>
        /// Also bound to the two refresh controls. Returns early when the ranking is hidden or the
        /// table element is missing.
        /// </summary>
        [MouseUp("#ref")]
        [Click("#ref_no")]
        void initPerform()
        {
            if (!isShowPackRank)
            {
                return;
            }
            var myCulN = Q("#rank_table");
            if (myCulN == null) return;

            // Start of the session's current day, formatted as the date followed by 00:00:00, is
            // the lower bound passed to the statistics query.
            DateTime currentTime = Session.Now;
            string consignTime = currentTime.ToString("yyyy-MM-dd");
            consignTime += " 00:00:00";

            // 拉取配置
            int warehouse_id = LDB.Cfg.Get("rank_packager_warehouse_list", 0);
            string function_employee_ids = LDB.Cfg.Get("rank_packager_filter_employee", string.Empty);
            string function_ids = "101";     //// 业绩统计单据功能Ids : 0101打包登记  0102拣货单  0103复核登记 0201采购入库单  0202销售出库单  0301采购退货  0302销售退货单

            // Sets the panel title text and its background image before binding the rows.
            myCulN.Q(".div_title span").SetText("打包排行榜", true);
            myCulN.Q(".div_title").SetStyleAttr("background-image", "url(../../theme/performance/bg_Pick-list.png)", true);
            Dictionary<string, object> sdic = new Dictionary<string, object>();
            sdic.Add("consignTime", consignTime);
            sdic.Add("warehouse_id", warehouse_id);
            sdic.Add("function_ids", function_ids);
            sdic.Add("function_employee_ids", function_employee_ids);
            // Binding replaces the table rows, so fillPlaceholder and setPicture must run
            // afterwards because both inspect the bound rows.
            myCulN.Q("table").DbBind("statistic.LiveViewStatistic.packagePerformance", sdic);
            fillPlaceholder(myCulN);
            setPicture();
        }
        [MouseUp("#div_setting")]
        private void OnClickSetting()
        {
            // Ranking is refreshed only when the settings dialog returns 1; any other result
            // leaves the table as it is.
            var ret = DoModal<RankSettingWindow, int>();
            if (ret != 1)
            {
                return;
            }
            initPerform();
        }
        /// <summary>
        /// Loop i = 1..3 replaces the rank cell of each of the first three rows with a picture
        /// element; rows missing from the result are skipped by the empty selection.
        /// </summary>
        void setPicture()
        {
            for (int i = 1; i < 4; i++)
            {
                A($"table > tr[data-seq_no={i}] > td[field=seq_no]")
                    .ForEach(o =>
                    {
                        o.SetValue(string.Empty, true)
                            .Append(new Element("picture"), true);
                    });
            }
            // Integer and float cells are retagged with data_type string, changing only that
            // attribute on the bound cells.
            A("td[data_type=integer]").ForEach(o =>
            {
                o.SetAttr("data_type", "string");
            });
            A("td[data_type=float]").ForEach(o =>
            {
                o.SetAttr("data_type", "string");
            });
            // One update of the body repaints all changes made above.
            Q("body").Update(true);
        }
        /// <summary>
        /// Runs only when no row with data-seq_no 1 exists, i.e. an empty result, and inserts one
        /// row of --- cells just after the header row at index 1.
        /// </summary>
        void fillPlaceholder(Element div)
        {
            Element headerN = div.Q("table > tr[class='header']");
            if (div.Q("table > tr[data-seq_no=1] > td[field=seq_no]") == null)
            {
                var colc = headerN.ChildrenCount;
                var tmpN = new Element("tr");
                div.Q("table").Insert(tmpN, 1, true);
                // One cell per header column, stopping at the first hidden header column; e.g.
                // four columns with the third hidden yields two placeholder cells.
                for (int i = 0; i < colc; i++)
                {
                    if (headerN.Child(i).AttrExists("hidden"))
                    {
                        break;
                    }
                    var tdTmp = new Element("td");
                    tmpN.Append(tdTmp, true);
                    tdTmp.SetValue("---", true);
                }
            }
        }

        /// <summary>
        /// Plan 0 shows the .spv elements and previews in #dv; plan 1 shows the .hik elements and
        /// previews in the PlaybackVideoWindow widget. Any other plan value leaves previewArea
        /// unset.
        /// </summary>
        void LoadVideo()
        {
            this.video = VideoService.GetVideoInstance(this);

            this.videoRecordPlan = DB.Cfg.Get("sys_video_plan", 0);
            if (videoRecordPlan == 0)
            {
                A(".hik").ForEach(e =>
                {
                    e.SetStyleAttr("display", "none", true);
                });

                A(".spv").ForEach(e =>
                {
                    e.SetStyleAttr("display", "block", true);
                });
                this.previewArea = Q("#dv");
            }
            else if (videoRecordPlan == 1)
            {
                A(".hik").ForEach(e =>
                {
                    e.SetStyleAttr("display", "block", true);
                });

                A(".spv").ForEach(e =>
                {
                    e.SetStyleAttr("display", "none", true);
                });

                this.previewArea = Q("widget[wnd_class=PlaybackVideoWindow]");
            }
            
        }

        /// <summary>
        /// Does nothing unless video is enabled, allowed and created. Starts recording for the
        /// given stockout with order type 2 and previews at 150 by 100, the same size setVideoMix
        /// uses for the docked view.
        /// </summary>
        public void BeginRecordVideo(int stockoutId, string remark = "")
        {
            if (!this.isRecordVideo || !isRecordVideoRight)
            {
                return;
            }
            if (this.video == null)
            {
                return;
            }
            // 开始启动录并播放视频
            video.RecordAndPreviewVideo(new VideoParam
            {
                orderType = 2,
                orderId = stockoutId,
                remark = remark
            }, new PreviewVideoParam {
                previewElement = this.previewArea,
                width = 150,
                height = 100
            }
            );
        }

        /// <summary>
        /// Stops recording and preview before the window closes; closing is always allowed.
        /// </summary>
        protected override bool OnWindowClosing()
        {
            if (this.video != null)
            {
                this.video.CloseRecordAndPreviewVideo(false);
            }
            return true;
        }

        /// <summary>
        /// Returning true marks ESC as handled even when there is no video; other keys are passed
        /// on.
        /// </summary>
        [KeyDown("html")]
        bool OnKeyDown(Element el, KeyArguments evt)
        {
            if (evt.KeyCode == 27) //ESC
            {
                if (this.video != null) this.setVideoMix();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Docks the preview 25px from the bottom-left at 150 by 100 and swaps the close button for
        /// the maximize button. Plan 0 passes the size to PreviewVideo, while plan 1 sizes the
        /// preview element itself and passes no size.
        /// </summary>
        [MouseClick("#close_video")]
        void setVideoMix()
        {
            Q("#video_show").SetStyleAttr("margin-top", "0em", true);
            Q("#video_show").SetStyleAttr("width", "0em", true);
            Q("#video_show").SetStyleAttr("position", "fixed", true);
            Q("#video_show").SetStyleAttr("bottom", "25px", true);
            Q("#video_show").SetStyleAttr("left", "25px", true);

            if (videoRecordPlan == 0)
            {
                Q("#video_widget").SetStyleAttr("width", "150", true);
                Q("#video_widget").SetStyleAttr("height", "100", true);
                Q("#close_video").SetStyleAttr("display", "none", true);
                Q("#max_video").SetStyleAttr("display", "block", true);
                Q("#max_video").SetStyleAttr("margin-left", "0", true);
                this.video.PreviewVideo(new PreviewVideoParam
                {
                    previewElement = this.previewArea,
                    width = 150,
                    height = 100
                });
            }
            else
            {
                Q("#hk_video_widget").SetStyleAttr("width", "150", true);
                Q("#hk_video_widget").SetStyleAttr("height", "100", true);
                Q("#close_video").SetStyleAttr("display", "none", true);
                Q("#max_video").SetStyleAttr("display", "block", true);
                Q("#max_video").SetStyleAttr("margin-left", "0", true);
                this.previewArea.SetStyleAttr("width", "150", true);
                this.previewArea.SetStyleAttr("height", "100", true);
                this.video.PreviewVideo(new PreviewVideoParam
                {
                    previewElement = this.previewArea
                });
            }
        }

        /// <summary>
        /// Mirror of setVideoMix: places the preview at 10% from the bottom and 15% from the left
        /// at 940 by 520, and shows the close button instead of the maximize button.
        /// </summary>
        [MouseClick("#max_video")]
        void setVideoMax()
        {
            Q("#video_show").SetStyleAttr("margin-top", "0em", true);
            Q("#video_show").SetStyleAttr("width", "0em", true);
            Q("#video_show").SetStyleAttr("position", "fixed", true);
            Q("#video_show").SetStyleAttr("bottom", "10%", true);
            Q("#video_show").SetStyleAttr("left", "15%", true);

            if (videoRecordPlan == 0) {
                Q("#video_widget").SetStyleAttr("width", "940", true);
                Q("#video_widget").SetStyleAttr("height", "520", true);
                Q("#close_video").SetStyleAttr("display", "block", true);
                Q("#close_video").SetStyleAttr("margin-left", "0", true);
                Q("#max_video").SetStyleAttr("display", "none", true);
                this.video.PreviewVideo(new PreviewVideoParam
                {
                    previewElement = this.previewArea,
                    width = 940,
                    height = 520
                });
            }
            else
            {
                Q("#hk_video_widget").SetStyleAttr("width", "940", true);
                Q("#hk_video_widget").SetStyleAttr("height", "520", true);
                Q("#close_video").SetStyleAttr("display", "block", true);
                Q("#close_video").SetStyleAttr("margin-left", "0", true);
                Q("#max_video").SetStyleAttr("display", "none", true);
                this.previewArea.SetStyleAttr("width", "940", true);
                this.previewArea.SetStyleAttr("height", "520", true);
                this.video.PreviewVideo(new PreviewVideoParam
                {
                    previewElement = this.previewArea
                });
            }
        }

        /// <summary>
        /// Ends any open error list dialog with result 1 so it does not outlive this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
                audio.Close();
            if (errorWin != null) errorWin.EndDialog(1);
        }

        /// <summary>
        /// Validates the typed employee number by looking it up with the packager role. An empty
        /// number keeps the input and refocuses it, an unknown one clears it, and both clear the
        /// shown name.
        /// </summary>
        [Click("#btn_packager_check")]
        void OnInputPackagerComplete()
        {
            var packagerNo = Q("#packager_no").StringValue;
            if (string.IsNullOrEmpty(packagerNo))
            {
                ShowErrorMsg("打包员工号为空，请重试！");
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true);
                Q("#packager_name").SetValue(string.Empty, true);
                return;
            }

            // 是否打包员，根据打包员的ID
            var packager = EmployeeModel.GetEmployee(packagerNo, EmployeeRole.PACKAGER);
            if (packager == null)
            {
                ShowErrorMsg("该员工不是打包员 或者 该打包员在系统中不存在！");
                Q("#packager_no").SetValue(string.Empty, true);
                Q("#packager_name").SetValue(string.Empty, true);
                return;
            }

            // Focus goes to the operate-table box only while that mode is on and no table has been
            // accepted yet; otherwise straight to the order number.
            Q("#packager_name").SetValue(packager.ShortName, true);
            // 打包员输入完毕，焦点转移到订单号输入框
            if (operateTable == true && operateTableName == null)
            {
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0, true);
            }
            else
            {
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }

            // 并清空出错信息
            Element tip = Q("#txt_error");
            tip.SetValue(string.Empty, true);

        }
        /// <summary>
        /// 操作台确定按钮
        /// </summary>
        [Click("#btn_operate_table")]
        void OnBtnOperateTable()
        {

            // Trims the input; empty becomes null because the other methods test operateTableName
            // against null, not against an empty string.
            this.operateTableName = (Q("#edt_operate_table").StringValue).Trim();
            if (this.operateTableName == string.Empty)
            {
                this.operateTableName = null;
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0, true);
                ShowErrorMsg("操作台号为空，请重新扫描/输入");
                return;
            }
            // Accepted table code is locked read-only until the revert button or a reset unlocks
            // it.
            Q("#edt_operate_table")
                .SetState(ElementState.STATE_READONLY, 0, true);
            // 打包员输入完毕，焦点转移到订单号输入框
            Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
        }
        /// <summary>
        /// 重写按钮
        /// </summary>
        [Click("#btn_revert_operate_table")]
        void OnBtnRevertOperateTable()
        {
            // Unlocks, focuses and clears the box; nulling the name makes OnClickConfirm require a
            // new table code.
            Q("#edt_operate_table")
                .SetState(0, ElementState.STATE_READONLY, true).SetState(ElementState.STATE_FOCUS, 0, true)
                .Clear(true);
            operateTableName = null;
        }

        /// <summary>
        /// Dispatches on the lp_key attribute of the clicked setting; e.BoolValue is the checkbox's
        /// new state. Keys not listed are ignored.
        /// </summary>
        [Click("[lp_key]")]
        private void OnClickTarget(Element e)
        {
            string lp_key = e.Attr("lp_key");
            if (lp_key == "packager_register_operate_table")
            {
                this.operateTable = e.BoolValue;

                if (this.operateTable == true)
                {
                    Q("#operate_table")
                        .SetStyleAttr("display", "block", true);
                    Q("#edt_operate_table")
                        .SetState(ElementState.STATE_FOCUS, 0, true);
                }
                else
                {
                    Q("#operate_table")
                        .SetStyleAttr("display", "none", true);
                    Q("#edt_operate_table")
                        .Clear(true).SetState(0, ElementState.STATE_READONLY, true);
                    // With the table mode off, focus returns to whichever of the packager and
                    // order boxes the operator needs next.
                    var packagerNo = Q("#packager_no");
                    if (string.IsNullOrEmpty(packagerNo.StringValue))
                    {
                        packagerNo.SetState(ElementState.STATE_FOCUS, 0, true);
                    }
                    else
                    {
                        Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    }
                    operateTableName = null;
                }

            }
            else if (lp_key == "packager_register_scan_pack")
            {
                // Turning scan-pack on hides and unchecks the recommended-package display,
                // matching the rule applied in OnLoad.
                this.isScanPack = e.BoolValue;
                if (this.isScanPack)
                {
                    Q("#choose_pack")
                        .SetStyleAttr("display", "block", true);
                    Q("#display_pack")
                        .SetStyleAttr("display", "none", true);
                    Q("#display_recommend_package")
                        .ChangeState(true, ElementState.STATE_DISABLED, true)
                        .SetValue(false, true);
                    this.isDisplayPack = false;
                    if (isPackageBarcode)
                    {
                        Q("#edt_barcode")
                            .SetState(0, ElementState.STATE_DISABLED, true);
                    }
                    Q("#edt_barcode")
                        .SetState(ElementState.STATE_FOCUS, 0, true);
                }
                else
                {
                    Q("#choose_pack")
                        .SetStyleAttr("display", "none", true);
                    Q("#display_recommend_package")
                        .ChangeState(false, ElementState.STATE_DISABLED, true)
                        .SetValue(false, true);
                    Q("#edt_barcode")
                        .Clear(true).SetState(0, ElementState.STATE_READONLY, true);
                }
                // On either toggle the chosen package is reset to -1 and the recommendation
                // cleared, so a package picked under the previous mode is not sent with the next
                // registration.
                Q("[field='package_id']")
                    .SetValue(-1, true);

                Q("#recommend_package").SetValue(string.Empty, true);
            }
            else if (lp_key == "display_recommend_package")
            {
                // Only toggles the recommendation panel; the recommended name is filled by
                // OnScanOrderNo.
                this.isDisplayPack = e.BoolValue;
                if (this.isDisplayPack == true)
                {
                    Q("#display_pack")
                        .SetStyleAttr("display", "block", true);
                }
                else
                {
                    Q("#display_pack")
                        .SetStyleAttr("display", "none", true);
                }
                Q("#recommend_package").SetValue(string.Empty, true);
            }
            else if (lp_key == "batch_regist")
            {
                // Same rule as OnLoad: batch mode needs the right as well as the checkbox.
                this.batchReg = e.BoolValue && batchRegRight;
                if (this.batchReg == true)
                {
                    Q("#logistic_no")
                        .SetStyleAttr("color", "red", true)
                        .SetText("分拣波次内任一物流/出库单号", true);
                    Q("#widget_package")
                        .SetStyleAttr("display", "none", true);
                    // Entering batch mode zeroes the counter on screen and in the field, since
                    // batch registrations are not counted.
                    Q("#txt_package_count")
                        .SetValue("0", true);
                    this.packageCount = 0;
                }
                else
                {
                    Q("#logistic_no")
                        .SetStyleAttr("color", "blue", true)
                        .SetText("物流/出库单号", true);
                    Q("#widget_package")
                        .SetStyleAttr("display", "block", true);
                }
            }
            else if (lp_key == "packager_register_again")
            {
                // Re-evaluated against the right cached in OnLoad.
                this.againReg = e.BoolValue && againRegRight;
            }
            else if (lp_key == "overwrite")
            {
                this.overReg = e.BoolValue && overRegRight;
            }
            else if (lp_key == "isconsign")
            {
                // Takes the checkbox value directly; without the right the checkbox is hidden by
                // OnLoad.
                this.isConsign = e.BoolValue;
            }
            else if (lp_key == "show_error_list")
            {
                this.showErrorList = e.BoolValue;
            }
            else if (lp_key == "fixed_pack")
            {
                this.isFixedPack = e.BoolValue;
            }
            else if (lp_key == "packager_register_show_pack_ranking")
            {
                isShowPackRank = e.BoolValue;
                if (isShowPackRank)
                {
                    Q("#rank_div").SetStyleAttr("display", "block", true).SetStyleAttr("width", "30%", true);
                    Q("#other_div").SetStyleAttr("width", "70%", true);
                    Q("#div_table").SetStyleAttr("display", "block", true);
                    // Ranking is loaded immediately when it is switched on rather than waiting for
                    // the five-minute timer.
                    initPerform();
                }
                else
                {
                    Q("#other_div").SetStyleAttr("width", "100%", true);
                    Q("#rank_div").SetStyleAttr("display", "none", true);
                    Q("#div_table").SetStyleAttr("display", "none", true);
                }
            }
        }
        /// <summary>
        /// 对(物流)订单号的处理，获取出库单ID
        /// </summary>
        [Click("#btn_towards")]
        void OnScanOrderNo()
        {
            // Scan-pack without fixed package does not register here: it only preselects the
            // trade's package (skipped in batch mode) and then waits for a barcode or a manual
            // package choice. All other combinations end in OnClickConfirm.
            if (this.isScanPack && !this.isFixedPack)
            {
                string orderNo = Q("#order_no").StringValue.Trim();
                if (orderNo == string.Empty)
                {
                    ShowErrorMsg("请扫描物流单号或出库单号");
                    Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }

                if (!this.batchReg)
                {
                    try
                    {
                        var tradeNo = orderNo.ToString();
                        // Looks up the trade by the scanned number; a DbException clears and
                        // refocuses the number box and stops.
                        var tradeInfo = DB.Row("wms.stockout.Sales.getTrade", tradeNo, ScanOperation.FREE);
                        Q("#package_list").SetValue(tradeInfo["package_id"].ToInteger(), true);
                    }
                    catch (DbException e)
                    {
                        Q("#order_no").SetValue(string.Empty, true);
                        Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                        ShowErrorMsg(e.Message);
                        return;
                    }
                }
                // 判断是否绑盒，如果是绑盒，则移动光标到指定包装物输入框
                if (isPackageBarcode)
                {
                    Q("#edt_barcode")
                        .SetState(ElementState.STATE_FOCUS, 0, true);
                }
                else
                {
                    // Without binding the operator picks a package and presses confirm, which is
                    // bound to OnClickConfirm.
                    ShowErrorMsg("请选择包装物并点确定");
                }
            }
            else
            {
                if (this.isDisplayPack)
                {
                    // Same empty check as the scan-pack branch, since the recommendation lookup
                    // needs a number.
                    string orderNo = Q("#order_no").StringValue.Trim();
                    if (orderNo == string.Empty)
                    {
                        ShowErrorMsg("请扫描物流单号或出库单号");
                        Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }
                    try
                    {
                        var tradeNo = orderNo.ToString();
                        var tradeInfo = DB.Row("wms.stockout.Sales.getTrade", tradeNo, ScanOperation.FREE);
                        // Shows the recommended package name only; the package sent comes from the
                        // package_id field.
                        Q("#recommend_package").SetValue(tradeInfo["package_name"].ToString(), true);
                    }
                    catch (DbException e)
                    {
                        Q("#order_no").SetValue(string.Empty, true);
                        Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                        ShowErrorMsg(e.Message);
                        return;
                    }
                }
                // Reached when scan-pack is off or fixed package is on, and after a successful
                // recommendation lookup.
                OnClickConfirm();
            }
        }
        [Click("#btn_input_barcode")]
        void OnClickInputBarcode()
        {
            // The barcode is not trimmed here, unlike the order number.
            var barcode = Q("#edt_barcode").StringValue;
            if (barcode == string.Empty)
            {
                Alert("请扫描包装条码");
                Q("#edt_barcode").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // 通过条码获取包装物ID
            var packageBase = GoodsFacade.GetPackageBriefInfoByBarcode(this, barcode, true);
            if (packageBase == null)
            {
                ShowErrorMsg("无效包装");
                Q("#edt_barcode").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // 包装条码的值 赋给包装 隐藏框
            int packageId = packageBase.TargetId;
            // A TargetId of 0 leaves the current package_id unchanged; any other id is written to
            // the hidden field before confirming.
            if (packageId != 0)
            {
                Q("[field='package_id']")
                    .SetValue(packageId, true);
            }
            Q("#edt_barcode")
                .SetValue(string.Empty, true);
            //确定 操作登记
            OnClickConfirm();
        }
        /// <summary>
        /// Checks in order: packager, operate table, order number. Each failure shows a message,
        /// focuses the missing input and stops before any field is cleared.
        /// </summary>
        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            // 先获取操作员的信息
            var packagerNo = Q("#packager_no").StringValue;
            // The packager is looked up again from the number box on each registration, not taken
            // from the shown name.
            var packager = EmployeeModel.GetEmployee(packagerNo, EmployeeRole.PACKAGER);
            if (packager == null)
            {
                ShowErrorMsg("请扫描打包员");
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }


            int employeeId = packager.Id;
            // An employee id of 0 is treated the same as an unknown packager.
            if (employeeId == 0)
            {
                ShowErrorMsg("请扫描打包员");
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            if (operateTable == true && operateTableName == null)
            {
                ShowErrorMsg("请扫描操作台号");
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            string orderNo = Q("#order_no").StringValue.Trim();
            if (orderNo == string.Empty)
            {
                ShowErrorMsg("请扫描订单");
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }


            // 在登记之前清空出错信息
            Q("#txt_error")
                .SetValue(string.Empty, true);
            // Order box is cleared before the database call, so the next scan starts empty whether
            // registration succeeds or fails.
            Q("#order_no")
                .SetValue(string.Empty, true);
            // packageId is read from the form in every mode, so a package chosen while the
            // recommended package is shown is the one registered.
            packageId = Q("[field='package_id']").StringValue.ToInteger();

            // Unless fixed package is on, the package is used once; with fixed package on it
            // carries over to the following orders.
            if (!this.isFixedPack)
            {
                Q("[field='package_id']")
                    .SetValue(-1, true);
            }
            // With logistics-number reuse on, the number may match several stockouts; a non-empty
            // check result opens a chooser and stops here, and choosing a row calls this method
            // again with that stockout number.
            if (reuseLogisticsNo)
            {
                var errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", orderNo);

                if (ShowErrorList(this, errorList))
                {
                    return;
                }
            }
            // Register-again mode clears the packager after each scan, so the next order needs a
            // packager scan; employeeId already holds this call's packager.
            if (againReg)
            {
                Q("#packager_no")
                    .SetValue(string.Empty, true);
                Q("#packager_name")
                    .SetValue(string.Empty, true);
                Q("#packager_no")
                    .SetState(ElementState.STATE_FOCUS, 0, true);
            }
            try
            {
                // 拣货单的登记
                if (batchReg)
                {
                    // 打包处连接移动设备操作 会产生接近三分钟的超时
                    using (DB.Protect(true, 180000)) // 取消事务超时限制
                    {
                        // 根据出库单ID 拉取打包装登记数据
                        IList regNos = (IList)DB.Call("wms.stockout.Sales.registerPackagerInPickOrder", orderNo, packageId, employeeId, operateTableName, overReg, isConsign);
                        // Each returned row is a failed order in the wave, so any row opens the
                        // failure list and no success message is shown.
                        if (regNos.Count > 0)
                        {
                            // 登记失败
                            errorWin = ErrorListWindow.Show(this, new ErrorListParams
                            {
                                Title = "部分批量登记失败原因列表",
                                Head = new TupleList
                                {
                                    { "order_id", "波次序号"},
                                    { "order_no", "物流单号" },
                                    { "error", "错误原因" }
                                },
                                Rows = regNos
                            });
                        }
                        else
                        {
                            ShowErrorMsg("登记成功：" + orderNo, true);
                        }
                    }
                }
                //出库单的登记
                else
                {
                    // Single-stockout registration takes overReg before operateTableName, the
                    // reverse of the batch routine's argument order.
                    DB.Exec("wms.stockout.Sales.registerPackager", orderNo, packageId, employeeId, overReg, operateTableName, isConsign);
                    //显示登记统计数
                    ShowErrorMsg("登记成功：" + orderNo, true);
                    // Only single-stockout successes increase the counter; batch registrations
                    // never do.
                    this.packageCount++;
                    Q("#txt_package_count").SetValue(this.packageCount.ToString(), true);
                    // 移动光标到订单号输入框 并光标闪烁

                    Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    if (this.isRecordVideo && isRecordVideoRight)
                    {
                        // Looks up the stockout id for the registered number so the recording is
                        // attached to that stockout.
                        int stockoutId = (int)DB.Call("wms.stockout.Sales.getStockoutIdByNo", orderNo);

                        BeginRecordVideo(stockoutId, string.Empty);
                    }
                }
            }
            catch (DbException e)
            {
                ShowErrorMsg(e.Message);
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }
        }
        /// <summary>
        /// Returns false and hides any open list when there are no rows; otherwise opens a list
        /// keyed by order_no with one button and double-click handling, and returns true so the
        /// caller stops.
        /// </summary>
        private bool ShowErrorList(Window owner, IList errorList)
        {
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            TupleList buttons = new TupleList { { string.Empty, "选择出库单" } };
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams
            {
                Title = "出库单信息列表",
                Head = new TupleList {
                    { "order_no", "出库单单号"},
                    { "error", "备注信息" },
                    { "name", "状态"}
                },
                Rows = errorList,
                Key = "order_no",
                Buttons = buttons,
                Click = (Window self, string btn) => {
                    this.ErrorListHandle(self, btn);
                },
                DblClick = OnDblClickErrorList
            });
            return true;
        }
        /// <summary>
        /// Double-clicking a row reruns OnClickConfirm with that row's number; a row without a
        /// number is ignored.
        /// </summary>
        void OnDblClickErrorList(Window self, Element tr)
        {
            var orderNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo)) return;
            Q("#order_no")
                .SetValue(orderNo, true);
            OnClickConfirm();
        }
        /// <summary>
        /// Uses the selected row of the list window; with no selection the click does nothing.
        /// </summary>
        void ErrorListHandle(Window self, string btnId)
        {
            var sel = self.Q("#error_list").SelectedRow();
            if (sel == null)
            {
                return;
            }
            var orderNo = sel.Field("order_no").Text;
            Q("#order_no")
                .SetValue(orderNo, true);
            OnClickConfirm();
        }
        private void HideErrorList()
        {
            if (errorWin != null)
                errorWin.Hide();
        }
        /// <summary>
        /// Clears every edit element, the packager id, the chosen package, the recommendation, the
        /// message and the operate table; the scanned-package counter is kept.
        /// </summary>
        [Click("#btn_reset")]
        void OnClickReset()
        {
            ForEach(e => e.SetValue(string.Empty, true), "edit");
            Q("#packager_no")
                .SetState(ElementState.STATE_FOCUS, 0, true);
            Q("#packager_name")
                .SetAttr("packager_id", 0, true);
            Q("[field='package_id']")
                .SetValue(-1, true);
            Q("#recommend_package")
                .SetValue(string.Empty, true);
            Q("#txt_error").SetValue(string.Empty, true);
            Q("#edt_operate_table")
                .SetState(0, ElementState.STATE_READONLY, true)
                .Clear(true);
            operateTableName = null;
        }

        /// <summary>
        /// Success always shows blue text and plays the s clip; failure plays the f clip and shows
        /// red text, or a modal alert when showErrorList is on.
        /// </summary>
        private void ShowErrorMsg(string errMsg, bool issucess = false)
        {
            if (issucess)
            {
                if (audio != null)
                    audio.Play("s");
                Element errTip = Q("#txt_error");
                errTip.SetStyleAttr("color", "blue", true);
                errTip.SetValue(errMsg, true);
            }
            else
            {
                if (audio != null)
                    audio.Play("f");
                if (!this.showErrorList)
                {
                    Element errTip = Q("#txt_error");
                    errTip.SetStyleAttr("color", "red", true);
                    errTip.SetValue(errMsg, true);
                }
                else
                {
                    Alert(errMsg);
                }
            }
        }

        /// <summary>
        /// Resets only the counter, on screen and in the field.
        /// </summary>
        [Click("#btn_clear_zero")]
        void OnClickClearZero()
        {
            Q("#txt_package_count").SetValue("0", true);
            this.packageCount = 0;
        }
    }
}
