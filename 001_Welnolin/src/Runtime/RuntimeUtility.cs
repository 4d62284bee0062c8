/*
 * Logs each readable property declared directly on an object's type, or on the type itself when
 * the object is a Type, one line per property. Arrays are rendered as bracketed comma lists, and
 * any exception while reading a property is logged as a warning before the loop moves on.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;

namespace Welnolin.Runtime
{
    internal static class RuntimeUtility
    {
        public static void WriteProperties(LogWriter log, object obj)
        {
            log.NotNull(nameof(log));
            obj.NotNull(nameof(obj));

            StringBuilder sb = null;

            // DeclaredProperties excludes inherited properties. When obj is a Type, GetValue
            // receives the Type as its target, so static properties read normally while instance
            // properties throw and are reported by the catch.
            foreach (var pi in (obj as Type ?? obj.GetType()).GetTypeInfo().DeclaredProperties)
            {
                try
                {
                    if (!pi.CanRead)
                        continue;

                    var value = pi.GetValue(obj);

                    if (value == null)
                    {
                        log.Info(pi.Name + " is null");
                    }
                    else if (pi.PropertyType.IsArray)
                    {
                        var isFirst = true;

                        // The builder is shared across array properties: the first element either
                        // creates it or clears it, and later elements get a comma first. For
                        // example, {1,2} becomes "[1,2]".
                        foreach (var item in (IEnumerable)value)
                        {
                            if (sb == null)
                            {
                                sb = new StringBuilder();
                                sb.Append('[');
                                isFirst = false;
                            }
                            else if (isFirst)
                            {
                                sb.Length = 0;
                                sb.Append('[');
                                isFirst = false;
                            }
                            else
                            {
                                sb.Append(',');
                            }

                            sb.Append(item);
                        }

                        // isFirst still being true means the array was empty, so it is written as
                        // "[]".
                        if (isFirst)
                        {
                            if (sb == null)
                                sb = new StringBuilder();
                            else
                                sb.Length = 0;
                            sb.Append("[]");
                        }
                        else
                            sb.Append(']');

                        log.Info("{0} = {1}".f(pi.Name, sb));
                    }
                    else
                    {
                        log.Info("{0} = {1}".f(pi.Name, value));
                    }
                }
                catch (Exception e)
                {
                    log.Warn("{0}: {1}".f(pi.Name, e.Message));
                }
            }
        }
    }
}
