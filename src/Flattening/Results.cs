/*
 * Holds the outcome of a whole build and of a single feature step. BuildResult pairs the sheet and
 * Brep with the collected faults. StepResult carries the body after a step and, on failure, the
 * fault, whose presence is what IsFailure checks.
 */
using System.Collections.Generic;
using System.Linq;
using Nesting;
using Rhino.Geometry;

namespace Flattening
{
	internal sealed class BuildResult
	{
		private readonly Sheet _sheet;
		private readonly Brep _brep;
		private readonly IReadOnlyList<BuildFault> _faults;

		public BuildResult(Sheet sheet, Brep brep, IReadOnlyList<BuildFault> faults)
		{
			_sheet = sheet;
			_brep = brep;
			// Null faults become an empty list, so Faults and HasFaults can always be read.
			_faults = faults ?? new List<BuildFault>();
		}

		public Sheet GetContext()
		{
			return _sheet;
		}

		public Brep GetBrep()
		{
			return _brep;
		}

		public IReadOnlyList<BuildFault> Faults
		{
			get
			{
				return _faults;
			}
		}

		public bool IsSuccess()
		{
			// Success needs both a sheet and no faults; the Brep is not checked.
			return this.GetContext() != null && this.Faults.Count == 0;
		}

		public bool HasFaults()
		{
			return this.Faults.Count > 0;
		}

		public BuildFault FirstFault()
		{
			return this.Faults.FirstOrDefault();
		}
	}

	public sealed class StepResult
	{
		private readonly BrepFace2 _model;
		private readonly BuildFault _fault;

		private StepResult(BrepFace2 model, BuildFault fault)
		{
			_model = model;
			_fault = fault;
		}

		public BrepFace2 Model()
		{
			return _model;
		}

		public BuildFault Fault
		{
			get
			{
				return _fault;
			}
		}

		public bool IsFailure()
		{
			return this.Fault != null;
		}

		public static StepResult Success(BrepFace2 model)
		{
			return new StepResult(model, null);
		}

		/// <summary>
		/// Failures still carry a model; the feature steps pass in the body they were given.
		/// </summary>
		public static StepResult Failure(BrepFace2 model, BuildFault fault)
		{
			return new StepResult(model, fault);
		}
	}
}
