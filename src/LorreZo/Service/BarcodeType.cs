namespace LorreZo.Service
{
    /// <summary>
    /// Barcode symbologies a template element can print as, by the encoding number written into
    /// the element's barcode attribute (Zint's symbology numbers: 20 is Code 128, 60 Code 128B).
    /// </summary>
    public enum BarcodeType
    {
        CODE_39 = 8,
        CODE_39E2 = 9,
        CODE_EAN13 = 13,
        CODE_128 = 20,
        CODE_93 = 25,
        CODE_QR = 58,
        CODE_128B = 60,
        CODE_ISBN = 69,
    }
}
