// Stand-in for the MenuLib settings-menu library (MenuLib), in its own assembly so that it can be
// absent: MenuAPI's element factories, and the settings page that the game's settings-menu mod
// builds from every plugin's config with them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    public class REPOElement : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP;
    }

    public class REPOLabel : REPOElement { }
    public class REPOToggle : REPOElement { public Action<bool> onToggle; }
    public class REPOSlider : REPOElement { public Action<float> onValueChanged; }
    public class REPOButton : REPOElement { public Action onClick; }

    public class REPOTextInputSystem
    {
        public string currentValue;
        public Action<string> onValueChanged;

        public void SetValue(string value, bool notify)
        {
            currentValue = value;
            if (notify) onValueChanged?.Invoke(value);
        }
    }

    public class REPOInputField : REPOElement
    {
        public REPOTextInputSystem inputStringSystem = new REPOTextInputSystem();
    }

    public static class MenuAPI
    {
        private static T Create<T>(string text, Transform parent) where T : REPOElement
        {
            var go = new GameObject(typeof(T).Name + " " + text);
            go.transform.SetParent(parent);
            T element = go.AddComponent<T>();
            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(go.transform);
            element.labelTMP = labelGo.AddComponent<TextMeshProUGUI>();
            element.labelTMP.text = text;
            return element;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent) => Create<REPOLabel>(text, parent);

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent)
        {
            var e = Create<REPOToggle>(text, parent);
            e.onToggle = onToggle;
            return e;
        }

        public static REPOSlider CreateREPOSlider(string text, Action<float> onValueChanged, Transform parent)
        {
            var e = Create<REPOSlider>(text, parent);
            e.onValueChanged = onValueChanged;
            return e;
        }

        public static REPOInputField CreateREPOInputField(string text, Action<string> onValueChanged, Transform parent, string defaultValue)
        {
            var e = Create<REPOInputField>(text, parent);
            e.inputStringSystem.onValueChanged = onValueChanged;
            e.inputStringSystem.SetValue(defaultValue, false);
            return e;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent)
        {
            var e = Create<REPOButton>(text, parent);
            e.onClick = onClick;
            return e;
        }
    }

    /// <summary>The settings-menu mod's page: per section a label, per entry the element for its type.</summary>
    public static class SettingsPage
    {
        public static List<REPOElement> Build(Transform parent)
        {
            var elements = new List<REPOElement>();
            foreach (var info in Chainloader.PluginInfos.Values.Where(i => i.Instance != null))
            {
                foreach (var section in info.Instance.Config.Select(kv => kv.Value).GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    elements.Add(MenuAPI.CreateREPOLabel("▼ " + section.Key, parent));
                    foreach (ConfigEntryBase entry in section)
                    {
                        string key = entry.Definition.Key;
                        if (entry.SettingType == typeof(bool))
                            elements.Add(MenuAPI.CreateREPOToggle(key, v => entry.BoxedValue = v, parent));
                        else if (entry.SettingType == typeof(string))
                            elements.Add(MenuAPI.CreateREPOInputField(key, v => entry.BoxedValue = v, parent, (string)entry.BoxedValue));
                        else
                            elements.Add(MenuAPI.CreateREPOSlider(key, v => entry.SetSerializedValue(v.ToString(System.Globalization.CultureInfo.InvariantCulture)), parent));
                    }
                }
            }
            return elements;
        }
    }
}
