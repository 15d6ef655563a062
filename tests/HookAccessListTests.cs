using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using HookLib;
using Xunit;
using Op = HookLib.HookAccessConditionVersionOperator;

namespace Tests
{
    public class HookAccessListTests
    {
        internal static HookAccessItem.HOOK_APP_INFO_V1 App(string name = "Game.exe", string folder = @"C:\Games\Game", string signer = "Maker Inc.", string version = "2.5.0.0", bool isX64 = true, bool isUWP = false)
        {
            // Size 2096 is the same block size HookedGame sends as its application info.
            return new HookAccessItem.HOOK_APP_INFO_V1 { Size = 2096, Name = name, Folder = folder, Signer = signer, Version = Version.Parse(version), IsX64 = isX64, IsUWP = isUWP };
        }

        /// <summary>
        /// Name, folder and signer compare without regard to case; a condition of 0 matches any
        /// app, and a combined condition needs every part to match.
        /// </summary>
        [Theory]
        [InlineData(HookAccessCondition.Name, "GAME.exe", true)]
        [InlineData(HookAccessCondition.Name, "other.exe", false)]
        [InlineData(HookAccessCondition.Folder, @"c:\games\game", true)]
        [InlineData(HookAccessCondition.Folder, @"c:\games", false)]
        [InlineData(HookAccessCondition.Signer, "maker inc.", true)]
        [InlineData(HookAccessCondition.Signer, "Other", false)]
        [InlineData((HookAccessCondition)0, "anything", true)]
        [InlineData(HookAccessCondition.Name | HookAccessCondition.Folder, "game.exe", false)]
        public void ItemMatchesByNameFolderAndSigner(HookAccessCondition condition, string text, bool expected)
        {
            // For the combined case the folder points elsewhere, so the name alone matches and the
            // item must still fail.
            var folder = condition == (HookAccessCondition.Name | HookAccessCondition.Folder) ? @"c:\elsewhere" : text;
            var item = new HookAccessItem(condition, text, folder, text);
            Assert.Equal(expected, item.IsMatch(App()));
        }

        [Theory]
        [InlineData(Op.Equal, "2.5.0.0", true)]
        [InlineData(Op.Equal, "2.5.0.1", false)]
        [InlineData(Op.NotEqual, "2.5.0.0", false)]
        [InlineData(Op.NotEqual, "1.0.0.0", true)]
        [InlineData(Op.Less, "2.6.0.0", true)]
        [InlineData(Op.Less, "2.5.0.0", false)]
        [InlineData(Op.Greater, "2.4.9.9", true)]
        [InlineData(Op.Greater, "2.5.0.0", false)]
        [InlineData(Op.LessEqual, "2.5.0.0", true)]
        [InlineData(Op.LessEqual, "2.4.0.0", false)]
        [InlineData(Op.GreaterEqual, "2.5.0.0", true)]
        [InlineData(Op.GreaterEqual, "2.6.0.0", false)]
        public void ItemComparesTheVersionByItsOperator(Op op, string version, bool expected)
        {
            var item = new HookAccessItem(HookAccessCondition.Version, version: Version.Parse(version), verOp: op);
            Assert.Equal(expected, item.IsMatch(App()));
        }

        [Fact]
        public void ItemChecksPlatformAndSolutionAndRefusesMissingValues()
        {
            Assert.True(new HookAccessItem(HookAccessCondition.Platform, isX64: true).IsMatch(App()));
            Assert.False(new HookAccessItem(HookAccessCondition.Platform, isX64: false).IsMatch(App()));
            Assert.True(new HookAccessItem(HookAccessCondition.Solution, isUWP: false).IsMatch(App()));
            Assert.False(new HookAccessItem(HookAccessCondition.Solution, isUWP: true).IsMatch(App()));

            // Construction rejects a blank name, the Size member used as an operator, and a
            // Platform condition given no isX64.
            Assert.ThrowsAny<ArgumentException>(() => new HookAccessItem(HookAccessCondition.Name, " "));
            Assert.ThrowsAny<ArgumentException>(() => new HookAccessItem(HookAccessCondition.Version, version: new Version(1, 0), verOp: Op.Size));
            Assert.ThrowsAny<ArgumentException>(() => new HookAccessItem(HookAccessCondition.Platform));
        }

        [Fact]
        public void AppInfoIsReadAndWrittenInItsDeclaredLayout()
        {
            var app = App(version: "2.5.1.3", isX64: true, isUWP: false);
            // Marshalling the struct through unmanaged memory gives the bytes of its declared
            // layout, which Read must accept and Write must reproduce exactly.
            var declared = new byte[Marshal.SizeOf(app)];
            var buffer = Marshal.AllocHGlobal(declared.Length);
            Marshal.StructureToPtr(app, buffer, false);
            Marshal.Copy(buffer, declared, 0, declared.Length);
            Marshal.FreeHGlobal(buffer);

            var read = new HookAccessItem.HOOK_APP_INFO_V1();
            read.Read(new BinaryReader(new MemoryStream(declared)));
            Assert.Equal(app.Version, read.Version);
            Assert.True(read.IsX64);
            Assert.False(read.IsUWP);
            var written = new MemoryStream();
            app.Write(new BinaryWriter(written));
            Assert.Equal(declared, written.ToArray());
        }

        [Fact]
        public void SerializeThenDeserializeGivesAnEqualItem()
        {
            var item = new HookAccessItem(HookAccessCondition.All, "Game.exe", @"C:\Games", "Maker", new Version(1, 2, 3, 4), Op.GreaterEqual, true, false);

            var element = HookAccessItem.Serialize(item);

            // The condition is written as eight hex digits; All comes out as 3F.
            Assert.Equal("0000003F", element.Attribute("Condition").Value);
            Assert.Equal(item, HookAccessItem.Deserialize(element));
            // The round-tripped item still matches with name and folder in other case.
            Assert.True(HookAccessItem.Deserialize(element).IsMatch(App("game.exe", @"c:\games", "Maker", "1.2.3.4")));
        }

        /// <summary>
        /// Only the first racer.exe entry and the v.exe entry are good; the rest repeat a name in
        /// other case, lack or spoil a value, carry an unreadable condition or use another element
        /// name.
        /// </summary>
        const string ListWithBadEntries = @"<HookAccessList Version=""7"">
  <HookAccessItem Condition=""1""><Name>racer.exe</Name></HookAccessItem>
  <HookAccessItem Condition=""1""><Name>RACER.exe</Name></HookAccessItem>
  <HookAccessItem Condition=""9""><Name>v.exe</Name><Version>1.0.0.0</Version></HookAccessItem>
  <HookAccessItem Condition=""1""><Folder>c:\no-name</Folder></HookAccessItem>
  <HookAccessItem Condition=""zz""><Name>bad.exe</Name></HookAccessItem>
  <HookAccessItem Condition=""8""><Version Op=""Bogus"">1.0</Version></HookAccessItem>
  <HookAccessItem Condition=""10""><Platform>maybe</Platform></HookAccessItem>
  <OtherItem Condition=""1""><Name>other.exe</Name></OtherItem>
</HookAccessList>";

        [Fact]
        public void LoadSkipsBadEntriesAndReportsTheEncoding()
        {
            var list = new HookAccessAllowList();
            // The stream carries the UTF-16 little-endian byte order mark, and Load reports
            // isUnicode true.
            using (var stream = new MemoryStream(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(ListWithBadEntries)).ToArray()))
            {
                Assert.True(list.Load(stream, out bool isUnicode));
                Assert.True(isUnicode);
            }

            Assert.Equal(7, list.Version);
            Assert.True(list.IsMatch(App("racer.exe")));
            Assert.True(list.IsMatch(App("v.exe", version: "1.0.0.0")));
            Assert.False(list.IsMatch(App("v.exe", version: "1.0.0.1")));
            Assert.False(list.IsMatch(App("bad.exe")));
            Assert.False(list.IsMatch(App("other.exe")));

            var saved = Path.GetTempFileName();
            Assert.True(HookAccessAllowList.Save(list, saved));
            // Saving writes back just the two good entries: the case duplicate and every bad one
            // are gone.
            Assert.Equal(2, XDocument.Load(saved).Root.Elements("HookAccessItem").Count());
        }

        [Fact]
        public void AListSavedAsUtf8LoadsAndIsConvertedToUnicode()
        {
            var path = Path.GetTempFileName();
            // UTF-8 without a byte order mark still loads, with isUnicode false.
            File.WriteAllText(path, ListWithBadEntries, new UTF8Encoding(false));
            var list = new HookAccessAllowList();

            Assert.True(list.Load(path, out bool isUnicode));
            Assert.False(isUnicode);
            Assert.True(list.IsMatch(App("racer.exe")));

            Assert.True(HookAccessAllowList.ToUnicode(path));
            // ToUnicode rewrites the file so it begins with the UTF-16 preamble, and the next load
            // reports isUnicode.
            Assert.Equal(Encoding.Unicode.GetPreamble(), File.ReadAllBytes(path).Take(2));
            Assert.True(list.Load(path, out isUnicode));
            Assert.True(isUnicode);
            Assert.True(list.IsMatch(App("racer.exe")));

            // A failed load also empties the list: IsLoaded turns false and the earlier match for
            // racer.exe is lost.
            Assert.False(list.Load(path + ".missing", out _));
            Assert.False(list.IsLoaded);
            Assert.False(list.IsMatch(App("racer.exe")));

            // A file that is no XML fails to load and is left free to be rewritten.
            File.WriteAllText(path, "not xml");
            Assert.False(list.Load(path, out _));
            // File.WriteAllText writes UTF-8 without a byte order mark, the same case that loaded
            // above.
            File.WriteAllText(path, ListWithBadEntries);
            Assert.True(list.Load(path, out _));
        }
    }
}
