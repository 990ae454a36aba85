using System;

namespace Agilent.BasebandStudio.N5110A.Resources
{
    /// <summary>
    /// Enum lookup table for marker output. 
    /// </summary>
    public enum MarkerSpecFunc : int
    {
        /// <summary>
        /// Values are explicit and start at zero, so keep them when adding members.
        /// </summary>
        RFBlanking = 0,
        ALCHold = 1,
        AltAmp = 2
    }
}
