/*
 * Holds the face index, stage, exception and message for one failed unroll step.
 */
using GalneVio.Core.FaceNodes;
using System;

namespace GalneVio.Core.Unroller.Pipeline
{
    public class UnrollFailure
    {
        public int FaceIndex { get; set; }
        public string Stage { get; set; }
        public Exception Exception { get; set; }
        public string Message { get; set; }
    }
}
