using System;
using System.Collections.Generic;
using System.IO;

namespace RENBEMEX.Zeus.Utilities
{
    /// <summary>
    /// Reads a settings file the way Windows INI files read: [section] and key=value lines,
    /// section and key names matched without regard to case, values trimmed, ';' comment lines
    /// skipped. A missing file, section or key, or a number that doesn't parse, gives the fallback.
    /// </summary>
    public class IniFile
    {
        private Dictionary<string, Dictionary<string, string>> m_priv_oSections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniFile(string strFileName)
        {
            if (!File.Exists(strFileName))
            {
                return;
            }

            Dictionary<string, string> l_oSection = null;
            foreach (string l_strRawLine in File.ReadAllLines(strFileName))
            {
                string l_strLine = l_strRawLine.Trim();
                if (l_strLine.StartsWith("[") && l_strLine.EndsWith("]"))
                {
                    string l_strName = l_strLine.Substring(1, l_strLine.Length - 2).Trim();
                    if (!m_priv_oSections.TryGetValue(l_strName, out l_oSection))
                    {
                        l_oSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        m_priv_oSections[l_strName] = l_oSection;
                    }
                }
                else if (null != l_oSection && !l_strLine.StartsWith(";") && l_strLine.Contains("="))
                {
                    int l_iEquals = l_strLine.IndexOf('=');
                    // As with Windows, the first of two equal keys wins.
                    l_oSection.TryAdd(l_strLine.Substring(0, l_iEquals).Trim(), l_strLine.Substring(l_iEquals + 1).Trim());
                }
            }
        }

        public string GetString(string strSection, string strKey, string strDefault)
        {
            Dictionary<string, string> l_oSection;
            string l_strValue;
            if (m_priv_oSections.TryGetValue(strSection, out l_oSection) && l_oSection.TryGetValue(strKey, out l_strValue))
            {
                return l_strValue;
            }
            return strDefault;
        }

        public Int16 GetInt16(string strSection, string strKey, Int16 iDefault)
        {
            Int16 l_iValue;
            return Int16.TryParse(GetString(strSection, strKey, null), out l_iValue) ? l_iValue : iDefault;
        }

        public Int32 GetInt32(string strSection, string strKey, Int32 iDefault)
        {
            Int32 l_iValue;
            return Int32.TryParse(GetString(strSection, strKey, null), out l_iValue) ? l_iValue : iDefault;
        }
    }
}
