/*
 * Keeps rules in memory by id; EventsChangesHandler reads them to subscribe and to find the change
 * type for each notification.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection.Rules
{
    public class RulesManager : IRulesManager
    {
        private readonly Dictionary<Guid, DRule> _rules = new Dictionary<Guid, DRule>();

        public IEnumerable<DRule> GetRules()
        {
            // Returns the dictionary's live view, so rules created later appear in it.
            return _rules.Values;
        }


        public DRule CreateRule(Guid ruleId, ChangeType changeType, string fileExtension)
        {
            DRule rule = new DRule()
            {
                ChangeType = changeType,
                FileExtension = fileExtension,
                Id = ruleId
            };
            // A rule with an existing id replaces the earlier one.
            _rules[rule.Id] = rule;
            return rule;
        }

        public DRule GetRule(Guid ruleId)
        {
            DRule rule;
            _rules.TryGetValue(ruleId, out rule);
            // Null when the id is unknown.
            return rule;
        }
    }
}
