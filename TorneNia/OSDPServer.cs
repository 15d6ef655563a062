/*
 * Serves one OSDP request over a stream for each Handle call. Handle reads and validates the
 * request header, and when a check fails it sends an error reply header and throws. Otherwise it
 * builds an OSDPCommandHandler for the requested feature around the manager's ChangedProfile
 * settings. The handler reads any request body and applies the command to those settings, then the
 * reply header and any reply body are written back in that order. Only the GamePlus feature has a
 * handler; any other feature ends in an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace TorneNia
{
    public class OSDPServer
    {
        /// <summary>
        /// Splits one command into three steps that Handle calls in order: read the request body,
        /// execute, then write the reply body. The object arrays carry the payloads between these
        /// steps.
        /// </summary>
        private interface IOSDPCommandHandler
        {
            bool RecvRequestData(Stream stream, OSDP.OSDPHeader reqHeader, out object?[]? reqData);
            bool SendReplyData(Stream stream, OSDP.OSDPHeader repHeader, object?[]? repData);
            void DoCommand(OSDP.OSDPHeader reqHeader, object?[]? reqData, out OSDP.OSDPHeader repHeader, out object?[]? repData);
        }

        /// <summary>
        /// Binds the commands to one settings object for profile type P. A new handler is made for
        /// each request, so it keeps no state beyond that reference.
        /// </summary>
        private class OSDPCommandHandler<P> : IOSDPCommandHandler where P : class, IProfile
        {
            public OSDPCommandHandler(IProfileSettings profileSettings)
            {
                // The caller must pass a ProfileSettings<P>; for any other type the as-cast gives
                // null.
                ProfileSettings = (profileSettings as ProfileSettings<P>)!;

            }
            public ProfileSettings<P> ProfileSettings { get; private set; }
            public bool RecvRequestData(Stream stream, OSDP.OSDPHeader reqHeader, out object?[]? reqData)
            {
                // Only ReadProfile and EnableProfile (a Guid), WriteProfile (a P) and SetIdList (a
                // list of ProfileId) carry a body, and each fills a one-element array. Other
                // commands get null. A false return means the body could not be read.
                switch (reqHeader.Command)
                {
                    case (ushort)OSDP.OSDPCommand.ReadProfile:
                    case (ushort)OSDP.OSDPCommand.EnableProfile:
                        reqData = new object?[1];
                        if (!OSDP.Recv<Guid>(stream, out var id))
                            return false;
                        reqData[0] = id;
                        break;
                    case (ushort)OSDP.OSDPCommand.WriteProfile:
                        reqData = new object?[1];
                        if (!OSDP.Recv<P>(stream, out var profile))
                            return false;
                        reqData[0] = profile;
                        break;
                    case (ushort)OSDP.OSDPCommand.SetIdList:
                        reqData = new object?[1];
                        if (!OSDP.Recv<List<ProfileId>>(stream, out var idList))
                            return false;
                        reqData[0] = idList;
                        break;
                    default:
                        reqData = null;
                        break;
                }
                return true;
            }
            public bool SendReplyData(Stream stream, OSDP.OSDPHeader repHeader, object?[]? repData)
            {
                // A reply with a failed result carries no body, so only the header already written
                // goes out. Returning true here keeps Handle from treating this case as a send
                // failure.
                if (repHeader.Result != (ushort)OSDP.OSDPResult.Success)
                    return true;
                // Only ReadSettings, ReadProfile and GetIdList reply with a body, taken from the
                // first slot that DoCommand filled.
                switch (repHeader.Command)
                {
                    case (ushort)OSDP.OSDPCommand.ReadSettings:
                        if (!OSDP.Send(stream, repData![0] as ProfileSettings<P>))
                            return false;
                        break;
                    case (ushort)OSDP.OSDPCommand.ReadProfile:
                        if (!OSDP.Send(stream, repData![0] as P))
                            return false;
                        break;
                    case (ushort)OSDP.OSDPCommand.GetIdList:
                        if (!OSDP.Send(stream, repData![0] as List<ProfileId>))
                            return false;
                        break;
                }
                return true;
            }
            public void DoCommand(OSDP.OSDPHeader reqHeader, object?[]? reqData, out OSDP.OSDPHeader repHeader, out object?[]? repData)
            {
                // The reply header is derived from the request. repData stays null for commands
                // whose reply has no body.
                repHeader = OSDP.OSDPHeader.BuildReplyHeader(reqHeader);
                repData = null;
                switch (reqHeader.Command)
                {
                    case (ushort)OSDP.OSDPCommand.ReadSettings:

                        repData = new object?[1];
                        repData[0] = ProfileSettings;
                        break;

                    case (ushort)OSDP.OSDPCommand.ReadProfile:
                        repData = new object?[1];
                        try
                        {
                            // An unknown Guid makes the dictionary indexer throw
                            // KeyNotFoundException. The catch turns this into NoSuchProfile and
                            // leaves repData[0] null, and SendReplyData then sends no body because
                            // the result is not Success.
                            repData[0] = ProfileSettings.Profiles[(Guid)reqData![0]!];

                        }
                        catch
                        {
                            repHeader.Result = (ushort)OSDP.OSDPResult.NoSuchProfile;
                        }
                        break;

                    case (ushort)OSDP.OSDPCommand.WriteProfile:
                        // Stores a clone under the profile's Id, adding it if the Id is new;
                        // IdList is not changed here.
                        ProfileSettings.WriteProfile(reqData![0] as P);
                        break;

                    case (ushort)OSDP.OSDPCommand.EnableProfile:
                        // Any exception from the cast or from the ActiveId assignment is reported
                        // as NoSuchProfile.
                        try
                        {
                            ProfileSettings.ActiveId = (Guid)reqData![0]!;
                        }
                        catch
                        {
                            repHeader.Result = (ushort)OSDP.OSDPResult.NoSuchProfile;
                        }
                        break;

                    case (ushort)OSDP.OSDPCommand.GetIdList:
                        repData = new object?[1];
                        repData[0] = ProfileSettings.IdList;
                        break;

                    case (ushort)OSDP.OSDPCommand.SetIdList:
                        // Replaces the whole list reference; a value that is not a List<ProfileId>
                        // becomes null through the as-cast.
                        ProfileSettings.IdList = reqData![0] as List<ProfileId>;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the request header's IsLast flag and passes the request's feature out through
        /// feature. Errors in the header, the payloads or the stream come out as exceptions rather
        /// than as a false return.
        /// </summary>
        public static bool Handle(Stream stream, IReadOnlyDictionary<ushort, IProfileSettingsManager> profileSettingsManagers, out ushort feature)
        {
            if (!OSDP.Recv(stream, out OSDP.OSDPHeader reqHeader))
                throw new Exception("Failed to receive request header");

            // Checks run in this order: signature, direction, version, command, feature. Each
            // failure first sends a reply header with the matching result code, so the client
            // learns why, and then throws; no body follows.
            if (reqHeader.Signature != OSDP.SIGNATURE)
            {
                OSDP.Send(stream, OSDP.OSDPHeader.BuildReplyHeader(reqHeader, (ushort?)OSDP.OSDPResult.InvalidSignature));
                throw new Exception("Invalid signature");
            }
            if (reqHeader.Direction != (ushort)OSDP.OSDPDirection.Request)
            {
                OSDP.Send(stream, OSDP.OSDPHeader.BuildReplyHeader(reqHeader, (ushort?)OSDP.OSDPResult.InvalidDirection));
                throw new Exception("Invalid direction");
            }
            // Older versions are accepted; only versions above OSDP.VERSION are rejected.
            if (reqHeader.Version > OSDP.VERSION)
            {
                OSDP.Send(stream, OSDP.OSDPHeader.BuildReplyHeader(reqHeader, (ushort?)OSDP.OSDPResult.NotSupportedVersion));
                throw new Exception("Not supported version");
            }
            // Command and feature must each lie below their END marker and must not be Null.
            if (reqHeader.Command >= OSDP.COMMAND_END || reqHeader.Command == (ushort)OSDP.OSDPCommand.Null)
            {
                OSDP.Send(stream, OSDP.OSDPHeader.BuildReplyHeader(reqHeader, (ushort?)OSDP.OSDPResult.NotSupportedCommand));
                throw new Exception("Not supported command");
            }
            if (reqHeader.Feature >= OSDP.FEATURE_END || reqHeader.Feature == (ushort)OSDP.OSDPFeature.Null)
            {
                OSDP.Send(stream, OSDP.OSDPHeader.BuildReplyHeader(reqHeader, (ushort?)OSDP.OSDPResult.NotSupportedFeature));
                throw new Exception("Not supported feature");
            }
            // Assigned only after validation, because every earlier failure path throws.
            feature = reqHeader.Feature;

            OSDP.OSDPHeader repHeader;
            object?[]? reqData;
            object?[]? repData;

            IOSDPCommandHandler osdpCommandHandler;
            // The handler works on the manager's ChangedProfile object. Indexing the dictionary
            // throws if no GamePlus manager is present.
            if (reqHeader.Feature == (ushort)OSDP.OSDPFeature.GamePlus)
                osdpCommandHandler = new OSDPCommandHandler<GamePlusProfile>(profileSettingsManagers[(ushort)OSDP.OSDPFeature.GamePlus].ChangedProfile);
            else
                throw new Exception("Not supported feature");

            // The request body is read completely before any reply is written.
            if (!osdpCommandHandler.RecvRequestData(stream, reqHeader, out reqData))
                throw new Exception("Failed to receive request data");

            osdpCommandHandler.DoCommand(reqHeader, reqData, out repHeader, out repData);

            // The header goes out before any body, and SendReplyData writes a body only when this
            // header's Result is Success.
            if (!OSDP.Send(stream, repHeader))
                throw new Exception("Failed to send reply header");

            if (!osdpCommandHandler.SendReplyData(stream, repHeader, repData))
                throw new Exception("Failed to send reply data");

            // For a pipe on Windows, waits until the client has read the reply; other streams are
            // only flushed.
            if (stream is PipeStream pipeStream && Environment.OSVersion.Platform == PlatformID.Win32NT)
                pipeStream.WaitForPipeDrain();
            else
                stream.Flush();
            // Tells the caller whether the request header's IsLast flag was set.
            return reqHeader.IsLast;
        }
    }
}
