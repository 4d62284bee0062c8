/*
 * Reflection lookups: member type by name, constructor by parameter types, field and property
 * through the Try pattern, and setting a named property on a target.
 */
using System;
using System.Reflection;

namespace Welnolin.Reflection
{
    public interface TypeInfo
    {
        Type GetMemberType(string name);

        bool TryGetConstructor(Type[] parameterTypes, out ConstructorInfo ctor);
        bool TryGetField(string name, out FieldInfo field);
        bool TryGetProperty(string name, out PropertyInfo property);

        bool TrySetProperty(object target, string name, object value);
    }
}
