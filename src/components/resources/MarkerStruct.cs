using System;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// Holds the marker configuration of a stream.
	/// </summary>
	public class MarkerStruct
	{
		/// <summary>
		/// Every marker setting: the format, the four markers (numbered 0 to 3),
		/// the marker offset and the markers that drive the source's functions.
		/// </summary>
		[Serializable]
		public class MarkerConfiguration
		{
			public short SFormat;						//MarkerFormat
			public short[] Mkr = new short[4];			//MarkerType
			public bool[] InverseMkr = new bool[4];
			public ulong[] Pulse_period = new ulong[4];
			public ulong[] Pulse_width = new ulong[4];
			public ulong[] Pulse_start = new ulong[4];
			public short[] DynamicSrc = new short[4];	//RangeSrc
			public short[] DynamicType = new short[4];	//RangeRelationship
			public double[] Greater = new double[4];
			public double[] Less = new double[4];
			public int Offset;
			public bool IsAlcHold;
			public int AlcHoldMarker;
			public bool IsRfBurst;
			public int RfBurstMarker;
			public bool IsAlternatePower;
			public int AlternatePowerMarker;

			/// <summary>
			/// The ALC hold marker while ALC hold is active, else -1 (off)
			/// </summary>
			public int GetAlcHold
			{
				get{return IsAlcHold ? AlcHoldMarker : -1;}
			}

			/// <summary>
			/// The RF blanking marker while RF blanking is active, else -1 (off)
			/// </summary>
			public int GetRfBurst
			{
				get{return IsRfBurst ? RfBurstMarker : -1;}
			}

			/// <summary>
			/// The alternate power marker while alternate power is active, else -1 (off)
			/// </summary>
			public int GetAltPower
			{
				get{return IsAlternatePower ? AlternatePowerMarker : -1;}
			}
		}
	}
}
