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

            string rapId = "\0raP";
            string inputId = new string(input.ReadChars(4));
            if (rapId != inputId)
                throw new Exception("raP signature expected.");
            if (input.ReadUInt64() != 0x0800000000)
                throw new Exception("raP version unknown");
            uint enumOffset = input.ReadUInt32();
            rootClass = new raP_Class();
            rootClass.className = Path.GetFileName(file);
            rootClass.inheritedFrom = readAsciiz();
            int nEntries = Helper.readCompressedUInt(input.BaseStream);
            rootClass.entries = new ZENTAVIO.raP_Entry[nEntries];
            for (int i = 0; i < nEntries; i++)
                rootClass.entries[i] = readRaPEntry();

            if (enumOffset != input.ReadUInt32())
                throw new Exception("enumOffset inconsistent");
        }

        private ZENTAVIO.raP_Class readRaPClass()
        {
            ZENTAVIO.raP_Class thisClass = new ZENTAVIO.raP_Class();
            thisClass.className = readAsciiz();
            long nextEntry = input.BaseStream.Position + 4;
            input.BaseStream.Position = input.ReadUInt32();
            thisClass.inheritedFrom = readAsciiz();

            int nEntries = Helper.readCompressedUInt(input.BaseStream);
            thisClass.entries = new ZENTAVIO.raP_Entry[nEntries];
            for (int i = 0; i < nEntries; i++)
                thisClass.entries[i] = readRaPEntry();

            // point to next entry of the parent class
            input.BaseStream.Position = nextEntry;

            return thisClass;
        }

        private ZENTAVIO.raP_Entry readRaPEntry()
        {
            ZENTAVIO.raP_Entry entry;
            ZENTAVIO.ConfigEntryType entryType = (ZENTAVIO.ConfigEntryType)(input.ReadByte());

            switch (entryType)
            {
                case ZENTAVIO.ConfigEntryType.EmbeddedClass:
                    entry = readRaPClass();
                    break;
                case ZENTAVIO.ConfigEntryType.Attribute:
                    entry = new ZENTAVIO.raP_Attribute();
                    entry.entryType = ZENTAVIO.ConfigEntryType.Attribute;
                    ZENTAVIO.ConfigValueType valueType = (ZENTAVIO.ConfigValueType)input.ReadByte();
                    ((ZENTAVIO.raP_Attribute)entry).attributeName = readAsciiz();
                    ((ZENTAVIO.raP_Attribute)entry).value = readRaPValue(valueType);
                    break;
                case ZENTAVIO.ConfigEntryType.ArrayAttribute:
                    entry = new ZENTAVIO.raP_Attribute();
                    entry.entryType = ZENTAVIO.ConfigEntryType.ArrayAttribute;
                    ((ZENTAVIO.raP_Attribute)entry).attributeName = readAsciiz();
                    ((ZENTAVIO.raP_Attribute)entry).value = new ZENTAVIO.raP_Array();
                    ZENTAVIO.raP_Array array = (ZENTAVIO.raP_Array)(((ZENTAVIO.raP_Attribute)entry).value);
                    array.nItems = (uint)Helper.readCompressedUInt(input.BaseStream);
                    array.items = new ZENTAVIO.raP_Value[array.nItems];
                    for (int i = 0; i < array.nItems; i++)
                        array.items[i] = readRaPValue((ZENTAVIO.ConfigValueType)input.ReadByte());
                    break;
                case ZENTAVIO.ConfigEntryType.ExternalClass:
                    entry = new ZENTAVIO.raP_SimpleClass();
                    entry.entryType = ZENTAVIO.ConfigEntryType.ExternalClass;
                    ((ZENTAVIO.raP_SimpleClass)entry).className = readAsciiz();
                    break;
                case ZENTAVIO.ConfigEntryType.DeleteClass:
                    entry = new ZENTAVIO.raP_SimpleClass();
                    entry.entryType = ZENTAVIO.ConfigEntryType.DeleteClass;
                    ((ZENTAVIO.raP_SimpleClass)entry).className = readAsciiz();
                    break;
                default:
                    throw new Exception("unknown ConfigEntryType encountered: " + entryType);
            }
            return entry;
        }

        private ZENTAVIO.raP_Value readRaPValue(ConfigValueType dataType)
        {
            ZENTAVIO.raP_Value value;
            switch (dataType)
            {
                case ConfigValueType.String:
                    value = new ZENTAVIO.raP_String();
                    value.dataType = ZENTAVIO.ConfigValueType.String;
                    ((ZENTAVIO.raP_String)value).value = readAsciiz();
                    break;
                case ConfigValueType.Float:
                    value = new ZENTAVIO.raP_Float();
                    value.dataType = ZENTAVIO.ConfigValueType.Float;
                    ((ZENTAVIO.raP_Float)value).value = input.ReadSingle();
                    break;
                case ConfigValueType.Integer:
                    value = new ZENTAVIO.raP_Integer();
                    value.dataType = ZENTAVIO.ConfigValueType.Integer;
                    ((ZENTAVIO.raP_Integer)value).value = input.ReadInt32();
                    break;
                case ConfigValueType.Array:
                    value = new ZENTAVIO.raP_Array();
                    value.dataType = ZENTAVIO.ConfigValueType.Array;
                    ((ZENTAVIO.raP_Array)value).nItems = (uint)Helper.readCompressedUInt(input.BaseStream);
                    ((ZENTAVIO.raP_Array)value).items = new ZENTAVIO.raP_Value[((ZENTAVIO.raP_Array)value).nItems];
                    for (int i = 0; i < ((ZENTAVIO.raP_Array)value).nItems; i++)
                        ((ZENTAVIO.raP_Array)value).items[i] = readRaPValue((ZENTAVIO.ConfigValueType)input.ReadByte());
                    break;
                case ConfigValueType.Variable:
                    value = new ZENTAVIO.raP_String();
                    value.dataType = ZENTAVIO.ConfigValueType.Variable;
                    ((ZENTAVIO.raP_String)value).value = readAsciiz();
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
