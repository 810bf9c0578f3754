/*
 * Builds a Direct3D vertex declaration from VertexFlag bits, packing elements back to back in
 * stream 0 in a fixed order: position, blend weights, normal, UV sets, tangent, binormal, then the
 * end marker. The running byte offset in totalsize gives each element its Offset and, at the end,
 * the vertex size.
 */
using Microsoft.DirectX.Direct3D;

namespace IO
{
    class DX9MultiVertex
    {
        private short totalsize;
        private int elmCount;
        private VertexElement[] elms;

        public DX9MultiVertex(VertexFlag vt)
        {
            // The array has a fixed capacity of 32 entries, and the end marker takes one of them.
            elms = new VertexElement[32];
            totalsize = 0;
            elmCount = 0;

            addElement(DeclarationType.Float3, DeclarationUsage.Position,0);

            if ((vt & VertexFlag.WTMask) != 0)
            {
                // The weight bits sit above the three UV bits; e.g. a masked value of 16 shifts to
                // 2 Float4 weight elements, with usage indices 0 and 1.
                int bCount = (int)(vt & VertexFlag.WTMask) >> 3;
                for (int i = 0; i < bCount; i++)
                {
                    addElement(DeclarationType.Float4, DeclarationUsage.BlendWeight, (byte)i);
                }

            }
            if ((vt & VertexFlag.NORMAL) != 0)
            {
                addElement(DeclarationType.Float3, DeclarationUsage.Normal, 0);
            }

            if ((vt & VertexFlag.UVMask) != 0)
            {
                int uvCount = (int)(vt & VertexFlag.UVMask);
                for (int i = 0; i < uvCount; i++)
                {
                    addElement(DeclarationType.Float2, DeclarationUsage.TextureCoordinate, (byte)i);
                }
            }

            if ((vt & VertexFlag.TANGENT) != 0)
            {
                addElement(DeclarationType.Float3, DeclarationUsage.Tangent, 0);
            }

            if ((vt & VertexFlag.BINORMAL) != 0)
            {
                addElement(DeclarationType.Float3, DeclarationUsage.BiNormal, 0);
            }
            // Direct3D reads the declaration up to this terminator; unused slots after it keep
            // their default values.
            elms[elmCount]=VertexElement .VertexDeclarationEnd;
            elmCount++;
        }
        public VertexElement[] getElms()
        {
            return elms;
        }
       
        public int getVertexSize()
        {
            // Every element type added here is built from 4-byte floats, so bytes / 4 gives the
            // vertex size in floats: position, normal and one UV set take 12 + 12 + 8 = 32 bytes,
            // giving 8.
            return totalsize / 4;
        }

        private void addElement(DeclarationType ctype, DeclarationUsage cusage, byte cindex)
        {
            elms[elmCount].Stream = 0;
            // Offset is taken before this element's size is added, so it points at the element's
            // first byte.
            elms[elmCount].Offset = totalsize;
            elms[elmCount].DeclarationType = ctype;
            elms[elmCount].DeclarationMethod = DeclarationMethod.Default;
            elms[elmCount].DeclarationUsage = cusage;
            elms[elmCount].UsageIndex = cindex;

            // Types other than Float1 to Float4 add no size.
            switch (ctype)
            {
                case DeclarationType.Float1:
                    totalsize += 1 * 4;
                    break;
                case DeclarationType.Float2:
                    totalsize += 2 * 4;
                    break;
                case DeclarationType.Float3:
                    totalsize += 3 * 4;
                    break;
                case DeclarationType.Float4:
                    totalsize += 4 * 4;
                    break;
            }

            elmCount++;
        }
    }
}
