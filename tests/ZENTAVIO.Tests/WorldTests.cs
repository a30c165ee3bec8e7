/*
 * Builds OPRW (versions 20 and 24) and 8WVR/4WVR world files byte by byte and opens them with
 * OPRW_ArmA and WVR. It then checks that elevation, material indices, materials, models, peaks and
 * objects come back as written. Each expected value in the tests is traced from a number the
 * writer puts in.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZENTAVIO.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Returns twelve floats, id*100+i. For example, id 2 gives 200 to 211, so the two objects'
        /// matrices differ.
        /// </summary>
        static float[] Matrix(int id)
        {
            return Enumerable.Range(0, 12).Select(i => id * 100f + i).ToArray();
        }

        // 8x8 land cells, 16x16 terrain grid: the elevation (1024 bytes) is compressed
        static string WriteOprw(uint version, string signature = "OPRW")
        {
            // Version 24 switches every Packed block to LZO and makes the first block 256 bytes
            // instead of 128.
            bool lzo = version == 24;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Chars(signature);
            w.Write(version);
            w.Write(8); w.Write(8); w.Write(16); w.Write(16); w.Write(50f);
            w.Write((byte)0); w.Write((byte)0);
            // Two peaks of three floats each, read back by getPeaks as {{1,2,3},{4,5,6}}.
            w.Write(2); w.Write(Files.Bytes(new float[] { 1, 2, 3, 4, 5, 6 }));
            // root 32x16 cells: child 0 (8x4 cells) a node of 2x1 leaves, child 4 a leaf for 8x4 cells
            w.Write((byte)1); w.Write((ushort)1); w.Write((ushort)0);
            // Leaf i packs index 2i in its low half and 2i+1 in its high half for its two cells.
            // Cell (y,x) of the first 8x4 block therefore gets 2*(y*4+x/2)+x%2; for y=1 and x=3
            // that is leaf 5, index 11.
            for (int i = 0; i < 16; i++)
                w.Write((uint)(2 * i | (2 * i + 1) << 16));
            // Of the other root children, only child 4 (rows 4 to 7, columns 0 to 7) lies in the
            // 8x8 land grid. Its leaf holds 8 and 9, so those rows alternate 8 and 9 along x.
            for (int i = 1; i < 16; i++)
                w.Write(i == 4 ? 0x00090008u : 0xFFFFFFFFu);
            w.Packed(new byte[lzo ? 256 : 128], lzo);
            w.Packed(new byte[256], lzo);
            // Elevation is 256 floats, i+0.5, in row order. So [1,2] is 16+2+0.5 = 18.5 and
            // [15,15] is 255.5.
            w.Packed(Files.Bytes(Enumerable.Range(0, 256).Select(i => i + 0.5f).ToArray()), lzo);
            w.Write(2); w.Z(""); w.Write((byte)0); w.Z("data\\grass.rvmat"); w.Write((byte)0);
            w.Write(2); w.Z("ca\\house.p3d"); w.Z("ca\\tree.p3d");
            w.Write(0);
            w.Write((byte)0);
            w.Write(120);
            w.Write((byte)0);
            w.Write(0);
            w.Packed(new byte[64], lzo);
            w.Packed(new byte[256], lzo);
            w.Write(2); w.Write(0);
            for (int id = 1; id <= 2; id++)
            {
                // Object 1 uses model index 1 (tree) and object 2 uses index 0 (house), which is
                // why objects[0] resolves to tree.p3d.
                w.Write(id); w.Write(2 - id); w.Write(Files.Bytes(Matrix(id))); w.Write(2);
            }
            return Files.Save(ms, "world.wrp");
        }

        [Theory]
        [InlineData(20u)] // LZSS
        [InlineData(24u)] // LZO
        public void OPRWArmAGivesWhatWasWritten(uint version)
        {
            var world = new OPRW_ArmA(WriteOprw(version));

            float[,] elevation = world.getElevation().floatArray;
            Assert.Equal(new[] { 16, 16 }, new[] { elevation.GetLength(0), elevation.GetLength(1) });
            Assert.Equal(0.5f, elevation[0, 0]);
            Assert.Equal(18.5f, elevation[1, 2]);
            Assert.Equal(255.5f, elevation[15, 15]);

            ushort[,] indices = world.getMaterialIndices();
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    Assert.Equal(y < 4 ? 2 * (y * 4 + x / 2) + x % 2 : 8 + x % 2, indices[y, x]);

            Assert.Equal(new[] { "", "data\\grass.rvmat" }, world.getMaterials());
            Assert.Equal(new[] { "ca\\house.p3d", "ca\\tree.p3d" }, world.getModels());
            Assert.Equal(new float[,] { { 1, 2, 3 }, { 4, 5, 6 } }, world.getPeaks());
            WRP_Object[] objects = world.getObjects();
            Assert.Equal(2, objects.Length);
            Assert.Equal(2u, objects[1].ID);
            Assert.Equal("ca\\tree.p3d", objects[0].modelPath);
            Assert.Equal("ca\\house.p3d", objects[1].modelPath);
            Assert.Equal(Matrix(2), objects[1].matrix);
        }

        [Fact]
        public void OPRWArmARefusesWrongSignatureAndVersion()
        {
            Assert.Equal("OPRW signature expected.", Assert.Throws<Exception>(() => new OPRW_ArmA(WriteOprw(20, "8WVR"))).Message);
            Assert.Equal("unknown OPRW version", Assert.Throws<Exception>(() => new OPRW_ArmA(WriteOprw(21))).Message);
        }

        // 4x4 cells; 8WVR: 8x4 texture grid, float elevation, counted materials (allNamed: the first is not empty), named objects; 4WVR: ushort elevation, 512 materials, 76-byte names
        static string WriteWvr(bool wvr8, bool allNamed)
        {
            int texX = wvr8 ? 8 : 4;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Chars(wvr8 ? "8WVR" : "4WVR");
            // The texture grid is texX wide and 4 high. 8WVR adds a 4x4 terrain size and a float
            // before its float elevation.
            w.Write(texX); w.Write(4);
            if (wvr8)
            {
                w.Write(4); w.Write(4); w.Write(50f);
                // Elevation value i*2 in row order: [3,3] is 15*2 = 30 and [1,2] is 6*2 = 12 in
                // both versions.
                w.Write(Files.Bytes(Enumerable.Range(0, 16).Select(i => i * 2f).ToArray()));
            }
            else
                w.Write(Files.Bytes(Enumerable.Range(0, 16).Select(i => (ushort)(i * 2)).ToArray()));
            // Texture index i in row order, so [2,1] reads back as 2*texX+1.
            w.Write(Files.Bytes(Enumerable.Range(0, texX * 4).Select(i => (ushort)i).ToArray()));
            if (wvr8)
            {
                // With allNamed, the first material is a 12-char length-prefixed name followed by
                // a zero int. Otherwise it is a lone zero length, expected back as { Empty }. The
                // second material is 11 chars followed by a zero int.
                w.Write(2);
                if (allNamed)
                {
                    w.Write(12); w.Chars("data\\sea.pac");
                }
                w.Write(0); w.Write(11); w.Chars("data\\tx.pac"); w.Write(0);
            }
            else
            {
                w.Chars("data\\sea.pac".PadRight(32, '\0'));
                // 4WVR has 512 fixed 32-byte names. Without allNamed only the first of the 511
                // after sea.pac is filled, and the test expects the empty names to be missing from
                // getMaterials.
                for (int i = 0; i < 511; i++)
                    w.Chars((i == 0 || allNamed ? "data\\tx.pac" : "").PadRight(32, '\0'));
            }
            for (int id = 1; id <= 2; id++)
            {
                w.Write(Files.Bytes(Matrix(id)));
                w.Write(id);
                string model = "data\\obj" + id + ".p3d";
                if (wvr8)
                {
                    // 8WVR prefixes the model path with its length; 4WVR pads it to 76 bytes.
                    w.Write(model.Length); w.Chars(model);
                }
                else
                    w.Chars(model.PadRight(76, '\0'));
            }
            return Files.Save(ms, "world.wrp");
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        [InlineData(false, true)]
        public void WVRGivesWhatWasWritten(bool wvr8, bool allNamed)
        {
            var world = new WVR(WriteWvr(wvr8, allNamed));

            WRP_Elevation elevation = world.getElevation();
            // The ushort elevation is divided by 1f so both versions compare against the same
            // float.
            Assert.Equal(30f, wvr8 ? elevation.floatArray[3, 3] : elevation.ushortArray[3, 3] / 1f);
            Assert.Equal(12f, wvr8 ? elevation.floatArray[1, 2] : elevation.ushortArray[1, 2] / 1f);
            ushort[,] indices = world.getMaterialIndices();
            int texX = wvr8 ? 8 : 4;
            Assert.Equal(new[] { 4, texX }, new[] { indices.GetLength(0), indices.GetLength(1) });
            Assert.Equal(2 * texX + 1, indices[2, 1]);
            Assert.Equal(wvr8 ? new[] { allNamed ? "data\\sea.pac" : "{ Empty }", "data\\tx.pac" } : new[] { "data\\sea.pac" }.Concat(Enumerable.Repeat("data\\tx.pac", allNamed ? 511 : 1)), world.getMaterials());
            WRP_Object[] objects = world.getObjects();
            Assert.Equal(2, objects.Length);
            Assert.Equal(2u, objects[1].ID);
            Assert.Equal("data\\obj2.p3d", objects[1].modelPath);
            Assert.Equal(Matrix(2), objects[1].matrix);
        }
    }
}
