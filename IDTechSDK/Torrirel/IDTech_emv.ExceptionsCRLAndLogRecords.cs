/*
 * Sends commands to a card terminal for its exception list, its contactless revocation list and
 * its transaction log, and turns each reply into a RETURN_CODE. Every method is static and keeps
 * no shared state. Each one builds its own byte frame with two command bytes at indexes 0 and 1, a
 * length byte at index 6, any payload from index 11 and 0x03 four bytes from the end. It then has
 * crc16out set the checksum before sendCommand sends the frame. Replies pass one common check: a
 * zero first byte means success, otherwise an error pair near the header, shifted three bytes when
 * a 0xff marker appears, decides the result. The retrieve methods then copy whatever follows the
 * reply header into the caller's ref array.
 */
using System;
using System.Collections.Generic;
using IDTechSDK;

namespace Torrirel
{
    partial class IDTech_emv
    {
        #region V2.16.5.30+

        #region Set/Remove/Retrieve Exceptions/CRL

        #region EMV

        /// <summary>
        /// Accepts exactly one 10-byte setting per call. Null or any other length returns
        /// RETURN_CODE_BAD_PARAMETER before anything is sent, and that includes several settings
        /// joined together as the notes below describe. The result is OK when the reply's first
        /// byte is zero or its error byte is zero; otherwise it is whatever getIDGError makes of
        /// the reply's error pair.
        /// </summary>
        public static RETURN_CODE emv_setException(byte[] exception)
        {
            //Set exceptions
            //Total 10 bytes per setting, up to 16 exception settings
            //Byte[0] = 0x08
            //Byte[1] = 0xF0
            //Byte[2] = 0x0A
            //Byte[3-8] = 6 byte RID
            //Byte[9] = exception setting (Disabled:0/Enabled:1)
            //To set multiple settings, add settings bytes after.

            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_OK;
            // The parsing below reads up to index 10 of the reply, so it relies on sendCommand
            // handing the reply back through this ref argument. If only these four bytes came
            // back, the length check would skip all parsing and rc would be returned as is.
            byte[] dataOut = new byte[4];
            byte[] packet;

            if (exception == null)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }
            else if (exception.Length != 10)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }

            // The frame is the payload plus 15: indexes 0–10 come before the payload and four
            // bytes follow it. For the 10-byte setting that makes 25 bytes, with the payload at
            // indexes 11–20 and the 0x03 at index 21.
            packet = new byte[15 + exception.Length];

            packet[0] = (byte)0x08;
            packet[1] = (byte)0xF0;
            // The length byte is 0x0A plus the payload length, so 10 + 10 = 20 (0x14) here.
            // Indexes 2–5 and 7–10 keep the array's default zero.
            packet[6] = (byte)(0x0A + exception.Length);

            //byte[19:11]
            Array.Copy(exception, 0, packet, 11, exception.Length);

            // The terminator sits four bytes from the end and is written before crc16out, so the
            // frame is complete when the checksum is set.
            packet[packet.Length - 4] = (byte)0x03;

            // Must stay the last write to the frame: changing any byte after this call would leave
            // the stored checksum out of step with the contents.
            IDTechSDK.Common.crc16out(packet, true, true, IDTechSDK.Common.CRCFlags.SETCRC);//CRC starts at 1

            // The minimum reply length this method parses. Shorter replies fall through to return
            // rc unexamined.
            int expectedLength = 8;
            // Any result other than OK skips all reply parsing and is returned unchanged.
            rc = IDTechSDK.IDTechComm.sendCommand(packet, ref dataOut, true, "");

            if (rc == RETURN_CODE.RETURN_CODE_OK)
            {
                if (dataOut.Length >= expectedLength)
                {
                    // A zero first byte is taken as success without looking at any other byte.
                    if (dataOut[0] == 0x00)
                    {
                        return RETURN_CODE.RETURN_CODE_OK;
                    }
                    else
                    {
                        int extraLength = 0;
                        if (dataOut.Length > expectedLength)
                        {
                            // The outer length test makes sure index 8 exists before it is read. A
                            // 0xff at index 7 or 8 moves the error pair three bytes later: with
                            // extraLength 0 the pair comes from indexes 6 and 7, and with 3 it
                            // comes from indexes 9 and 10.
                            if (dataOut[7] == (byte)0xff || dataOut[8] == (byte)0xff)
                            {
                                extraLength = 3;
                            }
                        }

                        if (dataOut != null)
                        {
                            if (dataOut.Length > expectedLength + extraLength - 1)
                            {
                                // Only a nonzero second byte of the pair counts as an error. If
                                // that byte is zero the method returns rc, which is still OK, even
                                // though the first reply byte was nonzero. The earlier byte is
                                // passed first, so 0x03 at index 6 and 0x01 at index 7 become
                                // getIDGError(0x03, 0x01).
                                if (dataOut[expectedLength + extraLength - 1] != 0)
                                {
                                    //response 0xFE03
                                    return IDTechSDK.Common.getIDGError(dataOut[expectedLength + extraLength - 2], dataOut[expectedLength + extraLength - 1]);
                                }
                            }
                        }
                    }
                }
            }

            // Reached on a send failure, on a reply shorter than eight bytes, or when no nonzero
            // error byte was found. In the last two cases rc is OK.
            return rc;
        }

        /// <summary>
        /// Builds the same frame as emv_setException, with second command byte 0xF1 in place of
        /// 0xF0, and judges the reply the same way. It also takes exactly one 10-byte entry per
        /// call, and the entry's last byte is copied into the frame like the rest.
        /// </summary>
        public static RETURN_CODE emv_removeException(byte[] exception)
        {
            //Delete exceptions
            //Total 10 bytes per setting, up to 16 exception settings
            //Byte[0] = 0x08
            //Byte[1] = 0xF1
            //Byte[2] = 0x0A
            //Byte[3-8] = 6 byte RID
            //Byte[9] = exception setting (ignored)
            //To delete multiple settings, add deleted bytes after.

            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_OK;
            byte[] dataOut = new byte[4];
            byte[] packet;

            if (exception == null)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }
            else if (exception.Length != 10)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }

            // This gives 25 bytes for the single 10-byte entry: payload at 11–20 and terminator at
            // 21.
            packet = new byte[15 + exception.Length];

            packet[0] = (byte)0x08;
            packet[1] = (byte)0xF1;
            // 0x0A + 10 gives 0x14, the same length byte as the set command.
            packet[6] = (byte)(0x0A + exception.Length);

            Array.Copy(exception, 0, packet, 11, exception.Length);

            // Set before the checksum call, for the same reason as in emv_setException.
            packet[packet.Length - 4] = (byte)0x03;

            IDTechSDK.Common.crc16out(packet, true, true, IDTechSDK.Common.CRCFlags.SETCRC);//CRC starts at 1

            int expectedLength = 8;
            rc = IDTechSDK.IDTechComm.sendCommand(packet, ref dataOut, true, "");

            if (rc == RETURN_CODE.RETURN_CODE_OK)
            {
                if (dataOut.Length >= expectedLength)
                {
                    if (dataOut[0] == 0x00)
                    {
                        return RETURN_CODE.RETURN_CODE_OK;
                    }
                    else
                    {
                        int extraLength = 0;
                        if (dataOut.Length > expectedLength)
                        {
                            if (dataOut[7] == (byte)0xff || dataOut[8] == (byte)0xff)
                            {
                                extraLength = 3;
                            }
                        }

                        if (dataOut != null)
                        {
                            if (dataOut.Length > expectedLength + extraLength - 1)
                            {
                                if (dataOut[expectedLength + extraLength - 1] != 0)
                                {
                                    //response 0xFE03
                                    return IDTechSDK.Common.getIDGError(dataOut[expectedLength + extraLength - 2], dataOut[expectedLength + extraLength - 1]);
                                }
                            }
                        }
                    }
                }
            }

            return rc;
        }

        /// <summary>
        /// Must be logged in to dynamic key management #4
        /// </summary>
        /// <returns></returns>
        public static RETURN_CODE emv_removeAllExceptions()
        {
            byte[] dataOut = new byte[4];
            byte[] packet;
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_OK;

            // Sends the 0xF1 command with no entry bytes. The frame is 13 bytes long, with length
            // byte 0x0A, indexes 7 and 8 left zero and the 0x03 terminator at index 9 (13 − 4).
            // The reply is judged exactly as in emv_removeException.
            packet = new byte[13];

            packet[0] = (byte)0x08;
            packet[1] = (byte)0xF1;
            packet[6] = (byte)0x0A;

            // Index 9 here, because there is no payload to place before it.
            packet[packet.Length - 4] = (byte)0x03;

            IDTechSDK.Common.crc16out(packet, true, true, IDTechSDK.Common.CRCFlags.SETCRC);//CRC starts at 1

            int expectedLength = 8;
            rc = IDTechSDK.IDTechComm.sendCommand(packet, ref dataOut, true, "");

            if (rc == RETURN_CODE.RETURN_CODE_OK)
            {
                if (dataOut.Length >= expectedLength)
                {
                    if (dataOut[0] == 0x00)
                    {
                        return RETURN_CODE.RETURN_CODE_OK;
                    }
                    else
                    {
                        int extraLength = 0;
                        if (dataOut.Length > expectedLength)
                        {
                            if (dataOut[7] == (byte)0xff || dataOut[8] == (byte)0xff)
                            {
                                extraLength = 3;
                            }
                        }

                        if (dataOut != null)
                        {
                            if (dataOut.Length > expectedLength + extraLength - 1)
                            {
                                if (dataOut[expectedLength + extraLength - 1] != 0)
                                {
                                    //response 0xFE03
                                    return IDTechSDK.Common.getIDGError(dataOut[expectedLength + extraLength - 2], dataOut[expectedLength + extraLength - 1]);
                                }
                            }
                        }
                    }
                }
            }

            return rc;
        }
        #endregion

        #region CTLS
        /// <summary>
        /// Takes one 18-byte entry only. Null or any other length returns BAD_PARAMETER, so neither
        /// several entries nor the longer file-name and excluded-list forms in the notes below get
        /// through. The frame is 33 bytes, with the entry at indexes 11–28 and 0x03 at index 29,
        /// and the reply is handled as in emv_setException.
        /// </summary>
        private static RETURN_CODE emv_setCRLIDG(byte[] crl)
        {
            //Set CTLS CRL Entries
            //Total 18 bytes per entry, up to 50 entries
            //Byte[0] = 0x96
            //Byte[1] = 0x66
            //Byte[2] = 0x12
            //Byte[3-10] = 8 byte RID
            //Byte[11-12] = 2 byte Index
            //Byte[13-14] = 2 byte Revocation Number of CRL chunks
            //Byte[15-16] = 2-byte index of next CRL chunk
            //Byte[17] = processingMethod (0: CAPK file name length, 1: Inline with CRL, 2: Inline with CRL on MSR-only)
            //** if [17] == 2 DEBIT CARD DETECTION CRL
            //Byte[18-19]ID - Internal identifier to distinguish between CRLs
            //Byte[20-21]Length - Length of Excluded number list in items
            //Byte[22-n]ExcludedNumberList - List of excluded serial numbers
            //** else, NORMAL CRL
            //Byte[18] = Entry Validation Size //0 for full csn, or bits to discard for csn
            //Byte[19-20] = 2-byte length of CAPK file name length
            //Byte[21-n] = File name

            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_OK;
            byte[] dataOut = new byte[4];
            byte[] packet;

            if (crl == null)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }
            else if (crl.Length != 18)
            {
                return RETURN_CODE.RETURN_CODE_BAD_PARAMETER;
            }

            packet = new byte[15 + crl.Length];

            packet[0] = (byte)0x96;
            packet[1] = (byte)0x66;
            // Uses the same base-plus-length form as the exception commands: 0x12 + 18 = 36
            // (0x24).
            packet[6] = (byte)(0x12 + crl.Length);

            //byte[19:11]
            Array.Copy(crl, 0, packet, 11, crl.Length);

            packet[packet.Length - 4] = (byte)0x03;

            // The checksum is again set only after the terminator and payload are in place.
            IDTechSDK.Common.crc16out(packet, true, true, IDTechSDK.Common.CRCFlags.SETCRC);//CRC starts at 1

            int expectedLength = 8;
            rc = IDTechSDK.IDTechComm.sendCommand(packet, ref dataOut, true, "");

            if (rc == RETURN_CODE.RETURN_CODE_OK)
            {
                if (dataOut.Length >= expectedLength)
                {
                    if (dataOut[0] == 0x00)
                    {
                        return RETURN_CODE.RETURN_CODE_OK;
                    }
                    else
                    {
                        int extraLength = 0;
                        if (dataOut.Length > expectedLength)
                        {
                            if (dataOut[7] == (byte)0xff || dataOut[8] == (byte)0xff)
                            {
                                extraLength = 3;
                            }
                        }

                        if (dataOut != null)
                        {
                            if (dataOut.Length > expectedLength + extraLength - 1)
                            {
                                if (dataOut[expectedLength + extraLength - 1] != 0)
                                {
                                    //response 0xFE03
                                    return IDTechSDK.Common.getIDGError(dataOut[expectedLength + extraLength - 2], dataOut[expectedLength + extraLength - 1]);
                                }
                            }
                        }
                    }
                }
            }

            return rc;
        }
        #endregion

        #region Retrieve

        /// <summary>
        /// Requests the exception list with a frame that carries no payload. On success, the reply
        /// bytes after index 8 become list. A reply of nine bytes or fewer leaves list exactly as
        /// the caller passed it, so it is not cleared on an empty answer.
        /// </summary>
        public static RETURN_CODE emv_retrieveExceptionList(ref byte[] list)
        {
            byte[] dataOut = new byte[4];
            byte[] packet;
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_OK;

            // 12 bytes: the command at 0–1, a zero length and 0x03 at index 8 (12 − 4).
            packet = new byte[12];

            packet[0] = (byte)0x08;
            packet[1] = (byte)0xF2;
            // A new array already holds zero at indexes 4–7, so these writes leave the frame
            // unchanged.
            packet[7] = (byte)0x00;
            packet[4] = (byte)0x00;
            packet[5] = (byte)0x00;
            packet[6] = (byte)0x00;

            packet[packet.Length - 4] = (byte)0x03;

            IDTechSDK.Common.crc16out(packet, true, true, IDTechSDK.Common.CRCFlags.SETCRC);//CRC starts at 1

            // With seven as the base, the error pair is read from indexes 5 and 6, or from 8 and 9
            // when the 0xff marker shifts it.
            int expectedLength = 7;
            rc = IDTechSDK.IDTechComm.sendCommand(packet, ref dataOut, true, "");

            if (rc == RETURN_CODE.RETURN_CODE_OK)
            {
                if (dataOut.Length >= expectedLength)
                {
                    // Unlike the set methods, a zero first byte does not return here; the status
                    // check and the copy below still run.
                    if (dataOut[0] == 0x00)
                    {
                        //RETURN_CODE_OK
                    }
                    else
                    {
                        int extraLength = 0;
                        if (dataOut.Length > 8)
                        {
                            if (dataOut[7] == (byte)0xff || dataOut[8] == (byte)0xff)
                            {
                                extraLength = 3;
                            }
                        }

                        if (dataOut != null)
                        {
                            if (dataOut.Length > 6 + extraLength)
                            {
                                if (dataOut[expectedLength + extraLength - 1] != 0)
                                {
                                    //response 0xFE03
                                    return IDTechSDK.Common.getIDGError(dataOut[expectedLength + extraLength - 2], dataOut[expectedLength + extraLength - 1]);
                                }
                            }
                        }
                    }

                    // Runs whether or not the first byte was zero. A nonzero byte at index 5 is
                    // passed to getIDGError with index 6 first and index 5 second, the reverse of
                    // the pair order used above.
                    if (dataOut[5] != 0)
                    {
                        return IDTechSDK.Common.getIDGError(dataOut[6], dataOut[5]);
                    }

                    // The payload starts at index 9 (expectedLength + 2). For example, a 30-byte
                    // reply yields a 21-byte list copied from indexes 9–29.
                    if (dataOut.Length > expectedLength + 2)
                    {
                        list = new byte[dataOut.Length - (expectedLength + 2)];
                        Array.Copy(dataOut, expectedLength + 2, list, 0, list.Length);
                    }
                }
            }

            return rc;
        }

        /// <summary>
        /// Sends command bytes 0x96 0x67 in the same empty 12-byte frame as
        /// emv_retrieveExceptionList and parses the reply identically. The bytes from index 9 go
        /// into record, which is left untouched when the reply has nine bytes or fewer.
        /// </summary>
        private static RETURN_CODE emv_retrieveCRLListIDG(ref byte[] record)
        {
            byte[] dataOut = new byte[4];
            byte[] packet;
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_OK;

            packet = new byte[12];

            packet[0] = (byte)0x96;
            packet[1] = (byte)0x67;
            packet[7] = (byte)0x00;
            packet[4] = (byte)0x00;
            packet[5] = (byte)0x00;
            packet[6] = (byte)0x00;

            packet[packet.Length - 4] = (byte)0x03;

            IDTechSDK.Common.crc16out(packet, true, true, IDTechSDK.Common.CRCFlags.SETCRC);//CRC starts at 1

            int expectedLength = 7;
            rc = IDTechSDK.IDTechComm.sendCommand(packet, ref dataOut, true, "");

            if (rc == RETURN_CODE.RETURN_CODE_OK)
            {
                if (dataOut.Length >= expectedLength)
                {
                    if (dataOut[0] == 0x00)
                    {
                        //RETURN_CODE_OK
                    }
                    else
                    {

                        int extraLength = 0;
                        if (dataOut.Length > 8)
                        {
                            if (dataOut[7] == (byte)0xff || dataOut[8] == (byte)0xff)
                            {
                                extraLength = 3;
                            }
                        }

                        if (dataOut != null)
                        {
                            if (dataOut.Length > 6 + extraLength)
                            {
                                if (dataOut[expectedLength + extraLength - 1] != 0)
                                {
                                    //response 0xFE03
                                    return IDTechSDK.Common.getIDGError(dataOut[expectedLength + extraLength - 2], dataOut[expectedLength + extraLength - 1]);
                                }
                            }
                        }
                    }

                    if (dataOut[5] != 0)
                    {
                        return IDTechSDK.Common.getIDGError(dataOut[6], dataOut[5]);
                    }

                    if (dataOut.Length > expectedLength + 2)
                    {
                        record = new byte[dataOut.Length - (expectedLength + 2)];
                        Array.Copy(dataOut, expectedLength + 2, record, 0, record.Length);
                    }
                }
            }

            return rc;
        }

        /// <summary>
        /// Fetches one log record per call and reports, through remaining, a count read from the
        /// reply. Unlike the list retrievals, it makes no separate check of the byte at index 5, so
        /// a nonzero value there does not turn into an error.
        /// </summary>
        public static RETURN_CODE emv_getTransactionLogRecord(ref byte[] record, ref int remaining)
        {
            byte[] dataOut = new byte[4];
            byte[] packet;
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_OK;

            packet = new byte[12];

            packet[0] = (byte)0xff;
            packet[1] = (byte)0x17;
            packet[7] = (byte)0x00;
            packet[4] = (byte)0x00;
            // Index 5 carries 0x02 while index 6, the length byte in the other commands, stays
            // zero.
            packet[5] = (byte)0x02;
            packet[6] = (byte)0x00;
            packet[7] = (byte)0x00;
            // Index 8 is also packet.Length − 4, so the 0x03 written next replaces this zero in
            // the frame that is sent.
            packet[8] = (byte)0x00;

            packet[packet.Length - 4] = (byte)0x03;

            IDTechSDK.Common.crc16out(packet, true, true, IDTechSDK.Common.CRCFlags.SETCRC);//CRC starts at 1

            int expectedLength = 7;
            rc = IDTechSDK.IDTechComm.sendCommand(packet, ref dataOut, true, "");

            if (rc == RETURN_CODE.RETURN_CODE_OK)
            {
                if (dataOut.Length >= expectedLength)
                {
                    if (dataOut[0] == 0x00)
                    {
                        //RETURN_CODE_OK
                    }
                    else
                    {
                        int extraLength = 0;
                        if (dataOut.Length > 8)
                        {
                            if (dataOut[7] == (byte)0xff || dataOut[8] == (byte)0xff)
                            {
                                extraLength = 3;
                            }
                        }

                        if (dataOut != null)
                        {
                            if (dataOut.Length > 6 + extraLength)
                            {
                                if (dataOut[expectedLength + extraLength - 1] != 0)
                                {
                                    //response 0xFE03
                                    return IDTechSDK.Common.getIDGError(dataOut[expectedLength + extraLength - 2], dataOut[expectedLength + extraLength - 1]);
                                }
                            }
                        }
                    }

                    // Reset before parsing so that a reply without a record reports zero. record
                    // itself is left as passed in when no record arrives.
                    remaining = 0;
                    if (dataOut.Length > expectedLength + 6)
                    {
                        // Record bytes start at index 14 (expectedLength + 7), after the count, so
                        // a 40-byte reply gives a 26-byte record.
                        record = new byte[dataOut.Length - (expectedLength + 7)];
                        Array.Copy(dataOut, expectedLength + 7, record, 0, record.Length);
                        // Builds a little-endian 32-bit value from indexes 10–13. For example,
                        // 0x2C, 0x01, 0x00, 0x00 gives 44 + 1 × 256 = 300. A byte at index 13 of 0x80 or
                        // more pushes the sum past int.MaxValue, and in the default unchecked
                        // context it wraps to a negative number.
                        remaining = dataOut[10] + dataOut[11] * 0x100 + dataOut[12] * 0x10000 + dataOut[13] * 0x1000000;
                    }
                }
            }

            return rc;
        }

        /// <summary>
        /// Requests revocation-list status with command bytes 0x96 0x68 and copies the reply from
        /// index 9 into status. Like the log request, it makes no separate check of the byte at
        /// index 5.
        /// </summary>
        public static RETURN_CODE emv_getCRLStatus(ref byte[] status)
        {
            byte[] dataOut = new byte[4];
            byte[] packet;
            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_OK;

            packet = new byte[12];

            packet[0] = (byte)0x96;
            packet[1] = (byte)0x68;
            packet[7] = (byte)0x00;
            packet[4] = (byte)0x00;
            packet[5] = (byte)0x00;
            packet[6] = (byte)0x00;

            packet[packet.Length - 4] = (byte)0x03;

            IDTechSDK.Common.crc16out(packet, true, true, IDTechSDK.Common.CRCFlags.SETCRC);//CRC starts at 1

            int expectedLength = 7;
            rc = IDTechSDK.IDTechComm.sendCommand(packet, ref dataOut, true, "");

            if (rc == RETURN_CODE.RETURN_CODE_OK)
            {
                if (dataOut.Length >= expectedLength)
                {
                    if (dataOut[0] == 0x00)
                    {
                        //RETURN_CODE_OK
                    }
                    else
                    {
                        int extraLength = 0;
                        if (dataOut.Length > 8)
                        {
                            if (dataOut[7] == (byte)0xff || dataOut[8] == (byte)0xff)
                            {
                                extraLength = 3;
                            }
                        }

                        if (dataOut != null)
                        {
                            if (dataOut.Length > 6 + extraLength)
                            {
                                if (dataOut[expectedLength + extraLength - 1] != 0)
                                {
                                    //response 0xFE03
                                    return IDTechSDK.Common.getIDGError(dataOut[expectedLength + extraLength - 2], dataOut[expectedLength + extraLength - 1]);
                                }
                            }
                        }
                    }

                    // Uses >= where the list retrievals use >. A reply of exactly nine bytes
                    // therefore replaces status with an empty array, while a shorter one leaves it
                    // as the caller passed it.
                    if (dataOut.Length >= expectedLength + 2)
                    {
                        status = new byte[dataOut.Length - (expectedLength + 2)];
                        Array.Copy(dataOut, expectedLength + 2, status, 0, status.Length);
                    }
                }
            }

            return rc;
        }
        #endregion
        #endregion

        #endregion
    }
}
