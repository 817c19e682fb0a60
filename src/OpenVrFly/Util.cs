/*
 * Provides helpers for starting a thread that runs its own dispatcher, for lazy inclusive integer
 * ranges, and for surfacing failures of tasks that nobody awaits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace OpenVrFly
{
    public static class Util
    {
        /// <summary>
        /// Blocks the caller until the new thread has installed its dispatcher context and
        /// published its Dispatcher. The thread then pumps Dispatcher.Run, and by default it is a
        /// background thread that does not keep the process alive.
        /// </summary>
        public static Dispatcher CreateWorkThread(bool isBackground = true)
        {
            var dispatcherTCS = new TaskCompletionSource<Dispatcher>();
            new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
                dispatcherTCS.SetResult(Dispatcher.CurrentDispatcher);
                Dispatcher.Run();
            }) { IsBackground = isBackground }.Start();
            return dispatcherTCS.Task.Result;
        }

        public static IEnumerable<int> FromTo(int start, int end)
        {
            return FromTo(start, end, 1);
        }

        /// <summary>
        /// Both ends are inclusive: FromTo(1, 9) yields 1 to 9, and FromTo(9, 1, -2) yields 9, 7,
        /// 5, 3, 1. A start already past the end yields nothing. Because this is an iterator, the
        /// step-0 exception is thrown only on enumeration.
        /// </summary>
        public static IEnumerable<int> FromTo(int start, int end, int step)
        {
            if (step == 0) throw new ArgumentException("Step cannot be 0.", "step");

            if (step > 0) { for (var i = start; i <= end; i += step) { yield return i; } }
            else { for (var i = start; i >= end; i += step) { yield return i; } }
        }

        /// <summary>
        /// Being async void, any exception from the task is rethrown on the thread pool, where no
        /// caller can catch it.
        /// </summary>
        public static async void AndPropagateExceptions(this Task task)
        {
            await task;
        }
    }
}
