using System.Collections.Generic;

namespace LorreZo.Control
{
    /// <summary>
    /// Opening parameters of the live board settings: the monitors the board can be shown on, by
    /// number and name.
    /// </summary>
    class AllPerformSettingParams
    {
        public Dictionary<int, string> monitor;
    }
}
