/*
 * Derives a controller identity from an InControl device: a model string plus SHA-256-hashed
 * serial and port keys. Identities are cached per device in a weak table, so a cached entry never
 * keeps a device alive. Of builds the identity. The comparison helpers decide whether a stored
 * identity accepts, exactly matches or can confirm an incoming one. UniqueKey checks that no other
 * attached device shares a key. Native devices are recomputed whenever their reported info
 * changes; other device kinds are computed once.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using InControl;
using UnityEngine.InputSystem;

namespace Cyrorix.Silksong.Native;

internal readonly struct ControllerIdentity(string model, string serial, string port)
{
    internal readonly string Model = model, Serial = serial, Port = port;
    /// <summary>
    /// Source is the last (model, serial, port) triple, so hashes are rebuilt only when an input
    /// changes. NativeInfo is the last native snapshot.
    /// </summary>
    private sealed class Cache { internal (string, string, string) Source; internal ControllerIdentity Value; internal InputDeviceInfo? NativeInfo; }
    private static readonly ConditionalWeakTable<InputDevice, Cache> Identities = new();
    private static readonly FieldAccess.InstanceField<NewUnityInputDevice, Gamepad> UnityGamepad = FieldAccess.Instance<NewUnityInputDevice, Gamepad>("UnityGamepad");

    /// <summary>
    /// Rejects placeholders such as blank, "unknown", "none" or "n/a", and strings made only of
    /// zeros, dashes and whitespace, e.g. "0000-00".
    /// </summary>
    private static bool HasIdentifier(string value) =>
        value is not null && !string.IsNullOrWhiteSpace(value) &&
        !value.Equals("unknown", StringComparison.OrdinalIgnoreCase) &&
        !value.Equals("none", StringComparison.OrdinalIgnoreCase) &&
        !value.Equals("n/a", StringComparison.OrdinalIgnoreCase) &&
        value.Any(c => c != '0' && c != '-' && !char.IsWhiteSpace(c));

    private static string Hash(string kind, string value)
    {
        using var sha = SHA256.Create();
        // The readable kind prefix keeps a serial key from ever equalling a port key.
        return kind + Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }

    internal static ControllerIdentity Of(InputDevice device)
    {
        if (device is null || device == InputDevice.Null) return default;
        var cache = Identities.GetOrCreateValue(device);
        string model, source = null, port = null;
        if (device is NativeInputDevice native)
        {
            var info = native.Info;
            // Returns the cached identity when all five info fields are unchanged.
            if (cache.NativeInfo is { } previous && previous.vendorID == info.vendorID &&
                previous.productID == info.productID && previous.serialNumber == info.serialNumber &&
                previous.location == info.location && previous.name == info.name) return cache.Value;
            cache.NativeInfo = info;
            // Example: vendorID 1 and productID 2 give "hid:0001:0002". Without either ID, the
            // device name is used.
            model = info.vendorID != 0 || info.productID != 0 ?
                FormattableString.Invariant($"hid:{info.vendorID:x4}:{info.productID:x4}") : "native:" + device.Name;
            // A serial counts only alongside a real vendor or product ID.
            if ((info.vendorID != 0 || info.productID != 0) && HasIdentifier(info.serialNumber))
                source = info.serialNumber.Trim();
            if (HasIdentifier(info.location)) port = info.location;
        }
        else
        {
            // A non-null Model marks a filled cache, and non-native devices never recompute.
            if (cache.Value.Model is not null) return cache.Value;
            model = device.GetType().FullName + ":" + device.Name;
            if (device is XInputDevice x) port = x.DeviceIndex.ToString(CultureInfo.InvariantCulture);
            else if (device is UnityInputDevice u) port = u.JoystickId.ToString(CultureInfo.InvariantCulture);
        }
        var key = (model, source, port);
        if (cache.Source != key)
        {
            cache.Source = key;
            // The model is hashed with each value, so the same serial on two models gives
            // different keys.
            cache.Value = new(model, source is null ? null : Hash("serial:", model + "\n" + source),
                port is null ? null : Hash("port:", model + "\n" + port));
        }
        return cache.Value;
    }

    /// <summary>
    /// The serial key wins over the port key. The result is null when neither is known.
    /// </summary>
    internal string Preference => Serial ?? Port;

    /// <summary>
    /// Returns the wrapped Gamepad of a NewUnityInputDevice when one is present, and otherwise the
    /// device itself.
    /// </summary>
    internal static object SessionDevice(InputDevice device) =>
        device is not NewUnityInputDevice unity || UnityGamepad.Get(unity) is not { } pad ? device : pad;

    /// <summary>
    /// A default identity (null Model) accepts anything. Otherwise the models must match, and then
    /// the serial if one is stored, else the port if one is stored.
    /// </summary>
    internal bool AcceptsSameReference(ControllerIdentity incoming) => Model is null ||
        Model == incoming.Model && (Serial is not null ? Serial == incoming.Serial : Port is null || Port == incoming.Port);

    internal bool Exact(ControllerIdentity incoming) => Serial is not null && Serial == incoming.Serial;

    /// <summary>
    /// Without a stored serial, a matching model is enough to confirm.
    /// </summary>
    internal bool CanConfirm(ControllerIdentity incoming) =>
        Exact(incoming) || (Serial is null && Model is not null && Model == incoming.Model);

    internal static bool UniqueKey(InputDevice candidate, string key, System.Collections.Generic.IReadOnlyList<InputDevice> attached, bool compareModelForPorts)
    {
        var target = Of(candidate);
        foreach (var device in attached)
        {
            // Skips the candidate itself, detached devices and passive devices.
            if (ReferenceEquals(device, candidate) || !device.IsAttached || device.Passive) continue;
            var identity = Of(device);
            // With compareModelForPorts set, a candidate without a serial is not unique if any
            // other attached device has the same model.
            if (identity.Preference == key || (compareModelForPorts && target.Serial is null && identity.Model == target.Model)) return false;
        }
        return true;
    }
}
