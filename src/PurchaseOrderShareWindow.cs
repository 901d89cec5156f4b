/*
 * Renders purchase orders into an HTML page with a print template and writes that page to
 * args.filename, running in a disabled zero-size window that closes itself. OnLoad fetches print
 * data for orderIds, loads the template into the #template frame and maps each order through
 * printAction, which groups detail lines by goods name. Load then fills one block per order.
 * trimHtml strips header classes and wrapper divs, and the window's Html is written to the file
 * before EndDialog(IDOK). A template or mapping failure ends with IDCANCEL instead.
 */
using Htmlayout;
using LorreZo.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Service;
using System.Windows;
using CommonUtil;
using IOFile = System.IO.File;
using System.IO;
using System.Collections;

namespace LorreZo.Control
{
    /// <summary>
    /// Input and output for the share window: the template and orders to render, and the path where
    /// the HTML file is written.
    /// </summary>
    class PurchaseOrderShareInitParams
    {
        /// <summary>
        /// 待印制的模板ID
        /// </summary>
        public int templateId;

        /// <summary>
        /// 待印制的订单ID列表
        /// </summary>
        public List<int> orderIds;

        public Func<List<int>, object, List<LorreZo.Service.PrintData>> GetPrintData;

        /// <summary>
        /// 完成下载后的图像文件完整路径
        /// </summary>
        public string filename;
    }
    /// <summary>
    /// 封装采购单的共享模块
    /// </summary>
    [Htmlayout.Window(View = "purchase/purchase_order/purchase_order_share.html", Title = "分享内容",
        Style = Htmlayout.Style.WS_DISABLED, Width = 0, Height = 0)]
    class PurchaseOrderShareInitWindow : BaseWindow<PurchaseOrderShareInitParams>
    {

        protected override void OnLoad()
        {
            //打印模板id
            int templateId = args.templateId;
            Htmlayout.Element frame = Q("#template");
            LorreZo.Service.PrintTemplate template;
            List<LorreZo.Service.PrintData> printDataList;
            // The call returns one print-data dictionary per order, and the loop below walks them
            // in that order.
            IList orderPrintDataList = (IList)DB.Call("purchase.PurchaseOrder.getPrintData", args.orderIds, 0,0);

            try
            {
                // Loads the template into the #template frame. A failure is shown and the dialog
                // ends with IDCANCEL before anything is written.
                template = LorreZo.Service.PrintTemplate.LoadPurchase(templateId, frame);
            }
            catch (Exception ex)
            {
                ShowException(ex);
                EndDialog(IDCANCEL);
                return;
            }
            // The index is incremented before use, so the first order gets 1. The second order
            // gets 2 and renders into the div with id div2.
            int addDivIndex = 0;
            foreach (IDictionary<string, object> orderPrintData in orderPrintDataList)
            {
                addDivIndex++;
                try
                {
                    // Only DbException is caught here. Other exceptions from the mapping pass
                    // through.
                    printDataList = PrintHelper.MapToPrintData(orderPrintData, printAction);
                }
                catch (LorreZo.Model.DbException e)
                {
                    ShowException(e);
                    EndDialog(IDCANCEL);
                    return;
                }

                foreach (LorreZo.Service.PrintData orderData in printDataList)
                {
                    Load(templateId, template, frame, orderData, addDivIndex);
                    // The first PrintData fills the original frame, which is then disposed and set
                    // to null. Every later PrintData therefore goes through Load's new-div path.
                    if (frame != null)
                    {
                        frame.Dispose();
                        frame = null;
                    }
                }
            }

            trimHtml();

            FileStream FsFile = new FileStream(args.filename,
                        FileMode.Create, FileAccess.Write);
            StreamWriter SwFile = new StreamWriter(FsFile);
            // Splits the page on CRLF and writes each piece with WriteLine, which adds a line
            // ending back after every piece.
            string[] strFile = Html.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            foreach (string str in strFile)
                SwFile.WriteLine(str);
            // The writer is closed before the stream it wraps.
            SwFile.Close();
            FsFile.Close();
            GC.Collect();
            //通知外部下载完成
            EndDialog(IDOK);
           
        }

        /// <summary>
        /// Merges consecutive detail rows that share a goods name into one details_goods entry. For
        /// example, rows (shirt, red, 2), (shirt, blue, 3), (hat, -, 1) become two entries, and
        /// shirt's goods_spec_name_num is "red*2\nblue*3". Matching rows that are not next to each
        /// other start new entries. A null printData returns null.
        /// </summary>
        private static Func<IDictionary<string, object>, PrintData, string, PrintData> printAction = (order, printData, detailPrintName) =>
        {
            if (printData == null) return null;
           
            var detailData = printData.Tables.GetValue(detailPrintName, null);
            IList<IDictionary<string, object>> goods = null;
           
            goods = new List<IDictionary<string, object>>();
            IDictionary<string, object> preGoods = null;
            foreach (var detail in detailData)
            {
                
                // Only the previous group is compared, so the grouping depends on the row order
                // from the server.
                if (preGoods != null && detail["goods_name"].Equals(preGoods["goods_spec_goods_name"]))
                {
                    // The image comes from the first row in the group that has a non-empty
                    // img_url.
                    if (preGoods.GetValue("goods_img_url", string.Empty).Equals(string.Empty)
                        && !detail.GetValue("img_url", string.Empty).Equals(string.Empty))
                    {
                        preGoods.Add("goods_img_url", detail.GetValue("img_url", string.Empty));
                    }
                    // On an object-typed value, += concatenates strings, so each extra row adds a
                    // newline and its spec and count.
                    preGoods["goods_spec_name_num"] += "\n" + detail.GetValue("spec_name", string.Empty) + "*" + detail.GetValue("num", 0).ToGoodsNum();
                    preGoods["goods_spec_no_num"] += "\n" + detail.GetValue("spec_no", string.Empty);
                    preGoods["goods_spec_code_num"] += "\n" + detail.GetValue("spec_code", string.Empty);
                    preGoods["goods_spec_column_num"] += "\n" + detail.GetValue("num", 0).ToGoodsNum();
                    preGoods["goods_spec_remark"] += "\n" + detail.GetValue("remark", string.Empty);
                }
                else if (preGoods == null || !detail["goods_name"].Equals(preGoods["goods_spec_goods_name"]))
                {
                    // The new group goes into goods at once, and later matching rows change this
                    // same dictionary in place.
                    preGoods = new OrderedDictionary<string, object>();
 
                    preGoods["goods_spec_goods_name"] = detail["goods_name"];
                    if (preGoods.GetValue("goods_img_url", string.Empty).Equals(string.Empty)
                        && !detail.GetValue("img_url", string.Empty).Equals(string.Empty))
                    {
                        preGoods.Add("goods_img_url", detail.GetValue("img_url", string.Empty));
                    }
                    preGoods["goods_spec_name_num"] = detail.GetValue("spec_name", string.Empty) + "*" + detail.GetValue("num", 0).ToGoodsNum();
                    preGoods["goods_spec_no_num"] = detail.GetValue("spec_no", string.Empty);
                    preGoods["goods_spec_code_num"] = detail.GetValue("spec_code", string.Empty);
                    preGoods["goods_spec_column_num"] = detail.GetValue("num", 0).ToGoodsNum();
                    preGoods["goods_spec_remark"] = detail.GetValue("remark", string.Empty);
                    goods.Add(preGoods);
                }
            }

            // details_goods is added only when at least one group was built.
            if (goods != null && goods.Count > 0)
            {
                printData.Tables.Add("details_goods", goods);
            }
            return printData;
        };

        /// <summary>
        /// 加载数据
        /// </summary>
        private void Load(int templateId, Service.PrintTemplate template, Element frame, PrintData orderData, int addDivIndex)
        {

            // With no frame, a new div with id div plus the index is appended to mainArea inside
            // the frame body, and the template is loaded into it. All tr children directly under
            // that div are then destroyed one by one until none remain.
            if (frame == null)
            {
                Q("body").Q("frame").Q("body").Q("[id=mainArea]").Append(new Element("div", null).SetAttr("id", "div" + addDivIndex, true),true);
                var driframe = Q("body").Q("frame").Q("body").Q("div[id=div" + addDivIndex + "]");
                template = PrintTemplate.LoadPurchaseMulti(templateId, driframe, addDivIndex);
                while (true)
                {
                    var tr = Q("body").Q("frame").Q("body").Q("div[id=div" + addDivIndex + "] > tr");
                    if (tr == null)
                    {
                        break;
                    }
                    tr.Destroy(true, true);
                }
            }
                // Fills either the template passed in or the one just loaded into the new div.
                template.FillMainDoc(orderData.Order, orderData.Tables);
        }

        /// <summary>
        /// Prepares the page for saving. It removes the header classes, sets the preview title,
        /// gives the frame body the id copyArea with a top margin, and destroys two body divs.
        /// </summary>
        private void trimHtml()
        {
            removeHeader();
            if (Q("body").Q("frame").Q("table>tr.header") != null)
            {
                Q("body").Q("frame").Q("table>tr.header").RemoveAttr("class", true);
            }
            Q("body").Q("span[class=sys_title]").SetText("采购单图片预览",true);
            Q("body").Q("frame").Q("body").SetAttr("id", "copyArea", true).SetStyleAttr("margin-top","35px",true);
            // Each call destroys the first div that Q finds, so the two calls remove two divs in
            // turn.
            Q("body").Q("div").Destroy(true,true);
            Q("body").Q("div").Destroy(true, true);
        }

        /// <summary>
        /// Each call strips the class from the first tr.header and then calls itself again. The
        /// recursion ends when no header row remains, so its depth equals the number of header
        /// rows.
        /// </summary>
        private void removeHeader()
        {
            if (Q("body").Q("frame").Q("table>tr.header") == null)
            {
                return;
            }
            Q("body").Q("frame").Q("table>tr.header").RemoveAttr("class",true);
            removeHeader();
        }

        private static bool CheckFirefoxInstalled()
        {
            return IOFile.Exists(FirefoxInstallLoation());
        }

        private static string FirefoxInstallLoation()
        {
            try
            {
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");
                if (key == null)
                {
                    return string.Empty;
                }
                return key.GetValue(string.Empty).ToString();
            }
            catch { }
            return string.Empty;
        }
    }
}
