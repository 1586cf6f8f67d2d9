/*
 * Enumerates the Kvaser CANlib channels and groups the physical ones by card into device
 * descriptors whose factories create sessions preset with that card's channels. A session opens
 * each enabled channel and records its CANlib handle in a map. Bitrate changes, polling and
 * transmission all look up that map. Closing empties it. Because of this, ConfigureNative must run
 * before SetBaudNative, PollNative or TransmitNative can find a channel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CanCommunication
{
  /// <summary>Kvaser USB device using CANlib.</summary>
  public sealed class KvaserCanDevice : CanSession
  {
    /// <summary>
    /// Keyed by the 1-based channel number; Add throws if the same channel number is configured
    /// twice.
    /// </summary>
    private readonly Dictionary<int, int> handles = new Dictionary<int, int>();
    /// <summary>
    /// Only these preset rates are accepted; a value such as 200000 makes SetBaudNative throw an
    /// ArgumentException.
    /// </summary>
    private static readonly Dictionary<int, int> bitrates = new Dictionary<int, int>
    {
      { 1000000, KvaserNative.canBITRATE_1M }, { 500000, KvaserNative.canBITRATE_500K },
      { 250000, KvaserNative.canBITRATE_250K }, { 125000, KvaserNative.canBITRATE_125K },
      { 100000, KvaserNative.canBITRATE_100K }, { 62500, KvaserNative.canBITRATE_62K },
      { 50000, KvaserNative.canBITRATE_50K }, { 83333, KvaserNative.canBITRATE_83K },
      { 10000, KvaserNative.canBITRATE_10K }
    };

    /// <summary>
    /// Sorted ascending, so 10000 comes first and 1000000 last.
    /// </summary>
    public static int[] SupportedBaudRates => bitrates.Keys.OrderBy(n => n).ToArray();
    public override string ProviderId => "kvaser";

    public KvaserCanDevice() { DeviceDescription = "Kvaser CAN"; }

    public static IList<CanDeviceDescriptor> Discover()
    {
      // Monitor locks are reentrant, so ConfigureNative can call Discover while already holding
      // this lock.
      lock (CanDeviceRegistry.DiscoveryLock)
      {
        KvaserNative.canInitializeLibrary();
        int count;
        // The count from hardware enumeration is overwritten on the next line by the channel
        // count, which is what the loop uses.
        KvaserNative.Check(KvaserNative.canEnumHardwareEx(out count), "USB enumeration");
        KvaserNative.Check(KvaserNative.canGetNumberOfChannels(out count), "channel enumeration");
        var groups = new Dictionary<string, List<CanChannelDescriptor>>();
        var names = new Dictionary<string, string>();
        for (var i = 0; i < count; i++)
        {
          // Channels that report the virtual capability are skipped, so only physical hardware is
          // listed.
          if ((BitConverter.ToUInt32(KvaserNative.Data(i, KvaserNative.canCHANNELDATA_CAPABILITIES, 4), 0) & KvaserNative.canCHANNEL_CAP_VIRTUAL) != 0) continue;
          var serial = BitConverter.ToUInt64(KvaserNative.Data(i, KvaserNative.canCHANNELDATA_CARD_SERIAL_NO, 8), 0);
          var upc = BitConverter.ToUInt64(KvaserNative.Data(i, KvaserNative.canCHANNELDATA_CARD_UPC_NO, 8), 0);
          // All channels on one card share this ID; a UPC of 0x1A with serial 42 gives
          // "kvaser:000000000000001A:42".
          var id = "kvaser:" + upc.ToString("X16", CultureInfo.InvariantCulture) + ":" + serial.ToString(CultureInfo.InvariantCulture);
          var name = Encoding.ASCII.GetString(KvaserNative.Data(i, KvaserNative.canCHANNELDATA_DEVDESCR_ASCII, 256)).TrimEnd('\0');
          var ordinal = BitConverter.ToInt32(KvaserNative.Data(i, 6, 4), 0); // channel number on card
          // The description of the first channel seen for a card names the whole device.
          if (!groups.ContainsKey(id)) { groups[id] = new List<CanChannelDescriptor>(); names[id] = name; }
          // Number is the 1-based position on the card, while NativeNumber keeps the global CANlib
          // index needed to open the channel.
          groups[id].Add(new CanChannelDescriptor(ordinal + 1, i, "CAN " + (ordinal + 1)));
        }
        var devices = new List<CanDeviceDescriptor>();
        foreach (var pair in groups)
        {
          var id = pair.Key; var name = names[id]; var channels = pair.Value.OrderBy(c => c.Number).ToList().AsReadOnly();
          // Each factory captures the per-iteration id, name and channel list, so sessions from
          // different cards stay distinct.
          devices.Add(new CanDeviceDescriptor("kvaser", id, name, channels, () => new KvaserCanDevice { HardwareID = id, DeviceDescription = name, Channels = channels }));
        }
        return devices;
      }
    }

    protected override void OpenNative(string hardwareID)
    {
      // Enumerating again refreshes the channel list, because CANlib indices may shift after
      // devices are plugged or removed.
      var device = Discover().SingleOrDefault(d => d.HardwareID == hardwareID);
      if (device == null) throw new InvalidOperationException("Saved Kvaser device is not connected.");
      Channels = device.Channels;
      DeviceDescription = device.DeviceDescription;
    }

    protected override void ConfigureNative(IList<CanChannelConfiguration> channels)
    {
      lock (CanDeviceRegistry.DiscoveryLock)
      {
        // Discovering again under the same lock keeps the native indices consistent with the
        // channels opened below.
        var device = Discover().SingleOrDefault(d => d.HardwareID == HardwareID);
        if (device == null) throw new InvalidOperationException("Kvaser device was unplugged during connection.");
        Channels = device.Channels;
        foreach (var channel in channels.Where(c => c.Enabled))
        {
          // Single throws if a configured channel number is not present on the card.
          var handle = KvaserNative.canOpenChannel(Channels.Single(d => d.Number == channel.Number).NativeNumber, 0x88);
          KvaserNative.Check(handle, "open channel " + channel.Number);
          // The handle is stored before further setup, so CloseNative can still release it if a
          // later step throws.
          handles.Add(channel.Number, handle);
          uint timestampFormat = 1000, txAck = 1; // hardware millisecond resolution
          KvaserNative.Check(KvaserNative.canIoCtl(handle, KvaserNative.canIOCTL_SET_TIMER_SCALE, ref timestampFormat, 4), "millisecond timestamps");
          KvaserNative.Check(KvaserNative.canIoCtl(handle, KvaserNative.canIOCTL_SET_TXACK, ref txAck, 4), "Tx acknowledgement");
          KvaserNative.Check(KvaserNative.canSetBusOutputControl(handle, KvaserNative.canDRIVER_NORMAL), "normal bus output");
          // This must follow the Add above because SetBaudNative looks up the handle, and it runs
          // before bus-on.
          SetBaudNative(channel.Number, channel.BaudRate);
          KvaserNative.Check(KvaserNative.canBusOn(handle), "bus on channel " + channel.Number);
        }
      }
    }

    protected override void SetBaudNative(int channel, int baud)
    {
      int bitrate;
      if (!bitrates.TryGetValue(baud, out bitrate)) throw new ArgumentException("Kvaser does not support this preset bitrate: " + baud + ".");
      KvaserNative.Check(KvaserNative.canSetBusParams(handles[channel], bitrate, 0, 0, 0, 0, 0), "bitrate channel " + channel);
    }

    protected override void CloseNative()
    {
      // Every handle still gets bus-off and close even if some of these calls fail; after
      // clearing, only the last exception is rethrown.
      Exception failure = null;
      foreach (var handle in handles.Values)
      {
        try { KvaserNative.Check(KvaserNative.canBusOff(handle), "bus off"); } catch (Exception e) { failure = e; }
        try { KvaserNative.Check(KvaserNative.canClose(handle), "close"); } catch (Exception e) { failure = e; }
      }
      handles.Clear();
      if (failure != null) throw failure;
    }

    protected override void PollNative()
    {
      foreach (var pair in handles)
      {
        uint status; KvaserNative.Check(KvaserNative.canReadStatus(pair.Value, out status), "bus status");
        // Bus-off is reported as an exception before any frames are read from that channel.
        if ((status & KvaserNative.canSTAT_BUS_OFF) != 0) throw new InvalidOperationException("Kvaser channel " + pair.Key + " is bus-off. Check wiring, termination and bitrate, then reconnect.");
        // Reading at most 2048 frames per channel keeps one busy channel from holding the poll
        // indefinitely.
        for (var iteration = 0; iteration < 2048; iteration++)
        {
          var data = new byte[8]; int id; uint dlc, flags, timer;
          var result = KvaserNative.canRead(pair.Value, out id, data, out dlc, out flags, out timer);
          if (result == KvaserNative.canERR_NOMSG) break;
          KvaserNative.Check(result, "receive");
          // Frames matching the 0xFF20 mask count as one error, frames with 0x80 set are skipped,
          // and all others are published.
          if ((flags & 0xFF20u) != 0) AddErrors(1);
          else if ((flags & 0x80u) == 0)
          {
            // The receive buffer holds 8 bytes, so a larger DLC is counted as an error rather than
            // published.
            if (dlc > 8) { AddErrors(1); continue; }
            uint now;
            KvaserNative.Check(KvaserNative.canReadTimer(pair.Value, out now), "timestamp");
            // Unsigned milliseconds: a timer of 4980 read at 5000 dates the frame 20 ms ago; if
            // the timer is ahead, the wrap makes delta huge and the current time is used.
            var delta = now - timer;
            Publish(new CanFrame
            {
              Channel = pair.Key,
              Id = (uint)id,
              Extended = (flags & KvaserNative.canMSG_EXT) != 0,
              Remote = (flags & KvaserNative.canMSG_RTR) != 0,
              Transmitted = (flags & 0x10000040u) != 0,
              Data = (flags & KvaserNative.canMSG_RTR) != 0 ? new byte[0] : data.Take((int)dlc).ToArray(),
              Dlc = (int)dlc,
              HardwareMilliseconds = timer,
              Timestamp = delta < 60000 ? DateTime.Now.AddMilliseconds(-delta) : DateTime.Now
            });
          }
        }
      }
    }

    protected override void TransmitNative(CanFrame frame)
    {
      // Remote frames send their requested DLC with no payload, and data frames send the payload
      // length; an unopened channel makes the handle lookup throw.
      KvaserNative.Check(KvaserNative.canWrite(handles[frame.Channel], (int)frame.Id, frame.Data, (uint)(frame.Remote ? frame.Dlc : frame.Data.Length), (frame.Extended ? KvaserNative.canMSG_EXT : KvaserNative.canMSG_STD) | (frame.Remote ? KvaserNative.canMSG_RTR : 0)), "queue transmit");
    }
  }
}
