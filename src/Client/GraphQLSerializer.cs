/*
 * Turns .NET values into GraphQL literal text and wraps them into a mutation document. Serialize
 * writes a dictionary as comma-separated key: value pairs. SerializeValue picks a literal form
 * from the value's runtime type, calling back into Serialize for dictionaries and plain objects
 * and into itself for collection items. Nesting is therefore handled by mutual recursion.
 * BuildMutation places the serialized arguments and a caller-supplied selection set around a field
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Shopify.Client {
    // Small helper for GraphQL query serialization.
    public static class GraphQLSerializer {
        // Serialize a dictionary for inline use inside query arguments.
        public static string Serialize(IDictionary<string, object> dict) {
            var builder = new StringBuilder();
            var first = true;
            foreach (var kv in dict) {
                if (!first) builder.Append(", ");
                // Keys are written as they are, unquoted and unescaped, so they must already be
                // valid GraphQL names.
                builder.Append(kv.Key);
                builder.Append(": ");
                builder.Append(SerializeValue(kv.Value));
                first = false;
            }
            return builder.ToString();
        }

        // Build a mutation string with mutation-name, field-name,
        // argument literal(s), and a selection set.
        public static string BuildMutation(string mutationName, string fieldName,
                IDictionary<string, object> args, string selectionSet) {
            // A null or empty args dictionary yields an empty string, and then no parentheses are
            // written. Example: name M, field productCreate, args {input: {title: "X"}} and
            // selection "product { id }" give: mutation M { productCreate(input: { title: "X" }) {
            // product { id } } }.
            var argsString = args != null ? Serialize(args) : string.Empty;
            var hasArgs = !string.IsNullOrEmpty(argsString);
            var sb = new StringBuilder();
            sb.Append("mutation ");
            sb.Append(mutationName);
            sb.Append(" { ");
            sb.Append(fieldName);
            if (hasArgs) {
                sb.Append("(");
                sb.Append(argsString);
                sb.Append(")");
            }
            // The selection set is inserted verbatim; a null or whitespace-only value leaves the
            // field without braces.
            if (!string.IsNullOrWhiteSpace(selectionSet)) {
                sb.Append(" { ");
                sb.Append(selectionSet);
                sb.Append(" }");
            }
            sb.Append(" }");
            return sb.ToString();
        }

        // Serialize a single value as a GraphQL literal.
        private static string SerializeValue(object value) {
            if (value == null) return "null";

            // Order matters: strings are checked before IEnumerable because a string enumerates
            // its chars, and enums are checked before IsNumeric.
            if (value is string s) return QuoteString(s);
            // bool.ToString gives True or False, which is lowered to GraphQL's true or false.
            if (value is bool b) return b.ToString().ToLowerInvariant();
            // The round-trip "o" format keeps full precision and any offset, and the result is
            // quoted as a string.
            if (value is DateTime || value is DateTimeOffset)
                return QuoteString(((IFormattable)value).ToString("o",
                    System.Globalization.CultureInfo.InvariantCulture));
            if (value is Guid || value is char) return QuoteString(value.ToString());

            // Enum -> bare enum literal
            var t = value.GetType();
            // An enum becomes its member name without quotes, matching GraphQL enum literal
            // syntax.
            if (t.GetTypeInfo().IsEnum)
                return Convert.ToString(value,
                    System.Globalization.CultureInfo.InvariantCulture);

            // Invariant culture keeps '.' as the decimal separator whatever the thread culture is.
            if (IsNumeric(t))
                return Convert.ToString(value,
                    System.Globalization.CultureInfo.InvariantCulture);

            // Generic dictionary or IDictionary-like object -> object literal
            if (value is IDictionary<string, object> dFromGeneric)
                return "{ " + Serialize(dFromGeneric) + " }";

            // Keys go through Convert.ToString. Two keys that convert to the same text collapse
            // into one entry, and the later value wins.
            if (value is IDictionary nonGenDict) {
                var tmp = new Dictionary<string, object>();
                foreach (var k in nonGenDict.Keys)
                    tmp[Convert.ToString(k)] = nonGenDict[k];
                return "{ " + Serialize(tmp) + " }";
            }

            // Enumerable -> array literal
            if (value is IEnumerable enumerable && !(value is string)) {
                var arr = new StringBuilder();
                arr.Append("[");
                var first = true;
                foreach (var item in enumerable) {
                    if (!first) arr.Append(", ");
                    arr.Append(SerializeValue(item));
                    first = false;
                }
                arr.Append("]");
                return arr.ToString();
            }

            // Fallback: POCO -> object literal
            var dict = ToDictionary(value);
            return "{ " + Serialize(dict) + " }";
        }

        private static string QuoteString(string s) {
            // Backslashes are doubled first so that the backslashes added by the later
            // replacements are not doubled again.
            var escaped = s.Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Only exact types match, but a boxed nullable arrives as its underlying type, so nullable
        /// numbers still match.
        /// </summary>
        private static bool IsNumeric(Type t) {
            return t == typeof(byte) || t == typeof(sbyte)
                || t == typeof(short) || t == typeof(ushort)
                || t == typeof(int) || t == typeof(uint) || t == typeof(long)
                || t == typeof(ulong) || t == typeof(float)
                || t == typeof(double) || t == typeof(decimal);
        }

        // Convert POCO or object to IDictionary<string,object>
        private static IDictionary<string, object> ToDictionary(object obj) {
            var dict = new Dictionary<string, object>();
            if (obj == null) return dict;

            var t = obj.GetType();
            var props = t.GetProperties(
                System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public);
            foreach (var p in props) {
                if (!p.CanRead) continue;
                // Property names become keys verbatim, and null property values end up as null
                // literals.
                var val = p.GetValue(obj, null);
                dict[p.Name] = val;
            }

            return dict;
        }
    }
}
