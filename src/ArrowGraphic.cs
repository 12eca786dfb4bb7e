/*
 * Draws one flat-colored triangle with its apex at the top center and its base across the bottom
 * edge.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quavidex.ItemUpgrader
{
    /// <summary>An upward-pointing triangle arrow.</summary>
    public sealed class ArrowGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Half extents are placed around the local origin, so the triangle matches the rect
            // when the pivot is centered.
            float width = rectTransform.rect.width / 2f, height = rectTransform.rect.height / 2f;
            vh.AddVert(new Vector2(0, height), color, Vector2.zero);
            vh.AddVert(new Vector2(width, -height), color, Vector2.zero);
            vh.AddVert(new Vector2(-width, -height), color, Vector2.zero);
            vh.AddTriangle(0, 1, 2);
        }
    }
}
