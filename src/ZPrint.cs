/*
 * Plain data holders for print jobs: a printer context with its pending jobs, pending job
 * parameters, job data, selected orders for printing, repicking and mixed printing, and a print
 * plan that converts to and from a dictionary. PrintPlanCfg is the only type with methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using fastJSON;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
	/// <summary>
	/// Pairs a printer name and device with the jobs still waiting for it.
	/// </summary>
	internal class PrintContext
	{
		public List<PendingData> pending;
		public string printerName;
		public Printer dev;
	}

	internal class PendingPars
	{
		public int printNum;
		public int cacheNum;
		public string templateId;
		public int sendbillTemplateId;
		public PrintTemplateType templateType;
		public int picklistTemplateId;
		public int copies;
		/// <summary>
		/// Starts as "0" rather than null.
		/// </summary>
		public string logisticsTemplateId = "0";
		public List<int> queue;
	}

	class JobData
	{
		public int orderMask;

		public List<int> orders;
		public string batchNO;
		public PrintTemplateType templateType;

		public string templateId;
		public int copies;

		public List<PrintData> cacheData;
	}

	/// <summary>
	/// A job extended with its parameters, a sequence holder and leftover data.
	/// </summary>
	class PendingData : JobData
	{
		public object leftData;
		public RefValue<int> seq;

		public PendingPars pars;
	}

	class SelectOrders
	{
		public List<int> orders;
		public int logisticsId;
		public int warehouseId;
		public bool printBtn;
		public Action printCb;
		public Dictionary<int, List<int>> warehouse2StockoutId;
	}

	class SelectOrdersForRepick
	{
		public List<int> stockoutIds;
		public IList Errorlist;
	}

	/// <summary>
	/// Sets and maps describing a mixed selection, grouped by warehouse, and by logistics within
	/// each warehouse.
	/// </summary>
	class SelectOrdersForMixPrint
	{
		public HashSet<string> logisticsTypeSet;
		public HashSet<string> batchNoSet;
		public HashSet<string> pickListNoSet;
		public HashSet<int> warehouseIdSet;
		public HashSet<int> stockoutIdSet;
		public Dictionary<int, List<int>> warehouse2StockoutId;
		public Dictionary<int, HashSet<string>> warehouse2BatchNoSet;
		public Dictionary<int, Dictionary<int, List<int>>> warehouse2logistics2StockoutMap;
		public HashSet<int> logisticsIdSet;
		public HashSet<int> zoneIdSet;
		public List<int> selectedStockoutIdList;
		public List<int> sequenceStockoutList;
	}

	class PrintPlanCfg
	{
		public string action;
		public int planId; //新增字段 兼容接口
		public string planName;
		public int pickBillSize;
		public int logisticsId;
		public List<List<int>> queues;
		public List<string> printers;
		public int orderMask;
		public int sendbillTemplateId;
		public int logisticsTemplateType;
		public string logisticsTemplateId;
		public int picklistTemplateId;
		/// <summary>
		/// Builds the dictionary form. planId and logisticsId are left out, and the three template
		/// ids are stored under shortened keys.
		/// </summary>
		public Dictionary<string, object> ToDictionary()
		{
			return new Dictionary<string, object>
			{
				["action"] = action,
				["planName"] = planName,
				["pickBillSize"] = pickBillSize,
				["queues"] = queues,
				["printers"] = printers,
				["orderMask"] = orderMask,
				["sendbill"] = sendbillTemplateId,
				["logistics"] = logisticsTemplateId,
				["picklist"] = picklistTemplateId,
				["logisticsTemplateType"]=logisticsTemplateType
			};
		}

		/// <summary>
		/// Reads a plan back from a dictionary. Every key except planId is read with the indexer
		/// and a direct cast, so it must be present with the exact type: a boxed long under
		/// pickBillSize throws InvalidCastException. planId defaults to 0 when missing.
		/// </summary>
		public static PrintPlanCfg FromDictionary(IDictionary<string, object> dict)
		{
			var plan = new PrintPlanCfg();
			plan.action = (string)dict["action"];
			plan.planName = (string)dict["planName"];
			plan.pickBillSize = (int)dict["pickBillSize"];
			plan.queues = new List<List<int>>();
			// Each queue arrives as a list of objects and is copied element by element into a list
			// of int, so [[1,2],[3]] stays two queues.
			foreach (List<object> queue in (List<object>)dict["queues"])
			{
				List<int> queueInt = new List<int>();
				foreach (int c in queue)
				{
					queueInt.Add(c);
				}
				plan.queues.Add(queueInt);
			}
			plan.printers = new List<string>();
			foreach (string value in (List<object>)dict["printers"])
			{
				plan.printers.Add(value);
			}
			plan.orderMask = (int)dict["orderMask"];
			plan.sendbillTemplateId = (int)dict["sendbillTemplateId"];
			// ToString accepts either a number or a string, so 12 becomes "12".
			plan.logisticsTemplateId = dict["logisticsTemplateId"].ToString();
			plan.picklistTemplateId = (int)dict["picklistTemplateId"];
			plan.planId = dict.GetValue("planId", 0).ToInteger();
			plan.logisticsTemplateType = (int)dict["logisticsTemplateType"];
			return plan;
		}
	}
}
