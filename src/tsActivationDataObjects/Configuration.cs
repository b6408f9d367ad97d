using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;

namespace tsActivationDataObjects
{
	/// <summary>
	/// The activation configuration: the registration name and the accounting apps of a package,
	/// written as XML for the activation service.
	/// </summary>
	public class Configuration
	{
		public string RegistrationName = string.Empty;

		[XmlArrayItem(typeof(AccountingApp))]
		public ArrayList AccountingApps = new ArrayList();

		public void Serialize(string strXmlFileName)
		{
			StreamWriter writer = new StreamWriter(strXmlFileName);
			new XmlSerializer(typeof(Configuration)).Serialize(writer, this);
			writer.Close();
		}
	}
}
