/*
 * Collects characters separately for each input device handle until a carriage return, then hands
 * back everything gathered since the last return as one barcode. Each device gets its own
 * 256-character buffer on its first character, and Remove discards that buffer.
 */
using System;
using System.Collections.Generic;

namespace CommonUtil
{
    public class BarcodeBuffer
    {
        private const int MAX_BUFFER_SIZE = 256;

        private Dictionary<IntPtr, BUFFER_ITEM> buffer = new Dictionary<IntPtr, BUFFER_ITEM>();

        public BarcodeBuffer() { }

        public string Append(IntPtr device, char chr)
        {
            BUFFER_ITEM item;
            if (buffer.ContainsKey(device))
                item = buffer[device];
            else
            {
                item = new BUFFER_ITEM();
                buffer[device] = item;
            }

            //回车表示一个条码结束
            if (chr == '\r')
            {
                // A return with nothing buffered gives null, the same result as a character in the
                // middle of a scan.
                if (item.Position > 0)
                {
                    string barcode = new string(item.Data, 0, item.Position);
                    item.Position = 0;
                    return barcode;
                }
                return null;
            }

            // When 256 characters arrive without a return, writing restarts at index 0. For
            // example, 300 characters followed by a return yield only the last 44.
            if (item.Position >= MAX_BUFFER_SIZE)
                item.Position = 0;

            item.Data[item.Position] = chr;
            item.Position++;
            return null;
        }

        public void Remove(IntPtr device)
        {
            buffer.Remove(device);
        }

        private class BUFFER_ITEM
        {
            public char[] Data;
            public int Position;

            public BUFFER_ITEM()
            {
                Data = new char[MAX_BUFFER_SIZE];
                Position = 0;
            }
        }
    }
}
