/*
 * Builds one-line log messages for the stages of a batch print job (start, data fetched, data
 * sent, end) and for orders that failed, and writes them through LocalLog.InfoLog. Most messages
 * begin with erpTaskId + "][" so that, inside InfoLog's "[INFO] [...]" wrapper, the task id sits
 * in its own bracket. For example, PrintEndLog(5, "T1") writes "[INFO] [T1][记录打印日志:{打印数量:5}]". A
 * null or empty task id is left out by the builders that check it. The end and get-data logs
 * concatenate it unconditionally.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static LorreZo.Control.BatchPrintUtils;
using CommonUtil;

namespace LorreZo.Service
{
    public static class PrintLocalLog
    {
        /// <summary>
        /// 记录日志-打印开始
        /// </summary>
        /// <param name="erpTaskId"></param>
        /// <param name="templatePrinter"></param>
        /// <param name="msg"></param>
        public static void PrintStartLog(string erpTaskId, TemplatePrinter templatePrinter, string msg = "")
        {
            // A TemplateType above zero labels the job as a component batch print; zero or below
            // labels it as a local batch print.
            string printType = templatePrinter.TemplateType > 0 ? "批量组件打印" : "批量本地打印";
            string printerName = templatePrinter.PrinterName;
            string printTemplate = templatePrinter.TemplateId;
            string action = templatePrinter.Action;
            PrintStartLog(printType, printerName, printTemplate, action, msg, erpTaskId);
        }
        /// <summary>
        /// 记录日志-打印开始
        /// </summary>
        public static void PrintStartLog(string printType = "", string printerName = "", string printTemplate = "", string action = "", string msg ="", string erpTaskId = "")
        {
            // Each non-empty piece is appended with a "----" separator, and empty pieces are
            // skipped. With task "T1", type "X" and printer "P", the text is
            // "T1][----打印开始----X----P----".
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(erpTaskId))
            {
                sb.Append(erpTaskId +"][");
            }
            sb.Append("----打印开始----");
            if (!string.IsNullOrEmpty(printType)){
                sb.Append(printType +"----");
            }
            if (!string.IsNullOrEmpty(printerName))
            {
                sb.Append(printerName + "----");
            }
            if (!string.IsNullOrEmpty(printTemplate))
            {
                sb.Append("打印模板:"+printTemplate + "----");
            }
            if (!string.IsNullOrEmpty(action))
            {
                sb.Append(action + "----");
            }
            if (!string.IsNullOrEmpty(msg))
            {
                sb.Append(msg + "----");
            }
            LocalLog.InfoLog(sb.ToString());
        }

        /// <summary>
        /// 记录日志-获取数据成功
        /// </summary>
        /// <param name="idCount"></param>
        /// <param name="dataCount"></param>
        public static void PrintGetDataLog(string erpTaskId, int idCount, int dataCount)
        {
            // Records the number of ids requested next to the number of records returned, so a
            // mismatch is visible in the log.
            LocalLog.InfoLog(erpTaskId + "][获取打印数据成功:{请求数量:"+ idCount + "}&{返回数据数量:" + dataCount + "}");
        }
        /// <summary>
        /// 记录日志-发送数据到组件
        /// </summary>
        /// <param name="printDataList"></param>
        /// <param name="msg"></param>
        /// <param name="name"></param>
        /// <param name="taskId"></param>
        public static void PrintSendDataLog(IList<PrintData> printDataList, string msg, string name = "", string taskId = "", string erpTaskId = "")
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(erpTaskId))
            {
                sb.Append(erpTaskId + "][");
            }
            sb.Append(msg +":");
            if (!string.IsNullOrEmpty(name))
            {
                sb.Append("{" + name + "打印组件}&");
            }
            if (!string.IsNullOrEmpty(taskId))
            {
                sb.Append("{打印任务:" + taskId + "}&"); 
            }
            // The summary line, ending with the list count, is logged and the builder cleared
            // before the per-order lines start.
            sb.Append("{打印数量:" + printDataList.Count + "}");
            LocalLog.InfoLog(sb.ToString());
            sb.Clear();

            //每阶段不同条数 - 单行条数
            int lineSum = 360;
            // Orders are logged in chunks of lineSum (360) per line. For 800 orders the lines
            // cover indices 0–359, 360–719 and 720–799. The last chunk is closed by the i ==
            // Count-1 test. An empty list logs only the summary line.
            for (int i = 0; i < printDataList.Count; i++)
            {
                PrintData printData = printDataList[i];
                //货品数量
                int goodsCount = 0;
                // The goods count is the row count of the "details" table, or 0 when the tables or
                // that entry are missing or null.
                if (printData.Tables != null && printData.Tables.Count != 0 && printData.Tables.ContainsKey("details") && printData.Tables["details"] != null)
                {
                    goodsCount = printData.Tables["details"].Count;
                }
                //物流单号
                string logisticsNo = printData.Order["logistics_no"].ToString();
                //每次换行时 创建新的sb
                if (i % lineSum == 0)
                {
                    // At the start of each chunk, the task id prefix and the opening brace of the
                    // list are written.
                    if (!string.IsNullOrEmpty(erpTaskId))
                    {
                        sb.Append(erpTaskId + "][");
                    }
                    sb.Append("==>  {物流单号#货品数量: ");
                }
                //每次都加上当前行的值
                sb.Append(logisticsNo + "#" + goodsCount + ";");
                //每次记录日志后，重新创建字符串
                if (i % lineSum == lineSum -1 || i == printDataList.Count - 1)
                {
                    // Closes and flushes the chunk when it reaches lineSum entries or the last
                    // order.
                    sb.Append("}");
                    LocalLog.InfoLog(sb.ToString());
                    sb.Clear();
                }

            }
        }

        /// <summary>
        /// 记录日志-发送数据到组件
        /// </summary>
        /// <param name="printDataList"></param>
        /// <param name="msg"></param>
        /// <param name="name"></param>
        /// <param name="taskId"></param>
        public static void PrintPickListDataLog(IList<PrintData> printDataList, string msg, string name = "", string taskId = "", string erpTaskId = "")
        {
            // Same header as PrintSendDataLog, but with no count and no per-order lines; the text
            // ends with a closing brace.
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(erpTaskId))
            {
                sb.Append(erpTaskId + "][");
            }
            sb.Append(msg + ":");
            if (!string.IsNullOrEmpty(name))
            {
                sb.Append("{" + name + "打印组件}&");
            }
            if (!string.IsNullOrEmpty(taskId))
            {
                sb.Append("{打印任务:" + taskId + "}&");
            }
            sb.Append("}");
            LocalLog.InfoLog(sb.ToString());
        }

        /// <summary>
        /// 记录日志-打印结束
        /// </summary>
        /// <param name="num"></param>
        public static void PrintEndLog(int num, string erpTaskId)
        {
            // The task id is concatenated without an emptiness check, unlike the builders above.
            LocalLog.InfoLog(erpTaskId + "][记录打印日志:{打印数量:" + num + "}");
        }

        /// <summary>
        /// 记录打印错误的单据日志
        /// </summary>
        /// <param name="orderData"></param>
        /// <param name="logInfo"></param>
        public static void LogPrintOrder(PrintData orderData, string logInfo = "")
        {
            // Splits the print data into its order and tables and uses the overload below.
            LogPrintOrder(orderData.Order, orderData.Tables, logInfo);
        }

        /// <summary>
        /// 记录打印错误的单据日志
        /// </summary>
        /// <param name="order"></param>
        /// <param name="tables"></param>
        /// <param name="logInfo"></param>
        public static void LogPrintOrder(IDictionary<string, object> order, IDictionary<string, IList<IDictionary<string, object>>> tables, string logInfo = "")
        {
            // Output layout: logInfo, then a header and the order serialized with fastJSON and
            // passed through Utils.AesEncrypt with PRINT_LOG_ENCODE_STRING, then, if there are
            // tables, a second header and each table.
            StringBuilder sb = new StringBuilder();
            //主单
            sb.Append(logInfo).Append("\n主单:\n").Append(Utils.AesEncrypt(fastJSON.JSON.ToJSON(order), Utils.PRINT_LOG_ENCODE_STRING));
            //明细
            if (tables != null && tables.Count > 0)
            {
                sb.Append("\n明细:\n");
            }
            // A null tables argument is replaced by an empty dictionary, so the loop is simply
            // skipped. Each entry is serialized whole and appended back to back, with no
            // separator.
            foreach (var table in tables ?? new Dictionary<string, IList<IDictionary<string, object>>>())
            {
                sb.Append(fastJSON.JSON.ToJSON(table));
            }
            LocalLog.InfoLog(sb.ToString());
        }
    }
}
