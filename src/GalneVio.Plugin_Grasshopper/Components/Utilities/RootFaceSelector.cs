/*
 * Lets the user pick one Brep face in the Rhino viewport through a button on the component, and
 * outputs that face's index. There are no inputs. The button callback OnSelectRootFace runs an
 * interactive selection, stores the face index in a field and expires the solution. SolveInstance
 * then outputs the stored value. Only the index within its Brep is kept, not which object it
 * belongs to. Until a face has been picked, the output stays empty.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using GalneVio.Plugin_Grasshopper.Components.Attributes;
using System;

namespace GalneVio.Plugin_Grasshopper.Components.Utilities
{
    public class RootFaceSelector : GH_Component
    {
        /// <summary>
        /// This is fixed at true and passed to the button as its enabled check.
        /// </summary>
        private readonly bool _selectFaceButtonEnabled = true;
        /// <summary>
        /// -1 means nothing has been selected yet. SolveInstance treats any negative value as
        /// having no output.
        /// </summary>
        private int _selectedFaceIndex = -1;

        public RootFaceSelector()
        : base("RootFaceSelector","RFS",
            "The RootFaceSelector component is used to select the root face of a sheet part manually.",
            "GalneVio", "Utilities")
        { }

        public override Guid ComponentGuid => new Guid("2180DFFD-1EE9-40DF-8265-F7DE55D29865");
        protected override System.Drawing.Bitmap Icon => null;
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("Root Face Index", "RFI", "The index of the root face.", GH_ParamAccess.item);
        }

        public override void CreateAttributes()
        {
            // Passes the component, the button label, the click callback and the enabled predicate
            // to the attributes object.
            m_attributes = new ActionButtonAttributes(
                this,
                "Select Root Face",
                OnSelectRootFace,
                () => _selectFaceButtonEnabled
                );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            // Before the first pick, no data is set, so downstream components see an empty output
            // rather than -1.
            if(_selectedFaceIndex >= 0)
            {
                DA.SetData(0, _selectedFaceIndex);
            }
        }

        public void OnSelectRootFace()
        {
            // Redraws the views before prompting, so the viewport is current when the user picks.
            RhinoDoc.ActiveDoc.Views.Redraw();

            try
            {
                var go = new Rhino.Input.Custom.GetObject();
                go.SetCommandPrompt("Select root face");

                // Limit to surface objects and also set SubObject so we can directly fetch face references.
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface;
                // Sub-object selection makes the returned reference point at a single Brep face
                // rather than the whole object.
                go.SubObjectSelect = true; // allow direct face references
                // Pre-selection is disabled, so the user must click a face after the prompt
                // appears.
                go.EnablePreSelect(false, true);

                // Prevent weirdness with previously selected objects getting deselected
                // and disappearing before the 'Get' is evaluated.
                go.DeselectAllBeforePostSelect = false;
                go.EnableClearObjectsOnEntry(false);
                go.EnableUnselectObjectsOnExit(false);

                // Any result other than Object, such as a cancel, leaves the previous index
                // unchanged.
                var get = go.Get();
                if (get == Rhino.Input.GetResult.Object)
                {
                    var reference = go.Object(0);

                    // Face() gives null when the reference is not a Brep face, in which case
                    // nothing is stored.
                    if (reference?.Face() is Rhino.Geometry.BrepFace brepFace)
                    {
                        // FaceIndex is the position of the face within its own Brep only.
                        _selectedFaceIndex = brepFace.FaceIndex;

                        Rhino.RhinoApp.WriteLine($"Selected face index: {_selectedFaceIndex}");

                        // Expiring the solution reruns SolveInstance, which then outputs the new
                        // index.
                        ExpireSolution(true);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is attached to the component, but no index is changed.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error selecting root face: " + ex.Message);
            }
            finally
            {
                // Runs on success, cancel and error alike, so the button is refreshed in every
                // case.
                Attributes.ExpireLayout();
                OnDisplayExpired(redrawCanvas: true);
            }
                
        }
    }
}
