/*
 * Declares rule creation from an id, a change type and a file extension, and lookup of one rule by
 * id or of all rules.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection.Rules
{
    public interface IRulesManager
    {
        DRule CreateRule(Guid ruleId, ChangeType changeType, string fileExtension);
        DRule GetRule(Guid ruleId);
        IEnumerable<DRule> GetRules();
    }
}
