/*
 * Stores a 2D path shape as baked segment paths or compact polyline coordinates, or derives it
 * from two or more operands through Boolean2DTool.ExecuteXor, and turns it into OCCT wires,
 * hatched engraving geometry, display polylines and bounds. A scale and skew affine (ScaleX,
 * ScaleY, SkewAngle, SkewAngleY) sits on top of the untransformed stored paths. It is applied
 * wherever geometry leaves the class: by moving poles for shapes and by the same matrix for
 * polylines. Path edits snapshot the three path-state lists into the owning model's undo handler
 * before they change anything, then invalidate caches and raise property events; replay during
 * undo or deserialization neither records nor publishes until it completes. Opening a path
 * archives the removed closing row with a fingerprint, so a later close can restore it exactly.
 * Prepared edits carry before and after PathClosureValues, so an outer transaction can validate,
 * install, roll back and publish them as separate steps.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;
using OCCTShape = TELVIBEX.Occt.TopoDS_Shape;
using OCCTEdge = TELVIBEX.Occt.TopoDS_Edge;

namespace TELVIBEX.Core.Shapes
{
	/// <summary>
	/// 自由路径曲线形状
	/// 
	/// 完全统一的核心对象！
	/// 
	/// 通过 _ManageId 区分：
	/// - 0     = 固体/裁切状态（开放或闭合都属于路径核心）
	/// - 1     = 编辑状态（点、线、文本、图像等都先系统转化为路径状态）
	/// - 2 / 3 = 底图裁切状态（保留兼容读取）
	/// 
	/// 开放/闭合由子路径的 IsClosed 决定，而不是由 SkCurve / SkCable 类型决定
	/// </summary>
	[SerializeType]
	public sealed class PathCurve : ModifierBase2D, IEngravable, INodeEditable, IResizableShape, IDisplay2DProvider, ICreationPreview
	{
		/// <summary>
		/// Holds the geometry restored from an archived surface projection;
		/// UsesArchivedSurfaceProjection compares BRep to this exact reference to tell whether the
		/// current shape came from the archive.
		/// </summary>
		private OCCTShape _ArchivedDisplayGeometry;
		/// <summary>
		/// Set by TryRestoreArchivedSurfaceProjection when an archive exists but cannot be reused;
		/// while true, GetEngravingBRep throws and archived planar toolpaths are ignored.
		/// </summary>
		private bool _ArchivedProjectionNeedsUpdate;
		/// <summary>
		/// Default continuity tolerance handed to the tessellator for display, boolean and
		/// direct-marking polylines when a caller gives none.
		/// </summary>
		private const double PathConnectionTolerance = 1e-07;
		/// <summary>
		/// LinearDeflection and ScaleFactor are passed together to every ExecuteXor call in this
		/// class, so bounds, closure, baking, preparation and MakeInternal all evaluate the
		/// operands with the same settings.
		/// </summary>
		private const double LinearDeflection = 0.005;
		private const double ScaleFactor = 10000.0;
		/// <summary>
		/// Smallest magnitude the scale setters accept, and the floor for the width and height
		/// reported by GetDimensions.
		/// </summary>
		private const double MinScale = 0.001;
		/// <summary>
		/// Endpoint distance within which AssembleCombinedOutlines treats consecutive open paths as
		/// joined.
		/// </summary>
		internal const double CombinedPathEndpointTolerance = 1e-06;
		/// <summary>
		/// True only while the constructor assigns Name, so SaveUndo and RaisePropertyChanged
		/// neither record undo nor raise geometry events for that first assignment.
		/// </summary>
		private bool _InitializingName;
		/// <summary>
		/// Segment-based path data; when non-empty it takes precedence over _CompactPolylinePaths
		/// for every reader in this class.
		/// </summary>
		private List<Boolean2DTool.SerializedPath> _BakedCurvePaths;
		/// <summary>
		/// Flat x,y coordinate arrays, one per path; read only when _BakedCurvePaths is null or
		/// empty.
		/// </summary>
		private List<CompactPolylinePath> _CompactPolylinePaths;
		/// <summary>
		/// Cached transformed display polylines, valid while _DisplayPolylineCacheSignature equals
		/// DisplaySignature.
		/// </summary>
		private IReadOnlyList<Pnt2d[]> _DisplayPolylineCache;
		/// <summary>
		/// True only when 3D engraving is enabled with a CustomBackingModel that carries an
		/// archived projection; whether that archive still matches the artwork is checked
		/// elsewhere.
		/// </summary>
		public bool HasArchivedSurfaceProjection
		{
			get
			{
				EngravingConfig engraving = this.Engraving;
				if( ( engraving != null ) && engraving.Enable3D && ( engraving.Model3D is CustomBackingModel binding ) )
				{
					return binding.ArchivedProjection != null;
				}

				return false;
			}
		}

		/// <summary>
		/// Planar toolpaths stored by SetArchivedPlanarToolpaths; MakeInternal reuses them only
		/// while HasUsableArchivedPlanarToolpaths holds and no update is pending.
		/// </summary>
		[SerializeMember]
		public ArchivedSurfaceProjection ArchivedPlanarToolpaths
		{
			get;
			private set;
		}

		public void SetArchivedPlanarToolpaths(OCCTShape planar)
		{
			this.ArchivedPlanarToolpaths = ArchivedSurfaceProjection.Create(this, null, planar, true);
		}

		/// <summary>
		/// A saved projection without fill can always be regenerated; one with fill needs either a
		/// live enabled fill or usable archived planar toolpaths to rebuild from.
		/// </summary>
		internal bool CanRegenerateArchivedFill(ArchivedSurfaceProjection saved)
		{
			return !saved.ContainsFill
				|| this.Engraving.HasEnabledFill
				|| HasUsableArchivedPlanarToolpaths;
		}

		/// <summary>
		/// Usable only for a single-source path (fewer than two operands, no transient paths), with
		/// no live fill enabled, and only while the archive still matches this artwork.
		/// </summary>
		internal bool HasUsableArchivedPlanarToolpaths =>
			this.ArchivedPlanarToolpaths != null &&
			this.TransientCurvePaths == null &&
			this.Operands.Count < 2 &&
			!this.Engraving.HasEnabledFill &&
			this.ArchivedPlanarToolpaths.MatchesArtwork( this );

		/// <summary>
		/// Returns null whenever the archive is stale or unusable, which sends MakeInternal back to
		/// rebuilding from the stored paths.
		/// </summary>
		private OCCTShape GetArchivedPlanarToolpaths()
		{
			if( this._ArchivedProjectionNeedsUpdate || !this.HasUsableArchivedPlanarToolpaths )
			{
				return null;
			}

			return this.ArchivedPlanarToolpaths.GetGeometry();
		}

		/// <summary>
		/// Maps archived planar tracks onto the target body. A prepared geometry held by the
		/// binding is used when it is still current for this transform. In every case the finally
		/// block removes it from the binding and disposes it, so it is consumed at most once.
		/// Otherwise the body's BRep is fetched and ProjectionHelper projects the source with the
		/// artwork and mapping transforms. Throws SurfaceMappingException when the target body or
		/// its geometry is missing.
		/// </summary>
		private OCCTShape ProjectRecoveredPlanarTracks( OCCTShape source, CustomBackingModel binding )
		{
			// The document is taken from the owning body first, then from the owner document, then
			// from the current context; TryRestoreArchivedSurfaceProjection uses the same chain.
			var document = ( this.Body?.Model ) ?? ( this.OwnerDocument as Model ) ?? CoreContext.Current?.Document;
			var body = document?.FindInstance( binding.TargetBodyGuid ) as Body;
			if( body == null )
				throw new SurfaceMappingException( "贴图工件已删除，请重新选择模型。" );
			var artworkTransform = this.GetTransformation();
			var prepared = binding.GetPreparedGeometry( this );
			if( prepared != null )
			{
				try
				{
					if( prepared.IsCurrent( binding, artworkTransform, this ) )
					{
						binding.RecordMappingCache( document, true );
						// The result comes from Moved with an identity location, taken before the
						// finally block disposes the prepared object.
						using var identity = new TopLoc_Location();
						return prepared.Geometry.Moved( identity );
					}
				}
				finally
				{
					binding.RemovePreparedGeometry( this, prepared );
					prepared.Dispose();
				}
			}
			var target = body.Shape?.GetBRep();
			if( target == null )
				throw new SurfaceMappingException( "贴图工件几何无效。" );
			var projected = ProjectionHelper.ProjectRecoveredPlanarTracks(
				source,
				artworkTransform,
				target,
				binding.GetMappingTransform( body ) );
			binding.RecordMappingCache( document, true );
			return projected;
		}

		/// <summary>
		/// False when there is no binding or no archived projection; otherwise the archive itself
		/// decides whether it matches this curve, binding and body.
		/// </summary>
		internal bool ArchivedProjectionIsCurrent(
			CustomBackingModel binding,
			Body model)
		{
			return binding != null &&
				( binding.ArchivedProjection?.Matches( this, binding, model ) ?? false );
		}

		/// <summary>
		/// Carries the previous binding's archived projection over to the replacement and keeps it
		/// only when the position and 3D model are unchanged and the archive still matches the
		/// target. Otherwise the archive is dropped. Before that, the call throws if the old
		/// archive holds fill that can no longer be regenerated, so that fill is never discarded
		/// without notice.
		/// </summary>
		internal void ResolveArchivedProjectionForReapplication(
			CustomBackingModel previous,
			CustomBackingModel replacement,
			Body target,
			bool positionUnchanged = true )
		{
			replacement.ArchivedProjection = previous.ArchivedProjection;
			if( positionUnchanged &&
				EngravingConfig.ThreeDModelsEqual( previous, replacement ) &&
				this.ArchivedProjectionIsCurrent( replacement, target ) )
			{
				return;
			}
			if( previous.ArchivedProjection != null &&
				!this.CanRegenerateArchivedFill( previous.ArchivedProjection ) )
			{
				throw new SurfaceMappingException( "原档的旧填充无法随图案重建，请先套用填充，再套用投影或包裹。" );
			}
			replacement.ArchivedProjection = null;
		}

		/// <summary>
		/// True only when the current BRep is the very object restored from the archive, not a
		/// shape rebuilt later.
		/// </summary>
		internal bool UsesArchivedSurfaceProjection =>
			this.HasArchivedSurfaceProjection &&
			this._ArchivedDisplayGeometry != null &&
			this.BRep == this._ArchivedDisplayGeometry;

		/// <summary>
		/// Called first by MakeInternal. It resets both archive fields and succeeds only when 3D
		/// engraving uses a CustomBackingModel whose archive matches this curve, binding and body;
		/// BRep then becomes the archived geometry. On a mismatch it flags an update when the
		/// target body has no shape, or when the archive holds fill but the live config has none
		/// enabled. A mapping cache record is written when that flag is set or transient paths
		/// exist.
		/// </summary>
		private bool TryRestoreArchivedSurfaceProjection()
		{
			this._ArchivedDisplayGeometry = null;
			this._ArchivedProjectionNeedsUpdate = false;
			if( !( this.Engraving is { Enable3D: true, Model3D: CustomBackingModel binding } ) ||
				binding.ArchivedProjection is not { } archived )
			{
				return false;
			}
			var document = ( this.Body?.Model ) ?? ( this.OwnerDocument as Model ) ?? CoreContext.Current?.Document;
			var body = document?.FindInstance( binding.TargetBodyGuid ) as Body;
			if( archived.Matches( this, binding, body ) )
			{
				this._ArchivedDisplayGeometry = archived.GetGeometry();
				this.BRep = this._ArchivedDisplayGeometry;
				binding.RecordMappingCache( document, true );
				return true;
			}
			this._ArchivedProjectionNeedsUpdate = body?.Shape == null || ( archived.ContainsFill && !this.Engraving.HasEnabledFill );
			if( this._ArchivedProjectionNeedsUpdate || this.TransientCurvePaths != null )
			{
				binding.RecordMappingCache( document, true );
			}
			return false;
		}

		/// <summary>
		/// A geometry source from ObjectEngravingStageConversion wins outright. Otherwise the base
		/// geometry is built first and then rejected if a stale archived projection is flagged, so
		/// engraving never runs on projection data that no longer fits the artwork.
		/// </summary>
		public override OCCTShape GetEngravingBRep()
		{
			if( ObjectEngravingStageConversion.TryGeometrySource( this, out var geometrySource ) )
			{
				return geometrySource.GetEngravingBRep();
			}
			var geometry = base.GetEngravingBRep();
			if( this.HasArchivedSurfaceProjection && this._ArchivedProjectionNeedsUpdate )
			{
				throw new SurfaceMappingException( "图案或模型已改动。请重新套用填充和三维投影。" );
			}
			return geometry;
		}

		#region 路径状态 undo / 写前备份

		/// <summary>
		/// True while deserializing, during this curve's own undo restore, or while the owning
		/// model's undo handler is restoring; path setters then skip clearing archives and
		/// publishing.
		/// </summary>
		private bool IsPathStateReplay
			=> IsDeserializing ||
			   _RestoringPathState ||
			   GetPathStateOwner()?.UndoHandler.IsRestoring == true;

		/// <summary>
		/// Closing rows removed by opening paths, serialized with the curve. The setter ignores
		/// same-reference assignments and records undo for the whole path state. It then stores a
		/// clone, so later edits to the caller's list cannot reach it, and publishes unless a
		/// replay is running.
		/// </summary>
		[SerializeMember]
		internal List<PathClosingArchive> PathClosingArchives
		{
			get => _PathClosingArchives;
			set
			{
				if( ReferenceEquals( _PathClosingArchives, value ) )
				{
					return;
				}

				CapturePathStateUndo();
				_PathClosingArchives = CloneClosingArchives( value );
				if( !IsPathStateReplay )
				{
					PublishPathState();
				}
			}
		}

		private List<PathClosingArchive> _PathClosingArchives
			= new List<PathClosingArchive>();

		/// <summary>
		/// Reports one IsClosed value shared by every path that has data; returns null when the
		/// paths disagree or when none qualify. Compact paths are read only when there is no baked
		/// data, as everywhere else.
		/// </summary>
		public bool? ClosedPathState
		{
			get
			{
				bool? state = null;
				if( UsesCompactPolylinePaths )
				{
					foreach( var path in _CompactPolylinePaths )
					{
						if( !HasCompactClosurePath( path ) )
						{
							continue;
						}
						if( state.HasValue && state.Value != path.IsClosed )
						{
							return null;
						}
						state = path.IsClosed;
					}
				}
				else
				{
					foreach( var path in _BakedCurvePaths ?? Enumerable
						.Empty<Boolean2DTool.SerializedPath>() )
					{
						if( !HasBakedClosurePath( path ) )
						{
							continue;
						}
						if( state.HasValue && state.Value != path.IsClosed )
						{
							return null;
						}
						state = path.IsClosed;
					}
				}
				return state;
			}
		}

		/// <summary>
		/// True when some path has ends within 1e-7 but is open, or its closure is not a single
		/// removable closing row, so opening it would leave the outline geometrically closed. For
		/// compact data the removable case is a last vertex exactly equal to the first while the
		/// vertex before it lies away from the start. For example, closed [0,0, 4,0, 4,4, 0,0] is
		/// removable, but the same coordinates marked open return true.
		/// </summary>
		public bool KeepsClosedGeometryWhenOpened
		{
			get
			{
				const double t = 1e-7;
				if( UsesCompactPolylinePaths )
				{
					foreach( var path in _CompactPolylinePaths )
					{
						if( !HasCompactClosurePath( path ) )
						{
							continue;
						}
						var c = path.Coordinates;
						bool sameRaw =
							c.Length >= 6 &&
							SameRawAnchor( c[0], c[1], c[c.Length - 2], c[c.Length - 1] ) &&
							!Connected( c[0], c[1], c[c.Length - 4], c[c.Length - 3], t );
						if( Connected( c[0], c[1], c[c.Length - 2], c[c.Length - 1], t ) &&
							( !path.IsClosed || !sameRaw ) )
						{
							return true;
						}
					}
				}
				else
				{
					foreach( var path in _BakedCurvePaths ?? Enumerable
						.Empty<Boolean2DTool.SerializedPath>() )
					{
						if( !HasBakedClosurePath( path ) )
						{
							continue;
						}
						var first = path.Segments[ 0 ];
						var last = path.Segments[ path.Segments.Count - 1 ];
						if( first == null || last == null ||
							!Connected(
								first.StartX,
								first.StartY,
								last.EndX,
								last.EndY,
								t ) )
						{
							continue;
						}

						// For baked data the removable case is a last segment that starts where
						// the penultimate one ends, while the penultimate end is away from the
						// first start; the earlier check already required the last end to meet the
						// first start.
						bool sameRaw = false;
						if( path.Segments.Count >= 2 &&
							path.Segments[ path.Segments.Count - 2 ] is { } penultimate )
						{
							sameRaw =
								Connected(
									penultimate.EndX,
									penultimate.EndY,
									last.StartX,
									last.StartY,
									t ) &&
								!Connected(
									penultimate.EndX,
									penultimate.EndY,
									first.StartX,
									first.StartY,
									t );
						}
						if( !path.IsClosed || !sameRaw )
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Computes the path state a closure change would produce without touching the curve. With
		/// two or more operands the ExecuteXor contour is baked first and becomes the new path set,
		/// archives start empty and operands will be dropped; otherwise clones of the current lists
		/// and archives are edited. Returns null when nothing changed and nothing was baked, so
		/// callers can treat that as a no-op.
		/// </summary>
		private PathClosureValues PrepareClosureValues( bool closed )
		{
			bool prepared = Operands.Count >= 2;
			List<Boolean2DTool.SerializedPath> baked;
			List<CompactPolylinePath> compact;
			List<PathClosingArchive> archives;
			bool changed = false;
			if( prepared )
			{
				if( !Boolean2DTool.ExecuteXor(
					Operands,
					GetOperandBRep,
					LinearDeflection,
					ScaleFactor,
					out var xor,
					msg => Messages.Error( "Path closure / current Boolean contour: " + msg ) ) )
				{
					throw new InvalidOperationException( "Could not prepare the current Boolean contour for path closure." );
				}
				baked = Boolean2DTool.SerializePaths( xor );
				compact = null;
			}
			else
			{
				baked = CloneBakedPaths( _BakedCurvePaths );
				compact = CloneCompactPaths( _CompactPolylinePaths );
			}
			archives = prepared
				? new List<PathClosingArchive>()
				: CloneClosingArchives( _PathClosingArchives ) ?? new List<PathClosingArchive>();

			// Compact paths are edited only when there is no baked data, matching the precedence
			// every reader uses.
			if( ( baked == null || baked.Count <= 0 ) && compact != null && compact.Count > 0 )
			{
				for( int index = 0; index < compact.Count; index++ )
				{
					changed |= ChangeCompactClosure(
						compact[ index ],
						index,
						closed,
						archives );
				}
			}
			else if( baked != null )
			{
				for( int index = 0; index < baked.Count; index++ )
				{
					changed |= ChangeBakedClosure( baked[ index ], index, closed, archives );
				}
			}
			if( !changed && !prepared )
			{
				return null;
			}

			// The rebuilt wires only check that the baked result can be built; the shape is
			// disposed at the end of the using scope.
			if( prepared )
			{
				using var validation = Boolean2DTool.RebuildAsWires(
					Boolean2DTool.DeserializePaths( baked ),
					true );
				if( validation == null )
				{
					throw new InvalidOperationException( "Could not rebuild the prepared Boolean contour after path closure." );
				}
			}
			// After baking the operand array is empty, which tells InstallClosureRaw to detach the
			// old operands.
			return new PathClosureValues(
				baked,
				compact,
				archives,
				prepared ? Array.Empty<IShapeOperand>() : Operands.ToArray(),
				_ScaleX,
				_ScaleY,
				_SkewAngle,
				_SkewAngleY );
		}

		/// <summary>
		/// Applies PrepareClosureValues directly rather than through a prepared edit. When operands
		/// are baked, the body's shape and data block are recorded for undo before the path state;
		/// afterwards each operand drops this curve as a dependent and the list is cleared. The
		/// lists are replaced as a whole, the model is marked unsaved and path events are
		/// published. ChildCount and the instance change are reported only when operands were
		/// removed.
		/// </summary>
		public void SetClosedPathState( bool closed )
		{
			bool prepared = Operands.Count >= 2;
			var values = PrepareClosureValues( closed );
			if( values == null )
			{
				return;
			}

			Model modelOwner = GetPathStateOwner();
			if( prepared && !IsDeserializing &&
				!CreationPreview.IsDetached( this ) &&
				modelOwner != null )
			{
				modelOwner.UndoHandler.AddPropertyChange( this.Body, nameof( Body.Shape ), null );
				modelOwner.UndoHandler.AddDataBlockChange( this.Body );
			}
			CapturePathStateUndo( modelOwner );

			_BakedCurvePaths = values.Baked;
			_CompactPolylinePaths = values.Compact;
			_PathClosingArchives = values.Archives;
			_BakedBoundsValid = false;

			if( prepared )
			{
				foreach( var operand in Operands )
				{
					operand?.RemoveDependent( this );
				}
				Operands.Clear();
			}

			modelOwner?.MarkAsUnsaved();
			PublishPathState();

			if( prepared )
			{
				RaiseGeometryPropertyChanged( nameof( this.ChildCount ) );
				modelOwner?.InstanceChanged( Body );
			}
		}

		/// <summary>
		/// A baked path takes part in closure only if it has at least one segment.
		/// </summary>
		private static bool HasBakedClosurePath( Boolean2DTool.SerializedPath path )
		{
			var segments = path?.Segments;
			return segments != null && segments.Count > 0;
		}

		/// <summary>
		/// A compact path needs at least two points and an even coordinate count: [0,0,1,1]
		/// qualifies, [0,0,1] does not.
		/// </summary>
		private static bool HasCompactClosurePath( CompactPolylinePath path )
		{
			var coordinates = path?.Coordinates;
			return coordinates != null &&
				coordinates.Length >= 4 &&
				( coordinates.Length & 1 ) == 0;
		}

		/// <summary>
		/// Both the per-axis test and the squared-distance test must pass, and any non-finite
		/// coordinate makes the points unconnected, so NaN ends never count as touching. With
		/// tolerance 1e-7, (0,0) and (8e-8,8e-8) pass each axis test, but their squared distance
		/// 1.28e-14 exceeds 1e-14, so they are not connected.
		/// </summary>
		private static bool Connected(
			double ax,
			double ay,
			double bx,
			double by,
			double tolerance )
		{
			return double.IsFinite( ax ) && double.IsFinite( ay ) &&
				   double.IsFinite( bx ) && double.IsFinite( by ) &&
				   Math.Abs( ax - bx ) <= tolerance &&
				   Math.Abs( ay - by ) <= tolerance &&
				   ( ax - bx ) * ( ax - bx ) + ( ay - by ) * ( ay - by ) <= tolerance * tolerance;
		}

		/// <summary>
		/// Exact equality, used where values must match as stored rather than within a tolerance.
		/// </summary>
		private static bool SameRawAnchor( double ax, double ay, double bx, double by )
		{
			return ax == bx && ay == by;
		}

		/// <summary>
		/// Edits one baked path in place and returns whether anything changed. Closing consumes any
		/// archive for this index. Its segment is appended back only if the path is still open,
		/// belongs to the same operand, has ends exactly equal to the recorded ones and has the
		/// fingerprint recorded when it was opened. A straight line is then added if the ends still
		/// do not meet. Opening removes a single closing row and archives it together with the
		/// fingerprint of the opened path.
		/// </summary>
		private static bool ChangeBakedClosure(
			Boolean2DTool.SerializedPath path,
			int index,
			bool closed,
			List<PathClosingArchive> archives )
		{
			if( !HasBakedClosurePath( path ) )
			{
				return false;
			}
			var first = path.Segments[ 0 ];
			var last = path.Segments[ path.Segments.Count - 1 ];
			if( first == null || last == null )
			{
				return false;
			}
			// Non-finite ends throw rather than producing a closing line to NaN.
			if( !double.IsFinite( first.StartX ) || !double.IsFinite( first.StartY ) ||
				!double.IsFinite( last.EndX ) || !double.IsFinite( last.EndY ) )
			{
				throw new InvalidOperationException( "Path closure requires finite first and last endpoints." );
			}
			var archive = archives.FirstOrDefault( a => a != null &&
				a.PathIndex == index && !a.IsCompact );
			bool changed = path.IsClosed != closed;
			if( closed )
			{
				if( archive != null )
				{
					bool restore =
						!path.IsClosed &&
						archive.OperandIndex == path.OperandIndex &&
						archive.ClosingSegment != null &&
						SameRawAnchor( first.StartX, first.StartY, archive.RawFirstStartX, archive.RawFirstStartY ) &&
						SameRawAnchor( last.EndX, last.EndY, archive.RawRemainingEndX, archive.RawRemainingEndY ) &&
						string.Equals( Fingerprint( path ), archive.OpenGeometryFingerprint, StringComparison.Ordinal );
					// Archives for this index are removed even when nothing is restored, because
					// they describe only the geometry as it was when it was opened.
					archives.RemoveAll( a => a != null && a.PathIndex == index );
					changed = true;
					if( restore )
					{
						path.Segments.Add( CloneSegment( archive.ClosingSegment ) );
					}
				}
				// After a restore this is the restored segment, so no extra line is added when
				// that segment already closes the path.
				var end = path.Segments[ path.Segments.Count - 1 ];
				if( !Connected( end.EndX, end.EndY, first.StartX, first.StartY, 1e-7 ) )
				{
					path.Segments.Add( new Boolean2DTool.SerializedSegment
					{
						Type = TELVIBEX.Core.Shapes.Boolean2DTool.CurveSegmentType.Line,
						StartX = end.EndX,
						StartY = end.EndY,
						EndX = first.StartX,
						EndY = first.StartY,
					} );
					changed = true;
				}
				path.IsClosed = true;
				return changed;
			}
			if( !path.IsClosed )
			{
				return false;
			}
			path.IsClosed = false;
			// A single-segment path only changes its flag; it has no separate closing row to
			// remove.
			if( path.Segments.Count < 2 )
			{
				return true;
			}
			var penultimate = path.Segments[ path.Segments.Count - 2 ];
			// Example: A (0,0)->(4,0), B (4,0)->(4,4), C (4,4)->(0,0). B ends where C starts, C
			// ends at A's start, and B's end is not at A's start, so C is the closing row and goes
			// to the archive.
			bool hasSingleClosingRow =
				penultimate != null &&
				Connected( penultimate.EndX, penultimate.EndY, last.StartX, last.StartY, 1e-7 ) &&
				Connected( last.EndX, last.EndY, first.StartX, first.StartY, 1e-7 ) &&
				!Connected( penultimate.EndX, penultimate.EndY, first.StartX, first.StartY, 1e-7 );
			if( !hasSingleClosingRow )
			{
				return true;
			}
			archives.RemoveAll( a => a != null && a.PathIndex == index );
			path.Segments.RemoveAt( path.Segments.Count - 1 );
			archives.Add( new PathClosingArchive
			{
				PathIndex = index,
				IsCompact = false,
				OperandIndex = path.OperandIndex,
				ClosingSegment = CloneSegment( last ),
				RawFirstStartX = first.StartX,
				RawFirstStartY = first.StartY,
				RawRemainingEndX = penultimate.EndX,
				RawRemainingEndY = penultimate.EndY,
				OpenGeometryFingerprint = Fingerprint( path ),
			} );
			return true;
		}

		/// <summary>
		/// Compact version of ChangeBakedClosure, where the closing row is a repeat of the first
		/// vertex at the end of the array. Closing restores the archived end point as an extra
		/// vertex under the same exact-match and fingerprint conditions, and also requires the
		/// archived segment to be a line. Otherwise no vertex is added, because the closed flag
		/// alone closes the polyline. Opening drops the repeat only when it equals the first vertex
		/// exactly and the vertex before it lies away from the start.
		/// </summary>
		private static bool ChangeCompactClosure(
			CompactPolylinePath path,
			int index,
			bool closed,
			List<PathClosingArchive> archives )
		{
			if( !HasCompactClosurePath( path ) )
			{
				return false;
			}
			var c = path.Coordinates;
			if( !double.IsFinite( c[0] ) || !double.IsFinite( c[1] ) ||
				!double.IsFinite( c[c.Length - 2] ) || !double.IsFinite( c[c.Length - 1] ) )
			{
				throw new InvalidOperationException( "Compact path closure requires finite first and last endpoints." );
			}
			var archive = archives.FirstOrDefault( item =>
				item != null && item.PathIndex == index && item.IsCompact );
			bool changed = path.IsClosed != closed;
			if( closed )
			{
				if( archive != null )
				{
					bool restore =
						!path.IsClosed &&
						archive.OperandIndex == path.OperandIndex &&
						archive.ClosingSegment?.Type == Boolean2DTool.CurveSegmentType.Line &&
						SameRawAnchor( c[0], c[1], archive.RawFirstStartX, archive.RawFirstStartY ) &&
						SameRawAnchor( c[c.Length - 2], c[c.Length - 1], archive.RawRemainingEndX, archive.RawRemainingEndY ) &&
						string.Equals( Fingerprint( path ), archive.OpenGeometryFingerprint, StringComparison.Ordinal );
					archives.RemoveAll( item => item != null && item.PathIndex == index );
					changed = true;
					if( restore )
					{
						var restored = new double[ c.Length + 2 ];
						Array.Copy( c, restored, c.Length );
						restored[ restored.Length - 2 ] = archive.ClosingSegment.EndX;
						restored[ restored.Length - 1 ] = archive.ClosingSegment.EndY;
						path.Coordinates = restored;
					}
				}
				path.IsClosed = true;
				return changed;
			}
			if( !path.IsClosed )
			{
				return false;
			}
			path.IsClosed = false;
			// Example: [0,0, 4,0, 4,4, 0,0] becomes [0,0, 4,0, 4,4], with an archived line from
			// (4,4) to (0,0). The fingerprint is taken after the shorter array is installed, so it
			// matches what a later close will see.
			if( c.Length >= 6 &&
				SameRawAnchor( c[0], c[1], c[c.Length - 2], c[c.Length - 1] ) &&
				!Connected( c[0], c[1], c[c.Length - 4], c[c.Length - 3], 1e-7 ) )
			{
				archives.RemoveAll( item => item != null && item.PathIndex == index );
				var closing = new Boolean2DTool.SerializedSegment
				{
					Type = Boolean2DTool.CurveSegmentType.Line,
					StartX = c[ c.Length - 4 ],
					StartY = c[ c.Length - 3 ],
					EndX = c[ c.Length - 2 ],
					EndY = c[ c.Length - 1 ],
				};
				var open = new double[ c.Length - 2 ];
				Array.Copy( c, open, open.Length );
				path.Coordinates = open;
				archives.Add( new PathClosingArchive
				{
					PathIndex = index,
					IsCompact = true,
					OperandIndex = path.OperandIndex,
					ClosingSegment = closing,
					RawFirstStartX = c[0],
					RawFirstStartY = c[1],
					RawRemainingEndX = c[c.Length - 4],
					RawRemainingEndY = c[c.Length - 3],
					OpenGeometryFingerprint = Fingerprint( path ),
				} );
			}
			return true;
		}

		/// <summary>
		/// Returns the model only when body and curve are registered in it consistently. The
		/// curve's owner document must be that model, the model must contain the body, and both
		/// guids must resolve to these exact instances. Anything else, such as a detached or cloned
		/// curve, gives null, and callers then skip undo and model notifications.
		/// </summary>
		private Model GetPathStateOwner()
		{
			var body = this.Body;
			var model = body?.Model;
			if( model == null ||
				!ReferenceEquals( this.OwnerDocument, model ) ||
				!model.Contains( body ) ||
				!ReferenceEquals( model.FindInstance( body.Guid ), body ) ||
				!ReferenceEquals( model.FindInstance( this.Guid ), this ) )
			{
				return null;
			}
			return model;
		}

		/// <summary>
		/// 在当前 _BakedCurvePaths / _CompactPolylinePaths 被改之前备份。
		/// 读档期间不产生新的 undo 条目。
		/// </summary>
		private void CapturePathStateUndo( Model owner = null )
		{
			if( this.IsDeserializing || CreationPreview.IsDetached( this ) )
			{
				return;
			}

			// A caller that has already resolved the owner passes it in. All three lists are
			// deep-cloned, so later in-place edits cannot alter the recorded undo values.
			owner ??= GetPathStateOwner();
			if( owner == null )
			{
				return;
			}

			var baked = CloneBakedPaths( _BakedCurvePaths );
			var compact = CloneCompactPaths( _CompactPolylinePaths );
			var archives = CloneClosingArchives(_PathClosingArchives);
			owner.UndoHandler.AddPropertyChange( this, nameof( this.BakedCurvePaths ), baked );
			owner.UndoHandler.AddPropertyChange( this, nameof( this.CompactPolylinePaths ), compact );
			owner.UndoHandler.AddPropertyChange( this, nameof( this.PathClosingArchives ), archives );
		}

		/// <summary>
		/// Always drops the cached base bounds, then stops during deserialization, and during
		/// replay unless OnAfterUndo passes replayComplete. A detached creation preview gets
		/// runtime invalidation and runtime events only; an attached curve gets a full Invalidate
		/// and geometry events.
		/// </summary>
		private void PublishPathState( bool replayComplete = false )
		{
			_BakedBoundsValid = false;
			if( this.IsDeserializing || ( !replayComplete && IsPathStateReplay ) )
			{
				return;
			}
			if( CreationPreview.IsDetached( this ) )
			{
				this.InvalidateRuntime();
				RaiseRuntimePropertyChanged( nameof( this.BakedCurvePaths ) );
				RaiseRuntimePropertyChanged( nameof( this.CompactPolylinePaths ) );
				RaiseRuntimePropertyChanged( nameof( this.ClosedPathState ) );
				RaiseRuntimePropertyChanged( nameof( this.KeepsClosedGeometryWhenOpened ) );
				return;
			}
			Invalidate();
			RaiseGeometryPropertyChanged( nameof( this.BakedCurvePaths ) );
			RaiseGeometryPropertyChanged( nameof( this.CompactPolylinePaths ) );
			RaiseGeometryPropertyChanged( nameof( this.ClosedPathState ) );
			RaiseGeometryPropertyChanged( nameof( this.KeepsClosedGeometryWhenOpened ) );
		}

		/// <summary>
		/// The flag keeps IsPathStateReplay true while the undo handler assigns path properties, so
		/// each setter skips clearing archives and publishing; OnAfterUndo clears it and publishes
		/// once.
		/// </summary>
		public override void OnBeforeUndo()
		{
			_RestoringPathState = true;
			base.OnBeforeUndo();
		}

		public override void OnAfterUndo()
		{
			_RestoringPathState = false;
			base.OnAfterUndo();
			PublishPathState( replayComplete: true );
		}

		/// <summary>
		/// Shared by the BakedCurvePaths setter and MakeInternal. A user write records undo first
		/// and clears closing archives, because they refer to the old geometry. MakeInternal passes
		/// recordUndo false, so caching the combined contour neither records undo nor clears
		/// archives. Returns false for the same reference, so the caller skips publishing.
		/// </summary>
		private bool AssignBakedPathValue(
			List<Boolean2DTool.SerializedPath> value,
			bool recordUndo )
		{
			if( ReferenceEquals( _BakedCurvePaths, value ) )
			{
				return false;
			}
			if( recordUndo )
			{
				CapturePathStateUndo();
			}
			_BakedCurvePaths = value;
			if( recordUndo && !IsPathStateReplay )
			{
				_PathClosingArchives = new List<PathClosingArchive>();
			}
			_BakedBoundsValid = false;
			if( recordUndo && !IsPathStateReplay )
			{
				GetPathStateOwner()?.MarkAsUnsaved();
			}
			return true;
		}

		/// <summary>
		/// Same rules as AssignBakedPathValue, applied to the compact list.
		/// </summary>
		private bool AssignCompactPathValue(
			List<CompactPolylinePath> value,
			bool recordUndo )
		{
			if( ReferenceEquals( _CompactPolylinePaths, value ) )
			{
				return false;
			}
			if( recordUndo )
			{
				CapturePathStateUndo();
			}
			_CompactPolylinePaths = value;
			if( recordUndo && !IsPathStateReplay )
			{
				_PathClosingArchives = new List<PathClosingArchive>();
			}
			_BakedBoundsValid = false;
			if( recordUndo && !IsPathStateReplay )
			{
				GetPathStateOwner()?.MarkAsUnsaved();
			}
			return true;
		}

		/// <summary>
		/// Replaces both lists and discards every closing archive in one undo-recorded step;
		/// SetCompactPolylinePaths passes baked null so compact data becomes authoritative.
		/// </summary>
		private void ReplacePathGeometry(
			List<Boolean2DTool.SerializedPath> baked,
			List<CompactPolylinePath> compact )
		{
			var owner = GetPathStateOwner();
			CapturePathStateUndo( owner );
			_BakedCurvePaths = baked;
			_CompactPolylinePaths = compact;
			_PathClosingArchives = new List<PathClosingArchive>();
			_BakedBoundsValid = false;
			owner?.MarkAsUnsaved();
			PublishPathState();
		}

		/// <summary>
		/// Decides whether SetCurvePaths would be a no-op, comparing with exact equality. Baked
		/// data must match path by path and field by field. Compact paths are compared in the order
		/// BuildCompactCurvePaths produces them: paths without segments are skipped and a closed
		/// path's repeated final vertex is dropped. Zero-length edges (squared length up to 1e-24)
		/// are skipped, and each remaining edge must be a plain line with identical end points.
		/// </summary>
		private bool CanonicalPathsUnchanged( List<Boolean2DTool.CurvePath> paths )
		{
			if( HasSerializedPathData )
			{
				if( paths.Count != _BakedCurvePaths.Count )
				{
					return false;
				}
				for( int pathIndex = 0; pathIndex < paths.Count; pathIndex++ )
				{
					var a = paths[ pathIndex ];
					var b = _BakedCurvePaths[ pathIndex ];
					if( a == null || b == null ||
						a.IsClosed != b.IsClosed ||
						a.OperandIndex != b.OperandIndex ||
						a.Segments == null ||
						b.Segments == null ||
						a.Segments.Count != b.Segments.Count )
					{
						return false;
					}
					for( int segmentIndex = 0; segmentIndex < a.Segments.Count; segmentIndex++ )
					{
						if( !CanonicalSegmentUnchanged(
							a.Segments[ segmentIndex ],
							b.Segments[ segmentIndex ] ) )
						{
							return false;
						}
					}
				}
				return true;
			}

			// With no stored data, only an empty input counts as unchanged.
			if( !UsesCompactPolylinePaths )
			{
				return paths.Count == 0;
			}

			int compactIndex = 0;
			foreach( var compact in _CompactPolylinePaths )
			{
				if( !HasCompactClosurePath( compact ) || GetCompactSegmentCount( compact ) <= 0 )
				{
					continue;
				}
				if( compactIndex >= paths.Count )
				{
					return false;
				}
				var restored = paths[ compactIndex++ ];
				if( restored == null ||
					restored.IsClosed != compact.IsClosed ||
					restored.OperandIndex != compact.OperandIndex ||
					restored.Segments == null )
				{
					return false;
				}
				var coordinates = compact.Coordinates;
				int vertexCount = coordinates.Length / 2;
				if( compact.IsClosed &&
					SameRawAnchor(
						coordinates[ 0 ],
						coordinates[ 1 ],
						coordinates[ vertexCount * 2 - 2 ],
						coordinates[ vertexCount * 2 - 1 ] ) )
				{
					vertexCount--;
				}
				int restoredIndex = 0;
				// Example: closed [0,0, 4,0, 4,4, 0,0] has three distinct vertices and three
				// edges, the last one wrapping from (4,4) back to (0,0) through the modulo.
				int edgeCount = compact.IsClosed ? vertexCount : vertexCount - 1;
				for( int edge = 0; edge < edgeCount; edge++ )
				{
					int next = ( edge + 1 ) % vertexCount;
					double ax = coordinates[ edge * 2 ];
					double ay = coordinates[ edge * 2 + 1 ];
					double bx = coordinates[ next * 2 ];
					double by = coordinates[ next * 2 + 1 ];
					double dx = bx - ax;
					double dy = by - ay;
					if( dx * dx + dy * dy <= 1e-24 )
					{
						continue;
					}
					if( restoredIndex >= restored.Segments.Count )
					{
						return false;
					}
					var segment = restored.Segments[ restoredIndex++ ];
					if( !( segment is Boolean2DTool.LineSegment ) ||
						segment.IsSmooth ||
						segment.IsSymmetric ||
						!SameRawAnchor( segment.StartPoint.X, segment.StartPoint.Y, ax, ay ) ||
						!SameRawAnchor( segment.EndPoint.X, segment.EndPoint.Y, bx, by ) )
					{
						return false;
					}
				}
				if( restoredIndex != restored.Segments.Count )
				{
					return false;
				}
			}
			return compactIndex == paths.Count;
		}

		/// <summary>
		/// Compares a live segment with a serialized one exactly, field by field for its kind;
		/// segment kinds not listed count as changed.
		/// </summary>
		private static bool CanonicalSegmentUnchanged(
			Boolean2DTool.CurveSegment a,
			Boolean2DTool.SerializedSegment b )
		{
			if( a == null || b == null ||
				a.Type != b.Type ||
				a.IsSmooth != b.IsSmooth ||
				a.IsSymmetric != b.IsSymmetric ||
				!SameRawAnchor( a.StartPoint.X, a.StartPoint.Y, b.StartX, b.StartY ) ||
				!SameRawAnchor( a.EndPoint.X, a.EndPoint.Y, b.EndX, b.EndY ) )
			{
				return false;
			}

			switch( a )
			{
				case Boolean2DTool.LineSegment:
					return true;
				case Boolean2DTool.ArcSegment arc:
					return SameRawAnchor( arc.Center.X, arc.Center.Y, b.CenterX, b.CenterY ) &&
						arc.Radius == b.Radius &&
						arc.StartAngle == b.StartAngle &&
						arc.EndAngle == b.EndAngle &&
						arc.IsCounterClockwise == b.IsCounterClockwise;
				case Boolean2DTool.Bezier2Segment quadratic:
					return SameRawAnchor( quadratic.ControlPoint.X, quadratic.ControlPoint.Y, b.CP1X, b.CP1Y );
				case Boolean2DTool.Bezier3Segment cubic:
					return SameRawAnchor( cubic.ControlPoint1.X, cubic.ControlPoint1.Y, b.CP1X, b.CP1Y ) &&
						SameRawAnchor( cubic.ControlPoint2.X, cubic.ControlPoint2.Y, b.CP2X, b.CP2Y );
				case Boolean2DTool.BSplineSegment spline:
					// Poles are read in pairs, so when the X and Y lists differ in length only the
					// shorter count is used, and the spline must have exactly that many control
					// points.
					int poleCount = Math.Min(
						b.ControlPointsX?.Count ?? 0,
						b.ControlPointsY?.Count ?? 0 );
					if( spline.Degree != b.Degree ||
						spline.ControlPoints?.Count != poleCount ||
						!CanonicalListUnchanged( spline.Knots, b.Knots ) ||
						!CanonicalListUnchanged( spline.Multiplicities, b.Multiplicities ) ||
						!CanonicalListUnchanged( spline.Weights, b.Weights ) )
					{
						return false;
					}
					for( int index = 0; index < poleCount; index++ )
					{
						if( !SameRawAnchor(
							spline.ControlPoints[ index ].X,
							spline.ControlPoints[ index ].Y,
							b.ControlPointsX[ index ],
							b.ControlPointsY[ index ] ) )
						{
							return false;
						}
					}
					return true;
			}
			return false;
		}

		/// <summary>
		/// Null and empty lists count as equal; otherwise count, order and values must all match.
		/// </summary>
		private static bool CanonicalListUnchanged<T>( List<T> a, List<T> b )
		{
			return ( a?.Count ?? 0 ) == ( b?.Count ?? 0 ) &&
				( a == null || a.Count == 0 || a.SequenceEqual( b ) );
		}

		/// <summary>
		/// Deep-copies down to segment level, so undo snapshots and prepared values share no
		/// mutable objects with the live state; null entries stay null.
		/// </summary>
		private static List<Boolean2DTool.SerializedPath> CloneBakedPaths(
			List<Boolean2DTool.SerializedPath> paths )
		{
			if( paths == null )
			{
				return null;
			}
			return paths.Select(
				p => p == null ? null : new Boolean2DTool.SerializedPath
				{
					IsClosed = p.IsClosed,
					OperandIndex = p.OperandIndex,
					Segments = p.Segments?.Select( CloneSegment ).ToList(),
				} ).ToList();
		}

		/// <summary>
		/// Coordinate arrays are cloned, so an in-place edit of one copy never shows in the other.
		/// </summary>
		private static List<CompactPolylinePath> CloneCompactPaths(
			List<CompactPolylinePath> paths )
		{
			if( paths == null )
			{
				return null;
			}
			return paths.Select(
				p => p == null ? null : new CompactPolylinePath
				{
					IsClosed = p.IsClosed,
					OperandIndex = p.OperandIndex,
					Coordinates = p.Coordinates == null ? null : (double[])p.Coordinates.Clone(),
				} ).ToList();
		}
		private static List<PathClosingArchive> CloneClosingArchives(
			List<PathClosingArchive> archives )
		{
			return archives?.Select( a => a == null ? null : new PathClosingArchive
			{
				PathIndex = a.PathIndex,
				IsCompact = a.IsCompact,
				OperandIndex = a.OperandIndex,
				ClosingSegment = CloneSegment( a.ClosingSegment ),
				OpenGeometryFingerprint = a.OpenGeometryFingerprint,
				RawFirstStartX = a.RawFirstStartX,
				RawFirstStartY = a.RawFirstStartY,
				RawRemainingEndX = a.RawRemainingEndX,
				RawRemainingEndY = a.RawRemainingEndY,
			} ).ToList();
		}
		/// <summary>
		/// New list with the same elements; the segment fields that use it hold numbers, so this is
		/// enough for an independent copy.
		/// </summary>
		private static List<T> CloneList<T>( List<T> source )
		{
			return source == null ? null : new( source );
		}

		private static Boolean2DTool.SerializedSegment CloneSegment(
			Boolean2DTool.SerializedSegment s )
		{
			return s == null ? null : new Boolean2DTool.SerializedSegment
			{
				Type = s.Type,
				StartX = s.StartX,
				StartY = s.StartY,
				EndX = s.EndX,
				EndY = s.EndY,
				CenterX = s.CenterX,
				CenterY = s.CenterY,
				Radius = s.Radius,
				StartAngle = s.StartAngle,
				EndAngle = s.EndAngle,
				IsCounterClockwise = s.IsCounterClockwise,
				CP1X = s.CP1X,
				CP1Y = s.CP1Y,
				CP2X = s.CP2X,
				CP2Y = s.CP2Y,
				ControlPointsX = CloneList( s.ControlPointsX ),
				ControlPointsY = CloneList( s.ControlPointsY ),
				Knots = CloneList( s.Knots ),
				Multiplicities = CloneList( s.Multiplicities ),
				Weights = CloneList( s.Weights ),
				Degree = s.Degree,
				IsSmooth = s.IsSmooth,
				IsSymmetric = s.IsSymmetric,
			};
		}

		/// <summary>
		/// Hex SHA-256 of the path content. The leading tag (1 here, 2 for compact paths) keeps
		/// baked and compact encodings distinct. Counts are written before items, with -1 for null,
		/// so a null list and an empty list hash differently.
		/// </summary>
		private static string Fingerprint( Boolean2DTool.SerializedPath path )
		{
			using var hash = new PathFingerprint();
			hash.Int( 1 ); hash.Bool( path.IsClosed ); hash.Int( path.OperandIndex );
			hash.Int( path.Segments?.Count ?? -1 );
			if( path.Segments != null )
				foreach( var segment in path.Segments )
				{
					hash.Segment( segment );
				}
			return hash.Finish();
		}

		private static string Fingerprint( CompactPolylinePath path )
		{
			using var hash = new PathFingerprint();
			hash.Int( 2 ); hash.Bool( path.IsClosed ); hash.Int( path.OperandIndex );
			hash.Doubles( path.Coordinates ); return hash.Finish();
		}

		/// <summary>
		/// Writes every value in a fixed little-endian layout, so the hash does not depend on
		/// machine byte order.
		/// </summary>
		private sealed class PathFingerprint : IDisposable
		{
			private readonly IncrementalHash _Hash = IncrementalHash.CreateHash( HashAlgorithmName.SHA256 );
			public void Int( int value ) { Span<byte> b = stackalloc byte[ 4 ]; BinaryPrimitives.WriteInt32LittleEndian( b, value ); _Hash.AppendData( b ); }
			/// <summary>
			/// value == 0 turns -0.0 into +0.0, so the two zeros hash the same while every other
			/// bit pattern, NaN included, is kept as is.
			/// </summary>
			public void Double( double value ) { Span<byte> b = stackalloc byte[ 8 ]; BinaryPrimitives.WriteInt64LittleEndian( b, BitConverter.DoubleToInt64Bits( value == 0 ? 0 : value ) ); _Hash.AppendData( b ); }
			public void Bool( bool value ) => Int( value ? 1 : 0 );
			public void Doubles( IReadOnlyList<double> values ) { Int( values?.Count ?? -1 ); if( values != null ) foreach( var v in values ) Double( v ); }
			public void Ints( IReadOnlyList<int> values ) { Int( values?.Count ?? -1 ); if( values != null ) foreach( var v in values ) Int( v ); }
			/// <summary>
			/// A leading flag separates a null segment from one with default values; every field is
			/// hashed whatever the segment type.
			/// </summary>
			public void Segment( Boolean2DTool.SerializedSegment s )
			{
				Bool( s != null ); if( s == null ) return;
				Int( (int)s.Type ); Double( s.StartX ); Double( s.StartY ); Double( s.EndX ); Double( s.EndY ); Double( s.CenterX ); Double( s.CenterY );
				Double( s.Radius ); Double( s.StartAngle ); Double( s.EndAngle ); Bool( s.IsCounterClockwise ); Double( s.CP1X ); Double( s.CP1Y ); Double( s.CP2X ); Double( s.CP2Y );
				Doubles( s.ControlPointsX ); Doubles( s.ControlPointsY ); Doubles( s.Knots ); Ints( s.Multiplicities ); Doubles( s.Weights ); Int( s.Degree ); Bool( s.IsSmooth ); Bool( s.IsSymmetric );
			}
			public string Finish() => Convert.ToHexString( _Hash.GetHashAndReset() );
			public void Dispose() => _Hash.Dispose();
		}

		/// <summary>
		/// Full snapshot of what a closure, resize or affine edit can change: the three path-state
		/// lists, the operand list and the four affine values.
		/// </summary>
		private sealed record PathClosureValues(
			List<Boolean2DTool.SerializedPath> Baked,
			List<CompactPolylinePath> Compact,
			List<PathClosingArchive> Archives,
			IShapeOperand[] Operands,
			double ScaleX,
			double ScaleY,
			double SkewX,
			double SkewY )
		{
			/// <summary>
			/// Deep-copies the lists; the operand array is new but refers to the same operand
			/// objects.
			/// </summary>
			internal PathClosureValues Copy()
			{
				return new PathClosureValues(
					CloneBakedPaths( Baked ),
					CloneCompactPaths( Compact ),
					CloneClosingArchives( Archives ),
					Operands.ToArray(),
					ScaleX,
					ScaleY,
					SkewX,
					SkewY );
			}
		}

		/// <summary>
		/// One prepared closure, resize or affine edit for an outer transaction. It keeps copies of
		/// the before and after states and checks that the curve still equals the before state. It
		/// installs a fresh copy of the after state, can roll back to the state read at validation,
		/// and queues its notifications on publish.
		/// </summary>
		private sealed class PreparedPathClosure : PreparedObjectEditPart
		{
			private readonly PathCurve _Curve; private readonly PathClosureValues _Before; private readonly PathClosureValues _After;
			private PathClosureValues _Original;
			private PathClosureValues _Install;
			private readonly bool _History;
			/// <summary>
			/// Operand geometry captured at preparation when there are at least two operands, so
			/// ValidateBeforeInstall can detect source contours that changed in the meantime.
			/// </summary>
			private readonly OCCTShape[] _OperandGeometry;
			internal override Model Owner { get; }
			internal override string TargetKey => _Curve.Guid + "/closure";
			/// <summary>
			/// A no-op when before and after match in list fingerprints, affine values and operand
			/// identity.
			/// </summary>
			internal override bool IsNoOp => SameClosureValues( _Before, _After );
			internal override IEnumerable<Shape> AffectedShapes { get { yield return _Curve; } }
			/// <summary>
			/// A part built from history reports no changed geometry shapes.
			/// </summary>
			internal override IEnumerable<Shape> ChangedGeometryShapes
			{ get { if( !_History && !IsNoOp ) yield return _Curve; } }
			internal PreparedPathClosure( Model owner, PathCurve curve, PathClosureValues before, PathClosureValues after, bool history = false )
			{
				// _Original starts as the given before state and is replaced by a fresh read in
				// ValidateBeforeInstall.
				Owner = owner; _Curve = curve; _Original = before; _Before = before.Copy(); _After = after.Copy(); _History = history;
				_OperandGeometry = before.Operands.Length < 2 ? Array.Empty<OCCTShape>() :
					Enumerable.Range( 0, before.Operands.Length ).Select( curve.GetOperandBRep ).ToArray();
				// Reserves room in the curve's operand list for the larger of the before and after
				// operand counts.
				curve.Operands.EnsureCapacity( Math.Max( before.Operands.Length, after.Operands.Length ) );
			}
			/// <summary>
			/// Throws if the curve now belongs to another document, if its path state or transform
			/// differs from the captured before state, or if any operand BRep is no longer IsEqual
			/// to the captured one. The live state is then read again for rollback. The after state
			/// is copied for install, so the stored after values stay untouched for later
			/// comparisons.
			/// </summary>
			internal override void ValidateBeforeInstall()
			{
				if( _Curve.GetPathStateOwner() != Owner || !SameClosureValues( _Before, _Curve.ReadClosureValues() ) )
					throw new InvalidOperationException( "The prepared curve changed before application." );
				for( int i = 0; i < _OperandGeometry.Length; i++ )
				{
					var current = _Curve.GetOperandBRep( i ); var original = _OperandGeometry[ i ];
					if( current == null ? original != null : original == null || !current.IsEqual( original ) )
						throw new InvalidOperationException( "A source contour changed before the prepared closure was applied." );
				}
				_Original = _Curve.ReadClosureValues();
				if( !IsNoOp ) _Install = _After.Copy();
			}
			/// <summary>
			/// Bounds of the after state under an extra map, for this curve only. With two or more
			/// operands in the after state, the contour is recomputed with ExecuteXor. The map's
			/// linear part is multiplied by the curve's scale and shear matrix, and the product
			/// goes in the same M11, M22, M12, M21 order that TryGetAffineGeometryBounds uses; the
			/// map's translation is not used here.
			/// </summary>
			internal override bool TryGetPreparedArrayBounds(
				Shape source,
				Affine2D map,
				out DisplayBounds2D bounds )
			{
				bounds = DisplayBounds2D.Empty;
				if( source != _Curve )
				{
					return false;
				}
				var baked = _After.Baked;
				var compact = _After.Compact;
				if( _After.Operands.Length >= 2 )
				{
					if( !Boolean2DTool.ExecuteXor(
						_After.Operands,
						_Curve.GetOperandBRep,
						LinearDeflection,
						ScaleFactor,
						out var xor,
						msg => Messages.Error( "Prepared array unit: " + msg ) ) )
					{
						throw new InvalidOperationException( "The prepared Boolean array unit is unavailable." );
					}
					baked = Boolean2DTool.SerializePaths( xor );
					compact = null;
				}
				double scaleX = _After.ScaleX;
				double scaleY = _After.ScaleY;
				// Skew angles are in degrees; for example 45 gives a shear of tan(45°) = 1.
				double shearX = Math.Tan( _After.SkewX * Math.PI / 180 );
				double shearY = Math.Tan( _After.SkewY * Math.PI / 180 );
				if( !CurveGeometryBounds.TryPaths(
					baked,
					compact,
					map.M11 * scaleX + map.M12 * shearY,
					map.M21 * shearX + map.M22 * scaleY,
					map.M11 * shearX + map.M12 * scaleY,
					map.M21 * scaleX + map.M22 * shearY,
					out bounds ) )
				{
					throw new InvalidOperationException( "The prepared path array-unit bounds are unavailable." );
				}
				return true;
			}
			/// <summary>
			/// The undo state holds a copy of the before values keyed by the curve guid, so it can
			/// be prepared again against a later model.
			/// </summary>
			internal override ObjectEditState CaptureUndoState() => new PathClosureState( _Curve.Guid, _Before.Copy() );
			/// <summary>
			/// Installs the after state into a cloned model. Each operand is swapped for the
			/// clone's entity with the same guid: shapes directly, body operands by body and,
			/// unless the shape id is empty, by shape. An operand that cannot be mapped throws, so
			/// the clone never keeps a reference into the source model.
			/// </summary>
			internal override void ProjectToClone( Func<Guid, Entity> resolve )
			{
				var clone = resolve( _Curve.Guid ) as PathCurve; if( clone == null ) return;
				var values = _After.Copy();
				  clone.InstallClosureRaw(values with
				{
					Operands = values.Operands.Select<IShapeOperand, IShapeOperand>(operand =>
					{
						if (operand == null)
						{
							return null;
						}
						if (operand is Shape shape && resolve(shape.Guid) is Shape projected)
						{
							return projected;
						}
						if (operand is BodyShapeOperand binding &&
							binding.Body != null &&
							resolve(binding.Body.Guid) is Body projectedBody)
						{
							if (binding.ShapeId == Guid.Empty)
							{
								return new BodyShapeOperand(projectedBody, Guid.Empty);
							}
							if (resolve(binding.ShapeId) is Shape projectedShape)
							{
								return new BodyShapeOperand(projectedBody, projectedShape.Guid);
							}
						}
						throw new CylinderProjectionValidationException("A prepared curve operand could not be isolated.");
					}).ToArray()
				});
			}
			/// <summary>
			/// _Install is set only by ValidateBeforeInstall, and only when the part is not a
			/// no-op.
			/// </summary>
			internal override void InstallRaw() => _Curve.InstallClosureRaw( _Install );
			internal override void RollbackRaw() => _Curve.InstallClosureRaw( _Original );
			/// <summary>
			/// A change in operand identity counts as a topology change, and each affine value that
			/// differs raises its own property event, all queued through
			/// ObjectEditTransaction.Notify.
			/// </summary>
			internal override void Publish()
			{
				_Curve.PublishPreparedClosure(
					!_Before.Operands.SequenceEqual( _After.Operands, ReferenceEqualityComparer.Instance ) );
				if( !_Before.ScaleX.Equals( _After.ScaleX ) )
				{
					ObjectEditTransaction.Notify( () => _Curve.RaiseGeometryPropertyChanged( nameof( PathCurve.ScaleX ) ) );
				}
				if( !_Before.ScaleY.Equals( _After.ScaleY ) )
				{
					ObjectEditTransaction.Notify( () => _Curve.RaiseGeometryPropertyChanged( nameof( PathCurve.ScaleY ) ) );
				}
				if( !_Before.SkewX.Equals( _After.SkewX ) )
				{
					ObjectEditTransaction.Notify( () => _Curve.RaiseGeometryPropertyChanged( nameof( PathCurve.SkewAngle ) ) );
				}
				if( !_Before.SkewY.Equals( _After.SkewY ) )
				{
					ObjectEditTransaction.Notify( () => _Curve.RaiseGeometryPropertyChanged( nameof( PathCurve.SkewAngleY ) ) );
				}
			}
			/// <summary>
			/// Two parts are equivalent when they target the same curve and end in the same state,
			/// whatever their start states.
			/// </summary>
			internal override bool HasSameResult( PreparedObjectEditPart other )
				=> other is PreparedPathClosure p && ReferenceEquals( _Curve, p._Curve ) &&
					SameClosureValues( _After, p._After );
		}

		/// <summary>
		/// Stores a curve guid and values. Prepare resolves the curve and rebinds shape operands to
		/// same-guid instances in the given model, and body operands to the current body when it
		/// differs; it throws if the curve is gone. The result is a history part whose before state
		/// is the curve's live state.
		/// </summary>
		private sealed class PathClosureState : ObjectEditState
		{
			private readonly Guid _CurveId; private readonly PathClosureValues _Values;
			internal PathClosureState( Guid curve, PathClosureValues values ) { _CurveId = curve; _Values = values; }
			internal override PreparedObjectEditPart Prepare( Model owner )
			{
				if( owner.FindInstance( _CurveId ) is not PathCurve curve )
					throw new InvalidOperationException( "The curve history target is missing." );
				var values = _Values.Copy();
				for( int i = 0; i < values.Operands.Length; i++ )
				{
					if( values.Operands[ i ] is Shape shape && owner.FindInstance( shape.Guid ) is Shape prepared )
						values.Operands[ i ] = prepared;
					else if( values.Operands[ i ] is BodyShapeOperand binding &&
						owner.FindInstance( binding.Body.Guid ) is Body current && current != binding.Body )
						values.Operands[ i ] = new BodyShapeOperand( current, binding.ShapeId );
				}
				return new PreparedPathClosure( owner, curve, curve.ReadClosureValues(), values, true );
			}
		}

		/// <summary>
		/// Returns the live lists without copying; callers copy them when they need isolation.
		/// </summary>
		private PathClosureValues ReadClosureValues()
		{
			return new( _BakedCurvePaths, _CompactPolylinePaths, _PathClosingArchives, Operands.ToArray(),
				_ScaleX, _ScaleY, _SkewAngle, _SkewAngleY );
		}

		/// <summary>
		/// Throws unless the curve belongs to the given model; a null from PrepareClosureValues
		/// becomes an unchanged copy, so the part is a no-op.
		/// </summary>
		internal PreparedObjectEditPart PrepareClosureEdit( Model owner, bool closed )
		{
			if( GetPathStateOwner() != owner ) throw new InvalidOperationException( "The curve is not in the captured document." );
			var before = ReadClosureValues();
			var after = PrepareClosureValues( closed ) ?? before.Copy();
			return new PreparedPathClosure( owner, this, before, after );
		}

		/// <summary>
		/// Prepares a closure change and a resize as one part. Bounds evaluates a state with its
		/// own scale and shear, running ExecuteXor first while the state still has operands. The
		/// resize ratio comes from the bounds of the state after the closure change, because
		/// closing or opening can change the extents. Affine results that fail
		/// CanApplyVectorUnionAffine throw. The result also carries the bounds of the before state
		/// and of the final state.
		/// </summary>
		internal PreparedCurveGeometry PrepareGeometryEdit(
			Model owner,
			bool? closed = null,
			double? width = null,
			double? height = null )
		{
			PathClosureValues ForBounds( PathClosureValues state )
			{
				if( state.Operands.Length < 2 )
				{
					return state;
				}
				if( !Boolean2DTool.ExecuteXor(
					state.Operands,
					GetOperandBRep,
					LinearDeflection,
					ScaleFactor,
					out var xor,
					msg => Messages.Error( "Curve dimensions / current Boolean contour: " + msg ) ) )
				{
					throw new InvalidOperationException( "Could not prepare the current Boolean contour dimensions." );
				}
				return state with
				{
					Baked = Boolean2DTool.SerializePaths( xor ),
					Compact = null,
				};
			}
			DisplayBounds2D Bounds( PathClosureValues state )
			{
				var bounds = ForBounds( state );
				if( !CurveGeometryBounds.TryPaths(
					bounds.Baked,
					bounds.Compact,
					state.ScaleX,
					state.ScaleY,
					Math.Tan( state.SkewX * Math.PI / 180 ),
					Math.Tan( state.SkewY * Math.PI / 180 ),
					out var result ) )
				{
					throw new InvalidOperationException( "The curve does not have finite geometry bounds." );
				}
				return result;
			}
			if( GetPathStateOwner() != owner )
			{
				throw new InvalidOperationException( "The curve is not in the captured document." );
			}
			var before = ReadClosureValues();
			var after = closed.HasValue ? PrepareClosureValues( closed.Value ) ?? before.Copy() : before.Copy();
			var closedBounds = Bounds( before );
			var openBounds = Bounds( after );
			var unresized = after;
			after = ResizePathValues( after, openBounds, width, height );
			if( (!unresized.ScaleX.Equals(after.ScaleX) || !unresized.ScaleY.Equals(after.ScaleY) ||
				!unresized.SkewX.Equals(after.SkewX) || !unresized.SkewY.Equals(after.SkewY)) &&
				!this.CanApplyVectorUnionAffine(after.ScaleX, after.ScaleY, after.SkewX, after.SkewY) )
			{
				throw new InvalidOperationException( "The requested dimensions exceed the existing vector contour expansion policy." );
			}
			return new PreparedCurveGeometry(
				new PreparedPathClosure( owner, this, before, after ),
				closedBounds,
				Bounds( after ) );
		}
		/// <summary>
		/// Any non-finite value throws ArgumentOutOfRangeException, named after scaleX whichever
		/// value it was; path data is copied unchanged and only the affine values differ.
		/// </summary>
		internal PreparedObjectEditPart PrepareAffineEdit(Model owner, double scaleX, double scaleY, double skewX, double skewY)
		{
			if (this.GetPathStateOwner() != owner)
				throw new InvalidOperationException("The curve is not in the captured document.");
			if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) || !double.IsFinite(skewX) || !double.IsFinite(skewY))
				throw new ArgumentOutOfRangeException(nameof(scaleX));
			if (!this.CanApplyVectorUnionAffine(scaleX, scaleY, skewX, skewY))
				throw new InvalidOperationException("The requested transform exceeds the existing vector contour expansion policy.");
			var before = this.ReadClosureValues();
			var after = before.Copy() with { ScaleX = scaleX, ScaleY = scaleY, SkewX = skewX, SkewY = skewY };
			return new PreparedPathClosure(owner, this, before, after);
		}

		/// <summary>
		/// Updates derived placement caches after an exact state install/rollback.
		/// </summary>
		internal override (Action Apply, Action Rollback) PrepareObjectEditDerivedCaches()
		{
			// Rollback restores the exact cache snapshot taken here, so a rollback needs no rebuild.
			// Apply drops all caches because the installed geometry differs.
			var inherited = base.PrepareObjectEditDerivedCaches();
			bool valid = _BakedBoundsValid;
			var polyline = _DisplayPolylineCache;
			var polylineSignature = _DisplayPolylineCacheSignature;
			var bounds = _DisplayBoundsCache;
			var boundsSignature = _DisplayBoundsCacheSignature;
			var geometryBounds = _GeometryBoundsCache;
			var geometryBoundsSignature = _GeometryBoundsCacheSignature;
			return (
				Apply: () => { inherited.Apply?.Invoke(); _BakedBoundsValid = false; ClearManagedDisplayCaches(); },
				Rollback: () =>
				{
					inherited.Rollback?.Invoke();
					_BakedBoundsValid = valid;
					_DisplayPolylineCache = polyline;
					_DisplayPolylineCacheSignature = polylineSignature;
					_DisplayBoundsCache = bounds;
					_DisplayBoundsCacheSignature = boundsSignature;
					_GeometryBoundsCache = geometryBounds;
					_GeometryBoundsCacheSignature = geometryBoundsSignature;
				});
		}
		/// <summary>
		/// Multiplies the width and height ratios into the scales and stretches the skew angles to
		/// match. With preserveFlatAxes, an axis of zero extent keeps ratio 1, because scaling a
		/// zero extent cannot reach a nonzero target.
		/// </summary>
		private static PathClosureValues ResizePathValues( PathClosureValues after,
			DisplayBounds2D closedBounds, double? width, double? height, bool preserveFlatAxes = false)
		{
			double xRatio = preserveFlatAxes && closedBounds.Width == 0
				? 1
				: CurveGeometryBounds.ResizeRatio( width, closedBounds.Width, "width" );
			double yRatio = preserveFlatAxes && closedBounds.Height == 0
				? 1
				: CurveGeometryBounds.ResizeRatio( height, closedBounds.Height, "height" );
			if( xRatio != 1 || yRatio != 1 )
			{
				after = after with
				{
					ScaleX = after.ScaleX * xRatio,
					ScaleY = after.ScaleY * yRatio,
					SkewX = CurveGeometryBounds.StretchShearAngle(after.SkewX, xRatio),
					SkewY = CurveGeometryBounds.StretchShearAngle(after.SkewY, yRatio),
				};
			}
			return after;
		}
		/// <summary>
		/// Compares lists by fingerprint and the affine values with Equals, so NaN equals NaN;
		/// operands are compared by reference and in order.
		/// </summary>
		private static bool SameClosureValues( PathClosureValues a, PathClosureValues b )
		{
			return SameList( a.Baked, b.Baked, Fingerprint ) &&
				SameList( a.Compact, b.Compact, Fingerprint ) &&
				SameList( a.Archives, b.Archives, ArchiveFingerprint ) &&
				a.ScaleX.Equals( b.ScaleX ) && a.ScaleY.Equals( b.ScaleY ) &&
				a.SkewX.Equals( b.SkewX ) && a.SkewY.Equals( b.SkewY ) &&
				a.Operands.SequenceEqual( b.Operands, ReferenceEqualityComparer.Instance );
		}
		private static bool SameList<T>( List<T> a, List<T> b, Func<T,string> fingerprint ) where T:class
		{
			if( ReferenceEquals( a, b ) ) return true;
			if( a == null || b == null || a.Count != b.Count ) return false;
			for( int i=0;i<a.Count;i++)
			{
				if( a[i]==null ? b[i]!=null : b[i]==null || fingerprint(a[i])!=fingerprint(b[i]) )
					return false;
			}
			return true;
		}
		/// <summary>
		/// The stored open-geometry fingerprint is appended as text, so two archives match only
		/// when their recorded open geometry matched too.
		/// </summary>
		private static string ArchiveFingerprint( PathClosingArchive value )
		{
			using var hash = new PathFingerprint();
			hash.Int( value.PathIndex ); hash.Bool( value.IsCompact ); hash.Int( value.OperandIndex );
			hash.Segment( value.ClosingSegment );
			hash.Doubles( new[] { value.RawFirstStartX, value.RawFirstStartY, value.RawRemainingEndX, value.RawRemainingEndY } );
			return hash.Finish() + "/" + ( value.OpenGeometryFingerprint ?? "<null>" );
		}

		/// <summary>
		/// Writes the fields directly, with no undo, validation or events. The operand list and
		/// dependent links are rebuilt only when operand identities differ, so an unchanged list
		/// keeps its registrations.
		/// </summary>
		private void InstallClosureRaw(PathClosureValues state)
		{
			_BakedCurvePaths = state.Baked;
			_CompactPolylinePaths = state.Compact;
			_PathClosingArchives = state.Archives;
			_ScaleX = state.ScaleX;
			_ScaleY = state.ScaleY;
			_SkewAngle = state.SkewX;
			_SkewAngleY = state.SkewY;
			_BakedBoundsValid = false;

			if( !Operands.SequenceEqual( state.Operands, ReferenceEqualityComparer.Instance ) )
			{
				foreach( var operand in Operands )
				{
					operand?.RemoveDependent( this );
				}
				Operands.Clear();
				Operands.AddRange( state.Operands );
				foreach( var operand in Operands )
				{
					operand?.AddDependent( this );
				}
			}
		}

		/// <summary>
		/// Events are queued rather than raised, so listeners run when the transaction delivers its
		/// notifications.
		/// </summary>
		private void PublishPreparedClosure( bool topologyChanged )
		{
			ObjectEditTransaction.Notify( InvalidateRuntime );
			string[] properties =
			{
				nameof( BakedCurvePaths ),
				nameof( CompactPolylinePaths ),
				nameof( ClosedPathState ),
				nameof( KeepsClosedGeometryWhenOpened ),
			};
			foreach( string property in properties )
			{
				ObjectEditTransaction.Notify( () => RaiseGeometryPropertyChanged( property ) );
			}
			if( topologyChanged )
			{
				ObjectEditTransaction.Notify( () => RaiseGeometryPropertyChanged( nameof( ChildCount ) ) );
				ObjectEditTransaction.Notify( () => GetPathStateOwner()?.InstanceChanged( Body ) );
			}
		}
		#endregion

		public bool IsCreationPreview { get; private set; }

		/// <summary>
		/// Preview curves start with IsCreationPreview set; EndPreview clears it, and
		/// CompletePreview hands the curve to CreationPreview to finish in the given model.
		/// </summary>
		internal static PathCurve CreatePreview()
		{
			return new PathCurve( isCreationPreview: true );
		}

		void ICreationPreview.EndPreview()
		{
			IsCreationPreview = false;
		}

		internal Body CompletePreview( Model owner )
		{
			return CreationPreview.Complete( this, owner );
		}

		/// <summary>
		/// Affine property changes of a curve in a Model, outside a topology transfer, go to
		/// SaveGeometryUndo instead of the plain property undo; name initialization and detached
		/// previews record nothing.
		/// </summary>
		protected override void SaveUndo( [CallerMemberName] string propertyName = "", object value = null )
		{
			if( _InitializingName || CreationPreview.IsDetached( this ) )
			{
				return;
			}
			if( TopologyTransferOwner == null && OwnerDocument is Model && IsAffineProperty( propertyName ) )
			{
				SaveGeometryUndo( propertyName );
				return;
			}
			base.SaveUndo( propertyName, value );
		}

		/// <summary>
		/// Same routing for events; in the two suppressed cases only runtime events are raised.
		/// </summary>
		protected override void RaisePropertyChanged( [CallerMemberName] string propertyName = "" )
		{
			if( _InitializingName || CreationPreview.IsDetached( this ) )
			{
				RaiseRuntimePropertyChanged( propertyName );
				return;
			}
			if( TopologyTransferOwner == null && OwnerDocument is Model && IsAffineProperty( propertyName ) )
			{
				RaiseGeometryPropertyChanged( propertyName );
				return;
			}
			base.RaisePropertyChanged( propertyName );
		}

		private static bool IsAffineProperty( string name )
		{
			return name == nameof( ScaleX ) || name == nameof( ScaleY ) ||
				name == nameof( SkewAngle ) || name == nameof( SkewAngleY );
		}

		/// <summary>
		/// During replay the incoming value is written exactly, bypassing the MinScale clamp and
		/// the vector union check of the normal setter; the method returns true so the setter stops
		/// there. Outside replay it returns false and the setter proceeds.
		/// </summary>
		private bool RestoreAffineValue( ref double field, double value, string property )
		{
			if( !IsPathStateReplay )
			{
				return false;
			}
			if( !field.Equals( value ) )
			{
				SaveUndo( property );
				field = value;
				ClearManagedDisplayCaches();
				if( !IsDeserializing )
				{
					RaisePropertyChanged( property );
				}
			}
			return true;
		}

		#region 几何属性
		[SerializeMember]
		public TextParameters SourceTextParameters { get; set; }
		[SerializeMember]
		public bool IsCombinedObject { get; set; }

		/// <summary>
		/// 向量组合对象标记。
		/// </summary>
		[SerializeMember]
		public bool IsVectorUnionObject { get; set; }
		[SerializeMember]
		public int VectorUnionArchiveVersion { get; set; }
		[SerializeMember]
		public int VectorUnionSourceCount { get; set; }
		/// <summary>
		/// Null is stored as an empty array, so the getter never returns null.
		/// </summary>
		[SerializeMember]
		public byte[] VectorUnionSourceArchive
		{
			get => _VectorUnionSourceArchive ?? Array.Empty<byte>();
			set => _VectorUnionSourceArchive = value ?? Array.Empty<byte>();
		}
		private byte[] _VectorUnionSourceArchive = Array.Empty<byte>();

		/// <summary>
		/// All four archive fields must be set for the archive to count as present.
		/// </summary>
		public bool HasVectorUnionArchive =>
			this.IsVectorUnionObject &&
			this.VectorUnionArchiveVersion > 0 &&
			this.VectorUnionSourceCount > 0 &&
			this.VectorUnionSourceArchive.Length > 0;
		/// <summary>
		/// 屏幕预览开关。它不改变底层图形，只控制显示层是否使用自产预览折线。
		/// </summary>
		private bool _UseDisplayPreview = true;
		/// <summary>
		/// Invalidates and raises the event only on a real change; the underlying geometry is not
		/// touched.
		/// </summary>
		[SerializeMember]
		public bool UseDisplayPreview
		{
			get => _UseDisplayPreview;
			set
			{
				if( _UseDisplayPreview == value )
				{
					return;
				}
				_UseDisplayPreview = value;
				this.Invalidate();
				RaisePropertyChanged( nameof( UseDisplayPreview ) );
			}
		}

		/// <summary>
		/// 屏幕预览目标段数，仅影响预览显示。
		/// </summary>
		private int _DisplayPreviewSegmentLimit = 3000;
		[SerializeMember]
		public int DisplayPreviewSegmentLimit
		{
			get => _DisplayPreviewSegmentLimit;
			set
			{
				if( _DisplayPreviewSegmentLimit == value )
				{
					return;
				}
				_DisplayPreviewSegmentLimit = value;
				this.Invalidate();
				RaisePropertyChanged( nameof( DisplayPreviewSegmentLimit ) );
			}
		}

		/// <summary>
		/// Preview engages only when the segment count exceeds the effective limit; with the
		/// default 3000, a path of 2500 segments is drawn in full.
		/// </summary>
		public bool IsDisplayPreviewActive =>
			this.UseDisplayPreview &&
			this.HasPathData &&
			this.GetBakedSegmentCount() > this.EffectiveDisplayPreviewSegmentLimit;

		/// <summary>
		/// Non-positive limits fall back to 3000, and the result is clamped to 32..10000: 10
		/// becomes 32 and 50000 becomes 10000.
		/// </summary>
		private int EffectiveDisplayPreviewSegmentLimit
			=> Math.Clamp(
				DisplayPreviewSegmentLimit > 0 ? DisplayPreviewSegmentLimit : 3000,
				32,
				MaxManagedPreviewSegmentLimit );

		// 烘焙路径数据。写入路由到私有 _Set*：写前备份 undo，
		// 读档期间由 IsDeserializing 标志抑制。
		[SerializeMember]
		public List<Boolean2DTool.SerializedPath> BakedCurvePaths
		{
			get => _BakedCurvePaths;
			set
			{
				if( _SetBakedCurvePaths( value, recordUndo: true ) )
				{
					this.PublishPathState();
				}
			}
		}

		[SerializeMember]
		public List<CompactPolylinePath> CompactPolylinePaths
		{
			get => _CompactPolylinePaths;
			set
			{
				if( _SetCompactPolylinePaths( value, recordUndo: true ) )
				{
					this.PublishPathState();
				}
			}
		}

		private bool HasSerializedPathData =>
			_BakedCurvePaths != null && _BakedCurvePaths.Count > 0;

		private bool HasCompactPathData =>
			_CompactPolylinePaths != null && _CompactPolylinePaths.Count > 0;

		public bool HasPathData => HasSerializedPathData || HasCompactPathData;

		/// <summary>
		/// Counts follow the same precedence: compact paths only when there is no baked data.
		/// </summary>
		public int PathCount
		{
			get
			{
				if( UsesCompactPolylinePaths )
				{
					return _CompactPolylinePaths.Count;
				}
				return _BakedCurvePaths?.Count ?? 0;
			}
		}

		/// <summary>
		/// Counts the anchor points a node editor would show. An open baked path has one more point
		/// than segments and a closed one as many; compact paths count vertices minus an exact
		/// repeated closing vertex. Sums use long and saturate at int.MaxValue. Example: an open
		/// path of 3 segments contributes 4, a closed one 3.
		/// </summary>
		public int EditableVertexCount
		{
			get
			{
				if( UsesCompactPolylinePaths )
				{
					long compactTotal = 0;
					foreach( var compact in _CompactPolylinePaths )
					{
						var coordinates = compact?.Coordinates;
						if( coordinates == null || (coordinates.Length & 1) != 0 )
{
							continue;
}

						int vertexCount = coordinates.Length / 2;
						if( vertexCount > 1 &&
							coordinates[ 0 ] == coordinates[ (vertexCount - 1) * 2 ] &&
							coordinates[ 1 ] == coordinates[ (vertexCount - 1) * 2 + 1 ] )
						{
							vertexCount--;
						}
						compactTotal += vertexCount;
						if( compactTotal > int.MaxValue )
{
							return int.MaxValue;
}
					}
					return (int)compactTotal;
				}

				long total = 0;
				foreach( var path in _BakedCurvePaths ?? Enumerable.Empty<Boolean2DTool.SerializedPath>() )
				{
					if( path?.Segments == null || path.Segments.Count == 0 )
{
continue;
}
					total += path.IsClosed ? path.Segments.Count : path.Segments.Count + 1L;
					if( total > int.MaxValue )
					{
						return int.MaxValue;
					}
				}
				return (int)total;
			}
		}

		/// <summary>
		/// Baked data always wins; compact data is used only when there is no baked data.
		/// </summary>
		internal bool UsesCompactPolylinePaths =>
			!HasSerializedPathData && HasCompactPathData;

		/// <summary>
		/// Returns early only when this list is already authoritative; passing the current compact
		/// list while baked data exists still clears the baked data.
		/// </summary>
		public void SetCompactPolylinePaths( List<CompactPolylinePath> paths )
		{
			if( ReferenceEquals( _CompactPolylinePaths, paths ) && !HasSerializedPathData )
			{
				return;
			}
			ReplacePathGeometry( baked: null, compact: paths );
		}

		private bool _RestoringPathState;
		private bool _SetCompactPolylinePaths(
			List<CompactPolylinePath> value,
			bool recordUndo )
		{
			return AssignCompactPathValue( value, recordUndo );
		}

		private bool _SetBakedCurvePaths(
			List<Boolean2DTool.SerializedPath> value,
			bool recordUndo )
		{
			return AssignBakedPathValue( value, recordUndo );
		}

		private double _ScaleX = 1.0;
		private double _ScaleY = 1.0;
		/// <summary>
		/// Non-finite values are ignored. Magnitudes below MinScale become ±MinScale with the sign
		/// kept: 0.0002 gives 0.001, -0.0005 gives -0.001, and 0 gives 0.001. An affine rejected by
		/// CanApplyVectorUnionAffine warns and returns, and changes of 1e-12 or less are dropped.
		/// </summary>
		[SerializeMember]
		public double ScaleX
		{
			get => _ScaleX;
			set
			{
				if( RestoreAffineValue( ref _ScaleX, value, nameof( ScaleX ) ) )
				{
					return;
				}
				if( !double.IsFinite( value ) )
				{
					return;
				}
				if( Math.Abs( value ) < MinScale )
				{
					value = value < 0 ? -MinScale : MinScale;
				}
				if( !this.CanApplyVectorUnionAffine( value, _ScaleY, _SkewAngle, _SkewAngleY ) )
				{
					WarnVectorUnionExpansion();
					return;
				}
				if( Math.Abs( value - _ScaleX ) > 1e-12 )
				{
					this.SaveUndo( nameof( ScaleX ) );
					_ScaleX = value;
					Invalidate();
					RaisePropertyChanged( nameof( ScaleX ) );
				}
			}
		}

		/// <summary>
		/// Same rules as ScaleX, checked against the current ScaleX and skews.
		/// </summary>
		[SerializeMember]
		public double ScaleY
		{
			get => _ScaleY;
			set
			{
				if( RestoreAffineValue( ref _ScaleY, value, nameof( ScaleY ) ) )
				{
					return;
				}
				if( !double.IsFinite( value ) )
				{
					return;
				}
				if( Math.Abs( value ) < MinScale )
				{
					value = value < 0 ? -MinScale : MinScale;
				}
				if( !this.CanApplyVectorUnionAffine( _ScaleX, value, _SkewAngle, _SkewAngleY ) )
				{
					WarnVectorUnionExpansion();
					return;
				}
				if( Math.Abs( value - _ScaleY ) > 1e-12 )
				{
					this.SaveUndo( nameof( ScaleY ) );
					_ScaleY = value;
					Invalidate();
					RaisePropertyChanged( nameof( ScaleY ) );
				}
			}
		}

		/// <summary>
		/// Same checks as the ScaleX setter, but no undo is recorded and a rejected value gives no
		/// warning.
		/// </summary>
		public void SetScaleXInteractive( double value )
		{
			if( !double.IsFinite( value ) ) return;
			if( Math.Abs( value ) < MinScale ) value = value < 0 ? -MinScale : MinScale;
			if( !this.CanApplyVectorUnionAffine( value, _ScaleY, _SkewAngle, _SkewAngleY ) ) return;
			if( Math.Abs( value - _ScaleX ) > 1e-12 )
			{
				_ScaleX = value;
				Invalidate();
				RaisePropertyChanged( nameof( ScaleX ) );
			}
		}
		public void SetScaleYInteractive( double value )
		{
			if( !double.IsFinite( value ) ) return;
			if( Math.Abs( value ) < MinScale ) value = value < 0 ? -MinScale : MinScale;
			if( !this.CanApplyVectorUnionAffine( _ScaleX, value, _SkewAngle, _SkewAngleY ) ) return;
			if( Math.Abs( value - _ScaleY ) > 1e-12 )
			{
				_ScaleY = value;
				Invalidate();
				RaisePropertyChanged( nameof( ScaleY ) );
			}
		}
		/// <summary>
		/// Upper bound for the preview segment limit, and the per-curve-segment point budget used
		/// when tessellating preview paths.
		/// </summary>
		private const int MaxManagedPreviewSegmentLimit = 10000;
		private const int ManagedPreviewPointsPerCurveSegment = 64;

		private double _SkewAngle = 0.0;
		private double _SkewAngleY = 0.0;
		/// <summary>
		/// Angles are in degrees and there is no separate finite check; CanApplyVectorUnionAffine
		/// returns false for non-finite input, so the setter returns, warning only for vector union
		/// objects.
		/// </summary>
		[SerializeMember]
		public double SkewAngle
		{
			get => _SkewAngle;
			set
			{
				if( RestoreAffineValue( ref _SkewAngle, value, nameof( SkewAngle ) ) )
				{
					return;
				}
				if( !this.CanApplyVectorUnionAffine( _ScaleX, _ScaleY, value, _SkewAngleY ) )
				{
					WarnVectorUnionExpansion();
					return;
				}
				if( Math.Abs( _SkewAngle - value ) > 1e-12 )
				{
					this.SaveUndo( nameof( SkewAngle ) );
					_SkewAngle = value;
					Invalidate();
					RaisePropertyChanged( nameof( SkewAngle ) );
				}
			}
		}

		[SerializeMember]
		public double SkewAngleY
		{
			get => _SkewAngleY;
			set
			{
				if( RestoreAffineValue( ref _SkewAngleY, value, nameof( SkewAngleY ) ) )
				{
					return;
				}
				if( !this.CanApplyVectorUnionAffine( _ScaleX, _ScaleY, _SkewAngle, value ) )
				{
					WarnVectorUnionExpansion();
					return;
				}
				if( Math.Abs( _SkewAngleY - value ) > 1e-12 )
				{
					this.SaveUndo( nameof( SkewAngleY ) );
					_SkewAngleY = value;
					Invalidate();
					RaisePropertyChanged( nameof( SkewAngleY ) );
				}
			}
		}

		/// <summary>
		/// Like the skew setters but without undo or warning.
		/// </summary>
		public void SetSkewAngleInteractive( double value )
		{
			if( !this.CanApplyVectorUnionAffine( _ScaleX, _ScaleY, value, _SkewAngleY ) ) return;
			if( Math.Abs( _SkewAngle - value ) > 1e-12 )
			{
				_SkewAngle = value;
				Invalidate();
				RaisePropertyChanged( nameof( SkewAngle ) );
			}
		}
		public void SetSkewAngleYInteractive( double value )
		{
			if( !this.CanApplyVectorUnionAffine( _ScaleX, _ScaleY, _SkewAngle, value ) ) return;
			if( Math.Abs( _SkewAngleY - value ) > 1e-12 )
			{
				_SkewAngleY = value;
				Invalidate();
				RaisePropertyChanged( nameof( SkewAngleY ) );
			}
		}
		/// <summary>
		/// Stops vector union objects from being enlarged. The matrix [[scaleX, tan skewX], [tan
		/// skewY, scaleY]] is divided by its largest entry, to avoid overflow when squaring. Its
		/// largest singular value comes from the closed-form top eigenvalue of its transpose times
		/// itself, and the transform passes only if that stretch is at most 1.000000001. Scales 0.5
		/// and 0.5 give 0.5 and pass; scaleX 2 gives 2 and fails; scales 1 with a 45° x skew give
		/// about 1.618 and fail. Other objects only need finite input.
		/// </summary>
		internal bool CanApplyVectorUnionAffine(double scaleX, double scaleY, double skewAngle, double skewAngleY)
		{
			if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) ||
				!double.IsFinite(skewAngle) || !double.IsFinite(skewAngleY))
				return false;
			if (!this.IsVectorUnionObject)
				return true;
			double tan = Math.Tan(skewAngle.ToRad());
			double tanY = Math.Tan(skewAngleY.ToRad());
			if (!double.IsFinite(tan) || !double.IsFinite(tanY))
				return false;
			// 先用最大分量归一化，避免平方相加提前溢出。
			double scale = Math.Max(Math.Max(Math.Abs(scaleX), Math.Abs(tan)), Math.Max(Math.Abs(tanY), Math.Abs(scaleY)));
			if (!double.IsFinite(scale) || scale <= 0)
				return false;
			var xx = scaleX / scale;
			var xy = tan / scale;
			var yx = tanY / scale;
			var yy = scaleY / scale;
			double a = xx * xx + yx * yx;
			double b = xy * xy + yy * yy;
			double ab = xx * xy + yx * yy;
			double difference = a - b;
			double root = Math.Sqrt(Math.Max(0, difference * difference + 4 * ab * ab));
			double expansion = scale * Math.Sqrt(Math.Max(0, 0.5 * (a + b + root)));
			return double.IsFinite(expansion) && expansion <= 1.000000001;
		}
		/// <summary>
		/// Warns only for vector union objects; callers return without a message otherwise.
		/// </summary>
		private void WarnVectorUnionExpansion()
		{
			if (this.IsVectorUnionObject)
				Messages.Warning("该缩放或斜切会放大向量组合的离散误差；请先拆分向量组合，变换原对象后再重新组合。", null, this);
		}

		/// <summary>
		/// True if any wire in the built BRep is closed, not only if all of them are; false when no
		/// BRep can be built.
		/// </summary>
		public bool IsClosed()
		{
			var brep = GetBRep();
			if( brep == null )
			{
				return false;
			}
			foreach( var wire in brep.Wires( true ) )
			{
				if( wire.Closed() )
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True if any edge's curve is periodic.
		/// </summary>
		public bool IsPeriodic()
		{
			var brep = GetBRep();
			if( brep == null )
			{
				return false;
			}
			foreach( var edge in brep.Edges( true ) )
			{
				if( new BRepAdaptor_Curve( edge ).IsPeriodic() )
				{
					return true;
				}
			}
			return false;
		}

		public override ShapeType ShapeType
		{
			get { return ShapeType.Sketch; }
		}

		public bool KeepAspectRatio
		{
			get { return false; }
		}

		/// <summary>
		/// Uses the cached transformed path bounds when it can. Otherwise it builds the BRep if
		/// needed and measures its bounding box, returning 1 by 1 for an empty box. Each extent is
		/// floored at MinScale.
		/// </summary>
		public void GetDimensions( out double width, out double height )
		{
			if( TryGetBakedTransformedBounds( out double minX, out double minY, out double maxX,
				out double maxY ) )
			{
				width = maxX - minX;
				height = maxY - minY;
				if( width < MinScale ) width = MinScale;
				if( height < MinScale ) height = MinScale;
				return;
			}
			if( BRep == null )
			{
				MakeInternal( MakeFlags.None );
			}
			var box = new Bnd_Box();
			if( BRep != null )
			{
				BRepBndLib.Add( BRep, box );
			}
			if( box.IsVoid() )
			{
				width = 1;
				height = 1;
			}
			else
			{
				double xMin = 0, yMin = 0, zMin = 0;
				double xMax = 0, yMax = 0, zMax = 0;
				box.Get( ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax );
				width = xMax - xMin;
				height = yMax - yMin;
				if( width < MinScale ) width = MinScale;
				if( height < MinScale ) height = MinScale;
			}
		}

		/// <summary>
		/// Resizes by changing only the affine values, measured against the transformed path bounds
		/// or, failing that, against a box from GetDimensions placed at the origin. Flat axes keep
		/// their scale. An undo entry is saved for each changed value before any field is written,
		/// and events are raised only after Invalidate.
		/// </summary>
		public void SetDimensions( double newWidth, double newHeight )
		{
			if( !double.IsFinite( newWidth ) || !double.IsFinite( newHeight ) )
			{
				return;
			}
			if( !this.TryGetBakedTransformedBounds(
				out double minimumX,
				out double minimumY,
				out double maximumX,
				out double maximumY ) )
			{
				this.GetDimensions( out double width, out double height );
				minimumX = minimumY = 0;
				maximumX = width;
				maximumY = height;
			}
			var before = this.ReadClosureValues();
			var after = ResizePathValues(
				before,
				new DisplayBounds2D( minimumX, minimumY, maximumX, maximumY ),
				newWidth,
				newHeight,
				true );
			bool xChanged = !before.ScaleX.Equals( after.ScaleX );
			bool yChanged = !before.ScaleY.Equals( after.ScaleY );
			bool skewXChanged = !before.SkewX.Equals( after.SkewX );
			bool skewYChanged = !before.SkewY.Equals( after.SkewY );
			if( !xChanged && !yChanged && !skewXChanged && !skewYChanged )
			{
				return;
			}
			if( !this.CanApplyVectorUnionAffine( after.ScaleX, after.ScaleY, after.SkewX, after.SkewY ) )
			{
				this.WarnVectorUnionExpansion();
				return;
			}
			if( xChanged ) this.SaveUndo( nameof( ScaleX ) );
			if( yChanged ) this.SaveUndo( nameof( ScaleY ) );
			if( skewXChanged ) this.SaveUndo( nameof( SkewAngle ) );
			if( skewYChanged ) this.SaveUndo( nameof( SkewAngleY ) );
			_ScaleX = after.ScaleX;
			_ScaleY = after.ScaleY;
			_SkewAngle = after.SkewX;
			_SkewAngleY = after.SkewY;
			this.Invalidate();
			if( xChanged ) this.RaisePropertyChanged( nameof( ScaleX ) );
			if( yChanged ) this.RaisePropertyChanged( nameof( ScaleY ) );
			if( skewXChanged ) this.RaisePropertyChanged( nameof( SkewAngle ) );
			if( skewYChanged ) this.RaisePropertyChanged( nameof( SkewAngleY ) );
		}

		/// <summary>
		/// Same fallback chain as GetDimensions, returning the origin for an empty box.
		/// </summary>
		public void GetBoundingBoxMin( out double minX, out double minY )
		{
			if( TryGetBakedTransformedBounds( out double left, out double bottom, out _, out _ ) )
			{
				minX = left;
				minY = bottom;
				return;
			}
			if( BRep == null )
			{
				MakeInternal( MakeFlags.None );
			}
			var box = new Bnd_Box();
			if( BRep != null )
			{
				BRepBndLib.Add( BRep, box );
			}
			if( box.IsVoid() )
			{
				minX = 0;
				minY = 0;
			}
			else
			{
				double xMin = 0, yMin = 0, zMin = 0;
				double xMax = 0, yMax = 0, zMax = 0;
				box.Get( ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax );
				minX = xMin;
				minY = yMin;
			}
		}

		#endregion

		/// <summary>
		/// Temporary segment paths. When set, MakeInternal and the display and boolean polylines
		/// are built from them instead of the stored data, and archived planar toolpaths are not
		/// used.
		/// </summary>
		public List<Boolean2DTool.CurvePath> TransientCurvePaths { get; set; }

		public PathCurve()
			: this( isCreationPreview: false )
		{
		}

		/// <summary>
		/// Name is assigned with _InitializingName raised, so it is neither recorded nor published;
		/// the finally resets the flag even if the setter throws.
		/// </summary>
		private PathCurve( bool isCreationPreview )
		{
			IsCreationPreview = isCreationPreview;
			_InitializingName = true;
			try
			{
				Name = "PathCurve";
			}
			finally
			{
				_InitializingName = false;
			}
		}

		[SerializeMember]
		public EngravingConfig Engraving { get; set; } = new EngravingConfig();
		#region 几何状态和缩放检测

		private long _GeometryBoundsCacheSignature = -1;
		private DisplayBounds2D _GeometryBoundsCache = DisplayBounds2D.Empty;

		/// <summary>
		/// 读取烘焙图形的未变换边界。
		/// </summary>
		public bool TryGetBakedBaseBounds( out double minX, out double minY, out double maxX, out double maxY )
		{
			// Untransformed bounds, cached until any path change or cache clear resets
			// _BakedBoundsValid; identity scale and zero shear are passed, so only the raw paths
			// count.
			if( !_BakedBoundsValid )
			{
				if( !this.TryGetCurrentBoundsPaths( out var baked, out var compact ) ||
					!CurveGeometryBounds.TryPaths(
						baked,
						compact,
						1,
						1,
						0,
						0,
						out var bounds ) )
				{
					minX = minY = maxX = maxY = 0;
					return false;
				}
				_BakedMinX = bounds.XMin;
				_BakedMinY = bounds.YMin;
				_BakedMaxX = bounds.XMax;
				_BakedMaxY = bounds.YMax;
				_BakedBoundsValid = true;
			}
			minX = _BakedMinX;
			minY = _BakedMinY;
			maxX = _BakedMaxX;
			maxY = _BakedMaxY;
			return true;
		}

		/// <summary>
		/// With fewer than two operands the stored lists are returned as they are, even when empty;
		/// otherwise the operand contour is recomputed on every call.
		/// </summary>
		private bool TryGetCurrentBoundsPaths(
			out List<Boolean2DTool.SerializedPath> baked,
			out List<CompactPolylinePath> compact )
		{
			baked = _BakedCurvePaths;
			compact = _CompactPolylinePaths;
			if( this.Operands.Count < 2 )
			{
				return true;
			}
			// 有两个以上操作数时，边界取 XOR 后的闭合轮廓。
			if( !Boolean2DTool.ExecuteXor(
				this.Operands, this.GetOperandBRep,
				LinearDeflection,
				ScaleFactor,
				out var xor,
				msg => Messages.Error( "Curve bounds / current Boolean contour: " + msg ) ) )
			{
				return false;
			}
			baked = Boolean2DTool.SerializePaths( xor );
			compact = null;
			return true;
		}

		/// <summary>
		/// 读取含当前缩放/倾斜变换的烘焙边界，避免拖动时重复遍历编辑器图形对象。
		/// </summary>
		public bool TryGetBakedTransformedBounds( out double minX, out double minY, out double maxX, out double maxY )
		{
			// Cached by DisplaySignature; on failure the cache is left as it was and zeros are
			// returned.
			long signature = this.DisplaySignature;
			if( _GeometryBoundsCacheSignature != signature )
			{
				if( !this.TryGetCurrentBoundsPaths( out var baked, out var compact ) ||
					!CurveGeometryBounds.TryPaths(
						baked,
						compact,
						this._ScaleX,
						this._ScaleY,
						Math.Tan( this._SkewAngle.ToRad() ),
						Math.Tan( this._SkewAngleY.ToRad() ),
						out var transformed ) )
				{
					minX = minY = maxX = maxY = 0;
					return false;
				}
				_GeometryBoundsCache = transformed;
				_GeometryBoundsCacheSignature = signature;
			}
			minX = _GeometryBoundsCache.XMin;
			minY = _GeometryBoundsCache.YMin;
			maxX = _GeometryBoundsCache.XMax;
			maxY = _GeometryBoundsCache.YMax;
			return true;
		}
		private long _AffineBoundsSignature = -1;
		private DisplayBounds2D _AffineBounds = DisplayBounds2D.Empty;
		private Affine2D _AffineBoundsMatrix;
		/// <summary>
		/// Multiplies the curve's own scale and skew under the given transform. Only the linear
		/// part is cached, keyed by signature and the four linear entries, and the translation is
		/// added afterwards, so a pure move reuses the cached bounds. Returns false when the
		/// resulting bounds are not valid.
		/// </summary>
		public bool TryGetAffineGeometryBounds( Affine2D transform, out DisplayBounds2D bounds )
		{
			var matrix = transform.Multiply( new Affine2D
			{
				M11 = this._ScaleX,
				M12 = Math.Tan(this._SkewAngle.ToRad()),
				M21 = Math.Tan(this._SkewAngleY.ToRad()),
				M22 = this._ScaleY,
			} );
			long signature = this.DisplaySignature;
			if( _AffineBoundsSignature != signature ||
				_AffineBoundsMatrix.M11 != matrix.M11 ||
				_AffineBoundsMatrix.M12 != matrix.M12 ||
				_AffineBoundsMatrix.M21 != matrix.M21 ||
				_AffineBoundsMatrix.M22 != matrix.M22 )
			{
				if( !this.TryGetCurrentBoundsPaths( out var baked, out var compact ) ||
					!CurveGeometryBounds.TryPaths(
						baked, compact, matrix.M11, matrix.M22, matrix.M12, matrix.M21, out var linear ) )
				{
					bounds = DisplayBounds2D.Empty;
					return false;
				}
				_AffineBounds = linear;
				_AffineBoundsMatrix = matrix.LinearPart;
				_AffineBoundsSignature = signature;
			}
			bounds = new DisplayBounds2D(
				_AffineBounds.XMin + matrix.Tx,
				_AffineBounds.YMin + matrix.Ty,
				_AffineBounds.XMax + matrix.Tx,
				_AffineBounds.YMax + matrix.Ty );
			return bounds.IsValid;
		}
		#endregion

		private bool _BakedBoundsValid;
		private double _BakedMinX, _BakedMinY, _BakedMaxX, _BakedMaxY;
		#region get/set 属性区
		// 收集烘焙几何的运行时预览线段总数（仅统计段，不含预览插入的连接器）。
		public int GetBakedSegmentCount()
		{
			// Counts segments of the authoritative data; compact totals saturate at int.MaxValue,
			// baked totals are summed in int.
			if( UsesCompactPolylinePaths )
			{
				long total = 0;
				foreach( var path in _CompactPolylinePaths )
				{
					total += GetCompactSegmentCount( path );
				}
				return total >= int.MaxValue ? int.MaxValue : (int)total;
			}
			if( !this.HasSerializedPathData )
			{
				return 0;
			}
			int count = 0;
			foreach( var path in this.BakedCurvePaths )
			{
				count += path?.Segments?.Count ?? 0;
			}
			return count;
		}

		/// <summary>
		/// An open path of n points has n-1 segments; a closed path has one per distinct vertex,
		/// after dropping an exact repeat of the first point at the end. Closed [0,0, 4,0, 4,4,
		/// 0,0] has 3 distinct vertices and 3 segments, and the same array open also has 3.
		/// </summary>
		private static int GetCompactSegmentCount( CompactPolylinePath path )
		{
			var coordinates = path?.Coordinates;
			int vertices = coordinates != null ? coordinates.Length / 2 : 0;
			if( vertices < 2 )
			{
				return 0;
			}
			int distinctVertices = path.IsClosed &&
				coordinates[ 0 ] == coordinates[ (vertices - 1) * 2 ] &&
				coordinates[ 1 ] == coordinates[ (vertices - 1) * 2 + 1 ]
				? vertices - 1 : vertices;
			if( distinctVertices < 2 )
			{
				return 0;
			}
			return path.IsClosed ? distinctVertices : distinctVertices - 1;
		}

		/// <summary>
		/// Thins baked paths for screen preview. Each non-empty path first gets a structural
		/// minimum: up to 4 segments if closed, 2 if open, and at least 1. The rest of the budget
		/// is split in proportion to each path's spare segments, and leftovers are handed out one
		/// at a time. Segments are sampled evenly from first to last, and straight connectors
		/// bridge the gaps, so each preview path runs without breaks from its real start to its
		/// real end.
		/// </summary>
		private IReadOnlyList<Boolean2DTool.SerializedPath> CreateManagedDisplayPreviewPaths(
			List<Boolean2DTool.SerializedPath> paths )
		{
			if( paths == null || paths.Count == 0 )
			{
				return Array.Empty<Boolean2DTool.SerializedPath>();
			}

			int targetSegments = this.EffectiveDisplayPreviewSegmentLimit;
			int totalSegments = this.GetBakedSegmentCount();
			if( totalSegments <= targetSegments )
			{
				return paths;
			}

			var nonempty = paths
				.Where( path => path?.Segments != null && path.Segments.Count > 0 )
				.ToList();
			if( nonempty.Count == 0 )
			{
				return Array.Empty<Boolean2DTool.SerializedPath>();
			}

			// 每条路径先保留结构最小段数（闭合 4、开放 2），余量按剩余段数成比例分配。
			int[] quotas = new int[ nonempty.Count ];
			long nonemptyMinimumTotal = 0;
			long structuralSegments = 0;
			for( int index = 0; index < nonempty.Count; index++ )
			{
				var path = nonempty[ index ];
				int count = path.Segments.Count;
				int structural = Math.Min( count, path.IsClosed ? 4 : 2 );
				quotas[ index ] = Math.Max( 1, structural );
				nonemptyMinimumTotal += quotas[ index ];
				structuralSegments += count - quotas[ index ];
			}
			// Example with a budget of 10: a closed path of 20 segments and an open path of 10
			// start at 4 and 2, leaving 16+8=24 spare and an extra of 4. The proportional shares
			// are 4*16/24 = 2 and 4*8/24 = 1, and the last unit goes to the first path, giving
			// quotas 7 and 3.
			long nonemptyTarget = Math.Max( targetSegments, nonemptyMinimumTotal );
			long extra = Math.Min( Math.Max(
				0, nonemptyTarget - nonemptyMinimumTotal ), structuralSegments );
			long assigned = 0;
			if( extra > 0 && structuralSegments > 0 )
			{
				for( int index = 0; index < nonempty.Count; index++ )
				{
					var path = nonempty[ index ];
					long remaining = path.Segments.Count - quotas[ index ];
					int raise = (int)(extra * remaining / structuralSegments);
					quotas[ index ] += raise;
					assigned += raise;
				}
				long remainder = extra - assigned;
				for( int index = 0; remainder > 0 && index < nonempty.Count; index++ )
				{
					if( quotas[ index ] < nonempty[ index ].Segments.Count )
					{
						quotas[ index ]++;
						remainder--;
						if( index == nonempty.Count - 1 && remainder > 0 )
						{
							index = -1;
						}
					}
				}
			}

			var preview = new List<Boolean2DTool.SerializedPath>( nonempty.Count );
			for( int index = 0; index < nonempty.Count; index++ )
			{
				var path = nonempty[ index ];
				var allSegments = path.Segments;
				int samples = Math.Min( quotas[ index ], allSegments.Count );
				var sampled = new List<Boolean2DTool.SerializedSegment>( samples );
				int lastSelected = -1;
				for( int sample = 0; sample < samples; sample++ )
				{
					// Sample indices spread evenly over the path. With 3 samples over 10 segments,
					// sample 1 maps to 4.5, which Math.Round's default to-even rule makes 4, so
					// segments 0, 4 and 9 are kept; repeated indices are skipped.
					int selected = samples == 1
						? 0
						: (int)Math.Round( sample * (allSegments.Count - 1d) / (samples - 1d) );
					if( selected == lastSelected )
					{
						continue;
					}
					lastSelected = selected;
					var segment = allSegments[ selected ];
					if( segment != null )
					{
						sampled.Add( segment );
					}
				}
				if( sampled.Count != 0 )
				{
				var target = new Boolean2DTool.SerializedPath
				{
					IsClosed = path.IsClosed,
					OperandIndex = path.OperandIndex,
					Segments = new List<Boolean2DTool.SerializedSegment>(),
				};
				var firstSource = allSegments.FirstOrDefault( segment => segment != null );
				var lastSource = allSegments.LastOrDefault( segment => segment != null );
				Boolean2DTool.SerializedSegment previous = null;
				foreach( var current in sampled )
				{
					if( previous == null )
					{
						AddPreviewConnector(
							target.Segments,
							firstSource?.StartX ?? current.StartX,
							firstSource?.StartY ?? current.StartY,
							current.StartX,
							current.StartY );
					}
					else
					{
						AddPreviewConnector(
							target.Segments,
							previous.EndX,
							previous.EndY,
							current.StartX,
							current.StartY );
					}
					target.Segments.Add( current );
					previous = current;
				}
				if( previous != null && lastSource != null )
				{
					AddPreviewConnector(
						target.Segments,
						previous.EndX,
						previous.EndY,
						lastSource.EndX,
						lastSource.EndY );
				}
				if( target.Segments.Count > 0 )
				{
					preview.Add( target );
				}
				}
			}
			return preview;
		}

		/// <summary>
		/// Connectors with non-finite ends or a length of 1e-9 or less are not added.
		/// </summary>
		private static void AddPreviewConnector(
			ICollection<Boolean2DTool.SerializedSegment> target,
			double startX,
			double startY,
			double endX,
			double endY )
		{
			var start = new Pnt2d( startX, startY );
			var end = new Pnt2d( endX, endY );
			if( !double.IsFinite( startX ) || !double.IsFinite( startY ) ||
				!double.IsFinite( endX ) || !double.IsFinite( endY ) ||
				start.Distance( end ) <= 1e-9 )
			{
				return;
			}
			target.Add( new Boolean2DTool.SerializedSegment
			{
				Type = Boolean2DTool.CurveSegmentType.Line,
				StartX = startX,
				StartY = startY,
				EndX = endX,
				EndY = endY
			} );
		}

		/// <summary>
		/// Builds the thinned preview as OCCT wires. Compact data uses the budgeted compact
		/// polylines. Baked data keeps every stride-th segment, where stride is ceil(total /
		/// limit), and turns it into a straight line from the previous kept end to this end, then
		/// closes the gap to the true last end. Example: 25000 segments with limit 3000 give stride
		/// 9. Returns null when preview is inactive or the rebuild fails.
		/// </summary>
		public OCCTShape CreateDisplayPreviewBRep( bool includeBodyTransform = true )
		{
			if( !this.IsDisplayPreviewActive )
			{
				return null;
			}

			int targetSegments = this.EffectiveDisplayPreviewSegmentLimit;
			int totalSegments = this.GetBakedSegmentCount();
			int stride = Math.Max( 1, (int)Math.Ceiling( totalSegments / (double)targetSegments ) );
			var previewPaths = this.UsesCompactPolylinePaths ?
				this.BuildCompactCurvePaths( usePreview: true ) : new List<Boolean2DTool.CurvePath>();
			if( !this.UsesCompactPolylinePaths )
				foreach( var source in this.BakedCurvePaths )
				{
					var path = new Boolean2DTool.CurvePath
					{
						IsClosed = source.IsClosed,
						OperandIndex = source.OperandIndex,
					};
					var segments = source.Segments;
					if( segments == null || segments.Count == 0 )
					{
						continue;
					}

					Boolean2DTool.SerializedSegment previous = null;
					for( int index = 0; index < segments.Count; index += stride )
					{
						var current = segments[ index ];
						if( current == null )
						{
							continue;
						}
						if( previous != null )
						{
							var start = new Pnt2d( previous.EndX, previous.EndY );
							var end = new Pnt2d( current.EndX, current.EndY );
							if( start.Distance( end ) > 1e-9 )
							{
								path.Segments.Add( new Boolean2DTool.LineSegment( start, end ) );
							}
						}
						else
						{
							var start = new Pnt2d( current.StartX, current.StartY );
							var end = new Pnt2d( current.EndX, current.EndY );
							if( start.Distance( end ) > 1e-9 )
							{
								path.Segments.Add( new Boolean2DTool.LineSegment( start, end ) );
							}
						}
						previous = current;
					}

					var last = segments[ segments.Count - 1 ];
					if( previous != null && last != null && !ReferenceEquals( previous, last ) )
					{
						var start = new Pnt2d( previous.EndX, previous.EndY );
						var end = new Pnt2d( last.EndX, last.EndY );
						if( start.Distance( end ) > 1e-9 )
						{
							path.Segments.Add( new Boolean2DTool.LineSegment( start, end ) );
						}
					}

					// If every kept line was too short, one chord from the first start to the last
					// end stands in for the path.
					if( path.Segments.Count == 0 )
					{
						var first = segments[ 0 ];
						var lastSegment = segments[ segments.Count - 1 ];
						if( first != null && lastSegment != null )
						{
							path.Segments.Add( new Boolean2DTool.LineSegment(
								new Pnt2d( first.StartX, first.StartY ),
								new Pnt2d( lastSegment.EndX, lastSegment.EndY ) ) );
						}
					}
					if( path.Segments.Count > 0 )
					{
						previewPaths.Add( path );
					}
				}
			OCCTShape preview = Boolean2DTool.RebuildAsWires( previewPaths, true );
			return preview == null ? null : this.ApplyTransformToPreview(preview, includeBodyTransform);
		}
		/// <summary>
		/// Applies the same matrix as _ApplyScaleSkewToShape through BRepBuilderAPI_GTransform,
		/// then optionally places the body's transformation in front of the shape's own location.
		/// </summary>
		private OCCTShape ApplyTransformToPreview(OCCTShape preview, bool includeBodyTransform)
		{
			double tanX = Math.Tan(this.SkewAngle.ToRad());
			double tanY = Math.Tan(this.SkewAngleY.ToRad());
			if( Math.Abs( this.ScaleX - 1.0 ) > 1e-12 ||
				Math.Abs( this.ScaleY - 1.0 ) > 1e-12 ||
				Math.Abs( tanX ) > 1e-12 || Math.Abs( tanY ) > 1e-12 )
			{
				var gtrsf = new gp_GTrsf();
				gtrsf.SetValue( 1, 1, this.ScaleX );
				gtrsf.SetValue( 1, 2, tanX );
				gtrsf.SetValue( 1, 3, 0 );
				gtrsf.SetValue( 1, 4, 0 );
				gtrsf.SetValue( 2, 1, tanY );
				gtrsf.SetValue( 2, 2, this.ScaleY );
				gtrsf.SetValue( 2, 3, 0 );
				gtrsf.SetValue( 2, 4, 0 );
				gtrsf.SetValue( 3, 1, 0 );
				gtrsf.SetValue( 3, 2, 0 );
				gtrsf.SetValue( 3, 3, 1 );
				gtrsf.SetValue( 3, 4, 0 );
				preview = new BRepBuilderAPI_GTransform( preview, gtrsf, true ).Shape();
			}
			if( includeBodyTransform )
			{
				var bodyTransform = this.Body?.GetTransformation() ?? Trsf.Identity;
				preview.Location( new TopLoc_Location( bodyTransform ).Multiplied( preview.Location() ) );
			}
			return preview;
		}
		/// <summary>
		/// Non-finite points are ignored; hasPoint records that at least one point was taken.
		/// </summary>
		private static void AddBoundsPoint(
			double x, double y,
			ref double minX, ref double minY,
			ref double maxX, ref double maxY,
			ref bool hasPoint )
		{
			if( double.IsNaN( x ) || double.IsNaN( y ) ||
				double.IsInfinity( x ) || double.IsInfinity( y ) )
			{
				return;
			}
			if( x < minX ) minX = x;
			if( y < minY ) minY = y;
			if( x > maxX ) maxX = x;
			if( y > maxY ) maxY = y;
			hasPoint = true;
		}
		/// <summary>
		/// Maps the point with x' = x*ScaleX + y*tanX and y' = y*ScaleY + x*tanY before adding it.
		/// </summary>
		private void AddTransformedBoundsPoint(
			double x,
			double y,
			double tanX,
			double tanY,
			ref double minX,
			ref double minY,
			ref double maxX,
			ref double maxY,
			ref bool hasPoint )
		{
			AddBoundsPoint(
				x * ScaleX + y * tanX,
				y * ScaleY + x * tanY,
				ref minX,
				ref minY,
				ref maxX,
				ref maxY,
				ref hasPoint );
		}

		/// <summary>
		/// Builds BRep in priority order: a matching archived projection, then transient paths,
		/// then stored paths when there are fewer than two operands, and otherwise the operand
		/// contour. Each successful branch ends in base.MakeInternal; missing data or a failed
		/// rebuild reports an error and returns false.
		/// </summary>
		protected override bool MakeInternal( MakeFlags flags )
		{
			BRep = null;
			ClearSubshapeLists();
			if( this.TryRestoreArchivedSurfaceProjection() )
			{
				return base.MakeInternal( flags );
			}

			if( TransientCurvePaths != null )
			{
				var shape = Boolean2DTool.RebuildAsWires(AssembleCombinedOutlines(this.TransientCurvePaths), false);
				if (shape == null)
				{
					return false;
				}
				// Scale and skew are applied before hatching, so the hatch is generated on the
				// final outline.
				var struct1 = HatchBuilder.CreateHatchedShapeStructured(_ApplyScaleSkewToShape(shape), Engraving);
				BRep = struct1.Item1;
				return base.MakeInternal( flags );
			}

			if( Operands == null || Operands.Count < 2 )
			{
				var paths = this.GetCurvePaths();
				if( paths == null || paths.Count == 0 )
				{
					Messages.Error( Tr.T( "Core_PathCurveNoOperandsNoBaked" ) );
					return false;
				}

				// Archived planar toolpaths replace the rebuild. With an ordinary recovered
				// projection they are projected onto the target body and disposed afterwards.
				// Otherwise they become BRep directly, and the backing step below can still wrap
				// them.
				var archivedPlanar = this.GetArchivedPlanarToolpaths();
				if( archivedPlanar != null )
				{
					if( this.Engraving is { Enable3D: true } &&
						this.Engraving.Model3D is CustomBackingModel mappingBinding &&
						ProjectionHelper.UsesOrdinaryRecoveredProjection( mappingBinding ) )
					{
						using( archivedPlanar )
						{
							BRep = this.ProjectRecoveredPlanarTracks(
								archivedPlanar,
								mappingBinding );
						}
						return base.MakeInternal( flags );
					}
					BRep = archivedPlanar;
				}

				if( BRep == null )
				{
					var generated = Boolean2DTool.RebuildAsWires(
						this.AssembleCombinedOutlines( paths ), true );
					if( generated == null )
					{
						Messages.Error( Tr.T( "Core_BakedGeometryRebuildFailed" ) );
						return false;
					}
					var unfilled = this._ApplyScaleSkewToShape( generated );
					BRep = HatchBuilder.CreateHatchedShapeStructured(
						unfilled, Engraving ).Item1;
				}

				// For the other 3D models, a backing shape is made from the 2D bounding box
				// enlarged by 2 on each side, with the box center and the body transform, and the
				// fill is projected onto it. The projected fill replaces the planar one only when
				// it has children. The backing is added to the compound only when the model should
				// render.
				if(!_ArchivedProjectionNeedsUpdate &&
					Engraving.Enable3D && Engraving.Model3D != null &&
					!(Engraving.Model3D is SlopeModel) &&
					!(Engraving.Model3D is CylinderModel) ) // SlopeModel/柱体 使用独立的斜面生成/投影逻辑
				{
					var box = new Bnd_Box();
					BRepBndLib.Add(BRep, box);
					if (!box.IsVoid())
					{
						double xMin = 0, yMin = 0, zMin = 0;
						double xMax = 0, yMax = 0, zMax = 0;
						box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
						var width = (xMax - xMin);
						var height = (yMax - yMin);
						double margin = 2.0;
						var backingWidth = width + margin * 2;
						var backingHeight = height + margin * 2;
						var center = new Pnt((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, 0.0);
						var bodyTransform = this.Body?.GetTransformation() ?? Trsf.Identity;
						var backingShape = Engraving.Model3D.MakeShape(backingWidth, backingHeight, center, bodyTransform);
						if (backingShape != null)
						{
							var displayFill = this.BRep;
							var projectedFill = ProjectionHelper.ProjectForEngraving(
								backingShape,
								this.BRep,
								this.Engraving,
								this.Body?.GetTransformation() ?? Trsf.Identity);
							if( projectedFill != null && projectedFill.NbChildren() > 0 )
							{
								displayFill = projectedFill;
							}
							BRep_Builder builder = new BRep_Builder();
							TopoDS_Compound newCompound = new TopoDS_Compound();
							builder.MakeCompound(newCompound);
							builder.Add(newCompound, displayFill);
							if (Engraving.Model3D.ShouldRender)
							{
								builder.Add(newCompound, backingShape);
							}
							this.BRep = newCompound;
						}
					}
				}
				return base.MakeInternal( flags );
			}

			// The combined contour is also written back as baked paths, without undo and without
			// clearing archives, so readers of the stored paths see the geometry that was built.
			if( !Boolean2DTool.ExecuteXor(
				this.Operands,
				GetOperandBRep,
				LinearDeflection,
				ScaleFactor,
				out var resultPathsRaw,
				msg => Messages.Error( msg ) ) )
				return false;

			_SetBakedCurvePaths( Boolean2DTool.SerializePaths( resultPathsRaw ), recordUndo: false );

			var result = Boolean2DTool.RebuildAsWires(resultPathsRaw, false);
			if (result == null)
			{
				Messages.Error( Tr.T( "Core_ResultRebuildFailed" ) );
				return false;
			}

			var struct2 = HatchBuilder.CreateHatchedShapeStructured(_ApplyScaleSkewToShape(result), Engraving);
			BRep = struct2.Item1;
			return base.MakeInternal( flags );
		}

		/// <summary>
		/// Applies x' = ScaleX*x + tan(SkewAngle)*y and y' = tan(SkewAngleY)*x + ScaleY*y, with z
		/// unchanged, by moving curve poles. Returns the input itself when the transform is the
		/// identity or when the pole transform yields null.
		/// </summary>
		private OCCTShape _ApplyScaleSkewToShape(OCCTShape input)
		{
			if (input == null) return null;
			if (Math.Abs(ScaleX - 1.0) <= 1e-12 && Math.Abs(ScaleY - 1.0) <= 1e-12 &&
				Math.Abs(SkewAngle) <= 1e-12 && Math.Abs(SkewAngleY) <= 1e-12)
				return input; // 无变换直接返回
			// 构造矩阵
			var gt = new gp_GTrsf();
			gt.SetValue(1, 1, ScaleX);
			gt.SetValue(1, 2, Math.Tan(SkewAngle.ToRad()));
			gt.SetValue(1, 3, 0);
			gt.SetValue(1, 4, 0);
			gt.SetValue(2, 1, Math.Tan(SkewAngleY.ToRad()));
			gt.SetValue(2, 2, ScaleY);
			gt.SetValue(2, 3, 0);
			gt.SetValue(2, 4, 0);
			gt.SetValue(3, 1, 0);
			gt.SetValue(3, 2, 0);
			gt.SetValue(3, 3, 1);
			gt.SetValue(3, 4, 0);

			var result = TransformShapeByPoles(input, gt);
			return result ?? input;
		}

		/// <summary>
		/// Rebuilds the exact outline from stored paths with scale and skew applied. Returns null
		/// unless this is a plain path with data, no transient paths and fewer than two operands;
		/// any exception or empty result also gives null.
		/// </summary>
		internal OCCTShape CreateExactBakedOutlineForDirectMarking()
		{
			if( this.TransientCurvePaths != null || this.Operands?.Count >= 2 || !this.HasPathData )
			{
				return null;
			}
			try
			{
				var paths = this.GetCurvePaths();
				if( paths == null || paths.Count == 0 )
				{
					return null;
				}
				var outline = Boolean2DTool.RebuildAsWires(
					this.AssembleCombinedOutlines( paths ), true );
				return outline == null || outline.IsNull()
					? null
					: this._ApplyScaleSkewToShape( outline );
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Recursively transforms compounds and wires child by child. A null compound child is
		/// skipped, but a null wire edge or any thrown error surfaces as InvalidOperationException,
		/// so a wire never comes back with an edge missing. Planar faces are rebuilt on their
		/// original surface with transformed wires; anything else falls back to
		/// BRepBuilderAPI_GTransform and returns null if that fails.
		/// </summary>
		private OCCTShape TransformShapeByPoles( OCCTShape shape, gp_GTrsf transform )
		{
			// 1) 验证入参
			if( shape == null )
			{
				return null;
			}
			// 2) 根据 ShapeType 分发
			if( shape.ShapeType() == TopAbs_ShapeEnum.TopAbs_COMPOUND )
			{
				// 创建 compound
				var builder = new BRep_Builder();
				var resultCompound = new TopoDS_Compound();
				builder.MakeCompound( resultCompound );

				// 遍历子形状
				var it = new TopoDS_Iterator( shape );
				while( it.More() )
				{
					try
					{
						var child = it.Value();
						var newChild = TransformShapeByPoles( child, transform ); // 递归处理
						if( newChild != null )
						{
							builder.Add( resultCompound, newChild );
						}
					}
					catch( Exception ex )
					{
						// 子形状变换失败时整体报错，不静默丢弃
						throw new InvalidOperationException( "Could not apply scale or skew to a compound child.", ex );
					}
					it.Next();
				}

				return resultCompound;
			}
			else if( shape.ShapeType() == TopAbs_ShapeEnum.TopAbs_WIRE )
			{
				// wire
				var builder = new BRep_Builder();
				var newWire = new TopoDS_Wire();
				builder.MakeWire( newWire );

				// 遍历 wire 里的边
				var it = new TopoDS_Iterator( shape );
				while( it.More() )
				{
					try
					{
						var child = it.Value();
						var newEdge = TransformShapeByPoles( child, transform );
						if( newEdge == null )
						{
							throw new InvalidOperationException( "Could not apply scale or skew to a wire edge." );
						}
						builder.Add( newWire, newEdge );
					}
					catch( Exception ex )
					{
						// 边变换失败时整条 wire 报错，不返回断开的 wire
						throw new InvalidOperationException( "Could not apply scale or skew to a wire edge.", ex );
					}
					it.Next();
				}

				return newWire;
			}
			else if( shape.ShapeType() == TopAbs_ShapeEnum.TopAbs_EDGE )
			{
				// edge
				return TransformEdgeByPoles( TopoDS.Edge( shape ), transform );
			}
			else if( shape.ShapeType() == TopAbs_ShapeEnum.TopAbs_FACE )
			{
				// 平面 face：保留 face 的曲面，只替换为已变换的 wire。
				try
				{
					var srcFace = TopoDS.Face( shape );
					var surface = BRep_Tool.Surface( srcFace );
					// Only faces on a plane are rebuilt this way; if no wire transforms, or an
					// exception occurs, the face falls through to the generic transform below.
					if( surface is Geom_Plane )
					{
						var faceBuilder = new BRep_Builder();
						var outFace = new TopoDS_Face();
						faceBuilder.MakeFace( outFace, surface, BRep_Tool.Tolerance( srcFace ) );
						var wireExplorer = new TopExp_Explorer(
							srcFace, TopAbs_ShapeEnum.TopAbs_WIRE, TopAbs_ShapeEnum.TopAbs_SHAPE);
						bool hasTransformedWire = false;
						while( wireExplorer.More() )
						{
							var outer = TopoDS.Wire( wireExplorer.Current() );
							var tw = TransformShapeByPoles(outer, transform);
							if (tw != null && !tw.IsNull() && tw.ShapeType() == TopAbs_ShapeEnum.TopAbs_WIRE)
							{
								faceBuilder.Add(outFace, tw);
								hasTransformedWire = true;
							}
							wireExplorer.Next();
						}
						if( hasTransformedWire )
						{
							return outFace;
						}
					}
				}
				catch { }
			}
			// 其他形状类型，尝试通用变换
			try
			{
				var gtransform = new BRepBuilderAPI_GTransform(shape, transform, true);
				if( gtransform.IsDone() )
				{
					return gtransform.Shape();
				}
			}
			catch { }
			// 若转换无效或不支持，就返回 null
			return null;
		}

		/// <summary>
		/// B-spline and Bezier curves, including ones that are the basis of a trimmed curve, are
		/// transformed by moving the poles of a copy, which keeps them exact under non-uniform
		/// scale and shear. The new edge reuses the original parameter range and orientation. Other
		/// curve types try BRepBuilderAPI_GTransform, then conversion to NURBS followed by a
		/// recursive call on the converted edge.
		/// </summary>
		private OCCTEdge TransformEdgeByPoles( OCCTEdge edge, gp_GTrsf transform )
		{
			double f = 0;
			double l = 0;
			var curve = BRep_Tool.Curve( edge, ref f, ref l );
			if( curve == null )
			{
				return null;
			}
			// 尝试转换 BSpline / Bezier / Trimmed
			Geom_Curve transformedCurve = null;

			// 若是 Geom_TrimmedCurve
			Geom_Curve basis = curve;
			if( basis is Geom_TrimmedCurve trimmed )
			{
				basis = trimmed.BasisCurve();
			}

			if( basis is Geom_BSplineCurve bs )
			{
				// 克隆
				var copyBs = bs.Copy() as Geom_BSplineCurve;
				// 遍历极点 & 变换
				for( int i = 1; i <= copyBs.NbPoles(); i++ )
				{
					var pole = copyBs.Pole( i );
					var xyz = pole.Coord;
					transform.Transforms( ref xyz );
					copyBs.SetPole( i, new Pnt( xyz ) );
				}
				transformedCurve = copyBs;
			}
			else if( basis is Geom_BezierCurve bc )
			{
				// 克隆
				var copyBc = bc.Copy() as Geom_BezierCurve;
				// 遍历极点
				for( int i = 1; i <= copyBc.NbPoles(); i++ )
				{
					var pole = copyBc.Pole( i );
					var xyz = pole.Coord;
					transform.Transforms( ref xyz );
					copyBc.SetPole( i, new Pnt( xyz ) );
				}
				transformedCurve = copyBc;
			}
			else
			{
				// 尝试使用 BRepBuilderAPI_GTransform
				try
				{
					var gtrsf = new BRepBuilderAPI_GTransform(edge, transform, true);
					if( gtrsf.IsDone() )
					{
						var result = gtrsf.Shape();
						if( result != null && !result.IsNull() )
						{
							return TopoDS.Edge( result );
						}
					}
				}
				catch { }

				// 若 GTransform 也失败，尝试转换为BSpline曲线
				try
				{
					var nurbs = new BRepBuilderAPI_NurbsConvert(edge);
					if( nurbs.IsDone() )
					{
						var converted = nurbs.Shape();
						if( converted != null && !converted.IsNull() )
						{
							var newEdge = TopoDS.Edge( converted );
							// 递归处理转换后的边
							return TransformEdgeByPoles(newEdge, transform);
						}
					}
				}
				catch { }

				return null;
			}

			// 若 newCurve 不为空，则构建 BRepBuilderAPI_MakeEdge
			if( transformedCurve != null )
			{
				var mkE = new BRepBuilderAPI_MakeEdge( transformedCurve, f, l );
				if( mkE.IsDone() )
				{
					var newEdge = mkE.Edge();
					// 保持原边方向
					newEdge.Orientation( edge.Orientation() );
					return newEdge;
				}
			}
			return null;
		}
		/// <summary>
		/// The curve is added to the body before any operand, then operands are added in the order
		/// given.
		/// </summary>
		public static PathCurve Create(Body targetBody, params IShapeOperand[] operands)
		{
			PathCurve curve = new PathCurve();
			targetBody.AddShape(curve, true);
			foreach (var operand in operands)
			{
				curve.AddOperand(operand);
			}
			return curve;
		}

		/// <summary>
		/// 把当前 XOR 结果写回 _BakedCurvePaths，并解除所有操作数。
		/// </summary>
		public bool BakeResultAndDetachOperands()
		{
			// With fewer than two operands nothing is baked, and the result only tells whether
			// path data exists.
			if( this.Operands.Count < 2 )
			{
				return this.HasPathData;
			}
			if( !Boolean2DTool.ExecuteXor(
				this.Operands,
				this.GetOperandBRep,
				LinearDeflection,
				ScaleFactor,
				out var results,
				msg => Messages.Error( "Path freeze / current Boolean contour: " + msg ) ) )
			{
				return false;
			}
			var serialized = Boolean2DTool.SerializePaths( results );
			// The wire rebuild must succeed before any state changes; the shape is only a check
			// and is disposed. As in SetClosedPathState, undo for the body shape, data block and
			// path state is recorded before the fields change.
			using( var shape = Boolean2DTool.RebuildAsWires( results, true ) )
			{
				if( shape == null )
				{
					return false;
				}

				var modelOwner = GetPathStateOwner();
				if( !this.IsDeserializing && !CreationPreview.IsDetached( this ) &&
					modelOwner != null )
				{
					modelOwner.UndoHandler.AddPropertyChange( this.Body, nameof( Body.Shape ), null );
					modelOwner.UndoHandler.AddDataBlockChange( this.Body );
				}
				CapturePathStateUndo( modelOwner );
				this._BakedCurvePaths = serialized;
				this._CompactPolylinePaths = null;
				this._PathClosingArchives = new List<PathClosingArchive>();
				foreach( var operand in this.Operands )
				{
					operand?.RemoveDependent( this );
				}
				this.Operands.Clear();
				modelOwner?.MarkAsUnsaved();
				this.PublishPathState();
				this.RaiseGeometryPropertyChanged( nameof( this.ChildCount ) );
				modelOwner?.InstanceChanged( this.Body );
				return true;
			}
		}

		/// <summary>
		/// IsCombinedObject 为真（且非向量组合）时，把首尾相接的连续开放路径
		/// 组合为一条闭合路径；闭合路径与无法闭合的序列保持不变。
		/// 端点容差为 CombinedPathEndpointTolerance。
		/// </summary>
		private List<Boolean2DTool.CurvePath> AssembleCombinedOutlines(
			List<Boolean2DTool.CurvePath> paths )
		{
			return this.AssembleCombinedOutlines<Boolean2DTool.CurvePath, Boolean2DTool.CurveSegment>(
				paths,
				path => path == null || path.IsClosed ? null : path.Segments,
				segment => segment.StartPoint,
				segment => segment.EndPoint,
				segments => new Boolean2DTool.CurvePath { IsClosed = true, Segments = segments } );
		}

		/// <summary>
		/// 直接序列化路径的组合版本。
		/// </summary>
		private List<Boolean2DTool.SerializedPath> AssembleCombinedOutlines(
			List<Boolean2DTool.SerializedPath> paths )
		{
			return this.AssembleCombinedOutlines<Boolean2DTool.SerializedPath, Boolean2DTool.SerializedSegment>(
				paths,
				path => path == null || path.IsClosed ? null : path.Segments,
				segment => new Pnt2d( segment.StartX, segment.StartY ),
				segment => new Pnt2d( segment.EndX, segment.EndY ),
				segments => new Boolean2DTool.SerializedPath { IsClosed = true, Segments = segments } );
		}

		private List<TPath> AssembleCombinedOutlines<TPath, TSegment>(
			List<TPath> paths,
			Func<TPath, List<TSegment>> openSegments,
			Func<TSegment, Pnt2d> startPoint,
			Func<TSegment, Pnt2d> endPoint,
			Func<List<TSegment>, TPath> createClosedPath )
		{
			// Walks the list once. From each open path it extends a chain over the following open
			// paths while each one starts within tolerance of the chain's end and is not itself
			// closed end to end. When the chain's end returns to its first point, those paths are
			// replaced, in place and in order, by one closed path of their segments. Example: open
			// A (0,0)->(1,0), B (1,0)->(1,1), C (1,1)->(0,0) become one closed path of three
			// segments. If nothing combines, the input list itself is returned.
			const double tolerance = PathCurve.CombinedPathEndpointTolerance;
			bool Connected( Pnt2d left, Pnt2d right ) => left.Distance( right ) <= tolerance;

			// Only combined objects that are not vector union objects, and only lists of two or
			// more paths, are assembled.
			if( !this.IsCombinedObject || this.IsVectorUnionObject || paths == null || paths.Count <= 1 )
			{
				return paths;
			}

			List<TPath> assembled = null;
			int copiedIndex = 0;

			// When a chain breaks, nextIndex has already moved past it, so its paths are not tried
			// again as chain starts; they are copied unchanged later.
			for( int startIndex = 0, nextIndex; startIndex < paths.Count - 1; startIndex = nextIndex )
			{
				nextIndex = startIndex + 1;
				if( !( openSegments( paths[ startIndex ] ) is { Count: > 0 } current ) )
				{
					continue;
				}

				var connectedEnd = endPoint( current[ current.Count - 1 ] );
				var first = startPoint( current[ 0 ] );

				while( !Connected( first, connectedEnd ) && nextIndex < paths.Count )
				{
					if( !( openSegments( paths[ nextIndex ] ) is { Count: > 0 } path ) )
					{
						break;
					}

					var nextStart = startPoint( path[ 0 ] );
					var nextEnd = endPoint( path[ path.Count - 1 ] );
					if( !Connected( connectedEnd, nextStart ) || Connected( nextStart, nextEnd ) )
					{
						break;
					}

					connectedEnd = nextEnd;
					nextIndex++;
					if( Connected( first, connectedEnd ) )
					{
						assembled ??= new List<TPath>( paths.Count );
						while( copiedIndex < startIndex )
						{
							assembled.Add( paths[ copiedIndex ] );
							copiedIndex++;
						}

						var combinedSegments = new List<TSegment>();
						for( ; copiedIndex < nextIndex; copiedIndex++ )
						{
							combinedSegments.AddRange( openSegments( paths[ copiedIndex ] ) );
						}
						assembled.Add( createClosedPath( combinedSegments ) );
					}
				}
			}

			// Paths after the last combined chain are appended unchanged.
			if( assembled == null )
			{
				return paths;
			}

			while( copiedIndex < paths.Count )
			{
				assembled.Add( paths[ copiedIndex ] );
				copiedIndex++;
			}
			return assembled;
		}
		/// <summary>
		/// Baked data is deserialized from a clone rather than from the stored list; compact data
		/// becomes line segments at full resolution; returns null when there is no data.
		/// </summary>
		public List<Boolean2DTool.CurvePath> GetCurvePaths()
		{
			if( this.HasSerializedPathData )
			{
				return Boolean2DTool.DeserializePaths( CloneBakedPaths( this.BakedCurvePaths ) );
			}
			if( !this.UsesCompactPolylinePaths )
			{
				return null;
			}
			return this.BuildCompactCurvePaths( usePreview: false );
		}

		/// <summary>
		/// Null input is ignored and unchanged input is skipped, so neither creates an undo entry
		/// nor clears closing archives; otherwise the paths become baked data and compact data is
		/// dropped.
		/// </summary>
		public void SetCurvePaths(List<Boolean2DTool.CurvePath> paths)
		{
			if( paths == null )
			{
				return;
			}
			if( this.CanonicalPathsUnchanged( paths ) )
			{
				return;
			}
			var serialized = Boolean2DTool.SerializePaths( paths );
			this.ReplacePathGeometry( serialized, null );
		}

		/// <summary>
		/// True only when compact data is authoritative, no usable path has a non-finite
		/// coordinate, and at least one path has a segment; paths that are too short or have odd
		/// coordinate counts are skipped, not rejected.
		/// </summary>
		internal bool HasValidCompactLinePaths()
		{
			if( !this.UsesCompactPolylinePaths )
			{
				return false;
			}
			bool hasSegment = false;
			foreach( var path in this._CompactPolylinePaths )
			{
				var coordinates = path?.Coordinates;
				if( coordinates == null || coordinates.Length < 4 ||
					(coordinates.Length & 1) != 0 )
				{
					continue;
				}
				for( int index = 0; index < coordinates.Length; index++ )
				{
					if( !double.IsFinite( coordinates[ index ] ) )
					{
						return false;
					}
				}
				hasSegment |= GetCompactSegmentCount( path ) > 0;
			}
			return hasSegment;
		}

		/// <summary>
		/// Converts compact polylines to line-segment paths, pairing the i-th buildable compact
		/// path with the i-th polyline. Consecutive points within 1e-12 are skipped, so repeated
		/// vertices yield no zero-length segments.
		/// </summary>
		private List<Boolean2DTool.CurvePath> BuildCompactCurvePaths( bool usePreview )
		{
			var result = new List<Boolean2DTool.CurvePath>();
			var editablePaths = this._CompactPolylinePaths
				.Where( path => GetCompactSegmentCount( path ) > 0 && BuildCompactPolyline( path, 1 ) != null )
				.ToList();
			var polylines = this.BuildCompactPolylines( usePreview );
			int canonicalCount = Math.Min( editablePaths.Count, polylines.Count );
			for( int pathIndex = 0; pathIndex < canonicalCount; pathIndex++ )
			{
				var points = polylines[ pathIndex ];
				if( points == null || points.Length < 2 )
					continue;
				var path = new Boolean2DTool.CurvePath
				{
					IsClosed = editablePaths[pathIndex].IsClosed,
					OperandIndex = editablePaths[pathIndex].OperandIndex,
				};
				for( int pointIndex = 1; pointIndex < points.Length; pointIndex++ )
				{
					if( points[ pointIndex - 1 ].Distance( points[ pointIndex ] ) > 1e-12 )
					{
						path.Segments.Add( new Boolean2DTool.LineSegment(
							points[ pointIndex - 1 ], points[ pointIndex ] ) );
					}
				}
				if( path.Segments.Count > 0 )
				{
					result.Add( path );
				}
			}
			return result;
		}

		/// <summary>
		/// Produces one point array per compact path that has segments. Without preview, or under
		/// the limit, each path keeps its full segment count. Otherwise counts get the same
		/// structural minimum and proportional split as CreateManagedDisplayPreviewPaths. Paths
		/// with non-finite or unusable coordinates yield no array.
		/// </summary>
		private IReadOnlyList<Pnt2d[]> BuildCompactPolylines( bool usePreview )
		{
			if( !this.UsesCompactPolylinePaths )
			{
				return Array.Empty<Pnt2d[]>();
			}
			var editablePaths = this._CompactPolylinePaths
				.Where( path => GetCompactSegmentCount( path ) > 0 )
				.ToList();
			if( editablePaths.Count == 0 )
			{
				return Array.Empty<Pnt2d[]>();
			}
			int[] counts = new int[ editablePaths.Count ];
			long total = 0;
			for( int index = 0; index < editablePaths.Count; index++ )
			{
				counts[ index ] = GetCompactSegmentCount( editablePaths[ index ] );
				total += counts[ index ];
			}
			if( usePreview && total > this.EffectiveDisplayPreviewSegmentLimit )
			{
				long structuralMinimum = 0;
				long structuralAvailable = 0;
				for( int index = 0; index < editablePaths.Count; index++ )
				{
					int available = counts[ index ];
					int structural = Math.Min(
						available,
						editablePaths[ index ].IsClosed ? 4 : 2 );
					counts[ index ] = Math.Max( 1, structural );
					structuralMinimum += counts[ index ];
					structuralAvailable += available - counts[ index ];
				}
				long target = Math.Max(
					this.EffectiveDisplayPreviewSegmentLimit,
					structuralMinimum );
				long extra = Math.Min(
					Math.Max( 0, target - structuralMinimum ),
					structuralAvailable );
				long assigned = 0;
				if( extra > 0 && structuralAvailable > 0 )
				{
					for( int index = 0; index < editablePaths.Count; index++ )
					{
						long remaining = GetCompactSegmentCount( editablePaths[ index ] ) - counts[ index ];
						int raise = (int)(extra * remaining / structuralAvailable);
						counts[ index ] += raise;
						assigned += raise;
					}
					long remainder = extra - assigned;
					for( int index = 0; remainder > 0 && index < editablePaths.Count; index++ )
					{
						if( counts[ index ] < GetCompactSegmentCount( editablePaths[ index ] ) )
						{
							counts[ index ]++;
							remainder--;
						}
						if( index == editablePaths.Count - 1 && remainder > 0 )
						{
							index = -1;
						}
					}
				}
			}
			var result = new List<Pnt2d[]>( editablePaths.Count );
			for( int index = 0; index < editablePaths.Count; index++ )
			{
				var polyline = BuildCompactPolyline( editablePaths[ index ], counts[ index ] );
				if( polyline != null )
					result.Add( polyline );
			}
			return result;
		}

		/// <summary>
		/// Picks segmentBudget+1 points, with the budget clamped to 1..edge count, spread evenly
		/// over the vertices by integer division. Closed, with 10 distinct vertices and budget 4,
		/// it picks vertices 0, 2, 5, 7 and repeats vertex 0 at the end. Open, with 10 vertices and
		/// budget 3, it picks 0, 3, 6, 9, the last always being the final vertex. Any non-finite
		/// coordinate returns null.
		/// </summary>
		private static Pnt2d[] BuildCompactPolyline( CompactPolylinePath path, int segmentBudget )
		{
			var coordinates = path?.Coordinates;
			int vertexCount = coordinates != null ? coordinates.Length / 2 : 0;
			if( vertexCount < 2 || (coordinates.Length & 1) != 0 )
			{
				return null;
			}
			for( int index = 0; index < coordinates.Length; index++ )
			{
				if( !double.IsFinite( coordinates[ index ] ) )
				{
					return null;
				}
			}

			int distinctVertexCount = path.IsClosed &&
				coordinates[ 0 ] == coordinates[ (vertexCount - 1) * 2 ] &&
				coordinates[ 1 ] == coordinates[ (vertexCount - 1) * 2 + 1 ]
				? vertexCount - 1 : vertexCount;
			int edgeCount = path.IsClosed ? distinctVertexCount : distinctVertexCount - 1;
			if( distinctVertexCount < 2 || edgeCount < 1 )
			{
				return null;
			}

			int segmentCount = Math.Clamp( segmentBudget, 1, edgeCount );
			var result = new Pnt2d[ segmentCount + 1 ];
			if( path.IsClosed )
			{
				for( int index = 0; index < segmentCount; index++ )
				{
					int vertex = (int)((long)index * distinctVertexCount / segmentCount);
					result[ index ] = new Pnt2d( coordinates[ vertex * 2 ], coordinates[ vertex * 2 + 1 ] );
				}
				result[ segmentCount ] = result[ 0 ];
			}
			else
			{
				for( int index = 0; index <= segmentCount; index++ )
				{
					int vertex = index == segmentCount
						? distinctVertexCount - 1
						: (int)((long)index * (distinctVertexCount - 1) / segmentCount);
					result[ index ] = new Pnt2d( coordinates[ vertex * 2 ], coordinates[ vertex * 2 + 1 ] );
				}
			}
			return result;
		}

		/// <summary>
		/// 使烘焙路径失效时同步丢弃边界和显示缓存。
		/// </summary>
		public override void Invalidate()
		{
			// Managed caches are cleared before the base call, in both this override and
			// InvalidateDisplay.
			this.ClearManagedDisplayCaches();
			base.Invalidate();
		}

		public override void InvalidateDisplay()
		{
			this.ClearManagedDisplayCaches();
			base.InvalidateDisplay();
		}

		/// <summary>
		/// Resets every managed cache, the affine bounds signature included, so the next read
		/// recomputes from the current state.
		/// </summary>
		private void ClearManagedDisplayCaches()
		{
			this._AffineBoundsSignature = -1;
			this._BakedBoundsValid = false;
			this._GeometryBoundsCache = DisplayBounds2D.Empty;
			this._GeometryBoundsCacheSignature = -1;
			this._DisplayPolylineCache = null;
			this._DisplayPolylineCacheSignature = -1;
			this._DisplayBoundsCache = DisplayBounds2D.Empty;
			this._DisplayBoundsCacheSignature = -1;
		}

		private long _DisplayPolylineCacheSignature = -1;
		private long _DisplayBoundsCacheSignature = -1;
		private DisplayBounds2D _DisplayBoundsCache = DisplayBounds2D.Empty;

		/// <summary>
		/// 获取显示用折线（已应用缩放/倾斜），按 DisplaySignature 缓存。
		/// 预览模式下路径段数受上限约束，不影响加工输出。
		/// </summary>
		public IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
		{
			long signature = this.DisplaySignature;
			if( _DisplayPolylineCache != null && _DisplayPolylineCacheSignature == signature )
			{
				return _DisplayPolylineCache;
			}

			// The tolerance given to the tessellator is derived from 0.01 and the current scale
			// and shear by GetLocalTolerance.
			double tanX = Math.Tan( this._SkewAngle.ToRad() );
			double tanY = Math.Tan( this._SkewAngleY.ToRad() );
			double localTolerance = ManagedCurveTessellator.GetLocalTolerance(
				_ScaleX, tanX, tanY, _ScaleY, 0.01 );
			IReadOnlyList<Pnt2d[]> rawPolylines;
			if( TransientCurvePaths != null && TransientCurvePaths.Count > 0 )
			{
				rawPolylines = ManagedCurveTessellator.Build(
					AssembleCombinedOutlines( TransientCurvePaths ),
					localTolerance,
					4096,
					false,
					PathCurve.PathConnectionTolerance );
			}
			else
			{
				// With direct hatch support the full geometry is always drawn, because
				// GetDisplayHatches computes hatches from these polylines.
				bool usePreview = this.IsDisplayPreviewActive && !this.SupportsDirectHatch;
				if( this.UsesCompactPolylinePaths )
				{
					rawPolylines = this.BuildCompactPolylines( usePreview );
				}
				else
				{
				var assembledBaked = AssembleCombinedOutlines(this.BakedCurvePaths);
				var displayPaths = usePreview
					? CreateManagedDisplayPreviewPaths( assembledBaked )
					: assembledBaked;
				rawPolylines = ManagedCurveTessellator.BuildSerialized(
					displayPaths,
					localTolerance,
					usePreview ? PathCurve.ManagedPreviewPointsPerCurveSegment : 4096,
					false,
					PathCurve.PathConnectionTolerance );
				}
			}

			// The scale and skew are written into the point arrays held by this list, and the
			// transformed list is cached under the current signature.
			var result = new List<Pnt2d[]>( rawPolylines );
			_ApplyDisplayScaleSkew( result );
			_DisplayPolylineCache = result;
			_DisplayPolylineCacheSignature = signature;
			return _DisplayPolylineCache;
		}

		/// <summary>
		/// Both single-argument overloads use the default continuity tolerance.
		/// </summary>
		public IReadOnlyList<Pnt2d[]> GetBooleanPolylines( double localTolerance )
			=> BuildBooleanPolylines( localTolerance, PathConnectionTolerance );

		public IReadOnlyList<Pnt2d[]> GetPathPolylines( double localTolerance )
			=> BuildBooleanPolylines( localTolerance, PathConnectionTolerance );

		public IReadOnlyList<Pnt2d[]> GetPathPolylines(
			double localTolerance,
			double localContinuityTolerance )
			=> BuildBooleanPolylines( localTolerance, localContinuityTolerance );

		/// <summary>
		/// Returns all contours as one set, or no sets when there are none.
		/// </summary>
		public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(
			double localTolerance,
			double localClosureTolerance )
		{
			var contours = this.BuildBooleanPolylines( localTolerance, localClosureTolerance );
			return contours.Count == 0
				? Array.Empty<IReadOnlyList<Pnt2d[]>>()
				: new IReadOnlyList<Pnt2d[]>[] { contours };
		}

		/// <summary>
		/// Always works at full resolution: transient or baked paths go through the tessellator
		/// with closure enabled, and compact data through BuildCompactPolylines without preview.
		/// Both tolerances are converted into local units for the current scale and shear; a
		/// closure tolerance that is not positive, NaN included, returns no contours.
		/// </summary>
		private IReadOnlyList<Pnt2d[]> BuildBooleanPolylines(
			double localTolerance,
			double localClosureTolerance )
		{
			double tanX = Math.Tan( this._SkewAngle.ToRad() );
			double tanY = Math.Tan( this._SkewAngleY.ToRad() );
			double localLinear = ManagedCurveTessellator.GetLocalTolerance(
				this._ScaleX,
				tanX,
				tanY,
				this._ScaleY,
				localTolerance );
			double localClosure = ManagedCurveTessellator.GetStrictLocalTolerance(
				this._ScaleX,
				tanX,
				tanY,
				this._ScaleY,
				localClosureTolerance );
			if( !( localClosure > 0 ) )
			{
				return Array.Empty<Pnt2d[]>();
			}

			IReadOnlyList<Pnt2d[]> timeTableContours;
			if( TransientCurvePaths != null && TransientCurvePaths.Count > 0 )
			{
				timeTableContours = ManagedCurveTessellator.Build(
					AssembleCombinedOutlines( TransientCurvePaths ),
					localLinear,
					2000000,
					true,
					localClosure );
			}
			else if( this.UsesCompactPolylinePaths )
			{
				timeTableContours = this.BuildCompactPolylines( usePreview: false );
			}
			else
			{
				timeTableContours = ManagedCurveTessellator.BuildSerialized(
					AssembleCombinedOutlines( this.BakedCurvePaths ),
					localLinear,
					2000000,
					true,
					localClosure );
			}

			var contours = new List<Pnt2d[]>( timeTableContours );
			_ApplyDisplayScaleSkew( contours );
			return contours;
		}

		/// <summary>
		/// Like the display polylines but without preview, caching or transient paths, so marking
		/// always uses the complete stored geometry.
		/// </summary>
		internal IReadOnlyList<Pnt2d[]> GetFullPolylinesForDirectMarking()
		{
			double tanX = Math.Tan( this._SkewAngle.ToRad() );
			double tanY = Math.Tan( this._SkewAngleY.ToRad() );
			double localTolerance = ManagedCurveTessellator.GetLocalTolerance(
				this._ScaleX, tanX, tanY, this._ScaleY, 0.01 );
			IReadOnlyList<Pnt2d[]> rawPolylines = this.UsesCompactPolylinePaths
				? this.BuildCompactPolylines( usePreview: false )
				: ManagedCurveTessellator.BuildSerialized(
					AssembleCombinedOutlines( this.BakedCurvePaths ),
					localTolerance,
					4096,
					false,
					PathCurve.PathConnectionTolerance );
			var result = new List<Pnt2d[]>( rawPolylines );
			_ApplyDisplayScaleSkew( result );
			return result;
		}

		/// <summary>
		/// Scans the display polylines, so in preview mode the bounds come from the thinned
		/// geometry; an empty result caches DisplayBounds2D.Empty.
		/// </summary>
		public DisplayBounds2D GetDisplayBounds()
		{
			long signature = this.DisplaySignature;
			if( _DisplayBoundsCacheSignature == signature )
			{
				return _DisplayBoundsCache;
			}

			var polylines = this.GetDisplayPolylines();
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			foreach( var chain in polylines )
			{
				if( chain == null )
				{
					continue;
				}
				foreach( var point in chain )
				{
					if( point.X < minX ) minX = point.X;
					if( point.Y < minY ) minY = point.Y;
					if( point.X > maxX ) maxX = point.X;
					if( point.Y > maxY ) maxY = point.Y;
				}
			}
			_DisplayBoundsCache = minX <= maxX && minY <= maxY
				? new DisplayBounds2D( minX, minY, maxX, maxY )
				: DisplayBounds2D.Empty;
			_DisplayBoundsCacheSignature = signature;
			return _DisplayBoundsCache;
		}

		/// <summary>
		/// 对折线应用缩放 + 斜切变换（与 _ApplyScaleSkewToShape 一致）。
		/// </summary>
		private void _ApplyDisplayScaleSkew( List<Pnt2d[]> result )
		{
			if( result == null || result.Count == 0 )
			{
				return;
			}
			// Points are rewritten in place; with ScaleX 2 and a 45° x skew, (1,1) becomes (2*1 +
			// 1*1, 1) = (3,1).
			if( Math.Abs( this._ScaleX - 1.0 ) > 1e-12 ||
				Math.Abs( this._ScaleY - 1.0 ) > 1e-12 ||
				Math.Abs( this._SkewAngle ) > 1e-12 ||
				Math.Abs( this._SkewAngleY ) > 1e-12 )
			{
				double tanSkewX = Math.Tan( this._SkewAngle.ToRad() );
				double tanSkewY = Math.Tan( this._SkewAngleY.ToRad() );
				for( int ci = 0; ci < result.Count; ci++ )
				{
					var polyline = result[ ci ];
					for( int pi = 0; pi < polyline.Length; pi++ )
					{
						var point = polyline[ pi ];
						polyline[ pi ] = new Pnt2d(
							point.X * this._ScaleX + tanSkewX * point.Y,
							tanSkewY * point.X + point.Y * this._ScaleY );
					}
				}
			}
		}

		public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill( this.Engraving );

		/// <summary>
		/// Hatches are computed from the display polylines; the third argument is true for combined
		/// or vector union objects.
		/// </summary>
		public IReadOnlyList<Pnt2d[]> GetDisplayHatches()
		{
			return DirectHatchHelper.Hatches(
				this.GetDisplayPolylines(),
				this.Engraving,
				this.IsCombinedObject || this.IsVectorUnionObject );
		}

		/// <summary>
		/// Captures references to the current lists, not copies; the returned action puts them back
		/// and publishes the path state without recording undo.
		/// </summary>
		internal Action CaptureGroupCleanupRollback()
		{
			var before = this.ReadClosureValues();
			return () =>
			{
				_BakedCurvePaths = before.Baked;
				_CompactPolylinePaths = before.Compact;
				_PathClosingArchives = before.Archives;
				_BakedBoundsValid = false;
				PublishPathState();
			};
		}
		#endregion
	}
}
