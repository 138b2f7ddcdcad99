/*
 * Holds optional display settings for one configuration entry; nullable fields let each setting
 * stay unset.
 */
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Bootstrap;

namespace LordaBex
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? ReadOnly;
        public bool? Browsable;
        public bool? HideDefaultButton;
        public string Category;
        public string DispName;
        public string Description;
    }
}
