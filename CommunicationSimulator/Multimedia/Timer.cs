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
	/// <summary>
	/// Periodic or one-shot timer with millisecond periods (the winmm multimedia timer's interface), built on
	/// System.Threading so it runs where winmm does not. Ticks arrive on a pool thread, or on the
	/// SynchronizingObject's thread when one is set; a tick is skipped while the previous one is queued or running.
	/// </summary>
	public sealed class Timer : IDisposable
	{
		private System.Threading.Timer mTimer;
		private int mPeriod = 1, mBusy;
		private volatile object mToken; // identifies the running period, so a late callback of a stopped one is dropped
		private readonly object mLock = new object();

		public event EventHandler Tick;

		public int Period { get => mPeriod; set { if (value < 1) throw new ArgumentOutOfRangeException(nameof(Period)); mPeriod = value; lock (mLock) mTimer?.Change(value, Mode == TimerMode.Periodic ? value : Timeout.Infinite); } }
		public int Resolution { get; set; } = 1;
		public TimerMode Mode { get; set; } = TimerMode.Periodic;
		public System.ComponentModel.ISynchronizeInvoke SynchronizingObject { get; set; }
		public bool IsRunning { get { lock (mLock) return mTimer != null; } }

		public void Start()
		{
			lock (mLock)
				if (mTimer == null) mTimer = new System.Threading.Timer(OnTimer, mToken = new object(), mPeriod, Mode == TimerMode.Periodic ? mPeriod : Timeout.Infinite);
		}

		public void Stop() { lock (mLock) { mTimer?.Dispose(); mTimer = null; mToken = null; } }

		public void Dispose() => Stop();

		private void OnTimer(object state)
		{
			if (state != mToken || Interlocked.Exchange(ref mBusy, 1) == 1) return;
			if (Mode == TimerMode.OneShot) Stop();
			var sync = SynchronizingObject;
			if (sync != null && sync.InvokeRequired) sync.BeginInvoke(new Action<object>(RaiseTick), new[] { state });
			else RaiseTick(state);
		}

		private void RaiseTick(object state)
		{
			try { if (state == mToken || Mode == TimerMode.OneShot) Tick?.Invoke(this, EventArgs.Empty); }
			finally { mBusy = 0; }
		}
	}
}	
