using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;


namespace BelraVex.ObmeRix.CommonTypes
{
  public static class ReflectionUtils
  {
    /// <summary>
    /// Gets all attributes of type TAttribute on the field or property memberName on type ty and its super types.
    /// </summary>
    /// <typeparam name="TAttribute">the type of the attributes</typeparam>
    /// <typeparam name="TInstance">Type of the instance</typeparam>
    /// <param name="memberName">the name of the field or property on ty</param>
    /// <param name="searchInheritance">specifies to also include all attributes from super types of ty</param>
    /// <returns>A list of all attributes.  If no attributes were found, the list will be empty.</returns>
    public static IEnumerable<TAttribute> GetAttributes<TAttribute, TInstance>(string memberName, BindingFlags bindingFlags, bool searchInheritance = false)
      where TAttribute : Attribute {
      // GetMember may return several members, such as overloads; the attributes of all of them are
      // merged.
      return typeof(TInstance).GetMember(memberName, bindingFlags)
                             .ToList()
                             .SelectMany(memberInfo => Attribute.GetCustomAttributes(memberInfo, typeof(TAttribute), searchInheritance))
                             .Select(attribute => attribute as TAttribute)
                             .Where(attribute => attribute != null)
                             .ToList();

    }

    /// <summary>
    /// Looks up the attributes on the enum field whose name is enumMember.ToString().
    /// </summary>
    public static IEnumerable<TAttribute> GetAttributes<TAttribute, TInstance>(Enum enumMember)
      where TAttribute : Attribute
      where TInstance : struct, IConvertible {
      // Enum members are public static fields, hence these binding flags.
      return GetAttributes<TAttribute, TInstance>(enumMember.ToString(), BindingFlags.Public | BindingFlags.Static, searchInheritance: false);
    }

    #region EnumParser
    /// <summary>
    /// Enum parser that uses Type.GetFields to find the enumeration
    /// value by description and restores the enum value by reflection.
    /// <para>If a field has no description, it uses field name for parsing.</para>
    /// </summary>
    /// <typeparam name="T">Type of enumeration.</typeparam>
    /// <remarks>Description must be unique.</remarks>
    /// <param name="description">The description of target enum field.</param>
    /// <returns>Returns the parsed enumeration.</returns>
    public static T GetValueFromDescription<T>(string description) {
      var type = typeof(T);
      if (!type.IsEnum) {
        throw new InvalidOperationException();
      }

      // Fields are checked in declaration order and the first match wins, so duplicate
      // descriptions resolve to the earliest field.
      foreach (var field in type.GetFields()) {
        // A field that has a description is matched only by that description, never by its name.
        if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute attribute) {
          if (attribute.Description == description)
            return (T)field.GetValue(null);
        } else if (field.Name == description) {
          return (T)field.GetValue(null);
        }
      }

      // Also thrown when description is null and no field matches it.
      throw new ArgumentException("Not found.", nameof(description));
    }
    #endregion
  }
}
