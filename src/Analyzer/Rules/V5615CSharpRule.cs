/*
 * Reports XML parsing open to entity expansion by specialising the shared vulnerable-XML-parser
 * rule with its own error code, acronym and utilization event, and with no SAST identifiers.
 */
using System.Collections.Generic;
using BelraVex.ObmeRix.Analyzer.Core;
using BelraVex.ObmeRix.Analyzer.Rules.Base;
using BelraVex.ObmeRix.Core.VirtualValues;
using BelraVex.ObmeRix.Rules.Base;

namespace BelraVex.ObmeRix.Analyzer.Rules;

public class V5615CSharpRule : VulnerableXMLParsersBaseRule
{
    public override uint Level => 1;
    public override uint CWEId => 776;
    public override string ErrorCode => "V5615";
    protected override string VulnerabilityAcronymForMessage => "XEE";

    protected override UtilizationEventType VulnerableXMLParserType =>
        UtilizationEventType.DataParsedViaParserVulnerableToXEE;

    public override IEnumerable<string> SASTIds { get; } = [];

    /// <summary>
    /// The parser state is judged by the shared XEE test alone, with no extra resolver condition.
    /// </summary>
    protected override bool IsXmlReaderStateVulnerable(SemanticModelAdapter model,
        IEnumerable<XmlReaderStateAnnotation> xmlReaderStateInfo)
    {
        return XmlParsersAnalysisUtils.IsXMLParserVulnerableToXEE(xmlReaderStateInfo);
    }
}
