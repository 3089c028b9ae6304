/*
 * Checks that a command-line rules config reaches the analysis of one file. A rule turned off
 * there reports nothing, and a level set there holds while a line comment marks the warning as a
 * false alarm.
 */
using System.Linq;
using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// A command-line rules config through CSharpAnalysisUnit, set up as DotNetProjectParser sets it up
/// (AnalysedFile).
/// </summary>
public class AnalysisUnitTests
{
    /// <summary>
    /// Both branches assign the same a + 1, and {suppressed} is replaced either with nothing or
    /// with a line comment at the end of the if line.
    /// </summary>
    private const string IdenticalBranches = """
        class Sample
        {
            int Pick(bool first, int a)
            {
                int x;
                if (first){suppressed}
                    x = a + 1;
                else
                    x = a + 1;
                return x;
            }
        }
        """;

    [Fact]
    public void A_rule_turned_off_in_the_config_reports_nothing()
    {
        using var file = new AnalysedFile(IdenticalBranches.Replace("{suppressed}", ""), null, "//-V3004");

        Assert.DoesNotContain(file.Analyse(), e => e.ErrorCode == "V3004");
    }

    [Fact]
    public void A_config_level_holds_and_a_line_comment_marks_it_a_false_alarm()
    {
        using var file = new AnalysedFile(IdenticalBranches.Replace("{suppressed}", " //-V3004 both branches on purpose"), null,
                                               "//+V3004:SET_LEVEL:3");

        var warning = Assert.Single(file.Analyse(), e => e.ErrorCode == "V3004");
        Assert.Equal(3u, warning.Level);
        Assert.True(warning.FalseAlarmMark);
    }
}
