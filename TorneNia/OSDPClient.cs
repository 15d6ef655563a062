/*
 * Runs one OSDP request and reply exchange over a stream from the requesting side. Handle sends
 * the request header and payload, waits for the data to leave, reads and checks the reply header
 * and payload, and closes the stream. The payload shapes per command live in OSDPCommandHandler,
 * chosen by the header's feature; only GamePlus, with GamePlusProfile as the profile type, is
 * handled.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Collections.Generic;

using TorneNia;

namespace TorneNia
{
    public class OSDPClient
    {
        // Pipe-IPC implementation.
        public static bool Handle(Stream stream, OSDP.OSDPHeader reqHeader, object[] reqData, out OSDP.OSDPHeader repHeader, out object[] repData)
        {
            // The header goes first; each failing step below throws a plain Exception, since Send
            // and Recv only return false.
            if (!OSDP.Send<OSDP.OSDPHeader>(stream, reqHeader))
            {
                throw new Exception("Failed to send request header");
            }

            IOSDPCommandHandler handler;
            // The header is already written when a feature other than GamePlus throws here.
            if (reqHeader.Feature == OSDP.FEATURE_GAMEPLUS)
            {
                handler = new OSDPCommandHandler<GamePlusProfile>();
            }
            else
            {
                throw new Exception("Not supported feature");
            }

            // Send request
            if (!handler.SendRequestData(stream, reqHeader, reqData))
            {
                throw new Exception("Failed to send request data");
            }

            // On Windows a pipe waits until the other end has read every written byte; other
            // streams are only flushed.
            if (stream is PipeStream && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                (stream as PipeStream).WaitForPipeDrain();
            }
            else
            {
                stream.Flush();
            }

            // Recv reply             
            if (!OSDP.Recv<OSDP.OSDPHeader>(stream, out repHeader))
            {
                throw new Exception("Failed to receive reply header");
            }
            // The reply must echo the request's signature, version, serial number, feature,
            // command and IsLast and be marked as a reply; Result is not compared, so the caller
            // reads repHeader.Result for the outcome.
            if ((repHeader.Signature != reqHeader.Signature) ||
                (repHeader.Version != reqHeader.Version) || (repHeader.SerialNo != reqHeader.SerialNo) ||
                (repHeader.Feature != reqHeader.Feature) || (repHeader.Command != reqHeader.Command) ||
                (repHeader.IsLast != reqHeader.IsLast) || (repHeader.Direction != OSDP.DIRECTION_REPLY))
            {
                throw new Exception("Invalid reply packet");
            }

            if (!handler.RecvReplyData(stream, repHeader, out repData))
            {
                throw new Exception("Failed to receive reply data");
            }

            // Closing ends the exchange, so each call needs its own stream.
            stream.Close();

            // Equal to repHeader.IsLast, which the check above enforces.
            return reqHeader.IsLast;
        }

        private interface IOSDPCommandHandler
        {
            bool SendRequestData(Stream stream, OSDP.OSDPHeader reqHeader, object[] reqData);
            bool RecvReplyData(Stream stream, OSDP.OSDPHeader repHeader, out object[] repData);
        }

        /// <summary>
        /// Maps each command to the payload it carries in each direction for profile type P;
        /// commands not listed send or receive nothing and still report success.
        /// </summary>
        private class OSDPCommandHandler<P> : IOSDPCommandHandler where P : class, IProfile, ICloneable, new()
        {
            public bool SendRequestData(Stream stream, OSDP.OSDPHeader reqHeader, object[] reqData)
            {
                switch (reqHeader.Command)
                {
                    case OSDP.COMMAND_PROFILE_READ:
                    case OSDP.COMMAND_PROFILE_EXECUTE:
                        // The Guid is unboxed from reqData[0] before Send runs, so a wrong element
                        // type throws InvalidCastException instead of returning false.
                        if (!OSDP.Send<Guid>(stream, (Guid)reqData[0]))
                        {
                            return false;
                        }
                        break;
                    case OSDP.COMMAND_PROFILE_WRITE:
                        // The as cast turns an element of another type into null before it is
                        // handed to Send.
                        if (!OSDP.Send<P>(stream, reqData[0] as P))
                        {
                            return false;
                        }
                        break;

                    case OSDP.COMMAND_PROFILEID_CHANGE:
                        // Sends the List<ProfileId> from reqData[0], with the same as cast.
                        if (!OSDP.Send<List<ProfileId>>(stream, reqData[0] as List<ProfileId>))
                        {
                            return false;
                        }
                        break;
                }

                return true;
            }

            public bool RecvReplyData(Stream stream, OSDP.OSDPHeader repHeader, out object[] repData)
            {
                // Stays null for commands without a reply payload, such as PROFILEID_CHANGE,
                // PROFILE_WRITE and PROFILE_EXECUTE.
                repData = null;

                switch (repHeader.Command)
                {
                    // Initial settings arrive as one ProfileSettings<P> graph, returned in
                    // repData[0].
                    case OSDP.COMMAND_SETTINGS_INITIAL:
                        {
                            repData = new object[1];
                            ProfileSettings<P> settings;
                            if (!OSDP.Recv<ProfileSettings<P>>(stream, out settings))
                            {
                                return false;
                            }

                            repData[0] = settings;
                        }
                        break;
                    // A read reply carries a single profile of type P.
                    case OSDP.COMMAND_PROFILE_READ:
                        {
                            repData = new object[1];
                            P profile;
                            if (!OSDP.Recv<P>(stream, out profile))
                            {
                                return false;
                            }

                            repData[0] = profile;
                        }
                        break;

                    // The id list arrives as one List<ProfileId> graph.
                    case OSDP.COMMAND_PROFILEID_ENUM:
                        {
                            repData = new object[1];
                            List<ProfileId> profilesId;
                            if (!OSDP.Recv<List<ProfileId>>(stream, out profilesId))
                            {
                                return false;
                            }

                            repData[0] = profilesId;
                        }
                        break;

                    // Acknowledged by the header alone; no payload is read.
                    case OSDP.COMMAND_PROFILEID_CHANGE:
                        break;
                }

                return true;
            }
        }
    }
}
