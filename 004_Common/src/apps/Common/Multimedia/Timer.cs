using System.Runtime.CompilerServices;
using System.Threading;

namespace Multimedia
{
	/// <summary>
	/// Timer mode enum
	/// </summary>
	public enum TimerMode
	{
		/// <summary> Timer event occurs once </summary>
		OneShot,
		/// <summary> Timer event occurs periodically </summary>
		Periodic,
	}
    
	/// <summary>
	/// Timer capabilities
	/// </summary>
	public struct TimerCaps
	{
		/// <summary> Minimum supported period in milliseconds </summary>
		public int periodMin;
		/// <summary> Maximum supported period in milliseconds </summary>
		public int periodMax;
	}
}	
