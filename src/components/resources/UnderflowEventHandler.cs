using System;

namespace Agilent.BasebandStudio.N5110A.Resources{
	
	/// <summary>
	/// The UnderflowEventHandler definition 
	/// </summary>
	public delegate void UnderflowEventHandler(object sender, System.EventArgs e);		
     
} // Agilent.BasebandStudio.N5110A.Resources
