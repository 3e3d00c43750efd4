/*
 * Handles the machine side of a nesting scene: which machine is current, how candidate tool axes
 * are clamped to that machine's angle limits, the default camera view and zoom, and the orbit
 * decorator and collision objects drawn around the material block. SetCurrentMachineDescriptor is
 * the hub. It swaps the descriptor, can realign the material block, refreshes colliders and
 * reconstructions, raises CurrentMachineDescriptorChanged and resets the view. Serialization
 * stores only the machine's long descriptor name. OnDeserializedSceneFile then rebuilds
 * non-serialized state and resolves the machine again, asking the user when the stored one no
 * longer exists. Visibility helpers for parts, colliders and the decorator share the
 * collision-object list and the decorator field.
 */
namespace DentalNesting;

using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using ExoNetBinarySerialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Serialization;
using static DentalBaseDotNet.Matrix4;
using static DentalData.Config;
using static DentalHelperLib.Compatibility;
using static DentalHelperLib.DentalExceptionHelper;
using static DentalHelperLib.FileDataFormatHelper;
using AxisBox = DentalBaseDotNet.AxisBox;
using CNCServerConnection = DentalConfig.CNCServerConnection;
using ConfigBase = DentalConfig.ConfigBase;
using DataBase = DentalData.DataBase;
using Exception = System.Exception;
using Math = System.Math;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Path = System.IO.Path;
using Thread = System.Threading.Thread;
using Thickness = System.Windows.Thickness;
using TimeSpan = System.TimeSpan;
using Application = System.Windows.Application;

public partial class Nesting : IDisposable, INesting
{
	/// <summary>
	/// Limits a candidate axis to the tilt range allowed for the chosen clamp type and returns the
	/// clamped unit direction. AxisZ and DefaultInclination always yield MachineAxisZ, whatever the
	/// input axis is.
	/// </summary>
	public Vec3 ClampAxis( Vec3 avgAxis, ClampMachineAxisLimits clampType ) {
		if( clampType == ClampMachineAxisLimits.AxisZ ) {
			return this.MachineAxisZ;
		}

		// NaN, infinite or zero axes, and the None clamp type, come back unchanged because there
		// is no direction to clamp or no limit to apply.
		if( avgAxis.isNaN_Or_Infinity || avgAxis.isZeroVector || clampType == ClampMachineAxisLimits.None ) {
			return avgAxis;
		}

		// With no current machine, the default descriptor still supplies limits, so clamping works
		// before any machine is chosen.
		MachineDescriptor machine = this.CurrentMachineDescriptor ?? MachineDescriptor.MachineDescriptorWithDefaultSettings;

		double rotAngleACW = 0;
		double rotAngleCW  = 0;

		// Each case converts a degree limit, first narrowed by the material parameters, to
		// radians. For example, 30° becomes 30/180·π ≈ 0.5236.
		switch( clampType ) {
			default:
			// An unknown enum value throws only under an attached debugger. Otherwise both limits
			// stay 0 and the axis is clamped with them.
			if( Debugger.IsAttached ) {
				throw new Exception( "enum ClampMachineAxisLimits" );
			}
			break;
			case ClampMachineAxisLimits.Machine:
			rotAngleACW = this.LimitMachineAngleByMaterialParametersA( machine.MachineAngleA ) / 180.0 * Math.PI;
			rotAngleCW  = this.LimitMachineAngleByMaterialParametersB( machine.MachineAngleB ) / 180.0 * Math.PI;
			break;
			case ClampMachineAxisLimits.StampOut:
			rotAngleACW = this.LimitMachineAngleByMaterialParametersA( machine.MaxStampOutAngleA ) / 180.0 * Math.PI;
			rotAngleCW  = this.LimitMachineAngleByMaterialParametersB( machine.MaxStampOutAngleB ) / 180.0 * Math.PI;
			break;
			case ClampMachineAxisLimits.AxisZ:
			case ClampMachineAxisLimits.DefaultInclination:
			return this.MachineAxisZ;
			case ClampMachineAxisLimits.ManualRotation:
			rotAngleACW = this.LimitMachineAngleByMaterialParametersA( machine.MaxUserManualRotationAngleA ) / 180.0 * Math.PI;
			rotAngleCW  = this.LimitMachineAngleByMaterialParametersB( machine.MaxUserManualRotationAngleB ) / 180.0 * Math.PI;
			break;
		}

		// ClampAxisToAxisZ measures against world Z. A tilted machine axis is first rotated onto
		// world Z, the axis is clamped in that frame, and the result is rotated back with the
		// inverse matrix.
		if( !this.MachineAxisZ.Equals( Vec3.AxisZ ) ) {
			Matrix4 clusterOne = Matrix4.Rotation( this.MachineAxisZ, Vec3.AxisZ );
			Vec3    clusterTwo = clusterOne.MultDirMatrix( avgAxis ).GetNormalized();
			Vec3    tempAxis   = this.ClampAxisToAxisZ( clusterTwo, rotAngleACW, rotAngleCW ).GetNormalized();

			// When clamping left the rotated axis equal within single precision, the original
			// input is returned. This avoids the small drift of the rotate and unrotate round
			// trip.
			if( tempAxis.isEqual_SinglePrecision( clusterTwo ) ) {
				return avgAxis;
			}
			return clusterOne.Inverse().MultDirMatrix( tempAxis ).GetNormalized();
		}

		return this.ClampAxisToAxisZ( avgAxis, rotAngleACW, rotAngleCW );
	}

	/// <summary>
	/// Passing NaN as the angle selects the plain non-rolled view in the full overload.
	/// </summary>
	public void SetDefaultView( bool enforceDraw ) {
		this.SetDefaultView( enforceDraw, Double.NaN );
	}

	public void SetDefaultView( bool enforceDraw, double angleInDegrees ) {
		this.SetDefaultView( enforceDraw, angleInDegrees, Scene, true, true );
	}

	/// <summary>
	/// Zooms onto the visible nesting content. With includeHolder left null it falls back to the
	/// holder and orbit objects only when no part is visible. The whole scene is the last resort.
	/// </summary>
	public void ZoomToFullNestingScene( bool? includeHolder = null ) {
			List<ViewerObject> viewerObjects = [];

			if( this.Reconstructions is not null ) {
				viewerObjects.AddRange( this.Reconstructions );
			}

			if( this.Supports is not null ) {
				viewerObjects.AddRange( this.Supports );
			}

			if( this.Stabilizers is not null ) {
				viewerObjects.AddRange( this.Stabilizers );
			}

			if( this.MaterialBlock is not null ) {
				viewerObjects.Add( this.MaterialBlock );
			}

			if( this.m_MaterialBlockSupportHolderArea is not null ) {
				viewerObjects.Add( this.m_MaterialBlockSupportHolderArea );
			}

			// Drops every object that is disposed, has an empty bounding box or is hidden, so such
			// objects never widen the zoom box.
			viewerObjects.RemoveAll( o => !o.IsDisposedViewerObject && !o.BoundingBox.IsEmpty ? !o.Visible : true );

			// Null means "decide automatically": holder objects are included only when nothing
			// else survived the filter. An explicit false keeps them out even then.
			if( !includeHolder.HasValue && viewerObjects.Count == 0 ) {
				includeHolder = true;
			}

			if( includeHolder.GetValueOrDefault( false ) && this.CollisionObjects != null && this.CollisionObjects.Count > 0 ) {
				viewerObjects.AddRange( this.CollisionObjects );
			}


			if( includeHolder.GetValueOrDefault( false ) && this.MachineOrbitDecorator is not null ) {
				viewerObjects.Add( this.MachineOrbitDecorator );
			}

			// Filters again because the collision objects and the decorator added just above can
			// themselves be hidden, empty or disposed.
			viewerObjects.RemoveAll( o => !o.IsDisposedViewerObject && !o.BoundingBox.IsEmpty ? !o.Visible : true );

			if( viewerObjects.Count == 0 ) {
				this.Scene.ZoomToFullScene();
				return;
			}

			this.Scene.ZoomToObjects( viewerObjects );
	}

	/// <summary>
	/// Builds camera axes from a top-down base frame (view −Z, up +Y, right +X). It then applies
	/// the machine's view rotation and Z inversion, and optionally a roll angle, before zooming and
	/// drawing.
	/// </summary>
	public void SetDefaultView( bool enforceDraw, double angleInDegrees, Scene scene, bool applyMachineOrientation, bool zoomToFullScene ) {
		if( scene is null ) {
			return;
		}

		Vec3 view = new( 0, 0, -1 );
		Vec3 up   = new( 0, 1, 0 );
		Vec3 right = new( 1, 0, 0 );

		MachineDescriptor machine = this.CurrentMachineDescriptor;

		if( machine is not null && applyMachineOrientation ) {
			double viewRotationAngle = machine.ViewRotationAngle;

			// Only a finite rotation angle is applied. ±Double.MaxValue act as "no rotation" here.
			if( viewRotationAngle > -Double.MaxValue && viewRotationAngle < Double.MaxValue ) {
				Matrix4 rotMat = Matrix4.Rotation( Vec3.AxisZ, viewRotationAngle / 180 * Math.PI );

				up    = rotMat.MultDirMatrix( up );
				right = rotMat.MultDirMatrix( right );
			}

			// An inverted Z axis flips view and up together. Right stays as is, so the frame keeps
			// its handedness.
			if( machine.ViewZAxisInverted ) {
				view = -view;
				up   = -up;
			}
		}

		int sign = 0;

		// NaN or an angle beyond the float range selects the fixed frame. Negative infinity gives
		// sign −1, which mirrors right and view. NaN and positive values give +1, which leaves the
		// frame as is.
		if( Math.Abs( angleInDegrees ) >= float.MaxValue ||
		    Double.IsNaN( angleInDegrees ) ) {
			if( angleInDegrees < 0 ) {
				sign = -1;
			} else {
				sign = 1;
			}
		}

		if( sign != 0 ) {
			scene.SetViewAxes( right * sign, up, view * sign );
		} else {
			// A finite angle rolls the up vector about the view axis by |angle| in radians, so −90
			// and 90 produce the same roll. The new right is rollVec × view, and view and up are
			// negated.
			Vec3 rotationAxis = view;
			double angle = angleInDegrees / 180 * Math.PI;
			Vec3 rollVec = Matrix4.Rotation( rotationAxis, Math.Abs( angle ) ) * up;
			Vec3 right1 = rollVec.Cross( rotationAxis );
			Vec3 view1 = -rotationAxis;
			Vec3 up1 = -rollVec;
			scene.SetViewAxes( right1, view1, up1 );
		}

		if( zoomToFullScene ) {
			this.ZoomToFullNestingScene();
		}

		if( enforceDraw ) {
			scene.EnforceDrawNow();
		}
	}

	/// <summary>
	/// Returns null at once for a null or empty candidate list. Otherwise the user choice is
	/// delegated to RunCNCProcess.
	/// </summary>
	public static MachineDescriptor AskUserToSelectACompatibleMachine( string reason, List<MachineDescriptor> possibleMachineDescriptors ) {
		if( possibleMachineDescriptors is null || possibleMachineDescriptors.Count == 0 ) {
			return null;
		}

		return RunCNCProcess.AskUserToSelectACompatibleMachine( reason, possibleMachineDescriptors );
	}

	public MachineDescriptor CurrentMachineDescriptor => this._CurrentMachineDescriptor;

	[field: NonSerialized]
	public event NestingMachineChangedEventHandler CurrentMachineDescriptorChanged;

	/// <summary>
	/// Depth counter for SetCurrentMachineDescriptor. It is incremented on entry and decremented in
	/// finally, so an exception cannot leave it raised.
	/// </summary>
	[NonSerialized] private int _SetCurrentMachineDescriptorIsRunning = 0;

	public bool SetCurrentMachineDescriptorIsRunning => this._SetCurrentMachineDescriptorIsRunning > 0;

	/// <summary>
	/// A null update flag means "update if needed". It is forced to false when the same descriptor
	/// instance is set again or when the material block is missing or has no triangles.
	/// </summary>
	public void SetCurrentMachineDescriptor( MachineDescriptor value, bool? UpdateMachineCoordinateSystemAndSlotChangeIfRequired ) {
		this._SetCurrentMachineDescriptorIsRunning++;

		try {
			// A nested call is reported through ErrorReporting but still carries on.
			if( this._SetCurrentMachineDescriptorIsRunning > 1 ) {
				DentalConfig.ErrorReporting.HandleException( new Exception( "I think we did not expect reentrant calls to SetCurrentMachineDescriptor" ), true );
			}

			MaterialBlockTypeDescriptor materialBlockTypeDescriptor = this.MaterialBlock?.MaterialDescriptorInstance;

			bool allowUpdateMachineCoordinateSystemAndSlotChange = true;

			MachineDescriptor oldMachineDescriptor = this._CurrentMachineDescriptor;

			DentalNesting.NestingGUIMode oldNestingGUIMode = this.NestingGUIMode;

			bool isNewMachineDescriptor = false;

			// The check uses reference identity, so an equal but distinct descriptor object still
			// counts as a new machine. The GUI mode is parked at None during the switch and
			// restored near the end.
			if( !ReferenceEquals( oldMachineDescriptor, value ) ) {
				isNewMachineDescriptor = true;
				this.NestingGUIMode = DentalNesting.NestingGUIMode.None;
			} else {
				allowUpdateMachineCoordinateSystemAndSlotChange = false;
				UpdateMachineCoordinateSystemAndSlotChangeIfRequired = false;
			}

			if( this.m_MaterialBlock is null || this.m_MaterialBlock.TriangleCount == 0 ) {
				UpdateMachineCoordinateSystemAndSlotChangeIfRequired = false;
			}

			this._CurrentMachineDescriptor = value;

			if( UpdateMachineCoordinateSystemAndSlotChangeIfRequired.GetValueOrDefault( true ) ) {
				// When the material block really gets a new transform (not identity, zero or NaN),
				// the flag is cleared and the collision reload below is skipped.
				Matrix4 mx = this.UpdateMaterialBlockCoordinateSystemForMachine( true ).GetValueOrDefault( Matrix4.Identity );
				if( !mx.isIdentity && !mx.isZero && !mx.isNaN_Or_Infinity ) {
					allowUpdateMachineCoordinateSystemAndSlotChange = false;
				}
			}

			bool holderChanged = this.NestingClampHolderOpenAreaDefinitionAllowed;

			if( !this.IsTemporaryHiddenNesting ) {
				if( allowUpdateMachineCoordinateSystemAndSlotChange ) {
					this.ReloadCollisionObjects( false );
				}

				try {
					// Raising _AlwaysShowAxesCounter makes AlwaysShowMainAxisProperty read true
					// while reconstructions refresh. The finally block lowers it again even if a
					// refresh throws.
					this._AlwaysShowAxesCounter++;
					foreach( Reconstruction reconstruction in this.Reconstructions ) {
						reconstruction.UpdateReconstructionAfterVisibilityChanged();
						reconstruction.ClearSurfaceVisualizationModeIfNeeded( true );

						// The cached open-area marks are cleared only for movable reconstructions
						// that use the holder open area, and only when the machine actually
						// changed.
						if( !reconstruction.IsPositionFixed && isNewMachineDescriptor && this.NestingClampHolderOpenAreaDefinitionAllowed && reconstruction.HolderClampOpenAreaDefinitionUsedInReconstruction ) {
							reconstruction.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_ClearCacheOnly();
						}
					}
				} finally {
					this._AlwaysShowAxesCounter--;
				}

				this.SurfaceVisualizationMode = DentalNesting.SurfaceVisualizationMode.None;
			}

			// Subscribers are notified after the descriptor, colliders and reconstructions are
			// already updated, so they see the new state.
			if( this.CurrentMachineDescriptorChanged is not null ) {
				this.CurrentMachineDescriptorChanged( this, this._CurrentMachineDescriptor );
			}

			if( !this.IsTemporaryHiddenNesting ) {
				this.SetDefaultView( false );

				this.Scene.EnforceDrawNow();
			}

			// The written status is invalidated only for a real change. Setting the same
			// descriptor again leaves the scene's saved state alone.
			if( isNewMachineDescriptor ) {
				this.NestingGUIMode = oldNestingGUIMode;

				this.NestingInvalidateWrittenStatus( true, false );
			}
		} finally {
			this._SetCurrentMachineDescriptorIsRunning--;
		}
	}

	[NonSerialized] private bool _AlwaysShowAxes = false;

	/// <summary>
	/// The effective value is true when either the explicit flag or the temporary counter is set.
	/// The distance markers are refreshed only when the effective value flips. If the counter is
	/// above 0, setting false changes nothing visible.
	/// </summary>
	public bool AlwaysShowMainAxisProperty {
		get => this._AlwaysShowAxes || this._AlwaysShowAxesCounter > 0;
		set {
			bool changed = this.AlwaysShowMainAxisProperty != value;
			this._AlwaysShowAxes = value;

			if( changed ) {
				if( !this.IsTemporaryHiddenNesting ) {
					foreach( Reconstruction reconstruction in this.Reconstructions ) {
						reconstruction.UpdateDistanceMarkerState( false );
					}

					this.Scene.EnforceDrawNow();
				}
			}
		}
	}

	[NonSerialized] ViewerObject _MachineOrbitDecorator = null;

	/// <summary>
	/// Setting the same instance again is a no-op, which keeps the setter from disposing the object
	/// it is about to keep. The old decorator is disposed, and the new one is added to the scene
	/// and excluded from serialization.
	/// </summary>
	public ViewerObject MachineOrbitDecorator {
		get => this._MachineOrbitDecorator;
		set {
			if( ReferenceEquals( this._MachineOrbitDecorator, value ) ) {
				return;
			}

			if( this._MachineOrbitDecorator is not null ) {
				this._MachineOrbitDecorator.Dispose();
			}

			this._MachineOrbitDecorator = value;

			if( this._MachineOrbitDecorator is not null ) {
				this.m_scene.AddObject( this._MachineOrbitDecorator );
				this._MachineOrbitDecorator.SerializationDisabled = true;
			}
		}
	}

	/// <summary>
	/// Creates the orbit decorator for the current machine when none is valid. Hidden or temporary
	/// nestings skip this unless forced.
	/// </summary>
	private void UpdateMachineOrbitDecorator( bool forceEvenForHiddenOrTemporaryNesting = false ) {
		if( this.IsTemporaryHiddenNesting && !forceEvenForHiddenOrTemporaryNesting ) {
			return;
		}

		MachineDescriptor machine = this.CurrentMachineDescriptor;

		if( this._MachineOrbitDecorator is not null ) {
			// The existing decorator is kept only if it is not disposed, a machine is set, and its
			// NameShort matches the machine name. Otherwise it is disposed and rebuilt below.
			if( this._MachineOrbitDecorator.IsDisposedViewerObject || machine is null
			    || machine.MachineName != this._MachineOrbitDecorator.NameShort
			) {
				this._MachineOrbitDecorator.Dispose();
				this._MachineOrbitDecorator = null;
			}
		}

		if( this._MachineOrbitDecorator is not null ) {
			return;
		}

		if( machine == null ) {
			return;
		}

		string filenameMachineOrbitDecorator          = machine.OrbitDecorator;
		MaterialBlockTypeDescriptor materialDescriptor = null;

		// Render effect precedence: the material's OrbitRenderEffect first, then the machine
		// setting, then the application default. The material descriptor likewise overrides the
		// machine's decorator file.
		string renderEffectName = machine.OrbitDecoratorRenderEffect ?? ApplicationSettings.NestingRenderEffectOrbit;
		HolderClampDefinition holderClampDefinition = null;

		if( this.m_MaterialBlock is not null ) {
			materialDescriptor = this.m_MaterialBlock.MaterialDescriptorInstance;
			if( materialDescriptor is not null &&
			    materialDescriptor.MachineOrbitDecorator is not null ) {
				filenameMachineOrbitDecorator = materialDescriptor.MachineOrbitDecorator;
				if( materialDescriptor.OrbitRenderEffect is not null ) {
					renderEffectName = materialDescriptor.OrbitRenderEffect;
				}
			}

			if( materialDescriptor is not null && this.NestingClampHolderOpenAreaDefinitionAllowed ) {
				MachineMaterialHolderConfiguration holder =
					machine.FindHolderOfMaterialBlockTypeDescriptorInstance( materialDescriptor );

				if( holder is not null && holder.HolderClampDefinition is not null &&
				    ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed ) {
					holderClampDefinition = holder.HolderClampDefinition;
				}
			}
		}

		// Debug arrows for each open-area definition need both debug visualization and
		// NestingShowDebugArrows. Each pair runs from an inner to an outer point, at start, middle
		// and end.
		if( holderClampDefinition is not null &&
		    this.m_MaterialBlock is not null &&
		    ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed &&
		    holderClampDefinition.HolderClampOpenAreaDefinitions is not null &&
		    holderClampDefinition.HolderClampOpenAreaDefinitions.Length > 0 &&
		    ApplicationSettings.NestingClampHolderOpenAreaDefinitionDebugVisualize ) {
			foreach( HolderClampOpenAreaDefinition open in holderClampDefinition.HolderClampOpenAreaDefinitions ) {
				if( this.NestingShowDebugArrows ) {
					this.Scene.AddDebugArrow( open.InnerPointStart, open.OuterPointStart, System.Drawing.Color.DarkCyan );
				}

				if( this.NestingShowDebugArrows ) {
					this.Scene.AddDebugArrow( open.InnerPointMiddle, open.OuterPointMiddle, System.Drawing.Color.Cyan );
				}

				if( this.NestingShowDebugArrows ) {
					this.Scene.AddDebugArrow( open.InnerPointEnd, open.OuterPointEnd, System.Drawing.Color.LightCyan );
				}
			}
		}

		// The decorator is built only when a file name is given and the path can be resolved
		// against the machine and material configuration.
		if( !string.IsNullOrEmpty( filenameMachineOrbitDecorator ) &&
		    MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile( ref filenameMachineOrbitDecorator, machine, materialDescriptor ) ) {
			NestingCollisionObject machineOrbitDecorator = new( this, filenameMachineOrbitDecorator );
			RenderMaterial renderMat = RenderMaterial.Default;

			machineOrbitDecorator.IsAddedToViewer = true;
			machineOrbitDecorator.IsMouseCollider = MouseColliderState.Off;

			// The machine-specific color key is tried before the generic one. The diffuse alpha
			// becomes the opacity, so alpha 128 gives about 0.50.
			if( ColorParams.TryGetRenderMaterial( "Nesting.MachineOrbitDecorator." + machine.MachineName, ref renderMat ) ||
			    ColorParams.TryGetRenderMaterial( "Nesting.MachineOrbitDecorator", ref renderMat ) ) {
				machineOrbitDecorator.Opacity = renderMat.ColorDiffuse.A / 255d;
			}

			if( materialDescriptor is not null ) {
				double opacity = materialDescriptor.GetNestingParamOrDefault( NestingParam.MachineOrbitDecoratorOpacity );
				// A material opacity parameter overrides the color-derived one only when it lies
				// in (0, Double.MaxValue). Zero or the MaxValue placeholder leaves it unchanged.
				if( opacity > 0 && opacity < Double.MaxValue ) {
					machineOrbitDecorator.Opacity = opacity;
				}
			}

			machineOrbitDecorator.RenderMaterial = renderMat;
			machineOrbitDecorator.InitMeshAccelerators();
			machineOrbitDecorator.NameShort           = "NestingCollider_OrbitDecorator";
			this._MachineOrbitDecorator               = machineOrbitDecorator;
			// The stored visibility wish is applied here, so a MachineOrbitDecoratorVisible set
			// before the decorator existed still takes effect.
			this._MachineOrbitDecorator.Visible       = this._MachineOrbitDecoratorVisible;
			this._MachineOrbitDecorator.SerializationDisabled = true;

			if( this.NestingRenderEffectsSupported &&
			    !this.IsTemporaryHiddenNesting &&
			    !string.IsNullOrEmpty( renderEffectName ) ) {

				this._MachineOrbitDecorator.SetRenderEffect( renderEffectName );
			}
		}
	}

	/// <summary>
	/// True only when the global setting, a material block with a descriptor, a current machine,
	/// and a holder with at least one open-area definition are all present.
	/// </summary>
	public bool NestingClampHolderOpenAreaDefinitionAllowed {
		get {
			if( !ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed ) {
				return false;
			}

			if( this.m_MaterialBlock is null ) {
				return false;
			}

			MachineDescriptor machine = this.CurrentMachineDescriptor;

			if( machine is null ) {
				return false;
			}

			MaterialBlockTypeDescriptor materialDescriptor = this.m_MaterialBlock.MaterialDescriptorInstance;

			if( materialDescriptor is null ) {
				return false;
			}

			double param = this.GetNestingParameterOrDefault( NestingParam.HolderClampOpenAreaDefinitionAllowed, this.m_MaterialBlock );
			// NaN means the parameter is unset and does not block. Any value ≤ 0 turns the feature
			// off for this material.
			if( !double.IsNaN( param ) && param <= 0 ) {
				return false;
			}

			MachineMaterialHolderConfiguration holder =
				machine.FindHolderOfMaterialBlockTypeDescriptorInstance( materialDescriptor );

			if( holder is not null && holder.HolderClampDefinition is not null &&
			    holder.HolderClampDefinition.HolderClampOpenAreaDefinitions is not null &&
			    holder.HolderClampDefinition.HolderClampOpenAreaDefinitions.Length > 0 ) {

				return true;
			}

			return false;
		}
	}

	[NonSerialized] private Reconstruction _PlaceReconstructionRunningObject      = null;
	[NonSerialized] private HashSet<Reconstruction> _PlaceReconstructionIgnoreObjects = null;

	public Reconstruction PlaceReconstructionRunningObject => this._PlaceReconstructionRunningObject;

	public HashSet<Reconstruction> PlaceReconstructionIgnoreObjects => this._PlaceReconstructionIgnoreObjects;

	[NonSerialized] private int _DisableCollisionDetectionAcquirationCount = 0;

	/// <summary>
	/// True while any caller holds an acquisition. Several nested holders keep it true until the
	/// count returns to 0.
	/// </summary>
	public bool DisableCollisionDetectionTemporarily => this._DisableCollisionDetectionAcquirationCount > 0;

	/// <summary>
	/// Without shader support, render effects are switched off in the global application settings,
	/// which affects all nestings.
	/// </summary>
	public void InitializeScene() {
		if( this.Scene is not null ) {
			if( !this.Scene.HasShaderSupport.GetValueOrDefault( false ) ) {
				ApplicationSettings.NestingRenderEffectsSupported              = false;
				ApplicationSettings.NestingRenderEffectsForConstructionsSupported = false;
			}
		}

		this.ReloadCollisionObjects( false );

		this.UpdateVisualizers();

		// Supports marked invalid enqueue both connected reconstructions, so the support is
		// regenerated from either end.
		foreach( Support support in this.Supports ) {
			if( support.IsInvalid ) {
				this.UpdateSupportsEnqueue( support.FromReconstruction, true );
				this.UpdateSupportsEnqueue( support.ToReconstruction,   true );
			}
		}
	}

	/// <summary>
	/// Pending support updates are flushed first so the serialized supports are current. Only the
	/// machine's long descriptor name is stored, and it is null when no machine is set.
	/// </summary>
	[OnSerializing] private void OnSerializing( StreamingContext context ) {
		this.UpdateSupportPendingASAP( true );
		this._CurrentMachineDescriptorUniqueNameOnSerialization = null;
		MachineDescriptor current = this.CurrentMachineDescriptor;

		if( current is not null ) {
			this._CurrentMachineDescriptorUniqueNameOnSerialization = current.LongDescriptorName;
		}
	}

	[NonSerialized] private int _AutomaticSupportGenerationTemporarilyDisabledLockCount = 0;

	/// <summary>
	/// True while any AutomaticSupportGenerationTemporarilyDisabledLock is held. Each lock adds to
	/// the count.
	/// </summary>
	public bool AutomaticSupportGenerationTemporarilyDisabled => this._AutomaticSupportGenerationTemporarilyDisabledLockCount > 0;

	[OnDeserialized] private void OnDeserialized( StreamingContext context ) {
	}

	/// <summary>
	/// Rebuilds runtime-only state after a scene file loads, with automatic support generation held
	/// off by the lock until the using block ends. Colliders and the decorator are dropped so later
	/// updates recreate them for the resolved machine.
	/// </summary>
	public void OnDeserializedSceneFile() {
		using( new AutomaticSupportGenerationTemporarilyDisabledLock( this ) ) {
			this.UnloadCollisionObjects();
			if( this._MachineOrbitDecorator is not null ) {
				this._MachineOrbitDecorator.Dispose();
				this._MachineOrbitDecorator = null;
			}

			if( this.m_MaterialBlock is not null ) {
				this.m_MaterialBlock.ClearNonMaterialBlockFeatureLabels();
			}

			if( this.m_MaterialBlockBeforeFirstStampOut is not null ) {
				// A pre-stamp-out block that is disposed or has no triangles is discarded. It is
				// disposed only if it is not the same object as the live block, which must stay
				// alive.
				if( this.m_MaterialBlockBeforeFirstStampOut.IsDisposedViewerObject || this.m_MaterialBlockBeforeFirstStampOut.TriangleCount == 0 ) {
					if( !ReferenceEquals( this.m_MaterialBlock, this.m_MaterialBlockBeforeFirstStampOut ) ) {
						this.m_MaterialBlockBeforeFirstStampOut.Dispose();
					}

					this.m_MaterialBlockBeforeFirstStampOut = null;
				}
			}

			// Without a live material block, the pre-stamp-out copy is dropped. Otherwise its slot
			// ID is aligned to the live block's when both are set and they differ.
			if( this.m_MaterialBlockBeforeFirstStampOut is not null &&
			    !ReferenceEquals( this.m_MaterialBlock, this.m_MaterialBlockBeforeFirstStampOut ) ) {
				if( this.m_MaterialBlock is null || this.m_MaterialBlock.IsDisposedViewerObject ) {
					this.m_MaterialBlockBeforeFirstStampOut.Dispose();
					this.m_MaterialBlockBeforeFirstStampOut = null;
				} else if( this.m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID is not null &&
				           this.m_MaterialBlock.MaterialBlockSlotID is not null &&
				           !string.Equals( this.m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID, this.m_MaterialBlock.MaterialBlockSlotID ) ) {
					this.m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID = this.m_MaterialBlock.MaterialBlockSlotID;
				}
			}

			if( this.m_MaterialBlockBeforeFirstStampOut is not null ) {
				this.m_MaterialBlockBeforeFirstStampOut.ClearNonMaterialBlockFeatureLabels();
			}

			if( this.m_Supports is not null ) {
				foreach( Support support in this.m_Supports.ToList() ) // we need a copy since it changes!
				{
					if( support.IsDisposedViewerObject ) {
						this.m_Supports.Remove( support );
						continue;
					}

					support.UpdateReferencesToCurrentMaterialBlocks();
					support.ProcessMeshChangedEvents( true );
				}
			}

			if( this.m_Reconstructions is not null )
			{
				// Disposed reconstructions are removed together with their supports. RemoveSupport
				// works from a copy of the support list. Live ones re-apply their transform to the
				// mesh and refresh their markers and visibility.
				foreach( Reconstruction reconstruction in this.m_Reconstructions.ToList() ) {
					if( reconstruction.IsDisposedViewerObject ) {
						this.m_Reconstructions.Remove( reconstruction );

						foreach( Support support in new List<Support>( reconstruction.Supports ) ) {
							this.RemoveSupport( support );
						}

						continue;
					}

					reconstruction.ApplyTransformationToMesh();
					reconstruction.ProcessMeshChangedEvents( true );
					reconstruction.UpdateDistanceMarkerState( true );
					reconstruction.UpdateReconstructionAfterVisibilityChanged();
				}
			}

			bool success = false;

			// The machine stored at save time is restored by name, with the update flag false so
			// the loaded block position is not realigned.
			if( this._CurrentMachineDescriptorUniqueNameOnSerialization is not null ) {
				MachineDescriptor machine = RunCNCProcess.GetMachineDescriptorByLongDescriptorName( this._CurrentMachineDescriptorUniqueNameOnSerialization );
				if( machine is not null ) {
					this.SetCurrentMachineDescriptor( machine, false );
					success = true;
				}
			}

			if( !success ) {
				// Fallback: with no machines configured, or no usable material to look up
				// compatible ones, the machine is set to null.
				List<MachineDescriptor> machines = RunCNCProcess.MachineDescriptors;

				if( machines is null || machines.Count == 0 ) {
					this.SetCurrentMachineDescriptor( null, null );
					return;
				}

				if( this.MaterialBlock is not null ) {
					string material = this.MaterialBlock.MaterialDescriptor;

					if( !string.IsNullOrEmpty( material ) ) {
						if( this.MaterialBlock.MaterialDescriptorInstance is not null ) {
							List<MachineDescriptor> list = MaterialBlockTypeProvider.QueryCompatibleMachines( material, this.MaterialBlock.MaterialBlockSlotID, true );
							if( list is not null && list.Count > 0 ) {
								machines = list;
							} else {
								machines = null;
							}
						} else {
							machines = null;
						}
					} else {
						machines = null;
					}
				} else {
					machines = null;
				}

				if( machines is null || machines.Count == 0 ) {
					this.SetCurrentMachineDescriptor( null, null );
					return;
				}

				// Otherwise the user picks from the compatible machines, and the stored name is
				// appended to the message when known. The choice is applied with realignment
				// allowed; a null choice leaves no machine set.
				MachineDescriptor selectedMachine = AskUserToSelectACompatibleMachine( ConfigBase.Translation[ "Nesting.MachineFromSceneFileDoesNotExist" ] + ( string.IsNullOrEmpty( this._CurrentMachineDescriptorUniqueNameOnSerialization ) ? "" : Environment.NewLine + "MachineSceneName=" + this._CurrentMachineDescriptorUniqueNameOnSerialization ), machines );
				this.SetCurrentMachineDescriptor( selectedMachine, true );
			}
		}
	}

	/// <summary>
	/// Toggles part visibility. If anything counts as hidden (signed opacity ≤ 0), everything is
	/// shown again. If all parts are visible, reconstructions, supports and stabilizers are hidden
	/// but the material blocks stay as they are. For example, one support at −0.5 triggers
	/// ShowAllParts.
	/// </summary>
	public void ShowHideAllParts() {
		bool visible = this.MaterialBlock != null && this.MaterialBlock.OpacitySignedWithVisibility <= 0;
		if( this.MaterialBlockBeforeFirstStampOut != null && this.MaterialBlockBeforeFirstStampOut.OpacitySignedWithVisibility <= 0 )
			visible = true;

		foreach( Reconstruction reconstruction in this.Reconstructions ) {
			Double op = reconstruction.OpacitySignedWithVisibility;
			if( op <= 0 )
				visible = true;
		}

		foreach( Support support in this.Supports ) {
			Double op = support.OpacitySignedWithVisibility;
			if( op <= 0 )
				visible = true;
		}

		foreach( Stabilizer stabilizer in this.Stabilizers ) {
			Double op = stabilizer.OpacitySignedWithVisibility;
			if( op <= 0 )
				visible = true;
		}

		if( visible )
			this.ShowAllParts();
		else {
			foreach( Reconstruction reconstruction in this.Reconstructions ) {
				reconstruction.Visible = false;
			}
			foreach( Support support in this.Supports ) {
				support.Visible = false;
			}
			foreach( Stabilizer stabilizer in this.Stabilizers ) {
				stabilizer.Visible = false;
			}
		}
	}

	/// <summary>
	/// Parts are reset to full opacity. The material blocks get their opacity from nesting
	/// parameters instead, and the pre-stamp-out block is skipped when it is the same object as the
	/// live block.
	/// </summary>
	public void ShowAllParts() {
		foreach( Reconstruction reconstruction in this.Reconstructions ) {
			reconstruction.OpacitySignedWithVisibility = 1;
		}
		foreach( Support support in this.Supports ) {
			support.OpacitySignedWithVisibility = 1;
		}
		foreach( Stabilizer stabilizer in this.Stabilizers ) {
			stabilizer.OpacitySignedWithVisibility = 1;
		}
		if( this.MaterialBlock != null ) {
			this.MaterialBlock.Visible = true;
			this.MaterialBlock.Opacity = GetNestingParameterOrDefault( NestingParam.MaterialBlockOpacity );
		}
		if( this.MaterialBlockBeforeFirstStampOut != null && !object.ReferenceEquals( this.MaterialBlockBeforeFirstStampOut, this.MaterialBlock ) ) {
			this.MaterialBlockBeforeFirstStampOut.Visible = true;
			this.MaterialBlockBeforeFirstStampOut.Opacity = GetNestingParameterOrDefault( NestingParam.MaterialBlockBeforeStampOutOpacity );
		}
	}

	/// <summary>
	/// The getter reports what is drawn: the decorator must exist, have vertices and be visible.
	/// The setter also stores the wish for decorators created later.
	/// </summary>
	public bool MachineOrbitDecoratorVisible {
		get {
			return this._MachineOrbitDecorator != null && this._MachineOrbitDecorator.VertexCount > 0 && this._MachineOrbitDecorator.Visible;
		}
		set {
			_MachineOrbitDecoratorVisible = value;
			if( this._MachineOrbitDecorator != null ) {
				this._MachineOrbitDecorator.Visible = _MachineOrbitDecoratorVisible;
			}
		}
	}

	public bool MachineOrbitDecoratorAvailable {
		get {
			return this._MachineOrbitDecorator != null && this._MachineOrbitDecorator.VertexCount > 0;
		}
	}

	public bool OrbitCollidersAvailable {
		get {
			return this.m_CollisionObjects != null && this.m_CollisionObjects.Count > 0;
		}
	}

	/// <summary>
	/// The transponder collider is ignored when active, so only ordinary orbit colliders decide the
	/// result.
	/// </summary>
	public bool OrbitColliderVisible {
		get {
			if( this.m_CollisionObjects != null ) {
				foreach( NestingCollisionObject collisionObject in this.m_CollisionObjects ) {
					if( this._TransponderCollider != null && object.ReferenceEquals( collisionObject, this._TransponderCollider ) && this.TransponderColliderActive ) {
						continue;
					}
					if( collisionObject.Visible && collisionObject.VertexCount > 0 ) {
						return true;
					}
				}
			}
			return false;
		}
		// The transponder collider is always forced visible. Every other collider follows the
		// requested value.
		set {
			this._OrbitColliderVisible = value;
			if( this.m_CollisionObjects != null ) {
				foreach( NestingCollisionObject collisionObject in this.m_CollisionObjects ) {
					if( this._TransponderCollider != null && object.ReferenceEquals( collisionObject, this._TransponderCollider ) ) {
						collisionObject.Visible = true;
					} else if( !object.ReferenceEquals( collisionObject, this._TransponderCollider ) ) {
						collisionObject.Visible = this._OrbitColliderVisible;
					}
				}
			}
		}
	}

	/// <summary>
	/// The getter is computed from the live state: the collider must exist, have triangles, not be
	/// disposed and be in the collision list. The stored flag takes effect only through the reload
	/// the setter starts on change.
	/// </summary>
	public bool TransponderColliderActive {
		get {
			return this.m_CollisionObjects != null && this._TransponderCollider != null && this._TransponderCollider.TriangleCount > 0 && !this._TransponderCollider.IsDisposedViewerObject && this.m_CollisionObjects.Contains( this._TransponderCollider );
		}
		set {
			if( this._TransponderColliderActive != value ) {
				this._TransponderColliderActive = value;
				this.ReloadCollisionObjects( false );
			}
		}
	}
	[NonSerialized] private CPlane _MaterialBlockTopPlane = null;
	public CPlane MaterialBlockTopPlane => this._MaterialBlockTopPlane;

	[NonSerialized] private CPlane _MaterialBlockBottomPlane = null;
	public CPlane MaterialBlockBottomPlane => this._MaterialBlockBottomPlane;

	/// <summary>
	/// Null means no material block, no descriptor or no preform list. An empty list means there
	/// are preforms but no reconstructions.
	/// </summary>
	public List<MaterialBlockMultiPreform> MaterialBlockMultiPreforms {
		get {
			if( this.m_MaterialBlock is null )
				return null;

			MaterialBlockTypeDescriptor materialDescriptor = this.m_MaterialBlock.MaterialDescriptorInstance;
			if( materialDescriptor is null )
				return null;

			if( materialDescriptor.MaterialBlockMultiPreforms == null || materialDescriptor.MaterialBlockMultiPreforms.Count == 0 )
				return null;

			List<MaterialBlockMultiPreform> multipreforms = materialDescriptor.MaterialBlockMultiPreforms;
			List<MaterialBlockMultiPreform> results = [];

			if( this.ReconstructionCount == 0 )
				return results;

			foreach( Reconstruction original in this.Reconstructions ) {
				string blankHolderId = original.GetMeshData_String( "SubObject_ProstheticToothBlankHolderIdentifier_0" );
				// A missing slot ID becomes "0". A reconstruction counts only if its blank holder
				// identifier is set and both values match a preform exactly.
				string holderSlotId = (original.GetMeshData_Int( "SubObject_ProstheticToothBlankHolderSlotId_0" ) ?? 0).ToString();

				if( !string.IsNullOrEmpty( blankHolderId ) && !string.IsNullOrEmpty( holderSlotId ) ) {
					MaterialBlockMultiPreform preform =
						multipreforms.FirstOrDefault( m => string.Equals( m.BlankHolderIdentifier, blankHolderId ) && string.Equals( m.BlankHolderSlotId, holderSlotId ) );

					if( preform is not null ) {
						// Each preform is listed once even when several reconstructions map to it,
						// and first-match order is kept.
						if( !results.Contains( preform ) ) {
							results.Add( preform );
						}
					}
				}
			}

			return results;
		}
	}
}
