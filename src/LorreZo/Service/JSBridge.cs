/*
 * Connects managed code to runtime-provided (InternalCall) methods: a SynchronizationContext that
 * hands callbacks to the host's release queue, session and configuration lookups, and a
 * scale-weight subscription. The first access to Session installs SynchronizationContextImpl on
 * the current thread. After that, Post queues work, and Send either runs inline on the recorded
 * main thread or blocks until the queued callback has finished. Employee number and name are read
 * from the database on first request and then kept in static fields.
 */
using System;
using System.Timers;
using Htmlayout;
using LorreZo.Model;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LorreZo.Service
{
    class SynchronizationContextImpl: SynchronizationContext
    {
        /// <summary>
        /// Captured when the type is initialized; Send runs callbacks inline only when it is called
        /// from this thread.
        /// </summary>
        static int mainThreadId = Thread.CurrentThread.ManagedThreadId;

        public override void Post(SendOrPostCallback d, object state)
        {
            // Post never blocks: the callback and its state are wrapped in an action and handed to
            // AddReleaseQueue.
            AddReleaseQueue(() => {
                d.Invoke(state);
            });
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
            {
                d.Invoke(state);
            }
            else
            {
                // A fresh object serves as both lock and wait handle for this one call, so
                // concurrent Send calls never wake each other.
                object evt = new object();
                // The lock is taken before queueing, so a callback that runs at once still blocks
                // in its own lock(evt) until Monitor.Wait releases the lock, and the pulse cannot
                // be lost.
                lock (evt)
                {
                    AddReleaseQueue(() =>
                    {
                        try
                        {
                            d.Invoke(state);
                        }
                        finally
                        {
                            // Pulsing in finally wakes the sender even when the delegate throws;
                            // without it the sending thread would wait forever.
                            lock(evt)
                            {
                                Monitor.Pulse(evt);
                            }
                        }
                    });
                    // Wait releases the lock and reacquires it after the pulse, so Send returns
                    // only after the callback has run.
                    Monitor.Wait(evt);
                }
            }
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern void AddReleaseQueue(Action cb);
    }

    public static class Session
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern int UID();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string Username();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string SID();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string HostIP();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern int HostPort();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string GetInitParam(string key);
        /// <summary>
        /// Only a missing parameter (null) yields def; Int32.Parse throws on a non-numeric value.
        /// </summary>
        public static int GetInitParam(string key, int def)
        {
            string val = GetInitParam(key);
            if (val == null)
                return def;
            return Int32.Parse(val);
        }
        /// <summary>
        /// Any nonzero integer means true: "0" gives false, while "5" or "-1" give true; a value
        /// like "true" makes Int32.Parse throw.
        /// </summary>
        public static bool GetInitParam(string key, bool def)
        {
            string val = GetInitParam(key);
            if (val == null)
                return def;
            return Int32.Parse(val) != 0;
        }
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string Transform(string name, string val);
        /// <summary>
        /// These overloads format the value with ToString and defer to the string version.
        /// </summary>
        public static string Transform(string name, int val) { return Transform(name, val.ToString()); }
        public static string Transform(string name, decimal val) { return Transform(name, val.ToString()); }
        public static string Transform(string name, object val) { return Transform(name, val.ToString()); }

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string GetAppDir();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string GetVersion();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern long Timestamp();

        static DateTime baseTime = new DateTime(1970, 1, 1);
        /// <summary>
        /// Treats Timestamp as seconds after baseTime and adds eight hours (28800 s), so a
        /// timestamp of 0 yields baseTime plus eight hours.
        /// </summary>
        public static DateTime Now
        {
            get
            {
                return baseTime.AddSeconds(Session.Timestamp() + 8 * 3600);
            }
        }

        /// <summary>
        /// Runs on first access to Session and installs SynchronizationContextImpl for the thread
        /// that touched it, so await continuations captured on that thread go through Post and the
        /// release queue.
        /// </summary>
        static Session()
        {
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContextImpl());
        }

        /// <summary>
        /// Cached after the first lookup; a null result is not kept, so the query repeats on the
        /// next call.
        /// </summary>
        static string employeeNo;
        /// <summary>
        /// 获取工号
        /// </summary>
        /// <returns>工号</returns>
        public static string GetEmployeeNo()
        {
            if (employeeNo == null)
            {
                // Queries the employee_no field for the current UID and takes the first column of
                // the returned row.
                employeeNo = (string)DB.Row("setting.Employee.queryOneField", UID(), "employee_no")[0];
            }
            return employeeNo;
        }
        static string employeeName;
        /// <summary>
        /// 获取用户姓名
        /// </summary>
        /// <returns>用户姓名</returns>
        public static string GetEmployeeName()
        {
            if (employeeName == null)
            {
                employeeName = (string)DB.Row("setting.Employee.queryOneField", UID(), "fullname")[0];
            }
            return employeeName;
        }
    }

    public static class ElectronicScale
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool Advise(IntPtr hwnd, Action<int> cb);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern void Unadvise(IntPtr hwnd, bool forceStop = false);
        /// <summary>
        /// Wraps the int callback so subscribers receive weight/1000 as a decimal: a reading of
        /// 1250 arrives as 1.25. The decimal cast happens before the division, so the fraction is
        /// kept.
        /// </summary>
        public static bool Advise(IntPtr hwnd, Action<decimal> cb)
        {
            return Advise(hwnd, delegate (int weight)
            {
                cb((decimal)weight / 1000);
            });
        }
    }
}
