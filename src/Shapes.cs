/*
 * Builds a box, a tapered cylinder and a torus as procedural meshes. Box and cylinder UVs come
 * from vertex positions times a fixed density, so a tiling texture shows at the same scale on
 * both. Each public builder fills parallel vertex, normal, UV and index lists. It then runs
 * FixWinding so every triangle faces the way its normals point, and passes the lists to Make to
 * produce the Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreGuns;

/// <summary>Generated meshes with box-projected UVs so skins line up.</summary>
internal static class Shapes
{
	/// <summary>
	/// Texture repeats per mesh unit, used by Box and Cylinder only: a face 0.5 units wide spans
	/// 1.5 in UV.
	/// </summary>
	const float UvPerUnit = 3f;

	static Mesh Make(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
	{
		var m = new Mesh
		{
			name = name,
			hideFlags = HideFlags.DontUnloadUnusedAsset
		};
		m.SetVertices(v);
		m.SetNormals(n);
		m.SetUVs(0, uv);
		m.SetTriangles(t, 0);
		m.RecalculateBounds();
		// Tangents are derived from both normals and UVs, so they are computed after both are set.
		m.RecalculateTangents();
		return m;
	}

	public static Mesh Box(Vector3 s)
	{
		var v = new List<Vector3>();
		var n = new List<Vector3>();
		var uv = new List<Vector2>();
		var t = new List<int>();
		// Half extents: each corner is f plus or minus u plus or minus w, scaled by h. For s =
		// (2,1,4) on the +X face, corner 0 is (1,1,-1) scaled to (1,0.5,-2).
		var h = s * 0.5f;
		foreach (var f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
		{
			// u is forward for the ±X faces and right for the others, so it is never parallel to
			// f. w = f × u completes the face's two axes.
			var u = f.x != 0 ? Vector3.forward : Vector3.right;
			var w = Vector3.Cross(f, u);
			var idx = v.Count;
			for (var i = 0; i < 4; i++)
			{
				// The corners take (a,b) = (-1,-1), (1,-1), (1,1), (-1,1) and go round the square,
				// so triangles 0-2-1 and 0-3-2 cover it.
				var a = i == 1 || i == 2 ? 1 : -1;
				var b = i >= 2 ? 1 : -1;
				var p = Vector3.Scale(f + u * a + w * b, h);
				v.Add(p);
				n.Add(f);
				// UV is the corner projected onto the face axes. For the +X corner (1,0.5,-2), u
				// is forward and w is down, giving (-2,-0.5)·3 = (-6,-1.5).
				uv.Add(new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, w)) * UvPerUnit);
			}
			t.AddRange(new[] { idx, idx + 2, idx + 1, idx, idx + 3, idx + 2 });
		}
		// Each face has its own four vertices, so normals stay flat per face.
		FixWinding(v, n, t);
		return Make("MG_Box", v, n, uv, t);
	}

	/// <summary>Cylinder along Z, back circle at -z/2, front at +z/2, different radii.</summary>
	public static Mesh Cylinder(float rBack, float rFront, float len, int seg = 20)
	{
		var v = new List<Vector3>();
		var n = new List<Vector3>();
		var uv = new List<Vector2>();
		var t = new List<int>();
		var z0 = -len / 2;
		var z1 = len / 2;
		// The slope tilts the side normals so they stay perpendicular to a tapered wall. For rBack
		// 0.1, rFront 0.05 and len 1 the slope is 0.05. The Max avoids dividing by zero when len
		// is 0.
		var slope = (rBack - rFront) / Mathf.Max(len, 0.0001f);
		// i runs to seg inclusive, so the seam column is duplicated. The last strip then ends at
		// the full circumference in U instead of wrapping back to 0.
		for (var i = 0; i <= seg; i++)
		{
			var a = i * Mathf.PI * 2 / seg;
			var c = Mathf.Cos(a);
			var s = Mathf.Sin(a);
			var nrm = new Vector3(c, s, slope).normalized;
			v.Add(new Vector3(c * rBack, s * rBack, z0));
			n.Add(nrm);
			// U is arc length times density, so back and front rows span different U when the
			// radii differ. V is z times density.
			uv.Add(new Vector2(i / (float)seg * Mathf.PI * 2 * rBack * UvPerUnit, z0 * UvPerUnit));
			v.Add(new Vector3(c * rFront, s * rFront, z1));
			n.Add(nrm);
			uv.Add(new Vector2(i / (float)seg * Mathf.PI * 2 * rFront * UvPerUnit, z1 * UvPerUnit));
		}
		for (var i = 0; i < seg; i++)
		{
			// Vertices alternate back and front, so column i is at k = 2i (back) and k+1 (front).
			// Each strip joins it to the next column with two triangles.
			var k = i * 2;
			t.AddRange(new[] { k, k + 1, k + 3, k, k + 3, k + 2 });
		}
		Cap(v, n, uv, t, z0, rBack, -1, seg);
		Cap(v, n, uv, t, z1, rFront, 1, seg);
		FixWinding(v, n, t);
		return Make("MG_Cyl", v, n, uv, t);
	}

	static void Cap(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, float z, float r, int dir, int seg)
	{
		// The cap is a fan: one centre vertex, then seg+1 rim vertices of its own with a flat ±Z
		// normal. Its UVs fit the disc into the unit square whatever the radius.
		var center = v.Count;
		v.Add(new Vector3(0, 0, z));
		n.Add(new Vector3(0, 0, dir));
		uv.Add(new Vector2(0.5f, 0.5f));
		for (var i = 0; i <= seg; i++)
		{
			var a = i * Mathf.PI * 2 / seg;
			v.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z));
			n.Add(new Vector3(0, 0, dir));
			uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
		}
		for (var i = 0; i < seg; i++)
			t.AddRange(new[] { center, center + 1 + i, center + 2 + i });
	}

	/// <summary>
	/// R is the distance from the centre to the tube axis and r is the tube radius. The ring lies
	/// in the XY plane.
	/// </summary>
	public static Mesh Torus(float R, float r, int segU = 28, int segV = 10)
	{
		var v = new List<Vector3>();
		var n = new List<Vector3>();
		var uv = new List<Vector2>();
		var t = new List<int>();
		for (var i = 0; i <= segU; i++)
		{
			var a = i * Mathf.PI * 2 / segU;
			var ring = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
			for (var j = 0; j <= segV; j++)
			{
				var b = j * Mathf.PI * 2 / segV;
				// dir is the outward tube normal: the ring direction turned toward +Z by angle b.
				// The vertex sits r along it from the tube axis.
				var dir = ring * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b);
				v.Add(ring * R + dir * r);
				n.Add(dir);
				// UVs run 0 to 1 around each loop and do not use UvPerUnit.
				uv.Add(new Vector2(i / (float)segU, j / (float)segV));
			}
		}
		for (var i = 0; i < segU; i++)
		for (var j = 0; j < segV; j++)
		{
			// Each ring holds segV+1 vertices, so k2 is the same j on the next ring.
			var k = i * (segV + 1) + j;
			var k2 = k + segV + 1;
			t.AddRange(new[] { k, k2, k2 + 1, k, k2 + 1, k + 1 });
		}
		FixWinding(v, n, t);
		return Make("MG_Ring", v, n, uv, t);
	}

	/// <summary>
	/// Compares each triangle's edge cross product with the sum of its three vertex normals and
	/// swaps two indices when they point apart. The builders' own winding therefore doesn't matter.
	/// A degenerate triangle gives a zero cross product and is left as is.
	/// </summary>
	static void FixWinding(List<Vector3> v, List<Vector3> n, List<int> t)
	{
		for (var i = 0; i < t.Count; i += 3)
		{
			var p0 = v[t[i]];
			var p1 = v[t[i + 1]];
			var p2 = v[t[i + 2]];
			var geo = Vector3.Cross(p1 - p0, p2 - p0);
			var want = n[t[i]] + n[t[i + 1]] + n[t[i + 2]];
			if (Vector3.Dot(geo, want) < 0)
				(t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
		}
	}
}
