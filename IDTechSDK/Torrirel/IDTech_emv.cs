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
		private static DateTime emvStart;
		public static string DLL_Version()
		{
			string productName = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;
			string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
			return string.Format(StringTable.GetString(1), productName, fileVersion);
		}
		public static RETURN_CODE emv_getTerminalID(ref string response)
		{
			byte[] array = new byte[ConstantTable.GetInt32(0)];
			byte[] array2 = new byte[ConstantTable.GetInt32(4)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(8))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(12);
			}
			RETURN_CODE num = IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(16) != 0, "");
			if (num != 0)
			{
				return num;
			}
			if (array[ConstantTable.GetInt32(20)] == ConstantTable.GetInt32(24) && array.Length >= ConstantTable.GetInt32(28))
			{
				byte[] array4 = new byte[array[ConstantTable.GetInt32(68)]];
				Array.Copy(array, ConstantTable.GetInt32(72), array4, ConstantTable.GetInt32(76), array4.Length);
				response = Encoding.UTF8.GetString(array4);
			}
			else
			{
				if (array.Length != ConstantTable.GetInt32(32) && array.Length != ConstantTable.GetInt32(36) && array.Length != ConstantTable.GetInt32(40))
				{
					return (RETURN_CODE)ConstantTable.GetInt32(64);
				}
				if (array[ConstantTable.GetInt32(44)] != ConstantTable.GetInt32(48))
				{
					return (RETURN_CODE)ConstantTable.GetInt32(64);
				}
				return (RETURN_CODE)((array[ConstantTable.GetInt32(52)] << ConstantTable.GetInt32(56)) + array[ConstantTable.GetInt32(60)]);
			}
			return num;
		}
		public static RETURN_CODE emv_getEMVKernelCheckValue(ref string response)
		{
			byte[] array = new byte[ConstantTable.GetInt32(80)];
			byte[] array2 = new byte[ConstantTable.GetInt32(84)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(88))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(92);
			}
			return IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(96) != 0, "");
		}
		public static RETURN_CODE emv_getEMVConfigurationCheckValue(ref string response)
		{
			byte[] array = new byte[ConstantTable.GetInt32(100)];
			byte[] array2 = new byte[ConstantTable.GetInt32(104)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(108))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(112);
			}
			return IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(116) != 0, "");
		}
		public static RETURN_CODE emv_getEMVKernelVersion(ref string response)
		{
			byte[] array = new byte[ConstantTable.GetInt32(120)];
			byte[] array2 = new byte[ConstantTable.GetInt32(124)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(128))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(132);
			}
			return IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(136) != 0, "");
		}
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
			byte[] array = new byte[ConstantTable.GetInt32(148)];
			byte nP = (byte)ConstantTable.GetInt32(156);
			byte nC = (byte)ConstantTable.GetInt32(160);
			string inputCommand = StringTable.GetString(38) + AID.Length.ToString(StringTable.GetString(47)) + Common.getHexStringFromBytes(AID) + StringTable.GetString(52);
			byte[] array2 = Common.grsiP2Command(nP, nC, Common.getByteArray(inputCommand));
			if (array2.Length < ConstantTable.GetInt32(164))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(168);
			}
			RETURN_CODE num = IDTechComm.sendCommand(array2, ref array, ConstantTable.GetInt32(172) != 0, "");
			if (num != 0)
			{
				return num;
			}
			if (array.Length == ConstantTable.GetInt32(176) && array[ConstantTable.GetInt32(180)] == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(184);
			}
			int num2 = ConstantTable.GetInt32(188);
			if (array.Length > ConstantTable.GetInt32(192) && (array[ConstantTable.GetInt32(196)] == ConstantTable.GetInt32(200) || array[ConstantTable.GetInt32(204)] == ConstantTable.GetInt32(208)))
			{
				num2 = ConstantTable.GetInt32(212);
			}
			if (array != null && array.Length > ConstantTable.GetInt32(216) && array[ConstantTable.GetInt32(220) + num2] != 0)
			{
				return Common.getIDGError(array[ConstantTable.GetInt32(224)], array[ConstantTable.GetInt32(228) + num2]);
			}
			return num;
		}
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
			byte[] array = new byte[ConstantTable.GetInt32(240)];
			byte[] array2 = new byte[ConstantTable.GetInt32(244)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(248))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(252);
			}
			return ctls_removeApplicationData(AID);
		}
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
			byte[] array = new byte[ConstantTable.GetInt32(272)];
			byte[] array2 = new byte[ConstantTable.GetInt32(276)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(280))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(284);
			}
			RETURN_CODE num = IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(288) != 0, "");
			if (num != 0)
			{
				return num;
			}
			if (array.Length == ConstantTable.GetInt32(292) && array[ConstantTable.GetInt32(296)] == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(300);
			}
			int num2 = ConstantTable.GetInt32(304);
			if (array.Length > ConstantTable.GetInt32(308) && (array[ConstantTable.GetInt32(312)] == ConstantTable.GetInt32(316) || array[ConstantTable.GetInt32(320)] == ConstantTable.GetInt32(324)))
			{
				num2 = ConstantTable.GetInt32(328);
			}
			if (array != null && array.Length > ConstantTable.GetInt32(332) && array[ConstantTable.GetInt32(336) + num2] != 0)
			{
				return Common.getIDGError(array[ConstantTable.GetInt32(340)], array[ConstantTable.GetInt32(344) + num2]);
			}
			return num;
		}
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
			byte[] array = new byte[ConstantTable.GetInt32(356)];
			byte[] array2 = new byte[ConstantTable.GetInt32(360)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(364))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(368);
			}
			return IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(372) != 0, "");
		}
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
			byte[] array = new byte[ConstantTable.GetInt32(384)];
			byte[] array2 = new byte[ConstantTable.GetInt32(388)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(392))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(396);
			}
			return IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(400) != 0, "");
		}
		public static RETURN_CODE emv_removeAllCRL()
		{
			byte[] array = new byte[ConstantTable.GetInt32(404)];
			byte[] array2 = new byte[ConstantTable.GetInt32(408)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(412))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(416);
			}
			return IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(420) != 0, "");
		}
		public static RETURN_CODE emv_removeTransactionAmountLog()
		{
			byte[] array = new byte[ConstantTable.GetInt32(424)];
			byte[] array2 = new byte[ConstantTable.GetInt32(428)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(432))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(436);
			}
			RETURN_CODE num = IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(440) != 0, "");
			if (num != 0)
			{
				return num;
			}
			if (array.Length == ConstantTable.GetInt32(444) && array[ConstantTable.GetInt32(448)] == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(452);
			}
			int num2 = ConstantTable.GetInt32(456);
			if (array.Length > ConstantTable.GetInt32(460) && (array[ConstantTable.GetInt32(464)] == ConstantTable.GetInt32(468) || array[ConstantTable.GetInt32(472)] == ConstantTable.GetInt32(476)))
			{
				num2 = ConstantTable.GetInt32(480);
			}
			if (array != null && array.Length > ConstantTable.GetInt32(484) && array[ConstantTable.GetInt32(488) + num2] != 0)
			{
				return Common.getIDGError(array[ConstantTable.GetInt32(492)], array[ConstantTable.GetInt32(496) + num2]);
			}
			return num;
		}
		public static RETURN_CODE emv_removeTerminalData()
		{
			byte[] array = new byte[ConstantTable.GetInt32(500)];
			byte[] array2 = new byte[ConstantTable.GetInt32(504)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(508))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(512);
			}
			return IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(516) != 0, "");
		}
		private static RETURN_CODE emv_removeAllCAPKIDG()
		{
			byte[] obj = new byte[ConstantTable.GetInt32(520)];
			obj[ConstantTable.GetInt32(524)] = (byte)ConstantTable.GetInt32(528);
			byte[] array = obj;
			byte[] array2 = new byte[ConstantTable.GetInt32(532)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(536))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(540);
			}
			RETURN_CODE num = IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(544) != 0, "");
			if (num != 0)
			{
				return num;
			}
			if (array.Length == ConstantTable.GetInt32(548) && array[ConstantTable.GetInt32(552)] == 0)
			{
				return (RETURN_CODE)ConstantTable.GetInt32(556);
			}
			int num2 = ConstantTable.GetInt32(560);
			if (array.Length > ConstantTable.GetInt32(564) && (array[ConstantTable.GetInt32(568)] == ConstantTable.GetInt32(572) || array[ConstantTable.GetInt32(576)] == ConstantTable.GetInt32(580)))
			{
				num2 = ConstantTable.GetInt32(584);
			}
			if (array != null && array.Length > ConstantTable.GetInt32(588) && array[ConstantTable.GetInt32(592) + num2] != 0)
			{
				return Common.getIDGError(array[ConstantTable.GetInt32(596)], array[ConstantTable.GetInt32(600) + num2]);
			}
			return num;
		}
		public static RETURN_CODE emv_removeAllCAPK()
		{
			byte[] array = new byte[ConstantTable.GetInt32(604)];
			byte[] array2 = new byte[ConstantTable.GetInt32(608)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(612))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(616);
			}
			return IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(620) != 0, "");
		}
		public static RETURN_CODE emv_removeAllApplicationData()
		{
			byte[] array = new byte[ConstantTable.GetInt32(624)];
			byte[] array2 = new byte[ConstantTable.GetInt32(628)];
			byte[] array3 = array2;
			if (array3.Length < ConstantTable.GetInt32(632))
			{
				return (RETURN_CODE)ConstantTable.GetInt32(636);
			}
			RETURN_CODE num = IDTechComm.sendCommand(array3, ref array, ConstantTable.GetInt32(640) != 0, "");
			if (num != 0)
			{
				return num;
			}
			if (array[ConstantTable.GetInt32(644)] != ConstantTable.GetInt32(648))
			{
				if (array.Length == ConstantTable.GetInt32(652) || array.Length == ConstantTable.GetInt32(656) || array.Length == ConstantTable.GetInt32(660))
				{
					if (array[ConstantTable.GetInt32(664)] != ConstantTable.GetInt32(668))
					{
						return (RETURN_CODE)ConstantTable.GetInt32(684);
					}
					return (RETURN_CODE)((array[ConstantTable.GetInt32(672)] << ConstantTable.GetInt32(676)) + array[ConstantTable.GetInt32(680)]);
				}
				return (RETURN_CODE)ConstantTable.GetInt32(684);
			}
			return num;
		}
	}
}
