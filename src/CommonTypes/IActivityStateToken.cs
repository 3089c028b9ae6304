namespace BelraVex.ObmeRix.CommonTypes
{
    /// <summary>
    /// A switch that a caller hands to a long job to tell whether the job is still wanted.
    /// </summary>
    public interface IActivityStateToken
    {
        bool IsActive { get; }
        void Set(bool state);
    }
}
