/*
 * Holds an active flag that starts true and changes only when Set is called.
 */
using System.Collections.Concurrent;

namespace BelraVex.ObmeRix.CommonTypes
{
    internal class ActivityStateToken : IActivityStateToken
    {
        public bool IsActive { get; private set; } = true;

        public void Set(bool state)
        {
            IsActive = state;
        }
    }
}
