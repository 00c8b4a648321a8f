/*
 * Lets the user pick one face of a Brep in the Rhino viewport and outputs that face's index.
 * OnSelectRootFace is handed to the button attributes as their action. It runs an interactive
 * GetObject limited to surfaces with sub-object selection, stores the picked face's index in
 * _selectedFaceIndex and expires the solution. SolveInstance then outputs the stored index. Until
 * a face has been picked the field holds -1, and the output stays empty.
 */
using Grasshopper.Kernel;
using Rhino.DocObjects;
using Rhino;
using System;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using GalneVio.PluginGrasshopper.Components.Params;

namespace GalneVio.PluginGrasshopper.Components.Utilities
{
    public class RootFaceSelector : GH_Component
    {
        //FIELDS
        private readonly bool _selectFaceButtonEnabled;
        /// <summary>
        /// Only a successful pick overwrites this field, so a cancelled or invalid pick keeps the
        /// previous index.
        /// </summary>
        private int _selectedFaceIndex = -1;

        //CONSTRUCTOR
        public RootFaceSelector()
            : base("RootFaceSelector", "RFS",
                "The RootFaceSelector component is used to select the root face of a sheet part manually.",
                "GalneVio", "Modifiers")
        {
            // The field is readonly and is set to true only here, so the enabled callback passed
            // to the button always returns true.
            _selectFaceButtonEnabled = true;
        }

        // ASSEMBLY ID
        public override Guid ComponentGuid => new Guid("2180DFFD-1EE9-40DF-8265-F7DE55D29865");

        // INPUTS/OUTPUTS
        protected override void RegisterInputParams(GH_InputParamManager pManager)      // Register inputs
        {                                                                               // No inputs needed
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)    // Register outputs
        {
            pManager.AddIntegerParameter("Root Face Index", "RFI", "The index of the root face.", GH_ParamAccess.item);
        }

        // USER INTERFACE
        // Custom button with input selection code
        protected override System.Drawing.Bitmap Icon => null;
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override void CreateAttributes()
        {
            m_attributes = new ActionButtonAttributes(
                this,
                "Select Root Face",
                OnSelectRootFace,
                () => _selectFaceButtonEnabled
            );
        }

        // COMPONENT - SolveInstance
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Output the selected face index if available
            if (_selectedFaceIndex >= 0)
            {
                // A negative value means nothing has been picked yet, so the output is left
                // without data.
                DA.SetData(0, _selectedFaceIndex);
            }
        }

        // FACE SELECTION
        public void OnSelectRootFace()
        {
            RhinoDoc.ActiveDoc.Views.Redraw();

            try
            {
                // Create GetObject
                var go = new GetObject();
                go.SetCommandPrompt("Select root face");
                // Filtering on surfaces with sub-object selection lets the user pick a single face
                // of a polysurface rather than the whole object.
                go.GeometryFilter = ObjectType.Surface;
                go.SubObjectSelect = true; // Allow sub-object selection
                // Preselected objects are not accepted, so the user always clicks a face after
                // pressing the button.
                go.EnablePreSelect(false, true);
                go.DeselectAllBeforePostSelect = false;

                // Keep pre-selected objects
                go.EnableClearObjectsOnEntry(false);
                go.EnableUnselectObjectsOnExit(false);

                // Get object
                var result = go.Get();
                // Handle object selection
                if (result == GetResult.Object)
                {
                    var objectReference = go.Object(0);

                    // Face() is null when the reference is not to a Brep face, and in that case
                    // nothing changes.
                    if (objectReference != null && objectReference.Face() != null)
                    {
                        BrepFace face = objectReference.Face();
                        // FaceIndex is the face's position in its parent Brep, so the output only
                        // identifies a face within that Brep's face list.
                        _selectedFaceIndex = face.FaceIndex;

                        // Output to Rhino command line for debugging
                        RhinoApp.WriteLine($"Selected face index: {_selectedFaceIndex}");

                        // Expiring with recompute makes SolveInstance run again and publish the
                        // new index downstream.
                        this.ExpireSolution(true);
                    }
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error selecting root face: {ex.Message}");
            }
            finally
            {
                // Runs after every outcome, including a cancelled or failed pick, so the
                // component's layout and canvas display refresh once the prompt ends.
                this.Attributes.ExpireLayout();
                this.OnDisplayExpired(true);
            }
        }
    }
}
