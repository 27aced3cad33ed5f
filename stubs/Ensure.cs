// Stand-in for the maker's BraraTia.ToolDevelopmentKit library, which no registry serves:
// only the argument check that src/ calls.
using System;

namespace BraraTia.ToolDevelopmentKit
{
    public static class Ensure
    {
        public static class Argument
        {
            public static void NotNull(object value)
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }
            }
        }
    }
}
