/*
 * Reads a Metasequoia document from a file or stream and flattens all its objects into one vertex
 * list and one face list, served through the IMeshLoader getters. load(Stream) fills faces,
 * faceUVs and faceMaterialIndices in step, one entry per face, with each face holding indices into
 * points, so the face, UV and material getters depend on it having run. Triangles are built as
 * fans over each face, either over indices into points or over a separated stream where each
 * face's apexes sit one after another. normalizeScale rewrites points in place, so it only has an
 * effect after load.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.DirectX;

using Metasequoia;

namespace IO
{
	// メタセコイアファイル読込クラス

	class MQOMeshLoader : IMeshLoader
	{
		private List<Vector3> points = new List<Vector3>();
		private List<int[]> faces = new List<int[]>();
		private List<Vector2[]> faceUVs;
		private List<int> faceMaterialIndices;
		private float smoothingAngle = 1.038471f;
		public List<MQMaterial> materials;

		public int getVertexCount()
		{
			return points.Count;
		}

		/// <summary>
		/// Total apexes over all faces, which is the length of the separated vertex stream; a quad
		/// plus a triangle gives 7.
		/// </summary>
		public int getSeparatedVertexCount()
		{
			int count = 0;
			for (int i = 0; i < faces.Count; i++)
			{
				count += faces[i].Length;
			}
			return count;
		}

		public int getFaceCount()
		{
			return faces.Count;
		}

		public int[] getFacePointArray(int faceNo)
		{
			return faces[faceNo];
		}

		public Vector3 getPosition(int vertexNo)
		{
			return points[vertexNo];
		}

		public Vector2 getTextureCoord(int faceNo, int apexNo)
		{
			return faceUVs[faceNo][apexNo];
		}

		public float getSmoothingAngle()
		{
			return smoothingAngle;
		}

		/// <summary>
		/// The same unit face normal for every apex; apexNo is not used.
		/// </summary>
		public Vector3 getNormal(int faceNo, int apexNo)
		{
			int[] face = faces[faceNo];
			// Edges from apex 0 to apexes 1 and 2 are normalized before the cross product; the
			// normal's sign follows the apex order, so reversed winding flips it.
			Vector3 p1 = Vector3.Normalize(points[face[1]] - points[face[0]]);
			Vector3 p2 = Vector3.Normalize(points[face[2]] - points[face[0]]);
			return Vector3.Normalize(Vector3.Cross(p1, p2));
		}

		public Vector3 getTangent(int faceNo, int apexNo)
		{
			return Vector3.Empty;
		}

		public Vector3 getBinormal(int faceNo, int apexNo)
		{
			return Vector3.Empty;
		}

		public int getWeightLayersCount()
		{
			return 0;
		}

		public Vector4[] getWeights(int faceNo, int apexNo)
		{
			return null;
		}

		public int getMaterialIndex(int faceNo)
		{
			// Before load the list is null and every face reports material 0.
			if (faceMaterialIndices == null) return 0;
			return faceMaterialIndices[faceNo];
		}

		/// <summary>
		/// Each face starts at the sum of the lengths of the faces before it. A four-apex face
		/// starting at 10 yields (10,11,12) then (10,12,13). The same three-element array is
		/// refilled and yielded each time, so callers must copy it before advancing.
		/// </summary>
		public IEnumerable<int[]> getSeparatedTriangles()
		{
			int index = 0;
			int[] poly = new int[3];
			foreach (int[] face in faces)
			{
				if (face.Length < 3) continue;
				poly[0] = index;
				poly[1] = index + 1;
				for (int i = 2; i < face.Length; i++, poly[1] = poly[2])
				{
					poly[2] = index + i;
					yield return poly;
				}
				index += face.Length;
			}
		}

		public IEnumerable<int[]> getTriangles()
		{
			int[] poly = new int[3];
			foreach (int[] face in faces)
			{
				if (face.Length < 3) continue;
				poly[0] = face[0];
				poly[1] = face[1];
				for (int i = 2; i < face.Length; i++, poly[1] = poly[2])
				{
					poly[2] = face[i];
					yield return poly;
				}
			}
		}

		/// <summary>
		/// A fan has apexes minus two triangles: a triangle adds 1, a quad 2, a two-apex face 0.
		/// </summary>
		public int getTriangleCount()
		{
			int count = 0;
			for (int i = 0; i < faces.Count; i++)
			{
				count += faces[i].Length - 2;
			}
			return count;
		}

		public VertexFlag getIdealVertexFormat()
		{
			VertexFlag flag = VertexFlag.POSITION;
			flag |= VertexFlag.NORMAL;
			flag |= VertexFlag.TANGENT;
			flag |= VertexFlag.BINORMAL;
			flag |= VertexFlag.UVx1;
			return flag;
		}

		// マテリアル数取得

		public int getMaterialCount()
		{
			return materials.Count;
		}

		// マテリアル取得

		public MQMaterial getMaterial(int n)
		{
			if (materials.Count == 0) return new MQMaterial();
			return materials[n];
		}

		// Metasequoiaファイルをロード

		public bool load(string modelFullPath)
		{
			// ファイルストリーム読み込み
			try
			{
				using (FileStream fs = new FileStream(modelFullPath,
					FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					if (!load(fs)) return false;
				}
			}
			catch (System.Exception)
			{
				// Any exception from opening or parsing lands here and clears materials; a false
				// from load(Stream) returns without clearing them.
				materials = null;
				return false;
			}
			return true;
		}

		public bool load(Stream stream)
		{
			// メタセコイアファイル読み込み
			MQDocument doc = new MQDocument();
			doc.Load(stream);

			// すべてのオブジェクトの全頂点・面を抽出
			points = new List<Vector3>();
			faces = new List<int[]>();
			faceUVs = new List<Vector2[]>();
			faceMaterialIndices = new List<int>();
			for (int k = 0; k < doc.GetObjectCount(); k++)
			{
				MQObject obj = doc.GetObject(k);
				for (int j = 0; j < obj.GetFaceCount(); j++)
				{
					// Points of this object are appended only after its faces loop, so offsetIndex
					// equals the vertex count of all earlier objects and stays fixed for this
					// object's faces: after two objects of 8 vertices, apex 3 becomes 19.
					int offsetIndex = points.Count;
					MQFace face = obj.GetFace(j);
					int[] vertices = new int[obj.GetFacePointCount(j)];
					for (int i = 0; i < vertices.Length; i++) vertices[i] = face.GetFacePointArray()[i] + offsetIndex;
					faces.Add(vertices);		// 面数分
					MQCoordinate[] uvs = face.GetUVArray();
					// A face with no UV array gets zero coordinates, so faceUVs stays in step with
					// faces.
					if (uvs != null)
					{
						Vector2[] vecUVs = new Vector2[uvs.Length];
						for (int i = 0; i < uvs.Length; i++) vecUVs[i] = new Vector2(uvs[i].U, uvs[i].V);
						faceUVs.Add(vecUVs);	// 頂点数分
					}
					else faceUVs.Add(new Vector2[vertices.Length]);
					// Overwritten on every face, so after load it holds the facet of the last
					// object that has faces, converted from degrees: 90 gives about 1.5708
					// radians.
					smoothingAngle = obj.Facet / 180f * (float) Math.PI;
					int materialIndex = face.MaterialIndex;	// マテリアル番号
					if (materialIndex == -1) materialIndex = 0;	// 貼られていない面の場合マテリアル番号0
					faceMaterialIndices.Add(materialIndex);
				}
				for (int i = 0; i < obj.GetVertexCount(); i++)
				{
					MQVertext pos = obj.GetVertex(i);
					points.Add(new Vector3(pos.X, pos.Y, -pos.Z));	// 左手系座標系
				}

				// 頂点数ゼロの場合、読込失敗
				if (obj.GetVertexCount() == 0) return false;
			}

			// すべてのマテリアルを抽出
			materials = new List<MQMaterial>();
			for (int k = 0; k < doc.GetMaterialCount(); k++)
			{
				materials.Add(doc.GetMaterial(k));
			}

			// オブジェクト数ゼロの場合、読込失敗
			if (doc.GetObjectCount() == 0) return false;
			return true;
		}

		// 頂点を-1～1の領域に設定し、箱の幅の半分を返す
		public Vector3 normalizeScale()
		{
			Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
			Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
			foreach (Vector3 v in points)
			{
				min = new Vector3(Math.Min(min.X, v.X), Math.Min(min.Y, v.Y), Math.Min(min.Z, v.Z));
				max = new Vector3(Math.Max(max.X, v.X), Math.Max(max.Y, v.Y), Math.Max(max.Z, v.Z));
			}
			// With x in 0..4, y in 0..2 and z in 0..1, size is (2,1,0.5), center (2,1,0.5) and dia
			// 2, so the widest axis lands in -1..1 and (1,0.5,0.25) is returned.
			Vector3 size = (max - min) * 0.5f;
			Vector3 center = (min + max) * 0.5f;
			float dia = Math.Max(size.Z, Math.Max(size.X, size.Y));
			// A point-sized mesh is left unmoved; with no points, max minus min overflows to
			// negative infinity, which also fails this test.
			if (dia > float.Epsilon)
			{
				for (int i = 0; i < points.Count; i++)
				{
					points[i] = (points[i] - center) * (1f / dia);
				}
				return size * (1f / dia);
			}
			return size;
		}

	}
}
