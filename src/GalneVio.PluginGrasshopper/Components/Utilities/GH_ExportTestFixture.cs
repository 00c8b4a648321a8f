/*
 * Exports one Brep and its build settings as two files named after the Name input inside the
 * Folder input: a .3dm holding the geometry and a JSON manifest. Until Write is true, the
 * component only reports the .3dm path it would use and which workflow the Brep selects, and
 * nothing touches the disk. On a write, the folder is created if needed and the manifest is built
 * from the inputs plus the active document's tolerances. The .3dm is written first, and the
 * manifest follows only after that write succeeds. Every failure ends as an error message with no
 * outputs set.
 */
using System;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Rhino.FileIO;
using Rhino.Geometry;
using GalneVio.Core.Testing;

namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    /// <summary>
    /// Development tool: exports one Brep plus its build parameters as a regression-test fixture
    /// (a <c>.3dm</c> with tolerances in its settings + a JSON manifest) into
    /// <c>&lt;fixtures folder&gt;/&lt;name&gt;.3dm</c> and <c>&lt;fixtures folder&gt;/&lt;name&gt;.json</c>.
    /// </summary>
    public class GH_ExportTestFixture : GH_Component
    {
        public GH_ExportTestFixture()
            : base("Export Test Fixture", "ExpFixture",
                "Exports a Brep + parameters as a regression test fixture (.3dm + manifest JSON)",
                "GalneVio", "Testing")
        {
        }

        /// <summary>
        /// Fixed identity that Grasshopper uses to match saved instances of this component, so
        /// changing it stops existing definitions from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E4F5A678-9B0C-4E1F-D210-567890ABCDEF");
        protected override Bitmap Icon => null;
        /// <summary>
        /// Hidden exposure keeps the component off the toolbar panels, though it can still be
        /// placed by searching for it.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B",
                "Input geometry. Closed solid → manifold workflow, open → non-manifold workflow",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N",
                "Fixture name (file name without extension)", GH_ParamAccess.item);
            pManager.AddTextParameter("Folder", "F",
                "Fixture folder, e.g. <repo>/Tests/Fixtures", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Sheet thickness (non-manifold workflow)",
                GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Bend Radius", "R", "Bend radius (non-manifold workflow)",
                GH_ParamAccess.item, 1.0);
            // The -1 default is copied into the manifest as given, because this component never
            // resolves it to an actual face.
            pManager.AddIntegerParameter("Root Face", "RF",
                "Root face index (-1 = auto for manifold, 0 default for non-manifold)",
                GH_ParamAccess.item, -1);
            pManager.AddNumberParameter("K-Factor", "K", "K-factor for the unroll stage",
                GH_ParamAccess.item, 0.45);
            pManager.AddBooleanParameter("Write", "W",
                "Set true to write the fixture files", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Path", "P", "Path of the written .3dm file", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "What was written", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep? brep = null;
            string? name = null;
            string? folder = null;
            double thickness = 1.0;
            double bendRadius = 1.0;
            int rootFaceIndex = -1;
            double kFactor = 0.45;
            bool write = false;

            // Brep, Name and Folder have no defaults, so a missing one ends the solve with no
            // outputs. The remaining inputs fall back to their registered defaults.
            if (!DA.GetData(0, ref brep)
                || !DA.GetData(1, ref name)
                || !DA.GetData(2, ref folder))
                return;
            DA.GetData(3, ref thickness);
            DA.GetData(4, ref bendRadius);
            DA.GetData(5, ref rootFaceIndex);
            DA.GetData(6, ref kFactor);
            DA.GetData(7, ref write);

            // Rejects an empty or whitespace name and any character the file system forbids in a
            // file name, so the name cannot add path separators to the folder. For example, "a/b"
            // fails here.
            if (string.IsNullOrWhiteSpace(name!) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid fixture name '{name}'.");
                return;
            }

            // IsSolid is true only for a closed Brep, so any open Brep goes to the non-manifold
            // workflow.
            var workflow = brep!.IsSolid ? FixtureWorkflow.Manifold : FixtureWorkflow.NonManifold;
            string brepPath = Path.Combine(folder!, name + ".3dm");
            string jsonPath = Path.Combine(folder!, name + ".json");

            // Preview branch: it reports the target path and the workflow without creating the
            // folder or writing anything.
            if (!write)
            {
                DA.SetData(0, brepPath);
                DA.SetData(1, $"Preview only ({workflow} workflow). Set Write=true to export.");
                return;
            }

            try
            {
                // Creates every missing folder along the path, and does nothing when the folder
                // already exists.
                Directory.CreateDirectory(folder!);
                var doc = Rhino.RhinoDoc.ActiveDoc;
                // Parameters are rounded to six decimals so floating-point noise stays out of the
                // manifest; for example, 0.4500000001 becomes 0.45. Without an active Rhino
                // document, the tolerances fall back to 0.001 and 1 degree.
                var manifest = new FixtureManifest
                {
                    Workflow = workflow.ToString(),
                    RootFaceIndex = rootFaceIndex,
                    Thickness = Math.Round(thickness, 6),
                    BendRadius = Math.Round(bendRadius, 6),
                    KFactor = Math.Round(kFactor, 6),
                    AbsoluteTolerance = doc?.ModelAbsoluteTolerance ?? 0.001,
                    AngleToleranceDegrees = doc?.ModelAngleToleranceDegrees ?? 1.0
                };

                using (var f3dm = new File3dm())
                {
                    // Without an active document, the file keeps File3dm's own default settings
                    // while the manifest still records the fallback tolerances.
                    if (doc != null)
                    {
                        f3dm.Settings.ModelAbsoluteTolerance = doc.ModelAbsoluteTolerance;
                        f3dm.Settings.ModelAngleToleranceDegrees = doc.ModelAngleToleranceDegrees;
                        f3dm.Settings.ModelUnitSystem = doc.ModelUnitSystem;
                    }
                    f3dm.Objects.AddBrep(brep!);
                    // The second argument is the 3dm format version to write. A false result
                    // returns before the manifest is written, so this run never leaves a JSON
                    // without its .3dm.
                    if (!f3dm.Write(brepPath, 8))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to write {brepPath}");
                        return;
                    }
                }

                // File.WriteAllText replaces any existing manifest of the same name.
                File.WriteAllText(jsonPath, manifest.ToJson());
                DA.SetData(0, brepPath);
                DA.SetData(1, $"Wrote {name}.3dm + {name}.json ({workflow} workflow)");
            }
            catch (Exception ex)
            {
                // Any exception, including one from CreateDirectory on an unusable folder path,
                // ends here as a single error and leaves both outputs unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Export failed: {ex.Message}");
            }
        }
    }
}
