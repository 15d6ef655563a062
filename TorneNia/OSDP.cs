/*
 * Defines the OSDP message protocol: constants and enums for features, commands, directions and
 * results, the OSDPHeader sent ahead of each payload, and the Send and Recv helpers. A message is
 * a header followed by command-specific payload objects, each written as a separate
 * BinaryFormatter graph. Recv limits which types a graph may name through OSDPBinder. Both helpers
 * log failures and return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using System.Runtime.InteropServices;

using UtilityLib;

namespace TorneNia
{
    public class OSDP
    {
        // OSDP magic number 65064 = 0xFE28
        public const UInt16 SIGNATURE = 0xFE28;

        // OSDP version 1.0
        public const UInt16 VERSION = 0x0100;

        // Feature type
        public const UInt16 FEATURE_START = 0x0000;
        public const UInt16 FEATURE_GAMEPLUS = 0x0001;
        public const UInt16 FEATURE_END = 0x0002;

        /// <summary>
        /// Marshaled size of OSDPHeader as reported by Marshal.SizeOf, computed once when the type
        /// is first used.
        /// </summary>
        public static int HEADER_LEN = Marshal.SizeOf(typeof(OSDPHeader));

        // Command type
        public const UInt16 COMMAND_START = 0x0000;
        public const UInt16 COMMAND_SETTINGS_INITIAL = 0x0001;     // get system settings at connect time
        public const UInt16 COMMAND_PROFILE_READ = 0x0002;         // read one profile requested.        
        public const UInt16 COMMAND_PROFILE_WRITE = 0x0003;            // write or update one profile data.
        public const UInt16 COMMAND_PROFILE_EXECUTE = 0x0004;          // execute one profile.
        public const UInt16 COMMAND_PROFILEID_ENUM = 0x0005;           // list all profile Ids.
        public const UInt16 COMMAND_PROFILEID_CHANGE = 0x0006;         // switch/change one profile as active one.                
        public const UInt16 COMMAND_END = 0x0009;

        // Direction of caller
        public const byte DIRECTION_REQUEST = 0x01;
        public const byte DIRECTION_REPLY = 0x02;

        // Result code
        public const int RESULT_DONE = 0;
        public const int RESULT_INVALID_SIGNATURE = 1;
        public const int RESULT_INVALID_DIRECTION = 2;
        public const int RESULT_NOT_SUPPORTED_VERSION = 3;
        public const int RESULT_NOT_SUPPORTED_FEATURE = 4;
        public const int RESULT_NOT_SUPPORTED_COMMAND = 5;
        public const int RESULT_NO_SUCH_PROFILE = 6;

        /// <summary>
        /// Enum views of the constants above; each member equals its constant's value.
        /// </summary>
        public enum OSDPFeature : ushort
        {
            Null = 0,
            GamePlus = FEATURE_GAMEPLUS,
        }

        /// <summary>
        /// Member names differ from the constants: ReadSettings is SETTINGS_INITIAL, EnableProfile
        /// is PROFILE_EXECUTE, GetIdList is PROFILEID_ENUM and SetIdList is PROFILEID_CHANGE.
        /// </summary>
        public enum OSDPCommand : ushort
        {
            Null = 0,
            ReadSettings = COMMAND_SETTINGS_INITIAL,
            ReadProfile = COMMAND_PROFILE_READ,
            WriteProfile = COMMAND_PROFILE_WRITE,
            EnableProfile = COMMAND_PROFILE_EXECUTE,
            GetIdList = COMMAND_PROFILEID_ENUM,
            SetIdList = COMMAND_PROFILEID_CHANGE,
        }

        public enum OSDPDirection : byte
        {
            Request = DIRECTION_REQUEST,
            Reply = DIRECTION_REPLY,
        }

        public enum OSDPResult
        {
            Success = RESULT_DONE,
            InvalidSignature = RESULT_INVALID_SIGNATURE,
            InvalidDirection = RESULT_INVALID_DIRECTION,
            NotSupportedVersion = RESULT_NOT_SUPPORTED_VERSION,
            NotSupportedFeature = RESULT_NOT_SUPPORTED_FEATURE,
            NotSupportedCommand = RESULT_NOT_SUPPORTED_COMMAND,
            NoSuchProfile = RESULT_NO_SUCH_PROFILE,
        }

        /// <summary>
        /// Explicit offsets fix where each field sits in marshaled form; Send and Recv move the
        /// header through BinaryFormatter, which [Serializable] permits.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Explicit)]
        public struct OSDPHeader
        {
            [FieldOffset(0)] public UInt16 Signature;
            [FieldOffset(2)] public UInt16 Version;
            [FieldOffset(4)] public UInt16 SerialNo;
            [FieldOffset(6)] public Byte Direction;
            [FieldOffset(7)] public Boolean IsLast;         // in case multiple call of reply, mark the last one
            [FieldOffset(8)] public UInt16 Feature;
            [FieldOffset(10)] public UInt16 Command;
            [FieldOffset(12)] public Int32 Result;

            /// <summary>
            /// Field-by-field copy, used by BuildReplyHeader so a reply starts from every request
            /// field.
            /// </summary>
            public OSDPHeader(OSDP.OSDPHeader h)
            {
                Signature = h.Signature;
                Version = h.Version;
                SerialNo = h.SerialNo;
                Direction = h.Direction;
                IsLast = h.IsLast;
                Feature = h.Feature;
                Command = h.Command;
                Result = h.Result;
            }

            /// <summary>
            /// The defaults describe a final request with a success result and the current VERSION
            /// and SIGNATURE, so a caller normally passes only feature, command and serial number.
            /// </summary>
            public OSDPHeader(UInt16 feature, UInt16 command, UInt16 serialNo, Boolean isLast = true, Byte direction = OSDP.DIRECTION_REQUEST/* request */, Int32 result = OSDP.RESULT_DONE, UInt16 version = OSDP.VERSION, UInt16 signature = OSDP.SIGNATURE)
            {
                Signature = signature;
                Version = version;
                SerialNo = serialNo;
                Direction = direction;
                IsLast = isLast;
                Feature = feature;
                Command = command;
                Result = result;
            }

            /// <summary>
            /// Copies the request, sets Direction to reply and keeps the request's Result unless
            /// error is given: BuildReplyHeader(req, 6) yields Result 6, NoSuchProfile. All other
            /// fields stay equal, which is what OSDPClient.Handle checks.
            /// </summary>
            public static OSDPHeader BuildReplyHeader(OSDPHeader reqHeader, ushort? error = null)
            {
                var header = new OSDPHeader(reqHeader);
                header.Direction = OSDP.DIRECTION_REPLY;
                if (error != null)
                {
                    header.Result = (int)error;
                }

                return header;
            }
        }

        /// <summary>
        /// Writes one BinaryFormatter graph and flushes; any exception is logged as a warning and
        /// turned into false.
        /// </summary>
        internal static bool Send<T>(Stream stream, T data)
        {
            var ret = false;
            try
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, data);
                stream.Flush();
                ret = true;
            }
            catch (Exception e)
            {
                TracingManager.WriteLine(TraceLevel.Warning, e);
            }
            return ret;
        }


        /// <summary>
        /// Reads one graph through OSDPBinder; on any exception, a binder refusal or a failed cast
        /// to T included, it logs, sets data to default(T) and returns false.
        /// </summary>
        internal static bool Recv<T>(Stream stream, out T data)
        {
            var ret = false;
            try
            {
                var formatter = new BinaryFormatter { Binder = new OSDPBinder() };
                data = (T)formatter.Deserialize(stream);
                ret = true;
            }
            catch (Exception e)
            {
                TracingManager.WriteLine(TraceLevel.Warning, e);
                data = default(T);
            }
            return ret;
        }

        // Binds only the types that OSDP messages carry: TorneNia's own types and the values and
        // collections they hold. Any other type in a received stream fails the Recv.
        private class OSDPBinder : SerializationBinder
        {
            /// <summary>
            /// Exact types and open generic definitions that pass besides primitives and this
            /// assembly's own types; the two comparer entries are the generic definitions of the
            /// runtime's default equality comparers for Guid and for object, which serialized
            /// dictionaries and sets carry.
            /// </summary>
            private static readonly HashSet<Type> AllowedTypes = new HashSet<Type>
            {
                typeof(string), typeof(Guid), typeof(DateTime), typeof(TimeSpan), typeof(Version),
                typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>), typeof(HashSet<>), typeof(ISet<>),
                EqualityComparer<Guid>.Default.GetType().GetGenericTypeDefinition(),
                EqualityComparer<object>.Default.GetType().GetGenericTypeDefinition(),
            };

            /// <summary>
            /// Checks recursively: an array by its element type, a closed generic by its definition
            /// and by each type argument. Dictionary&lt;string, List&lt;int&gt;&gt; passes because
            /// Dictionary&lt;,&gt;, string, List&lt;&gt; and int all pass.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                    return IsAllowed(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
                return type.IsPrimitive || type.Assembly == typeof(OSDP).Assembly || AllowedTypes.Contains(type);
            }

            /// <summary>
            /// An unresolvable or disallowed type throws SerializationException, which Recv reports
            /// as false.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Type not allowed in an OSDP message: " + typeName);
                return type;
            }
        }
    }
}
