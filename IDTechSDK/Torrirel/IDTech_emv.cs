/*
 * Sends EMV configuration commands to the reader and maps each reply to a RETURN_CODE: the
 * terminal ID and kernel queries, and removal of application data, CAPKs, CRLs, terminal data and
 * the transaction amount log. Each command method follows one pattern. Buffer sizes, reply
 * indexes, expected bytes and error codes come from ConstantTable, the command goes through
 * IDTechComm.sendCommand, and a failed send status is returned unchanged. Several removal methods
 * share one reply check that moves a status offset according to marker bytes and passes a non-zero
 * status to Common.getIDGError. emvStart is shared with the transaction methods in the other part
 * of this class.
 */
using Embedded;
using IDTechSDK;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
namespace Torrirel
{
	internal partial class IDTech_emv
	{
		private static int tempCounter;
		/// <summary>
		/// Set by emv_startTransaction and emv_activateTransaction when their command is sent
		/// successfully.
		/// </summary>
		private static DateTime emvStart;
		/// <summary>
		/// Reads the product name and file version from the executing assembly's file metadata and
		/// formats them with a StringTable template.
		/// </summary>
		public static string DLL_Version()
		{
			string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
			string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
			return string.Format(StringTable.GetString(1), productName, fileVersion);
		}
		public static RETURN_CODE emv_getTerminalID(ref string response)
		{
			byte[] reply = new byte[ConstantTable.GetInt32(0)];
			byte[] command = new byte[ConstantTable.GetInt32(4)];
			if (command.Length < ConstantTable.GetInt32(8))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(12);
			}
			// reply is passed by ref, so each length and index check below reads whatever array
			// sendCommand leaves in it. The send flag is true for any non-zero ConstantTable
			// value.
			RETURN_CODE rt = IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(16) != 0, "");
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			// On the expected marker byte with a long enough reply, one reply byte gives the
			// terminal ID length. That many bytes from a fixed offset are decoded as UTF-8 into
			// response.
			if (reply[ConstantTable.GetInt32(20)] == ConstantTable.GetInt32(24) && reply.Length >= ConstantTable.GetInt32(28))
			{
				byte[] terminalID = new byte[reply[ConstantTable.GetInt32(68)]];
				Array.Copy(reply, ConstantTable.GetInt32(72), terminalID, ConstantTable.GetInt32(76), terminalID.Length);
				response = Encoding.UTF8.GetString(terminalID);
			}
			else
			{
				// Otherwise the reply must have one of three accepted lengths and a matching
				// marker byte. Failing either check gives the same fixed code.
				if (reply.Length != ConstantTable.GetInt32(32) && reply.Length != ConstantTable.GetInt32(36) && reply.Length != ConstantTable.GetInt32(40))
				{
					return (RETURN_CODE)ConstantTable.GetInt32(64);
				}
				if (reply[ConstantTable.GetInt32(44)] != ConstantTable.GetInt32(48))
				{
					return (RETURN_CODE)ConstantTable.GetInt32(64);
				}
				// The returned code is built from two reply bytes: the first is shifted left by a
				// ConstantTable amount and added to the second.
				return (RETURN_CODE)((reply[ConstantTable.GetInt32(52)] << ConstantTable.GetInt32(56)) + reply[ConstantTable.GetInt32(60)]);
			}
			return rt;
		}
		/// <summary>
		/// Kernel check value, configuration check value and kernel version each return the
		/// sendCommand status directly, with no reply parsing.
		/// </summary>
		public static RETURN_CODE emv_getEMVKernelCheckValue(ref string response)
		{
			byte[] reply = new byte[ConstantTable.GetInt32(80)];
			byte[] command = new byte[ConstantTable.GetInt32(84)];
			if (command.Length < ConstantTable.GetInt32(88))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(92);
			}
			return IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(96) != 0, "");
		}
		public static RETURN_CODE emv_getEMVConfigurationCheckValue(ref string response)
		{
			byte[] reply = new byte[ConstantTable.GetInt32(100)];
			byte[] command = new byte[ConstantTable.GetInt32(104)];
			if (command.Length < ConstantTable.GetInt32(108))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(112);
			}
			return IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(116) != 0, "");
		}
		public static RETURN_CODE emv_getEMVKernelVersion(ref string response)
		{
			byte[] reply = new byte[ConstantTable.GetInt32(120)];
			byte[] command = new byte[ConstantTable.GetInt32(124)];
			if (command.Length < ConstantTable.GetInt32(128))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(132);
			}
			return IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(136) != 0, "");
		}
		/// <summary>
		/// Returns early on a null or empty AID. Otherwise it builds the payload from StringTable
		/// text around the AID length and the AID's hex, then wraps it with grsiP2Command using
		/// fixed command bytes.
		/// </summary>
		private static RETURN_CODE ctls_removeApplicationData(byte[] AID)
		{
			if (AID == null)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(140);
			}
			if (AID.Length == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(144);
			}
			byte[] reply = new byte[ConstantTable.GetInt32(148)];
			byte nP = (byte)ConstantTable.GetInt32(156);
			byte nC = (byte)ConstantTable.GetInt32(160);
			string inputCommand = StringTable.GetString(38) + AID.Length.ToString(StringTable.GetString(47)) + Common.getHexStringFromBytes(AID) + StringTable.GetString(52);
			byte[] command = Common.grsiP2Command(nP, nC, Common.getByteArray(inputCommand));
			if (command.Length < ConstantTable.GetInt32(164))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(168);
			}
			RETURN_CODE rt = IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(172) != 0, "");
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			// A reply of one exact length with a zero byte at a fixed index maps to a fixed code
			// before any status parsing.
			if (reply.Length == ConstantTable.GetInt32(176) && reply[ConstantTable.GetInt32(180)] == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(184);
			}
			// The status index starts at a base offset and moves when either of two reply bytes
			// matches its marker, so the status byte is read from one of two positions.
			int offset = ConstantTable.GetInt32(188);
			if (reply.Length > ConstantTable.GetInt32(192) && (reply[ConstantTable.GetInt32(196)] == ConstantTable.GetInt32(200) || reply[ConstantTable.GetInt32(204)] == ConstantTable.GetInt32(208)))
			{
				offset = ConstantTable.GetInt32(212);
			}
			// A non-zero status byte is passed to getIDGError together with a byte from a fixed
			// index. A zero status keeps the send result.
			if (reply != null && reply.Length > ConstantTable.GetInt32(216) && reply[ConstantTable.GetInt32(220) + offset] != 0)
			{
				return Common.getIDGError(reply[ConstantTable.GetInt32(224)], reply[ConstantTable.GetInt32(228) + offset]);
			}
			return rt;
		}
		/// <summary>
		/// Rejects a null or empty AID, then delegates to ctls_removeApplicationData, which builds
		/// and sends the command.
		/// </summary>
		public static RETURN_CODE emv_removeApplicationData(byte[] AID)
		{
			if (AID == null)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(232);
			}
			if (AID.Length == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(236);
			}
			byte[] reply = new byte[ConstantTable.GetInt32(240)];
			byte[] command = new byte[ConstantTable.GetInt32(244)];
			if (command.Length < ConstantTable.GetInt32(248))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(252);
			}
			return ctls_removeApplicationData(AID);
		}
		/// <summary>
		/// capk must have exactly one ConstantTable length. The reply goes through the same offset
		/// and status check as in ctls_removeApplicationData.
		/// </summary>
		public static RETURN_CODE emv_removeCAPKIDG(byte[] capk)
		{
			if (capk == null)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(260);
			}
			if (capk.Length != ConstantTable.GetInt32(264))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(268);
			}
			byte[] reply = new byte[ConstantTable.GetInt32(272)];
			byte[] command = new byte[ConstantTable.GetInt32(276)];
			if (command.Length < ConstantTable.GetInt32(280))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(284);
			}
			RETURN_CODE rt = IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(288) != 0, "");
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (reply.Length == ConstantTable.GetInt32(292) && reply[ConstantTable.GetInt32(296)] == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(300);
			}
			int offset = ConstantTable.GetInt32(304);
			if (reply.Length > ConstantTable.GetInt32(308) && (reply[ConstantTable.GetInt32(312)] == ConstantTable.GetInt32(316) || reply[ConstantTable.GetInt32(320)] == ConstantTable.GetInt32(324)))
			{
				offset = ConstantTable.GetInt32(328);
			}
			if (reply != null && reply.Length > ConstantTable.GetInt32(332) && reply[ConstantTable.GetInt32(336) + offset] != 0)
			{
				return Common.getIDGError(reply[ConstantTable.GetInt32(340)], reply[ConstantTable.GetInt32(344) + offset]);
			}
			return rt;
		}
		/// <summary>
		/// Only null and empty input are rejected, and the send status is returned without reply
		/// parsing.
		/// </summary>
		public static RETURN_CODE emv_removeCAPK(byte[] capk)
		{
			if (capk == null)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(348);
			}
			if (capk.Length == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(352);
			}
			byte[] reply = new byte[ConstantTable.GetInt32(356)];
			byte[] command = new byte[ConstantTable.GetInt32(360)];
			if (command.Length < ConstantTable.GetInt32(364))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(368);
			}
			return IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(372) != 0, "");
		}
		/// <summary>
		/// Same shape as emv_removeCAPK: null and empty lists are rejected and the send status is
		/// returned directly.
		/// </summary>
		public static RETURN_CODE emv_removeCRL(byte[] crlList)
		{
			if (crlList == null)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(376);
			}
			if (crlList.Length == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(380);
			}
			byte[] reply = new byte[ConstantTable.GetInt32(384)];
			byte[] command = new byte[ConstantTable.GetInt32(388)];
			if (command.Length < ConstantTable.GetInt32(392))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(396);
			}
			return IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(400) != 0, "");
		}
		/// <summary>
		/// Sends a fixed command and returns its status unchanged. emv_removeTerminalData and
		/// emv_removeAllCAPK work the same way.
		/// </summary>
		public static RETURN_CODE emv_removeAllCRL()
		{
			byte[] reply = new byte[ConstantTable.GetInt32(404)];
			byte[] command = new byte[ConstantTable.GetInt32(408)];
			if (command.Length < ConstantTable.GetInt32(412))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(416);
			}
			return IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(420) != 0, "");
		}
		/// <summary>
		/// Reply handling matches ctls_removeApplicationData: a fixed-length zero-byte check, then
		/// a marker-driven offset, then getIDGError on a non-zero status.
		/// </summary>
		public static RETURN_CODE emv_removeTransactionAmountLog()
		{
			byte[] reply = new byte[ConstantTable.GetInt32(424)];
			byte[] command = new byte[ConstantTable.GetInt32(428)];
			if (command.Length < ConstantTable.GetInt32(432))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(436);
			}
			RETURN_CODE rt = IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(440) != 0, "");
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (reply.Length == ConstantTable.GetInt32(444) && reply[ConstantTable.GetInt32(448)] == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(452);
			}
			int offset = ConstantTable.GetInt32(456);
			if (reply.Length > ConstantTable.GetInt32(460) && (reply[ConstantTable.GetInt32(464)] == ConstantTable.GetInt32(468) || reply[ConstantTable.GetInt32(472)] == ConstantTable.GetInt32(476)))
			{
				offset = ConstantTable.GetInt32(480);
			}
			if (reply != null && reply.Length > ConstantTable.GetInt32(484) && reply[ConstantTable.GetInt32(488) + offset] != 0)
			{
				return Common.getIDGError(reply[ConstantTable.GetInt32(492)], reply[ConstantTable.GetInt32(496) + offset]);
			}
			return rt;
		}
		public static RETURN_CODE emv_removeTerminalData()
		{
			byte[] reply = new byte[ConstantTable.GetInt32(500)];
			byte[] command = new byte[ConstantTable.GetInt32(504)];
			if (command.Length < ConstantTable.GetInt32(508))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(512);
			}
			return IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(516) != 0, "");
		}
		/// <summary>
		/// One reply byte is preset before sending. The reply is then checked the same way as in
		/// ctls_removeApplicationData.
		/// </summary>
		private static RETURN_CODE emv_removeAllCAPKIDG()
		{
			byte[] reply = new byte[ConstantTable.GetInt32(520)];
			reply[ConstantTable.GetInt32(524)] = (byte)ConstantTable.GetInt32(528);
			byte[] command = new byte[ConstantTable.GetInt32(532)];
			if (command.Length < ConstantTable.GetInt32(536))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(540);
			}
			RETURN_CODE rt = IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(544) != 0, "");
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (reply.Length == ConstantTable.GetInt32(548) && reply[ConstantTable.GetInt32(552)] == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(556);
			}
			int offset = ConstantTable.GetInt32(560);
			if (reply.Length > ConstantTable.GetInt32(564) && (reply[ConstantTable.GetInt32(568)] == ConstantTable.GetInt32(572) || reply[ConstantTable.GetInt32(576)] == ConstantTable.GetInt32(580)))
			{
				offset = ConstantTable.GetInt32(584);
			}
			if (reply != null && reply.Length > ConstantTable.GetInt32(588) && reply[ConstantTable.GetInt32(592) + offset] != 0)
			{
				return Common.getIDGError(reply[ConstantTable.GetInt32(596)], reply[ConstantTable.GetInt32(600) + offset]);
			}
			return rt;
		}
		public static RETURN_CODE emv_removeAllCAPK()
		{
			byte[] reply = new byte[ConstantTable.GetInt32(604)];
			byte[] command = new byte[ConstantTable.GetInt32(608)];
			if (command.Length < ConstantTable.GetInt32(612))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(616);
			}
			return IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(620) != 0, "");
		}
		/// <summary>
		/// Reply checks follow the failure branch of emv_getTerminalID. When a marker byte differs,
		/// the reply must have one of three lengths and a second matching marker, or a fixed code
		/// is returned. When both checks pass, the two-byte code is returned.
		/// </summary>
		public static RETURN_CODE emv_removeAllApplicationData()
		{
			byte[] reply = new byte[ConstantTable.GetInt32(624)];
			byte[] command = new byte[ConstantTable.GetInt32(628)];
			if (command.Length < ConstantTable.GetInt32(632))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(636);
			}
			RETURN_CODE rt = IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(640) != 0, "");
			if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
			{
				return rt;
			}
			if (reply[ConstantTable.GetInt32(644)] != ConstantTable.GetInt32(648))
			{
				if (reply.Length == ConstantTable.GetInt32(652) || reply.Length == ConstantTable.GetInt32(656) || reply.Length == ConstantTable.GetInt32(660))
				{
					if (reply[ConstantTable.GetInt32(664)] != ConstantTable.GetInt32(668))
					{
						return (RETURN_CODE)ConstantTable.GetInt32(684);
					}
					return (RETURN_CODE)((reply[ConstantTable.GetInt32(672)] << ConstantTable.GetInt32(676)) + reply[ConstantTable.GetInt32(680)]);
				}
				return (RETURN_CODE)ConstantTable.GetInt32(684);
			}
			return rt;
		}
	}
}
