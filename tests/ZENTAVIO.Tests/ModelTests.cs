/*
 * Builds ODOL model files byte by byte with one LOD in version 40 and 48 layouts. It checks that
 * ODOL40 returns what was written and that converting to MLOD and reading it back keeps the faces,
 * UVs, tags and selection. It also checks the exact error messages for wrong signatures and
 * versions, and that RTM consumes its LZO-compressed frames to the end of its stream.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZENTAVIO.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// 86 points at 12 bytes each give 1032 bytes, just past the 1024 threshold. The UV arrays
        /// stay below it and are written raw.
        /// </summary>
        const int nPoints = 86; // 1032 bytes of points: compressed

        // one LOD: a triangle and a quad in one section (quadOnly: the section holds only the quad), texture, material, one UV set, a property and a selection
        static string WriteOdol(uint version, string signature = "ODOL", bool quadOnly = false)
        {
            // Version 48 has a longer header filler, writes a UV projection and short-packed UVs,
            // uses LZO instead of LZSS for the points, and has a shorter trailing filler.
            bool v48 = version == 48;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Chars(signature);
            w.Write(version);
            w.Write(1); w.Write(1f);
            w.Write(new byte[v48 ? 183 : 155]);
            w.Write((byte)0);
            w.Write(new byte[38]); w.Z(""); w.Z(""); w.Write(new byte[5]);
            w.Write(false);
            // The two zero ints are placeholders for the LOD start and end offsets, patched once
            // the file length is known.
            w.Write(0); w.Write(0); w.Write(true);
            // pLod is where the LOD data begins; the nine bytes before it are the two placeholders
            // and the bool.
            uint pLod = (uint)ms.Position;

            w.Write(0); w.Write(0); w.Write(0);
            w.Write(nPoints); w.Write(true); w.Write(0);
            w.Write(new byte[48]);
            w.Write(1); w.Z("tex.paa");
            w.Write(1); w.Z("mat.rvmat"); w.Write(0); w.Write(new byte[116]); w.Z(""); w.Write(new byte[8]); w.Write(0); w.Write(0);
            w.Write(0); w.Write(0);
            w.Write(2); w.Write(18); w.Write((ushort)0);
            // Each face is a vertex count byte followed by that many ushort point indices: a
            // triangle on points 0 to 2 and a quad on points 0 to 3.
            w.Write((byte)3); w.Write(Files.Bytes(new ushort[] { 0, 1, 2 }));
            w.Write((byte)4); w.Write(Files.Bytes(new ushort[] { 0, 1, 2, 3 }));
            // quadOnly writes 8 instead of 0 as the section's first value, so the triangle lies
            // outside the only section.
            w.Write(1); w.Write(quadOnly ? 8 : 0); w.Write(18); w.Write(new byte[12]); w.Write((short)0); w.Write(new byte[4]); w.Write((short)0); w.Write(new byte[14]);
            // The selection "sel" lists one face index, 1, which is the quad.
            w.Write(1); w.Z("sel"); w.Write(1); w.Write((ushort)1); w.Write(0); w.Write(false); w.Write(0);
            // Points 2 and 3 belong to the selection.
            w.Write(2); w.Write(Files.Bytes(new ushort[] { 2, 3 })); w.Write(0);
            w.Write(1); w.Z("class"); w.Z("house");
            w.Write(0);
            w.Write(new byte[17]);
            // u = 1 for even points, v = point % 3; packed: (short + 32767) / 65536 scaled by the projection (0, 0)-(2, 4)
            if (v48)
                w.Write(Files.Bytes(new float[] { 0, 0, 2, 4 }));
            w.Write(nPoints); w.Write(false);
            if (v48)
                w.Packed(Files.Bytes(Enumerable.Range(0, nPoints).SelectMany(i => new short[] { (short)(i % 2 == 0 ? 1 : -32767), (short)(i % 3 * 16384 - 32767) }).ToArray()), true);
            else
                w.Packed(Files.Bytes(Enumerable.Range(0, nPoints).SelectMany(i => new float[] { 1 - i % 2, i % 3 }).ToArray()), false);
            w.Write(1);
            // Point i is (i, i + 0.5, -i), so point 85 is (85, 85.5, -85).
            w.Write(nPoints); w.Packed(Files.Bytes(Enumerable.Range(0, nPoints).SelectMany(i => new float[] { i, i + 0.5f, -i }).ToArray()), v48);
            w.Write(nPoints); w.Write(true); w.Write(new byte[v48 ? 4 : 12]);
            w.Write(0); w.Write(0); w.Write(0);

            // The stream goes back to the two placeholders to write the LOD start and the total
            // file length.
            ms.Position = pLod - 9;
            w.Write(pLod); w.Write((uint)ms.Length);
            return Files.Save(ms, "model.p3d");
        }

        [Theory]
        [InlineData(40u)] // LZSS
        [InlineData(48u)] // LZO, packed UVs
        public void ODOL40GivesWhatWasWritten(uint version)
        {
            var odol = new ODOL40(WriteOdol(version));
            LOD_ODOL40 lod = Assert.Single(odol.getLods());

            float[,] points = odol.getPoints(lod);
            Assert.Equal(nPoints, points.GetLength(0));
            Assert.Equal(new[] { 85f, 85.5f, -85f }, new[] { points[85, 0], points[85, 1], points[85, 2] });
            ushort[][] polygons = odol.getPolygons(lod);
            Assert.Equal(new ushort[] { 0, 1, 2 }, polygons[0]);
            Assert.Equal(new ushort[] { 0, 1, 2, 3 }, polygons[1]);
            Assert.Equal(new[] { "tex.paa" }, odol.getTextures(lod));
            Assert.Equal(new[] { "mat.rvmat" }, odol.getMaterialNames(lod));
            Assert.Equal(new[,] { { "class", "house" } }, odol.getProperties(lod));
            NamedSelection selection = Assert.Single(odol.getNamedSelections(lod));
            Assert.Equal("sel", selection.name);
            Assert.Equal(new ushort[] { 1 }, selection.selFaces);
            Assert.Equal(new ushort[] { 2, 3 }, selection.selPoints);
            Section section = Assert.Single(odol.getSections(lod));
            Assert.Equal(new uint[] { 0, 1 }, section.faceIndices);
            Assert.Equal(0, section.textureIndex);
            Assert.Equal(0, section.materialIndex);
            float[,] uv = odol.getUV(lod, 0);
            // Points 0, 1 and 2 have the UVs (1, 0), (0, 1) and (1, 2).
            Assert.Equal(new[] { 1f, 0f, 0f, 1f, 1f, 2f }, new[] { uv[0, 0], uv[0, 1], uv[1, 0], uv[1, 1], uv[2, 0], uv[2, 1] });
        }

        [Theory]
        [InlineData(40u, false)]
        [InlineData(48u, false)]
        [InlineData(48u, true)] // the triangle is in no section: the quad is face 0
        public void ODOLConvertedToMLODReadsBack(uint version, bool quadOnly)
        {
            string output = Path.Combine(Files.NewFolder(), "mlod.p3d");
            // The MLOD constructor taking a path and an ODOL40 writes the converted file; the one
            // taking only a path reads it back.
            new MLOD(output, new ODOL40(WriteOdol(version, "ODOL", quadOnly)));

            // The LODs are read from a non-public field through reflection.
            var lod = Assert.Single((LOD_P3DM[])Files.Field(new MLOD(output), "p3dmLods"));

            Assert.Equal(1f, lod.lodType.resolution);
            Assert.Equal(nPoints, lod.points.Length);
            Assert.Equal(85.5f, lod.points[85].y);
            Assert.Equal(quadOnly ? 1 : 2, lod.faces.Length);
            Face quad = lod.faces[lod.faces.Length - 1];
            Assert.Equal(4u, quad.nVertices);
            // The MLOD face lists the quad's points in reverse order, 3, 2, 1, 0.
            Assert.Equal(new[] { 3, 2, 1, 0 }, quad.vertices.Select(v => v.pointIndex));
            Assert.Equal(new[] { 0f, 1f, 0f, 1f }, quad.vertices.Select(v => v.u));
            // The UVs follow that order: point 3 is (0, 0), point 2 is (1, 2), point 1 is (0, 1)
            // and point 0 is (1, 0).
            Assert.Equal(new[] { 0f, 2f, 1f, 0f }, quad.vertices.Select(v => v.v));
            Assert.Equal("tex.paa", quad.texture);
            Assert.Equal("mat.rvmat", quad.material);
            Assert.Equal(new[] { "#UVSet#", "#Property#", "sel", "#EndOfFile#" }, lod.tags.Select(t => t.tagName));
            if (!quadOnly)
                Assert.Equal(new float[,] { { 1, 2 }, { 0, 1 }, { 1, 0 } }, ((UVSet_Tag)lod.tags[0]).faceUVs[0]);
            Assert.Equal(new float[,] { { 0, 0 }, { 1, 2 }, { 0, 1 }, { 1, 0 } }, ((UVSet_Tag)lod.tags[0]).faceUVs[lod.faces.Length - 1]);
            var property = (Property_Tag)lod.tags[1];
            Assert.Equal(new[] { "class", "house" }, new[] { property.name, property.value });
            var selection = (NamedSelection_Tag)lod.tags[2];
            Assert.Equal(new[] { 2, 3 }, Enumerable.Range(0, nPoints).Where(i => selection.points[i]));
            // Face flags follow the MLOD face order; with quadOnly the triangle is dropped, so the
            // selected quad is face 0.
            Assert.Equal(quadOnly ? new[] { true } : new[] { false, true }, selection.faces);
        }

        [Fact]
        public void ODOLAndMLODRefuseWrongSignatureAndVersion()
        {
            Assert.Equal("ODOL signature expected.", Assert.Throws<Exception>(() => new ODOL40(WriteOdol(40, "MLOD"))).Message);
            Assert.Equal("Odol version is not supported", Assert.Throws<Exception>(() => new ODOL40(WriteOdol(41))).Message);
            string mlod = Path.Combine(Files.NewFolder(), "mlod.p3d");
            // Only the four signature bytes and the bytes after them change between this file and
            // the next, so the signature check and then the version check are reached in turn.
            File.WriteAllBytes(mlod, new byte[] { (byte)'O', (byte)'D', (byte)'O', (byte)'L', 1, 1, 0, 0 });
            Assert.Equal("MLOD signature expected.", Assert.Throws<Exception>(() => new MLOD(mlod)).Message);
            File.WriteAllBytes(mlod, new byte[] { (byte)'M', (byte)'L', (byte)'O', (byte)'D', 2, 1, 0, 0 });
            Assert.Equal("Unknown MLOD version", Assert.Throws<Exception>(() => new MLOD(mlod)).Message);
        }

        [Fact]
        public void RTMReadsItsLZOFramesAndRefusesAWrongSignature()
        {
            // The file has the given signature, 74 bone names and two frames. Each frame is 74 *
            // 14 = 1036 bytes, so every frame takes the LZO path.
            Func<string, string> write = signature =>
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                w.Chars(signature);
                w.Write(new byte[17]); w.Write(2); w.Write(new byte[8]);
                w.Write(74);
                for (int i = 0; i < 74; i++)
                    w.Z("bone" + i);
                w.Write(0);
                for (int frame = 0; frame < 2; frame++)
                {
                    w.Write(74); w.Packed(Enumerable.Range(0, 74 * 14).Select(i => (byte)(i * frame % 7)).ToArray(), true);
                }
                return Files.Save(ms, "anim.rtm");
            };

            var rtm = new RTM(write("BMTR"));
            var stream = (MemoryStream)Files.Field(rtm, "memStream");
            // A stream read to its exact end shows that each frame's returned byte count matched
            // its compressed length.
            Assert.Equal(stream.Length, stream.Position);
            Assert.Equal("BMTR signature expected.", Assert.Throws<Exception>(() => new RTM(write("RTMB"))).Message);
        }
    }
}
