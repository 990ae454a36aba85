using System;

namespace Agilent.BasebandStudio.N5110A.Resources
{
	/// <summary>
	/// One end of the stream: pages are filled from it (StreamTo) or sent to it (StreamFrom),
	/// asynchronously.
	/// </summary>
	internal abstract class Hose
	{
		/// <summary>
		/// Starts filling a page from this end.
		/// </summary>
		internal abstract IAsyncResult StreamTo(bufPage pg);

		/// <summary>
		/// Completes a fill; returns the bytes now in the page.
		/// </summary>
		/// <param name="end">true when the page holds the last sample of the file</param>
		internal abstract int EndStreamTo(IAsyncResult r, bool end);

		/// <summary>
		/// Starts sending a page's data to this end.
		/// </summary>
		internal abstract IAsyncResult StreamFrom(bufPage pg);

		/// <summary>
		/// Completes a send.
		/// </summary>
		internal abstract int EndStreamFrom(IAsyncResult r);
	}
}
