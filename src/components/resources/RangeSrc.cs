using System;

namespace Agilent.BasebandStudio.N5110A.Resources
{
    /// <summary>
    /// Enum lookup table for marker output. 
    /// </summary>
    public enum RangeSrc : int
    {
        /// <summary>
        /// Values are explicit, from 0 to 2, so keep them when adding members.
        /// </summary>
        I = 0,
        Q = 1,
        Power = 2,
    }
}
