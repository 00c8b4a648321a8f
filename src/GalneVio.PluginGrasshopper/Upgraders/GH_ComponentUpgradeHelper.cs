using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;

namespace GalneVio.PluginGrasshopper.Upgraders
{
    /// <summary>
    /// Replaces an obsolete component by its successor: the successor is placed where the old one stood,
    /// and the wires and typed-in values of each mapped input and output port move over.
    /// </summary>
    public class GH_ComponentUpgradeHelper
    {
        private readonly IGH_Component _target;
        private readonly Guid _upgradeTo;
        private readonly List<(int From, int To)> _inputs = new();
        private readonly List<(int From, int To)> _outputs = new();

        public GH_ComponentUpgradeHelper(IGH_Component target, Guid upgradeTo)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
            _upgradeTo = upgradeTo;
        }

        public GH_ComponentUpgradeHelper MapInput(int from, int to)
        {
            _inputs.Add((from, to));
            return this;
        }

        public GH_ComponentUpgradeHelper MapOutput(int from, int to)
        {
            _outputs.Add((from, to));
            return this;
        }

        /// <summary>
        /// Uses the old component's output count. Indices the successor lacks are skipped in
        /// Execute.
        /// </summary>
        public GH_ComponentUpgradeHelper MapAllOuputs()
        {
            for (var i = 0; i < _target.Params.Output.Count; i++) MapOutput(i, i);
            return this;
        }

        /// <summary>Creates the successor, moves the mapped wires and values, and returns it (null when it can't be made).</summary>
        public IGH_DocumentObject Execute()
        {
            // Null when the GUID is unregistered or does not produce a component.
            if (Instances.ComponentServer.EmitObject(_upgradeTo) is not IGH_Component upgraded) return null;
            upgraded.CreateAttributes();
            // Copying the pivot places the successor where the old component stood.
            if (_target.Attributes != null) upgraded.Attributes.Pivot = _target.Attributes.Pivot;

            var document = _target.OnPingDocument();
            // With no document, the successor is not added but is still returned and wired.
            document?.AddObject(upgraded, false);

            foreach (var (from, to) in _inputs)
            {
                // A mapping naming a port that either side lacks is skipped without error.
                if (from >= _target.Params.Input.Count || to >= upgraded.Params.Input.Count) continue;
                var oldParam = _target.Params.Input[from];
                var newParam = upgraded.Params.Input[to];
                // Sources are only added to the new input. The old input keeps its wires.
                foreach (var source in oldParam.Sources.ToList()) newParam.AddSource(source);
                CopyPersistentData(oldParam, newParam);
                // Keeps a number input reading its values in the same angle unit as before.
                if (oldParam is Param_Number oldNumber && newParam is Param_Number newNumber) newNumber.UseDegrees = oldNumber.UseDegrees;
            }

            foreach (var (from, to) in _outputs)
            {
                if (from >= _target.Params.Output.Count || to >= upgraded.Params.Output.Count) continue;
                var oldParam = _target.Params.Output[from];
                var newParam = upgraded.Params.Output[to];
                // Copied first because RemoveSource changes Recipients during the loop.
                foreach (var recipient in oldParam.Recipients.ToList())
                {
                    // Removed before adding so the recipient is never fed by both the old and the
                    // new output.
                    recipient.RemoveSource(oldParam);
                    recipient.AddSource(newParam);
                }
            }

            return upgraded;
        }

        private static void CopyPersistentData(IGH_Param from, IGH_Param to)
        {
            var data = PersistentData(from);
            // AllData(true) drops nulls and flattens all branches, so the tree structure of
            // typed-in values is not kept.
            if (data != null) SetPersistentData(to, data.AllData(true).Cast<object>().ToArray());
        }

        /// <summary>The typed-in values of a persistent parameter, null when it has none.</summary>
        internal static IGH_Structure PersistentData(IGH_Param param)
            => param.GetType().GetProperty("PersistentData")?.GetValue(param) is IGH_Structure data && !data.IsEmpty ? data : null;

        /// <summary>
        /// Reached through reflection because only persistent parameter types have this method. On
        /// other parameters the lookup gives null and nothing happens.
        /// </summary>
        internal static void SetPersistentData(IGH_Param param, object[] values)
            => param.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) })?.Invoke(param, new object[] { values });
    }

    /// <summary>Converts an angle input that older versions stored in radians.</summary>
    internal static class AngleInput
    {
        /// <summary>Turns the stored (typed-in) radians of input <paramref name="index"/> into degrees; wired values stay as they come.</summary>
        public static IGH_DocumentObject StoredToDegrees(IGH_DocumentObject upgraded, int index)
        {
            if (upgraded is not IGH_Component component || index >= component.Params.Input.Count) return upgraded;
            var param = component.Params.Input[index];
            // Only typed-in values are converted. A wired input keeps its source's values
            // untouched.
            if (param.SourceCount > 0) return upgraded;
            var data = GH_ComponentUpgradeHelper.PersistentData(param);
            if (data == null) return upgraded;

            // ScriptVariable unwraps the goo to a plain number. For example, a stored 1.5708
            // becomes about 90.
            var degrees = data.AllData(true).Select(g => (object)(Convert.ToDouble(g.ScriptVariable()) * 180.0 / Math.PI)).ToArray();
            GH_ComponentUpgradeHelper.SetPersistentData(param, degrees);
            return upgraded;
        }
    }
}
