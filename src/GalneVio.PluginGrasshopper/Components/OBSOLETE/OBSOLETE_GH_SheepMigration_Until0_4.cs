/*
 * Finds components from older plugin versions in the current Grasshopper document by their
 * component type GUIDs and replaces each one with its newer counterpart, carrying wires across by
 * parameter index. When the component is placed, it counts the outdated components and wires a new
 * button to its single boolean input. Pressing the button makes SolveInstance schedule a callback.
 * In that callback the Collect methods locate targets through GetComponentsByGuid and queue
 * MigrationOperation records, except the sheet-info step, which edits the document at once.
 * ApplyMigrations then adds the new objects, copies connections and removes the old ones. Every
 * document access goes through OnPingDocument, so nothing happens while the component is outside a
 * document.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using GalneVio.PluginGrasshopper.Components.Analysis;
using GalneVio.PluginGrasshopper.Components.Creation;
using GalneVio.PluginGrasshopper.Components.Unrolling;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalneVio.PluginGrasshopper.Components.OBSOLETE
{
    /// <summary>
    /// Grasshopper drives this class through the Register, SolveInstance and AddedToDocument
    /// overrides below. A hidden exposure keeps it off the toolbar panels, so it is placed by other
    /// means.
    /// </summary>
    public class OBSOLETE_GH_SheepMigration_Until0_4 : GH_Component
    {
        /// <summary>
        /// Read at the start of SolveInstance. It is set before scheduling and cleared in the
        /// finally block and again at the end of the method. So it spans only the synchronous part
        /// of a solve, not the scheduled callback, which runs later.
        /// </summary>
        bool isRunning = false;

        // Handy, but maybe not to expose
        public override GH_Exposure Exposure { get; } = GH_Exposure.hidden;
        /// <summary>
        /// Arguments are name, nickname, description, category and subcategory, in the order
        /// GH_Component expects.
        /// </summary>
        public OBSOLETE_GH_SheepMigration_Until0_4() : base("Sheep Migration", "SM", "This component migrates GalneVio data from one version to another. ", "GalneVio", "Versioning")
        {
        }

        protected override System.Drawing.Bitmap Icon => null;
        /// <summary>
        /// The type GUID that saved definitions use to recreate this component, so it must stay
        /// constant for existing files to load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2FA1E5B4-F03B-447E-8AA8-C8638874315D");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // The only input, at index 0 and defaulting to false. AddedToDocument wires the button
            // to this index and SolveInstance reads this index.
            pManager.AddBooleanParameter("Migrate", "M", "Migrate GalneVio data to the latest version", GH_ParamAccess.item,false);
            var obsolete = new Param_GenericObject();
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {

        }

        /// <summary>
        /// Keeps the base menu entries and appends a separator plus one documentation item after
        /// them.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            GH_DocumentObject.Menu_AppendItem(menu, "Visit Documentation", OnVisitDocumentation);
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the address with its default handler. Any
        /// exception is written to the Rhino command line instead of escaping into the canvas
        /// event.
        /// </summary>
        private void OnVisitDocumentation(object sender, EventArgs e)
        {
            string url = "https://plugin-docs.example/documentation";
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Failed to open URL: " + ex.Message);
            }
        }
        /// <summary>
        /// Runs when the component lands on the canvas. It refreshes the count, creates a button to
        /// the left of input 0, connects it and requests a solution. The grip is offset from the
        /// pivot: with pivot (100, 50) and grip (90, 60), the button pivot becomes (100 + 90 - 200,
        /// 50 + 60) = (-10, 110).
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            var doc = OnPingDocument();
            // OnPingDocument returns null when the component has no owning document yet; then no
            // button is made.
            if (doc == null)
            {
                return;
            }
            // The count written to Message here is replaced by the prompt below. The counts show
            // again when SolveInstance calls this method.
            CountMigrationComponents();

            // Update message and create a button to trigger migration
            Message = "Click to migrate GalneVio data";
            var input0 = Params.Input[0];
            var grip = input0.Attributes.InputGrip;
            var pivot = this.Attributes.Pivot;
            grip.X = pivot.X + grip.X - 200; // Move to the left
            grip.Y = pivot.Y + grip.Y;
            // Connect a text input or button to this component
            var button = new GH_ButtonObject();
            // The button is added to the document before it becomes a source of input 0.
            doc.AddObject(button, false, int.MaxValue);
            // Position near this component
            button.Attributes.Pivot = grip;

            // Connect the button to your component
            input0.AddSource(button);

            // Passing false recomputes only expired objects, which include this component now that
            // its input has a new source.
            doc.NewSolution(false);
        }
        /// <summary>
        /// Every solve recounts outdated components and shows a blank-level reminder. A true input
        /// defers the migration to a scheduled callback, because the document cannot be
        /// restructured while a solution is running. Inside the callback, collection runs before
        /// application. The sheet-info step changes the document immediately, so the later Collect
        /// steps see its result. The others only queue operations, which ApplyMigrations then
        /// performs in queue order.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // This large component is used to migrate the GalneVio data from one version to another.
            // We need to handle all the individual migrations in a structured way.
            
            // Update the count each time the component re-solves
            CountMigrationComponents();
            
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Make sure you create a copy of your script before migrating");
            
            bool migrate = false;
            // Returning before GetData means a re-entrant solve reads no input and starts nothing.
            if (isRunning) return;
            
            // GetData returns false when input 0 supplies no value, for example after the button
            // is disconnected. The method then exits without migrating.
            if (!DA.GetData(0, ref migrate))
            {
                return;
            }
            if (migrate)
            {
                isRunning = true;
                try
                {
                    var solveDoc = OnPingDocument();
                    // The delegate runs once, after the current solution finishes, with a 1
                    // millisecond delay. The null-conditional skips scheduling when the component
                    // is not in a document.
                    solveDoc?.ScheduleSolution(1, d =>
                    {
                        try
                        {
                            var operations = new List<MigrationOperation>();

                            // Collect all migration operations first
                            CollectUpgradeSheetInfo(operations);
                            CollectUpgradeSheet(operations);
                            CollectUpgradeUnroller(operations);
                            CollectUpgradeDisplay(operations);
                            CollectRemoveNodeCollection(operations);
                            CollectReplacePolylineToSheet(operations); // Here we are using the last version as we didnt mark it as obsolete

                            // Apply all operations at once
                            ApplyMigrations(operations);
                        }
                        catch (Exception ex)
                        {
                            // Exceptions inside the callback, such as a replacement index outside
                            // a parameter list, become an error on this component. Operations
                            // already applied before the failure stay in the document.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Migration failed: " + ex.Message);
                        }
                    });
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Migration failed: " + ex.Message);
                }
                finally
                {
                    isRunning = false;
                }
            }
            isRunning = false;
        }

        /// <summary>
        /// Performs each queued operation in list order. First it adds the new object to the
        /// document. Next it handles the relays and copies input sources and output recipients onto
        /// the new parameters. Then it deletes extra components and sets panel text, and only then
        /// removes the old component. The removal must come after the wiring steps, because they
        /// read the old parameters' Sources and Recipients lists.
        /// </summary>
        private void ApplyMigrations(List<MigrationOperation> operations)
        {
            var doc = OnPingDocument();
            // Without a document nothing is added or removed, and the queued operations are
            // dropped.
            if (doc == null) return;

            foreach (var operation in operations)
            {
                // Add new component to document
                if (operation.NewComponent != null)
                {
                    doc.AddObject(operation.NewComponent, false, int.MaxValue);

                    // Handle input relays
                    foreach (var relay in operation.InputRelays)
                    {
                        // The relay is placed 20 units left of the old component's pivot. The
                        // source list is read from the old input before the old component is
                        // removed further down.
                        var param = operation.OldComponent.Params.Input[relay.ParamIndex];
                        var newPos = operation.OldComponent.Attributes.Pivot;
                        newPos.X -= 20; // Offset to the left

                        var relayComponent = new GH_Relay();
                        relayComponent.CreateAttributes();
                        relayComponent.Attributes.Pivot = newPos;
                        doc.AddObject(relayComponent, false, int.MaxValue);

                        // Register old parameter sources on the relay
                        foreach (var source in param.Sources)
                        {
                            // Sources are written straight into the relay's Recipients list rather
                            // than connected through AddSource.
                            relayComponent.Recipients.Add(source);
                        }
                    }

                    // Handle input replacements
                    if (operation.NewComponent is GH_Component newComp)
                    {
                        foreach (var replacement in operation.InputReplacements)
                        {
                            // Both indices address their Params lists directly. An index outside
                            // either list throws ArgumentOutOfRangeException, which ends the whole
                            // callback.
                            var oldParam = operation.OldComponent.Params.Input[replacement.OldIndex];
                            var newParam = newComp.Params.Input[replacement.NewIndex];

                            // Copy sources from old to new parameter
                            foreach (var source in oldParam.Sources)
                            {
                                newParam.AddSource(source);
                            }
                        }

                        // Handle output replacements
                        foreach (var replacement in operation.OutputReplacements)
                        {
                            var oldParam = operation.OldComponent.Params.Output[replacement.OldIndex];
                            var newParam = newComp.Params.Output[replacement.NewIndex];

                            // Copy recipients from old to new parameter
                            foreach (var recipient in oldParam.Recipients)
                            {
                                // Each downstream parameter gains the new output as an extra
                                // source. Its link to the old output disappears once the old
                                // component is removed below.
                                recipient.AddSource(newParam);
                            }
                        }
                    }

                    // Handle additional component deletion
                    foreach (var additionalComp in operation.AdditionalComponentsToDelete)
                    {
                        doc.RemoveObject(additionalComp, true);
                    }

                    // Handle panel creation for removed components
                    if (operation.IsPanel)
                    {
                        // The cast is checked so that an operation flagged as a panel whose new
                        // object is not a GH_Panel gets no text.
                        var panel = operation.NewComponent as GH_Panel;
                        if (panel != null)
                        {
                            panel.UserText = operation.PanelText;
                        }
                    }
                }

                foreach (var relay in operation.OutputRelays)
                {
                    // The output relay is placed 20 units right of the old pivot. This block runs
                    // even when NewComponent is null.
                    var param = operation.OldComponent.Params.Output[relay.ParamIndex];
                    var newPos = operation.OldComponent.Attributes.Pivot;
                    newPos.X += 20; // Offset to the right

                    var relayComponent = new GH_Relay();
                    doc.AddObject(relayComponent, false, int.MaxValue);
                    relayComponent.CreateAttributes();
                    relayComponent.Attributes.Pivot = newPos;

                    // Connect old parameter recipients to relay
                    foreach (var recipient in param.Recipients)
                    {
                        relayComponent.Sources.Add(recipient);
                    }
                }

                // Delete old component
                doc.RemoveObject(operation.OldComponent, true);

                // Update layout
                if (operation.NewComponent != null)
                {
                    // The new object was positioned before it was added, so expiring its layout
                    // makes the canvas recompute its bounds at that pivot.
                    operation.NewComponent.Attributes.ExpireLayout();
                }
            }
        }

        /// <summary>
        /// Walks upstream from a parameter and returns the first component whose type GUID matches,
        /// or null. It returns null at once when the GUID string does not parse. For example, given
        /// the chain Unroller → Relay → SheetInfo input, the direct source is the relay. The relay
        /// is a free parameter with recipients, so the method recurses into it. The relay's source
        /// belongs to the Unroller, which matches.
        /// </summary>
        private GH_Component FindConnectedComponentWithGuid(IGH_Param param, string targetGuidString)
        {
            if (!Guid.TryParse(targetGuidString, out Guid targetGuid))
                return null;

            // Check direct sources
            foreach (var source in param.Sources)
            {
                // Check if source is a component with the target GUID
                if (source.Attributes.GetTopLevel.DocObject is GH_Component comp &&
                    comp.ComponentGuid == targetGuid)
                {
                    return comp;
                }

                // Check if source is a param that is connected to a component with the target GUID
                if (source.Attributes.GetTopLevel.DocObject is IGH_Param param2 &&
                    param2.Recipients.Count > 0)
                {
                    var result = FindConnectedComponentWithGuid(param2, targetGuidString);
                    if (result != null)
                        return result;
                }
            }

            // Recursively check sources of sources
            foreach (var source in param.Sources)
            {
                if (source != null)
                {
                    var sourceParam = source as IGH_Param;
                    if (sourceParam != null)
                    {
                        var result = FindConnectedComponentWithGuid(sourceParam, targetGuidString);
                        if (result != null)
                            return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike the other collectors, this adds nothing to the operations list and edits the
        /// document immediately. For each old sheet-info component wired, directly or through
        /// parameters, to an unroller, it creates a GhSheetStats at the same pivot. The new
        /// component is fed from the unroller's own input 0 sources, then takes over the downstream
        /// wires, and the old component is removed. When no document exists, GetComponentsByGuid
        /// returns an empty list, so the loop never reaches doc.
        /// </summary>
        private void CollectUpgradeSheetInfo(List<MigrationOperation> operations)
        {
            var oldSheetInfoGuid = "091D369D-35D0-4D50-81F1-3A5054777475";
            var unrollerGuid = "2e0102a6-274d-4f45-936b-6f7a0e7a4f26";
            var sheetInfoComps = GetComponentsByGuid(oldSheetInfoGuid);
            var doc = OnPingDocument();
            foreach (var sheetInfo in sheetInfoComps)
            {
                var sheetInfoPosition = sheetInfo.Attributes.Pivot;

                var unroller = FindConnectedComponentWithGuid(sheetInfo.Params.Input[0], unrollerGuid);
                if (unroller != null)
                {
                    // Create a new GhSheetStats
                    var newSheetInfo = new GhSheetStats();
                    newSheetInfo.CreateAttributes();
                    newSheetInfo.Attributes.Pivot = sheetInfoPosition;
                    doc.AddObject(newSheetInfo, true, int.MaxValue);
                    
                    // Connect the unroller to the new SheetInfo
                    foreach(var source in unroller.Params.Input[0].Sources)
                    {
                        // The new component takes the data that enters the unroller, not the
                        // unroller's output.
                        newSheetInfo.Params.Input[0].AddSource(source);
                    }
                    
                    // Move downstream connections to the new SheetInfo
                    for (int i = 0; i < Math.Min(sheetInfo.Params.Output.Count, newSheetInfo.Params.Output.Count); i++)
                    {
                        foreach (var recipient in sheetInfo.Params.Output[i].Recipients)
                        {
                            recipient.AddSource(newSheetInfo.Params.Output[i]);
                        }
                    }

                    // Now delete the old components without setting recipients to null
                    doc.RemoveObject(sheetInfo, false);
                }
                else
                {
                    // When no unroller is found, the old component stays in place and this warning
                    // is added once for each unmatched component.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not find an Unroller component connected to SheetInfo component");
                }
            }
        }

        /// <summary>
        /// Queues a replacement of each matched component by OBSOLETE_ManifoldToSheet_UntilV0_5 at
        /// the same pivot. Inputs 0 to 2 and output 0 map one to one. The new component is only
        /// created here, and ApplyMigrations adds it to the document.
        /// </summary>
        private void CollectUpgradeSheet(List<MigrationOperation> operations)
        {
            var manifoldToSheet = "4c91aaee-69f0-4968-8cd6-7a5c003015d2";
            var manifoldToSheetComps = GetComponentsByGuid(manifoldToSheet);

            foreach (var manifoldComp in manifoldToSheetComps)
            {
                var pivot = manifoldComp.Attributes.Pivot;
                var sheet = new OBSOLETE_ManifoldToSheet_UntilV0_5();
                // Attributes exist only after CreateAttributes, so this call must come before the
                // pivot is set.
                sheet.CreateAttributes();
                sheet.Attributes.Pivot = pivot;
                operations.Add(new MigrationOperation
                {
                    OldComponent = manifoldComp,
                    NewComponent = sheet,
                    InputReplacements = new List<InputReplacement>
                    {
                        new InputReplacement { OldIndex = 0, NewIndex = 0 },
                        new InputReplacement { OldIndex = 1, NewIndex = 1 },
                        new InputReplacement { OldIndex = 2, NewIndex = 2 },
                    },
                    OutputReplacements = new List<OutputReplacement>
                    {
                        new OutputReplacement { OldIndex = 0, NewIndex = 0 },
                    }
                });
            }
        }

        /// <summary>
        /// Same pattern as CollectUpgradeSheet but with a GhUnroller: three inputs and output 0
        /// carried across by equal index. It runs after CollectUpgradeSheetInfo, which reads
        /// unroller inputs before these operations remove the old unrollers.
        /// </summary>
        private void CollectUpgradeUnroller(List<MigrationOperation> operations)
        {
            var unrollerGuid = "2e0102a6-274d-4f45-936b-6f7a0e7a4f26";
            var unrollerComps = GetComponentsByGuid(unrollerGuid);

            foreach (var unrollerComp in unrollerComps)
            {
                var pivot = unrollerComp.Attributes.Pivot;
                var unroller = new GhUnroller();
                unroller.CreateAttributes();
                unroller.Attributes.Pivot = pivot;
                operations.Add(new MigrationOperation
                {
                    OldComponent = unrollerComp,
                    NewComponent = unroller,
                    InputReplacements = new List<InputReplacement>
                    {
                        new InputReplacement { OldIndex = 0, NewIndex = 0 },
                        new InputReplacement { OldIndex = 1, NewIndex = 1 },
                        new InputReplacement { OldIndex = 2, NewIndex = 2 },
                       
                    },
                    OutputReplacements = new List<OutputReplacement>
                    {
                        new OutputReplacement { OldIndex = 0, NewIndex = 0 },
                    }
                });
            }
        }

        /// <summary>
        /// Queues a GhDisplaySheet for each matched component, carrying inputs 0 to 3. No outputs
        /// are mapped, so any downstream wires end when the old component is removed.
        /// </summary>
        private void CollectUpgradeDisplay(List<MigrationOperation> operations)
        {
            var displayGuid = "a2170a2d-ceb3-4d21-914f-f0914e7f4e9d";
            var displayComps = GetComponentsByGuid(displayGuid);

            foreach (var displayComp in displayComps)
            {
                var pivot = displayComp.Attributes.Pivot;
                var display = new GhDisplaySheet();
                // Set on the fresh instance before its attributes are created and before it enters
                // the document.
                display.AddValueList = false;
                display.CreateAttributes();
                display.Attributes.Pivot = pivot;
                operations.Add(new MigrationOperation
                {
                    OldComponent = displayComp,
                    NewComponent = display,
                    InputReplacements = new List<InputReplacement>
                    {
                        new InputReplacement { OldIndex = 0, NewIndex = 0 },
                        new InputReplacement { OldIndex = 1, NewIndex = 1 },
                        new InputReplacement { OldIndex = 2, NewIndex = 2 },
                        new InputReplacement { OldIndex = 3, NewIndex = 3 },
                    }
                });
            }
        }

        /// <summary>
        /// Queues a GH_PolylineToSheet for each matched component, with inputs 0 to 5 mapped one to
        /// one. Only output 1 is carried over; recipients of any other output lose their link once
        /// the old component is removed.
        /// </summary>
        private void CollectReplacePolylineToSheet(List<MigrationOperation> operations)
        {
            var oldPolylineToSheetGuid = "B5AD70C3-D1AD-4A68-9E45-B5A25A994476";
            var polylineToSheetComps = GetComponentsByGuid(oldPolylineToSheetGuid);

            foreach (var polylineComp in polylineToSheetComps)
            {
                var pivot = polylineComp.Attributes.Pivot;
                var sheetSheet = new GH_PolylineToSheet();
                sheetSheet.CreateAttributes();
                sheetSheet.Attributes.Pivot = pivot;
                operations.Add(new MigrationOperation
                {
                    OldComponent = polylineComp,
                    NewComponent = sheetSheet,
                    InputReplacements = new List<InputReplacement>
                    {
                        new InputReplacement { OldIndex = 0, NewIndex = 0 },
                        new InputReplacement { OldIndex = 1, NewIndex = 1 },
                        new InputReplacement { OldIndex = 2, NewIndex = 2 },
                        new InputReplacement { OldIndex = 3, NewIndex = 3 },
                        new InputReplacement { OldIndex = 4, NewIndex = 4 },
                        new InputReplacement { OldIndex = 5, NewIndex = 5 },
                    },
                    OutputReplacements = new List<OutputReplacement>
                    {
                        new OutputReplacement { OldIndex = 1, NewIndex = 1 },
                    }
                });
            }
        }

        /// <summary>
        /// Queues a GH_Panel in place of each matched component, with explanatory text that
        /// ApplyMigrations writes into it. No replacements are listed, and a panel skips the wiring
        /// step, so every connection to the old component ends with its removal.
        /// </summary>
        private void CollectRemoveNodeCollection(List<MigrationOperation> operations)
        {
            var oldNodeCollectionGuid = "4C8C30FF-1B49-437C-91EB-12BE6A95629B";
            var nodeCollectionComps = GetComponentsByGuid(oldNodeCollectionGuid);

            foreach (var nodeCollection in nodeCollectionComps)
            {
                var pivot = nodeCollection.Attributes.Pivot;
                var panel = new GH_Panel();
                panel.CreateAttributes();
                panel.Attributes.Pivot = pivot;
                
                operations.Add(new MigrationOperation
                {
                    OldComponent = nodeCollection,
                    NewComponent = panel,
                    IsPanel = true,
                    PanelText = "The node collection is no longer used. " +
                                "Use the data provided by sheet info. More will be added in the futre.\n\n" +
                                "Previously provided data:\n" +
                                "- 3D Faces: Original sheet metal face geometry\n" +
                                "- 2D Faces: Flattened faces after unrolling\n" +
                                "- Face IDs: Unique identifiers for each face\n" +
                                "- Face Types: Classification (Flange, Bend, Hem, etc.)\n" +
                                "- Unroll Transforms: 3D to 2D transformation matrices\n" +
                                "- Bend Angles: Bend angles in radians (+ up, - down)"
                });
            }
        }

        /// <summary>
        /// Replaces each matched component with OBSOLETE_ManifoldToSheet_UntilV0_5 fed from the
        /// inputs of whatever feeds it. It requires input 0 to have at least one source owned by a
        /// GH_Component. Otherwise Sources[0] or the failed cast throws. The lower-case GUID
        /// matches the same components as the upper-case form elsewhere, because Guid.TryParse
        /// ignores case.
        /// </summary>
        private void UpgradeSheetInfo()
        {
            var sheetInfoGuid = "091d369d-35d0-4d50-81f1-3a5054777475";

            foreach (var sheetInfo in GetComponentsByGuid(sheetInfoGuid))
            {
                var doc = OnPingDocument();
                var pivot = sheetInfo.Attributes.Pivot;

                // Input of the component that feeds the SheetInfo
                var upstreamInput = (sheetInfo.Params.Input[0].Sources[0].Attributes.DocObject as GH_Component).Params.Input[0];

                var sheet = new OBSOLETE_ManifoldToSheet_UntilV0_5();
                doc.AddObject(sheet, false, int.MaxValue);
                sheet.Attributes.Pivot = pivot;

                foreach (var source in upstreamInput.Sources)
                {
                    sheet.Params.Input[0].AddSource(source);
                }

                doc.RemoveObject(sheetInfo, true);
                sheet.Attributes.ExpireLayout();
            }
        }

        /// <summary>
        /// Adds every source of one old input to one new input. Sources already on the new input
        /// remain.
        /// </summary>
        private void ReplaceInput(GH_Component oldComponent, GH_Component newComponent, int oldParamIndex,
            int newParamIndex)
        {
            var oldParam = oldComponent.Params.Input[oldParamIndex];
            var newParam = newComponent.Params.Input[newParamIndex];

            // Copy sources from old to new parameter
            foreach (var source in oldParam.Sources)
            {
                newParam.AddSource(source);
            }
        }

        /// <summary>
        /// Clears the new output's recipients, then writes the old output's sources into that
        /// Recipients list directly. No AddSource calls are made, so only the new parameter's list
        /// is changed.
        /// </summary>
        private void ReplaceOutput(GH_Component oldComponent, GH_Component newComponent, int oldParamIndex,
            int newParamIndex)
        {
            var oldParam = oldComponent.Params.Output[oldParamIndex];
            var newParam = newComponent.Params.Output[newParamIndex];

            // Clear existing recipients to avoid duplicates
            newParam.Recipients.Clear();

            // Register the old parameter's sources as recipients of the new parameter
            foreach (var source in oldParam.Sources)
            {
                newParam.Recipients.Add(source);
            }
        }

        /// <summary>
        /// Does nothing outside a document or when the output has no recipients. Otherwise it puts
        /// a relay 30 units right of the output grip and feeds it from that output.
        /// </summary>
        private void CreateRelayAtOutput(GH_Component oldComponent, int paramIndex)
        {
            var doc = OnPingDocument();
            if (doc == null) return;

            var param = oldComponent.Params.Output[paramIndex];
            if (param.Recipients.Count == 0) return;

            // Position the relay next to the output grip
            var pos = param.Attributes.OutputGrip;
            pos.X += 30;

            // Create relay component
            var relay = new GH_Relay();
            relay.CreateAttributes();
            relay.Attributes.Pivot = pos;
           doc.AddObject(relay, false, int.MaxValue);
                    
            // Connect the output to the relay
            relay.AddSource(param);
        }

        /// <summary>
        /// Does nothing outside a document or when the input has no sources. The relay sits exactly
        /// on the input grip, and the original sources are written straight into its Sources list.
        /// </summary>
        private void CreateRelayAtInput(GH_Component oldComponent, int paramIndex)
        {
            var doc = OnPingDocument();
            if (doc == null) return;

            var param = oldComponent.Params.Input[paramIndex];
            if (param.Sources.Count == 0) return;

            // Position the relay at the input grip
            var pos = param.Attributes.InputGrip;

            // Create relay component
            var relay = new GH_Relay();
            relay.CreateAttributes();
            relay.Attributes.Pivot = pos;
            doc.AddObject(relay, false, int.MaxValue);

            // Register the original sources on the relay
            foreach (var source in param.Sources)
            {
                relay.Sources.Add(source);
            }
        }

        /// <summary>
        /// Matches on ComponentGuid, the type identifier, so every placed instance of a type is
        /// returned. Instance IDs are not considered. Only top-level GH_Component objects qualify;
        /// standalone parameters and special objects never match. An invalid GUID string adds an
        /// error and yields an empty list, as does a missing document.
        /// </summary>
        private List<GH_Component> GetComponentsByGuid(string guidString)
        {
            var doc = OnPingDocument();
            if (doc == null) return new List<GH_Component>();

            if (!Guid.TryParse(guidString, out Guid targetGuid))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid GUID format: {guidString}");
                return new List<GH_Component>();
            }

            var results = new List<GH_Component>();

            foreach (var obj in doc.Objects)
            {
                if (obj is GH_Component comp && comp.ComponentGuid == targetGuid)
                {
                    results.Add(comp);
                }
            }

            return results;
        }

        /// <summary>
        /// Builds the Message text from six type GUIDs and their display names. Each entry is
        /// counted with GetComponentsByGuid and types with zero instances are left out. For
        /// example, two unrollers and one display give "Found 3 old components to migrate:"
        /// followed by lines "Unroller: 2" and "Display: 1". A total of zero replaces the whole
        /// text with the no-migration notice.
        /// </summary>
        private void CountMigrationComponents()
        {
            var guidMappings = new Dictionary<string, string>
            {
                { "091D369D-35D0-4D50-81F1-3A5054777475", "SheetInfo" },
                { "4c91aaee-69f0-4968-8cd6-7a5c003015d2", "Sheet" },
                { "2e0102a6-274d-4f45-936b-6f7a0e7a4f26", "Unroller" },
                { "a2170a2d-ceb3-4d21-914f-f0914e7f4e9d", "Display" },
                { "B5AD70C3-D1AD-4A68-9E45-B5A25A994476", "PolylineToSheet" },
                { "4C8C30FF-1B49-437C-91EB-12BE6A95629B", "NodeCollection" }
            };
            
            var componentCounts = new Dictionary<string, int>();
            int totalCount = 0;
            
            // Count out-of-date components
            foreach (var mapping in guidMappings)
            {
                var components = GetComponentsByGuid(mapping.Key);
                int count = components.Count;
                // Add throws on a repeated key, so every display name in the mapping must be
                // unique.
                componentCounts.Add(mapping.Value, count);
                totalCount += count;
            }
            
            // Format the message to show what components will be migrated and how many
            string migrationInfo = $"Found {totalCount} old components to migrate:";
            foreach (var kvp in componentCounts)
            {
                if (kvp.Value > 0)
                {
                    migrationInfo += $"\n{kvp.Key}: {kvp.Value}";
                }
            }
            
            if (totalCount == 0)
            {
                migrationInfo = "No components found that need migration.";
            }
            
            // Set the message for display in the component
            Message = migrationInfo;
        }
        
        /// <summary>
        /// Describes one replacement for ApplyMigrations. NewComponent is typed IGH_DocumentObject
        /// so that a panel as well as a component can take the old component's place. A null
        /// NewComponent skips adding and wiring but still removes the old component.
        /// </summary>
        private class MigrationOperation
        {
            public GH_Component OldComponent { get; set; }
            public IGH_DocumentObject NewComponent { get; set; }
            public List<InputReplacement> InputReplacements { get; set; } = new List<InputReplacement>();
            public List<OutputReplacement> OutputReplacements { get; set; } = new List<OutputReplacement>();
            public List<InputRelay> InputRelays { get; } = new List<InputRelay>();
            public List<OutputRelay> OutputRelays { get; } = new List<OutputRelay>();
            public List<IGH_Component> AdditionalComponentsToDelete { get; } = new List<IGH_Component>();
            public bool IsPanel { get; set; }
            public string PanelText { get; set; }
        }

        /// <summary>
        /// Pairs an old input index with a new one; ApplyMigrations indexes both Params.Input lists
        /// with them, so both must be in range.
        /// </summary>
        private class InputReplacement
        {
            public int OldIndex { get; set; }
            public int NewIndex { get; set; }
        }

        /// <summary>
        /// Pairs an old output index with a new one; recipients of the old output are given the new
        /// output as a source.
        /// </summary>
        private class OutputReplacement
        {
            public int OldIndex { get; set; }
            public int NewIndex { get; set; }
        }

        /// <summary>
        /// Index of an old input where ApplyMigrations places a relay that takes over its sources.
        /// </summary>
        private class InputRelay
        {
            public int ParamIndex { get; set; }
        }

        /// <summary>
        /// Index of an old output where ApplyMigrations places a relay fed from its recipients.
        /// </summary>
        private class OutputRelay
        {
            public int ParamIndex { get; set; }
        }
    }
}
