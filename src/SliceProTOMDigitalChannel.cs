/*
 * Holds a digital output channel's mode, delay, duration limit flag, duration and description as
 * plain get/set properties. Its mode enum has byte as its underlying type. No XML, CRC32 or
 * IsConfigured override is defined here, so those come from DigitalOutputDASChannel. The only
 * constructor takes no arguments and sets nothing.
 */
#region

using System;


#endregion

namespace RALMEDEX.DASLib.Service
{
	/// <summary>
	/// Mode setting of the Digital Output
	/// </summary>
	[Serializable]
	public class SliceProTOMDigitalChannel : DigitalOutputDASChannel
	{
		#region fields
		/// <summary>
		/// Defaults to DISABLE, the zero member.
		/// </summary>
		private DigitalOutputMode _OutputMode;
		public DigitalOutputMode OutputMode
		{
			get { return this._OutputMode; }
			set { this._OutputMode = value; }
		}

		private double _dDelayMS;
		public double DelayMS
		{
			get { return this._dDelayMS; }
			set { this._dDelayMS = value; }
		}

		private bool _bLimitDuraiton;
		public bool LimitDuration
		{
			get { return this._bLimitDuraiton; }
			set { this._bLimitDuraiton = value; }
		}


		private double _dDurationMS;
		public double DurationMS
		{
			get { return this._dDurationMS; }
			set { this._dDurationMS = value; }
		}

		private string _digitalChannelDescription = "";
		public string DigitalChannelDescription
		{
			get { return this._digitalChannelDescription; }
			set { this._digitalChannelDescription = value; }
		}
		#endregion
		/// <summary>
		/// define the possible operating modes of a digital output
		/// </summary>
		public enum DigitalOutputMode : byte
		{
			/// <summary>
			/// DISABLE is 0 and is therefore the default for an unset OutputMode.
			/// </summary>
			DISABLE,
			Logic_High_5V_Active,
			Logic_Low_0V_Active,                
			CC_Open_Active,                     // Break Contact
			CC_Closed_Active,                   // Make Contact
		}


		/// <summary>
		/// Constructor
		/// </summary>
		public SliceProTOMDigitalChannel() 
		{
		}
	}
}
