/*
 * Declares the shared format codes and plain data containers used by the file readers. The config
 * enums give the byte values the raP reader dispatches on, the WRP types hold what the WVR reader
 * returns, and the P3D, LOD, face and tag types describe model data. LodType turns a LOD
 * resolution float into a LodNames value by matching its exact bit pattern. TreeNode computes its
 * height recursively over a fixed sixteen-way fan-out.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZENTAVIO
{
    /// <summary>
    /// Values follow declaration order from 0, so ODOL43 is 5 and ODOL47 is 6; reordering the
    /// members changes their numeric values.
    /// </summary>
    public enum P3D_Format
    {
        MLOD_SP3X = 0,
        MLOD_P3DM,
        ODOL7,
        ODOL40,
        ODOL48,
        ODOL43,
        ODOL47
    }

    /// <summary>
    /// Members carry explicit 16-bit codes, so their order does not matter; casting an unlisted
    /// code yields an unnamed value rather than an error.
    /// </summary>
    public enum PAAType
    {
        DXT1_COMPRESSED = 0xFF01,
        RGBA_5551 = 0x1555,
        RGBA_4444 = 0x4444,
        ALPHA = 0x8080,
        RGBA_8888 = 0x8888,
        DXT3_COMPRESSED = 0xFF03,
        DXT5_COMPRESSED = 0xFF05,
        INDEXPALETTE = 0x4747,
		DXT2_COMPRESSED = 0xFF02,
		DXT4_COMPRESSED = 0xFF04
    }

    /// <summary>
    /// Each value is the entry-type byte that readRaPEntry switches on; any other byte makes it
    /// throw.
    /// </summary>
    public enum ConfigEntryType
    {
        EmbeddedClass = 0x00,
        Attribute = 0x01,
        ArrayAttribute = 0x02,
        ExternalClass = 0x03,
        DeleteClass = 0x04
    }

    /// <summary>
    /// These are the type bytes that readRaPValue switches on; Variable is read as a string but
    /// keeps its own tag.
    /// </summary>
    public enum ConfigValueType
    {
        String = 0x00,
        Float = 0x01,
        Integer = 0x02,
        Array = 0x03,
        Variable = 0x04
    }

    /// <summary>
    /// Because this is a struct, copying a node copies the children array reference, not the
    /// subtree.
    /// </summary>
    public struct TreeNode
    {
        public ulong value;
        public TreeNode[] children;

        /// <summary>
        /// Height counts the nodes on the longest path: a leaf is 1, and a node with sixteen leaf
        /// children is 2.
        /// </summary>
        public uint getHeight()
        {
            // If this node is a leaf, return height equals to 1
            if (children == null)
                return 1;

            // children[0] seeds the maximum, so a non-null but empty array throws here.
            uint maxHeight = children[0].getHeight();
            // A non-leaf node must have at least sixteen children, indexes 0 to 15; a shorter
            // array throws IndexOutOfRangeException, and any extra children are ignored.
            for (int i = 1; i < 16; i++)
            {
                // The winning child's height is computed a second time here in order to store it.
                if (children[i].getHeight() > maxHeight)
                    maxHeight = children[i].getHeight();
            }

            // Adding one counts this node on top of its tallest child.
            return maxHeight + 1;
        }
    }

    /// <summary>
    /// Base of parsed config values; callers must check dataType, because Variable values also use
    /// the raP_String class.
    /// </summary>
    public class raP_Value
    {
        public ConfigValueType dataType;
    }

    public class raP_String : raP_Value
    {
        public string value;
    }

    public class raP_Float : raP_Value
    {
        public float value;
    }

    public struct raP_ClassBody
    {
        private int inheritedFrom;
    }

    public class P3D_Tag
    {
        public uint nBytes;
        public string tagName;
    }

    public class SharpEdges_Tag : P3D_Tag
    {
        public uint[,] pointIndices;
    }

    public class Property_Tag : P3D_Tag
    {
        public string name;
        public string value;
    }

    public class Mass_Tag : P3D_Tag
    {
        public float[] mass;
    }

    public class UVSet_Tag : P3D_Tag
    {
        public uint UVSetNr;
        public float[][,] faceUVs;
    }

    public class Lock_Tag : P3D_Tag
    {
        public bool[] lockedPoints;
        public bool[] lockedFaces;
    }

    public class Selected_Tag : P3D_Tag
    {
        public bool[] faces;
        public byte[] weightedPoints;
    }

    public class Animation_Tag : P3D_Tag
    {
        public float frameTime;
        public float[,] framePoints;
    }

    public class NamedSelection_Tag : P3D_Tag
    {
        public bool[] faces;
        public bool[] points;
    }

    public class Config_Class : ConfigEntry
    {
        public string className;
        public string inheritedFrom;
        public ConfigEntry[] entries;
    }
    
    public enum AnimTypes
    {
        Rotation = 0,
        RotationX = 1,
        RotationY = 2,
        RotationZ = 3,
        Translation = 4,
        TranslationX = 5,
        TranslationY = 6,
        TranslationZ = 7,
        Direct = 8,
        Hide = 9
    }

    public struct Face
    {
        public uint nVertices;
        public Vertex[] vertices;
        public int faceFlags;
        public string texture;
        public string material;
    }

    public struct FXY_Entry
    {
        public UInt16 charCode;
        public UInt16 fileNumber;
        public UInt16 x;
        public UInt16 y;
        public UInt16 w;
        public UInt16 h;
        public UInt16 spacing;
    }

    /// <summary>
    /// Resolution, 28, is the fallback that LodType assigns to any resolution whose bits match none
    /// of the listed patterns.
    /// </summary>
    public enum LodNames
    {
        ViewGunner = 0,
        ViewPilot = 1,
        ViewCargo = 2,
        Geometry = 3,
        Memory = 4,
        LandContact = 5,
        Roadway = 6,
        Paths = 7,
        HitPoints = 8,
        ViewGeometry = 9,
        FireGeometry = 10,
        ViewCargoGeometry = 11,
        ViewCargoFireGeometry = 12,
        ViewCommander = 13,
        ViewCommanderGeometry = 14,
        ViewCommanderFireGeometry = 15,
        ViewPilotGeometry = 16,
        ViewPilotFireGeometry = 17,
        ViewGunnerGeometry = 18,
        ViewGunnerFireGeometry = 19,
        SubParts = 20,
        ShadowVolume0 = 21,
        ShadowVolume10 = 22,
        ShadowVolume1000 = 23,
        ShadowVolume1010 = 24,
        ShadowVolumeViewCargo = 25,
        ShadowVolumeViewPilot = 26,
        ShadowVolumeViewGunner = 27,
        Resolution = 28
    }

    /// <summary>
    /// The fields are internal, so only code in this assembly can fill them.
    /// </summary>
    public struct LOD_ODOL40
    {
        internal uint pProxies;
        internal uint pUsedBones;
        internal uint pPointProperties;
        internal uint pTextures;
        internal uint pMaterials;
        internal uint pEdges;
        internal uint pPolygons;
        internal uint pSections;
        internal uint pNamedSelections;
        internal uint pNamedProperties;
        internal uint pKeyFrames;
        internal uint pPoints;
        internal uint pNormals;
        internal uint pMinMax;
        internal uint pUnknownLodStruct;
        internal uint pUnknownBytes;
        internal LodType lodType;
        internal uint pLodItems;
        internal uint nUVSets;
        internal uint[] pUVSets;
    }

    /// <summary>
    /// Unlike LOD_SP3X, this keeps its tags in a growable List and its resolution as a LodType.
    /// </summary>
    public struct LOD_P3DM
    {
        public uint nPoints;
        public uint nNormals;
        public uint nFaces;
        public Point[] points;
        public Normal[] normals;
        public Face[] faces;
        public LodType lodType;
        public List<P3D_Tag> tags;
    }

    public struct LOD_SP3X
    {
        public uint nPoints;
        public uint nNormals;
        public uint nFaces;
        public Point[] points;
        public Normal[] normals;
        public Face[] faces;
        public int resolution;
        public P3D_Tag[] tags;
    }

    /// <summary>
    /// Pairs the raw resolution with the LodNames value that the constructor derives from it.
    /// </summary>
    public struct LodType
    {
        public float resolution;
        public LodNames lodName;

        public LodType(float res)
        {
            this.resolution = res;
            // GetBytes and ToUInt32 use the same byte order, so this yields the float's exact IEEE
            // 754 bits with no rounding.
            uint resBits = BitConverter.ToUInt32(BitConverter.GetBytes(res), 0);
            // Matching is exact on bits: a value that differs in its last bit, or -0.0 against
            // 0.0, falls to the default.
            switch (resBits)
            {
                case 0x447A0000:
                    this.lodName = LodNames.ViewGunner;
                    break;
                case 0x44898000:
                    this.lodName = LodNames.ViewPilot;
                    break;
                case 0x44960000:
                    this.lodName = LodNames.ViewCargo;
                    break;
                case 0x551184E7:
                    this.lodName = LodNames.Geometry;
                    break;
                case 0x58635FA9:
                    this.lodName = LodNames.Memory;
                    break;
                case 0x58E35FA9:
                    this.lodName = LodNames.LandContact;
                    break;
                case 0x592A87BF:
                    this.lodName = LodNames.Roadway;
                    break;
                case 0x59635FA9:
                    this.lodName = LodNames.Paths;
                    break;
                case 0x598E1BCA:
                    this.lodName = LodNames.HitPoints;
                    break;
                case 0x59AA87BF:
                    this.lodName = LodNames.ViewGeometry;
                    break;
                case 0x59C6F3B4:
                    this.lodName = LodNames.FireGeometry;
                    break;
                case 0x59E35FA9:
                    this.lodName = LodNames.ViewCargoGeometry;
                    break;
                case 0x59FFCB9E:
                    this.lodName = LodNames.ViewCargoFireGeometry;
                    break;
                case 0x5A0E1BCA:
                    this.lodName = LodNames.ViewCommander;
                    break;
                case 0x5A1C51C4:
                    this.lodName = LodNames.ViewCommanderGeometry;
                    break;
                case 0x5A2A87BF:
                    this.lodName = LodNames.ViewCommanderFireGeometry;
                    break;
                case 0x5A38BDB9:
                    this.lodName = LodNames.ViewPilotGeometry;
                    break;
                case 0x5A46F3B4:
                    this.lodName = LodNames.ViewPilotFireGeometry;
                    break;
                case 0x5A5529AF:
                    this.lodName = LodNames.ViewGunnerGeometry;
                    break;
                case 0x5A635FA9:
                    this.lodName = LodNames.ViewGunnerFireGeometry;
                    break;
                case 0x5A7195A4:
                    this.lodName = LodNames.SubParts;
                    break;
                case 0x461C4000:
                    this.lodName = LodNames.ShadowVolume0;
                    break;
                case 0x461C6800:
                    this.lodName = LodNames.ShadowVolume10;
                    break;
                case 0x462BE000:
                    this.lodName = LodNames.ShadowVolume1000;
                    break;
                case 0x462C0800:
                    this.lodName = LodNames.ShadowVolume1010;
                    break;
                case 0x9ECB7F5A:
                    this.lodName = LodNames.ShadowVolumeViewCargo;
                    break;
                case 0xCC00875A:
                    this.lodName = LodNames.ShadowVolumeViewPilot;
                    break;
                case 0xCA1B8E5A:
                    this.lodName = LodNames.ShadowVolumeViewGunner;
                    break;
                default:
                    // Any other value, such as 1.5f, is treated as a plain resolution LOD; the
                    // resolution field still keeps the input.
                    this.lodName = LodNames.Resolution;
                    break;
            }
        }
    }

    public struct NamedSelection
    {
        public string name;
        public ushort[] selFaces;
        public ushort[] selPoints;
        public bool isSectional;
    }

    public struct Normal
    {
        public float x;
        public float y;
        public float z;
    }

    /// <summary>
    /// Unlike WRP_Object, the matrix here is a jagged array.
    /// </summary>
    public struct Object_WVR
    {
        public float[][] matrix;
        public uint ID;
        public string P3DPath;
    }

    public struct Point
    {
        public float x;
        public float y;
        public float z;
        public int pointFlags;
    }

    public struct Section
    {
        public uint faceLowerIndex;
        public uint faceUpperIndex;
        public short textureIndex;
        public short materialIndex;
        public uint[] faceIndices;
    }

    public struct Vertex
    {
        public int pointIndex;
        public int normalIndex;
        public float u;
        public float v;
    }

    public enum WRP_Format
    {
        /// <summary>
        /// Implicit values run from 0, so WVR8 is 5, WVR4 is 6 and OPRW24 is 7.
        /// </summary>
        OPRW2 = 0, OPRW3, OPRW17, OPRW18, OPRW20, WVR8, WVR4, OPRW24
    }

    public struct WRP_Object
    {
        public uint ID;
        // 4x3 matrix
        public float[] matrix;
        public string modelPath;
    }

    /// <summary>
    /// getElevation fills floatArray for WVR8 and ushortArray for WVR4, leaving the other null.
    /// </summary>
    public struct WRP_Elevation
    {
        public float[,] floatArray;
        public ushort[,] ushortArray;
    }
}
