using System;
using System.IO;
using System.Text;

namespace Pelmevia.Utility 
{
	/// <summary>
	/// Reads values from an INI style file in managed code
	/// </summary>
	public class PelmeviaIniFile
	{
		private string m_sPath;

		public PelmeviaIniFile(string sPath)
		{
			m_sPath = sPath;
		}

		/// <summary>
		/// Read the value of "key = value" under [section]
		/// </summary>
		/// <param name="sSection">section, any case</param>
		/// <param name="sKey">key, any case</param>
		/// <returns>the trimmed value, or "" when the file, section or key is missing</returns>
		public string IniReadValue(string sSection, string sKey)
		{
			if (!File.Exists(m_sPath))
				return "";
			bool bInSection = false;
			foreach (string sRaw in File.ReadAllLines(m_sPath, Encoding.GetEncoding(1252)))
			{
				string sLine = sRaw.Trim();
				if (sLine.StartsWith("[") && sLine.EndsWith("]"))
				{
					bInSection = String.Compare(sLine.Substring(1, sLine.Length - 2).Trim(), sSection, true) == 0;
					continue;
				}
				int iPos = sLine.IndexOf('=');
				// lines without '=' (such as the script section) are passed over
				if (bInSection && iPos > 0 && String.Compare(sLine.Substring(0, iPos).Trim(), sKey, true) == 0)
					return sLine.Substring(iPos + 1).Trim();
			}
			return "";
		}
	}
}
