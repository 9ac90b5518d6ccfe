/*
 * Looks up UI text in the UiStringTable localization table and substitutes caller-supplied tokens.
 * The handedness overload maps LEFT and RIGHT to the keys Left and Right before calling the string
 * overload, which logs a missing translation with the caller's member, file and line but still
 * returns that text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using CytaZo;

public class LocalizeText : MonoBehaviour
{
    public static readonly string HANDEDNESS_KEY = "[HANDEDNESS]";

    private static readonly Dictionary<Handedness, string> OpenSdkHandednessToLabel = new ()
    {
        { Handedness.LEFT, "Left" },
        { Handedness.RIGHT, "Right" }
    };

// Method to get the translated handedness text
    public static string Get(Handedness handedness)
    {
        if (OpenSdkHandednessToLabel.TryGetValue(handedness, out string localizationKey))
        {
            return LocalizeText.Get(localizationKey);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(handedness), "Undefined handedness when getting the localized handedness.");
        }
    }

    // Method to get the translated text and perform replacements if provided
    public static string Get(string key, Dictionary<string, string> replacements = null, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
    {
        var localizedString = new LocalizedString
        {
            TableReference = "UiStringTable",
            TableEntryReference = key
        };

        // Get the actual localized string
        string result = localizedString.GetLocalizedString();

        // A missing entry shows up in the returned text rather than as an exception, so it is
        // detected by its prefix.
        if (result.StartsWith("No translation found"))
        {
            Debug.LogError($"Error in {memberName} at {sourceFilePath}, line {sourceLineNumber}: {result}");
        }

        // Perform replacements
        result = PerformReplacements(result, replacements);

        return result;
    }

    private static string PerformReplacements(string localizedString, Dictionary<string, string> replacements)
    {
        if (replacements == null || replacements.Count == 0)
        {
            return localizedString;
        }

        StringBuilder sb = new StringBuilder(localizedString);
        // Replacements run one after another in dictionary order over the whole text, so a value
        // inserted by one key can be matched by a later key; for example {"[HANDEDNESS]": "Left"}
        // turns "[HANDEDNESS] hand" into "Left hand".
        foreach (var replacement in replacements)
        {
            sb.Replace(replacement.Key, replacement.Value);
        }

        return sb.ToString();
    }
}
