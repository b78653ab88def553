/*
 * Resolves non-public fields and methods of game types by name and wraps them in typed delegates.
 * Instance and Static look the field up through the base-type chain, validate it with Check, then
 * emit tiny getter and setter methods. If emission throws one of three expected exception types,
 * they fall back to reflection, and the two counters record which path each accessor took. Enum
 * fields can be read and written as their underlying integer type on both paths.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security;
namespace Cyrorix.Silksong.Native;
internal static class FieldAccess{
    /// <summary>
    /// The parameter types must match exactly, and T must have the same signature, or
    /// Delegate.CreateDelegate throws.
    /// </summary>
    internal static T StaticMethod<T>(this Type owner,string name,params Type[] parameters)where T:Delegate{var method=owner.GetMethod(name,BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic,null,parameters,null)??throw new MissingMethodException(owner.FullName,name);if(!method.IsStatic||method.IsAbstract||method.ContainsGenericParameters)throw new InvalidOperationException("Changed native static method contract: "+method);return(T)(object)Delegate.CreateDelegate(typeof(T),method);}
    /// <summary>
    /// Builds an open-instance delegate, so T takes the target object as its first parameter,
    /// followed by the method's parameters.
    /// </summary>
    internal static T OpenMethod<T>(Type owner,string name,params Type[] parameters)where T:Delegate{var method=owner.GetMethod(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,parameters,null)??throw new MissingMethodException(owner.FullName,name);if(method.IsStatic||method.IsAbstract||method.ContainsGenericParameters)throw new InvalidOperationException("Changed native method contract: "+method);return(T)(object)Delegate.CreateDelegate(typeof(T),method);}

    /// <summary>
    /// Incremented once for each accessor built from emitted IL; FallbackCount counts accessors
    /// built on reflection.
    /// </summary>
    internal static int CompiledCount{get;private set;}
    internal static int FallbackCount{get;private set;}

    /// <summary>
    /// DeclaredOnly on each step is what finds private fields declared by base classes; the nearest
    /// declaration wins when a name is hidden.
    /// </summary>
    internal static FieldInfo Field(Type type,string name){
        for(Type? current=type;current!=null;current=current.BaseType){
            var field=current.GetField(name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly);
            if(field!=null)return field;
        }
        throw new MissingFieldException(type.FullName,name);
    }

    /// <summary>
    /// Rejects const fields, which have no storage to load, and any type mismatch. F may be an
    /// enum's underlying type: a field of an int-backed enum passes with F = int. This works in IL
    /// because an enum and its underlying type share a stack representation.
    /// </summary>
    private static void Check<F>(FieldInfo f,bool isStatic){
        if(f.IsStatic!=isStatic||f.IsLiteral||(f.FieldType!=typeof(F)&&!(f.FieldType.IsEnum&&Enum.GetUnderlyingType(f.FieldType)==typeof(F))))
            throw new InvalidOperationException("Changed field contract: "+f);
    }

    // IsVolatile is only a C# volatile marker; its presence must not disable IL emission.
    private static bool IsVolatile(FieldInfo f)
        => Array.IndexOf(f.GetRequiredCustomModifiers(),typeof(IsVolatile))>=0;

    /// <summary>
    /// Reflection returns the boxed enum, so Convert.ChangeType turns it into F when F is the
    /// underlying type.
    /// </summary>
    private static F ReadFallback<F>(FieldInfo f,object? instance){
        var value=f.GetValue(instance);
        return f.FieldType.IsEnum&&typeof(F)!=f.FieldType?(F)Convert.ChangeType(value,typeof(F))!:(F)value!;
    }

    /// <summary>
    /// Enum.ToObject rebuilds the boxed enum so SetValue receives the field's own type.
    /// </summary>
    private static object? WriteFallback<F>(FieldInfo f,F value){
        return f.FieldType.IsEnum&&typeof(F)!=f.FieldType?Enum.ToObject(f.FieldType,value!):value;
    }

    private static void WriteReflection<F>(FieldInfo f,object? instance,F value){
        // This check keeps the reflection path consistent with the compiled one, which also
        // refuses to write init-only fields.
        if(f.IsInitOnly)throw new InvalidOperationException("Cannot write readonly field: "+f.Name);
        f.SetValue(instance,WriteFallback(f,value));
    }

    internal static InstanceField<T,F> Instance<T,F>(string name){
        var f=Field(typeof(T),name);Check<F>(f,false);
        // The delegates take T by value, so for a struct owner the emitted ldfld and stfld would
        // act on a copy.
        if(typeof(T).IsValueType)throw new NotSupportedException("Actor field owners must be reference types.");
        try{
            // Passing the field's module with skipVisibility set lets the emitted method reach
            // non-public fields.
            var get=new DynamicMethod("Cyrorix_get_"+name,typeof(F),new[]{typeof(T)},f.Module,true);
            var il=get.GetILGenerator();il.Emit(OpCodes.Ldarg_0);
            if(IsVolatile(f))il.Emit(OpCodes.Volatile);
            il.Emit(OpCodes.Ldfld,f);il.Emit(OpCodes.Ret);
            var set=new DynamicMethod("Cyrorix_set_"+name,typeof(void),new[]{typeof(T),typeof(F)},f.Module,true);
            il=set.GetILGenerator();il.Emit(OpCodes.Ldarg_0);il.Emit(OpCodes.Ldarg_1);
            if(IsVolatile(f))il.Emit(OpCodes.Volatile);
            il.Emit(OpCodes.Stfld,f);il.Emit(OpCodes.Ret);
            // An init-only field gets a setter that throws instead of the emitted stfld.
            var accessor=new InstanceField<T,F>((Func<T,F>)get.CreateDelegate(typeof(Func<T,F>)),
                f.IsInitOnly?(T instance,F value)=>throw new InvalidOperationException("Cannot write readonly field: "+f.Name):(Action<T,F>)set.CreateDelegate(typeof(Action<T,F>)),true);
            CompiledCount++;return accessor;
        }catch(Exception ex)when(ex is NotSupportedException or MemberAccessException or SecurityException){
            FallbackCount++;return new InstanceField<T,F>(instance=>ReadFallback<F>(f,instance),(instance,value)=>WriteReflection(f,instance,value),false);
        }
    }

    internal static StaticField<F> Static<F>(this Type type,string name){
        var f=Field(type,name);Check<F>(f,true);
        try{
            var get=new DynamicMethod("Cyrorix_get_"+name,typeof(F),Type.EmptyTypes,f.Module,true);
            // Static fields need no instance argument; in the setter the value is argument 0.
            var il=get.GetILGenerator();if(IsVolatile(f))il.Emit(OpCodes.Volatile);il.Emit(OpCodes.Ldsfld,f);il.Emit(OpCodes.Ret);
            var set=new DynamicMethod("Cyrorix_set_"+name,typeof(void),new[]{typeof(F)},f.Module,true);
            il=set.GetILGenerator();il.Emit(OpCodes.Ldarg_0);if(IsVolatile(f))il.Emit(OpCodes.Volatile);il.Emit(OpCodes.Stsfld,f);il.Emit(OpCodes.Ret);
            var accessor=new StaticField<F>((Func<F>)get.CreateDelegate(typeof(Func<F>)),
                f.IsInitOnly?(F value)=>throw new InvalidOperationException("Cannot write readonly field: "+f.Name):(Action<F>)set.CreateDelegate(typeof(Action<F>)),true);
            CompiledCount++;return accessor;
        }catch(Exception ex)when(ex is NotSupportedException or MemberAccessException or SecurityException){
            FallbackCount++;return new StaticField<F>(()=>ReadFallback<F>(f,null),value=>WriteReflection(f,null,value),false);
        }
    }

    /// <summary>
    /// Compiled reports whether Get and Set run emitted IL or reflection.
    /// </summary>
    internal sealed class InstanceField<T,F>{
        private readonly Func<T,F> read;private readonly Action<T,F> write;internal readonly bool Compiled;
        internal InstanceField(Func<T,F> read,Action<T,F> write,bool compiled){this.read=read;this.write=write;Compiled=compiled;}
        internal F Get(T instance)=>read(instance);
        internal void Set(T instance,F value)=>write(instance,value);
    }

    internal sealed class StaticField<F>{
        private readonly Func<F> read;private readonly Action<F> write;internal readonly bool Compiled;
        internal StaticField(Func<F> read,Action<F> write,bool compiled){this.read=read;this.write=write;Compiled=compiled;}
        internal F Get()=>read();
        internal void Set(F value)=>write(value);
    }
}
