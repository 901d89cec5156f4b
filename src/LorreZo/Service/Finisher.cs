namespace LorreZo.Service
{
    /// <summary>Paper of a print template.</summary>
    public static class Finisher
    {
        /// <summary>Paper sizes by their Windows DEVMODE numbers; Custom is a size of its own.</summary>
        public enum Media
        {
            A3 = 8,
            A4 = 9,
            A5 = 11,
            B4 = 12,
            B5 = 13,
            Custom = 256,
        }
    }
}
