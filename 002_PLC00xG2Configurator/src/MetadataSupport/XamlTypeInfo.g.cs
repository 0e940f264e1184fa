namespace MetadataSupport {
    using System;
    using System.Runtime.CompilerServices;

    internal partial class ModuleTokenResolver {
        internal static System.ModuleHandle moduleHandle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static global::System.RuntimeTypeHandle ResolveTypeHandle(int token) {
            return moduleHandle.GetRuntimeTypeHandleFromMetadataToken(token);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static global::System.RuntimeFieldHandle ResolveFieldHandle(int token) {
            return moduleHandle.GetRuntimeFieldHandleFromMetadataToken(token);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ModuleTokenResolver() {
            AENHFKOMDOELCJJKFJCDPBLMPIFDPLMEIOHL((object)this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ModuleTokenResolver() {
            moduleHandle = GetModuleHandle(((object[])GetModules((object)TypeFromHandle(typeof(ModuleTokenResolver).TypeHandle).Assembly))[0]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReturnsTrue() {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReturnsFalse() {
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static global::System.Type TypeFromHandle(System.RuntimeTypeHandle d) {
            return global::System.Type.GetTypeFromHandle(d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetModules(object d) {
            return ((System.Reflection.Assembly)d).GetModules();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static System.ModuleHandle GetModuleHandle(object d) {
            return ((System.Reflection.Module)d).ModuleHandle;
        }
    }
}
