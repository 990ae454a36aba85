using System;

namespace Agilent.BasebandStudio.N5110A.Resources{

	/// <summary>
	/// The ReadyEventHandler definition 
	/// </summary>
    public delegate void ReadyEventHandler(object sender, System.EventArgs e);		
 
}
