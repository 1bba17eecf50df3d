/*
 * Registry key paths and a plugin id as an eight-digit hex string. Each path extends
 * PRODUCT_REG_KEY, and the plugin key embeds the same id.
 */
namespace SOLVEREN
{
    class SHP
    {
        public const string PLUGIN_ID_ESHAREPOINT = "01004200";

        public const string PRODUCT_REG_KEY = @"SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion";
        public const string PRODUCT_INFO_REG_KEY = @"SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Info";
        public const string PLUGIN_ESHAREPOINT_REG_KEY = @"SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\01004200\settings\AVExt";
    }
}
