/*
 * Wraps reflection calls behind object-typed helpers: the static constructor turns a fixed
 * metadata token into a type handle, then a Type, and stores the manifest module of that type's
 * assembly, from which tokens can later be resolved into types and methods and bound as delegates.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace PLC00xG2_Configurator.Runtime
{
  internal partial class DelegateBinder
  {
    /// <summary>
    /// Set once by the static constructor; the casts in ResolveType and ResolveMethod throw unless
    /// a Module is passed.
    /// </summary>
    internal static object ManifestModule;

    public DelegateBinder()
    {
      Initialize();
      nm(this);
    }

    static DelegateBinder()
    {
      Initialize();
      ManifestModule = GetManifestModule(GetTypeFromHandle(GetTypeHandle(33554515)).Assembly);
    }

    internal static Type ResolveType(object d, int e)
    {
      return ((Module)d).ResolveType(e);
    }

    internal static int GetMetadataToken(object d)
    {
      return ((MemberInfo)d).MetadataToken;
    }

    internal static object ResolveMethod(object d, int e)
    {
      return ((Module)d).ResolveMethod(e);
    }

    /// <summary>
    /// Throws if the method cannot bind to delegate type d.
    /// </summary>
    internal static object CreateDelegate(Type d, object e)
    {
      return Delegate.CreateDelegate(d, (MethodInfo)e);
    }

    /// <summary>
    /// Pass null as e when the field is static.
    /// </summary>
    internal static void SetFieldValue(object d, object e, object o)
    {
      ((FieldInfo)d).SetValue(e, o);
    }

    internal static bool IsTrue()
    {
      return true;
    }

    internal static bool IsFalse()
    {
      return false;
    }

    internal static void Initialize()
    {
      StartupSupport.StartupStub.Initialize();
    }

    internal static RuntimeTypeHandle GetTypeHandle(int token)
    {
      return MetadataSupport.ModuleTokenResolver.ResolveTypeHandle(token);
    }

    internal static Type GetTypeFromHandle(RuntimeTypeHandle d)
    {
      return Type.GetTypeFromHandle(d);
    }

    internal static object GetManifestModule(object d)
    {
      return ((Assembly)d).ManifestModule;
    }

    internal delegate void ObjectHandler(object o);
  }

}
