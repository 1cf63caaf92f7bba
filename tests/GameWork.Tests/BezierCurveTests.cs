using System;
using GameWork.Geometry;
using Microsoft.Xna.Framework;
using Xunit;

namespace GameWork.Tests
{
    public class BezierCurveTests
    {
        [Fact]
        public void EverySharpCornerIsCut()
        {
            // Two right-angle corners, at (10, 0) and (10, 20), with a straight point between them.
            DynamicArray<Vector3> points = new DynamicArray<Vector3>(5);
            points.Add(new Vector3(0, 0, 0));
            points.Add(new Vector3(10, 0, 0));
            points.Add(new Vector3(10, 10, 0));
            points.Add(new Vector3(10, 20, 0));
            points.Add(new Vector3(20, 20, 0));

            DynamicArray<Vector3> curve = new BezierCurve(points).CurvePoints;

            // No turn along the result is sharper than the 15 degrees the curve cuts.
            for (int i = 1; i < curve.Count - 1; ++i)
            {
                Vector3 a = Vector3.Normalize(curve[i] - curve[i - 1]);
                Vector3 b = Vector3.Normalize(curve[i + 1] - curve[i]);
                Assert.True(Vector3.Dot(a, b) >= (float)Math.Cos(Math.PI / 12.0) - 1e-4f, "sharp corner at " + curve[i]);
            }
        }
    }
}
