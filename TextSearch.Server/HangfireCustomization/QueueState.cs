/*
 * Holds the four sets of task ids that the tracker moves ids between. Reset empties them under its
 * own lock. GetCurrentState copies each set into a new instance, so the snapshot does not change
 * when the live sets do. The private setters let only this class replace the sets, as the snapshot
 * initializer does.
 */
using System.Collections.Generic;
using System.Linq;

namespace TextSearch.Server.HangfireCustomization
{
    public class QueueState
    {
        private readonly object _locker = new object();

        public HashSet<string> Pending { get; private set; } = new HashSet<string>();
        public HashSet<string> InProcess { get; private set; } = new HashSet<string>();
        public HashSet<string> Done { get; private set; } = new HashSet<string>();
        public HashSet<string> Failed { get; private set; } = new HashSet<string>();

        public void Reset() {
            lock (_locker) {
                Pending.Clear();
                InProcess.Clear();
                Done.Clear();
                Failed.Clear();
            }
        }

        /// <summary>
        /// Takes no lock itself, and relies on the tracker holding its lock on this object while
        /// copying.
        /// </summary>
        public QueueState GetCurrentState() {
            return new QueueState() {
                Pending = this.Pending.ToHashSet(),
                InProcess = this.InProcess.ToHashSet(),
                Done = this.Done.ToHashSet(),
                Failed = this.Failed.ToHashSet()
            };
        }
    }
}
