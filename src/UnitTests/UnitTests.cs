/*
 * Runs the activation and miscellaneous-product builders against a test package in the working
 * folder, then checks the XML they write line by line against stored base files. A failure
 * surfaces as a thrown exception rather than an assertion. The comparing tests depend on the
 * package and the base files sitting in the test run's current directory. The missing-package test
 * reuses the same output names.
 */
using System;
using System.Diagnostics;
using System.IO;
using tsMsiActivationAccessor;

namespace tsMsiActivationAccessor.UnitTests
{
	[NUnit.Framework.TestFixture]
	public class UnitTests
	{
		/// <summary>
		/// These names are relative, so each one resolves against the current directory; the two
		/// Base files hold the expected XML.
		/// </summary>
		private string _XmlFileBase = "tsMsiActivationAccessorUnitTestBase.xml";
		private string _MsiFile = "tsMsiActivationAccessorUnitTest.msi";
		private string _XmlFile = "tsMsiActivationAccessorUnitTest.xml";
		private string _XmlFileWithScreen = "tsMsiActivationAccessorWithScreenFileUnitTest.xml";
		private string _XmlFileMiscComponent = "tsMsiMiscProductsAccessorUnitTest.xml";
		private string _XmlFileMiscComponentBase = "tsMsiMiscProductsAccessorUnitTestBase.xml";

		public UnitTests()
		{
		}

		[NUnit.Framework.Test]
		public void BuildActivationXmlFileFromMsiDatabase_Test()
		{
			// Passing false for screen-file reading makes the output depend only on the package,
			// so it can be compared with the base file; with a null writer, errors go only to the
			// trace.
			bool returnCode = tsMsiActivationAccessorClass.BuildActivationInfoFromMsiDatabase("Contoso Use Only", _MsiFile, _XmlFile, false, true, null);
			Trace.WriteLine(string.Format("BuildActivationXmlFileFromMsiDatabase returned: {0}", returnCode));
			if (!returnCode)
				throw new Exception(string.Format("BuildActivationXmlFileFromMsiDatabase returned: {0}", returnCode));

			// compare the files
			Compare(_XmlFileBase, _XmlFile);
		}

		[NUnit.Framework.Test]
		public void BuildActivationXmlFileFromMsiDatabaseAndScreenFiles_Test()
		{
			// Because screen files are read, the result depends on the machine's registry and
			// screen folder, so only the return value is checked and not the XML.
			bool returnCode = tsMsiActivationAccessorClass.BuildActivationInfoFromMsiDatabase("Contoso Use Only", _MsiFile, _XmlFileWithScreen, true, true, null);
			Trace.WriteLine(string.Format("BuildActivationXmlFileFromMsiDatabase returned: {0}", returnCode));
			if (!returnCode)
				throw new Exception(string.Format("BuildActivationXmlFileFromMsiDatabase returned: {0}", returnCode));
		}

		/// <summary>
		/// Compares line by line, reading both files on each pass; the files must also end
		/// together, so a shorter or longer second file fails the comparison.
		/// </summary>
		public void Compare(string _file1, string _file2)
		{
			string lineSav;
			string line;
			StreamReader sr1 = new StreamReader(_file1);
			StreamReader sr2 = new StreamReader(_file2);
			try
			{
				while ((lineSav = sr1.ReadLine()) != null
					& (line = sr2.ReadLine()) != null)
				{
					if (lineSav != line)
						throw new Exception(string.Format("{0} and {1} are NOT the same!", _file1, _file2));
				}
				// When both readers ran out together, both values are null and the files match; a
				// line left in either file makes the values differ.
				if (lineSav != line)
					throw new Exception(string.Format("{0} and {1} are NOT the same!", _file1, _file2));
			}
			finally
			{
				sr1.Close();
				sr2.Close();
			}

		}

		[NUnit.Framework.Test]
		public void BuildFromMissingMsiDatabase_Test()
		{
			// The installer's failure to open the package is caught and returned as false.
			if (tsMsiActivationAccessorClass.BuildActivationInfoFromMsiDatabase("Contoso Use Only", "missing.msi", _XmlFile, false, true, null))
				throw new Exception("BuildActivationInfoFromMsiDatabase returned true for a missing package");
			// A handle of 0 skips property expansion, so only opening the package can fail here.
			if (tsMsiFeatureMiscProductsAccessor.BuildMiscProductInfoFromMsiDatabase(0, "missing.msi", _XmlFileMiscComponent, null))
				throw new Exception("BuildMiscProductInfoFromMsiDatabase returned true for a missing package");
		}

		[NUnit.Framework.Test]
		public void BuildMiscProductsXmlFileFromMsiDatabase_Test()
		{
			bool returnCode = tsMsiFeatureMiscProductsAccessor.BuildMiscProductInfoFromMsiDatabase(0, _MsiFile, _XmlFileMiscComponent, null);
			Trace.WriteLine(string.Format("BuildMiscProductInfoFromMsiDatabase returned: {0}", returnCode));
			if (!returnCode)
				throw new Exception(string.Format("BuildMiscProductInfoFromMsiDatabase returned: {0}", returnCode));

			// compare the files
			Compare(_XmlFileMiscComponentBase, _XmlFileMiscComponent);
		}
	}
}
