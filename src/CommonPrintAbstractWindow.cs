/*
 * Prints barcode labels for each row of a goods table, where the field named by numStr gives each
 * row's copy count. After a settings dialog is confirmed, the print type, printer and template id
 * are read from configuration. The window then either drives a running BarTender application
 * through COM, filling label fields by column header text, or prints through a local
 * PrintTemplate. Both paths skip rows whose count is below one, and the local path gets each row's
 * data from the subclass through getPrintData.
 */
using Htmlayout;
using System;
using fastJSON;
using LorreZo.Control;
using LorreZo.Service;
using LorreZo.Model;

using System.Collections;
using System.Collections.Generic;

namespace LorreZo.Control
{
    public abstract class CommonPrintAbstractWindow : BaseWindow<Object>
    {
        /// <summary>
        /// An empty value means no printer was chosen, and both print paths stop with a message in
        /// that case.
        /// </summary>
        private string selectedPrinter = string.Empty;

        //调用bartender打印
        int goodsPrintType = 0;
        /// <summary>
        /// A value of 0 means no template is chosen.
        /// </summary>
        int selectedPrintTemplate = 0;

        protected CommonPrintAbstractWindow()
            : base()
        {

        }
        /// <summary>
        /// Two checks run before anything prints: an empty table, and a table where no row asks for
        /// at least one copy.
        /// </summary>
        public void OnParentClickPrintTradeAll(Element goodsDetailList, String numStr)
        {
            if (goodsDetailList.RowCount() < 1)
            {
                Alert("尚未有待打印的数据！", false);
                return;
            }

            bool hasPrint = false;
            foreach (Element tr in goodsDetailList.Rows())
            {
                var printNum = tr.Field(numStr).IntegerValue;
                if (printNum >= 1) hasPrint = true;
            }

            if (!hasPrint)
            {
                Alert("尚未有待打印的数据！", false);
                return;
            }
            // The settings are re-read only when the dialog returns IDOK, so a cancelled dialog
            // prints nothing.
            if (DoModal("CommonPrintSettingJITPerWindow") == IDOK)
            {
                goodsPrintType = LDB.Cfg.Get("jitper_stockin_goods_print_type", 0);
                selectedPrinter = LDB.Cfg.Get("cfg_jitper_stockin_barcode_printer", string.Empty);
                // The key is suffixed with the print type, so type 1 reads
                // "cfg_jitper_stockin_barcode_template_1" and each type keeps its own template.
                selectedPrintTemplate = LDB.Cfg.Get("cfg_jitper_stockin_barcode_template_" + goodsPrintType, 0);
                //调用bartender打印
                PrintTradeAll(goodsDetailList, numStr);
            }


        }
        private void PrintTradeAll(Element goodsDetailList, String numStr)
        {
            if (goodsPrintType == 0)
            {
                OnBarTenderPrint(goodsDetailList, numStr);
            }
            else
            {
                OnLocalPrint(goodsDetailList, numStr);
            }
        }

        private void OnBarTenderPrint(Element goodsDetailList, String numStr)
        {

            // A null result means a message was already shown, so this method just returns.
            dynamic comFormat = GetComFormat(goodsDetailList);

            if (comFormat == null)
            {
                return;
            }

            //打印控件格式
            Element headerRow = goodsDetailList.Child(0);

            List<String> headerFields = new List<string>();
            for (int i = 0; i < headerRow.ChildrenCount; i++)
            {
                String text = headerRow.Child(i).Text;
                headerFields.Add(text);
            }

            foreach (Element tr in goodsDetailList.Rows())
            {
                var copies = tr.Field(numStr).IntegerValue;
                if (copies < 1) continue;
                // Copies are passed as 0 so that PrintRow reads the count from the row. The first
                // failure stops the remaining rows.
                if (!PrintRow(tr, comFormat, headerFields, 0, numStr))//目前逻辑是打印全部
                {
                    return;
                }
            }
        }

        private void OnLocalPrint(Element goodsDetailList, String numStr)
        {   //参数配置

            if (selectedPrinter == string.Empty)
            {
                ShowErrMsg("请选择打印机！");
                return;
            }
            if (selectedPrintTemplate == 0)
            {
                ShowErrMsg("请选择打印模板！");
                return;
            }
            // The template is loaded once and reused for every row.
            var template = PrintTemplate.Load(selectedPrintTemplate, selectedPrinter);
            foreach (Element tr in goodsDetailList.Rows())
            {
                var copies = tr.Field(numStr).IntegerValue;
                if (copies < 1) continue;
                OnLocalPrintRow(tr, template, 0, numStr);
            }
        }

        /// <summary>
        /// Passing false for alertStatus drops the message without showing it.
        /// </summary>
        private void ShowErrMsg(String messge, bool alertStatus = true)
        {
            if (alertStatus)
            {
                Alert(messge, false);
            }
        }
        private void OnLocalPrintRow(Element tr, PrintTemplate template, int count, String numStr)
        {
            // A count of 0 means the row's own copy field is used instead.
            if (count == 0)
            {
                count = tr.Field(numStr).IntegerValue;
            }
            // The subclass builds this row's data with a null barcode, and each resulting
            // PrintData is printed count times.
            var list = getPrintData(tr, null);
            var printData = PrintHelper.ListMapToPrintData(list, null);
            foreach (PrintData pd in printData)
            {
                PrintTemplate.SimplePrint(template, "条码", pd, count);
            }
        }

        private dynamic GetComFormat(Element goodsList)
        {
            if (selectedPrinter == string.Empty)
            {
                ShowErrMsg("请选择打印机");
                return null;
            }
            if (selectedPrintTemplate == 0)
            {
                ShowErrMsg("请选择打印模板！");
                return null;
            }
            // A ChildrenCount of 1 means the table holds only its header row.
            if (goodsList.ChildrenCount == 1)
            {
                ShowErrMsg("没有需要打印的数据，请添加！");
                return null;
            }
            dynamic bartender = null;
            try
            {
                bartender = CommonUtil.DynamicScriptObject.GetObject("BarTender.Application");
            }
            catch
            {
                // Execution continues after this message, so with bartender still null the next
                // check shows a second message.
                ShowErrMsg("bartender软件异常，请重新启动或检查");
            }

            if (bartender == null)
            {
                ShowErrMsg("请打开BarTender条码打印软件！");
                return null;
            }
            dynamic comFormat;
            try
            {
                dynamic fs = bartender.Formats;
                comFormat = fs.GetFormat(selectedPrintTemplate);
                dynamic printSetup = comFormat.PrintSetup;
                printSetup.Printer = selectedPrinter;
                // The format's database use is switched off before PrintRow fills the field
                // values.
                comFormat.UseDatabase = false;
            }
            catch (Exception)
            {
                ShowErrMsg("BarTender调用失败！");
                return null;
            }
            return comFormat;
        }

        private Boolean PrintRow(Element tr, dynamic comFormat, List<String> headerFields, int copies, String numStr)
        {
            for (int i = 0; i < tr.ChildrenCount; i++)
            {
                String text = tr.Child(i).Text;
                // Header texts are indexed by cell position, so a row must not have more cells
                // than the header.
                var field = headerFields[i];
                // For the "推荐货位" column the last three characters are cut. For example,
                // "A01-02-03" becomes "A01-02", while text shorter than three characters is kept
                // as is.
                if (field != null && field.Equals("推荐货位") && text.Length >= 3)
                {
                    text = text.Substring(0, text.Length - 3);
                }
                ControlUtils.AddPrintInfo(comFormat, field, text);
            }
            try
            {
                if (copies == 0)
                {
                    copies = tr.Field(numStr).IntegerValue;
                }
                // The copy count is set on every row because the same format object is reused for
                // all rows.
                comFormat.IdenticalCopiesOfLabel = copies;
                comFormat.PrintOut(0, 0);
            }
            catch (Exception)
            {
                ShowErrMsg("BarTender调用失败！");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Subclasses return the list of print data for a table row, which the local path converts
        /// through PrintHelper.
        /// </summary>
        public abstract IList getPrintData(Element tempChild, String barcode);
    }
}
