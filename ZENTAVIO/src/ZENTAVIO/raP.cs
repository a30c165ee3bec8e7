/*
 * Parses a binary config file into a tree of classes, attributes and arrays. The constructor
 * checks the signature and version, reads the root class body from the current position, then
 * checks that the offset stored in the header is repeated after the root entries. readRaPEntry
 * dispatches on an entry-type byte; embedded classes go through readRaPClass, which jumps to a
 * body stored at an absolute offset and then returns to the parent's entry list. readRaPValue
 * handles scalar values and recurses for nested arrays.
 */
using System;
using System.IO;

namespace ZENTAVIO
{
    public class raP_File : ZENTAVIO_File
    {
        private raP_Class rootClass;
        private uint nEnumEntries;
        private string[] EnumNames;
        private int[] EnumValues;

        public raP_File(string file)
        {
            init(file);

            // The first four characters must match exactly, including the leading NUL.
            string rapId = "\0raP";
            string inputId = new string(input.ReadChars(4));
            if (rapId != inputId)
                throw new Exception("raP signature expected.");
            // The next eight bytes are read as one little-endian UInt64 and must equal this
            // constant.
            if (input.ReadUInt64() != 0x0800000000)
                throw new Exception("raP version unknown");
            // Kept only to compare with the copy read after the root entries.
            uint enumOffset = input.ReadUInt32();
            rootClass = new raP_Class();
            // The root's className comes from the file name, not from the stream.
            rootClass.className = Path.GetFileName(file);
            rootClass.inheritedFrom = readAsciiz();
            // Entry counts use Helper's one-or-two-byte encoding.
            int nEntries = Helper.readCompressedUInt(input.BaseStream);
            rootClass.entries = new raP_Entry[nEntries];
            for (int i = 0; i < nEntries; i++)
                rootClass.entries[i] = readRaPEntry();

            // If the uint after the root entries differs from the header value, parsing fails.
            if (enumOffset != input.ReadUInt32())
                throw new Exception("enumOffset inconsistent");
        }

        /// <summary>
        /// A class's body is not stored inline: after its name comes a uint holding the absolute
        /// offset of the body.
        /// </summary>
        private raP_Class readRaPClass()
        {
            raP_Class thisClass = new raP_Class();
            thisClass.className = readAsciiz();
            // Saved before the offset is read, so the parent resumes right after these four bytes.
            long nextEntry = input.BaseStream.Position + 4;
            // The offset counts from the stream start, and nested classes recurse from there.
            input.BaseStream.Position = input.ReadUInt32();
            thisClass.inheritedFrom = readAsciiz();

            int nEntries = Helper.readCompressedUInt(input.BaseStream);
            thisClass.entries = new raP_Entry[nEntries];
            for (int i = 0; i < nEntries; i++)
                thisClass.entries[i] = readRaPEntry();

            // point to next entry of the parent class
            input.BaseStream.Position = nextEntry;

            return thisClass;
        }

        private raP_Entry readRaPEntry()
        {
            raP_Entry entry;
            // The byte is cast without a range check; unknown values reach the default branch.
            ConfigEntryType entryType = (ConfigEntryType)(input.ReadByte());

            switch (entryType)
            {
                case ConfigEntryType.EmbeddedClass:
                    entry = readRaPClass();
                    break;
                case ConfigEntryType.Attribute:
                    entry = new raP_Attribute();
                    entry.entryType = ConfigEntryType.Attribute;
                    // For a single attribute, the value-type byte comes before the name.
                    ConfigValueType valueType = (ConfigValueType)input.ReadByte();
                    ((raP_Attribute)entry).attributeName = readAsciiz();
                    ((raP_Attribute)entry).value = readRaPValue(valueType);
                    break;
                case ConfigEntryType.ArrayAttribute:
                    entry = new raP_Attribute();
                    entry.entryType = ConfigEntryType.ArrayAttribute;
                    ((raP_Attribute)entry).attributeName = readAsciiz();
                    ((raP_Attribute)entry).value = new raP_Array();
                    raP_Array array = (raP_Array)(((raP_Attribute)entry).value);
                    // An array attribute has no type byte of its own; each item carries one
                    // instead.
                    array.nItems = (uint)Helper.readCompressedUInt(input.BaseStream);
                    array.items = new raP_Value[array.nItems];
                    for (int i = 0; i < array.nItems; i++)
                        array.items[i] = readRaPValue((ConfigValueType)input.ReadByte());
                    break;
                case ConfigEntryType.ExternalClass:
                    entry = new raP_SimpleClass();
                    entry.entryType = ConfigEntryType.ExternalClass;
                    ((raP_SimpleClass)entry).className = readAsciiz();
                    break;
                case ConfigEntryType.DeleteClass:
                    entry = new raP_SimpleClass();
                    entry.entryType = ConfigEntryType.DeleteClass;
                    ((raP_SimpleClass)entry).className = readAsciiz();
                    break;
                default:
                    // An undefined enum value prints as its number, so the message shows the raw
                    // byte.
                    throw new Exception("unknown ConfigEntryType encountered: " + entryType);
            }
            return entry;
        }

        /// <summary>
        /// Reads one value whose type byte the caller has already consumed.
        /// </summary>
        private raP_Value readRaPValue(ConfigValueType dataType)
        {
            raP_Value value;
            switch (dataType)
            {
                case ConfigValueType.String:
                    value = new raP_String();
                    value.dataType = ConfigValueType.String;
                    ((raP_String)value).value = readAsciiz();
                    break;
                case ConfigValueType.Float:
                    value = new raP_Float();
                    value.dataType = ConfigValueType.Float;
                    ((raP_Float)value).value = input.ReadSingle();
                    break;
                case ConfigValueType.Integer:
                    value = new raP_Integer();
                    value.dataType = ConfigValueType.Integer;
                    ((raP_Integer)value).value = input.ReadInt32();
                    break;
                case ConfigValueType.Array:
                    value = new raP_Array();
                    value.dataType = ConfigValueType.Array;
                    ((raP_Array)value).nItems = (uint)Helper.readCompressedUInt(input.BaseStream);
                    ((raP_Array)value).items = new raP_Value[((raP_Array)value).nItems];
                    // Nested arrays recurse, each item with its own type byte; a count of zero
                    // gives an empty array.
                    for (int i = 0; i < ((raP_Array)value).nItems; i++)
                        ((raP_Array)value).items[i] = readRaPValue((ConfigValueType)input.ReadByte());
                    break;
                // Variables are stored like strings and are told apart only by dataType.
                case ConfigValueType.Variable:
                    value = new raP_String();
                    value.dataType = ConfigValueType.Variable;
                    ((raP_String)value).value = readAsciiz();
                    break;
                default:
                    throw new Exception("unknown ConfigValueType encountered: " + dataType);
            }
            return value;
        }
    }

    public class raP_Array : raP_Value
    {
        public raP_Value[] items;
        public uint nItems;
    }
}
