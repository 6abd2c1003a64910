using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Net40Utils.Communication
{
    /// <summary>
    /// Command-line switches such as /Name=Value, -Name:Value or /Name, read by case-insensitive
    /// name. A switch alone reads "true" and an absent one null. Anything else, such as the
    /// executable's path that Environment.GetCommandLineArgs() starts with, is not a switch.
    /// </summary>
    public class Arguments
    {
        static readonly Regex Switch = new Regex(@"^(?:/|--?)(\w+)(?:[=:](.*))?$", RegexOptions.Singleline);

        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Arguments(string[] args)
        {
            foreach (string arg in args)
            {
                Match m = Switch.Match(arg);
                if (m.Success)
                    values[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : "true";
            }
        }

        public string this[string name]
        {
            get
            {
                string value;
                return values.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
