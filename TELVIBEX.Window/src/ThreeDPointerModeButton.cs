/*
 * Provides a toolbar button bound to one pointer mode (select, rotate or move) of the 3D
 * workspace. The Mode property picks the command, tooltip, accessible name and icon. The read-only
 * IsCurrentMode property reports whether that mode is active right now. While the button is
 * loaded, it subscribes to the current interactive context, its workspace, selection, viewport and
 * any active TransformTool, plus access and layer-interactivity events. Every notification funnels
 * through RefreshOnDispatcher into ObserveCurrent, which re-wires subscriptions when any of those
 * objects is replaced and recomputes the state.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Interaction;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using GrayscaleEffect = Fluent.GrayscaleEffect;

namespace TELVIBEX.Window;

public sealed class ThreeDPointerModeButton : Button
{
    /// <summary>
    /// Labels come from a separate PointerModes resource set in the localization assembly, looked
    /// up through Text with a culture chosen from the language pack.
    /// </summary>
    private static readonly ResourceManager Labels = new(
        "TELVIBEX.Resources.Strings.PointerModes",
        typeof(LangManager).Assembly);
    /// <summary>
    /// The key stays private, so only this class can set IsCurrentMode. Consumers can read and bind
    /// to it through IsCurrentModeProperty.
    /// </summary>
    private static readonly DependencyPropertyKey IsCurrentModePropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsCurrentMode),
            typeof(bool),
            typeof(ThreeDPointerModeButton),
            new(false));
    public static readonly DependencyProperty IsCurrentModeProperty =
        IsCurrentModePropertyKey.DependencyProperty;

    /// <summary>
    /// A change of Mode reconfigures the command, labels and icon. The callback does not fire for
    /// the Select default, so the constructor configures that case itself.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(
            nameof(Mode),
            typeof(ThreeDPointerMode),
            typeof(ThreeDPointerModeButton),
            new(
                ThreeDPointerMode.Select,
                static (owner, _) =>
                    ((ThreeDPointerModeButton)owner).ConfigureAction()));

    /// <summary>
    /// Selecting means cancelling whatever tool is active. The command can execute only when
    /// IsThreeDWorkspace holds for the current context.
    /// </summary>
    private static readonly ActionCommand SelectCommand = new(
        static () =>
        {
            var workspace = InteractiveContext.Current?.WorkspaceController;
            if (workspace?.CurrentTool is { } tool)
                workspace.CancelTool(tool, false);
        },
        static () => IsThreeDWorkspace(InteractiveContext.Current))
    {
        TrackInHistory = false,
        Header = static () => Text(nameof(ThreeDPointerMode.Select)),
        Description = static () => Text("SelectHint"),
        Icon = static () => "Selection-Model"
    };

    private InteractiveContext? _context;
    private WorkspaceController? _workspace;
    private ViewportController? _viewport;
    private TransformTool? _tool;
    /// <summary>
    /// True from Loaded until Unloaded. It stops a repeated Loaded from subscribing twice and makes
    /// queued refreshes after unloading do nothing.
    /// </summary>
    private bool _observing;
    /// <summary>
    /// Coalesces refresh requests from other threads into at most one pending dispatcher call.
    /// </summary>
    private bool _refreshQueued;

    public bool IsCurrentMode => (bool)GetValue(IsCurrentModeProperty);
    public ThreeDPointerMode Mode
    {
        get => (ThreeDPointerMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public ThreeDPointerModeButton()
    {
        // Runs once here because the default Mode does not trigger the property-changed callback.
        ConfigureAction();
        Loaded += (_, _) =>
        {
            if (_observing)
                return;
            _observing = true;
            UserAccessRuntime.Changed += OnAccessChanged;
            Core.Topology.Layer.InteractivityChanged += OnLayerChanged;
            ObserveCurrent();
        };
        Unloaded += (_, _) =>
        {
            _observing = false;
            UserAccessRuntime.Changed -= OnAccessChanged;
            Core.Topology.Layer.InteractivityChanged -= OnLayerChanged;
            Detach();
            // Clearing the state on unload keeps a detached button from showing as current.
            SetValue(IsCurrentModePropertyKey, false);
            AutomationProperties.SetItemStatus(this, string.Empty);
        };
    }

    private void ConfigureAction()
    {
        TELVIBEX.Presentation.Command.SetAction(this, Mode switch
        {
            ThreeDPointerMode.Rotate => WorkspaceCommands.TransformRotate,
            ThreeDPointerMode.Move => WorkspaceCommands.TransformMove,
            _ => SelectCommand
        });
        ToolTip = Text(Mode + "Hint");
        AutomationProperties.SetName(this, Text(Mode.ToString()));
        // Only Image content is restyled. For Select no icon name is defined, so the image keeps
        // its existing source but still gets the size and disabled styling.
        if (Content is Image image)
        {
            var name = Mode switch
            {
                ThreeDPointerMode.Rotate => "Arrange-ThreeDRotateMode",
                ThreeDPointerMode.Move => "Arrange-ThreeDMoveMode",
                _ => null
            };
            if (name is not null)
                image.Source = IconThemeManager.Current.CreateImageSource(name);
            image.Width = image.Height = 20;
            // A fresh style is built on every call. It applies a grayscale effect while the button
            // is disabled.
            var disabled = new Style(typeof(Image));
            var grayscale = new Trigger { Property = IsEnabledProperty, Value = false };
            grayscale.Setters.Add(new Setter(EffectProperty, new GrayscaleEffect()));
            disabled.Triggers.Add(grayscale);
            image.Style = disabled;
        }
        RefreshState();
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        // Content set after construction still needs the Image restyling.
        base.OnContentChanged(oldContent, newContent);
        ConfigureAction();
    }

    protected override void OnClick()
    {
        base.OnClick();
        // The click may have started or cancelled a tool synchronously, so subscriptions and state
        // are re-read immediately rather than waiting for notifications.
        if (_observing)
            ObserveCurrent();
    }

    private static bool IsThreeDWorkspace(InteractiveContext? context)
    {
        var workspace = context?.WorkspaceController;
        // All four conditions must hold: the workspace is not disposed, it has spatial editing,
        // the viewport is not locked to a plane, and the viewport belongs to that same workspace.
        return workspace is { IsDisposed: false, HasSpatialEditingMode: true } &&
            context!.ViewportController is { LockedToPlane: false } viewport &&
            ReferenceEquals(viewport.WorkspaceController, workspace);
    }

    private void ObserveCurrent()
    {
        if (!_observing)
            return;
        var context = InteractiveContext.Current;
        // Each level is compared by reference and re-subscribed only when replaced. A context
        // change calls Detach, which nulls every cached field, so all lower levels re-subscribe
        // too.
        if (!ReferenceEquals(_context, context))
        {
            Detach();
            _context = context;
            if (_context is not null)
                _context.PropertyChanged += OnContextChanged;
        }
        var workspace = context?.WorkspaceController;
        if (!ReferenceEquals(_workspace, workspace))
        {
            if (_workspace is not null)
            {
                _workspace.PropertyChanged -= OnWorkspaceChanged;
                _workspace.Selection.SelectionChanged -= OnSelectionChanged;
            }
            _workspace = workspace;
            if (_workspace is not null)
            {
                _workspace.PropertyChanged += OnWorkspaceChanged;
                _workspace.Selection.SelectionChanged += OnSelectionChanged;
            }
        }
        var viewport = context?.ViewportController;
        if (!ReferenceEquals(_viewport, viewport))
        {
            if (_viewport is not null)
                _viewport.PropertyChanged -= OnViewportChanged;
            _viewport = viewport;
            if (_viewport is not null)
                _viewport.PropertyChanged += OnViewportChanged;
        }
        // Only a TransformTool is observed, because its CurrentMode decides the rotate and move
        // states. Any other tool clears the cached tool.
        var tool = workspace?.CurrentTool as TransformTool;
        if (!ReferenceEquals(_tool, tool))
        {
            if (_tool is not null)
                _tool.PropertyChanged -= OnToolChanged;
            _tool = tool;
            if (_tool is not null)
                _tool.PropertyChanged += OnToolChanged;
        }
        RefreshState();
        // Forces commands to re-evaluate CanExecute, since the same events that change the mode
        // can also change availability.
        CommandRequery.Refresh();
    }

    private void RefreshState()
    {
        var context = InteractiveContext.Current;
        // Select is current only when no tool at all is active. For example, a Rotate button with
        // a TransformTool in Move mode gets false, and so does every button when the workspace
        // check fails.
        var current = IsThreeDWorkspace(context) && Mode switch
        {
            ThreeDPointerMode.Select => context!.WorkspaceController.CurrentTool is null,
            ThreeDPointerMode.Rotate =>
                context!.WorkspaceController.CurrentTool is TransformTool
                {
                    CurrentMode: TransformTool.Mode.Rotate
                },
            ThreeDPointerMode.Move =>
                context!.WorkspaceController.CurrentTool is TransformTool
                {
                    CurrentMode: TransformTool.Mode.Move
                },
            _ => false
        };
        SetValue(IsCurrentModePropertyKey, current);
        AutomationProperties.SetItemStatus(this, current ? Text("Current") : string.Empty);
    }

    private void RefreshOnDispatcher()
    {
        if (!_observing)
            return;
        // On the UI thread the refresh runs at once. From any other thread it is queued at
        // DataBind priority, and _observing is checked again when it runs.
        if (Dispatcher.CheckAccess())
        {
            ObserveCurrent();
            return;
        }
        if (_refreshQueued)
            return;
        _refreshQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _refreshQueued = false;
            if (_observing)
                ObserveCurrent();
        }, DispatcherPriority.DataBind);
    }

    private void OnContextChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only changes that can replace the observed workspace or viewport trigger a refresh.
        // Other context properties are ignored.
        if (args.PropertyName is nameof(InteractiveContext.WorkspaceController) or
            nameof(InteractiveContext.ViewportController))
            RefreshOnDispatcher();
    }

    private void OnWorkspaceChanged(object? sender, PropertyChangedEventArgs args)
    {
        // These three properties feed IsThreeDWorkspace or the active tool, which are the only
        // inputs to RefreshState that a workspace raises.
        if (args.PropertyName is nameof(WorkspaceController.CurrentTool) or
            nameof(WorkspaceController.ActiveViewport) or
            nameof(WorkspaceController.HasSpatialEditingMode))
            RefreshOnDispatcher();
    }

    private void OnViewportChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ViewportController.LockedToPlane))
            RefreshOnDispatcher();
    }

    private void OnToolChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(TransformTool.CurrentMode))
            RefreshOnDispatcher();
    }

    private void OnAccessChanged(object? sender, EventArgs args)
    {
        RefreshOnDispatcher();
    }

    private void OnLayerChanged(Core.Topology.Layer layer)
    {
        RefreshOnDispatcher();
    }

    private void OnSelectionChanged(SelectionManager selection)
    {
        RefreshOnDispatcher();
    }

    /// <summary>
    /// Unsubscribes every cached source and nulls the fields, so the next ObserveCurrent treats
    /// everything as new.
    /// </summary>
    private void Detach()
    {
        if (_context is not null)
            _context.PropertyChanged -= OnContextChanged;
        if (_workspace is not null)
        {
            _workspace.PropertyChanged -= OnWorkspaceChanged;
            _workspace.Selection.SelectionChanged -= OnSelectionChanged;
        }
        if (_viewport is not null)
            _viewport.PropertyChanged -= OnViewportChanged;
        if (_tool is not null)
            _tool.PropertyChanged -= OnToolChanged;
        _context = null;
        _workspace = null;
        _viewport = null;
        _tool = null;
    }

    private static string Text(string key)
    {
        // The pack id is compared lower-cased. Null, empty or "chs" map to the invariant culture,
        // so the default resources are used; "cht" maps to zh-TW; any other pack maps to en. A
        // missing resource falls back to the key itself.
        var cultureName = LangManager.CurrentPackId?.ToLowerInvariant() switch
        {
            null or "" or "chs" => "",
            "cht" => "zh-TW",
            _ => "en"
        };
        return Labels.GetString(key, CultureInfo.GetCultureInfo(cultureName)) ?? key;
    }
}
