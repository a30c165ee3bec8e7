/*
 * Checks the raP_File reader against a config built in memory. WriteRap writes a header, a root
 * class body and the bodies of classes A, Inner and B, fills each offset slot once its target is
 * known, and returns what Files.Save gives for the stream. One test walks every entry kind down to
 * nested arrays. The other breaks the signature, the version or the enum offset, one at a time.
 */
using System;
using System.IO;
using Xunit;

namespace ZENTAVIO.Tests
{
    public class RapTests
    {
        // root { classes A { f, i, class Inner { s } }, B : A { n }; name; list[]; extern Ext; delete Del }
        static string WriteRap(string signature = "\0raP", uint version = 8, uint enumShift = 0)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // placeholder reserves a four-byte slot and returns its position. patch later writes
            // the current position into that slot and seeks back, so each class offset points at
            // the first byte of that class's body.
            Func<long> placeholder = () => { long at = ms.Position; w.Write(0u); return at; };
            Action<long> patch = at => { long here = ms.Position; ms.Position = at; w.Write((uint)here); ms.Position = here; };

            w.Chars(signature);
            w.Write(0u);
            w.Write(version);
            long enumOffset = placeholder();
            w.Z("RootBase");
            w.Write((byte)6);
            // Entry kind 0 is a class followed by the offset of its body, which is only known
            // after the root's entries are written.
            w.Write((byte)0); w.Z("A"); long a = placeholder();
            w.Write((byte)0); w.Z("B"); long b = placeholder();
            // Kind 1 is a value attribute with a subtype byte: 0 for a string, 1 for a float and 2
            // for an integer, as the reads of name, f, i and n expect.
            w.Write((byte)1); w.Write((byte)0); w.Z("name"); w.Z("root");
            w.Write((byte)2); w.Z("list"); w.Write((byte)3);
            w.Write((byte)1); w.Write(1.5f);
            // The middle item is a nested array (type 3) of two items, integer 7 and string x.
            w.Write((byte)3); w.Write((byte)2); w.Write((byte)2); w.Write(7); w.Write((byte)0); w.Z("x");
            // Item type 4 holds a variable name, read back as a raP_String whose dataType is
            // Variable.
            w.Write((byte)4); w.Z("someVar");
            // Kinds 3 and 4 are extern and delete declarations that carry only a name.
            w.Write((byte)3); w.Z("Ext");
            w.Write((byte)4); w.Z("Del");
            // Each class body ends with an end offset. The root's is patched last, to where the
            // trailing zero count is written.
            long rootEnd = placeholder();

            patch(a);
            w.Z("");
            w.Write((byte)3);
            w.Write((byte)1); w.Write((byte)1); w.Z("f"); w.Write(2.5f);
            w.Write((byte)1); w.Write((byte)2); w.Z("i"); w.Write(42);
            w.Write((byte)0); w.Z("Inner"); long inner = placeholder();
            // aEnd is patched only after Inner's body, so A's end offset lies past its nested
            // class.
            long aEnd = placeholder();
            patch(inner);
            w.Z("A");
            w.Write((byte)1);
            w.Write((byte)1); w.Write((byte)0); w.Z("s"); w.Z("deep");
            long innerEnd = placeholder();
            patch(aEnd);
            patch(innerEnd);
            patch(b);
            w.Z("A");
            w.Write((byte)1);
            w.Write((byte)1); w.Write((byte)2); w.Z("n"); w.Write(-3);
            long bEnd = placeholder();
            patch(bEnd);

            patch(enumOffset);
            patch(rootEnd);
            w.Write(0u);
            // The enum offset becomes the position of the trailing zero count plus enumShift. A
            // shift of 4 puts it at the end of the file, away from where the root's end offset
            // points.
            ms.Position = enumOffset;
            w.Write((uint)ms.Length - 4 + enumShift);
            return Files.Save(ms, "config.bin");
        }

        /// <summary>
        /// A wrong entry kind fails here as an assertion instead of surfacing later as a cast
        /// error.
        /// </summary>
        static T Entry<T>(raP_Class c, int i) where T : raP_Entry
        {
            return Assert.IsType<T>(c.entries[i]);
        }

        /// <summary>
        /// The cast throws for any entry that is not an attribute. IsType then requires the value
        /// to be exactly T.
        /// </summary>
        static T Value<T>(raP_Entry entry) where T : raP_Value
        {
            return Assert.IsType<T>(((raP_Attribute)entry).value);
        }

        [Fact]
        public void ReadsClassesValuesAndArraysAtEveryLevel()
        {
            // The root class's name comes back as the file name given to Files.Save.
            var root = (raP_Class)Files.Field(new raP_File(WriteRap()), "rootClass");

            Assert.Equal("config.bin", root.className);
            Assert.Equal("RootBase", root.inheritedFrom);
            Assert.Equal(6, root.entries.Length);

            var a = Entry<raP_Class>(root, 0);
            Assert.Equal("A", a.className);
            Assert.Equal("", a.inheritedFrom);
            Assert.Equal(2.5f, Value<raP_Float>(a.entries[0]).value);
            Assert.Equal(42, Value<raP_Integer>(a.entries[1]).value);
            var inner = Entry<raP_Class>(a, 2);
            Assert.Equal("Inner", inner.className);
            Assert.Equal("A", inner.inheritedFrom);
            Assert.Equal("s", Entry<raP_Attribute>(inner, 0).attributeName);
            Assert.Equal("deep", Value<raP_String>(inner.entries[0]).value);

            var b = Entry<raP_Class>(root, 1);
            Assert.Equal("B", b.className);
            Assert.Equal(-3, Value<raP_Integer>(b.entries[0]).value);

            Assert.Equal(ConfigValueType.String, Value<raP_String>(root.entries[2]).dataType);
            Assert.Equal("root", Value<raP_String>(root.entries[2]).value);

            var list = Entry<raP_Attribute>(root, 3);
            Assert.Equal(ConfigEntryType.ArrayAttribute, list.entryType);
            Assert.Equal("list", list.attributeName);
            var items = Value<raP_Array>(list).items;
            Assert.Equal(1.5f, Assert.IsType<raP_Float>(items[0]).value);
            var nested = Assert.IsType<raP_Array>(items[1]);
            Assert.Equal(7, Assert.IsType<raP_Integer>(nested.items[0]).value);
            Assert.Equal("x", Assert.IsType<raP_String>(nested.items[1]).value);
            Assert.Equal(ConfigValueType.Variable, items[2].dataType);
            Assert.Equal("someVar", ((raP_String)items[2]).value);

            Assert.Equal(ConfigEntryType.ExternalClass, root.entries[4].entryType);
            Assert.Equal("Ext", Entry<raP_SimpleClass>(root, 4).className);
            Assert.Equal(ConfigEntryType.DeleteClass, root.entries[5].entryType);
            Assert.Equal("Del", Entry<raP_SimpleClass>(root, 5).className);
        }

        [Fact]
        public void BadSignatureVersionAndEnumOffsetThrow()
        {
            Assert.Equal("raP signature expected.", Assert.Throws<Exception>(() => new raP_File(WriteRap(signature: "\0raQ"))).Message);
            Assert.Equal("raP version unknown", Assert.Throws<Exception>(() => new raP_File(WriteRap(version: 9))).Message);
            Assert.Equal("enumOffset inconsistent", Assert.Throws<Exception>(() => new raP_File(WriteRap(enumShift: 4))).Message);
        }
    }
}
