/*
 * Starts or activates an EMV transaction on the connected reader, and sends the host's answers to
 * the reader's LCD, PIN and MSR callbacks. emv_startTransaction and emv_activateTransaction set
 * shared state before sending: the fast-EMV flag, the listen timeout, IDT_Device._forceOnline and
 * _timeout, processingEMV on the profile comm and emvEvent on the current comm. A successful send
 * stamps the static emvStart. The callback responders first offer their built buffer to the comm's
 * injectEMVCommand. If the comm does not take it, they either pause the EMV listener, write
 * directly, fire the data-sent callback and resume, or go through sendCommand and the comm's
 * parser.
 */
using Embedded;
using IDTechSDK;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Torrirel {
    internal partial class IDTech_emv {
        /// <summary>
        /// Rejects either amount below 0 or above 9999999999 before any device state is touched.
        /// Defaults for the amount, other-amount and type tags are added only when the caller's
        /// tags lack them, so caller-supplied values win. Returns the sendCommand status.
        /// </summary>
        public static RETURN_CODE emv_startTransaction(double amount, double amtOther, int exponent, int type, int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false) {
            // Validate amount
            if (amount < 0 || amount > 9999999999) {
                return RETURN_CODE.RETURN_CODE_INPUT_INVALID;
            }
            if (amtOther < 0 || amtOther > 9999999999) {
                return RETURN_CODE.RETURN_CODE_INPUT_INVALID;
            }
            IDTechComm.setFastEMV(isFastEMV);
            IDTechComm IDtc = IDTechComm.currentComm();
            // Callbacks registered on the current comm are dropped before the new transaction.
            // emvEvent stays raised until the command has been sent and is lowered on both
            // outcomes below.
            IDtc?.clearAllCallbacks();
            if (IDtc != null) {
                IDtc.emvEvent = true;
            }
            RETURN_CODE retVal;
            byte[] retData = new byte[2048];
            byte[] commandBuffer = new byte[1024];
            // Set timeout
            IDTechComm.setListenTimeout((timeout + ConstantTable.GetInt32(3468)) * ConstantTable.GetInt32(3472));
            IDT_Device._forceOnline = forceOnline;
            IDT_Device._timeout = timeout;
            bool myAllowFallBack = IDT_Device._allowFallback;
            // This comm is looked up by device and connection type, separately from IDtc.
            // processingEMV is set on it, while emvEvent is set on IDtc.
            IDTechComm idTechComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (idTechComm != null) {
                idTechComm.processingEMV = true;
            }
            string timeoutString = Common.getTimeout(timeout);
            string timeoutEMVString = Common.getTimeout(timeout);
            // Populate tags with defaults if they are not set.
            if (tags == null) {
                tags = new byte[] { 0x00 };
            }
            Dictionary<string, string> tagsDic = Common.processTLVUnencrypted(tags);
            char[] amountDecimalPointIDTech = new char[] { '.' };
            string existing;
            // Builds a 12-digit zero-padded amount. The invariant-culture text is split at '.',
            // the fraction is cut or right-padded with '0' to exponent digits, and the whole part
            // is placed just left of it. Example: amount 12.5 with exponent 2 gives whole "12" and
            // fraction "5" padded to "50", so the tag value is 000000001250.
            if (!tagsDic.TryGetValue(StringTable.GetString(145), out existing)) {
                string[] amountDecimalSplit = amount.ToString(CultureInfo.InvariantCulture).Split(amountDecimalPointIDTech);
                char[] amountCentsValue = new char[1];
                if (amountDecimalSplit.Length == 2) {
                    amountCentsValue = amountDecimalSplit[1].ToCharArray();
                }
                char[] amountCentsPadded = new char[exponent];
                for (int i = 0; i < exponent; i++) {
                    amountCentsPadded[i] = '0';
                }
                char[] amountWholePartValue = amountDecimalSplit[0].ToCharArray();
                // check the amounts for overflow
                int amountUsed = amountCentsPadded.Length;
                // At most exponent fraction digits are copied, and extra digits are dropped rather
                // than rounded. For example, 1.239 with exponent 2 keeps "23".
                if (amountCentsValue.Length < amountUsed) {
                    amountUsed = amountCentsValue.Length;
                }
                for (int i = 0; i < amountUsed; i++) {
                    amountCentsPadded[i] = amountCentsValue[i];
                }
                char[] combinedArray = new char[12]; // 10 for int + exponent
                for (int i = 0; i < combinedArray.Length; i++) {
                    combinedArray[i] = '0';
                }
                int counter = 0;
                // The start index right-aligns the whole part so it ends where the fraction
                // begins. For "12" with exponent 2 it is 12 - 2 - 2 = 8, filling positions 8 and
                // 9.
                int wholePartIndex = 12 - amountWholePartValue.Length - amountCentsPadded.Length;
                while (counter < amountWholePartValue.Length) {
                    combinedArray[wholePartIndex] = amountWholePartValue[counter];
                    wholePartIndex += 1;
                    counter += 1;
                }
                counter = 0;
                // Fraction digits fill the last exponent positions, which are 10 and 11 for
                // exponent 2.
                int centsIndex = 12 - amountCentsPadded.Length;
                while (counter < amountCentsPadded.Length) {
                    combinedArray[centsIndex] = amountCentsPadded[counter];
                    centsIndex += 1;
                    counter += 1;
                }
                tagsDic.Add(StringTable.GetString(145), new string(combinedArray));
            }
            // Same formatting as the amount block, applied to amtOther under its own tag.
            if (!tagsDic.TryGetValue(StringTable.GetString(154), out existing)) {
                string[] amountDecimalSplit = amtOther.ToString(CultureInfo.InvariantCulture).Split(amountDecimalPointIDTech);
                char[] amountCentsValue = new char[1];
                if (amountDecimalSplit.Length == 2) {
                    amountCentsValue = amountDecimalSplit[1].ToCharArray();
                }
                char[] amountCentsPadded = new char[exponent];
                for (int i = 0; i < exponent; i++) {
                    amountCentsPadded[i] = '0';
                }
                char[] amountWholePartValue = amountDecimalSplit[0].ToCharArray();
                // check the amounts for overflow
                int amountUsed = amountCentsPadded.Length;
                if (amountCentsValue.Length < amountUsed) {
                    amountUsed = amountCentsValue.Length;
                }
                for (int i = 0; i < amountUsed; i++) {
                    amountCentsPadded[i] = amountCentsValue[i];
                }
                char[] combinedArray = new char[12]; // 10 for int + exponent
                for (int i = 0; i < combinedArray.Length; i++) {
                    combinedArray[i] = '0';
                }

                int counter = 0;
                int wholePartIndex = 12 - amountWholePartValue.Length - amountCentsPadded.Length;
                while (counter < amountWholePartValue.Length) {
                    combinedArray[wholePartIndex] = amountWholePartValue[counter];
                    wholePartIndex += 1;
                    counter += 1;
                }
                counter = 0;
                int centsIndex = 12 - amountCentsPadded.Length;
                while (counter < amountCentsPadded.Length) {
                    combinedArray[centsIndex] = amountCentsPadded[counter];
                    centsIndex += 1;
                    counter += 1;
                }
                tagsDic.Add(StringTable.GetString(154), new string(combinedArray));
            }
            if (!tagsDic.TryGetValue(StringTable.GetString(163), out existing)) {
                // The transaction type is stored as two uppercase hex digits, so type 9 becomes
                // "09".
                tagsDic.Add(StringTable.GetString(163), type.ToString("X2"));
            }
            // The encoded tag bytes replace the 1024-byte buffer allocated above, so the command
            // length is whatever encodeTags returns. Anything under 12 bytes is rejected.
            commandBuffer = Common.encodeTags(tagsDic);

            if (commandBuffer.Length < 12) {
                return RETURN_CODE.RETURN_CODE_INPUT_INVALID;
            }

            IDTechComm.waitForAdditionalData(true);
            retVal = IDTechComm.sendCommand(commandBuffer, ref retData, true);
            // On a failed send the EMV state is rolled back: processingEMV is cleared, listening
            // is handed back to Profile.resumeListen, emvEvent is lowered, and the send status is
            // returned unchanged.
            if (retVal != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                if (idTechComm != null) {
                    idTechComm.processingEMV = false;
                }
                // didn't get the command thru, back to HID poll
                Profile.resumeListen(IDtc);
                if (IDtc != null) {
                    IDtc.emvEvent = false;
                }
                return retVal;
            }
            // emvStart is a static shared with the rest of IDTech_emv and records when the command
            // was accepted.
            emvStart = DateTime.Now;

            // emvEvent is lowered on success too, while processingEMV stays set on the profile
            // comm.
            if (IDtc != null) {
                IDtc.emvEvent = false;
            }
            return retVal;
        }

        /// <summary>
        /// Same setup, timeout and send sequence as emv_startTransaction, but with no amount checks
        /// and no default tags. The caller's tags are encoded as given and must still produce at
        /// least 12 bytes.
        /// </summary>
        public static RETURN_CODE emv_activateTransaction(int timeout, byte[] tags, bool forceOnline, bool isFastEMV = false) {
            IDTechComm.setFastEMV(isFastEMV);
            IDTechComm IDtc = IDTechComm.currentComm();
            IDtc?.clearAllCallbacks();
            if (IDtc != null) {
                IDtc.emvEvent = true;
            }
            RETURN_CODE retVal;
            byte[] retData = new byte[2048];
            byte[] commandBuffer = new byte[1024];
            // Set timeout
            IDTechComm.setListenTimeout((timeout + ConstantTable.GetInt32(3708)) * ConstantTable.GetInt32(3712));
            IDT_Device._forceOnline = forceOnline;
            IDT_Device._timeout = timeout;
            bool myAllowFallBack = IDT_Device._allowFallback;
            IDTechComm idTechComm = Profile.getComm(IDT_Device.getDeviceType(), IDT_Device.getConnectionType());
            if (idTechComm != null) {
                idTechComm.processingEMV = true;
            }
            string timeoutString = Common.getTimeout(timeout);
            string timeoutEMVString = Common.getTimeout(timeout);
            // Populate tags with defaults if they are not set.
            if (tags == null) {
                tags = new byte[] { 0x00 };
            }
            Dictionary<string, string> tagsDic = Common.processTLVUnencrypted(tags);
            char[] amountDecimalPoint = new char[] { '.' };
            commandBuffer = Common.encodeTags(tagsDic);

            if (commandBuffer.Length < 12) {
                return RETURN_CODE.RETURN_CODE_INPUT_INVALID;
            }

            IDTechComm.waitForAdditionalData(true);
            retVal = IDTechComm.sendCommand(commandBuffer, ref retData, true);
            // Failure handling mirrors emv_startTransaction: processingEMV and emvEvent are
            // cleared and listening resumes through Profile.
            if (retVal != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                if (idTechComm != null) {
                    idTechComm.processingEMV = false;
                }
                // didn't get the command thru, back to HID poll
                Profile.resumeListen(IDtc);
                if (IDtc != null) {
                    IDtc.emvEvent = false;
                }
                return retVal;
            }
            emvStart = DateTime.Now;

            if (IDtc != null) {
                IDtc.emvEvent = false;
            }
            return retVal;
        }

        /// <summary>
        /// Answers a reader LCD callback. Returns DEVICE_NOT_CONNECTED when no comm matches the
        /// stored device and connection type.
        /// </summary>
        public static RETURN_CODE emv_callbackResponseLCD(EMV_LCD_DISPLAY_MODE type, byte selection) {
            // check for escape
            IDTechComm idTechComm = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
            if (idTechComm == null) {
                return RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONNECTED;
            }
            // The RETURN mode builds no command. The comm writes its own response packet, the
            // data-sent callback receives a fixed byte sequence from StringTable, and EMV
            // listening resumes.
            if (type == EMV_LCD_DISPLAY_MODE.EMV_LCD_RETURN) {
                // host is telling us that we should return
                idTechComm.writeARResponsePacket();
                // trigger data sent callback
                IDT_Device.sendDataSentCallback(idTechComm.getDeviceType(), Common.getByteArray(StringTable.GetString(168)), idTechComm.IP);
                // resume the thread listening scheme used by EMV
                idTechComm.resumeEMVListen();

                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }

            byte[] ack = new byte[1024];
            byte[] commandBuffer = new byte[1024];
            StringBuilder stringBuilder = new StringBuilder();
            // Type and selection are each rendered as two hex digits. EMV_LCD_NONE carries only
            // the type, and every other mode carries both type and selection.
            string strSelection = selection.ToString("X2");
            int intType = (int)type;
            string strType = intType.ToString("X2");
            if (type == EMV_LCD_DISPLAY_MODE.EMV_LCD_NONE) {
                stringBuilder.Append(StringTable.GetString(245) + strType);
            } else {
                stringBuilder.Append(StringTable.GetString(254) + strType + StringTable.GetString(245) + strSelection);
            }
            if (commandBuffer.Length < 12) {
                return RETURN_CODE.RETURN_CODE_INPUT_INVALID;
            }
            else {
                // If the comm takes the buffer through injectEMVCommand, the method returns
                // success at once and skips the direct write.
                if (idTechComm.injectEMVCommand(commandBuffer)) {
                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
                // Otherwise the EMV listener is paused, the buffer is written directly, the
                // data-sent callback fires and the listener resumes, in that order, before success
                // is returned.
                idTechComm.pauseEMVListen();

                uint retVal = idTechComm.usb_com_Write(commandBuffer);

                // trigger data sent callback
                IDT_Device.sendDataSentCallback(idTechComm.getDeviceType(), commandBuffer, idTechComm.IP);
                // resume the thread listening scheme used by EMV
                idTechComm.resumeEMVListen();

                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
        }

        /// <summary>
        /// Sends the host's PIN-entry result back to the reader. Any mode other than EMV_PIN_NONE
        /// requires a non-null PIN of at least one byte, so an empty array is rejected as well.
        /// </summary>
        public static RETURN_CODE emv_callbackResponsePIN(EMV_PIN_MODE type, byte[] KSN, byte[] PIN){
            byte[] ack = new byte[1024];
            byte[] commandBuffer = new byte[1024];
            if (type != EMV_PIN_MODE.EMV_PIN_NONE) {
                // If processing Online or Offline PIN the PIN cannot be NULL, but can be 0-length
                if (PIN == null) {
                    return RETURN_CODE.RETURN_CODE_INPUT_INVALID;
                }
                if (PIN.Length == 0) {
                    return RETURN_CODE.RETURN_CODE_INPUT_INVALID;
                }
            }
            StringBuilder stringBuilder = new StringBuilder();
            // length is written as two hex digits at the head of the payload. EMV_PIN_NONE keeps
            // the fixed 6 and uses a fixed StringTable body.
            int length = 6;
            int intType = (int)type;
            if (type == EMV_PIN_MODE.EMV_PIN_NONE) {
                stringBuilder.Append(StringTable.GetString(263));
            }
            else if (type == EMV_PIN_MODE.EMV_PIN_STATUS || type == EMV_PIN_MODE.EMV_PIN_BYPASS || type == EMV_PIN_MODE.EMV_PIN_BAD_PARAM) {
                // Status, bypass and bad-parameter replies carry the mode and the PIN but no KSN.
                // length is 8 plus the PIN bytes, so a 4-byte PIN gives 12, written as "0C".
                length = 8 + PIN.Length;
                stringBuilder.Append(length.ToString("X2") + StringTable.GetString(105));
                stringBuilder.Append(intType.ToString("X2"));
                stringBuilder.Append(StringTable.GetString(276));
                stringBuilder.Append(PIN.Length.ToString("X2") + StringTable.GetString(105) + Common.getHexStringFromBytes(PIN));
            }
            else {
                // Online and offline PIN replies also carry the KSN, which must be non-null here.
                // The fixed parts add up to 11, so a 10-byte KSN with an 8-byte PIN gives 29,
                // written as "1D".
                length = 2+1+1+1+2+KSN.Length+1+1+2+PIN.Length;
                stringBuilder.Append(length.ToString("X2") + StringTable.GetString(105));
                stringBuilder.Append(intType.ToString("X2"));
                stringBuilder.Append(KSN.Length.ToString("X2") + StringTable.GetString(105) + Common.getHexStringFromBytes(KSN));
                stringBuilder.Append(PIN.Length.ToString("X2") + StringTable.GetString(105) + Common.getHexStringFromBytes(PIN));
            }
            // A fixed StringTable prefix is placed before the built hex text, and the combined hex
            // is converted to bytes.
            commandBuffer = Common.getByteArray(StringTable.GetString(285) + stringBuilder.ToString());
            if (commandBuffer.Length < 12) {
                return RETURN_CODE.RETURN_CODE_INPUT_INVALID;
            }
            else {
                // A missing comm is reported only after the payload has been built. Delivery then
                // follows the same inject-or-write path as emv_callbackResponseLCD.
                IDTechComm myDevice = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
                if (myDevice != null) {
                    if (myDevice.injectEMVCommand(commandBuffer)) {
                        return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                    }
                } else {
                    return RETURN_CODE.RETURN_CODE_DEVICE_NOT_CONNECTED;
                }
                bool result = myDevice.pauseEMVListen();

                uint retVal = myDevice.usb_com_Write(commandBuffer);

                // trigger data sent callback
                IDT_Device.sendDataSentCallback(myDevice.getDeviceType(), commandBuffer, myDevice.IP);
                // resume the thread listening scheme used by EMV
                myDevice.resumeEMVListen();

                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
        }

        /// <summary>
        /// Returns swiped MSR data to the reader. MSR must be non-null, because its length is read
        /// straight away.
        /// </summary>
        public static RETURN_CODE emv_callbackResponseMSR(byte[] MSR) {
            byte[] ack = new byte[1024];
            byte[] commandBuffer = new byte[1024];
            StringBuilder stringBuilder = new StringBuilder();
            int msrLength = MSR.Length;
            // The payload length goes out low byte first. A 300-byte MSR is 0x012C and is appended
            // as "2C01" ahead of the data's hex.
            byte highByte = (byte)(msrLength >> 8 & 0xFF);
            byte lowByte = (byte)(msrLength & 0xFF);
            stringBuilder.Append(lowByte.ToString("X2"));
            stringBuilder.Append(highByte.ToString("X2"));
            stringBuilder.Append(Common.getHexStringFromBytes(MSR));
            commandBuffer = Common.getByteArray(StringTable.GetString(302) + stringBuilder.ToString());
            if (commandBuffer.Length < 12) {
                return RETURN_CODE.RETURN_CODE_INPUT_INVALID;
            }
            else {
                IDTechComm myDevice = Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType);
                if (myDevice != null) {
                    // An injected buffer ends the call with success. Otherwise the command goes
                    // through sendCommand, and its reply is fed back into the comm's own parser.
                    if (myDevice.injectEMVCommand(commandBuffer)) {
                        return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                    }
                }
                RETURN_CODE retVal = IDTechComm.sendCommand(commandBuffer, ref ack, true);
                if (retVal != RETURN_CODE.RETURN_CODE_DO_SUCCESS) {
                    return retVal;
                }

                // makeCommand turns the reply into a packet. When that packet is longer than 7
                // bytes and byte 4 is zero, byte 5 is overwritten with a ConstantTable value
                // before parsing.
                byte[] inject = Common.makeCommand(ack);

                if (inject.Length > 7) {
                    if (inject[4] == 0) {
                        inject[5] = (byte)ConstantTable.GetInt32(3912);
                    }
                }

                // Both calls fetch the comm from Profile again. parseData handles the adjusted
                // packet, and parserEMVCallback then receives a fixed StringTable sequence. The
                // method returns the send status, not the parser's result.
                Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).parseData(inject);
                bool success= Profile.getComm(IDT_Device._deviceType, IDT_Device._connectionType).parserEMVCallback(Common.getByteArray(StringTable.GetString(319)));

                return retVal;
            }
        }
    }
}
