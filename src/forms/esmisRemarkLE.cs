using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace GARSATO.CoDesign.forms
{
    /// <summary>
    /// The remark dialog for a line mark: one point and no cloud, so OK draws only the framed
    /// leader from point1 to the text at point2.
    /// </summary>
    public class esmisRemarkLE : esmisRemarkHnd
    {
        public esmisRemarkLE(Point3d point1, Point3d point2)
            : base(new List<Point3d> { point1 }, point2)
        {
        }
    }
}
