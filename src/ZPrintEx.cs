/*
 * Holds the templates, order mask and print data for one print run, plus a function that splits
 * the data into PrintNode groups, each carrying its own mask, templates and print list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
	public class FixPrintInfo
	{
		public PrintTemplate sendTemplate;
		public PrintTemplate picklistTemplate;
		public PrintTemplate logisticsErpTemplate;

		public ExternalTemplate logisticsExternalTemplate;
		public List<PrintData> printDataList;
		public int orderMask;

		public PrintTemplateType logisticsTemplateType;

		/// <summary>
		/// Turns the full print data list into the groups printed separately.
		/// </summary>
		public Func<List<PrintData>, List<PrintNode>> classifyFunc;
	}

	public class PrintNode
	{
		public int orderMask;
		public PrintTemplate erpTemplate;
		public ExternalTemplate externalTemplate;
		public PrintTemplateType logisticsPrintType;
		public List<PrintData> printList;
	}
}
