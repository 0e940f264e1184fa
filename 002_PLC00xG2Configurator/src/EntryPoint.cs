using System.Runtime.CompilerServices;

internal class EntryPoint {
    [MethodImpl(MethodImplOptions.NoInlining)]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.STAThread]
    public static void Main() {
        AssemblyLoading.EmbeddedAssemblyResolver.Register();
        PLC00xG2_Configurator.App.Main();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static EntryPoint() {
        EnsureResolver();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void EnsureResolver() {
        AssemblyLoading.EmbeddedAssemblyResolver.Register();
    }
}
