/*
 * Wraps a native print engine through internal calls. Printer holds a native handle for a named
 * printer and exposes resolution, job control and job status. PrintDocument holds a native
 * document handle created against a Printer, and keeps that Printer for its Printer property. Both
 * classes release their handle through a private Destroy call, reached from Dispose or from the
 * finalizer.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using Htmlayout;

namespace Htmlayout
{
    public class Printer : IDisposable
    {
        /// <summary>
        /// Native handle; Dispose calls Destroy only while this is nonzero.
        /// </summary>
        IntPtr printer;

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern Printer(string printerName, short width, short height, bool landscape = false);

        public const uint JOB_NOTIFY_FIELD_STATUS = 10u;
        public const uint JOB_NOTIFY_FIELD_PAGES_PRINTED = 21u;

        /// <summary>
        /// Each status constant is a distinct single bit, so one status value can combine several;
        /// test with a bitwise AND, e.g. 0x12 means both JOB_STATUS_ERROR and JOB_STATUS_PRINTING.
        /// </summary>
        public const uint JOB_STATUS_PAUSED = 0x00000001;
        public const uint JOB_STATUS_ERROR = 0x00000002;
        public const uint JOB_STATUS_DELETING = 0x00000004;
        public const uint JOB_STATUS_SPOOLING = 0x00000008;
        public const uint JOB_STATUS_PRINTING = 0x00000010;
        public const uint JOB_STATUS_OFFLINE = 0x00000020;
        public const uint JOB_STATUS_PAPEROUT = 0x00000040;
        public const uint JOB_STATUS_PRINTED = 0x00000080;
        public const uint JOB_STATUS_DELETED = 0x00000100;
        public const uint JOB_STATUS_BLOCKED_DEVQ = 0x00000200;
        public const uint JOB_STATUS_USER_INTERVENTION = 0x00000400;
        public const uint JOB_STATUS_RESTART = 0x00000800;
        public const uint JOB_STATUS_COMPLETE = 0x00001000;
        public const uint JOB_STATUS_RETAINED = 0x00002000;
        public const uint JOB_STATUS_RENDERING_LOCALLY = 0x00004000;


        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern int PixelPerInchX();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern int PixelPerInchY();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern int StartJob(string jobName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void EndJob();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void PauseJob(int jobId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void ResumeJob(int jobId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void DeleteJob(int jobId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void RestartJob(int jobId);

        /// <summary>
        /// Returns a combination of the JOB_STATUS_ flags above.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern uint GetJobStatus(int jobId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern string Name();

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void Destroy();

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern static String InternalGetPrinterList();

        /// <summary>
        /// The native list comes back as JSON text. The decoded value is cast to List&lt;object&gt;
        /// and each item to String, so a non-array result or a non-string element throws
        /// InvalidCastException.
        /// </summary>
        public static List<String> GetPrintList()
        {
            return ((List<object>)CommonUtil.JSON.Decode(InternalGetPrinterList())).ConvertAll<String>(delegate (object o)
            {
                return (String)o;
            });
        }

        ~Printer()
        {
            // Dispose(bool) ignores its flag here, so the finalizer frees the native handle the
            // same way an explicit Dispose does.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            // Take this object off the finalization queue

            // so the clean-up does not run a second time.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A zero handle means there is nothing to free, so Destroy is skipped.
            if (printer != IntPtr.Zero)
            {
                Destroy();
            }
        }
    }

    public class PrintDocument : IDisposable
    {
        IntPtr doc;
        Printer printer;

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Load(string url);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern int PageCount();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Measure();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void PrintPage(int pageNo, PrintDocument foreGroundDoc = null);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern Element DOM();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern int OffsetY(int pageNo);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern static IntPtr Create(Printer printer, ref DocumentSetting setting);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void Destroy();

        public PrintDocument(Printer printer, DocumentSetting setting)
        {
            // Create receives both the printer and the settings, passed by ref, and returns the
            // native document handle stored in doc.
            doc = Create(printer, ref setting);
            // The Printer property returns this reference until Dispose clears it.
            this.printer = printer;
        }

        public Printer Printer
        {
            get { return printer; }
        }

        ~PrintDocument()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            // Take this object off the finalization queue

            // so the clean-up does not run a second time.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Destroy runs only for a nonzero handle, and the Printer reference is cleared at the
            // same point, so after disposal the Printer property returns null.
            if (doc != IntPtr.Zero)
            {
                Destroy();
                printer = null;
            }
        }
    }
}
