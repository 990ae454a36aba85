using System;

namespace Agilent.BasebandStudio.N5110A.Resources
{
    /// <summary>
    /// Enum lookup table for marker output. 
    /// </summary>
    public enum MarkerFormat : int
    {
        /// <summary>
        /// Names are not the values: Two is 1 and Four is 2.
        /// </summary>
        Zero = 0, 
        Two = 1,
        Four = 2
    }
}
