namespace StartupSupport {
    using System.Runtime.CompilerServices;

    internal partial class StartupStub {
        private static bool isInitialized;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize() {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public StartupStub() {
            AENHFKOMDOELCJJKFJCDPBLMPIFDPLMEIOHL(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static StartupStub() {
        }
    }
}
