// Stand-in for FTD2XX_NET, FTDI's USB driver wrapper (a device library that no registry serves here).
// It stands for a PC with one U2004 and one U1713-11 attached, each at its own location with its own
// serial number and COM port; the vendor's FTD2XX_NET.dll replaces it on a bench PC.
using System;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint LocId;
            public string Description;
            public string SerialNumber;
        }

        // The attached devices, and the COM port that each one reports once it is open.
        private static readonly FT_DEVICE_INFO_NODE[] attached =
        {
            new FT_DEVICE_INFO_NODE() { LocId = 0x1011, Description = "U2004 Arinc 429 Server", SerialNumber = "FTU2004A" },
            new FT_DEVICE_INFO_NODE() { LocId = 0x1012, Description = "U1713-11 Stimulation Board", SerialNumber = "FTU1713A" }
        };
        private static readonly string[] comPorts = { "COM3", "COM4" };

        private int openDevice = -1;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)attached.Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            for (int i = 0; i < devicelist.Length && i < attached.Length; i++)
                devicelist[i] = attached[i];
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            openDevice = Array.FindIndex(attached, node => node.LocId == location);
            return openDevice >= 0 ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = openDevice >= 0 ? comPorts[openDevice] : "";
            return openDevice >= 0 ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Close()
        {
            openDevice = -1;
            return FT_STATUS.FT_OK;
        }
    }
}
