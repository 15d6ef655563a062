/*
 * Sends profile commands to a daemon over a named pipe for the current session and returns the
 * decoded reply. Each public method builds an OSDPHeader from Feature, a command code and the
 * current SerialNo, increments SerialNo, and passes a callback to ConnectPipe. ConnectPipe opens
 * the pipe and runs the callback, which calls OSDPClient.Handle to exchange the request and the
 * reply. A call reports success only when the connection was made and the callback did not throw.
 * The read methods cast the first reply element to the expected type, so a missing or mistyped
 * element gives null even when the method returns true.
 */
using TorneNia;
using static TorneNia.OSDP;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using UtilityLib;

namespace BraleLix.Models
{
    /// <summary>
    /// 策略管理类。通过管道与 daemon 通信，实现对策略的各项管理操作。
    /// </summary>
    internal class ProfileManger<P> where P : class, IProfile, ICloneable, new()
    {
        /// <summary>
        /// Feature code placed in every request header, fixed at construction.
        /// </summary>
        public ushort Feature { get; private set; }

        /// <summary>
        /// 通讯序列号。
        /// </summary>
        public ushort SerialNo { get; private set; }

        public ProfileManger(ushort feature)
        {
            Random random = new Random();
            Feature = feature;
            // Random.Next excludes its upper bound, so the starting serial is between 0 and 65534.
            // Later increments wrap from 65535 to 0 under the default unchecked ushort arithmetic.
            SerialNo = (ushort)random.Next(ushort.MaxValue);
        }

        public bool GetProfileSettings(out ProfileSettings<P> profileSettings)
        {
            OSDPHeader repHeader;
            // Reads always pass true for the fourth argument, and writes pass isLast. The remaining
            // arguments are the same in every request.
            OSDPHeader reqHeader = new OSDPHeader(Feature, COMMAND_SETTINGS_INITIAL, SerialNo, true,
                DIRECTION_REQUEST, RESULT_DONE, VERSION, SIGNATURE);
            var reqData = null as object[];
            var repData = null as object[];
            // The header already holds the old number, so the increment only affects the next
            // request. It also happens when the pipe later fails.
            SerialNo++;

            ProfileSettings<P> data = null;
            bool result = ConnectPipe(pipeClient =>
            {
                // Send and receive data.
                OSDPClient.Handle(pipeClient, reqHeader,
                    reqData, out repHeader, out repData);

                // A null or empty reply array, or a first element of another type, leaves data
                // null because of the as cast.
                data = ((repData == null || repData.Length < 1) ?
                    null : repData[0]) as ProfileSettings<P>;
            });

            profileSettings = data;
            return result;
        }

        public bool GetProfile(Guid id, out P p)
        {
            OSDPHeader reqHeader = new OSDPHeader(Feature, COMMAND_PROFILE_READ, SerialNo, true,
                DIRECTION_REQUEST, RESULT_DONE, VERSION, SIGNATURE);
            // The profile Guid is the only element of the payload.
            var reqData = new object[] { id };
            var repData = null as object[];
            SerialNo++;

            P data = null;
            bool result = ConnectPipe(pipeClient =>
            {
                // Send and receive data.
                OSDPClient.Handle(pipeClient, reqHeader,
                    reqData, out OSDPHeader repHeader, out repData);

                data = ((repData == null || repData.Length < 1) ?
                    null : repData[0]) as P;
            });

            p = data;
            return result;
        }

        /// <param name="p"></param>
        /// <param name="isLast"></param>
        public bool SetProfile(P p, bool isLast = true)
        {
            // isLast goes into the header position that read requests always fill with true.
            OSDPHeader reqHeader = new OSDPHeader(Feature, COMMAND_PROFILE_WRITE, SerialNo, isLast,
                DIRECTION_REQUEST, RESULT_DONE, VERSION, SIGNATURE);
            var reqData = new object[] { p };
            var repData = null as object[];
            SerialNo++;

            // The reply is received and then discarded. A true result means only that the exchange
            // finished without an exception, not what the daemon answered.
            bool result = ConnectPipe(pipeClient =>
            {
                // Send and receive data.
                OSDPClient.Handle(pipeClient, reqHeader,
                    reqData, out OSDPHeader repHeader, out repData);
            });

            return result;
        }

        public bool RunProfile(Guid id, bool isLast = true)
        {
            OSDPHeader reqHeader = new OSDPHeader(Feature, COMMAND_PROFILE_EXECUTE, SerialNo, isLast,
                DIRECTION_REQUEST, RESULT_DONE, VERSION, SIGNATURE);
            var reqData = new object[] { id };
            var repData = null as object[];
            SerialNo++;

            bool result = ConnectPipe(pipeClient =>
            {
                // Send and receive data.
                OSDPClient.Handle(pipeClient, reqHeader,
                    reqData, out OSDPHeader repHeader, out repData);
            });

            return result;
        }

        public bool GetProfileIds(out List<ProfileId> idList)
        {
            OSDPHeader repHeader;
            // The enumeration request sends no payload, so reqData stays null.
            OSDPHeader reqHeader = new OSDPHeader(Feature, COMMAND_PROFILEID_ENUM, SerialNo, true,
                DIRECTION_REQUEST, RESULT_DONE, VERSION, SIGNATURE);
            var reqData = null as object[];
            var repData = null as object[];
            SerialNo++;

            List<ProfileId> data = null;
            bool result = ConnectPipe(pipeClient =>
            {
                // Send and receive data.
                OSDPClient.Handle(pipeClient, reqHeader,
                    reqData, out repHeader, out repData);

                data = ((repData == null || repData.Length < 1) ?
                    null : repData[0]) as List<ProfileId>;
            });

            idList = data;
            return result;
        }

        public bool SetProfileIds(List<ProfileId> idList, bool isLast = true)
        {
            OSDPHeader repHeader;
            OSDPHeader reqHeader = new OSDPHeader(Feature, COMMAND_PROFILEID_CHANGE, SerialNo, isLast,
                DIRECTION_REQUEST, RESULT_DONE, VERSION, SIGNATURE);
            // The whole list is sent as a single payload element.
            var reqData = new object[] { idList };
            var repData = null as object[];
            SerialNo++;

            bool result = ConnectPipe(pipeClient =>
            {
                // Send and receive data.
                OSDPClient.Handle(pipeClient, reqHeader,
                    reqData, out repHeader, out repData);
            });

            return result;
        }

        /// <summary>
        /// The pipe name ends with the session id of this process, so each session connects to its
        /// own pipe name.
        /// </summary>
        private bool ConnectPipe(Action<NamedPipeClientStream> action)
        {
            bool result = false;

            // Create client and connect.
            using (NamedPipeClientStream pipeClient =
                new NamedPipeClientStream(".", "\\Local\\ELVAVEL_GamePlus_Pipe_" + Process.GetCurrentProcess().SessionId,
                PipeDirection.InOut))
            {
                // Connect(1000) throws TimeoutException when no server accepts within 1000 ms.
                // That call sits outside the try, so the exception reaches the caller instead of
                // producing false.
                pipeClient.Connect(1000);

                if (pipeClient.IsConnected)
                    try
                    {
                        action(pipeClient);

                        // result is set only after the action returns, so an exception from the
                        // action leaves it false.
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged as a warning and swallowed, and the caller sees
                        // only false.
                        TracingManager.WriteLine(TraceLevel.Warning, ex);
                    }
            }

            return result;
        }
    }
}
