/*
 * Registers the running executable so files with one extension open with it. Under
 * HKEY_CLASSES_ROOT\Applications it sets the edit and open shell commands for the executable's
 * file name. Under the current user's Explorer FileExts key it records the application and a
 * one-entry OpenWithList. Any exception, such as missing registry access, is swallowed, so the
 * caller gets no sign of failure.
 */
using System;
using Microsoft.Win32;      // needed for registry
using System.Windows.Forms;

namespace Pelmevia.Utility 
{
	/// <summary>
	/// Create Windows associations with this App
	/// </summary>
	public class WtAssociate
	{
		public WtAssociate()
		{

		}
	
		/// <summary>
		/// Associate an extension with an Assembly
		/// </summary>
		/// <param name="sExt">extension</param>
		public void AssociateExtension(string sExt)
		{
			try
			{
				string strName=Application.ExecutablePath; 
				// Keeps the text after the last backslash. Example: C:\Tools\App.exe gives
				// App.exe, the name looked up under Applications.
				string shortname = Application.ExecutablePath.Split(new char[]{'\\'})[Application.ExecutablePath.Split(new char[]{'\\'}).Length-1];
				
				RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"Applications\" + shortname + @"\shell\edit\command", true);
				if(key==null)
					key = Registry.ClassesRoot.CreateSubKey(@"Applications\"+shortname+@"\shell\edit\command");
				// The default value becomes "C:\Tools\App.exe" "%1", where %1 is replaced by the
				// chosen file.
				key.SetValue(null, "\"" + strName + "\" \"%1\"");
				key.Close();
				key = Registry.ClassesRoot.OpenSubKey(@"Applications\" + shortname + @"\shell\open\command", true);
				if(key==null)
					key = Registry.ClassesRoot.CreateSubKey(@"Applications\"+shortname+@"\shell\open\command");
				key.SetValue(null, "\"" + strName + "\" \"%1\"" );
				key.Close();

				//FileExts key
				key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\." + sExt, true);
				if(key==null)
					key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\." + sExt);
				key.SetValue("Application", shortname);
				//OpenWithList
				RegistryKey openWithKey = key.OpenSubKey("OpenWithList", true);
				if(openWithKey==null)
					openWithKey = key.CreateSubKey("OpenWithList");
				openWithKey.SetValue("a",shortname);
				// MRUList "a" names value a as the only and most recent entry.
				openWithKey.SetValue("MRUList","a");
				openWithKey.Close();
				key.Close();
			}
			catch(Exception )
			{

			}
		}

	}
}
