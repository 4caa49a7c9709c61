namespace PcLancher
{
    /// <summary>
    /// Reads key=value pairs by [section] from an ini file.
    /// </summary>
    internal class Ini
    {
        private readonly string _path;

        public Ini(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The trimmed value, or null when the file, the section or the key is missing.
        /// </summary>
        public string ReadValue(string section, string key)
        {
            if (!File.Exists(_path))
            {
                return null;
            }
            string current = null;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return null;
        }
    }
}
