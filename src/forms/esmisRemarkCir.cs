using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace GARSATO.CoDesign.forms
{
    /// <summary>
    /// The remark dialog for a circle mark: the cloud goes around the circle that fits in the
    /// rectangle with opposite corners point1 and point2, and the leader goes to the text at point3.
    /// </summary>
    public class esmisRemarkCir : esmisRemarkHnd
    {
        public esmisRemarkCir(Point3d point1, Point3d point2, Point3d point3)
            : base(CirclePoints(point1, point2), point3)
        {
        }

        /// <summary>
        /// 20 points on the circle centred in the rectangle, with a radius of half its shorter side.
        /// </summary>
        private static List<Point3d> CirclePoints(Point3d point1, Point3d point2)
        {
            double cx = (point1.X + point2.X) / 2;
            double cy = (point1.Y + point2.Y) / 2;
            double r = Math.Min(Math.Abs(point2.X - point1.X), Math.Abs(point2.Y - point1.Y)) / 2;
            List<Point3d> points = new List<Point3d>();
            for (int i = 0; i < 20; i++)
            {
                double a = 2 * Math.PI * i / 20;
                points.Add(new Point3d(cx + r * Math.Cos(a), cy + r * Math.Sin(a), point1.Z));
            }
            return points;
        }
    }
}
