/*
 * Holds rows, a mode number and a warehouse id string that defaults to empty.
 */
using System.Collections.Generic;

namespace LorreZo.Control {

    internal class PurchaseTrySpreadsheetParams {
        public List<Dictionary<string, object>> rows;
        public int mode;
        public string warehouseIdStr = string.Empty;
    }
}
