/*
 * Draws a filled circle as a 64-slice triangle fan around the local origin, sized to the rect's
 * shorter side.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quavidex.ItemUpgrader
{
    /// <summary>Filled disc graphic.</summary>
    public sealed class DiskGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            float radius = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) / 2f;
            vh.AddVert(Vector2.zero, color, Vector2.zero);
            // Emits 65 rim points; the last one repeats the first so the fan closes.
            for (int i = 0; i <= 64; i++)
            {
                float a = i * Mathf.PI * 2f / 64f;
                vh.AddVert(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, color, Vector2.zero);
            }
            // Each slice joins the center with two neighboring rim points; i + 1 reaches 65, the
            // duplicated point.
            for (int i = 1; i <= 64; i++) vh.AddTriangle(0, i, i + 1);
        }
    }
}
