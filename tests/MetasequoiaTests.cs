/*
 * Checks MQDocument's reading of Metasequoia text: materials, objects, faces and UVs, mirrored
 * objects, refusal of trial-noise files, invalid-format errors, skipping of a binary chunk by its
 * bracketed length, and numbers read under a comma-decimal culture. Model is also the shared input
 * of the dialog and mesh tests, and Load parses any text from a memory stream.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Metasequoia;
using Xunit;

namespace IO.Tests
{
    public class MetasequoiaTests
    {
        /// <summary>
        /// Other tests depend on these values: "red" sets every material attribute, "plain" only
        /// shader and col, vertex 4 has z -1.5, and the quad has material 1 with UVs while the
        /// triangle has neither.
        /// </summary>
        internal const string Model =
            "Metasequoia Document\nFormat Text Ver 1.0\n\n" +
            "Scene {\n\tpos 0.0 0.0 1500.0\n}\n" +
            "Material 2 {\n" +
            "\t\"red\" col(1.000 0.250 0.500 0.750) dif(0.800) amb(0.600) emi(0.100) spc(0.200) power(5.50) tex(\"red.png\") bump(\"nm.png\")\n" +
            "\t\"plain\" shader(3) col(0.5 0.5 0.5 1.0)\n" +
            "}\n" +
            "Object \"obj1\" {\n" +
            "\tfacet 59.5\n" +
            "\tvertex 5 {\n" +
            "\t\t0.0 0.0 0.0\n\t\t2.0 0.0 0.0\n\t\t2.0 1.0 0.0\n\t\t0.0 1.0 0.5\n\t\t1.0 2.0 -1.5\n" +
            "\t}\n" +
            "\tface 2 {\n" +
            "\t\t4 V(0 1 2 3) M(1) UV(0.0 0.0 1.0 0.0 1.0 1.0 0.0 1.0)\n" +
            "\t\t3 V(3 2 4)\n" +
            "\t}\n" +
            "}\nEof\n";

        internal static MQDocument Load(string text)
        {
            MQDocument doc = new MQDocument();
            doc.Load(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            return doc;
        }

        [Fact]
        public void LoadsMaterialsObjectsFacesAndUVsFromAFile()
        {
            // This uses the path overload of Load, and the file is deleted before the asserts.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, Model);
            MQDocument doc = new MQDocument();
            doc.Load(path);
            File.Delete(path);

            Assert.Equal(2, doc.GetMaterialCount());
            MQMaterial red = doc.GetMaterial(0);
            Assert.Equal("red", red.Name);
            // col's four numbers are read as red, green, blue and alpha.
            Assert.Equal(new[] { 1f, 0.25f, 0.5f, 0.75f }, new[] { red.Color.red, red.Color.green, red.Color.blue, red.Alpha });
            Assert.Equal(new[] { 0.8f, 0.6f, 0.1f, 0.2f, 5.5f }, new[] { red.Diffuse, red.Ambient, red.Emission, red.Specular, red.Power });
            Assert.Equal("red.png", red.TextureName);
            Assert.Equal("nm.png", red.BumpName);
            Assert.Equal(0.5f, doc.GetMaterial(1).Color.red);

            MQObject obj = doc.GetObject(0);
            Assert.Equal("obj1", obj.Name);
            Assert.Equal(59.5f, obj.Facet);
            Assert.Equal(5, obj.GetVertexCount());
            Assert.Equal(-1.5f, obj.GetVertex(4).Z);
            Assert.Equal(2, obj.GetFaceCount());
            MQFace quad = obj.GetFace(0);
            Assert.Equal(new[] { 0, 1, 2, 3 }, quad.GetFacePointArray());
            Assert.Equal(1, quad.MaterialIndex);
            // The quad's third UV pair is (1.0, 1.0).
            Assert.Equal(1f, quad.GetUVArray()[2].U);
            Assert.Equal(1f, quad.GetUVArray()[2].V);
            Assert.Equal(new[] { 3, 2, 4 }, obj.GetFace(1).GetFacePointArray());
            // A face with no M( ) gets material index -1.
            Assert.Equal(-1, obj.GetFace(1).MaterialIndex);
        }

        [Fact]
        public void MirrorDoublesVerticesAndFacesWithReversedCorners()
        {
            // mirror 1 takes the place of the facet line.
            MQObject obj = Load(Model.Replace("\tfacet 59.5\n", "\tmirror 1\n")).GetObject(0);

            // 5 vertices become 10 and 2 faces become 4. Vertex 6, the copy of vertex 1 at (2, 0,
            // 0), has X negated to -2.
            Assert.Equal(10, obj.GetVertexCount());
            Assert.Equal(4, obj.GetFaceCount());
            Assert.Equal(-2f, obj.GetVertex(6).X);
            // The copy of the quad's corners 0 1 2 3 is shifted by 5 and reversed to 8 7 6 5. It
            // keeps material 1, and its UV[1] belongs to the copy of corner 2, with U 1.
            Assert.Equal(new[] { 8, 7, 6, 5 }, obj.GetFace(2).GetFacePointArray());
            Assert.Equal(1, obj.GetFace(2).MaterialIndex);
            Assert.Equal(1f, obj.GetFace(2).GetUVArray()[1].U);
            Assert.Equal(3, obj.GetFacePointCount(3));
        }

        [Fact]
        public void TrialNoiseFileIsRefused()
        {
            // A TrialNoise line before Scene makes Load throw MQNoSupportChunkException.
            string trial = Model.Replace("Scene {", "TrialNoise 1\nScene {");
            Assert.Throws<MQNoSupportChunkException>(() => Load(trial));
        }

        [Fact]
        public void BrokenFilesAreInvalidFormat()
        {
            // These cases are a wrong header, a file cut off before the triangle's line inside the
            // face chunk, and a face line without its V marker.
            Assert.Throws<MQInvalidFormatException>(() => Load("Metasequoia Text\n"));
            Assert.Throws<MQInvalidFormatException>(() => Load(Model.Substring(0, Model.IndexOf("\t\t3 V"))));
            Assert.Throws<MQInvalidFormatException>(() => Load(Model.Replace("4 V(0 1 2 3)", "4 (0 1 2 3)")));
        }

        [Fact]
        public void UnknownChunksBinaryIsSkippedByItsBracketedLength()
        {
            // Skip seeks the stream, which the reader has read ahead of it, so the data begins at
            // byte 4096, where a whole number of its buffers end. One vertex (40.5, 0, 0) holds a
            // quote byte, which would swallow the closing brace if too few bytes were skipped.
            string head = "Metasequoia Document\nFormat Text Ver 1.0\n\nBVertex 1 {\n";
            string vector = "\tVector 1 [12]\n";
            MemoryStream file = new MemoryStream();
            // All characters here are ASCII, so the newline padding puts the end of the Vector
            // line at exactly byte 4096.
            byte[] text = Encoding.UTF8.GetBytes(head + new string('\n', 4096 - head.Length - vector.Length) + vector);
            file.Write(text, 0, text.Length);
            // The 4-byte float and 8 zero bytes make the 12 bytes that [12] announces, one vertex
            // of three floats.
            file.Write(System.BitConverter.GetBytes(40.5f), 0, 4);
            file.Write(new byte[8], 0, 8);
            // The brace closes BVertex, and the rest of Model follows from Scene on.
            byte[] rest = Encoding.UTF8.GetBytes("}\n" + Model.Substring(Model.IndexOf("Scene")));
            file.Write(rest, 0, rest.Length);
            file.Position = 0;

            MQDocument doc = new MQDocument();
            doc.Load(file);

            // Parsing after the skip still reaches both materials and the object.
            Assert.Equal(2, doc.GetMaterialCount());
            Assert.Equal("obj1", doc.GetObject(0).Name);
        }

        [Fact]
        public void NumbersReadTheSameUnderACommaCulture()
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma. The culture is restored in finally so that later
            // tests on this thread are not affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                MQDocument doc = Load(Model);
                Assert.Equal(0.25f, doc.GetMaterial(0).Color.green);
                Assert.Equal(59.5f, doc.GetObject(0).Facet);
                Assert.Equal(-1.5f, doc.GetObject(0).GetVertex(4).Z);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }
    }
}
