/*
 * Loads a game asset file completely into one in-memory buffer and then parses it, or rewrites
 * parts of it in place. A reader and a writer share that buffer, so every read or write happens at
 * the same stream Position. ZENTAVIO_File supplies the buffer, string helpers, LZSS/LZO decoding
 * through a Decoder, and LZO compression through a native library. Subclasses call init first,
 * then walk their headers and record byte offsets into the buffer. PAA uses those offsets to
 * recompress or decompress its mipmaps and to decode one into a Bitmap, and MLOD reads P3DM LODs
 * or writes a new file built from ODOL40 LODs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZENTAVIO
{
	public abstract class ZENTAVIO_File
	{
		/// <summary>
		/// input and output both wrap memStream, so a write overwrites bytes at whatever Position
		/// the last read left behind.
		/// </summary>
		protected BinaryReader input;
		protected BinaryWriter output;
		protected Decoder decoder;
		protected MemoryStream memStream;
		/// <summary>
		/// Logical length of the file; writeToFile saves only the first pFileEnd bytes of the
		/// buffer, even when the buffer holds more.
		/// </summary>
		protected uint pFileEnd;
		protected delegate uint DecodeFunc(uint sizeOut, out byte[] decoded);
		protected DecodeFunc readLZ;
		/// <summary>
		/// init points both readLZ and readLZ2 at the LZSS overloads.
		/// </summary>
		protected delegate uint DecodeFunc2(uint sizeOut);
		protected DecodeFunc2 readLZ2;
		/// <summary>
		/// Native LZO compressor called by writeLZO and compressLZO; a nonzero return from it is
		/// treated as failure.
		/// </summary>
		[DllImport(@"lzo2.dll", EntryPoint = "lzo1x_999_compress")]
		private unsafe static extern int lzo1x_999_compress(byte* src, uint src_len, byte* dst, out uint dst_len, void* wrkmem);


		/// <summary>
		/// Must run before any parsing, because it creates the reader, the writer and the decoder
		/// that every other method uses.
		/// </summary>
		public void init(string file)
		{
			byte[] b = File.ReadAllBytes(file);
			// The stream is built with a capacity and then written to, rather than wrapping the
			// array directly. This keeps it expandable and lets GetBuffer return the backing
			// array, which the LZO readers need.
			this.memStream = new MemoryStream(b.Length);
			this.memStream.Write(b, 0, b.Length);
			this.memStream.Position = 0;
			input = new BinaryReader(memStream);
			output = new BinaryWriter(memStream);
			decoder = new Decoder(input);
			readLZ = readLZSS;
			readLZ2 = readLZSS;
		}

		/// <summary>
		/// Reads characters until a zero character and returns them without the terminator. Running
		/// off the end of the stream throws EndOfStreamException.
		/// </summary>
		protected string readAsciiz()
		{
			string res = "";
			char c;
			while ((c = input.ReadChar()) != 0)
				res += c;
			return res;
		}

		/// <summary>
		/// Writes the text followed by zero characters up to len in total; for example "abc" with
		/// len 64 gives 3 characters and 61 zeros.
		/// </summary>
		protected void writeAscii(string text, uint len)
		{
			output.Write(text.ToCharArray());
			uint padding = (uint)(len - text.Length);
			for (int i = 0; i < padding; i++)
				output.Write('\0');
		}

		protected void writeAsciiz(string text)
		{
			output.Write(text.ToCharArray());
			output.Write('\0');
		}

		/// <summary>
		/// Discards the decoded bytes and returns only the value from Decoder.readLZSS.
		/// </summary>
		protected uint readLZSS(uint sizeOut)
		{
			byte[] tmp;
			return this.decoder.readLZSS(sizeOut, out tmp);
		}
		protected uint readLZSS(uint sizeOut, out byte[] outBuf)
		{
			return this.decoder.readLZSS(sizeOut, out outBuf);
		}

		/// <summary>
		/// The decoder works on the raw backing array starting at the current Position and returns
		/// how many compressed bytes it consumed. Advancing Position by that amount leaves the
		/// stream just past the compressed block. The return value is that consumed count, not
		/// sizeOut.
		/// </summary>
		protected uint readLZO(uint sizeOut)
		{
			byte[] tmp;
			uint pos = this.decoder.readLZO(this.memStream.GetBuffer(), out tmp, sizeOut, (ulong)this.memStream.Position);
			this.memStream.Position += pos;

			return pos;
		}

		protected uint readLZO(uint sizeOut, out byte[] outBuf)
		{
			uint pos = this.decoder.readLZO(this.memStream.GetBuffer(), out outBuf, sizeOut, (ulong)this.memStream.Position);
			this.memStream.Position += pos;

			return pos;
		}

		/// <summary>
		/// Decodes sizeOut bytes and reads them back as sizeOut/4 floats. For example, sizeOut 14
		/// gives 3 floats, and the 2 remaining bytes are ignored.
		/// </summary>
		protected uint readLZO(uint sizeOut, out float[] outBuf)
		{
			byte[] keep;
			uint pos = this.decoder.readLZO(this.memStream.GetBuffer(), out keep, sizeOut, (ulong)this.memStream.Position);
			this.memStream.Position += pos;
			BinaryReader r = new BinaryReader(new MemoryStream(keep));
			outBuf = new float[sizeOut / 4];
			for (int i = 0; i < sizeOut / 4; i++)
				outBuf[i] = r.ReadSingle();
			r.Close();

			return pos;
		}

		/// <summary>
		/// A grid node starts with a 16-bit mask, read from the lowest bit up. A set bit means a
		/// nested grid follows, which is skipped recursively; a clear bit means a 4-byte leaf. The
		/// method returns the total bytes spanned. For example, mask 0x0001 spans 2 bytes for the
		/// mask, plus the first child, plus 15×4 = 60.
		/// </summary>
		protected uint skipGridCompressed()
		{
			long pos = input.BaseStream.Position;
			ushort subdiv = input.ReadUInt16();
			for (int i = 0; i < 16; i++, subdiv >>= 1)
			{
				if ((subdiv & 1) == 1)
					skipGridCompressed();
				else
					input.BaseStream.Position += 4;
			}

			return (uint)(input.BaseStream.Position - pos);
		}

		/// <summary>
		/// Same layout as skipGridCompressed, but it builds a tree instead of skipping. Inner nodes
		/// get value 0 and 16 children, and leaves carry the 4-byte value read from the stream.
		/// </summary>
		protected TreeNode createTree()
		{
			ushort subdiv = input.ReadUInt16();
			TreeNode node = new TreeNode();
			node.children = new TreeNode[16];
			node.value = 0;
			for (int i = 0; i < 16; i++, subdiv >>= 1)
			{
				if ((subdiv & 1) == 1)
					node.children[i] = createTree();
				else
					node.children[i] = new TreeNode { value = input.ReadUInt32() };
			}

			return node;
		}

		/// <summary>
		/// Saves the current Position and restores it afterwards, so callers can keep parsing after
		/// a save.
		/// </summary>
		public void writeToFile(string file)
		{
			long previousPos = this.memStream.Position;
			this.memStream.Position = 0;

			byte[] output = new byte[this.pFileEnd];
			this.memStream.Read(output, 0, (int)this.pFileEnd);
			File.WriteAllBytes(file, output);

			this.memStream.Position = previousPos;
		}

		/// <summary>
		/// The output buffer is sized as the input length plus one sixteenth, plus 67 bytes, to
		/// leave room for data that does not shrink. The compressed bytes are written at the
		/// current output Position, and their count is returned.
		/// </summary>
		protected unsafe uint writeLZO(byte[] src)
		{
			byte[] tmp = new byte[src.Length + src.Length / 16 + 64 + 3];
			byte[] wrkmem = new byte[14 * 16384 * 2];
			uint dst_len;
			fixed (byte* srcP = &src[0], tmpP = &tmp[0], wrkmemP = &wrkmem[0])
				if (lzo1x_999_compress(srcP, (uint)src.Length, tmpP, out dst_len, wrkmemP) != 0)
					throw new Exception("LZO compression failed");

			output.Write(tmp, 0, (int)dst_len);

			return dst_len;
		}

		/// <summary>
		/// Same as writeLZO, but leaves the result in dst. Only the first returned number of bytes
		/// in dst are meaningful.
		/// </summary>
		protected unsafe uint compressLZO(byte[] src, out byte[] dst)
		{
			dst = new byte[src.Length + src.Length / 16 + 64 + 3];
			byte[] wrkmem = new byte[14 * 16384 * 2];
			uint dst_len;
			fixed (byte* srcP = &src[0], dstP = &dst[0], wrkmemP = &wrkmem[0])
				if (lzo1x_999_compress(srcP, (uint)src.Length, dstP, out dst_len, wrkmemP) != 0)
					throw new Exception("LZO compression failed");

			return dst_len;
		}
	}

	public class raP : ZENTAVIO_File
	{
	}

	public class PAA : ZENTAVIO_File
	{
		/// <summary>
		/// Read from the first ushort of the file; it selects the bytes-per-pixel rule and the DXT
		/// variant used below.
		/// </summary>
		private PAAType paaType;
		/// <summary>
		/// Offset of the offset tag's 12-byte header: an 8-character signature plus a 4-byte
		/// length.
		/// </summary>
		private uint pOffsTag;
		public PAAType getPAAType() { return paaType; }
		/// <summary>
		/// Absolute offsets of the mipmap headers, at most 16, in the order they appear in the
		/// offset tag.
		/// </summary>
		private List<uint> pMipMaps = new List<uint>();

		/// <summary>
		/// Tagged entries follow the type field, and a zero ushort ends the list. Each loop test
		/// reads two bytes, and the body steps back 2 so the signature is read whole. Tags other
		/// than the offset tag are skipped by their length.
		/// </summary>
		public PAA(string file)
		{
			init(file);
			paaType = (PAAType)this.input.ReadUInt16();
			string signature;
			uint length;
			while (input.ReadUInt16() != 0)
			{
				this.memStream.Position -= 2;
				signature = new string(this.input.ReadChars(8));
				length = this.input.ReadUInt32();
				if (signature == "GGATSFFO")
				{
					// Current Position minus 12 points back at the start of this tag's signature,
					// which updateOffsTag uses to rewrite the table.
					this.pOffsTag = (uint)this.memStream.Position - 12;
					for (int i = 0; i < 16; i++)
					{
						uint offset = this.input.ReadUInt32();
						if (offset == 0)
							break;
						pMipMaps.Add(offset);
					}
				}
				else
					this.memStream.Position += length;
			}
			// With no offsets recorded, this index is -1 and throws. The last mipmap has a 7-byte
			// header: 2 bytes width, 2 bytes height, then a 3-byte little-endian length. A 6-byte
			// trailer follows it. For example, an offset of 1000 and a length of 32 give a
			// pFileEnd of 1000 + 7 + 32 + 6 = 1045.
			this.memStream.Position = pMipMaps[pMipMaps.Count - 1];
			this.memStream.Position += 4;
			uint eofOffset = input.ReadByte() + ((uint)input.ReadByte() << 8) + ((uint)input.ReadByte() << 16);
			this.pFileEnd = pMipMaps[pMipMaps.Count - 1] + 7 + eofOffset + 6;
		}

		/// <summary>
		/// Writes all 16 slots, filling unused ones with zero, which matches the constructor
		/// stopping at the first zero.
		/// </summary>
		private void updateOffsTag()
		{
			this.memStream.Position = pOffsTag + 12;
			for (int i = 0; i < 16; i++)
				if (i < pMipMaps.Count)
					this.output.Write(pMipMaps[i]);
				else
					this.output.Write(0);
		}

		/// <summary>
		/// Rebuilds every mipmap in a separate stream, because writing in place would overwrite
		/// data that has not been read yet. Returns false without changes if the first mipmap
		/// already has the 0x8000 LZO flag in its width.
		/// </summary>
		public bool compress()
		{
			byte[] src;
			bool isLZO = false;
			MemoryStream mipmapStream = new MemoryStream((int)this.pFileEnd);
			this.memStream.Position = pMipMaps[0];
			for (int i = 0; i < this.pMipMaps.Count; i++)
			{
				uint width = this.input.ReadUInt16();
				isLZO = false;
				if ((width & 0x8000) != 0)
				{
					width -= 0x8000;
					isLZO = true;
				}
				if (isLZO && i == 0)
					return false;
				uint height = this.input.ReadUInt16();
				// Skips the stored 3-byte length; the size is derived from the dimensions instead.
				this.memStream.Position += 3;
				// One byte per pixel, halved for DXT1. For example, 256×256 DXT1 gives 32768
				// bytes, which reaches 0x8000 and is compressed; 128×128 DXT1 gives 8192 bytes and
				// is stored raw.
				uint lenData = width * height;
				if (this.paaType == PAAType.DXT1_COMPRESSED)
					lenData /= 2;
				src = input.ReadBytes((int)lenData);
				byte[] dst;
				uint length = lenData;
				if (lenData < 0x8000)
					dst = src;
				else
					LZO.LZO.lzo1x_999_compress(src, (uint)src.Length, out dst, out length);

				// The rebuilt block is written back starting at the first mipmap's offset, so each
				// new offset is that start plus the bytes written so far.
				this.pMipMaps[i] = pMipMaps[0] + (uint)mipmapStream.Position;
				if (lenData < 0x8000)
				{
					mipmapStream.WriteByte((byte)width);
					mipmapStream.WriteByte((byte)(width >> 8));
				}
				else
				{
					mipmapStream.WriteByte((byte)(width + 0x8000));
					mipmapStream.WriteByte((byte)((width + 0x8000) >> 8));
				}
				mipmapStream.WriteByte((byte)height);
				mipmapStream.WriteByte((byte)(height >> 8));
				mipmapStream.WriteByte((byte)(length & 0xFF));
				mipmapStream.WriteByte((byte)((length >> 8) & 0xFF));
				mipmapStream.WriteByte((byte)((length >> 16) & 0xFF));
				mipmapStream.Write(dst, 0, (int)length);
			}
			// Six zero bytes form the trailer that the constructor's +6 accounts for.
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			this.pFileEnd = pMipMaps[0] + (uint)mipmapStream.Position;

			// Writing may run past the old file end; the MemoryStream grows, and pFileEnd already
			// marks the new end.
			this.memStream.Position = pMipMaps[0];
			this.output.Write(mipmapStream.GetBuffer(), 0, (int)mipmapStream.Position);
			mipmapStream.Close();
			this.updateOffsTag();

			return true;
		}

		/// <summary>
		/// Inverse of compress, and buffered for the same reason. Returns false if the first mipmap
		/// is not LZO-flagged. Each mipmap is rewritten with its flag cleared and its raw data.
		/// </summary>
		public bool decompress()
		{
			byte[] src;
			bool isLZO;
			MemoryStream mipmapStream = new MemoryStream();
			this.memStream.Position = pMipMaps[0];
			for (int i = 0; i < this.pMipMaps.Count; i++)
			{
				uint width = this.input.ReadUInt16();
				isLZO = false;
				if ((width & 0x8000) != 0)
				{
					width -= 0x8000;
					isLZO = true;
				}
				if (!isLZO && i == 0)
					return false;
				uint height = this.input.ReadUInt16();
				this.memStream.Position += 3;
				uint lenData = width * height;
				if (this.paaType == PAAType.DXT1_COMPRESSED)
					lenData /= 2;
				if (isLZO)
					readLZO(lenData, out src);
				else
					src = input.ReadBytes((int)lenData);

				mipmapStream.WriteByte((byte)width);
				mipmapStream.WriteByte((byte)(width >> 8));

				mipmapStream.WriteByte((byte)height);
				mipmapStream.WriteByte((byte)(height >> 8));
				mipmapStream.WriteByte((byte)(lenData & 0xFF));
				mipmapStream.WriteByte((byte)((lenData >> 8) & 0xFF));
				mipmapStream.WriteByte((byte)((lenData >> 16) & 0xFF));
				mipmapStream.Write(src, 0, src.Length);

				// Each following offset is the current one plus the 7-byte header plus the data.
				// For the last mipmap, 2 + 7 + 4 = 13 covers the header and the 6-byte trailer;
				// for example, offset 100 and 4096 bytes give 4209.
				if (i + 1 < this.pMipMaps.Count)
					this.pMipMaps[i + 1] = pMipMaps[i] + lenData + 7;
				else
					pFileEnd = pMipMaps[i] + lenData + 2 + 7 + 4;
			}
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			mipmapStream.WriteByte(0);
			
			this.memStream.Position = this.pMipMaps[0];
			this.output.Write(mipmapStream.GetBuffer(), 0, (int)mipmapStream.Position);
			mipmapStream.Close();
			this.updateOffsTag();

			return true;
		}

		/// <summary>
		/// Decodes only the mipmap at the first offset, inflating it if it is LZO-flagged. Returns
		/// null for any type other than DXT1, DXT3 or DXT5; the last argument tells DXTReader which
		/// variant to use.
		/// </summary>
		public Bitmap getBitmap()
		{
			this.memStream.Position = this.pMipMaps[0];
			uint width = this.input.ReadUInt16();
			bool isLZO = false;
			if ((width & 0x8000) != 0)
			{
				width -= 0x8000;
				isLZO = true;
			}
			uint height = this.input.ReadUInt16();
			this.memStream.Position += 3;
			uint lenData = width * height;
			if (this.paaType == PAAType.DXT1_COMPRESSED)
				lenData /= 2;
			byte[] src;
			if (isLZO)
				readLZO(lenData, out src);
			else
				src = input.ReadBytes((int)lenData);
			switch (this.paaType)
			{
				case PAAType.DXT1_COMPRESSED:
					return DXTReader.createBitmap(src, width, height, 1);
				case PAAType.DXT3_COMPRESSED:
					return DXTReader.createBitmap(src, width, height, 3);
				case PAAType.DXT5_COMPRESSED:
					return DXTReader.createBitmap(src, width, height, 5);
				default:
					return null;
			}
		}
	}

	public class Config
	{
		private ConfigEntry[] entries;
		private string[] enumNames;
		private int[] enumValues;
	}

	public class raP_Integer : raP_Value
	{
		public int value;
	}

	public abstract class P3D : ZENTAVIO_File
	{
		protected P3D_Format format;
	}

	public class raP_Entry
	{
		public ConfigEntryType entryType;
	}

	public class raP_Class : raP_Entry
	{
		public string className;
		public string inheritedFrom;
		public raP_Entry[] entries;
		public raP_Class nextClass;
	}

	public abstract class WRP : ZENTAVIO_File
	{
		protected WRP_Format format;
		/// <summary>
		/// Defaults for a 256×256 grid with cell size 50 and a 256×256 texture grid. The p-fields
		/// hold buffer offsets that subclasses set.
		/// </summary>
		protected uint gridX = 256;
		protected uint gridY = 256;
		protected float gridSize = 50;
		protected uint texX = 256;
		protected uint texY = 256;
		protected uint pElevation;
		protected uint pMaterials;
		protected uint pMaterialIndices;
		protected uint pObjects;
		public abstract WRP_Elevation getElevation();
		public abstract ushort[,] getMaterialIndices();
		public abstract string[] getMaterials();
		public abstract WRP_Object[] getObjects();
	}

	public abstract class OPRW : WRP
	{
		protected uint pModels;
		protected uint pPeaks;
		public abstract string[] getModels();
		public abstract float[,] getPeaks();
	}

	public class ConfigEntry
	{
		public ConfigEntryType entryType;
	}

	public class RTM : ZENTAVIO_File
	{
		private uint pFrames;
		private uint pBones;

		/// <summary>
		/// Checks the 4-character signature, then skips fixed-size fields around the frame count.
		/// It records pBones at the bone count and skips that many zero-terminated names and 4
		/// bytes per selection, which is where pFrames is recorded.
		/// </summary>
		public RTM(string file)
		{
			init(file);
			string signature = "BMTR";
			string fileSignature = new string(input.ReadChars(4));
			if (signature != fileSignature) throw new Exception("BMTR signature expected.");

			this.memStream.Position += 17;
			uint nFrames = input.ReadUInt32();
			this.memStream.Position += 8;
			this.pBones = (uint)this.memStream.Position;
			uint nBones = input.ReadUInt32();
			for (int i = 0; i < nBones; i++)
				this.readAsciiz();
			uint nSelections = input.ReadUInt32();
			this.memStream.Position += 4 * nSelections;
			this.pFrames = (uint)this.memStream.Position;

			// Each frame holds a bone count and an LZO block of 14 bytes per bone. The decoded
			// bytes are discarded, so this loop only advances the stream past all frames.
			for (int i = 0; i < nFrames; i++)
			{
				nBones = input.ReadUInt32();
				byte[] keep;
				this.readLZO(nBones * 14, out keep);
			}
		}
	}

	public class raP_Attribute : raP_Entry
	{
		public string attributeName;
		public raP_Value value;
	}

	public class MLOD : P3D
	{
		uint nLODs;
		LOD_P3DM[] p3dmLods;
		LOD_SP3X[] sp3xLods;

		/// <summary>
		/// Each LOD starts with a 4-character signature. Only "P3DM" is parsed; any other signature
		/// leaves its slot in p3dmLods null.
		/// </summary>
		public MLOD(string file)
		{
			init(file);
			string signature = "MLOD";
			string fileSignature = new string(input.ReadChars(4));
			if (signature != fileSignature) throw new Exception("MLOD signature expected.");

			// Major Version
			if (input.ReadUInt32() != 0x101) throw new Exception("Unknown MLOD version");

			// Read P3DM LODs
			this.nLODs = this.input.ReadUInt32();
			this.p3dmLods = new LOD_P3DM[nLODs];
			for (int i = 0; i < nLODs; i++)
			{
				signature = new string(input.ReadChars(4));

				if (signature == "P3DM")
					p3dmLods[i] = this.readLod();
			}
		}

		/// <summary>
		/// Builds a file from ODOL40 data and writes it straight to disk. It does not call init, so
		/// only output is usable here.
		/// </summary>
		public MLOD(string file, ODOL40 odol)
		{
			this.memStream = new MemoryStream();
			this.output = new BinaryWriter(this.memStream);
			this.output.Write("MLOD".ToCharArray());
			this.output.Write(0x101);
			LOD_ODOL40[] odols = odol.getLods();
			LOD_P3DM[] p3dms = new LOD_P3DM[odols.Length];
			for (int i = 0; i < odols.Length; i++)
				p3dms[i] = odol.convertToLOD_P3DM(odols[i]);
			this.output.Write(odols.Length);
			for (int i = 0; i < p3dms.Length; i++)
				writeLod(p3dms[i]);
			// GetBuffer can return more capacity than was written, so the array is trimmed to
			// Position before saving.
			byte[] result = this.memStream.GetBuffer();
			Array.Resize(ref result, (int)this.memStream.Position);
			File.WriteAllBytes(file, result);
		}

		/// <summary>
		/// Writes the layout that readLod reads: version values 28 and 256, three counts, then a
		/// reserved zero. Points take 16 bytes each, normals 12 bytes, and every face has four
		/// 16-byte vertex slots.
		/// </summary>
		private void writeLod(LOD_P3DM p3dm)
		{
			output.Write("P3DM".ToCharArray());
			output.Write(28);
			output.Write(256);

			output.Write(p3dm.nPoints);
			output.Write(p3dm.nNormals);
			output.Write(p3dm.nFaces);
			output.Write(0);

			Point[] points = p3dm.points;
			for (int i = 0; i < p3dm.nPoints; i++)
			{
				output.Write(points[i].x);
				output.Write(points[i].y);
				output.Write(points[i].z);
				output.Write(points[i].pointFlags);
			}

			Normal[] normals = p3dm.normals;
			for (int i = 0; i < p3dm.nNormals; i++)
			{
				output.Write(normals[i].x);
				output.Write(normals[i].y);
				output.Write(normals[i].z);
			}

			Face[] faces = p3dm.faces;
			for (int i = 0; i < p3dm.nFaces; i++)
			{
				output.Write(faces[i].nVertices);

				Vertex[] verts = faces[i].vertices;
				for (int j = 0; j < 4; j++)
				{
					// A face given only three vertices gets its fourth slot zero-filled, so every
					// face keeps the same size.
					if (verts.Length == 3 && j == 3)
					{
						output.Write(0);
						output.Write(0);
						output.Write(0);
						output.Write(0);
					}
					else
					{
						output.Write(verts[j].pointIndex);
						output.Write(verts[j].normalIndex);
						output.Write(verts[j].u);
						output.Write(verts[j].v);
					}
				}
				output.Write(faces[i].faceFlags);
				writeAsciiz(faces[i].texture);
				writeAsciiz(faces[i].material);
			}

			output.Write("TAGG".ToCharArray());

			P3D_Tag[] tags = p3dm.tags.ToArray();
			for (int i = 0; i < tags.Length; i++)
			{
				// Each tag is preceded by a true flag byte, matching the boolean readTag checks
				// first.
				output.Write(true);
				writeAsciiz(tags[i].tagName);
				output.Write(tags[i].nBytes);

				if (tags[i].tagName == "#UVSet#")
				{
					output.Write(((UVSet_Tag)(p3dm.tags[i])).UVSetNr);

					for (int j = 0; j < p3dm.nFaces; j++)
					{
						// faceUVs[j] is an n×2 array, so Length/2 is the vertex count. Pairs are
						// written last-first; for 3 vertices the order is 2, 1, 0.
						uint verts = (uint)(((UVSet_Tag)(p3dm.tags[i])).faceUVs[j].Length / 2);
						for (int k = 0; k < verts; k++)
						{
							float u = ((UVSet_Tag)(p3dm.tags[i])).faceUVs[j][(int)verts - k - 1, 0];
							float v = ((UVSet_Tag)(p3dm.tags[i])).faceUVs[j][(int)verts - k - 1, 1];
							output.Write(u);
							output.Write(v);
						}
					}
				}
				else if (tags[i].tagName == "#Property#")
				{
					writeAscii(((Property_Tag)(tags[i])).name, 64);
					writeAscii(((Property_Tag)(tags[i])).value, 64);
				}
				else
				{
					// Named selections store one byte per point and then one byte per face.
					for (int j = 0; j < p3dm.nPoints; j++)
						output.Write(((NamedSelection_Tag)(tags[i])).points[j]);
					for (int j = 0; j < p3dm.nFaces; j++)
						output.Write(((NamedSelection_Tag)(tags[i])).faces[j]);
				}
			}

			// The closing tag has a zero byte count, and the LOD's resolution float follows it.
			output.Write(true);
			writeAsciiz("#EndOfFile#");
			output.Write(0);

			output.Write(p3dm.lodType.resolution);
		}

		/// <summary>
		/// The caller has already consumed the "P3DM" signature; only version values 28 and 256 are
		/// accepted.
		/// </summary>
		private LOD_P3DM readLod()
		{
			if (input.ReadUInt32() != 28) throw new Exception("Unknown P3DM Major Version");
			if (input.ReadUInt32() != 256) throw new Exception("Unknown P3DM Minor Version");

			LOD_P3DM p3dm = new LOD_P3DM();

			// Point/Normal/Face count
			p3dm.nPoints = input.ReadUInt32();
			p3dm.nNormals = input.ReadUInt32();
			p3dm.nFaces = input.ReadUInt32();

			// (Unknown)
			memStream.Position += 4;

			// Points
			p3dm.points = new Point[p3dm.nPoints];
			// p is assigned field by field without being constructed, so it is a struct, and each
			// store into the array copies its fields.
			Point p;
			for (int i = 0; i < p3dm.nPoints; i++)
			{
				p.x = input.ReadSingle();
				p.y = input.ReadSingle();
				p.z = input.ReadSingle();
				p.pointFlags = input.ReadInt32();
				p3dm.points[i] = p;
			}

			// Normals
			p3dm.normals = new Normal[p3dm.nNormals];
			Normal n;
			for (int i = 0; i < p3dm.nNormals; i++)
			{
				n.x = input.ReadSingle();
				n.y = input.ReadSingle();
				n.z = input.ReadSingle();
				p3dm.normals[i] = n;
			}

			// Faces
			p3dm.faces = new Face[p3dm.nFaces];
			Face f = new Face();
			Vertex v;
			for (int i = 0; i < p3dm.nFaces; i++)
			{
				f.nVertices = input.ReadUInt32();
				// Four vertex slots are always read, whatever nVertices says; readTag uses
				// nVertices to decide how many UV pairs each face has.
				f.vertices = new Vertex[4];
				for (int j = 0; j < 4; j++)
				{
					v.pointIndex = input.ReadInt32();
					v.normalIndex = input.ReadInt32();
					v.u = input.ReadSingle();
					v.v = input.ReadSingle();
					f.vertices[j] = v;
				}
				f.faceFlags = input.ReadInt32();
				f.texture = this.readAsciiz();
				f.material = this.readAsciiz();
				p3dm.faces[i] = f;
			}

			//	Tags
			string signature;
			signature = new string(input.ReadChars(4));
			if (signature != "TAGG") throw new Exception("TAGG signature expected");
			p3dm.tags = new List<P3D_Tag>();
			P3D_Tag tmp;
			// The "#EndOfFile#" tag ends the loop but is still added to the list.
			do
			{
				tmp = this.readTag(p3dm);
				p3dm.tags.Add(tmp);
			} while (tmp.tagName != "#EndOfFile#");

			// LOD type
			p3dm.lodType = new LodType(input.ReadSingle());

			return p3dm;
		}

		/// <summary>
		/// A false flag byte returns a bare tag and reads nothing more. Each known name has its own
		/// data layout, which depends on the counts in curLod, so the points and faces must already
		/// be read.
		/// </summary>
		private P3D_Tag readTag(LOD_P3DM curLod)
		{
			P3D_Tag tmp = new P3D_Tag();

			if (input.ReadBoolean())
			{
				tmp.tagName = this.readAsciiz();
				tmp.nBytes = input.ReadUInt32();

				if (tmp.tagName == "#UVSet#")
				{
					UVSet_Tag tag = new UVSet_Tag();
					tag.tagName = "#UVSet#";
					tag.nBytes = tmp.nBytes;
					tag.UVSetNr = input.ReadUInt32();
					tag.faceUVs = new float[curLod.nFaces][,];
					for (int i = 0; i < curLod.nFaces; i++)
					{
						tag.faceUVs[i] = new float[curLod.faces[i].nVertices, 2];
						for (int j = 0; j < curLod.faces[i].nVertices; j++)
						{
							tag.faceUVs[i][j, 0] = input.ReadSingle();
							tag.faceUVs[i][j, 1] = input.ReadSingle();
						}
					}

					return tag;
				}
				else if (tmp.tagName == "#Property#")
				{
					Property_Tag tag = new Property_Tag();
					tag.tagName = "#Property#";
					tag.nBytes = tmp.nBytes;
					// Property names and values are fixed 64-character fields with trailing zeros
					// trimmed.
					tag.name = new string(input.ReadChars(64)).TrimEnd('\0');
					tag.value = new string(input.ReadChars(64)).TrimEnd('\0');

					return tag;
				}
				else if (tmp.tagName == "#SharpEdges#")
				{
					SharpEdges_Tag tag = new SharpEdges_Tag();
					tag.tagName = "#SharpEdges#";
					tag.nBytes = tmp.nBytes;
					// Each edge is two 4-byte point indices, so 8 bytes each; for example, 24
					// bytes give 3 edges.
					tag.pointIndices = new uint[tag.nBytes / 8, 2];
					for (int i = 0; i < tag.nBytes / 8; i++)
					{
						tag.pointIndices[i, 0] = input.ReadUInt32();
						tag.pointIndices[i, 1] = input.ReadUInt32();
					}

					return tag;
				}
				else if (tmp.tagName == "#EndOfFile#")
					return tmp;
				else if (tmp.tagName != "")
				{
					// Any other non-empty name is a named selection: one boolean per point, then
					// one per face. Its stored byte count is kept but not used for reading.
					NamedSelection_Tag tag = new NamedSelection_Tag();
					tag.tagName = tmp.tagName;
					tag.nBytes = tmp.nBytes;
					tag.points = new bool[curLod.nPoints];
					tag.faces = new bool[curLod.nFaces];
					for (int i = 0; i < curLod.nPoints; i++)
						tag.points[i] = input.ReadBoolean();
					for (int i = 0; i < curLod.nFaces; i++)
						tag.faces[i] = input.ReadBoolean();

					return tag;
				}
			}

			return tmp;
		}
	}
}
