#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Model;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;

namespace Nesting;

/// <summary>
/// Analizuje gięcia arkusza: wysokości giętych ścianek, odległość między płaszczyznami
/// ścianki i jej partnera oraz liczbę linii gięcia i sparowanych ścianek.
/// </summary>
internal class BendAnalyzer(FaceTopology faceTopology)
{
    /// <summary>
    /// Zbiera posortowaną listę unikalnych promieni gięcia dla ścianek typu Bend.
    /// </summary>
    /// <param name="decimals">Liczba miejsc po przecinku przy zaokrąglaniu wartości.</param>
    /// <returns>Lista unikalnych wartości z dokładnością <paramref name="decimals"/>.</returns>
    private List<double> CollectBendYLengths(int decimals = 3)
    {
        // Rounding before Distinct merges radii that differ only by float noise. For example,
        // 2.0004 and 1.9996 both become 2.0 with 3 decimals.
        var bendYs = faceTopology.GetFaceNodes().Values
            .Where(fn => fn.GetFaceType() == FaceType.Bend)
            .OfType<BendFace>()
            .Select(b => Math.Round(b.GetBendRadius(), decimals))
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        return bendYs;
    }

    /// <summary>
    /// Zwraca najmniejszą unikalną wartość gięcia ze ścianek typu Bend.
    /// Gdy ich brak, korzysta ze ścianek typu Hem.
    /// </summary>
    /// <param name="yError">
    /// Komunikat ostrzeżenia lub null. Ustawiany, gdy użyto ścianek Hem
    /// albo gdy ich wartości się różnią (wtedy zwracane jest 0).
    /// </param>
    public double GetMinimumBendDistance(out string? yError)
    {
        yError = null;

        try
        {
            var foldHeights = CollectBendYLengths(3);

            // Bend faces take precedence, so Hem values are read only when there is no Bend face.
            if (foldHeights != null && foldHeights.Count > 0)
                return foldHeights.Min();

            // Fallback: HemFace bez BendFace.
            var hemHeights = faceTopology.GetFaceNodes().Values
                .Where(fn => fn.GetFaceType() == FaceType.Hem)
                .OfType<HemFace>()
                .Select(h => Math.Round(h.GetBendRadius(), 3))
                .Distinct()
                .ToList();

            // With neither Bend nor Hem faces this exception goes through the TopologyException
            // catch below unchanged.
            if (hemHeights.Count == 0)
                throw new TopologyException("VERTICAL_NO_FOLDS", "Wymagana przynajmniej jedna krawędź z HemFace.");

            // A single shared Hem value is returned with a warning. Several differing values
            // return 0 with an error text, so callers must check yError, not just the result.
            if (hemHeights.Count == 1)
            {
                yError = "WARNING: No BendFace found. Using [Vertical Height] from remaining.";
                return hemHeights[0];
            }

            yError = "Cannot calculate Vertical Height. Remaining regions have different HemFace.";
            return 0.0;
        }
        catch (TopologyException)
        {
            // A TopologyException keeps its own code and message. Only other exceptions are
            // wrapped.
            throw;
        }
        catch (Exception ex)
        {
            throw new TopologyException(StringTable.GetCachedString387(), StringTable.GetCachedString388() + ex.Message, ex);
        }
    }

    /// <summary>
    /// Odległość między płaszczyzną pierwszej ścianki Flange a płaszczyzną jej partnera gięcia.
    /// </summary>
    public double GetPlaneDistance()
    {
        // Only the first Flange face that GetFaceNodes yields is measured.
        var flangeFace = faceTopology.GetFaceNodes().Values.FirstOrDefault(fn => fn.GetFaceType() == FaceType.Flange);
        Guard.RequireNotNull(flangeFace, StringTable.GetCachedString389(), "Nie znaleziono krawędzi w trybie Simple!");

        var partnerFace = faceTopology.FindBendPartner(flangeFace);
        Guard.RequireNotNull(partnerFace, StringTable.GetCachedString391(), string.Format(StringTable.GetCachedString392(), flangeFace.GetIndex()) + StringTable.GetCachedString393());

        if (!flangeFace.GetBrepFace().TryGetPlane(out var flangePlane, faceTopology.GetMetric()) ||
            !partnerFace.GetBrepFace().TryGetPlane(out var partnerPlane, faceTopology.GetMetric()))
            throw new TopologyException(StringTable.GetCachedString394(), string.Format(StringTable.GetCachedString395(), flangeFace.GetIndex()) + StringTable.GetCachedString396());

        // The absolute value is taken because the signed distance depends on which way the partner
        // plane's normal faces.
        var distance = Math.Abs(partnerPlane.DistanceTo(flangePlane.Origin));
        // Coplanar faces (zero distance) and NaN or infinite results are rejected.
        if (distance <= 0 || double.IsNaN(distance) || double.IsInfinity(distance))
            throw new TopologyException("VERTICAL_NO_BASE", $"Cannot calculate Vertical Height for this face. Value: {distance}");
        return distance;
    }

    /// <summary>
    /// Zwraca krotkę: liczbę linii gięcia ze ścianek Bend, których identyfikator nie występuje
    /// wśród ścianek Hem, oraz liczbę linii Hem (unikalne identyfikatory + pary bez identyfikatora).
    /// </summary>
    public (int, int) GetFaceCounts()
    {
        var folds = faceTopology.GetFaceNodes().Values.ToList();

        // All Hem faces sharing one non-empty group id count as a single line.
        var linkedHemIds = folds
            .OfType<HemFace>()
            .Select(h => ((BendableFace)h).GetBendGroupId())
            .Where(id => id != Guid.Empty)
            .ToHashSet();

        // Hem faces without a group id are counted in twos. An odd one is dropped by integer
        // division, so 5 gives 2.
        var pairedSides = folds
            .OfType<HemFace>()
            .Count(h => ((BendableFace)h).GetBendGroupId() == Guid.Empty) / 2;

        int uniqueLines = linkedHemIds.Count + pairedSides;

        // Bend faces count once per group id. Faces with an empty id, or an id also used by a Hem
        // face, are left out. The tuple order is (bend lines, hem lines).
        int bendCount = faceTopology.GetFaceNodes().Values
            .Where(fn => fn is BendFace)
            .OfType<BendFace>()
            .Where(b => ((BendableFace)b).GetBendGroupId() != Guid.Empty && !linkedHemIds.Contains(((BendableFace)b).GetBendGroupId()))
            .GroupBy(b => ((BendableFace)b).GetBendGroupId())
            .Count();

        return (bendCount, uniqueLines);
    }

    /// <summary>Liczba par ścianek typu Flange.</summary>
    public int CountPairedFaces()
        => faceTopology.GetFaceNodes().Values.ToList()
            .Count(fn => fn.GetFaceType() == FaceType.Flange) / 2;
}
