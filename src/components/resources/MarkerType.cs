using System;

namespace Agilent.BasebandStudio.N5110A.Resources
{
    /// <summary>
    /// Enum lookup table for marker output. 
    /// </summary>
    public enum MarkerType : int
    {
		/// <summary>
		/// Values run from 0 to 9 with no gaps, in the order declared.
		/// </summary>
		I_bit_0 = 0, 
		I_bit_1 = 1,
		Q_bit_0 = 2, 
		Q_bit_1 = 3,
		StartSample = 4,
		StopSample = 5,
		SpecificSample = 6,
		Periodic = 7,
		ZeroDetect = 8, 
		RangeDetect = 9
    }
}
