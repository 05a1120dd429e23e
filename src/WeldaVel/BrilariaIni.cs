using System;
using System.Collections.Generic;
using System.IO;

namespace WeldaVel
{
    /// <summary>
    /// Reads and writes a plain INI file of [SECTION] lines and key=value lines. Section and key
    /// names are compared without regard to case.
    /// </summary>
    public class BrilariaIni
    {
        private string m_sPath;

        public BrilariaIni(string path)
        {
            this.m_sPath = path;
        }

        /// <summary>
        /// Gives defaultValue when the file, the section or the key is missing.
        /// </summary>
        public string ReadValue(string section, string key, string defaultValue)
        {
            if (!File.Exists(this.m_sPath))
                return defaultValue;

            string currentSection = null;
            foreach (string line in File.ReadAllLines(this.m_sPath))
            {
                string text = line.Trim();
                if (SectionOf(text) != null)
                    currentSection = SectionOf(text);
                else if (SameName(currentSection, section) && SameName(KeyOf(text), key))
                    return text.Substring(text.IndexOf("=") + 1).Trim();
            }
            return defaultValue;
        }

        /// <summary>
        /// Replaces the value of an existing key, or adds the key at the end of its section, and
        /// adds the section at the end of the file when it is missing. Other lines stay as they
        /// were.
        /// </summary>
        public void WriteValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(this.m_sPath) ? new List<string>(File.ReadAllLines(this.m_sPath)) : new List<string>();
            int insertAt = -1;
            bool inSection = false;

            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                if (SectionOf(text) != null)
                {
                    if (inSection)
                        break;
                    inSection = SameName(SectionOf(text), section);
                    if (inSection)
                        insertAt = i + 1;
                }
                else if (inSection && SameName(KeyOf(text), key))
                {
                    lines[i] = key + "=" + value;
                    File.WriteAllLines(this.m_sPath, lines);
                    return;
                }
                else if (inSection && text != "")
                {
                    insertAt = i + 1;
                }
            }

            if (insertAt == -1)
            {
                lines.Add("[" + section + "]");
                insertAt = lines.Count;
            }
            lines.Insert(insertAt, key + "=" + value);
            File.WriteAllLines(this.m_sPath, lines);
        }

        private static string SectionOf(string text)
        {
            if (text.StartsWith("[") && text.EndsWith("]"))
                return text.Substring(1, text.Length - 2).Trim();
            return null;
        }

        private static string KeyOf(string text)
        {
            if (text.StartsWith(";") || text.IndexOf("=") == -1)
                return null;
            return text.Substring(0, text.IndexOf("=")).Trim();
        }

        private static bool SameName(string a, string b)
        {
            return a != null && String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
