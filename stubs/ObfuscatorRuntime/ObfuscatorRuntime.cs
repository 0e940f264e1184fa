// Stand-in for the obfuscator runtime that the shipped build of the configurator carried and the
// source lacks: the string table and the per-class hooks. The hidden strings stay hidden: the
// table returns the id as its decimal text and hands bytes back unchanged; the hooks do nothing.

namespace MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL
{
    internal static class OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE
    {
        internal static string DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static object JNPHCEIBPALMIGEDAGJFMBFPPBDFFNCDGCLJ(object bytes)
        {
            return bytes;
        }
    }
}

namespace StartupSupport
{
    internal partial class StartupStub
    {
        private static void AENHFKOMDOELCJJKFJCDPBLMPIFDPLMEIOHL(object instance)
        {
        }
    }
}

namespace MetadataSupport
{
    internal partial class ModuleTokenResolver
    {
        private static void AENHFKOMDOELCJJKFJCDPBLMPIFDPLMEIOHL(object instance)
        {
        }
    }
}

namespace DeviceConfigurator.Controls
{
    partial class DevicePixelDecorator
    {
        private static void AENHFKOMDOELCJJKFJCDPBLMPIFDPLMEIOHL(object instance)
        {
        }
    }
}

namespace PLC00xG2_Configurator.Runtime
{
    internal partial class DelegateBinder
    {
        private static void nm(object instance)
        {
        }
    }
}

namespace PLC00xG2_Configurator.Helpers
{
    internal partial class UiHelper
    {
        private static void mc(object instance)
        {
        }
    }
}

namespace AssemblyLoading
{
    internal partial class EmbeddedAssemblyResolver
    {
        private static void po(object instance)
        {
        }
    }
}
