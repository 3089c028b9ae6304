using Xunit;

namespace BelraVex.ObmeRix.Tests;

/// <summary>
/// A property read through an object, through the rules as the analysis unit runs them: a call
/// on the object may change it, so a check of it after the call is not constant.
/// </summary>
public class LoopPropertyTests
{
    [Fact]
    public void A_call_on_an_object_makes_its_properties_unknown()
    {
        // IsEmptyElement was false at the return, but Read() moves the reader on, and each pass of
        // the loop reads again.
        Assert.Empty(RuleRunner.Lines("V3022", "using System.Xml;\nclass C {\n static void F(XmlReader reader) {\n  if (reader.IsEmptyElement) return;\n  reader.Read();\n  do {\n   if (reader.IsEmptyElement) { }\n  } while (reader.Read());\n }\n}"));
    }
}
