/*
 * Reads the FeatureMiscProducts table of an installer package into MiscProductInfo objects and
 * writes them as XML. When a live install handle is given, it expands a bracketed installer
 * property in each version-file path. CreateMiscProductInfoXml is the outer entry: it opens a log
 * in TEMP, picks the shared folder and calls the string overload. That overload fills a fresh
 * MiscProductInfo through the object overload and serializes it. Each level catches its own
 * exceptions and reports false; only the log writer is passed down the chain, and the outer method
 * closes it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using TsMsiApiAssembly;
using tsActivationDataObjects;

namespace tsMsiActivationAccessor
{
	public class tsMsiFeatureMiscProductsAccessor
	{
		/// <summary>
		/// Used as both the class id and the interface id for the COM creation of the installer.
		/// </summary>
		private static readonly string CLSID_WINDOWSINSTALLER = "{000C1090-0000-0000-C000-000000000046}";
		/// <summary>
		/// Reads every row, with no filter or ordering; the FIELD_ values below are one-based
		/// positions in this select list.
		/// </summary>
		private static readonly string FEATURE_ALLMISCPRODUCTS_QUERY = "SELECT FeatureMiscProducts.ProductName,FeatureMiscProducts.ProductDescription,FeatureMiscProducts.VersionInfoFile, FeatureMiscProducts.LeaveActiveOnUninstall FROM FeatureMiscProducts";

		private static readonly int FIELD_PRODUCTNAME = 1;
		private static readonly int FIELD_PRODUCTDESCRIPTION = 2;
		private static readonly int FIELD_VERSIONINFOFILE = 3;
		private static readonly int FIELD_LEAVEACTIVEONUNINSTALL = 4;

		#region COM Interop to create Installer interface
			[DllImport("ole32.dll", EntryPoint="CoCreateInstance", ExactSpelling=true, PreserveSig=false, CharSet=CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
			[ return: MarshalAs(UnmanagedType.Interface)]
			private static extern Object CoCreateInstance(
				[In, MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
				[MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
				CLSCTX dwClsContext,
				[In, MarshalAs(UnmanagedType.LPStruct)] Guid riid );

			[Flags] private enum CLSCTX :uint
			{
				CLSCTX_INPROC_SERVER			= 0x00000001, // InProc Server
				CLSCTX_INPROC_HANDLER			= 0x00000002, // InProc Handler
				CLSCTX_LOCAL_SERVER				= 0x00000004, // Local Server
				CLSCTX_INPROC_SERVER16			= 0x00000008, // 16 bit InProc Server
				CLSCTX_REMOTE_SERVER			= 0x00000010, // Remote Server
				CLSCTX_INPROC_HANDLER16			= 0x00000020, // 16 bit InProc Handler
				CLSCTX_RESERVED1				= 0x00000040, // Reserved
				CLSCTX_RESERVED2				= 0x00000080, // Reserved
				CLSCTX_RESERVED3				= 0x00000100, // Reserved
				CLSCTX_RESERVED4				= 0x00000200, // Reserved
				CLSCTX_NO_CODE_DOWNLOAD			= 0x00000400, // Don't allow code download
				CLSCTX_RESERVED5				= 0x00000800, // Reserved
				CLSCTX_NO_CUSTOM_MARSHAL		= 0x00001000, // Don't allow custom marshal
				CLSCTX_ENABLE_CODE_DOWNLOAD		= 0x00002000, // Always do code download if able
				CLSCTX_NO_FAILURE_LOG			= 0x00004000, // Don't log failures in catalog
				CLSCTX_DISABLE_AAA				= 0x00008000, // Don't use the AAA (host process isolation) for activation
				CLSCTX_ENABLE_AAA				= 0x00010000, // DO use the AAA (host process isolation) for activation
				CLSCTX_FROM_DEFAULT_CONTEXT		= 0x00020000, // Activation issued from DEFAULT context
				CLSCTX_INPROC					= CLSCTX_INPROC_SERVER|CLSCTX_INPROC_HANDLER,
				CLSCTX_SERVER					= CLSCTX_INPROC_SERVER|CLSCTX_LOCAL_SERVER|CLSCTX_REMOTE_SERVER,
				CLSCTX_ALL						= CLSCTX_SERVER|CLSCTX_INPROC_HANDLER
			}
		#endregion

		public tsMsiFeatureMiscProductsAccessor()
		{}

		/// <summary>
		/// Replaces only the first [name] in the string with that property's value from the running
		/// install; any later brackets stay as they are. For "[TARGETDIR]Data\v.ini" the prefix is
		/// empty, the property is TARGETDIR and the postfix is Data\v.ini. A handle of 0 returns
		/// the string unchanged.
		/// </summary>
		public static string ParseMsiProperty(uint hInstall, string stringToParse)
		{
			if(hInstall == 0)
			{
				// get out of here.  nothing to do.
				return stringToParse;
			}
			string strReturn = stringToParse;
			
			// check to see if we have any msi properties to parse
			int firstBracket = stringToParse.IndexOf("[");
			// A string with no '[' is returned as given.
			if( firstBracket != -1 )
			{
				string prefix = string.Empty;
				if(firstBracket > 0)
				{
					prefix = stringToParse.Substring(0, firstBracket);
				}

				// chop off what we've done already
				stringToParse = stringToParse.Substring(firstBracket+1);

				// now find closing bracket
				int closingBracket = stringToParse.IndexOf("]");

				string msiProperty = string.Empty;
				string msiPropValue = string.Empty;
				if(closingBracket != -1 )
				{
					msiProperty = stringToParse.Substring(0,closingBracket);
 
					msiPropValue = TsMsiApi.tsMsiGetProperty(hInstall, msiProperty);
				}
				else
				{
					// An unclosed bracket throws here; the caller catches it and keeps the
					// unexpanded path.
					throw new Exception("Could not find closing bracket in string.");
				}
				// Positions now count from just after '[', so closingBracket+1 skips the ']'.
				string postfix = stringToParse.Substring(closingBracket+1);
				strReturn = prefix + msiPropValue + postfix;
			}
			return strReturn;
		}


		/// <summary>
		/// Appends to the caller's object, so products added before a failure stay in the list when
		/// false is returned.
		/// </summary>
		public static bool BuildMiscProductInfoFromMsiDatabase(uint hInstall, string strMsiFileName, MiscProductInfo productInfo, StreamWriter logFileWriter )
		{
			bool returnCode = true;
			WindowsInstaller.View productView = null;

			try
			{
				Guid riid = new Guid(CLSID_WINDOWSINSTALLER);
				Guid clsid = new Guid(CLSID_WINDOWSINSTALLER);
				WindowsInstaller.Installer installerInterface = (WindowsInstaller.Installer)CoCreateInstance( clsid, null, CLSCTX.CLSCTX_INPROC_SERVER, riid );
				WindowsInstaller.Database installerDatabase = installerInterface.OpenDatabase(strMsiFileName, WindowsInstaller.MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);

				productView = installerDatabase.OpenView(FEATURE_ALLMISCPRODUCTS_QUERY);
				productView.Execute(null);

				WindowsInstaller.Record record = productView.Fetch();
				while (record != null)
				{
					FeatureMiscProduct prod = new FeatureMiscProduct();

					prod.ProductName = record.get_StringData(FIELD_PRODUCTNAME);
					prod.ProductDescription = record.get_StringData(FIELD_PRODUCTDESCRIPTION);
					prod.VersionInfoFile = record.get_StringData(FIELD_VERSIONINFOFILE);
					string leaveActive = record.get_StringData(FIELD_LEAVEACTIVEONUNINSTALL);
					// Convert.ToBoolean accepts only True or False text, in any case, and gives
					// false for null. Any other value, such as 1, throws; the outer catch turns
					// that into a false return and ends the walk.
					prod.LeaveActiveOnUninstall = System.Convert.ToBoolean(leaveActive);

					// now see if there are MSI Properties in the Version Info File name
					// and if so lets get their value so that the utility will know where to look
					try
					{
						// Runs after the raw path has been stored, so a parse failure leaves the
						// raw path in place.
						prod.VersionInfoFile = ParseMsiProperty(hInstall, prod.VersionInfoFile);
					}
					catch(Exception e)
					{
						Trace.WriteLine(e.Message);
						if(logFileWriter != null)
							logFileWriter.WriteLine(e.Message);
					}

					if(logFileWriter != null)
						logFileWriter.WriteLine(string.Format("Adding misc product: Name: {0}, Description: {1}, VersionFile: {2}", prod.ProductName, prod.ProductDescription, prod.VersionInfoFile));
					productInfo.FeatureMiscProducts.Add(prod);
					record = productView.Fetch();
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(e.Message);
				if(logFileWriter != null)
					logFileWriter.WriteLine(e.Message);
				returnCode = false;
			}
			finally
			{
				if( productView != null)				
					productView.Close();
			}

			return returnCode;
		}

		/// <summary>
		/// Serializes even when the build returned false, so whatever products were gathered are
		/// written.
		/// </summary>
		public static bool BuildMiscProductInfoFromMsiDatabase(uint hInstall, string strMsiFileName, string strXmlFileName, StreamWriter logFileWriter )
		{
			bool returnCode = true;
			MiscProductInfo productInfo = new MiscProductInfo();
			try
			{
				returnCode = BuildMiscProductInfoFromMsiDatabase(hInstall, strMsiFileName, productInfo, logFileWriter );
				// Creates the target folder so serialization can write a file the first time; a
				// bare file name has no folder part to create.
				if(Path.GetDirectoryName(strXmlFileName) != string.Empty)
					Directory.CreateDirectory(Path.GetDirectoryName(strXmlFileName));
				productInfo.Serialize(strXmlFileName);
			}
			catch(Exception e)
			{
				Trace.WriteLine(e.Message);
				if(logFileWriter != null)
					logFileWriter.WriteLine(e.Message);
				returnCode = false;
			}
			return returnCode;
		}

		/// <summary>
		/// Builds the XML inside a shared folder chosen from the passed property values or the
		/// registry, logging its parameters first so the log shows the inputs even if later steps
		/// fail.
		/// </summary>
		public static bool CreateMiscProductInfoXml(uint hInstall, string strMsiFileName, string strTsSharedDirProp, string strSharedProp, string strXmlFileName)
		{
			bool returnCode = true;
			StreamWriter logFileWriter = null;
			try
			{
				// Need to open a log file
				string tempDir = System.Environment.GetEnvironmentVariable("TEMP");
				// File.CreateText replaces any earlier log with the same name, so each run starts
				// a fresh log.
				string logPath = Path.Combine(tempDir,"Contoso Misc Products.log");
				logFileWriter = File.CreateText(logPath);
				logFileWriter.WriteLine( "****Misc Products Log****" );
				logFileWriter.WriteLine( "Parameter Values:" );
				logFileWriter.WriteLine( string.Format("strMsiFileName={0}", strMsiFileName) );
				logFileWriter.WriteLine( string.Format("strTsSharedDirProp={0}", strTsSharedDirProp) );
				logFileWriter.WriteLine( string.Format("strSharedProp={0}", strSharedProp) );
				logFileWriter.WriteLine( string.Format("strXmlFileName={0}", strXmlFileName) );
				logFileWriter.Flush();

				// Get the shared folder

				string SharedFolder = string.Empty;
				// strTsSharedDirProp wins over strSharedProp, and the registry's Shared Directory
				// is used only when both are empty.
				if(strTsSharedDirProp != string.Empty )
					SharedFolder = strTsSharedDirProp;
				else if ( strSharedProp != string.Empty )
					SharedFolder = strSharedProp;
				else
					SharedFolder = tsMsiActivationAccessorClass.GetSharedFolder();

				if( SharedFolder == string.Empty )
				{
					logFileWriter.WriteLine( "Shared folder is empty.  Cannot create the xml file." );
					// The throw lands in this method's own catch, so the caller just sees false.
					throw new Exception("Shared folder is empty.  Cannot create the xml file.");
				}

				// Now set the xml file path and process.
				string xmlFilePath =  Path.Combine(SharedFolder, strXmlFileName);
				// The inner result replaces the default true; the inner methods log their own
				// errors to the same writer.
				returnCode = BuildMiscProductInfoFromMsiDatabase(hInstall, strMsiFileName, xmlFilePath, logFileWriter);
			}
			catch(Exception exc)
			{
				// Errors caught here go only to the trace, not to the log file.
				Trace.WriteLine(string.Format("BuildMiscProductInfoFromMsiDatabase exception:\n{0}", exc.Message));
				returnCode = false;
			}
			finally
			{
				if ( logFileWriter != null )
					logFileWriter.Close();
			}
			return returnCode;
		}
	}
}
