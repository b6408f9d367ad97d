/*
 * Prints the folders and upgrade mode the library reports, then builds two XML files from one
 * install package. The package comes from the first argument or, without one, from the cached
 * package of the current accounting product. The registration name read from the screen file feeds
 * the activation XML, and the misc-products XML goes to the second argument or the reported shared
 * folder. Any exception prints its message and gives exit code 1.
 */
using System;
using System.IO;
using tsMsiActivationAccessor;

namespace tsMsiActivationAccessor.Example
{
	/// <summary>
	/// Does what the activation utility and the installer custom action do with the library:
	/// Example.exe [PACKAGE [SHAREDFOLDER]]. Without a package, the installed product's cached
	/// package is used.
	/// </summary>
	public class Example
	{
		private static readonly string ACTIVATION_XML = "Activation.xml";
		private static readonly string MISCPRODUCTS_XML = "MiscProducts.xml";

		public static int Main(string[] args)
		{
			Console.WriteLine("Accounting folder: {0}", tsMsiActivationAccessorClass.GetAccountingFolder());
			Console.WriteLine("Estimating folder: {0}", tsMsiActivationAccessorClass.GetEstimatingFolder());
			Console.WriteLine("Shared folder: {0}", tsMsiActivationAccessorClass.GetSharedFolder());
			Console.WriteLine("Upgrade mode: {0}", tsMsiActivationAccessorClass.IsAccountingInUpgradeMode());

			string strMsiFileName = string.Empty;
			try
			{
				if(args.Length > 0)
					strMsiFileName = args[0];
				else
					strMsiFileName = tsMsiActivationAccessorClass.GetCachedMsi(tsMsiActivationAccessorClass.GetCurrentAccountingProductCode());
				// An empty path, whether passed in or returned for the cached package, ends the
				// run through the catch with exit code 1.
				if(strMsiFileName == string.Empty)
					throw new Exception("The installed product has no cached package.");
				Console.WriteLine("Package: {0}", strMsiFileName);

				string strRegistrationName = tsMsiActivationAccessorClass.GetRegistrationNameFromScreenFile();
				Console.WriteLine("Registration name: {0}", strRegistrationName);

				StreamWriter logFileWriter = new StreamWriter(Console.OpenStandardOutput());
				// Each log write reaches standard output at once instead of waiting in the
				// writer's buffer.
				logFileWriter.AutoFlush = true;
				bool bActivation = tsMsiActivationAccessorClass.BuildActivationInfoFromMsiDatabase(strRegistrationName, strMsiFileName, ACTIVATION_XML, true, true, logFileWriter);
				Console.WriteLine("BuildActivationInfoFromMsiDatabase returned {0}: {1}", bActivation, Path.GetFullPath(ACTIVATION_XML));

				// Any nonzero handle stands for the install session; its properties resolve the
				// bracketed names in the version files.
				string strSharedFolder = (args.Length > 1) ? args[1] : tsMsiActivationAccessorClass.GetSharedFolder();
				bool bMiscProducts = tsMsiFeatureMiscProductsAccessor.CreateMiscProductInfoXml(1, strMsiFileName, strSharedFolder, string.Empty, MISCPRODUCTS_XML);
				// The printed path joins the shared folder with the file name, while the
				// activation path above is resolved against the working directory.
				Console.WriteLine("CreateMiscProductInfoXml returned {0}: {1}", bMiscProducts, Path.Combine(strSharedFolder, MISCPRODUCTS_XML));
				// Exit code 0 needs both builds to succeed; true and false gives 1.
				return (bActivation && bMiscProducts) ? 0 : 1;
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
