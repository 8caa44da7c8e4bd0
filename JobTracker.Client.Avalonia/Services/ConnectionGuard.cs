/*
 * Uses attached properties to put the UI into read-only mode while a shared ConnectionAccessState
 * reports IsReadOnly. Setting Protected or GuardShortcuts on a control creates one Registration
 * for it. While the control is in a visual tree, the Registration follows the state and applies
 * its overrides at Animation priority. Disposing the returned handles restores the control's own
 * values. ShowStatus windows get a status bar row added under their content when they open, plus a
 * key filter that swallows editing shortcuts. Configure must run before controls attach, because
 * each Registration reads Access only when it attaches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Networking;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace JobTracker.Client.Avalonia.Services
{
    /// <summary>
    /// Propagates read-only mode to protected controls and popups.
    /// </summary>
    public sealed class ConnectionGuard : AvaloniaObject
    {
        /// <summary>Identifies attached controls.</summary>
        public static readonly AttachedProperty<bool> ProtectedProperty =
            AvaloniaProperty.RegisterAttached<ConnectionGuard, Control, bool>("Protected");
        /// <summary>Protects controls with custom keyboard interaction.</summary>
        public static readonly AttachedProperty<bool> GuardShortcutsProperty =
            AvaloniaProperty.RegisterAttached<ConnectionGuard, Control, bool>("GuardShortcuts");
        /// <summary>Allows a navigation or recovery control while disconnected.</summary>
        public static readonly AttachedProperty<bool> AllowOfflineProperty =
            AvaloniaProperty.RegisterAttached<ConnectionGuard, Control, bool>("AllowOffline", defaultValue: false, inherits: true);
        /// <summary>Displays connection status for a document window.</summary>
        public static readonly AttachedProperty<bool> ShowStatusProperty =
            AvaloniaProperty.RegisterAttached<ConnectionGuard, Window, bool>("ShowStatus");
        /// <summary>Displays connection details for a document window.</summary>
        public static readonly AttachedProperty<bool> ShowConnectionProperty =
            AvaloniaProperty.RegisterAttached<ConnectionGuard, Window, bool>("ShowConnection");
        /// <summary>
        /// The weak table ties each Registration to its control's lifetime without keeping the
        /// control alive.
        /// </summary>
        static readonly ConditionalWeakTable<Control, Registration> Registrations = new();
        /// <summary>
        /// CanExecute always returns false, so a key binding pointed at this command never fires.
        /// </summary>
        static readonly ICommand BlockedShortcut = new RelayCommand(static () => { }, static () => false);
        static SessionRecoveryService? _recovery;
        /// <summary>
        /// While this is null, registrations see no state, and nothing is ever blocked.
        /// </summary>
        internal static ConnectionAccessState? Access { get; private set; }

        static ConnectionGuard()
        {
            // Turning Protected on creates or reuses the registration. Turning it off only
            // re-evaluates an existing one, which then releases the control override because
            // Update masks blocking with GetProtected.
            ProtectedProperty.Changed.AddClassHandler<Control>((control, _) =>
            {
                if (GetProtected(control))
                {
                    Registrations.GetValue(control, static value => new Registration(value)).Update();
                }
                else if (Registrations.TryGetValue(control, out var registration))
                {
                    registration.Update();
                }
            });
            GuardShortcutsProperty.Changed.AddClassHandler<Control>((control, _) =>
            {
                // Only creates the registration; its constructor runs Update when the control is
                // already in a tree.
                if (GetGuardShortcuts(control))
                    Registrations.GetValue(control, static value => new Registration(value));
            });
            AllowOfflineProperty.Changed.AddClassHandler<Control>((control, _) =>
            {
                // Controls without a registration are not affected by AllowOffline.
                if (Registrations.TryGetValue(control, out var registration))
                    registration.Update();
            });
            ShowStatusProperty.Changed.AddClassHandler<Window>((window, _) =>
            {
                // Removing the handler first keeps repeated true values from subscribing it more
                // than once.
                window.Opened -= OnWindowOpened;
                if (GetShowStatus(window))
                {
                    window.Opened += OnWindowOpened;
                }
            });
        }

        /// <summary>Supplies the shared connection state and recovery service.</summary>
        public static void Configure(ConnectionAccessState access, SessionRecoveryService? recovery)
        {
            // Registrations that attached earlier keep the state they captured and do not see this
            // value.
            Access = access;
            _recovery = recovery;
        }

        /// <summary>Gets whether the control participates in the application-wide read-only design.</summary>
        public static bool GetProtected(Control control) => control.GetValue(ProtectedProperty);
        /// <summary>Marks an intrinsically protected application-wide read-only control.</summary>
        public static void SetProtected(Control control, bool value) => control.SetValue(ProtectedProperty, value);
        /// <summary>Gets whether owned keyboard shortcuts are protected while disconnected.</summary>
        public static bool GetGuardShortcuts(Control control) => control.GetValue(GuardShortcutsProperty);
        /// <summary>Protects owned keyboard shortcuts and key handling while disconnected.</summary>
        public static void SetGuardShortcuts(Control control, bool value) => control.SetValue(GuardShortcutsProperty, value);
        /// <summary>Gets whether this control or an ancestor may execute while disconnected.</summary>
        public static bool GetAllowOffline(Control control) => control.GetValue(AllowOfflineProperty);
        /// <summary>Opts a navigation or recovery control into offline availability.</summary>
        public static void SetAllowOffline(Control control, bool value) => control.SetValue(AllowOfflineProperty, value);
        /// <summary>Gets whether a window displays the informational connection status.</summary>
        public static bool GetShowStatus(Window window) => window.GetValue(ShowStatusProperty);
        /// <summary>Shows or hides the informational connection status bar.</summary>
        public static void SetShowStatus(Window window, bool value) => window.SetValue(ShowStatusProperty, value);
        /// <summary>Gets whether a window displays connection details.</summary>
        public static bool GetShowConnection(Window window) => window.GetValue(ShowConnectionProperty);
        /// <summary>Shows or hides connection details.</summary>
        public static void SetShowConnection(Window window, bool value) => window.SetValue(ShowConnectionProperty, value);

        /// <summary>
        /// Runs once per window. It moves the existing content into the star row of a new grid and
        /// puts a status bar in the Auto row below it.
        /// </summary>
        private static void OnWindowOpened(object? sender, EventArgs args)
        {
            if (sender is not Window window || window.Content is not Control content)
                return;
            window.Opened -= OnWindowOpened;
            // Tunnel routing lets the window see keys before the focused control does. Marking a
            // key handled then hides it from later handlers that do not ask for handled events.
            window.AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
            // Content is cleared before it is re-parented, because a control can have only one
            // parent.
            window.Content = null;
            var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            layout.Children.Add(content);
            // The parameterless status bar is used when Configure has not supplied a state.
            var status = Access is null
                ? new JobTracker.Client.Avalonia.Controls.ConnectionStatusBar()
                : new JobTracker.Client.Avalonia.Controls.ConnectionStatusBar(Access, _recovery);
            Grid.SetRow(status, 1);
            layout.Children.Add(status);
            window.Content = layout;
        }

        private static void OnWindowKeyDown(object? sender, KeyEventArgs args)
        {
            if (Access?.IsReadOnly != true)
                return;

            // Delete and F2 are blocked with any modifiers. Enter and S are blocked only with
            // Control held, so Ctrl+S is swallowed but a plain S is not. Enter is also blocked
            // when a TextBox raised the key.
            bool guardedShortcut = args.Key is Key.Delete or Key.F2
                || (args.KeyModifiers.HasFlag(KeyModifiers.Control) && args.Key is Key.Enter or Key.S)
                || args.Source is TextBox && args.Key == Key.Enter;
            if (guardedShortcut)
                args.Handled = true;
        }

        /// <summary>
        /// Holds the disposable overrides applied to one control. A null handle means that override
        /// is not currently applied.
        /// </summary>
        private sealed class Registration
        {
            private readonly Control _control;
            private ConnectionAccessState? _state;
            private IDisposable? _override;
            private IDisposable? _popupOverride;
            private List<IDisposable>? _shortcutOverrides;

            public Registration(Control control)
            {
                _control = control;
                control.AttachedToVisualTree += OnAttached;
                control.DetachedFromVisualTree += OnDetached;
                // A control that is already in a tree will not raise AttachedToVisualTree, so it
                // attaches right away.
                if (TopLevel.GetTopLevel(control) is not null)
                    Attach();
            }

            private void OnAttached(object? sender, VisualTreeAttachmentEventArgs args) => Attach();

            private void Attach()
            {
                // Attach does nothing if a state is already tracked, so attaching twice never
                // subscribes twice.
                if (_state is not null)
                    return;
                _state = Access;
                if (_state is not null)
                    _state.PropertyChanged += OnStateChanged;
                Update();
            }

            private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args)
            {
                if (_state is not null)
                    _state.PropertyChanged -= OnStateChanged;
                _state = null;
                // A detached control gets its own values back, and it stops listening until it
                // attaches again.
                Release();
            }

            private void OnStateChanged(object? sender, PropertyChangedEventArgs args)
            {
                // PropertyChanged may be raised off the UI thread, so Update is marshalled onto
                // it.
                if (Dispatcher.UIThread.CheckAccess())
                    Update();
                else
                    Dispatcher.UIThread.Post(Update);
            }

            public void Update()
            {
                // For example, with IsReadOnly true and AllowOffline false on the control and its
                // ancestors, blocked is true. Shortcuts are blocked whether or not the control is
                // Protected.
                bool blocked = (_state?.IsReadOnly ?? false) && !GetAllowOffline(_control);
                if (blocked && _shortcutOverrides is null)
                {
                    // Animation priority outranks local values and styles. Only the key bindings
                    // present at this moment are overridden, and null handles are dropped.
                    _shortcutOverrides = _control.KeyBindings
                        .Select(binding => binding.SetValue(KeyBinding.CommandProperty, BlockedShortcut, BindingPriority.Animation))
                        .OfType<IDisposable>()
                        .ToList();
                }
                else if (!blocked)
                {
                    ReleaseShortcuts();
                }
                // From here, only Protected controls get the enable or read-only override.
                blocked &= GetProtected(_control);
                // RepeatButtons and the template parts of Expanders and ScrollBars always stay
                // usable.
                if (_control is RepeatButton || _control.TemplatedParent is Expander or ScrollBar)
                {
                    blocked = false;
                }
                if (!blocked)
                {
                    ReleaseControl();
                    return;
                }
                // If an override already exists, it is not applied a second time.
                if (_override is not null)
                    return;
                if (_control is CyvaTia.UI.Avalonia.AddressPicker.Controls.TELRATROAddressPicker picker)
                {
                    // The address picker's drop-down is forced closed while it is blocked.
                    _popupOverride = picker.SetValue(CyvaTia.UI.Avalonia.AddressPicker.Controls.TELRATROAddressPicker.IsDropDownOpenProperty, false, BindingPriority.Animation);
                }
                // A TextBox is made read-only rather than disabled; every other control is
                // disabled.
                _override = _control is TextBox textBox
                    ? textBox.SetValue(TextBox.IsReadOnlyProperty, true, BindingPriority.Animation)
                    : _control.SetValue(InputElement.IsEnabledProperty, false, BindingPriority.Animation);
            }

            private void ReleaseControl()
            {
                _override?.Dispose();
                _override = null;
                _popupOverride?.Dispose();
                _popupOverride = null;
            }

            private void ReleaseShortcuts()
            {
                if (_shortcutOverrides is not null)
                    foreach (var binding in _shortcutOverrides)
                        binding.Dispose();
                _shortcutOverrides = null;
            }

            private void Release()
            {
                ReleaseControl();
                ReleaseShortcuts();
            }
        }
    }
}
