// Stand-in for Managed DirectX's mesh and buffers (Microsoft.DirectX.Direct3D), which need Windows.
// Real where the project's logic rests on the result: the vertex, index and attribute buffers hold
// the bytes written into them, and ConvertPointRepsToAdjacency matches edges. Drawing, normals,
// tangents and optimization do nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.DirectX.Direct3D;

namespace Microsoft.DirectX
{
    /// <summary>Writes values, structs and arrays as bytes into the buffer it was locked from.</summary>
    public class GraphicsStream : IDisposable
    {
        private byte[] buffer;
        private int position;

        internal GraphicsStream(byte[] buffer, int offset)
        {
            this.buffer = buffer;
            position = offset;
        }

        public void Write(object value)
        {
            Array array = value as Array;
            int size = array != null ? Marshal.SizeOf(array.GetType().GetElementType()) * array.Length : Marshal.SizeOf(value);
            if (position + size > buffer.Length)
            {
                throw new InvalidOperationException("Write past the end of the locked buffer.");
            }
            GCHandle handle = GCHandle.Alloc(array != null ? value : new byte[size], GCHandleType.Pinned);
            try
            {
                if (array == null)
                {
                    Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
                }
                Marshal.Copy(handle.AddrOfPinnedObject(), buffer, position, size);
            }
            finally
            {
                handle.Free();
            }
            position += size;
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.DirectX.Direct3D
{
    [Flags]
    public enum MeshFlags { Use32Bit = 0x1, Managed = 0x220, OptimizeAttributeSort = 0x2000000, OptimizeVertexCache = 0x4000000 }
    [Flags]
    public enum LockFlags { None = 0 }
    public enum DeclarationType { Float1 = 0, Float2 = 1, Float3 = 2, Float4 = 3, Unused = 17 }
    public enum DeclarationMethod { Default = 0 }
    public enum DeclarationUsage { Position = 0, BlendWeight = 1, Normal = 3, TextureCoordinate = 5, Tangent = 6, BiNormal = 7 }

    public struct VertexElement
    {
        public short Stream;
        public short Offset;
        public DeclarationType DeclarationType;
        public DeclarationMethod DeclarationMethod;
        public DeclarationUsage DeclarationUsage;
        public byte UsageIndex;

        public VertexElement(short stream, short offset, DeclarationType declType, DeclarationMethod declMethod, DeclarationUsage declUsage, byte usageIndex)
        {
            Stream = stream;
            Offset = offset;
            DeclarationType = declType;
            DeclarationMethod = declMethod;
            DeclarationUsage = declUsage;
            UsageIndex = usageIndex;
        }

        /// <summary>The marker that ends a declaration, as D3DDECL_END.</summary>
        public static readonly VertexElement VertexDeclarationEnd = new VertexElement(0xFF, 0, DeclarationType.Unused, DeclarationMethod.Default, DeclarationUsage.Position, 0);
    }

    public class VertexBuffer
    {
        internal byte[] Data;

        internal VertexBuffer(int size)
        {
            Data = new byte[size];
        }

        /// <summary>
        /// sizeToLock and flags are ignored: the stream is bounded by the end of the whole buffer,
        /// not by the locked range as in Managed DirectX.
        /// </summary>
        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags)
        {
            return new GraphicsStream(Data, offsetToLock);
        }

        public void Unlock()
        {
        }
    }

    /// <summary>
    /// Derives from VertexBuffer here, so an IndexBuffer is accepted wherever a VertexBuffer is; in
    /// Managed DirectX the two are separate resource classes.
    /// </summary>
    public class IndexBuffer : VertexBuffer
    {
        internal IndexBuffer(int size) : base(size)
        {
        }
    }

    public class Mesh : IDisposable
    {
        private VertexBuffer vertexBuffer;
        private IndexBuffer indexBuffer;
        private int[] attributes;
        private bool use32Bit;

        public Mesh(int numFaces, int numVertices, MeshFlags options, VertexElement[] declaration, Device device)
        {
            int stride = 0;
            foreach (VertexElement e in declaration)
            {
                if (e.Stream == 0xFF) break;
                stride = Math.Max(stride, e.Offset + ((int)e.DeclarationType + 1) * 4);
            }
            use32Bit = (options & MeshFlags.Use32Bit) != 0;
            vertexBuffer = new VertexBuffer(numVertices * stride);
            indexBuffer = new IndexBuffer(numFaces * 3 * (use32Bit ? 4 : 2));
            attributes = new int[numFaces];
        }

        public VertexBuffer VertexBuffer
        {
            get { return vertexBuffer; }
        }

        public IndexBuffer IndexBuffer
        {
            get { return indexBuffer; }
        }

        public int[] LockAttributeBufferArray(LockFlags flags)
        {
            return (int[])attributes.Clone();
        }

        public void UnlockAttributeBuffer(int[] dataAttribute)
        {
            Array.Copy(dataAttribute, attributes, attributes.Length);
        }

        private int Index(int i)
        {
            return use32Bit ? BitConverter.ToInt32(indexBuffer.Data, i * 4) : BitConverter.ToInt16(indexBuffer.Data, i * 2);
        }

        /// <summary>
        /// Three entries a triangle: the triangle across each edge, or -1. Edges are matched by the
        /// point reps of their two ends, in either direction.
        /// </summary>
        public int[] ConvertPointRepsToAdjacency(int[] pointReps)
        {
            int[] adjacency = new int[attributes.Length * 3];
            Dictionary<long, List<int>> edges = new Dictionary<long, List<int>>();
            for (int i = 0; i < adjacency.Length; i++)
            {
                long key = EdgeKey(pointReps, i);
                List<int> list;
                if (!edges.TryGetValue(key, out list))
                {
                    edges.Add(key, list = new List<int>());
                }
                list.Add(i / 3);
            }
            for (int i = 0; i < adjacency.Length; i++)
            {
                adjacency[i] = -1;
                foreach (int face in edges[EdgeKey(pointReps, i)])
                {
                    if (face != i / 3)
                    {
                        adjacency[i] = face;
                        break;
                    }
                }
            }
            return adjacency;
        }

        private long EdgeKey(int[] pointReps, int edge)
        {
            int a = pointReps[Index(edge)];
            int b = pointReps[Index(edge - edge % 3 + (edge + 1) % 3)];
            return ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
        }

        /// <summary>
        /// The vertex buffer keeps whatever normal bytes were written into it; Managed DirectX
        /// computes the normals from the faces.
        /// </summary>
        public void ComputeNormals(int[] adjacency)
        {
        }

        public void ComputeTangent(int texStage, int tangentIndex, int binormIndex, int wrap, int[] adjacency)
        {
        }

        /// <summary>
        /// Faces, vertices and attributes keep their order, so earlier indices stay valid; Managed
        /// DirectX may reorder them.
        /// </summary>
        public void OptimizeInPlace(MeshFlags flags, int[] adjacencyIn)
        {
        }

        public void DrawSubset(int attributeID)
        {
        }

        public void Dispose()
        {
        }
    }
}
