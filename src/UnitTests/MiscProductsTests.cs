/*
 * Tests how tsMsiFeatureMiscProductsAccessor reads misc products from the package, expands
 * bracketed session properties in their version-file names, and writes them as XML to a shared
 * folder, logging its steps. SetUp sets REPORTDIR, which every expected expansion reads, and
 * deletes the shared folder, so each XML check starts with no file. The base class teardown
 * removes any shared directory written to the registry.
 */
using System;
using System.IO;
using NUnit.Framework;
using tsActivationDataObjects;
using tsMsiActivationAccessor;

namespace tsMsiActivationAccessor.UnitTests
{
	/// <summary>
	/// The custom action's jobs. The stand-in's install session, any nonzero handle, takes its
	/// properties from the environment.
	/// </summary>
	[NUnit.Framework.TestFixture]
	public class MiscProductsTests : InstalledProductTestBase
	{
		/// <summary>
		/// A nonzero handle lets properties be expanded; handle 0 in ParseMsiProperty_Test returns
		/// the text unchanged.
		/// </summary>
		private uint _hInstall = 1;
		private string _XmlFileName = "MiscProducts.xml";
		private string _sharedDir = Path.GetFullPath("Shared");
		/// <summary>
		/// Two tests read this log after CreateMiscProductInfoXml has written it.
		/// </summary>
		private string _logPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Contoso Misc Products.log");

		[NUnit.Framework.SetUp]
		public void SetSessionProperty()
		{
			Environment.SetEnvironmentVariable("REPORTDIR", "/opt/reports/");
			if (Directory.Exists(_sharedDir))
				Directory.Delete(_sharedDir, true);
		}

		private static string ReadFile(string path)
		{
			StreamReader sr = new StreamReader(path);
			string text = sr.ReadToEnd();
			sr.Close();
			return text;
		}

		[NUnit.Framework.Test]
		public void ParseMsiProperty_Test()
		{
			Assert.AreEqual("/opt/reports/Writer.exe", tsMsiFeatureMiscProductsAccessor.ParseMsiProperty(_hInstall, "[REPORTDIR]Writer.exe"));
			// Only the first bracketed name is expanded; the second "[REPORTDIR]" is left as
			// literal text.
			Assert.AreEqual(@"x\/opt/reports/y\[REPORTDIR]", tsMsiFeatureMiscProductsAccessor.ParseMsiProperty(_hInstall, @"x\[REPORTDIR]y\[REPORTDIR]"));
			Assert.AreEqual("[REPORTDIR]Writer.exe", tsMsiFeatureMiscProductsAccessor.ParseMsiProperty(0, "[REPORTDIR]Writer.exe"));
			try
			{
				// An opening bracket with no closing one throws instead of returning the text.
				tsMsiFeatureMiscProductsAccessor.ParseMsiProperty(_hInstall, "[REPORTDIR Writer.exe");
				Assert.Fail("No exception for an unclosed bracket");
			}
			catch(Exception e)
			{
				Assert.AreEqual("Could not find closing bracket in string.", e.Message);
			}
		}

		[NUnit.Framework.Test]
		public void BuildMiscProductInfoFromMsiDatabaseWithSession_Test()
		{
			MiscProductInfo productInfo = new MiscProductInfo();
			StreamWriter logFileWriter = new StreamWriter(new MemoryStream());
			Assert.IsTrue(tsMsiFeatureMiscProductsAccessor.BuildMiscProductInfoFromMsiDatabase(_hInstall, _MsiFile, productInfo, logFileWriter));
			// The package holds three misc products, and the first has a REPORTDIR name to expand.
			Assert.AreEqual(3, productInfo.FeatureMiscProducts.Count);
			Assert.AreEqual("/opt/reports/Writer.exe", ((FeatureMiscProduct)productInfo.FeatureMiscProducts[0]).VersionInfoFile);

			// The unclosed bracket is logged and the name kept as it was.
			Assert.AreEqual("[VIEWERDIR Viewer.exe", ((FeatureMiscProduct)productInfo.FeatureMiscProducts[2]).VersionInfoFile);
			logFileWriter.Flush();
			// After the flush the memory stream is rewound so the log can be read from the start.
			logFileWriter.BaseStream.Position = 0;
			StringAssert.Contains("Could not find closing bracket in string.", new StreamReader(logFileWriter.BaseStream).ReadToEnd());
		}

		[NUnit.Framework.Test]
		public void CreateMiscProductInfoXml_Test()
		{
			// The first shared property is set, so "/nonexistent" in the second is not used.
			Assert.IsTrue(tsMsiFeatureMiscProductsAccessor.CreateMiscProductInfoXml(_hInstall, _MsiFile, _sharedDir, "/nonexistent", _XmlFileName));
			StringAssert.Contains("<VersionInfoFile>/opt/reports/Writer.exe</VersionInfoFile>", ReadFile(Path.Combine(_sharedDir, _XmlFileName)));
			string log = ReadFile(_logPath);
			// The log records which shared folder was chosen.
			StringAssert.Contains("strTsSharedDirProp=" + _sharedDir, log);
			StringAssert.Contains("Adding misc product: Name: Report Writer, Description: Custom report writer, VersionFile: /opt/reports/Writer.exe", log);
		}

		[NUnit.Framework.Test]
		public void CreateMiscProductInfoXml_SharedFolder_Test()
		{
			// The second property when the first is empty.
			Assert.IsTrue(tsMsiFeatureMiscProductsAccessor.CreateMiscProductInfoXml(_hInstall, _MsiFile, string.Empty, _sharedDir, _XmlFileName));
			Assert.IsTrue(File.Exists(Path.Combine(_sharedDir, _XmlFileName)));

			// With neither property and no shared directory in the registry, the log is written
			// anew with the reason.
			Assert.IsFalse(tsMsiFeatureMiscProductsAccessor.CreateMiscProductInfoXml(_hInstall, _MsiFile, string.Empty, string.Empty, _XmlFileName));
			string log = ReadFile(_logPath);
			StringAssert.Contains("Shared folder is empty.  Cannot create the xml file.", log);
			// The call fails before any product is added, so the log has no product lines.
			Assert.IsFalse(log.IndexOf("Adding misc product") >= 0);

			// Then the registry's shared directory.
			string registryShared = Path.Combine(_sharedDir, "Registry");
			// With both properties empty, the registry's Shared Directory is the last fallback.
			SetValue(_generalKey, "Shared Directory", registryShared);
			Assert.IsTrue(tsMsiFeatureMiscProductsAccessor.CreateMiscProductInfoXml(_hInstall, _MsiFile, string.Empty, string.Empty, _XmlFileName));
			Assert.IsTrue(File.Exists(Path.Combine(registryShared, _XmlFileName)));
		}
	}
}
