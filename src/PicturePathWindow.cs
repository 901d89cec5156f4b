/*
 * Lets the user view and change the default folder for goods images. The field is filled from
 * ImageService on load. Save rejects an empty path or one that SetImageDir reports as unwritable,
 * then closes with 1.
 */
using Htmlayout;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/picture_path.html",
        Title = "货品图片默认路径设置", Style = Style.WS_OVERLAPPED,
        Width = 450, Height = 150)]
    internal class PicturePathWindow : BaseWindow<object>
    {
        public PicturePathWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#path").SetValue(ImageService.GetImageDir());
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            string path = Q("#path").StringValue;
            if (path == string.Empty)
            {
                Alert("请选择正确的图片路径！");
                return;
            }
            // A false result from SetImageDir leaves the dialog open so another folder can be
            // picked.
            if (!ImageService.SetImageDir(path))
            {
                Alert("该目录不可写，请选择其它目录");
                return;
            }
            EndDialog(1);
        }
    }
}
