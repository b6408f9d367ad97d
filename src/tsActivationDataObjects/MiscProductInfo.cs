using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;

namespace tsActivationDataObjects
{
	/// <summary>
	/// The misc products of a package, written as XML for the activation service.
	/// </summary>
	public class MiscProductInfo
	{
		[XmlArrayItem(typeof(FeatureMiscProduct))]
		public ArrayList FeatureMiscProducts = new ArrayList();

		public void Serialize(string strXmlFileName)
		{
			StreamWriter writer = new StreamWriter(strXmlFileName);
			new XmlSerializer(typeof(MiscProductInfo)).Serialize(writer, this);
			writer.Close();
		}
	}

	/// <summary>
	/// A product outside the features whose version file the activation service checks.
	/// </summary>
	public class FeatureMiscProduct
	{
		public string ProductName = string.Empty;
		public string ProductDescription = string.Empty;
		public string VersionInfoFile = string.Empty;
		public bool LeaveActiveOnUninstall;
	}
}
