/*
 * Guards a title-menu deselection routine in two ways through Harmony. A prefix skips the
 * routine's MoveNext whenever no event system exists, and a transpiler swaps each read of the
 * input handler's acceptingInput field for a call that also treats a missing handler as accepting
 * input. Install patches once, and Dispose removes only patches registered under Owner, so the
 * pair can be repeated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Cyrorix.Silksong.Native;

/// <summary>A scoped guard for two native title-menu assumptions.</summary>
internal sealed class TitleMenuHooks : IDisposable
{
    internal const string Owner = "io.github.example-dev.silksonglocal8.title";
    private readonly Harmony harmony = new(Owner);
    private MethodInfo? installed;

    internal static MethodInfo Target()
    {
        // Single throws unless exactly one nested type of MenuSelectable has a name starting with
        // <ValidateDeselect>, so an unexpected layout fails Install instead of patching some other
        // method.
        return typeof(MenuSelectable).GetNestedTypes(BindingFlags.NonPublic)
            .Single(type => type.Name.StartsWith("<ValidateDeselect>", StringComparison.Ordinal))
            .GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic)!;
    }

    internal void Install()
    {
        if (installed is not null)
        {
            return;
        }

        installed = Target();
        // A failed patch, including the transpiler's read-count check, is rolled back through
        // Dispose; if the rollback also fails, both errors surface together.
        try
        {
            harmony.Patch(installed,
                prefix: new(typeof(TitleMenuHooks), nameof(HasEventSystem)),
                transpiler: new(typeof(TitleMenuHooks), nameof(DeselectInputTranspiler)));
        }
        catch (Exception exception)
        {
            try
            {
                Dispose();
            }
            catch (Exception release)
            {
                throw new AggregateException("The title menu guard could not be installed.", exception, release);
            }
            throw;
        }
    }

    public void Dispose()
    {
        if (installed is not null)
        {
            harmony.Unpatch(installed, HarmonyPatchType.All, Owner);
            installed = null;
        }
    }

    private static bool HasEventSystem()
    {
        // Unity's object truth test is false for a null or destroyed current system, and a prefix
        // returning false makes Harmony skip MoveNext.
        return EventSystem.current;
    }

    private static IEnumerable<CodeInstruction> DeselectInputTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo accepting = typeof(InputHandler).GetField(
            "acceptingInput",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
        MethodInfo read = typeof(TitleMenuHooks).GetMethod(
            nameof(ReleasedOrGoneNativeInput),
            BindingFlags.NonPublic | BindingFlags.Static)!;
        int reads = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, accepting))
            {
                reads++;
                // Copying the instruction keeps its labels and blocks; the call consumes the same
                // handler reference the field load did and pushes a bool, so the stack stays
                // balanced.
                yield return new(instruction) { opcode = OpCodes.Call, operand = read };
            }
            else
            {
                yield return instruction;
            }
        }

        // Exactly two reads are expected; any other count throws once Harmony has enumerated the
        // whole listing.
        if (reads != 2)
        {
            throw new InvalidOperationException("The menu deselection input contract changed.");
        }
    }

    private static bool ReleasedOrGoneNativeInput(InputHandler input)
    {
        // Example: for a destroyed or null handler, !input is true, so deselection proceeds as if
        // input were accepted.
        return !input || input.acceptingInput;
    }
}
