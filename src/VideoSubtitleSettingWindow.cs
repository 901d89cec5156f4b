/*
 * Edits the subtitle rows shown on the Hikvision recorder and a few related display switches.
 * OnLoad binds the row list from the database, fills the switches from stored settings and creates
 * one HikvisionVideo that the handlers share for image size, the time overlay and the line-count
 * check. Saving turns each changed row's position choice into pixel coordinates from the current
 * image size, writes the rows in one database call, then stores the switches. The order-type
 * handlers keep the stockout_no subtitle option hidden for order type 1, both when a dropdown
 * changes and whenever the list is loaded.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
	[WindowAttribute(
         View = "setting/video/video_subtitle_setting.html", 
         Title = "字幕设置",  
         Style = Style.WS_VISIBLE | Style.WS_POPUP | Style.WS_DLGFRAME,
         Width = 900, 
         Height = 600
    )]
	class VideoSubtitleSettingWindow: BaseWindow<object>{
        /// <summary>
        /// Created at the end of OnLoad and shared by the save, time-overlay and line-count
        /// handlers.
        /// </summary>
        HikvisionVideo hikvisionVideo;
		protected override void OnLoad(){	
            Q("#show_subtitle_list").DbBind("setting.Video.queryHikVideoSubtitle");
            Q("#open_other_subtitle_show").SetValue(DB.Cfg.Get("open_other_subtitle_show", 0));
            Q("#show_time").SetValue(DB.Cfg.Get("show_time", 0));
            Q("#open_other_subtitle_show_type").SetValue(DB.Cfg.Get("open_other_subtitle_show_type", string.Empty));
            // The line-count limit is read from LDB.Cfg, while the three switches above come from
            // DB.Cfg; OnChangeCheckStep writes the limit back to LDB.Cfg.
            Q("[key='hikvision_max_substitle_count']").SetValue(LDB.Cfg.Get("hikvision_max_substitle_count", 0));
            // Hides the stockout_no option in rows already bound with order type 1.
            this.OnUpdateTotal();

            hikvisionVideo = new HikvisionVideo(this);
		}
			
		[Click("#btn_save")]
        void OnClickSave() {
            List<object> tempArr = new List<object>();
            bool isErrorFlag = false;
            // Only rows carrying the changed attribute are visited, so untouched rows are not
            // resent; header and filter rows are skipped.
            this.Q("#show_subtitle_list").ForEach((e) => {
                Dictionary<string, Object> input = new Dictionary<string, Object>();
                int showPosition = e.Field("show_position").IntegerValue;
                int x = 0;
                int y = 0;
                int image_x = 0;
                int image_y = 0;
                this.hikvisionVideo.GetSubTitle();
                //获取图片大小     
                if (!hikvisionVideo.GetImageParameter(ref image_x, ref image_y)) {
                    // A failed size query flags the whole save. The return leaves only this row's
                    // callback, so later rows still run, but nothing is written afterwards.
                    isErrorFlag = true;
                    return;
                }
                // The position picks a top-left point on the image: 1 gives (0,0), 2 (0,height), 3
                // (width,0), 4 (width,height) and 5 the centre. For a 1920x1080 image, 5 gives
                // (960,540); any other value keeps (0,0).
                switch (showPosition) {
                    case 1:
                        x = 0;
                        y = 0;
                        break;
                    case 2:
                        x = 0;
                        y = image_y;
                        break;
                    case 3:
                        x = image_x;
                        y = 0;
                        break;
                    case 4:
                        x = image_x;
                        y = image_y;
                        break;
                    case 5:
                        x = image_x / 2;
                        y = image_y / 2;
                        break;
                }
                input["order_type"] = e.Field("order_type").IntegerValue;
                input["subtitle"] = e.Field("subtitle").StringValue;
                input["show_position"] = e.Field("show_position").IntegerValue;
                input["topleft_x"] = x;
                input["topleft_y"] = y;
                input["is_disabled"] = e.Field("is_disabled").IntegerValue;
                input["rec_id"] = e.RecId();
                tempArr.Add(input);
            }, "tr[changed]:not(.header):not(.lv_filter)");

            if (isErrorFlag)
            {
                // Refreshing reloads the rows from the database, which drops the unsaved edits.
                this.Q("#show_subtitle_list").Xcall("refresh");
                return;
            }
            try{
                // All changed rows go in one call. A duplicate that hits the UK_cfg_video_subtitle
                // key is shown as the mapped message, and the switches below are then not stored.
                DB.Call("setting.Video.insertOrUpdateHikVideoSubtitle", tempArr);
            }catch (DbException e){
                this.ShowException(e, new Dictionary<string, string>{
                    {"UK_cfg_video_subtitle", "存在重复的字幕设置, 请检查！"}
                });
                return;
            }

            // The switches are stored only after the rows were saved without error.
            bool open_other_subtitle_show = Q("[key='open_other_subtitle_show']").BoolValue;
            bool show_time = Q("[key='show_time']").BoolValue;
            string open_other_subtitle_show_type = Q("[key='open_other_subtitle_show_type']").StringValue;
            int max_substitle_count = Q("[key='hikvision_max_substitle_count']").IntegerValue;
            DB.Cfg.Set("open_other_subtitle_show", open_other_subtitle_show);
            DB.Cfg.Set("show_time", show_time);
            DB.Cfg.Set("open_other_subtitle_show_type", open_other_subtitle_show_type);
            this.Alert("保存成功！");
            // Reloads the rows, which is why OnUpdateTotal runs again to hide options in the fresh
            // rows.
            this.Q("#show_subtitle_list").Xcall("refresh");
            this.OnUpdateTotal();
        }

		[Click("#btn_add")]
		void OnClickAdd(){
            Element item = this.Q("#show_subtitle_temp > tr").Clone();
            // OnClickSave selects rows by this attribute, so a new row is saved even if left
            // unedited. The empty value is enough because only the attribute's presence is tested.
            this.Q("#show_subtitle_list").Append(item.SetAttr("changed", string.Empty));
            item.ScrollToView();
		}

        [Click("#btn_delete")]
        void OnClickDelete() {
            List<int> selected = this.Q("#show_subtitle_list").SelectedRowsId(false);
            // An empty selection stops with a prompt before any confirmation is asked.
            if (selected.Count == 0){
                this.Alert("请选中要删除的字幕设置");
                return;
            }

            if (this.Confirm("确定删除字幕设置吗？") == false){
                return;
            }
            DB.Call("setting.Video.deleteHikVideoSubtitle", selected);
            this.Q("#show_subtitle_list").Xcall("refresh");
        }

        [Click("#show_time")]
        void OnClickShowTime(Element e) {
            // hikvisionVideo stays null until OnLoad has finished.
            if (this.hikvisionVideo == null)
            {
                this.Alert("设置时间字幕失败");
                return;
            }
            bool show_time = Q("[key='show_time']").BoolValue;
            try{
                // The overlay is applied to the device at once. The setting is stored here only if
                // this call does not throw, so a failure leaves the stored value as it was.
                this.hikvisionVideo.SetImageParameter(show_time ? 1 : 0, 0, 0);
            }catch (Exception){
                this.Alert("设置时间字幕失败");
                return;
            }
            this.Alert("设置成功");
            DB.Cfg.Set("show_time", show_time);
        }

        /// <summary>
        /// 检查最大字幕
        /// </summary>
        [Click("#btn_confirm")]
        void OnChangeCheckStep() {
            int maxSubTitleCount = Q("[key='hikvision_max_substitle_count']").IntegerValue;
            // The result codes are handled as follows. 2 with a positive count resets the field
            // and the stored value to 0 and reports failure; 0 resets both without a message; 1
            // stores the entered count. A count of 0 or less with result 2 changes nothing.
            int ret = hikvisionVideo.TrySubTitleMaxCount(maxSubTitleCount);
            if (maxSubTitleCount > 0 && ret == 2) {
                this.Q("[key='hikvision_max_substitle_count']").SetValue(0);
                LDB.Cfg.Set("hikvision_max_substitle_count", 0);
                this.Alert("最大可设置字幕行数校验失败");
                return;
            }
            if (ret == 0) {
                this.Q("[key='hikvision_max_substitle_count']").SetValue(0);
                LDB.Cfg["hikvision_max_substitle_count"] = 0;
            }
            if (ret == 1) {
                LDB.Cfg["hikvision_max_substitle_count"] = maxSubTitleCount;
                this.Alert("设置成功");

            }
        }

        /// <summary>
        /// 下拉菜单-订单类型-改变下来框内容
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[field='order_type']")]
        void OnClickSelectChanged(Element e) {
            // Works only on the row that holds the changed dropdown.
            Element tr = e.SelectParent("tr", 0);
            int order_type = tr.Q("[field='order_type']").IntegerValue;
            if (order_type == 1) {
                // For order type 1, if stockout_no is the current choice it is switched to
                // logistics_no before the option is hidden, so the row does not keep a hidden
                // value. Other types show the option again.
                if (tr.Q("[field='subtitle']").StringValue.Equals("stockout_no")) {
                    tr.Q("[field='subtitle']").SetValue("logistics_no");
                }
                tr.Q("[field='subtitle']").Q("option[value='stockout_no']").SetStyleAttr("display", "none");
            }else {
                tr.Q("[field='subtitle']").Q("option[value='stockout_no']").SetStyleAttr("display", "block");
            }
        }

        private void OnUpdateTotal(){
            // Skips the header and rows marked deleted. It only hides the option and never shows
            // it, so rows of other types keep their current state.
            this.ForEach((element) => {
                if (element.Q("[field='order_type']").IntegerValue == 1) {
                    element.Q("[field='subtitle']").Q("option[value='stockout_no']").SetStyleAttr("display", "none");
                }
            }, "#show_subtitle_list > tr:not(.header):not([deleted])");
        }
    }
}
