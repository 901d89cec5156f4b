/*
 * Lists video upload servers and edits one at a time. The list window binds rows from
 * setting.Video.queryVideoServer and opens VideoServerEditWindow modally, passing 0 for a new
 * server or the selected row's id, and reloads the list when the editor returns 1. The editor
 * loads an existing server when given a non-zero id, and on save either creates a server or
 * updates it by id.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
	
	[WindowAttribute(
        View = "setting/video/video_server.html", 
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_MINIMIZEBOX,
        Title="视频服务器管理", 
        Width = 900, 
        Height = 600
    )]
	class VideoServerManageWindow: BaseWindow<object>{
		protected override void OnLoad(){
		    this.OnClickSearch();
		}
	
		[Click("#btn_search")]
		void OnClickSearch(){
		    this.Q("#video_server_list").DbBind("setting.Video.queryVideoServer", false);
		}
	
		[Click("#btn_add")]
		void OnClickAdd(){
		    int result = this.DoModal<VideoServerEditWindow, int>(null, 0);
		    if (result == 1){
		        this.Q("#video_server_list").DbRefresh();
		    }
		}
	
		[Click("#btn_chg")]
		void OnClickChg(){
            Element selectedRow = this.Q("#video_server_list").SelectedRow();
			// Without a selected row, the editor is not opened.
			if (selectedRow == null){
				this.Alert("请选择服务器");
				return;
			}
	        int serverId = selectedRow.RecId();
		    int result = this.DoModal<VideoServerEditWindow, int>(null, serverId);
		    if (result == 1){
		        this.Q("#video_server_list").DbRefresh();
		    }
		}
		
	}
	
	[WindowAttribute(
         View = "setting/video/video_server_edit.html", 
         Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME, 
         Title="视频服务器编辑",  
         Width = 350, 
         Height = 380
    )]
	class VideoServerEditWindow: BaseWindow<Int32>{

		int serverId;

		public VideoServerEditWindow(){
		}

		/// <summary>
		/// An argument of 0 leaves the form empty for a new server.
		/// </summary>
		protected override void OnLoad(){
			//edit支持
			if (this.args != 0){
				serverId = this.args;
                Q("#video_server_info").Bind("setting.Video.queryVideoServerOne", serverId);
			}
		}
	
		[Click("#btn_save")]
		void OnClickSave(){
			// Failed validation leaves the dialog open with nothing saved.
			if (this.Validate() == false){ return; }
            // Fields marked not_insert are left out of the insert, and fields marked not_update
            // are left out of the update.
            Dictionary<string, Object> input = this.Q("#video_server_info").Inputs(serverId == 0 ? "[field]:not([not_insert])" : "[field]:not([not_update])");
			
			if (serverId == 0){
                // The create call's result is kept as the new server id.
                serverId = (int)DB.Call("setting.Video.create", input);
			}else{
				// The id is added to the inputs so the update targets this server.
				input["server_id"] = serverId;
				DB.Call("setting.Video.update", input);
			}
			this.EndDialog(1);
		}
	}
}
