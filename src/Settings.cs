using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sidekik;

enum ResolutionMode { Native, Balanced, Fast }
enum LinkMode { Auto, Usb, Wifi }

/// <summary>How the link kind travels — one place that keeps the string, the mode, and the
/// human label the menu shows from drifting apart.</summary>
static class LinkModes
{
    /// <summary>
    /// Key and From round-trip. Any unknown string reads back as Auto.
    /// </summary>
    public static string Key(LinkMode m) => m switch { LinkMode.Usb => "usb", LinkMode.Wifi => "wifi", _ => "auto" };
    public static LinkMode From(string k) => k switch { "usb" => LinkMode.Usb, "wifi" => LinkMode.Wifi, _ => LinkMode.Auto };
    /// <summary>What the menu shows for each mode.</summary>
    public static string Title(LinkMode m) => m switch
    {
        LinkMode.Usb => "USB cable",
        LinkMode.Wifi => "Wi-Fi",
        _ => "Automatic (USB when plugged in, else Wi-Fi)",
    };
}

/// <summary>Render resolution as a fraction of the monitor's own pixels — the one real cost dial,
/// and the fix for encode latency on big monitors.</summary>
static class ResolutionModes
{
    /// <summary>
    /// Any mode other than Native or Fast, including Balanced, scales by 0.75.
    /// </summary>
    public static double Scale(ResolutionMode m) => m switch
    {
        ResolutionMode.Native => 1.0,
        ResolutionMode.Fast => 0.5,
        _ => 0.75,
    };

    public static string Title(ResolutionMode m) => m switch
    {
        ResolutionMode.Native => "Native (sharpest)",
        ResolutionMode.Fast => "Fast (½ scale, lowest latency)",
        _ => "Balanced (¾ scale)",
    };
}

class DockItem
{
    /// <summary>"app" or "url"</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "app";
    [JsonPropertyName("target")] public string Target { get; set; } = "";   // program or shortcut path, or the URL
    [JsonPropertyName("title")] public string Title { get; set; } = "";

    [JsonIgnore] public string Id => Kind + ":" + Target;
}

/// <summary>Host settings, kept as JSON in the user's application data folder.</summary>
class Settings
{
    static readonly string FilePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sidekik", "settings.json");
    /// <summary>
    /// Loaded once, on first use. An unreadable file gives defaults.
    /// </summary>
    public static Settings Shared { get; } = Load();

    public string Link { get; set; } = "auto";            // "auto" | "usb" | "wifi"
    public string Resolution { get; set; } = "balanced";   // native | balanced | fast
    public int Fps { get; set; } = 60;
    public int BitrateMbps { get; set; }                   // 0 = auto
    public int Port { get; set; } = 27183;
    public bool AutoLaunchTablet { get; set; } = true;
    /// <summary>Which monitor to stream: "auto" (the one at the main window's place), "primary", or a
    /// device name. The tablet supplies the resolution/refresh — this only picks the screen.</summary>
    public string Display { get; set; } = "auto";
    public bool ScrollInvert { get; set; }
    /// <summary>An outside address that Lan only routes towards, to learn the LAN address.</summary>
    public string RouteProbe { get; set; } = "8.8.8.8";
    /// <summary>
    /// There is no initializer, so this is null when the file has no dock.
    /// </summary>
    public List<DockItem> Dock { get; set; }

    [JsonIgnore] public LinkMode LinkMode
    {
        get => LinkModes.From(Link);
        // Every assignment writes the whole file immediately.
        set { Link = LinkModes.Key(value); Save(); }
    }

    [JsonIgnore] public ResolutionMode ResolutionMode
    {
        get => Resolution switch { "native" => ResolutionMode.Native, "fast" => ResolutionMode.Fast, _ => ResolutionMode.Balanced };
        // The enum name lowercased ("native", "balanced", "fast") matches what the getter parses
        // back. Any other stored text reads back as Balanced.
        set { Resolution = value.ToString().ToLowerInvariant(); Save(); }
    }

    static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception e)
        {
            Log.Warn("settings unreadable, using defaults: " + e.Message);
        }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // A failed write is only logged. The in-memory values stay changed.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Warn("settings save failed: " + e.Message); }
    }
}
