/*
 * Resolves a scanned barcode or merchant number to a GoodsBriefInfo by querying stored procedures
 * through DB.Call and DB.Row, and opens a modal picker whenever a lookup returns more than one
 * row. GetGoodsBriefInfoByBarcode is the main path. It scans by warehouse or by barcode and, if
 * allowed, falls back to a fuzzy or exact merchant-number lookup, the exact one being
 * GetGoodsBriefInfoBySpecNO. GetPackageBriefInfoByBarcode follows the same pattern for package
 * barcodes but fills fewer fields. A picker that ends with anything other than IDOK raises
 * IgnoreException instead of returning null. The two LaunchGoodsPage overloads build an item-page
 * URL from a platform id and goods or spec ids, then open it with Utils.ShellExec.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using LorreZo.Model;
using LorreZo.Control;
using CommonUtil;
using Htmlayout;

namespace LorreZo
{
    public static class GoodsFacade
    {
        /// <summary>
        /// Returns null when the scan finds nothing and tryMerchantNO is false; otherwise it
        /// returns one of three results. A fuzzy multi-match picked by the user gives a list result
        /// with isList set, several barcode rows give the picker's BriefInfo, and a single row
        /// gives a fully filled result. Either scan's row may lack some columns, so type and
        /// quantity are each read from whichever of two column names is present.
        /// </summary>
        public static GoodsBriefInfo GetGoodsBriefInfoByBarcode(Htmlayout.Window window, string barcode, bool excludeSN = false, bool tryMerchantNO = false, int warehouseId = 0, bool likeQuerySpecNo = false)
        {
            List<object> ds;
            // A warehouseId of zero or less uses the plain barcode scan instead of the
            // warehouse-aware one.
            if (warehouseId > 0)
            {
                ds = DB.Call("wms.StockSpec.smartScan", warehouseId, barcode) as List<object>;
            }
            else
            {
                ds = DB.Call("goods.Barcode.scan", barcode) as List<object>;
            }
            // A null or empty result leads to the merchant-number fallback.
            if (ds == null || ds.Count == 0)
            {
                if (!tryMerchantNO)
                {
                    return null;
                }
                // likeQuerySpecNo selects a fuzzy search that can match several specs; otherwise
                // GetGoodsBriefInfoBySpecNO does an exact lookup and yields null when nothing
                // matches.
                if (likeQuerySpecNo)
                {
                    IList<object> goodsSpecs = DB.Call("goods.MerchantNo.getLikeByMerchantNO", barcode) as IList<object>;
                    if (goodsSpecs == null || goodsSpecs.Count == 0)
                        return null;
                    // With several fuzzy matches, the picker fills param.BriefInfos. Only
                    // GoodsInfos and isList are set on the result, so TargetId and the other
                    // single-target fields keep their defaults and callers must test isList first.
                    if (goodsSpecs.Count > 1)
                    {
                        GoodsSpecSelectMoreParams param = new GoodsSpecSelectMoreParams()
                        {
                            specNo = barcode
                        };
                        if (BaseWindow<bool>.DoModal<GoodsSpecMoreSelectWindow, GoodsSpecSelectMoreParams>(window, null, param) != Window.IDOK)
                            throw new IgnoreException();
                        return new GoodsBriefInfo
                        {
                            GoodsInfos = param.BriefInfos,
                            isList = true
                        };
                    }
                    else
                    {
                        // A single fuzzy match sets only TargetId and IsSuite; SnType keeps its
                        // default and TargetNum stays 0.
                        GoodsBriefInfo item = new GoodsBriefInfo();
                        var row = (IDictionary<string, object>)goodsSpecs[0];
                        item.TargetId = (int)row["target_id"];
                        item.IsSuite = row["is_suite"].ToBool();
                        return item;
                    }
                }else
                {
                    
                    return GetGoodsBriefInfoBySpecNO(barcode);
                }
            }
            // Several rows for one barcode go to the picker with ExcludeSN passed along. The
            // strong-serial check further down runs only on the single-row path.
            if (ds.Count > 1)
            {
                GoodsBarcodeSelectParams param = new GoodsBarcodeSelectParams()
                {
                    Barcode = barcode,
                    ExcludeSN = excludeSN
                };
                if (BaseWindow<bool>.DoModal<GoodsBarcodeSelectWindow, GoodsBarcodeSelectParams>(window, null, param) != Window.IDOK)
                    throw new IgnoreException();
                return param.BriefInfo;
            }

            var subInfo = (IDictionary<string, object>)ds[0];
            // target_id must be present and hold an int, or the cast throws.
            int targetId = (int)subInfo["target_id"];
            int targetType = 0;
            // target_type_for_client takes precedence over type. If neither column exists,
            // targetType stays 0 and IsSuite ends up false.
            if (subInfo.ContainsKey("target_type_for_client"))
            {
                targetType = (int)subInfo["target_type_for_client"];
            }
            else if (subInfo.ContainsKey("type"))
            {
                targetType = (int)subInfo["type"];
            }
            int targetNum = 0;
            // contain_num takes precedence over target_num. For example, a row with contain_num 12
            // and target_num 1 gives TargetNum 12, and a row with neither gives 0.
            if (subInfo.ContainsKey("contain_num"))
            {
                targetNum = (int)subInfo["contain_num"];
            }
            else if (subInfo.ContainsKey("target_num"))
            {
                targetNum = (int)subInfo["target_num"];
            }
            GoodsSnType snType = (GoodsSnType)subInfo["sn_type"];
            // With excludeSN set, a STRONG serial-number item is rejected. A second query fetches
            // the goods name so the AlertException can name it.
            if (excludeSN && snType == GoodsSnType.STRONG)
            {
                var goods = DB.Row("goods.Goods.getByTarget", targetType, targetId);
                throw new AlertException("启用强序列号货品不可扫条码,货品名称:" + goods["goods_name"]);
            }
            ScCodeInfo scCodeInfo = null;
            // ScCodeInfo is built only when scan_type equals 2; otherwise scCodeInfo stays null.
            // Each id becomes 0 when its column is missing or null.
            if (subInfo.ContainsKey("scan_type") && (int)subInfo["scan_type"] == 2)
            {
                scCodeInfo = new ScCodeInfo {
                    positionId = subInfo.ContainsKey("position_id") && subInfo["position_id"] != null? (int)subInfo["position_id"]:0,
                    stockinId = subInfo.ContainsKey("stockin_id") && subInfo["stockin_id"] != null? (int)subInfo["stockin_id"]:0,
                    stockoutId = subInfo.ContainsKey("stockout_id") && subInfo["stockout_id"] != null? (int)subInfo["stockout_id"] : 0
                };
            }
            // IsSuite is true exactly when the resolved targetType is 2.
            return new GoodsBriefInfo
            {
                TargetId = targetId,
                IsSuite = (targetType == 2),
                SnType = snType,
                TargetNum = targetNum,
                scCodeInfo = scCodeInfo
            };
        }

        /// <summary>
        /// Package counterpart of the barcode lookup: several rows open the same picker with
        /// IsPackage set. A single row gives a non-suite result with SnType NONE, and GetValue with
        /// default 0 means a missing target_id yields 0 instead of throwing.
        /// </summary>
        public static GoodsBriefInfo GetPackageBriefInfoByBarcode(Htmlayout.Window window, string barcode, bool excludeSN = false)
        {
            List<object> queryResult = DB.Call("goods.Barcode.getPackage", barcode) as List<object>;
            if (queryResult == null || queryResult.Count == 0)
                return null;
            if (queryResult.Count > 1)
            {
                GoodsBarcodeSelectParams param = new GoodsBarcodeSelectParams()
                {
                    Barcode = barcode,
                    ExcludeSN = excludeSN,
                    IsPackage =true
                };
                if (BaseWindow<bool>.DoModal<GoodsBarcodeSelectWindow, GoodsBarcodeSelectParams>(window, null, param) != Window.IDOK)
                    throw new IgnoreException();
                return param.BriefInfo;
            }
            var subInfo = (IDictionary<string, object>)queryResult[0];
            int targetId = subInfo.GetValue("target_id", 0).ToInteger();
            return new GoodsBriefInfo
            {
                IsSuite = false,
                TargetId = targetId,
                SnType = GoodsSnType.NONE,
            };
        }

        /// <summary>
        /// Exact merchant-number lookup that returns null when no row is found; only TargetId and
        /// IsSuite are filled.
        /// </summary>
        public static GoodsBriefInfo GetGoodsBriefInfoBySpecNO(string specNO)
        {
            Row info = DB.Row("goods.MerchantNo.getByMerchantNO", specNO);
            if (info == null)
            {
                return null;
            }
            return new GoodsBriefInfo
            {
                TargetId = (int)info["target_id"],
                IsSuite = info["is_suite"].ToBool()
            };
        }

        /// <summary>
        /// Maps a platform id to an item-page URL built around goodsId. An unsupported platform
        /// shows an alert and returns without opening anything.
        /// </summary>
        public static void LaunchGoodsPage(Htmlayout.Window win, int platformId, int subPlatformId, string goodsId, string specId)
        {
            string url;
            switch (platformId)
            {
                //淘宝
                case 1:
                    {
                        // Sub-platform 0 selects the first host, and any other value selects the
                        // second.
                        if (subPlatformId == 0)
                        {
                            url = string.Format(@"http://item.taobao.com/item.htm?id={0}", goodsId);
                        }
                        else
                        {
                            url = string.Format(@"http://detail.tmall.com/item.htm?id={0}", goodsId);
                        }
                        break;
                    }
                case 3:
                    {
                        // specId is used whenever it differs from the empty string; only an empty
                        // specId falls back to goodsId.
                        url = string.Format(@"http://item.jd.com/{0}.html", specId != String.Empty ? specId : goodsId);
                        break;
                    }
                case 5:
                    {
                        url = string.Format(@"http://www.amazon.cn/gp/product/{0}", goodsId);
                        break;
                    }
                case 6:
                    {
                        url = string.Format(@"http://item.yhd.com/item/{0}", goodsId);
                        break;
                    }
                case 7:
                    {
                        url = string.Format(@"http://product.dangdang.com/{0}.html", goodsId);
                        break;
                    }
                case 9:
                    {
                        url = string.Format(@"http://detail.1688.com/offer/{0}.html", goodsId);
                        break;
                    }
                case ShopPlatformId.PLATFORM_PDD:
                    {
                        url = string.Format(@"https://mobile.yangkeduo.com/goods.html?goods_id={0}", goodsId);
                        break;
                    }
                case ShopPlatformId.PLATFORM_FXG:
                    url = $"https://haohuo.jinritemai.com/ecommerce/trade/detail/index.html?id={goodsId}";
                    break;
                default:
                    {
                        win.Alert("该平台目前不支持");
                        return;
                    }
            }
            // Every case that reaches this line has assigned url, because the default case returns
            // first.
            Utils.ShellExec(url);
        }

        /// <summary>
        /// Looks up the shop to get its platform and sub-platform ids. If no shop row is found, the
        /// method silently does nothing.
        /// </summary>
        public static void LaunchGoodsPage(Htmlayout.Window win, int shopId, string goodsId, string specId)
        {
            var shop = DB.Row("setting.Shop.getBrief", shopId);
            if (shop != null)
            {
                LaunchGoodsPage(win, (int)shop["platform_id"], (int)shop["sub_platform_id"], goodsId, specId);
            }
        }


    }
}
