#define VALIDATE_CONVEX_SPLITTING
#define DONT_FAIL_ON_BAD_CONVEX_SPLITTING

using System;
using Microsoft.Xna.Framework;
using GameWork.Geometry;
using GameWork.Performance;
using GameWork.Types;

namespace GameWork.Collision
{
    /// <summary>
    /// ConvexAreaCreator creates Convex Area data from a Line Mesh
    /// </summary>
    public class ConvexAreaCreator
    {
        public static DynamicArray<ConvexVolume> GenerateConvexAreas(LineMesh mesh)
        {
            DynamicArray<DynamicArray<MeshLineSegment>> convexPolygons;
            return GenerateConvexAreas(mesh, out convexPolygons);
        }

        public static DynamicArray<ConvexVolume> GenerateConvexAreas(LineMesh mesh, out DynamicArray<DynamicArray<MeshLineSegment>> convexPolygons)
        {
            PerformanceWarningTimer convexAreaTimer = new PerformanceWarningTimer("GenerateConvexAreas", 0.02f);

            DynamicArray<MeshLineSegment> remainingEdges = new DynamicArray<MeshLineSegment>();
            int numMeshVertices = mesh.Vertices.Count;
            for (int i = 0; i < numMeshVertices; ++i)
            {
                remainingEdges.Add(new MeshLineSegment(i, (i + 1) % numMeshVertices));
            }

            convexPolygons = new DynamicArray<DynamicArray<MeshLineSegment>>();
            
            //recursively split up the line mesh into convex polygons!

            PerformanceWarningTimer genTimer = new PerformanceWarningTimer("GenerateConvexAreas - unmerged", 0.01f);

            GenerateConvexAreas(mesh, remainingEdges, convexPolygons);
            
            genTimer.Stop();
            
            // MERGE them
            MergeConvexPolygons(mesh.Vertices.Data, convexPolygons);

            //convert the convex polygons to convex areas!
            //these convex areas actually contain the collision information, allowing us
            //to perform collision detection against them
            DynamicArray<ConvexVolume> finalResult = ConvertConvexPolygonsToAreas(mesh, convexPolygons);

            convexAreaTimer.Stop();

            return finalResult;

        } // end GenerateConvexAreas()

        public static void GenerateConvexAreas(LineMesh mesh, DynamicArray<MeshLineSegment> remainingEdges, DynamicArray<DynamicArray<MeshLineSegment>> convexPolygons)
        {
            DynamicArray<int> concavePoints = GetConcavityPoints(mesh, remainingEdges);
            
            int numRemainingEdges = remainingEdges.Count;

            // no concavities!  The polygon is already convex
            //   -or-
            // the polygon is made up of 3 points, and therefore cannot be split up, by definition is convex
            if (null == concavePoints || 3 == numRemainingEdges)
            {
                convexPolygons.Add(remainingEdges);
                return;
            }

            int numConcavePoints = concavePoints.Count;

            for (int i = 0; i < numConcavePoints; ++i)
            {
                if (TryToSplitPolygon(mesh, remainingEdges, concavePoints[i], concavePoints, convexPolygons))
                {
                    return;
                }
            }

            #if DONT_FAIL_ON_BAD_CONVEX_SPLITTING
            Logger.Assert(numRemainingEdges == remainingEdges.Count, "Remaining edge count mismatch");
            #endif

            // this is more computationally expensive, but it will at least finish
            DynamicArray<int> allEdges = new DynamicArray<int>(remainingEdges.Count);
            for (int i = numRemainingEdges - 1; i >= 0; --i)
            {
                allEdges.Add(i);
            }
            for (int i = 0; i < numConcavePoints; ++i)
            {
                if (TryToSplitPolygon(mesh, remainingEdges, concavePoints[i], allEdges, convexPolygons))
                {
                    return;
                }
            }
            
            #if VALIDATE_CONVEX_SPLITTING
            Logger.LogFailure("Could not split concave polygon!");
            #endif
        
        }

        static bool TryToSplitPolygon(LineMesh mesh, DynamicArray<MeshLineSegment> remainingEdges, int splitEdgeIndex, DynamicArray<int> testEdgeIndices, DynamicArray<DynamicArray<MeshLineSegment>> convexPolygons)
        {
            //it's a concavity, drop a line through it

            int numRemainingEdges = remainingEdges.Count;

            int prevEdgeIndex = (splitEdgeIndex - 1 + numRemainingEdges) % numRemainingEdges;
            Vector3 v0 = mesh.Vertices[remainingEdges[prevEdgeIndex].StartIndex];
            Vector3 v1 = mesh.Vertices[remainingEdges[splitEdgeIndex].StartIndex];
            Vector3 v2 = mesh.Vertices[remainingEdges[splitEdgeIndex].EndIndex];

            Vector3 edge0 = v1 - v0;
            Vector3 edge1 = v2 - v1;
            bool bCorner_Convex = IsPositiveAngle(edge0, edge1);

            int numTestEdgeIndices = testEdgeIndices.Count;
            for (int i = 0; i < numTestEdgeIndices; ++i)
            {
                int testIndex = testEdgeIndices[i];

                //if one of these edges is the same as the edges we're coming off of, continue
                if (testIndex == splitEdgeIndex)
                {
                    continue; //ignore connecting edges of existing concavity
                }
                if ((splitEdgeIndex + 1) % numRemainingEdges == testIndex)
                {
                    continue; //ignore connecting edges of existing concavity
                }

                //build new edge
                MeshLineSegment newEdge = new MeshLineSegment(remainingEdges[splitEdgeIndex].StartIndex, remainingEdges[testIndex].StartIndex);
                LineSegment newLine = new LineSegment(v1, mesh.Vertices[newEdge.EndIndex]);
                Vector3 newEdgeDir = newLine.End - newLine.Start;

                //make sure the new edge is inside our corner
                if (!IsNewEdgeInBetweenExistingEdges(edge0, edge1, newEdgeDir, bCorner_Convex))
                {
                    continue;
                }

                //make sure the new edge is inside our neighbor corner
                int neighborCornerStart_Lead = remainingEdges[(testIndex - 1 + numRemainingEdges) % numRemainingEdges].StartIndex;
                int neighborCornerStart = newEdge.EndIndex;
                int neighborCornerEnd = remainingEdges[testIndex].EndIndex;
                Vector3 neighborPos0 = mesh.Vertices[neighborCornerStart_Lead];
                Vector3 neighborPos1 = mesh.Vertices[neighborCornerStart];
                Vector3 neighborPos2 = mesh.Vertices[neighborCornerEnd];
                Vector3 neighborEdge0 = neighborPos1 - neighborPos0;
                Vector3 neighborEdge1 = neighborPos2 - neighborPos1;
                bool bNeighborConvex = IsPositiveAngle(neighborEdge0, neighborEdge1);
                if (!IsNewEdgeInBetweenExistingEdges(neighborEdge0, neighborEdge1, -newEdgeDir, bNeighborConvex))
                {
                    continue;
                }

                //make sure the new edge doesn't intersect any lines
                if (DoesLineIntersectAnyLinesInArray(mesh, remainingEdges, ref newLine))
                {
                    continue;
                }

                int prevEdge = (testIndex - 1 + numRemainingEdges) % numRemainingEdges;
                DynamicArray<MeshLineSegment> testPolygon = ExtractPolygon(mesh, remainingEdges, splitEdgeIndex, prevEdge);
                
                GenerateConvexAreas(mesh, remainingEdges, convexPolygons);
                GenerateConvexAreas(mesh, testPolygon, convexPolygons);

                return true;
            }

            return false;
        }

        static int FindLastFrontSideEdge(LineMesh mesh, DynamicArray<MeshLineSegment> edges, int edgeIndex)
        {
            int numEdges = edges.Count;
            int endIndex;
            Vector3 dirRef;

            MeshLineSegment edge = edges[edgeIndex];
            Vector3 firstVertex = mesh.Vertices[edge.StartIndex];
            Vector3 lastVertex = mesh.Vertices[edge.EndIndex];
            Vector3 baseEdge = lastVertex - firstVertex;

            int lastIndex = 1;
            for (; lastIndex < numEdges; ++lastIndex)
            {
                endIndex = edges[(edgeIndex + lastIndex) % edges.Count].EndIndex;
                dirRef = mesh.Vertices[endIndex] - firstVertex;
                if (!IsPositiveAngle(baseEdge, dirRef))
                {
                    break;
                }
            }

            int lastEdgeIndex = (edgeIndex + lastIndex - 1) % edges.Count;
            
            return lastEdgeIndex;
        }

        static DynamicArray<MeshLineSegment> ExtractPolygon(LineMesh mesh, DynamicArray<MeshLineSegment> edges, int startEdge, int endEdge)
        {
            if (startEdge == endEdge)
            {
                // remove all elements from the edge array
                // that don't belong in the convex polygon
                // grab return value
                DynamicArray<MeshLineSegment> inPolygon = new DynamicArray<MeshLineSegment>();
                inPolygon.Swap(edges);

                return inPolygon;
            }

            int origCount = edges.Count;

            // calculate new edge count
            int edgeCount = 2 + (endEdge > startEdge ? endEdge - startEdge : edges.Count -(startEdge - endEdge));
            DynamicArray<MeshLineSegment> polygonSegments = new DynamicArray<MeshLineSegment>(edgeCount);

            // add all the ith through nth indices
            // to the new poly
            int ithEdge = startEdge;
            while (ithEdge != endEdge)
            {
                polygonSegments.Add(edges[ithEdge]);
                ithEdge = (ithEdge + 1) % origCount;
            }
            polygonSegments.Add(edges[endEdge]);
            polygonSegments.Add(new MeshLineSegment(edges[endEdge].EndIndex, edges[startEdge].StartIndex));
            
            // remove all the ith through nth indices
            // from the lines array
            if (endEdge > startEdge)
            {
                edges.Remove(startEdge, endEdge - startEdge + 1);
                edges.Insert(new MeshLineSegment(polygonSegments.Last().EndIndex, polygonSegments.Last().StartIndex), startEdge);
            }
            else
            {
                edges.Remove(startEdge, origCount - startEdge);
                edges.Remove(0, endEdge + 1);

                edges.Add(new MeshLineSegment(polygonSegments.Last().EndIndex, polygonSegments.Last().StartIndex));
            }

            return polygonSegments;
        }

        public static bool IsPositiveAngle(Vector3 edge0, Vector3 edge1)
        {
            return Vector3.Cross(edge0, edge1).Z > 0.0f;
        }

        public static bool IsNewEdgeInBetweenExistingEdges(Vector3 edge0, Vector3 edge1, Vector3 newEdge, bool bConvexCorner)
        {
            if (bConvexCorner)
            {
                return IsNewEdgeInBetweenExistingEdges_ConvexCorner(edge0, edge1, newEdge);
            }

            return IsNewEdgeInBetweenExistingEdges_ConcaveCorner(edge0, edge1, newEdge);
        }

        public static bool IsNewEdgeInBetweenExistingEdges_ConvexCorner(Vector3 edge0, Vector3 edge1, Vector3 newEdge)
        {
            return IsPositiveAngle(edge0, newEdge) && IsPositiveAngle(edge1, newEdge);
        }

        public static bool IsNewEdgeInBetweenExistingEdges_ConcaveCorner(Vector3 edge0, Vector3 edge1, Vector3 newEdge)
        {
            return IsPositiveAngle(edge0, newEdge) || IsPositiveAngle(edge1, newEdge);
        }

        public static DynamicArray<int> GetConcavityPoints(LineMesh mesh, DynamicArray<MeshLineSegment> edges)
        {
            int numEdges = edges.Count;

            if (numEdges <= 3)
            {
                return null;
            }

            DynamicArray<int> spikeIndices = null;
            for (int i = 0; i < numEdges; ++i)
            {
                int aIndex = (i - 1 + numEdges) % numEdges;
                Vector3 a = mesh.Vertices[edges[aIndex].StartIndex];
                Vector3 b = mesh.Vertices[edges[i].StartIndex];
                Vector3 c = mesh.Vertices[edges[i].EndIndex];

                Vector3 abEdge = b - a;
                Vector3 bcEdge = c - b;

                if (IsPositiveAngle(abEdge, bcEdge))
                {
                    continue;
                }

                if (null == spikeIndices)
                {
                    spikeIndices = new DynamicArray<int>();
                }
                spikeIndices.Add(i);
            }

            return spikeIndices;
        }

        public static void MergeConvexPolygons(Vector3[] vertices, DynamicArray<DynamicArray<MeshLineSegment>> convexPolygons)
        {
            PerformanceWarningTimer mergeTimer = new PerformanceWarningTimer("MergeConvexPolygons for "
                + convexPolygons.Count + " polygons", 0.01f);

            DynamicArray<MeshLineSegment> mergedEdgeList = new DynamicArray<MeshLineSegment>(200); //performance hack

            for (int i = convexPolygons.Count - 1; i > 0; --i)
            {
                DynamicArray<MeshLineSegment> testPolygon = convexPolygons[i];

                for (int j = i - 1; j >= 0; --j)
                {
                    DynamicArray<MeshLineSegment> currentPolygon = convexPolygons[j];

                    MeshLineSegment sharedEdge = FindSharedEdge(currentPolygon, testPolygon);
                    if (-1 == sharedEdge.StartIndex)
                    {
                        continue;
                    }

                    int currentPolyCount = currentPolygon.Count;
                    int testPolyCount = testPolygon.Count;

                    mergedEdgeList.Count = 0;

                    //add the current polygon's edges up to the shared edge
                    for (int k = 0; k < sharedEdge.StartIndex; ++k)
                    {
                        mergedEdgeList.Add(currentPolygon[k]);
                    }

                    for (int k = (sharedEdge.EndIndex + 1) % testPolyCount; 
                             k != sharedEdge.EndIndex; 
                             k = (k + 1) % testPolyCount)
                    {
                        mergedEdgeList.Add(testPolygon[k]);
                    }

                    for (int k = sharedEdge.StartIndex + 1; k < currentPolyCount; ++k)
                    {
                        mergedEdgeList.Add(currentPolygon[k]);
                    }

                    //we managed to merge with the n+1'th line
                    if (IsConvex(vertices, mergedEdgeList))
                    {
                        //finish it up!
                        //replace the old list with the merged list
                        convexPolygons[j] = ArrayHelpers.Copy(mergedEdgeList); //performance hack
                        convexPolygons.Remove(i);
                        break;
                    }
                }
            }

            convexPolygons.Trim();

            mergeTimer.Stop();
        }

        static MeshLineSegment FindSharedEdge(DynamicArray<MeshLineSegment> polyA, DynamicArray<MeshLineSegment> polyB)
        {
            int numA = polyA.Count;
            int numB = polyB.Count;

            int minPolyAindex = 1000000000;
            int maxPolyAindex = 0;
            for (int i = 0; i < numA; ++i)
            {
                minPolyAindex = Math.Min(minPolyAindex, polyA[i].StartIndex);
                maxPolyAindex = Math.Max(maxPolyAindex, polyA[i].StartIndex);
            }

            int minPolyBindex = 1000000000;
            int maxPolyBindex = 0;
            for (int i = 0; i < numB; ++i)
            {
                minPolyBindex = Math.Min(minPolyBindex, polyB[i].StartIndex);
                maxPolyBindex = Math.Max(maxPolyBindex, polyB[i].StartIndex);
            }

            // no possible overlap
            if (minPolyAindex > maxPolyBindex
             || maxPolyAindex < minPolyBindex)
            {
                return new MeshLineSegment(-1, -1);
            }

            for (int i = 0; i < numA; ++i)
            {
                MeshLineSegment polyAline = polyA[i];
                for (int j = 0; j < numB; ++j)
                {
                    MeshLineSegment polyBline = polyB[j];
                    if (polyAline.StartIndex == polyBline.EndIndex
                     && polyAline.EndIndex == polyBline.StartIndex)
                    {
                        return new MeshLineSegment(i, j);
                    }
                }
            }
            return new MeshLineSegment(-1,-1);
        }

        public static bool IsConvex(Vector3[] vertices, DynamicArray<MeshLineSegment> edges)
        {
            int numEdges = edges.Count;
            if (3 == numEdges)
            {
                return true; // by definition
            }

            for (int i = 0; i < numEdges; ++i)
            {
                int aIndex = (i - 1 + numEdges) % numEdges;
                Vector3 a = vertices[edges[aIndex].StartIndex];
                Vector3 b = vertices[edges[i].StartIndex];
                Vector3 c = vertices[edges[i].EndIndex];

                Vector3 abDir = b - a;
                Vector3 bcDir = c - b;

                if (IsPositiveAngle(abDir, bcDir))
                {
                    continue;
                }

                return false; //concavity
            }

            return true; // no concavities, also convex!
        }

        public static DynamicArray<ConvexVolume> ConvertConvexPolygonsToAreas(LineMesh mesh, DynamicArray<DynamicArray<MeshLineSegment>> convexPolygons)
        {
            PerformanceWarningTimer convertTimer = new PerformanceWarningTimer("ConvertConvexPolygonsToAreas", 0.01f);

            DynamicArray<ConvexVolume> convexAreas = new DynamicArray<ConvexVolume>(convexPolygons.Count);
            for (int i = 0; i < convexPolygons.Count; ++i)
            {
                DynamicArray<MeshLineSegment> polygon = convexPolygons[i];
                ConvexVolume area = ConvertConvexPolygonToArea(mesh, polygon);
                convexAreas.Add(area);
            }

            convertTimer.Stop();

            return convexAreas;
        }

        public static ConvexVolume ConvertConvexPolygonToArea(LineMesh mesh, DynamicArray<MeshLineSegment> polygon)
        {
            const float sideEpsilon = 3.0517578e-05f;

            ConvexVolume area = new ConvexVolume();
            area.Planes = new ConvexVolume.CollisionPlane[polygon.Count];

            for (int i = 0; i < polygon.Count; ++i)
            {
                MeshLineSegment edge = polygon[i];
                Vector3 startPos = mesh.Vertices[edge.StartIndex];
                Vector3 endPos = mesh.Vertices[edge.EndIndex];
                Vector3 edgeDir = endPos - startPos;
                Vector3 normal = Vector3.Normalize(new Vector3(-edgeDir.Y, edgeDir.X, 0.0f));
                float distance = Vector3.Dot(normal, startPos);

                //walk the polygon until we find a vertex off this edge's line,
                //that tells us which side of the edge is the inside
                int testEdgeIndex = i;
                int testVertexIndex = -1;
                float sideDistance = 0.0f;
                do
                {
                    testEdgeIndex = (testEdgeIndex + 1) % polygon.Count;
                    testVertexIndex = polygon[testEdgeIndex].StartIndex;
                    if (edge.Contains(testVertexIndex))
                    {
                        testVertexIndex = polygon[testEdgeIndex].EndIndex;
                    }
                    if (!edge.Contains(testVertexIndex))
                    {
                        Vector3 testPos = mesh.Vertices[testVertexIndex];
                        sideDistance = Vector3.Dot(normal, testPos) - distance;
                    }
                } while (Math.Abs(sideDistance) < sideEpsilon && (testEdgeIndex + 1) % polygon.Count != i);

                if (sideDistance < 0.0f)
                {
                    normal = -normal;
                    distance = -distance;
                }

                //edges that don't follow the original outline were made by splitting
                int nextOutlineVertex = (edge.StartIndex + 1) % mesh.Vertices.Count;
                bool bSplitEdge = edge.EndIndex != nextOutlineVertex;

                Plane plane = new Plane(normal, -distance);
                area.Planes[i] = new ConvexVolume.CollisionPlane(ref plane, bSplitEdge);
            }

            return area;
        }

        static bool WrongSideOfEdge(DynamicArray<MeshLineSegment> exteriorEdges, DynamicArray<Vector3> originalEdgeNormals, ref MeshLineSegment edge, ref Vector3 newSegmentDir)
        {
            int edgeIndex = GetEdgeIndex(exteriorEdges, edge);
            bool bExteriorEdge = edgeIndex >= 0;
            if (bExteriorEdge)
            {
                float dot = Vector3.Dot(newSegmentDir, originalEdgeNormals[edgeIndex]);
                if (dot < 0.0f)
                {
                    return true;
                }
            }
            return false;
        }

        // checks to see if it is large enough to obviously contain any other
        // polygon in the array
        static bool ConvexPolygonContainsPolygon(DynamicArray<Vector3> vertexList,
                                                 DynamicArray<MeshLineSegment> polyA,
                                                 DynamicArray<MeshLineSegment> polyB)
        {
            const float smallNumber = 3.0517578e-05f;

            // double the area of A, avoiding the divide by two
            float accumulatorA = 0;

            // calculate the "center" of the polygon
            Vector3 center = Vector3.Zero;
            for (int i = 0; i < 3; ++i)
            {
                center += vertexList[polyA[i].StartIndex];
            }
            center /= 3.0f;            

            Vector3 v1 = vertexList[polyA[0].StartIndex];
            for (int i = 0; i < polyA.Count; ++i)
            {
                Vector3 v0 = v1;
                v1 = vertexList[polyA[i].EndIndex];

                accumulatorA += (Vector3.Cross(center - v0, v1 - v0)).Length();
            }

            float minArea = accumulatorA - smallNumber;
            float maxArea = accumulatorA + smallNumber;

            // loop through all the vertices of polyB
            // make sure they are inside polyA
            int pbCount = polyB.Count-1;
            for (int i= 0;i<pbCount;i++)
            {
                if (!IsPointInsideConvexPolygon(vertexList, polyA, polyB[i].StartIndex, minArea, maxArea)) return false;
                if (!IsPointInsideConvexPolygon(vertexList, polyA, polyB[i].EndIndex, minArea, maxArea)) return false;
            }
            return true;
        }

        static bool IsPointInsideConvexPolygon(DynamicArray<Vector3> vertexList, DynamicArray<MeshLineSegment> polyA, int testPointIndex, float minArea2X, float maxArea2X)
        {
            Vector3 testPoint = vertexList[testPointIndex];
            float accumulatorA = 0;
            Vector3 v1 = vertexList[polyA[0].StartIndex];
            for (int i = 0; i < polyA.Count; ++i)
            {
                Vector3 v0 = v1;
                v1 = vertexList[polyA[i].EndIndex];

                accumulatorA += (Vector3.Cross(testPoint - v0, v1 - v0)).Length();

                if (accumulatorA > maxArea2X)
                {
                    return false;
                }
            }

            if (accumulatorA < minArea2X)
            {
                return false;
            }

            return true;
        }

        static bool TriangleContainsAnyEdges(Vector3[] triVerts, Vector3[] triSides, DynamicArray<Vector3> testVerts)
        {
            const float epsilon0 = 2.3841858e-07f;

            Vector3 crossTotal = Vector3.Cross(triSides[0], triSides[1]);
            float sum = crossTotal.Length();

            int N = testVerts.Count;
            for (int i = 0; i < N; ++i)
            {
                Vector3 o = (testVerts[i] + testVerts[(i + 1) % N]) * 0.5f;

                // create barycentric coordinates for testVertsIn
                float[] bar = new float[3];
                for (int j = 0; j < 3; ++j)
                {
                    Vector3 oto = o - triVerts[j];
                    bar[j] = (Vector3.Cross(oto, triSides[j])).Length();
                }

                float newSum = bar[0] + bar[1] + bar[2];
                bool sameArea = Math.Abs(newSum - sum) < epsilon0;
                bool okayNormals = Math.Abs(bar[0]) >= epsilon0 && Math.Abs(bar[1]) >= epsilon0 && Math.Abs(bar[2]) >= epsilon0;
                if (sameArea && okayNormals)
                    return true;
            }
            return false;
        }
        

        static bool DoesLineDividePointCloud(LineMesh mesh, ref LineSegment testEdge)
        {
            const float Epsilon = -0.00048828125f;

            Vector3 testDir = testEdge.End - testEdge.Start;

            Vector3 normalDir = Vector3.Zero;
            int numVertices = mesh.Vertices.Count;
            for (int i = 0; i < numVertices; ++i)
            {
                Vector3 testVertDir = mesh.Vertices[i] - testEdge.Start;
                Vector3 crossProduct = Vector3.Cross(testDir, testVertDir);
                float dot = Vector3.Dot(crossProduct, normalDir);
                if (dot < Epsilon)
                {
                    return true;
                }

                normalDir += crossProduct;
            }

            return false;
        }

        static DynamicArray<int> GetPolygonVertexIndices(LineMesh mesh, DynamicArray<MeshLineSegment> poly)
        {
            int numVerts = poly.Count;
            DynamicArray<int> vertexIndices = new DynamicArray<int>(numVerts);
            for (int i = 0; i < numVerts; ++i)
            {
                MeshLineSegment line = poly[i];

                ArrayHelpers.AddUniqueInteger(vertexIndices, line.StartIndex);
                ArrayHelpers.AddUniqueInteger(vertexIndices, line.EndIndex);
            }
            return vertexIndices;
        }

        static Vector3[] GetPolygonVertices(LineMesh mesh, DynamicArray<MeshLineSegment> poly)
        {
            DynamicArray<int> vertIndices = GetPolygonVertexIndices(mesh, poly);
            Vector3[] verts = new Vector3[vertIndices.Count];
            for (int i=0;i<verts.Length;i++)
            {
                verts[i] = mesh.Vertices[vertIndices[i]];
            }
            return verts;
        }

        //given an edge, find an edge starting at one end and going to 
        //one of it's vert's neighbors
        static int FindConnectingEdge(DynamicArray<MeshLineSegment> allEdges, ref MeshLineSegment edge, int vertIndex, ref bool bEdgeUseStart)
        {
            int otherEdgeIndex = GetEdgeIndex(allEdges, edge.StartIndex, vertIndex);
            if (-1 != otherEdgeIndex)
            {
                bEdgeUseStart = true;
            }
            else
            {
                otherEdgeIndex = GetEdgeIndex(allEdges, edge.EndIndex, vertIndex);
                if (-1 != otherEdgeIndex)
                {
                    bEdgeUseStart = false;
                }
            }

            return otherEdgeIndex;
        }

        //given an edge (edge) and the edge it is attached to (checkEdge), find the edge that both edges
        //are attached to.  Basically the 3rd one!
        static int FindConnectingEdge(DynamicArray<MeshLineSegment> allEdges, ref MeshLineSegment edge, ref MeshLineSegment checkEdge, ref bool bFirstEdgeUseStart, ref bool bConnectEdgeUseStart)
        {
            int otherEdgeIndex = GetEdgeIndex(allEdges, edge.StartIndex, checkEdge.StartIndex);
            if (-1 != otherEdgeIndex)
            {
                bFirstEdgeUseStart = true;
                bConnectEdgeUseStart = true;
            }
            else
            {
                otherEdgeIndex = GetEdgeIndex(allEdges, edge.StartIndex, checkEdge.EndIndex);
                if (-1 != otherEdgeIndex)
                {
                    bFirstEdgeUseStart = true;
                    bConnectEdgeUseStart = false;
                }
                else
                {
                    otherEdgeIndex = GetEdgeIndex(allEdges, edge.EndIndex, checkEdge.StartIndex);
                    if (-1 != otherEdgeIndex)
                    {
                        bFirstEdgeUseStart = false;
                        bConnectEdgeUseStart = true;
                    }
                    else
                    {
                        otherEdgeIndex = GetEdgeIndex(allEdges, edge.EndIndex, checkEdge.EndIndex);
                        if (-1 != otherEdgeIndex)
                        {
                            bFirstEdgeUseStart = false;
                            bConnectEdgeUseStart = false;
                        }
                    }
                }
            }

            return otherEdgeIndex;
        }

        //check to see if either one of our lines intersects any other line in our array
        //used to remove bad connection lines
        protected static bool DoLinesIntersectAnyLinesInArray(LineMesh mesh, DynamicArray<MeshLineSegment> allEdges, ref LineSegment l1, ref LineSegment l2)
        {
            bool bIntersects = false;
            for (int j = 0; j < allEdges.Count; ++j)
            {
                MeshLineSegment otherEdge = allEdges[j];
                LineSegment otherSegment = new LineSegment(mesh.Vertices[otherEdge.StartIndex], mesh.Vertices[otherEdge.EndIndex]);
                if (LineSegmentCollision.Intersects2D(otherSegment, l1, LineEndPointCollisionFlags.Line1_Both)
                 || LineSegmentCollision.Intersects2D(otherSegment, l2, LineEndPointCollisionFlags.Line1_Both))
                {
                    bIntersects = true;
                    break;
                }
            }
            return bIntersects;
        }

        //check to see if one line intersects any other line in our array
        //used to remove bad connection lines
        protected static bool DoesLineIntersectAnyLinesInArray(LineMesh mesh, DynamicArray<MeshLineSegment> allEdges, ref LineSegment l1)
        {
            bool bIntersects = false;
            for (int j = 0; j < allEdges.Count; ++j)
            {
                MeshLineSegment otherEdge = allEdges[j];
                LineSegment otherSegment = new LineSegment(mesh.Vertices[otherEdge.StartIndex], mesh.Vertices[otherEdge.EndIndex]);
                if (LineSegmentCollision.Intersects2D(otherSegment, l1, LineEndPointCollisionFlags.Line1_Both))
                {
                    bIntersects = true;
                    break;
                }
            }
            return bIntersects;
        }

        //find a line that uses the requested vertex
        protected static int GetFirstLineUsingVertex(MeshLineSegment[] lines, int vertex)
        {
            for (int i=0;i<lines.Length;i++)
            {
                MeshLineSegment line = lines[i];
                if (vertex == line.StartIndex || vertex == line.EndIndex)
                {
                    return i;
                }
            }
            return -1;
        }

        //find an edge that uses the two vertices in any order
        protected static int GetEdgeIndex(DynamicArray<MeshLineSegment> lines, int vert0, int vert1)
        {
            for (int i=0;i<lines.Count;i++)
            {
                MeshLineSegment line = lines[i];
                if ((vert0 == line.StartIndex && vert1 == line.EndIndex) 
                  ||(vert0 == line.EndIndex && vert1 == line.StartIndex)) //test both directions
                {
                    return i;
                }
            }
            return -1;
        }

        //find the index of an edge equal to the given one
        protected static int GetEdgeIndex(DynamicArray<MeshLineSegment> lines, MeshLineSegment edge)
        {
            for (int i=0;i<lines.Count;i++)
            {
                MeshLineSegment line = lines[i];
                if (line == edge)
                {
                    return i;
                }
            }
            return -1;
        }
    } // end ConvexAreaCreator class
} // end GameWork.Collision namespace
