/*
 * Base class for a CAN device session that runs every native driver call on one dedicated
 * background thread. Public calls take the lifecycle lock, queue their work for that thread and
 * wait for it to finish. Between commands the thread polls the driver while receiving is on.
 * Subclasses push incoming frames through Publish into a bounded queue, and ReadMessages drains
 * that queue on the caller's thread into the CanBus and its statistics. The expected order is
 * Open, then Configure, then TransmitMessage and ReadMessages, then Close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace CanCommunication
{
	public abstract class CanSession : ICanDevice, IDisposable
	{
		private readonly object lifecycle = new object();
		private readonly Queue<CanFrame> received = new Queue<CanFrame>();
		private readonly Queue<Action> commands = new Queue<Action>();
		private readonly Stopwatch statisticsClock = new Stopwatch();
		/// <summary>
		/// Counts since the last rate update, indexed like the groups in ReadMessages: all
		/// messages, received, transmitted, errors.
		/// </summary>
		private readonly int[] rateCounts = new int[4];
		private AutoResetEvent? commandReady;
		private HashSet<int> enabled = new HashSet<int>();
		private volatile bool stopping, isOpen;
		private Thread? worker;
		private bool receiving;
		private Exception? receiveFailure;
		/// <summary>
		/// Changed with Interlocked because the worker adds errors while ReadMessages reads and
		/// zeroes the count on another thread.
		/// </summary>
		private int pendingErrors;
		public abstract string ProviderId { get; }
		protected CanSession() { Channels = new List<CanChannelDescriptor>().AsReadOnly(); }

		public bool Open(string hardwareID)
		{
			lock (lifecycle)
			{
				if (isOpen) return true;
				HardwareID = hardwareID; receiveFailure = null; pendingErrors = 0; stopping = false; receiving = false;
				commandReady = new AutoResetEvent(false);
				worker = new Thread(WorkerLoop) { IsBackground = true, Name = ProviderId + " CAN session" };
				worker.Start();
				// isOpen is set on the worker only after OpenNative succeeds. If it fails, Close
				// tears down the thread before the error is rethrown.
				try { Execute(() => { OpenNative(hardwareID); isOpen = true; }); return true; }
				catch { Close(); throw; }
			}
		}
		private void WorkerLoop()
		{
			try
			{
				while (!stopping)
				{
					Action? action = null;
					// Runs one queued command per pass. With nothing queued, the thread waits up
					// to 10 ms or until Execute signals, so polling continues between commands.
					lock (commands) if (commands.Count > 0) action = commands.Dequeue();
					if (action != null) action();
					else commandReady!.WaitOne(10);
					// A poll failure is stored and stops polling, and later TransmitMessage and
					// ReadMessages calls report it.
					if (receiving && receiveFailure == null) { try { PollNative(); } catch (Exception ex) { receiveFailure = ex; receiving = false; } }
				}
			}
			finally { try { CloseNative(); } catch (Exception ex) { receiveFailure = ex; } finally { isOpen = false; receiving = false; } }
		}
		private void Execute(Action action)
		{
			if (worker == null || stopping) throw new InvalidOperationException("CAN session is closed.");
			Exception? failure = null;
			using (var completion = new ManualResetEvent(false))
			{
				// The wrapper captures the action's exception and always signals completion, so
				// the caller's wait ends even when the action throws.
				lock (commands) commands.Enqueue(() => { try { action(); } catch (Exception ex) { failure = ex; } finally { completion.Set(); } });
				commandReady!.Set(); completion.WaitOne();
			}
			if (failure != null) throw new InvalidOperationException(failure.Message, failure);
		}

		public IList<CanChannelDescriptor> Channels { get; protected set; }
		protected abstract void OpenNative(string hardwareID);
		protected abstract void CloseNative();
		protected abstract void ConfigureNative(IList<CanChannelConfiguration> channels);
		protected abstract void SetBaudNative(int channel, int baud);
		protected abstract void PollNative();
		protected abstract void TransmitNative(CanFrame frame);

		public bool IsOpen { get { return isOpen; } }
		public CanBus? CanBus { get; set; }
		public int Channel1BaudRate { get; set; }
		public int Channel2BaudRate { get; set; }
		public string HardwareID { get; set; } = string.Empty;
		public string DeviceDescription { get; set; } = string.Empty;
		public string DeviceFriendlyName { get { return DeviceDescription + " — " + HardwareID + " (" + Channels.Count.ToString(CultureInfo.InvariantCulture) + " channel(s))"; } set { } }
		public void Configure(IList<CanChannelConfiguration> channels)
		{
			lock (lifecycle)
			{
				if (!isOpen) throw new InvalidOperationException("CAN device is not open.");
				if (receiving) throw new InvalidOperationException("Disconnect before changing CAN channel configuration.");
				// Requested channels the device does not report are dropped without error, e.g.
				// asking for channels 1 and 2 on a one-channel device configures only 1.
				var available = channels.Where(c => Channels.Any(d => d.Number == c.Number))
					.Select(c => new CanChannelConfiguration { Number = c.Number, BaudRate = c.BaudRate, Enabled = c.Enabled }).ToList();
				if (!available.Any(c => c.Enabled)) throw new ArgumentException("Enable at least one available CAN channel.");
				// A duplicate channel number, or an enabled channel with a non-positive bitrate,
				// rejects the whole request. Disabled channels may carry any bitrate.
				if (available.GroupBy(c => c.Number).Any(g => g.Count() > 1) || available.Any(c => c.Enabled && c.BaudRate <= 0)) throw new ArgumentException("Invalid CAN channel configuration.");
				CanBus?.ResetCalibrationSessions();
				Execute(() =>
				{
					ConfigureNative(available);
					enabled = new HashSet<int>(available.Where(c => c.Enabled).Select(c => c.Number));
					// Reception starts only after ConfigureNative succeeds, so the worker begins
					// polling with the new enabled set.
					receiving = true;
				});
				Array.Clear(rateCounts, 0, rateCounts.Length); statisticsClock.Reset(); statisticsClock.Start();
			}
		}
		public void SetChannelBaudRate(int channelNumber, int baud)
		{
			// Bitrates change only through Configure: a closed session ignores this call and an
			// open one throws.
			lock (lifecycle) { if (!isOpen) return; throw new InvalidOperationException("Disconnect before changing CAN bitrates."); }
		}
		public void TransmitMessage(string channel, string messageID, byte[] message)
		{
			var frame = CanFrame.Parse(channel, messageID, message);
			lock (lifecycle)
			{
				if (!isOpen) throw new InvalidOperationException("CAN device is disconnected.");
				Execute(() => { if (receiveFailure != null) throw new InvalidOperationException("CAN receive failed.", receiveFailure); if (!enabled.Contains(frame.Channel)) throw new ArgumentException("CAN channel is unavailable or disabled."); TransmitNative(frame); });
			}
		}
		/// <summary>
		/// Frames on disabled channels are dropped. Once 100,000 frames wait unread, each further
		/// frame is counted as an error instead.
		/// </summary>
		protected void Publish(CanFrame frame) { if (!enabled.Contains(frame.Channel)) return; lock (received) { if (received.Count >= 100_000) AddErrors(1); else received.Enqueue(frame); } }
		protected void AddErrors(int count) { Interlocked.Add(ref pendingErrors, count); }
		public int ReadMessages()
		{
			if (receiveFailure != null) throw new InvalidOperationException("CAN receive stopped: " + receiveFailure.Message, receiveFailure);
			int rx = 0, tx = 0; var sw = Stopwatch.StartNew();
			// Takes at most 10,000 frames per call, and after at least one frame stops once 8 ms
			// have passed.
			while (rx + tx < 10000 && (rx + tx == 0 || sw.ElapsedMilliseconds < 8))
			{
				CanFrame f; lock (received) { if (received.Count == 0) break; f = received.Dequeue(); }
				if (f.Transmitted) tx++; else rx++;
				CanBus?.AddOrUpdateCanMessage(f.ToMessage());
			}
			int errors = Interlocked.Exchange(ref pendingErrors, 0);
			if (CanBus != null)
			{
				var statistics = CanBus.CanBusStatistics; double seconds = Math.Max(statisticsClock.Elapsed.TotalSeconds, .001);
				var groups = new[] { "Messages", "Messages Rx", "Messages Tx", "Errors" }; var values = new[] { rx + tx, rx, tx, errors };
				for (int g = 0; g < groups.Length; g++) { statistics.SetStatistic(groups[g] + " Total", statistics.GetStatisticAsInt(groups[g] + " Total") + values[g]); rateCounts[g] += values[g]; }
				// Rates are written only after at least a second has accumulated, e.g. 1,500
				// frames over 1.5 s gives 1000 Msg/s, and the error group uses Err/s. The counters
				// and clock then restart.
				if (seconds >= 1) { for (int g = 0; g < groups.Length; g++) statistics.SetStatistic(groups[g] + (g == 3 ? " Err/s" : " Msg/s"), (long)Math.Round(rateCounts[g] / seconds)); Array.Clear(rateCounts, 0, rateCounts.Length); statisticsClock.Reset(); statisticsClock.Start(); }
			}
			return rx + tx;
		}
		public bool Close()
		{
			lock (lifecycle)
			{
				if (worker == null) return true;
				Exception? failure = null;
				// CloseNative runs again in the worker loop's finally after stopping, so
				// subclasses must tolerate a second call.
				try { Execute(() => { receiving = false; try { CloseNative(); } finally { isOpen = false; } }); }
				catch (Exception ex) { failure = ex; }
				finally { stopping = true; commandReady!.Set(); worker.Join(); worker = null; commandReady.Close(); commandReady = null; lock (received) received.Clear(); }
				if (failure != null) throw new InvalidOperationException("CAN close failed: " + failure.Message, failure);
				return true;
			}
		}
		public void Dispose() { Close(); }
	}
}
