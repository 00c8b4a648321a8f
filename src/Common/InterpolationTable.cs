/*
 * Builds a piecewise-linear lookup from paired input and target samples and evaluates it at any
 * input. The constructor checks the counts and the range of each sample, can convert inputs from
 * degrees to radians, sorts the pairs by input and rejects duplicates. It then splits the pairs
 * into two parallel sorted lists that Evaluate binary-searches. Inputs that lie outside the first
 * and last sample but inside the allowed range clamp to the end targets.
 */
using System;
using System.Collections.Generic;

namespace Common
{
    // Piecewise-linear lookup table: input/target samples sorted by ascending input,
    // with a bounded input range and optional bounds on the target values.
    internal class InterpolationTable
    {
        private readonly double inputMax;
        private readonly double targetMax;
        private readonly double inputMin;
        private readonly double targetMin;
        private readonly bool hasTargetBounds;
        private readonly List<double> inputs;
        private readonly List<double> targets;

        public InterpolationTable(List<double> inputArray, List<double> targetArray, double inputMin = 0.0, double inputMax = 360.0, double targetMin = double.MinValue, double targetMax = double.MaxValue, bool inputInDegrees = false)
        {
            this.inputMin = inputMin;
            this.inputMax = inputMax;
            this.targetMin = targetMin;
            this.targetMax = targetMax;
            // The default bounds are the double extremes, so target checks run only when a caller
            // passes either bound explicitly.
            hasTargetBounds = targetMin != double.MinValue || targetMax != double.MaxValue;

            ValidateInputs(inputArray, targetArray);

            var samples = BuildSamples(inputArray, targetArray, inputInDegrees);
            // Sorting the pairs as a unit keeps each target attached to its input, so the arrays
            // may be given in any order.
            samples.Sort((xx, yy) => xx.Item1.CompareTo(yy.Item1));

            // After sorting, equal inputs sit next to each other, so comparing neighbours finds
            // every duplicate.
            for (var index = 1; index < samples.Count; index++)
            {
                if (samples[index].Item1 == samples[index - 1].Item1)
                    throw new ArgumentException($"inputArray has a duplicate parameter: {samples[index].Item1}");
            }

            inputs = new List<double>();
            targets = new List<double>();
            foreach (var sample in samples)
            {
                inputs.Add(sample.Item1);
                targets.Add(sample.Item2);
            }
        }

        /// <summary>
        /// Both ends read the sorted list, so they are the smallest and largest sample inputs, not
        /// inputMin and inputMax.
        /// </summary>
        public double DomainStart() => inputs[0];
        public double DomainEnd() => inputs[inputs.Count - 1];

        private void ValidateInputs(List<double> inputArray, List<double> targetArray)
        {
            if (inputArray == null || targetArray == null)
                throw new ArgumentNullException("inputArray");
            if (inputArray.Count != targetArray.Count)
                throw new ArgumentException("inputArray and targetArray must contain the same number of samples.");
            if (inputArray.Count == 0)
                throw new ArgumentException("inputArray must contain at least one sample.");
        }

        private List<Tuple<double, double>> BuildSamples(List<double> inputArray, List<double> targetArray, bool inputInDegrees)
        {
            var samples = new List<Tuple<double, double>>();
            for (var index = 0; index < inputArray.Count; index++)
            {
                var input = inputArray[index];
                var target = targetArray[index];

                ValidateSample(input, target);

                // The range check runs before this conversion, so in degree mode inputMin and
                // inputMax bound the raw degree values while the stored inputs are radians.
                if (inputInDegrees)
                    input = input * Math.PI / 180.0;

                samples.Add(new Tuple<double, double>(input, target));
            }
            return samples;
        }

        private void ValidateSample(double input, double target)
        {
            if (input < inputMin || input > inputMax)
                throw new ArgumentOutOfRangeException("aRadians", $"Input value must be between: [{inputMin}, {inputMax}], but was: {input}");

            if (hasTargetBounds)
            {
                if (target < targetMin || target > targetMax)
                    throw new ArgumentOutOfRangeException("targetArray", $"Target value must be between: [{targetMin}, {targetMax}], but was: {target}");
            }
        }

        // Whether `value` falls within this table's input domain, inclusive and padded by the given epsilon.
        public bool IsWithinTolerance(double value, double epsilon) => value >= DomainStart() - epsilon && value <= DomainEnd() + epsilon;

        // Linearly interpolates the target value at input `value`: returns the exact recorded value on a sample hit,
        // clamps to the first/last target value when `value` is at or beyond an end, otherwise interpolates between
        // the two enclosing samples.
        public double Evaluate(double value)
        {
            if (value < inputMin || value > inputMax)
                throw new ArgumentOutOfRangeException("aRadians", $"Input angle should be between: [{inputMin}, {inputMax}], but was: {value}");

            // Values between inputMin and the first sample return the first target unchanged, and
            // the same holds past the last sample.
            if (value <= inputs[0])
                return targets[0];
            if (value >= inputs[inputs.Count - 1])
                return targets[targets.Count - 1];

            // List.BinarySearch returns the index of an exact match, or the bitwise complement of
            // the index of the next larger element.
            var found = inputs.BinarySearch(value);
            if (found >= 0)
                return targets[found];

            // The end checks above guarantee that a miss lies strictly between two samples, so
            // upper is at least 1 and lower is a valid index.
            var upper = ~found;
            var lower = upper - 1;
            var x0 = inputs[lower];
            var x1 = inputs[upper];
            var y0 = targets[lower];
            var y1 = targets[upper];
            var span = x1 - x0;
            if (span <= 0)
                return y0;

            // Example: samples (0, 10) and (2, 20) with value 0.5 give ratio 0.25 and result 10 +
            // 0.25 * 10 = 12.5.
            var ratio = (value - x0) / span;
            var result = y0 + ratio * (y1 - y0);

            // Only interpolated results are checked again here; exact hits and clamped ends return
            // stored targets directly.
            if (hasTargetBounds)
            {
                if (result < targetMin || result > targetMax)
                    throw new ArgumentOutOfRangeException("Result", $"Result should be between: [{targetMin}, {targetMax}], but was: {result}");
            }

            return result;
        }
    }
}
