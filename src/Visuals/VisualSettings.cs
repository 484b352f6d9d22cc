/*
 * Binds the client-side shield visual settings in the plugin's config file and turns them into
 * VisualOptions. The feature switch is off by default, and each other setting is a whole number
 * from 0 to its own maximum. Get turns the hue into a fully saturated, full-brightness tint and
 * divides the percentage settings by 100. For example, Color 269 becomes hue 0.747 and Glow 72
 * becomes 0.72. Size and density are not exposed here, so they keep their default of 1.
 */
using BepInEx.Configuration;

namespace ImprovedMagicShield.Visuals
{
    internal sealed class VisualSettings
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<int> Color;
        public readonly ConfigEntry<int> Glow;
        public readonly ConfigEntry<int> Light;
        public readonly ConfigEntry<int> Opacity;
        public readonly ConfigEntry<int> Ovality;

        public VisualSettings(ConfigFile config)
        {
            // The attributes object travels in the description's tags and sets this entry's
            // display order.
            Enabled = config.Bind("3 - Magic Shield", "Magic Shield Effect", false,
                new ConfigDescription("Customize shield appearance on this client. Off by default. Disable Magic shield in EffectsControl before enabling this setting. Controls are suspended while EffectsControl shield controls or SubtleShield are active. Turning this off restores the captured appearance; shield protection and the HUD are unaffected.", null, new ConfigurationManagerAttributes { Order = 100 }));
            Color = Integer(config, "3 - Magic Shield", "Color", 269, 360,
                "Hue: 0/360 red, 60 yellow, 120 green, 180 cyan, 240 blue, 300 magenta. Applied whenever Magic Shield Effect is enabled.");
            Glow = Integer(config, "3 - Magic Shield", "Glow", 72, 100,
                "Bubble and particle glow. 100 is original brightness.");
            Light = Integer(config, "3 - Magic Shield", "Light brightness", 35, 100,
                "Shield light intensity. 100 is original brightness; light range is unchanged.");
            Opacity = Integer(config, "3 - Magic Shield", "Opacity", 30, 100,
                "Bubble and particle opacity. 100 is original opacity; 0 hides the visual shield without changing protection.");
            Ovality = Integer(config, "3 - Magic Shield", "Ovality", 50, 100,
                "Bubble shape: 0 round, 50 oval, 100 narrow oval. Height and colliders are unchanged.");
        }

        /// <summary>
        /// Each integer setting gets an acceptable range from 0 to its maximum, and a whole-numbers
        /// note is added to its description.
        /// </summary>
        private static ConfigEntry<int> Integer(ConfigFile config, string section, string key, int value, int maximum, string description)
            => config.Bind(section, key, value, new ConfigDescription(description + " Whole numbers only.", new AcceptableValueRange<int>(0, maximum)));

        public VisualOptions Get()
        {
            // Tint is always enabled, so the chosen hue replaces the native RGB of every captured
            // color.
            return new VisualOptions
            {
                TintEnabled = true,
                Tint = UnityEngine.Color.HSVToRGB(Color.Value / 360f, 1f, 1f),
                Glow = Glow.Value / 100f,
                Light = Light.Value / 100f,
                Opacity = Opacity.Value / 100f,
                ShieldOvality = Ovality.Value / 100f
            };
        }
    }

    internal sealed class ConfigurationManagerAttributes
    {
        public int Order;
    }
}
