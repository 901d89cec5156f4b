/*
 * An exception type with no message or state of its own.
 */
using System;

namespace Htmlayout
{
    public class PrintException : Exception
    {
        public PrintException()
        {
        }
    }
}
