/*
 * Stand-in for the settings menu library (PluginConfig.API): a configurator with a root panel, and
 * panels, headers and fields that sit in a parent panel. Each field holds its value, starting at
 * its default, and whether the menu lets the player edit it. There is no menu to draw here.
 */
using UnityEngine;

namespace PluginConfig.API
{
    public class PluginConfigurator
    {
        public ConfigPanel rootPanel;

        public static PluginConfigurator Create(string displayName, string guid) =>
            new PluginConfigurator { rootPanel = new ConfigPanel(null, displayName, guid) };
    }

    public class ConfigField
    {
        public readonly ConfigPanel parentPanel;
        public readonly string displayName;
        public bool interactable = true;
        public bool hidden;

        public ConfigField(ConfigPanel parentPanel, string displayName)
        {
            this.parentPanel = parentPanel;
            this.displayName = displayName;
        }
    }

    public class ConfigPanel : ConfigField
    {
        public readonly string guid;
        public ConfigPanel(ConfigPanel parentPanel, string displayName, string guid) : base(parentPanel, displayName) => this.guid = guid;
    }

    public class ConfigHeader : ConfigField
    {
        public ConfigHeader(ConfigPanel parentPanel, string text) : base(parentPanel, text) { }
    }
}

namespace PluginConfig.API.Fields
{
    public class ValueField<T> : ConfigField
    {
        public readonly string guid;
        public T value;

        /// <summary>
        /// A field here always starts at its default and never stores a change, while the library
        /// reads a value saved under the guid when there is one and saves edits.
        /// </summary>
        public ValueField(ConfigPanel parentPanel, string displayName, string guid, T defaultValue) : base(parentPanel, displayName)
        {
            this.guid = guid;
            value = defaultValue;
        }
    }

    public class BoolField : ValueField<bool>
    {
        public BoolField(ConfigPanel parentPanel, string displayName, string guid, bool defaultValue) : base(parentPanel, displayName, guid, defaultValue) { }
    }

    public class IntField : ValueField<int>
    {
        public IntField(ConfigPanel parentPanel, string displayName, string guid, int defaultValue) : base(parentPanel, displayName, guid, defaultValue) { }
    }

    public class FloatField : ValueField<float>
    {
        public FloatField(ConfigPanel parentPanel, string displayName, string guid, float defaultValue) : base(parentPanel, displayName, guid, defaultValue) { }
    }

    public class ColorField : ValueField<Color>
    {
        public ColorField(ConfigPanel parentPanel, string displayName, string guid, Color defaultValue) : base(parentPanel, displayName, guid, defaultValue) { }
    }

    public class EnumField<T> : ValueField<T> where T : struct
    {
        public EnumField(ConfigPanel parentPanel, string displayName, string guid, T defaultValue) : base(parentPanel, displayName, guid, defaultValue) { }
    }
}
