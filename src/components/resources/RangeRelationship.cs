using System;

namespace Agilent.BasebandStudio.N5110A.Resources
{
    /// <summary>
    /// Enum lookup table for marker output. 
    /// </summary>
   public enum RangeRelationship : int
    {
        /// <summary>
        /// Numeric order is not size order: Range is 2 and Less is 3.
        /// </summary>
        Equal = 0,
        Greater = 1,
        Range = 2,
        Less = 3,
    }
}
