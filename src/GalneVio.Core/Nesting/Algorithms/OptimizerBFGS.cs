using System;
using System.Collections.Generic;
using GalneVio.Core.Nesting.Entities;
using GalneVio.Core.Nesting.Algorithms.Cost;

namespace GalneVio.Core.Nesting.Algorithms
{
    /// <summary>
    /// BFGS (Broyden–Fletcher–Goldfarb–Shanno) optimizer
    /// </summary>
    public class OptimizerBFGS
    {
        private readonly PackingConfiguration _config;

        /// <summary>
        /// Maximum number of iterations.
        /// </summary>
        public int MaxIterations { get; set; } = 100;

        /// <summary>
        /// History size for L-BFGS (maintained for internal use).
        /// </summary>
        public int HistorySize { get; set; } = 10;

        /// <summary>
        /// Maximum step size.
        /// </summary>
        public double MaxStep { get; set; } = 100.0;

        /// <summary>
        /// Tolerance for convergence.
        /// </summary>
        public double ToleranceRelChange { get; set; } = 0.0001;

        /// <summary>
        /// Callers may replace CostFunction after construction. By default it combines area,
        /// boundary-distance and collision terms, with the area term weighted 0.01 and the other
        /// two 1.0.
        /// </summary>
        public OptimizerBFGS(PackingConfiguration config)
        {
            _config = config;
            // Defaulting to Compound of standard components
            CostFunction = new CostCompound(new List<ICost> { 
                new AreaCost(0.01), new BoundaryDistanceCost(1.0), new CollisionCost(1.0) 
            }, 1.0);
        }

        /// <summary>
        /// Cost function to minimize.
        /// </summary>
        public ICost CostFunction { get; set; }

        /// <summary>
        /// Stop if cost increases (overlap worsens).
        /// </summary>
        public bool StopOnCostIncrease { get; set; }

        /// <summary>
        /// Optimize packing with gradient descent.
        /// </summary>
        /// <param name="sol">Solution collection containing shapes.</param>
        /// <returns>Optimized solution collection.</returns>
        public SolutionCollection Optimize(SolutionCollection sol)
        {
            // Clone to avoid modifying original during optimization passes
            var optimizedSol = DeepCopy(sol);

            // Optimize for each solution in the collection
            for (int solIdx = 0; solIdx < optimizedSol.NSolutions; solIdx++)
            {
                // Each pass writes only the solIdx slice of Xyt and BoundaryParams, so solutions
                // are optimized independently on the shared copy.
                OptimizeSingleSolution(optimizedSol, solIdx);
            }

            return optimizedSol;
        }

        /// <summary>
        /// Runs L-BFGS on one solution and writes the final position back into that solution's
        /// slice of the collection.
        /// </summary>
        private void OptimizeSingleSolution(SolutionCollection sol, int solutionIndex)
        {
            int nShapes = sol.NShapes;
            // Example: 4 shapes with 2 free boundary parameters give 4 * 3 + 2 = 14 variables. The
            // layout must match GetStateVector and GetGradientVector.
            int nVars = nShapes * 3; // x, y, theta per shape

            if (!sol.UseFixedBoundary)
            {
                nVars += sol.NBoundaryDOF;
            }

            // Initialize L-BFGS history (limited by HistorySize)
            List<double[]> s_history = new List<double[]>();
            List<double[]> y_history = new List<double[]>();
            List<double> rho_history = new List<double>();

            double[] position = GetStateVector(sol, solutionIndex);
            double[] gradient = new double[nVars];
            
            // Any real cost compares against MaxValue, but the convergence test is skipped on the
            // first iteration anyway.
            double prevCost = double.MaxValue;

            for (int iter = 0; iter < MaxIterations; iter++)
            {
                // Compute cost and gradient
                CostResult result;
                double currentCost;
                
                // Compute cost and gradient for CURRENT position
                try 
                {
                     // Ensure state is correct just in case
                     SetStateVector(sol, solutionIndex, position);
                     result = CostFunction.ComputeCost(sol, _config);
                     
                     int costGradSize = result.GradXyt.GetLength(1);
                     int boundaryGradSize = sol.UseFixedBoundary ? 0 : result.GradBoundary.GetLength(1);
                     // Example: a result with 4 shapes in GradXyt and 2 boundary columns expects
                     // 14. Any mismatch stops the run before GetGradientVector can write out of
                     // range.
                     int expectedGradSize = costGradSize * 3 + boundaryGradSize;
                     
                     if (expectedGradSize != nVars)
                     {
                         throw new InvalidOperationException(
                            $"Gradient size mismatch after ComputeCost: expected grad size {expectedGradSize} (from costResult) but nVars={nVars} (from solution). " +
                            $"Details: sol.NShapes={sol.NShapes}, sol.NBoundaryDOF={sol.NBoundaryDOF}, sol.UseFixedBoundary={sol.UseFixedBoundary}, " +
                            $"costResult.GradXyt dims=[{result.GradXyt.GetLength(0)},{result.GradXyt.GetLength(1)},{result.GradXyt.GetLength(2)}], " +
                            $"costResult.GradBoundary dims=[{result.GradBoundary.GetLength(0)},{result.GradBoundary.GetLength(1)}].");
                     }
                     
                     currentCost = result.Cost[solutionIndex];
                     GetGradientVector(result, sol, solutionIndex, gradient);
                }
                catch (Exception ex) 
                {
                    // Every failure in this block, including the size check above, is rethrown
                    // with the iteration and sizes attached. The original exception is kept as the
                    // inner exception.
                    throw new InvalidOperationException(
                        $"Error computing cost/gradient at iteration {iter}. nVars={nVars}, NShapes={sol.NShapes}, NSolutions={sol.NSolutions}, solutionIndex={solutionIndex}. " +
                        $"grad.Length={gradient.Length}. Exception: {ex.Message}\n{ex.StackTrace}", ex);
                }

                // Check convergence (on cost)
                if (iter > 0)
                {
                    // The 1e-10 keeps the ratio finite when the previous cost is zero. Example:
                    // going from 200 to 199.99 gives 5e-5, which is below the default 1e-4 and
                    // stops the loop.
                    double relChange = Math.Abs(currentCost - prevCost) / (Math.Abs(prevCost) + 1e-10);

                    if (relChange < ToleranceRelChange || 
                       (StopOnCostIncrease && currentCost > prevCost))
                    {
                        break; // Converged or worsened
                    }
                }

                // Compute search direction using L-BFGS
                double[] searchDir = ComputeLBFGSDirection(gradient, s_history, y_history, rho_history);

                // Line search to find optimal step size
                double stepSize = LineSearch(sol, solutionIndex, position, searchDir, currentCost, gradient);
                // LineSearch never returns more than 1.0, so this clamp only has an effect when
                // MaxStep is set below 1.
                stepSize = Math.Min(stepSize, MaxStep);

                // Take optimization step (gradient descent on position)
                double[] newPosition = new double[nVars];
                double[] newGradient = new double[nVars];
                for (int i = 0; i < nVars; i++)
                {
                    // The direction approximates the inverse Hessian times the gradient, so the
                    // step subtracts it to go downhill.
                    newPosition[i] = position[i] - stepSize * searchDir[i];
                }
                
                // Compute NEW gradient at NEW position
                SetStateVector(sol, solutionIndex, newPosition);
                // LineSearch leaves the solution at its last trial point. The state must be reset
                // to newPosition before this evaluation, or the gradient would belong to the wrong
                // point.
                CostResult newResult = CostFunction.ComputeCost(sol, _config);
                GetGradientVector(newResult, sol, solutionIndex, newGradient);
                // Update L-BFGS history (s = position difference, y = gradient difference)
                double[] s_new = new double[nVars];
                double[] y_new = new double[nVars];
                double dotProduct = 0.0;
                
                for (int i = 0; i < nVars; i++)
                {
                    s_new[i] = newPosition[i] - position[i];
                    y_new[i] = newGradient[i] - gradient[i];
                    dotProduct += s_new[i] * y_new[i];
                }
                
                // Only add to history if gradient changed (avoid numerical issues)
                if (dotProduct > 1e-10)
                {
                    // A pair is kept only when s·y is positive (the curvature condition). This
                    // keeps rho positive and the inverse Hessian estimate positive definite. A
                    // zero step, as after a rejected line search, gives s·y = 0 and is dropped.
                    s_history.Add(s_new);
                    y_history.Add(y_new);
                    rho_history.Add(1.0 / dotProduct);
                    
                    // Remove oldest if exceeding history size (limited memory)
                    if (s_history.Count > HistorySize)
                    {
                        // The three lists are indexed in parallel and must always be trimmed
                        // together.
                        s_history.RemoveAt(0);
                        y_history.RemoveAt(0);
                        rho_history.RemoveAt(0);
                    }
                }

                // Update position and gradient for next iteration
                position = newPosition;
                // The gradient buffer is reused in place. Position can be reassigned instead,
                // because newPosition is freshly allocated on every iteration.
                Array.Copy(newGradient, gradient, nVars);
                prevCost = currentCost;
            }

            // Apply final position back to solution
            SetStateVector(sol, solutionIndex, position);
        }

        /// <summary>
        /// Two-loop recursion. It returns H·grad, where H is built from the stored pairs, from
        /// oldest at index 0 to newest at the end. With no pairs it returns the raw gradient, so
        /// the first step is steepest descent.
        /// </summary>
        private double[] ComputeLBFGSDirection(double[] grad, List<double[]> s_history, 
            List<double[]> y_history, List<double> rho_history)
        {
            // Two-loop L-BFGS algorithm
            int n = grad.Length;
            double[] q = new double[n];
            Array.Copy(grad, q, n);

            int m = s_history.Count;
            double[] alpha = new double[m];

            // Backward pass
            for (int i = m - 1; i >= 0; i--)
            {
                alpha[i] = rho_history[i] * DotProduct(s_history[i], q);
                for (int j = 0; j < n; j++)
                {
                    q[j] -= alpha[i] * y_history[i][j];
                }
            }

            // Compute h0 (initial Hessian approximation)
            double[] r = new double[n];
            if (m > 0)
            {
                double yDotY = DotProduct(y_history[m - 1], y_history[m - 1]);
                // Scales the initial Hessian by (s·y)/(y·y) from the newest pair. Since rho =
                // 1/(s·y), this equals 1/(rho·y·y).
                double gamma = 1.0 / (rho_history[m - 1] * yDotY);
                for (int i = 0; i < n; i++)
                {
                    r[i] = gamma * q[i];
                }
            }
            else
            {
                Array.Copy(q, r, n);
            }

            // Forward pass
            for (int i = 0; i < m; i++)
            {
                // Reuses the alpha values from the backward pass at the same index, so the two
                // loops must visit the pairs in opposite order.
                double beta = rho_history[i] * DotProduct(y_history[i], r);
                for (int j = 0; j < n; j++)
                {
                    r[j] += s_history[i][j] * (alpha[i] - beta);
                }
            }

            return r;
        }

        /// <summary>
        /// Tries steps of 1, 0.5, 0.25 and so on along minus the direction. This moves the
        /// solution's state, which the caller must restore.
        /// </summary>
        private double LineSearch(SolutionCollection sol, int solutionIndex, double[] x, 
            double[] direction, double f0, double[] grad0)
        {
            // Backtracking line search with Armijo condition
            double alpha = 1.0;  // Initial step size
            int maxBacktrack = 20;
            double c1 = 1e-4;    // Armijo constant

            double gc = DotProduct(direction, grad0);
            // A return of 0 leaves the position unchanged. The next iteration then sees no cost
            // change and stops.
            if (gc <= 0) return 0.0;  // Not a descent direction

            double[] xp = new double[x.Length];

            for (int iter = 0; iter < maxBacktrack; iter++)
            {
                for (int i = 0; i < x.Length; i++)
                {
                    xp[i] = x[i] - alpha * direction[i];
                }

                SetStateVector(sol, solutionIndex, xp);
                var result = CostFunction.ComputeCost(sol, _config);
                double fNew = result.Cost[solutionIndex];

                // Armijo condition: f(x - alpha*d) <= f(x) - c1*alpha*g'*d
                if (fNew <= f0 - c1 * alpha * gc)
                {
                    return alpha;
                }

                alpha *= 0.5;  // Backtrack
            }

            // After 20 failed halvings this returns 2^-20 (about 9.5e-7) without the Armijo test
            // being met.
            return alpha;
        }

        // State vector: [x1, y1, theta1, x2, y2, theta2, ..., xN, yN, thetaN, boundaryParams...]
        private double[] GetStateVector(SolutionCollection sol, int solutionIndex)
        {
            int nShapes = sol.NShapes;
            // This length must equal nVars in OptimizeSingleSolution, and SetStateVector reads the
            // same layout back.
            int nVars = nShapes * 3 + (sol.UseFixedBoundary ? 0 : sol.NBoundaryDOF);
            double[] state = new double[nVars];

            // Copy position variables
            for (int i = 0; i < nShapes; i++)
            {
                state[i * 3] = sol.Xyt[solutionIndex, i, 0];     // X
                state[i * 3 + 1] = sol.Xyt[solutionIndex, i, 1]; // Y
                state[i * 3 + 2] = sol.Xyt[solutionIndex, i, 2]; // Theta
            }

            // Copy boundary params if variable
            if (!sol.UseFixedBoundary)
            {
                for (int i = 0; i < sol.NBoundaryDOF; i++)
                {
                    state[nShapes * 3 + i] = sol.BoundaryParams[solutionIndex, i];
                }
            }

            return state;
        }

        /// <summary>
        /// The state must hold at least NShapes * 3 entries, plus NBoundaryDOF entries when the
        /// boundary is free.
        /// </summary>
        private void SetStateVector(SolutionCollection sol, int solutionIndex, double[] state)
        {
            int nShapes = sol.NShapes;

            // Set position variables
            for (int i = 0; i < nShapes; i++)
            {
                sol.Xyt[solutionIndex, i, 0] = state[i * 3];     // X
                sol.Xyt[solutionIndex, i, 1] = state[i * 3 + 1]; // Y
                sol.Xyt[solutionIndex, i, 2] = state[i * 3 + 2]; // Theta
            }

            // Set boundary params if variable
            if (!sol.UseFixedBoundary)
            {
                int offset = nShapes * 3;
                for (int i = 0; i < sol.NBoundaryDOF; i++)
                {
                    sol.BoundaryParams[solutionIndex, i] = state[offset + i];
                }
            }
        }

        private void GetGradientVector(CostResult costResult, SolutionCollection sol, int solutionIndex, double[] grad)
        {
            // Takes the shape count from the cost result rather than from the solution. This
            // relies on the size check in OptimizeSingleSolution having matched the two.
            int nShapes = costResult.GradXyt.GetLength(1);

            // Copy position gradients
            for (int i = 0; i < nShapes; i++)
            {
                grad[i * 3] = costResult.GradXyt[solutionIndex, i, 0];     // X
                grad[i * 3 + 1] = costResult.GradXyt[solutionIndex, i, 1]; // Y
                grad[i * 3 + 2] = costResult.GradXyt[solutionIndex, i, 2]; // Theta
            }

            // Copy boundary gradients if variable
            if (!sol.UseFixedBoundary)
            {
                int offset = nShapes * 3;
                for (int i = 0; i < costResult.GradBoundary.GetLength(1); i++)
                {
                    grad[offset + i] = costResult.GradBoundary[solutionIndex, i];
                }
            }
        }

        /// <summary>
        /// Iterates over the length of a, so b must be at least as long.
        /// </summary>
        private double DotProduct(double[] a, double[] b)
        {
            double sum = 0;
            for (int i = 0; i < a.Length; i++)
            {
                sum += a[i] * b[i];
            }
            return sum;
        }

        /// <summary>
        /// The Xyt and BoundaryParams values are cloned. The template list is new but holds the
        /// same PackingShape objects as the input.
        /// </summary>
        private SolutionCollection DeepCopy(SolutionCollection sol)
        {
            return new SolutionCollection
            {
                ShapeTemplates = new List<PackingShape>(sol.ShapeTemplates),
                Xyt = (double[,,])sol.Xyt.Clone(),
                BoundaryParams = (double[,])sol.BoundaryParams.Clone(),
                UseFixedBoundary = sol.UseFixedBoundary
            };
        }
    }
}
