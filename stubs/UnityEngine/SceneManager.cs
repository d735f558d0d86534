// Stand-in for the Unity engine: scene loading; scene "X" is built by the game's own public static class XScene.Build().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static string pendingScene;

        // deferred as in Unity: carried out at the start of the next frame (or by [UnityTest] before the test body); the last call wins
        public static void LoadScene(string sceneName)
        {
            pendingScene = sceneName;
        }

        internal static void LoadPendingScene()
        {
            if (pendingScene == null)
            {
                return;
            }
            var sceneName = pendingScene;
            pendingScene = null;
            var build = FindBuilder(sceneName + "Scene");
            if (build == null)
            {
                throw new InvalidOperationException($"Scene '{sceneName}' couldn't be loaded: no public static class {sceneName}Scene with a public static Build().");
            }
            Engine.DestroyScene();
            // as when Unity loads a scene: the objects are created and wired first, then they awake and start
            Engine.building = true;
            try
            {
                build.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            finally
            {
                Engine.building = false;
            }
            Engine.AwakeAndStartAll();
        }

        // in the loaded assemblies; else in those they (and the entry assembly) reference; else in those beside them
        private static MethodInfo FindBuilder(string typeName)
        {
            var searched = new HashSet<Assembly>();
            foreach (var load in new Action[] { () => { }, LoadReferences, LoadAssembliesBeside })
            {
                load();
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && searched.Add(a)))
                {
                    var builder = assembly.GetExportedTypes()
                        .Where(t => t.Name == typeName && t.IsAbstract && t.IsSealed)
                        .Select(t => t.GetMethod("Build", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes))
                        .FirstOrDefault(m => m != null);
                    if (builder != null)
                    {
                        return builder;
                    }
                }
            }
            return null;
        }

        private static void LoadReferences()
        {
            var references = AppDomain.CurrentDomain.GetAssemblies().Append(Assembly.GetEntryAssembly())
                .Where(a => a != null).SelectMany(a => a.GetReferencedAssemblies()).ToList();
            foreach (var reference in references)
            {
                Load(() => Assembly.Load(reference));
            }
        }

        // a host that names no type of the game does not reference it, though it lies beside it
        private static void LoadAssembliesBeside()
        {
            var loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                if (!loaded.Contains(Path.GetFileNameWithoutExtension(file)))
                {
                    Load(() => Assembly.LoadFrom(file));
                }
            }
        }

        private static void Load(Action load)
        {
            try
            {
                load();
            }
            catch (Exception)
            {
                // not a loadable assembly: it holds no scene builder
            }
        }
    }
}
