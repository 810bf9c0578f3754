using System;
using System.Collections.Generic;
using Microsoft.DirectX;

namespace IO
{
    /// <summary>
    /// Vertex contents: the low three bits count UV sets, bits 3-5 count blend weights, and one bit
    /// each above them marks position, normal, tangent and binormal.
    /// </summary>
    [Flags]
    public enum VertexFlag
    {
        UVx1 = 0x1,
        UVMask = 0x7,
        WTMask = 0x38,
        POSITION = 0x40,
        NORMAL = 0x80,
        TANGENT = 0x100,
        BINORMAL = 0x200
    }

    /// <summary>
    /// A model as DX9MeshGenerator reads it: faces of point numbers, with per-corner attributes.
    /// </summary>
    interface IMeshLoader
    {
        VertexFlag getIdealVertexFormat();
        int getTriangleCount();
        int getSeparatedVertexCount();
        int getFaceCount();
        int[] getFacePointArray(int faceNo);
        Vector3 getPosition(int vertexNo);
        Vector4[] getWeights(int faceNo, int apexNo);
        Vector3 getNormal(int faceNo, int apexNo);
        Vector2 getTextureCoord(int faceNo, int apexNo);
        Vector3 getTangent(int faceNo, int apexNo);
        Vector3 getBinormal(int faceNo, int apexNo);
        IEnumerable<int[]> getSeparatedTriangles();
        float getSmoothingAngle();
        int getMaterialIndex(int faceNo);
    }
}
