/*
 * Turns raw byte frames from IDTech card readers into IDTTransactionData results and hands them to
 * the SDK through IDT_Device.sendCallback. processReceivedData is the single entry point. It first
 * drops stale or filler frames. It then tests the frame against a series of layouts, chosen by
 * sender, by frame bytes and by shared IDT_Device flags (emvEvent, cardSwiped, pinpadEvent,
 * creditdebitEvent, _bypassCompletion). The first layout that matches parses the frame, fires a
 * callback, resets SDK status and returns. Frames that match no earlier layout reach a common tail
 * that sends whatever has been filled in, while checkTTK rebuilds EMV tags into a fixed tag list.
 */
namespace Alribex_parse {
    /// <summary>
    /// Purely static: besides constants, the only state is attributeByte, which processReceivedData
    /// and checkTTK share across calls.
    /// </summary>
    internal class IDTech_parse {
        /// <summary>
        /// Short aliases for SDK enum values, so the byte-level branches below stay readable; the
        /// device aliases are compared with the sender argument and with IDT_Device._deviceType.
        /// </summary>
        private const IDTechSDK.IDT_DEVICE_Types DeviceUniPay = IDTechSDK.IDT_DEVICE_Types.UNIPAY;
        private const IDTechSDK.IDT_DEVICE_Types DeviceAugusta = IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA;
        private const IDTechSDK.IDT_DEVICE_Types DeviceAugustaKb = IDTechSDK.IDT_DEVICE_Types.AUGUSTA_KB;
        private const IDTechSDK.IDT_DEVICE_Types DeviceKioskIII = IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_KIOSK_III;
        private const IDTechSDK.IDT_DEVICE_Types DeviceMiniSmartII = IDTechSDK.IDT_DEVICE_Types.MINISMART_II;
        private const IDTechSDK.IDT_DEVICE_Types DeviceUniPayIII = IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_UNIPAY_III;
        private const IDTechSDK.IDT_DEVICE_Types DeviceSpectrumPro = IDTechSDK.IDT_DEVICE_Types.SPECTRUM_PRO;
        private const IDTechSDK.IDT_DEVICE_Types DeviceAlribex = IDTechSDK.IDT_DEVICE_Types.ALRIBEX;
        private const IDTechSDK.IDT_DEVICE_Types DeviceNeo = IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_NEO2;
        private const IDTechSDK.IDT_DEVICE_Types DeviceVp3300 = IDTechSDK.IDT_DEVICE_Types.VP3300;
        private const IDTechSDK.IDT_DEVICE_Types DeviceAugustaS = IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SA;
        private const IDTechSDK.IDT_DEVICE_Types DeviceVp8800 = IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP8800;
        private const IDTechSDK.IDT_DEVICE_Types DeviceNga = IDTechSDK.IDT_DEVICE_Types.NGA;

        /// <summary>
        /// Callback states passed as the first argument of IDT_Device.sendCallback; each one tells
        /// the receiver how to read the data argument that follows.
        /// </summary>
        private const IDTechSDK.DeviceState StateTransactionData = IDTechSDK.DeviceState.TRANSACTION_DATA;
        private const IDTechSDK.DeviceState StateMsrTimeout = IDTechSDK.DeviceState.MSR_TIMEOUT;
        private const IDTechSDK.DeviceState StateEmvTimeout = IDTechSDK.DeviceState.EMV_TIMEOUT;
        private const IDTechSDK.DeviceState StateTransactionFailed = IDTechSDK.DeviceState.TRANSACTION_FAILED;
        private const IDTechSDK.DeviceState StateMsrCancelled = IDTechSDK.DeviceState.MSR_CANCELLED;
        private const IDTechSDK.DeviceState StateNotification = IDTechSDK.DeviceState.NOTIFICATION;
        private const IDTechSDK.DeviceState StatePinCancelled = IDTechSDK.DeviceState.PIN_CANCELLED;
        private const IDTechSDK.DeviceState StatePinTimeout = IDTechSDK.DeviceState.PIN_TIMEOUT;
        private const IDTechSDK.DeviceState StateTagData = IDTechSDK.DeviceState.TAG_DATA;
        private const IDTechSDK.DeviceState StateCreditDebit = IDTechSDK.DeviceState.CREDIT_DEBIT;

        /// <summary>
        /// Stored in IDTTransactionData.Event to tell the receiver whether the record carries
        /// card-swipe data, EMV data, PIN data or an ineligible-card result.
        /// </summary>
        private const IDTechSDK.EVENT_TRANSACTION_DATA_Types EventCardData = IDTechSDK.EVENT_TRANSACTION_DATA_Types.DATA;
        private const IDTechSDK.EVENT_TRANSACTION_DATA_Types EventEmvData = IDTechSDK.EVENT_TRANSACTION_DATA_Types.EMV_DATA;
        private const IDTechSDK.EVENT_TRANSACTION_DATA_Types EventNotEligible = IDTechSDK.EVENT_TRANSACTION_DATA_Types.NOT_ELIGIBLE;
        private const IDTechSDK.EVENT_TRANSACTION_DATA_Types EventPinData = IDTechSDK.EVENT_TRANSACTION_DATA_Types.PIN_DATA;

        /// <summary>
        /// Only the timeout, cancelled and failure kinds are forwarded by processNotification; NONE
        /// is just the starting value for the by-ref lookup.
        /// </summary>
        private const IDTechSDK.EVENT_NOTIFICATION_Types NotificationNone = IDTechSDK.EVENT_NOTIFICATION_Types.NONE;
        private const IDTechSDK.EVENT_NOTIFICATION_Types NotificationTimeout = IDTechSDK.EVENT_NOTIFICATION_Types.TIMEOUT;
        private const IDTechSDK.EVENT_NOTIFICATION_Types NotificationCancelled = IDTechSDK.EVENT_NOTIFICATION_Types.CANCELLED;
        private const IDTechSDK.EVENT_NOTIFICATION_Types NotificationFailure = IDTechSDK.EVENT_NOTIFICATION_Types.FAILURE;

        private const IDTechSDK.CAPTURE_ENCRYPT_TYPE EncryptTdes = IDTechSDK.CAPTURE_ENCRYPT_TYPE.TDES;
        private const IDTechSDK.CAPTURE_ENCRYPT_TYPE EncryptAes = IDTechSDK.CAPTURE_ENCRYPT_TYPE.AES;
        private const IDTechSDK.CAPTURE_ENCRYPT_TYPE EncryptNone = IDTechSDK.CAPTURE_ENCRYPT_TYPE.NONE;
        private const IDTechSDK.CAPTURE_CARD_TYPE CardTypeMsr = IDTechSDK.CAPTURE_CARD_TYPE.MSR;
        private const IDTechSDK.CAPTURE_ENCODE_TYPE EncodeIso = IDTechSDK.CAPTURE_ENCODE_TYPE.ISO;
        private const IDTechSDK.CAPTURE_ENCODE_TYPE EncodeAamva = IDTechSDK.CAPTURE_ENCODE_TYPE.AAMVA;

        /// <summary>
        /// ReturnNotEligible is a raw cast of 2, used only as the return code of the
        /// TRANSACTION_FAILED callback sent when IDT_Device.IsEligible rejects an EMV frame.
        /// </summary>
        private const IDTechSDK.RETURN_CODE ReturnSuccess = IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        private const IDTechSDK.RETURN_CODE ReturnNotEligible = (IDTechSDK.RETURN_CODE)2;

        /// <summary>
        /// Compared with IDT_Device._protocolType to pick the framed layout (ProtocolIdg) or the
        /// NGA layout (ProtocolNga).
        /// </summary>
        private const IDTechSDK.DEVICE_PROTOCOL_Types ProtocolIdg = IDTechSDK.DEVICE_PROTOCOL_Types.PROTOCOL_P2;
        private const IDTechSDK.DEVICE_PROTOCOL_Types ProtocolNga = IDTechSDK.DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_ENHANCED;
        private const IDTechSDK.DEVICE_INTERFACE_Types InterfaceUsb = IDTechSDK.DEVICE_INTERFACE_Types.DEVICE_INTERFACE_USB;
        private const IDTechSDK.CTLS_APPLICATION CtlsNotContactless = IDTechSDK.CTLS_APPLICATION.NOT_CONTACTLESS;
        private const IDTechSDK.TRANS_ERROR_CODE TransErrorExtendedStatus = IDTechSDK.TRANS_ERROR_CODE.EXTENDED_STATUS;

        /// <summary>
        /// EMV result codes written into emv_resultCode; several branches below pick one of these
        /// from a status byte or from a tag value.
        /// </summary>
        private const IDTechSDK.EMV_RESULT_CODE ResultApproved = IDTechSDK.EMV_RESULT_CODE.APPROVED;
        private const IDTechSDK.EMV_RESULT_CODE ResultDeclined = IDTechSDK.EMV_RESULT_CODE.DECLINED;
        private const IDTechSDK.EMV_RESULT_CODE ResultGoOnline = IDTechSDK.EMV_RESULT_CODE.GO_ONLINE;
        private const IDTechSDK.EMV_RESULT_CODE ResultNotAccepted = IDTechSDK.EMV_RESULT_CODE.NOT_ACCEPTED;
        private const IDTechSDK.EMV_RESULT_CODE ResultUseMagstripe = IDTechSDK.EMV_RESULT_CODE.USE_MAGSTRIPE;
        private const IDTechSDK.EMV_RESULT_CODE ResultCtlsOnline = IDTechSDK.EMV_RESULT_CODE.CTLS_ONLINE;
        private const IDTechSDK.EMV_RESULT_CODE ResultStartSuccess = IDTechSDK.EMV_RESULT_CODE.START_SUCCESS;
        private const IDTechSDK.EMV_RESULT_CODE ResultMsrSuccess = IDTechSDK.EMV_RESULT_CODE.MSR_SUCCESS;
        private const IDTechSDK.EMV_RESULT_CODE ResultOnlineApproved = IDTechSDK.EMV_RESULT_CODE.ONLINE_APPROVED;
        private const IDTechSDK.EMV_RESULT_CODE ResultOnlineDeclined = IDTechSDK.EMV_RESULT_CODE.ONLINE_DECLINED;
        private const IDTechSDK.EMV_RESULT_CODE ResultReversal = IDTechSDK.EMV_RESULT_CODE.REVERSAL;
        private const IDTechSDK.EMV_RESULT_CODE ResultAdviseReversal = IDTechSDK.EMV_RESULT_CODE.ADVISE_REVERSAL;
        private const IDTechSDK.EMV_RESULT_CODE ResultNoResponse = IDTechSDK.EMV_RESULT_CODE.NO_RESPONSE;
        private const IDTechSDK.EMV_RESULT_CODE ResultNoStatus = IDTechSDK.EMV_RESULT_CODE.NO_STATUS;

        /// <summary>
        /// Hex string of concatenated tag identifiers, turned into bytes by Common.getByteArray and
        /// passed to emv_retrieveTransactionResult in the UniPay III branch; when that comm reports
        /// isAlternate, a shorter literal list is used in its place.
        /// </summary>
        private const string DefaultResultTags = "9F399F029F039F359F1E9A9C9F339F15";

        /// <summary>
        /// Reset to 0 at the start of every processReceivedData call, then set from a frame byte or
        /// from tag DFEE26; its final value is passed to setTransactionAttributes, both in the
        /// common tail and in checkTTK.
        /// </summary>
        private static byte attributeByte = 0;

        /// <summary>
        /// Reads the product name and file version from the file behind the executing assembly and
        /// returns them as one line ending in CR LF.
        /// </summary>
        public static string DLL_Version() {
            string productName = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductName;
            string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            return string.Format("{0}, Version {1}\r\n", productName, fileVersion);
        }

        /// <summary>
        /// Reads a track of the given length as a string and moves pos past it; if the next byte is
        /// 13, it is skipped too, so the following track begins at the right place.
        /// </summary>
        private static string readTrack(byte[] data, ref int pos, int length) {
            string track = IDTechSDK.Common.byteToString(data, pos, length);
            pos += length;
            // This check reads the byte just after the track, so the buffer must hold at least one
            // more byte beyond each track.
            if (data[pos] == 13) pos++;
            return track;
        }

        /// <summary>
        /// Copies count bytes from pos into a new array and moves pos past them; the sequential
        /// parsers below depend on pos always landing on the next field.
        /// </summary>
        private static byte[] readBytes(byte[] data, ref int pos, int count) {
            byte[] result = new byte[count];
            System.Array.Copy(data, pos, result, 0, count);
            pos += count;
            return result;
        }

        /// <summary>
        /// Same as readBytes, but each byte becomes one char of the returned string, with no text
        /// decoding step.
        /// </summary>
        private static string readChars(byte[] data, ref int pos, int count) {
            char[] result = new char[count];
            System.Array.Copy(data, pos, result, 0, count);
            pos += count;
            return new string(result);
        }

        /// <summary>
        /// Bounds test written as offset &lt;= Length - count rather than offset + count &lt;=
        /// Length, so a large count cannot overflow; for example, Length 20, offset 14, count 6
        /// passes, while count 7 fails.
        /// </summary>
        private static bool hasBytes(byte[] data, int offset, int count) {
            return offset >= 0 && count >= 0 && offset <= data.Length - count;
        }

        /// <summary>
        /// Rounds length up to a whole number of blocks: 37 with block size 8 gives padding 3 and
        /// returns 40, while 32 returns 32, because a full block of padding is reset to 0.
        /// </summary>
        private static int paddedLength(int length, int blockSize) {
            int padding = blockSize - length % blockSize;
            if (padding == blockSize) padding = 0;
            return length + padding;
        }

        /// <summary>
        /// Looks at the fifth character after the '=' in track 2: a '2' or '6' sets iccPresent to
        /// 1, any other value sets 2 if it is still 0, and a field too short or missing leaves
        /// iccPresent unchanged.
        /// </summary>
        private static void markIccFromTrack2(string track2, IDTechSDK.IDTTransactionData cData) {
            string[] fields = track2.Split('=');
            if (fields.Length > 1 && fields[1].Length >= 5) {
                char serviceCode = fields[1][4];
                if (serviceCode == '2' || serviceCode == '6') cData.iccPresent = 1;
                if (cData.iccPresent == 0) cData.iccPresent = 2;
            }
        }

        /// <summary>
        /// Parses a plaintext NGA-style swipe: track lengths sit in bytes 3 to 5 and the track text
        /// starts at byte 9, with tracks read back to back through readTrack.
        /// </summary>
        private static void parserPlaintextNGAMSRFormat(IDTechSDK.IDTTransactionData cData, byte[] resData) {
            cData.captureEncryptType = EncryptNone;
            cData.captureCardType = CardTypeMsr;
            // Plaintext swipes are marked with encryption NONE, card type MSR and isCTLS 2 before
            // any track is read.
            cData.isCTLS = 2;
            cData.msr_track1Length = resData[3];
            cData.msr_track2Length = resData[4];
            cData.msr_track3Length = resData[5];
            // Bytes 6 to 8 are never read; track 1 starts at byte 9, and each later track starts
            // where readTrack left pos.
            int pos = 9;
            if (cData.msr_track1Length > 0) {
                cData.msr_track1 = readTrack(resData, ref pos, cData.msr_track1Length);
            }
            if (cData.msr_track2Length > 0) {
                cData.msr_track2 = readTrack(resData, ref pos, cData.msr_track2Length);
                // Same service-code rule as markIccFromTrack2: a '2' or '6' in the fifth character
                // after '=' sets iccPresent to 1, otherwise 2 if it is still 0.
                string[] fields = cData.msr_track2.Split('=');
                if (fields.Length > 1 && fields[1].Length >= 5) {
                    char serviceCode = fields[1][4];
                    if (serviceCode == '2' || serviceCode == '6') cData.iccPresent = 1;
                    if (cData.iccPresent == 0) cData.iccPresent = 2;
                }
            }
            if (cData.msr_track3Length > 0) {
                cData.msr_track3 = readTrack(resData, ref pos, cData.msr_track3Length);
            }
            cData.Event = EventCardData;
        }

        /// <summary>
        /// Parses an encrypted UniPay swipe. The header in bytes 0 to 10 carries flags and lengths,
        /// and the fields that follow are read in a fixed order, each one only when its status bit
        /// is set.
        /// </summary>
        private static void parserUniPayEncryptionMSRFormat(IDTechSDK.IDTTransactionData cData, byte[] resData) {
            cData.msr_rawData = resData;
            // Bit value 2 of byte 0 chooses AES when set and TDES when clear; the same byte also
            // drives setTransactionAttributes.
            if ((resData[0] & 2) == 2) cData.captureEncryptType = EncryptAes;
            if ((resData[0] & 2) == 0) cData.captureEncryptType = EncryptTdes;
            IDTechSDK.IDTTransactionData.setTransactionAttributes(resData[0], ref cData);
            cData.msr_captureEncodeStatus = resData[5];
            int track1Length = resData[6];
            int track2Length = resData[7];
            int track3Length = resData[8];
            int trackStatus = resData[9];
            int encryptedStatus = resData[10];
            // The block size chosen here is what paddedLength uses for the encrypted track lengths
            // below.
            int blockSize = cData.captureEncryptType == EncryptAes ? 16 : 8;
            // Bit value 32 of the track-status byte sets iccPresent to 1; otherwise it becomes 2
            // if it is still 0.
            if ((trackStatus & 32) == 32) cData.iccPresent = 1;
            if (cData.iccPresent == 0) cData.iccPresent = 2;
            // Fields start at byte 11 and are read strictly in this order: clear tracks, encrypted
            // tracks, session ID, hashes, RSN, KSN. Reading any field out of order would shift
            // every field after it.
            int pos = 11;
            if ((trackStatus & 1) == 1) {
                cData.msr_track1 = readChars(resData, ref pos, track1Length);
                cData.msr_track1Length = track1Length;
            }
            if ((trackStatus & 2) == 2) {
                cData.msr_track2 = readChars(resData, ref pos, track2Length);
                cData.msr_track2Length = track2Length;
            }
            if ((trackStatus & 4) == 4) {
                cData.msr_track3 = readChars(resData, ref pos, track3Length);
                cData.msr_track3Length = track3Length;
            }
            // Encrypted tracks take the clear length rounded up to the cipher block. For example,
            // track 2 of length 37 takes 48 bytes under AES and 40 under TDES.
            if ((encryptedStatus & 1) == 1) cData.msr_encTrack1 = readBytes(resData, ref pos, paddedLength(track1Length, blockSize));
            if ((encryptedStatus & 2) == 2) cData.msr_encTrack2 = readBytes(resData, ref pos, paddedLength(track2Length, blockSize));
            if ((encryptedStatus & 4) == 4) cData.msr_encTrack3 = readBytes(resData, ref pos, paddedLength(track3Length, blockSize));
            // The 8-byte session ID comes before the three 20-byte hashes, each read only when its
            // encrypted-status bit (64, 8, 16, 32) is set.
            if ((encryptedStatus & 64) == 64) cData.msr_sessionID = readBytes(resData, ref pos, 8);
            if ((encryptedStatus & 8) == 8) cData.msr_hashTrack1 = readBytes(resData, ref pos, 20);
            if ((encryptedStatus & 16) == 16) cData.msr_hashTrack2 = readBytes(resData, ref pos, 20);
            if ((encryptedStatus & 32) == 32) cData.msr_hashTrack3 = readBytes(resData, ref pos, 20);
            // The 10-character RSN is read only when more than 10 bytes remain; the 10-byte KSN
            // then also needs bit value 128 and more than 10 bytes still left after the RSN.
            if (resData.Length - pos > 10) {
                cData.device_RSN = readChars(resData, ref pos, 10);
            }
            if ((encryptedStatus & 128) == 128 && resData.Length - pos > 10) {
                cData.msr_KSN = readBytes(resData, ref pos, 10);
            }
        }

        /// <summary>
        /// Parses a plaintext UniPay swipe: byte 0 holds attribute bits and the track text starts
        /// at byte 1.
        /// </summary>
        private static void parserUniPayPlaintextMSRFormat(IDTechSDK.IDTTransactionData cData, byte[] resData) {
            char[] chars = new char[resData.Length - 1];
            System.Array.Copy(resData, 1, chars, 0, chars.Length);
            // The encryption type is bit value 2 of byte 0 shifted down, plus 1, so it is always
            // enum value 1 or 2.
            cData.captureEncryptType = (IDTechSDK.CAPTURE_ENCRYPT_TYPE)(((resData[0] & 2) >> 1) + 1);
            IDTechSDK.IDTTransactionData.setTransactionAttributes(resData[0], ref cData);
            // Tracks are split out only when byte 1 equals 37; otherwise only the encryption type
            // and attributes are set.
            if (resData[1] == 37) {
                string[] tracks = new string(chars).Split('?');
                cData.msr_cardType = EncodeIso;
                // Split removes the '?' separators, so it is appended back; pieces of one
                // character or less are skipped as empty.
                if (tracks.Length > 0 && tracks[0].Length > 1) {
                    cData.msr_track1 = tracks[0] + "?";
                    cData.msr_track1Length = cData.msr_track1.Length;
                }
                if (tracks.Length > 1 && tracks[1].Length > 1) {
                    cData.msr_track2 = tracks[1] + "?";
                    cData.msr_track2Length = cData.msr_track2.Length;
                }
                if (tracks.Length > 2 && tracks[2].Length > 1) {
                    cData.msr_track3 = tracks[2] + "?";
                    cData.msr_track3Length = cData.msr_track3.Length;
                    // A third track that begins with '%' switches the card encoding from ISO to
                    // AAMVA.
                    if (cData.msr_track3.StartsWith("%")) {
                        cData.msr_cardType = EncodeAamva;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true whenever Common.checkNotification recognizes a notification, even a kind
        /// that is not forwarded, so the caller stops processing that frame either way.
        /// </summary>
        private static bool processNotification(byte[] resData) {
            IDTechSDK.EVENT_NOTIFICATION_Types notification = NotificationNone;
            bool isNotification = IDTechSDK.Common.checkNotification(resData, ref notification);
            if (isNotification) {
                if (notification == NotificationTimeout || notification == NotificationCancelled || notification == NotificationFailure) {
                    // The callback gets a fresh record that carries only the Notification value,
                    // and SDK status is reset before the callback fires.
                    IDTechSDK.IDTTransactionData cData = new IDTechSDK.IDTTransactionData();
                    cData.Notification = notification;
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    IDTechSDK.IDT_Device.sendCallback(StateNotification, null, cData, null, ReturnSuccess);
                }
            }
            return isNotification;
        }

        /// <summary>
        /// Runs on a background task when a START_SUCCESS result arrives and _autoAuthenticate is
        /// on; status is reset first, then the shared controller authenticates with a null
        /// argument.
        /// </summary>
        private static void threadAuthenticate() {
            IDTechSDK.IDT_Device.resetSDKStatus();
            IDTechSDK.IDT_Device.SharedController.emv_authenticateTransaction(null);
        }

        /// <summary>
        /// True under the P2 protocol or when the Spectrum Pro sends, whatever the protocol; it
        /// gates the framed layouts that read byte 10 as a command byte.
        /// </summary>
        private static bool isIdgSender(IDTechSDK.IDT_DEVICE_Types sender) {
            return IDTechSDK.IDT_Device._protocolType == ProtocolIdg || sender == DeviceSpectrumPro;
        }

        /// <summary>
        /// The seven reader types whose contactless responses and framed results are parsed by
        /// isCtlsResponse and isIdgFrame.
        /// </summary>
        private static bool isIdgReader(IDTechSDK.IDT_DEVICE_Types sender) {
            return sender == DeviceAugusta || sender == DeviceAugustaKb || sender == DeviceAugustaS || sender == DeviceVp8800
                || sender == DeviceSpectrumPro || sender == DeviceVp3300 || sender == DeviceNeo;
        }

        /// <summary>
        /// A contactless response from one of those readers is longer than 10 bytes, starts with 1
        /// or 3, and has 0 in byte 1.
        /// </summary>
        private static bool isCtlsResponse(IDTechSDK.IDT_DEVICE_Types sender, byte[] resData) {
            return isIdgReader(sender) && resData.Length > 10 && (resData[0] == 1 || resData[0] == 3) && resData[1] == 0;
        }

        /// <summary>
        /// A framed result from those readers has four fixed header bytes, 2 at byte 10, and more
        /// than 10 bytes in all; its status is read from byte 11.
        /// </summary>
        private static bool isIdgFrame(IDTechSDK.IDT_DEVICE_Types sender, byte[] resData) {
            return isIdgReader(sender) && resData.Length > 10 && resData[0] == 86 && resData[1] == 105 && resData[2] == 86 && resData[3] == 79 && resData[10] == 2;
        }

        /// <summary>
        /// Cancels on the Kiosk III only. A Spectrum Pro sender triggers cancelSP but still returns
        /// false. Only a Kiosk III sender with a non-null KioskIIIComm cancels and returns true,
        /// and that true stops the summary callback in the bypass paths.
        /// </summary>
        private static bool cancelActiveDevice(IDTechSDK.IDT_DEVICE_Types sender) {
            if (IDTechSDK.IDT_Device.getDeviceType() == DeviceKioskIII && sender == DeviceSpectrumPro) {
                IDTechSDK.IDT_Device.cancelSP();
            }
            if (IDTechSDK.IDT_Device.getDeviceType() == DeviceKioskIII && sender == DeviceKioskIII && IDTechSDK.Profile.KioskIIIComm != null) {
                IDTechSDK.IDT_Device.cancelKIII();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a reduced record holding only Event and emv_resultCode; callers use it when
        /// _bypassCompletion is set, in place of the full record.
        /// </summary>
        private static void sendSummary(IDTechSDK.IDTTransactionData cData, IDTechSDK.RETURN_CODE returnCode) {
            IDTechSDK.IDTTransactionData summary = new IDTechSDK.IDTTransactionData();
            summary.Event = cData.Event;
            summary.emv_resultCode = cData.emv_resultCode;
            IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, summary, null, returnCode);
        }

        /// <summary>
        /// Ends a PIN result. The callback goes first, then the device is cancelled, pinpadEvent is
        /// cleared and status is reset, so later frames are no longer read as PIN data.
        /// </summary>
        private static void finishPinEntry(IDTechSDK.IDT_DEVICE_Types sender, IDTechSDK.IDTTransactionData cData, IDTechSDK.RETURN_CODE returnCode) {
            IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cData, null, returnCode);
            cancelActiveDevice(sender);
            IDTechSDK.IDT_Device.pinpadEvent = false;
            IDTechSDK.IDT_Device.resetSDKStatus();
        }

        /// <summary>
        /// Sets bypassCheck before driving the ICC LED with mode 2 and 500, records _ledStatus 2,
        /// and starts a background task that waits for card removal without blocking this handler.
        /// </summary>
        private static void blinkAndWaitForRemoval() {
            IDTechSDK.IDT_Device.bypassCheck = true;
            IDTechSDK.IDT_Device.SharedController.device_controlLED_ICC(2, 500);
            IDTechSDK.IDT_Device._ledStatus = 2;
            System.Threading.Tasks.Task.Factory.StartNew(() => IDTechSDK.IDT_Device.SharedController.device_listenForCardRemoval());
        }

        /// <summary>
        /// Scans the TLV bytes for the sequence 223, 48, 1 and uses the next byte: 12 gives isCTLS
        /// 2, anything else gives isCTLS 1. Only the first match counts.
        /// </summary>
        private static void applyInterfaceFromTags(byte[] tlv, byte status, IDTechSDK.IDTTransactionData cData) {
            // The bound i <= Length - 4 keeps i + 3 in range: with 10 bytes, i goes up to 6 and
            // reads index 9 at most.
            for (int i = 0; i <= tlv.Length - 4; i++) {
                if (tlv[i] == 223 && tlv[i + 1] == 48 && tlv[i + 2] == 1) {
                    if (tlv[i + 3] == 12) {
                        // The result code is overwritten only when the caller's status is 35,
                        // choosing GO_ONLINE or CTLS_ONLINE by the same interface byte.
                        if (status == 35) cData.emv_resultCode = ResultGoOnline;
                        cData.isCTLS = 2;
                    } else {
                        if (status == 35) cData.emv_resultCode = ResultCtlsOnline;
                        cData.isCTLS = 1;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// If tag DFEE23 holds more than 6 hex characters, its bytes minus the first 3 and last 3
        /// are parsed as enhanced encrypted MSR data into cData. For example, a 20-byte value
        /// yields 14 bytes taken from index 3.
        /// </summary>
        private static void applyEmbeddedMsr(System.Collections.Generic.Dictionary<string, string> tags, IDTechSDK.IDTTransactionData cData) {
            string value = "";
            tags.TryGetValue("DFEE23", out value);
            if (value != null && value.Length > 6) {
                byte[] bytes = IDTechSDK.Common.getByteArray(value);
                byte[] msr = new byte[bytes.Length - 6];
                System.Array.Copy(bytes, 3, msr, 0, msr.Length);
                IDTechSDK.Common.parserEnhancedEncryptionMSRFormat(cData, msr);
            }
        }

        /// <summary>
        /// Opens the unencrypted tags, reads the nested container FFEE01, and sets isCTLS 2 when
        /// the inner DF30 value exists and is not "00". Each missing level returns with no change.
        /// </summary>
        private static void markContactFromInterfaceTag(IDTechSDK.IDTTransactionData cData) {
            System.Collections.Generic.Dictionary<string, string> tags = null;
            if (cData != null && cData.emv_unencryptedTags != null) tags = IDTechSDK.Common.processTLVUnencrypted(cData.emv_unencryptedTags);
            if (tags == null) return;
            string value = "";
            tags.TryGetValue("FFEE01", out value);
            if (value == null) return;
            System.Collections.Generic.Dictionary<string, string> inner = IDTechSDK.Common.processTLVUnencrypted(IDTechSDK.Common.getByteArray(value));
            if (inner == null) return;
            inner.TryGetValue("DF30", out value);
            if (value != null && !value.Equals("00")) {
                cData.isCTLS = 2;
            }
        }

        /// <summary>
        /// Reads one clearing record. It skips one byte after the marker byte the caller consumed,
        /// decodes the length, stores the record's unencrypted tags in emv_clearingRecord, and
        /// leaves pos after the record.
        /// </summary>
        private static void readClearingRecord(byte[] data, ref int pos, IDTechSDK.IDTTransactionData cData) {
            pos++;
            int length = data[pos++];
            // A length byte of 129 means the real length is in the next byte; 130 means two bytes,
            // high byte first. For example, 130, 1, 4 gives 260.
            if (length == 129) {
                length = data[pos++];
            }
            if (length == 130) {
                int high = data[pos++];
                int low = data[pos++];
                length = high * 256 + low;
            }
            byte[] record = IDTechSDK.Common.subBytes(data, pos, length);
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> parsed = IDTechSDK.Common.processTLV(record);
            System.Collections.Generic.Dictionary<string, string> clearTags;
            parsed.TryGetValue("unencrypted", out clearTags);
            cData.emv_clearingRecord = IDTechSDK.Common.encodeTags(clearTags);
            pos += length;
        }

        /// <summary>
        /// Entry point for every received frame. The order of checks matters: stale and filler
        /// frames first, then framed and NGA layouts, then PIN, then timeouts, then the emvEvent or
        /// cardSwiped parsers, and finally the common tail.
        /// </summary>
        public static void processReceivedData(IDTechSDK.IDT_DEVICE_Types sender, byte[] resData) {
            System.Diagnostics.Debug.WriteLine("Process Received Data>>>>>>>>>>>>>>>>>>>>>>>>");
            // Cleared on each call, so a value set while parsing one frame does not carry over to
            // the next.
            attributeByte = 0;
            // This Spectrum Pro check comes before the cancel window. If byte 11 is 8 it sends
            // EMV_TIMEOUT at once; otherwise it only sets emvEvent so the EMV branches pick up the
            // frame.
            if (sender == DeviceSpectrumPro && resData != null && resData.Length > 11 && resData[10] == 2) {
                if (resData[11] == 8) {
                    IDTechSDK.IDT_Device.sendCallback(StateEmvTimeout, null, null, null, ReturnSuccess);
                    return;
                }
                IDTechSDK.IDT_Device.emvEvent = true;
            }
            // Frames that arrive before IDT_Device.lastCancel are dropped, which keeps leftover
            // data from a cancelled operation out of the next one.
            if (System.DateTime.Now < IDTechSDK.IDT_Device.lastCancel) {
                System.Diagnostics.Debug.WriteLine("Ignoring because of Last Cancel>>>>>>>>>>>>>>>>>>>>>>>>");
                return;
            }
            IDTechSDK.IDT_Device.sigEvent = false;
            // Null and empty frames stop here; the checks above it test for null themselves.
            if (resData == null || resData.Length == 0) return;
            // A fixed 99-byte frame pattern, identified by two marker bytes, is dropped without
            // any callback.
            if (resData.Length == 99 && resData[0] == 204 && resData[62] == 204) return;
            // Framed frames with 97 at byte 10 are handed to the comm object for the current
            // device and connection, which parses its own EMV callback.
            if (isIdgSender(sender) && resData.Length > 12 && resData[10] == 97) {
                IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device._deviceType, IDTechSDK.IDT_Device._connectionType);
                comm.parserEMVCallback(resData);
                return;
            }
            // Many branches below send this unchanged success code; only some derive a code from
            // status bytes.
            IDTechSDK.RETURN_CODE returnCode = ReturnSuccess;
            IDTechSDK.IDTTransactionData cardData = new IDTechSDK.IDTTransactionData();

            // Framed payloads longer than 20 bytes are tried first as a VP8800 capture, then as
            // layouts marked by byte 0 of 1 or 3.
            if (isIdgSender(sender) && resData.Length > 20) {
                // A VP8800 capture result is recognized by 131 and 0 at bytes 10 to 11 and by
                // three fixed bytes at 14 to 16.
                if (sender == DeviceVp8800 && resData[10] == 131 && resData[11] == 0 && resData[14] == 223 && resData[15] == 239 && resData[16] == 35) {
                    int pos = 17;
                    // If byte 17 is 129, one more length byte is skipped; then 3 more bytes are
                    // skipped before the length-prefixed fields start.
                    if (resData[pos++] == 129) pos++;
                    pos += 3;
                    // Each field is one length byte followed by that many bytes, in this order:
                    // IV, KSN, PAN, first digits, last digits, expiry, CSC. A zero length leaves
                    // the field unset.
                    int length = resData[pos++];
                    if (length > 0) cardData.captured_InitialVector = readBytes(resData, ref pos, length);
                    length = resData[pos++];
                    if (length > 0) cardData.captured_KSN = readBytes(resData, ref pos, length);
                    length = resData[pos++];
                    if (length > 0) cardData.captured_PAN = readBytes(resData, ref pos, length);
                    length = resData[pos++];
                    if (length > 0) cardData.captured_firstPANDigits = System.Text.Encoding.UTF8.GetString(readBytes(resData, ref pos, length));
                    length = resData[pos++];
                    if (length > 0) cardData.captured_lastPANDigits = System.Text.Encoding.UTF8.GetString(readBytes(resData, ref pos, length));
                    length = resData[pos++];
                    if (length > 0) cardData.captured_Expiry = readBytes(resData, ref pos, length);
                    length = resData[pos++];
                    if (length > 0) cardData.captured_CSC = readBytes(resData, ref pos, length);
                    // Bit 1 of the flag byte marks SHA-256, and bit 32 means a MAC follows. In
                    // that case the type defaults to AES, and bit 2 switches it to TDES.
                    byte flags = resData[pos++];
                    cardData.captured_SHA256 = (flags & 1) == 1;
                    if ((flags & 32) == 32) {
                        cardData.captureEncryptType = EncryptAes;
                        if ((flags & 2) == 2) cardData.captureEncryptType = EncryptTdes;
                        // The MAC length is two bytes, low byte first: 20 then 0 gives 20.
                        int macLength = resData[pos++];
                        macLength += resData[pos++] * 256;
                        if (macLength > 0) {
                            cardData.captured_MACValue = readBytes(resData, ref pos, macLength);
                            // The 10-byte MAC KSN is copied from just after the MAC, without
                            // advancing pos.
                            cardData.captured_MACKSN = new byte[10];
                            System.Array.Copy(resData, pos, cardData.captured_MACKSN, 0, 10);
                        }
                    }
                    cardData.Event = EventCardData;
                    IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, ReturnSuccess);
                    cancelActiveDevice(sender);
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
                // Byte 0 of 1 marks plain track text. The application byte at index 2 gives isCTLS
                // 1 for values 1 to 11 and 2 for 12.
                if (resData[0] == 1) {
                    if (resData[2] > 0 && resData[2] < 12) cardData.isCTLS = 1;
                    if (resData[2] == 12) cardData.isCTLS = 2;
                    // The raw copy is taken first because the next lines overwrite bytes 0 to 2 of
                    // resData in place, and that array belongs to the caller.
                    cardData.msr_rawData = new byte[resData.Length];
                    System.Array.Copy(resData, cardData.msr_rawData, resData.Length);
                    cardData.ctlsApplication = (IDTechSDK.CTLS_APPLICATION)resData[2];
                    resData[0] = 32;
                    resData[1] = 32;
                    resData[2] = 63;
                    string text = System.Text.Encoding.UTF8.GetString(resData);
                    // The text is split on '?'; a piece starting with '%' becomes track 1, and one
                    // starting with ';' becomes track 2.
                    foreach (string part in text.Split('?')) {
                        if (part.StartsWith("%")) {
                            cardData.msr_track1 = part;
                            cardData.msr_track1Length = part.Length;
                        }
                        if (part.StartsWith(";")) {
                            cardData.msr_track2 = part;
                            cardData.msr_track2Length = part.Length;
                        }
                    }
                    cardData.Event = EventCardData;
                    IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, ReturnSuccess);
                    cancelActiveDevice(sender);
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
                // Byte 0 of 3 marks an EMV result: byte 1 is the result code, byte 2 the
                // application, and bytes 3 to 4 the big-endian payload length.
                if (resData[0] == 3) {
                    cardData.emv_resultCode = (IDTechSDK.EMV_RESULT_CODE)resData[1];
                    if (resData[2] > 0 && resData[2] < 12) cardData.isCTLS = 1;
                    if (resData[2] == 12) cardData.isCTLS = 2;
                    cardData.ctlsApplication = (IDTechSDK.CTLS_APPLICATION)resData[2];
                    // For example, bytes 3 to 4 of 1 and 10 give 266 payload bytes starting at
                    // index 5; if the frame is too short, status is reset and nothing is sent.
                    int rawLength = resData[3] * 256 + resData[4];
                    if (!hasBytes(resData, 5, rawLength)) {
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        return;
                    }
                    cardData.msr_rawData = new byte[rawLength];
                    System.Array.Copy(resData, 5, cardData.msr_rawData, 0, rawLength);
                    // Event starts as EMV data and becomes card data if either track length is
                    // non-zero.
                    cardData.Event = EventEmvData;
                    byte[] raw = cardData.msr_rawData;
                    int pos = 0;
                    // The payload opens with length-prefixed track 1 and track 2; whatever follows
                    // them is parsed as a TLV stream.
                    int length = raw[pos++];
                    if (length > 0) {
                        cardData.Event = EventCardData;
                        cardData.msr_track1Length = length;
                        cardData.msr_track1 = readChars(raw, ref pos, length);
                    }
                    length = raw[pos++];
                    if (length > 0) {
                        cardData.Event = EventCardData;
                        cardData.msr_track2Length = length;
                        cardData.msr_track2 = readChars(raw, ref pos, length);
                    }
                    if (pos < raw.Length) {
                        byte[] tlv = new byte[raw.Length - pos];
                        System.Array.Copy(raw, pos, tlv, 0, tlv.Length);
                        IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                        // Byte 11 of the original frame is the status given to
                        // applyInterfaceFromTags, so a status of 35 turns into an online result
                        // code.
                        applyInterfaceFromTags(tlv, resData[11], cardData);
                    }
                    // With _bypassCompletion set, only the summary is sent; the flag is cleared
                    // afterwards, so it covers one result only.
                    if (!IDTechSDK.IDT_Device._bypassCompletion) {
                        IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, returnCode);
                    } else {
                        sendSummary(cardData, returnCode);
                    }
                    IDTechSDK.IDT_Device._bypassCompletion = false;
                    cancelActiveDevice(sender);
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
            }

            // Any notification frame ends processing here; see processNotification.
            if (processNotification(resData)) {
                return;
            }
            bool isEmvData = false;
            System.Diagnostics.Debug.WriteLine("processReceivedData step1");
            // A fixed 7-byte frame is ignored without any callback.
            if (resData.Length == 7 && IDTechSDK.Common.getHexStringFromBytes(resData).ToUpper().Equals("02010006060603")) return;

            // The NGA layouts apply under the NGA protocol or when the NGA device sends.
            if (IDTechSDK.IDT_Device._protocolType == ProtocolNga || sender == DeviceNga) {
                // A single byte of 24 is read as an error: the swipe and EMV flags are cleared,
                // status is reset, and no callback is sent.
                if (resData.Length == 1 && resData[0] == 24) {
                    IDTechSDK.IDT_Device.cardSwiped = false;
                    IDTechSDK.IDT_Device.emvEvent = false;
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    System.Diagnostics.Debug.WriteLine("Received error data");
                    return;
                }
                // The prefix 6, 2 carries a big-endian length in bytes 2 to 3, and the data starts
                // at byte 4. For example, 0 and 40 give 40 bytes, which needs a frame longer than
                // 45 bytes.
                if (resData.Length > 3 && resData[0] == 6 && resData[1] == 2) {
                    int length = resData[2] * 256 + resData[3];
                    if (resData.Length > length + 5) {
                        cardData.Event = EventCardData;
                        cardData.msr_rawData = new byte[length];
                        System.Array.Copy(resData, 4, cardData.msr_rawData, 0, length);
                        IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, returnCode);
                        cancelActiveDevice(sender);
                        IDTechSDK.IDT_Device.cardSwiped = false;
                        IDTechSDK.IDT_Device.emvEvent = false;
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        System.Diagnostics.Debug.WriteLine("Received MSR data");
                        return;
                    }
                } else if (resData.Length > 3 && sender == DeviceNga) {
                    int length = resData[2] * 256 + resData[1];
                    if (resData.Length > length + 2) {
                        cardData.Event = EventCardData;
                        cardData.msr_rawData = new byte[length];
                        System.Array.Copy(resData, 3, cardData.msr_rawData, 0, length);
                        // The top bit of the first data byte picks the enhanced encrypted parser;
                        // otherwise the plaintext NGA parser runs.
                        if ((cardData.msr_rawData[0] & 128) == 128) {
                            IDTechSDK.Common.parserEnhancedEncryptionMSRFormat(cardData, cardData.msr_rawData);
                        } else {
                            parserPlaintextNGAMSRFormat(cardData, cardData.msr_rawData);
                        }
                        IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, returnCode);
                        cancelActiveDevice(sender);
                        IDTechSDK.IDT_Device.cardSwiped = false;
                        IDTechSDK.IDT_Device.emvEvent = false;
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        System.Diagnostics.Debug.WriteLine("Received MSR data");
                        return;
                    }
                }
            }

            // While emvEvent is set, a framed frame whose command byte is not 96 or 97 is handled
            // as a swipe: emvEvent is cleared, cardSwiped is set, and the record is later tagged
            // as EMV data.
            if (IDTechSDK.IDT_Device.emvEvent && isIdgSender(sender) && resData.Length > 10 && resData[10] != 96 && resData[10] != 97) {
                IDTechSDK.IDT_Device.emvEvent = false;
                IDTechSDK.IDT_Device.cardSwiped = true;
                isEmvData = true;
            }
            // These four senders always go to the EMV branch: emvEvent is forced on and cardSwiped
            // off, which overrides the step above for them.
            if (sender == DeviceAugusta || sender == DeviceAugustaKb || sender == DeviceAugustaS || sender == DeviceVp8800) {
                IDTechSDK.IDT_Device.emvEvent = true;
                IDTechSDK.IDT_Device.cardSwiped = false;
                isEmvData = true;
            }
            // A pending credit/debit request consumes a framed 131, 0 reply and sends only byte 14
            // as the data of a CREDIT_DEBIT callback.
            if (IDTechSDK.IDT_Device.creditdebitEvent && IDTechSDK.IDT_Device._protocolType == ProtocolIdg && resData.Length > 14 && resData[10] == 131 && resData[11] == 0) {
                IDTechSDK.IDT_Device.sendCallback(StateCreditDebit, new byte[] { resData[14] }, null, null, ReturnSuccess);
                IDTechSDK.IDT_Device.creditdebitEvent = false;
                IDTechSDK.IDT_Device.resetSDKStatus();
                return;
            }

            // PIN layouts are tried only while pinpadEvent is set; TDES is the default, and only
            // the framed AES case changes it. Frames matching none of them fall through to the
            // later parsers.
            if (IDTechSDK.IDT_Device.pinpadEvent) {
                cardData.captureEncryptType = EncryptTdes;
                // A 35-byte Kiosk III reply holds the KSN in bytes 12 to 21 and the PIN block in
                // bytes 24 to 31, both stored as hex strings.
                if (sender == DeviceKioskIII && resData.Length == 35) {
                    cardData.Event = EventPinData;
                    byte[] pinBlock = new byte[8];
                    System.Array.Copy(resData, 24, pinBlock, 0, 8);
                    cardData.pin_pinblock = IDTechSDK.Common.getHexStringFromBytes(pinBlock);
                    byte[] ksn = new byte[10];
                    System.Array.Copy(resData, 12, ksn, 0, 10);
                    cardData.pin_KSN = IDTechSDK.Common.getHexStringFromBytes(ksn);
                    finishPinEntry(sender, cardData, returnCode);
                    return;
                }
                // A 12-byte Kiosk III reply ends PIN entry with no data: two fixed bytes at 4 to 5
                // choose PIN_CANCELLED, any other value chooses PIN_TIMEOUT.
                if (sender == DeviceKioskIII && resData.Length == 12) {
                    cardData.Event = EventPinData;
                    if (resData[4] == 103 && resData[5] == 70) {
                        IDTechSDK.IDT_Device.sendCallback(StatePinCancelled, null, cardData, null, returnCode);
                    } else {
                        IDTechSDK.IDT_Device.sendCallback(StatePinTimeout, null, cardData, null, returnCode);
                    }
                    IDTechSDK.IDT_Device.pinpadEvent = false;
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
                // One exact frame, compared as a hex string, is ignored while waiting for PIN
                // data.
                if (IDTechSDK.Common.getHexStringFromBytes(resData).Equals("0204000657465047f303")) return;
                // A framed PIN result: if byte 13 is 48, AES applies and the PIN block grows from
                // 16 to 32, so it spans bytes 14 to 45 and the KSN moves to bytes 46 to 61.
                if (IDTechSDK.IDT_Device._protocolType == ProtocolIdg && resData.Length > 14 && (resData[10] == 129 || resData[10] == 131) && resData[11] == 0) {
                    cardData.Event = EventPinData;
                    int extra = 0;
                    if (resData[13] == 48) {
                        cardData.captureEncryptType = EncryptAes;
                        extra = 16;
                    }
                    cardData.pin_pinblock = IDTechSDK.Common.byteToString(resData, 14, 16 + extra);
                    cardData.pin_KSN = IDTechSDK.Common.byteToString(resData, 30 + extra, 16);
                    finishPinEntry(sender, cardData, returnCode);
                    return;
                }
                // Status 10 in a framed 129 or 131 reply means the PIN entry was cancelled.
                if (IDTechSDK.IDT_Device._protocolType == ProtocolIdg && resData.Length > 11 && (resData[10] == 129 || resData[10] == 131) && resData[11] == 10) {
                    IDTechSDK.IDT_Device.sendCallback(StatePinCancelled, null, cardData, null, returnCode);
                    IDTechSDK.IDT_Device.pinpadEvent = false;
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
                // The frame is dropped only when its first byte is not 2 and its last byte is not
                // 3 at the same time.
                if (resData[0] != 2 && resData[resData.Length - 1] != 3) return;
                // A 43-byte frame holds a 20-byte KSN from index 4 and a 16-byte PIN block from
                // index 24.
                if (resData.Length == 43) {
                    cardData.Event = EventPinData;
                    cardData.pin_KSN = IDTechSDK.Common.byteToString(resData, 4, 20);
                    cardData.pin_pinblock = IDTechSDK.Common.byteToString(resData, 24, 16);
                    finishPinEntry(sender, cardData, returnCode);
                    return;
                }
                // Key entry is taken from the hex string of the frame, starting at character 10
                // (byte 5); byte 4 gives the number of hex characters, so 8 means four bytes.
                if (resData.Length == 24) {
                    cardData.Event = EventPinData;
                    string hex = IDTechSDK.Common.getHexStringFromBytes(resData);
                    cardData.pin_KeyEntry = hex.Substring(10, resData[4]);
                    finishPinEntry(sender, cardData, returnCode);
                    return;
                }
                // Short 8- or 9-byte frames carry 1 or 2 key-entry bytes from index 4, that is,
                // the frame length minus 7.
                if (resData.Length == 9 || resData.Length == 8) {
                    cardData.Event = EventPinData;
                    cardData.pin_KeyEntry = IDTechSDK.Common.byteToString(resData, 4, resData.Length - 7);
                    finishPinEntry(sender, cardData, returnCode);
                    return;
                }
            }

            System.Diagnostics.Debug.WriteLine("processReceivedData step2");
            // For the Kiosk III, a frame longer than 10 bytes with the top bit of byte 0 set marks
            // a card swipe, so the cardSwiped branch parses it later.
            if (sender == DeviceKioskIII && resData.Length > 10 && (resData[0] & 128) == 128) {
                IDTechSDK.IDT_Device.cardSwiped = true;
            }

            // UniPay III result frame: 0 at byte 4 and 17 or 7 at byte 5. Byte 6 decides between
            // EMV tag data and MSR data.
            if (sender == DeviceUniPayIII && resData.Length > 10 && resData[4] == 0 && (resData[5] == 17 || resData[5] == 7)) {
                IDTechSDK.IDT_Device.resetSDKStatus();
                // If the ICC LED is on, it is switched off, with bypassCheck set first.
                if (IDTechSDK.IDT_Device._ledStatus > 0) {
                    IDTechSDK.IDT_Device.bypassCheck = true;
                    IDTechSDK.IDT_Device.SharedController.device_controlLED_ICC(0, 0);
                    IDTechSDK.IDT_Device._ledStatus = 0;
                }
                // isEmvData takes over the current emvEvent, which is then cleared while
                // cardSwiped is set.
                isEmvData = IDTechSDK.IDT_Device.emvEvent;
                IDTechSDK.IDT_Device.emvEvent = false;
                IDTechSDK.IDT_Device.cardSwiped = true;
                // Byte 5 of 17 gives MSR_SUCCESS and anything else USE_MAGSTRIPE; the device is
                // then asked for the result tags.
                if (resData[6] != 6) {
                    cardData.emv_resultCode = ResultUseMagstripe;
                    if (resData[5] == 17) cardData.emv_resultCode = ResultMsrSuccess;
                    cardData.Event = EventEmvData;
                    IDTechSDK.IDTTransactionData tagResult = null;
                    string tags = DefaultResultTags;
                    if (IDTechSDK.Profile.getComm(DeviceUniPayIII, InterfaceUsb).isAlternate) tags = "DF4ADF4BDF4CDF34";
                    IDTechSDK.IDT_Device.SharedController.emv_retrieveTransactionResult(IDTechSDK.Common.getByteArray(tags), ref tagResult);
                    if (tagResult != null && tagResult.emv_unencryptedTags != null) {
                        // The frame bytes from index 6, less the last 3, are joined with the
                        // retrieved tags: a 30-byte frame gives 21 own bytes followed by the
                        // returned bytes.
                        cardData.emv_unencryptedTags = new byte[resData.Length - 9 + tagResult.emv_unencryptedTags.Length];
                        System.Array.Copy(resData, 6, cardData.emv_unencryptedTags, 0, resData.Length - 9);
                        System.Array.Copy(tagResult.emv_unencryptedTags, 0, cardData.emv_unencryptedTags, resData.Length - 9, tagResult.emv_unencryptedTags.Length);
                    } else {
                        cardData.emv_unencryptedTags = new byte[resData.Length - 9];
                        System.Array.Copy(resData, 6, cardData.emv_unencryptedTags, 0, cardData.emv_unencryptedTags.Length);
                    }
                } else {
                    // For MSR data, byte 5 of 17 shifts the start by one byte. The payload is
                    // bytes 7 + offset to Length - 4, so a 40-byte frame with offset 1 gives 29
                    // bytes.
                    int offset = resData[5] == 17 ? 1 : 0;
                    byte[] msr = new byte[resData.Length - 10 - offset];
                    System.Array.Copy(resData, 7 + offset, msr, 0, msr.Length);
                    // From here on in this branch, resData points to the extracted MSR bytes and
                    // no longer to the full frame.
                    resData = msr;
                    cardData.msr_rawData = new byte[msr.Length];
                    System.Array.Copy(msr, cardData.msr_rawData, msr.Length);
                    if ((resData[0] & 128) == 128) {
                        IDTechSDK.Common.parserEnhancedEncryptionMSRFormat(cardData, resData);
                    } else {
                        parserPlaintextNGAMSRFormat(cardData, resData);
                    }
                    cardData.emv_resultCode = ResultUseMagstripe;
                    if (offset == 1) cardData.emv_resultCode = ResultMsrSuccess;
                    cardData.Event = EventEmvData;
                    System.Diagnostics.Debug.WriteLine("Fallback Data");
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    IDTechSDK.IDTTransactionData tagResult = null;
                    string tags = DefaultResultTags;
                    // Here the retrieved tags replace emv_unencryptedTags outright; if nothing
                    // comes back, the tags stay unset.
                    if (IDTechSDK.Profile.getComm(DeviceUniPayIII, InterfaceUsb).isAlternate) tags = "DF4ADF4BDF4CDF34DF4F";
                    IDTechSDK.IDT_Device.SharedController.emv_retrieveTransactionResult(IDTechSDK.Common.getByteArray(tags), ref tagResult);
                    if (tagResult != null && tagResult.emv_unencryptedTags != null) {
                        cardData.emv_unencryptedTags = new byte[tagResult.emv_unencryptedTags.Length];
                        System.Array.Copy(tagResult.emv_unencryptedTags, cardData.emv_unencryptedTags, cardData.emv_unencryptedTags.Length);
                    }
                }
                // Status is reset both before and after the callback and cancel, so the cancel
                // starts from a clean state.
                IDTechSDK.IDT_Device.resetSDKStatus();
                IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, ReturnSuccess);
                cancelActiveDevice(sender);
                IDTechSDK.IDT_Device.resetSDKStatus();
                return;
            }

            // A contactless response marks a swipe, which routes it into the cardSwiped parser
            // below.
            if (isCtlsResponse(sender, resData)) {
                IDTechSDK.IDT_Device.cardSwiped = true;
            }
            // A single 21, or a 9-byte frame with 21 at byte 3 and 3 at byte 5, signals a timeout.
            if ((resData.Length == 1 && resData[0] == 21) || (resData.Length == 9 && resData[3] == 21 && resData[5] == 3)) {
                // This UniPay III case does not return, so the MSR or EMV timeout checks below can
                // also run for the same frame.
                if (IDTechSDK.IDT_Device._deviceType == DeviceUniPayIII && IDTechSDK.IDT_Device._ledStatus > 0) {
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    blinkAndWaitForRemoval();
                    IDTechSDK.IDT_Device.sendCallback(StateEmvTimeout, null, null, null, ReturnSuccess);
                    IDTechSDK.IDT_Device.SharedController.emv_cancelTransaction();
                }
                if (IDTechSDK.IDT_Device.cardSwiped) {
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    IDTechSDK.IDT_Device.sendCallback(StateMsrTimeout, null, null, null, ReturnSuccess);
                    IDTechSDK.IDT_Device.SharedController.msr_cancelMSRSwipe();
                    return;
                }
                if (IDTechSDK.IDT_Device.emvEvent) {
                    System.Diagnostics.Debug.WriteLine("processReceivedData step3");
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    IDTechSDK.IDT_Device.sendCallback(StateEmvTimeout, null, null, null, ReturnSuccess);
                    IDTechSDK.IDT_Device.SharedController.emv_cancelTransaction();
                    return;
                }
            }
            // A single byte of 131 during a swipe means the swipe was cancelled: the LED blinks if
            // it is on, and the swipe is cancelled before the callback.
            if (resData.Length == 1 && resData[0] == 131 && IDTechSDK.IDT_Device.cardSwiped) {
                IDTechSDK.IDT_Device.resetSDKStatus();
                if (IDTechSDK.IDT_Device._deviceType == DeviceUniPayIII && IDTechSDK.IDT_Device._ledStatus > 0) {
                    blinkAndWaitForRemoval();
                }
                IDTechSDK.IDT_Device.SharedController.msr_cancelMSRSwipe();
                IDTechSDK.IDT_Device.sendCallback(StateMsrCancelled, null, null, null, ReturnSuccess);
                return;
            }
            System.Diagnostics.Debug.WriteLine("processReceivedData step4");
            // A framed 3, 0 reply carries tag data: the big-endian length is in bytes 12 to 13,
            // each FFE4 group's unencrypted tags go out as a separate TAG_DATA callback, and no
            // transaction record is sent.
            if (resData.Length > 14 && resData[10] == 3 && resData[11] == 0) {
                int length = resData[12] * 256 + resData[13];
                if (!hasBytes(resData, 14, length)) {
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
                byte[] tlv = new byte[length];
                System.Array.Copy(resData, 14, tlv, 0, length);
                IDTechSDK.IDT_Device.resetSDKStatus();
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>[] groups = IDTechSDK.Common.processTLVByFFE4(tlv);
                foreach (System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> group in groups) {
                    System.Collections.Generic.Dictionary<string, string> clearTags = null;
                    if (group.TryGetValue("unencrypted", out clearTags)) {
                        IDTechSDK.IDT_Device.sendCallback(StateTagData, IDTechSDK.Common.encodeTags(clearTags), null, null, ReturnSuccess);
                    }
                }
                IDTechSDK.IDT_Device.cardSwiped = false;
                IDTechSDK.IDT_Device.emvEvent = false;
                return;
            }

            // The EMV branch handles the Alribex, VP8800 and listed contact readers. Any other
            // sender, and any frame that returns nowhere, goes to the common tail.
            if (IDTechSDK.IDT_Device.emvEvent) {
                System.Diagnostics.Debug.WriteLine("processReceivedData step5");
                if (sender == DeviceAlribex) {
                    // Alribex length is little-endian in bytes 2 to 3, minus 3. For example, 20
                    // and 0 give 17 TLV bytes from index 4; a short frame clears emvEvent and
                    // stops.
                    if (resData.Length < 4 || !hasBytes(resData, 4, resData[2] + resData[3] * 256 - 3)) {
                        IDTechSDK.IDT_Device.emvEvent = false;
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        return;
                    }
                    cardData.isCTLS = 1;
                    cardData.ctlsApplication = (IDTechSDK.CTLS_APPLICATION)resData[1];
                    byte[] tlv = new byte[resData[2] + resData[3] * 256 - 3];
                    System.Array.Copy(resData, 4, tlv, 0, tlv.Length);
                    System.Collections.Generic.Dictionary<string, string> tags = IDTechSDK.Common.processTLVUnencrypted(tlv);
                    IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                    string value = "";
                    // Tags 1F11 and 1F12 hold hex-encoded track text, decoded as UTF-8. The
                    // service code in track 2 sets iccPresent.
                    if (tags.TryGetValue("1F11", out value)) {
                        cardData.msr_track1 = System.Text.Encoding.UTF8.GetString(IDTechSDK.Common.getByteArray(value));
                        cardData.msr_track1Length = cardData.msr_track1.Length;
                    }
                    if (tags.TryGetValue("1F12", out value)) {
                        cardData.msr_track2 = System.Text.Encoding.UTF8.GetString(IDTechSDK.Common.getByteArray(value));
                        cardData.msr_track2Length = cardData.msr_track2.Length;
                        markIccFromTrack2(cardData.msr_track2, cardData);
                    }
                    IDTechSDK.IDT_Device.emvEvent = false;
                    cardData.Event = EventEmvData;
                    byte[] response = null;
                    // The result code comes from a follow-up device command. In a 2-byte reply,
                    // the second byte values 129, 130 and 132 are remapped to 3, 0 and 4 before
                    // the cast.
                    IDTechSDK.RETURN_CODE status = IDTechSDK.IDT_Device.SharedController.device_sendDataCommand("7E26", true, ref response);
                    if (status == ReturnSuccess && response != null) {
                        if (response.Length == 2) {
                            if (response[1] == 129) response[1] = 3;
                            if (response[1] == 130) response[1] = 0;
                            if (response[1] == 132) response[1] = 4;
                        }
                        cardData.emv_resultCode = (IDTechSDK.EMV_RESULT_CODE)response[1];
                    }
                    IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, ReturnSuccess);
                    cancelActiveDevice(sender);
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
                // For non-framed protocols other than the Spectrum Pro, a frame that IsEligible
                // rejects ends with TRANSACTION_FAILED and ReturnNotEligible.
                if (!IDTechSDK.IDT_Device.IsEligible(resData) && IDTechSDK.IDT_Device._protocolType != ProtocolIdg && sender != DeviceSpectrumPro) {
                    IDTechSDK.IDT_Device.sendCallback(StateTransactionFailed, null, null, null, ReturnNotEligible);
                    IDTechSDK.IDT_Device.emvEvent = false;
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
                // VP8800 results use byte 11 as the status, the big-endian length in bytes 12 to
                // 13, and the payload from byte 14.
                if (sender == DeviceVp8800) {
                    System.Diagnostics.Debug.WriteLine("processReceivedData pisces");
                    if (resData.Length < 14 || !hasBytes(resData, 14, resData[12] * 256 + resData[13])) {
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        return;
                    }
                    // The return code is 3328 plus the status, so status 10 gives 3338; status 0
                    // maps back to plain success.
                    if (resData.Length > 13) returnCode = (IDTechSDK.RETURN_CODE)(3328 + resData[11]);
                    byte status = resData[11];
                    if (status == 0) returnCode = ReturnSuccess;
                    // An empty payload is a failure unless the status is 49 or 50. Its callback is
                    // skipped under _bypassCompletion.
                    if (resData[12] == 0 && resData[13] == 0 && status != 49 && status != 50) {
                        if (!IDTechSDK.IDT_Device._bypassCompletion) IDTechSDK.IDT_Device.sendCallback(StateTransactionFailed, null, null, null, returnCode);
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        IDTechSDK.IDT_Device._bypassCompletion = false;
                        return;
                    }
                    // Status 48 means go online. If the first payload byte is 8, an 8-byte
                    // enciphered PIN follows it; the TLV starts after the first byte and after the
                    // PIN when present.
                    if (status == 48) {
                        cardData.emv_resultCode = ResultGoOnline;
                        int offset = 1;
                        cardData.msr_rawData = new byte[resData[12] * 256 + resData[13]];
                        System.Array.Copy(resData, 14, cardData.msr_rawData, 0, cardData.msr_rawData.Length);
                        cardData.Event = EventEmvData;
                        if (resData[14] == 8) {
                            cardData.emv_encipheredOnlinePIN = new byte[8];
                            System.Array.Copy(resData, 15, cardData.emv_encipheredOnlinePIN, 0, 8);
                            offset += 8;
                        }
                        if (offset < cardData.msr_rawData.Length) {
                            byte[] tlv = new byte[cardData.msr_rawData.Length - offset];
                            System.Array.Copy(cardData.msr_rawData, offset, tlv, 0, tlv.Length);
                            IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                        }
                        // The full record is sent unless _bypassCompletion is set. The summary is
                        // sent only when bypass is set and cancelActiveDevice returned false. The
                        // cancel runs either way.
                        if (!IDTechSDK.IDT_Device._bypassCompletion) IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, returnCode);
                        if (!cancelActiveDevice(sender) && IDTechSDK.IDT_Device._bypassCompletion) {
                            sendSummary(cardData, returnCode);
                        }
                        IDTechSDK.IDT_Device._bypassCompletion = false;
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        return;
                    }
                    // Statuses 49, 50, 52, 53 and 54 map to online-approved, online-declined,
                    // reversal, advise-plus-reversal and no-response; their whole payload is TLV.
                    if (status == 49 || status == 50 || status == 52 || status == 53 || status == 54) {
                        switch (status) {
                        case 49:
                            cardData.emv_resultCode = ResultOnlineApproved;
                            break;
                        case 50:
                            cardData.emv_resultCode = ResultOnlineDeclined;
                            break;
                        case 52:
                            cardData.emv_resultCode = ResultReversal;
                            cardData.emv_hasReversal = true;
                            break;
                        case 53:
                            cardData.emv_resultCode = ResultAdviseReversal;
                            cardData.emv_hasAdvise = true;
                            cardData.emv_hasReversal = true;
                            break;
                        case 54:
                            cardData.emv_resultCode = ResultNoResponse;
                            break;
                        }
                        cardData.msr_rawData = new byte[resData[12] * 256 + resData[13]];
                        System.Array.Copy(resData, 14, cardData.msr_rawData, 0, cardData.msr_rawData.Length);
                        cardData.Event = EventEmvData;
                        byte[] tlv = new byte[cardData.msr_rawData.Length];
                        System.Array.Copy(cardData.msr_rawData, tlv, tlv.Length);
                        IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                        if (!IDTechSDK.IDT_Device._bypassCompletion) IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, returnCode);
                        if (!cancelActiveDevice(sender) && IDTechSDK.IDT_Device._bypassCompletion) {
                            sendSummary(cardData, returnCode);
                        }
                        IDTechSDK.IDT_Device._bypassCompletion = false;
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        return;
                    }
                    // Status 0 or 35 with a first payload byte below 192, outside a secure
                    // command, is a plain result: three length-prefixed tracks followed by TLV.
                    if ((status == 0 || status == 35) && resData[14] < 192 && !IDTechSDK.Common.isSecureCommand) {
                        cardData.emv_resultCode = ResultApproved;
                        cardData.msr_rawData = new byte[resData[12] * 256 + resData[13]];
                        System.Array.Copy(resData, 14, cardData.msr_rawData, 0, cardData.msr_rawData.Length);
                        cardData.Event = EventEmvData;
                        byte[] raw = cardData.msr_rawData;
                        int pos = 0;
                        int length = raw[pos++];
                        if (length > 0) {
                            cardData.Event = EventCardData;
                            cardData.msr_track1Length = length;
                            cardData.msr_track1 = readChars(raw, ref pos, length);
                        }
                        length = raw[pos++];
                        if (length > 0) {
                            cardData.Event = EventCardData;
                            cardData.msr_track2Length = length;
                            cardData.msr_track2 = readChars(raw, ref pos, length);
                        }
                        length = raw[pos++];
                        if (length > 0) {
                            cardData.Event = EventCardData;
                            cardData.msr_track3Length = length;
                            cardData.msr_track3 = readChars(raw, ref pos, length);
                        }
                        if (pos < raw.Length) {
                            byte[] tlv = new byte[raw.Length - pos];
                            System.Array.Copy(raw, pos, tlv, 0, tlv.Length);
                            IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                            applyInterfaceFromTags(tlv, status, cardData);
                        }
                        if (!IDTechSDK.IDT_Device._bypassCompletion) IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, returnCode);
                        if (!cancelActiveDevice(sender) && IDTechSDK.IDT_Device._bypassCompletion) {
                            sendSummary(cardData, returnCode);
                        }
                        IDTechSDK.IDT_Device._bypassCompletion = false;
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        return;
                    }
                    // An attribute byte of 192 or more, or a secure command, means an encrypted
                    // layout. The first payload byte is skipped, and the rest is TLV.
                    if (resData[14] > 191 || ((status == 0 || status == 35) && IDTechSDK.Common.isSecureCommand)) {
                        cardData.msr_rawData = new byte[resData[12] * 256 + resData[13] - 1];
                        System.Array.Copy(resData, 15, cardData.msr_rawData, 0, cardData.msr_rawData.Length);
                        IDTechSDK.Common.processTLVStream(cardData.msr_rawData, ref cardData);
                        if (cardData != null && cardData.emv_unencryptedTags != null && cardData.emv_unencryptedTags.Length != 0) {
                            System.Collections.Generic.Dictionary<string, string> tags = IDTechSDK.Common.processTLVUnencrypted(cardData.emv_unencryptedTags);
                            if (tags != null) {
                                applyEmbeddedMsr(tags, cardData);
                                System.Diagnostics.Debug.WriteLine("DFEE26 2");
                                string value = "";
                                // The attribute byte comes from tag DFEE26 when present, otherwise
                                // from byte 14 of the frame. This path sends the full record
                                // whatever _bypassCompletion says.
                                tags.TryGetValue("DFEE26", out value);
                                if (value != null && value.Length > 0) {
                                    attributeByte = IDTechSDK.Common.getByteArray(value)[0];
                                } else {
                                    attributeByte = resData[14];
                                }
                                IDTechSDK.IDTTransactionData.setTransactionAttributes(attributeByte, ref cardData);
                            }
                        }
                        cardData.Event = EventCardData;
                        IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, returnCode);
                        cancelActiveDevice(sender);
                        IDTechSDK.IDT_Device.cardSwiped = false;
                        IDTechSDK.IDT_Device.emvEvent = false;
                        return;
                    }
                    // Any other status is a decline whose payload starts with an error code.
                    cardData.emv_resultCode = ResultDeclined;
                    cardData.msr_rawData = new byte[resData[12] * 256 + resData[13]];
                    System.Array.Copy(resData, 14, cardData.msr_rawData, 0, cardData.msr_rawData.Length);
                    cardData.Event = EventEmvData;
                    byte[] errorData = cardData.msr_rawData;
                    int errorPos = 0;
                    cardData.emv_transaction_Error_Code = (IDTechSDK.TRANS_ERROR_CODE)errorData[errorPos++];
                    if (cardData.emv_transaction_Error_Code == TransErrorExtendedStatus) {
                        // The extended status is four big-endian bytes: 0, 1, 2, 3 gives 66051.
                        // The function and state bytes follow, and the record is marked isCTLS 2
                        // and iccPresent 1.
                        int extendedStatus = errorData[errorPos++] << 24;
                        extendedStatus += errorData[errorPos++] << 16;
                        extendedStatus += errorData[errorPos++] << 8;
                        extendedStatus += errorData[errorPos++];
                        cardData.emv_ESC = (IDTechSDK.EXTENDED_STATUS_CODES)extendedStatus;
                        cardData.emv_appErrorFn = (IDTechSDK.CEMV_APP_ERROR_FN)errorData[errorPos++];
                        cardData.emv_appErrorState = (IDTechSDK.CEMV_APP_ERROR_STATE)errorData[errorPos++];
                        cardData.isCTLS = 2;
                        cardData.iccPresent = 1;
                    } else {
                        // Otherwise SW1, SW2 and the RF state come first, and any remaining bytes
                        // are parsed as TLV.
                        cardData.SW1 = errorData[errorPos++];
                        cardData.SW2 = errorData[errorPos++];
                        cardData.emv_RF_State = (IDTechSDK.RF_STATE)errorData[errorPos++];
                        if (errorPos < errorData.Length) {
                            byte[] tlv = new byte[errorData.Length - errorPos];
                            System.Array.Copy(errorData, errorPos, tlv, 0, tlv.Length);
                            IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                            applyInterfaceFromTags(tlv, status, cardData);
                        }
                    }
                    if (!IDTechSDK.IDT_Device._bypassCompletion) IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, returnCode);
                    if (!cancelActiveDevice(sender) && IDTechSDK.IDT_Device._bypassCompletion) {
                        sendSummary(cardData, returnCode);
                    }
                    IDTechSDK.IDT_Device._bypassCompletion = false;
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
                // Contact readers. Offsets depend on the protocol: non-framed frames use bytes 4
                // to 6, while framed ones add 8 and take the code from bytes 10 to 11.
                if (sender == DeviceMiniSmartII || sender == DeviceKioskIII || sender == DeviceAugustaKb || sender == DeviceUniPayIII || sender == DeviceAugusta || sender == DeviceAugustaS) {
                    System.Diagnostics.Debug.WriteLine("processReceivedData step6");
                    attributeByte = 0;
                    if (resData.Length > 6) {
                        returnCode = (IDTechSDK.RETURN_CODE)(resData[4] * 256 + resData[5]);
                        attributeByte = resData[6];
                    }
                    // Byte 3 of 21 is a failure: emvEvent is cleared, TRANSACTION_FAILED is sent,
                    // and the EMV transaction is cancelled.
                    if (resData[3] == 21) {
                        IDTechSDK.IDT_Device.emvEvent = false;
                        IDTechSDK.IDT_Device.sendCallback(StateTransactionFailed, null, null, null, returnCode);
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        IDTechSDK.IDT_Device.SharedController.emv_cancelTransaction();
                        return;
                    }
                    int offset = 0;
                    if (IDTechSDK.IDT_Device._protocolType == ProtocolIdg) {
                        offset = 8;
                        returnCode = (IDTechSDK.RETURN_CODE)(resData[10] * 256 + resData[11]);
                        attributeByte = resData[14];
                    }
                    // In the attribute byte at 6 + offset, a clear bit 1 gives iccPresent 1
                    // (otherwise 2), and a clear bit 2 gives TDES (otherwise AES).
                    if ((resData[6 + offset] & 1) == 0) cardData.iccPresent = 1;
                    if (cardData.iccPresent == 0) cardData.iccPresent = 2;
                    cardData.captureEncryptType = EncryptAes;
                    if ((resData[6 + offset] & 2) == 0) cardData.captureEncryptType = EncryptTdes;
                    IDTechSDK.IDTTransactionData.setTransactionAttributes(resData[6 + offset], ref cardData);
                    IDTechSDK.IDT_Device.emvEvent = false;
                    // The TLV length is the frame length minus 10, or, when framed, bytes 12 to 13
                    // minus 1; a negative framed length stops here.
                    int tlvLength = resData.Length - 10;
                    if (IDTechSDK.IDT_Device._protocolType == ProtocolIdg) {
                        tlvLength = resData[12] * 256 + resData[13] - 1;
                        if (tlvLength < 0) {
                            IDTechSDK.IDT_Device.resetSDKStatus();
                            return;
                        }
                    }
                    bool hasMac = false;
                    // Kiosk III uses offset 5 and little-endian lengths. A total 32 bytes longer
                    // than the TLV means a MAC: with a TLV of 100, the MAC spans bytes 114 to 129
                    // and its KSN bytes 132 to 141.
                    if (sender == DeviceKioskIII) {
                        System.Diagnostics.Debug.WriteLine("processReceivedData step7");
                        offset = 5;
                        tlvLength = resData[11] * 256 + resData[10];
                        int totalLength = resData[9] * 256 + resData[8];
                        hasMac = totalLength - tlvLength == 32;
                    }
                    // TLV lengths over 2000, and frames too short for the TLV or the MAC KSN,
                    // reset status and stop without a callback.
                    if (tlvLength > 2000 || !hasBytes(resData, 7 + offset, tlvLength) || (hasMac && !hasBytes(resData, 7 + offset + tlvLength + 20, 10))) {
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        return;
                    }
                    byte[] tlvData = new byte[tlvLength];
                    System.Array.Copy(resData, 7 + offset, tlvData, 0, tlvData.Length);
                    if (hasMac) {
                        cardData.mac = new byte[16];
                        System.Array.Copy(resData, 7 + offset + tlvData.Length + 2, cardData.mac, 0, 16);
                        cardData.macKSN = new byte[10];
                        System.Array.Copy(resData, 7 + offset + tlvData.Length + 20, cardData.macKSN, 0, 10);
                    }
                    // The TLV is copied into the shared IDT_Device._tagQueue, and that copy is the
                    // one parsed, so other code sees the same bytes.
                    IDTechSDK.IDT_Device._tagQueue = new byte[tlvData.Length];
                    System.Array.Copy(tlvData, IDTechSDK.IDT_Device._tagQueue, tlvData.Length);
                    IDTechSDK.Common.processTLVStream(IDTechSDK.IDT_Device._tagQueue, ref cardData);
                    IDTechSDK.EMV_RESULT_CODE result = ResultDeclined;
                    bool resultFromTag = false;
                    if (cardData.emv_unencryptedTags != null && cardData.emv_unencryptedTags.Length > 4) {
                        System.Collections.Generic.Dictionary<string, string> tags = IDTechSDK.Common.processTLVUnencrypted(cardData.emv_unencryptedTags);
                        if (tags != null) {
                            string value = "";
                            tags.TryGetValue("DFEE25", out value);
                            if (value != null && value.Length == 4) {
                                // DFEE25 is four hex digits: 0x200 sets reversal, 0x100 sets
                                // advise, and masking with 0xFCFF clears both. For example, "0301"
                                // gives both flags and result 1.
                                int statusCode = int.Parse(value, System.Globalization.NumberStyles.HexNumber);
                                cardData.emv_hasReversal = (statusCode & 0x200) == 0x200;
                                cardData.emv_hasAdvise = (statusCode & 0x100) == 0x100;
                                result = (IDTechSDK.EMV_RESULT_CODE)(statusCode & 0xFCFF);
                                resultFromTag = true;
                            }
                            applyEmbeddedMsr(tags, cardData);
                            System.Diagnostics.Debug.WriteLine("DFEE26 1");
                            value = "";
                            tags.TryGetValue("DFEE26", out value);
                            if (value != null && value.Length > 0) {
                                attributeByte = IDTechSDK.Common.getByteArray(value)[0];
                            }
                        }
                    }
                    // Without DFEE25, non-framed frames build the result from the high nibble of
                    // byte 4 and from byte 5. For example, 18 and 5 give 4101 with reversal set
                    // and advise clear.
                    if (!resultFromTag) {
                        if (IDTechSDK.IDT_Device._protocolType != ProtocolIdg) {
                            result = (IDTechSDK.EMV_RESULT_CODE)((resData[4] & 240) * 256 + resData[5]);
                            if (resData[4] > 0) {
                                cardData.emv_hasAdvise = (resData[4] & 1) == 1;
                                cardData.emv_hasReversal = (resData[4] & 2) == 2;
                            }
                        } else if ((resData[14] & 1) == 1 || (resData[14] & 8) == 8) {
                            result = ResultCtlsOnline;
                        }
                    }
                    cardData.emv_resultCode = result;
                    IDTechSDK.IDT_Device.emvEvent = false;
                    cardData.Event = EventEmvData;
                    // A magstripe fallback always sends the full record with success. With the
                    // alternate AugustaKb comm, it first retrieves a fixed tag list into cardData
                    // and reshapes it through checkTTK.
                    if (result == ResultUseMagstripe) {
                        IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(DeviceAugustaKb, InterfaceUsb);
                        if (comm != null && comm.isAlternate) {
                            IDTechSDK.IDT_Device.SharedController.emv_retrieveTransactionResult(IDTechSDK.Common.getByteArray("DF4ADF4BDF4CDF34"), ref cardData);
                            cardData.Event = EventEmvData;
                            cardData.emv_resultCode = ResultUseMagstripe;
                            checkTTK(ref cardData);
                        }
                        IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, ReturnSuccess);
                        cancelActiveDevice(sender);
                        IDTechSDK.IDT_Device.resetSDKStatus();
                        return;
                    }
                    // With auto-authenticate on, START_SUCCESS sends no callback; authentication
                    // continues on a background task instead.
                    if (result == ResultStartSuccess && IDTechSDK.IDT_Device._autoAuthenticate) {
                        System.Threading.Tasks.Task.Factory.StartNew(() => threadAuthenticate());
                        return;
                    }
                    // The UniPay III blinks its LED and waits for card removal unless the result
                    // is GO_ONLINE or START_SUCCESS.
                    if (IDTechSDK.IDT_Device._deviceType == DeviceUniPayIII && IDTechSDK.IDT_Device._ledStatus > 0 && result != ResultGoOnline && result != ResultStartSuccess) {
                        blinkAndWaitForRemoval();
                    }
                    if (!IDTechSDK.IDT_Device._bypassCompletion) IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, ReturnSuccess);
                    if (!cancelActiveDevice(sender) && IDTechSDK.IDT_Device._bypassCompletion) {
                        sendSummary(cardData, ReturnSuccess);
                    }
                    IDTechSDK.IDT_Device._bypassCompletion = false;
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
            } else if (IDTechSDK.IDT_Device.cardSwiped) {
                // A leading 21 is a swipe failure, whose return code comes from bytes 1 to 2,
                // big-endian.
                if (21 == resData[0] && resData.Length > 2) {
                    IDTechSDK.IDT_Device.cardSwiped = false;
                    IDTechSDK.IDT_Device.sendCallback(StateTransactionFailed, null, cardData, null, (IDTechSDK.RETURN_CODE)(resData[1] * 256 + resData[2]));
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    return;
                }
                if (sender == DeviceKioskIII) {
                    cardData.msr_rawData = resData;
                    cardData.Event = EventCardData;
                    IDTechSDK.Common.parserEnhancedEncryptionMSRFormat(cardData, resData);
                } else if (sender == DeviceUniPay || sender == DeviceUniPayIII) {
                    cardData.msr_rawData = resData;
                    cardData.Event = EventCardData;
                    if (isEmvData) cardData.Event = EventEmvData;
                    IDTechSDK.IDT_Device.resetSDKStatus();
                    if (IDTechSDK.IDT_Device._deviceType == DeviceUniPayIII && IDTechSDK.IDT_Device._ledStatus > 0) {
                        IDTechSDK.IDT_Device.bypassCheck = true;
                        IDTechSDK.IDT_Device.SharedController.device_controlLED_ICC(0, 0);
                        IDTechSDK.IDT_Device._ledStatus = 0;
                    }
                    if (resData.Length == 9) {
                        if (21 == resData[3]) {
                            IDTechSDK.IDT_Device.cardSwiped = false;
                            IDTechSDK.IDT_Device.sendCallback(StateTransactionFailed, null, cardData, null, (IDTechSDK.RETURN_CODE)(resData[4] * 256 + resData[5]));
                            IDTechSDK.IDT_Device.resetSDKStatus();
                            return;
                        }
                    } else if (resData.Length == 3) {
                        if (21 == resData[0]) {
                            IDTechSDK.IDT_Device.cardSwiped = false;
                            IDTechSDK.IDT_Device.sendCallback(StateTransactionFailed, null, cardData, null, (IDTechSDK.RETURN_CODE)(resData[1] * 256 + resData[2]));
                            IDTechSDK.IDT_Device.resetSDKStatus();
                            return;
                        }
                    } else if (resData.Length == 10) {
                        if (21 == resData[4]) {
                            IDTechSDK.IDT_Device.sendCallback(StateTransactionFailed, null, null, null, (IDTechSDK.RETURN_CODE)(resData[5] * 256 + resData[6]));
                            IDTechSDK.IDT_Device.resetSDKStatus();
                            return;
                        }
                    } else if (sender == DeviceUniPayIII) {
                        // On the UniPay III, a frame whose byte 3 is not 6 carries enhanced MSR
                        // from index 3, minus 6 bytes in all. Otherwise a frame of 16 bytes or
                        // more is parsed from index 4.
                        if (resData.Length > 10 && resData[3] != 6) {
                            byte[] msr = new byte[resData.Length - 6];
                            System.Array.Copy(resData, 3, msr, 0, msr.Length);
                            IDTechSDK.Common.parserEnhancedEncryptionMSRFormat(cardData, msr);
                        } else if (resData.Length >= 16) {
                            cardData.msr_rawData = new byte[resData.Length - 16];
                            System.Array.Copy(resData, 13, cardData.msr_rawData, 0, cardData.msr_rawData.Length);
                            byte[] msr = new byte[resData.Length - 7];
                            System.Array.Copy(resData, 4, msr, 0, msr.Length);
                            if ((msr[0] & 128) == 128) {
                                IDTechSDK.Common.parserEnhancedEncryptionMSRFormat(cardData, msr);
                            } else {
                                parserPlaintextNGAMSRFormat(cardData, msr);
                            }
                        }
                    } else {
                        // A frame that ends with 13 and does not start with 0 gets a 0 byte
                        // prepended, so the plaintext parser below sees its expected leading byte.
                        if (resData[resData.Length - 1] == 13 && resData[0] != 0) {
                            byte[] prefixed = new byte[resData.Length + 1];
                            System.Buffer.BlockCopy(resData, 0, prefixed, 1, resData.Length);
                            prefixed[0] = 0;
                            resData = prefixed;
                        }
                        if (resData[0] == 0) {
                            parserUniPayPlaintextMSRFormat(cardData, resData);
                        } else if ((resData[0] & 4) == 4) {
                            byte[] msr = new byte[resData.Length - 1];
                            System.Array.Copy(resData, 1, msr, 0, msr.Length);
                            if (!IDTechSDK.IDT_Device.IsEligible(msr)) {
                                cardData.Event = EventNotEligible;
                            } else {
                                parserUniPayEncryptionMSRFormat(cardData, resData);
                            }
                        }
                    }
                }

                // Contactless responses are parsed in one of three shapes, picked from bytes 3 to
                // 6.
                if (isCtlsResponse(sender, resData)) {
                    // With fixed bytes 255, 238, 18 at 4 to 6, byte 3 is the attribute byte and
                    // the TLV runs from byte 4 up to, but not including, the last 2 bytes; a
                    // 40-byte frame gives bytes 4 to 37.
                    if (resData[0] == 1 && resData[1] == 0 && resData[4] == 255 && resData[5] == 238 && resData[6] == 18) {
                        cardData.ctlsApplication = (IDTechSDK.CTLS_APPLICATION)resData[2];
                        if ((resData[3] & 1) == 1) cardData.isCTLS = 1;
                        if (cardData.isCTLS == 0) cardData.isCTLS = 2;
                        cardData.captureEncryptType = EncryptTdes;
                        if ((resData[3] & 2) == 2) cardData.captureEncryptType = EncryptAes;
                        byte[] tlv = IDTechSDK.Common.subBytes(resData, 4, resData.Length - 6);
                        IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                        IDTechSDK.IDTTransactionData.setTransactionAttributes(resData[3], ref cardData);
                        cardData.Event = EventCardData;
                    } else if (resData[0] == 1 && resData[1] == 0 && resData[3] > 31) {
                        cardData.ctlsApplication = (IDTechSDK.CTLS_APPLICATION)resData[2];
                        if (cardData.ctlsApplication != CtlsNotContactless) cardData.isCTLS = 1;
                        if (cardData.isCTLS == 0) cardData.isCTLS = 2;
                        string text = IDTechSDK.Common.byteToString(resData, 3, resData.Length - 5);
                        string[] tracks = text.Split(';');
                        if (tracks.Length > 0) {
                            cardData.msr_track1 = tracks[0];
                            cardData.msr_track1Length = cardData.msr_track1.Length;
                        }
                        if (tracks.Length > 1) {
                            cardData.msr_track2 = ";" + tracks[1];
                            cardData.msr_track2Length = cardData.msr_track2.Length;
                            if (cardData.msr_track2Length > 0) {
                                markIccFromTrack2(cardData.msr_track2, cardData);
                            }
                        }
                        cardData.msr_rawData = new byte[resData.Length];
                        System.Array.Copy(resData, cardData.msr_rawData, resData.Length);
                        cardData.Event = EventCardData;
                    } else {
                        cardData.ctlsApplication = (IDTechSDK.CTLS_APPLICATION)resData[2];
                        if (cardData.ctlsApplication != CtlsNotContactless) cardData.isCTLS = 1;
                        if (cardData.isCTLS == 0) cardData.isCTLS = 2;
                        // Otherwise bytes 3 to 4 give a big-endian length of data from byte 5,
                        // laid out as track 1, track 2, an optional clearing record after a marker
                        // byte of 1, and then TLV.
                        int dataLength = resData[3] * 256 + resData[4];
                        int pos = 5;
                        if (sender == DeviceSpectrumPro) cardData.isCTLS = 1;
                        cardData.msr_rawData = IDTechSDK.Common.subBytes(resData, pos, dataLength);
                        if (dataLength > 0) {
                            int length = resData[pos++];
                            cardData.msr_track1Length = length;
                            if (length > 0) {
                                cardData.msr_track1 = IDTechSDK.Common.byteToString(resData, pos, length);
                                pos += length;
                            }
                            // dataLength + 5 is the index just past the data, so each later field
                            // is read only while pos is still inside it.
                            if (pos < dataLength + 5) {
                                length = resData[pos++];
                                cardData.msr_track2Length = length;
                                if (length > 0) {
                                    cardData.msr_track2 = IDTechSDK.Common.byteToString(resData, pos, length);
                                    markIccFromTrack2(cardData.msr_track2, cardData);
                                    pos += length;
                                }
                            }
                            if (pos < dataLength + 5) {
                                if (resData[pos++] == 1) {
                                    readClearingRecord(resData, ref pos, cardData);
                                }
                            }
                            if (pos < dataLength + 5) {
                                // The trailing TLV runs from pos to two bytes before the end of
                                // the frame, not to the end of dataLength.
                                byte[] tlv = IDTechSDK.Common.subBytes(resData, pos, resData.Length - 2 - pos);
                                IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                                markContactFromInterfaceTag(cardData);
                                cardData.Event = EventCardData;
                            }
                        }
                    }
                }

                // Framed results: byte 11 is the status, and the return code is 3072 plus the
                // status, so status 10 gives 3082.
                if (isIdgFrame(sender, resData)) {
                    byte status = resData[11];
                    returnCode = (IDTechSDK.RETURN_CODE)(3072 + status);
                    if (status == 0) returnCode = ReturnSuccess;
                    if (sender == DeviceVp3300 && status == 1) cardData.emv_resultCode = ResultNoStatus;
                    if (status == 0) cardData.emv_resultCode = ResultApproved;
                    if (status == 48) cardData.emv_resultCode = ResultGoOnline;
                    if (status == 35 || status == 87) cardData.emv_resultCode = ResultCtlsOnline;
                    if (status == 10) cardData.emv_resultCode = ResultNotAccepted;
                    int dataLength = resData[12] * 256 + resData[13];
                    int pos = 14;
                    cardData.Event = EventCardData;
                    if (isEmvData) cardData.Event = EventEmvData;
                    if (sender == DeviceSpectrumPro) cardData.isCTLS = 1;
                    cardData.msr_rawData = IDTechSDK.Common.subBytes(resData, 14, resData.Length - 16);
                    // Card data is parsed only for statuses 0, 35, 87 and 10 with a non-zero
                    // length; every other status goes to the error layout below.
                    bool hasCardData = dataLength > 0 && (status == 0 || status == 35 || status == 87 || status == 10);
                    if (hasCardData) {
                        // Fixed tag bytes at 15 to 17 mean a tag stream, with byte 14 as the
                        // attribute byte. Otherwise the payload is length-prefixed tracks.
                        if ((resData[15] == 255 && resData[16] == 238 && (resData[17] == 18 || resData[17] == 31)) || (resData[15] == 223 && resData[16] == 238)) {
                            if ((resData[14] & 1) == 1) cardData.isCTLS = 1;
                            if (cardData.isCTLS == 0) cardData.isCTLS = 2;
                            IDTechSDK.IDTTransactionData.setTransactionAttributes(resData[14], ref cardData);
                            int tagPos = 15;
                            int tagLength = 0;
                            System.Collections.Generic.Dictionary<string, string> tags = null;
                            // The walk stops 3 bytes before the end. A leading 1 marks a clearing
                            // record, and a 0 byte is skipped before the next tag.
                            while (tagPos < resData.Length - 3) {
                                if (resData[tagPos] == 1) {
                                    IDTechSDK.Common.getNextTag(resData, tagPos, ref tags, ref tagLength);
                                    cardData.emv_clearingRecord = IDTechSDK.Common.encodeTags(tags);
                                    tagPos += tagLength;
                                } else {
                                    if (resData[tagPos] == 0) {
                                        tagPos++;
                                    }
                                    int tagKind = IDTechSDK.Common.getNextTag(resData, tagPos, ref tags, ref tagLength);
                                    byte[] encoded = IDTechSDK.Common.encodeTags(tags);
                                    tagPos += tagLength;
                                    // getNextTag reports the kind of each tag: 0 is unencrypted, 1
                                    // encrypted and 2 masked. Each kind is appended to its own tag
                                    // set.
                                    switch (tagKind) {
                                    case 0:
                                        cardData.emv_unencryptedTags = IDTechSDK.Common.combineByteArrays(cardData.emv_unencryptedTags, encoded);
                                        break;
                                    case 1:
                                        cardData.emv_encryptedTags = IDTechSDK.Common.combineByteArrays(cardData.emv_encryptedTags, encoded);
                                        break;
                                    case 2:
                                        cardData.emv_maskedTags = IDTechSDK.Common.combineByteArrays(cardData.emv_maskedTags, encoded);
                                        break;
                                    }
                                }
                            }
                        } else {
                            cardData.ctlsApplication = (IDTechSDK.CTLS_APPLICATION)resData[10];
                            int length = resData[pos++];
                            cardData.msr_track1Length = length;
                            if (length > 0) {
                                cardData.msr_track1 = IDTechSDK.Common.byteToString(resData, pos, length);
                                pos += length;
                            }
                            // Here the data starts at byte 14, so dataLength + 14 is the end bound
                            // used by the track and clearing-record reads.
                            if (pos < dataLength + 14) {
                                length = resData[pos++];
                                cardData.msr_track2Length = length;
                                if (length > 0) {
                                    cardData.msr_track2 = IDTechSDK.Common.byteToString(resData, pos, length);
                                    markIccFromTrack2(cardData.msr_track2, cardData);
                                    pos += length;
                                }
                            }
                            if (pos < dataLength + 14) {
                                if (resData[pos++] == 1) {
                                    readClearingRecord(resData, ref pos, cardData);
                                }
                            }
                            if (pos < dataLength + 14) {
                                byte[] tlv = IDTechSDK.Common.subBytes(resData, pos, resData.Length - 2 - pos);
                                IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                                markContactFromInterfaceTag(cardData);
                            }
                        }
                    } else {
                        // For the error layout the return code becomes 3328 plus the status.
                        // Status 5 gives 3333.
                        returnCode = (IDTechSDK.RETURN_CODE)(3328 + status);
                        if (status == 0) returnCode = ReturnSuccess;
                        // More than 3 bytes of data give the error code, SW1, SW2 and RF state;
                        // more than 4 also give TLV of dataLength - 4 bytes.
                        if (dataLength > 3) {
                            cardData.msr_errorCode = resData[pos++];
                            cardData.SW1 = resData[pos++];
                            cardData.SW2 = resData[pos++];
                            cardData.emv_rfStateCode = resData[pos++];
                        }
                        if (dataLength > 4) {
                            byte[] tlv = IDTechSDK.Common.subBytes(resData, pos, dataLength - 4);
                            IDTechSDK.Common.processTLVStream(tlv, ref cardData);
                            markContactFromInterfaceTag(cardData);
                        }
                    }
                }
            }

            // Common tail for every frame that did not return earlier: it applies embedded MSR and
            // attributes, sends TRANSACTION_DATA with the current return code, and clears the
            // swipe and EMV flags.
            IDTechSDK.IDT_Device.resetSDKStatus();
            if (cardData != null && cardData.emv_unencryptedTags != null && cardData.emv_unencryptedTags.Length != 0) {
                System.Collections.Generic.Dictionary<string, string> tags = IDTechSDK.Common.processTLVUnencrypted(cardData.emv_unencryptedTags);
                if (tags != null) {
                    applyEmbeddedMsr(tags, cardData);
                    System.Diagnostics.Debug.WriteLine("DFEE26 2");
                    string value = "";
                    tags.TryGetValue("DFEE26", out value);
                    if (value != null && value.Length > 0) {
                        attributeByte = IDTechSDK.Common.getByteArray(value)[0];
                    }
                    // attributeByte is still whatever this call set earlier, or 0, unless tag
                    // DFEE26 supplies a value.
                    IDTechSDK.IDTTransactionData.setTransactionAttributes(attributeByte, ref cardData);
                }
            }
            IDTechSDK.IDT_Device.sendCallback(StateTransactionData, null, cardData, null, returnCode);
            cancelActiveDevice(sender);
            IDTechSDK.IDT_Device.resetSDKStatus();
            IDTechSDK.IDT_Device.cardSwiped = false;
            IDTechSDK.IDT_Device.emvEvent = false;
        }

        /// <summary>
        /// Copies one tag into target, or an empty value when it is missing. Dictionary.Add throws
        /// on a duplicate key, so each tag may be added only once.
        /// </summary>
        private static void addTag(System.Collections.Generic.Dictionary<string, string> source, System.Collections.Generic.Dictionary<string, string> target, string tag) {
            string value;
            if (source.TryGetValue(tag, out value)) target.Add(tag, value); else target.Add(tag, "");
        }

        /// <summary>
        /// Uses the DF34 value from the tags when it has at least 5 characters. Otherwise it asks
        /// the device for its firmware version and stores it hex-encoded; an empty reply adds
        /// nothing.
        /// </summary>
        private static void addFirmwareTag(System.Collections.Generic.Dictionary<string, string> source, System.Collections.Generic.Dictionary<string, string> target) {
            string value;
            if (source.TryGetValue("DF34", out value) && value.Length >= 5) {
                target.Add("DF34", value);
                return;
            }
            string firmware = "";
            IDTechSDK.IDT_Device.SharedController.device_getFirmwareVersion(ref firmware);
            if (firmware != null && firmware.Length > 0) {
                target.Add("DF34", IDTechSDK.Common.stringToHexString(firmware));
            }
        }

        /// <summary>
        /// Rewrites the tags of an EMV data record into a fixed tag list in a set order, encoded
        /// without sorting. Card-data and other events return after only the masked tags are
        /// cleared.
        /// </summary>
        private static void checkTTK(ref IDTechSDK.IDTTransactionData cData) {
            if (cData == null) return;
            // A pending emvTerminate flag is consumed here: all three tag sets are emptied and
            // nothing else is changed.
            if (IDTechSDK.IDTechComm.emvTerminate) {
                IDTechSDK.IDTechComm.emvTerminate = false;
                cData.emv_unencryptedTags = null;
                cData.emv_encryptedTags = null;
                cData.emv_maskedTags = null;
                return;
            }
            cData.emv_maskedTags = null;
            if (cData.Event == EventCardData) {
                return;
            }
            if (cData.Event != EventEmvData) {
                return;
            }
            bool onlineCryptogram = false;
            System.Collections.Generic.Dictionary<string, string> clearTags = new System.Collections.Generic.Dictionary<string, string>();
            System.Collections.Generic.Dictionary<string, string> encryptedTags = new System.Collections.Generic.Dictionary<string, string>();
            System.Collections.Generic.Dictionary<string, string> output = new System.Collections.Generic.Dictionary<string, string>();
            if (cData.emv_unencryptedTags != null) clearTags = IDTechSDK.Common.processTLVUnencrypted(cData.emv_unencryptedTags);
            if (cData.emv_encryptedTags != null) encryptedTags = IDTechSDK.Common.processTLVUnencrypted(cData.emv_encryptedTags);
            string value = "";
            System.Diagnostics.Debug.WriteLine("DFEE26 3");
            // Tag DFEE26, when present, replaces the shared attributeByte before attributes are
            // applied.
            clearTags.TryGetValue("DFEE26", out value);
            if (value != null && value.Length > 0) {
                attributeByte = IDTechSDK.Common.getByteArray(value)[0];
            }
            IDTechSDK.IDTTransactionData.setTransactionAttributes(attributeByte, ref cData);
            // MSR_SUCCESS keeps only the non-empty DF4A and DF4C, plus DF4B and the firmware tag.
            if (cData.emv_resultCode == ResultMsrSuccess) {
                cData.iccPresent = 2;
                if (clearTags.TryGetValue("DF4A", out value) && value != null && value.Length > 0) output.Add("DF4A", value);
                if (clearTags.TryGetValue("DF4C", out value) && value != null && value.Length > 0) output.Add("DF4C", value);
                if (clearTags.TryGetValue("DF4B", out value)) output.Add("DF4B", value);
                addFirmwareTag(clearTags, output);
            } else {
                // The tag 57 value comes from the encrypted set; every other tag comes from the
                // clear set, in the fixed order below.
                addTag(encryptedTags, output, "57");
                addTag(clearTags, output, "DF4A");
                if (clearTags.TryGetValue("DF4C", out value)) {
                    // A DF4C value containing "cccc" is rewritten character by character: each 'c'
                    // becomes "2a" and any other character c becomes "3" + c, so "12cccc34"
                    // becomes "31322a2a2a2a3334".
                    if (value.Contains("cccc")) {
                        System.Text.StringBuilder ascii = new System.Text.StringBuilder();
                        foreach (char c in value) {
                            if (c == 'c') {
                                ascii.Append("2a");
                            } else {
                                ascii.Append("3");
                                ascii.Append(c);
                            }
                        }
                        output.Add("DF4C", ascii.ToString());
                    } else {
                        output.Add("DF4C", value);
                    }
                } else {
                    output.Add("DF4C", "");
                }
                addTag(clearTags, output, "84");
                // A 9F39 starting with "0" becomes "0510"; any other value becomes "9010" and
                // marks an online cryptogram. A missing 9F39 is added as "9010" only for magstripe
                // fallback.
                if (clearTags.TryGetValue("9F39", out value)) {
                    if (value.StartsWith("0")) {
                        output.Add("9F39", "0510");
                    } else {
                        output.Add("9F39", "9010");
                        onlineCryptogram = true;
                    }
                } else if (cData.emv_resultCode == ResultUseMagstripe) {
                    output.Add("9F39", "9010");
                }
                addTag(clearTags, output, "5F34");
                addTag(clearTags, output, "9F27");
                addTag(clearTags, output, "9F02");
                addTag(clearTags, output, "9F03");
                addTag(clearTags, output, "9F34");
                addTag(clearTags, output, "9F35");
                addTag(clearTags, output, "9F1E");
                // Tags 9F53, DF4D and 9F15 are always written with fixed values, whatever the
                // input tags hold.
                output.Add("9F53", "52");
                addTag(clearTags, output, "9F09");
                addTag(clearTags, output, "9F41");
                output.Add("DF4D", "0500005000");
                addTag(clearTags, output, "9F26");
                addTag(clearTags, output, "9F10");
                addTag(clearTags, output, "82");
                addTag(clearTags, output, "9F36");
                addTag(clearTags, output, "9F37");
                addTag(clearTags, output, "95");
                addTag(clearTags, output, "9A");
                addTag(clearTags, output, "9C");
                addTag(clearTags, output, "9F33");
                output.Add("9F15", "0000");
                addTag(clearTags, output, "DF21");
                // DF4F is "03" for magstripe fallback, the input value otherwise, and "00" when
                // that value is empty or missing.
                if (cData.emv_resultCode == ResultUseMagstripe) {
                    output.Add("DF4F", "03");
                } else if (clearTags.TryGetValue("DF4F", out value)) {
                    if (value.Length == 0) value = "00";
                    output.Add("DF4F", value);
                } else {
                    output.Add("DF4F", "00");
                }
                addTag(clearTags, output, "9F07");
                addTag(clearTags, output, "5F25");
                addTag(clearTags, output, "5F24");
                addTag(clearTags, output, "5F28");
                // DF4B is added only for an online cryptogram or a magstripe fallback.
                if (onlineCryptogram || cData.emv_resultCode == ResultUseMagstripe) {
                    addTag(clearTags, output, "DF4B");
                }
                addFirmwareTag(clearTags, output);
            }
            // For both branches the record ends up as isCTLS 2, iccPresent 1, AES, with no
            // encrypted tags and the rebuilt list as its unencrypted tags.
            cData.isCTLS = 2;
            cData.iccPresent = 1;
            cData.captureEncryptType = EncryptAes;
            cData.emv_encryptedTags = null;
            cData.emv_unencryptedTags = IDTechSDK.Common.encodeTagsNoSort(output);
        }
    }
}
