using System;
using System.Xml;        // For XML parsing & generation

namespace Telbezo.Evdavia.Update
{
    //
    // Represent pre configureat image
    //
    public interface IPresetInfo
    {
        //
        // A string representing the configuration name
        // This name is not related to the preset instance identified by the Name property.
        //
        string ConfigurationName { get; set; }
        //
        // Instance name of the of the pre configured image
        //
        string Name { get; set; }
        //
        // Configuration options
        //
        PresetOption Options { get; set; }
        //
        // Localizable short name optinally used as part of the description
        //
        string InfoDescription { get; set; }
        //
        // Object Store (PClog) 
        //
        string MachineObjectStoreFilename { get; set; }
    }

    /// <summary>
    /// Decides, from the preset information alone, whether a preset is offered.
    /// </summary>
    public interface IPresetFilter
    {
        bool AllowPreset( IPresetInfo presetInfo );
    }

    #region PresetOption Enum (Flags)
    //
    // Available preset configuration options. Most of them can be combined
    //
    [Flags]
    public enum PresetOption
    {
        /// <summary>
        /// The values are distinct bits so they can be combined with |. PresetsManifest builds
        /// Options this way, e.g. Rsi | Dsi = 0xA.
        /// </summary>
        None = 0,
        Rtc = 1,                        // Run time configuration, regardless the content in the object store file system 
        Rsi = 0x2,                      // Restore machine specific image from the object store file system
        Lsi = 0x4,                      // Leave machine specific file system untouched if the operation
                                         // is selected manually otherwise restore the content from the object store
        Dsi = 0x8,                      // Delete machine specific file system from the CF card. Next update will restore from
                                         // the object store file system
    }
    #endregion

}
