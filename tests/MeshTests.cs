/*
 * Checks how MQOMeshLoader turns the shared Model text into triangles, scaled positions and vertex
 * formats, how DX9MultiVertex builds vertex declarations from vertex flags, and which material
 * DX9MeshGenerator gives each triangle. LoadModel parses the text from memory and asserts that the
 * load succeeded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace IO.Tests
{
    public class MeshTests
    {
        static MQOMeshLoader LoadModel()
        {
            MQOMeshLoader loader = new MQOMeshLoader();
            Assert.True(loader.load(new MemoryStream(Encoding.UTF8.GetBytes(MetasequoiaTests.Model))));
            return loader;
        }

        [Fact]
        public void LoaderMakesPlainFacesNegatesZAndFans()
        {
            MQOMeshLoader loader = LoadModel();

            // Face 0 names material 1, and face 1, which names none, gets material 0.
            Assert.Equal(0, loader.getMaterialIndex(1));
            Assert.Equal(1, loader.getMaterialIndex(0));
            // Z is negated: vertex 4's z of -1.5 becomes 1.5, and vertex 3's 0.5 becomes -0.5.
            Assert.Equal(1.5f, loader.getPosition(4).Z);
            Assert.Equal(-0.5f, loader.getPosition(3).Z);
            Assert.Equal(1f, loader.getTextureCoord(0, 1).X);
            // The facet of 59.5 degrees comes back in radians, compared to 5 decimal places.
            Assert.Equal(59.5f / 180f * (float)System.Math.PI, loader.getSmoothingAngle(), 5);
            // The quad fans into two triangles and the triangle stays one, making 3. Each face
            // keeps its own corners, 4 + 3 = 7 separated vertices.
            Assert.Equal(3, loader.getTriangleCount());
            Assert.Equal(7, loader.getSeparatedVertexCount());
            int[][] triangles = loader.getSeparatedTriangles().Select(t => (int[])t.Clone()).ToArray();
            // The quad fans from its first corner, and the triangle's separated corners are
            // numbered 4 to 6 after the quad's.
            Assert.Equal(new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 }, new[] { 4, 5, 6 } }, triangles);
            int[][] shared = loader.getTriangles().Select(t => (int[])t.Clone()).ToArray();
            // Shared indices keep the document's vertex numbers, so the triangle is 3 2 4.
            Assert.Equal(new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 }, new[] { 3, 2, 4 } }, shared);
        }

        [Fact]
        public void NormalizeScaleFitsTheLongestSideToMinusOneToOne()
        {
            MQOMeshLoader loader = LoadModel();

            Vector3 half = loader.normalizeScale();

            // x 0..2, y 0..2, z -0.5..1.5: every side is 2 long, so the half-size is 1 on each.
            Assert.Equal(new[] { 1f, 1f, 1f }, new[] { half.X, half.Y, half.Z });
            Assert.Equal(new[] { -1f, -1f, -1f }, new[] { loader.getPosition(0).X, loader.getPosition(0).Y, loader.getPosition(3).Z });
            // With centre (1, 1, 0.5) and half-size 1, vertex 4 at (1, 2, 1.5) maps to (0, 1, 1).
            Assert.Equal(new[] { 0f, 1f, 1f }, new[] { loader.getPosition(4).X, loader.getPosition(4).Y, loader.getPosition(4).Z });
        }

        [Fact]
        public void MissingOrEmptyModelIsNotLoaded()
        {
            // A missing file makes load return false.
            Assert.False(new MQOMeshLoader().load(Path.Combine(Path.GetTempPath(), "no-such-model.mqo")));
            MQOMeshLoader empty = new MQOMeshLoader();
            // A document with only its header and Eof, and no object, also makes load return
            // false.
            Assert.False(empty.load(new MemoryStream(Encoding.UTF8.GetBytes("Metasequoia Document\nEof\n"))));
        }

        [Fact]
        public void VertexDeclarationFollowsTheLoadersFormat()
        {
            // The format comes from a loader that has loaded nothing.
            DX9MultiVertex mv = new DX9MultiVertex(new MQOMeshLoader().getIdealVertexFormat());

            VertexElement[] elms = mv.getElms();
            Assert.Equal(
                new[] { DeclarationUsage.Position, DeclarationUsage.Normal, DeclarationUsage.TextureCoordinate, DeclarationUsage.Tangent, DeclarationUsage.BiNormal },
                elms.Take(5).Select(e => e.DeclarationUsage).ToArray());
            // Position takes 12 bytes, normal 12, the UV 8, then tangent and binormal 12 each.
            // That makes 56 bytes.
            Assert.Equal(new short[] { 0, 12, 24, 32, 44 }, elms.Take(5).Select(e => e.Offset).ToArray());
            Assert.Equal(VertexElement.VertexDeclarationEnd.Stream, elms[5].Stream);
            // The size is counted in 4-byte units: 56 / 4 = 14.
            Assert.Equal(14, mv.getVertexSize());
        }

        [Fact]
        public void BlendWeightsAndUVSetsAreCountedFromTheFlags()
        {
            DX9MultiVertex mv = new DX9MultiVertex(VertexFlag.POSITION | (VertexFlag)0x10 | (VertexFlag)0x2);

            Assert.Equal(
                new[] { DeclarationUsage.Position, DeclarationUsage.BlendWeight, DeclarationUsage.BlendWeight, DeclarationUsage.TextureCoordinate, DeclarationUsage.TextureCoordinate },
                mv.getElms().Take(5).Select(e => e.DeclarationUsage).ToArray());
            // 12 bytes of position, two 16-byte blend weights and two 8-byte UV sets make 60
            // bytes, so 15 units.
            Assert.Equal((12 + 16 * 2 + 8 * 2) / 4, mv.getVertexSize());
        }

        [Fact]
        public void GeneratedMeshGivesEachTriangleItsFacesMaterial()
        {
            MQOMeshLoader loader = LoadModel();
            Device device = new Device(0, DeviceType.Hardware, System.IntPtr.Zero, CreateFlags.HardwareVertexProcessing, new PresentParameters());

            Mesh mesh = new DX9MeshGenerator().generateMesh(device, loader, true, true);

            // The attribute buffer has one entry per triangle: the quad's two get material 1 and
            // the triangle gets 0.
            Assert.Equal(new[] { 1, 1, 0 }, mesh.LockAttributeBufferArray(LockFlags.None));
        }
    }
}
