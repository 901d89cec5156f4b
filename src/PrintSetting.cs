/*
 * Keeps a fixed set of named print options and reads them from one in-memory dictionary, which is
 * filled in a single batch from DB.Cfg the first time any option is read, changed or reloaded.
 * Each static PrintSetting instance registers its name while the class initializes, and the nested
 * cache uses that full name list for its batch read. Reads go through one lookup that writes the
 * caller's default back for missing or null keys, so the first default used for a key sticks until
 * a reload. Changes only touch the cache, and reloadCaches rebuilds it from storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
	public class PrintSetting
	{
		/// <summary>
		/// This must stay declared above the static PrintSetting instances: field initializers run
		/// in textual order, and each constructor adds to this set, so a later declaration would
		/// still be null when they run.
		/// </summary>
		private static readonly HashSet<String> PrintSettingList = new HashSet<string>();

		// bind its id to shipping type, see PrintTemplateType
		public static readonly Dictionary<PrintTemplateType, string> AllowUseNorviToPrinterType
			 = new Dictionary<PrintTemplateType, string> {
				{PrintTemplateType.CAINIAO, "cainiao"}, // 菜鸟-通用
				{PrintTemplateType.JD, "jingdong"}, // 京东
				{PrintTemplateType.PDD, "pinduoduo"}, // 拼多多
				{PrintTemplateType.DOUYIN, "doudian"}, // 抖音
				{PrintTemplateType.KUAISHOU, "kuaishou"}, // 快手
				{PrintTemplateType.WEIPINHUI, "vip"}, // 唯品会
				{PrintTemplateType.TXHJ, "txsph"}, // 视频号小商店
				{PrintTemplateType.JDPDF, "PDF"}, // 京东电子面单
				{PrintTemplateType.SFPDF, "PDF"}, // 顺丰电子面单
				{PrintTemplateType.XIAOHONGSHU, "xiaohongshu"}, // 小红书
				{PrintTemplateType.WXVIDEO, "txsph"}, // 微信视频号
				{PrintTemplateType.YOUZAN, "cainiao"}, // 有赞
				{PrintTemplateType.DEWU, "dewu"}, // 得物
				{PrintTemplateType.LOCAL, "norvito"}, // 本地打印机
				{PrintTemplateType.AKC, "aikucun"} // 爱库存发货单
			};

		public static readonly HashSet<String> VirtualPrinter = new HashSet<String>()
			{
				"导出为WPS PDF",
				"OneNote (Desktop)", "Microsoft XPS Document Writer", "Microsoft Print to PDF"
			};

		public static readonly PrintSetting OpenAsynchronousPrint = new PrintSetting("open_asynchronous_print");
		public static readonly PrintSetting ExternalPrintSize = new PrintSetting("external_print_size");
		public static readonly PrintSetting OncePrintDataSize = new PrintSetting("once_print_data_size");
		public static readonly PrintSetting PrintRefreshLimit = new PrintSetting("print_refresh_limit");
		public static readonly PrintSetting PrintDataPageSize = new PrintSetting("print_data_page_size");
		public static readonly PrintSetting PrintTaskUseLogisticsNo = new PrintSetting("print_task_use_logistics_no");
		public static readonly PrintSetting NorvitoPrintHelpTest = new PrintSetting("norvito_print_help_test");
		public static readonly PrintSetting UseNorvitoPrintHelpPrint = new PrintSetting("use_norvito_print_help_print");
		public static readonly PrintSetting UseNorvitoPrintPickListHelpPrint = new PrintSetting("norvito_print_pick_list");
		public static readonly PrintSetting RecordNorvitoPrintLog = new PrintSetting("record_norvito_print_log");
		public static readonly PrintSetting RecordNorvitoPrintLogOnceCount = new PrintSetting("record_norvito_print_log_once_count");
		public static readonly PrintSetting LocalNorvitoPrintHelpPrint = new PrintSetting("local_norvito_print_help_print");
		public static readonly PrintSetting NorvitoPrintGroupCount = new PrintSetting("norvito_print_group_count");
		public static readonly PrintSetting StockSalesUseNorvitoPrintLogistics = new PrintSetting("stock_sales_use_norvito_print_logistics");
		public static readonly PrintSetting OpenSfPrintPdf = new PrintSetting("open_sf_print_pdf");
		public static readonly PrintSetting IsLogPrintRequest = new PrintSetting("is_log_print_request");
		public static readonly PrintSetting PreDownloadPrintPicture = new PrintSetting("pre_download_print_picture");
		public static readonly PrintSetting PreDownloadPrintPictureRetryCount = new PrintSetting("pre_download_print_picture_retry_count");


		// 设置名称
		private readonly String name;

		/// <summary>
		/// The constructor is private, so the static fields below are the only instances, and each
		/// one's name goes into PrintSettingList for the batch load.
		/// </summary>
		private PrintSetting(String name)
		{
			this.name = name;
			PrintSettingList.Add(name);
		}

		public int GetValue(int defaultValue)
		{
			return PrintSettingCache.GetSetting(this.name, defaultValue);
		}

		public bool GetValue(bool defaultValue)
		{
			return PrintSettingCache.GetSetting(this.name, defaultValue);
		}

		public void ChangeCacheValue(Object value)
		{
			PrintSettingCache.ChangeSetting(this.name, value);
		}

		public static void ChangeCacheValue(String name, Object value)
		{
			PrintSettingCache.ChangeSetting(name, value);
		}

		/// <summary>
		/// The first call also runs the cache's static constructor, so storage is read once there
		/// and then again by the reload itself.
		/// </summary>
		public static void reloadCaches()
		{
			PrintSettingCache.reloadCaches();
		}

		private static class PrintSettingCache
		{
			static PrintSettingCache()
			{
				InitSetting();
			}

			/// <summary>
			/// Reading PrintSettingList here runs PrintSetting's field initializers if they have
			/// not run yet, so every declared name is in the batch request. If the load throws, the
			/// cache starts empty, the error is logged, and every read falls back to the caller's
			/// default.
			/// </summary>
			private static void InitSetting()
			{
				try
				{
					_printSettingMapCache = DB.Cfg.GetBatch(PrintSettingList.ToArray());
					Session.Transform("fuzzy", "1301109");
				}
				catch (Exception e)
				{
					_printSettingMapCache = new Dictionary<string, object>();
					LocalLog.ErrorLog(e);
				}
			}

			private static IDictionary<String, Object> _printSettingMapCache;

			/// <summary>
			/// A missing key or a stored null returns the default and also writes it into the
			/// cache. For example, GetValue(5) on a missing key stores 5, and a later GetValue(10)
			/// on that key returns 5, not 10.
			/// </summary>
			private static Object TryGetSetting(String key, Object defaultValue)
			{
				Object value;
				// 从全局的脏缓存获取
				if (_printSettingMapCache.ContainsKey(key) && _printSettingMapCache[key] != null)
				{
					value = _printSettingMapCache[key];
				}
				else
				{
					value = defaultValue;
					_printSettingMapCache[key] = value; // 记录下默认值
				}
				return value;
			}

			/// <summary>
			/// Convert.ToInt32 accepts numbers and numeric strings; anything it rejects, such as
			/// "abc", is logged and the caller's default is returned instead of the exception.
			/// </summary>
			public static int GetSetting(String key, int defaultValue)
			{
				try
				{
					Object value = TryGetSetting(key, defaultValue);
					return Convert.ToInt32(value);
				}
				catch (Exception e)
				{
					LocalLog.ErrorLog(e);
					return defaultValue;
				}
			}

			/// <summary>
			/// Booleans are kept as 1 or 0, so a default of true is cached as 1. Only a stored
			/// value that converts to exactly 1 reads as true; 2 or -1 read as false.
			/// </summary>
			public static bool GetSetting(String key, bool defaultValue)
			{
				try
				{
					Object value = TryGetSetting(key, defaultValue ? 1 : 0);
					return Convert.ToInt32(value) == 1;
				}
				catch (Exception e)
				{
					LocalLog.ErrorLog(e);
					return defaultValue;
				}
			}

			/// <summary>
			/// This only replaces the in-memory entry; nothing is written to DB.Cfg, so a
			/// reloadCaches call discards the change.
			/// </summary>
			public static void ChangeSetting(String key, Object value)
			{
				_printSettingMapCache[key] = value;
			}


			/// <summary>
			/// The empty dictionary is assigned first so the cache is never left null if
			/// InitSetting fails; InitSetting then replaces it with the batch result or another
			/// empty dictionary.
			/// </summary>
			public static void reloadCaches()
			{
				_printSettingMapCache = new Dictionary<string, object>();
				InitSetting();
			}
		}
	}
}
