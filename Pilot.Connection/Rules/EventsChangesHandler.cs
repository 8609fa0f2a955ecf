/*
 * Receives change notifications for the subscribed rules, hands each change to an
 * IChangeProcessor, and acknowledges the changeset to the server. StartListen subscribes with
 * every rule from the manager, becomes the events listener, and then drains the server's queue of
 * missed changes in pages of 1000. With clearMissedQueueOnStart, missed changes are acknowledged
 * without being processed; otherwise they are processed like live ones. Live notifications and the
 * drain both go through NotifyChange, which skips changesets this instance has already seen.
 */
using System;
using Ascon.Pilot.DataClasses;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ascon.Pilot.Server.Api.Contracts;
using Pilot.Connection.Remote;

namespace Pilot.Connection.Rules
{
    public class EventsChangesHandler : IEventsChangesHandler, IRemoteEventsListener
    {
        private readonly IRemoteEventsApi _events;
        private readonly IConnectionLogger _connectionLogger;
        private readonly IChangeProcessor _changeProcessor;
        private readonly bool _clearMissedQueueOnStart;
        private readonly IRulesManager _rulesManager;
        private readonly HashSet<Guid> _processedChangesets = new HashSet<Guid>();

        public EventsChangesHandler(IRemoteEventsApi events, IRulesManager rulesManager, IConnectionLogger connectionLogger, IChangeProcessor changeProcessor, bool clearMissedQueueOnStart)
        {
            _events = events;
            _connectionLogger = connectionLogger;
            _changeProcessor = changeProcessor;
            _clearMissedQueueOnStart = clearMissedQueueOnStart;
            _rulesManager = rulesManager;
        }

        public void StartListen()
        {
            var rules = _rulesManager.GetRules();
            _events.SubscribeChanges(rules);
            // The listener is set before the drain, so changes arriving during it are handled
            // live, and the duplicate check keeps a changeset from being processed by both paths.
            _events.SetEventsListener(this);
            // Errors during the drain are logged inside it, so StartListen returns normally.
            ProcessMissedChanges(_clearMissedQueueOnStart);
        }


        public void NotifyChange(Guid ruleId, DChangesetData data)
        {
            // Starts completed, so a duplicate, a changeset from this session, one under an
            // unknown rule, or one with no changes is still acknowledged: every early return
            // passes through the finally.
            var t = Task.CompletedTask;
            try
            {

                // The set only grows, so any changeset seen before is ignored for the lifetime of
                // this object. Live changes and the drain of the missed queue add to it from two
                // threads, so each add takes the set's lock.
                bool newEntry;
                lock (_processedChangesets)
                    newEntry = _processedChangesets.Add(data.Identity);

                if (!newEntry)
                {
                    return;
                }

                var rule = _rulesManager.GetRule(ruleId);
                if (rule != null)
                {
                    // Changesets the server marks with source Me are not processed.
                    if(data.Source == ChangesetDataSource.Me)
                    {
                        return;
                    }
                    foreach (var change in data.Changes)
                    {
                        // The processor gets the change type of the rule the changeset came under.
                        t = _changeProcessor.Process(rule.ChangeType, change);
                    }
                }
            }
            catch (Exception e)
            {
                _connectionLogger.Error(e);
                t = Task.FromException(e);
            }
            finally
            {
                // Acknowledges only when that task ran to completion; failed processing, thrown or
                // not, leaves the change on the server.
                t.ContinueWith((task) => _events.AcceptChange(data.Identity, ruleId),
                    TaskContinuationOptions.OnlyOnRanToCompletion);
            }
        }

        private void ProcessMissedChanges(bool isClearedMissedQueue)
        {
            try
            {
                const int changesetsLimit = 1000;
                var iteration = 0;
                while (true)
                {
                    _connectionLogger.Info($"ProcessMissedChanges iteration - {iteration}");
                    var missedChanges = _events.GetMissedChanges(changesetsLimit);
                    if (missedChanges == null || !missedChanges.Any())
                    {
                        _connectionLogger.Info("ProcessMissedChanges break");
                        break;
                    }

                    foreach (var ruleChanges in missedChanges)
                    {
                        foreach (var missedChange in ruleChanges.Item2)
                        {
                            // Clearing acknowledges without recording the changeset as processed,
                            // so if it later arrives live it is processed then.
                            if (isClearedMissedQueue)
                            {
                                ClearMissedQueue(ruleChanges.Item1, missedChange);
                            }
                            else
                            {
                                NotifyChange(ruleChanges.Item1, missedChange);
                            }
                        }
                    }

                    _connectionLogger.Info($"ProcessMissedChanges iteration - {iteration} complete.");
                    // A short page means the queue is drained, which saves one extra request. The
                    // page is counted in changesets, not in the rules that group them.
                    if (missedChanges.Sum(x => x.Item2.Length) < changesetsLimit)
                        break;
                    ++iteration;
                }
            }
            catch (Exception e)
            {
                // A failure ends the drain, and the remaining pages are not requested.
                _connectionLogger.Error(e);
            }
        }

        private void ClearMissedQueue(Guid ruleId, INChangesetData data)
        {
            // Acknowledges without calling the processor.
            _events.AcceptChange(data.Identity, ruleId);
        }
    }
}
