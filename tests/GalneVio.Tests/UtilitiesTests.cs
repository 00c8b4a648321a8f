/*
 * Tests two components that Host.Emit creates from identifier strings: each test sets inputs with
 * Host.Set, runs Host.Solve, then reads Host.Errors and Host.Out1. The tolerance test checks that
 * UnitSettings changes while the component exists and reverts once it is removed, so removal sits
 * in finally. The changelog test compares outputs with the version of the assembly holding
 * UnitSettings.
 */
using System;
using System.Linq;
using Common;
using Xunit;

namespace GalneVio.Tests
{
    public class UtilitiesTests
    {
        private const string SetTolerances = "EFDEDB98-D067-4439-8A63-F5597CB98AC3";
        private const string Changelog = "C537F75D-E744-44C7-B25C-7CF09678ABF5";

        [Fact]
        public void SetTolerancesChangesTheToleranceTheCodeUsesUntilItIsRemoved()
        {
            var tolerance = Host.Emit(SetTolerances);
            Host.Set(tolerance, 0, 2.0);
            Host.Set(tolerance, 1, 0.01);
            Host.Solve(tolerance);
            try
            {
                Assert.Empty(Host.Errors(tolerance));
                Assert.Equal(0.01, UnitSettings.AbsoluteTolerance(), 12);
                // Input 0 is read in degrees: 2.0 becomes 2·π/180 ≈ 0.0349 radians, matched to 12
                // decimal places.
                Assert.Equal(2.0 * Math.PI / 180.0, UnitSettings.AngleTolerance(), 12);
                Assert.Contains("0.01", Host.Out1<string>(tolerance, 0));
            }
            finally
            {
                tolerance.OnPingDocument().RemoveObject(tolerance, false);
            }
            // Passes only if removing the component stopped the 0.01 tolerance applying.
            Assert.NotEqual(0.01, UnitSettings.AbsoluteTolerance());

            var second = Host.Emit(SetTolerances);
            Host.Set(second, 0, 0.0);
            Host.Solve(second);
            // Single throws unless zero in input 0 yields exactly one error.
            Assert.Contains("greater than zero", Host.Errors(second).Single());
            second.OnPingDocument().RemoveObject(second, false);
        }

        [Fact]
        public void ChangelogGivesTheBuiltVersionAndItsSection()
        {
            var changelog = Host.Emit(Changelog);
            Host.Solve(changelog);
            var version = typeof(UnitSettings).Assembly.GetName().Version.ToString();
            Assert.Equal(version, Host.Out1<string>(changelog, 0));
            var section = Host.Out1<string>(changelog, 1);
            Assert.Contains("Allow Flip", section);
            Assert.DoesNotContain("Manifold To Sheet replaces", section);
        }
    }
}
