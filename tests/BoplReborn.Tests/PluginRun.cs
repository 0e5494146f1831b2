using System;
using System.IO;
using System.Linq;
using HostExample;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace BoplReborn.Tests;

// The plug-in keeps static state and global patches, so the tests that start it never run in parallel.
[CollectionDefinition("plugin", DisableParallelization = true)]
public sealed class PluginCollection { }

/// <summary>
/// Starts the plug-in the way the host does, in a fresh run folder, and stops it on Dispose.
/// </summary>
public sealed class PluginRun : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "bopl-test-" + Guid.NewGuid().ToString("N"));

    public PluginRun(Action<string>? prepare = null, params string[] leaveOut)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        prepare?.Invoke(Folder);
        HostRun.Start(Folder, leaveOut);
    }

    public string Config => Path.Combine(Folder, "BepInEx", "config");
    public const string CoreConfig = "boplreborn.core.cfg";

    /// <summary>Writes the plug-in's own config file before the start.</summary>
    public static Action<string> Configured(string text) => folder => File.WriteAllText(Path.Combine(folder, "BepInEx", "config", CoreConfig), text);
    public string Log => File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log"));
    public void Frames(int count) => HostRun.RunFrames(count);

    /// <summary>The screen point at the centre of a control's frame, where the event system's raycast finds it.</summary>
    public static Vector2 Centre(GameObject control)
    {
        var corners = new Vector3[4];
        control.GetComponentsInChildren<Image>().First(image => image.raycastTarget).rectTransform.GetWorldCorners(corners);
        return (corners[0] + corners[2]) / 2;
    }

    /// <summary>A mouse click on the centre of the last-drawn button labelled so, then two frames.</summary>
    public void Click(string text)
    {
        var label = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Last(label => label.text == text && label.gameObject.activeInHierarchy);
        Mouse.current.Click(Centre(label.GetComponentInParent<CallOnHover>().gameObject));
        Frames(2);
    }
    /// <summary>The log as it stood after quitting.</summary>
    public string? FinalLog { get; private set; }

    public void Dispose()
    {
        HostRun.Quit();
        FinalLog = Log;
        Directory.Delete(Folder, true);
    }
}
