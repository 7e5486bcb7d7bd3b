/*
 * Checks the pure sky formulas against fixed inputs. EclipseMath covers disc overlap, the preview
 * sweep and eclipse evaluation. SkyMath covers night visibility, lunar illumination, the
 * blood-moon and raid rules, the client trust test and exclusion lists. The last test checks that
 * Astronomy.SiderealAngle does not jump. Every call is static, so the tests share no host or
 * state, and floating-point results are compared to nine decimals.
 */
using System;
using AstralSkies;
using Xunit;

public class SkyMathTests
{
    [Fact]
    public void CoverageIsTheOverlapOfTwoDiscs()
    {
        // Coverage takes the two radii and the centre distance and returns the covered share of
        // the first disc: a concentric disc of radius 0.5 covers (0.5/1)² = 0.25 of the unit disc.
        Assert.Equal(0.25, EclipseMath.Coverage(1, 0.5, 0), 9);
        // A radius-2 disc whose centre is 0.5 away contains the whole unit disc, so the share is
        // 1.
        Assert.Equal(1, EclipseMath.Coverage(1, 2, 0.5), 9);
        // At a distance of 2, equal to the sum of the radii, the discs only touch and the share is
        // 0.
        Assert.Equal(0, EclipseMath.Coverage(1, 1, 2), 9);
        // Two unit discs one radius apart share a lens of 2pi/3 - sqrt(3)/2.
        Assert.Equal((2 * Math.PI / 3 - Math.Sqrt(3) / 2) / Math.PI, EclipseMath.Coverage(1, 1, 1), 9);
    }

    [Fact]
    public void PreviewSweepsTheMoonAcrossTheSun()
    {
        // The Moon's radius is larger than the Sun's, so the midpoint of the sweep can reach full
        // coverage.
        var frame = new EclipseMath.Frame { Sun = new Astronomy.Vector(0, 0.6, 0.8), SunRadius = 0.00465, MoonRadius = 0.005 };
        Assert.Equal(0, EclipseMath.Preview(frame, 0).SolarCoverage, 9);
        Assert.Equal(1, EclipseMath.Preview(frame, 0.5).SolarCoverage, 9);
        double partial = EclipseMath.Preview(frame, 0.4).SolarCoverage;
        Assert.InRange(partial, 0.01, 0.99);
        // The sweep is symmetric about its midpoint: 0.4 and 0.6 must give the same partial
        // coverage.
        Assert.Equal(partial, EclipseMath.Preview(frame, 0.6).SolarCoverage, 9);
    }

    [Fact]
    public void BloodMoonOrDisabledEclipsesGiveNoCoverage()
    {
        // New moon at noon: the Moon stands on the Sun.
        var eclipse = EclipseMath.Evaluate(0, 0.5, 0, 30, 0, 6, 1, 1, 1, 1, 0, true);
        Assert.True(eclipse.SolarCoverage > 0.5);
        // Only the eleventh argument changes from 0 to 1, and this alone removes the coverage.
        Assert.Equal(0, EclipseMath.Evaluate(0, 0.5, 0, 30, 0, 6, 1, 1, 1, 1, 1, true).SolarCoverage);
        // With the last flag false, eclipses are off and the coverage is 0.
        Assert.Equal(0, EclipseMath.Evaluate(0, 0.5, 0, 30, 0, 6, 1, 1, 1, 1, 0, false).SolarCoverage);
    }

    [Fact]
    public void NightVisibilityRisesFromNoonToMidnight()
    {
        // Day fraction 0.5 is noon and 0 (or 1) is midnight.
        Assert.Equal(0, SkyMath.NightVisibility(0.5));
        Assert.Equal(1, SkyMath.NightVisibility(1.0));
        // A NaN day fraction gives 0 rather than propagating.
        Assert.Equal(0, SkyMath.NightVisibility(double.NaN));
        // Day 7.5 of a 30-day cycle is a quarter of the way round, which is half illumination.
        Assert.Equal(0.5, SkyMath.Illumination(SkyMath.Phase(7.5, 30, 0)), 9);
    }

    [Fact]
    public void BloodMoonNeedsRaidNightAndSetting()
    {
        // All three conditions must hold; one false input is enough to give false.
        Assert.True(SkyMath.BloodMoon(true, true, true));
        Assert.False(SkyMath.BloodMoon(true, false, true));
        Assert.False(SkyMath.LocalBloodMoon(true, true, false));
        // With both first inputs at 1, the factor equals the third argument.
        Assert.Equal(0.7, SkyMath.RaidLightFactor(1, 1, 0.7), 9);
    }

    [Fact]
    public void ClientTrustsOnlyTheServerAndExclusionsIgnoreCase()
    {
        // Per the assertions, only a state not flagged by the first argument and with nonzero
        // matching counts is trusted.
        Assert.True(SkyMath.TrustedState(false, 5, 5));
        Assert.False(SkyMath.TrustedState(true, 5, 5));
        Assert.False(SkyMath.TrustedState(false, 0, 0));
        // The list is comma separated, spaces around entries are ignored and the match ignores
        // case; a null list excludes nothing.
        Assert.True(SkyMath.Excluded("Army_Eikthyr", " foo , army_eikthyr"));
        Assert.False(SkyMath.Excluded("Army_Eikthyr", null));
    }

    [Fact]
    public void SiderealAngleTurnsOnWithoutAJumpWhereTheLinearRateTakesOver()
    {
        // The step over a thousandth of a unit, reduced modulo 2π, stays within half a radian, so
        // the angle stays continuous at this point.
        double step = Astronomy.SiderealAngle(365250.001) - Astronomy.SiderealAngle(365250);
        Assert.InRange(Math.IEEERemainder(step, 2 * Math.PI), -0.5, 0.5);
    }
}
