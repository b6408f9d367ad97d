using System;
using System.Collections;
using System.Xml.Serialization;

namespace tsActivationDataObjects
{
	/// <summary>
	/// One activation feature of the package, with the values merged from its screen file.
	/// Flags hold 0 or 1.
	/// </summary>
	public class AccountingApp
	{
		public string ScreenName = string.Empty;
		public string AbbrAppName = string.Empty;
		public string FullAppName = string.Empty;
		public string VersionInfoFile = string.Empty;
		public int DisplayOrder;
		public int AlwaysInstall;
		public int Visible;
		public int EnableActivationCode;
		public int EnableUses;
		public int CombineFeatureRequirementsMethod;
		public int PreActivated;
		public string OverrideNumUses = string.Empty;
		public string ActivationCode = string.Empty;
		public string NumUses = string.Empty;
		public string OriginalActivationCode = string.Empty;
		public string OriginalNumUses = string.Empty;
		public bool CannotBeRemoved;

		[XmlArrayItem(typeof(FeatureRequirement))]
		public ArrayList FeatureRequirements = new ArrayList();
	}

	/// <summary>
	/// A feature that must be activated with the app.
	/// </summary>
	public class FeatureRequirement
	{
		public string ScreenName = string.Empty;
	}
}
