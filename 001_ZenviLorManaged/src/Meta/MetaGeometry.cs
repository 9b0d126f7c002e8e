/*
 * Provides the 2D integer geometry behind meta tracking: segment crossings, point-in-polygon
 * tests, grid-cell paths and simple kinematics from timestamped points. CalculatePolygonIntersect
 * combines CalculateSegmentIntersect, CalculateDeltaT (built on CalculateSpeed and
 * CalculateDistance) and CalculateDirection. Together they turn each element's incoming and
 * outgoing moves into crossing records with interpolated times. GetLocations passes a polygon
 * through ExtendPath, which uses MidpointInterpolate and GridPointInterpolate, to get the grid
 * cells along its border, then tests every cell with PointInPolygon to add the interior ones. Grid
 * size comes from the shared static fields MetaSizeX, MetaSizeY and MetaAxisStep, and most results
 * are truncated to ints.
 */
using ZenviLorManaged.Calculator;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace ZenviLorManaged.Meta
{
    /// <summary>
    /// All members are static, and the three public fields at the top are mutable shared state that
    /// GetLocations reads on every call, so assigning them affects every later caller.
    /// </summary>
    public static class MetaGeometry
    {
        /// <summary>
        /// <seealso cref="MetaAxisStep"/>
        /// </summary>
        public static double MetaSizeX = 16380;

        /// <summary>
        /// <seealso cref="MetaAxisStep"/>
        /// </summary>
        public static double MetaSizeY = 16380;

        /// <summary>
        /// This is the grid count of meta calc area and should be initialized on program start
        /// </summary>
        public static int MetaAxisStep = ((int)MetaSizeX) / 10;

        /// <summary>
        /// Returns where segment A (p_SecAP0 to p_SecAP1) meets segment B (p_SecBP0 to p_SecBP1),
        /// or null when they don't meet; touching at an endpoint counts. Example: A from (0,0) to
        /// (10,0) and B from (5,-5) to (5,5) give a denominator of 100, s = 0.5 and t = 0.5, so the
        /// result is (5,0).
        /// </summary>
        public static SPoint CalculateSegmentIntersect(SPoint p_SecAP0, SPoint p_SecAP1, SPoint p_SecBP0, SPoint p_SecBP1)
        {
            SPoint intersect = null;
            double s1_x = p_SecAP1.X - p_SecAP0.X;
            double s1_y = p_SecAP1.Y - p_SecAP0.Y;
            double s2_x = p_SecBP1.X - p_SecBP0.X;
            double s2_y = p_SecBP1.Y - p_SecBP0.Y;

            // s is the position along B and t the position along A, each as a fraction from 0 at
            // the segment's start to 1 at its end. The shared denominator is the cross product of
            // the two direction vectors, which is zero for parallel or collinear segments, making
            // s and t infinite or NaN.
            double s = (-s1_y * (p_SecAP0.X - p_SecBP0.X) + s1_x * (p_SecAP0.Y - p_SecBP0.Y)) / (-s2_x * s1_y + s1_x * s2_y);
            double t = (s2_x * (p_SecAP0.Y - p_SecBP0.Y) - s2_y * (p_SecAP0.X - p_SecBP0.X)) / (-s2_x * s1_y + s1_x * s2_y);

            // Infinite and NaN values fail these comparisons, so parallel and collinear segments
            // return null. The point is built from A's start plus t times A's direction, with each
            // offset truncated toward zero.
            if (s >= 0 && s <= 1 && t >= 0 && t <= 1)
            {
                // Collision detected
                intersect = new SPoint(p_SecAP0.X + (int)(t * s1_x), p_SecAP0.Y + (int)(t * s1_y));
            }
            return intersect;
        }

        /// <summary>
        /// Calculate where each meta of a list cut with the polygon
        /// </summary>
        /// <param name="p_Polygon"></param>
        /// <param name="p_MetaLife"></param>
        /// <param name="p_IsClosed"></param>
        /// <returns></returns>
        internal static List<MetaElement> CalculatePolygonIntersect(List<SPoint> p_Polygon, MetaLife p_MetaLife, bool p_IsClosed)
        {
            List<MetaElement> exMetaList = new List<MetaElement>();
            // A null polygon, a polygon with fewer than two points or an empty life cycle gives an
            // empty list; p_MetaLife itself must not be null.
            if (p_Polygon != null && p_Polygon.Count > 1 && p_MetaLife.LifeCycle.Count > 0)
            {
                foreach (MetaElement metaFirst in p_MetaLife.LifeCycle)
                {
                    int sides = 0;
                    // A closed polygon gets Count edges, including the one from the last vertex
                    // back to the first; an open one gets Count - 1. With 4 vertices the loop runs
                    // i = 0..3 when closed and i = 0..2 when open.
                    if (p_IsClosed != false)
                    {
                        sides = p_Polygon.Count - 1;
                    }
                    else
                    {
                        sides = p_Polygon.Count - 2;
                    }
                    for (int i = 0; i <= sides; i++)
                    {
                        // endPoint keeps the first vertex only when i is the last index, which
                        // happens only for a closed polygon and forms the closing edge.
                        SPoint endPoint = p_Polygon[0];
                        if (i < p_Polygon.Count - 1)
                        {
                            endPoint = p_Polygon[i + 1];
                        }
                        // Tests the incoming move from PrePoint to Center; the block at 119 tests
                        // the outgoing move from Center to NextPoint, so one element can yield two
                        // clones per edge, and a crossing exactly at Center can be found by both.
                        if (metaFirst.PrePoint != null)
                        {
                            SPoint temp = CalculateSegmentIntersect(p_Polygon[i], endPoint, metaFirst.PrePoint, metaFirst.Center);
                            if (temp != null)
                            {
                                MetaElement metaClone = new MetaElement();
                                metaClone.Center = temp;
                                metaClone.TargetID = metaFirst.TargetID;
                                metaClone.Width = metaFirst.Width;
                                metaClone.Height = metaFirst.Height;
                                metaClone.MetaType = metaFirst.MetaType;
                                // The crossing time is PreTimeStamp plus the distance from
                                // PrePoint to the crossing divided by the speed from PrePoint to
                                // Center. Example: 100 units covered in 2 s with the crossing 25
                                // units after PrePoint gives 0.5 s. A speed of 0 (equal timestamps
                                // or equal positions) makes the quotient infinite or NaN and sends
                                // control to the fallback.
                                double deltaT = CalculateDeltaT(metaFirst.PrePoint, metaFirst.PreTimeStamp, metaFirst.Center, metaFirst.CenterTimeStamp, temp);
                                if (!double.IsInfinity(deltaT) && !double.IsNaN(deltaT))
                                {
                                    metaClone.CenterTimeStamp = metaFirst.PreTimeStamp.AddMilliseconds(deltaT * 1000);
                                }
                                else
                                {
                                    // The crossing lies on the incoming segment but its time is
                                    // taken from the outgoing speed, measured back from Center, as
                                    // a fallback estimate.
                                    deltaT = CalculateDeltaT(metaFirst.Center, metaFirst.CenterTimeStamp, metaFirst.NextPoint, metaFirst.NextTimeStamp, temp);
                                    if (!double.IsInfinity(deltaT) && !double.IsNaN(deltaT))
                                    {
                                        // deltaT here is the distance from Center back to the
                                        // crossing at the outgoing speed, so it is subtracted from
                                        // CenterTimeStamp.
                                        metaClone.CenterTimeStamp = metaFirst.CenterTimeStamp.AddSeconds(-deltaT);
                                    }
                                    else
                                    {
                                        // When neither neighbouring move gives a usable speed, the
                                        // crossing takes Center's own time.
                                        metaClone.CenterTimeStamp = metaFirst.CenterTimeStamp;
                                    }
                                }
                                // The clone's neighbours are the two ends of the crossed move, so
                                // it sits between PrePoint and Center in both space and time.
                                metaClone.PrePoint = metaFirst.PrePoint;
                                metaClone.PreTimeStamp = metaFirst.PreTimeStamp;
                                metaClone.NextPoint = metaFirst.Center;
                                metaClone.NextTimeStamp = metaFirst.CenterTimeStamp;
                                // Direction is judged against this edge's orientation from
                                // p_Polygon[i] to endPoint, so reversing the polygon's vertex
                                // order flips the result.
                                metaClone.CrossDirection = CalculateDirection(p_Polygon[i], endPoint, metaFirst.PrePoint, metaFirst.Center);
                                // Duplicates are judged by MetaElement's Equals, so whether
                                // repeated crossings collapse depends on that type.
                                if (!exMetaList.Contains(metaClone))
                                {
                                    exMetaList.Add(metaClone);
                                }
                            }
                        }
                        if (metaFirst.NextPoint != null)
                        {
                            SPoint temp = CalculateSegmentIntersect(p_Polygon[i], endPoint, metaFirst.Center, metaFirst.NextPoint);
                            if (temp != null)
                            {
                                MetaElement metaClone = new MetaElement();
                                metaClone.Center = temp;
                                metaClone.TargetID = metaFirst.TargetID;
                                metaClone.Width = metaFirst.Width;
                                metaClone.Height = metaFirst.Height;
                                metaClone.MetaType = metaFirst.MetaType;
                                // Same interpolation as the incoming case, starting at Center and
                                // using the speed from Center to NextPoint.
                                double deltaT = CalculateDeltaT(metaFirst.Center, metaFirst.CenterTimeStamp, metaFirst.NextPoint, metaFirst.NextTimeStamp, temp);
                                if (!double.IsInfinity(deltaT) && !double.IsNaN(deltaT))
                                {
                                    metaClone.CenterTimeStamp = metaFirst.CenterTimeStamp.AddMilliseconds(deltaT * 1000);
                                }
                                else
                                {
                                    // The fallback uses the incoming speed with the distance
                                    // measured from PrePoint, so the result is added to
                                    // PreTimeStamp. If PrePoint is null, CalculateDeltaT returns 0
                                    // and the time becomes PreTimeStamp.
                                    deltaT = CalculateDeltaT(metaFirst.PrePoint, metaFirst.PreTimeStamp, metaFirst.Center, metaFirst.CenterTimeStamp, temp);
                                    if (!double.IsInfinity(deltaT) && !double.IsNaN(deltaT))
                                    {
                                        metaClone.CenterTimeStamp = metaFirst.PreTimeStamp.AddSeconds(deltaT);
                                    }
                                    else
                                    {
                                        metaClone.CenterTimeStamp = metaFirst.CenterTimeStamp;
                                    }
                                }
                                // Neighbours are Center and NextPoint, placing the clone inside
                                // the outgoing move.
                                metaClone.PrePoint = metaFirst.Center;
                                metaClone.PreTimeStamp = metaFirst.CenterTimeStamp;
                                metaClone.NextPoint = metaFirst.NextPoint;
                                metaClone.NextTimeStamp = metaFirst.NextTimeStamp;
                                metaClone.CrossDirection = CalculateDirection(p_Polygon[i], endPoint, metaFirst.Center, metaFirst.NextPoint);
                                if (!exMetaList.Contains(metaClone))
                                {
                                    exMetaList.Add(metaClone);
                                }
                            }
                        }
                    }
                }
            }
            // Clones are ordered by source element, then edge, then incoming before outgoing.
            return exMetaList;
        }

        /// <summary>
        /// Calculates the time in seconds to move from p_PointFrom to p_PointToMove at the speed between p_PointFrom and p_PointTo
        /// </summary>
        /// <param name="p_PointFrom"></param>
        /// <param name="p_TimeFrom"></param>
        /// <param name="p_PointTo"></param>
        /// <param name="p_TimeTo"></param>
        /// <param name="p_PointToMove"></param>
        /// <returns></returns>
        private static double CalculateDeltaT(SPoint p_PointFrom, DateTime p_TimeFrom, SPoint p_PointTo, DateTime p_TimeTo, SPoint p_PointToMove)
        {
            // A null point yields 0, which is finite, so callers take it as a zero offset rather
            // than moving on to their fallback.
            if (p_PointFrom == null || p_PointTo == null)
            {
                return 0;
            }
            double speed = CalculateSpeed(p_PointFrom, p_TimeFrom, p_PointTo, p_TimeTo);
            double dist = CalculateDistance(p_PointFrom, p_PointToMove);
            // Speed is in coordinate units per second, so the quotient is in seconds; a speed of 0
            // gives infinity for a positive distance and NaN for zero distance, and callers check
            // for both.
            return dist / speed;
        }

        /// <summary>
        /// Classifies a crossing by the sign of the angle from the gate vector (pointing from
        /// p_Gate2 to p_Gate1) to the move vector. Example: gate (0,0)-(10,0) and move (5,-5) to
        /// (5,5) give vectors (-10,0) and (0,10), an angle of -90 and LeftToRight. The initial Both
        /// is never returned, and an angle of 0 or 180 yields RightToLeft. Only the directions
        /// matter, not whether the move actually reaches the gate.
        /// </summary>
        public static LineDirection CalculateDirection(SPoint p_Gate1, SPoint p_Gate2, SPoint p_ObjectFrom, SPoint p_ObjectTo)
        {
            LineDirection res = LineDirection.Both;
            double angle = AngleBetween(p_Gate1.X - p_Gate2.X, p_Gate1.Y - p_Gate2.Y, p_ObjectTo.X - p_ObjectFrom.X, p_ObjectTo.Y - p_ObjectFrom.Y);
            if (angle < 0)
            {
                res = LineDirection.LeftToRight;
            }
            else
            {
                res = LineDirection.RightToLeft;
            }

            return res;
        }

        /// <summary>
        /// Turns a heading in degrees into an int vector of length p_Radius, with sine for X and
        /// cosine for Y, so 0 points along +Y and 90 along +X. With the default radius, 0 gives
        /// (0,250) and 90 gives (250,0), since the tiny cosine remainder truncates to 0.
        /// </summary>
        public static SPoint CalculateDirectionVector(double p_DirAngle, double p_Radius = 250)
        {
            double xSin = p_Radius * Math.Sin(2.0 * Math.PI * p_DirAngle / 360.0);
            double yCos = p_Radius * Math.Cos(2.0 * Math.PI * p_DirAngle / 360.0);
            return new SPoint((int)xSin, (int)yCos);
        }

        /// <summary>
        /// Signed angle in degrees, from -180 to 180, turning from vector 1 to vector 2: the cross
        /// product is the sine part and the dot product the cosine part. Example: (1,0) to (0,1)
        /// gives sine 1 and cosine 0, so 90; swapping the vectors gives -90. Both products are
        /// computed in int before conversion to double.
        /// </summary>
        public static double AngleBetween(int p_Vector1_X, int p_Vector1_Y, int p_Vector2_X, int p_Vector2_Y)
        {
            double sin = p_Vector1_X * p_Vector2_Y - p_Vector2_X * p_Vector1_Y;
            double cos = p_Vector1_X * p_Vector2_X + p_Vector1_Y * p_Vector2_Y;

            return Math.Atan2(sin, cos) * (180 / Math.PI);
        }

        /// <summary>
        /// Applies the standard rotation matrix about centerPoint, with each coordinate truncated
        /// toward zero. Example: (0,-10) rotated 90 degrees about the origin gives (10,0), because
        /// the near-zero cosine terms truncate away.
        /// </summary>
        public static Point RotatePoint(Point pointToRotate, Point centerPoint, double angleInDegrees)
        {
            double angleInRadians = angleInDegrees * (Math.PI / 180);
            double cosTheta = Math.Cos(angleInRadians);
            double sinTheta = Math.Sin(angleInRadians);
            return new Point
            {
                X =
                    (int)
                    (cosTheta * (pointToRotate.X - centerPoint.X) -
                    sinTheta * (pointToRotate.Y - centerPoint.Y) + centerPoint.X),
                Y =
                    (int)
                    (sinTheta * (pointToRotate.X - centerPoint.X) +
                    cosTheta * (pointToRotate.Y - centerPoint.Y) + centerPoint.Y)
            };
        }

        /// <summary>
        /// Builds an isosceles triangle with its base centred on p_BasePoint, rotated by p_Angle
        /// degrees, in the order lower left, lower right, tip. Example: size 10, angle 0 and base
        /// (100,100) give (95,100), (105,100) and (100,90).
        /// </summary>
        public static List<Point> GetTriangle(int p_Size, Point p_BasePoint, double p_Angle)
        {

            // Integer division makes an odd size one unit narrower: size 9 spans -4 to 4.
            Point lowerLeft = new Point(0 - (p_Size / 2), 0);
            Point lowerRight = new Point((p_Size / 2), 0);
            Point tip = new Point(0, -p_Size);
            List<Point> pointList = new List<Point>() { lowerLeft, lowerRight, tip };

            for (int i = 0; i < pointList.Count; i++)
            {
                // Rotation happens about the origin before the translation below, so the triangle
                // turns around its base centre.
                pointList[i] = RotatePoint(pointList[i], new Point(0, 0), p_Angle);
                pointList[i] = new Point(pointList[i].X + p_BasePoint.X, pointList[i].Y + p_BasePoint.Y);
            }

            return pointList;
        }

        /// <summary>
        /// Calculates the slope
        /// </summary>
        /// <param name="p_PointFrom"></param>
        /// <param name="p_PointTo"></param>
        /// <returns></returns>
        public static double CalculateSlope(SPoint p_PointFrom, SPoint p_PointTo)
        {
            // A zero X difference gives positive or negative infinity, or NaN when both points are
            // equal. GridPointInterpolate relies on the infinite slope of a vertical segment
            // making y-offset / slope zero.
            return ((double)(p_PointTo.Y - p_PointFrom.Y) / (double)(p_PointTo.X - p_PointFrom.X));
        }

        /// <summary>
        /// Calculates the delta T of two datetime
        /// </summary>
        /// <param name="p_Time1"></param>
        /// <param name="p_Time2"></param>
        /// <returns></returns>
        public static double CalculateAbsTimeSec(DateTime p_Time1, DateTime p_Time2)
        {
            // Argument order does not matter, and fractions of a second are kept.
            return Math.Abs((p_Time1 - p_Time2).TotalMilliseconds / 1000.0);
        }

        /// <summary>
        /// Calculates the distance of two points
        /// </summary>
        /// <param name="p_PointFrom"></param>
        /// <param name="p_PointTo"></param>
        /// <returns></returns>
        public static double CalculateDistance(SPoint p_PointFrom, SPoint p_PointTo)
        {
            int deltaX = p_PointFrom.X - p_PointTo.X;
            int deltaY = p_PointFrom.Y - p_PointTo.Y;
            // The sum is evaluated in int; with coordinates in 0..16380 each delta is at most
            // 16380, so the sum stays below about 5.4e8.
            return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }

        /// <summary>
        /// Calculates the speed of two positions by time
        /// </summary>
        /// <param name="p_MetaFrom"></param>
        /// <param name="p_MetaTo"></param>
        /// <returns></returns>
        public static double CalculateSpeed(MetaElement p_MetaFrom, MetaElement p_MetaTo)
        {
            // Both elements must be non-null; only their Center and CenterTimeStamp are used.
            return CalculateSpeed(p_MetaFrom.Center, p_MetaFrom.CenterTimeStamp, p_MetaTo.Center, p_MetaTo.CenterTimeStamp);
        }

        /// <summary>
        /// Calculates the speed of two positions by time
        /// </summary>
        /// <param name="p_PointFrom"></param>
        /// <param name="p_TimeFrom"></param>
        /// <param name="p_PointTo"></param>
        /// <param name="p_TimeTo"></param>
        /// <returns></returns>
        public static double CalculateSpeed(SPoint p_PointFrom, DateTime p_TimeFrom, SPoint p_PointTo, DateTime p_TimeTo)
        {
            double res = 0;
            if (p_PointFrom != null && p_PointTo != null)
            {
                // The absolute value makes timestamp order irrelevant, and identical timestamps
                // leave the speed at 0 instead of dividing by zero.
                double deltaT = Math.Abs((p_TimeTo - p_TimeFrom).TotalMilliseconds / 1000.0);
                if (deltaT > 0)
                {
                    res = CalculateDistance(p_PointFrom, p_PointTo) / deltaT;

                }

            }
            return res;
        }

        /// <summary>
        /// Calculates two positions with grid and middlepoint
        /// </summary>
        /// <param name="p_StepAxis"></param>
        /// <param name="p_Path"></param>
        /// <returns></returns>
        public static List<SPoint> ExtendPath(List<SPoint> p_Path, int p_StepAxis)
        {
            // Keeps every input point and inserts, between each consecutive pair, one point per
            // grid cell the connecting segment passes through. The path is not closed back to its
            // first point, and a single point comes back unchanged.
            List<SPoint> res = new List<SPoint>();

            for (int i = 0; i < p_Path.Count - 1; i++)
            {
                var from = p_Path[i];
                var to = p_Path[i + 1];
                res.Add(from);
                res.AddRange(MidpointInterpolate(p_StepAxis, from, to));
            }
            // Last throws InvalidOperationException on an empty list, so p_Path needs at least one
            // point.
            res.Add(p_Path.Last());
            return res;
        }

        /**
         * Calculates the position of a target based on p_PointFrom and p_PointTo with a grid of the size p_StepAxis.\r\n
         * The first position given will be omitted.
         **/
        public static List<SPoint> GridPointInterpolate(int p_StepAxis, SPoint p_PointFrom, SPoint p_PointTo)
        {
            // Collects the points where the segment crosses the lines x = k*p_StepAxis and y =
            // k*p_StepAxis, excluding both ends, sorted by distance from p_PointFrom. Example:
            // step 10 from (3,4) to (25,15) has slope 0.5; the X loop adds (10,7) and (20,12), the
            // Y loop adds (15,10), and the sorted result is (10,7), (15,10), (20,12).
            List<SPoint> newPointList = new List<SPoint>();
            double slope = CalculateSlope(p_PointFrom, p_PointTo);
            List<SPoint> subPointsList = new List<SPoint>();
            if (p_PointFrom.X > p_PointTo.X)
            {
                // Starts at the grid line at or below the start X (for non-negative X). The check
                // drops it when it equals the start, and the loop bound stops before p_PointTo.
                for (int x = p_PointFrom.X - (p_PointFrom.X % p_StepAxis); x > p_PointTo.X; x -= p_StepAxis)
                {
                    if (x < p_PointFrom.X)
                    {
                        double intersectY = (slope * ((double)x - (double)p_PointFrom.X)) + p_PointFrom.Y;
                        subPointsList.Add(new SPoint(x, (int)intersectY));
                    }
                }
            }
            else
            {
                // For increasing X the starting line is never beyond p_PointFrom.X, so the check
                // always skips it and only lines strictly between the ends are added.
                for (int x = p_PointFrom.X - (p_PointFrom.X % p_StepAxis); x < p_PointTo.X; x += p_StepAxis)
                {
                    if (x > p_PointFrom.X)
                    {
                        double intersectY = (slope * ((double)x - (double)p_PointFrom.X)) + p_PointFrom.Y;
                        subPointsList.Add(new SPoint(x, (int)intersectY));
                    }
                }
            }

            // For a horizontal segment neither Y loop adds a point, so the zero slope never
            // reaches the division. For a vertical segment the infinite slope makes the division
            // zero, so X stays at the start.
            if (p_PointFrom.Y > p_PointTo.Y)
            {
                for (int y = p_PointFrom.Y - (p_PointFrom.Y % p_StepAxis); y > p_PointTo.Y; y -= p_StepAxis)
                {
                    if (y < p_PointFrom.Y)
                    {
                        double intersectX = (((double)y - (double)p_PointFrom.Y) / slope) + p_PointFrom.X;
                        subPointsList.Add(new SPoint((int)intersectX, y));
                    }
                }
            }
            else
            {
                for (int y = p_PointFrom.Y - (p_PointFrom.Y % p_StepAxis); y < p_PointTo.Y; y += p_StepAxis)
                {
                    if (y > p_PointFrom.Y)
                    {
                        double intersectX = (((double)y - (double)p_PointFrom.Y) / slope) + p_PointFrom.X;
                        subPointsList.Add(new SPoint((int)intersectX, y));
                    }
                }
            }
            if (subPointsList.Count > 0)
            {
                // Sorting by distance merges the X and Y crossings into travel order; a crossing
                // exactly at a grid corner is added by both loops and appears twice.
                subPointsList = subPointsList.Select(x => new { p = x, dist = CalculateDistance(p_PointFrom, x) }).OrderBy(x => x.dist).Select(l => l.p).ToList();
                newPointList.AddRange(subPointsList);
            }
            return newPointList;
        }

        /**
         * Calculates the position of a target based on p_PointFrom and p_PointTo with a grid of the size p_StepAxis and middlepoint.\r\n
         * The first position will be omitted.
         **/
        public static List<SPoint> MidpointInterpolate(int p_StepAxis, SPoint p_PointFrom, SPoint p_PointTo)
        {
            // Replaces the crossings with one point per cell the segment passes through, skipping
            // the end cells. Continuing the example, the midpoints are (6,5), (12,8), (17,11) and
            // (22,13); the first shares cell (0,0) with the start and the last shares cell (2,1)
            // with the end, so (12,8) and (17,11) remain.
            List<SPoint> gridList = GridPointInterpolate(p_StepAxis, p_PointFrom, p_PointTo);
            List<SPoint> middleList = new List<SPoint>();
            if (gridList.Count > 0)
            {
                // Adding both ends makes each midpoint fall between two successive boundaries,
                // inside one cell along the segment; with no crossings an empty list is returned.
                gridList.Insert(0, p_PointFrom);
                gridList.Add(p_PointTo);
                for (int i = 0; i < gridList.Count - 1; i++)
                {
                    middleList.Add(Midpoint(gridList[i], gridList[i + 1]));
                }
                // The end cells are already covered by the points ExtendPath adds itself, so
                // midpoints in the same cell as p_PointFrom or p_PointTo are dropped.
                if (middleList.Count > 0 && Maplocation(p_PointFrom, p_StepAxis).Equals(Maplocation(middleList.First(), p_StepAxis)))
                {
                    middleList.RemoveAt(0);
                }
                if (middleList.Count > 0 && Maplocation(p_PointTo, p_StepAxis).Equals(Maplocation(middleList.Last(), p_StepAxis)))
                {
                    middleList.RemoveAt(middleList.Count - 1);
                }
                if (middleList.Count > 0)
                {
                    // Removes consecutive midpoints in the same cell, compared with SPoint's
                    // Equals, such as the one produced by a grid-corner crossing that was listed
                    // twice.
                    SPoint previous = Maplocation(middleList.First(), p_StepAxis);
                    for (int i = 1; i < middleList.Count; i++)
                    {
                        SPoint curr = Maplocation(middleList[i], p_StepAxis);
                        if (previous.Equals(curr))
                        {
                            middleList.RemoveAt(i);
                            i--;
                        }
                        else
                        {
                            previous = curr;
                        }
                    }
                }
            }
            return middleList;
        }

        /// <summary>
        /// Cell index by integer division, which truncates toward zero, so with step 10 both -5 and
        /// 5 map to 0.
        /// </summary>
        private static SPoint Maplocation(SPoint p_Point, int p_AxisStep)
        {
            return new SPoint((p_Point.X / p_AxisStep), (p_Point.Y / p_AxisStep));
        }

        /// <summary>
        /// Calculates the middlepoint of two points
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public static SPoint Midpoint(SPoint p1, SPoint p2)
        {
            // Integer division truncates toward zero: (3,4) and (10,7) give (6,5).
            int midX = (p1.X + p2.X) / 2;
            int midY = (p1.Y + p2.Y) / 2;
            return new SPoint(midX, midY);
        }

        /// <summary>
        /// Calculates if a point is in a polygon described by a list of points
        /// </summary>
        /// <param name="p_TestPoint"></param>
        /// <param name="p_Polygon"></param>
        /// <returns></returns>
        public static PointLocation PointInPolygon(SPoint p_TestPoint, List<SPoint> p_Polygon)
        {
            // Parity test along a horizontal ray to the right of the point, with boundary
            // detection. It walks each edge from vert_i to vert_j, including the closing one, and
            // toggles c for every edge crossing the ray. Example: square
            // (0,0),(10,0),(10,10),(0,10) with point (5,5) toggles only on the edge x = 10, so c
            // ends at 1.
            int c = 0;
            int nvert = p_Polygon.Count;
            SPoint vert_i, vert_j;
            // Fewer than three vertices enclose no area, so the result is Outside even when the
            // point lies on them.
            if (nvert < 3)
            {
                return PointLocation.Outside;
            }
            vert_i = p_Polygon.ElementAt(0);
            for (int i = 1; i <= nvert; i++)
            {
                vert_j = i == nvert ? p_Polygon.ElementAt(0) : p_Polygon.ElementAt(i);
                // A vertex at the point, or a horizontal edge at the point's row whose ends lie on
                // either side of it, makes the point Onside.
                if (vert_j.Y == p_TestPoint.Y)
                {
                    if (vert_j.X == p_TestPoint.X)
                    {
                        return PointLocation.Onside;
                    }
                    else if ((vert_i.Y == p_TestPoint.Y) && ((vert_j.X > p_TestPoint.X) == (vert_i.X < p_TestPoint.X)))
                    {
                        return PointLocation.Onside;
                    }
                }
                // Only edges with one end below the row and the other at or above it can cross the
                // ray, and the strict comparison makes a vertex on the row count for just one of
                // its two edges.
                if ((vert_i.Y < p_TestPoint.Y) != (vert_j.Y < p_TestPoint.Y))
                {
                    if (vert_i.X >= p_TestPoint.X)
                    {
                        // An edge that is entirely right of the point crosses the ray without
                        // further testing.
                        if (vert_j.X > p_TestPoint.X)
                        {
                            c = 1 - c;
                        }
                        else
                        {
                            // d is the cross product of the vectors from the point to vert_i and
                            // to vert_j. Zero means the point lies on the edge; otherwise its
                            // sign, compared with the edge's vertical direction, tells whether the
                            // crossing lies right of the point.
                            double d = (double)(vert_i.X - p_TestPoint.X) * (double)(vert_j.Y - p_TestPoint.Y) - (double)(vert_j.X - p_TestPoint.X) * (double)(vert_i.Y - p_TestPoint.Y);
                            if (d == 0)
                            {
                                return PointLocation.Onside;
                            }
                            else if ((d > 0) == (vert_j.Y > vert_i.Y))
                            {
                                c = 1 - c;
                            }
                        }
                    }
                    else if (vert_j.X > p_TestPoint.X)
                    {
                        // Same test for an edge running from left of the point to right of it.
                        double d = (double)(vert_i.X - p_TestPoint.X) * (double)(vert_j.Y - p_TestPoint.Y) - (double)(vert_j.X - p_TestPoint.X) * (double)(vert_i.Y - p_TestPoint.Y);
                        if (d == 0)
                        {
                            return PointLocation.Onside;
                        }
                        else if ((d > 0) == (vert_j.Y > vert_i.Y))
                        {
                            c = 1 - c;
                        }
                    }
                }
                vert_i = vert_j;
            }
            // c is 0 or 1 and is cast directly, so the result is whichever PointLocation members
            // hold those values.
            return ((PointLocation)c);
        }


        /// <summary>
        /// Calculates if a point is in a polygon described by a list of points
        /// </summary>
        /// <param name="p_TestPoint"></param>
        /// <param name="p_Polygon"></param>
        /// <returns></returns>
        public static bool PointInPoly(SPoint p_TestPoint, List<SPoint> p_Polygon)
        {
            // Returns true when the point lies on the same side of every edge, which matches being
            // inside only for a convex polygon. Example: square (0,0),(10,0),(10,10),(0,10) with
            // (5,5) gives -50 on the first two edges and the same sign on the rest, so true. A
            // zero cross product counts as cw.
            float x = p_TestPoint.X;
            float y = p_TestPoint.Y;
            Vector2[] polygon = (from p in p_Polygon
                                 select new Vector2(p.X, p.Y)).ToArray();
            if (polygon == null || polygon.Length < 3)
            {
                return false;
            }
            // j runs one ahead of i and wraps to 0 on the last vertex, so the closing edge is
            // included.
            int j = 1;
            int ccw = 0;
            int cw = 0;
            Vector2 testPoint = new Vector2(x, y);
            for (int i = 0; i < polygon.Length; i++)
            {
                if (i == polygon.Length - 1)
                {
                    j = 0;
                }

                // v1 points from the next vertex back to the current one, and v2 from the current
                // vertex to the test point.
                Vector2 v1 = Vector2.Subtract(polygon[i], polygon[j]);
                Vector2 v2 = Vector2.Subtract(testPoint, polygon[i]);

                if (Vec2CCW(v1, v2) > 0)
                {
                    ccw++;
                }
                else
                {
                    cw++;
                }
                j++;
            }
            return ccw == polygon.Length || cw == polygon.Length;
        }


        /// <summary>
        /// Determines if the point is CCW
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static double Vec2CCW(Vector2 v1, Vector2 v2)
        {
            // The z component of the 2D cross product, positive when v2 lies counterclockwise of
            // v1 with Y pointing up.
            return v1.X * v2.Y - v1.Y * v2.X;
        }

        /// <summary>
        /// Returns the grid locations on the border of a polygon,
        /// and also the ones inside of it if p_Inside is set
        /// </summary>
        /// <param name="p_Polygon"></param>
        /// <param name="p_Inside"></param>
        public static List<SPoint> GetLocations(List<SPoint> p_Polygon, bool p_Inside)
        {
            //maximum grid size in x and y direction
            List<SPoint> pathInPolygon = new List<SPoint>();
            // With the defaults, MetaAxisStep is 16380 / 10 = 1638, giving 10 cells per axis and
            // 100 cells in the inside scan. MetaAxisStep is computed once at class initialization
            // from MetaSizeX's value at that moment, so later assignments to MetaSizeX don't
            // change it.
            int MaxXPos = ((int)MetaSizeX) / MetaAxisStep;
            int MaxYPos = ((int)MetaSizeY) / MetaAxisStep;
            // Border points, one per cell crossed, become cell indices. The edge from the last
            // vertex back to the first adds only its endpoints unless the caller repeats the first
            // vertex.
            List<SPoint> polygonList = ExtendPath(p_Polygon, MetaAxisStep).Select(p => new SPoint(p.X / MetaAxisStep, p.Y / MetaAxisStep)).ToList();
            polygonList.AddRange(p_Polygon.Select(p => new SPoint(p.X / MetaAxisStep, p.Y / MetaAxisStep)));
            if (polygonList.Count > 0)
            {
                // GroupBy yields groups in order of first appearance, so duplicates go while the
                // border order that PointInPolygon walks is kept; equality comes from SPoint.
                polygonList = polygonList.GroupBy(x => x).Select(y => y.First()).ToList();
            }
            if (!p_Inside)
            {
                pathInPolygon.AddRange(polygonList);
            }
            else
            {
                pathInPolygon.AddRange(polygonList);
                // Only cells 0..MaxXPos-1 and 0..MaxYPos-1 are scanned, though border cells beyond
                // that range are still returned.
                for (int xPos = 0; xPos < MaxXPos; xPos++)
                {
                    for (int yPos = 0; yPos < MaxYPos; yPos++)
                    {
                        SPoint temp = new SPoint(xPos, yPos);
                        // The cell-index border serves as the polygon, Onside cells count as
                        // inside, and cells already listed are skipped.
                        if (PointInPolygon(temp, polygonList) != PointLocation.Outside && !pathInPolygon.Contains(temp))
                        {
                            pathInPolygon.Add(temp);
                        }
                    }
                }
            }
            return pathInPolygon;
        }

        /// <summary>
        /// Calculates the average after removing the lowest and the highest 15% of the values
        /// </summary>
        /// <param name="p_List"></param>
        /// <returns></returns>
        public static double CalculateAVG(List<double> p_List)
        {
            double res = 0;
            if (p_List.Count > 0)
            {
                // Sorts a copy, so the caller's list keeps its order; an empty list returns 0.
                List<double> l = p_List.OrderBy(v => v).ToList();
                // Rounds 15% of the count: 10 values give (int)(1.5 + 0.5) = 2, so the two lowest
                // and two highest go and the middle 6 are averaged; 1 to 3 values give 0 and
                // nothing is dropped.
                int cutOff = (int)(l.Count * 0.15 + 0.5);
                l.RemoveRange(0, cutOff); // remove first cutoff
                l.RemoveRange(l.Count - cutOff, cutOff); // remove last cutoff
                // At least one value always remains, because cutOff is about 15% of a non-empty
                // list.
                res = l.Average();
                l.Clear();
            }
            return res;
        }
    }
}
