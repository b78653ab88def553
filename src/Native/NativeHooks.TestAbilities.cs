/*
 * Rewrites the IL of ability checks so that reads of six PlayerData ability flags become calls to
 * named test callbacks. It also declares private value records, each holding a NativeContext.Lease
 * alongside hook-specific data. TestAbilityTranspiler streams the instructions once and passes
 * every one through unchanged except a matching field load. It swaps that load in place for a
 * call, so the count and order of instructions stay the same.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HutongGames.PlayMaker;
using HarmonyLib;

namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks : IDisposable
{
    internal enum PollenRoute { Keep, Redirect, Reject }
    internal enum UpdraftAdmission { Ordinary, Reject, Route }

    private struct FsmDispatchScope
    {
        internal FsmStackBoundary Stack;
        internal NativeContext.Lease Lease;
    }

    private struct HarvestScope
    {
        internal NativeContext.Lease Actor;
        internal HarvestContact Previous;
        internal bool Entered;
    }

    private struct InteractionEnableScope
    {
        internal NativeContext.Lease Lease;
        internal LocalSession Session;
        internal object Request;
        internal InteractionEnableFrame Previous;
        internal bool Entered;
    }

    private struct NpcEndActionScope
    {
        internal NativeContext.Lease Lease;
        internal NpcEndActionFrame Previous;
        internal bool Entered;
    }

    private struct BlockerScope
    {
        internal NativeContext.Lease Lease;
        internal Action Confirm;
    }

    private struct ClashScope
    {
        internal ClashContact Contact;
        internal NativeContext.Lease Lease;
    }

    private struct ContactTransitionScope
    {
        internal NativeContext.Lease Lease;
        internal TransitionLifetimes.Activation Activation;
    }

    private struct IncomingHit
    {
        internal NativeContext.Lease Lease;
        internal PlayerSlot Player;
        internal ActorPreparation Actor;
        internal PollenContact Pollen;
        internal TrapWitness Trap;
        internal int Health;
        internal int Blue;
        internal string Mode;
        internal string Guards;
        internal bool NativeInvulnerable;
        internal bool Protection;
        internal bool BoxInactive;
        internal bool CombatWindow;
        internal double Grace;
    }

    private struct ControlTraceState
    {
        internal NativeContext.Lease Lease;
        internal PartyFleaGames Festival;
        internal object Ticket;
        internal Fsm Source;
        internal ActorPreparation Actor;
        internal LocalSession ActorSession;
        internal int? ControlVersionBefore;
        internal bool SteamWasFree;
    }

    /// <summary>
    /// Works as a lazy iterator, so the rewrite only happens as Harmony enumerates the result.
    /// </summary>
    private static IEnumerable<CodeInstruction> TestAbilityTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            // Only ldfld loads of fields declared by PlayerData itself are candidates; ldflda,
            // static loads and fields of other types pass through unchanged.
            if (instruction.opcode != OpCodes.Ldfld || instruction.operand is not FieldInfo field || field.DeclaringType != typeof(PlayerData))
            {
                yield return instruction;
                continue;
            }

            // For example, a load of hasBrolly maps to "TestGlide"; any other PlayerData field
            // yields null and is kept as a plain load.
            string testName = field.Name switch
            {
                "hasDash" => "TestDash",
                "hasWalljump" => "TestWallJump",
                "hasDoubleJump" => "TestDoubleJump",
                "hasHarpoonDash" => "TestHarpoon",
                "hasSuperJump" => "TestSuperJump",
                "hasBrolly" => "TestGlide",
                _ => null
            };

            if (testName is null)
            {
                yield return instruction;
                continue;
            }

            // Copying the instruction keeps its labels and exception blocks, so branches that
            // targeted the load now land on the call. The target must take the PlayerData
            // reference ldfld would have consumed and return a bool, or the stack would no longer
            // balance.
            var call = new CodeInstruction(instruction) { opcode = OpCodes.Call, operand = Callback(testName) };
            yield return call;
        }
    }
}
