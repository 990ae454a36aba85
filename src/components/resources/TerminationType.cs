using System;

namespace Agilent.BasebandStudio.N5110A.Resources
{
    /// <summary>
    /// Enum lookup table for waveform end behaviour. 
    /// </summary>
    public enum TerminationType : int
    {
        /// <summary>
        /// Stop is 0, so an onWfmEnd that is never set means Stop.
        /// </summary>
        Stop = 0,
        Stop_arm = 1,
        Count = 2,
        Continuous = 3
    }
}
