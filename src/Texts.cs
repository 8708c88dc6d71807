/*
 * Loads the mod's translations from embedded JSON resources for a fixed set of languages and wraps
 * the game localizer for lookups and on-screen messages. LanguageRevision rises on every language
 * change and once at registration, so cached text can compare revisions to know when to rebuild.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace TrophyGuard
{
    internal static class Texts
    {
        internal static int LanguageRevision { get; private set; }
        private static void LanguageChanged() { LanguageRevision++; }
        internal static void Register()
        {
            Localization.OnLanguageChange += LanguageChanged;
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            foreach (string language in new[] { "English", "Spanish", "Russian", "German", "Chinese", "Portuguese_Brazilian", "Polish", "Turkish", "Korean" })
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TrophyGuard.Localization." + language + ".json"))
                using (StreamReader reader = new StreamReader(stream)) localization.AddJsonFile(language, reader.ReadToEnd());
            LanguageChanged();
        }
        internal static void Unregister() { Localization.OnLanguageChange -= LanguageChanged; }
        /// <summary>
        /// Keys are kept without the "$" the localizer expects; T("tg_pending") looks up
        /// "$tg_pending".
        /// </summary>
        internal static string T(string key) { return Localization.instance.Localize("$" + key); }
        /// <summary>
        /// Does nothing when there is no local player.
        /// </summary>
        internal static void Say(string key) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, T(key)); }
        internal static readonly Func<string, string> Localize = value => Localization.instance.Localize(value);
    }
}
