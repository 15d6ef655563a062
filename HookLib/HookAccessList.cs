/*
 * Decides whether a hooked application is allowed by matching a native application-info record
 * against a set of rules loaded from XML. Each HookAccessItem holds a flag set naming the fields
 * it tests, stores only those fields, and matches when every flagged test passes.
 * HookAccessAllowList parses an XML file or stream into a set of items, swaps it in under a lock,
 * and answers IsMatch by trying each item until one matches. Items round-trip through Serialize
 * and Deserialize, and the list writes itself back as UTF-16 XML; ToUnicode rewrites an existing
 * file in that encoding. The nested HOOK_APP_INFO_V1 struct is the fixed-size binary record being
 * matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using UtilityLib;

namespace HookLib
{
    /// <summary>
    /// One allow rule: the condition flags choose which stored fields take part in matching,
    /// equality, hashing and serialization, and fields whose flag is clear stay null and are
    /// ignored throughout.
    /// </summary>
    public class HookAccessItem
    {        
        public const int VERSION                        = 1;
        /// <summary>
        /// XML names shared by Serialize and Deserialize; renaming any of them makes previously
        /// saved files unreadable by Deserialize.
        /// </summary>
        public const string ELEMENT_ROOT                = "HookAccessItem";
        public const string ELEMENT_NAME                = "Name";
        public const string ELEMENT_FOLDER              = "Folder";
        public const string ELEMENT_SIGNER              = "Signer";
        public const string ELEMENT_VERSION             = "Version";
        public const string ELEMENT_PLATFORM            = "Platform";
        public const string ELEMENT_SOLUTION            = "Solution";
        public const string ATTRIBUTE_CONDITION         = "Condition";
        public const string ATTRIBUTE_OPERATOR          = "Op";
        
        HookAccessCondition _condition;
        string _name;
        string _folder;
        string _signer;
        Version _version;
        /// <summary>
        /// Read as "application version OP rule version"; set only when the Version flag is on.
        /// </summary>
        HookAccessConditionVersionOperator? _verOp;        
        /// <summary>
        /// Null unless the Platform flag is set; when set it must equal appInfo.IsX64 for a match.
        /// </summary>
        bool? _isX64;
        bool? _isUWP;

        /// <summary>
        /// The defaults build an item with no conditions, which IsMatch accepts for every
        /// application. Each flagged field must be supplied or the constructor throws, and
        /// unflagged arguments are discarded, so the stored state always agrees with _condition.
        /// </summary>
        public HookAccessItem( HookAccessCondition condition = 0, string name = null, string folder = null, string signer = null, Version version = null, HookAccessConditionVersionOperator? verOp = null, bool? isX64 = null, bool? isUWP = null)
        {
            // Bits outside All are dropped, so unknown flags read from a file never reach
            // comparisons or serialization.
            _condition  = condition & HookAccessCondition.All;
           
            if ((_condition & HookAccessCondition.Name) != 0)
            {
                if (String.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("name", "name is null or white space");

                // Name and folder are stored lower-cased, so Equals and GetHashCode treat
                // "App.exe" and "app.exe" as one rule and the HashSet in HookAccessAllowList keeps
                // only one of them.
                _name       = name.ToLower();
            }

            if ((_condition & HookAccessCondition.Folder) != 0)
            {
                if (String.IsNullOrWhiteSpace(folder))
                    throw new ArgumentException("folder", "folder is null or white space");

                _folder     = folder.ToLower();
            }

            if ((_condition & HookAccessCondition.Signer) != 0)
            {
                if (String.IsNullOrWhiteSpace(signer))
                    throw new ArgumentException("signer", "signer is null or white space");

                // The signer keeps its case; Equals compares it exactly, while IsMatch compares it
                // ignoring case.
                _signer     = signer;
            }

            if ((_condition & HookAccessCondition.Version) != 0)
            {
                if (version == null)
                    throw new ArgumentNullException("version", "version is null");
                // Size bounds the operator values; rejecting it and anything above keeps the
                // switch in IsMatch from skipping the version test without notice.
                if (verOp == null || verOp >= HookAccessConditionVersionOperator.Size)
                    throw new ArgumentException("verOp", "verOp is null or invalid");
                
                _version = version;                
                _verOp   = verOp;
            }

            if ((_condition & HookAccessCondition.Platform) != 0)
            {
                if (isX64 == null )
                    throw new ArgumentNullException("isX64", "isX64 is null");                
                
                _isX64 = isX64;
            }

            if ((_condition & HookAccessCondition.Solution) != 0)
            {
                if (isUWP == null)
                    throw new ArgumentNullException("isUWP", "isUWP is null");

                _isUWP = isUWP;
            }
        }                       

        /// <summary>
        /// Two items are equal when they carry the same flags and agree on the flagged fields only.
        /// Version is compared with System.Version's value operator, not by reference.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            HookAccessItem other = obj as HookAccessItem;
            if (other == null)
                return false;

            if (_condition != other._condition)
                return false;

            if ( (_condition & HookAccessCondition.Name) != 0 && !String.Equals(_name, other._name) )
                return false;

            if ( (_condition & HookAccessCondition.Folder) != 0 && !String.Equals(_folder, other._folder) )
                return false;

            if ((_condition & HookAccessCondition.Signer) != 0 && !String.Equals(_signer, other._signer))
                return false;

            if ( (_condition & HookAccessCondition.Version) != 0 ) 
            {
                if (_version != other._version || _verOp != other._verOp)    
                    return false;
            }

            if ((_condition & HookAccessCondition.Platform) != 0)
            {
                if (_isX64 != other._isX64)
                    return false;
            }

            if ((_condition & HookAccessCondition.Solution) != 0)
            {
                if (_isUWP != other._isUWP )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Mixes only the flagged fields, the same ones Equals checks, so equal items hash alike;
        /// unflagged fields, which are null, are never touched.
        /// </summary>
        public override int GetHashCode()
        {
            int    v = _condition.GetHashCode();
            
            if ((_condition & HookAccessCondition.Name) != 0)
            {
                v ^= _name.GetHashCode();
            }

            if ((_condition & HookAccessCondition.Folder) != 0)
            {
                v ^= _folder.GetHashCode();
            }

            if ((_condition & HookAccessCondition.Signer) != 0)
            {
                v ^= _signer.GetHashCode();
            }

            if ((_condition & HookAccessCondition.Version) != 0)
            {
                v ^= _version.GetHashCode() ^ _verOp.GetHashCode();                
            }

            if ((_condition & HookAccessCondition.Platform) != 0)
            {
                v ^= _isX64.GetHashCode();                
            }

            if ((_condition & HookAccessCondition.Solution) != 0)
            {
                v ^= _isUWP.GetHashCode();
            }

            return v;
        }

        /// <summary>
        /// Works as a logical AND: the first flagged test that fails returns false, and an item
        /// with no flags returns true. Name, folder and signer are compared ignoring case against
        /// the strings decoded from the struct's byte buffers.
        /// </summary>
        public bool IsMatch(HOOK_APP_INFO_V1 appInfo)
        {
            if ((_condition & HookAccessCondition.Name) != 0 && String.Compare(_name, appInfo.Name, true) != 0)
            {
                return false;
            }
            if ((_condition & HookAccessCondition.Folder) != 0 && String.Compare(_folder, appInfo.Folder, true) != 0)
            {
                return false;
            }
            if ((_condition & HookAccessCondition.Signer) != 0 && String.Compare(_signer, appInfo.Signer, true) != 0)
            {
                return false;
            }
            if ((_condition & HookAccessCondition.Version) != 0 )
            {
                switch (_verOp)
                {
                    case HookAccessConditionVersionOperator.Equal       : if (appInfo.Version != _version) return false; break;
                    case HookAccessConditionVersionOperator.NotEqual    : if (appInfo.Version == _version) return false; break;
                    case HookAccessConditionVersionOperator.Less        : if (appInfo.Version >= _version) return false; break;
                    case HookAccessConditionVersionOperator.Greater     : if (appInfo.Version <= _version) return false; break;
                    case HookAccessConditionVersionOperator.LessEqual   : if (appInfo.Version >  _version) return false; break;
                    case HookAccessConditionVersionOperator.GreaterEqual: if (appInfo.Version <  _version) return false; break;
                }
            }
            if ((_condition & HookAccessCondition.Platform) != 0)
            {
                if (_isX64 != appInfo.IsX64 )
                    return false;
            }
            if ((_condition & HookAccessCondition.Solution) != 0)
            {
                if (_isUWP != appInfo.IsUWP )
                    return false;
            }

            return true;
        }
                
        /// <summary>
        /// Writes the condition in hexadecimal as an attribute plus one child element per flagged
        /// field. Any exception is logged as a warning and yields null, which Save treats as "leave
        /// this item out".
        /// </summary>
        public static XElement Serialize(HookAccessItem item)
        {
            try
            {
                XElement e = new XElement( ELEMENT_ROOT, new XAttribute( ATTRIBUTE_CONDITION, item._condition.ToString("X")));

                if ((item._condition & HookAccessCondition.Name) != 0)
                {
                    e.Add( new XElement(ELEMENT_NAME, item._name));
                }

                if ((item._condition & HookAccessCondition.Folder) != 0)
                {
                    e.Add( new XElement(ELEMENT_FOLDER, item._folder));
                }

                if ((item._condition & HookAccessCondition.Signer) != 0)
                {
                    e.Add(new XElement(ELEMENT_SIGNER, item._signer));
                }
                if ((item._condition & HookAccessCondition.Version) != 0)
                {
                    // The operator is written by enum name, which Deserialize reads back with
                    // Enum.Parse.
                    e.Add(new XElement(ELEMENT_VERSION, item._version.ToString(), new XAttribute(ATTRIBUTE_OPERATOR, item._verOp.Value.ToString())));
                }
                if ((item._condition & HookAccessCondition.Platform) != 0)
                {
                    // A bool? prints as True or False, which bool.Parse in Deserialize accepts.
                    e.Add(new XElement(ELEMENT_PLATFORM, item._isX64.ToString()));
                }
                if ((item._condition & HookAccessCondition.Solution) != 0)
                {
                    e.Add(new XElement(ELEMENT_SOLUTION, item._isUWP.ToString()));
                }
                return e;
            }
            catch (Exception exc) { TracingManager.WriteLine(System.Diagnostics.TraceLevel.Warning, exc); }
            return null;
        }

        /// <summary>
        /// Returns null for a wrong element name, for a flagged field whose child element is
        /// missing or unparsable, and for values the constructor rejects, such as an empty name;
        /// each failure is caught here and logged as a warning.
        /// </summary>
        public static HookAccessItem Deserialize(XElement root)
        {
            try
            {
                if (root.Name != ELEMENT_ROOT)
                    return null;

                XAttribute attrCondition = root.Attribute(ATTRIBUTE_CONDITION);
                if (attrCondition == null)
                {
                    // With no Condition attribute the result is an item with no conditions, which
                    // matches every application.
                    return new HookAccessItem();
                }
                // Parsed as base 16 to mirror Serialize; a condition written as hex 5 comes back
                // as 5. Unknown bits are masked off later by the constructor.
                HookAccessCondition cond   = (HookAccessCondition)Convert.ToUInt32(attrCondition.Value, 16);

                string      name        = null;
                string      folder      = null;
                string      signer      = null;
                Version     version     = null;
                HookAccessConditionVersionOperator? verOp   = null;
                bool?       isX64       = null;
                bool?       isUWP       = null;

                if ((cond & HookAccessCondition.Name) != 0 )
                {
                    XElement nameNode = root.Element(ELEMENT_NAME);
                    if (nameNode == null )
                        throw new Exception("don't contain name node");

                    name = nameNode.Value;
                }
                if ((cond & HookAccessCondition.Folder) != 0 )
                {
                    XElement folderNode = root.Element(ELEMENT_FOLDER);
                    if (folderNode == null)
                        throw new Exception("don't contain folder node");

                    folder = folderNode.Value;
                }
                if ((cond & HookAccessCondition.Signer) != 0 )
                {
                    XElement signerNode = root.Element(ELEMENT_SIGNER);
                    if (signerNode == null)
                        throw new Exception("don't contain signer node");

                    signer = signerNode.Value;
                }
                if ((cond & HookAccessCondition.Version) != 0 )
                {
                    XElement versionNode = root.Element(ELEMENT_VERSION);
                    if ( versionNode == null)
                        throw new Exception("don't contain version node");

                    version = Version.Parse(versionNode.Value);

                    // The operator is looked up on the Version element first, then on the root
                    // element, and defaults to Equal when neither has it.
                    XAttribute attrOperator = versionNode.Attribute(ATTRIBUTE_OPERATOR) ?? root.Attribute(ATTRIBUTE_OPERATOR);                    
                    if (attrOperator == null)
                        verOp = HookAccessConditionVersionOperator.Equal;
                    else
                        verOp = (HookAccessConditionVersionOperator)Enum.Parse(typeof(HookAccessConditionVersionOperator), attrOperator.Value);                    
                }

                if ((cond & HookAccessCondition.Platform) != 0 )
                {
                    XElement platformNode = root.Element(ELEMENT_PLATFORM);
                    if (platformNode == null)
                        throw new Exception("don't contain platform node");

                    isX64 = bool.Parse(platformNode.Value);
                }
                if ((cond & HookAccessCondition.Solution) != 0 )
                {
                    XElement solutionNode = root.Element(ELEMENT_SOLUTION);
                    if ( solutionNode == null)
                        throw new Exception("don't contain solution node");

                    isUWP = bool.Parse(solutionNode.Value);
                }

                return new HookAccessItem(cond, name, folder, signer, version, verOp, isX64, isUWP);
            }
            catch (Exception exc) { TracingManager.WriteLine(System.Diagnostics.TraceLevel.Warning, exc); }
            return null;
        }
        /// <summary>
        /// Fixed-size binary record for one application, laid out in declaration order with 4-byte
        /// packing: two uints, byte buffers of 520, 520 and 1024 bytes, two 4-byte bools and four
        /// ints, 2096 bytes in all. Read and Write require Size to equal that total.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct HOOK_APP_INFO_V1 : Microsoft.SqlServer.Server.IBinarySerialize, ICloneable
        {

            public struct VERSION
            {
                public int Major;
                public int Minor;
                public int Build;
                public int Revision;
            }

            /// <summary>
            /// Must hold the marshaled size of the struct; Read and Write throw otherwise.
            /// </summary>
            public uint Size;
            public uint Reserved;
           
            /// <summary>
            /// Raw UTF-16 text padded with zero bytes; 520 bytes hold at most 260 UTF-16 code
            /// units.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PATH)]
            public byte[] NameBytes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PATH)]
            public byte[] FolderBytes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIGNER_SIZE)]
            public byte[] SignerBytes;

            [MarshalAs(UnmanagedType.Bool)]
            public bool IsX64;
            [MarshalAs(UnmanagedType.Bool)]
            public bool IsUWP;

            public VERSION CVersion;
            
            public const int MAX_PATH = 520;
            public const int SIGNER_SIZE = 1024;

            /// <summary>
            /// The getter decodes the whole buffer as UTF-16, padding included. The setter replaces
            /// the buffer with a fresh zeroed array and copies the encoded text, truncated to fit.
            /// Example: "app.exe" fills the first 14 bytes and leaves 506 zero bytes, while null or
            /// empty leaves the buffer all zero.
            /// </summary>
            public string Name
            {
                get { return Encoding.Unicode.GetString(NameBytes); }
                set {
                    NameBytes = new byte[MAX_PATH];
                    byte[]    desBytes = string.IsNullOrEmpty(value) ? null : Encoding.Unicode.GetBytes(value);
                    if (desBytes != null)
                    {
                        Buffer.BlockCopy(desBytes, 0, NameBytes, 0, NameBytes.Length < desBytes.Length ? NameBytes.Length : desBytes.Length);
                    }
                }
            }
            /// <summary>
            /// Same encoding, truncation and zero padding as Name, applied to the 520-byte folder
            /// buffer.
            /// </summary>
            public string Folder
            {
                get { return Encoding.Unicode.GetString(FolderBytes); }
                set
                {
                    FolderBytes = new byte[MAX_PATH];
                    byte[] desBytes = string.IsNullOrEmpty(value) ? null : Encoding.Unicode.GetBytes(value);
                    if (desBytes != null)
                    {
                        Buffer.BlockCopy(desBytes, 0, FolderBytes, 0, FolderBytes.Length < desBytes.Length ? FolderBytes.Length : desBytes.Length);
                    }
                }
            }

            /// <summary>
            /// Same scheme as Name, but over the 1024-byte signer buffer, which has room for 512
            /// UTF-16 code units.
            /// </summary>
            public string Signer
            {
                get { return Encoding.Unicode.GetString(SignerBytes); }
                set
                {
                    SignerBytes = new byte[SIGNER_SIZE];
                    byte[] desBytes = string.IsNullOrEmpty(value) ? null : Encoding.Unicode.GetBytes(value);
                    if (desBytes != null)
                    {
                        Buffer.BlockCopy(desBytes, 0, SignerBytes, 0, SignerBytes.Length < desBytes.Length ? SignerBytes.Length : desBytes.Length);
                    }
                }
            }
            /// <summary>
            /// Converts between System.Version and the four plain ints kept for marshaling; the
            /// setter copies each component as given.
            /// </summary>
            public Version Version
            {
                get
                {
                    return new Version(CVersion.Major, CVersion.Minor, CVersion.Build, CVersion.Revision);
                }
                set
                {
                    CVersion.Major = value.Major;
                    CVersion.Minor = value.Minor;
                    CVersion.Build = value.Build;
                    CVersion.Revision = value.Revision;
                }
            }

            /// <summary>
            /// Reads the fields in declaration order, using the widths of the marshaled layout.
            /// Each bool is read as a 4-byte int, and any nonzero value counts as true. Size is
            /// checked only after the whole record has been consumed.
            /// </summary>
            public void Read(BinaryReader r)
            {                
                Size    = r.ReadUInt32();
                Reserved= r.ReadUInt32();

                NameBytes   = r.ReadBytes(MAX_PATH);
                FolderBytes = r.ReadBytes(MAX_PATH);
                SignerBytes = r.ReadBytes(SIGNER_SIZE);
                
                IsX64       = r.ReadInt32() != 0;
                IsUWP       = r.ReadInt32() != 0;

                CVersion.Major    = r.ReadInt32();
                CVersion.Minor    = r.ReadInt32();
                CVersion.Build    = r.ReadInt32();
                CVersion.Revision = r.ReadInt32() ;

                // Marshal.SizeOf measures the marshaled layout, 2096 bytes, so a record whose Size
                // field differs is rejected.
                if (Size != Marshal.SizeOf(this))
                    throw new Exception("Invalid size");
            }
            /// <summary>
            /// Writes exactly the layout Read expects. Each buffer must be at least its constant
            /// length, which the Name, Folder and Signer setters guarantee. The Size check runs
            /// after the bytes are written, so on failure the writer has already received a full
            /// record.
            /// </summary>
            public void Write(BinaryWriter w)
            {
                w.Write(Size);
                w.Write(Reserved);

                w.Write(NameBytes, 0, MAX_PATH);
                w.Write(FolderBytes, 0, MAX_PATH);
                w.Write(SignerBytes, 0, SIGNER_SIZE);

                w.Write(IsX64 ? 1 : 0);
                w.Write(IsUWP ? 1 : 0);

                w.Write(CVersion.Major);
                w.Write(CVersion.Minor);
                w.Write(CVersion.Build);
                w.Write(CVersion.Revision);
                if (Size != (uint)Marshal.SizeOf(this))
                {
                    throw new Exception("Invalid size");
                }                
            }

            /// <summary>
            /// Gives the copy its own byte arrays, so changing a buffer of the clone leaves the
            /// source untouched; the struct is returned boxed as object.
            /// </summary>
            public object Clone()
            {
                HOOK_APP_INFO_V1 appInfo;

                appInfo.Size = Size;
                appInfo.Reserved = Reserved;

                appInfo.NameBytes = new byte[NameBytes.Length];
                Buffer.BlockCopy(NameBytes, 0, appInfo.NameBytes, 0, NameBytes.Length);

                appInfo.FolderBytes = new byte[FolderBytes.Length];
                Buffer.BlockCopy(FolderBytes, 0, appInfo.FolderBytes, 0, FolderBytes.Length);

                appInfo.SignerBytes = new byte[SignerBytes.Length];
                Buffer.BlockCopy(SignerBytes, 0, appInfo.SignerBytes, 0, SignerBytes.Length);

                appInfo.CVersion.Major = CVersion.Major;
                appInfo.CVersion.Minor = CVersion.Minor;
                appInfo.CVersion.Build = CVersion.Build;
                appInfo.CVersion.Revision = CVersion.Revision;

                appInfo.IsX64 = IsX64;
                appInfo.IsUWP = IsUWP;

                return appInfo;
            }
        };
    }
    
    /// <summary>
    /// Holds the loaded rule set. _items is null before a successful load and after Clear, and
    /// _itemLock guards every read and swap of it against concurrent IsMatch calls.
    /// </summary>
    public class HookAccessAllowList
    {
        HashSet<HookAccessItem> _items;
        object                 _itemLock;
        
        public bool IsLoaded
        {
            get; private set;
        }
        
        public int Version
        {
            get;private set;
        }

        public HookAccessAllowList()
        {
            _items      = null;
            _itemLock   = new object();
        }
        public void Clear()
        {
            lock(_itemLock)
            {
                _items = null;

                IsLoaded    = false;
            }
        }
        /// <summary>
        /// Returns true as soon as any rule accepts the application. It returns false when nothing
        /// is loaded or no rule matches, so an empty list denies everything.
        /// </summary>
        public bool IsMatch(HookAccessItem.HOOK_APP_INFO_V1 appInfo)
        {
            lock(_itemLock)
            {
                if (_items != null)
                {
                    foreach(var item in _items)
                    {
                        if ( item.IsMatch(appInfo))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Returns false when nothing is loaded. An item that fails to serialize is left out rather
        /// than aborting the save. The file is overwritten as UTF-16 with a utf-16 declaration and
        /// standalone set to yes.
        /// </summary>
        public static bool Save( HookAccessAllowList list, string path )
        {
            try
            {
                lock(list)
                {
                    if (list._items == null)
                        return false;

                    // The list's Version is written to the root, so a later Load restores it.
                    XElement rootNode = new XElement("HookAccessList", new XAttribute("Version", list.Version));
                    foreach (var item in list._items)
                    {
                        try
                        {
                            XElement itemNode = HookAccessItem.Serialize(item);
                            if (itemNode != null)
                            {
                                rootNode.Add(itemNode);
                            }
                        }
                        catch (Exception exc) { TracingManager.WriteLine(System.Diagnostics.TraceLevel.Warning, exc); }
                    }

                    using (StreamWriter sw = new StreamWriter(path, false, System.Text.Encoding.Unicode))
                    {
                        XDocument doc = new XDocument(new XDeclaration("1.0", "utf-16", "yes"), rootNode);
                        doc.Save(sw);
                    }
                }
                return true;
            }
            catch (Exception exc){ TracingManager.WriteLine(System.Diagnostics.TraceLevel.Warning, exc); }
            return false;
        }
        /// <summary>
        /// Instance shortcut for the static Load on this list.
        /// </summary>
        public bool Load<InputType>(InputType input, out bool isUnicode) => Load(this, input, out isUnicode);

        /// <summary>
        /// Accepts a path string or a Stream; any other type leaves the reader null and returns
        /// false. The list is cleared first, so during parsing and after any failure IsMatch
        /// answers false. A reader opened from a path is closed here, while a caller's stream is
        /// left open.
        /// </summary>
        public static bool Load<InputType>(HookAccessAllowList list, InputType input, out bool isUnicode)
        {
            isUnicode = false;
            try
            {
                lock(list)
                {
                    list.Clear();

                    StreamReader _reader = null;
                    try
                    {
                        if (typeof(String).IsInstanceOfType(input))
                            _reader = new StreamReader(input as String, detectEncodingFromByteOrderMarks: true);
                        else if (typeof(Stream).IsInstanceOfType(input))
                            _reader = new StreamReader(input as Stream, detectEncodingFromByteOrderMarks: true);
                    }
                    catch (Exception exc) { TracingManager.WriteLine(System.Diagnostics.TraceLevel.Verbose, exc); }

                    if (_reader == null)
                        return false;                    

                    XDocument xd;
                    try { xd = XDocument.Load(_reader); }
                    catch { if (typeof(String).IsInstanceOfType(input)) _reader.Close(); throw; }
                    // Code page 1200 is UTF-16 little-endian, as detected from a byte order mark.
                    isUnicode = _reader.CurrentEncoding.CodePage == 1200;

                    if ( typeof(String).IsInstanceOfType(input) ) _reader.Close();

                    // A document with no root, or with a different root name, raises an error. It
                    // is caught below, and Load returns false with the list still cleared.
                    if (xd.Root == null)
                        throw new Exception("invalid xml file");
                    if (xd.Root.Name != "HookAccessList")
                        throw new Exception("invalid root element");

                    // A missing or non-numeric Version attribute gives 0 rather than failing the
                    // load.
                    try
                    {
                        list.Version = int.Parse(xd.Root.Attribute("Version").Value);
                    }
                    catch
                    {
                        list.Version = 0;
                    }

                    // Items are collected in a local set first. Duplicates collapse through
                    // HookAccessItem.Equals and GetHashCode, and a bad item is skipped without
                    // failing the load.
                    HashSet<HookAccessItem> items = new HashSet<HookAccessItem>();
                    foreach (var element in xd.Root.Elements(HookAccessItem.ELEMENT_ROOT))
                    {
                        try
                        {
                            HookAccessItem item = HookAccessItem.Deserialize(element);
                            if (item != null)
                            {
                                items.Add(item);
                            }
                        }
                        catch (Exception exc) { TracingManager.WriteLine(System.Diagnostics.TraceLevel.Warning, exc); }
                    }
                    
                    // The finished set is published in one step under _itemLock, so IsMatch sees
                    // either no rules or the complete set.
                    lock(list._itemLock)
                    {
                        list._items = items;
                        list.IsLoaded = true;
                    }
                }
                return true;
            }
            catch (Exception exc) { TracingManager.WriteLine(System.Diagnostics.TraceLevel.Warning, exc); }
            return false;
        }
        /// <summary>
        /// Reads the whole file into memory before rewriting it, so the same path can be reopened
        /// for writing while its content is still available.
        /// </summary>
        public static bool ToUnicode(string path)
        {
            try
            {
                using (StreamReader sr = new StreamReader(new MemoryStream(File.ReadAllBytes(path)), detectEncodingFromByteOrderMarks: true))
                {
                    return ToUnicode(path, sr);
                }
            }
            catch (Exception exc) { TracingManager.WriteLine(System.Diagnostics.TraceLevel.Warning, exc); }
            return false;
        }

        /// <summary>
        /// Rewinds the stream so its content is parsed from the start, even if it was already read.
        /// </summary>
        public static bool ToUnicode(string path, Stream s)
        {
            try
            {
                s.Position = 0;
                StreamReader _reader = new StreamReader(s, detectEncodingFromByteOrderMarks: true);
                return ToUnicode(path, _reader);
            }
            catch (Exception exc) { TracingManager.WriteLine(System.Diagnostics.TraceLevel.Warning, exc); }
            return false;
        }
        /// <summary>
        /// Parses the XML and overwrites path with it in UTF-16. A parse failure is not caught
        /// here: the other two overloads catch and log it, but a direct caller receives the
        /// exception.
        /// </summary>
        public static bool ToUnicode(string path, StreamReader sr)
        {
            if (sr == null)
                return false;

            XDocument xd = XDocument.Load(sr);
            try
            {
                using (StreamWriter sw = new StreamWriter(path, false, System.Text.Encoding.Unicode))
                {
                    xd.Save(sw);
                    return true;
                }
            }
            catch (Exception exc) { TracingManager.WriteLine(System.Diagnostics.TraceLevel.Warning, exc); }
            return false;
        }
    };
}
