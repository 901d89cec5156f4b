/*
 * Loads the goods lines for the stockout ids passed in as the window argument and prints hanging
 * tags for every row or only for the checked rows. Printing reads a printer, and a per-shop print
 * type and template, from config, and requires every data row to share one shop. It then hands the
 * rows to BarTender through COM automation, or to TagsPrintUtils for local or external printing. A
 * checkbox chooses whether one quantity typed into #print_num replaces each row's own num; the
 * choice is saved and mirrored as a body attribute.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections.Generic;
using System;
using Microsoft.CSharp;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_print_tags.html", Title = "吊牌打印", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 900, Height = 600)]
    class StockSalesPrintTagsWindow : BaseWindow<List<int>>
    {
        /// <summary>
        /// Column header names for custom attributes. OnLoad fills it with goods props and then
        /// adds spec props into the same dictionary, so the detail query sees both sets.
        /// </summary>
        Dictionary<string, string> goodsCustHeaders;
        /// <summary>
        /// Passed with args to both the attach and bind calls of the detail query.
        /// </summary>
        const int SELECT_BY_STOCKOUT_ID = 2;

        /// <summary>
        /// True means the #print_num quantity replaces each row's num when printing.
        /// </summary>
        [LocalConfig("input_print_num")]
        bool inputPrintNum;

        public StockSalesPrintTagsWindow()
        {
        }

        protected override void OnLoad()
        {
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop");
            ControlUtils.LoadCustomPropName(goodsCustHeaders, this, CustomAttrType.SPEC_PROP, "p");

            Q("#goods_list").Xcall("attach2", "wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, args, SELECT_BY_STOCKOUT_ID);
            Q("#goods_list").DbBind2("wms.stockout.Sales.queryTagsPrintDetail", goodsCustHeaders, args, SELECT_BY_STOCKOUT_ID);
            // Restores the last-used print quantity, defaulting to 1. The BarTender path writes it
            // back to tags_print_num.
            Q("#print_num").Field("num").SetValue(LDB.Cfg.Get("tags_print_num", 1), true);
            LoadLocalConfiguration();
        }

        //打印模板
        [Click("#btn_print_setting")]
        void OnPrintTemplate()
        {
            if (DoModal("StockSalesPrintTagsTemplateWindow") == IDOK) return;
        }

        //全部打印
        [Click("#btn_print")]
        void OnClickAllPrint()
        {
            var goodsList = Q("#goods_list");
            PrintTags(goodsList);
        }

        //选中打印
        [Click("#btn_print_select")]
        void OnClickSelectPrint()
        {
            // Cloning the header row to index 0 and appending the checked rows gives PrintTags the
            // same shape as #goods_list: header at 0, data from 1.
            var goodsList = Q("#goods_list_temp");
            goodsList.Clear(true);
            if (Q("#goods_list > tr:checked") == null)
            {
                Alert("请选择订单货品");
                return;
            }
            goodsList.Insert(Q("#goods_list").Child(0).Clone(), 0, true);
            this.Q("#goods_list").ForEach((Element tr) =>
            {
                Element trClone = tr.Clone();
                trClone.AppendTo(goodsList, true);
            }, ":root > tr:checked");

            PrintTags(goodsList);
        }

        private void PrintTags(Element goodsList)
        {
            // Without a configured printer nothing is printed.
            String selectedPrinter = LDB.Cfg.Get("cfg_print_tags_printer", string.Empty);
            if (selectedPrinter == string.Empty)
            {
                Alert("请选择吊牌打印机！");
                return;
            }

            int rowCount = goodsList.ChildrenCount;
            // Only the header row is present, so there are no goods to print. This is checked
            // before Child(1) is read below.
            if (rowCount == 1)
            {
                Alert("没有需要打印的数据，请添加！");
                return;
            }

            // The shop comes from the first data row, and every later row must match. For example,
            // rows with shops 5, 5, 7 stop at the third row before anything prints.
            int shopId = goodsList.Child(1).GetData("shop_id", 0);
            for (int i = 2; i < goodsList.ChildrenCount; i++)
            {
                int shopId2 = goodsList.Child(i).GetData("shop_id", 0);
                if (shopId2 != shopId)
                {
                    Alert("只能打印同一个店铺的货品");
                    return;
                }
            }

            // Type 0 uses BarTender and 1 uses local printing; any other value goes to external
            // printing, which also receives the type. The template key combines both values: type
            // 1 with shop 5 reads print_temp_tags_1_5.
            var printType = (LDB.Cfg.Get("print_type_" + shopId)).ToInteger();
            int selectedPrintTemplate = (LDB.Cfg.Get("print_temp_tags_" + printType + "_" + shopId)).ToInteger();

            if (selectedPrintTemplate == 0)
            {
                Alert("请选择吊牌打印模板！");
                return;
            }

            if (printType == 0)
            {
                OnBarTenderPrint(goodsList, selectedPrinter, selectedPrintTemplate);
            }
            else if (printType == 1)
            {
                string errMessage = TagsPrintUtils.utils.OnLocalPrint(goodsList, false, inputPrintNum, selectedPrinter, selectedPrintTemplate, Q("#print_num").Field("num").DecimalValue.ToInteger());
                if (!string.IsNullOrEmpty(errMessage)) { Alert(errMessage); return; }
            }
            else
            {
                string errMessage = TagsPrintUtils.utils.OnExternalPrint(goodsList, false, inputPrintNum, selectedPrinter, selectedPrintTemplate, Q("#print_num").Field("num").DecimalValue.ToInteger(), printType);
                if (!string.IsNullOrEmpty(errMessage)) { Alert(errMessage); return; }
            }
        }

        void OnBarTenderPrint(Element goodsList, String selectedPrinter, int selectedPrintTemplate)
        {
            // The count includes the header row, so the data loop below runs from 1 to rowCount -
            // 1.
            int rowCount = goodsList.ChildrenCount;

            // A null result means no running BarTender instance was obtained.
            dynamic bTApp = DynamicScriptObject.GetObject("BarTender.Application");

            // 检测系统是否安装BarTender
            if (bTApp == null)
            {
                Alert("请打开BarTender条码打印软件！");
                return;
            }

            dynamic format;
            // 尝试与BarTender建立连接
            try
            {
                dynamic formatList = bTApp.Formats;
                format = formatList.GetFormat(selectedPrintTemplate);

                dynamic printSetup = format.PrintSetup;
                printSetup.Printer = selectedPrinter;
                // Turning off database input makes the template use the named substrings set
                // below.
                format.UseDatabase = false; //false || true 数据从数据库读取，true：不需重新设置NamedSubString设置
            }
            catch (Exception)
            {
                Alert("BarTender调用失败！");
                return;
            }

            //赋值打印实体对象
            List<string> headerRows = new List<string>();

            // Header cell texts become the substring names, so cell j of a row fills the substring
            // named by header cell j.
            Element headerRow = goodsList.Child(0);
            for (int i = 0; i < headerRow.ChildrenCount; i++)
            {
                String row = headerRow.Child(i).Text;
                headerRows.Add(row);
            }

            // The sequence-number name sits just after the header names, at the index equal to the
            // header's cell count.
            headerRows.Add("打印序号");
            for (int i = 1; i < rowCount; i++)
            {
                Element goodsRow = goodsList.Child(i);
                // If the shared quantity is in use and reads 0, the loop stops at that row, and
                // any rows already sent stay printed. Rows whose count is below 1 are skipped.
                int count = (goodsRow.Field("num").DecimalValue).ToInteger();
                if (inputPrintNum == true)
                {
                    count = (Q("#print_num").Field("num").DecimalValue).ToInteger();
                    if (count == 0) { Alert("请输入大于0的打印数量"); return; }
                    LDB.Cfg.Set("tags_print_num", count);
                }
                if (count < 1) continue;
                for (int j = 0; j < goodsRow.ChildrenCount; j++)
                {
                    Element cell = goodsRow.Child(j);
                    String cellValue = cell.Text;
                    try
                    {
                        // Errors are ignored, so a column with no matching substring in the
                        // template does not stop the print.
                        format.SetNamedSubStringValue(headerRows[j], cellValue);
                    }
                    catch (Exception)
                    {

                    }
                }
                //打印序号
                try
                {
                    // The value is the data row index starting at 1, so the third data row prints
                    // 3. Skipped rows still use up their numbers.
                    format.SetNamedSubStringValue(headerRows[goodsRow.ChildrenCount], i);
                }
                catch (Exception)
                {
                }

                ControlUtils.AddCateJson(goodsRow, format, "cat_json", "类目", "类目属性值");

                try
                {
                    // Each row is sent as one print job with count identical copies.
                    format.IdenticalCopiesOfLabel = count;
                    format.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    Alert("BarTender调用失败！");
                    return;
                }
            }
        }

        //是否允许自定义打印数量
        [ButtonStateChanged("widget[type=checkbox]")]
        void OnSwitchChange(Element e)
        {
            // Saves the switch to config before the body attribute is refreshed.
            inputPrintNum = e.BoolValue;
            LDB.Cfg["input_print_num"] = inputPrintNum;
            LoadLocalConfiguration();
        }

        private void LoadLocalConfiguration()
        {
            Element body = Q("body");
            // The body carries the noprintnum attribute only while the shared quantity is off.
            if (inputPrintNum == true)
            {
                body.RemoveAttr("noprintnum", true);
            }
            else
            {
                body.SetAttr("noprintnum", string.Empty, true);
            }
        }
    }
}
