/*
 * Lists the image files in the folder given by args["dir"] and returns the chosen file name to the
 * caller. OnLoad shows the folder path and fills the list. Confirming stores the selection in
 * args["name"] and ends the dialog with 1. Clicking the path opens the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
	/// <summary>
	/// 选择背景图片窗口
	/// </summary>
	[Window(View = "setting/print/bg_img_select.html", Title = "选择背景图",
		Style = Style.WS_DLGFRAME, Width = 800, Height = 600)]
	class BgImageSelectWindow : BaseWindow<Dictionary<string, string>>
	{
		public BgImageSelectWindow() : base() { }

		protected override void OnLoad()
		{
			Q("#tip span").SetText(args["dir"], true);

			var list = Q("#image_list");
			// The caller must supply the "dir" key. A missing directory throws
			// DirectoryNotFoundException, an IOException, which the catch below swallows, leaving
			// the list empty.
			var di = new DirectoryInfo(args["dir"]);

			try
			{
				foreach (var file in di.GetFiles())
				{
					// Only names whose lower-cased Right(4) is ".jpg", ".gif" or ".png" are
					// listed. Case is ignored, so "A.PNG" matches.
					switch (file.Name.ToLower().Right(4))
					{
					case ".jpg":
					case ".gif":
					case ".png":
						list.Append(new Element("option", file.Name), true);
						break;
					}
				}
			}
			catch (IOException) { }
		}

		/// <summary>
		/// Also runs on an event raised from an option element, not only on the OK button.
		/// </summary>
		[Click("#btn_ok"), Event(Target = "#image_list > option", Code = 1, Cmd = 32773)]
		private void OnClickSave()
		{
			var prop = Q("#image_list > option:checked");
			if (prop == null)
			{
				Alert("请选择图片");
				return;
			}

			args["name"] = prop.GetText();
			EndDialog(1);
		}

		[Click("#tip span")]
		private void OnOpenDir()
		{
			try { Utils.ShellExec(args["dir"], null); }
			catch (Exception) { }
		}
	}
}
