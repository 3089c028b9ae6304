/*
 * Groups rule instances by rule interface. The public constructor scans the assembly that declares
 * IRule for interfaces derived from it, except the three base interfaces. For each such interface
 * it records the parameterless constructors of the supplied rule types that implement it.
 * GetOriginalRulesContainer then builds a second container sharing that map, with one instance per
 * rule class. It drops rules disabled by the rules config or the settings, gives configurable
 * rules their configuration, and lists a rule under every interface it implements. The indexer
 * reads from that second container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Rules;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using System.Collections.Immutable;
using System.Reflection;

namespace BelraVex.ObmeRix.Analyzer.Core
{
	public class RulesContainer
	{
		/// <summary>
		/// Maps each rule interface to the parameterless constructors of the concrete rule types
		/// implementing it.
		/// </summary>
		private Dictionary<Type, ImmutableArray<ConstructorInfo>>  SeparatedTypes { get; }
		/// <summary>
		/// Only filled in containers built by GetOriginalRulesContainerInternal; on a container
		/// from the public constructor it stays empty, so the indexer throws KeyNotFoundException
		/// there.
		/// </summary>
		private Dictionary<Type, IEnumerable<IRule>> Content { get; }
		public IEnumerable<IRule> this[Type index] => Content[index];

		public RulesContainer(IEnumerable<Type> ruleTypesToUse, bool ignoreDisableRules = false, bool initialize = true)
		{
			SeparatedTypes = new();
			Content = new();

			// With initialize false the map stays empty, and any derived container will have no
			// interfaces.
			if(initialize)
				Initialize(ruleTypesToUse, ignoreDisableRules);
		}

		private RulesContainer(Dictionary<Type, ImmutableArray<ConstructorInfo>> separatedTypes)
		{
			// The dictionary reference is shared, not copied, with the container that created this
			// one.
			SeparatedTypes = separatedTypes;
			Content = new();
		}

		private void Initialize(IEnumerable<Type> ruleTypesToUse, bool ignoreDisableRules)
		{
			// An exception while scanning is logged and not rethrown, so the map keeps only the
			// interfaces added before it.
			try
			{
				var typeRuleBase = typeof(IRule);
				Type[] unusedTypes = new Type[] { typeRuleBase, typeof(ISingleErrorCodeRule), typeof(IAliasedRule) };

				// IRule is assignable to itself, which is why it sits among the excluded types.
				var ruleTypes = typeRuleBase.Assembly
												 .GetTypes()
												 .Where(t => t.IsInterface && typeRuleBase.IsAssignableFrom(t))
												 .Except(unusedTypes);

				foreach (var currentRule in ruleTypes)
				{
					var analyzersType = ruleTypesToUse
										.Where(t =>
										{
											if (t.IsAbstract) return false;
											if (!ignoreDisableRules && t.GetCustomAttributes<DisableRuleAttribute>().Any()) return false;
											return currentRule.IsAssignableFrom(t);
										})
										.Select(t => t.GetConstructor(Type.EmptyTypes));

					var constructors = analyzersType.ToImmutableArray();
					// A class implementing several rule interfaces gets an entry under each of
					// them.
					SeparatedTypes.Add(currentRule, constructors);
				}
			}
			catch (Exception ex)
			{
				EVBENORLogger.LogError(ex);
			}
		}

		public RulesContainer GetOriginalRulesContainer(EVBENORRulesConfig rulesConfig, ApplicationSettings settings = null)
		{
			// Keys the per-rule configuration by rule code; ToDictionary throws if two entries
			// share a code.
			return GetOriginalRulesContainerInternal(rulesConfig.GetConfRule().ToDictionary(c => c.RuleCode,
																							c => c.Config),
													 settings,
													 rulesConfig);
		}

		public RulesContainer GetOriginalRulesContainer(Dictionary<string, Dictionary<string, bool>> configs)
		{
			// Passes neither rules config nor settings, so IsRuleInfoDisabled disables nothing,
			// though aliased rules still keep only their primary alias enabled.
			return GetOriginalRulesContainerInternal(configs);
		}

		private RulesContainer GetOriginalRulesContainerInternal(Dictionary<string, Dictionary<string, bool>> rulesConfigs,
																 ApplicationSettings settings = null,
																 EVBENORRulesConfig evbenorConfig = null)
		{
			var rulesWithConfig = new List<IRule>();
			var originalRulesContainer = new RulesContainer(this.SeparatedTypes);
			// Records constructors of rules found disabled, so a rule listed under several
			// interfaces is built and checked once.
			var ruleConstructorsToSkip = new HashSet<ConstructorInfo>();

			foreach (var typeArr in this.SeparatedTypes)
			{
				var currentOriginalRules = new List<IRule>();

				foreach (var constructor in typeArr.Value)
				{
					if (ruleConstructorsToSkip.Contains(constructor))
						continue;

					// Reuses an instance made under an earlier interface, matched by exact runtime
					// type, so every list shares one object per rule class.
					var ruleInstance = rulesWithConfig.FirstOrDefault(commonListRule => commonListRule.GetType() == constructor.DeclaringType);
					
					if (ruleInstance is null)
					{
						if (CreateRuleIfNotDisabled(constructor, evbenorConfig, settings, out ruleInstance))
						{
							rulesWithConfig.Add(ruleInstance);

							// Configuration is assigned only when the instance is first created.
							if (ruleInstance is IConfigurableRule configurableRule)
								configurableRule.Config = GetRuleConfig(rulesConfigs, configurableRule);
						}
						else
						{
							ruleConstructorsToSkip.Add(constructor);
						}
					}

					if (ruleInstance is not null)
						currentOriginalRules.Add(ruleInstance);
				}

				// Every interface gets an entry, which may be an empty list.
				originalRulesContainer.Content.Add(typeArr.Key, currentOriginalRules);
			}

			return originalRulesContainer;
		}

		private static bool CreateRuleIfNotDisabled(ConstructorInfo constructor, EVBENORRulesConfig evbenorConfig, ApplicationSettings settings, out IRule rule)
		{
			// The instance is built before the disabled check because the check reads its error
			// code or aliases.
			var newRule = (IRule)constructor.Invoke(Array.Empty<object>());
			rule = null;

			// IAliasedRule is tested first, so a rule implementing both interfaces is handled as
			// aliased.
			if (newRule is IAliasedRule aliasedRule)
			{
				if (!AnyOfAliasesAreNotDisabled(aliasedRule, evbenorConfig, settings))
					return false;
			}
			else if (newRule is IRuleInfo ruleInfo)
			{
				if (IsRuleInfoDisabled(evbenorConfig, settings, ruleInfo))
					return false;
			}
			else
			{
				// Neither interface: the exception is not caught here or in
				// GetOriginalRulesContainerInternal.
				throw new ArgumentException(
					string.Format(AnalyzerResources.ErrorUnexpectedRuleType,
								  nameof(IRuleInfo),
								  nameof(IAliasedRule)));
			}

			rule = newRule;

			return true;
		}

		private static bool AnyOfAliasesAreNotDisabled(IAliasedRule aliasedRule, EVBENORRulesConfig evbenorConfig, ApplicationSettings settings)
		{
			// Deferred query, re-evaluated on each of the Any, First and foreach calls below.
			var aliasesWithoutDisable = aliasedRule
										.RuleAliases
										.RuleAliasesWithPriorety
										.Where(x => !IsRuleInfoDisabled(evbenorConfig, settings, x.ruleAlias));

			// All aliases disabled: each is switched off and the rule is left out.
			if (!aliasesWithoutDisable.Any())
			{
				foreach (var aliasWithDisable in aliasedRule.RuleAliases.RuleAliasesWithPriorety)
					aliasWithDisable.ruleAlias.IsEnabled = false;

				return false;
			}

			// The lowest priorety value wins and ties keep the earliest; enabled aliases with 2,
			// 1, 1 select the first 1.
			var primaryAliasWithoutDisable = aliasesWithoutDisable.First();

			foreach (var aliasWithoutDisable in aliasesWithoutDisable)
			{
				if (primaryAliasWithoutDisable.priorety > aliasWithoutDisable.priorety)
					primaryAliasWithoutDisable = aliasWithoutDisable;
			}

			foreach (var alias in aliasedRule.RuleAliases.RuleAliasesWithPriorety)
			{
				bool isPrimaryAlias = alias.priorety == primaryAliasWithoutDisable.priorety
									  && alias.ruleAlias == primaryAliasWithoutDisable.ruleAlias;

				// Every alias other than the primary is switched off, including ones not disabled
				// by configuration.
				if (!isPrimaryAlias)
					alias.ruleAlias.IsEnabled = false;
			}

			return true;
		}

		private static bool IsRuleInfoDisabled(EVBENORRulesConfig evbenorConfig, ApplicationSettings settings, IRuleInfo ruleInfo)
		{
			// With no config and no settings nothing is disabled.
			if (evbenorConfig is null && settings is null)
				return false;

			// An explicit activation state in the config for the error code takes precedence over
			// the settings.
			if (evbenorConfig is not null && evbenorConfig.TryCheckActivationStateInConfig(ruleInfo.ErrorCode, out var isEnabled))
				return !isEnabled;

			// settings may be null here; each switch arm checks it.
			return IsAnalyzerTypeDisabled(settings, ruleInfo.AnalyzerType);
		}

		private static bool IsAnalyzerTypeDisabled(ApplicationSettings settings, EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType analyzerType) => analyzerType
			switch
		{
			// GA, OWASP or VUDiscover, and OP each follow their own setting; other analyzer types
			// are never disabled here.
			EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.GA
				 when settings is not null
					  && settings.DisableGAAnalysisCs => true,
			EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.OWASP or EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.VUDiscover
				 when settings is not null
					  && settings.DisableOWASPAnalysisCs => true,
			EvbenorReportsLibrary.AnalyzerReport.Enums.AnalyzerType.OP
				 when settings is not null
					  && settings.DisableOPAnalysisCs => true,
			_ => false
		};

		private static ImmutableDictionary<string, bool> GetRuleConfig(Dictionary<string, Dictionary<string, bool>> rulesConfigs, IConfigurableRule rule)
		{
			// IRuleInfo is tested first here, unlike in CreateRuleIfNotDisabled, so a rule
			// implementing both is looked up by its own error code.
			if (rule is IRuleInfo ruleInfo)
			{
				if (rulesConfigs.TryGetValue(ruleInfo.ErrorCode, out var ruleConfig))
					return ruleConfig.ToImmutableDictionary();
			}
			else if (rule is IAliasedRule aliasedRule)
			{
				// Aliases are tried in list order, not by priority, and the first one with a
				// config entry wins.
				foreach (var alias in aliasedRule.RuleAliases.RuleAliasesWithPriorety)
				{
					if (rulesConfigs.TryGetValue(alias.ruleAlias.ErrorCode, out var ruleConfig))
						return ruleConfig.ToImmutableDictionary();
				}
			}
			else
			{
				throw new ArgumentException(
					string.Format(AnalyzerResources.ErrorUnexpectedRuleType,
								  nameof(IRuleInfo),
								  nameof(IAliasedRule)));
			}

			// With no entry an empty dictionary is returned, so Config is never set to null here.
			return ImmutableDictionary.Create<string, bool>();
		}
	}
}
