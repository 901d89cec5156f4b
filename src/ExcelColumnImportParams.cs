/*
 * Plain field holder with no methods, carrying the settings for importing one Excel column: its
 * name, title and data, union flags, query parameters and a UI element. The row and character
 * maxima default to 500 and 100.
 */
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;
using fastJSON;

namespace LorreZo.Control
{
    public class ExcelColumnImportParams
    {
        public string ColumnName;
        public string Title;
        public string[] ColumnData;
        public bool isUnion;
        public bool showUnion;
        public bool unionDisabled;
        public int MaxRowCount = 500;
        public int MaxCharCount = 100;
        public int idType;
        public int openType;
        public IDictionary<string, dynamic> queryParams;
        public string morePopupFlag;
        public int separator;
        public string list;
        public Element element;
    }
}
