using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace GARSATO.CoDesign.forms
{
    /// <summary>
    /// The remark dialog for a rectangle mark: the cloud goes around the rectangle whose opposite
    /// corners are point1 and point2, and the leader goes to the text at point3.
    /// </summary>
    public class esmisRemarkREC : esmisRemarkHnd
    {
        public esmisRemarkREC(Point3d point1, Point3d point2, Point3d point3)
            : base(new List<Point3d>
            {
                new Point3d(point1.X, point1.Y, point1.Z),
                new Point3d(point2.X, point1.Y, point1.Z),
                new Point3d(point2.X, point2.Y, point1.Z),
                new Point3d(point1.X, point2.Y, point1.Z)
            }, point3)
        {
        }
    }
}
