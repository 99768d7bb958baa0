/*
 * Collects the parameters for one of eight solid kinds, shows only the input rows that kind uses,
 * checks them when OK is pressed, and then lets the caller build the result. Every setter clamps
 * or resets its value and raises a property-changed notification, so bound fields show the
 * corrected number. After the dialog closes, the caller reads CreateShape, CreateBodyPosition and
 * CreateBodyRotation, or CreateBRep, which pairs a backing model with a width and height from
 * GetModelSize. All of these branch on the single _modelType, which only the two-argument
 * constructor sets.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using Quaternion = TELVIBEX.Occt.Quaternion;
using Shape = TELVIBEX.Core.Shapes.Shape;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
///     创建 3D 模型对话框
/// </summary>
public partial class Create3DModelDialog : Dialog
{
    /// <summary>
    /// Starting values the fields show before any edit; a frustum, for example, opens with bottom
    /// radius 10 and top radius 5.
    /// </summary>
    private double _dimensionX = 10;
    private double _dimensionY = 10;
    private double _dimensionZ = 10;
    private double _radius = 10;
    private double _thickness = 1;
    private double _bottomRadius = 10;
    private double _topRadius = 5;
    private int _sideCount = 6;
    private double _topSideLength = 5;
    private double _bottomSideLength = 10;
    /// <summary>
    /// 360 is both the default and the fallback the setter uses for any angle outside 0..360.
    /// </summary>
    private double _segmentAngle = 360;
    private double _maxLatitude = 90;
    private double _minLatitude = -90;
    private double _centerX;
    private double _centerY;
    /// <summary>
    /// Set only by the two-argument constructor; with the parameterless one it keeps
    /// default(ModelType), which is Box.
    /// </summary>
    private ModelType _modelType;

    public enum ModelType
    {
        Box,
        Sphere,
        Bowl,
        Cylinder,
        HalfPipe,
        Cone,
        Frustum,
        PolygonalFrustum
    }

    public Create3DModelDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The title becomes the localized prefix plus " - " plus modelName; ConfigureUIForModelType
    /// runs after InitializeComponent because it touches the named rows.
    /// </summary>
    public Create3DModelDialog(ModelType modelType, string modelName)
        : this()
    {
        _modelType = modelType;
        Title = Tr.T("Create3D_ModelTitle") + " - " + modelName;
        ConfigureUIForModelType(modelType);
    }

    public double CenterX
    {
        get => _centerX;
        set
        {
            _centerX = value;
            RaisePropertyChanged("CenterX");
        }
    }

    public double CenterY
    {
        get => _centerY;
        set
        {
            _centerY = value;
            RaisePropertyChanged("CenterY");
        }
    }

    public double DimensionX
    {
        get => _dimensionX;
        set
        {
            // Sizes have a floor of 0.001, so 0 or -5 becomes 0.001; the notification lets the
            // bound field show the corrected value.
            _dimensionX = value > 0.001 ? value : 0.001;
            RaisePropertyChanged("DimensionX");
        }
    }

    public double DimensionY
    {
        get => _dimensionY;
        set
        {
            _dimensionY = value > 0.001 ? value : 0.001;
            RaisePropertyChanged("DimensionY");
        }
    }

    public double DimensionZ
    {
        get => _dimensionZ;
        set
        {
            _dimensionZ = value > 0.001 ? value : 0.001;
            RaisePropertyChanged("DimensionZ");
        }
    }

    public double Radius
    {
        get => _radius;
        set
        {
            _radius = value > 0.001 ? value : 0.001;
            RaisePropertyChanged("Radius");
        }
    }

    public double Thickness
    {
        get => _thickness;
        set
        {
            _thickness = value > 0.001 ? value : 0.001;
            RaisePropertyChanged("Thickness");
        }
    }

    public double BottomRadius
    {
        get => _bottomRadius;
        set
        {
            _bottomRadius = value > 0.001 ? value : 0.001;
            RaisePropertyChanged("BottomRadius");
        }
    }

    public double TopRadius
    {
        get => _topRadius;
        set
        {
            // Unlike BottomRadius, zero is accepted here; only negative values are raised to 0.
            _topRadius = value >= 0 ? value : 0;
            RaisePropertyChanged("TopRadius");
        }
    }

    public int SideCount
    {
        get => _sideCount;
        set
        {
            // Fewer than three sides is raised to 3, so entering 2 gives 3.
            _sideCount = value >= 3 ? value : 3;
            RaisePropertyChanged("SideCount");
        }
    }

    public double TopSideLength
    {
        get => _topSideLength;
        set
        {
            // Zero is accepted; only negative lengths become 0.
            _topSideLength = value >= 0 ? value : 0;
            RaisePropertyChanged("TopSideLength");
        }
    }

    public double BottomSideLength
    {
        get => _bottomSideLength;
        set
        {
            _bottomSideLength = value > 0.001 ? value : 0.001;
            RaisePropertyChanged("BottomSideLength");
        }
    }

    public double SegmentAngle
    {
        get => _segmentAngle;
        set
        {
            // Out-of-range input is reset to 360 rather than clamped, so both 400 and -10 become
            // 360.
            _segmentAngle = value is >= 0 and <= 360 ? value : 360;
            RaisePropertyChanged("SegmentAngle");
        }
    }

    public double MaxLatitude
    {
        get => _maxLatitude;
        set
        {
            // Out-of-range input resets to 90 whichever side it falls on, so -100 also becomes 90;
            // ordering against MinLatitude is checked only in OkButton_Click.
            _maxLatitude = value is >= -90.0 and <= 90.0 ? value : 90.0;
            RaisePropertyChanged("MaxLatitude");
        }
    }

    public double MinLatitude
    {
        get => _minLatitude;
        set
        {
            // Any value outside -90..90 resets to -90, including 100.
            _minLatitude = value is >= -90.0 and <= 90.0 ? value : -90.0;
            RaisePropertyChanged("MinLatitude");
        }
    }

    public ModelType CurrentModelType => _modelType;
    /// <summary>
    /// Lists all eight enum members, so this is false only for a value outside the enum, such as an
    /// integer cast.
    /// </summary>
    public bool IsModelSupported => _modelType is ModelType.Box or ModelType.Sphere or ModelType.Bowl or ModelType.Cylinder
        or ModelType.HalfPipe or ModelType.Cone or ModelType.Frustum or ModelType.PolygonalFrustum;

    private void ConfigureUIForModelType(ModelType modelType)
    {
        // Collapses every row first, so only the rows the chosen kind turns on below stay visible.
        RowDimensionX.Visibility = RowDimensionY.Visibility = RowDimensionZ.Visibility = RowRadius.Visibility = RowThickness.Visibility = RowBottomRadius.Visibility = RowTopRadius.Visibility = RowSideCount.Visibility = RowTopSideLength.Visibility = RowBottomSideLength.Visibility = RowSegmentAngle.Visibility = RowMaxLatitude.Visibility = RowMinLatitude.Visibility = Visibility.Collapsed;

        switch (modelType)
        {
            case ModelType.Box:
                RowDimensionX.Visibility = RowDimensionY.Visibility = RowDimensionZ.Visibility = Visibility.Visible;
                // The Z row is shared by several kinds; its label reads height here and length for
                // HalfPipe.
                LabelDimensionZ.Text = Tr.T("Create3D_HeightLabel");
                break;
            case ModelType.Sphere:
                RowRadius.Visibility = RowSegmentAngle.Visibility = RowMaxLatitude.Visibility = RowMinLatitude.Visibility = Visibility.Visible;
                break;
            case ModelType.Bowl:
                RowRadius.Visibility = RowThickness.Visibility = RowMaxLatitude.Visibility = RowMinLatitude.Visibility = Visibility.Visible;
                // Assigned through the properties so the fields update; a bowl starts at 0..90,
                // while a sphere keeps the full -90..90 default.
                MaxLatitude = 90.0;
                MinLatitude = 0.0;
                break;
            case ModelType.Cylinder:
                RowRadius.Visibility = RowDimensionZ.Visibility = RowSegmentAngle.Visibility = Visibility.Visible;
                LabelDimensionZ.Text = Tr.T("Create3D_HeightLabel");
                break;
            case ModelType.HalfPipe:
                // HalfPipe shows no segment angle row, and DimensionZ is passed on as its Length.
                RowRadius.Visibility = RowDimensionZ.Visibility = Visibility.Visible;
                LabelDimensionZ.Text = Tr.T("Create3D_LengthLabel");
                break;
            case ModelType.Cone:
                RowRadius.Visibility = RowDimensionZ.Visibility = RowSegmentAngle.Visibility = Visibility.Visible;
                LabelDimensionZ.Text = Tr.T("Create3D_HeightLabel");
                break;
            case ModelType.Frustum:
                RowBottomRadius.Visibility = RowTopRadius.Visibility = RowDimensionZ.Visibility = RowSegmentAngle.Visibility = Visibility.Visible;
                LabelDimensionZ.Text = Tr.T("Create3D_HeightLabel");
                break;
            case ModelType.PolygonalFrustum:
                RowSideCount.Visibility = RowTopSideLength.Visibility = RowBottomSideLength.Visibility = RowDimensionZ.Visibility = Visibility.Visible;
                LabelDimensionZ.Text = Tr.T("Create3D_HeightLabel");
                break;
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsModelSupported)
        {
            MessageBox.Show(Tr.T("Create3D_NotRestoredMessage"), Tr.T("Create3D_ModelTitle"), MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        switch (_modelType)
        {
            // The when clause covers both kinds, so equal latitudes such as 30 and 30 are
            // rejected. A bowl failing both checks shows the latitude message first.
            case ModelType.Sphere or ModelType.Bowl when MaxLatitude <= MinLatitude:
                MessageBox.Show(this, Tr.T("Create3D_InvalidLatitudeMessage"), Tr.T("Create3D_ModelTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            // Thickness must be strictly less than the radius: radius 10 with thickness 10 is
            // rejected.
            case ModelType.Bowl when Thickness >= Radius:
                MessageBox.Show(this, Tr.T("Create3D_InvalidBowlThicknessMessage"), Tr.T("Create3D_ModelTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
        }

        // Reached only after every check passes, so a true DialogResult means the values are
        // consistent.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// The five kinds with an axis (cylinder, half pipe, cone, frustum, polygonal frustum) get a
    /// -π/2 turn about Y; box, sphere and bowl keep the identity.
    /// </summary>
    public Quaternion CreateBodyRotation()
    {
        switch (_modelType)
        {
            case ModelType.Cylinder:
            case ModelType.HalfPipe:
            case ModelType.Cone:
            case ModelType.Frustum:
            case ModelType.PolygonalFrustum:
                return new Quaternion(new Vec(0, 1, 0), -Math.PI / 2.0);
            default:
                return Quaternion.Identity;
        }
    }

    /// <summary>
    /// Non-box kinds sit at (CenterX, CenterY, 0). A box is shifted by half its X and Y sizes:
    /// centre (0,0) with sizes 10 and 20 gives (-5, -10, 0).
    /// </summary>
    public Pnt CreateBodyPosition()
    {
        return _modelType != ModelType.Box
            ? new Pnt(CenterX, CenterY, 0)
            : new Pnt(CenterX - DimensionX * 0.5, CenterY - DimensionY * 0.5, 0);
    }

    /// <summary>
    /// DimensionZ serves as Height or Length depending on the kind. The frustum shapes get their
    /// own centre fields set to 0, while the dialog's CenterX and CenterY reach only
    /// CreateBodyPosition and CreateBRep. Returns null for a value outside the enum.
    /// </summary>
    public Shape CreateShape()
    {
        return _modelType switch
        {
            ModelType.Box => new Core.Shapes.Box {DimensionX = DimensionX, DimensionY = DimensionY, DimensionZ = DimensionZ},
            ModelType.Cylinder => new Core.Shapes.Cylinder {Radius = Radius, Height = DimensionZ, SegmentAngle = SegmentAngle},
            ModelType.Sphere => new Core.Shapes.Sphere
            {
                Radius = Radius, SegmentAngle = SegmentAngle, MaxLatitude = MaxLatitude, MinLatitude = MinLatitude
            },
            ModelType.Bowl => new Bowl
            {
                Radius = Radius, Thickness = Thickness, MaxLatitude = MaxLatitude, MinLatitude = MinLatitude
            },
            ModelType.Cone => new Core.Shapes.Cone {Radius = Radius, Height = DimensionZ, SegmentAngle = SegmentAngle},
            ModelType.Frustum => new Frustum
            {
                CenterX = 0, CenterY = 0, BottomRadius = BottomRadius, TopRadius = TopRadius, Height = DimensionZ,
                SegmentAngle = SegmentAngle
            },
            ModelType.PolygonalFrustum => new PolygonalFrustum
            {
                CenterX = 0, CenterY = 0, SideCount = SideCount, BottomSideLength = BottomSideLength, TopSideLength = TopSideLength, Height = DimensionZ
            },
            ModelType.HalfPipe => new HalfPipe {Radius = Radius, Length = DimensionZ},
            _ => null
        };
    }

    /// <summary>
    /// Returns null when CreateBackingModel has no model for the kind. Otherwise it passes the
    /// centre at z 0, a default Trsf and the size pair from GetModelSize to MakeShape.
    /// </summary>
    public TopoDS_Shape CreateBRep()
    {
        var model = CreateBackingModel();
        if (model == null)
            return null;
        var center = new Pnt(CenterX, CenterY, 0);
        var trsf = default(Trsf);
        var (pipelineWidth, pipelineHeight) = GetModelSize();
        return model.MakeShape(pipelineWidth, pipelineHeight, center, trsf);
    }

    /// <summary>
    /// Each model receives only some parameters. The box gets DimensionZ as Thickness, while its X
    /// and Y sizes reach MakeShape as width and height. Name is a fixed, unlocalized string.
    /// </summary>
    private BackingModel CreateBackingModel()
    {
        switch (_modelType)
        {
            case ModelType.Box:
            {
                var box = new BoxModel {Thickness = DimensionZ};
                box.Name = "Box";
                return box;
            }
            case ModelType.Sphere:
            {
                var sphere = new SphereModel {Radius = Radius};
                sphere.Name = "Sphere";
                return sphere;
            }
            case ModelType.Bowl:
            {
                var bowl = new BowlModel {Radius = Radius, Thickness = Thickness};
                bowl.Name = "Bowl";
                return bowl;
            }
            case ModelType.Cylinder:
            {
                var cylinder = new CylinderModel {Radius = Radius};
                cylinder.Name = "Cylinder";
                return cylinder;
            }
            case ModelType.HalfPipe:
            {
                var halfPipeModel = new HalfPipeModel {Radius = Radius};
                halfPipeModel.Name = "HalfPipe";
                return halfPipeModel;
            }
            case ModelType.Cone:
            {
                var cone = new ConeModel {Radius = Radius};
                cone.Name = "Cone";
                return cone;
            }
            case ModelType.Frustum:
            {
                var frustum = new FrustumModel {BottomRadius = BottomRadius, TopRadius = TopRadius};
                frustum.Name = "Frustum";
                return frustum;
            }
            case ModelType.PolygonalFrustum:
            {
                var polygonalFrustum = new PolygonalFrustumModel
                {
                    SideCount = SideCount, BottomSideLength = BottomSideLength, TopSideLength = TopSideLength
                };
                polygonalFrustum.Name = "PolygonalFrustum";
                return polygonalFrustum;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Floors each side at 0.001. Axial kinds return DimensionZ as width and the diameter as
    /// height. A frustum with radii 10 and 5 gives (DimensionZ, 20). A polygonal frustum with sides
    /// 10 and 5 uses the larger side undoubled, giving (DimensionZ, 10). Any other value falls back
    /// to the box sizes.
    /// </summary>
    private (double Width, double Height) GetModelSize()
    {
        return _modelType switch
        {
            ModelType.Box => (Math.Max(DimensionX, 0.001), Math.Max(DimensionY, 0.001)),
            ModelType.Cylinder => (Math.Max(DimensionZ, 0.001), Math.Max(Radius * 2, 0.001)),
            ModelType.HalfPipe => (Math.Max(DimensionZ, 0.001), Math.Max(Radius * 2, 0.001)),
            ModelType.Cone => (Math.Max(DimensionZ, 0.001), Math.Max(Radius * 2, 0.001)),
            ModelType.Frustum => (Math.Max(DimensionZ, 0.001), Math.Max(Math.Max(BottomRadius, TopRadius) * 2, 0.001)),
            ModelType.PolygonalFrustum => (
                Math.Max(DimensionZ, 0.001), Math.Max(Math.Max(BottomSideLength, TopSideLength), 0.001)),
            ModelType.Sphere => (Math.Max(Radius * 2, 0.001), Math.Max(Radius * 2, 0.001)),
            ModelType.Bowl => (Math.Max(Radius * 2, 0.001), Math.Max(Radius * 2, 0.001)),
            _ => (Math.Max(DimensionX, 0.001), Math.Max(DimensionY, 0.001))
        };
    }
}
