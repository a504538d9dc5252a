using System;
using System.IO.Ports;

namespace Sollavio
{
    partial class IDTech_device
    {
        public static IDTechSDK.RETURN_CODE device_lowPowerMode(bool stopMode, bool wakeOnTrans)
        {
            byte[] response = new byte[512];
            byte[] command = new byte[2];

            if (command.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.COMMAND_PARAMETER_ERROR;
            }

            IDTechSDK.RETURN_CODE rt = new IDTechSDK.RETURN_CODE();

            rt = IDTechSDK.IDTechComm.sendCommand(command, ref response, false, "");
            if (rt != IDTechSDK.RETURN_CODE.SUCCESS)
            {
                return rt;
            }

            if ((response.Length == 1) && (response[0] == 0))
            {
                return IDTechSDK.RETURN_CODE.SUCCESS;
            }

            int statusOffset = 0;

            if (response.Length > 0)
            {
                if ((response[0] == 0x84) || (response[0] == 0x83))
                {
                    statusOffset = 0x03;
                }
            }

            if ((response != null) && (response.Length > 0) && (response[0 + statusOffset] != 0))
            {
                return IDTechSDK.Common.getIDGError(response[1], response[0 + statusOffset]);
            }

            return rt;
        }

        /// <summary>
        /// Method to send local user interface commands.
        /// Ex: MSR buzzer or LED
        /// </summary>
        /// <param name="values">[4] Length of two bytes(short value), Duration 
        /// of buzzer in milliseconds (for non-synchronized mode). Buzz time for 
        /// non-synchronized mode only. Buzzer synchronous mode is configurable:
        /// [5], LED synchronous mode is fixed. [5] LED and buzzer condition for synchronous
        /// mode {0: Card swipe success}, {1: Entering standby mode},{2: Card insert error}, {3:YOUR_KEY_HERE}, {4: Ready for card swipe}, {5:Card ready}, {6:TDES key inject complete}, {7:Tracks read}
        /// , {8:Card swipe attempted}, {9:SRED data ready}, {10:Card swipe failed},{11:Card translation complete}, {12:Decryption complete}. [6]VOLUMN level (optional setting).
        /// {0: high audibility}, {1:low}, {2:quiet},{3:mute}, {4:reserved}. [7] LED pattern where bit 0 is
        /// LED 1,and bit 2 is LED2 where {0: Led off}, and {1: Led turned on}, [8] 2g test indicator.
        /// {0: no test indication} and {210: 2g test pass}
        /// </param>
        public static IDTechSDK.RETURN_CODE device_controlUserInterface(byte[] values)
        {
            byte[] response = new byte[512];
            byte[] command = new byte[2];

            command = IDTechSDK.Common.grsiP2Command((byte)0x53, (byte)0x00, values);

            if (command.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.COMMAND_PARAMETER_ERROR;
            }

            IDTechSDK.RETURN_CODE rt = new IDTechSDK.RETURN_CODE();

            rt = IDTechSDK.IDTechComm.sendCommand(command, ref response, false, 0, "");
            if (rt != IDTechSDK.RETURN_CODE.SUCCESS)
            {
                return rt;
            }

            int statusOffset = 0;

            if (response.Length > 0)
            {
                if ((response[0] == (byte)0x84) || (response[0] == (byte)0x83))
                {
                    statusOffset = 0x03;
                }
            }

            if ((response != null) && (response.Length > 0) && (response[0 + statusOffset] != 0))
            {
                return IDTechSDK.Common.getIDGError(response[1], response[0 + statusOffset]);
            }

            rt = IDTechSDK.RETURN_CODE.SUCCESS;
            return rt;
        }

        /// <summary>
        /// API to enable/send command Host Process Confirmation (P2)Deprecated API
        /// NOTE: This API will be depricated in future API releases.See TMS key injection manual. 
        /// </summary>
        /// <param name="command">Command value.</param>
        /// <param name="subCommand">instrumentation subcommand.</param>
        /// <param name="data">Command payload.</param>
        /// <param name="response">response The response. If null is returned in response parameter 
        /// the command has no response data</param>
        /// <returns>IDTech return code.</returns>
        public static IDTechSDK.RETURN_CODE device_sendVivoCommandP2(byte command, byte subCommand, byte[] data, ref byte[] response, string ip = "")
        {
            return device_sendVivoCommandP2_ext(command, subCommand, data, ref response, 0, false, ip);
        }

        /// <summary>
        /// API to enable/send command Host Process Confirmation (P2)Deprecated API
        /// NOTE: This API will be depricated in future API releases.See TMS key injection manual. 
        /// </summary>
        /// <param name="command">Command value.</param>
        /// <param name="subCommand">instrumentation subcommand.</param>
        /// <param name="data">Command payload.</param>
        /// <param name="response">response The response. If null is returned  in response parameter 
        /// the command has no response data</param>
        ///  <param name="timeout">Amount of time in milliseconds to wait for the command to be sent and response
        ///  to be receieved. Range: 1000-10000. Setting this value to 0 will use the defauts SDK timeout value(10000s) if 
        ///  timeout needed to be less use value between 0-1000.</param>
        ///  <param name="noResponse">If True, commands will return immediately after being sent without waiting for 
        ///  a response from the device. When using this option, be sure to include an added waitTime in your application code to allow sufficient 
        ///  time between sending commands when required by the command being sent</param>
        /// <returns>IDTech return code.</returns>
        public static IDTechSDK.RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse, string ip = "")
        {
            if (ip != null)
            {
                if (0 == ip.Length)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(),
                IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (null != comm)
            {
                return classDict(ip).device_sendVivoCommandP2_ext(command, subCommand, data, ref response, timeout, noResponse, ip, comm);
            }
            return IDTechSDK.RETURN_CODE.COMM_NOT_DEFINED;
        }
        /// <summary>
        /// API to enable/send command Host Process Confirmation (P2)Deprecated API
        /// NOTE: This API will be depricated in future API releases.See TMS key injection manual. 
        /// </summary>
        /// <param name="command">Command value.</param>
        /// <param name="subCommand">instrumentation subcommand.</param>
        /// <param name="data">Command payload.</param>
        /// <param name="response">response The response. If null is returned in response parameter 
        /// the command has no response data</param>
        ///  <param name="timeout">Amount of time in milliseconds to wait for the command to be sent and response
        ///  to be receieved. Range: 1000-10000. Setting this value to 0 will use the defauts SDK timeout value(10000s) if 
        ///  timeout needed to be less use value between 0-1000.</param>
        ///  <param name="noResponse">If True, commands will return immediately after being sent without waiting for 
        ///  a response from the device. When using this option, be sure to include an added waitTime in your application code to allow sufficient 
        ///  time between sending commands when required by the command being sent</param>
        /// <returns>IDTech return code.</returns>
        private IDTechSDK.RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse, string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] stream = new byte[0];
            if (data != null)
            {
                if (0 != data.Length)
                {
                    stream = IDTechSDK.Common.grsiP2Command(command, subCommand, data);
                }
                else
                {
                    stream = IDTechSDK.Common.grsiP2Command(command, subCommand);
                }
            }
            else
            {
                stream = IDTechSDK.Common.grsiP2Command(command, subCommand);
            }

            if (stream.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.COMMAND_PARAMETER_ERROR;
            }

            if (noResponse)
            {
                IDTechSDK.IDTechComm.noResponse("");
            }
            IDTechSDK.RETURN_CODE returncode = IDTechSDK.RETURN_CODE.SUCCESS;
            if (timeout > 0)
            {
                returncode = comm.executeCommand(stream, ref data, false, timeout);
            }
            else
            {
                returncode = comm.executeCommand(stream, ref data, false);
            }
            if (noResponse)
            {
                return IDTechSDK.RETURN_CODE.SUCCESS;
            }
            if (returncode != IDTechSDK.RETURN_CODE.SUCCESS)
            {
                return returncode;
            }
            if ((data.Length == 1) && (data[0] == 0))
            {
                return IDTechSDK.RETURN_CODE.SUCCESS;
            }

            int statusOffset = 0;
            if (data.Length > 0)
            {
                if ((data[0] == (byte)0x84) || (data[0] == (byte)0x83))
                {
                    statusOffset = 0x03;
                }
            }

            if ((data != null) && (data.Length > 0) && (data[0 + statusOffset] != 0))
            {
                return IDTechSDK.Common.getIDGError(data[1], data[0 + statusOffset]);
            }

            if (data.Length > 0)
            {
                response = new byte[data.Length - (2 + statusOffset)];
                Array.Copy(data, 2 + statusOffset, response, 0, response.Length);
            }
            return returncode;
        }

        /// <summary>
        /// API to enable/send command Host Process Confirmation (P4)
        /// NOTE: This API will be depricated in future API releases.See TMS key injection manual.
        /// </summary>
        /// <param name="command">Command value.</param>
        /// <param name="subCommand">instrumentation subcommand.</param>
        /// <param name="data">Command payload.</param>
        /// <param name="response">response The response. If null is returned in the response parameter 
        /// the command has no response data</param>
        ///  <param name="timeout">Amount of time in milliseconds to wait for the command to be sent and response
        ///  to be receieved. Range: 1000-10000. Setting this value to 0 will use the defauts SDK timeout value(10000s) if 
        ///  timeout needed to be less use value between 0-1000.</param>
        ///  <param name="noResponse">If True, commands will return immediately after being sent without waiting for 
        ///  a response from the device. When using this option, be sure to include an added waitTime in your application code to allow sufficient 
        ///  time between sending commands when required by the command being sent</param>
        /// <returns>IDTech return code.</returns>
        public static IDTechSDK.RETURN_CODE device_sendVivoCommandP4_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse, string ip = "")
        {
            if (ip != null)
            {
                if (0 == ip.Length)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(),
                IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (null != comm)
            {
                return classDict(ip).device_sendVivoCommandP4_ext(command, subCommand, data, ref response, timeout, noResponse, ip, comm);
            }
            return IDTechSDK.RETURN_CODE.COMM_NOT_DEFINED;
        }
        private IDTechSDK.RETURN_CODE device_sendVivoCommandP4_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse, string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] stream = new byte[2];

            if (stream.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.COMMAND_PARAMETER_ERROR;
            }

            if (noResponse)
            {
                IDTechSDK.IDTechComm.noResponse("");
            }
            IDTechSDK.RETURN_CODE returncode = IDTechSDK.RETURN_CODE.SUCCESS;
            if (timeout > 0)
            {
                returncode = comm.executeCommand(stream, ref data, false, timeout);
            }
            else
            {
                returncode = comm.executeCommand(stream, ref data, false);
            }
            if (noResponse)
            {
                return IDTechSDK.RETURN_CODE.SUCCESS;
            }
            if (returncode != IDTechSDK.RETURN_CODE.SUCCESS)
            {
                return returncode;
            }
            if (data == null)
            {
                return IDTechSDK.RETURN_CODE.SUCCESS;
            }
            if (data.Length != 0)
            {
                if ((data[0] == (byte)0xE1) || (data[0] == (byte)0xE0))
                {
                    if (data.Length > 1)
                    {
                        response = new byte[data.Length - 1];
                        Array.Copy(data, 1, response, 0, response.Length);
                    }
                    if ((data.Length > 1) && (data[1] == 0xF0))
                    {
                        return (IDTechSDK.RETURN_CODE)(data[2] * 256 + data[3]);
                    }
                    return returncode;
                }
            }
            if ((data.Length == 1) && (data[0] == 0))
            {
                return IDTechSDK.RETURN_CODE.SUCCESS;
            }

            int statusOffset = 0;
            if (data.Length > 0)
            {
                if ((data[0] == (byte)0x84) || (data[0] == (byte)0x83))
                {
                    statusOffset = 0x03;
                }
            }

            if ((data != null) && (data.Length > 0) && (data[0 + statusOffset] != 0))
            {
                return IDTechSDK.Common.getIDGError(data[1], data[0 + statusOffset]);
            }
            response = new byte[data.Length - (2 + statusOffset)];
            Array.Copy(data, 2 + statusOffset, response, 0, response.Length);
            return returncode;
        }

        /// <summary>
        /// API to enable/send command Host Process Confirmation (P4)
        /// NOTE: This API will be depricated in future API releases.See TMS key injection manual.
        /// </summary>
        /// <param name="command">Command value.</param>
        /// <param name="subCommand">instrumentation subcommand.</param>
        /// <param name="data">Command payload.</param>
        /// <param name="response">response The response. If null is returned in response parameter 
        /// the command has no response data</param>
        /// <returns>IDTech return code.</returns>
        public static IDTechSDK.RETURN_CODE device_sendVivoCommandP4(byte command, byte subCommand, byte[] data, ref byte[] response, string ip = "")
        {
            return device_sendVivoCommandP4_ext(command, subCommand, data, ref response, 0, false, ip);
        }

        /// <summary>
        /// API to enable/send command Host Process Confirmation (P3)Deprecated API
        /// NOTE: This API will be depricated in future API releases.See TMS key injection manual.
        /// </summary>
        /// <param name="command">Command value.</param>
        /// <param name="subCommand">instrumentation subcommand.</param>
        /// <param name="data">Command payload.</param>
        /// <param name="response">response The response. If null is returned in response
        /// the command has no response data</param>
        /// <returns>IDTech return code.</returns>
        public static IDTechSDK.RETURN_CODE device_sendVivoCommandP3(byte command, byte subCommand, byte[] data, ref byte[] response, string ip = "")
        {
            return device_sendVivoCommandP3_ext(command, subCommand, data, ref response, 0, false, ip);
        }

        /// <summary>
        /// API to enable/send command Host Process Confirmation (P3) Deprecated API
        /// NOTE: This API will be depricated in future API releases.See TMS key injection manual.
        /// </summary>
        /// <param name="command">Command value.</param>
        /// <param name="subCommand">instrumentation subcommand.</param>
        /// <param name="data">Command payload.</param>
        /// <param name="response">response The response. If null is returned  in response parameter 
        /// the command has no response data</param>
        ///  <param name="timeout">Amount of time in milliseconds to wait for the command to be sent and response
        ///  to be receieved. Range: 1000-10000. Setting this value to 0 will use the defauts SDK timeout value(10000s) if 
        ///  timeout needed to be less use value between 0-1000.</param>
        ///  <param name="noResponse">If True, commands will return immediately after being sent without waiting for 
        ///  a response from the device. When using this option, be sure to include an added waitTime in your application code to allow sufficient 
        ///  time between sending commands when required by the command being sent</param>
        /// <returns>IDTech return code.</returns>
        public static IDTechSDK.RETURN_CODE device_sendVivoCommandP3_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse, string ip = "")
        {
            if (ip != null)
            {
                if (0 == ip.Length)
                {
                    ip = IDTechSDK.IDT_Device._ip;
                }
            }
            IDTechSDK.IDTechComm comm = IDTechSDK.Profile.getComm(IDTechSDK.IDT_Device.getDeviceType(),
                IDTechSDK.IDT_Device.getConnectionType(), ip);
            if (null != comm)
            {
                return classDict(ip).device_sendVivoCommandP3_ext(command, subCommand, data, ref response, timeout, noResponse, ip, comm);
            }
            return IDTechSDK.RETURN_CODE.COMM_NOT_DEFINED;
        }
        private IDTechSDK.RETURN_CODE device_sendVivoCommandP3_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool noResponse, string ip, IDTechSDK.IDTechComm comm)
        {
            byte[] stream = new byte[0];
            if (data != null)
            {
                if (0 != data.Length)
                {
                    stream = IDTechSDK.Common.grsiP3Command(command, subCommand, data);
                }
                else
                {
                    stream = IDTechSDK.Common.grsiP3Command(command, subCommand);
                }
            }
            else
            {
                stream = IDTechSDK.Common.grsiP3Command(command, subCommand);
            }

            if (stream.Length < 2)
            {
                return IDTechSDK.RETURN_CODE.COMMAND_PARAMETER_ERROR;
            }

            if (noResponse)
            {
                IDTechSDK.IDTechComm.noResponse("");
            }
            IDTechSDK.RETURN_CODE returncode = IDTechSDK.RETURN_CODE.SUCCESS;
            if (timeout > 0)
            {
                returncode = comm.executeCommand(stream, ref data, false, timeout);
            }
            else
            {
                returncode = comm.executeCommand(stream, ref data, false);
            }
            if (noResponse)
            {
                return IDTechSDK.RETURN_CODE.SUCCESS;
            }
            if (returncode != IDTechSDK.RETURN_CODE.SUCCESS)
            {
                return returncode;
            }
            if (data == null)
            {
                return IDTechSDK.RETURN_CODE.SUCCESS;
            }
            if (data.Length != 0)
            {
                if ((data[0] == (byte)0xE1) || (data[0] == (byte)0xE0))
                {
                    if (data.Length > 1)
                    {
                        response = new byte[data.Length - 1];
                        Array.Copy(data, 1, response, 0, response.Length);
                    }
                    if ((data.Length > 1) && (data[1] == 0xF0))
                    {
                        return (IDTechSDK.RETURN_CODE)(data[2] * 256 + data[3]);
                    }
                    return returncode;
                }
            }
            if ((data.Length == 1) && (data[0] == 0))
            {
                return IDTechSDK.RETURN_CODE.SUCCESS;
            }

            int statusOffset = 0;
            if (data.Length > 0)
            {
                if ((data[0] == (byte)0x84) || (data[0] == (byte)0x83))
                {
                    statusOffset = 0x03;
                }
            }

            if ((data != null) && (data.Length > 0) && (data[0 + statusOffset] != 0))
            {
                return IDTechSDK.Common.getIDGError(data[1], data[0 + statusOffset]);
            }

            response = new byte[data.Length - (2 + statusOffset)];
            Array.Copy(data, 2 + statusOffset, response, 0, response.Length);
            return returncode;
        }
    }
}
