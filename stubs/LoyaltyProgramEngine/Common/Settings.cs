// Stand-in for the maker's LoyaltyProgramEngine library (not served by any registry):
// the stored forms of conditions, actions and their bindings that the Domain's campaign classes carry.
using System;
using System.Collections.Generic;

namespace LoyaltyProgramEngine.Common
{
	/// Kind names: see ConditionKinds and ActionKinds; Settings is the kind's JSON settings.
	public interface IConditionSettings
	{
		Guid Id { get; }
		string Kind { get; }
		string Settings { get; }
	}

	public interface IActionSettings
	{
		Guid Id { get; }
		string Name { get; }
		string Kind { get; }
		string Settings { get; }
	}

	public interface IActionConditionsBindingSettings
	{
		Guid Id { get; }
		int Priority { get; }
		IEnumerable<IConditionSettings> Conditions { get; }
		IEnumerable<IActionSettings> Actions { get; }
	}
}
