using System;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// The status text passed with a StatusEvent
	/// </summary>
	public class StatusArgs : EventArgs
	{
		public string statusText;
	}
}
