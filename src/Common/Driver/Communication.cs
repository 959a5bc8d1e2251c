using System;
using System.Collections.Generic;

namespace Common.Driver
{
    public static class Communication
    {
        /// <summary>
        /// Every call here works on the single shared DeviceList instance.
        /// </summary>
        private static DeviceList devList = DeviceList.GetInstance();


        /// <summary>
        /// liste alle verfügbaren Geräte auf
        /// </summary>
        /// <param name="deviceList">Liste der Devices (als Rückgabe)</param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
        public static String ListDevices(out List<DeviceInfo> deviceList)
        {
            deviceList = null;
            String result = null;
            if (devList != null)
            {
                try
                {
                    devList.DoCheckPorts(null);
                    deviceList = devList.GetDeviceList();
                }
                catch (ProtocolException pe)
                {
                    result = pe.Message;
                }
                catch (Exception e)
                {
                    result = e.Message;
                }
            }
            else
                result = "Null DeviceList object!";
            return result;
        }

        /// <summary>
        /// Setze ob nur USB-Geräte gelistet werden sollen
        /// </summary>
        /// <param name="onlyUsb"></param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
        public static String SetOnlyUsb(bool onlyUsb)
        {
            String result = null;
            if (devList != null)
            {
                devList.SetCheckOnlyUsb(onlyUsb);
            }
            else
                result = "Null DeviceList object!";
            return result;
        }

        /// <summary>
        /// Send a command to a device
        /// </summary>
        /// <param name="devId"></param>
        /// <param name="cmd"></param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
        public static String SendCommand(String devId, ProtocolCommand cmd)
        {
            ProtocolMessage msg = null;
            return SendCommand(devId, cmd, ref msg);
        }

         /// <summary>
        /// Send a command to a device
        /// </summary>
        /// <param name="devId"></param>
        /// <param name="cmd"></param>
         /// <param name="msg">Message from the device for command (return). If "null", ignore device message</param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
       public static String SendCommand(String devId, ProtocolCommand cmd, ref ProtocolMessage msg)
        {
            String result = null;
            if (devList != null)
            {
                Device device = devList.GetDeviceByDeviceId(devId);
                if (device != null)
                {
                    try
                    {
                        // msg acts as a flag. A non-null msg on entry requests a reply and is
                        // replaced by it, while null sends the command without reading.
                        if (msg != null)
                            device.SendRead(cmd, out msg, 3);
                        else
                            device.Send(cmd);
                    }
                    catch (ProtocolException pe)
                    {
                        result = pe.Message;
                    }
                    catch (Exception e)
                    {
                        result = e.Message;
                    }
                }
                else 
                    result = "Error: Device with Id " + devId + " not found.";
            }
            else
                result = "Null DeviceList object!";
            return result;
       }

        /// <summary>
        /// Send RS232 data to a device
        /// </summary>
        /// <param name="devId"></param>
        /// <param name="cmd"></param>
        /// <param name="data"></param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
       public static String SendRs232Data(String devId, ProtocolCommand cmd, ProtocolCommand data)
        {
            String result = null;
            if (devList != null)
            {
                Device device = devList.GetDeviceByDeviceId(devId);
                if (device != null)
                {
                    try
                    {
                        device.SendRs232Data(cmd, data);
                    }
                    catch (ProtocolException pe)
                    {
                        result = pe.Message;
                    }
                    catch (Exception e)
                    {
                        result = e.Message;
                    }
                }
                else
                    result = "Error: Device with Id " + devId + " not found.";
            }
            else
                result = "Null DeviceList object!";
            return result;
        }

        /// <summary>
        /// Set isSystemCommand property value for a device
        /// </summary>
        /// <param name="devId"></param>
        /// <param name="isSystemCommand"></param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
        public static String SetSystemCommand(String devId, bool isSystemCommand)
        {
            String result = null;
            if (devList != null)
            {
                Device device = devList.GetDeviceByDeviceId(devId);
                if (device != null)
                {
                    device.SetSystemCommand(isSystemCommand);
                }
                else
                    result = "Null device object!";
            }
            else
                result = "Null DeviceList object!";
            return result;
        }

        /// <summary>
        /// Set baudrate for a device
        /// </summary>
        /// <param name="devId"></param>
        /// <param name="baudRate"></param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
        public static String SetBaudrate(String devId, int baudRate)
        {
            String result = null;
            if (devList != null)
            {
                Device device = devList.GetDeviceByDeviceId(devId);
                if (device != null)
                {
                    // Devices on the ProtocolSic protocol negotiate the rate themselves, and the
                    // baudRate argument is then ignored.
                    ProtocolSic protocolSic = device.GetProtocol() as ProtocolSic;

                    try
                    {
                        if (protocolSic != null)
                            protocolSic.AutoBaudRate(device);
                        else
                            device.SetBaudRate(baudRate);
                    }
                    catch (ProtocolException pe)
                    {
                        result = pe.Message;
                    }
                    catch (Exception e)
                    {
                        result = e.Message;
                    }
                }
                else
                    result = "Null device object!";
            }
            else
                result = "Null DeviceList object!";
            return result;
        }


        /// <summary>
        /// Close a device
        /// </summary>
        /// <param name="devId"></param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
        public static String Close(String devId)
        {
            String result = null;
            if (devList != null)
            {
                Device device = devList.GetDeviceByDeviceId(devId);
                if (device != null)
                {
                    device.CloseAll();
                }
                else
                    result = "Null device object!";
            }
            else
                result = "Null DeviceList object!";
            return result;
        }


        /// <summary>
        /// Close all devices
        /// </summary>
        public static void CloseAll()
        {
            if (devList != null)
                devList.CloseAll();
        }

        /// <summary>
        /// Start RS232 on a device
        /// </summary>
        /// <param name="devId"></param>
        /// <param name="isMicroWavescan"></param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
        public static String StartRs232(String devId, bool isMicroWavescan)
        {
            String result = null;
            if (devList != null)
            {
                if (devList.GetDeviceByDeviceId(devId) != null)
                {
                    // The port is switched to 115200 before the start command. Its third byte 0x01
                    // starts RS232 and 0x00 stops it, with the first byte chosen by
                    // isMicroWavescan.
                    Communication.SetBaudrate(devId, 115200);
                    ProtocolCommand cmd = new ProtocolCommand();
                    cmd.WriteByte((isMicroWavescan) ? (byte)0xF0 : (byte)0xE0);
                    cmd.WriteByte(0x71);
                    cmd.WriteByte(0x01);
                    result = Communication.SendCommand(devId, cmd);
                }
                else
                    result = "Null device object!";
            }
            else
                result = "Null DeviceList object!";
            return result;
        }

        /// <summary>
        /// Stop RS232 on a device
        /// </summary>
        /// <param name="devId"></param>
        /// <param name="isMicroWavescan"></param>
        /// <returns>Fehlertext oder null, falls kein Fehler</returns>
        public static String StopRs232(String devId, bool isMicroWavescan)
        {
            String result = null;

            if (devList != null)
            {
                if (devList.GetDeviceByDeviceId(devId) != null)
                {
                    ProtocolCommand cmd = new ProtocolCommand();
                    cmd.WriteByte((isMicroWavescan) ? (byte)0xF0 : (byte)0xE0);
                    cmd.WriteByte(0x71);
                    cmd.WriteByte(0x00);
                    // Stopping goes through the framed RS232 handshake path, not plain
                    // SendCommand.
                    result = Communication.SendRs232Data(devId, cmd, null);
                }
                else
                    result = "Null device object!";
            }
            else
                result = "Null DeviceList object!";
            return result;
        }

    }
}
