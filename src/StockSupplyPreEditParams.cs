/*
 * Plain mutable fields carrying a warehouse id, target zone id, spec/number pairs and a
 * pre-package flag.
 */
using System.Collections.Generic;

namespace LorreZo.Control
{
    class StockSupplyPreEditParams
    {
        public int warehouseId;
        public int toZoneId;
        /// <summary>
        /// Starts null, since nothing here creates the list.
        /// </summary>
        public List<Model.SpecIdNumPair> specNum;
        public bool isPrePackage;
    }
}
