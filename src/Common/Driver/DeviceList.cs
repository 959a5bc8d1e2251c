/*
 * Keeps one shared map of serial ports, built from FTDI USB devices, the registry's serial port
 * list or, failing that, an open test of COM1 to COM9. A search then opens the idle ports and
 * picks a protocol for each. The protocol comes from its default name or from probing the port: a
 * probe packet is sent, followed by repeated RTS bytes, and the reply is classified by its first
 * byte or by a length, magic number and CRC header. It reads each device's Info through the chosen
 * protocol and closes the ports again. Callers then query the map by port presence, instrument or
 * serial number.
 */
namespace Common.Driver
{
	using Microsoft.Win32;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;

	public class DeviceList
	{
		private static DeviceList _instance;

		private bool _checkOnlyUsb;

		/// <summary>
		/// Only the constructor assigns this, setting it to true. Every search therefore reloads
		/// all ports and reassigns protocols.
		/// </summary>
		private static bool _allPorts;

		/// <summary>
		/// Keyed by COM port number, so Values are in ascending port order. A port holds at most
		/// one Device, and a USB device added first keeps its slot when the registry lists the same
		/// port.
		/// </summary>
		private SortedList<int, Device> deviceList;

		public event DeviceList.SearchDelegat SearchEnded;

		private DeviceList()
		{
			this._checkOnlyUsb = false;
			_allPorts = true;
			this.deviceList = new SortedList<int, Device>();
		}

		/// <summary>
		/// Creates the single shared instance on first call.
		/// </summary>
		public static DeviceList GetInstance()
		{
			if (_instance == null)
			{
				_instance = new DeviceList();
			}
			return _instance;
		}

		public Device FindDevice(int serialNo)
		{
			Device result;
			if (!deviceList.ContainsKey(serialNo))
			{
				result = null;
			}
			else
			{
				result = deviceList[serialNo];
			}
			return result;
		}

		public void Clear()
		{
			deviceList.Clear();
		}

		public void SetCheckOnlyUsb(bool value)
		{
			this._checkOnlyUsb = value;
		}

		public void LoadDevices(bool reloadUsbPorts)
		{
			// Rebuilds the map from scratch. USB ports are loaded first, and only when
			// reloadUsbPorts is set. Registry ports follow unless only USB is checked.
			deviceList.Clear();
			
			List<UsbDevice> usbList = new List<UsbDevice>();
			if (reloadUsbPorts)
			{
				usbList = FTDIDeviceList.LoadDevices();
			}
			foreach (UsbDevice usb in usbList)
			{
				int usbPortNr = usb.GetComPortNumber();
				if (usbPortNr > 0)
				{
					Device dev = null;
					if (!deviceList.ContainsKey(usbPortNr))
					{
						deviceList.Add(usbPortNr, usb);
					}
					else
					{
						dev = deviceList[usbPortNr];
					}
					if (dev != null)
					{
                        dev.SetExistsOnPC(true);
                    }
				}
			}
			bool registryReadOk = false;
			if (!this._checkOnlyUsb)
			{
				try
				{
					RegistryKey key = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM", RegistryKeyPermissionCheck.ReadSubTree);
					if (key != null)
					{
						foreach (string name in key.GetValueNames())
						{
							string value = (string)key.GetValue(name, string.Empty);
							if (string.IsNullOrEmpty(value) == false)
							{
								// A registry value such as "COM3" maps to key 3. A value that is
								// not "COM" followed by digits makes Convert.ToInt32 throw, which
								// skips the rest of the list and leaves registryReadOk false.
								int comportNr = Convert.ToInt32(value.Replace("COM", ""));
								if (comportNr > 0)
								{
									Device dev = null;
									if (!deviceList.ContainsKey(comportNr))
									{
										dev = new ComDevice(value, 9600);
										deviceList.Add(comportNr, dev);
									}
									else
									{
										dev = deviceList[comportNr];
									}
									dev.SetExistsOnPC(true);
								}
							}
						}
						registryReadOk = true;
						key.Close();
					}
				}
				catch
				{
				}
				// Used when the registry could not be read: each of COM1 to COM9 not already in
				// the map is opened and DTR is pulsed. Only ports that open without an exception
				// are added.
				if (!registryReadOk)
				{
					for (int i = 1; i <= 9; i++)
					{
						if (!deviceList.ContainsKey(i))
						{
							ComDevice cd = new ComDevice("COM" + i, 9600);
							try
							{
								cd.Open();
								cd.SetDTR(true);
								cd.SetDTR(false);
								cd.Close();
								deviceList.Add(i, cd);
								cd.SetExistsOnPC(true);
							}
							catch
							{
								cd.Close();
							}
						}
					}
				}
			}
			// Raised after every load, including when only USB ports were checked.
			if (this.SearchEnded != null)
			{
				this.SearchEnded();
			}
		}

		public void DoCheckPorts(Device checkDevice)
		{
			// A single device gets a second full pass when the first pass found no protocol. With
			// null, every idle port is checked once.
			if (checkDevice != null)
			{
				DoCheckPortsExecute(checkDevice);
				if (checkDevice.GetProtocol() == null)
				{
					DoCheckPortsExecute(checkDevice);
					return;
				}
			}
            else
            {
				DoCheckPortsExecute(null);
			}

        }
		private void DoCheckPortsExecute(Device checkDevice)
		{
			byte[] probeBytes = new byte[]
			{
				4,
				0,
				0,
				0,
				0,
				0,
				161,
				6
			};
			ProtocolCommand packetOthers = new ProtocolCommand();
			packetOthers.WriteBytes(probeBytes, 8);
			ProtocolCommand packetProbe_ENQ = new ProtocolCommand();
			packetProbe_ENQ.WriteByte(ProtocolSic.RTS);
			try
			{
				int i = this.deviceList.Count;
				bool comOpen = false;
				List<Device> searchDeviceList = new List<Device>();
				List<Device> searchDeviceList2 = new List<Device>();
				// Walks back from the last entry until a connected port is found. The port list is
				// reloaded only when none is connected, so an open connection keeps its entry.
				while (i > 0 && !comOpen)
				{
					i--;
					comOpen = this.deviceList.Values[i].IsConnected();
				}
				if (!comOpen)
				{
					LoadDevices(_allPorts);
				}
				for (int index = 0; index < this.deviceList.Values.Count; index++)
				{
					Device dev = this.deviceList.Values[index];
				
					if (dev.GetExistsOnPC())
					{
						if (!dev.IsConnected())
						{
							if (checkDevice == null || checkDevice == dev)
							{
								searchDeviceList.Add(dev);
								// Because _allPorts is true, the protocol is reset from
								// DefaultProtocolName on every search. Devices with neither named
								// protocol go to searchDeviceList2 to be identified by probing.
								if (dev.GetProtocol() == null || _allPorts)
								{
									if (dev.DefaultProtocolName == ("LORVENEX I"))
									{
										dev.SetProtocol(new ProtocolSic());
									}
									else if(dev.DefaultProtocolName == ("LORVENEX II"))
									{
										dev.SetProtocol(new ProtocolMac());
									}
									else
									{
										dev.SetProtocol(null);
										searchDeviceList2.Add(dev);
									}
								}
							}
						}
					}
				}
				
				
				// Each candidate is opened with its buffer cleared and DTR raised, and gets a 6000
				// ms search window. A device-not-found or not-opened error marks the port as
				// absent from the PC.
				for (int index = 0; index < searchDeviceList.Count; index++)
				{
					Device dev = searchDeviceList[index];
					try
					{
						dev._Open();
						dev.ClearBuffer();
						dev.SetDTR(true);
						dev.StartSearchTimer(6000);
					}
					catch (Exception searchError)
					{
						if (searchError is DeviceError)
						{
							int errorNumber = (searchError as DeviceError).ErrorNumber;
							if (errorNumber == DeviceError.ICE_FT_DEVICE_NOT_FOUND || errorNumber == DeviceError.ICE_FT_DEVICE_NOT_OPENED)
							{
								dev.SetExistsOnPC(false);
							}
						}
					}
				}
				for (int index = 0; index < searchDeviceList2.Count; index++)
				{
					Device dev = searchDeviceList2[index];
					try
					{
						dev._Send(packetOthers.GetBytes());
						dev.StartSearchTimer(6000);
					}
					catch
					{
					}
				}
				int msWaitResponse = 100;
				bool ready;
				// Polls every 100 ms. Each probed device still inside its window gets one RTS
				// byte, and pending received data restarts its window at 100 ms. The loop ends
				// once every window has expired, which is after about 6000 ms for a device that
				// never answers.
				do
				{
					ready = true;
					for (int index = 0; index < searchDeviceList2.Count; index++)
					{
						Device dev = searchDeviceList2[index];
						try
						{
							if (!dev.GetSearchTimeOut())
							{
								dev._Send(packetProbe_ENQ.GetBytes());
								if (dev.CountRX() > 0)
								{
									dev.StartSearchTimer(msWaitResponse);
								}
							}
							ready = (ready && dev.GetSearchTimeOut());
						}
						catch
						{
						}
					}
					Thread.Sleep(msWaitResponse);
				}
				while (!ready);

				for (int index = 0; index < searchDeviceList2.Count; index++)
				{
					Device dev = searchDeviceList2[index];
					try
					{
						if (dev.GetProtocol() == null && dev.CountRX() > 0)
						{
							List<byte> list = new List<byte>();
							byte[] chunk;
							int bytesRead;
							// Drains the receive buffer in chunks until a read returns no bytes.
							do
							{
								bytesRead = 0;
								int cntRX = dev.CountRX();
								if (cntRX > 0)
								{
									chunk = new byte[cntRX];
									dev._Read(chunk, out bytesRead, true);
									list.AddRange(chunk);
								}
							}
							while (bytesRead > 0);
							int count = list.Count;
							byte firstByte = list[0];
							// A first byte of NAK, 15 or ACK selects ProtocolSic. A 0 first byte is
							// checked again by sending RTS, waiting 50 ms and reading one more
							// byte.
							if (firstByte == ProtocolSic.NAK || firstByte == 15 || firstByte == ProtocolSic.ACK || firstByte == 0)
							{
								if (firstByte == 0)
								{
									dev._Send(new byte[]
									{
										ProtocolSic.RTS
									});
									Thread.Sleep(50);
									if (dev.CountRX() > 0)
									{
										if (!dev.Readbyte(out firstByte))
										{
											firstByte = 0;
										}
									}
								}
								if (firstByte == ProtocolSic.NAK || firstByte == 15 || firstByte == ProtocolSic.ACK)
								{
									dev.SetProtocol(new ProtocolSic());
								}
							}
							// Header check: a 4-byte length at offset 0, a 2-byte block count at 4
							// and a 4-byte magic number at 6. For example, a length of 20 needs at
							// least 24 bytes; the CRC is then read from bytes 22–23 and computed
							// over bytes 0–21. A shorter reply forces the magic check to fail.
							if (dev.GetProtocol() == null && count >= 12)
							{
								byte[] reply = list.ToArray();
								int pos = 0;
								uint length = ProtocolBitConverter.ToUInt32(reply, pos);
								pos += 4;
								ushort CompleteBlockCount = ProtocolBitConverter.ToUInt16(reply, pos);
								pos += 2;
								uint magicNumber = ProtocolBitConverter.ToUInt32(reply, pos);
								uint CRC = 0u;
								uint calcCRC = 0u;
								if (reply.Length >= length + 4)
								{
									pos = (int)length + 2;
									CRC = ProtocolBitConverter.ToUInt16(reply, pos);
									calcCRC = ProtocolBase.calc_CRC_16(reply, (int)length + 2, calcCRC);
								}
								else
								{
									magicNumber = uint.MaxValue;
								}
								if (calcCRC == CRC && magicNumber == 201392127u)
								{
									//Mac found
									dev.SetProtocol(new ProtocolMac());
								}
								else
								{
									dev.SetProtocol(null);
								}
							}
						}
					}
					catch
					{
					}
				}

				// Check Info

				for (int index = 0; index < searchDeviceList.Count; index++)
				{
					Device dev = searchDeviceList[index];
					try
					{

						// Read errors become a ProtocolException, which the outer catch swallows.
						// The device then keeps its cleared Info, and its Name is not updated.
						try
						{
							dev.Info.Clear();
							if (dev.GetProtocol() != null)
							{
								dev.GetProtocol().ReadInfo(dev);
							}
						}

						catch (Exception readError)
						{
							DeviceError readDevError = readError as DeviceError;
							throw new ProtocolException(readDevError != null ? readDevError.ErrorMessage : readError.Message);
						}

						dev.Name = dev.Info.Name;
					}
					catch
					{
					}
				}
				// Lowering DTR and closing are guarded separately, so a failing DTR call still
				// lets the port close.
				for (int index = 0; index < searchDeviceList.Count; index++)
				{
					Device dev = searchDeviceList[index];
					try
					{
						dev.SetDTR(false);
					}
					catch
					{
					}
					try
					{
						dev._Close();
					}
					catch
					{
					}
				}
			}
			catch
			{
			}

		}
		/// <summary>
		/// Returns the Info of ports present on the PC that report an instrument.
		/// </summary>
		public List<DeviceInfo> GetDeviceList()
		{
			List<DeviceInfo> list = new List<DeviceInfo>();
			list.AddRange(from p in this.deviceList.Values
						  where p.GetExistsOnPC() && p.HasInstrument()
						  select p.Info);
			return list;
		}

		/// <summary>
		/// Compares trimmed serial numbers and returns the match on the lowest port, or null if
		/// none matches.
		/// </summary>
		public Device GetDeviceByDeviceId(string devId)
		{
			return (from p in deviceList.Values
					where p.Info.SerialNr.Trim() == devId.Trim()
					select p).FirstOrDefault();
		}

		public void CloseAll()
		{
			foreach (Device dev in deviceList.Values)
			{
				dev._Close();
			}

		}

		public delegate void SearchDelegat();
	}
}
