using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    public static class AuthUiBuilder
    {
        public const string errorFlag = "-37";
        public static HashSet<int> allowTransmitWeightEbillSet = new HashSet<int>()
        {
            2,
            4,
            18,
            20,
            24,
            25,
        };

        public static void build(Element containerElement, string authTemplateJson, IDictionary<string, object> authorizeInfo)
        {
            var templateItemObjs = (List<object>)JSON.Decode(authTemplateJson);

            foreach (IDictionary<string, object> templateItemObj in templateItemObjs)
            {
                string itemName = (string)templateItemObj["name"];
                string itemTitle = (string)templateItemObj["title"];

                // 打印数据不是物流模板所需，而是打印面单所需
                if (itemName.Equals("print_data"))
                {
                    continue;
                }

                Element fieldElement;
                if (templateItemObj.ContainsKey("format"))
                {
                    fieldElement = new Element("widget");
                    fieldElement.SetAttr("type", "select-dropdown");

                    var newItemFormat = templateItemObj["format"];
                    if (newItemFormat is List<object>)
                    {
                        var arr = (List<object>)newItemFormat;
                        for (int i = 0; i < arr.Count; i++)
                        {
                            var newItemObj = arr[i];
                            fieldElement.Append(new Element("option", newItemObj).SetAttr("value", i));
                        }
                    }
                    else if (newItemFormat is IDictionary<string, object>)
                    {
                        var formatObj = (IDictionary<string, object>)newItemFormat;
                        foreach (KeyValuePair<string, object> formatValueItem in formatObj)
                        {
                            fieldElement.Append(new Element("option", formatValueItem.Value).SetAttr("value", formatValueItem.Key));
                        }
                    }
                }
                else if (templateItemObj.ContainsKey("shop_type"))
                {
                    RowSet shopRs = null;
                    var shopTypeObj = templateItemObj["shop_type"];
                    if (shopTypeObj.Equals(69))
                    {
                        shopTypeObj = "69#139";
                    }
                    if (shopTypeObj is string)
                    {
                        shopRs = DB.Rows("setting.Shop.queryByPlatformList", (string)shopTypeObj);
                    }
                    else
                    {
                        shopRs = DB.Rows("setting.Shop.queryByPlatform", shopTypeObj);
                    }
                    fieldElement= new Element("widget");
                    fieldElement.SetAttr("type", "select-dropdown");
                    fieldElement.SetAttr("class","dd_search");
                    fieldElement.Append(new Element("option","无").SetAttr("value", 0));
                    foreach (Row shopRow in shopRs)
                    {
                        fieldElement.Append(new Element("option", shopRow["shop_name"]).SetAttr("value", shopRow["shop_id"]));
                    }
                }
                else
                {
                    fieldElement = new Element("edit");
                }

                if (templateItemObj.ContainsKey("desc"))
                {
                    fieldElement.SetAttr("novalue", (string)templateItemObj["desc"]);
                }
                fieldElement.SetAttr("field", itemName);

                Element replaceBoxElement = new Element("div", itemTitle + ":");
                replaceBoxElement.SetAttr("class", "with_label");
                replaceBoxElement.Append(fieldElement);
                containerElement.Append(replaceBoxElement);
            }

            if (authorizeInfo != null)
            {
                foreach (KeyValuePair<string, object> newAuthorizeKvp in authorizeInfo)
                {
                    Element fieldElement = containerElement.Field(newAuthorizeKvp.Key);
                    if (fieldElement == null)
                    {
                        continue;
                    }

                    fieldElement.SetValue(newAuthorizeKvp.Value);
                }
            }
        }

        public static void build(Element containerElement, string authTemplateJson, IDictionary<string, object> authorizeInfo, Dictionary<string, Element> handleMap, Dictionary<string, Dictionary<BeLinkagedNode, LinkageNode>> eventMap, Dictionary<string, LinkageNode> verificationMap, Dictionary<string, string> errorMsgMap, int ebillApi, bool useWeight = true, int serviceType = 0)
        {
            handleMap.Clear();
            eventMap.Clear();
            verificationMap.Clear();
            errorMsgMap.Clear();
            var templateItemObjs = (List<object>)JSON.Decode(authTemplateJson);
            bool hasTransmitWeight = false;
            foreach (IDictionary<string, object> templateItemObj in templateItemObjs)
            {
                string itemName = (string)templateItemObj["name"];
                string itemTitle = (string)templateItemObj["title"];
                string itemDefVal = (string)templateItemObj.GetValue("default_value", string.Empty);
                string itemHandle = (string)templateItemObj.GetValue("handle", string.Empty);
                string itemLinkage = (string)templateItemObj.GetValue("linkage", string.Empty);
                string itemVerification = (string)templateItemObj.GetValue("verification", string.Empty);
                bool itemRedPoint = (bool)templateItemObj.GetValue("redPoint", false);
                string itemRemark = (string)templateItemObj.GetValue("remark", itemTitle);
                int itemShow = (int)templateItemObj.GetValue("show", 0);
                if(itemName.Equals("transmit_weight") || itemName.Equals("transmitWeight"))
                {
                    hasTransmitWeight = true;
                }
                // 打印数据不是物流模板所需，而是打印面单所需
                if (itemName.Equals("print_data"))
                {
                    continue;
                }
                if(itemShow != 0 && serviceType != 0 && ((1 << serviceType) & itemShow) == 0)
                {
                    continue;
                }

                Element fieldElement;
                if (templateItemObj.ContainsKey("format"))
                {
                    fieldElement = new Element("widget");
                    fieldElement.SetAttr("type", "select-dropdown");

                    var newItemFormat = templateItemObj["format"];
                    if (newItemFormat is List<object>)
                    {
                        var arr = (List<object>)newItemFormat;
                        for (int i = 0; i < arr.Count; i++)
                        {
                            var newItemObj = arr[i];
                            var opt = new Element("option", newItemObj).SetAttr("value", i);
                            fieldElement.Append(opt);
                        }
                    }
                    else if (newItemFormat is IDictionary<string, object>)
                    {
                        var formatObj = (IDictionary<string, object>)newItemFormat;
                        foreach (KeyValuePair<string, object> formatValueItem in formatObj)
                        {
                            var opt = new Element("option", formatValueItem.Value).SetAttr("value", formatValueItem.Key);
                            if (itemDefVal.StartsWith("'") && itemDefVal.EndsWith("'") || itemDefVal.StartsWith("\"") && itemDefVal.EndsWith("\""))
                            {
                                itemDefVal = itemDefVal.Substring(1, itemDefVal.Length - 2);
                            }
                            if (formatValueItem.Key.ToUpper().Equals(itemDefVal.ToUpper()))
                            {
                                opt.SetAttr("selected", "selected");
                            }
                            fieldElement.Append(opt);
                        }
                    }
                }
                else if (templateItemObj.ContainsKey("shop_type"))
                {
                    var shopTypeObj = templateItemObj["shop_type"];
                    if(shopTypeObj.Equals(69))
                    {
                        shopTypeObj = "69#139#154";
                    }
                    RowSet shopRs;
                    if (shopTypeObj is string)
                    {
                        shopRs = DB.Rows("setting.Shop.queryByPlatformList", (string)shopTypeObj);
                    }
                    else
                    {
                        shopRs = DB.Rows("setting.Shop.queryByPlatform", shopTypeObj);
                    }
                    fieldElement = new Element("widget");
                    fieldElement.SetAttr("type", "select-dropdown");
                    fieldElement.SetAttr("class", "dd_search");
                    fieldElement.Append(new Element("option", "无").SetAttr("value", 0));
                    foreach (Row shopRow in shopRs)
                    {
                        fieldElement.Append(new Element("option", shopRow["shop_name"]).SetAttr("value", shopRow["shop_id"]));
                    }
                }
                else
                {
                    fieldElement = new Element("edit");
                    fieldElement.SetText(itemDefVal);
                }

                if (templateItemObj.ContainsKey("desc"))
                {
                    fieldElement.SetAttr("novalue", (string)templateItemObj["desc"]);
                }
                fieldElement.SetAttr("field", itemName);

                string labelTitle = itemTitle + ":";
                if(itemRedPoint)
                {
                    labelTitle = "※ " + labelTitle;
                }
                Element replaceBoxElement = new Element("div", labelTitle);
                replaceBoxElement.SetAttr("class", "with_label");
                replaceBoxElement.SetAttr("title", itemRemark);
                replaceBoxElement.Append(fieldElement);
                containerElement.Append(replaceBoxElement);

                if (itemHandle.Equals(string.Empty))
                {
                    continue;
                }
                handleMap.Add(itemHandle, fieldElement);
                eventMap.Add(itemHandle, BeLinkagedNode.compile(itemLinkage));
                var verificationArr = Regex.Split(itemVerification, "<<", RegexOptions.IgnoreCase);
                verificationMap.Add(itemHandle, verificationArr[0].Trim().Equals(string.Empty) ? null : LinkageNode.buildLinkageNode(verificationArr[0]));
                string tips = itemTitle + " 输入错误";
                if (verificationArr.Length > 1)
                {
                    tips = verificationArr[1].Trim();
                }
                errorMsgMap.Add(itemHandle, tips);
                fieldElement.SetAttr("linkage", "linkage");
            }
            if(useWeight && !hasTransmitWeight && allowTransmitWeightEbillSet.Contains(ebillApi))
            {
                Element fieldElement = new Element("widget");
                fieldElement.SetAttr("type", "select-dropdown");
                var yesOpt = new Element("option", "是").SetAttr("value", "1");
                var noOpt = new Element("option", "否").SetAttr("value", "0");
                fieldElement.Append(noOpt);
                fieldElement.Append(yesOpt);
                fieldElement.SetAttr("field", "transmit_weight");

                Element tw = new Element("div", "是否传递重量");
                tw.SetAttr("class", "with_label");
                tw.Append(fieldElement);
                containerElement.Append(tw);
            }
            if (authorizeInfo != null)
            {
                foreach (KeyValuePair<string, object> newAuthorizeKvp in authorizeInfo)
                {
                    Element fieldElement = containerElement.Field(newAuthorizeKvp.Key);
                    if (fieldElement == null)
                    {
                        continue;
                    }
                    fieldElement.SetValue(newAuthorizeKvp.Value);
                    string value = fieldElement.StringValue;
                    if (!value.Equals(newAuthorizeKvp.Value == null ? null : newAuthorizeKvp.Value.ToString()))
                    {
                        fieldElement.SetAttr("prohibit", "1"); 
                    }
                }
                containerElement.A("div > widget").FindAll(delegate (Element e) {
                    return !authorizeInfo.ContainsKey(e.Attr("field"));
                }).ForEach(delegate (Element e) {
                    e.SetAttr("prohibit", "1");
                });
                containerElement.A("div > widget").FindAll(delegate (Element e) {
                    return e.AttrExists("prohibit");
                }).ForEach(delegate (Element e) {
                    new Element("option", "请选择(automatically)").SetAttr("value", errorFlag).AppendToIndex(e.Q("popup"), 0);
                });
                containerElement.A("div > widget").FindAll(delegate (Element e) {
                    return e.AttrExists("prohibit");
                }).ForEach(delegate (Element e) {
                    e.SetValue(errorFlag);
                });
            }
            toLinkage(0, 30, handleMap, eventMap, verificationMap, errorMsgMap);
        }

        public static void toLinkage(int deep, int maxDeep, Dictionary<string, Element> handleMap, Dictionary<string, Dictionary<BeLinkagedNode, LinkageNode>> eventMap, Dictionary<string, LinkageNode> verificationMap, Dictionary<string, string> errorMsgMap)
        {
            if (handleMap.Count == 0)
            {
                return;
            }
            if (deep > maxDeep)
            {
                throw new AlertException("物流模板联动效果循环依赖");
            }
            int changedCount = 0;
            foreach (KeyValuePair<string, Dictionary<BeLinkagedNode, LinkageNode>> eventKvp in eventMap)
            {
                string handle = eventKvp.Key;
                Dictionary<BeLinkagedNode, LinkageNode> linkageDic = eventKvp.Value;
                foreach (KeyValuePair<BeLinkagedNode, LinkageNode> linkageKvp in linkageDic)
                {
                    BeLinkagedNode beLinkagedNode = linkageKvp.Key;
                    LinkageNode linkageNode = linkageKvp.Value;
                    bool matched = calculationForList(handleMap, linkageNode.andNodes);
                    if (beLinkagedNode.reverse)
                    {
                        matched = !matched;
                    }
                    if (!matched)
                    {
                        continue;
                    }
                    Element targetElement = handleMap.GetValue(handle, null);
                    if (targetElement == null)
                    {
                        throw new AlertException("物流模板配置错误");
                    }
                    string display = string.Empty;
                    string value = string.Empty;
                    ElementState state;
                    switch (beLinkagedNode.methodName.ToUpper())
                    {
                        case "HIDE":
                            display = targetElement.Parent.StyleAttr("display");
                            if (beLinkagedNode.valueStr.ToUpper().Equals("TRUE") && !display.Equals("none") || beLinkagedNode.valueStr.ToUpper().Equals("FALSE") && display.Equals("none"))
                            {
                                beLinkagedNode.action.Invoke(targetElement, null);
                                changedCount++;
                            }
                            break;
                        case "SHOW":
                            display = targetElement.Parent.StyleAttr("display");
                            if (beLinkagedNode.valueStr.ToUpper().Equals("TRUE") && display.Equals("none") || beLinkagedNode.valueStr.ToUpper().Equals("FALSE") && !display.Equals("none"))
                            {
                                beLinkagedNode.action.Invoke(targetElement, null);
                                changedCount++;
                            }
                            break;
                        case "VALUE":
                            value = targetElement.GetValue().ToString();
                            if (!beLinkagedNode.valueStr.ToUpper().Equals(value.ToUpper()))
                            {
                                beLinkagedNode.action.Invoke(targetElement, null);
                                changedCount++;
                            }
                            break;
                        case "DISABLE":
                            state = targetElement.GetState();
                            if (beLinkagedNode.valueStr.ToUpper().Equals("TRUE") && (state & ElementState.STATE_DISABLED) == 0 || beLinkagedNode.valueStr.ToUpper().Equals("FALSE") && (state & ElementState.STATE_DISABLED) != 0)
                            {
                                beLinkagedNode.action.Invoke(targetElement, null);
                                changedCount++;
                            }
                            break;
                        case "ABLE":
                            state = targetElement.GetState();
                            if (beLinkagedNode.valueStr.ToUpper().Equals("TRUE") && (state & ElementState.STATE_DISABLED) != 0 || beLinkagedNode.valueStr.ToUpper().Equals("FALSE") && (state & ElementState.STATE_DISABLED) == 0)
                            {
                                beLinkagedNode.action.Invoke(targetElement, null);
                                changedCount++;
                            }
                            break;
                        default:
                            throw new AlertException("物流模板配置错误");
                    }
                }
            }
            if (changedCount != 0)
            {
                toLinkage(deep + 1, maxDeep, handleMap, eventMap, verificationMap, errorMsgMap);
            }
        }

        public static bool calculationForList(Dictionary<string, Element> handleMap, List<LinkageNode> list)
        {
            bool result = false;
            int prev = -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == null)
                {
                    continue;
                }
                bool nodeResult;
                if (list[i].andNodes != null && list[i].andNodes.Count > 0)
                {
                    nodeResult = calculationForList(handleMap, list[i].andNodes);
                }
                else
                {
                    nodeResult = list[i].action.Invoke(handleMap.GetValue(list[i].handle, null));
                }
                if (prev < 0)
                {
                    result = nodeResult;
                }
                else if (list[prev].opt == 0)
                {
                    result |= nodeResult;
                }
                else if (list[prev].opt == 1)
                {
                    result &= nodeResult;
                }
                prev = i;
            }
            return result;
        }

        public static void build(Element containerElement, string authTemplateJson, IDictionary<string, object> authorizeInfo,
           List<IDictionary<string, object>> extraTemplate, string disableNames)
        {
            var templateItemObjs = (List<object>)JSON.Decode(authTemplateJson);

            if (extraTemplate != null)
            {
                foreach (IDictionary<string, object> extraItem in extraTemplate)
                {
                    getElementByName(containerElement, extraItem);
                }
            }

            foreach (IDictionary<string, object> templateItemObj in templateItemObjs)
            {
                getElementByName(containerElement, templateItemObj);
            }

            if (authorizeInfo != null)
            {
                bool hasDisableNames = false;
                if (!string.IsNullOrEmpty(disableNames))
                {
                    hasDisableNames = true;
                }
                foreach (KeyValuePair<string, object> newAuthorizeKvp in authorizeInfo)
                {
                    Element fieldElement = containerElement.Field(newAuthorizeKvp.Key);
                    if (fieldElement == null)
                    {
                        continue;
                    }
                    if (hasDisableNames)
                    {
                        if (newAuthorizeKvp.Value != null && disableNames.IndexOf(newAuthorizeKvp.Key + ",") >= 0)
                        {
                            fieldElement.SetAttr("readonly", string.Empty);
                        }
                    }
                    fieldElement.SetValue(newAuthorizeKvp.Value);
                }
            }
        }
        public static void getElementByName(Element containerElement, IDictionary<string, object> par)
        {
            string itemName = (string)par["name"];
            string itemTitle = (string)par["title"];

            Element fieldElement;
            if (par.ContainsKey("format"))
            {
                fieldElement = new Element("widget");
                fieldElement.SetAttr("type", "select-dropdown");

                var newItemFormat = par["format"];
                if (newItemFormat is List<object>)
                {
                    var arr = (List<object>)newItemFormat;
                    for (int i = 0; i < arr.Count; i++)
                    {
                        var newItemObj = arr[i];
                        fieldElement.Append(new Element("option", newItemObj).SetAttr("value", i));
                    }
                }
                else if (newItemFormat is IDictionary<string, object>)
                {
                    var formatObj = (IDictionary<string, object>)newItemFormat;
                    foreach (KeyValuePair<string, object> formatValueItem in formatObj)
                    {
                        fieldElement.Append(new Element("option", formatValueItem.Value).SetAttr("value", formatValueItem.Key));
                    }
                }
            }
            else if (par.ContainsKey("shop_type"))
            {
                int shopType = (int)par["shop_type"];
                RowSet shopRs = DB.Rows("setting.Shop.queryByPlatform", shopType);
                fieldElement = new Element("widget");
                fieldElement.SetAttr("type", "select-dropdown");
                fieldElement.SetAttr("class", "dd_search");
                fieldElement.Append(new Element("option", "无").SetAttr("value", 0));
                foreach (Row shopRow in shopRs)
                {
                    fieldElement.Append(new Element("option", shopRow["shop_name"]).SetAttr("value", shopRow["shop_id"]));
                }
            }
            else
            {
                fieldElement = new Element("edit");
            }

            fieldElement.SetAttr("field", itemName);

            Element replaceBoxElement = new Element("div", itemTitle + ":");
            replaceBoxElement.SetAttr("class", "with_label");
            replaceBoxElement.Append(fieldElement);
            if (par.ContainsKey("desc"))
            {
                Element desc = new Element("div", (string)par["desc"]);
                replaceBoxElement.Append(desc);
            }
            containerElement.Append(replaceBoxElement);
        }

        static void createNewTdHeaderElement(Element trHeaderElement, IDictionary<string, object> dic, IDictionary<string, object> fieldClassDic = null)
        {
            object itemName = dic["name"];
            object itemTitle = dic["title"];
            Element tdHeader = new Element("td", itemTitle);
            tdHeader.SetAttr("class", "header");
            if (fieldClassDic != null)
            {
                tdHeader.SetAttr("class", (string)fieldClassDic.GetValue((string)itemName, string.Empty));
            }
            trHeaderElement.Append(tdHeader);
        }

        static void createNewExtraTdFieldElement(int i, List<IDictionary<string, object>> extraField, Element trElement, IDictionary<string, object> fieldClassDic = null)
        {
            var templateItemObj = extraField[i];
            var templateItemObjs = templateItemObj;
            string itemName = (string)templateItemObjs["name"];
            string itemTitle = (string)templateItemObjs["title"];
            createNewTdFieldElement(templateItemObjs, trElement, fieldClassDic);
        }

        static void createNewTdFieldElement(int i, List<object> pars, Element trElement, IDictionary<string, object> fieldClassDic = null)
        {
            var templateItemObj = pars[i];
            var templateItemObjs = (IDictionary<string, object>)templateItemObj;
            string itemName = (string)templateItemObjs["name"];
            string itemTitle = (string)templateItemObjs["title"];
            createNewTdFieldElement(templateItemObjs, trElement, fieldClassDic);
        }

        static void getFieldElementByFieldName(Element containerElement, IDictionary<string, object> par)
        {
            string itemName = (string)par["name"];
            string itemTitle = (string)par["title"];

            Element fieldElement;
            if (par.ContainsKey("format"))
            {
                fieldElement = new Element("widget");
                fieldElement.SetAttr("type", "select-dropdown");

                var newItemFormat = par["format"];
                if (newItemFormat is List<object>)
                {
                    var arr = (List<object>)newItemFormat;
                    for (int i = 0; i < arr.Count; i++)
                    {
                        var newItemObj = arr[i];
                        fieldElement.Append(new Element("option", newItemObj).SetAttr("value", i));
                    }
                }
                else if (newItemFormat is IDictionary<string, object>)
                {
                    var formatObj = (IDictionary<string, object>)newItemFormat;
                    foreach (KeyValuePair<string, object> formatValueItem in formatObj)
                    {
                        fieldElement.Append(new Element("option", formatValueItem.Value).SetAttr("value", formatValueItem.Key));
                    }
                }
                fieldElement.SetAttr("field", itemName);
            }
            else if (par.ContainsKey("shop_type"))
            {
                int shopType = (int)par["shop_type"];
                RowSet shopRs = DB.Rows("setting.Shop.queryByPlatform", shopType);
              
                fieldElement = new Element("widget");
                fieldElement.SetAttr("type", "select-dropdown");
                fieldElement.SetAttr("class", "dd_search");
                fieldElement.Append(new Element("option", "无").SetAttr("value", 0));
                foreach (Row shopRow in shopRs)
                {
                    fieldElement.Append(new Element("option", shopRow["shop_name"]).SetAttr("value", shopRow["shop_id"]));
                }
                fieldElement.SetAttr("field", itemName);
            }
            else if ("is_default".Equals(itemName)) {
                fieldElement = createCheckElement();
                fieldElement.SetAttr("field", itemName);
            }
            else if ("platform_id".Equals(itemName))
            {
                fieldElement = createFieldElement(itemName);
            }
            else
            {
                fieldElement = new Element("edit");
                fieldElement.SetAttr("field", itemName);
            }

            if (!"is_default".Equals(itemName))
            {
                containerElement.SetState(ElementState.STATE_DISABLED);
            }
            containerElement.Append(fieldElement);
        }

        static void createNewTdFieldElement(IDictionary<string, object> dic, Element trElement, IDictionary<string, object> fieldAttr = null)
        {
            Element containerElement = new Element("td");
            getFieldElementByFieldName(containerElement, dic);
            trElement.Append(containerElement);
        }

        public static int buildTableAndHeader(string maxHeader, Element containerElement, List<IDictionary<string, object>> extraField, Element trElement, bool showHeader, IDictionary<string, object> fieldClassSet = null)
        {
            if (maxHeader == null || string.Empty.Equals(maxHeader))
            {
                return 0;
            }
            var templateItemObjs = (List<object>)JSON.Decode(maxHeader);

            Element tableElement = containerElement.Q("table");
            if (tableElement == null)
            {
                tableElement = new Element("table");
                tableElement.SetAttr("class", "listview expand smartlink").SetAttr("fixedlayout", string.Empty).SetAttr("id", "auth_table").SetAttr("fixedrows", 1);
                Element trHeaderElement = new Element("tr").SetAttr("class", "header");
                if (extraField != null)
                {
                    extraField.ForEach((IDictionary<string, object> dic) =>
                    {

                        createNewTdHeaderElement(trHeaderElement, dic, fieldClassSet);
                    });
                }
                if (templateItemObjs != null && templateItemObjs.Count > 0)
                {
                    foreach (object o in templateItemObjs)
                    {
                        IDictionary<string, object> dic = (IDictionary<string, object>)o;
                        createNewTdHeaderElement(trHeaderElement, dic, fieldClassSet);
                    }
                }
                if (showHeader)
                {
                    tableElement.Append(trHeaderElement);
                }
                containerElement.Append(tableElement);

            }
            tableElement.SetAttr("style", "overflow:scroll");
            tableElement.Append(trElement); //trElement是覆盖方法传过来的
            return templateItemObjs.Count;
        }

        public static void setFieldDisable(List<IDictionary<string, object>> extraField, int i, Element trElement)
        {
            var templateItemObj = extraField[i];
            var templateItemObjs = templateItemObj;
            string itemName = (string)templateItemObjs["name"];
            if ("is_default".Equals(itemName))
            {
                Element fieldElement = trElement.Field(itemName);
                if (fieldElement == null)
                {
                    return;
                }
                fieldElement.SetState(ElementState.STATE_DISABLED);
            }
        }
        public static void buildTable(Element containerElement, string authTemplateJson, IDictionary<string, object> authorizeInfo,
            List<IDictionary<string, object>> extraField, string maxHeader, IDictionary<string, object> fieldClassSets = null, bool showHeader = true)
        {
            var templateItemObjs = (List<object>)JSON.Decode(authTemplateJson);
            var maxHeaderItemObjs = (List<object>)JSON.Decode(maxHeader);
            Element trElement = new Element("tr");
            int maxHeaderCount = buildTableAndHeader(maxHeader, containerElement, extraField, trElement, showHeader, fieldClassSets);
            if (extraField != null && maxHeaderCount > 0)
            {
                for (int i = 0; i < extraField.Count; i++)
                {
                    createNewExtraTdFieldElement(i, extraField, trElement, fieldClassSets);
                }
            }
            for (int i = 0; i < maxHeaderCount; i++)
            {
                createNewTdFieldElement(i, maxHeaderItemObjs, trElement, fieldClassSets);
            }
            if (authorizeInfo != null)
            {
                foreach (KeyValuePair<string, object> newAuthorizeKvp in authorizeInfo)
                {
                    Element fieldElement = trElement.Field(newAuthorizeKvp.Key);
                    if (fieldElement == null)
                    {
                        continue;
                    }
                    if ("platform_id".Equals(newAuthorizeKvp.Key))
                    {
                        var platformName = LorreZo.Service.Session.Transform("wms_platform", newAuthorizeKvp.Value);
                        fieldElement.Parent.Q("[outer]").SetValue(platformName);
                        fieldElement.SetValue(newAuthorizeKvp.Value);
                    }
                    else
                    {
                        fieldElement.SetValue(newAuthorizeKvp.Value);
                    }
                }
            }
            //若field无值则禁用
            trElement.A("[field]").ForEach((Element e) =>
            {
                if (!"is_default".Equals(e.Attr("field")))
                {
                    if (string.IsNullOrEmpty(e.StringValue) || ("widget".Equals(e.TagName) && e.IntegerValue == 0))
                    {
                        e.SetState(ElementState.STATE_DISABLED);
                    }
                }
            });


        }

        public static Element createWidgetElement(string name, Object data)
        {
            var widgetElement = new Element("widget");
            widgetElement.SetAttr("type", "select-dropdown");
            if (data is List<object>)
            {
                var arr = (List<object>)data;
                for (int i = 0; i < arr.Count; i++)
                {
                    var newItemObj = arr[i];
                    widgetElement.Append(new Element("option", newItemObj).SetAttr("value", i));
                }
            }
            else if (data is IDictionary<string, object>)
            {
                var formatObj = (IDictionary<string, object>)data;
                foreach (KeyValuePair<string, object> formatValueItem in formatObj)
                {
                    widgetElement.Append(new Element("option", formatValueItem.Value).SetAttr("value", formatValueItem.Key));
                }
            }
            return widgetElement;
        }
        public static Element createCheckElement()
        {
            var widgetElement = new Element("widget");
            widgetElement.SetAttr("type", "checkbox");
            widgetElement.SetAttr("style", "height: 100%;");

            return widgetElement;
        }
        public static Element createEditElement()
        {
            return new Element("edit");
        }

        public static Element createFieldElement(string name)
        {
            Element tempElement = new Element("div");
            Element fieldElement = new Element("div").SetAttr("field", name).SetAttr("style","display:none");
            Element outerElement = new Element("div").SetAttr("outer", string.Empty);
            tempElement.Append(fieldElement);
            tempElement.Append(outerElement);

            return tempElement;
        }
    }
}
