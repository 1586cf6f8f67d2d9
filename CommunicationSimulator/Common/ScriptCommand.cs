using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Common
{
    /// <summary>
    /// Runs a whole-cell device command of the form <c>Script.FunctionName("text", 123, true, null)</c> on the
    /// compiled script: JSON literals only, exact argument count, one compatible public synchronous overload.
    /// The return value is ignored and nothing is sent.
    /// </summary>
    public static class ScriptCommand
    {
        /// <summary>False when the text is not a script command (send it as text); otherwise true, with
        /// <paramref name="failure"/> null on success or the reason it could not run.</summary>
        public static bool TryInvoke(string text, object script, out string? failure)
        {
            failure = null;
            string command = (text ?? "").Trim();
            if (!command.StartsWith("Script.", StringComparison.Ordinal)) return false;
            var call = Regex.Match(command, @"^Script\.([A-Za-z_][A-Za-z0-9_]*)\s*\((.*)\)$", RegexOptions.Singleline);
            if (!call.Success) { failure = "Malformed script command. Use Script.FunctionName(\"text\", 123, true, null)."; return true; }
            if (script == null) { failure = "No compiled script is active."; return true; }
            string name = call.Groups[1].Value;
            JToken[] args;
            try { args = JArray.Parse("[" + call.Groups[2].Value + "]").ToArray(); }
            catch (Exception ex) { failure = "Invalid arguments for " + name + ": " + ex.Message; return true; }
            if (args.Any(a => a.Type is not (JTokenType.String or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean or JTokenType.Null)))
            { failure = "Arguments of " + name + " must be JSON strings, numbers, booleans or null."; return true; }

            var candidates = script.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetCustomAttribute<AsyncStateMachineAttribute>() == null
                    && !typeof(System.Threading.Tasks.Task).IsAssignableFrom(m.ReturnType) && m.GetParameters().Length == args.Length
                    && m.GetParameters().All(p => !p.ParameterType.IsByRef))
                .Select(m => new { Method = m, Values = m.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray() })
                .Where(c => c.Values.All(v => v != Incompatible)).ToArray();
            if (candidates.Length != 1)
            {
                failure = candidates.Length == 0 ? "The script has no public synchronous function " + name + " taking these " + args.Length + " argument(s)."
                    : "Script function " + name + " is ambiguous for these arguments.";
                return true;
            }
            try { candidates[0].Method.Invoke(candidates[0].Method.IsStatic ? null : script, candidates[0].Values); }
            catch (TargetInvocationException ex) { failure = name + " failed: " + (ex.InnerException ?? ex).Message; }
            return true;
        }

        private static readonly object Incompatible = new object();

        private static object Convert(JToken arg, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (arg.Type == JTokenType.Null) return !type.IsValueType || underlying != null ? null : Incompatible;
            type = underlying ?? type;
            try
            {
                switch (arg.Type)
                {
                    case JTokenType.String: return type == typeof(string) || type == typeof(object) ? (string)arg : Incompatible;
                    case JTokenType.Boolean: return type == typeof(bool) || type == typeof(object) ? (bool)arg : Incompatible;
                    case JTokenType.Integer:
                        if (type == typeof(object)) return arg.ToObject<long>();
                        return type.IsPrimitive && type != typeof(bool) && type != typeof(char) || type == typeof(decimal)
                            ? System.Convert.ChangeType(((JValue)arg).Value, type, CultureInfo.InvariantCulture) : Incompatible;
                    default:
                        return type == typeof(double) || type == typeof(float) || type == typeof(decimal) || type == typeof(object)
                            ? System.Convert.ChangeType((double)arg, type == typeof(object) ? typeof(double) : type, CultureInfo.InvariantCulture) : Incompatible;
                }
            }
            catch (Exception) { return Incompatible; }
        }
    }
}
