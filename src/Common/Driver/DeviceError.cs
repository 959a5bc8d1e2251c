/*
 * Defines the numeric status codes the driver raises and turns a caller's text plus one of those
 * codes into one readable message. The constructor stores the code and picks a short fixed phrase
 * for it in a switch. It then builds ErrorMessage from the text, the code in decimal and hex, and
 * that phrase. The port search in DeviceList reads ErrorNumber to decide what to do with a port
 * and reads ErrorMessage to report the failure.
 */
namespace Common.Driver
{
	using System;

	/// <summary>
	/// Exception carrying a numeric error code and a formatted message. The text is kept in
	/// ErrorMessage; the base Exception message is never set, so callers must read ErrorMessage.
	/// </summary>
	public class DeviceError : Exception
	{
		/// <summary>
		/// ICE_None and ICE_Ok share the value 0, so both select the branch that returns errText
		/// unchanged.
		/// </summary>
		public const int ICE_None = 0;
		/// <summary>
		/// Neither zero-valued constant appears as a switch case, so sharing the value causes no
		/// duplicate-case conflict; a case label for both would not compile.
		/// </summary>
		public const int ICE_Ok = 0;
		public const int ICE_MORE_DATA = 1;
		public const int ICE_PARAMS = 2;
		public const int ICE_MORE_SPACE_NEEDED = 3;
		/// <summary>
		/// Codes fall into bands: 200s general, 300s instrument replies, 500s and 700s serial-link
		/// handshakes, 1001-1017 USB driver status, 2050s library and file problems.
		/// </summary>
		public const int ICE_TIMEOUT = 200;
		public const int ICE_INVALID_LENGTH = 202;
		public const int ICE_WRONG_INST = 204;
		public const int ICE_NODATAREAD = 205;
		public const int ICE_COMOPEN = 257;
		public const int ICE_NOINSTR = 258;
		public const int ICE_WRONG_PROTOCOL = 300;
		public const int ICE_Inst_ErrCmdNot = 301;
		public const int ICE_Inst_ErrParameter = 302;
		public const int ICE_Inst_ErrCmdInvalid = 303;
		public const int ICE_Inst_ErrCRC = 304;
		public const int ICE_Inst_ErrBlkCalibration = 305;
		public const int ICE_Inst_ErrMemoryFull = 306;

		public const int ICE_Inst_Err_MAX_NUMBER_REACHED = 307;

		public const int ICE_Inst_BErrCanNotDeleted = 308;

		public const int ICE_Inst_ErrKennung = 310;
		public const int ICE_Inst_Communication = 311;
		public const int ICE_TIMEOUT_WRITE = 513;
		public const int ICE_SIC_NO_ACK = 514;
		public const int ICE_SIC_NAK = 515;

		public const int ICE_SIC_RESPONSE = 516;
		public const int ICE_SIC_NO_RTS = 769;
		public const int ICE_SIC_NO_SOH = 770;
		public const int ICE_SIC_NO_STX = 771;
		public const int ICE_SIC_NO_CMD = 772;
		public const int ICE_CRC = 773;
		public const int ICE_FT_INVALID_HANDLE = 1001;
		/// <summary>
		/// When opening a port raises either of these two codes, DeviceList's port search marks
		/// that port as no longer present on the PC; any other code leaves the port listed.
		/// </summary>
		public const int ICE_FT_DEVICE_NOT_FOUND = 1002;
		public const int ICE_FT_DEVICE_NOT_OPENED = 1003;
		public const int ICE_FT_IO_ERROR = 1004;
		public const int ICE_FT_INSUFFICIENT_RESOURCES = 1005;
		public const int ICE_FT_INVALID_PARAMETER = 1006;
		public const int ICE_FT_INVALID_BAUD_RATE = 1007;
		public const int ICE_FT_DEVICE_NOT_OPENED_FOR_ERASE = 1008;
		public const int ICE_FT_DEVICE_NOT_OPENED_FOR_WRITE = 1009;
		public const int ICE_FT_FAILED_TO_WRITE_DEVICE = 1010;
		public const int ICE_FT_EEPROM_READ_FAILED = 1011;
		public const int ICE_FT_EEPROM_WRITE_FAILED = 1012;
		public const int ICE_FT_EEPROM_ERASE_FAILED = 1013;
		public const int ICE_FT_EEPROM_NOT_PRESENT = 1014;
		public const int ICE_FT_EEPROM_NOT_PROGRAMMED = 1015;
		public const int ICE_FT_INVALID_ARGS = 1016;
		public const int ICE_FT_OTHER_ERROR = 1017;
		public const int ICE_NO_LIB_LOAD_SIC = 2050;
		public const int ICE_NO_LIB_LOAD_FTDI = 2051;
		public const int ICE_FILE_NOT_FOUND = 2052;
		public const int ICE_WRONG_FILE = 2053;
		public const int ICE_PATH_NOT_FOUND = 2054;
		public const int ICE_WRONG_FILE_VERSION = 2055;
		/// <summary>
		/// A code added here gets only the empty detail until a matching case is added to the
		/// constructor's switch.
		/// </summary>
		public const int ICE_UNSUPPORTED_CPU_ARCHITECTURE = 2056;

		/// <summary>
		/// Set only in the constructor. DeviceList passes this text, not Exception.Message, into
		/// the ProtocolException it throws when reading instrument info fails.
		/// </summary>
		public string ErrorMessage { get; private set; }

		public int ErrorNumber { get; private set; }

		/// <summary>
		/// No range check is made on errorNumber, so any int is accepted. A negative code prints
		/// its hex as two's complement, e.g. -1 gives "(FFFFFFFF)". With code 0 and a null errText,
		/// ErrorMessage ends up null.
		/// </summary>
		public DeviceError(string errText, int errorNumber)
		{
			// Codes without a case below, such as 1, 2, 3, 205, 306-308, 311, 514, 516, 772, 2050,
			// keep an empty detail.
			string detail = "";
			// The switch reads this property right after it is assigned, so it sees the same value
			// as the errorNumber parameter used in the format call.
			this.ErrorNumber = errorNumber;
			// There is no default branch. An unmatched code keeps the empty detail, so the message
			// ends with the two separator spaces after the hex value.
			switch (this.ErrorNumber)
			{
				// Each FT status code from 1001 to 1017 has its own case here. Case order has no
				// effect because every label is a distinct constant.
				case ICE_FT_INVALID_HANDLE:
					detail = "Invalid Handle...";
					break;
				case ICE_FT_DEVICE_NOT_FOUND:
					detail = "Device Not Found....";
					break;
				case ICE_FT_DEVICE_NOT_OPENED:
					detail = "Device Not Opened...";
					break;
				case ICE_FT_IO_ERROR:
					detail = "General IO Error...";
					break;
				case ICE_FT_INSUFFICIENT_RESOURCES:
					detail = "Insufficient Resources...";
					break;
				case ICE_FT_INVALID_PARAMETER:
					detail = "Invalid Parameter ...";
					break;
				case ICE_FT_INVALID_BAUD_RATE:
					detail = "Invalid baud rate ...";
					break;
				case ICE_FT_DEVICE_NOT_OPENED_FOR_ERASE:
					detail = "Device not opened for erase ...";
					break;
				case ICE_FT_DEVICE_NOT_OPENED_FOR_WRITE:
					detail = "Device not opened for write ...";
					break;
				case ICE_FT_FAILED_TO_WRITE_DEVICE:
					detail = "Failed to write device ...";
					break;
				case ICE_FT_EEPROM_READ_FAILED:
					detail = "EEPROM read failed ...";
					break;
				case ICE_FT_EEPROM_WRITE_FAILED:
					detail = "EEPROM write failed ...";
					break;
				case ICE_FT_EEPROM_ERASE_FAILED:
					detail = "EEPROM erase failed ...";
					break;
				case ICE_FT_EEPROM_NOT_PRESENT:
					detail = "EEPROM not present ...";
					break;
				case ICE_FT_EEPROM_NOT_PROGRAMMED:
					detail = "EEPROM not programmed...";
					break;
				case ICE_FT_INVALID_ARGS:
					detail = "Invalid args ...";
					break;
				case ICE_FT_OTHER_ERROR:
					detail = "Other error..";
					break;
				case ICE_TIMEOUT:
					detail = "Timeout ...";
					break;
				// ICE_TIMEOUT and ICE_TIMEOUT_WRITE share this phrase, so only the number tells
				// them apart: 200 shows as (C8) and 513 as (201).
				case ICE_TIMEOUT_WRITE:
					detail = "Timeout ...";
					break;
				case ICE_NO_LIB_LOAD_FTDI:
					detail = "Cannot load library ftd2xx.dll";
					break;
				case ICE_INVALID_LENGTH:
					detail = "Invalid length ...";
					break;
				case ICE_Inst_ErrCmdNot:
					detail = "Invalid command (not allowed)";
					break;
				case ICE_Inst_ErrParameter:
					detail = "Command not implemented";
					break;
				case ICE_Inst_ErrCmdInvalid:
					detail = "Command parameter invalid";
					break;
				case ICE_Inst_ErrCRC:
					detail = "CRC checksum error";
					break;
				case ICE_Inst_ErrKennung:
					detail = "Wrong ID";
					break;
				case ICE_COMOPEN:
					detail = "Cannot open port";
					break;
				case ICE_NOINSTR:
					detail = "No instruments have been detected";
					break;
				case ICE_SIC_NAK:
					detail = "Received a NegativeACKnowledge";
					break;
				case ICE_SIC_NO_RTS:
					detail = "Didn't receive an expected RTS";
					break;
				case ICE_SIC_NO_SOH:
					detail = "Didn't receive an expected SOH";
					break;
				case ICE_SIC_NO_STX:
					detail = "Didn't receive an expected STX";
					break;
				// Same phrase as ICE_Inst_ErrCRC; the number, 304 (130) or 773 (305), shows which
				// band raised the error.
				case ICE_CRC:
					detail = "CRC checksum error";
					break;
				case ICE_WRONG_INST:
					detail = "Wrong instrument is attached";
					break;
				case ICE_WRONG_PROTOCOL:
					detail = "Wrong protocol";
					break;
				case ICE_FILE_NOT_FOUND:
					detail = "File not found";
					break;
				case ICE_WRONG_FILE:
					detail = "Wrong file";
					break;
				case ICE_PATH_NOT_FOUND:
					detail = "Path not found";
					break;
				case ICE_WRONG_FILE_VERSION:
					detail = "Wrong file version";
					break;
				case ICE_UNSUPPORTED_CPU_ARCHITECTURE:
					detail = "Unsupported CPU architecture";
					// The last case; for example, code 2056 with text "Init" gives "Init - Error
					// number: 2056  (808)  Unsupported CPU architecture".
					break;
			}

			// A code of 0 yields errText alone. Otherwise the number appears in decimal and hex,
			// e.g. 258 gives "... Error number: 258  (102)  No instruments have been detected".
			this.ErrorMessage = this.ErrorNumber == 0
				? errText
				: string.Format("{0} - Error number: {1}  ({2:X})  {3}", errText, errorNumber, errorNumber, detail);
		}
	}
}
