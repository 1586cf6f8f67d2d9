using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Common
{
    /// <summary>
    /// Canonical names of <see cref="CommunicationType"/>: the first declared name of each value, never an alias.
    /// </summary>
    public static class CommunicationTypeNames
    {
        private static readonly Dictionary<CommunicationType, string> mNames = typeof(CommunicationType)
            .GetFields(BindingFlags.Public | BindingFlags.Static).OrderBy(f => f.MetadataToken)
            .GroupBy(f => (CommunicationType)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);

        public static IEnumerable<string> CanonicalNames => mNames.OrderBy(p => p.Key).Select(p => p.Value);

        public static string Format(CommunicationType type) => mNames.TryGetValue(type, out string name) ? name : type.ToString();
    }
}
