using System;
using System.Collections.Generic;
using System.Linq;
using ZenviLorManaged.Meta;

namespace ZenviLorManaged.Utils
{
    public class DPReductionNet
    {
        /// <summary>
        /// Splits the track into moving runs (MovelessTime == 0) and standing runs; moving runs are
        /// thinned with Douglas-Peucker, standing runs keep only their first and last point.
        /// </summary>
        public static List<MetaElement> ExtendedDouglasPeuckerReduction(List<MetaElement> p_Points, double p_Tolerance)
        {
            List<MetaElement> returnPoints = new List<MetaElement>();
            List<MetaElement> movingSectionPoints = new List<MetaElement>();
            int prevSection = 0;

            for (int i = 0; i < p_Points.Count; i++)
            {
                MetaElement curPoint = p_Points[i];
                // A run of moving points ends here, so it is reduced and flushed before the
                // standing begin point is added, keeping the output in track order.
                if(prevSection == 0 && curPoint.MovelessTime > 0) // Status changed from Moving to Standing
                {
                    CheckAndNormalizeMovingPoints(p_Tolerance, returnPoints, movingSectionPoints);
                    // The last point is handled by the end-of-list branch below, which prevents it
                    // from being added twice.
                    if (i < p_Points.Count-1) // if not the Last one
                    {
                        returnPoints.Add(curPoint); // Add Standing Status begin point
                    }
                }
                // p_Points[i - 1] is safe here because prevSection > 0 can only hold after at
                // least one iteration; a standing run of one point already has it as its begin.
                if(prevSection > 0 && curPoint.MovelessTime == 0 && returnPoints.LastOrDefault() != p_Points[i - 1])  // Status changed from Standing to Moving
                {
                    returnPoints.Add(p_Points[i - 1]);  // Add Standing Status end point
                }
                if (curPoint.MovelessTime == 0)
                {
                    movingSectionPoints.Add(curPoint);
                }
                // Flushes whatever moving run is still open, so an empty input returns an empty
                // list and a single point is returned as is.
                if (i == p_Points.Count-1)
                {
                    if (movingSectionPoints.Count == 0) // last point is Standing
                    {
                        returnPoints.Add(curPoint); // Add Standing Status end point
                    }
                    else
                    {
                        CheckAndNormalizeMovingPoints(p_Tolerance, returnPoints, movingSectionPoints);
                    }
                    
                }
                prevSection = curPoint.MovelessTime;

            }
            return returnPoints;
        }

        private static void CheckAndNormalizeMovingPoints(double p_Tolerance, List<MetaElement> returnPoints, List<MetaElement> movingSectionPoints)
        {
            if (movingSectionPoints.Count > 0)
            {
                returnPoints.AddRange(DouglasPeuckerReduction(movingSectionPoints, p_Tolerance));
                movingSectionPoints.Clear();
            }
        }

        /// <summary>
        /// Uses Ramer-Douglas-Peucker algorithm to reduce the number of points.
        /// </summary>
        /// <param name="p_Points">The points.</param>
        /// <param name="p_Tolerance">The tolerance.</param>
        public static List<MetaElement> DouglasPeuckerReduction(List<MetaElement> p_Points, double p_Tolerance)
        {
            // Fewer than three points cannot be thinned; the same list instance is returned, not a
            // copy.
            if (p_Points == null || p_Points.Count < 3)
                return p_Points;

            Int32 firstPoint = 0;
            Int32 lastPoint = p_Points.Count - 1;
            List<Int32> pointIndexsToKeep = new List<Int32>();

            // Add the first and last index to the keepers
            pointIndexsToKeep.Add(firstPoint);
            pointIndexsToKeep.Add(lastPoint);

            // Keep decrementing last point until it's not the same as the first, otherwise 'PerpendicularDistance' calcs return zero
            while (p_Points[firstPoint].Equals(p_Points[lastPoint]))
            {
                lastPoint--;
                if (lastPoint < 0) // no more significant changes, return the start and end point
                {
                    return new List<MetaElement>() { p_Points[0], p_Points[p_Points.Count - 1]};
                }
            }

            // The reduction works on centers only and maps the kept indices back to the original
            // elements.
            var sPoints = p_Points.Select(m => m.Center).ToList();
            DouglasPeuckerReduction(sPoints, firstPoint, lastPoint, p_Tolerance, ref pointIndexsToKeep);

            List<MetaElement> returnPoints = new List<MetaElement>();

            
            // Indices are collected in recursion order, so sorting restores the original point
            // order.
            pointIndexsToKeep.Sort();
            foreach (int index in pointIndexsToKeep)
            {
                returnPoints.Add(p_Points[index]);
            }

            return returnPoints;
        }

        /// <summary>
        /// Uses Ramer-Douglas-Peucker algorithm to reduce the number of points.
        /// </summary>
        public static List<SPoint> DouglasPeuckerReduction(List<SPoint> p_Points, double p_Tolerance)
        {
            if (p_Points == null || p_Points.Count < 3)
                return p_Points;

            Int32 firstPoint = 0;
            Int32 lastPoint = p_Points.Count - 1;
            List<Int32> pointIndexsToKeep = new List<Int32>();

            // Add the first and last index to the keepers
            pointIndexsToKeep.Add(firstPoint);
            pointIndexsToKeep.Add(lastPoint);

            // Keep decrementing last point until it's not the same as the first, otherwise 'PerpendicularDistance' calcs return zero
            while (p_Points[firstPoint].Equals(p_Points[lastPoint]))
            {
                lastPoint--;
                if (lastPoint < 0) // no more significant changes, return the start and end point
                {
                    return new List<SPoint>() { p_Points[0], p_Points[p_Points.Count - 1] };
                }
            }

            DouglasPeuckerReduction(p_Points, firstPoint, lastPoint, p_Tolerance, ref pointIndexsToKeep);

            List<SPoint> returnPoints = new List<SPoint>();


            pointIndexsToKeep.Sort();
            foreach (int index in pointIndexsToKeep)
            {
                returnPoints.Add(p_Points[index]);
            }

            return returnPoints;
        }

        private static void DouglasPeuckerReduction(List<SPoint> p_Points, Int32 p_FirstPoint, Int32 p_LastPoint, Double tolerance, ref List<Int32> p_PointIndexsToKeep)
        {
            Double maxDistance = 0;
            Int32 indexFarthest = 0;

            // The last index is excluded, and the first point always has distance zero, so it
            // never becomes the farthest point.
            for (Int32 index = p_FirstPoint; index < p_LastPoint; index++)
            {
                Double distance = PerpendicularDistance
                    (p_Points[p_FirstPoint], p_Points[p_LastPoint], p_Points[index]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    indexFarthest = index;
                }
            }

            // indexFarthest stays 0 when no point lies off the line; that value means nothing was
            // found, so the recursion stops.
            if (maxDistance > tolerance && indexFarthest != 0)
            {
                //Add the largest point that exceeds the tolerance
                p_PointIndexsToKeep.Add(indexFarthest);

                DouglasPeuckerReduction(p_Points, p_FirstPoint, indexFarthest, tolerance, ref p_PointIndexsToKeep);
                DouglasPeuckerReduction(p_Points, indexFarthest, p_LastPoint, tolerance, ref p_PointIndexsToKeep);
            }
        }

        /// <summary>
        /// The distance of a point from a line made from point1 and point2.
        /// </summary>
        private static Double PerpendicularDistance(SPoint p_Point1, SPoint p_Point2, SPoint p_Point)
        {
            // The area of a triangle : http://mathworld.wolfram.com/TriangleArea.html
            Double doubleArea = Math.Abs(.5 * (p_Point1.X * p_Point2.Y + p_Point2.X *
                                               p_Point.Y + p_Point.X * p_Point1.Y - p_Point2.X * p_Point1.Y - p_Point.X *
                                               p_Point2.Y - p_Point1.X * p_Point.Y));

            Double bottom = Math.Sqrt(Math.Pow(p_Point1.X - p_Point2.X, 2) +
                                      Math.Pow(p_Point1.Y - p_Point2.Y, 2));

            return doubleArea / bottom * 2;
        }

    }
}
