// Stand-in for the maker's BraraTia.SoundFoundation library, which no registry serves:
// reads the title and copyright attributes that the help text prints.
using System.Reflection;

namespace BraraTia.SoundFoundation.Core.Reflection
{
    public static class AssemblyEx
    {
        public static string GetTitle(Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;
        }

        public static string GetCopyright(Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
        }
    }
}
