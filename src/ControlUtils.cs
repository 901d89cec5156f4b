/*
 * Static helpers shared by windows: loading sound sets into a CommonUtil.WaveOut, reading custom
 * attribute names and sales day windows from the database through static caches, writing those
 * names into elements and label dictionaries, building internal URLs, and pushing JSON custom
 * fields into a print format. The caches are static fields. Passing useCache false reloads from
 * the database and overwrites the cached entry. Sound loading returns null after any failure,
 * showing a prompt that can be turned off through config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    public static class ControlUtils
    {
        #region 音频加载

        /// <summary>
        /// Maps the one-letter codes callers pass in waveString or extLoad to sound files: s
        /// success, f fail, n normal, m message.
        /// </summary>
        private static Dictionary<char, string> waveFileMap = new Dictionary<char, string>()
        {
            { 's', "/wav/success.wav" },
            { 'f', "/wav/fail.wav" },
            { 'n', "/wav/normal.wav" },
            { 'm', "/wav/message.wav" },
        };

        /// <summary>The standard caption of the program's message boxes.</summary>
        public static string StdCaption()
        {
            return LorreZo.Model.CommonUtils.DefaultCaption;
        }

        //标准音频加载
        public static CommonUtil.WaveOut LoadStdWave(Htmlayout.Window win, string waveString, bool number = false)
        {
            try
            {
                // Each character of waveString picks a file through waveFileMap, so "sf" loads the
                // success and fail sounds under keys 's' and 'f'. A character missing from the map
                // throws KeyNotFoundException and ends in the catch below. Open runs only after
                // every Load has succeeded.
                var waveOut = new CommonUtil.WaveOut();

                for (int i = 0; i < waveString.Length; i++)
                {
                    char key = waveString[i];
                    waveOut.Load(key, waveFileMap[key]);
                }

                if (number)
                {
                    // Keys '0' to '9' load from the digital folder, so '5' maps to
                    // "/wav/digital/5.wav".
                    for (char c = '0'; c <= '9'; c++)
                    {
                        waveOut.Load(c, "/wav/digital/" + c.ToString() + ".wav");
                    }
                    waveOut.Load('.', "/wav/digital/DIAN.wav");
                }

                waveOut.Open();
                return waveOut;
            }
            catch (Exception)
            {
                // The prompt appears only while load_wav_error_not_show is 0. When ConfirmTwoBtn
                // returns false, the key is set to 1, so later failures here and in
                // LoadStdLoopWave return null silently. Callers get null on every failure.
                if (LDB.Cfg.Get("load_wav_error_not_show", 0) == 0
                    && !win.ConfirmTwoBtn("打开WAV文件失败\n(请检查声卡驱动)", "示例ERP旗舰版", "确定", "不再提示"))
                {
                    LDB.Cfg.Set("load_wav_error_not_show", 1);
                }
                return null;
            }
        }

        //标准音频加载，循环
        public static CommonUtil.WaveOut LoadStdLoopWave(Htmlayout.Window win, char key, string resName, int loop, string extLoad, bool number = false)
        {
            // Loads the same way as LoadStdWave, except the codes come from extLoad, which may be
            // null to load none. One extra sound, resName, is then loaded under key with a loop
            // count.
            try
            {
                var waveOut = new CommonUtil.WaveOut();

                if (extLoad != null)
                {
                    for (int i = 0; i < extLoad.Length; i++)
                    {
                        char k = extLoad[i];
                        waveOut.Load(k, waveFileMap[k]);
                    }
                }

                if (number)
                {
                    for (char c = '0'; c <= '9'; c++)
                    {
                        waveOut.Load(c, "/wav/digital/" + c.ToString() + ".wav");
                    }
                    waveOut.Load('.', "/wav/digital/DIAN.wav");
                }

                // Counts below 1 are raised to 1, so 0 and -3 both become 1, while 3 passes
                // unchanged.
                if (loop <= 1)
                {
                    loop = 1;
                }

                waveOut.Load(key, resName, loop);
                waveOut.Open();
                return waveOut;
            }
            catch (Exception)
            {
                if (LDB.Cfg.Get("load_wav_error_not_show", 0) == 0
                    && !win.ConfirmTwoBtn("打开WAV文件失败\n(请检查声卡驱动)", "示例ERP旗舰版", "确定", "不再提示"))
                {
                    LDB.Cfg.Set("load_wav_error_not_show", 1);
                }
                return null;
            }
        }

        #endregion

        #region 价格属性相关

        /// <summary>
        /// Maps each attribute type to its attr_key to attr_name dictionary; only
        /// GetSettingPropCache fills it.
        /// </summary>
        private static Dictionary<CustomAttrType, Dictionary<string, string>> settingPropCache
            = new Dictionary<CustomAttrType, Dictionary<string, string>>();
        /// <summary>
        /// With useCache true and an entry present, returns the cached dictionary itself, so a
        /// caller's changes are seen by every later caller. Otherwise it queries getBySetting,
        /// rebuilds the map and replaces the entry. A later row with the same attr_key overwrites
        /// an earlier one.
        /// </summary>
        public static Dictionary<string, string> GetSettingPropCache(CustomAttrType attrType, bool useCache = true)
        {
            if (useCache && settingPropCache.ContainsKey(attrType))
            {
                return settingPropCache[attrType];
            }
            Dictionary<string, string> re = new Dictionary<string, string>();
            IList rows = (IList)DB.Call("setting.CustomAttr.getBySetting", new object[] { attrType });
            foreach (IDictionary<string, object> row in rows)
            {
                re[(string)row["attr_key"]] = (string)row["attr_name"];
            }
            settingPropCache[attrType] = re;
            return re;
        }

        #endregion

        #region 客户属性
        private static Dictionary<CustomAttrType, Dictionary<long, string>> cusstomerPropCache
            = new Dictionary<CustomAttrType, Dictionary<long, string>>();

        /// <summary>
        /// Uses the same caching pattern as GetSettingPropCache, but queries getByType with the
        /// type cast to long and converts each key with ToLong.
        /// </summary>
        public static Dictionary<long, string> GetCustomAttr(CustomAttrType attrType, bool useCache = true)
        {
            if (useCache && cusstomerPropCache.ContainsKey(attrType))
            {
                return cusstomerPropCache[attrType];
            }
            RowSet rs = DB.Rows("setting.CustomAttr.getByType", new object[] { (long)attrType });
            Dictionary<long, string> re = new Dictionary<long, string>();
            foreach (Row row in rs)
            {
                long k = CommonUtil.ExtensionMethods.ToLong(row["attr_key"]);
                re[k] = (string)row["attr_name"];
            }
            cusstomerPropCache[attrType] = re;
            return re;
        }

        public static Dictionary<string, string> LoadCustomPropName(Htmlayout.Element parent,
            CustomAttrType attrType, string propName = "prop", string selector = "", string appendText = "", bool useCache = true)
        {
            Dictionary<string, string> attr = new Dictionary<string, string>();
            LoadCustomPropName(attr, parent, attrType, propName, selector, appendText, useCache);
            return attr;
        }


        /// <summary>
        /// For each key k, sets attr[propName + k] to the name, overwriting any existing entry: key
        /// 3 named Red with propName "prop" gives attr["prop3"] = "Red". When selector is set and
        /// parent has a match for selector + k, every match gets the name plus appendText as its
        /// text.
        /// </summary>
        public static void LoadCustomPropName(Dictionary<string, string> attr, Htmlayout.Element parent,
            CustomAttrType attrType, string propName = "prop", string selector = "", string appendText = "", bool useCache = true)
        {
            Dictionary<long, string> props = GetCustomAttr(attrType,useCache);
            foreach (var item in props)
            {
                if (!string.IsNullOrEmpty(selector) && parent.Q(selector + item.Key) != null)
                {
                    parent.A(selector + item.Key).ForEach(e => e.SetText(item.Value + appendText));
                }
                attr[propName + item.Key] = item.Value;
            }
        }

        #endregion


        #region 近期销量统计类型名称

        /// <summary>
        /// Maps count types 1 to 5 to a number of days. Count &gt; 0 means the cache is filled. A
        /// reload clears and refills this same instance, so references handed out earlier change
        /// too.
        /// </summary>
        private static Dictionary<int, int> countTypeInfo = new Dictionary<int, int>();
        /// <summary>
        /// 使用全仓销量天数
        /// </summary>
        public static Dictionary<int, int> GetCustomCountType(bool useCache = true)
        {
            if (useCache && countTypeInfo.Count > 0)
            {
                return countTypeInfo;
            }

            countTypeInfo.Clear();
            IDictionary<string, object> ss = DB.Cfg.GetBatch(new string[]{
                "stock_sellcount_use_custom_day",
                "stock_sellcount_7day",
                "stock_sellcount_14day",
                "stock_sellcount_30day",
                "stock_sellcount_60day",
                "stock_sellcount_90day",
            });

            // With custom days off, the fixed windows 7, 14, 30, 60 and 90 are used. Otherwise
            // each configured value falls back to that same number, so an unset
            // stock_sellcount_30day still gives 30 for type 3.
            bool useCustom = ss.GetValue("stock_sellcount_use_custom_day", false).ToBool();
            if (!useCustom)
            {
                countTypeInfo.Add(1, 7);
                countTypeInfo.Add(2, 14);
                countTypeInfo.Add(3, 30);
                countTypeInfo.Add(4, 60);
                countTypeInfo.Add(5, 90);
                return countTypeInfo;
            }

            countTypeInfo.Add(1, ss.GetValue("stock_sellcount_7day", 7).ToInteger());
            countTypeInfo.Add(2, ss.GetValue("stock_sellcount_14day", 14).ToInteger());
            countTypeInfo.Add(3, ss.GetValue("stock_sellcount_30day", 30).ToInteger());
            countTypeInfo.Add(4, ss.GetValue("stock_sellcount_60day", 60).ToInteger());
            countTypeInfo.Add(5, ss.GetValue("stock_sellcount_90day", 90).ToInteger());
            return countTypeInfo;

        }

        /// <summary>
        /// 加载近期销量统计名称
        /// </summary>
        public static Dictionary<string, string> LoadCustomCountName(Htmlayout.Element parent,
                    string selector = "", bool useCache = true, bool isDefault = true)
        {
            Dictionary<string, string> attr = new Dictionary<string, string>();
            if (isDefault)
            {
                LoadCustomCountName(attr, parent, selector, useCache);
            }
            else
            {
                otherLoadCustomCountName(attr, parent, selector, useCache);
            }
            return attr;
        }

        /// <summary>
        /// Keys keep their fixed names while labels follow the configured days: with type 1 set to
        /// 10, attr["num_7days"] becomes "10天销量". Add throws ArgumentException if attr already
        /// holds one of these keys. Elements selector + 1 to selector + 5 get labels for all five
        /// types.
        /// </summary>
        public static void LoadCustomCountName(Dictionary<string, string> attr, Htmlayout.Element parent,
            string selector = "", bool useCache = true)
        {
            Dictionary<int, int> countTypes = GetCustomCountType(useCache);

            foreach (var item in countTypes)
            {
                if (!string.IsNullOrEmpty(selector))
                {
                    parent.A(selector + item.Key).ForEach(e => e.SetText(item.Value + "天销量"));
                }
            }
            attr.Add("num_7days", countTypes[1].ToString() + "天销量");
            attr.Add("num_14days", countTypes[2].ToString() + "天销量");
            attr.Add("num_month", countTypes[3].ToString() + "天销量");
            attr.Add("num_60days", countTypes[4].ToString() + "天销量");
            attr.Add("num_90days", countTypes[5].ToString() + "天销量");
        }


        /// <summary>
        /// Works like LoadCustomCountName with the 全仓 prefix on every label. Elements get labels
        /// for all five types, but attr receives only types 1 to 3.
        /// </summary>
        public static void otherLoadCustomCountName(Dictionary<string, string> attr, Htmlayout.Element parent,
            string selector = "", bool useCache = true)
        {
            Dictionary<int, int> countTypes = GetCustomCountType(useCache);
            foreach (var item in countTypes)
            {
                if (!string.IsNullOrEmpty(selector))
                {
                    parent.A(selector + item.Key).ForEach(e => e.SetText("全仓" + item.Value + "天销量"));
                }
            }
            attr.Add("all_num_7days", "全仓" + countTypes[1].ToString() + "天销量");
            attr.Add("all_num_14days", "全仓" + countTypes[2].ToString() + "天销量");
            attr.Add("all_num_month", "全仓" + countTypes[3].ToString() + "天销量");
        }

        #endregion


        public static string GetInternalUrl(string baseUrl, Dictionary<string, object> pars = null, bool withToken = true)
        {
            return (string)DB.Call("system.Core.buildUrl", new object[] { baseUrl, pars, withToken });
        }


        #region 打印项

        /// <summary>
        /// Decodes the JSON object in the row's dataName data and sends each entry to the format
        /// twice: on its own under addName + "：" + key, and together with the others under
        /// printName as key:value lines ending in \r\n. With defaults, {"Size":"L","Color":"Red"}
        /// sets "addName：Size" to L, "addName：Color" to Red, and printName to
        /// "Size:L\r\nColor:Red\r\n". A null row or format, missing data, or an empty object
        /// returns without changes.
        /// </summary>
        public static void AddCateJson(Htmlayout.Element tr, dynamic comFormat, string dataName, string addName = "addName", string printName = "printName")
        {
            if (tr == null || comFormat == null)
            {
                return;
            }

            //打印自定义
            string cate_info = tr.GetData(dataName, string.Empty);
            if (string.IsNullOrEmpty(cate_info))
            {
                return;
            }

            IDictionary<string, object> de = (IDictionary<string, object>)CommonUtil.JSON.Decode(cate_info);
            if (de.Count == 0)
            {
                return;
            }

            string cateNames = string.Empty;
            foreach (KeyValuePair<string, object> info in de)
            {
                cateNames += info.Key + ":" + info.Value + "\r\n";
                AddPrintInfo(comFormat, addName + "：" + info.Key, info.Value);
            }
            AddPrintInfo(comFormat, printName, cateNames);
        }

        /// <summary>
        /// Because comFormat is dynamic, a format without SetNamedSubStringValue fails at run time
        /// with a binder exception, which is swallowed here like any other.
        /// </summary>
        public static void AddPrintInfo(dynamic comFormat, string printName, object value)
        {
            //优先打印，单据没有自定义项，捕获异常，单据没有自定义项也能正常打印
            try
            {
                comFormat.SetNamedSubStringValue(printName, value);
            }
            catch (Exception)
            { }
        }



        #endregion
    }

}
