using System;


namespace BelraVex.ObmeRix.CommonTypes
{
  /// <summary>
  /// Defines the PVS config group for the target flag
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  class PVSConfigGroupAttribute : Attribute
  {
    /// <summary>
    /// Config group name for the flag field this attribute marks.
    /// </summary>
    public string GroupName { get; private set; }

    public PVSConfigGroupAttribute(string groupName) {
      GroupName = groupName;
    }

  }
}
