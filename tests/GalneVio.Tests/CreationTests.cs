/*
 * Solves Polyline To Sheet on the L and U profiles, reads Sheet Info wired downstream, and checks
 * that a curved profile is refused with an error and gives no sheet.
 */
using System.Linq;
using Rhino.Geometry;
using Xunit;

namespace GalneVio.Tests
{
    public class CreationTests
    {
        [Fact]
        public void PolylineToSheetGivesFlangesAndBendsThatSheetInfoReports()
        {
            var l = Geometry.SheetFrom(Geometry.LPolyline());
            var info = Geometry.Downstream(l, Geometry.SheetInfo);
            Host.Solve(info);
            Assert.Empty(Host.Errors(l));
            // Output 1 lists the bend angles in degrees; the sign is dropped and rounding removes
            // float noise.
            Assert.Equal(new[] { 90.0 }, Host.Out<double>(l, 1).Select(a => System.Math.Round(System.Math.Abs(a), 6)));
            Assert.Equal(2, Host.Out1<double>(info, 0));
            Assert.Equal(1, Host.Out1<double>(info, 1));
            Assert.Equal(2, Host.Out1<double>(info, 6), 6);
            Assert.Equal(90, System.Math.Abs(Host.Out1<double>(info, 9)), 6);

            var u = Geometry.SheetFrom(Geometry.UPolyline());
            var uInfo = Geometry.Downstream(u, Geometry.SheetInfo);
            Host.Solve(uInfo);
            // The U has one more leg and one more corner than the L, so outputs 0 and 1 rise from
            // 2 and 1 to 3 and 2.
            Assert.Equal(3, Host.Out1<double>(uInfo, 0));
            Assert.Equal(2, Host.Out1<double>(uInfo, 1));

            var arc = Geometry.SheetFrom(new Arc(new Point3d(0, 0, 0), new Point3d(50, 20, 0), new Point3d(100, 0, 0)).ToNurbsCurve());
            Host.Solve(arc);
            Assert.Contains("not a polyline", Host.Errors(arc).Single());
            Assert.Empty(Host.Out<object>(arc, 0));
        }
    }
}
