using System;
namespace Agilent.BasebandStudio.N5110A.Resources
{
	[Serializable]
	internal struct Control_struct
	{
		public StartControl startControl;	//HW, SW
		public TerminationType onWfmEnd;	//Stop, Stop_arm, Count, Continuous
		public ulong loops;					//UInt64
		public ulong cust_loops;
		public LastSample lastSampleState;	//LastSamp, Zero
	}

	/// <summary>
	/// last sample state 
	/// </summary>
	public enum LastSample : int
	{
		/// <summary>
		/// Control_struct is serializable and stores this as an int, so keep these numbers.
		/// </summary>
		LastSamp=0,
		Zero=1,
	}
}
