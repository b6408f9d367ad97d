using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using tsMsiActivationAccessor;

namespace tsMsiActivationAccessor.UnitTests
{
	/// <summary>
	/// Lays out an installed product as the library finds it: the registry values under the keys
	/// the code names, and the screen files under the system directory. Each test's values are
	/// removed after it, so the other tests run with no installed product.
	/// </summary>
	public class InstalledProductTestBase
	{
		protected string _MsiFile = "tsMsiActivationAccessorUnitTest.msi";
		protected string _productCode = "{6F1C2A4E-0B7D-4C39-9A51-3E2D8B7F4C10}";
		// The code's own key strings, so the tests write where it reads; the General key stands
		// beside OfficeInstalls.
		protected string _currentVersionKey = CodeString("TSOFFICE_CURRENT_VERSION");
		protected string _specificVersionKey = CodeString("TSOFFICE_SPECIFIC_VERSION");
		protected string _generalKey = CodeString("TSOFFICE_CURRENT_VERSION").Replace(@"OfficeInstalls\Accounting", "General");
		protected string _systemDir = Path.GetFullPath("System");

		private static string CodeString(string name)
		{
			return (string)typeof(tsMsiActivationAccessorClass).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		protected void SetValue(string key, string name, string value)
		{
			RegistryKey rk = Registry.LocalMachine.CreateSubKey(key);
			rk.SetValue(name, value);
			rk.Close();
		}

		/// <summary>
		/// Writes NAME.scr in the layout ScreenReader.Initialize reads, a 141-byte header: the
		/// abbreviation at offset 27, the code at 41, the uses at 74, the registration name at 80
		/// and the activation code at 111.
		/// </summary>
		protected void WriteScreenFile(string name, string abbr, short applCode, short numUses, string regName, int actCode)
		{
			byte[] header = new byte[141];
			Encoding.ASCII.GetBytes(abbr, 0, abbr.Length, header, 27);
			BitConverter.GetBytes(applCode).CopyTo(header, 41);
			BitConverter.GetBytes(numUses).CopyTo(header, 74);
			Encoding.ASCII.GetBytes(regName, 0, regName.Length, header, 80);
			BitConverter.GetBytes(actCode).CopyTo(header, 111);
			Directory.CreateDirectory(Path.Combine(_systemDir, "Screen"));
			FileStream f = File.Create(Path.Combine(_systemDir, Path.Combine("Screen", name + ".scr")));
			f.Write(header, 0, header.Length);
			f.Close();
		}

		[NUnit.Framework.TearDown]
		public void RemoveInstalledProduct()
		{
			string makerKey = _generalKey.Substring(0, _generalKey.LastIndexOf(@"\"));
			if (Registry.LocalMachine.OpenSubKey(makerKey) != null)
				Registry.LocalMachine.DeleteSubKeyTree(makerKey);
			if (Directory.Exists(_systemDir))
				Directory.Delete(_systemDir, true);
		}
	}
}
