/*
 * Reads a binarized ODOL model with version 0x28, 0x2b, 0x2f or 0x30 and turns its LODs into the
 * editable LOD_P3DM form. The constructor walks the header once. It skips model info, skeleton,
 * animations and other unparsed blocks, collects each LOD's start offset, and calls readLod for
 * every LOD. readLod skips through one LOD and records in a LOD_ODOL40 the offset where each of
 * its sections begins. The get methods later seek back to those stored offsets on the shared
 * memStream and parse a single section, so they only work after the constructor has finished, and
 * each one leaves the stream moved. convertToLOD_P3DM combines them into points, faces and tags,
 * and several buffers are written out through Helper.dumpData along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTAVIO
{
    public class ODOL40 : P3D
    {
        #region Member Variables
        /// <summary>
        /// Read right after the version; it sizes lodTypes, pLods and lods, which all share the
        /// same LOD order.
        /// </summary>
        uint nLods;//number of LOD
        LodType[] lodTypes;
        uint pModelInfo;
        uint pSkeleton;
        uint pUnknownStruct1;
        uint pAnimations;
        /// <summary>
        /// These offsets come from the table that follows the animations; readLod seeks to each one
        /// before reading.
        /// </summary>
        uint[] pLods;//pointer int odol file to the lodStructs
        /// <summary>
        /// Filled at the end of the constructor, one entry per LOD in file order, then handed out
        /// by getLods and passed back into the get methods.
        /// </summary>
        LOD_ODOL40[] lods;

        #endregion

        public ODOL40(string file)
        {
            // init comes before any read, since everything below reads through input and moves
            // memStream.
            init(file);
            #region Version/Format recognition
            string tmp = "ODOL";
            string signature = new string(input.ReadChars(4));
            if (tmp != signature) throw new Exception("ODOL signature expected.");

            uint version = input.ReadUInt32();
            // Both delegates start as LZO; only versions 0x28 and 0x2b switch them to LZSS below,
            // so 0x2f and 0x30 keep LZO.
            readLZ = readLZO;
            readLZ2 = readLZO;

            switch (version)
            {
                case 0x28:
                    format = P3D_Format.ODOL40;
                    readLZ = readLZSS;
                    readLZ2 = readLZSS;
                    break;

                case 0x2b:
                    format = P3D_Format.ODOL43;
                    readLZ = readLZSS;
                    readLZ2 = readLZSS;
                    break;

                case 0x2f:
                    format = P3D_Format.ODOL47;
                    break;

                case 0x30:
                    format = P3D_Format.ODOL48;
                    break;

                default:
                    throw new Exception("Odol version is not supported");
            }
            #endregion

            // Each LOD type is built from one float, in the same order as the offset table, so
            // lodTypes[i] belongs to pLods[i].
            nLods = input.ReadUInt32();
            lodTypes = new LodType[nLods];
            for (int lodIndex = 0; lodIndex < nLods; ++lodIndex)
                lodTypes[lodIndex] = new LodType(input.ReadSingle());

            // Only the start offset is kept. The block length depends on the format: 155 bytes for
            // ODOL40, 179 for ODOL43 and ODOL47, and 183 for ODOL48.
            pModelInfo = (uint)memStream.Position;
            //skip modelInfo, it's totaly unneccesary to parse this struct
            if (format == P3D_Format.ODOL40)
                memStream.Position += 155;
            else if (format == P3D_Format.ODOL43 || format == P3D_Format.ODOL47)
                memStream.Position += 179;
            else if (format == P3D_Format.ODOL48)
                memStream.Position += 183;

            pSkeleton = (uint)memStream.Position;
            #region skeleton
            //begin skip skeleton
            string skeletonName = readAsciiz();
            // An empty skeleton name means no bone list follows. Otherwise one byte and a bone
            // count come first, then a name and parent string pair for each bone.
            if (skeletonName != "")
            {
                //skip 1 byte
                memStream.Position += 1;

                uint nBones = input.ReadUInt32();
                for (int bone = 0; bone < nBones; ++bone)
                {
                    readAsciiz(); // skip name of bone
                    readAsciiz(); // skip parent
                }
            }
            //end skip skeleton
            #endregion
            pUnknownStruct1 = (uint)memStream.Position;
            #region unknown struct 1
            //skip 1 byte
            memStream.Position += 1;
            // The boolean decides whether one extra byte comes before the fixed 36-byte block.
            if (input.ReadBoolean())
            {
                //skip 1 byte
                memStream.Position += 1;
            }
            //skip unknown 36 bytes
            memStream.Position += 32 + 4;

            #region Scapegoats
            //skip 2 strings

            readAsciiz();
            readAsciiz();

            //skip 5 bytes
            memStream.Position += 5;
            #endregion
            //end of unknown struct 1
            #endregion
            pAnimations = (uint)memStream.Position;
            #region Animations
            //begin skip Animations
            bool isAnimated = input.ReadBoolean();
            // The animation block is present only when this flag is set. It has to be walked
            // record by record because every record carries two strings.
            if (isAnimated)
            {
                uint nAnims = input.ReadUInt32();
                AnimTypes[] usedAnims = new AnimTypes[nAnims];
                //skip names and offsets
                for (int anim = 0; anim < nAnims; ++anim)
                {
                    AnimTypes animType = (AnimTypes)input.ReadUInt32(); // animationType
                    usedAnims[anim] = animType;
                    readAsciiz();//skip animation name
                    readAsciiz();//skip selection name

                    // The fixed bytes after the two strings depend on the type: 28 for rotations
                    // and translations, 52 for Direct and 24 for Hide. Any other value throws,
                    // because the rest of the record's length would be unknown.
                    switch (animType)
                    {
                        case AnimTypes.Rotation:
                        case AnimTypes.RotationX:
                        case AnimTypes.RotationY:
                        case AnimTypes.RotationZ:
                        case AnimTypes.Translation:
                        case AnimTypes.TranslationX:
                        case AnimTypes.TranslationY:
                        case AnimTypes.TranslationZ:
                            memStream.Position += 28;
                            break;

                        case AnimTypes.Direct:
                            memStream.Position += 52;
                            break;

                        case AnimTypes.Hide:
                            memStream.Position += 24;
                            break;

                        default:
                            throw new Exception("unknown AnimType encountered");

                    }
                }

                //skip movingKeyFrames
                uint nStates = input.ReadUInt32();

                // Each state holds nKeys buffers, each a uint count followed by that many 4-byte
                // values; a count of 3 skips 12 bytes.
                for (int state = 0; state < nStates; ++state)
                {
                    uint nKeys = input.ReadUInt32();
                    for (int key = 0; key < nKeys; ++key)

                    {
                        uint bufSize = input.ReadUInt32();

                        memStream.Position += 4 * bufSize;
                    }

                }

                //skip animkind indices
                for (int state = 0; state < nStates; ++state)
                {
                    for (int anim = 0; anim < nAnims; ++anim)
                    {
                        int cKeyIndex = input.ReadInt32();
                        // Each state has one int per animation. A further 24-byte block follows
                        // only when the index is not -1 and the animation is neither Direct nor
                        // Hide.
                        if (cKeyIndex != -1 && usedAnims[anim] != AnimTypes.Direct && usedAnims[anim] != AnimTypes.Hide)
                            memStream.Position += 24;
                    }
                }
            }
            //end skip Animations
            #endregion
            pLods = new uint[nLods];
            // The LOD offset table follows the animations directly, one uint per LOD.
            for (int lodIndex = 0; lodIndex < nLods; ++lodIndex)
            {
                pLods[lodIndex] = input.ReadUInt32();
            }

            //skip LodSizes
            uint[] sizeOfLods = new uint[nLods];
            for (int lodIndex = 0; lodIndex < nLods; ++lodIndex)
            {
                sizeOfLods[lodIndex] = input.ReadUInt32();

                #region dump
                // The table position is saved and restored, so the remaining size entries and the
                // flags after them are still read in sequence after the jump.
                long startPos = memStream.Position;
                memStream.Position = pLods[lodIndex];
                // The byte count is the stored value minus the LOD's start offset, so each entry
                // acts as that LOD's end offset; a start of 1000 and an entry of 1800 dump 800
                // bytes.
                byte[] dumpedLod = input.ReadBytes((int)(sizeOfLods[lodIndex] - pLods[lodIndex]));
                Helper.dumpData(file + "_LOD_" + lodTypes[lodIndex].resolution, dumpedLod);
                memStream.Position = startPos;
                #endregion
            }

            // One flag per LOD. The loop below reads a 17-byte block, in LOD order, for each LOD
            // whose flag is false.
            bool[] unknownFlags = new bool[nLods];
            for (int lodIndex = 0; lodIndex < nLods; ++lodIndex)
            {
                unknownFlags[lodIndex] = input.ReadBoolean();
            }

            //dump 17 bytes for each lod without flag
            for (int lodIndex = 0; lodIndex < nLods; ++lodIndex)
            {
                if (!unknownFlags[lodIndex])
                {
                    byte[] dump = input.ReadBytes(17);
                    Helper.dumpData(file + "_LodFaceIndcator_" + lodTypes[lodIndex].resolution, dump);
                }
            }

            lods = new LOD_ODOL40[nLods];
            for (int lodIndex = 0; lodIndex < nLods; ++lodIndex)
            {
                // readLod jumps to the LOD's offset itself, so the LODs are only read after every
                // header table has been consumed.
                lods[lodIndex] = (readLod(pLods[lodIndex], lodTypes[lodIndex], file));
            }
        }

        /// <summary>
        /// Skips through one LOD from pLod onward and stores in the result the offset where each
        /// section begins; the get methods seek to these offsets. The order of skips matters,
        /// because a section's start is only known after walking the section before it. Point
        /// flags, normals and some later buffers are decoded and dumped on the way. The stream ends
        /// at the LOD's end, and that position is stored in pFileEnd.
        /// </summary>
        LOD_ODOL40 readLod(uint pLod, LodType lodType, string file)
        {
            byte[] data;
            LOD_ODOL40 tmp = new LOD_ODOL40();
            tmp.lodType = lodType;
            tmp.pProxies = pLod;

            //now skip proxy section, we dont need it
            memStream.Position = pLod;
            // Each proxy is a name string followed by a fixed 64 bytes.
            uint nProxyElements = input.ReadUInt32();//number of proxy elements
            for (int i = 0; i < nProxyElements; ++i)
            {
                readAsciiz();//skip proxy file name
                memStream.Position += 64;
            }
            tmp.pLodItems = (uint)memStream.Position;

            #region LodItem Section (skipable, just for info)
            uint nLodItems = input.ReadUInt32();
            // The decoded LOD items are thrown away; the call only moves the stream past the
            // compressed block.
            readLZ(nLodItems * 4, out data);
            #endregion

            #region Used Bone Start (skipable)

            tmp.pUsedBones = (uint)memStream.Position;//bones
            uint nUsedBones = input.ReadUInt32();
            // Each used-bone entry is a uint count of 4-byte values, and the whole entry is jumped
            // over.
            for (int i = 0; i < nUsedBones; ++i)
            {
                uint boneBufSize = input.ReadUInt32();
                memStream.Position += boneBufSize * 4;
            }
            tmp.pPointProperties = (uint)memStream.Position;
            //end of Used Bone section

            #endregion

            #region PointFlags section
            //begin of PointFlags section
            uint nPoints = input.ReadUInt32();
            bool pointFlagsAreDefault = input.ReadBoolean();

            // When the flag is set, only one 4-byte value is stored. getDefaultFill repeats it to
            // nPoints*4 bytes, so this dump has the same size as the compressed case.
            if (pointFlagsAreDefault)
            {
                byte[] def = input.ReadBytes(4);
                byte[] pointFlags = Helper.getDefaultFill(def, nPoints * 4);
                Helper.dumpData(file + "_pntProps(Default)_" + tmp.lodType.resolution, pointFlags);
            }
            else
            {
                readLZ(nPoints * 4, out data);
                Helper.dumpData(file + "_pntProps_" + tmp.lodType.resolution, data);
            }

            // 48 bytes sit between the point flags and the texture count.
            memStream.Position += 16 * 3;
            #endregion

            tmp.pTextures = (uint)memStream.Position;
            #region Texture Section

            //uint32 number of textures, followed by the zero terminated texture names
            uint sizeTexSection = input.ReadUInt32();

            // Each texture name is walked to its zero terminator; getTextures later reads the same
            // strings with readAsciiz.
            for (int i = 0; i < sizeTexSection; ++i)
                while (input.ReadChar() != 0)
                    ;
            #endregion

            tmp.pMaterials = (uint)memStream.Position;
            #region Material section

            //uint32 number of materials, then for each material:
            //| ascii materialName zeroterminated
            //| 4 byte material type
            //| 116 bytes of constants
            //| ascii path for the vertex table definition
            //| 8 bytes skipped
            //| 4 byte: Number of Textures used
            //| 4 byte: number of 52 byte property blocks
            //| each texture: 4 bytes, ascii name, 4 bytes
            //| if material type is 10: 4 bytes, ascii path, 4 bytes

            uint nMaterials = input.ReadUInt32();//number of materials
            int n = 0;
            // getMaterialNames walks the same per-material layout, so a change here has to be
            // matched there.
            while (n < nMaterials)
            {
                while (input.ReadChar() != 0)
                    ;//skip name
                uint materialType = input.ReadUInt32();
                memStream.Position += 116;//skip constants
                readAsciiz();//skip vertexDef file
                memStream.Position += 8;//skip utility, textureHandle, unknowns
                uint nTextures = input.ReadUInt32();
                uint nMaterialProperties = input.ReadUInt32();
                for (int t = 0; t < nTextures; ++t)
                {
                    memStream.Position += 4;
                    readAsciiz();
                    memStream.Position += 4;
                }
                for (int p = 0; p < nMaterialProperties; ++p)
                {
                    memStream.Position += 52;//skip properties(unused anyway)
                }
                // Materials of type 0x0a carry one more group of 4 bytes, a string and 4 bytes.
                if (materialType == 0x0a)
                {
                    memStream.Position += 4;//skip param
                    readAsciiz();
                    memStream.Position += 4;//skip param
                }
                ++n;
            }
            #endregion
            tmp.pEdges = (uint)memStream.Position;
            #region Edge Buffers
            //skip edges section: two buffers
            //  |uint bufSize, the rest is compressed data
            uint edgeSize = input.ReadUInt32();
            // Both edge buffers hold 2-byte values, so the decoded length is the count times 2.
            readLZ2(edgeSize * 2);
            edgeSize = input.ReadUInt32();
            readLZ2(edgeSize * 2);
            //end of edge
            #endregion

            tmp.pPolygons = (uint)memStream.Position;
            #region Polygon Section
            //begin of PolygonSection, this is different from the .p3d layout  
            //| uint max recursion size
            //| uint bufSize
            uint maxRecSize = input.ReadUInt32();
            uint bufSize = input.ReadUInt32();
            // After the two header uints, the skip covers 2 bytes plus the buffer size minus the
            // max recursion size. getPolygons starts again at pPolygons and reads the polygon
            // records in this range.
            memStream.Position += 2 + bufSize - maxRecSize;//skip polygon data
            //End of PolygonSection
            tmp.pSections = (uint)memStream.Position;
            #endregion

            #region Section Section
            //Begin of "Section Section"
            uint nSections = input.ReadUInt32();
            for (int i = 0; i < nSections; ++i)
            {
                // Each section record is 26 bytes followed by a material index. getSections reads
                // those 26 bytes as two face bounds, 12 bytes, a texture index and 4 bytes. A
                // record whose material index is -1 is one byte longer after it, 15 bytes instead
                // of 14.
                memStream.Position += 26;
                short materialIndex = input.ReadInt16();
                if (materialIndex == -1)
                {
                    memStream.Position += 15;
                }
                else
                {

                    memStream.Position += 14;
                }
            }
            //End of Section
            #endregion
            tmp.pNamedSelections = (uint)memStream.Position;
            #region NamedSelection & Properties (partialy)
            uint nSelections = input.ReadUInt32();
            // Each selection is a name followed by four counted buffers: faces (2 bytes each),
            // then 5 bytes, then vertices (4 bytes each), points (2 bytes each) and raw bytes.
            // getNamedSelections reads the same sequence.
            for (int sel = 0; sel < nSelections; ++sel)
            {
                readAsciiz();//skip selection name
                //selected faces
                uint sizeOfSelectedFaces = input.ReadUInt32();
                readLZ2(sizeOfSelectedFaces * 2);
                                          
                // These 5 bytes are the 4-byte buffer and the sectional flag that
                // getNamedSelections reads separately.
                memStream.Position += 5;
                //selected vertecies
                uint selectSectionSize = input.ReadUInt32();//selected vertecis
                readLZ2(selectSectionSize * 4);
                                              
                //point flags
                uint nSelectedPoints = input.ReadUInt32();
                readLZ2(nSelectedPoints * 2);
   
                uint nUnknownBytes = input.ReadUInt32();
                readLZ2(nUnknownBytes);
            }


            #endregion

            tmp.pNamedProperties = (uint)memStream.Position;
            uint nProperties = input.ReadUInt32();
            // Properties are pairs of name and value strings, which getProperties reads back.
            for (int i = 0; i < nProperties; ++i)
            {
                //named property
                readAsciiz();//skip property name
                readAsciiz();//skip property value
            }

            tmp.pKeyFrames = (uint)memStream.Position;
            #region KeyFrames
            //Start of Key Frame Buffers
            uint nKeyFrames = input.ReadUInt32();
            // Each keyframe holds 4 bytes, a point count and 12 bytes per point, so 100 points
            // skip 1200 bytes. The shared nPoints variable is overwritten here.
            for (int i = 0; i < nKeyFrames; ++i)
            {
                memStream.Position += 4;
                nPoints = input.ReadUInt32();
                memStream.Position += nPoints * 12;
            }
            #endregion


            // 17 bytes sit between the keyframes and the first UV set.
            memStream.Position += 17;

            #region UVSet
            // The first UV set's offset is taken before its projection, because getUV reads the
            // projection itself for ODOL47 and ODOL48.
            uint pUVsets = (uint)memStream.Position;
            if (format == P3D_Format.ODOL48 || format == P3D_Format.ODOL47)
                memStream.Position += 16;//skip first min max projection
            bufSize = input.ReadUInt32();
            bool isUVRegular = input.ReadBoolean();
            // A UV pair takes 8 bytes (two floats) in the older formats and 4 bytes (two 16-bit
            // values) in ODOL47 and ODOL48. A regular set stores a single pair.
            byte uvSize = 8;
            if (format == P3D_Format.ODOL48 || format == P3D_Format.ODOL47)
                uvSize = 4;
            if (isUVRegular)
            {                
                memStream.Position += uvSize;
            }
            else
            {
                readLZ2(bufSize * uvSize);
            }


            // The number of UV sets comes after the first set. The first offset is already known,
            // and the others are recorded as each set is skipped.
            tmp.nUVSets = input.ReadUInt32();
            tmp.pUVSets = new uint[tmp.nUVSets];
            tmp.pUVSets[0] = pUVsets;
            //Further Uvsets
            for (int i = 1; i < tmp.nUVSets; ++i)
            {
                tmp.pUVSets[i] = (uint)memStream.Position;
				if (format == P3D_Format.ODOL48 || format == P3D_Format.ODOL47){
                memStream.Position += 16;//skip projection
				bufSize = input.ReadUInt32();
				isUVRegular = input.ReadBoolean();
				if (isUVRegular)
					memStream.Position += 4;
				else
					readLZ2(bufSize * 4);}
				else{
				// The older formats use 8-byte pairs. Only ODOL40 and ODOL43 reach this branch,
				// and for them readLZ2 is readLZSS, so the direct call decodes the same way.
				bufSize = input.ReadUInt32();
				isUVRegular = input.ReadBoolean();
				if (isUVRegular)
					memStream.Position += 8;
				else
					readLZSS(bufSize * 8);
				}
            }

            #endregion

            //end optional data
            tmp.pPoints = (uint)memStream.Position;
            #region Point Buffer
            //Start of PointBuffer	
            //|uint32 size
            uint nPointsVerteciesToSkip = input.ReadUInt32();
            // Each point is three 4-byte floats, which getPoints later decodes from this offset.
            readLZ2(nPointsVerteciesToSkip * 3 * 4);
            #endregion

            #region NormalBuffer
            //skip NormalBuffer(Face/PointNormals)
            tmp.pNormals = (uint)memStream.Position;
            uint nNormals = input.ReadUInt32();
            bool isDefault = input.ReadBoolean();
            // A normal takes 12 bytes in the older formats and 4 bytes in ODOL47 and ODOL48.
            uint uSize = 12;


            if (format == P3D_Format.ODOL48 || format == P3D_Format.ODOL47)
                uSize = 4;
            // A default buffer stores one normal, which is expanded to nNormals entries for the
            // dump, as the point flags are.
            if (isDefault)
            {
                byte[] normBuffer = input.ReadBytes((int)uSize);
                normBuffer = Helper.getDefaultFill(normBuffer, nNormals * uSize);
                Helper.dumpData(file + "_Normals(Default)_" + tmp.lodType.resolution, normBuffer);
            }
            else
            {
                readLZ(nNormals * uSize, out data);
                Helper.dumpData(file + "_Normals_" + tmp.lodType.resolution, data);
            }
            #endregion

            #region FaceVertecisProperties(default is #C CC)
            //Start of FaceProperties
            tmp.pMinMax = (uint)memStream.Position;
            uint bSize = input.ReadUInt32();
            // Entries here are 24 bytes in the older formats and 8 bytes in ODOL47 and ODOL48.
            uSize = 24;


            if (format == P3D_Format.ODOL48 || format == P3D_Format.ODOL47)
                uSize = 8;

            readLZ(bSize * uSize, out data);//THIS ONE CAN FAIL!
			if(data!=null)
				Helper.dumpData(file + "_MinMax_" + tmp.lodType.resolution, data);

            tmp.pUnknownLodStruct = (uint)memStream.Position;
            uint mmBufferSize = input.ReadUInt32();
            // This buffer uses 12 bytes per entry in every format.
            readLZ(mmBufferSize * 12, out data);
			if(data!=null)
				Helper.dumpData(file + "_UnkLodStruct_" + tmp.lodType.resolution, data);

            tmp.pUnknownBytes = (uint)memStream.Position;
            bufSize = input.ReadUInt32();
            // This buffer uses 32 bytes per entry in every format.
            readLZ(bufSize * 32, out data);
			if(data !=null)
				Helper.dumpData(file + "_UnkBytes_" + tmp.lodType.resolution, data);
            #endregion


            // Every LOD overwrites pFileEnd, so after the constructor it holds the end of the last
            // LOD read.
            pFileEnd = (uint)memStream.Position;
            return tmp;
        }

        /// <summary>
        /// Seeks to the selection block and, unlike readLod, keeps the decoded face list, the
        /// sectional flag and the list of 2-byte points. convertToLOD_P3DM treats the face values
        /// as polygon indices and maps them through faceOfPolygon.
        /// </summary>
        public NamedSelection[] getNamedSelections(LOD_ODOL40 lod)
        {
            memStream.Position = lod.pNamedSelections;
            byte[] unLZSSed;

            uint nSelections = input.ReadUInt32();
            NamedSelection[] selections = new NamedSelection[nSelections];
            for (int i = 0; i < nSelections; ++i)
            {
                selections[i].name = readAsciiz();
                uint sizeOfSelectedFaces = input.ReadUInt32();
                // sizeOfSelectedFaces values of 2 bytes are decoded; 3 faces give 6 bytes, split
                // at offsets 0, 2 and 4.
                readLZ(sizeOfSelectedFaces * 2, out unLZSSed);

                selections[i].selFaces = new ushort[sizeOfSelectedFaces];
                for (int j = 0; j < sizeOfSelectedFaces; ++j)
                    selections[i].selFaces[j] = BitConverter.ToUInt16(unLZSSed, j * 2);

                memStream.Position += 4;//Also known as SELFBuffer
                selections[i].isSectional = input.ReadBoolean();

                uint sizeOfSelectedPoints = input.ReadUInt32();
                // The 4-byte vertex list is skipped. The point indices kept in selPoints come from
                // the next buffer.
                readLZ2(sizeOfSelectedPoints * 4);

                uint sizeOfUnknownWords = input.ReadUInt32();
                readLZ(sizeOfUnknownWords * 2, out unLZSSed);
                selections[i].selPoints = new ushort[sizeOfUnknownWords];
                for (int j = 0; j < sizeOfUnknownWords; ++j)
                {
                    selections[i].selPoints[j] = BitConverter.ToUInt16(unLZSSed, j * 2);
                }

                uint nUnknownBytes = input.ReadUInt32();
                readLZ2(nUnknownBytes);
            }
            return selections;
        }

        /// <summary>
        /// Returns one row per property, with the name in column 0 and the value in column 1; an
        /// empty section gives a 0 by 2 array.
        /// </summary>
        public string[,] getProperties(LOD_ODOL40 lod)
        {
            memStream.Position = lod.pNamedProperties;
            uint nProperties = input.ReadUInt32();
            string[,] properties = new string[nProperties, 2];
            for (int i = 0; i < nProperties; ++i)
            {
                properties[i, 0] = readAsciiz();
                properties[i, 1] = readAsciiz();
            }
            return properties;
        }

        /// <summary>
        /// Sections' texture indices point into this array, which keeps file order.
        /// </summary>
        public string[] getTextures(LOD_ODOL40 lod)
        {
            memStream.Position = lod.pTextures;
            uint indexSize = input.ReadUInt32();
            string[] textures = new string[indexSize];
            for (int i = 0; i < indexSize; ++i)
            {
                textures[i] = readAsciiz();
            }
            return textures;
        }

        /// <summary>
        /// Walks the material block the same way readLod does but keeps each name. The rest of each
        /// record is skipped only so the next name can be found.
        /// </summary>
        public string[] getMaterialNames(LOD_ODOL40 lod)
        {
            memStream.Position = lod.pMaterials;
            uint indexSize = input.ReadUInt32();
            string[] materials = new string[indexSize];
            for (int i = 0; i < indexSize; ++i)
            {
                materials[i] = readAsciiz();
                uint materialType = input.ReadUInt32();
                memStream.Position += 116;
                readAsciiz();
                memStream.Position += 8;
                uint n_textures = input.ReadUInt32();
                uint n_properties = input.ReadUInt32();
                for (int j = 0; j < n_textures; ++j)
                {
                    memStream.Position += 4;
                    readAsciiz();
                    memStream.Position += 4;
                }

                for (int j = 0; j < n_properties; ++j)
                {
                    memStream.Position += 52;
                }
                if (materialType == 0x0a)
                {
                    memStream.Position += 4;
                    readAsciiz();
                    memStream.Position += 4;
                }
            }
            return materials;
        }

        /// <summary>
        /// Reads each section's face bounds and its texture and material indices, then maps the
        /// bounds onto polygon indices.
        /// </summary>
        public Section[] getSections(LOD_ODOL40 lod)
        {
            memStream.Position = lod.pSections;

            // getPolygons moves the stream, so the position is set again before the section
            // records are read.
            ushort[][] polys = getPolygons(lod);//get polygons for face index calculation
            memStream.Position = lod.pSections;
            uint nSections = input.ReadUInt32();
            Section[] sections = new Section[nSections];
            for (int i = 0; i < nSections; ++i)
            {
                sections[i].faceLowerIndex = input.ReadUInt32();
                sections[i].faceUpperIndex = input.ReadUInt32();
                memStream.Position += 12;
                sections[i].textureIndex = input.ReadInt16();
                memStream.Position += 4;
                sections[i].materialIndex = input.ReadInt16();
                if (sections[i].materialIndex == -1)
                    memStream.Position += 15;
                else
                    memStream.Position += 14;

                // Bounds count 8 per polygon plus 2 more for a four-point polygon. A polygon joins
                // the section when its starting count lies in [lower, upper). For a triangle, a
                // quad and a triangle the starts are 0, 8 and 18, so bounds of 8 and 18 select
                // only polygon 1.
                uint facesCounter = 0;
                List<uint> faceIndices = new List<uint>();
                for (int j = 0; j < polys.Length; ++j)
                {
                    if (facesCounter >= sections[i].faceLowerIndex && facesCounter < sections[i].faceUpperIndex)
                        faceIndices.Add((uint)j);//add index of face
                    facesCounter += 8;
                    if (polys[j].Length == 4)
                    {
                        facesCounter += 2;
                    }
                }
                sections[i].faceIndices = faceIndices.ToArray();
            }

            return sections;
        }

        /// <summary>
        /// The first uint, which readLod reads as the max recursion size, serves here as the
        /// polygon count. The next 6 bytes are the buffer size and the 2 bytes readLod also skips.
        /// Each polygon is a byte count followed by that many ushort point indices.
        /// </summary>
        public ushort[][] getPolygons(LOD_ODOL40 lod)
        {
            memStream.Position = lod.pPolygons;
            uint polyCount = input.ReadUInt32();//max Recursive size, not really usefull for polyCount
            memStream.Position += 6;
            ushort[][] polygons = new ushort[polyCount][];
            for (int i = 0; i < polyCount; ++i)
            {
                byte nPointIndices = input.ReadByte();
                polygons[i] = new ushort[nPointIndices];
                for (int j = 0; j < nPointIndices; ++j)
                {
                    polygons[i][j] = input.ReadUInt16();
                }
            }
            return polygons;
        }

        /// <summary>
        /// Decodes the compressed point buffer into rows of x, y and z; point i starts at byte
        /// i*12.
        /// </summary>
        public float[,] getPoints(LOD_ODOL40 lod)
        {
            memStream.Position = lod.pPoints;
            uint nPoints = input.ReadUInt32();
            byte[] data;
            readLZ(nPoints * 3 * 4, out data);
            float[,] points = new float[nPoints, 3];
            for (int i = 0; i < nPoints; ++i)
            {
                points[i, 0] = BitConverter.ToSingle(data, i * 12);
                points[i, 1] = BitConverter.ToSingle(data, i * 12 + 4);
                points[i, 2] = BitConverter.ToSingle(data, i * 12 + 8);
            }
            return points;
        }

        /// <summary>
        /// Returns one u,v pair per entry of the chosen set. In ODOL47 and ODOL48 the set starts
        /// with four floats used as min u, min v, max u and max v. Each 16-bit value goes through
        /// ShortToFloat, is scaled by the range and then shifted by the minimum: if ShortToFloat
        /// returns 0.5 and the range is 0 to 2, u is 1.0. Older formats store plain float pairs.
        /// </summary>
        public float[,] getUV(LOD_ODOL40 lod, uint uvsetIndex)
        {
            memStream.Position = lod.pUVSets[uvsetIndex];
            float[] projection = new float[4];
            float xfactor = 1, yfactor = 1;

            if (format == P3D_Format.ODOL48 || format == P3D_Format.ODOL47)
            {
                for (int i = 0; i < 4; ++i)
                    projection[i] = input.ReadSingle();
                xfactor = (projection[2] - projection[0]);
                yfactor = (projection[3] - projection[1]);
            }

            uint nUVs = input.ReadUInt32();
            bool uvsAreDefault = input.ReadBoolean();
            float[,] UVs = new float[nUVs, 2];

            if (format == P3D_Format.ODOL48 || format == P3D_Format.ODOL47)
            {
                // A default set stores one pair, which is copied to every entry; the method
                // returns early because no compressed buffer follows.
                if (uvsAreDefault)
                {
                    float u = (Helper.ShortToFloat(input.ReadInt16()) * xfactor + projection[0]);
                    float v = (Helper.ShortToFloat(input.ReadInt16()) * yfactor + projection[1]);
                    for (int i = 0; i < nUVs; ++i)
                    {
                        UVs[i, 0] = u;
                        UVs[i, 1] = v;
                    }
                    return UVs;
                }

                byte[] data;
                readLZ(nUVs * 4, out data);
                for (int i = 0; i < nUVs; ++i)
                {
                    UVs[i, 0] = (Helper.ShortToFloat(BitConverter.ToInt16(data, i * 4)) * xfactor + projection[0]);
                    UVs[i, 1] = (Helper.ShortToFloat(BitConverter.ToInt16(data, i * 4 + 2)) * yfactor + projection[1]);
                }
            }
            else
            {
                if (uvsAreDefault)
                {
                    float u = input.ReadSingle();
                    float v = input.ReadSingle();
                    for (int i = 0; i < nUVs; ++i)
                    {
                        UVs[i, 0] = u;
                        UVs[i, 1] = v;
                    }
                    return UVs;
                }

                byte[] data;
                readLZ(nUVs * 8, out data);
                for (int i = 0; i < nUVs; ++i)
                {
                    UVs[i, 0] = BitConverter.ToSingle(data, i * 8);
                    UVs[i, 1] = BitConverter.ToSingle(data, i * 8 + 4);
                }
            }
            return UVs;
        }



        /// <summary>
        /// Builds an editable LOD from the parsed sections: points, one face for each polygon that
        /// a section covers, and tags for UV sets, properties and named selections. Each get method
        /// called here seeks the stream again on its own.
        /// </summary>
        public LOD_P3DM convertToLOD_P3DM(LOD_ODOL40 odol)
        {
            LOD_P3DM p3dm = new LOD_P3DM();
            p3dm.lodType = odol.lodType;

            float[,] points = getPoints(odol);
            // points is nPoints by 3, so dividing Length by 3 gives the point count.
            p3dm.nPoints = (uint)points.Length / 3;
            Point[] p_points = new Point[p3dm.nPoints];
            for (int i = 0; i < p3dm.nPoints; ++i)
            {
                p_points[i].x = points[i, 0];
                p_points[i].y = points[i, 1];
                p_points[i].z = points[i, 2];
                p_points[i].pointFlags = 0;
            }
            p3dm.points = p_points;

            ushort[][] polys = getPolygons(odol);
            string[] texturenames = getTextures(odol);//texnames
            string[] materialnames = getMaterialNames(odol);//materialnames
            float[,] uv0 = getUV(odol, 0);

            Section[] sections = getSections(odol);
            List<Face> faces = new List<Face>();
            // Maps each polygon index to the face built from it. Polygons that no section covers
            // stay at -1, and the tag loops skip them.
            int[] faceOfPolygon = Enumerable.Repeat(-1, polys.Length).ToArray();//polygons in no section give no face
            for (int i = 0; i < sections.Length; ++i)
            {
                uint[] faceIndices = sections[i].faceIndices;
                for (int j = 0; j < faceIndices.Length; ++j)
                {
                    Face face = new Face();
                    uint pfaceIndex = sections[i].faceIndices[j];
                    // A texture or material index of -1 gives an empty name.
                    if (sections[i].textureIndex != -1)
                        face.texture = texturenames[sections[i].textureIndex];
                    else
                        face.texture = "";
                    if (sections[i].materialIndex != -1)
                        face.material = materialnames[sections[i].materialIndex];
                    else
                        face.material = "";
                    face.faceFlags = 0;
                    face.nVertices = (uint)polys[pfaceIndex].Length;
                    face.vertices = new Vertex[face.nVertices];

                    for (int vertex = 0; vertex < face.nVertices; ++vertex)
                    {
                        face.vertices[vertex].normalIndex = 0;//dont support them atm
                        // Vertex v takes point n-1-v, so points 4, 5, 6 become 6, 5, 4. u and v
                        // are then looked up by that point index in UV set 0.
                        face.vertices[vertex].pointIndex = polys[pfaceIndex][face.nVertices - vertex - 1]; //reverse vertex order of the face
                        face.vertices[vertex].u = uv0[face.vertices[vertex].pointIndex, 0];
                        face.vertices[vertex].v = uv0[face.vertices[vertex].pointIndex, 1];

                    }
                    // The index is recorded before Add, so it equals the position the face takes
                    // in the list.
                    faceOfPolygon[pfaceIndex] = faces.Count;
                    faces.Add(face);

                }
            }
            p3dm.faces = faces.ToArray();
            p3dm.nFaces = (uint)p3dm.faces.Length;
            p3dm.tags = new List<P3D_Tag>();

            #region prepare tags
            Mass_Tag massTag;
            if (odol.lodType.lodName == LodNames.Geometry)
            {
                massTag = new Mass_Tag();
                massTag.tagName = "#Mass#";
                massTag.nBytes = p3dm.nPoints*4;
                massTag.mass = new float[p3dm.nPoints];
            }

            // One tag per UV set. Each face's UVs are taken per polygon point from that set and
            // stored under the face number from faceOfPolygon.
            for (int uvSet = 0; uvSet < odol.nUVSets; ++uvSet)
            {
                UVSet_Tag uvSets_Tag = new UVSet_Tag();
                uvSets_Tag.tagName = "#UVSet#";
                uvSets_Tag.UVSetNr = (uint)uvSet;
                uvSets_Tag.faceUVs = new float[p3dm.nFaces][,];

                float[,] buffer = getUV(odol, (uint)uvSet);
                uint totalNVertices = 0;
                for (int i = 0; i < polys.Length; ++i)
                {
                    int face = faceOfPolygon[i];
                    if (face == -1)
                        continue;
                    uvSets_Tag.faceUVs[face] = new float[polys[i].Length, 2];

                    for (int j = 0; j < polys[i].Length; ++j)
                    {
                        uvSets_Tag.faceUVs[face][j, 0] = buffer[polys[i][j], 0];
                        uvSets_Tag.faceUVs[face][j, 1] = buffer[polys[i][j], 1];
                        // 8 bytes per vertex (two floats); two triangles give 48 bytes, and adding
                        // the 4 bytes makes nBytes 52.
                        totalNVertices += 8;
                    }
                }
                uvSets_Tag.nBytes = totalNVertices + 4;//tagg name doesnt count as index: 4 extra byte
                p3dm.tags.Add(uvSets_Tag);
            }

            string[,] properties = getProperties(odol);
            // properties.Length counts both columns, so halving it gives the number of pairs.
            for (int i = 0; (i < properties.Length / 2); ++i)
            {
                Property_Tag property = new Property_Tag();
                property.tagName = "#Property#";
                // Every property tag gets a fixed size of 128 bytes.
                property.nBytes = 128;
                property.name = properties[i, 0];
                property.value = properties[i, 1];
                p3dm.tags.Add(property);
            }



            NamedSelection[] selections = getNamedSelections(odol);
            for (int i = 0; i < selections.Length; ++i)
            {
                NamedSelection_Tag namedSelectionTag = new NamedSelection_Tag();
                namedSelectionTag.tagName = selections[i].name;
                // One byte for each point and each face, matching the two bool arrays below.
                namedSelectionTag.nBytes = p3dm.nPoints + p3dm.nFaces;

                namedSelectionTag.points = new bool[p3dm.nPoints];
                for (int j = 0; j < selections[i].selPoints.Length; ++j)
                {
                    namedSelectionTag.points[selections[i].selPoints[j]] = true;
                }

                namedSelectionTag.faces = new bool[p3dm.nFaces];
                for (int j = 0; j < selections[i].selFaces.Length; ++j)
                {
                    // Selected faces are polygon indices and are converted to face numbers here;
                    // polygons outside every section are dropped.
                    int face = faceOfPolygon[selections[i].selFaces[j]];
                    if (face != -1)
                        namedSelectionTag.faces[face] = true;
                }
                p3dm.tags.Add(namedSelectionTag);
            }
            #endregion
            return p3dm;
        }

        /// <summary>
        /// Returns the constructor's own array, not a copy.
        /// </summary>
        public LOD_ODOL40[] getLods()
        {
            return lods;
        }

    }
}
