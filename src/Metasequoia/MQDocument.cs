/*
 * Parses MQO-format text into ordered lists of materials and objects. Load wraps the input in an
 * AsciiStringFileReader and stores it in the afs field, which every parsing method reads through.
 * CheckHeader must consume the first line before MainLoop reads the top-level lines. MainLoop
 * hands Material chunks to LoadMaterial and Object chunks to LoadObject, which in turn passes its
 * vertex and face sub-chunks to LoadVertex and LoadFace. Each of these readers consumes lines up
 * to and including its closing brace, so on return the shared reader sits just past that chunk.
 * Chunks that are not recognised are skipped by IgnoreUnknown, and the results are read back
 * afterwards through the count and index accessors.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace Metasequoia
{
	/// <summary>
	/// MQ ドキュメントクラス
	/// </summary>
	public class MQDocument
	{
		/// <summary>
		/// Path passed to Load(string); Load(Stream) leaves it unchanged, and Name reduces it to
		/// the file-name part.
		/// </summary>
		private string m_name;

		/// <summary>
		/// Line tokenizer for the load in progress; it is assigned and disposed inside Load, so the
		/// parsing methods only work while a Load call is running.
		/// </summary>
		private AsciiStringFileReader afs = null;
		/// <summary>
		/// Materials in file order; a face's M(n) group refers to a position in this list.
		/// </summary>
		private List<MQMaterial> MaterialList;
		private List<MQObject> ObjectList;

        /// <summary>コンストラクタ</summary>
		public MQDocument()
		{
			this.m_name     = "";
			this.MaterialList = new List<MQMaterial>();
			this.ObjectList   = new List<MQObject>();
		}

        #region 読み込み

        /// <summary>
        /// ヘッダを調べます
        /// </summary>
        /// <returns>true => 正非</returns>
        /// <exception cref="Metasequoia.MQInvalidFormatException"></exception>
        bool CheckHeader()
        {
            // The first line must carry the Metasequoia Document header tokens; otherwise the load
            // ends here with a format exception, before any chunk is parsed.
            this.afs.GetLine();

            // 正式なヘッダをチェックする
            if (!afs.CheckCommand("Metasequoia", 2) ||
                !afs.CheckString(1, "Document"))
            {
                throw (new MQInvalidFormatException());
            }
            return true;
        }


        /// <summary>
        /// 材質チャンクを読み込みます
        /// </summary>
        /// <returns>true => 正非</returns>
        /// <exception cref="Metasequoia.MQInvalidFormatException"></exception>
        bool LoadMaterial()
        {
            MQMaterial mat;
            int        i;
            int        j;

            // Each non-empty line is one material until a line that starts with }; a blank line
            // (zero tokens) is skipped, and end of file inside the chunk is a format error.
            while (true)
            {
                int size = afs.GetLine();

                if (size == -1)
                {
                    throw (new MQInvalidFormatException());
                }
                else if (size == 0)
                {
                    continue;
                }
                if (afs.CheckCommand("}", 1))
                {
                    break;
                }

                mat = new MQMaterial();
                // Token 0 is the material name; the rest of the line is made of keyword ( values )
                // groups, and the parentheses are separate tokens, as the index checks below show.
                mat.Name = afs.GetString(0);

                // Example: "m" col ( 1 1 1 1 ) dif ( 0.8 ) has 12 tokens; col at i=1 passes
                // 1+7<=12, reads tokens 3 to 6 and moves i to 8; dif passes 8+4<=12, reads token
                // 10 and moves i to 12, which ends the loop.
                for (i = 1; i < size; )
                {
                    // col needs seven tokens, col ( r g b a ); if the size guard fails, the token
                    // falls through to the generic skip branch at the end.
                    if (afs.CheckString(i, "col") && i + 7 <= size)
                    {
                        if (!afs.CheckString(i + 1, "(") || 
                            !afs.CheckString(i + 6, ")"))
                        {
                            // A malformed group stops attribute parsing for this line, but the
                            // material is still added below with the values read so far.
                            break;
                        }
                        mat.Color.red   = afs.ToFloat(i + 2);
                        mat.Color.green = afs.ToFloat(i + 3);
                        mat.Color.blue  = afs.ToFloat(i + 4);
                        mat.Alpha       = afs.ToFloat(i + 5);
                        i += 7; continue;
                    }
                    else if (afs.CheckString(i, "dif") && i + 4 <= size)
                    {
                        // The single-value keywords share one layout, keyword ( value ), so each
                        // needs four tokens and moves i forward by four.
                        if (!afs.CheckString(i + 1, "(") ||
                            !afs.CheckString(i + 3, ")"))
                        {
                            break;
                        }
                        mat.Diffuse = afs.ToFloat(i + 2);
                        i += 4; continue;
                    }
                    else if (afs.CheckString(i, "amb") && i + 4 <= size)
                    {
                        if (!afs.CheckString(i + 1, "(") ||
                            !afs.CheckString(i + 3, ")"))
                        {
                            break;
                        }
                        mat.Ambient = afs.ToFloat(i + 2);
                        i += 4; continue;
                    }
                    else if (afs.CheckString(i, "spc") && i + 4 <= size)
                    {
                        if (!afs.CheckString(i + 1, "(") ||
                            !afs.CheckString(i + 3, ")"))
                        {
                            break;
                        }
                        mat.Specular = afs.ToFloat(i + 2);
                        i += 4; continue;
                    }
                    else if (afs.CheckString(i, "emi") && i + 4 <= size)
                    {
                        if (!afs.CheckString(i + 1, "(") ||
                            !afs.CheckString(i + 3, ")"))
                        {
                            break;
                        }
                        mat.Emission = afs.ToFloat(i + 2);
                        i += 4; continue;
                    }
                    else if (afs.CheckString(i, "power") && i + 4 <= size)
                    {
                        if (!afs.CheckString(i + 1, "(") ||
                            !afs.CheckString(i + 3, ")"))
                        {
                            break;
                        }
                        mat.Power = afs.ToFloat(i + 2);
                        i += 4; continue;
                    }
                    else if (afs.CheckString(i, "tex") && i + 4 <= size)
                    {
                        if (!afs.CheckString(i + 1, "(") ||
                            !afs.CheckString(i + 3, ")"))
                        {
                            break;
                        }
                        // tex, aplane and bump keep their token as a string instead of parsing it
                        // as a number.
                        mat.TextureName = afs.GetString(i + 2);
                        i += 4; continue;
                    }
                    else if (afs.CheckString(i, "aplane") && i + 4 <= size)
                    {
                        if (!afs.CheckString(i + 1, "(") ||
                            !afs.CheckString(i + 3, ")"))
                        {
                            break;
                        }
                        mat.AlphaName = afs.GetString(i + 2);
                        i += 4; continue;
                    }
                    else if (afs.CheckString(i, "bump") && i + 4 <= size)
                    {
                        if (!afs.CheckString(i + 1, "(") ||
                            !afs.CheckString(i + 3, ")"))
                        {
                            break;
                        }
                        mat.BumpName = afs.GetString(i + 2);
                        i += 4; continue;
                    }
                    else
                    {
                        // Any other keyword, including a known one too short for its own guard, is
                        // skipped by scanning ahead to its closing parenthesis.
                        if (!afs.CheckString(i + 1, "("))
                        {
                            break;
                        }
                        // Example: shader ( 3 ) at i finds ) at j=3, so i moves forward by 4; if
                        // no ) is found, j stops at size - i, i goes past size and the line ends.
                        for (j = 2; j + i < size; j++)
                        {
                            if (afs.CheckString(i + j, ")"))
                            {
                                break;
                            }
                        }
                        i += j + 1; continue;
                    }
                }
                // Materials are appended in file order, which keeps list positions equal to the
                // indices faces use.
                this.MaterialList.Add(mat);
            }
            return true;
        }

        /// <summary>
        /// 頂点チャンクを読み込みます
        /// </summary>
        /// <returns>true => 正非</returns>
        /// <exception cref="Metasequoia.MQInvalidFormatException"></exception>
        bool LoadVertex(MQObject obj)
        {
            // One vertex per line, with x y z as the first three tokens; a line with fewer tokens
            // is ignored, and end of file before the closing } is a format error.
            while (true)
            {
                int size = afs.GetLine();

                if (size == -1)
                {
                    throw (new MQInvalidFormatException());
                }
                if (afs.CheckCommand("}", 1))
                {
                    break;
                }

                if (3 <= size)
                {
                    // Vertices are appended in order, so their positions are the indices that a
                    // face's V group refers to.
                    obj.AddVertex(new MQVertext(
                        afs.ToFloat(0), afs.ToFloat(1), afs.ToFloat(2)
                    ));
                }
            }
            return true;
        }

        /// <summary>
        /// 面チャンクを読み込みます
        /// </summary>
        /// <returns>true => 正非</returns>
        /// <exception cref="Metasequoia.MQInvalidFormatException"></exception>
        bool LoadFace(MQObject obj)
        {
            int i;
            int vsize;
            int face_id;

            // Corner-index buffer reused for every face line; for a given line only its first
            // vsize entries are written.
            int[] v = new int[4];

            while (true)
            {
                int size = afs.GetLine();
                if (size == -1)
                {
                    throw (new MQInvalidFormatException());
                }
                else if (size == 0)
                {
                    continue;
                }
                if (afs.CheckCommand("}", 1))
                {
                    break;
                }

                // Token 0 is the corner count; a face with two or fewer corners is skipped without
                // being added.
                vsize = afs.ToInt(0);

                if (vsize <= 2)
                {
                    continue;
                }
                i = 1;
                // Example: 3 V ( 0 1 2 ) M ( 0 ) UV ( 0 0 1 0 1 1 ) has 20 tokens; V needs
                // i+vsize+3 = 7 <= 20, its ) sits at 6, the corner indices are tokens 3 to 5, and
                // i then moves to 7.
                if (!(afs.CheckString(i, "V") &&
                      i + vsize + 3 <= size))
                {
                    // A missing V group, or a line too short to hold it, aborts the whole load,
                    // unlike the optional groups that follow.
                    throw new MQInvalidFormatException();
                }

                if (!afs.CheckString(i + 1, "(") || 
                    !afs.CheckString(i + vsize + 2, ")"))
                {
                    // Unbalanced parentheses around V skip the line before any face is created.
                    continue;
                }
                if (1 <= vsize) {
                    v[0] = afs.ToInt(i + 2);
                }
                if (2 <= vsize) {
                    v[1] = afs.ToInt(i + 3);
                }
                if (3 <= vsize) {
                    v[2] = afs.ToInt(i + 4);
                }
                if (4 <= vsize) {
                    v[3] = afs.ToInt(i + 5);
                }
                // From here on the face already exists, so a malformed M, UV or COL group below
                // drops only that group and the rest of the line.
                face_id = obj.AddFace(vsize, v);
                i += vsize + 3;

                // 'M'
                if (afs.CheckString(i, "M") && i + 4 <= size)
                {
                    int mat;

                    if (!afs.CheckString(i + 1, "(") || 
                        !afs.CheckString(i + 3, ")"))
                    {
                        continue;
                    }
                    mat = afs.ToInt(i + 2);
                    // An out-of-range index is ignored; because the count covers only the
                    // materials read so far, a Material chunk must come before the objects that
                    // use it.
                    if (0 <= mat && mat < this.GetMaterialCount())
                    {
                        obj.SetFaceMaterial(face_id, mat);
                    }
                    i += 4;
                }

                // UV チャンク
                if (afs.CheckString(i, "UV") && 
                    i + vsize * 2 + 3 <= size)
                {
                    // UV takes 2 * vsize values plus the UV, ( and ) tokens; in the example, 11 +
                    // 9 = 20 <= 20 and the ) is token 19.
                    MQCoordinate[] uv = new MQCoordinate[4];

                    if (!afs.CheckString(i + 1, "(") || 
                        !afs.CheckString(i + vsize * 2 + 2, ")"))
                    {
                        continue;
                    }
                    if (1 <= vsize) {
                        uv[0].U = afs.ToFloat(i + 2);
                        uv[0].V = afs.ToFloat(i + 3);
                    }
                    if (2 <= vsize) {
                        uv[1].U = afs.ToFloat(i + 4);
                        uv[1].V = afs.ToFloat(i + 5);
                    }
                    if (3 <= vsize) {
                        uv[2].U = afs.ToFloat(i + 6);
                        uv[2].V = afs.ToFloat(i + 7);
                    }
                    if (4 <= vsize) {
                        uv[3].U = afs.ToFloat(i + 8);
                        uv[3].V = afs.ToFloat(i + 9);
                    }
                    obj.SetFaceCoordinateArray(face_id, uv);
                    i += vsize * 2 + 3;
                }
                // COL チャンク (バージョン 1.1～)
                if (afs.CheckString(i, "COL"))
                {
                    // COL holds one value per corner, read as an unsigned integer.
                    if (i + vsize + 2 <= size) 
                    {
                        if (!afs.CheckString(i + 1, "(") || 
                            !afs.CheckString(i + vsize + 2, ")"))
                        {
                            continue;
                        }

                        if (1 <= vsize)
                        {
                            // Each value is assigned to the vertex fetched by that corner's index,
                            // not stored on the face.
                            MQVertext vert = obj.GetVertex(v[0]);
                            vert.Color = afs.ToUInt(i + 2);
                        }
                        if (2 <= vsize)
                        {
                            MQVertext vert = obj.GetVertex(v[1]);
                            vert.Color = afs.ToUInt(i + 3);
                        }
                        if (3 <= vsize)
                        {
                            MQVertext vert = obj.GetVertex(v[2]);
                            vert.Color = afs.ToUInt(i + 4);
                        }
                        if (4 <= vsize)
                        {
                            MQVertext vert = obj.GetVertex(v[3]);
                            vert.Color = afs.ToUInt(i + 5);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// オブジェクトチャンクを読み込みます
        /// </summary>
        /// <returns>true => 正非</returns>
        /// <exception cref="Metasequoia.MQInvalidFormatException"></exception>
        bool LoadObject(MQObject obj)
        {
            // Reads object properties until the closing }; the vertex and face headers must end
            // with {, or false is returned, which MainLoop turns into a format error.
            while (true)
            {
                int size = afs.GetLine();

                if (size == -1)
                {
                    throw (new MQInvalidFormatException());
                }
                if (afs.CheckCommand("}", 1))
                {
                    break;
                }

                // 頂点
                if (afs.CheckCommand("vertex", 3))
                {
                    if (!afs.CheckString(size - 1, "{"))
                    {
                        return (false);
                    }
                    if (!LoadVertex(obj))
                    {
                        return (false);
                    }
                    continue;
                }

                // 面
                if (afs.CheckCommand("face", 2))
                {
                    if (!afs.CheckString(size - 1, "{"))
                    {
                        return (false);
                    }
                    if (!LoadFace(obj))
                    {
                        return (false);
                    }
                    continue;
                }

                // 鏡像
                if (afs.CheckCommand("mirror", 1))
                {
                    // The mirror value is read with int.Parse, so a non-integer token throws
                    // FormatException instead of MQInvalidFormatException.
                    obj.Mirror = int.Parse(afs.GetString(1));
                    continue;
                }
                // スムージング角度
                if (afs.CheckCommand("facet", 1))
                {
                    // The file always writes a period decimal separator, so the value is parsed
                    // culture-invariantly.
                    obj.Facet = afs.ToFloat(1);
                    continue;
                }

                // Any other property, including a nested chunk, is skipped so the reader stays
                // aligned with the brace structure.
                IgnoreUnknown(size);
            }
            return	true;
        }

        /// <summary>
        /// バイナリ文字列を読み飛ばす
        /// <exception cref="Metasequoia.EndOfFileException"></exception>
        /// </summary>
        bool IgnoreBinary(int lengthIndex)
        {
            // The callers pass n - 2, the index of the length token between "[" and "]".
            long length = afs.ToInt(lengthIndex);
            // Example: for the line Blob [ 128 ], the length token is at index 2, and the reader
            // moves past 128 bytes of payload instead of reading them as lines.
            afs.Skip(length);

            return (true);
        }

        /// <summary>
        /// 未知の STR チャンクを読み飛ばす
        /// <exception cref="Metasequoia.MQInvalidFormatException"></exception>
        /// </summary>
        bool IgnoreUnknown(int string_count)
        {
            // A line ending in { starts a chunk that is skipped by counting depth on the last
            // token of each line; a line ending in [ n ] announces binary data; any other line is
            // a one-line property and needs no further reading.
            if (1 <= string_count && afs.CheckString(string_count - 1, "{"))
            {
                // Example: the lines X {, a {, } and } take the depth to 1, 2, 1 and 0, and the
                // loop stops just after the outer closing brace.
                int depth = 1;	// チャンクの深さ
                               // 深さが収まるまで探し…
                while (depth > 0)
                {
                    // 行を取り込む
                    string_count = afs.GetLine();

                    // End of file while still inside the chunk is a format error; blank lines
                    // leave the depth unchanged.
                    if (string_count == -1)
                    {
                        // ファイルの終端に達したら
                        throw (new MQInvalidFormatException());
                    }
                    else if (1 <= string_count)
                    {
                        // 開き括弧があったら
                        if (afs.CheckString(string_count - 1, "{"))
                        {
                            // 深さを増やす
                            depth ++;
                        }
                        // 閉じ括弧があったら
                        else if (afs.CheckString(string_count - 1, "}"))
                        {
                            // 深さを減らす
                            depth --;
                        }
                        // バイナリチャンクがあったら
                        else if (3 <= string_count && 
                                 afs.CheckString(string_count - 3, "[") && 
                                 afs.CheckString(string_count - 1, "]"))
                        {
                            // バイナリを飛ばす
                            IgnoreBinary(string_count - 2);
                        }
                    }
                }
            }
            else if (3 <= string_count && 
                     afs.CheckString(string_count - 3, "[") && 
                     afs.CheckString(string_count - 1, "]"))
            {
                // バイナリを飛ばす
                IgnoreBinary(string_count - 2);
            }
            return	true;
        }

        /// <summary>
        /// メインの読み取りループ
        /// </summary>
        /// <returns>true => 正非</returns>
        /// <exception cref="Metasequoia.MQInvalidFormatException"></exception>
        bool MainLoop()
        {
            // At top level, end of file is the normal end of the document, unlike inside any
            // chunk, where it throws.
            while (true)
            {
                int size = afs.GetLine();

                if (size == -1)
                {
                    break;
                }
                else if (size == 0)
                {
                    continue;
                }

                // MQO 限定プロダクトで作成されたファイルでは
                // 読む前にエラーが返る
                if (afs.CheckCommand("TrialNoise", 2))
                {
                    // Materials and objects read before any exception stay in the lists, because
                    // nothing removes them.
                    throw (new MQNoSupportChunkException());
                }

                // 材質取得
                if (afs.CheckCommand("Material", 2))
                {
                    // A Material header must end with {, otherwise there is no chunk for
                    // LoadMaterial to read.
                    if (!afs.CheckString(size - 1, "{"))
                    {
                        throw (new MQInvalidFormatException());
                    }
                    if (!LoadMaterial())
                    {
                        throw (new MQInvalidFormatException());
                    }
                    continue;
                }

                // オブジェクト取得
                if (afs.CheckCommand("Object", 2))
                {
                    MQObject obj;

                    if (!afs.CheckString(size - 1, "{"))
                    {
                        throw (new MQInvalidFormatException());
                    }

                    obj = new MQObject();
                    // A header such as Object "name" { has three tokens; with only Object { the
                    // name is not set.
                    if (3 <= size)
                    {
                        obj.Name = afs.GetString(1);
                    }
                    if (!LoadObject(obj))
                    {
                        throw (new MQInvalidFormatException());
                    }
                    // An object is added only after its whole chunk has been read without error.
                    this.ObjectList.Add(obj);
                    continue;
                }

                IgnoreUnknown(size);
            }

            return	true;
        }
        #endregion

        #region Load ロード
        /// <summary>
        /// ストリームから MQO ファイルを読み取る
        /// </summary>
        /// <param name="stream">読み取り元ストリーム</param>
        public void Load(Stream stream)
        {
            // The reader is stored in afs for the parsing methods and disposed when the block
            // ends; the lists are not cleared, so calling Load again appends to earlier results.
            using (this.afs = new AsciiStringFileReader(stream))
            {	// ヘッダ解析
                if (!CheckHeader())
                {
                    throw (new MQLoadException());
                }

                // メインループ
                if (!MainLoop())
                {
                    throw (new MQLoadException());
                }
            }
        }

        /// <summary>
        /// ファイルから MQO ファイルを読み取る
        /// </summary>
        /// <param name="fileName">読み取り元ファイル名</param>
        public void Load(string fileName)
        {
            // Stored before the file is opened, so Name returns this path even if opening or
            // parsing then throws.
            this.m_name = fileName;
            using (FileStream stream = new FileStream(
                            fileName, FileMode.Open, FileAccess.Read, 
                            FileShare.Read))
            {
                // Same parse as Load(Stream); the file is opened read-only with read sharing, and
                // the reader is disposed before the stream.
                using (this.afs = new AsciiStringFileReader(stream))
                {	// ヘッダ解析
                    if (!CheckHeader())
                    {
                        throw (new MQLoadException());
                    }

                    // メインループ
                    if (!MainLoop())
                    {
                        throw (new MQLoadException());
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// 名前プロパティ
        /// </summary>
		public string Name
		{
			// Only the file-name part of the stored path; it is empty when no path has been
			// loaded.
			get { return System.IO.Path.GetFileName(m_name); }
		}

        /// <summary>
        /// オブジェクト数を返す
        /// </summary>
        /// <return>オブジェクト数</return>
        public int GetObjectCount()
        {
			return this.ObjectList.Count;
		}

        /// <summary>
        /// index 番目のオブジェクトクラスを取得
        /// </summary>
        /// <param name="index">オブジェクト番号</param>
        /// <return>オブジェクトクラス、case null</return>
        public MQObject GetObject(int index)
        {
			// An out-of-range index returns null instead of throwing.
			if (index < 0 || index >= this.ObjectList.Count)
			{
				return null;
			}
            return this.ObjectList[index];
		}

        /// <summary>
        /// 材質数を返す
        /// </summary>
        /// <return>材質数</return>
        public int GetMaterialCount()
        {
			return this.MaterialList.Count;
		}

        /// <summary>
        /// index 番目の材質クラスを取得
        /// </summary>
        /// <param name="index">材質番号</param>
        /// <return>材質クラス、case null</return>
        public MQMaterial GetMaterial(int index)
        {
			// An out-of-range index returns null; faces only keep indices that passed this same
			// range check when they were loaded.
			if (index < 0 || index >= this.MaterialList.Count)
			{
				return null;
			}
			return this.MaterialList[index];
		}

    }
}
