/*
 * Detects an editor plugin through BepInEx's loaded-plugin table and binds its static editing flag
 * and its config-open property as delegates. BlocksInput calls both delegates on every call. If
 * the plugin is not loaded, both delegates stay null and input is never blocked. If the plugin is
 * loaded but no longer exposes the expected type, field or property, construction throws
 * NotSupportedException instead of running without the block.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;

namespace Cyrorix.Silksong.Native;

// Architect expone su estado como recurso interno; usar su API directa exigiría otra dependencia solo para esta prudencia.
internal sealed class CompatibilityGate
{
    private readonly Func<bool> editing, configOpen;
    internal readonly string Status;

    private static Type Contract()
    {
        // Returns the type when the plugin is loaded and exposes it, and null only when the plugin
        // is absent. A loaded plugin without the type throws.
        return Chainloader.PluginInfos.TryGetValue("com.cometcake575.architect", out var info) &&
            info.Instance.GetType().Assembly.GetType("Architect.Editor.EditManager") is { } type ? type :
            Chainloader.PluginInfos.ContainsKey("com.cometcake575.architect") ?
                throw new NotSupportedException("Architect cambió su contrato de edición. Se requiere actualizar el adaptador Cyrorix.") : null;
    }

    internal CompatibilityGate() : this(Contract()) { }

    internal CompatibilityGate(Type type)
    {
        if (type is null) { Status = "Architect no está cargado."; return; }
        editing = Editor(type);
        configOpen = Open(type);
        Status = "Architect detectado: controles extra bloqueados mientras editas. Compatibilidad jugable pendiente de verificar.";
    }

    private static Func<bool> Editor(Type type)
    {
        // The field must be public, static and of type bool. The emitted method reads the field
        // itself, so each call sees its current value rather than one captured at construction.
        if (type?.GetField("IsEditing", BindingFlags.Public | BindingFlags.Static) is not { FieldType: { } kind } field ||
            kind != typeof(bool)) throw new NotSupportedException("Architect cambió su contrato de edición. Se requiere actualizar el adaptador Cyrorix.");
        var method = new DynamicMethod("Cyrorix_ArchitectEditing", typeof(bool), Type.EmptyTypes, typeof(CompatibilityGate), true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldsfld, field);
        il.Emit(OpCodes.Ret);
        return (Func<bool>)method.CreateDelegate(typeof(Func<bool>));
    }

    private static Func<bool> Open(Type type)
    {
        // The getter must be static, return bool and take no parameters, so it binds directly to
        // Func<bool>.
        return type?.GetProperty("ConfigOpen", BindingFlags.Public | BindingFlags.Static)?.GetMethod is
            { ReturnType: { } kind, IsStatic: true } method && kind == typeof(bool) && method.GetParameters().Length == 0 ?
            (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method) :
            throw new NotSupportedException("Architect cambió su contrato de edición. Se requiere actualizar el adaptador Cyrorix.");
    }

    /// <summary>
    /// A null delegate yields null, which does not equal true, so the not-loaded case returns
    /// false.
    /// </summary>
    internal bool BlocksInput => editing?.Invoke() == true || configOpen?.Invoke() == true;
}
