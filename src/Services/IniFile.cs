/*
 * Keeps INI data in memory as section-to-key-to-value dictionaries, all case-insensitive, plus a
 * list that remembers section order. Load parses a file into that model, the typed getters read
 * from it with defaults, and Save writes the model back in section order through a temporary file.
 * Nothing reaches disk until Save is called.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyneFen.Services
{
    /// <summary>
    /// Manipulador simples de arquivos INI no formato classico:
    /// #comentarios / ;comentarios e secoes [Secao] seguidas de pares chave=valor.
    /// </summary>
    public class IniFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> _sections;
        /// <summary>
        /// The dictionary serves lookups; this list keeps first-seen order for GetSections and
        /// Save.
        /// </summary>
        private readonly List<string> _sectionOrder;

        public IniFile()
        {
            _sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            _sectionOrder = new List<string>();
        }

        public IEnumerable<string> GetSections()
        {
            return _sectionOrder;
        }

        public bool HasSection(string section)
        {
            return _sections.ContainsKey(section);
        }

        public void Clear()
        {
            _sections.Clear();
            _sectionOrder.Clear();
        }

        /// <summary>
        /// Calls with a null or empty section or key are ignored, and a null value is stored as an
        /// empty string. A new section is appended to the order list; an existing key is
        /// overwritten.
        /// </summary>
        public void SetValue(string section, string key, string value)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
                return;

            Dictionary<string, string> sec;
            if (!_sections.TryGetValue(section, out sec))
            {
                sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _sections[section] = sec;
                _sectionOrder.Add(section);
            }

            sec[key] = value ?? string.Empty;
        }

        /// <summary>
        /// The default is returned only when the section or key is absent; a key present with an
        /// empty value returns "".
        /// </summary>
        public string GetValue(string section, string key, string defaultValue)
        {
            Dictionary<string, string> sec;
            if (!_sections.TryGetValue(section, out sec))
                return defaultValue;

            string value;
            if (!sec.TryGetValue(key, out value))
                return defaultValue;

            return value;
        }

        /// <summary>
        /// After trimming and lowercasing, accepts true/1/sim/yes and false/0/nao/não/no; any other
        /// text, such as "talvez", yields the default instead of an error.
        /// </summary>
        public bool GetBool(string section, string key, bool defaultValue)
        {
            string value = GetValue(section, key, null);
            if (value == null)
                return defaultValue;

            string trimmed = value.Trim().ToLowerInvariant();
            if (trimmed == "true" || trimmed == "1" || trimmed == "sim" || trimmed == "yes")
                return true;
            if (trimmed == "false" || trimmed == "0" || trimmed == "nao" || trimmed == "não" || trimmed == "no")
                return false;
            return defaultValue;
        }

        /// <summary>
        /// Unparseable text returns the default, while parsed values are clamped: with range 1 to
        /// 50, "0" returns 1 and "80" returns 50.
        /// </summary>
        public int GetInt(string section, string key, int defaultValue, int minValue, int maxValue)
        {
            string value = GetValue(section, key, null);
            if (value == null)
                return defaultValue;

            int parsed;
            if (!int.TryParse(value.Trim(), out parsed))
                return defaultValue;

            if (parsed < minValue) return minValue;
            if (parsed > maxValue) return maxValue;
            return parsed;
        }

        public void Load(string filePath)
        {
            // Clearing first means a missing file leaves the instance empty instead of holding
            // earlier data.
            Clear();
            if (!System.IO.File.Exists(filePath))
                return;

            string[] lines = System.IO.File.ReadAllLines(filePath, Encoding.UTF8);
            string current = string.Empty;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                // A repeated header reopens the existing section, so its keys merge and later
                // values win. An empty "[]" sets current to empty, so keys under it are dropped by
                // the check below.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (current.Length > 0 && !_sections.ContainsKey(current))
                    {
                        _sections[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        _sectionOrder.Add(current);
                    }
                    continue;
                }

                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with '=' and so have no key.
                if (eq <= 0)
                    continue;

                if (current.Length == 0)
                    continue;

                // Splits on the first '=', so "Nome=a=b" gives key Nome and value "a=b"; a ';'
                // inside a key line stays part of the value.
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                SetValue(current, key, value);
            }
        }

        public void Save(string filePath, string headerComment)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(headerComment))
            {
                string[] headerLines = headerComment.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                for (int i = 0; i < headerLines.Length; i++)
                    sb.Append("; ").AppendLine(headerLines[i]);
                sb.AppendLine();
            }

            for (int i = 0; i < _sectionOrder.Count; i++)
            {
                string sectionName = _sectionOrder[i];
                Dictionary<string, string> sec = _sections[sectionName];
                sb.Append("[").Append(sectionName).AppendLine("]");
                foreach (KeyValuePair<string, string> kv in sec)
                {
                    sb.Append(kv.Key).Append("=").AppendLine(kv.Value);
                }
                sb.AppendLine();
            }

            string directory = System.IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                System.IO.Directory.CreateDirectory(directory);

            // Writing to filePath + ".tmp" and then swapping it in leaves the previous file intact
            // if the write fails; File.Replace is used when a target exists and File.Move when it
            // does not.
            string tempPath = filePath + ".tmp";
            // Written as UTF-8 with a byte-order mark; Load reads it back as UTF-8.
            System.IO.File.WriteAllText(tempPath, sb.ToString(), new UTF8Encoding(true));
            if (System.IO.File.Exists(filePath))
                System.IO.File.Replace(tempPath, filePath, null);
            else
                System.IO.File.Move(tempPath, filePath);
        }
    }
}
