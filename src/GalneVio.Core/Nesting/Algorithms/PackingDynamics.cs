using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;
using GalneVio.Core.Nesting.Entities;
using GalneVio.Core.Nesting.Algorithms.Cost;

namespace GalneVio.Core.Nesting.Algorithms
{
    /// <summary>
    /// Main packing algorithm with gradient descent optimization
    /// </summary>
    public class PackingDynamics
    {
        private readonly PackingConfiguration _config;
        private readonly OptimizerBFGS _optimizer;
        /// <summary>
        /// This is set only by ConfigureOptimizer. Once it is true, OptimizePacking no longer
        /// auto-tunes the optimizer.
        /// </summary>
        private bool _optimizerConfigured;

        public PackingDynamics(PackingConfiguration config)
        {
            _config = config;
            _optimizer = new OptimizerBFGS(config);

            // Auto-configure optimizer settings based on problem characteristics
            AutoConfigureSettings();
        }

        private void AutoConfigureSettings()
        {
            // This will be refined in OptimizePacking after seeing actual shapes
            _optimizer.MaxIterations = _config.MaxIterations;
        }

        /// <summary>
        /// Optimize packing using analytical gradient descent
        /// </summary>
        public PackingResult OptimizePacking(List<Polyline> polylines, Rectangle3d? container = null)
        {
            // Create shape wrappers from polylines
            var shapes = new List<PackingShape>();
            // Ids are the list indices. Every shape starts at the origin, unrotated and without
            // holes.
            for (var i = 0; i < polylines.Count; i++)
            {
                shapes.Add(new PackingShape
                {
                    Id = i,
                    Boundary = polylines[i],
                    Position = Point2d.Origin,
                    Rotation = 0,
                    Holes = new List<Polyline>()
                });
            }

            return OptimizePacking(shapes, container);
        }

        /// <summary>
        /// Optimize packing using PackingShape list
        /// </summary>
        public PackingResult OptimizePacking(List<PackingShape> shapes, Rectangle3d? container = null)
        {
            // Average and Max below throw on an empty sequence, so empty input is rejected here
            // first.
            if (shapes == null || shapes.Count == 0)
            {
                throw new ArgumentException("No shapes provided for packing");
            }

            var stopwatch = Stopwatch.StartNew();

            // Initialize solution
            var solCollection = SolutionCollection.Create(shapes, 1, true);

            // Calculate shape statistics for density estimation
            var shapeSizes = new List<double>();
            var totalArea = 0.0;
            
            foreach (var shape in shapes)
            {
                // Sizes use the untransformed boundary box, and the total area is box area, not
                // polygon area.
                var bbox = shape.Boundary.BoundingBox;
                var width = bbox.Max.X - bbox.Min.X;
                var height = bbox.Max.Y - bbox.Min.Y;
                var size = Math.Max(width, height);
                shapeSizes.Add(size);
                totalArea += width * height;
            }
            
            var avgShapeSize = shapeSizes.Average();
            var maxShapeSize = shapeSizes.Max();
            
            // Calculate problem scale based on shape layout
            var problemScale = 0.0;
            double gridStep;
            
            // An invalid container falls through to the container-less path.
            if (container.HasValue && container.Value.IsValid)
            {
                var containerWidth = container.Value.Width;
                var containerHeight = container.Value.Height;
                problemScale = Math.Max(containerWidth, containerHeight);

                // Grid step depends on how densely the shapes fill the container
                var density = totalArea / (containerWidth * containerHeight);
                if (density > 0.7)
                {
                    gridStep = maxShapeSize * 1.05;
                }
                else if (density > 0.4)
                {
                    gridStep = maxShapeSize * 1.2;
                }
                else
                {
                    gridStep = maxShapeSize * 1.5;
                }
            }
            else
            {
                // Without container, use 1.2x max shape size as grid step
                gridStep = maxShapeSize * 1.2;

                // Problem scale is taken from the initial grid layout
                solCollection.InitializeGridLayout(gridStep, null);
                var layoutBox = solCollection.GetBoundingBox(0);
                // The problem scale is the longer side of that layout.
                problemScale = Math.Max(layoutBox.Max.X - layoutBox.Min.X, layoutBox.Max.Y - layoutBox.Min.Y);
            }

            // Initialize shapes in grid layout
            solCollection.InitializeGridLayout(gridStep, null);

            // Auto-tuning repeats on every call unless ConfigureOptimizer has been called.
            if (!_optimizerConfigured)
            {
                AutoTuneOptimizerSettings(shapes.Count, maxShapeSize, avgShapeSize, problemScale);
            }

            // Setup cost function
            var costFunction = new CostCompound(new List<ICost> {
                new AreaCost(0.01), new BoundaryDistanceCost(1.0), new CollisionCost(1.0)
            }, 1.0);

            // Evaluate the initial layout
            costFunction.ComputeCost(solCollection, _config);
            
            // This is where the magic happens - analytical gradient descent!
            var optimizedSolCollection = _optimizer.Optimize(solCollection);

            // Extract final packed shapes
            var packedShapes = optimizedSolCollection.GetTransformedShapes(0);
            
            // Calculate final cost after optimization
            var finalCostResult = costFunction.ComputeCost(optimizedSolCollection, _config);
            // Index 0 is used because the collection was created with a single solution.
            var totalCost = finalCostResult.Cost[0];

            stopwatch.Stop();

            return new PackingResult
            {
                PackedShapes = packedShapes,
                TotalCost = totalCost,
                Iterations = _optimizer.MaxIterations,
                ComputeTimeMs = stopwatch.Elapsed.TotalMilliseconds
            };
        }
        
        /// <summary>
        /// This sets step size, tolerance, history and iteration limit from the shape count and the
        /// spread of shape sizes.
        /// </summary>
        private void AutoTuneOptimizerSettings(int numShapes, double maxPartSize, double avgPartSize, double problemScale)
        {
            // Auto-tune optimizer settings based on problem characteristics
            // This eliminates the need for users to manually configure optimization parameters
            
            // Step size depends on how much the shape sizes vary
            var sizeToDensityRatio = maxPartSize / (avgPartSize + 1e-6);
            double optimalMaxStep;
            
            if (sizeToDensityRatio < 1.5)  // Similar size shapes
            {
                optimalMaxStep = 0.08;
            }
            else if (sizeToDensityRatio < 3.0)  // Moderate size variation
            {
                optimalMaxStep = 0.05;
            }
            else  // Very different size shapes
            {
                optimalMaxStep = 0.03;  // Smaller steps for precision
            }
            
            // Scale step by problem size - smaller problems need finer steps
            _optimizer.MaxStep = problemScale * optimalMaxStep;
            // A floor of half the average size applies. For example, scale 200 × 0.08 = 16, but an
            // average of 40 raises MaxStep to 20.
            _optimizer.MaxStep = Math.Max(_optimizer.MaxStep, avgPartSize * 0.5);  // Minimum step to avoid stagnation
            
            // Set tolerance based on number of shapes - more shapes need tighter tolerance for quality
            if (numShapes <= 5)
            {
                _optimizer.ToleranceRelChange = 0.00001;  // Very tight for small counts
            }
            else if (numShapes <= 20)
            {
                _optimizer.ToleranceRelChange = 0.0001;   // Standard tight for medium counts
            }
            else if (numShapes <= 50)
            {
                _optimizer.ToleranceRelChange = 0.0005;   // Slightly relaxed for larger counts
            }
            else
            {
                _optimizer.ToleranceRelChange = 0.001;    // Relaxed for performance on very large counts
            }
            
            // Adjust history size based on number of parameters (shapes * 3: x, y, theta)
            _optimizer.HistorySize = Math.Min(10, Math.Max(3, numShapes / 3));
            
            // Adjust max iterations based on problem size
            if (_config.MaxIterations == 1000)  // Only override if user set default
            {
                if (numShapes <= 5)
                {
                    _optimizer.MaxIterations = 50;
                }
                else if (numShapes <= 20)
                {
                    _optimizer.MaxIterations = 100;
                }
                else if (numShapes <= 50)
                {
                    _optimizer.MaxIterations = 200;
                }
                else
                {
                    _optimizer.MaxIterations = 300;  // More iterations allowed for larger problems
                }
            }
            else
            {
                _optimizer.MaxIterations = _config.MaxIterations;
            }
        }

        /// <summary>
        /// Set custom cost function
        /// </summary>
        public void SetCostFunction(ICost costFunction)
        {
            _optimizer.CostFunction = costFunction;
        }

        /// <summary>
        /// Configure optimization parameters
        /// </summary>
        public void ConfigureOptimizer(int maxIterations = 100, int historySize = 10, 
            double maxStep = 0.01, double tolerance = 1e-6)
        {
            _optimizer.MaxIterations = maxIterations;
            _optimizer.HistorySize = historySize;
            _optimizer.MaxStep = maxStep;
            _optimizer.ToleranceRelChange = tolerance;
            _optimizerConfigured = true;
        }
    }
}
