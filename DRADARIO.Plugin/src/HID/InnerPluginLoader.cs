using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;

using SimHub.Plugins;

namespace DRADARIO.Plugin.HID
{

    /// <summary>
    /// Router-side loader for inner plugin DLLs.
    ///
    /// Discovery is simple: the router's own output directory is scanned at
    /// Init time for any file matching the prefix <c>DRADARIO.Plugin.</c> that isn't the
    /// router DLL itself. No <c>Assembly.Load</c> resolution dance — every inner
    /// DLL lives next to <c>DRADARIO.Plugin.dll</c> in the bin folder, and the .NET
    /// runtime probes that directory automatically on a normal <c>LoadFrom</c>.
    ///
    /// The loader is logging-garnished, not silent: if a DLL fails to load or
    /// instantiate, the reason is surfaced so a missing inner plugin doesn't
    /// disappear into the void.
    /// </summary>
    internal class InnerPluginLoader
    {
        // One entry per loaded inner-plugin DLL. Key is the inner plugin's
        // assembly name (e.g. "DRADARIO.Plugin.FFB"); value is the assembly itself.
        // StringComparer.OrdinalIgnoreCase so callers don't have to worry about
        // file-system casing quirks when matching a DLL stem to an assembly name.
        public Dictionary<string, Assembly> LoadedAssemblies { get; } =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        // Same key scheme as LoadedAssemblies but mapped to the constructed
        // DRADARIOPlugin instance. Populated by InstantiatePlugins.
        public Dictionary<string, object> Instances { get; } =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Aggregated view across every loaded DLL. Order is the order DLLs were
        // discovered; duplicates across DLLs are NOT deduplicated.
        public List<RouterSupportedDevice> SupportedDevices { get; } = new List<RouterSupportedDevice>();

        // Pluggable logger. Defaults to a no-op so the loader is safe to use
        // without a SimHub logging harness.
        public Action<string> Log { get; set; } = _ => { };

        /// <summary>
        /// Scans the assembly-that-holds-this-class's directory for inner plugin
        /// DLLs and loads each one via <see cref="Assembly.LoadFrom(string)"/>. Each loaded
        /// assembly is recorded in <see cref="LoadedAssemblies"/>, and its
        /// <c>PluginManifest.GetSupportedDevices()</c> is read into
        /// <see cref="SupportedDevices"/>.
        /// </summary>
        public void DiscoverAndLoad()
        {
            // Use the directory of the assembly that holds InnerPluginLoader (which is
            // the router DLL), where the inner DLLs are copied at build time.
            string probeDir = Path.GetDirectoryName(typeof(InnerPluginLoader).Assembly.Location ?? "");
            // On this path nothing is loaded: LoadedAssemblies and SupportedDevices stay empty, so
            // InstantiatePlugins has nothing to do.
            if (string.IsNullOrEmpty(probeDir) || !Directory.Exists(probeDir))
            {
                Log($"[InnerPluginLoader] router assembly directory not found: {probeDir}");
                return;
            }

            // The name check excludes the router DLL whatever the wildcard matches. Any other
            // DRADARIO.Plugin.* DLL in the folder still goes through the manifest probe below.
            // GetFiles does not promise sorted order, so the order of SupportedDevices follows
            // whatever order it returns.
            string[] candidates = Directory.GetFiles(probeDir, "DRADARIO.Plugin.*.dll")
                .Where(p => !Path.GetFileName(p).Equals("DRADARIO.Plugin.dll", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            Log($"[InnerPluginLoader] scanning {probeDir}, found {candidates.Length} inner DLL candidate(s).");

            foreach (string candidate in candidates)
            {
                try
                {
                    // Files that are not loadable .NET assemblies throw here. The catch logs them
                    // and the loop moves on to the next candidate.
                    Assembly asm = Assembly.LoadFrom(candidate);
                    string asmName = asm.GetName().Name;

                    // Every inner plugin exposes a lightweight PluginManifest type
                    // with a static GetSupportedDevices() method — that's our
                    // discovery handshake, no need to instantiate the inner DRADARIOPlugin
                    // at this stage.
                    Type manifestType = asm.GetType(asmName + ".PluginManifest", throwOnError: false);
                    if (manifestType == null)
                    {
                        Log($"[InnerPluginLoader] {asmName}: no PluginManifest type — skipping.");
                        continue;
                    }

                    // The method must be public and static, and it must take no parameters because
                    // it is invoked with null arguments. If it is overloaded, GetMethod throws,
                    // and the catch logs that as a load failure.
                    MethodInfo gsd = manifestType.GetMethod("GetSupportedDevices",
                        BindingFlags.Public | BindingFlags.Static);
                    if (gsd == null)
                    {
                        Log($"[InnerPluginLoader] {asmName}: PluginManifest has no static GetSupportedDevices — skipping.");
                        continue;
                    }

                    // GetSupportedDevices returns a list of the inner plugin's own record
                    // type, which we can't cast to statically — use reflection over the
                    // IEnumerable instead.
                    System.Collections.IEnumerable rawList = gsd.Invoke(null, null) as System.Collections.IEnumerable;
                    if (rawList == null)
                    {
                        Log($"[InnerPluginLoader] {asmName}: GetSupportedDevices returned null — skipping.");
                        continue;
                    }

                    // Recorded only after the manifest checks pass. Assemblies skipped above stay
                    // loaded in the AppDomain but are never instantiated.
                    LoadedAssemblies[asmName] = asm;

                    // Short plugin variant derived from the assembly name:
                    // "DRADARIO.Plugin.FFB" -> "FFB".
                    string pluginVariant = asmName.StartsWith("DRADARIO.Plugin.")
                        ? asmName.Substring("DRADARIO.Plugin.".Length)
                        : asmName;

                    int added = 0;
                    // If one record throws, the rest of this DLL's list is abandoned. Records
                    // already added and the LoadedAssemblies entry stay.
                    foreach (var raw in rawList)
                    {
                        // Walk the records via reflection; types differ across assemblies
                        // so a direct cast wouldn't compile.
                        Type recordType = raw.GetType();
                        // The four required members must be public instance fields, not
                        // properties, with exactly these types. A missing one or a type mismatch
                        // throws and ends this DLL's list through the catch.
                        var device = new RouterSupportedDevice
                        {
                            VendorId = (int)recordType.GetField("VendorId").GetValue(raw),
                            ProductId = (int)recordType.GetField("ProductId").GetValue(raw),
                            DeviceName = (string)recordType.GetField("DeviceName").GetValue(raw),
                            ImagePackUri = (string)recordType.GetField("ImagePackUri").GetValue(raw),
                            PluginVariant = pluginVariant,
                            InnerAssemblyName = asmName,
                            Category      = ReadOptionalField<string>(recordType, raw, "Category"),
                            Tagline       = ReadOptionalField<string>(recordType, raw, "Tagline"),
                            LedCount      = ReadOptionalField<int>(recordType, raw, "LedCount"),
                            ButtonCount   = ReadOptionalField<int>(recordType, raw, "ButtonCount"),
                            EncoderCount  = ReadOptionalField<int>(recordType, raw, "EncoderCount"),
                            DisplayKind   = ReadOptionalField<string>(recordType, raw, "DisplayKind"),
                            McuClockMhz   = ReadOptionalField<int>(recordType, raw, "McuClockMhz"),
                            ComingSoon    = ReadOptionalField<bool>(recordType, raw, "ComingSoon"),
                            ReleaseInfo   = ReadOptionalField<string>(recordType, raw, "ReleaseInfo"),
                            WebUrl        = ReadOptionalField<string>(recordType, raw, "WebUrl"),
                        };
                        SupportedDevices.Add(device);
                        added++;
                    }
                    Log($"[InnerPluginLoader] {asmName}: registered {added} device(s).");
                }
                catch (Exception ex)
                {
                    Log($"[InnerPluginLoader] failed to load {Path.GetFileName(candidate)}: {ex.Message}");
                }
            }

            Log($"[InnerPluginLoader] discovery complete — {SupportedDevices.Count} device(s) total.");
        }

        // Reads a field by name from a duck-typed record of an inner assembly
        // (a different Type than the router's RouterSupportedDevice, so member
        // lookup has to go through reflection). Returns default(T) when the field
        // doesn't exist on the record, so manifests don't have to declare every
        // optional field.
        private static T ReadOptionalField<T>(Type t, object instance, string fieldName)
        {
            // GetField(name) finds only public fields, so a property with this name counts as
            // absent and yields default(T).
            FieldInfo fi = t.GetField(fieldName);
            if (fi == null) return default(T);
            try
            {
                object v = fi.GetValue(instance);
                // This unboxing cast needs the exact type. For example, a long stored in LedCount
                // fails the cast and yields 0 through the catch.
                return v == null ? default(T) : (T)v;
            }
            catch
            {
                // A field type that doesn't match T falls back to default so the
                // router keeps loading.
                return default(T);
            }
        }

        /// <summary>
        /// Constructs each discovered inner plugin's <c>DRADARIOPlugin</c> instance
        /// via reflection and calls <c>Init(pm)</c>.
        /// </summary>
        /// <param name="pm">SimHub PluginManager instance the router was passed in
        /// <c>Init</c>; this gets forwarded unchanged to each inner plugin.</param>
        /// <param name="settingsBridge">Optional broker. When supplied and the inner type
        /// exposes a public <c>SettingsBridge</c> property, it is shared across all inner
        /// instances.</param>
        /// <param name="delegateBridge">Optional broker assigned to a public
        /// <c>DelegateBridge</c> property when the inner type exposes one.</param>
        public void InstantiatePlugins(PluginManager pm, RouterSettingsBridge settingsBridge, RouterDelegateBridge delegateBridge)
        {
            // Works only on assemblies that passed DiscoverAndLoad, so call that first. Otherwise
            // this loop does nothing.
            foreach (var kv in LoadedAssemblies)
            {
                string asmName = kv.Key;
                Assembly asm = kv.Value;

                try
                {
                    // Same naming rule as the manifest: the type must be "<assembly
                    // name>.DRADARIOPlugin".
                    Type pluginType = asm.GetType(asmName + ".DRADARIOPlugin", throwOnError: false);
                    if (pluginType == null)
                    {
                        Log($"[InnerPluginLoader] {asmName}: no DRADARIOPlugin type — skipping instantiation.");
                        continue;
                    }

                    // Prefer the parameterless ctor for symmetry with what SimHub's own
                    // PluginManager would have done if the inner assembly had been
                    // referenced directly.
                    object instance = Activator.CreateInstance(pluginType);

                    // Assign PluginManager before Init, since inner Init may read it.
                    PropertyInfo pmProp = pluginType.GetProperty("PluginManager",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (pmProp != null)
                    {
                        pmProp.SetValue(instance, pm);
                    }

                    // settingsBridge and delegateBridge get set BEFORE Init too.
                    if (settingsBridge != null)
                    {
                        PropertyInfo sbProp = pluginType.GetProperty("SettingsBridge",
                            BindingFlags.Public | BindingFlags.Instance);
                        sbProp?.SetValue(instance, settingsBridge);
                    }
                    if (delegateBridge != null)
                    {
                        PropertyInfo dbProp = pluginType.GetProperty("DelegateBridge",
                            BindingFlags.Public | BindingFlags.Instance);
                        dbProp?.SetValue(instance, delegateBridge);
                    }

                    // Init must take exactly one PluginManager. If no such method exists, the
                    // instance is still registered, just without Init being called.
                    MethodInfo init = pluginType.GetMethod("Init",
                        BindingFlags.Public | BindingFlags.Instance, null,
                        new Type[] { typeof(PluginManager) }, null);
                    init?.Invoke(instance, new object[] { pm });

                    // Reached only when Init did not throw. A plugin whose Init fails is left out
                    // of Instances, so End, the settings control and panel notices never reach it.
                    Instances[asmName] = instance;
                    Log($"[InnerPluginLoader] {asmName}: instantiated + Init called.");
                }
                catch (Exception ex)
                {
                    Log($"[InnerPluginLoader] {asmName}: instantiation failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Calls each instantiated inner plugin's <c>End(pm)</c>. Logs and continues
        /// on per-plugin failure so one inner plugin blowing up can't strand the others.
        /// </summary>
        public void EndPlugins(PluginManager pm)
        {
            // Dictionary enumeration order, so inner plugins are ended in no defined order
            // relative to each other.
            foreach (var kv in Instances)
            {
                try
                {
                    Type t = kv.Value.GetType();
                    MethodInfo end = t.GetMethod("End",
                        BindingFlags.Public | BindingFlags.Instance, null,
                        new Type[] { typeof(PluginManager) }, null);
                    end?.Invoke(kv.Value, new object[] { pm });
                }
                catch (Exception ex)
                {
                    Log($"[InnerPluginLoader] {kv.Key}: End failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns the inner plugin's <c>GetWPFSettingsControl(pm)</c> result for
        /// the requested inner assembly name, cast to <see cref="Control"/>, or null
        /// if the inner instance isn't present / doesn't return one.
        /// </summary>
        public Control GetInnerSettingsControl(string innerAssemblyName, PluginManager pm)
        {
            // The key match ignores case. Plugins that failed instantiation or Init have no entry
            // here, so they get null.
            if (!Instances.TryGetValue(innerAssemblyName, out object instance))
            {
                Log($"[InnerPluginLoader] no instance for {innerAssemblyName}");
                return null;
            }

            try
            {
                Type t = instance.GetType();
                MethodInfo getter = t.GetMethod("GetWPFSettingsControl",
                    BindingFlags.Public | BindingFlags.Instance, null,
                    new Type[] { typeof(PluginManager) }, null);
                // A return value that is not a Control becomes null through the as cast.
                return getter?.Invoke(instance, new object[] { pm }) as Control;
            }
            catch (Exception ex)
            {
                Log($"[InnerPluginLoader] {innerAssemblyName}: GetWPFSettingsControl failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Calls <c>OnRouterPanelActivated(bool)</c> on every instantiated inner
        /// plugin that exposes it.
        /// </summary>
        /// <remarks>
        /// Reflection-based rather than cast-based so the router doesn't need
        /// to reference every inner plugin's concrete <c>DRADARIOPlugin</c> type.
        /// Logs and continues on per-plugin failure so one broken inner can't
        /// strand the others.
        /// </remarks>
        public void NotifyPanelActivation(bool active)
        {
            foreach (var kv in Instances)
            {
                try
                {
                    Type t = kv.Value.GetType();
                    MethodInfo method = t.GetMethod(
                        "OnRouterPanelActivated",
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new Type[] { typeof(bool) },
                        null);
                    // Plugins without a public OnRouterPanelActivated(bool) are skipped without
                    // logging.
                    method?.Invoke(kv.Value, new object[] { active });
                }
                catch (Exception ex)
                {
                    Log($"[InnerPluginLoader] {kv.Key}: OnRouterPanelActivated({active}) threw: {ex.Message}");
                }
            }
        }
    }
}
