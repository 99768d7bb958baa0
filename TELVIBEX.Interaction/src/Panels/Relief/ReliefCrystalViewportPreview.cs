/*
 * Keeps at most one wire box for the nominal crystal block, held in static fields together with
 * the workspace and display context it was drawn in. Show checks the sizes, reuses the current box
 * when the workspace and all three sizes are unchanged, and otherwise removes the old box and
 * builds and displays a new one. TryGetBounds gives the box extents only to the workspace that
 * owns it. HideOwnedBy and Hide remove the box from its context, dispose it and clear the stored
 * owner and context.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Relief;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;

namespace TELVIBEX.Interaction.Panels.Relief
{
    /// <summary>
    /// Shows the nominal CC3D block as a lightweight wire overlay on the
    /// workspace viewport. It is independent from shape selection and is hidden
    /// whenever crystal visualization or the owning workspace changes.
    /// </summary>
    public static class ReliefCrystalViewportPreview
    {
        private static AISX_BatchCloud? _frame;
        private static WorkspaceController? _owner;
        private static AIS_InteractiveContext? _context;
        private static double _x;
        private static double _y;
        private static double _z;

        /// <summary>
        /// Exposes the current frame, or null while nothing is shown.
        /// </summary>
        internal static AIS_InteractiveObject? AisObject => _frame;
        public static bool Show(CrystalFitSettings settings)
        {
            var workspace = InteractiveContext.Current?.WorkspaceController;
            var context = workspace?.AisContext;
            // A missing workspace, a disposed context, or a size that is zero, negative, NaN or
            // infinite clears any shown box and returns false.
            if (settings is null || context is null || context.IsDisposed() ||
                !double.IsFinite(settings.SizeX) || !double.IsFinite(settings.SizeY) ||
                !double.IsFinite(settings.SizeZ) ||
                settings.SizeX <= 0 || settings.SizeY <= 0 || settings.SizeZ <= 0)
            {
                Hide();
                return false;
            }

            // Sizes are compared for exact equality, so a repeated call with the same values keeps
            // the existing native object.
            if (ReferenceEquals(_owner, workspace) && _frame is not null &&
                _x == settings.SizeX && _y == settings.SizeY && _z == settings.SizeZ)
            {
                return true;
            }

            // The old frame is removed from the context it was shown in before the owner and
            // context fields are replaced.
            Hide();
            _owner = workspace;
            _context = context;
            _x = settings.SizeX;
            _y = settings.SizeY;
            _z = settings.SizeZ;

            var corners = new Pnt[8];
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the X, Y and Z side, so the box is centred in XY and
                // its base sits at Z = 0; for example, i = 5 (binary 101) gives (+x/2, -y/2, z).
                corners[i] = new Pnt(
                    (i & 1) == 0 ? -_x / 2 : _x / 2,
                    (i & 2) == 0 ? -_y / 2 : _y / 2,
                    (i & 4) == 0 ? 0 : _z);
            }

            // Twelve segments; duplicate shared vertices so AISX can convert
            // each disconnected pair independently.
            var lines = new double[72];
            // Each polyline has two points, so each entry here is 2, and 12 segments times 2
            // points times 3 coordinates fill the 72 doubles.
            var vertices = new int[12];
            var offset = 0;
            void Add(Pnt p)
            {
                lines[offset++] = p.X;
                lines[offset++] = p.Y;
                lines[offset++] = p.Z;
            }
            var vertexIndex = 0;
            for (var i = 0; i < 8; i++)
            {
                for (var axis = 0; axis < 3; axis++)
                {
                    // Flipping one bit of i gives the corner across one edge. The i < j test keeps
                    // each edge once: i = 0 adds the edges to 1, 2 and 4, and i = 3 skips j = 2
                    // because that edge was already added from 2.
                    var j = i ^ (1 << axis);
                    if (i >= j)
                    {
                        continue;
                    }
                    Add(corners[i]);
                    Add(corners[j]);
                    vertices[vertexIndex++] = 2;
                }
            }

            try
            {
                _frame = new AISX_BatchCloud();
                _frame.UpdateFromPolylines(lines, vertices, false);
                _frame.SetLineColor(
                    new Quantity_Color(0.05, 0.55, 0.85,
                        Quantity_TypeOfColor.Quantity_TOC_RGB));
                _frame.SetLineWidth(2d);
                context.Display(_frame, 0, -1, false);
                // Keep this under the 2D drawing camera: no zoom or pan change.
                context.Deactivate(_frame);
                workspace.Invalidate(false, false);
                return true;
            }
            catch
            {
                // Hide disposes a partly built frame and clears the owner, so the next Show call
                // builds again.
                Hide();
                return false;
            }
        }

        internal static bool TryGetBounds(
            WorkspaceController? workspace, out Bnd_Box? bounds)
        {
            bounds = null;
            // The bounds come from the stored sizes rather than from the native object, and are
            // only given for the workspace that owns the box.
            if (_frame is null || !ReferenceEquals(workspace, _owner))
            {
                return false;
            }
            bounds = new Bnd_Box(
                new Pnt(-_x / 2, -_y / 2, 0),
                new Pnt(_x / 2, _y / 2, _z));
            return true;
        }

        internal static void HideOwnedBy(WorkspaceController workspace)
        {
            if (ReferenceEquals(_owner, workspace))
            {
                Hide();
            }
        }

        public static void Hide()
        {
            // The owner is read before it is cleared so that the workspace that showed the box is
            // the one redrawn.
            var workspace = _owner;
            if (_frame is not null)
            {
                try
                {
                    if (_context is not null && !_context.IsDisposed())
                    {
                        _context.Remove(_frame, false);
                    }
                }
                catch
                {
                    // The context may already be gone; disposing the native
                    // handle below is still the important cleanup step.
                }
                _frame.Dispose();
                _frame = null;
            }
            // Owner and context are cleared even when no frame exists.
            _owner = null;
            _context = null;
            workspace?.Invalidate(false, false);
        }
    }
}
