/*
 * Reports XML parsing that is open to external entity processing. It specialises the shared base
 * rule for vulnerable XML parsers with its own error code, message acronym, utilization event and
 * state check. The check adds one condition to the shared XXE test: a resolver setting must be
 * recorded, and it must not come from a type declared in the project's own source.
 */
using System.Collections.Generic;
using System.Linq;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V5614CSharpRule : VulnerableXMLParsersBaseRule
{
    public override uint Level => 1;
    public override uint CWEId => 611;
    public override string ErrorCode => "V5614";
    protected override string VulnerabilityAcronymForMessage => "XXE";

    protected override UtilizationEventType VulnerableXMLParserType =>
        UtilizationEventType.DataParsedViaParserVulnerableToXXE;

    public override IEnumerable<string> SASTIds { get; } = [AnalysisResults.GetOWASPId(5, 5, 2)];

    protected override bool IsXmlReaderStateVulnerable(SemanticModelAdapter model,
        IEnumerable<XmlReaderStateAnnotation> xmlReaderStateInfo)
    {
        if (!XmlParsersAnalysisUtils.IsXMLParserVulnerableToXXE(xmlReaderStateInfo))
        {
            return false;
        }

        // Without a recorded resolver setting the state counts as not vulnerable, even when the
        // shared XXE test passes.
        var xmlResolverAnnotation =
            xmlReaderStateInfo.FirstOrDefault(p => p.Setting == XmlReaderSetting.XmlResolver);
        return xmlResolverAnnotation is not null &&
               !IsProjectDefinedResolver(xmlResolverAnnotation, model);
    }

    private static bool IsProjectDefinedResolver(
        XmlReaderStateAnnotation xmlResolverAnnotation, SemanticModelAdapter model)
    {
        // Only resolvers set through an assignment are examined. The type of the assigned
        // expression counts as project-defined when it has source declarations, so a resolver
        // written in the project suppresses the warning while one from a library does not.
        var origin = (xmlResolverAnnotation.OriginatingNode as Microsoft.CodeAnalysis.CSharp.Syntax.AssignmentExpressionSyntax)?.Right;
        if (origin is null)
        {
            return false;
        }

        var type = model.GetTypeSymbol(origin);

        return type?.DeclaringSyntaxReferences.Length > 0;
    }
}
