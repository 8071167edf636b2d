/*
 * Routes a SimHub plugin to inner device plugins. Init has the loader discover and load them, then
 * instantiates them with two bridges whose delegates forward settings reads and saves, and
 * delegate attach and detach, to SimHub's generic extension methods. Those methods are closed at
 * run time through reflection. They are found once by scanning SimHub's plugin assembly and cached
 * in static fields. The settings panel is built lazily: the first request fills the device list
 * from the loader's manifest, seeds last-seen times from persisted catalog state, and starts a
 * device watcher that saves that state through the same reflection path. End stops the watcher,
 * then ends the inner plugins.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using SimHub.Plugins;
using GameReaderCommon;
using DRADARIO.Plugin.HID;
using DRADARIO.Plugin.ViewModels;
using DRADARIO.Plugin.Views;

namespace DRADARIO.Plugin
{
    [PluginDescription("DRADARIO SimHub Plugin (router)")]
    [PluginAuthor("DRADARIO Sim Ltd")]
    [PluginName("DRADARIO Plugin")]
    public class DRADARIORouterPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Common-settings key used by both LoadCatalogStateAndSeedRows and PersistCatalogState, so
        /// a different value starts from an empty catalog instead of the saved timestamps.
        /// </summary>
        private const string CatalogStateKey = "DRADARIO.Router.CatalogState";

        public PluginManager PluginManager { get; set; }

        /// <summary>
        /// Created in Init; GetWPFSettingsControl, End and the settings-control callback all use it
        /// null-conditionally, so they tolerate a missing loader.
        /// </summary>
        private InnerPluginLoader _loader;
        private RouterDeviceWatcher _watcher;
        private CompatibleDevicesViewModel _vm;
        /// <summary>
        /// Handed to the watcher together with PersistCatalogState as its save callback, so both
        /// work on this same instance.
        /// </summary>
        private RouterCatalogState _catalogState;

        public ImageSource PictureIcon =>
            this.ToIcon(DRADARIO.Plugin.Properties.Resources.DRADARIO_Icon);

        public string LeftMenuTitle => "DRADARIO Console";

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // The router has no per-tick data work of its own.
        }

        public void End(PluginManager pluginManager)
        {
            // The watcher is disposed and cleared before the inner plugins end; clearing it means
            // a later GetWPFSettingsControl call would start a new watcher against the existing
            // view model.
            _watcher?.Dispose();
            _watcher = null;

            // Inner plugins are ended even when no watcher was ever started; they are skipped only
            // when Init never created a loader.
            _loader?.EndPlugins(pluginManager);
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            // The view model and its rows are built once and outlive individual views; every later
            // call wraps the same instance in a fresh RouterShellView.
            if (_vm == null)
            {
                // The callback reads _loader at call time and resolves an inner plugin's settings
                // control by assembly name, yielding null when there is no loader.
                _vm = new CompatibleDevicesViewModel(asmName =>
                    _loader?.GetInnerSettingsControl(asmName, pluginManager)
                );
                PopulateDevicesFromLoader(_vm);
            }

            var view = new RouterShellView { DataContext = _vm };
            // Each view's visibility changes go to the loader's NotifyPanelActivation with the new
            // IsVisible value.
            view.OnPanelVisibilityChanged = visible =>
                _loader?.NotifyPanelActivation(visible);

            // Only the first call starts a watcher, bound to that first view's Dispatcher; later
            // views share it.
            if (_watcher == null)
            {
                // Must run after PopulateDevicesFromLoader has added the rows it seeds, and before
                // the watcher is built, because the watcher receives _catalogState.
                LoadCatalogStateAndSeedRows();
                _watcher = new RouterDeviceWatcher(_vm.Devices, view.Dispatcher, _catalogState, PersistCatalogState)
                {
                    Log = msg => SimHub.Logging.Current.Info(msg),
                };
                _watcher.Start();
            }

            return view;
        }

        // Loads the catalog state and pre-applies persisted LastSeenUtc onto
        // rows matching VID:PID, so rows that are not attached still show
        // when they were last seen.
        private void LoadCatalogStateAndSeedRows()
        {
            try
            {
                // ReadGeneric is a private generic method, so it is reached by reflection and
                // closed over RouterCatalogState; the factory supplies an empty state when nothing
                // is stored.
                var method = typeof(DRADARIORouterPlugin).GetMethod(
                    "ReadGeneric",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var generic = method.MakeGenericMethod(typeof(RouterCatalogState));
                _catalogState = (RouterCatalogState)generic.Invoke(this, new object[]
                {
                    CatalogStateKey,
                    new Func<object>(() => new RouterCatalogState()),
                });
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Warn($"[DRADARIORouterPlugin] CatalogState load failed: {ex.Message}");
                _catalogState = new RouterCatalogState();
            }
            // A read that yields null, or a stored state without its dictionary, is normalized
            // here so the loop below can index without null checks; the rebuilt dictionary ignores
            // key case like RouterCatalogState's default.
            if (_catalogState == null) _catalogState = new RouterCatalogState();
            if (_catalogState.LastSeenUtcByDevice == null)
            {
                _catalogState.LastSeenUtcByDevice = new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
            }

            foreach (var item in _vm.Devices)
            {
                string key = RouterCatalogState.MakeKey(item.VendorId, item.ProductId);
                // Keys use MakeKey's four-digit uppercase hex form, e.g. vendor 0x1FC9 and product
                // 0x8349 give "1FC9:8349"; rows with no entry keep LastSeenUtc null.
                if (_catalogState.LastSeenUtcByDevice.TryGetValue(key, out var ts))
                {
                    item.LastSeenUtc = ts;
                }
            }
        }

        // Persist the in-memory catalog state via SimHub's common-settings
        // bag, the same path the settings bridge's Save uses for inner plugins.
        private void PersistCatalogState()
        {
            // Nothing is saved before LoadCatalogStateAndSeedRows has created a state; save errors
            // are logged and swallowed so they do not throw into the watcher that calls this.
            if (_catalogState == null) return;
            try
            {
                var method = typeof(DRADARIORouterPlugin).GetMethod(
                    "SaveGeneric",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var generic = method.MakeGenericMethod(typeof(RouterCatalogState));
                generic.Invoke(this, new object[] { CatalogStateKey, _catalogState });
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Warn($"[DRADARIORouterPlugin] CatalogState save failed: {ex.Message}");
            }
        }

        public void Init(PluginManager pluginManager)
        {
            SimHub.Logging.Current.Info("[DRADARIORouterPlugin] v2.0 router starting up");

            _loader = new InnerPluginLoader
            {
                Log = msg => SimHub.Logging.Current.Info(msg),
            };
            // Inner plugins are discovered and loaded here, but they are only instantiated at the
            // end of Init, once both bridges exist.
            _loader.DiscoverAndLoad();

            // Wire the bridges that let the loader reach into SimHub's
            // generic settings + delegate registry without the loader
            // itself calling SimHub's generic extension methods.
            var settingsBridge = new RouterSettingsBridge
            {
                Read = (key, defaultFactory) =>
                {
                    // The value type T is deduced from the object the
                    // default factory produces, then ReadGeneric<T> is
                    // dispatched through reflection.
                    try
                    {
                        // The default factory is called here only to learn T from its result's
                        // runtime type, e.g. a factory returning a boxed 5 selects
                        // ReadGeneric<Int32>; ReadGeneric may call it again for the real default.
                        var probe = defaultFactory();
                        // A null default gives no type to read with, so nothing is read and null
                        // is returned.
                        if (probe == null) return null;
                        var targetType = probe.GetType();
                        var methodRead = typeof(DRADARIORouterPlugin).GetMethod(
                            "ReadGeneric",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        var g = methodRead.MakeGenericMethod(targetType);
                        return g.Invoke(this, new object[] { key, defaultFactory });
                    }
                    catch (Exception ex)
                    {
                        SimHub.Logging.Current.Warn(
                            $"[DRADARIORouterPlugin] settings bridge Read({key}) failed: {ex.Message}");
                        // On any failure the caller still gets a fresh default from the factory,
                        // or null without one.
                        return defaultFactory?.Invoke();
                    }
                },
                Save = (key, value) =>
                {
                    // A null value has no runtime type to close SaveGeneric with, so it is dropped
                    // without saving.
                    if (value == null) return;
                    try
                    {
                        var targetType = value.GetType();
                        var methodSave = typeof(DRADARIORouterPlugin).GetMethod(
                            "SaveGeneric",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        var g = methodSave.MakeGenericMethod(targetType);
                        g.Invoke(this, new object[] { key, value });
                    }
                    catch (Exception ex)
                    {
                        SimHub.Logging.Current.Warn(
                            $"[DRADARIORouterPlugin] settings bridge Save({key}) failed: {ex.Message}");
                    }
                },
            };

            var delegateBridge = new RouterDelegateBridge
            {
                Attach = (name, propType, getter) =>
                {
                    // Incomplete registrations are ignored without logging.
                    if (string.IsNullOrEmpty(name) || propType == null || getter == null) return;
                    try
                    {
                        // Build an expression tree typed Func<T> and compile
                        // it, then hand it to AttachGeneric<T>.
                        var typedGetter = BuildTypedGetter(propType, getter);
                        var method = typeof(DRADARIORouterPlugin).GetMethod(
                            "AttachGeneric",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        var g = method.MakeGenericMethod(propType);
                        g.Invoke(this, new object[] { name, typedGetter });
                    }
                    catch (Exception ex)
                    {
                        SimHub.Logging.Current.Warn(
                            $"[DRADARIORouterPlugin] delegate bridge Attach({name}) failed: {ex.Message}");
                    }
                },
                Detach = name =>
                {
                    if (string.IsNullOrEmpty(name)) return;
                    try
                    {
                        // DetachShim needs no value type, so it is called directly instead of
                        // being closed through MakeGenericMethod.
                        DetachShim(name);
                    }
                    catch (Exception ex)
                    {
                        SimHub.Logging.Current.Warn(
                            $"[DRADARIORouterPlugin] delegate bridge Detach({name}) failed: {ex.Message}");
                    }
                },
            };

            // Both bridges are complete before this call, so inner plugins can use them as soon as
            // they are created.
            _loader.InstantiatePlugins(pluginManager, settingsBridge, delegateBridge);
        }

        // ---------- Bridge helpers ----------

        private static MethodInfo _readCommonSettingsMethod;
        /// <summary>
        /// Generic method definitions cached by ResolveExtensionMethods and shared across
        /// instances; each stays null if no matching method was found.
        /// </summary>
        private static MethodInfo _saveCommonSettingsMethod;
        private static MethodInfo _attachDelegateMethod;
        private static MethodInfo _detachDelegateMethod;
        /// <summary>
        /// Set before the scan begins, so the scan runs at most once per process, even when it
        /// finds nothing or throws.
        /// </summary>
        private static bool _extensionMethodsResolved;

        // Cache the SimHub.Plugins extension-method shape:
        // Read: ReadCommonSettings<T>(IPlugin, string, Func<T>)
        // Save: SaveCommonSettings<T>(IPlugin, string, T)
        // Attach: AttachDelegate<T>(IPlugin, string, Func<T>)
        // Detach: DetachDelegate(IPlugin, string)
        // Resolved lazily on first bridge call via public scan; a method
        // that is not found leaves its bridge call a no-op.
        private static void ResolveExtensionMethods()
        {
            if (_extensionMethodsResolved) return;
            _extensionMethodsResolved = true;

            // Only the assembly that defines IPlugin is searched.
            var types = typeof(IPlugin).Assembly.GetTypes();
            foreach (var t in types)
            {
                if (!t.IsAbstract || !t.IsSealed) continue; // static classes are abstract sealed in IL
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (!m.IsDefined(typeof(ExtensionAttribute), inherit: false)) continue;
                    var p = m.GetParameters();
                    // The first parameter must accept an IPlugin receiver; methods with no
                    // parameters or another first parameter are skipped.
                    if (p.Length == 0 || !typeof(IPlugin).IsAssignableFrom(p[0].ParameterType)) continue;

                    // For each name, the first method matching name, genericity and parameter
                    // count wins; the null checks keep later overloads from replacing it.
                    if (_readCommonSettingsMethod == null && m.Name == "ReadCommonSettings"
                        && m.IsGenericMethodDefinition && p.Length == 3)
                    {
                        _readCommonSettingsMethod = m;
                    }
                    else if (_saveCommonSettingsMethod == null && m.Name == "SaveCommonSettings"
                        && m.IsGenericMethodDefinition && p.Length == 3)
                    {
                        _saveCommonSettingsMethod = m;
                    }
                    else if (_attachDelegateMethod == null && m.Name == "AttachDelegate"
                        && m.IsGenericMethodDefinition && p.Length == 3)
                    {
                        _attachDelegateMethod = m;
                    }
                    else if (_detachDelegateMethod == null && m.Name == "DetachDelegate"
                        && p.Length == 2)
                    {
                        // Detach is matched on name and two parameters only, so either a generic
                        // or a non-generic definition is accepted; DetachShim handles both.
                        _detachDelegateMethod = m;
                    }
                }
            }

            // Logs which of the four methods were found, the only record of why a bridge call
            // might do nothing.
            SimHub.Logging.Current.Info(
                $"[DRADARIORouterPlugin] extension method scan: " +
                $"Read={_readCommonSettingsMethod != null} " +
                $"Save={_saveCommonSettingsMethod != null} " +
                $"Attach={_attachDelegateMethod != null} " +
                $"Detach={_detachDelegateMethod != null}");
        }

        private object ReadGeneric<T>(string key, Func<object> defaultFactory)
        {
            ResolveExtensionMethods();
            if (_readCommonSettingsMethod == null)
            {
                // Without the read method the default is returned as-is, so callers get defaults
                // rather than stored values.
                return defaultFactory == null ? null : defaultFactory();
            }

            var closed = MakeClosedGeneric(_readCommonSettingsMethod, typeof(T));
            // Adapts the object-typed factory to the Func<T> the extension expects; if the
            // factory's result is not a T, the cast throws whenever this default is invoked.
            Func<T> typedDefault = () => (T)defaultFactory();
            // The extension method is static, so the target is null and this plugin is passed as
            // the first argument; the result comes back boxed as object.
            return closed.Invoke(null, new object[] { this, key, typedDefault });
        }

        private void SaveGeneric<T>(string key, object value)
        {
            ResolveExtensionMethods();
            if (_saveCommonSettingsMethod == null) return;
            var closed = MakeClosedGeneric(_saveCommonSettingsMethod, typeof(T));
            // The (T) cast is checked against the T the caller chose, which both the settings
            // bridge and PersistCatalogState derive from the value being saved.
            closed.Invoke(null, new object[] { this, key, (T)value });
        }

        /// <summary>
        /// typedGetter must already be a Func&lt;T&gt;; BuildTypedGetter produces one from the same
        /// propType used to close T.
        /// </summary>
        private void AttachGeneric<T>(string name, Delegate typedGetter)
        {
            ResolveExtensionMethods();
            if (_attachDelegateMethod == null) return;
            var closed = MakeClosedGeneric(_attachDelegateMethod, typeof(T));
            closed.Invoke(null, new object[] { this, name, typedGetter });
        }

        private void DetachShim(string name)
        {
            ResolveExtensionMethods();
            if (_detachDelegateMethod == null) return;
            // A generic DetachDelegate is closed with object for every non-plugin type parameter,
            // since no value type is known here.
            var target = _detachDelegateMethod.IsGenericMethodDefinition
                ? MakeClosedGeneric(_detachDelegateMethod, null)
                : _detachDelegateMethod;
            target.Invoke(null, new object[] { this, name });
        }

        // Closes each generic type parameter: parameters constrained to
        // IPlugin get this router type, all others get the value type
        // (or object when none is given).
        private static MethodInfo MakeClosedGeneric(MethodInfo def, Type valueType)
        {
            // Example: a definition <TPlugin, T> where TPlugin : IPlugin, closed with int, becomes
            // <DRADARIORouterPlugin, int>.
            var gargs = def.GetGenericArguments();
            var resolved = new Type[gargs.Length];
            for (int i = 0; i < gargs.Length; i++)
            {
                // A type parameter is the plugin slot when any of its constraints is IPlugin or a
                // type implementing it.
                var constraints = gargs[i].GetGenericParameterConstraints();
                bool needsPlugin = false;
                foreach (var c in constraints)
                {
                    if (typeof(IPlugin).IsAssignableFrom(c))
                    {
                        needsPlugin = true;
                        break;
                    }
                }
                // All non-plugin parameters receive the same type; a null valueType makes them
                // object, which DetachShim relies on.
                resolved[i] = needsPlugin ? typeof(DRADARIORouterPlugin) : (valueType ?? typeof(object));
            }
            return def.MakeGenericMethod(resolved);
        }

        // Build a typed Func<T> via Expression.Convert so AttachDelegate<T>
        // receives the exact delegate type it expects rather than a
        // boxed object-keyed callable.
        private static Delegate BuildTypedGetter(Type propType, Func<object> source)
        {
            // Invokes the source closure and converts its result to
            // propType; .Compile yields a Func<propType>.
            var sourceConstant = Expression.Constant(source);
            // The source delegate is embedded as a constant and its Invoke called, so the compiled
            // getter runs the original closure on every evaluation.
            var invoke = Expression.Call(sourceConstant,
                typeof(Func<object>).GetMethod("Invoke"));
            // Convert unboxes value types and casts reference types, e.g. propType int with a
            // source returning a boxed 5 gives a getter returning 5; a null or mismatched result
            // throws when the getter runs.
            var converted = Expression.Convert(invoke, propType);
            var lambda = Expression.Lambda(typeof(Func<>).MakeGenericType(propType), converted);
            // Compile yields a delegate whose runtime type is Func<propType>, matching
            // AttachDelegate<T> closed with that same type.
            return lambda.Compile();
        }

        private void PopulateDevicesFromLoader(CompatibleDevicesViewModel vm)
        {
            if (_loader == null) return;
            // Each manifest entry becomes one row, in the loader's order; manifest fields are used
            // unless one of the VID:PID branches below overrides them.
            foreach (var dev in _loader.SupportedDevices)
            {
                string cat       = dev.Category;
                string web       = dev.WebUrl;
                string imagePath = dev.ImagePackUri;
                string spec      = null;
                string weight    = null;
                string diameter  = null;
                string inputsCap = null;

                // Per-device spec and capability copy lives in source
                // rather than in the manifest.
                if (dev.VendorId == 0x1FC9 && dev.ProductId == 0x8349)
                {
                    // Only this pair clears the manifest category; all three matched pairs take
                    // their image path, link and spec text from these branches.
                    cat = null; // no category caption
                    web = "https://wheels.example/sim-racing-wheels/mission-sim";
                    imagePath = "/DRADARIO.Plugin;component/Resources/Mission_Sim.png";
                    spec = "1300 g  ·  290 mm  ·  118 LEDs  ·  60 physical inputs  ·  128 digital inputs  ·  5\" touchscreen";
                    weight = "1300 g";
                    diameter = "290 mm";
                    inputsCap = "60 / 128";
                }
                else if (dev.VendorId == 0x1FC9 && dev.ProductId == 0x834A)
                {
                    web = "https://wheels.example/sim-racing-wheels/porsche-gt3-r-sim-wheel";
                    imagePath = "/DRADARIO.Plugin;component/Resources/Porsche_992_GT3R_Evo.png";
                    spec = "1290 g  ·  309 mm  ·  137 LEDs  ·  72 physical inputs  ·  128 digital inputs";
                    weight = "1290 g";
                    diameter = "309 mm";
                    inputsCap = "72 / 128";
                }
                else if (dev.VendorId == 0x1FC9 && dev.ProductId == 0x82D4)
                {
                    web = "https://wheels.example/sim-racing-wheels/porsche-992-cup-sim-wheel";
                    imagePath = "/DRADARIO.Plugin;component/Resources/DRADARIO_Porsche_911_Cup.png";
                    spec = "1030 g  ·  309 mm  ·  88 LEDs  ·  56 physical inputs  ·  128 digital inputs";
                    weight = "1030 g";
                    diameter = "309 mm";
                    inputsCap = "56 / 128";
                }

                // For unmatched pairs, spec, weight, diameter and inputs stay null, so HasSpecLine
                // is false and the spec line stays hidden.
                vm.Devices.Add(new DeviceListItemViewModel(
                    deviceName:        dev.DeviceName,
                    imagePath:         imagePath,
                    vendorId:          dev.VendorId,
                    productId:         dev.ProductId,
                    pluginVariant:     dev.PluginVariant,
                    innerAssemblyName: dev.InnerAssemblyName,
                    category:          cat,
                    tagline:           dev.Tagline,
                    ledCount:          dev.LedCount,
                    buttonCount:       dev.ButtonCount,
                    encoderCount:      dev.EncoderCount,
                    displayKind:       dev.DisplayKind,
                    mcuClockMhz:       dev.McuClockMhz,
                    comingSoon:        dev.ComingSoon,
                    releaseInfo:       dev.ReleaseInfo,
                    webUrl:            web,
                    specLine:          spec,
                    weightDisplay:     weight,
                    diameterDisplay:   diameter,
                    inputsDisplay:     inputsCap
                ));
            }

            // A fixed coming-soon row is always appended after the manifest rows, with no inner
            // assembly name and zero counts, which the row view model shows as dashes.
            vm.Devices.Add(new DeviceListItemViewModel(
                deviceName:        "Mustang GT3",
                imagePath:         "/DRADARIO.Plugin;component/Resources/Mustang_GT3.png",
                vendorId:          0x1FC9,
                productId:         0xFE01,
                pluginVariant:     "V?",
                innerAssemblyName: null,
                category:          "GT3 ENDURANCE",
                tagline:           "Ford Mustang GT3 replica wheel — in development.",
                ledCount:          0,
                buttonCount:       0,
                encoderCount:      0,
                displayKind:       null,
                mcuClockMhz:       0,
                comingSoon:        true,
                releaseInfo:       null,
                webUrl:            "https://wheels.example/sim-racing-wheels/ford-mustang-gt3"
            ));

            // The row count is always one more than the manifest count because of the fixed row,
            // e.g. 3 manifest entries log 4 rows.
            SimHub.Logging.Current.Info(
                $"[DRADARIORouterPlugin] populated {vm.Devices.Count} device row(s) from {_loader.SupportedDevices.Count} manifest entries");
        }
    }
}
