/*
 * Static reader commands for the AID list, transaction results, application data, the terminal ID,
 * the terminal's major configuration and CRL removal; the methods share no state and need no call
 * order. Each returns a fixed code for rejected arguments or a short command buffer, sizes its
 * reply and command buffers from ConstantTable, sends through IDTechComm.sendCommand and passes
 * any non-success code straight back. The methods ending in IDG then pick a header offset from the
 * reply and map a nonzero status byte through Common.getIDGError. The terminal ID and
 * configuration setters instead build a code from two reply bytes. Only emv_retrieveAIDListIDG
 * parses a payload, into FFE4 groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Embedded;

namespace Torrirel
{
    internal partial class IDTech_emv
    {
        #region syncronous methods
        /// <summary>
        /// On success, response holds one byte array per kept group, with no empty slots. It is
        /// replaced only when the parsed group count passes the table threshold; otherwise the
        /// caller's array comes back as it was passed in.
        /// </summary>
        private static IDTechSDK.RETURN_CODE emv_retrieveAIDListIDG(ref byte[][] response)
        {
            byte[] reply = new byte[ConstantTable.GetInt32(688)];
            byte[] command = new byte[ConstantTable.GetInt32(692)];
            // This guard, and the same guard in each method below, returns a fixed code before
            // anything is sent.
            if (command.Length < ConstantTable.GetInt32(696))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(700);

            // A transport failure comes back unchanged, and the checks below read reply as
            // sendCommand leaves it.
            IDTechSDK.RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(704) != 0, ConstantTable.GetInt32(708), "");
            if (rt != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // A reply of one table length whose indexed byte is zero maps to its own fixed code,
            // ahead of the status check.
            if (reply.Length == ConstantTable.GetInt32(712) && reply[ConstantTable.GetInt32(716)] == 0)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(720);

            // The offset takes one of two table values, and the second is used when the reply is
            // long enough and either of two header bytes holds its marker. It moves both the
            // status byte and the start of the payload.
            int offset = ConstantTable.GetInt32(724);
            if (reply.Length > ConstantTable.GetInt32(728))
            {
                if (reply[ConstantTable.GetInt32(732)] == ConstantTable.GetInt32(736) || reply[ConstantTable.GetInt32(740)] == ConstantTable.GetInt32(744))
                    offset = ConstantTable.GetInt32(748);
            }

            // A nonzero status byte becomes getIDGError of a byte at a fixed index and a byte at a
            // table index plus the offset.
            if (reply != null && reply.Length > ConstantTable.GetInt32(752) && reply[ConstantTable.GetInt32(756) + offset] != 0)
                return IDTechSDK.Common.getIDGError(reply[ConstantTable.GetInt32(760)], reply[ConstantTable.GetInt32(764) + offset]);

            // The payload is everything after the header and the offset, so its length is
            // reply.Length minus that sum.
            byte[] tlvData = new byte[reply.Length - (ConstantTable.GetInt32(768) + offset)];
            Array.Copy(reply, ConstantTable.GetInt32(772) + offset, tlvData, ConstantTable.GetInt32(776), tlvData.Length);

            // Each group maps an outer key to a dictionary of field strings.
            Dictionary<string, Dictionary<string, string>>[] groups = IDTechSDK.Common.processTLVByFFE4(tlvData);
            if (groups.Count() > ConstantTable.GetInt32(780))
            {
                // The array is sized for every group as an upper bound; count tracks the filled
                // slots, so skipped groups leave no gap.
                response = new byte[groups.Count()][];
                int count = ConstantTable.GetInt32(784);
                for (int j = ConstantTable.GetInt32(788); j < groups.Length; j += ConstantTable.GetInt32(812))
                {
                    Dictionary<string, string> fields = null;
                    // Groups missing the outer key or the first field are skipped, and a null
                    // field value gets a default string before parsing.
                    if (!groups[j].TryGetValue(StringTable.GetString(73), out fields))
                        continue;

                    string value = null;
                    if (!fields.TryGetValue(StringTable.GetString(96), out value))
                        continue;
                    if (value == null)
                        value = StringTable.GetString(105);
                    // The field is parsed in the table's number base, and only groups whose value
                    // equals the table value are kept. Text that isn't a number in that base makes
                    // Convert throw FormatException.
                    if (Convert.ToInt32(value, ConstantTable.GetInt32(792)) != ConstantTable.GetInt32(796))
                        continue;

                    string aid = null;
                    if (fields.TryGetValue(StringTable.GetString(38), out aid))
                    {
                        // value is reused for a second field. If that field is missing,
                        // TryGetValue sets it to null, and the concatenation below treats null as
                        // empty.
                        fields.TryGetValue(StringTable.GetString(110), out value);
                        byte[] entry = IDTechSDK.Common.getByteArray(StringTable.GetString(119) + value + StringTable.GetString(132) + aid);
                        // One byte of the entry, at a table index, is overwritten with aid.Length
                        // divided by a table value and cut to one byte.
                        entry[ConstantTable.GetInt32(800)] = (byte)(aid.Length / ConstantTable.GetInt32(804));
                        response[count] = entry;
                        count += ConstantTable.GetInt32(808);
                    }
                }

                // Copies the filled slots out and back into an array of exactly count entries.
                // With five groups of which two are kept, response ends with length 2.
                byte[][] found = new byte[count][];
                for (int o = ConstantTable.GetInt32(816); o < count; o += ConstantTable.GetInt32(820))
                    found[o] = response[o];

                response = new byte[count][];
                for (int p = ConstantTable.GetInt32(824); p < count; p += ConstantTable.GetInt32(828))
                    response[p] = found[p];
            }
            return rt;
        }

        public static IDTechSDK.RETURN_CODE emv_retrieveAIDList(ref byte[][] response)
        {
            byte[] reply = new byte[ConstantTable.GetInt32(832)];
            byte[] command = new byte[ConstantTable.GetInt32(836)];
            if (command.Length < ConstantTable.GetInt32(840))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(844);

            return IDTechSDK.IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(848) != 0, "");
        }

        /// <summary>
        /// A null tags array and an empty one return different codes, and null is checked first.
        /// </summary>
        public static IDTechSDK.RETURN_CODE emv_retrieveTransactionResult(byte[] tags, ref IDTechSDK.IDTTransactionData tlv)
        {
            if (tags == null)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(852);
            if (tags.Length == 0)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(856);

            byte[] reply = new byte[ConstantTable.GetInt32(860)];
            byte[] command = new byte[ConstantTable.GetInt32(864)];
            if (command.Length < ConstantTable.GetInt32(868))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(872);

            IDTechSDK.RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(876) != 0, "");
            if (rt != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            byte[] noData = null;
            tlv = new IDTechSDK.IDTTransactionData(noData);
            return rt;
        }

        /// <summary>
        /// Null and empty inputs give separate codes. The TLV is then parsed with a table flag, and
        /// a null or empty parse is rejected with its own code before sending.
        /// </summary>
        public static IDTechSDK.RETURN_CODE emv_setApplicationData(byte[] name, byte[] tlv)
        {
            if (name == null || tlv == null)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(904);
            if (name.Length == 0 || tlv.Length == 0)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(908);

            byte[] reply = new byte[ConstantTable.GetInt32(912)];
            byte[] command = new byte[ConstantTable.GetInt32(916)];
            Dictionary<string, string> tags = IDTechSDK.Common.processTLVUnencrypted(tlv, ConstantTable.GetInt32(920) != 0);
            if (tags == null)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(924);
            if (tags.Count == 0)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(928);
            if (command.Length < ConstantTable.GetInt32(932))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(936);

            // Uses the sendCommand overload with an extra table value, as emv_retrieveAIDListIDG
            // does.
            return IDTechSDK.IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(940) != 0, ConstantTable.GetInt32(944), "");
        }

        public static IDTechSDK.RETURN_CODE emv_setTerminalID(string terminalID)
        {
            if (terminalID == null)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(948);
            // The ID must have exactly the table length; a null ID gets its own code first.
            if (terminalID.Length != ConstantTable.GetInt32(952))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(956);

            byte[] reply = new byte[ConstantTable.GetInt32(960)];
            byte[] command = new byte[ConstantTable.GetInt32(964)];
            if (command.Length < ConstantTable.GetInt32(968))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(972);

            IDTechSDK.RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(976) != 0, "");
            if (rt != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // A status byte equal to the table value means success. Otherwise, a reply of one of
            // three table lengths whose marker byte matches gets its code from two reply bytes:
            // the first is shifted left by a table count and added to the second. Any other reply
            // gives a fixed failure code.
            if (reply[ConstantTable.GetInt32(980)] != ConstantTable.GetInt32(984))
            {
                if (reply.Length == ConstantTable.GetInt32(988) || reply.Length == ConstantTable.GetInt32(992) || reply.Length == ConstantTable.GetInt32(996))
                {
                    if (reply[ConstantTable.GetInt32(1000)] == ConstantTable.GetInt32(1004))
                        return (IDTechSDK.RETURN_CODE)((reply[ConstantTable.GetInt32(1008)] << ConstantTable.GetInt32(1012)) + reply[ConstantTable.GetInt32(1016)]);
                }
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1020);
            }
            return rt;
        }

        public static IDTechSDK.RETURN_CODE emv_getTerminalMajorConfiguration(ref int configuration)
        {
            byte[] reply = new byte[ConstantTable.GetInt32(1024)];
            byte[] command = new byte[ConstantTable.GetInt32(1028)];
            if (command.Length < ConstantTable.GetInt32(1032))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1036);

            return IDTechSDK.IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(1040) != 0, "");
        }

        public static IDTechSDK.RETURN_CODE emv_setTerminalMajorConfiguration(int configuration)
        {
            // Both bounds are inclusive, and a value outside them returns a fixed code before any
            // buffer is built.
            if (configuration < ConstantTable.GetInt32(1044) || configuration > ConstantTable.GetInt32(1048))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1052);

            byte[] reply = new byte[ConstantTable.GetInt32(1056)];
            byte[] command = new byte[ConstantTable.GetInt32(1064)];
            // The configuration goes into the command as one byte at a table index.
            command[ConstantTable.GetInt32(1060)] = (byte)configuration;
            if (command.Length < ConstantTable.GetInt32(1068))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1072);

            IDTechSDK.RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(1076) != 0, "");
            if (rt != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Status decoding is the same as in emv_setTerminalID.
            if (reply[ConstantTable.GetInt32(1080)] != ConstantTable.GetInt32(1084))
            {
                if (reply.Length == ConstantTable.GetInt32(1088) || reply.Length == ConstantTable.GetInt32(1092) || reply.Length == ConstantTable.GetInt32(1096))
                {
                    if (reply[ConstantTable.GetInt32(1100)] == ConstantTable.GetInt32(1104))
                        return (IDTechSDK.RETURN_CODE)((reply[ConstantTable.GetInt32(1108)] << ConstantTable.GetInt32(1112)) + reply[ConstantTable.GetInt32(1116)]);
                }
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1120);
            }
            return rt;
        }

        /// <summary>
        /// Runs the same status path as emv_retrieveAIDListIDG but has no payload to parse, so a
        /// passing reply returns rt.
        /// </summary>
        private static IDTechSDK.RETURN_CODE emv_removeAllCRLIDG()
        {
            byte[] reply = new byte[ConstantTable.GetInt32(1124)];
            byte[] command = new byte[ConstantTable.GetInt32(1128)];
            if (command.Length < ConstantTable.GetInt32(1132))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1136);

            IDTechSDK.RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(1140) != 0, "");
            if (rt != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            if (reply.Length == ConstantTable.GetInt32(1144) && reply[ConstantTable.GetInt32(1148)] == 0)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1152);

            int offset = ConstantTable.GetInt32(1156);
            if (reply.Length > ConstantTable.GetInt32(1160))
            {
                if (reply[ConstantTable.GetInt32(1164)] == ConstantTable.GetInt32(1168) || reply[ConstantTable.GetInt32(1172)] == ConstantTable.GetInt32(1176))
                    offset = ConstantTable.GetInt32(1180);
            }

            if (reply != null && reply.Length > ConstantTable.GetInt32(1184) && reply[ConstantTable.GetInt32(1188) + offset] != 0)
                return IDTechSDK.Common.getIDGError(reply[ConstantTable.GetInt32(1192)], reply[ConstantTable.GetInt32(1196) + offset]);

            return rt;
        }

        private static IDTechSDK.RETURN_CODE emv_removeCRLIDG(byte[] crl)
        {
            if (crl == null)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1200);
            // The CRL entry must have one of two table lengths, and null gets its own code first.
            if (crl.Length != ConstantTable.GetInt32(1204) && crl.Length != ConstantTable.GetInt32(1208))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1212);

            byte[] reply = new byte[ConstantTable.GetInt32(1216)];
            byte[] command = new byte[ConstantTable.GetInt32(1220)];
            if (command.Length < ConstantTable.GetInt32(1224))
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1228);

            IDTechSDK.RETURN_CODE rt = IDTechSDK.IDTechComm.sendCommand(command, ref reply, ConstantTable.GetInt32(1232) != 0, "");
            if (rt != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                return rt;

            // Status handling matches emv_removeAllCRLIDG: a fixed code for the zero reply of one
            // table length, then the offset and getIDGError check.
            if (reply.Length == ConstantTable.GetInt32(1236) && reply[ConstantTable.GetInt32(1240)] == 0)
                return (IDTechSDK.RETURN_CODE)ConstantTable.GetInt32(1244);

            int offset = ConstantTable.GetInt32(1248);
            if (reply.Length > ConstantTable.GetInt32(1252))
            {
                if (reply[ConstantTable.GetInt32(1256)] == ConstantTable.GetInt32(1260) || reply[ConstantTable.GetInt32(1264)] == ConstantTable.GetInt32(1268))
                    offset = ConstantTable.GetInt32(1272);
            }

            if (reply != null && reply.Length > ConstantTable.GetInt32(1276) && reply[ConstantTable.GetInt32(1280) + offset] != 0)
                return IDTechSDK.Common.getIDGError(reply[ConstantTable.GetInt32(1284)], reply[ConstantTable.GetInt32(1288) + offset]);

            return rt;
        }
        #endregion
    }
}
