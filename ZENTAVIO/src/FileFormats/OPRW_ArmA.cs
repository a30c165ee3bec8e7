/*
 * Reads an OPRW world file with version 0x11, 0x12, 0x14 or 0x18. The constructor walks the file
 * once and records where each section starts. Some offsets come from seeking; others come from
 * adding the sizes returned by skipGridCompressed and readLZ2 to earlier offsets. The get methods
 * then seek to those offsets on the shared stream and parse one section each. Only version 0x18 is
 * switched to LZO here, and that version also changes the size of the first packed buffer.
 */
using System;
using System.IO;

namespace ZENTAVIO
{
    /// <summary>
    /// Provides reading access to ArmA/ArmA2 World-Formats
    /// </summary>
    public class OPRW_ArmA : OPRW
    {
        #region Member Variables
        protected uint pUnknownGrid1;
        protected uint pUnknownGrid2;

        //packed buffer
        protected uint pPackedRandom;
        protected uint pPackedBytes1;

        //      ClassedModels
        protected uint pClassedModels;

        protected uint pUnknownGrid3;
        protected uint sizeObjects;
        protected uint pUnknownGrid4;
        protected uint sizeMapInfo;

        //packed buffer
        protected uint pPackedBytes2;
        protected uint pPackedBytes3;

        protected uint maxObjectId;

        //      RoadNets
        protected uint sizeRoadNets;
        protected uint pRoadNets;

        protected uint pMapInfos;
        #endregion

        /// <summary>
        /// Offsets are computed in strict file order, and each depends on sizes read before it, so
        /// adding or moving a read shifts every section after it.
        /// </summary>
        public OPRW_ArmA(string file)
        {
            init(file);
            #region Version recognition
            string tmp = "OPRW";
            string signature = new string(input.ReadChars(4));
            if (tmp != signature) throw new Exception("OPRW signature expected.");

            uint version = input.ReadUInt32();
            switch (version)
            {
                case 0x11:
                    format = WRP_Format.OPRW17;
                    break;

                case 0x12:
                    format = WRP_Format.OPRW18;
                    break;

                case 0x14:
                    format = WRP_Format.OPRW20;
                    break;

                case 0x18:
                    format = WRP_Format.OPRW24;
                    readLZ = readLZO;
                    readLZ2 = readLZO;
                    break;

                default:
                    throw new Exception("unknown OPRW version");
            }
            #endregion

            // header is IDENTICAL
            texX = input.ReadUInt32();
            texY = input.ReadUInt32();
            gridX = input.ReadUInt32();
            gridY = input.ReadUInt32();
            gridSize = input.ReadSingle();


            //skip unknown 2 Arrays like TexPeaks
            pUnknownGrid1 = (uint)memStream.Position;
            // Each optional grid is a one-byte flag, followed by a compressed grid when the flag
            // is set; skipGridCompressed gives that grid's size, and the starting 1 counts the
            // flag byte. The next offset is reached by adding these sizes, not by reading the
            // stream position.
            uint unknownUIntSize = 1;
            if (input.ReadBoolean())
                unknownUIntSize += skipGridCompressed();

            pUnknownGrid2 = pUnknownGrid1 + unknownUIntSize;

            uint unknownUShortsSize = 1;
            if (input.ReadBoolean())
                unknownUShortsSize += skipGridCompressed();

            pPeaks = pUnknownGrid2 + unknownUShortsSize;

            // nTxt peaks of three floats follow the count, so the material indices start 12*nTxt+4
            // bytes after pPeaks; 10 peaks put them 124 bytes later.
            uint nTxt = input.ReadUInt32();
            //skip textures and matindices
            pMaterialIndices = pPeaks + 3 * 4 * nTxt + 4;//skip peaks and textures

            memStream.Position = pMaterialIndices;
            uint storedBytesMatIndices = 1;
            if (input.ReadBoolean())
                storedBytesMatIndices += skipGridCompressed();

            pPackedRandom = pMaterialIndices + storedBytesMatIndices;
            memStream.Position = pPackedRandom;
            // Version 0x18 sizes the first packed buffer by the height grid, while older versions
            // use the texture grid at 2 bytes per cell. Each readLZ2 result is added as the
            // block's length to reach the next offset.
            if (format == WRP_Format.OPRW24)
                pPackedBytes1 = pPackedRandom + readLZ2(gridX * gridY);
            else
                pPackedBytes1 = pPackedRandom + readLZ2(texX * texY * 2);
            // Elevation is gridX*gridY floats of 4 bytes each.
            pElevation = pPackedBytes1 + readLZ2(gridX * gridY);
            pMaterials = pElevation + readLZ2(gridX * gridY * 4);

            uint nMaterials = input.ReadUInt32();

            // Each material is a name followed by one byte, the same layout getMaterials reads.
            for (int i = 0; i < nMaterials; ++i)
            {
                while (input.ReadChar() != 0)
                    ;
                //material unknown
                memStream.Position += 1;
            }
            pModels = (uint)memStream.Position;

            #region skip objects
            //models
            uint modelSize = input.ReadUInt32();
            for (int i = 0; i < modelSize; ++i)
                while (input.ReadChar() != 0)
                    ;//skip model
            //end objects
            #endregion

            pClassedModels = (uint)memStream.Position;

            #region skip classed models  
            uint nClassedModels = input.ReadUInt32();
            for (int i = 0; i < nClassedModels; ++i)
            {
                //Models i dont know, but need skipping
                while (input.ReadChar() != 0)
                    ;
                while (input.ReadChar() != 0)
                    ;
                //unknown floats
                memStream.Position += 16;
            }
            #endregion

            #region unknown data after Objects and Models section
            pUnknownGrid3 = (uint)memStream.Position;

            uint unknownGrid3Size = 1;
            if (input.ReadBoolean())
                unknownGrid3Size += skipGridCompressed();

            //end unknown data after Objects and Models section
            #endregion

            sizeObjects = input.ReadUInt32();

            // The +4 covers the sizeObjects uint that is read between the two grids.
            pUnknownGrid4 = pUnknownGrid3 + unknownGrid3Size + 4;

            uint unknownGrid4Size = 1;
            if (input.ReadBoolean())
                unknownGrid4Size += skipGridCompressed();

            memStream.Position = pUnknownGrid4 + unknownGrid4Size;

            sizeMapInfo = input.ReadUInt32();

            pPackedBytes2 = (uint)memStream.Position;//data in LZO comp.

            pPackedBytes3 = pPackedBytes2 + readLZ2(texX * texY);
            readLZ2(gridX * gridY);

            maxObjectId = input.ReadUInt32();

            sizeRoadNets = input.ReadUInt32();

            pRoadNets = (uint)memStream.Position;
            // Road nets, objects and map infos lie back to back, so their offsets follow from the
            // stored sizes without being read.
            pObjects = pRoadNets + sizeRoadNets;
            pMapInfos = pObjects + sizeObjects;
            pFileEnd = pMapInfos + sizeMapInfo;
        }

        public override WRP_Elevation getElevation()
        {
            memStream.Position = pElevation;

            WRP_Elevation el = new WRP_Elevation();
            byte[] elev;
            readLZ(gridX * gridY * 4, out elev);

              // Every decompressed byte is also written, comma separated, to ElevationBytes.txt in
              // the working directory before parsing.
              System.IO.StreamWriter sr = new StreamWriter("ElevationBytes.txt");
              for (int i = 0; i < gridX * gridY * 4; ++i)
              {
                  sr.Write(elev[i] + ",");
              }
              sr.Close();
            BinaryReader reader = new BinaryReader(new MemoryStream(elev));

            el.floatArray = new float[gridY, gridX];
            for (int j = 0; j < gridX * gridY; j++)
            {
                // Values are in row-major order: with gridX 4, value j=6 goes to row 1, column 2.
                el.floatArray[j / gridX, j % gridX] = reader.ReadSingle();
            }
            return el;
        }

        public override float[,] getPeaks()
        {
            memStream.Position = pPeaks;
            uint nPeaks = input.ReadUInt32();
            float[,] peaks = new float[nPeaks, 3];
            for (int i = 0; i < nPeaks; ++i)
                for (int j = 0; j < 3; ++j)
                    peaks[i, j] = input.ReadSingle();
            return peaks;
        }

        public override ushort[,] getMaterialIndices()
        {
            memStream.Position = pMaterialIndices;
            ushort[,] matIndices = new ushort[texY, texX];
            // The grid stays all zeros unless the flag byte at pMaterialIndices is set; when it
            // is, the tree from createTree fills it.
            if (input.ReadBoolean())
            {
                //the root covers 8x4 cells, each further level 4x4 times more
                uint width = 8, height = 4;
                // The covered area grows 4 times in each direction per level until it reaches the
                // texture size; for 256x256 it goes 8x4, 32x16, 128x64 and then 512x256.
                while (width < texX || height < texY)
                {
                    width *= 4;
                    height *= 4;
                }
                fillMaterialIndices(matIndices, createTree(), 0, 0, width, height);
            }
            return matIndices;
        }

        /// <summary>
        /// Each level splits its area into a 4 by 4 grid of children, with child i at column i%4
        /// and row i/4. A child with children of its own recurses with a quarter of the size. A
        /// leaf fills its block, clipped to texX and texY.
        /// </summary>
        private void fillMaterialIndices(ushort[,] matIndices, TreeNode node, uint x, uint y, uint width, uint height)
        {
            width /= 4;
            height /= 4;
            for (uint i = 0; i < 16; ++i)
            {
                uint childX = x + i % 4 * width;
                uint childY = y + i / 4 * height;
                if (node.children[i].children != null)
                {
                    fillMaterialIndices(matIndices, node.children[i], childX, childY, width, height);
                    continue;
                }
                //a leaf holds 2x1 cells: low ushort for even x, high ushort for odd x
                for (uint row = childY; row < childY + height && row < texY; ++row)
                    for (uint col = childX; col < childX + width && col < texX; ++col)
                        matIndices[row, col] = (ushort)(node.children[i].value >> (int)(col % 2 * 16));
            }
        }

        public override string[] getMaterials()
        {
            memStream.Position = pMaterials;
            uint nMaterials = input.ReadUInt32();
            string[] materials = new string[nMaterials];
            for (int i = 0; i < nMaterials; ++i)
            {
                materials[i] = readAsciiz();
                //material unknown
                memStream.Position += 1;
            }
            return materials;
        }

        public override string[] getModels()
        {
            memStream.Position = pModels;
            uint nModels = input.ReadUInt32();
            string[] models = new string[nModels];
            for (int i = 0; i < nModels; ++i)
                models[i] = readAsciiz();
            return models;
        }

        public override WRP_Object[] getObjects()
        {
            string[] models = getModels();
            memStream.Position = pObjects;
            // Each object record is 60 bytes: the ID, a model index, 12 floats of matrix and a
            // trailing uint that is read and dropped.
            WRP_Object[] objects = new WRP_Object[sizeObjects / 60];
            for (int i = 0; i < objects.Length; ++i)
            {
                objects[i].ID = input.ReadUInt32();
                // The model index points into the list from getModels, which is read before the
                // seek because it moves the stream.
                objects[i].modelPath = models[input.ReadUInt32()];
                objects[i].matrix = new float[12];
                for (int j = 0; j < 12; ++j)
                    objects[i].matrix[j] = input.ReadSingle();
                input.ReadUInt32();
            }
            return objects;
        }
    }
}
