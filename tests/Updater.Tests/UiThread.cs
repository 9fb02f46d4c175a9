/*
 * Gives all tests one long-lived STA background thread that drains a queue of actions. Run queues
 * an action, blocks the caller until it finishes, and then rethrows on the caller's thread any
 * exception the action raised.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

namespace CalmeNix.Tests
{
    /// <summary>
    /// Runs test code on one STA thread for the whole test run: Mono's WinForms posts every await
    /// continuation to the thread that created the first control.
    /// </summary>
    internal static class UiThread
    {
        /// <summary>
        /// Set up on first use of the class, so the thread and its queue are created once for the
        /// whole run.
        /// </summary>
        private static readonly BlockingCollection<Action> work = Start();

        private static BlockingCollection<Action> Start()
        {
            BlockingCollection<Action> queue = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action action in queue.GetConsumingEnumerable())
                {
                    // Actions run one at a time in the order they were queued.
                    action();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        internal static void Run(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    done.Set();
                });
                // Waits at most 60 seconds. A timeout fails the test even though the action may
                // still be running.
                Assert.True(done.Wait(60000), "the UI thread did not finish");
            }
            if (error != null)
            {
                // ExceptionDispatchInfo keeps the original stack trace when the exception is
                // rethrown.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
    }
}
