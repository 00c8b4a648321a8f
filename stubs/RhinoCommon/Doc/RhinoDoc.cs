// Stand-in for RhinoCommon (Rhino 3D SDK): the Rhino document (units, tolerances, objects, selection, views) and its events. Not the real SDK.
using System;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public partial class RhinoDoc
    {
        private static RhinoDoc s_active;
        private double m_absTol = 0.001, m_angleRad = Math.PI / 180.0;
        private UnitSystem m_units = UnitSystem.Millimeters;

        private RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Views = new ViewTable();
        }

        /// <summary>Rhino always has a document open: a new one is made on first use. Setting it raises ActiveDocumentChanged.</summary>
        public static RhinoDoc ActiveDoc
        {
            get => s_active ?? (ActiveDoc = new RhinoDoc());
            set
            {
                s_active = value;
                ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs { Document = value });
            }
        }

        public double ModelAbsoluteTolerance { get => m_absTol; set { m_absTol = value; Changed(); } }
        public double ModelAngleToleranceRadians { get => m_angleRad; set { m_angleRad = value; Changed(); } }
        public double ModelAngleToleranceDegrees { get => m_angleRad * 180.0 / Math.PI; set => ModelAngleToleranceRadians = value * Math.PI / 180.0; }
        public UnitSystem ModelUnitSystem { get => m_units; set { m_units = value; Changed(); } }

        private void Changed() => DocumentPropertiesChanged?.Invoke(null, new DocumentEventArgs { Document = this });

        public ObjectTable Objects { get; }
        public ViewTable Views { get; }
        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes();

        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
        public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;
        /// <summary>
        /// Nothing in this stub raises EndOpenDocument or NewDocument, not even when ActiveDoc
        /// makes a new document, whereas Rhino raises them when a document is opened or created.
        /// </summary>
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentEventArgs> NewDocument;
    }

    public partial class DocumentEventArgs
    {
        public RhinoDoc Document { get; internal set; }
    }

    public static partial class RhinoApp
    {
        /// <summary>The command line is the console.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);
    }
}
