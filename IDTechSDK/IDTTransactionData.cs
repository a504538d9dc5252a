// The card, EMV and PIN data of one transaction, as the parsers fill it.
namespace IDTechSDK
{
    internal class IDTTransactionData
    {
        public EVENT_TRANSACTION_DATA_Types Event;
        public EVENT_NOTIFICATION_Types Notification;
        public CAPTURE_CARD_TYPE captureCardType;
        public CAPTURE_ENCRYPT_TYPE captureEncryptType;
        public CAPTURE_ENCODE_TYPE msr_cardType;
        public CTLS_APPLICATION ctlsApplication;
        public EMV_RESULT_CODE emv_resultCode;
        public EXTENDED_STATUS_CODES emv_ESC;
        public CEMV_APP_ERROR_FN emv_appErrorFn;
        public CEMV_APP_ERROR_STATE emv_appErrorState;
        public RF_STATE emv_RF_State;
        public TRANS_ERROR_CODE emv_transaction_Error_Code;
        // isCTLS: 1 contactless, 2 not; iccPresent: 1 chip card, 2 none; 0 while unknown.
        public int isCTLS, iccPresent, msr_track1Length, msr_track2Length, msr_track3Length;
        public bool captured_SHA256, emv_hasAdvise, emv_hasReversal;
        public byte SW1, SW2, emv_rfStateCode, msr_captureEncodeStatus, msr_errorCode;
        public string msr_track1, msr_track2, msr_track3, device_RSN, pin_KeyEntry, pin_KSN, pin_pinblock, captured_firstPANDigits, captured_lastPANDigits;
        public byte[] msr_rawData, msr_encTrack1, msr_encTrack2, msr_encTrack3, msr_hashTrack1, msr_hashTrack2, msr_hashTrack3, msr_KSN, msr_sessionID, mac, macKSN;
        public byte[] emv_unencryptedTags, emv_encryptedTags, emv_maskedTags, emv_clearingRecord, emv_encipheredOnlinePIN;
        public byte[] captured_PAN, captured_KSN, captured_InitialVector, captured_Expiry, captured_CSC, captured_MACValue, captured_MACKSN;

        public IDTTransactionData() { }

        public IDTTransactionData(byte[] data)
        {
            if (data != null) msr_rawData = data;
        }

        // The reader's attribute byte, from bit pos up: bit 0 set = contactless, bit 1 set = AES (clear = TDES).
        // A set bit overrides what the caller already found; a clear bit only fills a field still unknown.
        public static void setTransactionAttributes(byte attribute, ref IDTTransactionData data, int pos = 0)
        {
            int bits = attribute >> pos;
            if ((bits & 1) == 1) data.isCTLS = 1;
            if (data.isCTLS == 0) data.isCTLS = 2;
            if ((bits & 2) == 2) data.captureEncryptType = CAPTURE_ENCRYPT_TYPE.AES;
            if (data.captureEncryptType == 0) data.captureEncryptType = CAPTURE_ENCRYPT_TYPE.TDES;
        }
    }
}
