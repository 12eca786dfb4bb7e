/*
 * Draws a hollow rectangle outline as four solid quads along the inside of the rect, each made of
 * two triangles that share a diagonal.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quavidex.ItemUpgrader
{
    /// <summary>Custom graphic that draws a rectangular border of the given thickness.</summary>
    public sealed class FrameGraphic : MaskableGraphic
    {
        /// <summary>
        /// Bar width in the rect's local units, measured inward from each edge.
        /// </summary>
        public float Thickness = 1f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            float t = Thickness;
            Add(vh, r.xMin, r.yMax - t, r.xMax, r.yMax);
            Add(vh, r.xMin, r.yMin, r.xMax, r.yMin + t);
            // Side bars stop t short of the top and bottom so they do not overlap the full-width
            // bars at the corners.
            Add(vh, r.xMin, r.yMin + t, r.xMin + t, r.yMax - t);
            Add(vh, r.xMax - t, r.yMin + t, r.xMax, r.yMax - t);
        }

        private void Add(VertexHelper vh, float x0, float y0, float x1, float y1)
        {
            // Indices are offset by the vertices already added, so each quad's triangles point at
            // its own four corners.
            int i = vh.currentVertCount;
            vh.AddVert(new Vector2(x0, y0), color, Vector2.zero);
            vh.AddVert(new Vector2(x0, y1), color, Vector2.zero);
            vh.AddVert(new Vector2(x1, y1), color, Vector2.zero);
            vh.AddVert(new Vector2(x1, y0), color, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
