using System.Collections.Generic;

namespace Antlion.Contract
{
    /// <summary>
    /// Shared warning record {level, code, message, context}.
    /// </summary>
    public class Warning
    {
        public string level;
        public string code;
        public string message;
        /// <summary>
        /// May be null; ToString does not print it.
        /// </summary>
        public Dictionary<string, object> context;

        public override string ToString() => $"[{level}] {code}: {message}";
    }
}
