// The model import's part for the face patch, built in code: a small skinned head (sphere on a neck) with Neck and Head bones and a drawn face texture.
using System.Collections.Generic;
using UnityEngine;

public static class FaceTestHead
{
    public const float HeadRadius = 0.1f;
    /// <summary>
    /// The sphere spans y 1.52 to 1.72, and the neck tube (1.42 to 1.54) reaches 0.02 into its
    /// underside, so the two parts leave no gap.
    /// </summary>
    public static readonly Vector3 HeadCenter = new Vector3(0f, 1.62f, 0f);

    // The head faces +Z. The face texture is an equirectangular map of the sphere (front at u = 0.5,
    // v from 0.2 at the bottom to 1 at the top) above a plain neck strip (v below 0.2).
    public static GameObject Build(string name = "FaceTestModel", int textureSize = 256)
    {
        var root = new GameObject(name);
        // The root sits at the origin, so the Neck bone is at world y 1.45 and the Head bone at
        // 1.45 + 0.08 = 1.53, near the bottom of the sphere.
        var neck = new GameObject("Neck").transform;
        neck.SetParent(root.transform, false);
        neck.localPosition = new Vector3(0f, 1.45f, 0f);
        var head = new GameObject("Head").transform;
        head.SetParent(neck, false);
        head.localPosition = new Vector3(0f, 0.08f, 0f);

        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var weights = new List<BoneWeight>();
        var triangles = new List<int>();
        // Each ring holds lonSegments + 1 vertices, and the last one repeats the first at u = 1 so
        // the texture seam wraps, giving 33 × 25 = 825 head vertices.
        const int lonSegments = 32, latSegments = 24;
        for (int lat = 0; lat <= latSegments; lat++)
        {
            float theta = Mathf.PI * lat / latSegments;
            for (int lon = 0; lon <= lonSegments; lon++)
            {
                float phi = 2f * Mathf.PI * lon / lonSegments;
                // At lat 0, theta is 0 and the direction is straight up; at lon 16, phi is π, so z
                // = +sin(theta): the column at u = 0.5 faces +Z, the front.
                var direction = new Vector3(Mathf.Sin(theta) * Mathf.Sin(phi), Mathf.Cos(theta), -Mathf.Sin(theta) * Mathf.Cos(phi));
                vertices.Add(HeadCenter + direction * HeadRadius);
                normals.Add(direction);
                // v runs from 1 at the top pole (lat 0) down to 0.2 at the bottom pole (lat 24),
                // which leaves v below 0.2 to the neck.
                uvs.Add(new Vector2((float)lon / lonSegments, 0.2f + 0.8f * (1f - (float)lat / latSegments)));
                // Bone index 1 is head in the bones array, so every sphere vertex follows the Head
                // bone alone.
                weights.Add(new BoneWeight { boneIndex0 = 1, weight0 = 1f });
            }
        }
        AddGrid(triangles, 0, lonSegments, latSegments);

        // neckStart is 825, so the neck grid's indices start after the head's.
        int neckStart = vertices.Count;
        const int neckRings = 3;
        for (int ring = 0; ring <= neckRings; ring++)
        {
            // Four rings from y 1.42 to 1.54 in steps of 0.04, each with radius 0.045 and with the
            // same front at lon 16 as the head.
            float y = 1.42f + 0.12f * ring / neckRings;
            for (int lon = 0; lon <= lonSegments; lon++)
            {
                float phi = 2f * Mathf.PI * lon / lonSegments;
                var direction = new Vector3(Mathf.Sin(phi), 0f, -Mathf.Cos(phi));
                vertices.Add(new Vector3(0f, y, 0f) + direction * 0.045f);
                normals.Add(direction);
                // Neck v goes from 0 to 0.18 and stays under the 0.2 where the head's map begins.
                uvs.Add(new Vector2((float)lon / lonSegments, 0.18f * ring / neckRings));
                weights.Add(new BoneWeight { boneIndex0 = 0, weight0 = 1f });
            }
        }
        AddGrid(triangles, neckStart, lonSegments, neckRings);

        var mesh = new Mesh { name = "FaceMesh" };
        mesh.vertices = vertices.ToArray();
        mesh.normals = normals.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.boneWeights = weights.ToArray();
        mesh.triangles = triangles.ToArray();
        var rendererObject = new GameObject("Face");
        rendererObject.transform.SetParent(root.transform, false);
        var renderer = rendererObject.AddComponent<SkinnedMeshRenderer>();
        var bones = new[] { neck, head };
        // Each bind pose is the bone's world-to-local matrix times the renderer's local-to-world
        // matrix, taken after parenting, so the mesh as built is the rest pose; the order must
        // match the bones array.
        mesh.bindposes = new[]
        {
            neck.worldToLocalMatrix * rendererObject.transform.localToWorldMatrix,
            head.worldToLocalMatrix * rendererObject.transform.localToWorldMatrix,
        };
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        var material = new Material((Shader)null) { name = "FaceSkin" };
        material.mainTexture = BuildFaceTexture(textureSize);
        renderer.sharedMaterial = material;
        return root;
    }

    /// <summary>
    /// Vertices come in rows of columns + 1; for start 0 and 32 columns, the first quad is a=0,
    /// b=1, c=33, d=34, split into triangles (0,1,33) and (1,34,33).
    /// </summary>
    static void AddGrid(List<int> triangles, int start, int columns, int rows)
    {
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                int a = start + row * (columns + 1) + column, b = a + 1, c = a + columns + 1, d = c + 1;
                triangles.AddRange(new[] { a, b, c, b, d, c });
            }
        }
    }

    static Texture2D BuildFaceTexture(int size)
    {
        var skin = new Color32(236, 196, 170, 255);
        // Pixels are stored row by row with y = 0 as the bottom row, the order SetPixels32 uses,
        // so a pixel's v matches the mesh's uv v.
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Sampling at pixel centres keeps u and v inside (0, 1); at size 256, x = 0 gives
                // u ≈ 0.00195.
                float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                Color32 c = skin;
                // The checks run in order: hair above v 0.9 wins first, then the eyes either side
                // of the front (u 0.44 and 0.56), then the mouth, then the neck strip.
                if (v > 0.9f) c = new Color32(70, 45, 35, 255);                                   // hair
                else if (Ellipse(u, v, 0.44f, 0.66f, 0.025f, 0.03f) || Ellipse(u, v, 0.56f, 0.66f, 0.025f, 0.03f)) c = new Color32(40, 60, 120, 255); // eyes
                else if (Ellipse(u, v, 0.5f, 0.48f, 0.045f, 0.008f)) c = new Color32(170, 60, 70, 255);   // closed mouth
                else if (v < 0.2f) c = new Color32(226, 186, 160, 255);                            // neck
                pixels[y * size + x] = c;
            }
        }
        // The texture has no mipmaps, and Apply(false, false) uploads it while keeping it
        // readable.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "FaceSkinTexture" };
        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        return texture;
    }

    /// <summary>
    /// The test is inclusive after scaling by each radius: u = 0.465 against centre 0.44 and radius
    /// 0.025 gives du = 1, which still counts at dv = 0.
    /// </summary>
    static bool Ellipse(float u, float v, float cu, float cv, float ru, float rv)
    {
        float du = (u - cu) / ru, dv = (v - cv) / rv;
        return du * du + dv * dv <= 1f;
    }
}
