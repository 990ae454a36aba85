/*
 * Holds three serializable boolean polarity flags for underflow, ready and start triggers.
 */
using System;
namespace Agilent.BasebandStudio.N5110A.Resources
{
	[Serializable]
	internal struct AdvancedConfig_struct
	{
		public bool underflowTriggerPolarity;
		public bool readyTriggerPolarity;
		public bool startTriggerPolarity;
	}
}
