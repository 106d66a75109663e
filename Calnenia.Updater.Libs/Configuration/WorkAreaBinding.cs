/*
 * Holds one work-area binding as a plain data record that XmlSerializer reads and writes, with
 * each property mapped to its own XML element.
 */
using System;
using System.Xml.Serialization;

namespace Calnenia.Updater.Libs.Configuration
{
	[Serializable]
	public class WorkAreaBinding
	{
		public enum KindEnum
		{
			Default,
			Unknown
		};

		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to create instances while
		/// reading.
		/// </summary>
		public WorkAreaBinding()
		{

		}

		[XmlElement]
		public KindEnum Kind { set; get; } = KindEnum.Default;

		[XmlElement]
		public string MachineName{ set; get; }

		[XmlElement]
		public string RepositoryAlias{ set; get; }

		[XmlElement]
		public string ClientWorkAreaID{ set; get; }

		[XmlElement]
		public string ClientWorkAreaAlias{ set; get; }

		[XmlElement]
		public bool ClientWorkAreaCustom{ set; get; }

		[XmlElement]
		public bool RunsOnServer{ set; get; }

		[XmlElement]
		public string ProductName { set; get; }

		[XmlElement]
		public string ClientUpdaterVersion { set; get; }

		/// <summary>
		/// The default of true means a binding whose XML lacks this element loads as active.
		/// </summary>
		[XmlElement]
		public bool Active { set; get; } = true;
	}
}
