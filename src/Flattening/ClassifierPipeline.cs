/*
 * Runs a fixed sequence of classification stages over one face topology. Every stage is built on
 * that topology and run against it and the optional feedback sheet. The constructor checks that
 * each stage's declared dependencies come earlier in the list, and throws once with every problem
 * found. TryRunSteps reports a failure through out values with per-stage timings, while RunSteps
 * turns a failure into an exception. Both hand the feedback sheet to feedback-aware stages before
 * running them.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Bending;
using Model;
using Nesting;
using GalneVio.Core.Exceptions;

namespace Flattening
{
    /// <summary>
    /// Ordered classification steps over a face topology. Step dependencies are validated on construction.
    /// </summary>
    internal class ClassifierPipeline
    {
        private readonly List<FeatureBase> _stages;
        private readonly FaceTopology _registry;
        private readonly Sheet _feedbackSheet;

        public ClassifierPipeline(FaceTopology registry, Sheet feedbackSheet = null)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _feedbackSheet = feedbackSheet;

            // This list is the run order and must respect each stage's DependencyTypes; for
            // example, FaceIndexingStep comes after SolidThicknessClassifier, and HoleGroupingStep
            // comes after both. A misplaced stage makes the constructor throw.
            _stages = new List<FeatureBase>
            {
                new SolidThicknessClassifier(registry),
                new FaceIndexingStep(registry),
                new HoleGroupingStep(registry),
                new BendHemValidator(registry),
                new BendGroupResolver(registry),
                new BendGroupAdjuster(registry),
                new Bending.EdgeClassifier(registry),
                new FaceLabeler(registry)
            };

            ValidateDependencies();
        }

        private void ValidateDependencies()
        {
            // Holds the types of stages already passed; a dependency found here is known to come
            // earlier and needs no search.
            HashSet<Type> seen = new();
            List<string> violations = new();

            for (var i = 0; i < _stages.Count; i++)
            {
                FeatureBase stage = _stages[i];
                // Only stages implementing IBendFeature declare dependencies, but every stage is
                // still recorded in seen so that later stages can depend on it.
                if (stage is IBendFeature classification)
                {
                    foreach (Type dependency in classification.DependencyTypes)
                    {
                        if (seen.Contains(dependency))
                            continue;

                        // Matching is on the exact runtime type, so a subclass of a dependency
                        // does not satisfy it.
                        var dependencyIndex = _stages.FindIndex(x => x.GetType() == dependency);
                        if (dependencyIndex < 0)
                        {
                            violations.Add(string.Format(StringTable.GetCachedString616(), stage.Name, i, dependency.Name));
                            continue;
                        }

                        // For example, if a stage at index 2 depended on a stage at index 4, this
                        // records a violation naming both indices.
                        if (dependencyIndex > i)
                        {
                            violations.Add(string.Format(StringTable.GetCachedString617(), stage.Name, i, dependency.Name, dependencyIndex));
                        }
                    }
                }

                seen.Add(stage.GetType());
            }

            // All violations are gathered before throwing, so one exception lists every problem
            // followed by the full stage order.
            if (violations.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(StringTable.GetCachedString618());
                sb.AppendLine();
                foreach (var v in violations)
                    sb.AppendLine(v);
                sb.AppendLine();
                sb.AppendLine(StringTable.GetCachedString619());
                for (var i = 0; i < _stages.Count; i++)
                    sb.AppendLine(string.Format(StringTable.GetCachedString620(), i, _stages[i].Name));

                throw new ClassificationException(
                    StringTable.GetCachedString621(),
                    sb.ToString(),
                    StringTable.GetCachedString622()
                );
            }
        }

        /// <summary>
        /// Runs all stages in order. On failure, timings contain entries for each stage attempted,
        /// with the failing stage name decorated by a failure suffix.
        /// </summary>
        public int TryRunSteps(out string failedStageName, out Exception exception, out List<(string StageName, double Milliseconds)> timings)
        {
            failedStageName = null;
            exception = null;
            // On success, timings holds one entry per stage; on failure, it holds one per
            // completed stage plus one for the stage that failed.
            timings = new List<(string, double)>(_stages.Count);
            var executed = 0;

            foreach (FeatureBase stage in _stages)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // This call is inside the try and the timing, so an exception from
                    // SetFeedbackSheet counts as a failure of this stage.
                    if (stage is IFeedbackAwareStrategy feedbackAware)
                        feedbackAware.SetFeedbackSheet(_registry, _feedbackSheet);

                    stage.Execute(_registry, _feedbackSheet);
                    sw.Stop();
                    timings.Add((stage.Name, sw.Elapsed.TotalMilliseconds));
                    executed++;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    timings.Add((stage.Name + StringTable.GetCachedString623(), sw.Elapsed.TotalMilliseconds));
                    failedStageName = stage.Name;
                    exception = ex;
                    // Returns the count of stages that finished; failing at the third stage
                    // returns 2, with three timing entries.
                    return executed;
                }
            }

            return executed;
        }

        /// <summary>
        /// Runs the pipeline without timing collection. Wraps failures as SheetMetalExceptions.
        /// </summary>
        public void RunSteps()
        {
            try
            {
                foreach (FeatureBase stage in _stages)
                {
                    try
                    {
                        if (stage is IFeedbackAwareStrategy feedbackAware)
                            feedbackAware.SetFeedbackSheet(_registry, _feedbackSheet);

                        stage.Execute(_registry, _feedbackSheet);
                    }
                    catch (SheetMetalException)
                    {
                        // A SheetMetalException passes through unchanged. Any other exception
                        // becomes a ClassificationException carrying the stage name, the original
                        // message and the original exception as its inner exception.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new ClassificationException(
                            StringTable.GetCachedString624(),
                            StringTable.GetCachedString625() + stage.Name + StringTable.GetCachedString626() + ex.Message,
                            ex,
                            StringTable.GetCachedString622()
                        );
                    }
                }
            }
            catch (SheetMetalException)
            {
                // At the outer level, a SheetMetalException is rethrown as is, and any other
                // exception is wrapped in a TopologyException with its message appended.
                throw;
            }
            catch (Exception ex)
            {
                throw new TopologyException(
                    StringTable.GetCachedString627(),
                    StringTable.GetCachedString628() + ex.Message,
                    ex
                );
            }
        }
    }
}
