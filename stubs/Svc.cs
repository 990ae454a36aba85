// Stand-in for the N5110A service's discovery (Agilent.BasebandStudio.N5110A.Svc). Finding
// hardware is not rebuilt: the pairs are named by the setting N5110A_PAIRS
// ("cardAddress=visaName;cardAddress=visaName"); unset, it finds none, as on a machine without a card.
using System;
using Agilent.BasebandStudio.Resources;

namespace Agilent.BasebandStudio.N5110A.Svc
{
	/// <summary>
	/// Finds the N5101A card / signal source pairs.
	/// </summary>
	public class MercurySourcePairExplorer
	{
		public static ResourceList Discover()
		{
			ResourceList pairs = new ResourceList();
			string setting = Environment.GetEnvironmentVariable("N5110A_PAIRS");
			if (setting == null)
			{
				return pairs;
			}
			foreach (string pair in setting.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] parts = pair.Split(new char[] {'='}, 2);
				pairs.Add(new MercurySourcePairResource(new MercurySourcePairAddress(parts[0].Trim(), parts[1].Trim())));
			}
			return pairs;
		}
	}
}
