/*
 * Holds one on/off toggle per export category, each starting true, and answers through Allows
 * whether a category is exported.
 */
namespace HSPI_PelbeBexExport
{
    /// <summary>
    /// High-level export category toggles.
    /// </summary>
    public sealed class ExportOptions
    {
        public bool Lights { get; set; } = true;
        public bool Switches { get; set; } = true;
        public bool Blinds { get; set; } = true;
        public bool Sensors { get; set; } = true;
        public bool Locks { get; set; } = true;
        public bool Doors { get; set; } = true;
        public bool Thermostats { get; set; } = true;
        public bool Fans { get; set; } = true;
        public bool Media { get; set; } = true;
        public bool Network { get; set; } = true;

        /// <summary>
        /// Any category without a case here, including values outside the enum's named members,
        /// gives false, so a newly added category stays off until it gets a property and a case.
        /// </summary>
        public bool Allows(ExportCategory category)
        {
            switch (category)
            {
                case ExportCategory.Lights:      return Lights;
                case ExportCategory.Switches:    return Switches;
                case ExportCategory.Blinds:      return Blinds;
                case ExportCategory.Sensors:     return Sensors;
                case ExportCategory.Locks:       return Locks;
                case ExportCategory.Doors:       return Doors;
                case ExportCategory.Thermostats: return Thermostats;
                case ExportCategory.Fans:        return Fans;
                case ExportCategory.Media:       return Media;
                case ExportCategory.Network:     return Network;
                default:                         return false;
            }
        }
    }
}
