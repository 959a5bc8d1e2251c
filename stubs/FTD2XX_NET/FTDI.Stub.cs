// Stand-in for FTDI's D2XX driver (ftd2xx.dll), which this machine lacks: the rest of the partial
// class FTDI, with only the members that Common.Driver calls. It reports as adapters the entries of
// the environment variable FTD2XX_ADAPTERS, "COMn=Description" separated by ';'; unset, none.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public partial class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            internal string PortName;
        }

        private List<FT_DEVICE_INFO_NODE> adapters = new List<FT_DEVICE_INFO_NODE>();
        private int openIndex = -1;

        public FTDI()
        {
            Rescan();
        }

        public FT_STATUS Rescan()
        {
            adapters.Clear();
            string setting = Environment.GetEnvironmentVariable("FTD2XX_ADAPTERS") ?? "";
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(new[] { '=' }, 2);
                adapters.Add(new FT_DEVICE_INFO_NODE { PortName = parts[0].Trim(), Description = parts.Length > 1 ? parts[1] : "" });
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            Rescan();
            if (devicelist.Length < adapters.Count)
                return FT_STATUS.FT_INSUFFICIENT_RESOURCES;
            adapters.CopyTo(devicelist);
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// This only records the index and claims no device. The real driver opens a handle and
        /// fails for an adapter already in use.
        /// </summary>
        public FT_STATUS OpenByIndex(uint index)
        {
            if (index >= adapters.Count)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            openIndex = (int)index;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = openIndex < 0 ? "" : adapters[openIndex].PortName;
            return openIndex < 0 ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            openIndex = -1;
            return FT_STATUS.FT_OK;
        }
    }
}
