/*
 * Holds the in-memory model a Metasequoia document is read into, plus the line tokenizer and
 * exceptions used while reading. AsciiStringFileReader reads one line per GetLine call, splits it
 * into tokens and exposes them by index until the next call. MQObject owns lists of MQVertext and
 * MQFace; with mirroring on it reports twice the stored counts and builds the second half on
 * demand by reflecting vertices and cloning faces with reversed winding. MQMaterial starts from
 * fixed defaults, and MQFace records -1 as its material until one is set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.DirectX;

namespace Metasequoia
{
	public class MQException : ApplicationException { public MQException(string msg) : base(msg) {} }
	public class MQLoadException : MQException { public MQLoadException() : base("MQ Load Exception") {} }
	public class MQInvalidFormatException : MQException { public MQInvalidFormatException() : base("MQ Invalid Format Exception") {} }
	public class MQNoSupportChunkException : MQException { public MQNoSupportChunkException() : base("MQ No Support Exception") {} }


	public class AsciiStringFileReader : IDisposable
	{
		private StreamReader sr;
		/// <summary>
		/// Tokens of the most recent GetLine; replaced on each call.
		/// </summary>
		private List<string> scan;

		public AsciiStringFileReader(Stream stream)
		{
			this.sr = new StreamReader(stream, System.Text.Encoding.UTF8);
		}

		/// <summary>
		/// 文字列scanからbufをくりだし、scanの領域を再確保
		/// </summary>
		private void SetScan(ref string buf)
		{
			scan.Add(buf);
			buf = "";
		}

		/// <summary>
		/// １行を半角スペースで区切る（プロトコル用）
		/// </summary>
		private int Separate(string temp)
		{
			// fParen is true between a pair of double quotes; inside them spaces, tabs and
			// punctuation are kept as text.
			bool fParen = false;
			string buf = "";
			int n = temp.Length;
			// Example: Object "obj1" { gives the tokens Object, obj1 and {. A closing quote always
			// emits a token, so "" yields an empty one, and an unclosed quote keeps any rest of
			// the line as one token.
			for (int i = 0; i < n; i++)
			{
				char c = temp[i];                   // c:読込んだ文字
				switch (c)
				{
				case ' ':
				case '\t':
					if (fParen) break;              // 括弧の中はスルー
					if (buf.Length > 0)
					{
						SetScan(ref buf);
					}
					continue;
				case '"':                           // 括弧発見！
					if (fParen)					// 括弧の中で、括弧が発見されたら、区切り終了
					{
						SetScan(ref buf);
						fParen = false;
						continue;
					}
					else
					{
						if (buf.Length > 0)				// 括弧の外で、括弧が発見されたら、括弧フラグを立てる
						{
							SetScan(ref buf);
						}
						fParen = true;
					}
					continue;
				default:
					if (!fParen)
					{
						// Outside quotes each of these characters flushes any pending token and
						// becomes a token of its own, so a:b gives a, : and b.
						if ("(),:;=[]{}".IndexOf(c) >= 0)
						{
							if (buf.Length > 0) SetScan(ref buf);
							buf = c.ToString();
							SetScan(ref buf);
							continue;
						}
					}
					break;
				}
				buf += c;                   // 連続する文字を登録
			}
			if (buf.Length > 0)					// 行末までスペースで区切る
			{
				SetScan(ref buf);
			}
			return scan.Count;
		}

		// 一行中の文字列の区切り数を取得
		// 区切られた領域はGetString(i)で取得する。
		public int GetLine()
		{
			// scan is reset before the end-of-stream check, so after -1 the previous tokens are
			// gone; a blank line returns 0.
			string buf = sr.ReadLine();
			scan = new List<string>();
			if (buf == null) return -1;
			return Separate(buf);
		}

		public string GetString(int index)
		{
			return scan[index];
		}

		/// <summary>
		/// MQO files always write a '.' decimal point, so the number is read culture-invariantly.
		/// </summary>
		public float ToFloat(int index)
		{
			return float.Parse(scan[index], System.Globalization.CultureInfo.InvariantCulture);
		}

		public int ToInt(int index)
		{
			return int.Parse(scan[index]);
		}

		public uint ToUInt(int index)
		{
			return uint.Parse(scan[index]);
		}

		public void Dispose()
		{
			sr.Close();
		}

		/// <summary>
		/// optc is the minimum token count required; the first token is compared
		/// case-insensitively.
		/// </summary>
		public bool CheckCommand(string command, int optc)
		{
			if (optc > scan.Count) return false;
			return string.Compare(command, scan[0], true) == 0;
		}

		public bool CheckString(int index, string str)
		{
			if (index >= scan.Count) return false;
			return string.Compare(str, scan[index], true) == 0;
		}

		/// <summary>
		/// Moves the underlying stream relative to its current position and throws MQLoadException
		/// when the resulting position differs from the requested offset.
		/// </summary>
		public void Skip(long offset)
		{
			long org = sr.BaseStream.Position;
			sr.BaseStream.Seek(offset, SeekOrigin.Current);
			long pos = sr.BaseStream.Position;
			if (pos - org != offset)
				throw new MQLoadException();
		}
	}

	public class MQMaterial
	{
		public string Name;
		public MQColor Color;
		public float Alpha;
		public float Diffuse;
		public float Ambient;
		public float Emission;
		public float Specular;
		public float Power;
		public string TextureName;
		public string AlphaName;
		public string BumpName;

		/// <summary>
		/// Defaults used for faces with no material and by MQOMeshLoader.getMaterial when the
		/// document has none: white, opaque, half diffuse and ambient, no texture names.
		/// </summary>
		public MQMaterial()
		{
			Color.red = 1f;
			Color.green = 1f;
			Color.blue = 1f;
			Alpha = 1f;
			Diffuse = 0.5f;
			Ambient = 0.5f;
			Emission = 0f;
			Specular = 0f;
			Power = 100f;
			TextureName = "";
			AlphaName = "";
			BumpName = "";
		}

		public bool IsContainTexture()
		{
			if (TextureName != "") return true;
			return false;
		}

	}

	public class MQPoint
	{
		public float X;
		public float Y;
		public float Z;

		public MQPoint(float x, float y, float z)
		{
			this.X = x;
			this.Y = y;
			this.Z = z;
		}

		public void Set(float x, float y, float z)
		{
			this.X = x;
			this.Y = y;
			this.Z = z;
		}
	}

	public class MQVertext : MQPoint
	{
		private uint color;

		public MQVertext(float x, float y, float z) : base(x,y,z)
		{
			color = 0;
		}

		public MQPoint GetPoint()
		{
			return new MQPoint(X, Y, Z);
		}

		public Vector3 GetVector3()
		{
			return new Vector3(X, Y, Z);
		}

		public uint Color
		{
			get { return this.color; }
			set { this.color = value; }
		}

		public bool IsColorActive
		{
			get
			{
				// Only the top byte decides: 0xFF000000 is active, 0x00FFFFFF is not.
				if ((color & 0xff000000) != 0) return true;
				return false;
			}
		}

	}

	public struct MQColor
	{
		public float red;
		public float green;
		public float blue;
	}

	public struct MQCoordinate
	{
		public float U;
		public float V;

		public MQCoordinate(float u, float v)
		{
			this.U = u;
			this.V = v;
		}
	}

	public class MQFace
	{
		private int vertexCount;					// 頂点数
		private int[] vertexIndex;					// 頂点インデックスの配列（新しい並び順）
		public int MaterialIndex;						// マテリアル
		private MQCoordinate[] UV = null;			// テクスチャー座標

		public MQFace(int face)
		{
			init(face);
		}

		public MQFace(int face, int[] vi)
		{
			// vi must hold at least face entries; they are copied, so later edits to vi do not
			// reach this face.
			init(face);
			for (int i = 0; i < face; i++) vertexIndex[i] = vi[i];
		}

		private void init(int vc)
		{
			// Only two-, three- and four-apex faces are accepted; anything else throws.
			if (vc != 2 && vc != 3 && vc != 4) throw new MQException("頂点数が不正です");
			vertexCount = vc;
			vertexIndex = new int[vertexCount];
			// UV is always allocated here, so GetUVArray never returns null for a constructed
			// face.
			this.UV = new MQCoordinate[vertexCount];
			MaterialIndex = -1;		// マテリアルがまだ存在しない
		}

		public void SetCoordinate(MQCoordinate[] uv)
		{
			for (int i = 0; i < vertexCount; i++)
				this.UV[i] = uv[i];
		}

		public int VertexCount { get { return vertexCount; } }		// 頂点数を与える

		public int[] GetFacePointArray()
		{
			return vertexIndex;
		}

		public MQCoordinate[] GetUVArray()
		{
			return UV;
		}

		// 複製（左手系座標系から右手系座標系に変換するため、並び順を反転する）
		public MQFace Clone(int vertexOffset)
		{
			// Copying through the constructor gives the clone its own index array before offsets
			// are added. Reflecting across one axis flips a polygon's facing, which the reversal
			// below undoes: triangle (0,1,2) with offset 5 becomes (7,6,5), quad (0,1,2,3) becomes
			// (8,7,6,5); two-apex faces keep their order.
			MQFace f = new MQFace(this.vertexCount, vertexIndex);
			for (int i = 0; i < f.vertexCount; i++) f.vertexIndex[i] += vertexOffset;
			f.MaterialIndex = this.MaterialIndex;
			f.UV = (MQCoordinate[]) this.UV.Clone();
			switch (f.vertexCount)
			{
				case 3:
					int tmp = f.vertexIndex[0];
					f.vertexIndex[0] = f.vertexIndex[2];
					f.vertexIndex[2] = tmp;
					MQCoordinate tmpUV = f.UV[0];
					f.UV[0] = f.UV[2];
					f.UV[2] = tmpUV;
					break;
				case 4:
					tmp = f.vertexIndex[0];
					f.vertexIndex[0] = f.vertexIndex[3];
					f.vertexIndex[3] = tmp;
					tmp = f.vertexIndex[1];
					f.vertexIndex[1] = f.vertexIndex[2];
					f.vertexIndex[2] = tmp;
					tmpUV = f.UV[0];
					f.UV[0] = f.UV[3];
					f.UV[3] = tmpUV;
					tmpUV = f.UV[1];
					f.UV[1] = f.UV[2];
					f.UV[2] = tmpUV;
					break;
			}
			return f;
		}
	}

	/// <summary>
	/// MQ Object
	/// Mirrorは保持はしているが仮想的に対称な領域を作っており実データにはしていない。
	/// 使用する場合は２倍数に頂点、面の数が増えているとみなすこと。
	/// また、頂点、面取得の場合はGetVertex(i), GetFace(i)の関数を介してデータを取得すると良い。
	/// </summary>
	public class MQObject
	{
		public string Name;				// オブジェクト名
		private float facet;				// 法線決定の角度（単位は度）
		private int mirror;					// ミラーリングオン/オフ
		private int mirrorAxis;				// ミラーリング対称平面（0=X, 1=Y, 2=Z）

		private List<MQVertext> vertexList;	// 頂点リスト
		private List<MQFace> faceList;		// 面リスト

		public MQObject()
		{
			vertexList = new List<MQVertext>();
			faceList = new List<MQFace>();
			mirror = 0;			// ミラーリングしない
		}

		public int GetVertexCount()
		{
			if (mirror != 0) return vertexList.Count * 2;
			return vertexList.Count;
		}

		// オブジェクトの平行移動
		public void Translate(float tx, float ty, float tz)
		{
			// Only stored vertices move; mirrored ones are derived from them on read, so they
			// follow, reflected.
			foreach (MQVertext p in vertexList)
			{
				p.X += tx;
				p.Y += ty;
				p.Z += tz;
			}
		}

		// オブジェクトのスケーリング
		public void Scaling(float scaleFactor, bool flipX, bool flipY, bool flipZ)
		{
			foreach (MQVertext p in vertexList)
			{
				p.X *= scaleFactor;
				p.Y *= scaleFactor;
				p.Z *= scaleFactor;
				// Flips apply after scaling; scaleFactor -1 with flipX leaves X unchanged and
				// negates Y and Z.
				if (flipX) p.X *= -1;
				if (flipY) p.Y *= -1;
				if (flipZ) p.Z *= -1;
			}
		}

		public float Facet
		{
			get { return this.facet; }
			set { this.facet = value; }
		}

		public int Mirror
		{
			get { return this.mirror; }
			set { this.mirror = value; }
		}

		public int MirroAxis
		{
			get { return this.mirrorAxis; }
			set { this.mirrorAxis = value; }
		}

		public MQVertext GetVertex(int index)
		{
			// Indices in the second half map to the stored vertex at index minus the stored count
			// and return a new reflected vertex each call, with its color copied: 3 stored
			// vertices, axis 0, index 4 gives vertex 1 with X negated. Any axis value other than 0
			// or 1 reflects Z. Changes to a returned mirrored vertex do not reach the stored list.
			if (this.mirror == 0 || index < this.vertexList.Count) return this.vertexList[index];
			MQVertext v = this.vertexList[index - vertexList.Count];
			switch (this.mirrorAxis)
			{
				case 0:
					return new MQVertext(-v.X, v.Y, v.Z) { Color = v.Color };
				case 1:
					return new MQVertext(v.X, -v.Y, v.Z) { Color = v.Color };
				default:
					return new MQVertext(v.X, v.Y, -v.Z) { Color = v.Color };
			}
		}

		public void AddVertex(MQVertext v)
		{
			vertexList.Add(v);
		}

		public int AddFace(int vc, int[] vertexIndex)
		{
			faceList.Add(new MQFace(vc, vertexIndex));
			return faceList.Count - 1;
		}

		public bool SetFaceMaterial(int cfi, int pal)
		{
			// cfi indexes the stored faces only, without mirror mapping; the result is always
			// true.
			faceList[cfi].MaterialIndex = pal;
			return true;
		}

		public bool SetFaceCoordinateArray(int cfi, MQCoordinate[] uv)
		{
			faceList[cfi].SetCoordinate(uv);
			return true;
		}

		public int GetFaceCount()
		{
			if (this.mirror == 0)
				return faceList.Count;
			return faceList.Count * 2;
		}

		public MQFace GetFace(int index)
		{
			if (this.mirror == 0 || index < this.faceList.Count) return this.faceList[index];
			// Offsetting by the stored vertex count points the clone at the mirrored vertices
			// GetVertex builds in the second half: with 10 stored vertices, stored face (0,1,2)
			// becomes (12,11,10).
			return this.faceList[index - faceList.Count].Clone(this.vertexList.Count);
		}

		public int GetFacePointCount(int index)
		{
			// Mirrored indices are mapped back to their source face, whose count and material the
			// clone shares, so no clone is built here.
			if (this.mirror != 0 && index >= this.faceList.Count) index -= faceList.Count;
			MQFace f = faceList[index];
			if (f != null)
				return f.VertexCount;
			return 0;
		}

		public int GetFaceMaterial(int index)
		{
			if (this.mirror != 0 && index >= this.faceList.Count) index -= faceList.Count;
			MQFace f = faceList[index];
			if (f != null) return f.MaterialIndex;
			return -1;
		}


		public bool SetVertexColor(int index, uint color)
		{
			MQVertext p = this.GetVertex(index);
			p.Color = color;
			return true;
		}

		public uint GetVertexColor(int index)
		{
			// Reads the stored list directly, so index must be below the stored vertex count.
			return this.vertexList[index].Color;
		}

	}
}
