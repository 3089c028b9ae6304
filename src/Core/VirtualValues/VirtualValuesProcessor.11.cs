namespace BelraVex.ObmeRix.Core.VirtualValues;

public partial class VirtualValuesProcessor
{
}
