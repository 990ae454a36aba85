namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// The StatusEventHandler definition 
	/// </summary>
	public delegate void StatusEventHandler(object sender, StatusArgs e);

		
}
