/*
 * Turns the feature tables of a Windows Installer package into activation configuration objects,
 * optionally merging in licence details from existing screen files, and offers registry lookups
 * for install folders and the current product code. BuildActivationInfoFromMsiDatabase creates the
 * installer through COM and walks the joined FeatureActivation/Feature rows in display order. For
 * each row it decodes the attribute bit mask into flags, attaches the required features and
 * collects the result in a Configuration; the string overload serializes that Configuration to
 * XML. Screen-file merging acts only when ScreenReader finds the screen folder.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.IO;
using TsMsiApiAssembly;
using tsActivationDataObjects;

namespace tsMsiActivationAccessor
{
	public class tsMsiActivationAccessorClass
	{
		/// <summary>
		/// Used as both the class id and the interface id when the installer is created through
		/// CoCreateInstance.
		/// </summary>
		private static readonly string CLSID_WINDOWSINSTALLER = "{000C1090-0000-0000-C000-000000000046}";

		private static readonly string FEATURE_ACTIVATION_QUERY = "SELECT FeatureActivation.Feature_,FeatureActivation.ApplAbbr,FeatureActivation.VersionInfoFile,FeatureActivation.Attributes,FeatureActivation.HardCodedNumUses,Feature.Title,Feature.Display FROM FeatureActivation,Feature WHERE Feature.Feature=FeatureActivation.Feature_ ORDER BY Feature.Display";
		/// <summary>
		/// The ? placeholder is bound, for each activation row, to that row's feature name through
		/// a one-field parameter record.
		/// </summary>
		private static readonly string FEATURE_REQUIREMENTS_QUERY = "SELECT FeatureRequirements.RequiredFeature FROM FeatureRequirements WHERE FeatureRequirements.Feature_=?";

		private static readonly string TSOFFICE_CURRENT_VERSION = @"SOFTWARE\Timberline\OfficeInstalls\Accounting";
		/// <summary>
		/// Filled with the CurrentVersion value read from the key above, to find the subkey that
		/// holds ProductCode.
		/// </summary>
		private static readonly string TSOFFICE_SPECIFIC_VERSION = @"SOFTWARE\Timberline\OfficeInstalls\Accounting\{0}";
		private static readonly string CURRENT_VERSION = "CurrentVersion";
		private static readonly string PRODUCT_CODE = "ProductCode";

		/// <summary>
		/// One-based field positions in FEATURE_ACTIVATION_QUERY's select list, so reordering the
		/// query's columns means renumbering these.
		/// </summary>
		private static readonly int FIELD_FEATUREID = 1;
		private static readonly int FIELD_ABBRNAME = 2;
		private static readonly int FIELD_VERSIONINFOFILE = 3;
		private static readonly int FIELD_FEATUREATTRIBS = 4;
		private static readonly int FIELD_HARDCODEDNUMUSES = 5;
		private static readonly int FIELD_FEATURETITLE = 6;
		private static readonly int FIELD_DISPLAYORDER = 7;

		private static readonly int FIELD_REQ_FEATURE = 1;
		
		/// <summary>
		/// Bit values of the FeatureActivation Attributes column; each is tested on its own, so
		/// attributes of 6 set Visible and EnableActivationCode to 1 and leave the other four flags
		/// at 0.
		/// </summary>
		private static readonly int ATTRIB_ALWAYSINSTALL	= 1;
		private static readonly int ATTRIB_VISIBLE			= 2;
		private static readonly int ATTRIB_ACTCODE			= 4;
		private static readonly int ATTRIB_ACTUSES			= 8;
		private static readonly int ATTRIB_COMBINEREQS		= 16;
		private static readonly int ATTRIB_PREACTIVATED		= 32;

		#region COM Interop to create Installer interface
			/// <summary>
			/// PreserveSig=false turns a failing HRESULT into an exception, which the build methods
			/// catch and report as a false return.
			/// </summary>
			[DllImport("ole32.dll", EntryPoint="CoCreateInstance", ExactSpelling=true, PreserveSig=false, CharSet=CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
			[ return: MarshalAs(UnmanagedType.Interface)]
			private static extern Object CoCreateInstance(
				[In, MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
				[MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
				CLSCTX dwClsContext,
				[In, MarshalAs(UnmanagedType.LPStruct)] Guid riid );

			/// <summary>
			/// Only CLSCTX_INPROC_SERVER is passed, so the installer is loaded into this process.
			/// </summary>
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

		public tsMsiActivationAccessorClass()
		{
		}

		/// <summary>
		/// Fills the caller's Configuration in place, so rows already added stay in it when a later
		/// row fails and false is returned. The registration name is set before any package access,
		/// so it is kept even when the open fails.
		/// </summary>
		public static bool BuildActivationInfoFromMsiDatabase(string strRegistrationName, string strMsiFileName, Configuration config, bool bReadScreenFile, bool bVisibleIfNotFound, StreamWriter logFileWriter )
		{
			bool returnCode = true;
			WindowsInstaller.View activationView = null;
			WindowsInstaller.View requirementView = null;
			try
			{
				config.RegistrationName = strRegistrationName;

				Guid riid = new Guid(CLSID_WINDOWSINSTALLER);
				Guid clsid = new Guid(CLSID_WINDOWSINSTALLER);
				WindowsInstaller.Installer installerInterface = (WindowsInstaller.Installer)CoCreateInstance( clsid, null, CLSCTX.CLSCTX_INPROC_SERVER, riid );
				WindowsInstaller.Database installerDatabase = installerInterface.OpenDatabase(strMsiFileName, WindowsInstaller.MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);

				activationView = installerDatabase.OpenView(FEATURE_ACTIVATION_QUERY);
				activationView.Execute(null);

				// Fetch returns null after the last row, which ends the loop; rows arrive ordered
				// by Feature.Display.
				WindowsInstaller.Record record = activationView.Fetch();
				while (record != null)
				{
					AccountingApp accApp = new AccountingApp();

					accApp.ScreenName = record.get_StringData(FIELD_FEATUREID);
					accApp.AbbrAppName = record.get_StringData(FIELD_ABBRNAME);
					accApp.VersionInfoFile = record.get_StringData(FIELD_VERSIONINFOFILE);
					accApp.FullAppName = record.get_StringData(FIELD_FEATURETITLE);
					accApp.DisplayOrder = record.get_IntegerData(FIELD_DISPLAYORDER);
					// HardCodedNumUses is kept as text; whether it is empty later decides if the
					// screen file's use count is cleared.
					accApp.OverrideNumUses = record.get_StringData(FIELD_HARDCODEDNUMUSES);

					int attribs = record.get_IntegerData(FIELD_FEATUREATTRIBS);
					// Each test maps its bit to 0 or 1 rather than to the bit's own value.
					accApp.AlwaysInstall = (ATTRIB_ALWAYSINSTALL & attribs) == 0 ? 0: 1;
					accApp.Visible =	(ATTRIB_VISIBLE & attribs) == 0 ? 0: 1;
					accApp.EnableActivationCode =	(ATTRIB_ACTCODE & attribs) == 0 ? 0: 1;
					accApp.EnableUses =	(ATTRIB_ACTUSES & attribs) == 0 ? 0: 1;
					accApp.CombineFeatureRequirementsMethod =	(ATTRIB_COMBINEREQS & attribs) == 0 ? 0: 1;
					accApp.PreActivated =	(ATTRIB_PREACTIVATED & attribs) == 0 ? 0: 1;

					// This runs before the screen-file step, which for the OD feature may set
					// PreActivated again.
					if( accApp.AbbrAppName == "OD" )
					{
						// ODBC is handled differently
						accApp.PreActivated = 1;
					}

					// Hidden features never read a screen file, so their activation fields stay as
					// the package set them.
					if(bReadScreenFile && accApp.Visible == 1)
					{
						SetAccAppInfoFromScreenFile(accApp, bVisibleIfNotFound);
					}

					// now get feature requirements
					requirementView = installerDatabase.OpenView(FEATURE_REQUIREMENTS_QUERY);
					// The requirement view is executed again with this feature's name bound and
					// returns every RequiredFeature row for it; a feature with none adds nothing
					// to FeatureRequirements.
					WindowsInstaller.Record reqParams = installerInterface.CreateRecord(1);
					reqParams.set_StringData(1, accApp.ScreenName);
					requirementView.Execute(reqParams);
					WindowsInstaller.Record reqRecord = requirementView.Fetch();
					while(reqRecord != null)
					{
						FeatureRequirement featReq = new FeatureRequirement();
						featReq.ScreenName = reqRecord.get_StringData(FIELD_REQ_FEATURE);
						accApp.FeatureRequirements.Add(featReq);
						reqRecord = requirementView.Fetch();
					}

					config.AccountingApps.Add(accApp);

					record = activationView.Fetch();
				}
			}
			catch(Exception e)
			{
				// Any failure, from COM creation to a record read, ends the whole walk; the
				// message goes to the trace and, when a writer is given, to the log.
				Trace.WriteLine(e.Message);
				if(logFileWriter != null)
					logFileWriter.WriteLine(e.Message);
				returnCode = false;
			}
			finally
			{
				if( activationView != null)				
					activationView.Close();
				if (requirementView != null)
					requirementView.Close();
			}

			return returnCode;
		}

		/// <summary>
		/// Builds into a fresh Configuration and serializes it even when the build returned false,
		/// so a partial result is still written; false comes back if either step failed.
		/// </summary>
		public static bool BuildActivationInfoFromMsiDatabase(string strRegistrationName, string strMsiFileName, string strXmlFileName, bool bReadScreenFile, bool bVisibleIfNotFound, StreamWriter logFileWriter )
		{
			bool returnCode = true;
			Configuration config = new Configuration();
			try
			{
				returnCode = BuildActivationInfoFromMsiDatabase(strRegistrationName, strMsiFileName, config, bReadScreenFile, bVisibleIfNotFound, logFileWriter );
				config.Serialize(strXmlFileName);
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
		/// Nothing changes unless the screen folder exists. Initialize leaves fields empty when the
		/// screen file is missing or unreadable, and ScreenReader prefixes a five-digit code with a
		/// zero, so 12345 arrives as 012345.
		/// </summary>
		public static void SetAccAppInfoFromScreenFile(AccountingApp accApp, bool bVisibleIfNotFound)
		{
			ScreenReader	scrReader = new ScreenReader();
			if (scrReader.IsUpgradeMode)	// if this is true then Accounting is installed
			{
				Trace.WriteLine(string.Format("ScreenName={0}", accApp.ScreenName));
				Trace.WriteLine( "IsUpgradeMode=true" );

				scrReader.Initialize(accApp.ScreenName);
				Trace.WriteLine( "After scrReader.Initialize" );

				accApp.ActivationCode = scrReader.ActivationCode;
				Trace.WriteLine(string.Format("ActivationCode={0}", accApp.ActivationCode));

				accApp.NumUses = scrReader.NumUses;
				// When the package supplies a use count and uses are not enabled, NumUses is
				// blanked even if the screen file had one.
				if(accApp.EnableUses == 0 && accApp.OverrideNumUses != string.Empty)
				{
					//if this is true then we want to tell activation service to override the existing screen file.
					accApp.NumUses = "";
				}

				Trace.WriteLine(string.Format("NumUses={0}", accApp.NumUses));

				// The code is read as an integer and turned into text, so it is empty only when
				// the screen file was absent or reading stopped before that field; a stored zero
				// still counts as found.
				if( scrReader.ActivationCode == string.Empty )
				{
					// no activation code found in screen file
					// Make the application visible (true) like we would from within the UI if it is allowed
					Trace.WriteLine("Did not find act code");
					// Without bVisibleIfNotFound, the feature is hidden when no code was found.
					accApp.Visible = (bVisibleIfNotFound) ? 1 : 0;
				}
				else
				{
					Trace.WriteLine("Found act code");
					// activation code found in screen file
					accApp.CannotBeRemoved = true;

					// Keeps the screen file's values as the originals, beside a NumUses that may
					// have been blanked above.
					accApp.OriginalActivationCode = scrReader.ActivationCode;
					accApp.OriginalNumUses = scrReader.NumUses;
				}
				// Matched on the feature name held in ScreenName, not on the abbreviation that set
				// PreActivated earlier.
				if( accApp.ScreenName == "OD")
				{
					Trace.WriteLine("Is OD");
					// IsLiteODBC is true when the screen file's abbreviation is OD and its
					// application code is 1. That case clears every carried-over value and marks
					// the feature pre-activated with an activation code.
					if(scrReader.IsLiteODBC)
					{
						Trace.WriteLine("Is LITE OD");
						accApp.ActivationCode = "";
						accApp.NumUses = "";
						accApp.CannotBeRemoved = false;
						accApp.OriginalActivationCode = "";
						accApp.OriginalNumUses = "";
						accApp.EnableUses = 0;
						accApp.EnableActivationCode = 1;
						accApp.PreActivated = 1;
					}
					else
					{
						Trace.WriteLine("IS FULL OD");
						// we want to remove Num Uses for Standard ODBC 						
						accApp.NumUses = "";
						accApp.OriginalNumUses = "";
						accApp.PreActivated = 0;
					}
				}
			}
		}

		public static bool IsAccountingInUpgradeMode()
		{
			// Only the screen folder's existence is checked; no screen file is opened.
			ScreenReader	scrReader = new ScreenReader();
			return scrReader.IsUpgradeMode;
		}

		public static string GetRegistrationNameFromScreenFile()
		{
			string strRegName = string.Empty;
			try
			{
				ScreenReader	scrReader = new ScreenReader();
				if (scrReader.IsUpgradeMode)
				{
					// Reads TS.scr from the screen folder, because Initialize adds .scr to a name
					// without an extension.
					scrReader.Initialize("TS");
					strRegName = scrReader.RegistrationName;
				}
			}
			catch( Exception e )
			{
				string msg = string.Format("Could not retrieve Registration Name:\n{0}", e.Message);
				// Only the message of the caught exception is kept, inside the new one.
				throw new Exception(msg);
			}
			return strRegName;
		}

		/// <summary>
		/// A missing key or value raises an exception inside the try, and that exception is
		/// rethrown with the prefix. Otherwise the result is whatever ProductCode holds under the
		/// CurrentVersion subkey.
		/// </summary>
		public static string GetCurrentAccountingProductCode()
		{
			string strProdCode = string.Empty;
			try
			{
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(TSOFFICE_CURRENT_VERSION);
				string strCurVer = (string)rk.GetValue(CURRENT_VERSION);
				rk = Registry.LocalMachine.OpenSubKey(string.Format(TSOFFICE_SPECIFIC_VERSION,strCurVer));
				strProdCode = (string)rk.GetValue(PRODUCT_CODE);
			}
			catch( Exception e )
			{
				string msg = string.Format("Could not retrieve Product Code:\n{0}", e.Message);
				throw new Exception(msg);
			}
			return strProdCode;
		}

		public static string GetCachedMsi(string strProductCode)
		{
			// The length passed by reference allows for a 1000-character path; a longer path is
			// read again with the length msi.dll asks for, and a failure gives an empty string.
			int bufferSize = 1000;
			StringBuilder buffer = new StringBuilder(bufferSize);
			uint result = TsMsiApi.MsiGetProductInfo(strProductCode, TsMsiApi.INSTALLPROPERTY_LOCALPACKAGE, buffer, ref bufferSize);
			if(result == TsMsiApi.ERROR_MORE_DATA)
			{
				// The length returned leaves out the terminating null.
				bufferSize++;
				buffer = new StringBuilder(bufferSize);
				result = TsMsiApi.MsiGetProductInfo(strProductCode, TsMsiApi.INSTALLPROPERTY_LOCALPACKAGE, buffer, ref bufferSize);
			}
			return (result == 0) ? buffer.ToString() : string.Empty;
		}

		/// <summary>
		/// A missing key gives an empty string. A missing value makes ToString throw inside the
		/// try, where it is only traced, so it also gives an empty string; the two getters below
		/// work the same way.
		/// </summary>
		public static string GetAccountingFolder()
		{
			string strInstallDir = string.Empty;
			try
			{
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Timberline\General");
				if(rk != null)
				{
					strInstallDir = rk.GetValue("System Directory").ToString();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine(string.Format("Exception in GetAccountingFolder: {0}",e.Message));
			}
			return strInstallDir;
		}

		public static string GetEstimatingFolder()
		{
			string strInstallDir = string.Empty;
			try
			{
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Timberline\General");
				if(rk != null)
				{
					strInstallDir = rk.GetValue("InstallationPath").ToString();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine(string.Format("Exception in GetEstimatingFolder: {0}",e.Message));
			}
			return strInstallDir;
		}

		/// <summary>
		/// CreateMiscProductInfoXml falls back to this when neither shared-folder property value is
		/// given.
		/// </summary>
		public static string GetSharedFolder()
		{
			string strInstallDir = string.Empty;
			try
			{
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Timberline\General");
				if(rk != null)
				{
					strInstallDir = rk.GetValue("Shared Directory").ToString();
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine(string.Format("Exception in GetSharedFolder: {0}",e.Message));
			}
			return strInstallDir;
		}
	}
}
