/*
 * Turns a code scanned at stock-out into a StockGoodsBriefInfo that describes either one goods
 * spec or a suite. stockoutScanNo calls the wms.stockout.Base.scan procedure. When the code
 * matches one target, the returned fields are copied directly. When it matches several, the method
 * either picks the first caller-supplied spec id found in the returned spec_map or opens a barcode
 * selection dialog. For suites, convertSuiteDetailList expands the component rows into per-spec
 * quantities scaled by the suite count.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Model
{
    /// <summary>
    /// One component line of a suite: the spec, its quantity already multiplied by the suite count,
    /// and the suite it belongs to. convertSuiteDetailList leaves PositionId at its default of 0.
    /// </summary>
    public class SpecIdNumPair
    {
        public int SpecId;
        public decimal Num;
        public int SuiteId;
        public int PositionId;
    }

    /// <summary>
    /// Result of a stock-out scan. stockoutScanNo fills SuiteDetailList only when IsSuite is true
    /// and leaves it null otherwise.
    /// </summary>
    public class StockGoodsBriefInfo
    {
        public int TargetId;            //商品Id 或者 套件Id
        public bool IsSuite;            //是否为套件
        public int TargetNum;           //包含的goods_spec数量 or 套件数量
        public List<SpecIdNumPair> SuiteDetailList;    //套件 goods_spec列表

        public GoodsSnType SnType;
        public int SnId;                //单号唯一 - 只有为SN时并强制启用时唯一
        public string SnNo;             //NO  -只有为SN时并强制启用时唯一
        public bool Defect;             //瑕疵标记  
        public string ExtractedBarcode;
    }
}

namespace LorreZo
{
    public static class StockGoodsFacade
    {
        //扫描NO
        public static StockGoodsBriefInfo stockoutScanNo(Window window, int warehouseId, string scanNo, List<int> specIds = null, bool autoSelectOneGoods = false, bool isSingleExamine = false)
        {
            // A null procedure result is passed straight back as null, so callers must handle a
            // null return.
            IDictionary<string, object> rr = (IDictionary<string, object>)DB.Call("wms.stockout.Base.scan", warehouseId, scanNo, isSingleExamine);
            if (rr == null)
                return null;

            List<SpecIdNumPair> suiteDetailList = null;
            // When the result is flagged multiple, the target is chosen here instead of being read
            // from rr.
            if (rr["multiple"].ToBool())
            {
                string extract_barcode = (string)rr["extracted_barcode"];
                // Auto-selection needs all three: the option turned on, a spec id list from the
                // caller, and a spec_map in the result. The spec_map keys are spec ids as strings,
                // so each id is converted with ToString before lookup.
                if (autoSelectOneGoods && specIds != null && rr.ContainsKey("spec_map"))
                {
                    IDictionary<string, object> spec_map = (IDictionary<string, object>)rr["spec_map"];
                    // Candidates are tried in the order of specIds, so the first listed id present
                    // in spec_map wins. For example, specIds [7, 3] against keys '3' and '7'
                    // yields spec 7, and its spec_map value becomes TargetNum.
                    foreach (int spec_id in specIds)
                    {
                        if (!spec_map.ContainsKey(spec_id.ToString()))
                            continue;
                        return new StockGoodsBriefInfo
                        {
                            TargetId = spec_id,
                            IsSuite = false,
                            TargetNum = spec_map[spec_id.ToString()].ToInteger(),
                            SuiteDetailList = suiteDetailList,
                            SnType = GoodsSnType.NONE,
                            SnId = 0,
                            SnNo = string.Empty,
                            Defect = false,
                            ExtractedBarcode = extract_barcode
                        };
                    }
                    // If no supplied id is in spec_map, auto-selection returns null and does not
                    // fall back to the dialog.
                    return null;
                }
                else
                {
                    string barcode = (string)rr["barcode"];

                    // The dialog gets the barcode and the optional specIds list, and the code then
                    // reads the user's choice from gbsp.BriefInfo.
                    GoodsBarcodeSelectParams gbsp = new GoodsBarcodeSelectParams { Barcode = barcode, ExcludeSN = false, specIds = specIds };
                    // Any dialog result other than IDOK aborts the scan by throwing
                    // IgnoreException.
                    if (BaseWindow<bool>.DoModal<GoodsBarcodeSelectWindow, GoodsBarcodeSelectParams>(window, null, gbsp) != Window.IDOK)
                    {
                        throw new IgnoreException();
                    }

                    // For a chosen suite, the components are loaded with a second procedure call
                    // and scaled by the chosen count.
                    if (gbsp.BriefInfo.IsSuite)
                    {
                        IList<object> rr2 = (IList<object>)DB.Call("wms.stockout.Base.scanSuite", gbsp.BriefInfo.TargetId);
                        suiteDetailList = convertSuiteDetailList(rr2, gbsp.BriefInfo.TargetNum, gbsp.BriefInfo.TargetId);
                    }
                    // Serial fields are reset here (SnId 0, empty SnNo, no defect), while SnType
                    // comes from the dialog's choice and ExtractedBarcode from the first scan
                    // result.
                    return new StockGoodsBriefInfo
                    {
                        TargetId = gbsp.BriefInfo.TargetId,
                        IsSuite = gbsp.BriefInfo.IsSuite,
                        TargetNum = gbsp.BriefInfo.TargetNum,
                        SuiteDetailList = suiteDetailList,
                        SnType = gbsp.BriefInfo.SnType,
                        SnId = 0,
                        SnNo = string.Empty,
                        Defect = false,
                        ExtractedBarcode = extract_barcode
                    };
                }
            }
            else
            {
                // Single match: every field comes straight from the procedure result through
                // direct casts, so a value of a different type throws.
                bool is_suite = (bool)rr["is_suite"];
                if (is_suite)
                {
                    // suite_detail_list is cast to List<object>, while the multiple-match path
                    // passes an IList<object>; both fit the IList parameter of
                    // convertSuiteDetailList.
                    suiteDetailList = convertSuiteDetailList((List<object>)rr["suite_detail_list"], (int)rr["target_num"], (int)rr["target_id"]);
                }
                return new StockGoodsBriefInfo
                {
                    TargetId = (int)rr["target_id"],
                    IsSuite = is_suite,
                    TargetNum = (int)rr["target_num"],
                    SuiteDetailList = suiteDetailList,
                    SnType = (GoodsSnType)(int)rr["sn_type"],
                    SnId = (int)rr["sn_id"],
                    SnNo = (string)rr["sn_no"],
                    Defect = rr["defect"].ToBool(),
                    ExtractedBarcode = (string)rr["extracted_barcode"]
                };
            }
        }

        /// <summary>
        /// Expands suite component rows into SpecIdNumPair entries. A targetNum below 1 is raised
        /// to 1, so a zero or negative suite count still yields the per-suite quantities. For
        /// example, targetNum 0 with a row num of 2 gives Num 2, while targetNum 3 gives 6.
        /// </summary>
        private static List<SpecIdNumPair> convertSuiteDetailList(IList<object> detaiList, int targetNum, int suiteId)
        {
            if (targetNum < 1)
                targetNum = 1;

            List<SpecIdNumPair> ret = new List<SpecIdNumPair>();
            // Each element must be an OrderedDictionary<string, object>, because the foreach cast
            // throws on any other type. An empty list yields an empty result.
            foreach (OrderedDictionary<string, object> item in detaiList)
            {
                ret.Add(new SpecIdNumPair
                {
                    SpecId = (int)item["spec_id"],
                    Num = targetNum * item["num"].ToInteger(),
                    SuiteId = suiteId
                });
            }
            return ret;
        }
    }
}
