// Stand-in for the Unity engine: scene loading; scene "X" is built by the game's own public static class XScene.Build().
using System;
using System.Collections.Generic;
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

        private static MethodInfo FindBuilder(string typeName)
        {
            var searched = new HashSet<Assembly>();
            while (true)
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && searched.Add(a)).ToList();
                if (assemblies.Count == 0)
                {
                    return null;
                }
                foreach (var assembly in assemblies)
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
                // not loaded yet: load what the loaded assemblies reference
                foreach (var reference in assemblies.Append(Assembly.GetEntryAssembly()).Where(a => a != null).SelectMany(a => a.GetReferencedAssemblies()).ToList())
                {
                    try
                    {
                        Assembly.Load(reference);
                    }
                    catch (Exception)
                    {
                        // an assembly that cannot be loaded holds no scene builder
                    }
                }
            }
        }
    }
}
