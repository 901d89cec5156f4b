/*
 * Runs a packer registration screen: a packer code, an optional workstation name and an order or
 * logistics number are scanned in, then registered either one order at a time or for a whole pick
 * batch, with results shown in a timed message banner and in all, normal and abnormal counters.
 * OnLoad copies stored settings into the settings checkboxes and combines them with the permission
 * flags from initRegRight. initFlow then turns those flags into what is shown and enabled, and
 * saving the settings dialog runs initFlow again. OnClickConfirm is the single registration path:
 * the confirm button, the scan button, the barcode button and the error list window all end there,
 * and it reads packagerNo, operateTableName and packageId, which other handlers fill. Optional
 * side panels show a video preview tied to the registered stockout and a packer ranking that is
 * refreshed every five minutes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Htmlayout;
using CommonUtil;

using LorreZo.Model;
using LorreZo.Service;

using Element = Htmlayout.Element;

namespace LorreZo.Control
{
    /// <summary>
    /// Binds this class to its markup view and opens it as a visible 1024x768 child window.
    /// </summary>
    [Htmlayout.Window(
       View = "stock/stock_sales/packager_register_new.html",
       Title = "打包员登记(新)",
       Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
       Width = 1024, Height = 768)]
    class PackagerRegisterNewWindow : BaseWindow<object>
    {
        /// <summary>
        /// Declared with new, so it hides an inherited member of the same name. Loaded in OnLoad
        /// and closed in OnUnload; ShowErrorMsg plays sound "s" or "f" on it only when it is not
        /// null.
        /// </summary>
        new private CommonUtil.WaveOut audio;
        /// <summary>
        /// -1 means no package was chosen. OnClickConfirm reloads it from the package_id field
        /// unless the recommended-package display is on; in that case it keeps the value from the
        /// previous registration.
        /// </summary>
        int packageId = -1;
        /// <summary>
        /// The three message type codes are compared in ShowErrorMsg. successType (declared further
        /// down) is never assigned, so it stays 0 and remains distinct from 1 and 2.
        /// </summary>
        private int warningType = 1;
        private int errorType = 2;
        /// <summary>
        /// These are counter selectors for setPackageNum and getPackageNum. typeAllNum is
        /// unassigned and therefore 0, so 0, 1 and 2 pick the all, normal and abnormal counters.
        /// </summary>
        private int typeNormalNum = 1;
        private int typeAbnormalNum = 2;
        /// <summary>
        /// These are status codes for setPackageStatus. successPackage is unassigned and stays 0,
        /// so the codes are 0 success, 1 fail and 2 none.
        /// </summary>
        private int failPackage = 1;
        private int nonePackage = 2;

        /// <summary>
        /// Each plain flag is the user's stored option ANDed with the matching Right flag. The
        /// Right flags must therefore be filled by initRegRight before initRightSetting or initFlow
        /// combine them.
        /// </summary>
        bool againReg;
        bool againRegRight;
        bool overRegRight;
        bool overReg;
        bool batchRegRight;
        bool batchReg;
        bool isConsign, isConsignRight;
        /// <summary>
        /// Read from the show_error_list checkbox in initRightSetting; initFlow does not reset it,
        /// and it is separate from isShowErrorList.
        /// </summary>
        bool showErrorList;
        bool isFixedPack;
        bool operateTable;
        bool isShowPackRank;
        bool isShowErrorList;
        bool isRecordVideo;
        bool isRecordVideoRight;
        /// <summary>
        /// true means the small preview is showing, so the next toggle enlarges it.
        /// </summary>
        bool isMaxVideo = true;
        /// <summary>
        /// Holds the ids of pending message-banner timeouts so that OnWindowClosing can clear them.
        /// Each timeout removes one entry when it fires.
        /// </summary>
        Queue queue = new Queue();

        /// <summary>
        /// null means no workstation has been entered. OnClickConfirm stops while the workstation
        /// option is on and this is null, and OnBtnOperateTable stores blank input as null so that
        /// check catches it.
        /// </summary>
        string operateTableName;
        bool reuseLogisticsNo;

        /// <summary>
        /// The raw code typed for the packer, not the name shown later in the field. It is looked
        /// up again on every confirm and is cleared after a registration when againReg is on.
        /// </summary>
        string packagerNo;

        /// <summary>
        /// The most recent error list window. It is hidden when a later check returns no rows and
        /// is ended in OnUnload.
        /// </summary>
        protected ErrorListWindow errorWin;
        bool isScanPack, isDisplayPack;
        /// <summary>
        /// Controls whether the package barcode input is enabled.
        /// </summary>
        bool isPackageBarcode;
        int successType;
        int typeAllNum;
        int successPackage;
        /// <summary>
        /// Stays null when no video instance is available. changeVideo, BeginRecordVideo,
        /// setSetting and OnWindowClosing check for null before using it.
        /// </summary>
        private IVideo video;
        /// <summary>
        /// 0 and 1 select the two preview layouts below. Any other value leaves the layout and
        /// previewArea unchanged.
        /// </summary>
        int videoRecordPlan;
        Element previewArea;
        /// <summary>
        /// The id of the five-minute ranking refresh timer, cleared in OnUnload.
        /// </summary>
        private int intervalId;
        /// <summary>
        /// The call order matters here. loadSetting fills the checkboxes that initRightSetting
        /// reads, initRegRight must run before the permission ANDs, and initFlow sets
        /// isPackageBarcode and isShowPackRank, which the barcode block and initPerform depend on.
        /// </summary>
        protected override void OnLoad()
        {
            audio = ControlUtils.LoadStdWave(this, "sfn");

            // Set separately because loadSetting does not touch fixed_pack.
            Q("#fixed_pack").SetValue(LDB.Cfg.Get("fixed_pack", false), true);

            loadSetting();

            initRegRight();
            initRightSetting();
            initFlow();
            initPerform();

            LoadVideo();

            // This runs after scanPackOperation and ignores isScanPack. With the barcode setting
            // on, the barcode box ends up enabled even when scan-pack mode disabled it.
            if (isPackageBarcode)
            {
                Q("#edt_barcode").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED, 0);
            }
            // 300000 ms is five minutes. initPerform returns immediately while the ranking panel
            // is off, so the timer costs nothing then.
            intervalId = Window.SetInterval(() => { initPerform(); }, 300000);
        }

        /// <summary>
        /// Closes the sound player, ends any open error list window with result 1, and stops the
        /// ranking timer. Banner timeouts and video are handled in OnWindowClosing instead.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
            Window.ClearTimer(intervalId);
        }

        void LoadVideo()
        {
            // The result may be null. Every caller checks for that before use.
            video = VideoService.GetVideoInstance(this);
            // The stored plan defaults to 0, which gives the first preview layout.
            videoRecordPlan = DB.Cfg.Get("sys_video_plan", 0);
        }

        /// <summary>
        /// Starts recording for the given stockout only when both the video option and its
        /// permission are on. It first switches the page to the small preview layout of the current
        /// plan, then starts recording with a 607x308 preview.
        /// </summary>
        public void BeginRecordVideo(int stockoutId, string remark = "")
        {
            if (isRecordVideo && isRecordVideoRight)
            {
                if (video == null)
                    return;

                if (videoRecordPlan == 0)
                {
                    Q("#def").SetStyleAttr("display", "none");
                    Q("#spv").SetStyleAttr("display", "block");
                    previewArea = Q("#dv");
                }
                else if (videoRecordPlan == 1)
                {
                    Q("#def").SetStyleAttr("display", "none");
                    Q("#spv").SetStyleAttr("display", "none");
                    Q("#hik").SetStyleAttr("display", "block");
                    previewArea = Q("#hk_video");
                }
                // The stockout id ties the recording to the registered order. OnClickConfirm
                // passes 0 when no stockout info came back.
                video.RecordAndPreviewVideo(new VideoParam { orderType = (int)VideoOrderType.Stockout,
                orderId = stockoutId, remark = String.Empty }, new PreviewVideoParam {
                    previewElement = previewArea, width = 607, height = 308});
            }
        }

        /// <summary>
        /// Closes the current preview before opening a 940x520 one in the large area. previewArea
        /// is repointed so that the later PreviewVideo call draws there.
        /// </summary>
        private void maxVideo()
        {
            if (videoRecordPlan == 0)
            {
                video.ClosePreviewVideo(false);
                Q("#show_max_video").SetStyleAttr("display", "block");
                Q("#def").SetStyleAttr("display", "block");
                Q("#spv").SetStyleAttr("display", "none");
                Q("#hik").SetStyleAttr("display", "none");
                previewArea = Q("#max_dv");
            }
            else if (videoRecordPlan == 1)
            {
                // The window widget for the large view is rebuilt from markup each time, so the
                // element exists before previewArea points at it.
                Q("#black_block").SetHtml("<widget #hk_video_max type='wnd' wnd_class='PlaybackVideoWindow1'/>");
                video.ClosePreviewVideo(false);
                Q("#show_max_video_hk").SetStyleAttr("display", "block");
                Q("#def").SetStyleAttr("display", "block");
                Q("#spv").SetStyleAttr("display", "none");
                Q("#hik").SetStyleAttr("display", "none");
                previewArea = Q("#hk_video_max");
            }
            video.PreviewVideo(new PreviewVideoParam { previewElement = previewArea, width = 940, height = 520 });
        }

        /// <summary>
        /// The reverse of maxVideo: it closes the large preview, restores the small layout and
        /// previews at 607x308 again.
        /// </summary>
        private void mixVideo()
        {
            if (videoRecordPlan == 0)
            {
                video.ClosePreviewVideo(false);
                Q("#show_max_video").SetStyleAttr("display", "none");
                Q("#def").SetStyleAttr("display", "none");
                Q("#hik").SetStyleAttr("display", "none");
                Q("#spv").SetStyleAttr("display", "block");
                previewArea = Q("#dv");
            }
            else if (videoRecordPlan == 1)
            {
                video.ClosePreviewVideo(false);
                Q("#show_max_video_hk").SetStyleAttr("display", "none");
                Q("#def").SetStyleAttr("display", "none");
                Q("#spv").SetStyleAttr("display", "none");
                Q("#hik").SetStyleAttr("display", "block");
                previewArea = Q("#hk_video");
            }
            video.PreviewVideo(new PreviewVideoParam { previewElement = previewArea, width = 607, height = 308 });
        }

        /// <summary>
        /// Toggles between the small and large preview and relabels the button. Pressing Escape
        /// routes here too.
        /// </summary>
        [MouseClick("#max_btn")]
        private void changeVideo()
        {
            if (video == null)
                return;
            if (isMaxVideo)
            {
                maxVideo();
                isMaxVideo = false;
                Q("#max_video_btn").SetText("缩小视频");
            }
            else
            {
                mixVideo();
                isMaxVideo = true;
                Q("#max_video_btn").SetText("放大视频");
            }
        }

        /// <summary>
        /// Escape toggles the video size. Returning true marks the key as handled; any other key
        /// returns false.
        /// </summary>
        [KeyDown("html")]
        bool OnKeyDown(Element el, KeyArguments evt)
        {
            if (evt.KeyCode == (uint)KeyCode.VK_ESCAPE)
            {
                changeVideo();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops recording and preview, then clears every pending banner timeout so none fires
        /// after close. Returning true lets the window close.
        /// </summary>
        protected override bool OnWindowClosing()
        {
            if (video != null)
            {
                video.CloseRecordAndPreviewVideo(false);
            }
            foreach (object item in queue)
            {
                int id = item.ToInteger();
                Window.ClearTimer(id);
            }
            return true;
        }

        /// <summary>
        /// Reads the five permissions once at load. They are not re-read when settings are saved.
        /// </summary>
        void initRegRight()
        {
            againRegRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_again");
            overRegRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_over");
            batchRegRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_batch");
            isConsignRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_send");
            isRecordVideoRight = ModelUtils.HasRight("stock_salesout_reg_packager_reg_video");
        }

        /// <summary>
        /// Reads the checkboxes filled by loadSetting. initFlow then overwrites againReg,
        /// isConsign, overReg and isShowPackRank from stored settings. operateTable, showErrorList,
        /// isFixedPack, isRecordVideo and reuseLogisticsNo keep the values set here.
        /// </summary>
        void initRightSetting()
        {
            againReg = Q("#register_again").BoolValue && againRegRight;
            isConsign = Q("#isconsign").BoolValue && isConsignRight;
            overReg = Q("#overwrite").BoolValue && overRegRight;
            operateTable = Q("#packager_register_operate_table").BoolValue;
            isShowPackRank = Q("#packager_register_show_pack_ranking").BoolValue;
            showErrorList = Q("#show_error_list").BoolValue;
            isFixedPack = Q("#fixed_pack").BoolValue;
            // Video needs both the system-wide option and the user's video permission.
            isRecordVideo = DB.Cfg.Get("sys_video_ext_open", false) && isRecordVideoRight;
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);
        }

        /// <summary>
        /// Handles every element carrying lp_key, but only the fixed_pack key has an effect: it
        /// updates isFixedPack at once without the settings dialog.
        /// </summary>
        [Click("[lp_key]")]
        private void OnClickTarget(Element e)
        {
            String key = e.Attr("lp_key");
            if (key == "fixed_pack")
            {
                isFixedPack = e.BoolValue;
            }
        }

        /// <summary>
        /// Stores the dialog values first and then closes the dialog. initFlow runs last so it
        /// reads the newly stored settings.
        /// </summary>
        [MouseClick("#setting_save")]
        void settingSave()
        {
            setSetting();
            modelClose();
            initFlow();
        }

        /// <summary>
        /// Each checkbox defaults to false when nothing is stored. This also runs when the dialog
        /// opens, so unsaved edits are dropped on reopen.
        /// </summary>
        void loadSetting()
        {
            Q("#register_again").SetValue(LDB.Cfg.Get("packager_register_again", false), true);
            Q("#isconsign").SetValue(LDB.Cfg.Get("isconsign", false), true);
            Q("#batch_regist").SetValue(LDB.Cfg.Get("batch_regist", false), true);
            Q("#overwrite").SetValue(LDB.Cfg.Get("overwrite", false), true);
            Q("#packager_register_operate_table").SetValue(LDB.Cfg.Get("packager_register_operate_table", false), true);
            Q("#packager_register_scan_pack").SetValue(LDB.Cfg.Get("packager_register_scan_pack", false), true);
            Q("#display_recommend_package_new").SetValue(LDB.Cfg.Get("display_recommend_package_new", false), true);
            Q("#packager_register_show_pack_ranking").SetValue(LDB.Cfg.Get("packager_register_show_pack_ranking", false), true);
            Q("#show_error_list").SetValue(LDB.Cfg.Get("show_error_list", false), true);
        }

        void setSetting()
        {
            LDB.Cfg["packager_register_again"] = Q("#register_again").BoolValue;
            LDB.Cfg["isconsign"] = Q("#isconsign").BoolValue;
            // When batch mode goes from off to on, with the permission held and video present, any
            // running recording and preview is closed before the setting is stored.
            if (!LDB.Cfg.Get("batch_regist", false) && batchRegRight && Q("#batch_regist").BoolValue && video != null)
            {
                video.CloseRecordAndPreviewVideo(false);
            }
            LDB.Cfg["batch_regist"] = Q("#batch_regist").BoolValue;
            LDB.Cfg["overwrite"] = Q("#overwrite").BoolValue;
            LDB.Cfg["packager_register_operate_table"] = Q("#packager_register_operate_table").BoolValue;
            LDB.Cfg["packager_register_scan_pack"] = Q("#packager_register_scan_pack").BoolValue;
            // Scan-pack mode forces the recommended-package display off, so the two are never both
            // stored as on.
            LDB.Cfg["display_recommend_package_new"] = Q("#packager_register_scan_pack").BoolValue ? false : Q("#display_recommend_package_new").BoolValue;
            LDB.Cfg["packager_register_show_pack_ranking"] = Q("#packager_register_show_pack_ranking").BoolValue;
            LDB.Cfg["show_error_list"] = Q("#show_error_list").BoolValue;
            // Updated here because initFlow does not refresh operateTable.
            operateTable = Q("#packager_register_operate_table").BoolValue;
        }

        /// <summary>
        /// Each step re-derives its state from stored settings. batchRegistOperation zeroes the
        /// counters, so every load and every settings save resets them.
        /// </summary>
        void initFlow()
        {
            rigisterAginOperation();
            isConsignOperation();
            batchRegistOperation();
            overWriteOperation();
            operateTableOperation();
            scanPackOperation();
            showPackRankingOperation();
            showErrorListOperation();
            showVideoOperation();
            showRightOperation();
        }

        void rigisterAginOperation()
        {
            againReg = LDB.Cfg.Get("packager_register_again", false) && againRegRight;
        }

        void isConsignOperation()
        {
            isConsign = LDB.Cfg.Get("isconsign", false) && isConsignRight;
        }

        /// <summary>
        /// Batch mode needs the batch permission too. The placeholder says that any number within
        /// the pick wave is accepted in batch mode.
        /// </summary>
        void batchRegistOperation()
        {
            batchReg = LDB.Cfg.Get("batch_regist", false) && batchRegRight;
            if (batchReg)
            {
                Q("#order_no").SetAttr("novalue", "分拣波次内任一物流/出库单号");
            }
            else
            {
                Q("#order_no").SetAttr("novalue", "物流/出库单号");
            }
            clearPackageNum();
        }

        void overWriteOperation()
        {
            overReg = LDB.Cfg.Get("overwrite", false) && overRegRight;
        }

        /// <summary>
        /// When the option is off, the workstation input and operateTableName are cleared so that a
        /// later confirm does not send a stale name.
        /// </summary>
        void operateTableOperation()
        {
            if (LDB.Cfg.Get("packager_register_operate_table", false))
            {
                Q("#operate_table").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#edt_operate_table").SetValue(string.Empty, true);
                Q("#operate_table").SetStyleAttr("display", "none");
                operateTableName = null;
            }
        }

        /// <summary>
        /// In scan-pack mode the package selection area is enabled, and the barcode box is enabled
        /// only if the barcode setting is on; otherwise both are disabled and the barcode box is
        /// cleared. The display option then shows either the recommended package or the fixed-pack
        /// checkbox and package list.
        /// </summary>
        void scanPackOperation()
        {
            isPackageBarcode = DB.Cfg.Get("stockout_register_package_barcode", false);
            isScanPack = LDB.Cfg.Get("packager_register_scan_pack", false);
            isDisplayPack = LDB.Cfg.Get("display_recommend_package_new", false);
            if (isScanPack)
            {
                Q("#reg_pack_div").SetState(0, ElementState.STATE_DISABLED);
                Q("#display_pack").SetStyleAttr("display", "hidden");
                Q("#recommend_package").SetStyleAttr("display", "hidden");
                if (isPackageBarcode)
                {
                    Q("#edt_barcode").SetState(0, ElementState.STATE_DISABLED);
                }
                else
                {
                    Q("#edt_barcode").SetState(ElementState.STATE_DISABLED, 0);
                }
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
            }
            else
            {
                Q("#reg_pack_div").SetState(ElementState.STATE_DISABLED, 0);
                Q("#edt_barcode").Clear(true).SetState(ElementState.STATE_DISABLED, 0);
            }
            if (isDisplayPack)
            {
                Q("#display_pack").SetStyleAttr("display", "block");
                Q("#recommend_package").SetStyleAttr("display", "block");
                Q("#fixed_pack").SetStyleAttr("display", "none");
                Q("#package_list").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#display_pack").SetStyleAttr("display", "none");
                Q("#recommend_package").SetStyleAttr("display", "none");
                Q("#fixed_pack").SetStyleAttr("display", "block");
                Q("#package_list").SetStyleAttr("display", "block");
            }
            // The package choice and the recommended name are reset so that a mode switch never
            // carries over a previous selection.
            Q("[field='package_id']").SetValue(-1, true);
            Q("#recommend_package").SetValue(string.Empty, true);
        }

        void showPackRankingOperation()
        {
            isShowPackRank = LDB.Cfg.Get("packager_register_show_pack_ranking", false);
            if (isShowPackRank)
            {
                Q("#pack_rank").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#pack_rank").SetStyleAttr("display", "none");
            }
        }

        void showErrorListOperation()
        {
            // The error list panel needs the option itself, stored batch mode and the batch
            // permission; with any one off it stays hidden.
            isShowErrorList = LDB.Cfg.Get("show_error_list", false) && LDB.Cfg.Get("batch_regist", false) && batchRegRight;
            if (isShowErrorList)
            {
                Q("#error_list_div").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#error_list_div").SetStyleAttr("display", "none");
            }
        }

        void showVideoOperation()
        {
            if (isRecordVideo)
            {
                Q("#pack_video").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#pack_video").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// The right column appears when the ranking or the video is on. Otherwise it is hidden and
        /// the left column is centred with auto margins.
        /// </summary>
        void showRightOperation()
        {
            if (isShowPackRank || isRecordVideo)
            {
                Q("#right_div").SetStyleAttr("display", "block");
                Q("#left_div").SetStyleAttr("margin", "0 0");
            }
            else
            {
                Q("#right_div").SetStyleAttr("display", "none");
                Q("#left_div").SetStyleAttr("margin", "0 auto");
            }
        }

        /// <summary>
        /// Shows the settings dialog and its cover, then reloads the checkboxes from stored
        /// settings.
        /// </summary>
        [MouseClick("#model_open_btn")]
        void modelOpen()
        {
            Q("#model").SetStyleAttr("display", "block");
            Q("#cover").SetStyleAttr("display", "block");
            loadSetting();
        }

        [MouseClick("#model_close_btn,#setting_cancel")]
        void modelClose()
        {
            Q("#model").SetStyleAttr("display", "none");
            Q("#cover").SetStyleAttr("display", "none");
        }

        /// <summary>
        /// Empty input or an unknown barcode gives a warning and refocuses the box. A package id of
        /// 0 leaves the current package choice as it was; any other id becomes the choice before
        /// OnClickConfirm registers the scanned order.
        /// </summary>
        [Click("#btn_input_barcode")]
        private void OnClickInputBarcode()
        {
            String barcode = Q("#edt_barcode").StringValue;
            if (barcode == string.Empty)
            {
                ShowErrorMsg("请扫描包装条码", true, warningType);
                Q("#edt_barcode").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            GoodsBriefInfo info = GoodsFacade.GetPackageBriefInfoByBarcode(this, barcode, true);
            if (info == null)
            {
                ShowErrorMsg("无效包装", true, warningType);
                Q("#edt_barcode").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            int pkgId = info.TargetId;
            if (pkgId != 0)
            {
                Q("[field='package_id']").SetValue(pkgId, true);
            }
            Q("#edt_barcode").SetValue(string.Empty, true);
            OnClickConfirm();
        }

        #region 错误列表

        /// <summary>
        /// Returns true when rows were shown, which tells OnClickConfirm to stop and wait for a
        /// pick. An empty list hides any earlier window and returns false. Both the single button
        /// and a double click feed the chosen order_no back into OnClickConfirm.
        /// </summary>
        bool ShowErrorList(Htmlayout.Window owner, IList errorList)
        {
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            TupleList buttons = new TupleList {
                {string.Empty, "选择出库单"},
            };
            errorWin = ErrorListWindow.Show(owner,
                new ErrorListParams 
                {
                    Title = "出库单信息列表",
                    Head = new TupleList { { "order_no", "出库单单号" }, { "error", "备注信息" }, { "name", "状态" } },
                    Rows = errorList,
                    Key = "order_no",
                    Buttons = buttons,
                    Click = (Htmlayout.Window self, string btn) => { ErrorListHandle(self, btn); },
                    DblClick = (Htmlayout.Window self, Element tr) => OnDblClickErrorList(self, tr),
                });
            return true;
        }

        /// <summary>
        /// The button id is not used. The selected row's order number goes into the order field and
        /// confirm runs again, which repeats the reuse check for that number when the option is on.
        /// </summary>
        void ErrorListHandle(Htmlayout.Window self, string btnId)
        {
            Element tr = self.Q("#error_list").SelectedRow();
            if (tr == null)
            {
                return;
            }
            string orderNo = tr.Field("order_no").Text;
            Q("#order_no").SetValue(orderNo, true);
            OnClickConfirm();
        }

        void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        /// <summary>
        /// Rows with an empty order number are ignored; otherwise this does the same as
        /// ErrorListHandle.
        /// </summary>
        private void OnDblClickErrorList(Htmlayout.Window self, Element tr)
        {
            string orderNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo))
            {
                return;
            }
            Q("#order_no").SetValue(orderNo, true);
            OnClickConfirm();
        }

        #endregion

        /// <summary>
        /// Checks, in order, that the packer is known and has a non-zero id, that a workstation is
        /// present when required, and that an order number was entered, and stops at the first
        /// failure with a warning. Then, in either single or batch mode, it registers and updates
        /// the counters, status, message and video.
        /// </summary>
        [MouseClick("#btn_confirm")]
        private void OnClickConfirm()
        {
            Employee employee = EmployeeModel.GetEmployee(packagerNo, EmployeeRole.PACKAGER);
            if (employee == null)
            {
                this.ShowErrorMsg("请扫描打包员", true, warningType);
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            int packagerId = employee.Id;
            if (packagerId == 0)
            {
                this.ShowErrorMsg("请扫描打包员", true, warningType);
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            if (operateTable && operateTableName == null)
            {
                this.ShowErrorMsg("请扫描操作台号", true, warningType);
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            string orderNo = Q("#order_no").StringValue.Trim();
            if (orderNo == String.Empty)
            {
                this.ShowErrorMsg("请扫描订单", true, warningType);
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // The order field is emptied before registering, so it is ready for the next scan
            // whether the call succeeds or throws.
            Q("#order_no").SetValue(String.Empty, true);
            if (!isDisplayPack)
            {
                // ToInteger turns the field text into the package id, for example "-1" when
                // nothing was chosen.
                packageId = Q("[field='package_id']").StringValue.ToInteger();
            }
            // Unless fixed pack is on, the choice resets to -1 after it is read, so each order
            // needs a new package pick. With fixed pack the same package stays for later orders.
            if (isFixedPack != true)
            {
                Q("[field='package_id']").SetValue(-1, true);
            }
            // When logistics numbers can be reused, the number is checked first. Any returned rows
            // are shown for the user to choose a stockout, and registration stops.
            if (reuseLogisticsNo)
            {
                IList errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", orderNo) ;
                if (ShowErrorList(this, errorList))
                {
                    return;
                }
                
            }
            // packagerId was already captured above, so this registration still uses the current
            // packer; only the next one needs a fresh scan.
            if (againReg)
            {
                //清空打包员编号，然后，让光标获取焦点
                Q("#packager_no").SetValue(String.Empty, true);
                packagerNo = string.Empty;
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0);
            }
            // Stays 0 when no stockout info is returned, and is passed as is to BeginRecordVideo.
            int stockoutId = 0;
            try
            {
                IDictionary<string, object> result = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getStockoutInfoByNo", orderNo);
                if (result != null)
                {
                    // Missing name, number or image fall back to "--", "--" and a default image so
                    // the display never shows blanks.
                    string logisticsName = result.GetValue("logisticsName", string.Empty).ToString();
                    if (logisticsName == null || string.Empty.Equals(logisticsName))
                    {
                        logisticsName = "--";
                    }
                    string stockoutNo = result.GetValue("stockoutNo", string.Empty).ToString();
                    if (stockoutNo == null || string.Empty.Equals(stockoutNo))
                    {
                        stockoutNo = "--";
                    }
                    string logisticsImg = result.GetValue("logisticsImage", string.Empty).ToString();
                    if (logisticsImg == null || string.Empty.Equals(logisticsImg))
                    {
                        logisticsImg = "zy.png";
                    }
                    stockoutId = result.GetValue("stockoutId", 0).ToInteger();

                    Q("#logistic_name").SetText(logisticsName);
                    Q("#stockout_no").SetText(stockoutNo);
                    Q("#logistics_img").SetAttr("src","../../theme/package/" + logisticsImg);
                }
                if (batchReg)
                {
                    // The counters are reset for each batch scan, so they describe only the
                    // current batch.
                    clearPackageNum();
                    using (DB.Protect(true, 180000))
                    {
                        int all = 0;
                        object re = DB.Call("wms.stockout.Sales.getPackagerNum", orderNo);
                        all = (int)re;
                        IList errorlist = (IList)DB.Call(
                            "wms.stockout.Sales.registerPackagerInPickOrder",
                            orderNo, packageId, packagerId, operateTableName, overReg, isConsign
                         );
                        // The abnormal count is the number of error rows and normal is the
                        // remainder; for example all 10 with 3 error rows shows 10, 7 and 3. When
                        // all is 0 the counters stay at the zeros set just above.
                        if (all > 0)
                        {
                            int abnormal = errorlist.Count;
                            int normal = all - abnormal;
                            setPackageNum(typeAllNum, all);
                            setPackageNum(typeNormalNum, normal);
                            setPackageNum(typeAbnormalNum, abnormal);
                        }
                        if (errorlist.Count > 0)
                        {
                            string html = string.Empty;
                            int rowIndex = 0;
                            // Rows are numbered from 1, and each row's order_id, order_no and
                            // error fill the four placeholders of the template in that order.
                            foreach (Row item in errorlist)
                            {
                                rowIndex++;
                                string html_1 = "<tr><td><div>{$1}</div></td><td><div>{$2}</div></td><td><div>{$3}</div></td><td><div>{$4}</div></td></tr>";
                                string html_2 = html_1
                                    .Replace("{$1}", rowIndex.ToString())
                                    .Replace("{$2}", item["order_id"].ToString())
                                    .Replace("{$3}", (string)item["order_no"])
                                    .Replace("{$4}", (string)item["error"]);
                                html += html_2;
                            }
                            Q("#tbody_error").SetHtml(html);
                        }
                        else
                        {
                            // With no error rows the whole batch counts as registered, and the
                            // error table gets its placeholder row back.
                            setPackageStatus(successPackage);
                            this.ShowErrorMsg("登记成功：" + orderNo, true, successType);
                            //初始化错误信息列表
                            string default_html = "<tr><td colspan=\"4\" style=\"text-align: center\"><div style=\"margin:0 auto\">暂无数据</div></td></tr>";
                            Q("#tbody_error").SetHtml(default_html);
                        }
                    }
                }
                else
                {
                    // The argument order differs from the batch call: overReg comes before
                    // operateTableName here.
                    DB.Exec("wms.stockout.Sales.registerPackager",
                            orderNo,
                            packageId,
                            packagerId,
                            overReg,
                            operateTableName,
                            isConsign
                        );
                    setPackageStatus(successPackage);
                    this.ShowErrorMsg("登记成功", true, successType);
                    // The counters are read back from their text and incremented; for example all
                    // 5 and normal 4 become 6 and 5.
                    setPackageNum(typeAllNum, getPackageNum(typeAllNum) + 1);
                    setPackageNum(typeNormalNum, getPackageNum(typeNormalNum) + 1);
                    Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                    if (isRecordVideo && isRecordVideoRight)
                    {
                        BeginRecordVideo(stockoutId);
                    }
                }
            }
            catch (DbException ex)
            {
                // Any DbException in the block, including the info lookup, counts as one failed
                // package. In batch mode, after the counters were cleared, this shows all 1 and
                // abnormal 1.
                setPackageNum(typeAllNum, getPackageNum(typeAllNum) + 1);
                setPackageNum(typeAbnormalNum, getPackageNum(typeAbnormalNum) + 1);
                setPackageStatus(failPackage);
                this.ShowErrorMsg(ex.Message, false, errorType);
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
            }
        }

        /// <summary>
        /// An empty code shows a message and refocuses the field. An unknown or non-packer code
        /// clears both the field and packagerNo. On success the field shows the employee's short
        /// name while packagerNo keeps the typed code, so confirm looks up by code.
        /// </summary>
        [Click("#btn_packager_check")]
        private void OnInputPackagerComplete()
        {
            packagerNo = Q("#packager_no").StringValue;
            if (string.IsNullOrEmpty(packagerNo))
            {
                this.ShowErrorMsg("打包员工号为空，请重试！", true, successType);
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0);
                packagerNo = string.Empty;
                return;
            }
            Employee employee = EmployeeModel.GetEmployee(packagerNo, EmployeeRole.PACKAGER);
            if (employee == null)
            {
                this.ShowErrorMsg("该员工不是打包员 或者 该打包员在系统中不存在！", true, warningType);
                Q("#packager_no").SetValue(string.Empty, true);
                packagerNo = string.Empty;
                return;
            }
            Q("#packager_no").SetValue(employee.ShortName, true);
            // Focus moves to the workstation input when one is still needed, otherwise to the
            // order input.
            if (operateTable && operateTableName == null)
            {
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0);
            }
            else
            {
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
            }
        }

        /// <summary>
        /// The input is trimmed, and a blank value is stored as null, which keeps OnClickConfirm's
        /// workstation check failing.
        /// </summary>
        [Click("#btn_operate_table")]
        private void OnBtnOperateTable()
        {
            operateTableName = Q("#edt_operate_table").StringValue.Trim();
            if (operateTableName == string.Empty)
            {
                operateTableName = null;
                Q("#edt_operate_table").SetState(ElementState.STATE_FOCUS, 0);
                this.ShowErrorMsg("操作台号为空，请重新扫描/输入", false, warningType);
                return;
            }
            Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
        }

        /// <summary>
        /// Clears only the text. operateTableName keeps its value until the workstation button is
        /// pressed again.
        /// </summary>
        [MouseDblClick("#operate_table")]
        private void OnInputOperatorDblComplete()
        {
            Q("#edt_operate_table").SetValue(String.Empty, true);
        }

        /// <summary>
        /// In scan-pack mode without fixed pack, it looks up the order to preselect its package
        /// (skipped in batch mode) and then waits for a barcode or a manual pick instead of
        /// registering. Otherwise it optionally shows the recommended package name and calls
        /// OnClickConfirm, which reads the order number still left in the field.
        /// </summary>
        [Click("#btn_towards")]
        void OnScanOrderNo()
        {
            if (isScanPack && !isFixedPack)
            {
                string orderNo = Q("#order_no").StringValue.Trim();
                if (orderNo == String.Empty)
                {
                    ShowErrorMsg("请扫描物流单号或出库单号", false, warningType);
                    Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }
                if (!batchReg)
                {
                    try
                    {
                        String single_order = orderNo.ToString();
                        Row result = DB.Row("wms.stockout.Sales.getTrade", single_order, ScanOperation.FREE);
                        Q("#package_list").SetValue(result["package_id"].ToInteger(), true);
                    }
                    catch (DbException ex)
                    {
                        // A failed lookup clears the order number so the next scan starts clean,
                        // and the method returns before any registration.
                        Q("#order_no").SetValue(string.Empty, true);
                        Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                        this.ShowErrorMsg(ex.Message, false, errorType);
                        return;
                    }
                }
                if (isPackageBarcode)
                {
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                }
                else
                {
                    this.ShowErrorMsg("请选择包装物并点确定", false, warningType);
                }
            }
            else
            {
                if (isDisplayPack)
                {
                    string orderNo = Q("#order_no").StringValue.Trim();
                    if (orderNo == String.Empty)
                    {
                        ShowErrorMsg("请扫描物流单号或出库单号", false, warningType);
                        Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                        return;
                    }
                    try
                    {
                        String single_order = orderNo.ToString();
                        Row result = DB.Row("wms.stockout.Sales.getTrade", single_order, ScanOperation.FREE);
                        Q("#recommend_package").SetValue(result["package_name"].ToString(), true);
                    }
                    catch (DbException ex)
                    {
                        Q("#order_no").SetValue(string.Empty, true);
                        Q("#order_no").SetState(ElementState.STATE_FOCUS, 0);
                        this.ShowErrorMsg(ex.Message, false, errorType);
                        return;
                    }
                }
                OnClickConfirm();
            }
        }

        /// <summary>
        /// Empties every edit element and re-enables the packer input. It also resets packagerNo,
        /// the package choice and operateTableName, so the next confirm requires a new packer and,
        /// if enabled, a new workstation.
        /// </summary>
        [MouseClick("#btn_reset")]
        void OnClickReset()
        {
            this.ForEach(e => { e.SetValue(string.Empty, true); }, "edit");
            Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0);
            packagerNo = string.Empty;
            Q("[field='package_id']").SetValue(-1, true);
            Q("#recommend_package").SetValue(string.Empty, true);
            Q("#edt_operate_table").Clear(true);
            Q("#packager_no").SetState(0, ElementState.STATE_DISABLED).Clear(true);
            Q("#packager").SetAttr("title", string.Empty);
            Q("#operate_table").SetAttr("title", string.Empty);
            operateTableName = null;
        }

        /// <summary>
        /// type picks the banner colours and icon; a type matching none of the three keeps the
        /// previous styling. issucess only picks the sound, so a warning passed with true plays
        /// "s".
        /// </summary>
        private void ShowErrorMsg(string errMsg, bool issucess, int type)
        {
            if (type == successType)
            {
                Q("#show_message_div").SetStyleAttr("background", "#F6FFED").SetStyleAttr("border", "2px solid #ACE481");
                Q("#message_type").SetAttr("src", "../../theme/package/message_success.png");
            }
            else if (type == warningType)
            {
                Q("#show_message_div").SetStyleAttr("background", "#FFFBE6").SetStyleAttr("border", "2px solid #FFE58F");
                Q("#message_type").SetAttr("src", "../../theme/package/message_warning.png");
            }
            else if (type == errorType)
            {
                Q("#show_message_div").SetStyleAttr("background", "#FFF2F0").SetStyleAttr("border", "2px solid #FFCCC7");
                Q("#message_type").SetAttr("src", "../../theme/package/message_error.png");
            }
            if (issucess)
            {
                if (audio != null)
                {
                    audio.Play("s");
                }
            }
            else
            if (audio != null)
            {
                audio.Play("f");
            }
            Q("#message_info").SetText(errMsg);
            Q("#show_message_div").SetStyleAttr("display", "block");
            // The banner hides 5000 ms after each message. The timer id is queued so that
            // OnWindowClosing can cancel it.
            int timerId = Window.SetTimeout(delegate
            {
                closeMessageDiv();
                // Each firing removes one queued id, keeping the queue length equal to the number
                // of timeouts not yet run.
                queue.Dequeue();
            }, 5000, false);
            queue.Enqueue(timerId);
        }

        [MouseClick("#message_close")]
        void closeMessageDiv()
        {
            Q("#show_message_div").SetStyleAttr("display", "none");
        }

        /// <summary>
        /// Does nothing unless the ranking panel is on. It asks for today's totals from midnight,
        /// built as "yyyy-MM-dd 00:00:00", with the warehouse and employee filter saved by the
        /// ranking settings (defaults 0 and empty).
        /// </summary>
        void initPerform()
        {
            if (!isShowPackRank)
            {
                return;
            }
            DateTime now = Session.Now;
            string consignTime = now.ToString("yyyy-MM-dd");
            consignTime = consignTime + " 00:00:00";
            int warehouseId = LDB.Cfg.Get("rank_packager_warehouse_list", 0);
            string employeeIds = LDB.Cfg.Get("rank_packager_filter_employee", "");

            //包装 业务代码，功能项 Id
            string function_ids = "101";

            var args = new Dictionary<string, object>();
            args.Add("consignTime", consignTime);
            args.Add("warehouse_id", warehouseId);
            args.Add("function_ids", function_ids);
            args.Add("function_employee_ids", employeeIds);

            IList result = (IList)DB.Call("statistic.LiveViewStatistic.packagePerformance", args);

            // The first three rows get medal images and later rows their number, so row 4 shows
            // "4". An empty result swaps in the alternate body instead.
            if (result.Count > 0)
            {
                Q("#tbody_rank").SetStyleAttr("display", "block");
                Q("#tbody_rank1").SetStyleAttr("display", "none");
                string html = string.Empty;
                int rowIndex = 0;
                foreach (Row item in result)
                {
                    rowIndex++;
                    string html_1 = "<tr><td><div>{$1}</div></td><td><div>{$2}</div></td><td><div>{$3}</div></td><td><div>{$4}</div></td></tr>";
                    string rankData;
                    if (rowIndex == 1)
                    {
                        rankData = "<img src='../../theme/package/first.png' />";
                    }
                    else if (rowIndex == 2)
                    {
                        rankData = "<img src='../../theme/package/second.png' />";
                    }
                    else if (rowIndex == 3)
                    {
                        rankData = "<img src='../../theme/package/third.png' />";
                    }
                    else
                    {
                        rankData = rowIndex.ToString();
                    }
                    string html_2 = html_1
                    .Replace("{$1}", rankData)
                    .Replace("{$2}", item["packager_id"].ToString())
                    .Replace("{$3}", item["total_goods_count"].ToString())
                    .Replace("{$4}", item["trade_count"].ToString());
                    html += html_2;
                }
                Q("#tbody_rank").SetHtml(html);
            }
            else
            {
                Q("#tbody_rank").SetStyleAttr("display", "none");
                Q("#tbody_rank1").SetStyleAttr("display", "block");
            }
        }

        /// <summary>
        /// The counters exist only as element text; an unknown type changes nothing.
        /// </summary>
        void setPackageNum(int type, int count)
        {
            if (type == typeAllNum)
            {
                Q("#all_package_num").SetText(count);
            }
            else if (type == typeNormalNum)
            {
                Q("#normal_package_num").SetText(count);
            }
            else if (type == typeAbnormalNum)
            {
                Q("#abnormal_package_num").SetText(count);
            }
        }

        /// <summary>
        /// Parses the counter text back into a number; an unknown type returns 0.
        /// </summary>
        int getPackageNum(int type)
        {
            int countNum = 0;
            if (type == typeAllNum)
            {
                countNum = Q("#all_package_num").GetText().ToInteger();
            }
            else if (type == typeNormalNum)
            {
                countNum = Q("#normal_package_num").GetText().ToInteger();
            }
            else if (type == typeAbnormalNum)
            {
                countNum = Q("#abnormal_package_num").GetText().ToInteger();
            }
            return countNum;
        }

        /// <summary>
        /// Also bound to the clear button, and called by batchRegistOperation and before each batch
        /// registration.
        /// </summary>
        [MouseClick("#clear_package")]
        void clearPackageNum()
        {
            Q("#all_package_num").SetText(0);
            Q("#normal_package_num").SetText(0);
            Q("#abnormal_package_num").SetText(0);
        }

        /// <summary>
        /// The ranking is refreshed only when the settings dialog returns 1.
        /// </summary>
        [MouseClick("#rank_setting_btn")]
        void OnClickSetting()
        {
            int ret = DoModal<RankSettingWindow, int>();
            if (ret != 1)
                return;
            initPerform();
        }

        /// <summary>
        /// The class attribute is removed before the new one is set, so exactly one status class
        /// remains. An unknown code leaves the status unchanged.
        /// </summary>
        void setPackageStatus(int statusType)
        {
            if (statusType == successPackage)
            {
                Q("#package_status").SetAttr("src", "../../theme/package/green_point.png");
                Q("#package_message").SetText("登记成功");
                Q("#package_message").RemoveAttr("class");
                Q("#package_message").SetAttr("class", "success_package");
            }
            else if (statusType == failPackage)
            {
                Q("#package_status").SetAttr("src", "../../theme/package/red_point.png");
                Q("#package_message").SetText("登记失败");
                Q("#package_message").RemoveAttr("class");
                Q("#package_message").SetAttr("class", "fail_package");
            }
            else if (statusType == nonePackage)
            {
                Q("#package_status").SetAttr("src", "../../theme/package/none_point.png");
                Q("#package_message").SetText("暂无");
                Q("#package_message").RemoveAttr("class");
                Q("#package_message").SetAttr("class", "default_package");
            }
        }
    }
}
