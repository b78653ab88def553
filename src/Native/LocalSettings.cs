/*
 * Binds every co-op option to a BepInEx ConfigFile in the constructor and exposes the entries as
 * fields, while per-player appearance lives in private eight-slot arrays reached through
 * index-based getter and setter pairs. A player's colour comes from an optional hex string and
 * falls back to a palette slot when that string does not parse. Each setter that changes a colour,
 * and the reset, ends by calling SyncColor, which copies the resolved interface colour into the
 * shared PlayerSlot.Colors array. The Reset methods write the binding defaults back into one group
 * of entries at a time.
 */
using System;
using BepInEx.Configuration;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Diagnostics;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed class LocalSettings
{
    // Compatibility binding only; combat scaling is inseparable from difficulty.
    internal readonly ConfigEntry<bool> ScalePartyDamage;
    /// <summary>
    /// Limited to 0 through 3 by the range attached in the constructor.
    /// </summary>
    internal readonly ConfigEntry<int> Difficulty;
    internal readonly ConfigEntry<float> PlayerDamage;
    internal readonly ConfigEntry<bool> RecordActivity;
    internal readonly ConfigEntry<bool> ShowHud, ShowPrimaryHud, HudTools, HudNumbers, ShowBadges, DetailedBadges,
        EdgeMarkers, PartyHints, GuestInteractionPrompts, MenuSounds, TintPlayers, GroupCamera, AutomaticZoom, RescueEnabled, PerPlayerRumble, WaitForParty;
    /// <summary>
    /// Shared between the death and offscreen bindings and the one-time migration below, so
    /// changing either value also changes which stored death delay the migration rewrites.
    /// </summary>
    internal const float DefaultDeathDelay = 20f, DefaultOffscreenDelay = 12f;
    internal readonly ConfigEntry<bool> ManualRevival, OffscreenRecovery;
    internal readonly ConfigEntry<float> OffscreenRecoveryDelay, HudScale, HudOpacity,
        MaxZoom, CameraSmooth, CameraStability, MarginX, MarginY, RescueHold, RescueCooldown, RescueSpeed, RescueDuration,
        RumbleStrength, ExitWait, DeathRecovery, HazardRecovery, RecoveryProtection;
    internal readonly ConfigEntry<float> ExitExtraWait, ExitSpeedBonus;
    internal readonly ConfigEntry<int> HudAnchor, Lighting;
    internal readonly ConfigEntry<KeyboardShortcut> MenuKey;
    internal readonly ConfigEntry<KeyCode> RescueKey;
    /// <summary>
    /// The static initializer runs before any constructor, so this copy keeps the starting colours
    /// even after SyncColor overwrites PlayerSlot.Colors; palette lookups must use this copy and
    /// not the live array.
    /// </summary>
    internal static readonly Color[] Palette = (Color[]) PlayerSlot.Colors.Clone();
    /// <summary>
    /// Each of these seven arrays holds one entry per player slot, 0 to 7; the index-based
    /// accessors below do no bounds check, so an index outside 0..7 throws.
    /// </summary>
    private readonly ConfigEntry<string>[] customColors = new ConfigEntry<string>[8];
    private readonly ConfigEntry<string>[] clothColors = new ConfigEntry<string>[8];
    private readonly ConfigEntry<bool>[] linked = new ConfigEntry<bool>[8];
    private readonly ConfigEntry<bool>[] originalCloth = new ConfigEntry<bool>[8];
    private readonly ConfigEntry<float>[] strength = new ConfigEntry<float>[8];
    private readonly ConfigEntry<string>[] names = new ConfigEntry<string>[8];
    private readonly ConfigEntry<int>[] colors = new ConfigEntry<int>[8];

    internal LocalSettings(ConfigFile config)
    {
        ScalePartyDamage = config.Bind("Combat", "ScaleDamageWithLivingPlayers", true,
            "Entrada heredada. El ajuste por Hornets vivas está siempre activo; elige Fácil, Normal, Difícil o Experto.");
        Difficulty = config.Bind("Combat", "Difficulty", 1, new ConfigDescription(
            "Dificultad cooperativa: 0 fácil, 1 normal, 2 difícil, 3 experto. En Experto se reparte el daño de una Hornet entre el grupo.",
            new AcceptableValueRange<int>(0, 3)));
        PlayerDamage = Float(config, "Combat", "PlayerDamageMultiplier", 1.00f, 0.01f, 100.00f);
        // These two assignments run on every construction and replace any value read from the
        // file, so the stored entries always come back as true and 1.00.
        ScalePartyDamage.Value = true;
        PlayerDamage.Value = 1.00f;
        RecordActivity = GameplayTrace.ActivityOption(config);
        ShowHud = config.Bind("Interface", "ShowPartyHud", true,
            "La misma interfaz de vida, seda y equipo para P1–P8.");
        ShowPrimaryHud = config.Bind("Interface", "IncludePrimaryInPartyHud", true,
            "Compatibilidad con perfiles antiguos. El HUD del grupo siempre incluye P1.");
        ShowPrimaryHud.Value = true;
        HudTools = config.Bind("Interface", "PartyHudTools", true,
            "Mostrar las herramientas activas de cada jugador y sus usos.");
        HudNumbers = config.Bind("Interface", "PartyHudNumbers", true,
            "Mostrar la cantidad de seda bajo el carrete. La vida se indica con máscaras.");
        ShowBadges = config.Bind("Interface", "ShowPlayerNames", false,
            "Los mismos nombres sobre P1–P8.");
        DetailedBadges = config.Bind("Interface", "DetailedPlayerNames", false,
            "Añade vida y seda a los nombres.");
        EdgeMarkers = config.Bind("Interface", "ShowOffscreenPlayers", true,
            "Indicador discreto de los compañeros fuera de cámara.");
        PartyHints = config.Bind("Interface", "PartyMessages", true,
            "Avisos breves de conexión y ayudas contextuales de rescate con los controles de cada jugador.");
        GuestInteractionPrompts = config.Bind("Interface", "GuestInteractionPrompts", true,
            "Aviso de interacción nativo sobre cada invitado, usando su contacto y selección reales.");
        MenuSounds = config.Bind("Interface", "NativeMenuSounds", true,
            "Sonidos del menú nativo al manejar F8, con el volumen del juego.");
        TintPlayers = config.Bind("Interface", "TintPlayers", true,
            "Color de la tela para P1–P8, conservando máscara, contornos y sombras.");
        HudScale = Float(config, "Interface", "PartyHudScale", 1.00f, 0.70f, 1.40f);
        HudOpacity = Float(config, "Interface", "PartyHudOpacity", 0.60f, 0f, 1f);
        HudAnchor = config.Bind("Interface", "PartyHudAnchor", 0, new ConfigDescription(
            "0: arriba, centrado. 1: abajo, centrado.", new AcceptableValueRange<int>(0, 1)));
        GroupCamera = config.Bind("Camera", "GroupFollow", true, "La cámara sigue al grupo; desactivar conserva el seguimiento nativo de P1.");
        AutomaticZoom = config.Bind("Camera", "AutomaticZoom", true, "Alejar la cámara para encuadrar a los compañeros.");
        MaxZoom = Float(config, "Camera", "MaximumZoomOut", 2.0f, 1f, 2.2f);
        CameraSmooth = Float(config, "Camera", "FollowSmoothSeconds", 0.26f, 0.08f, 0.6f);
        CameraStability = Float(config, "Camera", "FramingStability", 0.8f, 0f, 1f);
        MarginX = Float(config, "Camera", "HorizontalMargin", 2.8f, 1f, 6f);
        MarginY = Float(config, "Camera", "VerticalMargin", 2.1f, 1f, 5f);
        Lighting = config.Bind("Visuals", "AmbientLighting", 0, new ConfigDescription(
            "0: una luz ambiental compartida (P1). 1: repartir intensidad entre las Hornets.", new AcceptableValueRange<int>(0, 1)));
        PerPlayerRumble = config.Bind("Controllers", "PerPlayerRumble", true, "Envía la vibración de cada Hornet a su mando asignado.");
        RumbleStrength = Float(config, "Controllers", "RumbleStrength", 1.0f, 0f, 1f);
        WaitForParty = config.Bind("Transitions", "WaitForParty", true, "Espera al grupo antes de cambiar de sala.");
        ExitWait = Float(config, "Transitions", "MaximumWaitSeconds", 5.0f, 1f, 10f);
        ExitExtraWait = Float(config, "Transitions", "ExtraSecondsPerCompanion", 1.0f, 0f, 5f);
        ExitSpeedBonus = Float(config, "Transitions", "SpeedPercentPerCompanionAtSameExit", 50f, 0f, 300f);
        RescueEnabled = config.Bind("Rescue", "Enabled", true, "Rescate mediante hilo de seda.");
        RescueHold = Float(config, "Rescue", "HoldSeconds", 0.35f, 0.15f, 1f);
        RescueCooldown = Float(config, "Rescue", "CooldownSeconds", 25f, 5f, 60f);
        RescueSpeed = Float(config, "Rescue", "FlightSpeed", 22f, 8f, 32f);
        RescueDuration = Float(config, "Rescue", "MaximumFlightSeconds", 4.0f, 2f, 8f);
        DeathRecovery = Float(config, "Recovery", "DeathDelaySeconds", DefaultDeathDelay, 1f, 60f);
        // Stays 0 until the block below has run once for this config file, and then stays 1, so
        // the rewrite happens a single time.
        var deathDefaultsRevision = config.Bind("Recovery", "DeathDefaultsRevision", 0,
            "Versión de los valores predeterminados de reanimación.");
        if (deathDefaultsRevision.Value == 0)
        {
            // Preserve deliberate non-default waits when upgrading the package files.
            if (DeathRecovery.Value == DefaultOffscreenDelay) DeathRecovery.Value = DefaultDeathDelay;
            deathDefaultsRevision.Value = 1;
        }
        ManualRevival = config.Bind("Recovery", "BenchOrOverflowOnly", false,
            "Reanima a los jugadores en un banco o con máscaras sobrantes de una curación con seda.");
        OffscreenRecovery = config.Bind("Recovery", "ReturnOffscreenPlayers", true,
            "Devuelve a las Hornets vivas que se quedan fuera de cámara cuando hay suelo seguro junto al grupo.");
        OffscreenRecoveryDelay = Float(config, "Recovery", "OffscreenDelaySeconds", DefaultOffscreenDelay, 1f, 60f);
        HazardRecovery = Float(config, "Recovery", "HazardDelaySeconds", 0.75f, 0.25f, 2f);
        RecoveryProtection = Float(config, "Recovery", "ProtectionSeconds", 1.25f, 0.5f, 3f);
        MenuKey = config.Bind("Interface", "MenuKey", new KeyboardShortcut(KeyCode.F8), "Abre Cyrorix.");
        RescueKey = config.Bind("Rescue", "PrimaryKey", KeyCode.F6, "Rescate de P1.");
        // Slot i defaults to the name "Pi+1" and to palette colour i. The loop ends with
        // SyncColor, so PlayerSlot.Colors reflects the saved colours as soon as construction
        // finishes.
        for (var i = 0; i < 8; i++)
        {
            names[i] = config.Bind("Names", "Player" + (i + 1), "P" + (i + 1), "Nombre visible, hasta 20 caracteres.");
            colors[i] = config.Bind("Colors", "Player" + (i + 1), i, new ConfigDescription("Color de la paleta.",
                new AcceptableValueRange<int>(0, 7)));
            customColors[i] = config.Bind("Colors", $"Player{i + 1}Custom", "",
                "Color RGB hexadecimal de la interfaz, seis dígitos; vacío usa la paleta.");
            clothColors[i] = config.Bind("Colors", $"Player{i + 1}Cloth", "",
                "Color RGB hexadecimal de la tela cuando no está vinculado.");
            linked[i] = config.Bind("Colors", $"Player{i + 1}LinkCloth", true,
                "Vincular el color de la tela con el de la interfaz.");
            originalCloth[i] = config.Bind("Colors", $"Player{i + 1}OriginalCloth", false,
                "Conservar la tela roja nativa para este jugador.");
            strength[i] = Float(config, "Colors", $"Player{i + 1}ClothStrength", 1f, 0f, 1f);
            SyncColor(i);
        }
    }

    /// <summary>
    /// Uses the key name as the description text and attaches a min..max range to the entry, which
    /// BepInEx uses to clamp values outside the range.
    /// </summary>
    private static ConfigEntry<float> Float(ConfigFile c, string section, string name, float value, float min, float max) =>
        c.Bind(section, name, value, new ConfigDescription(name, new AcceptableValueRange<float>(min, max)));
    /// <summary>
    /// A null, empty or whitespace-only stored name reads as the default label, so slot 2 with "
    /// " reads as "P3".
    /// </summary>
    internal string Name(int index) => string.IsNullOrWhiteSpace(names[index].Value) ? "P" + (index + 1) : names[index].Value;
    internal void Name(int index, string value)
    {
        // Trimming happens before the length check, so "  Ana  " is stored as "Ana"; a null value
        // throws here.
        value = value.Trim();
        // A whitespace-only input is stored as an empty string, which the getter then reports as
        // the default label.
        names[index].Value = value.Length > 20 ? value.Substring(0, 20) : value;
    }
    internal int ColorIndex(int index) => colors[index].Value;
    internal void ColorIndex(int index, int value)
    {
        // Clamped to the palette's 0..7 range, so 9 becomes 7 and -1 becomes 0.
        colors[index].Value = Math.Max(0, Math.Min(7, value));
        // Clearing the custom hex makes ColorValue fall back to the chosen palette slot for the
        // interface colour.
        customColors[index].Value = "";
        if (!Linked(index))
        {
            // An unlinked cloth colour is also moved to the new palette colour, so a palette pick
            // sets both colours at once.
            var inheritedCloth = RgbValue.From(Palette[colors[index].Value].r, Palette[colors[index].Value].g, Palette[colors[index].Value].b);
            clothColors[index].Value = inheritedCloth.Hex;
        }
        SyncColor(index);
    }
    /// <summary>
    /// With cloth false, or with cloth linked, the interface hex is read. Only an unlinked cloth
    /// request reads the cloth hex. An empty or unparsable hex falls through to the palette colour
    /// at ColorIndex.
    /// </summary>
    internal RgbValue ColorValue(int index, bool cloth = false)
    {
        RgbValue custom;
        if (RgbValue.TryHex(cloth && !Linked(index) ? clothColors[index].Value : customColors[index].Value, out custom)) return custom;
        var fallback = Palette[colors[index].Value];
        return RgbValue.From(fallback.r, fallback.g, fallback.b);
    }
    internal void ColorValue(int index, RgbValue value, bool cloth)
    {
        // When cloth is linked, a cloth write goes to the interface hex, so it changes both the
        // interface and the cloth colour.
        if (cloth && !Linked(index)) clothColors[index].Value = value.Hex; else customColors[index].Value = value.Hex;
        SyncColor(index);
    }
    /// <summary>
    /// Always resolves the interface colour, not the cloth colour, and converts 0–255 channels to
    /// Unity's 0–1 range, so R=255 becomes 1.0 and R=128 about 0.502.
    /// </summary>
    private void SyncColor(int index)
    {
        var value = ColorValue(index);
        PlayerSlot.Colors[index] = new Color(value.R / 255f, value.G / 255f, value.B / 255f);
    }
    internal bool Linked(int index) => linked[index].Value;
    internal void Linked(int index, bool value)
    {
        // A repeated value returns early, so an existing cloth hex is not overwritten by setting
        // false twice.
        if (value == Linked(index)) return;
        // Capture the visible cloth color before unlinking.
        if (!value) clothColors[index].Value = ColorValue(index, true).Hex;
        linked[index].Value = value;
        SyncColor(index);
    }
    internal bool OriginalCloth(int index) => originalCloth[index].Value;
    internal void OriginalCloth(int index, bool value) => originalCloth[index].Value = value;
    /// <summary>
    /// Non-finite input maps to full strength and finite input is clamped to 0..1, so 1.5 becomes
    /// 1, -0.2 becomes 0 and NaN becomes 1.
    /// </summary>
    private static float ValidClothStrength(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 1f : Mathf.Clamp01(value);
    /// <summary>
    /// The read is also validated, so a NaN written straight into the config file still reads as 1.
    /// </summary>
    internal float ClothStrength(int index) => ValidClothStrength(strength[index].Value);
    internal void ClothStrength(int index, float value) => strength[index].Value = ValidClothStrength(value);

    internal void ResetAppearance(int index)
    {
        // Emptying both hex strings makes ColorValue use the palette for the interface colour and
        // the cloth colour.
        customColors[index].Value = clothColors[index].Value = "";
        linked[index].Value = true;
        originalCloth[index].Value = false;
        strength[index].Value = 1f;
        // Restores palette slot i for player i, the same default the constructor binds.
        colors[index].Value = index;
        SyncColor(index);
    }

    /// <summary>
    /// Writes the same defaults the constructor binds for the combat entries.
    /// </summary>
    internal void ResetDifficulty()
    {
        ScalePartyDamage.Value = true;
        Difficulty.Value = 1;
        PlayerDamage.Value = 1f;
    }

    /// <summary>
    /// Restores the binding defaults for every camera entry.
    /// </summary>
    internal void ResetCamera()
    {
        GroupCamera.Value = AutomaticZoom.Value = true;
        MaxZoom.Value = 2f;
        CameraSmooth.Value = 0.26f;
        CameraStability.Value = 0.8f;
        MarginX.Value = 2.8f;
        MarginY.Value = 2.1f;
    }

    internal void ResetInterface()
    {
        // ShowPrimaryHud is reset along with the other flags, matching the constructor, which also
        // forces it to true.
        ShowHud.Value = ShowPrimaryHud.Value = HudTools.Value = HudNumbers.Value = EdgeMarkers.Value =
            PartyHints.Value = GuestInteractionPrompts.Value = MenuSounds.Value = TintPlayers.Value = true;
        ShowBadges.Value = DetailedBadges.Value = false;
        HudScale.Value = 1f; HudOpacity.Value = .6f; HudAnchor.Value = 0;
    }

    /// <summary>
    /// Only the rescue entries are reset; the menu key and the recovery timings keep their current
    /// values.
    /// </summary>
    internal void ResetRescue()
    {
        RescueEnabled.Value = true; RescueHold.Value = .35f; RescueCooldown.Value = 25f; RescueSpeed.Value = 22f;
        RescueDuration.Value = 4f; RescueKey.Value = KeyCode.F6;
    }
}
