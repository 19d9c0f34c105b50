/*
 * Stores read-me data as a Unity asset with no behaviour of its own; its public fields are saved
 * and edited through Unity serialization.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Holds the project's read-me content and the style sheets used to show it in the Unity Editor.
/// </summary>
public class Readme : ScriptableObject
{
    public StyleSheet commonStyle;
    public StyleSheet darkStyle;
    public StyleSheet lightStyle;
    public Texture2D icon;
    public string title;
    public Section[] sections;

    /// <summary>
    /// Without [Serializable], Unity would not store the sections array.
    /// </summary>
    [Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }
}
