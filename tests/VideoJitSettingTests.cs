/*
 * Each test feeds HostRunner.Run a data file and a script of UI commands, then asserts on the text
 * transcript it returns. The data file holds canned server replies under 'calls', host-service
 * returns under 'returns' and stored local config under 'local'. The transcript tags each event:
 * CALL for server calls, HOST for host services, CAMERA for recorder actions, plus ALERT, CONFIRM
 * with its answer, OPEN/CLOSE of windows and element dumps. Multi-line expected fragments pin the
 * order of events, not just their presence. "answer no" answers only the next confirm; every later
 * confirm in these transcripts shows "-> yes".
 */
using Xunit;

// Video settings (setting/video), JIT settings (setting/jit) and stock alarm / activity sales volume settings (setting/stock).
public class VideoJitSettingTests
{
    // Data files are written with ' for " to keep them readable.

    [Fact]
    public void VideoSettingsPickTheCameraAndSaveWithoutUpload()
    {
        // Two dialog runs share one script: the first answers no at save and only closes, and the
        // second sets preset 1 and saves with the confirm answered yes.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'config': [{'key': 'video_device_id', 'value': '2'}, {'key': 'video_resolution', 'value': '1'}]},
            'returns': {'FtpService.GetCurPath': '/tmp/video', 'VideoService.GetVideoDeviceList': [{'id': 1, 'name': 'Cam A'}, {'id': 2, 'name': 'Cam B'}],
              'VideoService.GetVideoResolutionList': [{'id': 0, 'name': '640x480'}, {'id': 1, 'name': '1280x720'}], 'VideoService.SetVideoResolution': true}}"),
            "open VideoConfigWindow", "dump #video_tmp_path", "answer no", "click #btn_save", "open VideoConfigWindow", "set #video_encode_preset 1", "click #btn_save", "quit");
        // The leading newline makes this match only a transcript line that begins with ERROR; the
        // other tests open with the same guard.
        Assert.DoesNotContain("\nERROR", output);
        // The stored device (2nd) and resolution open the camera, previewed at 384x288.
        Assert.Contains("HOST VideoService.SetVideoDevice [\"Cam B\"]\nHOST VideoService.GetVideoResolutionList []\nHOST VideoService.SetVideoResolution [1]\nHOST VideoService.StartVideo []", output);
        // The dumped path is the value returned by FtpService.GetCurPath.
        Assert.Contains("span#video_tmp_path \"/tmp/video\"", output);
        // Not uploading is asked for; refused, nothing is stored but the dialog still ends.
        Assert.Contains("CONFIRM 录制的视频将保存在本地，不上传到服务器，确定吗？ -> no\nCLOSE VideoConfigWindow\n", output);
        // After the confirmed save, the host calls run in this exact order, and the upload server
        // is changed with zero and empty arguments.
        Assert.Contains("-> yes\nHOST VideoService.VideoSetPreset [1]\nHOST VideoService.VideoSetFps [999]\nHOST VideoService.StopPreviewVideo []\nHOST VideoService.VideoSetIsWorking []\nHOST FtpService.ChangeUploadServer [0,\"\",\"\",\"\",0]", output);
    }

    [Fact]
    public void HikvisionPlanListsChannelsOfTheStoredServerAndReportsARefusedPreview()
    {
        // sys_video_plan '1' selects this plan, and the stored video_server_id 3 matches the
        // listed server with id 3.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.get [\'sys_video_plan\']': {'value': '1'},
            'setting.Video.queryVideoServer': [{'id': 3, 'name': 'NVR'}]}, 'local': {'config': [{'key': 'video_server_id', 'value': '3'}]}}"),
            "open VideoConfigWindow", "dump #channel", "click #btn_preview", "dump #video_msg", "dump #video_tmp_path_hiv", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // With no folder stored, the recordings go to the program's path: the program's directory.
        Assert.Contains("span#video_tmp_path_hiv \"" + HostRunner.Root + "/\"", output);
        // The recorder is connected before its channels are listed.
        Assert.Contains("CAMERA 3 connect\nCAMERA 3 channels", output);
        // The channel list starts on option 0, which is checked, so no channel is chosen.
        Assert.Contains("option[value=0] {checked} \"无\"", output);
        // Clicking preview on this channel gives a message in the span instead of an alert.
        Assert.Contains("span#video_msg \"此摄像头不支持预览\"", output);
        Assert.Contains("CLOSE VideoConfigWindow", output);
    }

    // Closed without saving, the dialog logs out of each recorder it connected to.
    [Fact]
    public void HikvisionPlanClosedUnsavedLogsOutOfEachRecorderItConnectedTo()
    {
        // Switching the server to 4 connects that recorder as well, so two recorders are open when
        // the dialog closes.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.get [\'sys_video_plan\']': {'value': '1'},
            'setting.Video.queryVideoServer': [{'id': 3, 'name': 'NVR'}, {'id': 4, 'name': 'NVR2'}]}, 'local': {'config': [{'key': 'video_server_id', 'value': '3'}]}}"),
            "open VideoConfigWindow", "set #hik_server_id 4", "close", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CAMERA 4 connect", output);
        // Logouts follow the order in which the recorders were connected, and both finish before
        // the window closes.
        Assert.Contains("CAMERA 3 logout\nCAMERA 4 logout\nCLOSE VideoConfigWindow", output);
    }

    [Fact]
    public void VideoServersAreAddedAndChanged()
    {
        // Change is clicked once with no row checked, then again on row 2. The edit loads the full
        // record, password included, through queryVideoServerOne.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Video.queryVideoServer': [{'rec_id': 2, 'name': 'S2', 'host': '127.0.0.1', 'port': 21, 'user': 'u'}],
            'setting.Video.queryVideoServerOne': {'name': 'S2', 'host': '127.0.0.1', 'port': 21, 'user': 'u', 'password': 'p'},
            'setting.Video.create': {'json_value': '5'}}}"),
            "open VideoServerManageWindow", "click #btn_chg", "check #video_server_list>tr[rec_id=2]", "click #btn_chg", "set [field=port] 2121", "click #btn_save",
            "click #btn_add", "click #btn_save", "set [field=name] S3", "set [field=host] 127.0.0.1", "set [field=port] 21", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // This is the alert from the first change click, when no row was checked.
        Assert.Contains("ALERT 请选择服务器", output);
        // The update argument is a JSON string: the typed port goes out as the string "2121" and
        // server_id as the number 2. The edit window closes with 1 and the list is queried again.
        Assert.Contains("CALL setting.Video.update [\"{\\\"name\\\":\\\"S2\\\",\\\"host\\\":\\\"127.0.0.1\\\",\\\"port\\\":\\\"2121\\\",\\\"user\\\":\\\"u\\\",\\\"password\\\":\\\"p\\\",\\\"server_id\\\":2}\"]\nCLOSE VideoServerEditWindow 1\nCALL setting.Video.queryVideoServer", output);
        // A server without its required fields is refused before anything is sent.
        Assert.Contains("INVALID input[type=text][field=name][required]", output);
        // Only the filled-in save reaches create, so the empty save sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Video.create"));
    }

    [Fact]
    public void SubtitlesSaveTheirSwitchesAndHideTheStockoutNumberForRefunds()
    {
        // Row 4 starts with order_type 2 and subtitle stockout_no, and is then switched to
        // order_type 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Video.queryHikVideoSubtitle': [{'rec_id': 4, 'order_type': 2, 'subtitle': 'stockout_no', 'show_position': 1, 'is_disabled': 0}]}}"),
            "open VideoSubtitleSettingWindow", "set #show_subtitle_list>tr[rec_id=4]>td>[field=order_type] 1", "dump #show_subtitle_list>tr[rec_id=4]>td>[field=subtitle]",
            "click #btn_save", "click #open_other_subtitle_show", "click #btn_save",
            "check #show_subtitle_list>tr[rec_id=4]", "click #btn_delete", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A refund row can't show the stockout number: it falls back to the logistics number.
        Assert.Contains("select[field=subtitle] = logistics_no", output);
        Assert.Contains("option[value=stockout_no] (display:none)", output);
        // A changed row needs the camera's picture size; without a camera nothing is written.
        Assert.Contains("CAMERA 0 image-parameter\nCALL setting.Video.queryHikVideoSubtitle", output);
        // Clicking the other-subtitle switch stores 1 under the "system" class right after the
        // subtitle save.
        Assert.Contains("CALL setting.Video.insertOrUpdateHikVideoSubtitle [\"[]\"]\nCALL setting.SysSetting.set [\"open_other_subtitle_show\",1,\"system\"]", output);
        // The checked row ids go out as a JSON array string, "[4]".
        Assert.Contains("CALL setting.Video.deleteHikVideoSubtitle [\"[4]\"]", output);
    }

    [Fact]
    public void CameraDemoNeedsAChannelBeforePlaybackOrPreview()
    {
        // Empty data gives no canned replies, so the demo runs on recorder 0 with no channel
        // chosen.
        var output = HostRunner.Run("{}", "open HaikDemoWindow", "click #btn_show_channel", "click #btn_playback", "click #btn_preview", "click #btn_stop_playback",
            "open PlaybackVedioWindow", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CAMERA 0 channels\nALERT 显示成功", output);
        // Playback and preview each refuse without a channel, which makes two alerts.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请选择通道"));
        // Stopping playback needs no channel.
        Assert.Contains("CAMERA 0 stop-playback\nALERT 停止回放成功", output);
        Assert.Contains("OPEN PlaybackVedioWindow", output);
    }

    [Fact]
    public void CameraDemoLogsInToTheCameraThatTheSettingsName()
    {
        // The login takes the stored IP, user and port and passes them in that order.
        var output = HostRunner.Run(HostRunner.Json("{'local': {'config': [{'key': 'hikvision_demo_ip', 'value': '127.0.0.1'}, " +
            "{'key': 'hikvision_demo_user', 'value': 'amy'}, {'key': 'hikvision_demo_port', 'value': '8001'}]}}"), "open HaikDemoWindow", "click #btn_login", "quit");
        Assert.Contains("CAMERA 0 login 127.0.0.1 amy 8001", output);
    }

    /// <summary>
    /// Canned replies shared by the JIT tests. auto_create_pick starts at '1', and the check config
    /// starts with eat_mode 1 at 09:00. Inner quotes are written \' so they stay escaped inside the
    /// outer JSON string value.
    /// </summary>
    const string JitCfg = "'setting.SysSetting.getBatch': {'json_value': '{\\'jit_order_auto_create_pick\\':\\'1\\'}'}, " +
        "'setting.SysSetting.get [\\'jit_order_auto_check_config\\']': {'value': '{\\'eat_set\\':true,\\'eat_mode\\':1,\\'eat_value\\':\\'09:00\\'}'}";

    [Fact]
    public void JitOrderAutomationOpensFromTheSystemConfigurationAndChecksItsTimes()
    {
        // The script makes three saves: mode 2 at 10:00 (refused), two overlapping ranges
        // (refused), and touching ranges with the create-pick switch toggled (accepted).
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + JitCfg + "}}"),
            "open SysConfigWindow", "click #btn_jit_order_automate_config", "dump [field=eat_value]",
            "set [field=eat_mode] 2", "set [field=eat_value] 10:00", "click #btn_save", "set [field=eat_value] 16:00",
            "check [field=cst_set1]", "set [field=cst_f1] 08:00", "set [field=cst_t1] 12:00", "check [field=cst_set2]", "set [field=cst_f2] 11:00", "set [field=cst_t2] 14:00",
            "click #btn_save", "set [field=cst_f2] 12:00", "click [key=jit_order_auto_create_pick]", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The automation dialog opens modal from the system configuration window.
        Assert.Contains("OPEN JitOrderAutomateConfigWindow modal", output);
        // The dialog shows the stored eat_value before anything is changed.
        Assert.Contains("[field=eat_value] = 09:00", output);
        // Air freight (2) allows no 10:00 arrival; ranges 08-12 and 11-14 overlap, 08-12 and 12-14 only touch.
        Assert.Contains("ALERT 唯品会预计到货时间限制", output);
        Assert.Contains("ALERT 发货时间判断区间1和区间2不能有交集", output);
        // Only the accepted save writes. It stores the config JSON with the last values (mode 2,
        // 16:00, 08-12 and 12-14), then create_pick flipped from the stored '1' to "0", then
        // closes with 1.
        Assert.Contains("CALL setting.SysSetting.set [\"jit_order_auto_check_config\",\"{\\\"eat_set\\\":true,\\\"eat_mode\\\":2,\\\"eat_value\\\":\\\"16:00\\\",\\\"cst_set1\\\":true,\\\"cst_f1\\\":\\\"08:00\\\",\\\"cst_t1\\\":\\\"12:00\\\",\\\"cst_set2\\\":true,\\\"cst_f2\\\":\\\"12:00\\\",\\\"cst_t2\\\":\\\"14:00\\\"}\",\"system\"]\nCALL setting.SysSetting.set [\"jit_order_auto_create_pick\",\"0\",\"system\"]\nCLOSE JitOrderAutomateConfigWindow 1", output);
    }

    [Fact]
    public void JitRefundWarehouseSavesTheGlobalWarehouseWithOldAndNewNames()
    {
        // The stored warehouse is 2 (南仓) and the user picks 1 (北仓).
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.SysSetting.get [\'jit_refund_stockin_warehouse\']': {'value': '2'},
            'setting.Warehouse.mine': [{'id': 1, 'name': '北仓'}, {'id': 2, 'name': '南仓'}]}}"),
            "open SysConfigWindow", "click #jit_refund_stockin_warehouse_setting", "click [key=jit_refund_stockin_warehouse] option[value=1]", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN JitRefundStockinWarehouseSetting modal", output);
        // The value saved is new id;old name;new name, so choosing 1 over 2 gives "1;南仓;北仓". The
        // success alert comes before the close.
        Assert.Contains("CALL setting.SysSetting.set [\"jit_refund_stockin_warehouse\",\"1;南仓;北仓\",\"system\"]\nALERT 保存成功！\nCLOSE JitRefundStockinWarehouseSetting 1", output);
    }

    [Fact]
    public void JitRefundWarehouseStrategiesAreEditedAddedAndDeleted()
    {
        // The script runs an edit of row 5 (with modify first clicked with nothing checked), an
        // add saved three times, and two delete clicks with the first confirm refused.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitPo.queryRefundStockinWarehouseConfig': [{'rec_id': 5, 'coop_no': 'C9', 'refund_type_list': '1'}],
            'sales.jit.JitPo.queryCoopNo': [{'id': 9, 'coop_no': 'C9'}], 'setting.Warehouse.mine': [{'id': 1, 'name': '北仓'}],
            'sales.jit.JitPo.getRefundStockinWarehouseConfig': {'rec_id': 5, 'coop_id': 9, 'refund_type_list': '1', 'warehouse_id': 1, 'remark': 'old'}}}"),
            "open JitRefundStockinWarehouseSetting 1", "click #btn_modify", "check #jit_refund_stockin_warehouse_config>tr[rec_id=5]", "click #btn_modify",
            "set [field=remark] hello", "click #btn_save",
            "click #btn_add", "click #btn_save", "set [field=refund_type_list] 2", "set [field=remark] " + new string('x', 101), "click #btn_save",
            "set [field=remark] ", "click #btn_save",
            "check #jit_refund_stockin_warehouse_config>tr[rec_id=5]", "answer no", "click #btn_delete", "click #btn_delete", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // This alert comes from modify clicked with no row checked.
        Assert.Contains("ALERT 未选中策略!", output);
        // The edited row is sent with its id and the cooperation's number from the dropdown's caption.
        Assert.Contains("CALL sales.jit.JitPo.editRefundStockinWarehouseConfig [\"{\\\"coop_id\\\":\\\"9\\\",\\\"refund_type_list\\\":\\\"1\\\",\\\"warehouse_id\\\":\\\"1\\\",\\\"remark\\\":\\\"hello\\\",\\\"rec_id\\\":5,\\\"coop_no\\\":\\\"C9\\\"}\"]", output);
        // After the edit window closes with 1, the edited row is fetched again by its id, "[5]".
        Assert.Contains("CLOSE JitRefundStockinWarehouseSettingEdit 1\nCALL sales.jit.JitPo.getRefundStockinWarehouseConfig [\"[5]\"]", output);
        // The first add save has no refund type.
        Assert.Contains("ALERT 请设置退货类型！", output);
        // A remark of 101 characters is over the 100 limit.
        Assert.Contains("ALERT 备注不能超过100个字符", output);
        // A new strategy goes out with rec_id 0 and an empty coop_no, and fields never set
        // (coop_id, warehouse_id) are absent from the JSON.
        Assert.Contains("CALL sales.jit.JitPo.editRefundStockinWarehouseConfig [\"{\\\"refund_type_list\\\":\\\"2\\\",\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":0,\\\"coop_no\\\":\\\"\\\"}\"]", output);
        Assert.Contains("CONFIRM 确定删除选定的策略吗？ -> no\n> click #btn_delete\nCONFIRM 确定删除选定的策略吗？ -> yes\nCALL sales.jit.JitPo.deleteRefundStockinWarehouseConfig [\"[5]\"]", output);
        // Only the confirmed second click deletes.
        Assert.Equal(1, HostRunner.Count(output, "CALL sales.jit.JitPo.deleteRefundStockinWarehouseConfig"));
    }

    [Fact]
    public void ActivitySalesVolumeListsByDateAndChangesABrandRule()
    {
        // The activity window is reached through the alarm window's fifth step. Its list row 3 and
        // brand row 8 share the date 2026-11-11.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.ActivitySales.query': [{'rec_id': 3, 'event_date': '2026-11-11', 'shop_name': 'S1', 'salse_ratio': '1.5'}],
            'setting.ActivitySales.queryBrand': [{'rec_id': 8, 'event_date': '2026-11-11', 'shop_name': 'S1', 'brand_name': 'B1', 'salse_ratio': '2'}]}}"),
            "open AlarmStockSettingWindow", "click #step5", "set #radio_type_value 3", "click #btn_search",
            "check #salse_activity_list>tr[rec_id=3]", "click #salse_activity_list>tr[rec_id=3]", "click #bottom_tabs [panel=salse_activity_brand]",
            "check #salse_activity_brand_list>tr[rec_id=8]", "click #btn_edit", "dump #biaoti", "set [field=salse_ratio] ", "click #btn_save",
            "set [field=salse_ratio] 2.5", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The alarm settings' fifth step opens the activity rules.
        Assert.Contains("> click #step5\nOPEN ActivitySalesVolumeWindow", output);
        // The chosen target type goes out inside a JSON string.
        Assert.Contains("CALL setting.ActivitySales.query [\"{\\\"target_type\\\":\\\"3\\\"}\"]", output);
        // Clicking list row 3 queries its shops by the row's event date.
        Assert.Contains("CALL setting.ActivitySales.queryShop [\"2026-11-11\"]", output);
        // Opening the brand tab queries brands by the same date.
        Assert.Contains("CALL setting.ActivitySales.queryBrand [\"2026-11-11\"]", output);
        // Editing a brand row labels the dialog 品牌： and shows the label disabled.
        Assert.Contains("span#biaoti {disabled} \"品牌：\"", output);
        // An empty ratio is refused before any call.
        Assert.Contains("ALERT 占比不能为空！", output);
        // Unlike the other calls, update gets an object rather than a JSON string. It carries
        // rec_id 8, then the success alert, the close with 1 and a fresh brand query, in that
        // order.
        Assert.Contains("CALL setting.ActivitySales.update [{\"salse_ratio\":\"2.5\",\"is_ignore\":0,\"ignore_use_day\":\"0\",\"rec_id\":8}]\nALERT 保存成功！\nCLOSE ActivitySalesVolumeChangeWindow 1\nCALL setting.ActivitySales.queryBrand", output);
    }

    [Fact]
    public void NewActivitySalesVolumeRuleRefusesARepeatedBrand()
    {
        // Rows of the new-rule table are addressed by position through this selector.
        const string r = "#sales_volume_radio_list>tr";
        // Row 2 takes brands 5 and 6 at ratio 2, and row 3 takes brand 6 again at ratio 3, so the
        // first save is refused. Changing row 3 to 7 lets the second save through.
        var output = HostRunner.Run("{}",
            "open ActivitySalesVolumeNewWindow", "set [field=event_date] 2026-11-11", "set [field=event_end_date] 2026-11-12", "set #radio_type_value 2", "click #btn_add_new",
            "set " + r + ":nth-child(2)>td>[field=id] 5,6", "set " + r + ":nth-child(2)>td>[field=radio] 2",
            "set " + r + ":nth-child(3)>td>[field=id] 6", "set " + r + ":nth-child(3)>td>[field=radio] 3", "click #btn_save",
            "set " + r + ":nth-child(3)>td>[field=id] 7", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 品牌重复选中，请检查!", output);
        // Each brand of a row gets its own rule with the row's ratio.
        Assert.Contains("CALL setting.ActivitySales.create [\"2026-11-11\",\"2026-11-12\",\"[{\\\"is_ignore\\\":false,\\\"salse_ratio\\\":2.0,\\\"target_id\\\":\\\"5\\\",\\\"ignore_use_day\\\":0,\\\"target_type\\\":2,\\\"shop_id\\\":0},{\\\"is_ignore\\\":false,\\\"salse_ratio\\\":2.0,\\\"target_id\\\":\\\"6\\\",", output);
        // Row 3's brand 7 is sent in the same create as row 2's brands.
        Assert.Contains("\\\"target_id\\\":\\\"7\\\"", output);
        // One create means the refused save sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.ActivitySales.create"));
    }

    /// <summary>
    /// Thirteen stored global keys: weights 50/30/20, days 7 to 15, cycle 30 with 2 high and 2 low
    /// days dropped, and a rate of 1.2 over 30 days.
    /// </summary>
    const string Alarm = @"{'calls': {'setting.SysSetting.queryByClass': [{'key':'purchase_fixrate_type','value':'1'},{'key':'alarm_stock_type','value':'2'},
        {'key':'purchase_fixrate_value','value':'1.2'},{'key':'purchase_fixrate_add_value','value':'20'},{'key':'purchase_fixrate_cycle','value':'30'},
        {'key':'alarm_stock_days','value':'7'},{'key':'alarm_stock_days_upper','value':'15'},{'key':'alarm_stock_cycle_days','value':'30'},
        {'key':'alarm_stock_max_days','value':'2'},{'key':'alarm_stock_min_days','value':'2'},{'key':'alarm_stock_num7_weight','value':'50'},
        {'key':'alarm_stock_num14_weight','value':'30'},{'key':'alarm_stock_num30_weight','value':'20'}], 'wms.StockSpec.refreshAlarmStock': {'json_value': '\'ok\''}}}";

    [Fact]
    public void AlarmStockGlobalSettingsAreCheckedSavedAndApplied()
    {
        // Three saves fail one check each before max_days 2 lets a save through. The script then
        // applies to all brands, refreshes, and saves on step 3 with no brand.
        var output = HostRunner.Run(HostRunner.Json(Alarm),
            "open AlarmStockSettingWindow", "dump #char_Z", "click #btn_save", "set #all_alarm_stock_days_upper 7", "click #btn_save",
            "set #all_alarm_stock_days_upper 14", "set #all_alarm_stock_num30_weight 25", "click #btn_save",
            "set #all_alarm_stock_max_days 28", "set #all_alarm_stock_num30_weight 20", "click #btn_save", "set #all_alarm_stock_max_days 2", "click #btn_save",
            "click #btn_save_brand", "click #btn_refresh_alarm", "click #step3", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Z = Y^N: 1.2 a month is 1.2^(1/30) a day, over 15 days.
        Assert.Contains("span#char_Z \"1.0955\"", output);
        // An upper limit of 7 equals the lower limit of 7, so it is refused.
        Assert.Contains("ALERT 警戒天数上限需大于警戒天数下限", output);
        // Weights 50+30+25 make 105.
        Assert.Contains("ALERT 销量权重相加需等于100%", output);
        // A 30-day cycle is not greater than 28+2 = 30.
        Assert.Contains("ALERT 计算周期天数需大于去掉的最高天数与去掉的最低天数之和", output);
        // Every global key is written without its all_ prefix, once.
        Assert.Contains("CALL setting.SysSetting.set [\"alarm_stock_days_upper\",\"14\",\"alarm_stock\"]", output);
        // alarm_stock_type is written last, right before the success alert.
        Assert.Contains("CALL setting.SysSetting.set [\"alarm_stock_type\",\"2\",\"alarm_stock\"]\nALERT 保存成功", output);
        // Thirteen matches the thirteen keys in Alarm.
        Assert.Equal(13, HostRunner.Count(output, "CALL setting.SysSetting.set"));
        // The apply-to-brands confirm, answered yes, sends the class name "brand".
        Assert.Contains("CONFIRM 是否保存设置并应用到全部品牌 -> yes\nCALL wms.StockSpec.applyDefaultSetting [\"brand\"]", output);
        // The refresh call's reply is followed by the started alert.
        Assert.Contains("CALL wms.StockSpec.refreshAlarmStock []\nALERT 已经开始刷新请等待完成提示", output);
        // Saving on step 3 with no brand checked gives this alert.
        Assert.Contains("ALERT 请选择品牌", output);
    }

    [Fact]
    public void BrandAlarmDialogChecksWeightsAndSavesWithOrWithoutRefresh()
    {
        // Open arguments: the brand name shown, the brand ids, the alarm type, and days 7 to 14.
        const string open = "open AlarmBrandSettingWindow {\"flag\":1,\"name\":\"B\",\"ids\":[1,2],\"alarmType\":2,\"alarmDays\":7,\"alarmDaysUpper\":14}";
        // Weight 30 gives 50+30+30 = 110 and is refused. At 20, the refresh confirm is answered
        // no. On the reopened dialog, upper 7 is refused and 8 is saved with refresh.
        var output = HostRunner.Run("{}", open, "dump #span_brand", "set #num30_weight 30", "click #btn_save", "set #num30_weight 20", "answer no", "click #btn_save",
            open, "set [field=alarm_days_upper] 7", "click #btn_save", "set [field=alarm_days_upper] 8", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("span#span_brand \"B\"", output);
        Assert.Contains("ALERT 权重相加需等于100%", output);
        // Without refresh, ids go out as the string "[1,2]". Values from the open arguments are
        // strings, and the weights are numbers at 50/30/20.
        Assert.Contains("CALL goods.GoodsBrand.updateBrandAlarmInfo [\"[1,2]\",{\"sales_rate\":\"1.0\",\"sales_rate_cycle\":\"30\",\"alarm_days\":\"7\",\"alarm_days_upper\":\"14\",\"sales_rate_type\":\"0\",\"alarm_type\":\"2\",\"cycle_days\":30,\"max_days\":0,\"min_days\":0,\"num7_weight\":50,\"num14_weight\":30,\"num30_weight\":20}]", output);
        Assert.Contains("ALERT 警戒天数上限需大于警戒天数下限", output);
        // An upper limit of 8 exceeds 7, and the default yes answer to the confirm sends the
        // combined update-and-refresh call.
        Assert.Contains("CONFIRM 是否刷新品牌下的所有单品? -> yes\nCALL wms.StockSpec.updateAndRefreshBrandAlarm", output);
    }
}
