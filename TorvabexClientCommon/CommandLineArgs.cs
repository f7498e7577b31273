namespace Torvabex.Client.Common
{
    /// <summary>
    /// A command line of <c>-flag</c>, <c>-key=value</c>, <c>-key:value</c> and <c>key=value</c> arguments, looked up by key
    /// without the dash. Keys are case-insensitive; a value is split off at the first separator only, so URLs keep theirs.
    /// The executable's own path, when given as the first argument, is skipped.
    /// </summary>
    public class CommandLineArgs
    {
        private readonly List<string> _args;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CommandLineArgs(string[] args)
        {
            _args = (args ?? Array.Empty<string>()).ToList();
            if (_args.Count > 0 && _args[0] == Environment.GetCommandLineArgs().FirstOrDefault())
            {
                _args.RemoveAt(0);
            }

            foreach (string arg in _args)
            {
                string text = arg.TrimStart('-', '/');
                int separator = text.IndexOfAny(new[] { '=', ':' });
                if (separator < 0)
                {
                    _values[text] = string.Empty;
                }
                else
                {
                    _values[text.Substring(0, separator)] = text.Substring(separator + 1).Trim('"');
                }
            }
        }

        /// <summary>The value of <paramref name="key"/>, empty for a flag, null when absent.</summary>
        public string this[string key] => _values.TryGetValue(key, out string value) ? value : null;

        public int Count => _values.Count;

        public bool ContainsKey(string key) => _values.ContainsKey(key);

        public void AddKey(string key)
        {
            if (!ContainsKey(key))
            {
                _values[key] = string.Empty;
                _args.Add($"-{key}");
            }
        }

        public void RemoveArgument(string key)
        {
            if (_values.Remove(key))
            {
                _args.RemoveAll(arg => string.Equals(arg.TrimStart('-', '/').Split('=', ':')[0], key, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The arguments from <paramref name="start"/> on, <paramref name="count"/> of them; -1 means from the first, or all.</summary>
        public string ToString(int start, int count)
        {
            IEnumerable<string> args = _args.Skip(Math.Max(start, 0));
            return string.Join(" ", count < 0 ? args : args.Take(count));
        }

        public override string ToString() => ToString(-1, -1);
    }
}
