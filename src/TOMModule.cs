/*
 * Adds a trigger type setting to DASModule. Its XML read and write and its GetCRC32 only delegate
 * to the base class, and this class adds nothing of its own to their output. The parameterless
 * constructor and the index-plus-owner constructor pass straight through to the base.
 */
#region

using System;
using RALMEDEX.Utilities;

#endregion

namespace RALMEDEX.DASLib.Service
{
	[Serializable]
	public class TOMModule : DASModule
	{
		/// <summary>
		/// Each member carries a StringValue attribute with readable text, separate from the member
		/// name.
		/// </summary>
		public enum TomTriggerType
		{
			[StringValueAttribute("NONE")]
			NONE = 0,
			
			[StringValueAttribute("Bus Only Trigger")]
			BUS_ONLY,

			[StringValueAttribute("Panel Only Trigger")]
			PANEL_ONLY,

			[StringValueAttribute("Bus and Panel Trigger")]
			BUS_PANEL,
		}


		#region properties
		/// <summary>
		/// Defaults to NONE, whose value is 0.
		/// </summary>
		private TomTriggerType _triggerType;
		public TomTriggerType TriggerType
		{
			get { return this._triggerType; }
			set { this._triggerType = value; }
		}


		#endregion


		#region constructors
		public TOMModule() : base()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public TOMModule(int moduleArrayIdx, IDASCommunication _OwningDAS)
			: base(moduleArrayIdx, _OwningDAS)
		{
		}
		#endregion


		#region XML

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			base.WriteXml(writer);
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			base.ReadXml(reader);
		}
		#endregion


		/// <summary>
		/// Returns the base module's value unchanged.
		/// </summary>
		public override UInt16 GetCRC32()
		{
			return base.GetCRC32();		
		}


	}
}
