/*
 * Draws a filled arrow pointing along +x with its tip at the local origin. One triangle forms the
 * head, with barbs at x −14, and two triangles form a shaft 10 units thick running back to x −32.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BazaarGauntlet
{
    internal sealed class GauntletArrowGraphic : Graphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var points = new[]
            {
                Vector2.zero, new(-14, 12), new(-14, 5), new(-32, 5), new(-32, -5), new(-14, -5), new(-14, -12)
            };
            foreach (var point in points) mesh.AddVert(point, color, Vector4.zero);
            mesh.AddTriangle(0, 1, 6);
            mesh.AddTriangle(4, 5, 2);
            mesh.AddTriangle(4, 2, 3);
        }
    }
}
