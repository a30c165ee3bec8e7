/*
 * Reads a WVR terrain file in one of two layouts, chosen by its four-character signature. The
 * constructor parses the header and precomputes absolute offsets of the elevation grid, the
 * material index grid, the material names and the object list, walking the variable-length name
 * table when needed to find where objects begin. Each getter then seeks memStream to its own
 * offset and reads through input, so the getters can be called in any order and more than once.
 */
using System;
using System.Collections.Generic;

namespace ZENTAVIO
{
    public class WVR : WRP
    {
        public WVR(string file)
        {
            init(file);

            string wvr_id1 = "8WVR";
            string wvr_id2 = "4WVR";
            // Any signature other than the two accepted ones throws before the header is read.
            string id = new string(input.ReadChars(4));
            if (wvr_id1 == id)
                this.format = WRP_Format.WVR8;
            else if (wvr_id2 == id)
                this.format = WRP_Format.WVR4;
            else
                throw new System.Exception("WVR signature expected.");

            // read grid sizes
            if (this.format == WRP_Format.WVR8)
            {
                // The WVR8 header stores texture and grid dimensions separately, followed by the
                // cell size as a float.
                this.texX = input.ReadUInt32();
                this.texY = input.ReadUInt32();
                this.gridX = input.ReadUInt32();
                this.gridY = input.ReadUInt32();
                this.gridSize = input.ReadSingle();
            }
            else
            {
                // WVR4 has one pair of dimensions shared by both grids and no stored cell size, so
                // 50 is assumed.
                this.gridX = this.texX = input.ReadUInt32();
                this.gridY = this.texY = input.ReadUInt32();
                this.gridSize = 50.0f; // old style
            }

            // calculate offsets
            this.pElevation = (uint)this.memStream.Position;
            // Elevation cells take 4 bytes as floats in WVR8 and 2 bytes as ushorts in WVR4; a
            // 256x256 WVR4 grid takes 131072 bytes.
            uint elevSize = this.gridX * this.gridY * 4;
            if (this.format == WRP_Format.WVR4)
                elevSize = this.gridX * this.gridY * 2;
            this.pMaterialIndices = this.pElevation + elevSize;
            // Material indices are one ushort per texture cell, so the name table starts
            // texX*texY*2 bytes later.
            this.pMaterials = this.pMaterialIndices + (this.texX * this.texY * 2);
            if (this.format == WRP_Format.WVR4)
                this.pObjects = this.pMaterials + 512 * 32;
            else
            {
                memStream.Position = pMaterials;
                uint nMaterials = input.ReadUInt32();
                // pos counts bytes from pMaterials and starts at 4 to skip the count just read.
                uint pos = 4;
                for (int i = 0; i < nMaterials; i++)
                {
                    uint nBytes = input.ReadUInt32();
                    // Each entry is a length, the name and a trailing uint, except an empty first
                    // entry, which has only its length; names of 0 and 10 bytes give pos 4+4=8,
                    // then 8+18=26. This must stay in step with the WVR8 branch of getMaterials.
                    pos += nBytes + (i == 0 && nBytes == 0 ? 4u : 8u);
                    memStream.Position = pMaterials + pos;
                }
                // With zero materials no seek happens, and objects start right after the count, at
                // pMaterials+4.
                this.pObjects = (uint)memStream.Position;
            }
        }

        public override WRP_Elevation getElevation()
        {
            memStream.Position = this.pElevation;
            WRP_Elevation elevData = new WRP_Elevation();
            // Rows are read z outer, x inner, filling [z, x]; only the array matching the format
            // is allocated, and the other stays null.
            if (format == WRP_Format.WVR8)
            {
                elevData.floatArray = new float[this.gridY, this.gridX];
                for (uint z = 0; z < this.gridY; z++)
                    for (uint x = 0; x < this.gridX; x++)
                        elevData.floatArray[z, x] = input.ReadSingle();
            }
            else
            {
                elevData.ushortArray = new ushort[this.gridY, this.gridX];
                for (uint z = 0; z < this.gridY; z++)
                    for (uint x = 0; x < this.gridX; x++)
                        elevData.ushortArray[z, x] = input.ReadUInt16();
            }
            return elevData;
        }

        public override ushort[,] getMaterialIndices()
        {
            memStream.Position = this.pMaterialIndices;
            ushort[,] matIndices = new ushort[this.texY, this.texX];
            for (uint z = 0; z < this.texY; z++)
                for (uint x = 0; x < this.texX; x++)
                    matIndices[z, x] = input.ReadUInt16();
            return matIndices;
        }

        public override string[] getMaterials()
        {
            memStream.Position = this.pMaterials;
            if (format == WRP_Format.WVR4)
            {
                // Each slot is cut just after its .paa or .pac extension; Min picks the earlier
                // one when both occur, and Max picks the one present when only one does.
                List<string> materials = new List<string>(512);
                for (int i = 0; i < 512; i++)
                {

                    string mat = new string(input.ReadChars(32));
                    int pacIdx = mat.IndexOf(".pac");
                    int paaIdx = mat.IndexOf(".paa");
                    // For a slot holding "data\grass.paa" plus padding, .paa is at 10 and .pac at
                    // -1, so Max gives 10 and the name is the first 14 characters.
                    int rvmatIdx = Math.Min(paaIdx, pacIdx);
                    if (rvmatIdx == -1)
                        rvmatIdx = Math.Max(paaIdx, pacIdx);
                    if (rvmatIdx != -1) // normal case
                        materials.Add(mat.Substring(0, rvmatIdx + 4));
                    else
                        return materials.ToArray();
                }
                return materials.ToArray();
            }
            else
            {
                uint nMaterials = input.ReadUInt32();
                string[] materials = new string[nMaterials];
                for (int i = 0; i < nMaterials; i++)
                {
                    uint nBytes = input.ReadUInt32();
                    // An empty first name becomes the placeholder "{ Empty }" and has no trailing
                    // uint.
                    if (i == 0 && nBytes == 0)
                        materials[i] = "{ Empty }";
                    else
                    {
                        materials[i] = new string(input.ReadChars((int)nBytes));
                        // Every other name must be followed by a zero uint; a nonzero value
                        // throws.
                        if (input.ReadUInt32() != 0)
                            throw new Exception("Unexpected concatenated materials encountered!");
                    }
                }
                return materials;
            }
        }

        public override WRP_Object[] getObjects()
        {
            // Only a capacity hint; the loop below reads records until the stream ends, whatever
            // this count is.
            int nObjects = ((int)this.memStream.Length - (int)this.pObjects) / 72;

            List<WRP_Object> objects = new List<WRP_Object>(nObjects);

            memStream.Position = this.pObjects;
            while (memStream.Position < memStream.Length)
            {
                WRP_Object curObject = new WRP_Object();
                curObject.matrix = new float[12];
                // Each record starts with 12 matrix floats (48 bytes) and a uint ID, followed by
                // the model path.
                for (int i = 0; i < 12; i++)
                    curObject.matrix[i] = input.ReadSingle();
                curObject.ID = input.ReadUInt32();
                // WVR4 paths are a fixed 76 characters, while WVR8 paths carry a uint length
                // prefix.
                uint pathLen = 64 + 12;
                if (this.format == WRP_Format.WVR8)
                    pathLen = input.ReadUInt32();
                // Trailing NUL padding is trimmed from the path.
                curObject.modelPath = (new string(input.ReadChars((int)pathLen))).TrimEnd(new char[] { '\0' });

                objects.Add(curObject);
            }
            return objects.ToArray();
        }
    }
}
