/*
 * Maps enum members to entries in JSON settings files and converts their values. Each key's
 * CustomSettingsAttribute is found by reflection and picks the file and the key, with
 * appsettings.json and the member name used when the attribute is missing. Read and Write pass
 * that pair to the base store. The ParseRead overloads fall back to the attribute's DefaultValue.
 */
using System;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorriNo.Sync.Client.Stores.SettingsStore
{
    using TenumSettingVal = System.String;

    public class CustomSettingsStore : SettingsStore, ICustomSettingsStore
    {
        /// <summary>
        /// The EnumMarker parameter only gives this overload a signature distinct from the
        /// IParsable one, whose type parameters and key argument are otherwise the same.
        /// </summary>
        public Tout ParseRead<Tout, TEnumSettingKey>(TEnumSettingKey key, EnumMarker b = default)
            where TEnumSettingKey : struct
            where Tout : struct, System.Enum
        {
            // Enum.TryParse returns false for a missing (null) stored value, so that case falls
            // through to the default.
            if (Enum.TryParse(Read(key), out Tout result))
            {
                return result;
            }

            var valueString = GetDefaultValue(key);

            if (valueString != null && Enum.TryParse(valueString, out Tout defaultResult))
            {
                return defaultResult;
            }

            // Reached when neither the stored text nor the default text parses, giving the enum's
            // zero value.
            return default;
        }

        /// <inheritdoc />
        public Tout? ParseRead<Tout, TEnumSettingKey>(TEnumSettingKey key)
            where TEnumSettingKey : struct
            where Tout : struct, IParsable<Tout>
        {
            if (Tout.TryParse(Read(key), null, out var result))
            {
                return result;
            }

            // Unlike the enum overload, this returns null rather than default when neither text
            // parses.
            return Tout.TryParse(GetDefaultValue(key), null, out var defaultResult) ? defaultResult : null;
        }

        /// <inheritdoc />
        public TenumSettingVal Read<TEnumSettingKey>(TEnumSettingKey key) where TEnumSettingKey : struct
        {
            var (settingFilePath, settingsKey) = GetSettingsFilePathAndKeyPath(key);
            return base.Read(settingFilePath, settingsKey);
        }

        /// <summary>
        /// A member marked with SettingsKey "Ui:Theme" and no FilePath yields ("appsettings.json",
        /// "Ui:Theme"); an unmarked member Theme yields ("appsettings.json", "Theme").
        /// </summary>
        private (string settingFilePath, string settingsKey) GetSettingsFilePathAndKeyPath<TEnumSettingKey>(TEnumSettingKey key)
            where TEnumSettingKey : struct
        {
            var valueAttributes = (CustomSettingsAttribute[])typeof(TEnumSettingKey).GetField(key.ToString()).GetCustomAttributes(typeof(CustomSettingsAttribute), false);

            var attribute = valueAttributes.Length == 0 ? null : valueAttributes[0];

            // A null FilePath or SettingsKey on the attribute falls back the same way as a missing
            // attribute.
            var settingFilePath = attribute?.FilePath ?? "appsettings.json";
            var settingsKey = attribute?.SettingsKey ?? key.ToString();
            return (settingFilePath, settingsKey);
        }

        private static string GetDefaultValue<TEnumSettingKey>(TEnumSettingKey key)
            where TEnumSettingKey : struct
        {
            var valueAttributes = (CustomSettingsAttribute[])typeof(TEnumSettingKey).GetField(key.ToString()).GetCustomAttributes(typeof(CustomSettingsAttribute), false);

            if (valueAttributes.Length > 0)
            {
                return valueAttributes[0].DefaultValue;
            }

            return null;
        }

        /// <inheritdoc />
        public void Write<TEnumSettingKey>(TEnumSettingKey key, TenumSettingVal value)
            where TEnumSettingKey : struct
        {
            var (settingFilePath, settingsKey) = GetSettingsFilePathAndKeyPath(key);
            base.Write(settingFilePath, settingsKey, value);
        }

        public void WriteEnum<TEnumSettingKey, TEnumSettingVal>(TEnumSettingKey key, TEnumSettingVal value)
            where TEnumSettingKey : struct
            where TEnumSettingVal : struct
        {
            // Stores the enum member's name text, which the enum ParseRead overload reads back.
            Write(key, value.ToString());
        }
    }
}
