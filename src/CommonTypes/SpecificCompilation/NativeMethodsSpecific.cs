/*
 * Declares a single private integer constant and nothing else.
 */
namespace BelraVex.ObmeRix.CommonTypes.SpecificCompilation
{
    public class NativeMethodsSpecific
    {
        private const int TME_HOVER = 1;
    }
}
