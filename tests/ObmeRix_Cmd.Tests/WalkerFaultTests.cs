using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// How the walker and the rule framework hand a source to the rules, and the code a rule reports under.
/// </summary>
public class WalkerFaultTests
{
    [Fact]
    public void V3153_a_conditional_access_whose_result_is_not_dereferenced_is_not_reported()
    {
        const string source = "class C {\n string P;\n void F(C c) {\n  var a = c?.P;\n }\n}";
        Assert.Empty(RuleRunner.Lines("V3153", source));
    }

    [Fact]
    public void V3115_the_visible_variables_of_a_class_leave_out_its_methods()
    {
        // With the method body among the class's visible variables, the rule would take o for an
        // alias and drop the report.
        const string source = "class C {\n int _v;\n public override bool Equals(object o) {\n  if (o == null) o.GetHashCode();\n  return false;\n }\n public override int GetHashCode() => _v;\n}";
        Assert.Equal(new[] { 4 }, RuleRunner.Lines("V3115", source));
    }

    [Fact]
    public void V3006_with_the_default_settings_reports_under_its_own_code()
    {
        // The default settings turn the OWASP-like analysis off, so its alias V5602 goes off and
        // V3006 stays the active code, as V3052 does for V5603.
        var all = new RulesContainer(new[] { typeof(V3006CSharpRule) }, false, true);
        var rules = all.GetOriginalRulesContainer(EVBENORRulesConfig.Empty, new ApplicationSettings());
        var rule = (V3006CSharpRule)rules[typeof(IVisitObjectCreationExpressionRule)].Single();
        var enabled = rule.RuleAliases.RuleAliasesWithPriorety.Where(a => a.ruleAlias.IsEnabled).Select(a => a.ruleAlias.ErrorCode);
        Assert.Equal(new[] { "V3006" }, enabled);
    }

    [Fact]
    public void V3010_a_local_that_may_hold_a_field_keeps_the_field_kind()
    {
        // b is the field or a new object; writing b.V may change the field, so the call's unused
        // result is no fault. A local taking a value that is local or a field was taken for local alone.
        const string source = "class Box { public int V; }\nclass C {\n Box _box = new Box();\n public int Next() { var b = _box ?? new Box(); b.V = 1; return b.V; }\n void G() { Next(); }\n}";
        Assert.Empty(RuleRunner.Lines("V3010", source));
        Assert.Equal(new[] { 5 }, RuleRunner.Lines("V3010", source.Replace("_box ?? new Box()", "new Box()")));
    }
}
