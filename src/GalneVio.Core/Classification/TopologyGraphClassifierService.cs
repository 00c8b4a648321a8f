using GalneVio.Core.Domain;
using GalneVio.Core.Exceptions;
using GalneVio.Core.Graph;

namespace GalneVio.Core.Classification;

public class TopologyGraphClassifierService
{
    private readonly List<IClassifier> _classifiers;
    private readonly TopologyGraph _graph;
    private readonly Sheet? _sheet;

    public TopologyGraphClassifierService(TopologyGraph graph, Sheet? sheet = null)
    {
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _sheet = sheet;
        
        // Beispiel: Standard-Pipeline
        _classifiers = new List<IClassifier>
            {
                // 1) Base classification (filter & classify IsolatedFace vs ThicknessFace)
                new BaseClassifier(graph),

                // 2) Gruppierung & Indizes
                new SideIndicesClassifier(graph),

                // 3) Hole Klassifizierung (NonIsolated vs Isolated vs CounterSink + HoleGroupId)
                new MultiflangeHoleClassifier(graph),

                // 4) Bend-Richtungs- und Winkel-Bestimmung
                new BendDirectionAndAngleClassifier(graph),

                // 5) Bend-Gruppen-Zuweisung  
                new BendGroupClassifier(graph),

                // 6) Bend-Radii-Klassifizierung  
                new LocalBendRadiusClassifier(graph),

                // 7) Edge- und SheetEdge-Finding   DepCheck
                new EdgeClassifier(graph),

              
                // 8) Display-ID-Vergabe  
                new DisplayIdClassifier(graph)
                // weitere Klassifierer können hier hinzugefügt werden...
            };

        // Runs in the constructor, so a pipeline whose order breaks a declared dependency fails
        // before any classifier runs. Classifiers without IClassifierDependencies are not checked.
        ValidateClassificationOrder();
    }

    /// <summary>
    /// Decides by the classifier's name whether it belongs to the enabled classification types.
    /// </summary>
    private static bool ShouldIncludeClassifier(IClassifier classifier, HashSet<ClassificationType> enabledTypes)
    {
        // Keys must match each classifier's Name exactly, e.g. "MultiflangeHole" maps to
        // HoleClassifier; any name not listed yields false.
        return classifier.Name switch
        {
            "Base" => enabledTypes.Contains(ClassificationType.Base),
            "SideIndices" => enabledTypes.Contains(ClassificationType.SideIndices),
            "MultiflangeHole" => enabledTypes.Contains(ClassificationType.HoleClassifier),
            "BendDirectionAndAngle" => enabledTypes.Contains(ClassificationType.BendDirection),
            "BendGroup" => enabledTypes.Contains(ClassificationType.BendGroup),
            "LocalBendRadius" => enabledTypes.Contains(ClassificationType.LocalBendRadius),
            "Edge" => enabledTypes.Contains(ClassificationType.Edge),
            "DisplayId" => enabledTypes.Contains(ClassificationType.DisplayId),
            _ => false
        };
    }

    /// <summary>
    /// Validates that classifiers are in the correct order.
    /// Throws an exception with detailed information if dependencies are violated.
    /// </summary>
    private void ValidateClassificationOrder()
    {

        var executedTypes = new HashSet<Type>();
        var violations = new List<string>();

        for (int i = 0; i < _classifiers.Count; i++)
        {
            var classifier = _classifiers[i];

            if (classifier is IClassifierDependencies deps)
            {
                // Check all required predecessors
                foreach (var requiredType in deps.RequiredPredecessors)
                {
                    // Skip if predecessor already ran
                    if (executedTypes.Contains(requiredType))
                        continue;

                    // Matching is by exact runtime type, so a subclass does not satisfy a required
                    // predecessor.
                    var reqIndex = _classifiers.FindIndex(c => c.GetType() == requiredType);

                    if (reqIndex < 0)
                    {
                        // Predecessor not in pipeline at all
                        violations.Add(
                            $"  • {classifier.Name} (position {i}) requires {requiredType.Name}, but it is not in the pipeline");
                    }
                    else if (reqIndex > i)
                    {
                        // Wrong order
                        violations.Add(
                            $"  • {classifier.Name} (position {i}) requires {requiredType.Name} (position {reqIndex}) to run first");
                    }
                }
            }

            // Added only after its own check, so requirements are met solely by classifiers at
            // earlier positions.
            executedTypes.Add(classifier.GetType());
        }

        // All violations are gathered first, so one exception lists every problem together with
        // the full pipeline order.
        if (violations.Count > 0)
        {
            var msg = new System.Text.StringBuilder();
            msg.AppendLine("Classification pipeline has dependency violations:");
            msg.AppendLine();
            foreach (var violation in violations)
            {
                msg.AppendLine(violation);
            }
            msg.AppendLine();
            msg.AppendLine("Current pipeline order:");
            for (int i = 0; i < _classifiers.Count; i++)
            {
                msg.AppendLine($"  {i}. {_classifiers[i].Name}");
            }

            throw new ClassificationException(
                "CLASSIFY_DEPS_001",
                msg.ToString(),
                "Classification");
        }
    }

    /// <summary>
    /// Debug-Classify: iterates through all classifiers in order,
    /// measures time, catches the exception of the first failing classifier,
    /// and reports it back via out parameters.
    /// </summary>
    public int ClassifyForDebug(
        out string? failedClassifier,
        out Exception? failure,
        out List<(string Name, double Milliseconds)> timings)
    {
        failedClassifier = null;
        failure = null;
        // One entry per started classifier, including the failing one tagged " (FAILED)". The
        // measured time includes the precondition check.
        timings = new List<(string, double)>(_classifiers.Count);

        int executedCount = 0;

        foreach (var classifier in _classifiers)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Optional preconditions (if interface exists)
                if (classifier is IClassifierValidation v)
                {
                    v.ValidatePreconditions(_graph, _sheet);
                }

                classifier.Classify(_graph, _sheet);

                sw.Stop();
                timings.Add((classifier.Name, sw.Elapsed.TotalMilliseconds));
                // Counts only classifiers that finished, so on failure the return value equals the
                // failed classifier's position.
                executedCount++;
            }
            catch (Exception ex) // <— catch all to convert error state into objects
            {
                sw.Stop();
                timings.Add((classifier.Name + " (FAILED)", sw.Elapsed.TotalMilliseconds));

                failedClassifier = classifier.Name;
                // The graph keeps whatever earlier classifiers, and the failing one up to its
                // exception, already changed.
                failure = ex;

                // Stop the chain, but DO NOT rethrow
                return executedCount;
            }
        }

        return executedCount;
    }

    /// <summary>
    /// Führt alle registrierten Classifier in Reihenfolge aus.
    /// </summary>
    public void Classify()
    {
        // Stops at the first failure without rollback; changes made by earlier classifiers stay in
        // the graph.
        try
        {
            foreach (var classifier in _classifiers)
            {
                try
                {
                    // Preconditions are checked just before each classifier, so they see the
                    // results of all earlier ones.
                    if (classifier is IClassifierValidation v)
                    {
                        v.ValidatePreconditions(_graph, _sheet);
                    }

                    classifier.Classify(_graph, _sheet);
                }
                catch (SheetMetalException)
                {
                    // Re-throw our exceptions as-is
                    throw;
                }
                catch (Exception ex)
                {
                    // Wrap system exceptions
                    throw new ClassificationException(
                        "CLASSIFY_ERROR_001",
                        $"Classifier '{classifier.Name}' failed: {ex.Message}",
                        ex,
                        "Classification");
                }
            }
        }
        catch (SheetMetalException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A ClassificationException from the inner handler reaches the caller unchanged only
            // if it derives from SheetMetalException; otherwise it is wrapped again here as
            // TOPO_999.
            throw new TopologyException("TOPO_999",
                $"Unexpected error during topology classification: {ex.Message}", ex);
        }
    }


}
