/*
 * Keeps a process-wide stack of cleanup handlers and runs them when the current AppDomain unloads
 * or the process exits. The static constructor builds the single shared instance, and that
 * instance's constructor subscribes SingletonDomainUnload to both events. AddHandler pushes
 * handlers and the unload method runs them, both under the same static lock.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {


        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Marks the following try/finally as a constrained region, so the finally that
            // releases the lock is prepared before the try starts.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // mark method for pre-jitting
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                // Enter sets lockTaken only once the lock is actually held, so Exit runs only for
                // a lock this call owns.
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }


        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the instance, so it already exists when any caller
            // reaches AddHandler.
            @lock = new Object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = this.SingletonDomainUnload;
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [PrePrepareMethod, SecurityCritical]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // A Stack enumerates from top to bottom, so the most recently added handler runs
                // first; handlers are not popped.
                foreach (EventHandler tempHandler in this)
                    tempHandler(source, arguments);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }


        internal static ModuleUninitializer _ModuleUninitializer;

        private static Object @lock;
    }
}
