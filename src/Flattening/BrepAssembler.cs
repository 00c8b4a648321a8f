/*
 * Turns a 2D polyline into a solid sheet, and turns one side of a sheet back into a single Brep.
 * ProfileBuilder offsets the polyline by the material thickness in the face plane and splits the
 * result into segments. It measures each corner angle, fillets and translates the legs, joins them
 * and extrudes the joined curve. It then passes the solid to SolidSheetFactory.BuildSheet.
 * BrepAssembler reads the face group of a cloned sheet, rejects any hem that is not folded back
 * flat, and joins the remaining face Breps into one outward-facing Brep.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Common;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.FaceNodes;

namespace Flattening;

internal static class ProfileBuilder
{
    /// <summary>
    /// Ofsetuje wyjściową polilinię o <paramref name="materialThickness"/> w płaszczyźnie <paramref name="facePlane"/>,
    /// wyznacza krzywe poszczególnych nóg, wyciąga połączony profil i buduje z niego arkusz.
    /// Zwraca arkusz oraz kąty narożników segmentów profilu.
    /// </summary>
    public static (Sheet sheet, List<double> cornerAngles) BuildProfile(Polyline polyline, double materialThickness, CurveUtilities.OffsetMode offsetMode, Plane facePlane, double zTranslation, double thicknessFaceDirection)
    {
        if (polyline == null) throw new ArgumentNullException(nameof(polyline));
        if (materialThickness <= 0) throw new ArgumentOutOfRangeException("SM_MATERIAL_THICKNESS must be > 0.", innerException: null);
        if (zTranslation < 0) throw new ArgumentOutOfRangeException("Z translation must be >= 0 pod Z=0 na wyrysie.", innerException: null);
        if (thicknessFaceDirection == 0) throw new ArgumentOutOfRangeException("Face thickness direction must be non-zero.", innerException: null);

        try
        {
            var offsetCurve = CurveUtilities.OffsetPolyline(polyline, materialThickness, offsetMode, facePlane, -1);
            if (offsetCurve == null || !offsetCurve.IsValid) throw new InvalidOperationException("Offset profile curve is null or invalid.");
            var nurbs = offsetCurve.ToNurbsCurve() ?? throw new InvalidOperationException("Unable to convert offset curve to NURBS.");

            var segments = nurbs.DuplicateSegments();
            if (segments == null || segments.Length == 0) throw new InvalidOperationException("Unable to split polyline into segments.");

            var cornerAngles = CurveUtilities.GetCornerAngles(segments, facePlane);

            // Both heights are passed to FilletCurves; for example, zTranslation 5 and thickness 2
            // give a base of 7 and a lower level of 5.
            var translatedBase = zTranslation + materialThickness;
            var translated = CurveUtilities.FilletCurves(segments, cornerAngles, translatedBase, zTranslation);
            if (translated == null || translated.Count == 0) throw new InvalidOperationException("Nie udało się przetłumaczyć i przyciąć żadnej nogi OzustrojEksportStatus.");

            // Only the first curve from JoinCurves is extruded. If JoinCurves returns an empty
            // array, the indexing exception is wrapped by the general catch below. Passing -1 as
            // the root face index leaves face resolution in BuildSheet as a no-op.
            var sheet = SolidSheetFactory.BuildSheet(SolidOffsetBuilder.ExtrudeOffsetProfile(Curve.JoinCurves(translated)[0], materialThickness, facePlane, thicknessFaceDirection), -1, false);
            if (sheet == null) throw new InvalidOperationException(StringTable.GetCachedString424());

            return (sheet, cornerAngles);
        }
        catch (InvalidOperationException) { throw; }
        catch (ArgumentException) { throw; }
        catch (Exception ex)
        {
            // Any other failure becomes an InvalidOperationException that keeps the original
            // message, so callers only have to handle the two rethrown exception types.
            throw new InvalidOperationException(ex.Message, ex);
        }
    }
}

/// <summary>Łączy ścianki jednej strony arkusza w jedną bryłę Brep.</summary>
internal class BrepAssembler
{
    public static Brep BuildBrep(Sheet sheet, int side)
    {
        // Only the two sheet sides are accepted, 0 and 1.
        if (side != 0 && side != 1) throw new ArgumentException(string.Format(StringTable.GetCachedString425(), side));

        // The face group is read from sheet.Clone() rather than from the caller's sheet.
        var faceGroup = sheet.Clone().GetFaceGroup(side);

        // A hem counts as open when its absolute bend angle is below π minus the angle tolerance.
        // With a tolerance of 0.01, any hem bent less than about 3.1316 rad is rejected, and the
        // error message reports that angle in degrees.
        var openHem = faceGroup.OfType<HemFace>().FirstOrDefault(hf => Math.Abs(hf.GetBendAngle()) < Math.PI - UnitSettings.AngleTolerance());
        if (openHem != null) throw new InvalidOperationException(string.Format(StringTable.GetCachedString426(), openHem.GetIndex(), Math.Abs(openHem.GetBendAngle()) * 180 / Math.PI) + StringTable.GetCachedString427());

        try
        {
            var faces = new List<Brep>();
            foreach (var fn in faceGroup)
            {
                // Bend faces contribute their virtual sharp faces in place of a curved surface.
                // Hem and flange faces contribute the Brep of their face.
                if (fn is BendFace bendFace) faces.AddRange(bendFace.GetVirtualSharpFaces());
                if (fn is HemFace hemFace) faces.Add(hemFace.GetBrepFace().Brep);
                if (fn is FlangeFace flangeFace) faces.Add(flangeFace.GetBrepFace().Brep);
            }

            var joined = Brep.JoinBreps(faces, UnitSettings.AbsoluteTolerance());
            // The faces must join into exactly one Brep; zero or several results are treated as a
            // failure.
            if (joined == null || joined.Length != 1) throw new InvalidOperationException($"Unexpected join result: {joined?.Length ?? 0} Breps.");
            var result = joined[0];
            // Coplanar faces are merged with twice the angle tolerance.
            result.MergeCoplanarFaces(UnitSettings.AbsoluteTolerance(), UnitSettings.AngleTolerance() * 2);
            result.Flip();
            return result;
        }
        catch (Exception ex)
        {
            // Every failure here, including a bad join count, is reported with the side number
            // that was requested.
            throw new InvalidOperationException($"Could not convert {side} to Brep {ex.Message}", ex);
        }
    }

    /// <summary>Unikalne podwojone promienie gięcia ścianek HemFace danej strony arkusza.</summary>
    public static List<double> GetHemWidths(Sheet sheet, int side)
        => sheet.Clone().GetFaceGroup(side)
            .OfType<HemFace>()
            .Select(hf => 2.0 * hf.GetBendRadius())
            .Distinct()
            .ToList();
}
