/*
 * Wraps a native speech synthesizer handle reached through runtime internal calls and forwards
 * speak and rate requests to it. The constructor records the creating thread's synchronization
 * context and creates the handle. Dispose or the finalizer clears the field and posts destruction
 * of the old handle to that context.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LorreZo.Service
{
    /// <summary>
    /// Управляет соединением и отправкой запросов болванке(Синтезатору)
    /// </summary>
    public class TTS : IDisposable
    {
        private IntPtr tts;
        /// <summary>
        /// A new default SynchronizationContext posts callbacks to the thread pool, so destruction
        /// then runs on a pool thread.
        /// </summary>
        private SynchronizationContext currentContext;

        #region methodimpl
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern IntPtr Create();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void Destroy(IntPtr tts);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void SpeakImpl(IntPtr tts, string text);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void SetRateImpl(IntPtr tts, long text);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void GetRateImpl(IntPtr tts);
        #endregion
        public TTS()
        {
            currentContext = SynchronizationContext.Current ?? new SynchronizationContext();
            tts = Create();
        }
        ~TTS()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer will not run after an explicit Dispose, so destruction is not queued a
            // second time.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (tts != IntPtr.Zero)
            {
                // Zeroing the field before posting makes any later Dispose call fail the check
                // above and skip destruction.
                IntPtr localTts = tts;
                tts = IntPtr.Zero;
                currentContext.Post((a) =>
                {
                    Destroy(localTts);
                }, null);
            }
        }
        public void Speak(string text)
        {
            SpeakImpl(tts, text);
        }

        public void SetRate(long rate)
        {
            SetRateImpl(tts, rate);
        }

        public void GetRate()
        {
           GetRateImpl(tts);
        }
    }
}
