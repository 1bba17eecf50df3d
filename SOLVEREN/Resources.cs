using System.Resources;

namespace SOLVEREN
{
    /// <summary>
    /// Strings by id from the resource shipped in the program (Resources.resx).
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("SOLVEREN.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// Gives defaultText where the resource has no string under id.
        /// </summary>
        public static string GetResourceString(uint id, string defaultText)
        {
            return resourceManager.GetString(id.ToString()) ?? defaultText;
        }
    }
}
