using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using BonkCoop.Net;
using BonkCoop.Run;
using BonkCoop.Steam;
using BonkCoop.UI;
using UnityEngine;

namespace BonkCoop.Patches;

/// <summary>Runs the game's random calls off private streams seeded the same way on
/// both machines.
///
/// On entering, the global random state is saved; on the first step a stream is
/// seeded, on later steps its saved state is put back. On exit the stream's state is
/// kept and the global state restored, so nothing outside the wrapped bodies is
/// touched. Outside a shared-seed run nothing is done.</summary>
public static class SharedRandom
{
    /// <summary>
    /// Only one stream can be active at a time; _outer holds a single saved global state.
    /// </summary>
    static UnityEngine.Random.State _outer;
    static bool _active;
    static readonly Dictionary<string, UnityEngine.Random.State> _streams = new();

    public static void Enter(string key, int step, Func<int> firstSeed)
    {
        if (!RunStarter.UseSharedSeed) return;
        // A later step of a stream that was never seeded is left on the global random.
        bool known = _streams.TryGetValue(key, out UnityEngine.Random.State saved);
        if (step != 0 && !known) return;
        // The seed is drawn only on step 0, so firstSeed runs once per stream.
        int seed = step == 0 ? firstSeed() : 0;
        try
        {
            _outer = UnityEngine.Random.state;
        }
        catch
        {
            // If the state can't be read, step 0 still seeds the global random; later steps can't
            // restore a stream, so they run on it unchanged.
            if (step == 0)
            {
                UnityEngine.Random.InitState(seed);
                LogOnce.Warn("[seed] private random sequence unavailable, seeding first step only");
            }
            return;
        }
        if (step == 0)
        {
            UnityEngine.Random.InitState(seed);
            Plugin.Log.LogInfo($"[seed] {key}: private random sequence seeded with {seed}");
        }
        else UnityEngine.Random.state = saved;
        // Exit does nothing unless Enter got this far.
        _active = true;
    }

    public static void Exit(string key)
    {
        if (!_active) return;
        _active = false;
        try
        {
            // The stream's state is saved before the global state is restored, so the next step
            // resumes the sequence.
            _streams[key] = UnityEngine.Random.state;
            UnityEngine.Random.state = _outer;
        }
        catch { } // the global state stays as it is
    }
}

/// <summary>Every step of the map generation coroutine runs on the "map" stream.</summary>
[HarmonyPatch(typeof(MapGenerationController._GenerateMap_d__39), nameof(MapGenerationController._GenerateMap_d__39.MoveNext))]
public static class GenerateMapMoveNextPatch
{
    static bool _logAfter;

    static void Prefix(MapGenerationController._GenerateMap_d__39 __instance)
    {
        // The coroutine's state is 0 on its first MoveNext, which is when the stream is seeded.
        int s = __instance.__1__state;
        if (s == 0)
        {
            _logAfter = true;
            if (!RunStarter.UseSharedSeed)
                Plugin.Log.LogInfo($"[seed] map generation starting (solo, game's own seed)");
        }
        // NextStageSeed is called only on step 0.
        SharedRandom.Enter("map", s, RunStarter.NextStageSeed);
    }

    // wraps the whole step, so an exception can't leave the stream in place for the
    // rest of the game
    static Exception Finalizer(Exception __exception)
    {
        SharedRandom.Exit("map");
        // Logs once per generation, after the first step has run.
        if (_logAfter)
        {
            _logAfter = false;
            if (RunStarter.UseSharedSeed)
                Plugin.Log.LogInfo($"[seed] game map seed = {MapGenerationController.mapSeed}");
        }
        return __exception;
    }
}

[HarmonyPatch(typeof(RsgController._GenerateMap_d__41), nameof(RsgController._GenerateMap_d__41.MoveNext))]
public static class RsgGenerateMoveNextPatch
{
    // its own stream, with its own seed
    static void Prefix(RsgController._GenerateMap_d__41 __instance)
        => SharedRandom.Enter("rsg", __instance.__1__state, () => RunStarter.ExtraSeed(1));

    static Exception Finalizer(Exception __exception)
    {
        SharedRandom.Exit("rsg");
        return __exception;
    }
}

/// <summary>Whether a generated wrapper's native method is shared with other methods,
/// found by counting how many holders point at the same method.</summary>
public static class SharedCodeCheck
{
    /// <summary>
    /// Stays null until filled; while null, IsShared answers false.
    /// </summary>
    static Dictionary<nint, int> _uses;
    const string Game = "GameAssembly";

    [DllImport(Game, CallingConvention = CallingConvention.Cdecl)]
    static extern nint il2cpp_domain_get();

    [DllImport(Game, CallingConvention = CallingConvention.Cdecl)]
    static extern nint il2cpp_domain_get_assemblies(nint domain, ref nuint size);

    [DllImport(Game, CallingConvention = CallingConvention.Cdecl)]
    static extern nint il2cpp_assembly_get_image(nint assembly);

    [DllImport(Game, CallingConvention = CallingConvention.Cdecl)]
    static extern nuint il2cpp_image_get_class_count(nint image);

    [DllImport(Game, CallingConvention = CallingConvention.Cdecl)]
    static extern nint il2cpp_image_get_class(nint image, nuint index);

    [DllImport(Game, CallingConvention = CallingConvention.Cdecl)]
    static extern nint il2cpp_class_get_methods(nint klass, ref nint iter);

    /// <summary>Counts, over every method of every class in the game's images, how many
    /// method infos hold each native code pointer (the first word of a method info). Where
    /// GameAssembly can't be loaded, _uses stays null and every hook is applied.</summary>
    public static void Build()
    {
        try
        {
            var uses = new Dictionary<nint, int>();
            nuint count = 0;
            nint assemblies = il2cpp_domain_get_assemblies(il2cpp_domain_get(), ref count);
            for (nuint a = 0; a < count; a++)
            {
                nint image = il2cpp_assembly_get_image(Marshal.ReadIntPtr(assemblies, (int)a * IntPtr.Size));
                nuint classes = il2cpp_image_get_class_count(image);
                for (nuint c = 0; c < classes; c++)
                {
                    nint klass = il2cpp_image_get_class(image, c);
                    nint iter = 0, method;
                    while ((method = il2cpp_class_get_methods(klass, ref iter)) != 0)
                    {
                        nint code = Marshal.ReadIntPtr(method);
                        if (code != 0) uses[code] = uses.TryGetValue(code, out int n) ? n + 1 : 1;
                    }
                }
            }
            _uses = uses;
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
            Plugin.Log.LogWarning($"Shared code check unavailable ({e.GetType().Name}); every hook is applied");
        }
    }

    // the static field holding a method's info pointer, referenced by an
    // `ldsfld` in the generated wrapper
    static FieldInfo MethodInfoField(MethodBase method)
    {
        byte[] il = method.GetMethodBody()?.GetILAsByteArray();
        if (il == null) return null;
        // i + 4 < Length keeps the four token bytes after the opcode inside the array.
        for (int i = 0; i + 4 < il.Length; i++)
        {
            if (il[i] != 0x7E) continue; // ldsfld
            // The token is the next four bytes, read little-endian.
            int token = BitConverter.ToInt32(il, i + 1);
            try
            {
                FieldInfo f = method.Module.ResolveField(token);
                if (f != null && f.IsStatic && f.FieldType == typeof(nint)
                  && f.Name.StartsWith("NativeMethodInfoPtr_")) return f;
            }
            catch { } // token didn't resolve, try the next ldsfld
        }
        return null;
    }

    /// <summary>True when the method's native code is used by more than one
    /// method.</summary>
    public static bool IsShared(MethodBase method)
    {
        if (method == null || _uses == null) return false;
        try
        {
            FieldInfo field = MethodInfoField(method);
            if (field == null) return false;
            nint info = (nint)field.GetValue(null);
            if (info == IntPtr.Zero) return false;
            // The field holds a pointer to the method info; the first word read from it is the key
            // counted in _uses.
            nint real = Marshal.ReadIntPtr(info);
            // Shared means more than one holder counted for the same pointer.
            return _uses.TryGetValue(real, out int n) && n > 1;
        }
        catch { return false; }
    }
}
