using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvaRen.Tests;

/// <summary>
/// Runs a test again in a load context of its own, with fresh copies of the plug-in and the
/// stand-ins and an empty data folder, so no static state carries over between tests.
/// </summary>
internal static class Isolated
{
    // Harmony stays shared: the proxies it emits at run time bind to the copy in the default context. Its patch
    // registry is keyed by method, and each run patches the methods of its own fresh stand-ins.
    private static readonly string[] FreshAssemblies =
        { "TelvaRen", "TelvaRen.Tests", "UnityEngine", "Assembly-CSharp", "PhotonUnityNetworking", "com.rlabrecque.steamworks.net", "BepInEx", "Newtonsoft.Json" };

    /// <summary>
    /// Outside the isolated context this runs the calling test inside one and returns true, so
    /// the caller returns; inside it returns false and the test body runs.
    /// </summary>
    public static bool Outside(object test, object?[]? arguments = null, [CallerMemberName] string name = "")
    {
        if (AssemblyLoadContext.GetLoadContext(typeof(Isolated).Assembly) != AssemblyLoadContext.Default)
            return false;

        var dataFolder = Directory.CreateTempSubdirectory("telvaren-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dataFolder);
        try
        {
            PatchesResolveInCurrentRun();
            _current = new FreshContext();
            var type = _current.LoadFromAssemblyName(typeof(Isolated).Assembly.GetName()).GetType(test.GetType().FullName!)!;
            type.GetMethod(name)!.Invoke(Activator.CreateInstance(type), arguments);
        }
        catch (TargetInvocationException ex)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException!).Throw();
        }
        finally
        {
            // The plug-in's background saves (recent players, blacklist) may still be writing here.
            try { Directory.Delete(dataFolder, true); }
            catch (IOException) { }
        }

        return true;
    }

    private static AssemblyLoadContext? _current;
    private static bool _resolverPatched;

    /// <summary>
    /// Harmony keeps the patches of a method serialized and finds each patch method again by its
    /// module's id, which every copy of the plug-in shares; a method patched by a second patch class
    /// would otherwise get the first one's method from another run's copy. The copy of this run wins.
    /// </summary>
    private static void PatchesResolveInCurrentRun()
    {
        if (_resolverPatched) return;
        _resolverPatched = true;
        new HarmonyLib.Harmony("telvaren.tests.isolated").Patch(
            HarmonyLib.AccessTools.Method(typeof(HarmonyLib.AccessTools), nameof(HarmonyLib.AccessTools.GetMethodByModuleAndToken)),
            prefix: new HarmonyLib.HarmonyMethod(typeof(Isolated), nameof(ResolveInCurrentRun)));
    }

    private static bool ResolveInCurrentRun(string moduleGUID, int token, ref MethodBase __result)
    {
        var module = _current?.Assemblies.SelectMany(assembly => assembly.GetLoadedModules())
            .FirstOrDefault(candidate => candidate.ModuleVersionId.ToString() == moduleGUID);
        if (module == null) return true;
        __result = module.ResolveMethod(token)!;
        return false;
    }

    private sealed class FreshContext : AssemblyLoadContext
    {
        protected override Assembly? Load(AssemblyName name) =>
            Array.IndexOf(FreshAssemblies, name.Name) < 0
                ? null
                : LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
    }
}
