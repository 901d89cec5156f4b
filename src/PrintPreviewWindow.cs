/*
 * Shows a print preview dialog, either as a list of images for non-local template types or as
 * rendered template pages for a local template. For a local template, OnLoad loads the template
 * into the #template frame and fetches page data through the caller's GetPrintData. It then sizes
 * the frame from the printer setting and fills one frame per order, creating new frames after the
 * first. With More set, only the first five orders are rendered, and a more button fetches the
 * rest. The print button closes with IDOK, which PrintHelper.Print treats as consent to print.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using Element = Htmlayout.Element;
using WebSocketSharp;

namespace LorreZo.Control
{
    class PrintPreviewParams
    {
        public int TemplateId;
        public List<int> Orders;
        /// <summary>
        /// When true, only the first five orders are rendered on load, and the rest wait for the
        /// more button.
        /// </summary>
        public bool More;
        public object Other;
        public PrintTemplateType printTemplateType = PrintTemplateType.LOCAL;
        /// <summary>
        /// Image sources shown instead of a template when printTemplateType is not LOCAL.
        /// </summary>
        public List<string> imgUrls;
        public Action<PrintTemplate> PrepareTemplate;
        public Func<PrintTemplate, List<int>, object, List<PrintData>> GetPrintData;
    }

    [Window(View = "common/print_preview.html", Title = "打印预览", Style = Style.WS_DLGFRAME, Width = 1000, Height = 700)]
    class PrintPreviewWindow : BaseWindow<PrintPreviewParams>
    {
        /// <summary>
        /// Template loaded into the first frame; the background toggle and the more button reuse
        /// it.
        /// </summary>
        private PrintTemplate template;
        /// <summary>
        /// Page size strings in mm, computed in OnLoad and reused for frames added later.
        /// </summary>
        private string width;
        private string height;
        protected override void OnLoad()
        {
            Element frame = Q("#template");
            if (args.printTemplateType != PrintTemplateType.LOCAL)
            {
                Q("#show_bg").SetStyleAttr("display", "none");
                Q("#docs").Clear(true);
                foreach (var imgUrl in args.imgUrls)
                {
                    var url = GetImgUrl(imgUrl);

                    Element picture = new Element("picture", null).SetAttr("src", url);
                    Q("#docs").Append(picture, true);
                    picture.SetStyleAttr("width", "122mm");
                    picture.SetStyleAttr("height", "220mm");
                    // 拼多多打印白图的临时方案(调整文件名格式,加上.png后缀让webview2引擎去加载)
                    if(args.printTemplateType == PrintTemplateType.PDD && !imgUrl.IsNullOrEmpty())
                    {
                        // Runs after the picture element has been given the renamed path.
                        System.IO.File.Delete(url);
                    }
                }
                return;
            }
            int templateId = args.TemplateId;
            try
            {
                template = PrintTemplate.Load(templateId, frame, Q("#show_bg").BoolValue);
            }
            catch(Exception e)
            {
                // A failed template load reports the error and cancels the dialog, so the caller
                // gets a result other than IDOK.
                ShowException(e);
                EndDialog(Window.IDCANCEL);
                return;
            }
            if (args.PrepareTemplate != null)
            {
                args.PrepareTemplate(template);
            }

            //取当前要打印的页码范围
            List<int> other = args.Orders;
            // With 8 orders and More set, only indices 0 to 4 are fetched here; the other 3 come
            // from OnClickDown.
            if (args.More && args.Orders.Count > 5)
            {
                other = args.Orders.GetRange(0, 5);
            }

            List<PrintData> orders;
            try
            {
                orders = args.GetPrintData(template, other, args.Other);
            }
            catch (DbException e)
            {
                // Only DbException is caught here; any other exception from GetPrintData
                // propagates.
                ShowException(e);
                EndDialog(Window.IDCANCEL);
                return;
            }
            //设置预览区域大小
            TemplatePrinterSetting ps = template.PrinterSetting();
            // Printer sizes are divided by 10 before the mm suffix is added, so a Width of 2100
            // gives 210 mm.
            this.width = ((decimal)ps.Width / 10).ToString(2, true) + "mm";
            this.height = ((decimal)ps.Height / 10).ToString(2, true) + "mm";
            // Landscape swaps the two strings so the frame matches the printed orientation.
            if (ps.Landscape)
            {
                string tmp = this.width;
                this.width = this.height;
                this.height = tmp;
            }

            frame.SetStyleAttr("width", this.width);
            frame.SetStyleAttr("height", this.height);

            //逐页加载
            foreach (PrintData order in orders)
            {
                // The first order fills the existing frame with the template already loaded. frame
                // is then nulled, so each later order makes Load build a new frame and template.
                this.Load(templateId, this.width, this.height, template, frame, order);
                if (frame != null)
                {
                    frame.Dispose();
                    frame = null;
                }
            }

            //如果需要加载下一批数据，显示更多按钮
            if (args.More && args.Orders.Count > 5)
            {
                // Moves the existing #btn_more element into #docs, after the rendered pages.
                Q("#docs").Append(Q("#btn_more"), true);
            }

            System.GC.Collect();
        }

        #region method

        /// <summary>
        /// For PDD images, maps the url's file name to a file in the roaming ApplicationData
        /// PrintClient\HttpRoot folder and renames it with a .png extension, so ".../label.tmp"
        /// becomes "...\HttpRoot\label.png". Other types get the url back unchanged, and an empty
        /// url gives an empty string.
        /// </summary>
        private string GetImgUrl(string imgUrl)
        {
            if (imgUrl.IsNullOrEmpty()) return string.Empty;

            if(args.printTemplateType == PrintTemplateType.PDD)
            {
                string filePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // 本地缓存文件去除相应后缀, 添加.png后缀，用于适配webview2的预览加载
                string filename = filePath + "\\PrintClient\\HttpRoot\\" + imgUrl.Substring(imgUrl.LastIndexOf("/") + 1);
                string filenameWithPng = filename.Substring(0, filename.LastIndexOf(".")) + ".png";
                // File.Move throws if the source file is missing or the .png name already exists.
                System.IO.File.Move(filename, filenameWithPng);
                return filenameWithPng;
            }
            return imgUrl;
        }

        private void Load(int templateId, string width, string height, PrintTemplate template, Element frame, PrintData orderData)
        {
            //new Element
            if (frame == null)
            {
                // A null frame means a new page: a frame loading print.html is appended, a
                // template is loaded into it, and it is sized like the first frame.
                frame = new Element("frame", null).SetAttr("src", "print.html");
                Q("#docs").Append(frame, true);

                // 设置 <html> 样式，解决滚动条位置错误的问题.
                var html = frame.Q("html");
                html.SetStyleAttr("overflow-y", "auto");
                //字段映射
                template = PrintTemplate.Load(templateId, frame, (bool)Q("#show_bg").GetValue());
                if (args.PrepareTemplate != null)
                {
                    args.PrepareTemplate(template);
                }

                //设置frame大小
                frame.SetStyleAttr("width", width);
                frame.SetStyleAttr("height", height);

                frame.Dispose();
            }
            //赋值,如果有多个frame就赋值多次
            template.FillMainDoc(orderData.Order, orderData.Tables);
        }
        #endregion

        #region event 

        [ButtonStateChanged("#show_bg")]
        private void OnShowBgImg(Element e)
        {
            // Without a background image, the toggle does nothing.
            string backgroundImage = template.BackgroundImage;
            if (string.IsNullOrEmpty(backgroundImage))
            {
                return;
            }

            bool bShow = (bool)e.GetValue();
            string img = bShow ? backgroundImage : "none";
            // Applies to every frame child of #docs at the time of the click.
            Q("#docs").ForEach(element =>
            {
                Element body = element.Q("html > body");
                body.SetStyleAttr("background-image", img);
            }, ":root > frame");
        }
        #endregion

        #region ui event

        [Click("#btn_print")]
        private void OnPrint()
        {
            EndDialog(Window.IDOK);
        }

        [Click("#btn_down")]
        private void OnClickDown()
        {
            // Takes everything from index 5 on, after the five rendered on load; GetRange requires
            // Count to be at least 5.
            List<int> orders = args.Orders.GetRange(5, args.Orders.Count - 5);
            List<PrintData> otherOrders = args.GetPrintData(template, orders, args.Other);
            foreach (PrintData order in otherOrders)
            {
                this.Load(args.TemplateId, width, height, template, null, order);
            }

            // Hidden after one use, since every remaining order has now been rendered.
            Q("#btn_more").SetStyleAttr("display", "none");
        }
        #endregion
    }
}
