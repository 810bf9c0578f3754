/*
 * Turns the faces of an IMeshLoader into a Direct3D 9 mesh whose vertex layout comes from the
 * loader's ideal format via DX9MultiVertex. Vertices are written once per face corner, and a point
 * map turns corners that share a loader point into triangle adjacency. Adjacency across edges
 * whose face normals differ by more than the smoothing angle is cut. That adjacency then steers
 * the optional normal and tangent computation and the final optimization. For normals and
 * materials, each face counts as a fan of (points - 2) triangles.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace IO
{
    class DX9MeshGenerator
    {
        public Microsoft.DirectX.Direct3D.Mesh generateMesh(Microsoft.DirectX.Direct3D.Device device,IMeshLoader m, bool bComputeNormal, bool bComputeTangent)
        {
            DX9MultiVertex mv = new DX9MultiVertex(m.getIdealVertexFormat());

            // 32-bit indices let vertex numbers exceed 65535; the vertex count must equal the
            // total number of face corners written below.
            Microsoft.DirectX.Direct3D.Mesh mesh = new Mesh(m.getTriangleCount(), m.getSeparatedVertexCount(), MeshFlags.Use32Bit, mv.getElms(), device);

            Microsoft.DirectX.Direct3D.VertexBuffer vb = mesh.VertexBuffer;
            using (GraphicsStream stm = vb.Lock(0,0,LockFlags.None))
            {
                VertexFlag vf = m.getIdealVertexFormat();

                for (int i=0;i<m.getFaceCount();i++)
                {
                    int[] pointNumbers = m.getFacePointArray(i);
                    for (int j = 0; j < pointNumbers.Length; j++)
                    {
                        // Fields are written in the same order DX9MultiVertex declares them:
                        // position, weights, normal, UV sets, tangent, binormal.
                        stm.Write(m.getPosition(pointNumbers[j]));
                        if ((vf & VertexFlag.WTMask) != 0)
                        {
                            stm.Write(m.getWeights(i, j));
                        }
                        if ((vf & VertexFlag.NORMAL) != 0)
                        {
                            stm.Write(m.getNormal(i, j));
                        }
                        // One coordinate for each UV set the low three bits declare.
                        for (int k = 0; k < (int)(vf & VertexFlag.UVMask); k++)
                        {
                            stm.Write(m.getTextureCoord(i, j));
                        }
                        if ((vf & VertexFlag.TANGENT) != 0)
                        {
                            stm.Write(m.getTangent(i, j));
                        }
                        if ((vf & VertexFlag.BINORMAL) != 0)
                        {
                            stm.Write(m.getBinormal(i, j));
                        }
                    }
                }
                vb.Unlock();
            }

            Microsoft.DirectX.Direct3D.IndexBuffer ib = mesh.IndexBuffer;
            GraphicsStream stm1=ib.Lock(0, 0, LockFlags.None);
            foreach(int [] triangle in m.getSeparatedTriangles())
            {
                for (int i = 0; i < 3; i++)
                {
                    stm1.Write(triangle[i]);
                }
            }
            ib.Unlock();

            int[] pmap = new int[m.getSeparatedVertexCount()];

            int pCount = 0;
            for (int i=0;i<m.getFaceCount();i++)
            {
                int[] vertNumbers = m.getFacePointArray(i);
                for (int j=0;j<vertNumbers.Length;j++)
                {
                    // Each separated vertex maps to the loader point it came from, so corners at
                    // the same point count as one when adjacency is built.
                    pmap[pCount] = vertNumbers[j];
                    pCount++;
                }
                
            }

            // Holds three entries per triangle, each being the neighbouring triangle across that
            // edge, or -1 for none.
            int[] adj = mesh.ConvertPointRepsToAdjacency(pmap);

            List<Vector3> faceNormal = new List<Vector3>();

            for (int i = 0; i < m.getFaceCount(); i++)
            {
                int[] pointNumbers = m.getFacePointArray(i);
                Vector3 u1 = Vector3.Normalize( m.getPosition(pointNumbers[1]) - m.getPosition(pointNumbers[0]));
                Vector3 u2 = Vector3.Normalize( m.getPosition(pointNumbers[2]) - m.getPosition(pointNumbers[0]));

                Vector3 u = Vector3.Normalize(Vector3.Cross(u1, u2));
                // Adds one copy of the face normal per fan triangle, so a quad adds it twice and
                // the list is indexed like triangles.
                for (int j = 2; j < pointNumbers.Length; j++)
                {

                    faceNormal.Add(u);
                }
            }

            for (int i = 0; i < adj.Length; i++)
            {
                if (adj[i] != -1)
                {
                    // Entry i belongs to triangle i / 3; e.g. i = 7 is edge 1 of triangle 2.
                    int n = i / 3;
                    int j = adj[i];

                    // Both normals are unit length, so Acos gives the angle between them in
                    // radians, from 0 to pi, and the smoothing angle is compared in those units.
                    float angle=(float)Math.Acos(Vector3.Dot(faceNormal[n], faceNormal[j]));

                    if (angle > m.getSmoothingAngle())
                    {
                        // A cut edge is treated as a border, so computed normals and tangents are
                        // not averaged across it and the crease stays sharp.
                        adj[i] = -1;
                    }
                }
            }

            if (bComputeNormal)
            {
                mesh.ComputeNormals(adj);
            }

            if (bComputeTangent)
            {
                mesh.ComputeTangent(0, 0, 0, 0, adj);
            }

            int[] attrBuf=mesh.LockAttributeBufferArray(0);
            int triCount = 0;
            for (int i = 0; i < m.getFaceCount(); i++)
            {
                int[] pntNum = m.getFacePointArray(i);
                for (int j = 2; j < pntNum.Length; j++)
                {
                    // Writes one attribute per fan triangle, in the same order as faceNormal,
                    // holding the face's material index.
                    attrBuf[triCount] = m.getMaterialIndex(i);
                    triCount++;
                }
            }
            mesh.UnlockAttributeBuffer(attrBuf);

            // Attribute sort groups the triangles by material into subsets; adj is passed as the
            // adjacency of the mesh as it stands before reordering.
            mesh.OptimizeInPlace(MeshFlags.OptimizeAttributeSort | MeshFlags.OptimizeVertexCache, adj);

            return mesh;
        }
    }
}
