/*
 * Carries the data of one external print request as read-only values: a task id, a printer name or
 * a template-to-printer map, the logistics print rows, the external and optional ERP templates, a
 * page count with its start number, a preview flag and fixed-count settings. Values are gathered
 * in the nested Builder through one of its constructors plus chained setters. Build passes the
 * builder to the private constructor, which copies each value across. Only extraData can still
 * change after Build: it starts empty and is read later when print-log data is assembled.
 */
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Model
{
    /// <summary>
    /// 外部打印请求中传入的打印业务相关数据
    /// </summary>
    public class ExternalPrintInfo
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskId { get; }

        /// <summary>
        /// 外部打印机名称
        /// </summary>
        public string PrinterName { get; }

        /// <summary>
        /// 打印文档总数
        /// </summary>
        public int PrintSize { get; }

        /// <summary>
        /// 打印序号起始值
        /// </summary>
        public int StartCount { get; }

        /// <summary>
        /// 是否预览
        /// </summary>
        public bool Preview { get; }

        /// <summary>
        /// 物流单打印相关数据
        /// </summary>
        public List<PrintData> LogisticsPrintDataList { get; }

        /// <summary>
        /// 外部打印模板
        /// </summary>
        public ExternalTemplate ExternalTemplate { get; }

        /// <summary>
        /// ERP打印模板
        /// </summary>
        public PrintTemplate LocalTemplate { get; }

        // 额外数据，用于ERP打印记录上报
        public Dictionary<string, object> extraData { get; }

        /// <summary>
        /// 打印数量固定次数打印临时设置
        /// </summary>
        public FixPrintInfo FixPrintsInfo { get; }

        /// <summary>
        /// 模板和打印机映射关系
        /// </summary>
        public Dictionary<int, Control.BatchPrintUtils.TemplatePrinter> LogisticsTemplatePrinterMap { get; }

        /// <summary>
        /// Fields fixed by a constructor have getters only, while PrintSize, StartCount, Preview
        /// and PrintsInfo are changed through setters that return the same builder so calls can be
        /// chained.
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// Single-printer form without an ERP template, so ErpTemplate and the built
            /// LocalTemplate stay null; PrintSize and StartCount stay 0 unless set.
            /// </summary>
            public Builder(
                string taskId,
                string printerName,
                List<PrintData> logisticsPrintDataList,
                ExternalTemplate template)
            {
                TaskId = taskId;
                PrinterName = printerName;
                LogisticsPrintDataList = logisticsPrintDataList;
                ExternalTemplate = template;
                Preview = false;
            }

            /// <summary>
            /// Same as the first form plus an ERP template; a non-null ERP template later makes the
            /// print log report the local template id and the LOCAL type instead of the external
            /// ones.
            /// </summary>
            public Builder(
                string taskId,
                string printerName,
                List<PrintData> logisticsPrintDataList,
                ExternalTemplate template,
                PrintTemplate erpTemplate)
            {
                TaskId = taskId;
                PrinterName = printerName;
                LogisticsPrintDataList = logisticsPrintDataList;
                ExternalTemplate = template;
                ErpTemplate = erpTemplate;
                Preview = false;
            }

            /// <summary>
            /// Batch form: each template key maps to its own printer, so PrinterName and
            /// ExternalTemplate stay null and code reading them must use the map instead.
            /// </summary>
            public Builder(
                string taskId,
                List<PrintData> logisticsPrintDataList,
                Dictionary<int, Control.BatchPrintUtils.TemplatePrinter> logisticsTemplatePrinterMap)
            {
                TaskId = taskId;
                LogisticsPrintDataList = logisticsPrintDataList;
                LogisticsTemplatePrinterMap = logisticsTemplatePrinterMap;
                Preview = false;
            }

            public string TaskId { get; }

            public string PrinterName { get; }

            public int PrintSize { get; private set; }

            public int StartCount { get; private set; }

            public bool Preview { get; private set; }

            public List<PrintData> LogisticsPrintDataList { get; }

            public ExternalTemplate ExternalTemplate { get; }

            public PrintTemplate ErpTemplate { get; }

            public FixPrintInfo PrintsInfo { get; private set; }

            public Dictionary<int, Control.BatchPrintUtils.TemplatePrinter> LogisticsTemplatePrinterMap { get; }

            public Builder SetPrintSize(int printSize)
            {
                PrintSize = printSize;
                return this;
            }

            public Builder SetStartCount(int startCount)
            {
                StartCount = startCount;
                return this;
            }

            public Builder SetPreview(bool preview)
            {
                Preview = preview;
                return this;
            }

            public Builder SetPrintsInfo(FixPrintInfo printsInfo)
            {
                PrintsInfo = printsInfo;
                return this;
            }

            /// <summary>
            /// Can be called more than once; each call makes a new object from the current builder
            /// values.
            /// </summary>
            public ExternalPrintInfo Build()
            {
                return new ExternalPrintInfo(this);
            }
        }

        /// <summary>
        /// Copies references only, so the built object and the builder share the same print data
        /// list and template map, and later changes to them show through both.
        /// </summary>
        private ExternalPrintInfo(Builder builder)
        {
            TaskId = builder.TaskId;
            PrinterName = builder.PrinterName;
            PrintSize = builder.PrintSize;
            StartCount = builder.StartCount;
            Preview = builder.Preview;
            LogisticsPrintDataList = builder.LogisticsPrintDataList;
            ExternalTemplate = builder.ExternalTemplate;
            LocalTemplate = builder.ErpTemplate;
            LogisticsTemplatePrinterMap = builder.LogisticsTemplatePrinterMap;
            // A new empty dictionary per instance; nothing from the builder goes here.
            extraData = new Dictionary<string, object>();
            FixPrintsInfo = builder.PrintsInfo;
        }
    }
}
