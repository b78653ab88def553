/*
 * Serializes an object's fields as JSON for diagnostics under a per-record value budget, a nesting
 * depth limit and per-collection caps, writing small marker objects wherever output was cut,
 * unreadable or already seen. WriteFields starts a record by resetting the budget and the
 * seen-object set, then passes each field to WriteValue. WriteValue recurses through collections
 * and plain objects and hands off to WriteObject for Unity objects and WriteDelegate for event
 * subscribers. Field lists per type are cached and kept across records, and the counter properties
 * keep adding up over the reader's lifetime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Cyrorix.Silksong.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace Cyrorix.Silksong.Diagnostics;

internal sealed class FieldReader
{
    private const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
    private readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
    /// <summary>
    /// Cleared by BeginRecord, so within one record a reference-type object met a second time,
    /// whether through a cycle or a shared reference, is written as a referenceSeen stub.
    /// </summary>
    private readonly HashSet<object> visited = new(ReferenceComparer<object>.Instance);
    private readonly Transform primary;
    /// <summary>
    /// Each WriteValue call spends one unit, including nested calls: a list of 10 ints costs 11.
    /// </summary>
    private int remainingValues = 2048;
    internal int TruncatedValues { get; private set; }
    internal int FailedReads { get; private set; }
    /// <summary>
    /// Counts stops caused by the value budget, as opposed to the item, field or depth caps.
    /// </summary>
    internal int BudgetLimitedRecords { get; private set; }
    internal int GraphReferences { get; private set; }

    internal FieldReader(Transform primary) => this.primary = primary;

    internal void BeginRecord(int maxValues = 2048)
    {
        // Clamped so that a maxValues of zero or less still allows one value.
        remainingValues = Math.Max(1, maxValues);
        visited.Clear();
    }

    private void LimitedRecord()
    {
        TruncatedValues++;
        BudgetLimitedRecords++;
    }

    /// <summary>
    /// Fields returns only members declared on each type, so the base chain is walked by hand; the
    /// most derived match wins over a base field of the same name.
    /// </summary>
    internal FieldInfo? Find(Type type, string name)
    {
        for (Type? cursor = type; cursor != null; cursor = cursor.BaseType)
            foreach (FieldInfo field in Fields(cursor))
                if (field.Name == name) return field;
        return null;
    }

    /// <summary>
    /// Gives null both when no field matches and when the field holds null.
    /// </summary>
    internal object? Read(object instance, Type type, string name) => Find(type, name)?.GetValue(instance);

    private FieldInfo[] Fields(Type type)
    {
        if (!fields.TryGetValue(type, out FieldInfo[] result))
            fields.Add(type, result = type.GetFields(Flags));
        return result;
    }

    /// <summary>
    /// includeStatic chooses between static fields only and instance fields only. With maxDepth 2,
    /// objects at depths 2, 1 and 0 are expanded, and objects one level below those become
    /// depthLimit stubs.
    /// </summary>
    internal void WriteFields(JsonWriter w, object? instance, Type type, bool includeStatic, int maxDepth = 2, int maxValues = 2048)
    {
        BeginRecord(maxValues);
        w.WriteStartObject();
        // Stops before the engine base classes, so their fields are left out.
        for (Type? cursor = type; cursor != null && cursor != typeof(MonoBehaviour) && cursor != typeof(ScriptableObject) && cursor != typeof(UnityEngine.Object); cursor = cursor.BaseType)
        {
            foreach (FieldInfo field in Fields(cursor))
            {
                if (field.IsStatic != includeStatic || !includeStatic && instance == null) continue;
                // Checked before each field; on a spent budget the marker is written and the
                // object is closed here.
                if (remainingValues <= 0)
                {
                    w.WritePropertyName("$recordValueLimit"); w.WriteValue(true); LimitedRecord(); w.WriteEndObject(); return;
                }
                object? value;
                // A failed read writes a placeholder straight away and uses no budget.
                try { value = field.GetValue(instance); }
                catch (Exception exception)
                {
                    FailedReads++;
                    w.WritePropertyName(cursor.FullName + "." + field.Name); w.WriteValue("<unreadable:" + exception.GetType().Name + ">");
                    continue;
                }
                w.WritePropertyName(cursor.FullName + "." + field.Name);
                WriteValue(w, value, maxDepth);
            }
        }
        w.WriteEndObject();
    }

    internal void WriteValue(JsonWriter w, object? value, int depth)
    {
        // The budget is spent before any type check, so null and scalars cost one unit as well.
        if (remainingValues-- <= 0) { w.WriteStartObject(); Property(w, "recordValueLimit", true); w.WriteEndObject(); LimitedRecord(); return; }
        if (value == null) { w.WriteNull(); return; }
        if (value is string text)
        {
            // A 3000-character string becomes its first 2048 characters followed by "<truncated>".
            if (text.Length > 2048) { text = text[..2048] + "<truncated>"; TruncatedValues++; }
            w.WriteValue(text); return;
        }
        Type type = value.GetType();
        if (value is nint or nuint) { w.WriteValue("<native pointer>"); return; }
        if (value is Type systemType) { w.WriteValue(systemType.FullName); return; }
        if (value is MemberInfo member) { w.WriteValue(member.DeclaringType?.FullName + "." + member.Name); return; }
        if (type.IsEnum) { w.WriteValue(value.ToString()); return; }
        // Scalars are handled before the depth check, so they still appear below the depth limit.
        if (type.IsPrimitive || value is decimal) { w.WriteValue(value); return; }
        if (value is UnityEngine.Object unityObject) { WriteObject(w, unityObject); return; }
        if (value is Delegate callback) { WriteDelegate(w, callback); return; }
        if (value is byte[] bytes)
        {
            w.WriteStartObject(); Property(w, "type", "byte[]"); Property(w, "length", bytes.Length); w.WriteEndObject(); return;
        }
        // PlayMaker graph types and their subclasses are reduced to type and name instead of being
        // walked.
        if (IsGraphReference(type))
        {
            w.WriteStartObject();
            Property(w, "type", type.FullName);
            Property(w, "graphReference", true);
            if (Read(value, type, "name") is string name) Property(w, "name", name.Length <= 2048 ? name : name[..2048]);
            w.WriteEndObject();
            GraphReferences++;
            return;
        }
        if (depth < 0)
        {
            w.WriteStartObject(); Property(w, "type", type.FullName); Property(w, "depthLimit", true); w.WriteEndObject(); TruncatedValues++; return;
        }
        // Value types are never tracked here, so only reference types can produce a referenceSeen
        // stub.
        if (!type.IsValueType && !visited.Add(value))
        {
            w.WriteStartObject(); Property(w, "type", type.FullName); Property(w, "referenceSeen", true); w.WriteEndObject(); return;
        }
        // Only collections from the core library and arrays are expanded as collections; other
        // IList or IDictionary types are written through their fields.
        bool collection = type.Assembly == typeof(List<string>).Assembly || type.IsArray;
        if (collection && value is IList list)
        {
            w.WriteStartObject(); Property(w, "type", type.FullName); Property(w, "count", list.Count); w.WritePropertyName("items"); w.WriteStartArray();
            int i = 0;
            // Writes at most 256 items and stops early when the budget runs out; i holds how many
            // were written.
            for (; i < Math.Min(list.Count, 256) && remainingValues > 0; i++) WriteValue(w, list[i], depth - 1);
            w.WriteEndArray();
            // BudgetLimitedRecords is raised only when the budget, not the 256 cap, cut the list
            // short.
            if (i < list.Count) { Property(w, "truncated", true); TruncatedValues++; if (remainingValues <= 0) BudgetLimitedRecords++; }
            w.WriteEndObject();
            return;
        }
        if (collection && value is IDictionary dictionary)
        {
            w.WriteStartObject(); Property(w, "type", type.FullName); Property(w, "count", dictionary.Count); w.WritePropertyName("entries"); w.WriteStartArray();
            int i = 0;
            foreach (DictionaryEntry entry in dictionary)
            {
                if (i == 256) break;
                // Needs two units so that a key is never written without its value.
                if (remainingValues < 2) break;
                w.WriteStartObject(); w.WritePropertyName("key"); WriteValue(w, entry.Key, depth - 1); w.WritePropertyName("value"); WriteValue(w, entry.Value, depth - 1); w.WriteEndObject(); i++;
            }
            w.WriteEndArray(); if (i < dictionary.Count) { Property(w, "truncated", true); TruncatedValues++; if (remainingValues < 2) BudgetLimitedRecords++; }
            w.WriteEndObject(); return;
        }
        w.WriteStartObject(); Property(w, "type", type.FullName); w.WritePropertyName("fields"); w.WriteStartObject();
        int count = 0;
        bool fieldLimited = false;
        // Only instance fields are written, and the cap of 80 covers the whole base chain. Names
        // here use the short type name, unlike WriteFields.
        for (Type? cursor = type; cursor != null && cursor != typeof(object); cursor = cursor.BaseType)
        {
            foreach (FieldInfo field in Fields(cursor))
            {
                if (field.IsStatic) continue;
                // count is raised before the test, so the 81st field sets the flag.
                if (++count > 80 || remainingValues <= 0) { TruncatedValues++; fieldLimited = true; break; }
                object? fieldValue;
                try { fieldValue = field.GetValue(value); }
                catch (Exception exception) { fieldValue = "<unreadable:" + exception.GetType().Name + ">"; FailedReads++; }
                w.WritePropertyName(cursor.Name + "." + field.Name);
                WriteValue(w, fieldValue, depth - 1);
            }
            if (fieldLimited) break;
        }
        // Closes the inner fields object before adding the flag to the outer one.
        w.WriteEndObject(); if (fieldLimited) { Property(w, "fieldsTruncated", true); if (remainingValues <= 0) BudgetLimitedRecords++; } w.WriteEndObject();
    }

    private static bool IsGraphReference(Type type)
    {
        for (Type? cursor = type; cursor != null; cursor = cursor.BaseType)
            if (cursor.FullName is "HutongGames.PlayMaker.Fsm" or "HutongGames.PlayMaker.FsmState" or "HutongGames.PlayMaker.FsmStateAction")
                return true;
        return false;
    }

    internal void WriteObject(JsonWriter w, UnityEngine.Object value)
    {
        // A plain null test catches a true null reference; Unity's bool conversion on the next
        // line catches destroyed objects that are still referenced.
        if (value is null) { w.WriteNull(); return; }
        if (!value) { w.WriteValue("<destroyed Unity object>"); return; }
        w.WriteStartObject(); Property(w, "type", value.GetType().FullName); Property(w, "name", value.name); Property(w, "instanceId", value.GetInstanceID());
        GameObject? owner = value as GameObject;
        Component? component = value as Component;
        // A component reports its GameObject's path, scene and state.
        if (component != null) owner = component.gameObject;
        if (owner != null)
        {
            Property(w, "path", ObjectPath(owner.transform));
            Property(w, "scene", owner.scene.name); Property(w, "active", owner.activeInHierarchy); Property(w, "activeSelf", owner.activeSelf); Property(w, "layer", owner.layer); Property(w, "tag", owner.tag);
            // True when the owner is the primary transform or lies anywhere under it.
            Property(w, "primaryOwned", owner.transform == primary || owner.transform.IsChildOf(primary));
        }
        w.WriteEndObject();
    }

    private void WriteDelegate(JsonWriter w, Delegate callback)
    {
        w.WriteStartArray();
        int count = 0;
        foreach (Delegate subscriber in callback.GetInvocationList())
        {
            // Caps at 64 subscribers, and each subscriber spends one unit of the budget.
            if (count++ >= 64 || remainingValues-- <= 0) { w.WriteStartObject(); Property(w, "subscribersTruncated", true); w.WriteEndObject(); TruncatedValues++; if (remainingValues < 0) BudgetLimitedRecords++; break; }
            w.WriteStartObject();
            Property(w, "method", subscriber.Method.DeclaringType?.FullName + "." + subscriber.Method.Name);
            Property(w, "targetType", subscriber.Target?.GetType().FullName);
            // Only Unity object targets get details; for any other target only its type is
            // written.
            if (subscriber.Target is UnityEngine.Object @object){ w.WritePropertyName("target"); WriteObject(w, @object); }
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    internal static string ObjectPath(Transform? value)
    {
        if (!value) return "<missing>";
        string path = value.name;
        // ++i stops the walk after 63 parents, so a path holds at most 64 names.
        for (int i = 0; value.parent && ++i < 64; ) { value = value.parent; path = value.name + "/" + path; }
        return path;
    }

    internal static void Property(JsonWriter writer, string name, object? value) { writer.WritePropertyName(name); writer.WriteValue(value); }
}
