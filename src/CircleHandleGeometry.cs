/*
 * Builds a sphere mesh of radius 0.045 centred 0.20 above the local origin, and reports which tool
 * and endpoint pairs use it. Create places pole and ring points on a unit sphere, then scales and
 * lifts them. It stitches caps and bands through Face, which sets each triangle's winding relative
 * to that shared centre.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CraftSettings
{
    public static class CircleHandleGeometry
    {
        public const float Radius = 0.045f;
        public const float Elevation = 0.20f;

        /// <summary>
        /// Endpoints 1 to 8 are the edge and corner offsets of CircleMath.Handle; endpoint 0, the
        /// centre, is excluded.
        /// </summary>
        public static bool IsSphere(int tool, int endpoint)
        {
            return tool == 3 && endpoint >= 1 && endpoint <= 8;
        }

        public static Data Create()
        {
            // Vertex 0 is the north pole, ring r (1 to 15) fills indices 1+(r-1)*32 to r*32, and
            // the south pole comes last, giving 482 vertices.
            var unit = new List<Vector3>(513);
            unit.Add(new Vector3(0f, 1f, 0f));
            for (int ring = 1; ring < 16; ++ring)
            {
                double phi = Math.PI * ring / 16d;
                for (int segment = 0; segment < 32; ++segment)
                {
                    double theta = Math.PI * 2d * segment / 32d;
                    unit.Add(new Vector3((float)(Math.Sin(phi) * Math.Cos(theta)), (float)Math.Cos(phi), (float)(Math.Sin(phi) * Math.Sin(theta))));
                }
            }
            unit.Add(new Vector3(0f, -1f, 0f));

            Vector3 origin = new Vector3(0f, Elevation, 0f);
            Vector3[] vertices = new Vector3[unit.Count];
            for (int i = 0; i < vertices.Length; ++i)
            {
                // Each unit point is also the outward normal at its vertex, so the same list is
                // returned as Normals.
                vertices[i] = origin + unit[i] * Radius;
            }

            var triangles = new List<int>();
            for (int segment = 0; segment < 32; ++segment)
            {
                Face(0, 1 + segment, 1 + (segment + 1) % 32, vertices, triangles);
            }
            for (int ring = 0; ring < 14; ++ring)
            {
                for (int segment = 0; segment < 32; ++segment)
                {
                    // a and b are neighbours on one ring, and c and d are the same segments one
                    // ring lower; the % 32 wrap pairs segment 31 with segment 0 to close the ring.
                    int a = 1 + ring * 32 + segment;
                    int b = 1 + ring * 32 + (segment + 1) % 32;
                    int c = a + 32;
                    int d = b + 32;
                    Face(a, c, b, vertices, triangles);
                    Face(b, c, d, vertices, triangles);
                }
            }
            int south = vertices.Length - 1;
            // last is 449, the first index of ring 15, which the bottom cap fans around.
            int last = south - 32;
            for (int segment = 0; segment < 32; ++segment)
            {
                Face(south, last + segment, last + (segment + 1) % 32, vertices, triangles);
            }
            return new Data(vertices, unit.ToArray(), triangles.ToArray());
        }

        private static void Face(int a, int b, int c, Vector3[] vertices, List<int> triangles)
        {
            // A face whose normal points toward the centre has b and c swapped, so every triangle
            // faces outward whatever order it was passed in.
            if (Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]), vertices[a] - new Vector3(0f, Elevation, 0f)) < 0f)
            {
                int swap = b;
                b = c;
                c = swap;
            }
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        public sealed class Data
        {
            public readonly Vector3[] Vertices;
            public readonly Vector3[] Normals;
            public readonly int[] Triangles;
            public Data(Vector3[] vertices, Vector3[] normals, int[] triangles)
            {
                Vertices = vertices;
                Normals = normals;
                Triangles = triangles;
            }
        }
    }
}
