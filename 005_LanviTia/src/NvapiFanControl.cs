/*
 * Drives a GPU's fans through the native NVAPI library, whose functions are looked up by numeric
 * ID at runtime, and acts only on the one GPU whose reported bus number equals the caller's.
 * EnsureInit resolves the function pointers once under a lock and caches them. SetForBus then
 * lists the GPUs, picks exactly one by bus, and tries the per-cooler Client API. It falls back to
 * the older level-setting API only when the Client path returns null. The Client path reads the
 * current state first and skips the write when it already matches. The beforeWrite callback can
 * veto the write, and a fresh read then confirms every cooler ID, mode and level. Failures,
 * including exceptions from native calls, are turned into false results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LanviTia;

// NVAPI GPU fan control. Every NVAPI function is resolved through
// nvapi_QueryInterface at runtime.
internal static class NvapiFanControl
{
    // NVAPI internal function IDs
    private const uint ID_Initialize               = 0x0150E828u;
    private const uint ID_EnumPhysicalGPUs         = 0xE5AC921Fu;
    private const uint ID_SetCoolerLevels          = 0x891FA0AEu; // old QueryInterface-era fan API
    private const uint ID_ClientFanCoolersGetControl = 0x814B209Fu;
    private const uint ID_ClientFanCoolersSetControl = 0xA58971A5u;
    private const uint ID_GetBusId                 = 0x1BE0B8E5u;

    // NVAPI constants
    private const int  NVAPI_MAX_PHYSICAL_GPUS            = 64;
    private const int  NVAPI_MAX_COOLERS_PER_GPU          = 3;
    private const int  NVAPI_COOLER_TARGET_ALL            = 7;
    private const int  NVAPI_CLIENT_MAX_COOLERS           = 32;
    private const int  COOLER_POLICY_MANUAL               = 1;
    private const int  COOLER_POLICY_AUTO                 = 32;
    private const uint FAN_MODE_AUTO                      = 0;
    private const uint FAN_MODE_MANUAL                    = 1;
    // NVAPI_STATUS: 0 == OK.
    private const int  NVAPI_OK                           = 0;
    private const int  NVAPI_NO_IMPLEMENTATION            = -3;
    private const int  NVAPI_INCOMPATIBLE_STRUCT_VERSION  = -9;
    private const int  NVAPI_NOT_SUPPORTED                = -104;
    private const int  NVAPI_FUNCTION_NOT_FOUND           = -136;
    private const int  NVAPI_VALUE_ALREADY_SET            = -190;

    /// <summary>
    /// Makes initialisation one-shot: after the first attempt the result stays cached in _initOk,
    /// even a failure, so there is no retry for the life of the process.
    /// </summary>
    private static bool _initTried;
    private static bool _initOk;
    private static readonly object _lock = new();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitializeDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnumPhysicalGPUsDelegate(
        [In, Out] nint[] handles, out int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetCoolerLevelsDelegate(
        nint gpu, int coolerIndex, ref NvGpuCoolerLevels levels);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ClientFanCoolersGetControlDelegate(
        nint gpu, ref NvFanCoolersControl control);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ClientFanCoolersSetControlDelegate(
        nint gpu, ref NvFanCoolersControl control);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetBusIdDelegate(nint gpu, out uint busId);

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint NvAPI_QueryInterface(uint id);

    /// <summary>
    /// These stay null until EnsureInit resolves them, and each stays null if its ID was not found,
    /// so every caller null-checks the one it uses.
    /// </summary>
    private static EnumPhysicalGPUsDelegate _enumGpus;
    private static SetCoolerLevelsDelegate _setCoolerLevels;
    private static ClientFanCoolersGetControlDelegate _fanGetControl;
    private static ClientFanCoolersSetControlDelegate _fanSetControl;
    private static GetBusIdDelegate       _getBusId;

    // NVAPI structure versioning: low 16 bits = struct size, high 16 bits = version number.
    private static uint MakeVersion(int structSize, uint versionNumber)
        => (uint)structSize | (versionNumber << 16);

    // Resolve an NVAPI function through nvapi_QueryInterface.
#pragma warning disable CS8603
    private static T GetDelegate<T>(uint id) where T : class
    {
        // A zero pointer means the ID is unknown to this driver, and GetDelegate then returns null
        // instead of throwing.
        nint ptr = NvAPI_QueryInterface(id);
        return ptr == nint.Zero ? default : Marshal.GetDelegateForFunctionPointer(ptr, typeof(T)) as T;
    }
#pragma warning restore CS8603

    private static bool EnsureInit()
    {
        lock (_lock)
        {
            if (_initTried) return _initOk;
            _initTried = true;
            try
            {
                var init = GetDelegate<InitializeDelegate>(ID_Initialize);
                // A missing or failing Initialize caches false, so no other function is ever
                // resolved.
                if (init == null || init() != NVAPI_OK)
                    return _initOk = false;
                _enumGpus       = GetDelegate<EnumPhysicalGPUsDelegate>(ID_EnumPhysicalGPUs);
                _setCoolerLevels = GetDelegate<SetCoolerLevelsDelegate>(ID_SetCoolerLevels);
                _fanGetControl   = GetDelegate<ClientFanCoolersGetControlDelegate>(ID_ClientFanCoolersGetControl);
                _fanSetControl   = GetDelegate<ClientFanCoolersSetControlDelegate>(ID_ClientFanCoolersSetControl);
                _getBusId        = GetDelegate<GetBusIdDelegate>(ID_GetBusId);
                // Success needs enumeration plus at least one complete fan path; _getBusId is not
                // required here, but SetForBus rejects the call when it is null.
                _initOk = _enumGpus != null && (_setCoolerLevels != null || (_fanGetControl != null && _fanSetControl != null));
            }
            catch
            {
                // Reached when, for example, the library fails to load; the failure is cached like
                // any other.
                _initOk = false;
            }
            return _initOk;
        }
    }

    /// <summary>
    /// Reading this property performs the one-time initialisation on first use.
    /// </summary>
    public static bool IsAvailable => EnsureInit();

    private static nint[] EnumGpus()
    {
        var handles = new nint[NVAPI_MAX_PHYSICAL_GPUS];
        // A failed call or a count of zero or less yields an empty array, so SetForBus finds no
        // GPU and returns false.
        if (_enumGpus == null || _enumGpus(handles, out var count) != NVAPI_OK || count <= 0)
            return [];
        // Only the first count entries of the 64-slot buffer are real handles.
        var result = new nint[count];
        Array.Copy(handles, result, count);
        return result;
    }

    /// <summary>
    /// Manual requests are clamped to 1..100: 0 becomes 1 and 150 becomes 100.
    /// </summary>
    public static bool TrySetFanPercentForBus(int busNumber, int percent,
                                              Func<bool>? beforeWrite = null)
        => SetForBus(busNumber, Math.Clamp(percent, 1, 100), manual: true, beforeWrite);

    /// <summary>
    /// In auto mode FanControlMatches ignores the level, so the 50 only fills the structs.
    /// </summary>
    public static bool TrySetAutoForBus(int busNumber, Func<bool>? beforeWrite = null)
        => SetForBus(busNumber, 50, manual: false, beforeWrite);

    private static bool SetForBus(int busNumber, int percent, bool manual, Func<bool>? beforeWrite)
    {
        // Negative bus numbers can never match, so they are rejected before any native call.
        if (!EnsureInit() || _getBusId == null || busNumber < 0)
            return false;

        // Match the physical GPU whose reported bus number equals the desired bus.
        nint gpu = IntPtr.Zero;
        foreach (var h in EnumGpus())
        {
            uint bus;
            try
            {
                // One failed bus query aborts the whole request instead of skipping that GPU.
                if (_getBusId(h, out bus) != NVAPI_OK) return false;
            }
            catch { return false; }
            if ((int)bus != busNumber) continue;
            // Two GPUs reporting the same bus make the target ambiguous, so nothing is written.
            if (gpu != IntPtr.Zero) return false; // ambiguous duplicate bus report
            gpu = h;
        }
        if (gpu == IntPtr.Zero) return false;

        // Try the Client fan API first; fall back to the old SetCoolerLevels API
        // only when the Client API reports it cannot handle the request.
        bool? newApi = SetFanNewApi(gpu, percent, manual, beforeWrite);
        // A false from the Client API is final; only null (not usable) reaches the old API.
        return newApi ?? SetFanOldApi(gpu, percent, manual, beforeWrite);
    }

    // Client API: NvFanCoolersControl. Linear 0-100 request.
    private static bool? SetFanNewApi(nint gpu, int percent, bool manual, Func<bool>? beforeWrite)
    {
        // Null here sends the request to the old API, as when neither Client function resolved.
        if (_fanGetControl == null || _fanSetControl == null) return null;
        try
        {
            var ctrl = NewFanControl();
            int status = _fanGetControl(gpu, ref ctrl);

            // These four statuses mean the call itself is unusable, unlike a real failure on a
            // supported call.
            if (status is NVAPI_INCOMPATIBLE_STRUCT_VERSION or NVAPI_NO_IMPLEMENTATION
                || status is NVAPI_FUNCTION_NOT_FOUND or NVAPI_NOT_SUPPORTED)
                return null; // answered but can't handle this version: old API

            if (status != NVAPI_OK)
                return false;
            // Count comes from native code and must fit the 32-slot array before any indexing.
            if (ctrl.Count == 0 || ctrl.Count > (uint)ctrl.Coolers.Length)
                return false;

            int count = (int)ctrl.Count;
            var expectedIds = new uint[count];
            // The IDs are kept so the confirmation read can prove the same coolers are still
            // reported.
            for (int i = 0; i < count; i++) expectedIds[i] = ctrl.Coolers[i].Id;
            var original = FanReadings(ctrl, count);
            // Already in the requested state: returns true without calling beforeWrite or writing.
            if (FanControlMatches(expectedIds, original, manual, percent))
                return true;

            for (int i = 0; i < count; i++)
            {
                // Every reported cooler gets the same mode and level; the level is written even in
                // auto mode.
                ctrl.Coolers[i].Mode  = manual ? FAN_MODE_MANUAL : FAN_MODE_AUTO;
                ctrl.Coolers[i].Level = (uint)percent;
            }

            // The veto runs after the read and right before the native write, so a caller can
            // cancel at the last moment.
            if (beforeWrite != null && !beforeWrite())
                return false;

            status = _fanSetControl(gpu, ref ctrl);
            // Accept OK or VALUE_ALREADY_SET, then confirm the exact cooler IDs and
            // all modes/levels with a fresh Get().
            if (status != NVAPI_OK && status != NVAPI_VALUE_ALREADY_SET)
                return false;

            // A fresh struct is used so values left from the earlier read cannot pass the check.
            var confirm = NewFanControl();
            if (_fanGetControl(gpu, ref confirm) != NVAPI_OK || confirm.Count != count)
                return false;
            return FanControlMatches(expectedIds, FanReadings(confirm, count), manual, percent);
        }
        catch
        {
            return false;
        }
    }

    private static NvFanCoolersControl NewFanControl()
    {
        // Version packs the marshalled size with version 1: 12 header bytes plus 32 bytes of
        // Reserved2 plus 32 items of 44 bytes gives 1452 (0x5AC), so Version is 0x000105AC.
        var control = new NvFanCoolersControl
        {
            Version   = MakeVersion(Marshal.SizeOf<NvFanCoolersControl>(), 1),
            Reserved2 = new uint[8],
            Coolers   = new NvFanCoolerItem[NVAPI_CLIENT_MAX_COOLERS],
        };
        // Each nested item's Reserved array also has to match its SizeConst for the marshalled
        // layout to keep the declared size.
        for (int i = 0; i < control.Coolers.Length; i++)
            control.Coolers[i].Reserved = new uint[8];
        return control;
    }

    private static (uint Id, uint Mode, uint Level)[] FanReadings(NvFanCoolersControl control, int count)
    {
        var readings = new (uint, uint, uint)[count];
        for (int i = 0; i < count; i++)
        {
            var cooler = control.Coolers[i];
            readings[i] = (cooler.Id, cooler.Mode, cooler.Level);
        }
        return readings;
    }

    /// <summary>
    /// Matches IDs as a set, in any order. For expected {5,6} and observed [(6,1,40),(5,1,40)] with
    /// manual 40, both Remove calls succeed and true is returned. A repeated observed ID fails its
    /// second Remove, and repeated expected IDs fail the count check.
    /// </summary>
    internal static bool FanControlMatches(uint[] expected, (uint Id, uint Mode, uint Level)[] observed,
                                           bool manual, int percent)
    {
        var remaining = new HashSet<uint>(expected);
        if (expected.Length == 0 || remaining.Count != expected.Length
            || observed.Length != expected.Length)
            return false;
        foreach (var (id, mode, level) in observed)
        {
            // Mode must equal the requested mode for every cooler; the level is compared only in
            // manual mode.
            if (!remaining.Remove(id) || mode != (manual ? FAN_MODE_MANUAL : FAN_MODE_AUTO)
                || (manual && (int)level != percent))
                return false;
        }
        return remaining.Count == 0;
    }

    // Old QueryInterface-era API: sets all coolers to the requested level and policy.
    private static bool SetFanOldApi(nint gpu, int percent, bool manual, Func<bool>? beforeWrite)
    {
        // There is no further fallback, so a missing old API means failure.
        if (_setCoolerLevels == null) return false;
        try
        {
            var levels = new NvGpuCoolerLevels
            {
                Version = MakeVersion(Marshal.SizeOf<NvGpuCoolerLevels>(), 1),
                Coolers = new NvLevel[NVAPI_MAX_COOLERS_PER_GPU],
            };
            // All three slots are filled, whatever number of coolers the GPU has.
            for (int i = 0; i < levels.Coolers.Length; i++)
            {
                levels.Coolers[i].Level  = percent;
                levels.Coolers[i].Policy = manual ? COOLER_POLICY_MANUAL : COOLER_POLICY_AUTO;
            }
            // The result rests on the status alone; unlike the Client path, there is no pre-check
            // and no confirmation read.
            return (beforeWrite == null || beforeWrite())
                && _setCoolerLevels(gpu, NVAPI_COOLER_TARGET_ALL, ref levels) == NVAPI_OK;
        }
        catch
        {
            return false;
        }
    }

    // ----- NVAPI fan structs ------------------
    /// <summary>NvFanCoolerItem — one cooler entry in NvFanCoolersControl.</summary>
    private struct NvFanCoolerItem
    {
        /// <summary>
        /// The field order and sizes set the marshalled offsets passed to native code, so
        /// reordering changes what NVAPI reads.
        /// </summary>
        public uint Id;       // NV_FAN_COOLER_ID
        public uint Level;    // 0-100 percent
        public uint Mode;     // NV_FAN_COOLER_MODE
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] Reserved;
    }

    /// <summary>NvFanCoolersControl — versioned Client fan-control block.</summary>
    private struct NvFanCoolersControl
    {
        public uint Version;      // NV_FAN_COOLERS_CONTROL_VERSION
        public uint Reserved1;
        /// <summary>
        /// Filled by the Get call, and bounds-checked against Coolers.Length before use.
        /// </summary>
        public uint Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] Reserved2;
        /// <summary>
        /// Must match NVAPI_CLIENT_MAX_COOLERS, which NewFanControl uses to size the array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public NvFanCoolerItem[] Coolers;
    }

    private struct NvGpuCoolerLevels
    {
        /// <summary>
        /// Built with MakeVersion: a 4-byte Version plus three 8-byte NvLevel entries gives 28, so
        /// Version is 0x0001001C.
        /// </summary>
        public uint Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NVAPI_MAX_COOLERS_PER_GPU)]
        public NvLevel[] Coolers;
    }

    private struct NvLevel
    {
        public int Level;  // 0-100
        public int Policy; // 1 = manual, 32 = auto
    }
}
