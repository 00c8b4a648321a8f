/*
 * Flattens a sheet's face graph into per-face unrolled geometry and returns it as an oriented
 * result. `Unroll` finds a root face and the faces in its group. It unrolls the root, then places
 * each child face against an already unrolled parent in the order the link walker gives. After
 * that it collects flange curves and computes bend lines, including for joined hem pairs. The
 * steps share `_unrolledFaces`, the pending metrics in `_uvTmpFaces` (turned into `_faceMappers`
 * once a face's final transform is known), the dropped edge ids in `_degraded`, and the error
 * records in `_uvMissing`. `UnrollCollectingErrors` runs the same steps but reports errors through
 * out parameters instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FaceTraversal;
using Nesting;
using Rhino.Geometry;
using GalneVio.Core.Exceptions;
using GalneVio.Core.FaceNodes;
using GalneVio.Core.FaceNodes.Enums;
using GalneVio.Core.Unroller;


namespace Common
{
	
	internal class FaceUnroller
	{
		/// <summary>
		/// Fallback events reported by the layout strategy, copied into every result built by
		/// `_ReturnResults`.
		/// </summary>
		private readonly List<AnalyticFallback>                 _fallbacks      = new List<AnalyticFallback>();
		private readonly double                                 _bendRadius;
		/// <summary>
		/// Reasons why flange curves could not be collected, keyed by face;
		/// `_NormalizeBendDirections` reads them when a bend line is flagged.
		/// </summary>
		private readonly Dictionary<FaceNode, string>           _curveJoinIssue = new Dictionary<FaceNode, string>();
		private readonly BendMatcher                            _curveClassifier;
		/// <summary>
		/// Per-face mappers built by `ApplyTransformToUv`; when this is empty, `_BuildWarnings`
		/// returns null.
		/// </summary>
		private readonly Dictionary<FaceNode, FaceMap>          _faceMappers    = new Dictionary<FaceNode, FaceMap>();
		private readonly Dictionary<FaceNode, UnrolledFace>     _unrolledFaces  = new Dictionary<FaceNode, UnrolledFace>();
		/// <summary>
		/// Every error record added through `_Add`; it feeds result notes, the `errors` out
		/// parameter and `_HandleMissingUVs`.
		/// </summary>
		private readonly List<ErrorRecord>                      _uvMissing      = new List<ErrorRecord>();
		private readonly AdjacencyFinder                        _linkFinder;
		private readonly PlacementSolver                        _bendAxisTransformStrategy;
		private readonly UnrollSettings                         _opts;
		/// <summary>
		/// Metrics held from a face's unroll until its final transform is known;
		/// `ApplyTransformToUv` removes each entry as it consumes it.
		/// </summary>
		private readonly Dictionary<FaceNode, BendContext>      _uvTmpFaces     = new Dictionary<FaceNode, BendContext>();
		/// <summary>
		/// Ids of edge links dropped as too short; a child reached through one of these links is
		/// skipped in `_ChildLoop`.
		/// </summary>
		private readonly HashSet<Guid>                          _degraded       = new HashSet<Guid>();
		private readonly Sheet                                  _nodesGraph;
		private readonly double                                 _thickness;
		private readonly IUnrollOption                          _uvLayoutStrategy;
		private readonly bool                                   _validateXform;

		public FaceUnroller(

			Sheet nodes,


			UnrollSettings options = null,


			bool validateXform = false

			)
		{


			if( nodes == null )
				throw new ArgumentNullException( nameof( nodes ) );

			// All later graph lookups use this clone, while thickness and bend radius below are
			// read from the argument.
			_nodesGraph = nodes.Clone();
			_opts		= options ?? new UnrollSettings();
			_validateXform = validateXform;

			_thickness	= nodes.Thickness;
			_bendRadius	= nodes.BendRadius;
			
			// Strategies are resolved once here and reused for every face.
			_uvLayoutStrategy = _opts.FaceUnrollerOrDefault();
			_curveClassifier = _opts.EdgeMatcherOrDefault();
			_bendAxisTransformStrategy	= _opts.AlignerOrDefault();
			_linkFinder = _opts.WalkerOrDefault();
		}

		public IReadOnlyDictionary<FaceNode, UnrolledFace> GetUnrolledFaces() => _unrolledFaces; 
		public UnrollerResult Unroll( List<(string Name, double Ms)> timings = null )
		{
			// With no timings list the step just runs; otherwise its elapsed milliseconds are
			// appended, with a " (failed)" suffix when it throws, and the exception is rethrown.
			T _Timed<T>( string name, Func<T> step )
			{
				if( timings == null )
					return step();

				Stopwatch sw = Stopwatch.StartNew();
				try
				{
					T value = step();
					sw.Stop();
					timings.Add( ( name, sw.Elapsed.TotalMilliseconds ) );
					return value;
				}
				catch
				{
					sw.Stop();
					timings.Add( ( name + " (failed)", sw.Elapsed.TotalMilliseconds ) );
					throw;
				}
			}

			// Wraps an action as a `Func<object>` returning null so both kinds of step share one
			// timing path.
			void _TimedAction( string name, Action step )
				=> _Timed<object>( name, () => { step(); return null; } );

			try
			{
				FaceNode root;

				root = _Timed( "FindRoot", 
				               new Func<FaceNode>(() => this._FindUnrollRoot()) );

				List<FaceNode> uFaces;

				uFaces = _Timed( "SortGraph",
				                 new Func<List<FaceNode>>(() => _GetChildFaces( root ) ) );

				// When the root's group holds no `BendableFace`, only the root itself is unrolled
				// and the result is returned at once.
				if( !uFaces.Any( n => n is BendableFace ) )
				{
					return _Timed( "EarlyUnroll",
								   new Func<UnrollerResult>(() => UnrollFace( root ) ) );
				}

				// Order matters: the root must be in `_unrolledFaces` before the child loop, and
				// `JoinAcrossWeld` sets the curves and `_curveJoinIssue` entries that the `Uv`
				// step reads.
				_TimedAction( "RootUnroll",
						new Action(() => this._RootUnroll(root)) );

				_TimedAction( "ChildLoop",
						new Action(() => this._ChildLoop( root, uFaces ) ) );

				_TimedAction( "JoinAcrossWeld", 
						new Action(() => this._CheckForUnBentFaces( )) );

				_TimedAction( "Uv",
						new Action(() => this._NormalizeBendDirections( )) );

				
				// Any recorded error, including bend-direction flags, makes `_HandleMissingUVs`
				// throw, so `Unroll` returns only when no record was added.
				if( _uvMissing.Count > 0 )
					this._HandleMissingUVs();

				return this._ReturnResults();
			}
			catch( UnrollException )
			{
				throw;
			}
			catch( Exception ex )
			{
				throw new InvalidOperationException( "Unroll aborted: " + ex.Message, ex );
			}
		}


		public UnrollerResult UnrollCollectingErrors( out List<(string Name, double Ms)> timings,
									  out List<ErrorRecord>              errors,
									  out Exception                      fatal )
		{
			// Here timing is always collected.
			var measured = new List<(string Name, double Ms)>( );

			T _Timed<T>( string name, Func<T> step )
			{
				Stopwatch sw = Stopwatch.StartNew();
				try
				{
					T value = step();
					sw.Stop();
					measured.Add( ( name, sw.Elapsed.TotalMilliseconds ) );
					return value;
				}
				catch
				{
					sw.Stop();
					measured.Add( ( name + " (failed)", sw.Elapsed.TotalMilliseconds ) );
					throw;
				}
			}

			void _TimedAction( string name, Action step )
				=> _Timed<object>( name, () => { step(); return null; } );

			// The out parameters are assigned before the try so they are set even on failure;
			// `errors` is the live `_uvMissing` list, so later additions show up in it.
			timings   = measured;
			errors    = _uvMissing;          
			fatal     = null;

			try
			{
				FaceNode root;
				root = _Timed( "FindRoot",
							   new Func<FaceNode>( this._FindUnrollRoot ) );

				List<FaceNode> uFaces;
				uFaces = _Timed( "SortGraph",
								 new Func<List<FaceNode>>(

									 () => _GetChildFaces( root ) ) );

				if( !uFaces.Any( n => n is BendableFace ) )
				{
					return _Timed( "EarlyUnroll",
								   new Func<UnrollerResult>(()=>UnrollFace(root)) );
				}

				_TimedAction( "RootUnroll",    new Action( () => _RootUnroll( root ) ) );
				_TimedAction( "ChildLoop",     new Action( () => _ChildLoop( root, uFaces ) ) );
				_TimedAction( "JoinAcrossWeld",new Action( _CheckForUnBentFaces ) );
				_TimedAction( "Uv",            new Action( _NormalizeBendDirections ) );

				// Unlike `Unroll`, recorded errors do not throw here; the caller reads them from
				// `errors`.
				return _ReturnResults();
			}
			catch( Exception ex )
			{
				// A partial result is returned if at least one face was unrolled; otherwise null.
				fatal = ex;
				return _unrolledFaces.Count > 0 ? _ReturnResults() : null;
			}
		}
		

		/// <summary>
		/// With `_validateXform` the opposing face replaces the graph's root. The chosen face's
		/// group id must be 0 or 1, so -1 or 2 and above throw.
		/// </summary>
		private FaceNode _FindUnrollRoot()
		{
			FaceNode root = _nodesGraph.GetRootFace();

			if( _validateXform )
				root = _nodesGraph.FaceGraph.FindOpposingFace( root ) ?? throw new Exception( "No root face could be resolved." );
			
			if( root.GetGroupId() == -1 || root.GetGroupId() >= 2 )
				throw new Exception( $"Root face must be a fixed face with 0 or 1 attached bend..." );

			return root;
		}

		/// <summary>
		/// Returns the faces that share the parent's group id, which the child loop then links and
		/// walks.
		/// </summary>
		private List<FaceNode> _GetChildFaces( FaceNode parentFace )
		{
			return _nodesGraph.GetFaceGroup(parentFace.GetGroupId());
		}




		/// <summary>
		/// Single-face path: no tracked edges are collected, and the identity transform is used
		/// because the face is not placed relative to any parent.
		/// </summary>
		private UnrollerResult UnrollFace( FaceNode face )
		{
			var ctx = _MakeCtx( withCorner: false );
			UnrollContext res = _uvLayoutStrategy.UnrollFace( face, ctx );
			_RecordFallback( res );

			if( !res.Success )
				throw new InvalidOperationException( $"Unroll failed: {res.ErrorMessage}" );

			var uFace = new UnrolledFace( face );
			uFace.Brep = res.FlatFace;
			_unrolledFaces[ face ] = uFace;

			if( res.Metrics != null )
			{
				_uvTmpFaces[ face ] = res.Metrics;
				ApplyTransformToUv( face, Transform.Identity ); 
			}

			_opts.Logger?.Invoke( "UnrollFace", new { Id = face.GetIndex() } );

			return _ReturnResults();
		}
		/// <summary>
		/// Builds a fresh result on every call, so it can run after a failure to return partial
		/// data; fallbacks and error notes are copied into it before orientation.
		/// </summary>
		private UnrollerResult _ReturnResults()
		{
			var warnings = _BuildWarnings();

			var result = new UnrollerResult( _unrolledFaces, _nodesGraph,
											  warnings, _validateXform );

			foreach( var fallback in _fallbacks )
				result.AnalyticFallbacks.Add( fallback );
			
			foreach( var uw in _uvMissing )
				result.Notes.Add( uw );

			return FlatOrienter.Orient( result, _opts.Orientation );
		}
		
		/// <summary>
		/// Restricts each unrolled face's neighbours to faces that were also unrolled. For example,
		/// if A touches B and C but only A and B were unrolled, A maps to [B].
		/// </summary>
		FlatMap _BuildWarnings()
		{
			if( _faceMappers.Count == 0 )
				return null;

			var dict = new Dictionary<FaceNode, IReadOnlyList<FaceNode>>( _unrolledFaces.Count );

			var drawn = new HashSet<FaceNode>( _unrolledFaces.Keys );

			foreach( var face in drawn )
			{
				var drawnNeighbours = new List<FaceNode>( );

				foreach( var n in face.GetAdjacentFaces( ) )
					if( drawn.Contains( n ) )
						drawnNeighbours.Add( n );

				dict[face] = drawnNeighbours;
			}

			return new FaceMapper( _faceMappers, dict );
		}
		
		/// <summary>
		/// Consumes a face's pending metrics once; a second call for the same face does nothing. A
		/// frame is transformed in place and yields a cylinder mapper. Otherwise a cached inverse
		/// yields a transform mapper, and with neither no mapper is stored.
		/// </summary>
		private void ApplyTransformToUv( FaceNode node, Transform xform )
		{
			if( !_uvTmpFaces.TryGetValue( node, out BendContext uv ) )
				return;

			_uvTmpFaces.Remove( node );


			if( uv.Frame != null )
			{
				uv.Frame.Transform( xform );
				_faceMappers[ node ] = new CylinderMapper( uv.Frame, default( int? ) );
				return; 
			}


			if( uv.CachedInverse.HasValue )
			{
				// In RhinoCommon the right operand applies first, so the cached inverse runs
				// before `xform`.
				Transform combined = xform * uv.CachedInverse.Value;

				_faceMappers[ node ] = new TransformOperator( combined );
			}
		}

		private void _RecordFallback( UnrollContext res )
		{
			if( res?.FallbackEvent != null )
				_fallbacks.Add( res.FallbackEvent );
		}
		
		/// <summary>
		/// `ErrorCode` holds the face index, `Message` the short code and `Source` the exception
		/// text; `ex` must be non-null because its message is read.
		/// </summary>
		private void _Add( FaceNode face, string code, Exception ex )
		{
			ErrorRecord record = new ErrorRecord( );
			record.ErrorCode = face.GetIndex( );
			record.Message = code;
			record.InnerException = ex;
			record.Source = ex.Message;
			
			_uvMissing.Add( record );
		}

		private void _RootUnroll( FaceNode root )
		{
			try
			{
				var unrolled = _ProcessFace( face: root, prev: null, link: null );

				_unrolledFaces[ root ] = unrolled;
				ApplyTransformToUv( root, Transform.Identity );

				_opts.Logger?.Invoke( "RootUnrolled", new { Id = root.GetIndex() } );
			}
			catch( Exception ex )
			{
				throw new InvalidOperationException( $"Root unroll failed on face {root.GetIndex()}: {ex.Message}", ex );
			}
		}

		/// <summary>
		/// Each link pairs a child (`FirstNode`) with its parent (`SecondNode`). A child is skipped
		/// if already unrolled, if its parent is not unrolled yet, if the link has no key, or if
		/// the link was dropped as short. Each skip and each processing failure is recorded, and
		/// only FailFast stops the loop.
		/// </summary>
		private void _ChildLoop(

			FaceNode root, List<FaceNode> faces )
		{
			foreach( FaceNodePair k in _linkFinder.GetLinks(root, faces) )
			{
				if( _unrolledFaces.ContainsKey( k.FirstNode ) )
					continue;

				if( !_unrolledFaces.TryGetValue( k.SecondNode, out UnrolledFace lastWarn ) )
				{
					var msg = $"Parent face ({k.SecondNode.GetIndex()}) not yet unrolled; Ensure proper sorting.";
					_Add(k.FirstNode, "PROCESS", new InvalidOperationException(msg));
					continue;
				}

				if( k.Key == null )
				{
					_Add(k.FirstNode, "PROCESS",
						 new InvalidOperationException(
							 $"No axis produced for face {k.FirstNode.GetIndex()}" +
							 $" (parent face {k.SecondNode.GetIndex()})."));
					continue;
				}
				
				if(_degraded.Contains(k.Key.GetId()))
				{
					_Add( k.FirstNode, "PROCESS",
						new InvalidOperationException(
							$"Face {k.FirstNode.GetIndex()} skipped" +
							$": fold to parent face {k.SecondNode.GetIndex()}" +
							" was degraded."));
					continue;
				}

				try
				{
					// The face is first laid out in its own frame, then moved onto its parent.
					// Only then is it stored and its metrics mapped with the same alignment.
					UnrolledFace   thisWarn = _ProcessFace( face: k.FirstNode, prev: lastWarn, link: k.Key );

					Transform xr = AlignFaceToFeatureAxes( thisWarn, lastWarn, k.Key );

					_unrolledFaces[ k.FirstNode ] = thisWarn;
					ApplyTransformToUv( k.FirstNode, xr );
					
					_opts.Logger?.Invoke( "FaceUnrolled", new { Id = k.FirstNode.GetIndex(), Parent = k.SecondNode.GetIndex() } );
					
				}
				catch( Exception whatev )
				{
					_Add( k.FirstNode, "PROCESS", whatev );

					if( _opts.ErrorHandling == UnrollErrorHandling.FailFast )
						throw;
				}
			}


			if( _unrolledFaces.Count == 0 )
			{
				throw new AggregateException(
						  "No faces could be unrolled ― every bend was rejected.",
						  _uvMissing.Select( f => f.InnerException ) );
			}
		}

		/// <summary>
		/// Lays out one face with the strategy, classifies its boundary curves against the bend
		/// segments, drops short edges, then picks a pivot edge to set the face's local transform.
		/// </summary>
		private UnrolledFace _ProcessFace(
			FaceNode         face,
			UnrolledFace     prev,
			EdgeLink         link)
		{
			if( face == null || face.GetBrepFace( ) == null )
				throw new ArgumentNullException( nameof( face ), "Face or geometry is null." );

			var unrolled = new UnrolledFace( face );
			
			var ctx = _MakeCtx( withCorner: true );
			UnrollContext res = _uvLayoutStrategy.UnrollFace( face, ctx );

			_RecordFallback( res );
			
			if( !res.Success )
				throw new InvalidOperationException( res.ErrorMessage );
			
			unrolled.KFactor = res.KFactor;
			unrolled.Brep = res.FlatFace;
			
			if( res.Metrics != null ) 
			{
				_uvTmpFaces[ face ] = res.Metrics;
			}
			
			List<BendSegmentState> keys = res.FlangeEdges ?? new List<BendSegmentState>();

			// The 2D length threshold comes from the relief override when it is set, otherwise
			// from the scaled join tolerance.
			double? adjusted = _opts.ReliefOverrides?.ThirdOverride;

			double tol2d = ( adjusted.HasValue ? adjusted.GetValueOrDefault() : UnitSettings.ScaledJoinTolerance() );

			UnrollInput sm = _curveClassifier.Classify(res.BoundaryCurves, keys, res.EdgeIndexMap); 

			// The link to the parent is kept even if short, so the pivot search can still find it
			// by `seedLink`.
			_DropShortEdges(sm.FacesByKey, tol2d, link);

			foreach( var pair in sm.FacesByKey )
				unrolled.Edges[ pair.Key ] = pair.Value;

			// Throws only when bend segments existed but none survived matching and filtering.
			if( sm.FacesByKey.Count == 0 && keys.Count > 0 )
				throw new InvalidOperationException(
					$"No bend edges matched on face {face.GetIndex()}" +
					$" ({keys.Count} segments, {sm.FaceKeys.Count} candidates)." );

			if( sm.FacesByKey.Count > 0 )
			{
				_PickPivotAndTransform(unrolled, edgeCurves: sm.FacesByKey, bendSegments: keys, seedLink: link);
			}
			
			return unrolled;
		}

		/// <summary>
		/// Removes edges whose outline is missing or shorter than `minLength`, except `keep`, and
		/// records their ids in `_degraded`. `ToList` materialises the keys before the dictionary
		/// is changed.
		/// </summary>
		private void _DropShortEdges( Dictionary<EdgeLink, CurveRecord> edges, double minLength, EdgeLink keep = null )
		{
			foreach( EdgeLink edge in edges
								 .Where( kv => kv.Value.Outline == null || kv.Value.Outline.IsShort( minLength ) )
								 .Select( kv => kv.Key )
								 .Where( e => keep == null || e.GetId( ) != keep.GetId( ) )
								 .ToList( ) )
			{
				edges.Remove( edge );
				_degraded.Add( edge.GetId( ) );
			}
		}

		/// <summary>
		/// Pivot choice with a seed link: the edge with the seed's id, paired with the segment
		/// owned by the seed or else the first segment. If that edge is absent, the first segment's
		/// own edge is tried, then the first edge with its matching segment. Without a seed, the
		/// chain starts at the first segment. No pivot or no segment leaves the identity transform.
		/// </summary>
		private void _PickPivotAndTransform(

			UnrolledFace unrolled, Dictionary<EdgeLink, CurveRecord> edgeCurves, IReadOnlyList<BendSegmentState> bendSegments, EdgeLink seedLink)
		{
			
			if( edgeCurves.Count == 0 )
			{
				unrolled.Transform = Transform.Identity;
				return;
			}

			
			
			KeyValuePair<EdgeLink, CurveRecord> pivot;

			BendSegmentState preferredSeed = null;
			
			if( seedLink != null )
			{
				pivot = edgeCurves.FirstOrDefault(p => p.Key.GetId() == seedLink.GetId());
				if( pivot.Key == null )
				{
					preferredSeed = bendSegments[0];
					pivot = edgeCurves.FirstOrDefault( p => p.Key.GetId() == preferredSeed.Owner.GetId() );
					if( pivot.Key == null )
					{
						pivot = edgeCurves.First();
						preferredSeed = bendSegments.FirstOrDefault( l => l.Owner.GetId() == pivot.Key.GetId() );
					}
				}
				else
				{
					preferredSeed = bendSegments.FirstOrDefault( l => l.Owner.GetId() == seedLink.GetId() );
					if( preferredSeed == null )
						preferredSeed = bendSegments[0];
				}
			}
			else
			{
				preferredSeed = bendSegments[0];
				pivot = edgeCurves.FirstOrDefault(p => p.Key.GetId() == preferredSeed.Owner.GetId());
				if( pivot.Key == null )
				{
					pivot = edgeCurves.First( );
					preferredSeed = bendSegments.FirstOrDefault( l => l.Owner.GetId() == pivot.Key.GetId() );
				}
			}
			
			if(pivot.Key == null || preferredSeed == null)
			{
				unrolled.Transform = Transform.Identity;
				return;
			}
			
			// Maps the plane at the segment origin, whose x axis is the centerline's start tangent
			// and whose y axis is the segment direction, onto the plane at the pivot outline's
			// start.
			Plane root = PlaneHelpers.PlaneAtCurveStart( pivot.Value.Outline );


			Curve seedAxis = preferredSeed.Centerline;
			Vector3d dir = preferredSeed.Direction;

			Transform xToRoot = PlaneHelpers.PlaneToPlaneTransform(

				PlaneHelpers.CreatePlane( preferredSeed.Origin, seedAxis.TangentAtStart, dir ), root );
			
			unrolled.Transform = xToRoot;
		}

		/// <summary>
		/// The strategy's transform is applied in place to the child's Brep and every edge outline.
		/// It is composed so that it runs after the child's existing local transform.
		/// </summary>
		private Transform AlignFaceToFeatureAxes(
			UnrolledFace        child,
			UnrolledFace        parent,
			EdgeLink            link)
		{
			if( link == null)
				return Transform.Identity;

			Transform x = _bendAxisTransformStrategy.BrepTransform( parent, child, link, null );

			child.Brep.Transform( x );

			foreach( CurveRecord little in child.Edges.Values )
				little.Outline.Transform( x );

			child.Transform = x * child.Transform;

			return x;
		}

		

		/// <summary>
		/// For each unrolled `BendableFace` with geometry, stores the bend line. A set flag records
		/// a BendDir error whose text is the stored flange reason or "Unknown". A failure records
		/// the reason returned. The welded check runs last so it can overwrite these lines.
		/// </summary>
		private void _NormalizeBendDirections()
		{
			foreach( FaceNode fn in _unrolledFaces.Keys )
			{
				if( !( fn is BendableFace hed ) )
					continue;


				UnrolledFace uw = _unrolledFaces[fn];
				
				if( uw.Brep == null )
					continue;
				
				if(UnrollBendLines.TryUnrollBendLine( hed, uw.Brep, uw.Curves, _bendRadius, out Line dir, out bool was, out string why ))
				{
					uw.EdgeLine = dir;
					if( was )
					{
						string face = _curveJoinIssue.TryGetValue(fn, out string f) ? f : "Unknown";

						_Add(fn, "BendDir", new Exception($"{"BendDir"}: {face}"));
					}
				}
				else
					_Add(fn, "BendDir",
						   new Exception(why));
			}

			_CheckForWeldedBreaks();
		}



		/// <summary>
		/// Hem faces sharing a non-empty bend id form a pair only when there are exactly two of
		/// them, they share an edge, they have two curves in total, and they join into one Brep
		/// within twice the absolute tolerance. If the joined bend line is unflagged, the first
		/// face takes it and the second is set to `Line.Unset`.
		/// </summary>
		private void _CheckForWeldedBreaks()
		{
			// Group the unrolled faces by GUID (ignoring 'Unset')
			var byGuid = _unrolledFaces
					 .Where( kv => kv.Key is HemFace hf && ( (BendableFace)hf ).GetBendId( ) != Guid.Empty && kv.Value?.Brep != null )
					 .GroupBy( kv => ( (BendableFace)(HemFace)kv.Key ).GetBendId( ) ); // one group = 2-part cap  

			foreach( var grp in byGuid.Where( g => g.Count( ) == 2 ) )
			{
				var capList     = grp.ToList( );
				var          face  = (HemFace)capList[0].Key;
				UnrolledFace a     = capList[0].Value;
				var          other = (HemFace)capList[1].Key;
				UnrolledFace b     = capList[1].Value;

				if( ( (FaceNode)face ).GetEdge( other ) == null )
					continue;

				var allCurves = new List<Curve>( );
				allCurves.AddRange( a.Curves    ?? Enumerable.Empty<Curve>( ) );
				allCurves.AddRange( b.Curves    ?? Enumerable.Empty<Curve>( ) );

				if( allCurves.Count != 2 )
					continue; // should be exactly 2 curves

				Brep[] wholes = Brep.JoinBreps( new[] { a.Brep, b.Brep },
												 UnitSettings.AbsoluteTolerance() * 2 );

				if( wholes == null || wholes.Length != 1 )
					continue;
				
				if( UnrollBendLines.TryUnrollBendLine( (BendableFace)face, wholes[0],
											   allCurves,
											   _bendRadius,
											   out Line newDir,
											   out bool was, out string why ) &&
					!was )
				{
					a.EdgeLine = newDir;
					b.EdgeLine = Line.Unset;
				}
			}
		}

		/// <summary>
		/// For bend-type or bendable faces, flange curves are collected from the edges; success
		/// replaces the face's curves, and failure stores the reason for
		/// `_NormalizeBendDirections`.
		/// </summary>
		private void _CheckForUnBentFaces()
		{
			foreach( FaceNode face in _unrolledFaces.Keys
									   .Where( n => n.GetFaceType( ) == FaceType.Bend || n is BendableFace )
									   .ToList( ) )
			{
				UnrolledFace unrolled;
				if( _unrolledFaces.TryGetValue( face, out unrolled ) && unrolled != null )
				{
					if( UnrollBendLines.TryCollectFlangeCurves( (BendableFace)face, unrolled.Edges,
												  out List<Curve> newCurve, out string reason ) )
					{
						unrolled.Curves = newCurve;
					}
					else
						_curveJoinIssue[ face ] = reason;
				}
			}
		}
		
		/// <summary>
		/// Tracked edges are collected only on the graph path, where `_ProcessFace` passes true.
		/// </summary>
		BendParameters _MakeCtx(bool withCorner)
			=> new BendParameters
			{
				Thickness    = _thickness,
				Compensation = _opts.BendCompensation,
				ReliefOverrides = _opts.ReliefOverrides,
				CollectTrackedEdges = withCorner
			};

		/// <summary>
		/// FailFast throws `UNROLL_FAILED` with all inner exceptions. Otherwise `UNROLL_PARTIAL`
		/// lists one line per record; for example, records for faces 3 and 7 give "2 face(s) could
		/// not be unrolled:" followed by "Face 3: …" and "Face 7: …".
		/// </summary>
		private void _HandleMissingUVs()
		{
			if( _opts.ErrorHandling == UnrollErrorHandling.FailFast )
				throw new UnrollException( "UNROLL_FAILED", "One or more faces could not be unrolled.",
										   new AggregateException( _uvMissing.Select( e => e.InnerException ) ) );

			string details = string.Join( Environment.NewLine,
										  _uvMissing.Select( e => $"Face {e.ErrorCode}: {e.Source}" ) );

			throw new UnrollException( "UNROLL_PARTIAL",
									   $"{_uvMissing.Count} face(s) could not be unrolled:{Environment.NewLine}{details}" );
		}
	}
}
