/*
 * Tests how the library reads an installed product from the registry, the screen files and the
 * package. Each test writes registry values under the General key and screen files through the
 * base class helpers, then calls ScreenReader or the static methods of
 * tsMsiActivationAccessorClass and checks what comes back. The base class teardown deletes those
 * keys and the system directory after each test, so several tests first check the empty results
 * before they write anything. Tests that read the package use the file named by _MsiFile in the
 * working directory.
 */
using System;
using System.IO;
using NUnit.Framework;
using tsActivationDataObjects;
using tsMsiActivationAccessor;

namespace tsMsiActivationAccessor.UnitTests
{
	[NUnit.Framework.TestFixture]
	public class InstalledProductTests : InstalledProductTestBase
	{
		[NUnit.Framework.Test]
		public void ScreenReader_Test()
		{
			SetValue(_generalKey, "System Directory", _systemDir);
			// The activation code is written as the integer 12345 and the uses as the short 3, so
			// the asserts below show how ScreenReader turns them into text.
			WriteScreenFile("GL", "GL", 0, 3, "Contoso Use Only", 12345);
			ScreenReader scrReader = new ScreenReader();
			scrReader.Initialize("GL");
			Assert.AreEqual("Contoso Use Only", scrReader.RegistrationName);
			Assert.AreEqual("3", scrReader.NumUses);
			// The code comes back padded to six digits: 12345 becomes "012345".
			Assert.AreEqual("012345", scrReader.ActivationCode);
			Assert.IsFalse(scrReader.IsLiteODBC);
		}

		[NUnit.Framework.Test]
		public void ScreenReader_FolderAndODBC_Test()
		{
			ScreenReader scrReader = new ScreenReader();
			// Nothing has been written yet, so there is no upgrade mode; after the OD file is
			// written the same reader reports it without calling Initialize in between.
			Assert.IsFalse(scrReader.IsUpgradeMode);

			// The workstation's directory is the fallback for the system directory.
			SetValue(_generalKey, "Workstation System Directory", _systemDir);
			// Application code 1 is read as Lite ODBC; the rewrite with code 2 below is not.
			WriteScreenFile("OD", "OD", 1, 0, string.Empty, 654321);
			Assert.IsTrue(scrReader.IsUpgradeMode);
			scrReader.Initialize("OD");
			Assert.IsTrue(scrReader.IsLiteODBC);

			WriteScreenFile("OD", "OD", 2, 0, string.Empty, 654321);
			scrReader.Initialize("OD");
			Assert.IsFalse(scrReader.IsLiteODBC);

			// A missing screen file leaves nothing from the file read before.
			scrReader.Initialize("XX");
			// XX.scr was never written, so the 654321 read from OD.scr must not remain.
			Assert.AreEqual(string.Empty, scrReader.ActivationCode);
		}

		[NUnit.Framework.Test]
		public void BuildActivationInfoFromMsiDatabaseWithScreenFiles_Test()
		{
			SetValue(_generalKey, "System Directory", _systemDir);
			WriteScreenFile("GL", "GL", 0, 4, string.Empty, 123456);
			WriteScreenFile("AP", "AP", 0, 2, string.Empty, 234567);
			WriteScreenFile("JC", "JC", 0, 6, string.Empty, 345678);
			WriteScreenFile("OD", "OD", 1, 0, string.Empty, 456789);
			Configuration config = new Configuration();
			Assert.IsTrue(tsMsiActivationAccessorClass.BuildActivationInfoFromMsiDatabase("Contoso Use Only", _MsiFile, config, true, false, null));

			// The apps come back in the package's order, GL, AP, JC; the original values copy the
			// screen file, and a code read from it makes the app impossible to remove.
			AccountingApp gl = (AccountingApp)config.AccountingApps[0];
			Assert.AreEqual("123456", gl.ActivationCode);
			Assert.AreEqual("4", gl.NumUses);
			Assert.AreEqual("123456", gl.OriginalActivationCode);
			Assert.AreEqual("4", gl.OriginalNumUses);
			Assert.IsTrue(gl.CannotBeRemoved);
			Assert.AreEqual(1, gl.Visible);

			// Uses are disabled with a hard-coded count, so the screen file's uses are emptied.
			AccountingApp ap = (AccountingApp)config.AccountingApps[1];
			Assert.AreEqual("234567", ap.ActivationCode);
			Assert.AreEqual(string.Empty, ap.NumUses);
			// The original keeps the file's "2" even though the working count is emptied.
			Assert.AreEqual("2", ap.OriginalNumUses);

			// JC is not visible in the package, so its screen file is not read.
			AccountingApp jc = (AccountingApp)config.AccountingApps[2];
			Assert.AreEqual(string.Empty, jc.ActivationCode);
			Assert.IsFalse(jc.CannotBeRemoved);
		}

		[NUnit.Framework.Test]
		public void SetAccAppInfoFromScreenFile_NotFoundAndODBC_Test()
		{
			SetValue(_generalKey, "System Directory", _systemDir);
			WriteScreenFile("OD", "OD", 1, 3, string.Empty, 456789);
			AccountingApp app = new AccountingApp();
			app.ScreenName = "GL";
			app.Visible = 1;
			// There is no GL.scr, so the app that was visible is hidden.
			tsMsiActivationAccessorClass.SetAccAppInfoFromScreenFile(app, false);
			Assert.AreEqual(0, app.Visible);
			Assert.IsFalse(app.CannotBeRemoved);

			// Lite ODBC drops the screen file's values and is preactivated.
			AccountingApp od = new AccountingApp();
			od.ScreenName = "OD";
			// EnableUses starts at 1 so that the later 0 shows the call cleared it.
			od.EnableUses = 1;
			tsMsiActivationAccessorClass.SetAccAppInfoFromScreenFile(od, true);
			Assert.AreEqual(string.Empty, od.ActivationCode);
			Assert.AreEqual(string.Empty, od.OriginalActivationCode);
			Assert.IsFalse(od.CannotBeRemoved);
			Assert.AreEqual(0, od.EnableUses);
			Assert.AreEqual(1, od.EnableActivationCode);
			Assert.AreEqual(1, od.PreActivated);

			// Full ODBC keeps the code but not the uses, and is not preactivated.
			WriteScreenFile("OD", "OD", 2, 3, string.Empty, 456789);
			od = new AccountingApp();
			od.ScreenName = "OD";
			// PreActivated starts at 1 so that the later 0 shows the call cleared it.
			od.PreActivated = 1;
			tsMsiActivationAccessorClass.SetAccAppInfoFromScreenFile(od, true);
			Assert.AreEqual("456789", od.ActivationCode);
			Assert.AreEqual(string.Empty, od.NumUses);
			// The file holds 3 uses, but both counts are emptied for full ODBC.
			Assert.AreEqual(string.Empty, od.OriginalNumUses);
			Assert.IsTrue(od.CannotBeRemoved);
			Assert.AreEqual(0, od.PreActivated);
		}

		[NUnit.Framework.Test]
		public void UpgradeModeAndRegistrationName_Test()
		{
			// With no registry value there is no system directory, so neither upgrade mode nor a
			// registration name is found.
			Assert.IsFalse(tsMsiActivationAccessorClass.IsAccountingInUpgradeMode());
			Assert.AreEqual(string.Empty, tsMsiActivationAccessorClass.GetRegistrationNameFromScreenFile());

			SetValue(_generalKey, "System Directory", _systemDir);
			// A TS screen file alone turns on upgrade mode and supplies the registration name.
			WriteScreenFile("TS", "TS", 0, 0, "Contoso Use Only", 0);
			Assert.IsTrue(tsMsiActivationAccessorClass.IsAccountingInUpgradeMode());
			Assert.AreEqual("Contoso Use Only", tsMsiActivationAccessorClass.GetRegistrationNameFromScreenFile());
		}

		[NUnit.Framework.Test]
		public void GetCurrentAccountingProductCode_Test()
		{
			try
			{
				tsMsiActivationAccessorClass.GetCurrentAccountingProductCode();
				// Assert.Fail throws inside the try, and the catch takes it too; its message does
				// not start with the expected text, so the test still fails.
				Assert.Fail("No exception without the product's keys");
			}
			catch(Exception e)
			{
				StringAssert.StartsWith("Could not retrieve Product Code", e.Message);
			}

			SetValue(_currentVersionKey, "CurrentVersion", "9.5");
			// The specific-version key is a format string filled in with the version read from
			// CurrentVersion, here "9.5".
			SetValue(string.Format(_specificVersionKey, "9.5"), "ProductCode", _productCode);
			Assert.AreEqual(_productCode, tsMsiActivationAccessorClass.GetCurrentAccountingProductCode());
		}

		[NUnit.Framework.Test]
		public void GetCachedMsi_Test()
		{
			// The Windows Installer's cache of installed packages.
			string windir = Environment.GetEnvironmentVariable("WINDIR");
			string installerDir = Path.Combine(windir, "Installer");
			string cachedMsi = Path.Combine(installerDir, "1a2b3c.msi");
			Directory.CreateDirectory(installerDir);
			// The test expects the lookup by product code to find this copy in the installer cache
			// under WINDIR.
			File.Copy(_MsiFile, cachedMsi, true);
			// A cache under a folder whose path is longer than the first buffer.
			string longWindir = windir;
			// Four nested folders of 250 characters add 4 × 251 = 1004 characters to WINDIR, so
			// the path is longer than 256.
			for(int i = 0; i < 4; i++)
				longWindir = Path.Combine(longWindir, new string('w', 250));
			string longCachedMsi = Path.Combine(Path.Combine(longWindir, "Installer"), "1a2b3c.msi");
			Directory.CreateDirectory(Path.GetDirectoryName(longCachedMsi));
			File.Copy(_MsiFile, longCachedMsi, true);
			try
			{
				Assert.AreEqual(cachedMsi, tsMsiActivationAccessorClass.GetCachedMsi(_productCode));
				Assert.AreEqual(string.Empty, tsMsiActivationAccessorClass.GetCachedMsi("{00000000-0000-0000-0000-000000000000}"));
				// The lookup follows WINDIR, so it should now return the long path.
				Environment.SetEnvironmentVariable("WINDIR", longWindir);
				Assert.AreEqual(longCachedMsi, tsMsiActivationAccessorClass.GetCachedMsi(_productCode));
			}
			finally
			{
				// WINDIR is restored before the deletes, so later tests see the real folder even
				// if a delete throws.
				Environment.SetEnvironmentVariable("WINDIR", windir);
				Directory.Delete(installerDir, true);
				// Deleting the top long folder removes all four nested levels and the copy under
				// them.
				Directory.Delete(Path.Combine(windir, new string('w', 250)), true);
			}
		}

		[NUnit.Framework.Test]
		public void InstallFolders_Test()
		{
			Assert.AreEqual(string.Empty, tsMsiActivationAccessorClass.GetAccountingFolder());

			// A missing value gives an empty string too.
			SetValue(_generalKey, "Shared Directory", "/srv/shared");
			// Only the shared value is set, so the accounting folder, which comes from System
			// Directory, is still empty.
			Assert.AreEqual(string.Empty, tsMsiActivationAccessorClass.GetAccountingFolder());
			Assert.AreEqual("/srv/shared", tsMsiActivationAccessorClass.GetSharedFolder());

			SetValue(_generalKey, "System Directory", "/srv/system");
			SetValue(_generalKey, "InstallationPath", "/srv/estimating");
			Assert.AreEqual("/srv/system", tsMsiActivationAccessorClass.GetAccountingFolder());
			// The estimating folder comes from InstallationPath.
			Assert.AreEqual("/srv/estimating", tsMsiActivationAccessorClass.GetEstimatingFolder());
		}
	}
}
