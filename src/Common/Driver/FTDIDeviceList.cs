/*
 * Enumerates FTDI USB devices through the FTD2XX library and turns each one that reports a COM
 * port into a UsbDevice bound to a ComDevice for that port. Any exception ends the scan and
 * returns the devices found so far.
 */
namespace Common.Driver
{
	using FTD2XX_NET;
	using System.Collections.Generic;

	public class FTDIDeviceList
	{
		private static FTDI dll;

		public static FTDIDeviceList instance;

		public static FTDIDeviceList GetInstance()
		{
			if (instance == null)
			{
				instance = new FTDIDeviceList();
			}
			return instance;
		}

		private FTDIDeviceList()
		{
            dll = new FTDI();
			dll.Rescan();
		}

		public static List<UsbDevice> LoadDevices()
		{
			List<UsbDevice> list = new List<UsbDevice>();
			try
			{
                if (dll == null)
                {
					dll = new FTDI();
                }
				if (dll != null)
				{
					// Room for 20 device nodes. Each non-null node is opened by index only long
					// enough to read its COM port name, then closed.
					FTDI.FT_DEVICE_INFO_NODE[] nodes = new FTDI.FT_DEVICE_INFO_NODE[20];
					if (dll.GetDeviceList(nodes) == FTDI.FT_STATUS.FT_OK)
					{
						uint i;
						for (i = 0u; i < nodes.Length; i += 1u)
						{
							FTDI.FT_DEVICE_INFO_NODE node = nodes[i];
							if (node != null)
							{
								if (dll.OpenByIndex(i) == FTDI.FT_STATUS.FT_OK)
								{
									string comPort;
									if (dll.GetCOMPort(out comPort) == FTDI.FT_STATUS.FT_OK)
									{
										UsbDevice item = new UsbDevice(node);
										item.SetExistsOnPC(true);
										item.SetPortConnected(new ComDevice(comPort));
										list.Add(item);
									}
									dll.Close();
								}
							}
						}
					}
				}
			}
			catch
			{
			}
			return list;
		}
	}
}
