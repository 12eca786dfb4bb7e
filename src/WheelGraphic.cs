/*
 * Draws a circular dial: a dark ring, an orange arc that runs clockwise from twelve o'clock over
 * the chance fraction, and 60 tick marks whose color shows the last result. SetChance, SetResult
 * and ClearResult only change state and mark the vertices dirty; OnPopulateMesh rebuilds the mesh
 * from that state.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Quavidex.ItemUpgrader
{
    /// <summary>An instrument dial that fills by success chance and marks results.</summary>
    public sealed class WheelGraphic : MaskableGraphic
    {
        /// <summary>
        /// Fraction of the ring to fill, kept in 0..1.
        /// </summary>
        private float chance;
        private Color ticks = new Color(.36f, .39f, .44f, 1);

        public void SetChance(float value)
        {
            // Rebuilds only when the value changed; the stored value is clamped, so 1.4 becomes 1.
            if (Math.Abs(chance - value) > .00000001f) { chance = Mathf.Clamp01(value); SetVerticesDirty(); }
        }
        public void SetResult(bool won)
        {
            ticks = won ? new Color(.4f, .85f, .56f, 1) : new Color(.78f, .3f, .22f, 1);
            SetVerticesDirty();
        }
        public void ClearResult()
        {
            ticks = new Color(.36f, .39f, .44f, 1);
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            float r = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) / 2f;
            Arc(vh, r * 0.62f, r * 0.82f, 360f, new Color(.17f, .2f, .25f, 1));
            // Sine for x and cosine for y start the arc at the top and run it clockwise; a chance
            // of zero draws no arc.
            if (chance > 0f) Arc(vh, r * 0.62f, r * 0.82f, chance * 360f, new Color(1f, .61f, .17f, 1));
            // Every fifth tick is longer, starting at .86 of the radius instead of .89, and 1.5
            // units wide on each side instead of 1.
            for (int i = 0; i < 60; i++)
            {
                float a = i * Mathf.PI * 2f / 60f;
                Vector2 v = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                // d is perpendicular to the tick's direction and sets its half-width.
                Vector2 d = new Vector2(v.y, -v.x) * (i % 5 == 0 ? 1.5f : 1f);
                Vector2 p0 = v * r * (i % 5 == 0 ? .86f : .89f), p1 = v * r * .95f;
                Quad(vh, p0 - d, p0 + d, p1 + d, p1 - d, ticks);
            }
        }

        private static void Arc(VertexHelper vh, float inner, float outer, float degrees, Color tint)
        {
            // About one segment per 2 degrees, at least one: 90 degrees gives 45 segments and 0.36
            // degrees gives 1.
            int segments = Math.Max(1, (int)Math.Ceiling(degrees / 2f));
            for (int j = 0; j < segments; j++)
            {
                float a0 = degrees * j / segments * Mathf.Deg2Rad, a1 = degrees * (j + 1) / segments * Mathf.Deg2Rad;
                Vector2 v0 = new Vector2(Mathf.Sin(a0), Mathf.Cos(a0)), v1 = new Vector2(Mathf.Sin(a1), Mathf.Cos(a1));
                Quad(vh, v0 * inner, v0 * outer, v1 * outer, v1 * inner, tint);
            }
        }
        private static void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint)
        {
            // The base index puts the two triangles onto this quad's four new vertices.
            int i = vh.currentVertCount;
            vh.AddVert(a, tint, Vector2.zero); vh.AddVert(b, tint, Vector2.zero); vh.AddVert(c, tint, Vector2.zero); vh.AddVert(d, tint, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
