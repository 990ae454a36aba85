using System;

namespace Agilent.BasebandStudio.N5110A.Resources{

	/// <summary>
	/// The CompletedEventHandler definition 
	/// </summary>
	public delegate void CompletedEventHandler(object sender, System.EventArgs e);		

}
