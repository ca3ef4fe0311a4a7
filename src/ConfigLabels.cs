#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GhostCam
{
    // Shows the config window in Chinese with an English fallback, and switches it in-game
    // when the language setting changes.
    internal static class ConfigLabels
    {
        // English -> Chinese for section names ("General"), entry names ("Enabled") and dropdown
        // options. Description pairs are added at startup through AddPair.
        private static readonly Dictionary<string, string> EnToCn = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "General", "通用" },

            { "Language", "语言" },
            { "Enabled", "启用" },
            { "ToggleKey", "切换键" },
            { "HideWatchedModel", "隐藏队友模型" },
            { "Hide Watched Model", "隐藏队友模型" },
            { "EyeForwardOffset", "视线前移" },
            { "Eye Forward Offset", "视线前移" },
            { "FollowSmoothing", "跟随平滑" },
            { "Follow Smoothing", "跟随平滑" },
            { "SuppressSwitchOnToggle", "切换键不切人" },
            { "Suppress Switch On Toggle", "切换键不切人" },

            // Dropdown option rows are text components too, so option labels are translated here as well.
            { "Auto", "自动" },
            { "Chinese", "中文" },
            { "English", "英文" },
        };

        /// <summary>
        /// Filled only by AddPair with bothWays, so the fixed names above translate one way only. A
        /// label showing their Chinese text is not recognised by Translate.
        /// </summary>
        private static readonly Dictionary<string, string> CnToEn = new Dictionary<string, string>(StringComparer.Ordinal);

        // Labels the setter prefix has translated, kept as a weak reference plus their English text,
        // so RefreshAll can re-apply them after a language change.
        private static readonly List<TrackedLabel> Tracked = new List<TrackedLabel>();
        /// <summary>
        /// When the list is full, dead references are purged first. If it is still full, the oldest
        /// entry is dropped, and that label no longer follows a language change.
        /// </summary>
        private const int MaxTracked = 512;

        private sealed class TrackedLabel
        {
            /// <summary>
            /// A weak reference, so tracking alone does not keep a text component alive.
            /// </summary>
            internal WeakReference? Target;
            internal string English = string.Empty;
        }
        // Property cache for the re-apply pass: avoids looking up the "text" property of a type on
        // each switch. Types without a settable "text" are cached too, so the lookup is paid once per type.
        private static readonly Dictionary<Type, PropertyInfo?> TextSetters = new Dictionary<Type, PropertyInfo?>();

        /// <summary>
        /// Empty texts and identical pairs are ignored. A repeated English text overwrites the
        /// earlier Chinese one.
        /// </summary>
        internal static void AddPair(string english, string chinese, bool bothWays)
        {
            if (string.IsNullOrEmpty(english) || string.IsNullOrEmpty(chinese))
            {
                return;
            }
            // Identical texts need no translation.
            if (string.Equals(english, chinese, StringComparison.Ordinal))
            {
                return;
            }

            EnToCn[english] = chinese;
            if (bothWays)
            {
                CnToEn[chinese] = english;
            }
        }

        // ----- the patch -----
        // Prefix on the text setters: swaps a known label to the active language and remembers its
        // English text for RefreshAll.
        private static void Translate(ref string? __0, object __instance)
        {
            // __0 is the setter's first argument by position, and ref lets the prefix replace the
            // text before the original body runs.
            if (string.IsNullOrEmpty(__0))
            {
                return;
            }

            string text = __0!;
            string? english;
            string? chinese;
            if (EnToCn.TryGetValue(text, out chinese))
            {
                english = text;
            }
            else if (CnToEn.TryGetValue(text, out english))
            {
                chinese = text;
            }
            else
            {
                return; // not one of our labels
            }

            // The English text is tracked so a refresh can translate from it either way. During
            // RefreshAll this finds the existing entry and only updates it, so the list does not
            // grow while it is being walked.
            Track(__instance, english!);
            __0 = GhostCamPlugin.Chinese ? chinese : english;
        }

        // Fallback prefix without instance tracking.
        private static void TranslateOnly(ref string? __0)
        {
            if (string.IsNullOrEmpty(__0))
            {
                return;
            }
            // English to Chinese only. In English mode the text passes unchanged, and with no
            // tracking, labels already shown keep their language after a switch.
            if (!EnToCn.TryGetValue(__0!, out string? chinese))
            {
                return;
            }
            if (GhostCamPlugin.Chinese)
            {
                __0 = chinese;
            }
        }

        internal static void Install(Harmony harmony)
        {
            // Prefer the tracking prefix; fall back to the plain one if nothing could be patched with it.
            int patchedSetters = PatchEverything(harmony, nameof(Translate));

            if (patchedSetters == 0)
            {
                patchedSetters = PatchEverything(harmony, nameof(TranslateOnly));
            }

            if (GhostCamPlugin.Log == null)
            {
                return;
            }

            if (patchedSetters == 0)
            {
                GhostCamPlugin.Log.LogWarning(
                    "[GhostCam] no text setter found - config labels stay English.");
            }
            else
            {
                GhostCamPlugin.Log.LogInfo(
                    $"[GhostCam] config labels: {patchedSetters} text setter(s) patched.");
            }
        }

        private static int PatchEverything(Harmony harmony, string prefixName)
        {
            MethodInfo? prefix = typeof(ConfigLabels).GetMethod(prefixName,
                BindingFlags.Static | BindingFlags.NonPublic);
            if (prefix == null)
            {
                return 0;
            }

            var prefixMethod = new HarmonyMethod(prefix);
            var seen = new HashSet<MethodInfo>();
            int patched = 0;

            // Text setters of the TextMeshPro and uGUI text components; a setter shared through a
            // base class is patched only once thanks to the seen set.
            patched += PatchSetter(harmony, prefixMethod, seen, "TMPro.TMP_Text", "Unity.TextMeshPro");
            patched += PatchSetter(harmony, prefixMethod, seen, "TMPro.TextMeshProUGUI", "Unity.TextMeshPro");
            patched += PatchSetter(harmony, prefixMethod, seen, "TMPro.TextMeshPro", "Unity.TextMeshPro");
            patched += PatchSetter(harmony, prefixMethod, seen, "UnityEngine.UI.Text", "UnityEngine.UI");

            return patched;
        }

        private static int PatchSetter(Harmony harmony, HarmonyMethod prefix, HashSet<MethodInfo> seen,
            string typeName, string assemblyName)
        {
            int n = 0;
            try
            {
                Type? type = FindType(typeName, assemblyName);
                if (type == null)
                {
                    return 0;
                }

                PropertyInfo? text = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                MethodInfo? setter = Declared(text?.GetSetMethod());
                // The one-parameter check skips an indexer setter. seen.Add rejects a setter
                // already patched through another type.
                if (setter != null && setter.GetParameters().Length == 1 && seen.Add(setter))
                {
                    harmony.Patch(setter, prefix: prefix);
                    n++;
                }

                // Also patch SetText(string) overloads.
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (m.Name != "SetText")
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 1 || ps[0].ParameterType != typeof(string))
                    {
                        continue;
                    }
                    MethodInfo? declared = Declared(m);
                    if (declared == null || !seen.Add(declared))
                    {
                        continue;
                    }
                    harmony.Patch(declared, prefix: prefix);
                    n++;
                }
            }
            catch (Exception e)
            {
                GhostCamPlugin.Log?.LogDebug($"label patch skipped for {typeName}: {e.Message}");
            }
            return n;
        }

        // The method as declared on its declaring type, so the real body gets patched.
        private static MethodInfo? Declared(MethodInfo? m)
        {
            // MethodInfo objects for one method reached through different types are not equal.
            // Reducing to the declaring type is what lets the seen set catch a base-class method
            // shared by several text types. Falls back to m when no match is found.
            if (m == null || m.DeclaringType == null || m.DeclaringType == m.ReflectedType)
            {
                return m;
            }
            ParameterInfo[] ps = m.GetParameters();
            Type[] types = new Type[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                types[i] = ps[i].ParameterType;
            }
            return m.DeclaringType.GetMethod(m.Name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, types, null) ?? m;
        }

        private static Type? FindType(string typeName, string assemblyName)
        {
            // Tries the assembly-qualified lookup first, then searches loaded assemblies by simple
            // name.
            Type? t = Type.GetType(typeName + ", " + assemblyName, false);
            if (t != null)
            {
                return t;
            }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name != assemblyName)
                {
                    continue;
                }
                t = a.GetType(typeName, false);
                if (t != null)
                {
                    return t;
                }
            }
            return null;
        }

        private static void Track(object? instance, string english)
        {
            if (instance == null)
            {
                return;
            }
            for (int i = 0; i < Tracked.Count; i++)
            {
                // Target is never null, since entries are only created with one.
                object? t = Tracked[i].Target!.Target;
                if (t != null && ReferenceEquals(t, instance))
                {
                    Tracked[i].English = english;
                    return;
                }
            }
            if (Tracked.Count >= MaxTracked)
            {
                for (int i = Tracked.Count - 1; i >= 0; i--)
                {
                    if (!Tracked[i].Target!.IsAlive)
                    {
                        Tracked.RemoveAt(i);
                    }
                }
                if (Tracked.Count >= MaxTracked)
                {
                    Tracked.RemoveAt(0);
                }
            }
            Tracked.Add(new TrackedLabel { Target = new WeakReference(instance), English = english });
        }

        // Called when the language changes: rewrites every tracked label with its English text
        // through the patched setter, which translates it to the active language again.
        internal static void RefreshAll()
        {
            int applied = 0;
            // Walked backwards so RemoveAt does not skip the following entry. A component that
            // throws is dropped from the list.
            for (int i = Tracked.Count - 1; i >= 0; i--)
            {
                TrackedLabel entry = Tracked[i];
                object? target = entry.Target!.Target;
                if (target == null)
                {
                    Tracked.RemoveAt(i);
                    continue;
                }

                try
                {
                    // The English text goes through the patched setter, whose prefix turns it into
                    // the active language.
                    if (SetText(target, entry.English))
                    {
                        applied++;
                    }
                }
                catch (Exception e)
                {
                    Tracked.RemoveAt(i);
                    GhostCamPlugin.Log?.LogDebug($"label refresh dropped: {e.GetType().Name}");
                }
            }

            GhostCamPlugin.Log?.LogInfo($"[GhostCam] config labels re-applied on {applied} component(s).");
        }

        // Resolve the settable string "text" property through the shared cache before writing.
        // Returns true only if it actually wrote something.
        private static bool SetText(object target, string english)
        {
            Type type = target.GetType();
            if (!TextSetters.TryGetValue(type, out PropertyInfo? prop))
            {
                prop = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                TextSetters[type] = prop;
            }
            if (prop == null || !prop.CanWrite)
            {
                return false;
            }
            // A component reused since for other text keeps it: only this label, in either
            // language, is rewritten.
            if (prop.GetValue(target, null) is string { Length: > 0 } shown && shown != english
                && !(EnToCn.TryGetValue(english, out string? chinese) && shown == chinese))
            {
                return false;
            }
            prop.SetValue(target, english, null);
            return true;
        }

        // Does the game's own localization say Chinese? Reflection by type name keeps this
        // independent of the localization API; the fallback reads the OS language.
        internal static bool GameIsChinese()
        {
            try
            {
                const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;
                Type? manager = typeof(SpectateCamera).Assembly.GetType("LocalizationManager");
                if (manager != null)
                {
                    object? instance = manager.GetField("instance", PublicStatic)?.GetValue(null)
                                    ?? manager.GetProperty("instance", PublicStatic)?.GetValue(null, null);
                    if (instance != null)
                    {
                        object? activeLocale = manager.GetProperty("ActiveLocale")?.GetValue(instance, null);
                        object? localeRef = activeLocale?.GetType().GetProperty("LocaleReference")?.GetValue(activeLocale, null);
                        object? identifier = localeRef?.GetType().GetProperty("Identifier")?.GetValue(localeRef, null);
                        string? code = identifier?.GetType().GetProperty("Code")?.GetValue(identifier, null) as string;
                        if (!string.IsNullOrEmpty(code))
                        {
                            // Any code starting with "zh" counts, whatever region or script
                            // follows. An empty code or any reflection failure falls back to the
                            // OS language.
                            return code!.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }
            catch
            {
                // fall through to OS detection
            }

            SystemLanguage sys = Application.systemLanguage;
            return sys == SystemLanguage.Chinese
                || sys == SystemLanguage.ChineseSimplified
                || sys == SystemLanguage.ChineseTraditional;
        }
    }
}
