using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TsMsiApiAssembly
{
	/// <summary>
	/// Calls into msi.dll for the installed products and the running install session.
	/// </summary>
	public class TsMsiApi
	{
		public const string INSTALLPROPERTY_LOCALPACKAGE = "LocalPackage";

		public const uint ERROR_MORE_DATA = 234;

		[DllImport("msi.dll", CharSet=CharSet.Auto)]
		public static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

		[DllImport("msi.dll", CharSet=CharSet.Auto)]
		private static extern uint MsiGetProperty(uint hInstall, string szName, StringBuilder szValueBuf, ref int pcchValueBuf);

		/// <summary>
		/// Returns the value of a property of the install session; a value longer than the first
		/// buffer is read again with the length msi.dll asks for.
		/// </summary>
		public static string tsMsiGetProperty(uint hInstall, string name)
		{
			int bufferSize = 256;
			StringBuilder buffer = new StringBuilder(bufferSize);
			if(MsiGetProperty(hInstall, name, buffer, ref bufferSize) == ERROR_MORE_DATA)
			{
				// The length returned leaves out the terminating null.
				bufferSize++;
				buffer = new StringBuilder(bufferSize);
				MsiGetProperty(hInstall, name, buffer, ref bufferSize);
			}
			return buffer.ToString();
		}
	}
}
