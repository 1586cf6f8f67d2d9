/*
 * Lists the CAN devices the IXXAT VCI device manager reports, wrapping each in an
 * ICanDevice_IXXAT_V3 named by its unique hardware ID with trailing NUL characters removed.
 */
using System;
using System.Collections.Generic;

using Ixxat.Vci4;
using Ixxat.Vci4.Bal.Can;

namespace CanCommunication
{
    public class ICanDevices_IXXAT_V3 : ICanDevices
    {
        public List<ICanDevice> ScanForDevices()
        {
            List<ICanDevice> returnlist = new List<ICanDevice>();

                foreach (IVciDevice obj in VciServer.Instance().DeviceManager.GetDeviceList())
                {
                    ICanDevice _dienst;
                    _dienst = new ICanDevice_IXXAT_V3();
                    _dienst.HardwareID = Convert.ToString(obj.UniqueHardwareId).TrimEnd('\0');
                    _dienst.DeviceFriendlyName = _dienst.HardwareID;
                    _dienst.DeviceDescription = "IXXAT " + obj.Description;

                    // Opening and at once disposing the bus access layer and socket 0 means a
                    // device that cannot open them throws out of the whole scan.
                    using (var bal = obj.OpenBusAccessLayer())
                    using (var socket = bal.OpenSocket(0, typeof(ICanSocket)))
                    {
                    }

                    returnlist.Add(_dienst);

                }
            

            return returnlist;

        }

    }
}
