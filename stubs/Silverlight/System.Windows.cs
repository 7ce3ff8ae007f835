// Stand-in for the Silverlight runtime (which does not run here): the message box and the UI
// thread's dispatcher that LANTEBEX.CRM and its hosts use.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace System.Windows
{
    public static class MessageBox
    {
        /// <summary>
        /// Writes the text to standard error in place of showing a dialog.
        /// </summary>
        public static void Show(string messageBoxText)
        {
            Console.Error.WriteLine(messageBoxText);
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// Queues what is posted to it and runs it, one item at a time, on the thread that calls
    /// RunUntil, as the UI thread runs the service's completed events.
    /// </summary>
    public class DispatcherSynchronizationContext : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        /// <summary>
        /// Runs posted work until Done returns true, or returns false when the time is up first.
        /// </summary>
        public bool RunUntil(Func<bool> Done, int MillisecondsTimeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!Done())
            {
                Action work;
                int left = MillisecondsTimeout - (int)watch.ElapsedMilliseconds;
                if (left <= 0 || !queue.TryTake(out work, left))
                    return false;
                work();
            }
            return true;
        }
    }
}
