namespace Agilent.BasebandStudio.N5110A.Resources
{
    /// <summary>
	/// start type
	/// </summary>
	public enum StartControl : int
	{
		/// <summary>
		/// HW is 0, so a StartControl field that is never set reads as HW.
		/// </summary>
		HW=0,
		SW=1,
    }
}
