using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GenomeTools
{
    public class CommandLineArguments
    {
        private readonly Dictionary<string, string> _arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public CommandLineArguments(string[] args)
        {
            Parse(args);
        }

        /// <summary>
        /// A token that starts with -, / or -- and is followed by a letter or digit opens a key.
        /// Without = or :, the next plain token becomes its value. A key token that follows another
        /// key still waiting for its value keeps the earlier key as a flag.
        /// </summary>
        private void Parse(string[] args)
        {
            string? lastKey = null;
            foreach (var arg in args)
            {
                var current = arg.Trim();

                if (string.IsNullOrWhiteSpace(current))
                    continue;

                // Normalize Unix-style args (e.g., -host, --host → host)
                if (Regex.IsMatch(current, @"^[-/]{1,2}[a-zA-Z0-9]+"))
                {
                    if (lastKey != null)
                        _flags.Add(lastKey);
                    // Only the first = or : splits the token, so "-variant=chr9:1:G:A" keeps
                    // "chr9:1:G:A" whole as the value.
                    if (current.Contains('=') || current.Contains(':'))
                    {
                        // Unix-style: -host=localhost or --key:value
                        var parts = new Regex("[:=]").Split(current, 2);
                        string key = NormalizeKey(parts[0]);
                        string value = parts.Length > 1 ? parts[1].Trim('"') : "";
                        _arguments[key] = value;
                        lastKey = null;
                    }
                    else
                    {
                        // Start of key, value likely follows next
                        lastKey = NormalizeKey(current);
                    }
                }
                else if (lastKey != null)
                {
                    // This must be a value for the previous key
                    _arguments[lastKey] = current.Trim('"');
                    // Clearing lastKey means a later plain token is taken as a bare flag, not as a
                    // second value.
                    lastKey = null;
                }
                else
                {
                    // Bare flag, no "=" or value
                    _flags.Add(current.ToLowerInvariant());
                }
            }

            // Handle final lone flag with no value, e.g. "/key"
            if (lastKey != null && !_arguments.ContainsKey(lastKey))
            {
                _flags.Add(lastKey);
            }
        }

        // Normalize "-key", "/key", "--key" → "key"
        private static string NormalizeKey(string rawKey)
        {
            return rawKey.TrimStart('-', '/').ToLowerInvariant();
        }

        public string? GetValue(string key)
        {
            _arguments.TryGetValue(key.ToLowerInvariant(), out var value);
            return value;
        }

        public bool HasFlag(string key)
        {
            key = key.ToLowerInvariant();
            // A key given with a value also counts as a flag, so "-verbose=0" still turns verbose
            // on.
            return _flags.Contains(key) || _arguments.ContainsKey(key);
        }

        public IReadOnlyDictionary<string, string> AllArguments => _arguments;
        public IReadOnlyCollection<string> AllFlags => _flags;
    }
}
