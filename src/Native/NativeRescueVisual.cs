/*
 * Builds a stand-alone 2D Toolkit sprite that copies a player's current body frame, plays a
 * looping bind clip from that player's animation library, and plays a cloth sound taken from the
 * player's PlayMaker states. The constructor creates the object inactive, registers it through
 * BindPooled, picks the audio, and only then makes it persistent and active. Any failure along the
 * way disposes the partial object and rethrows. Move is then called repeatedly to position the
 * sprite, pause or resume it and advance the clip. Arrived leaves a one-shot copy of the sound at
 * the end point. A generated cloth clip is shared across instances until ReleaseAudio.
 */
using System;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Client-local bind projection drawn for the rescuer's existing actor.
/// </summary>
internal sealed class NativeRescueVisual : RescueVisual
{
  private readonly LocalSession s;
  private readonly PlayerSlot player;
  /// <summary>
  /// identity.Current gates Move and Arrived, and the constructor calls Require between its stages.
  /// </summary>
  private readonly ActorPreparation identity;

  private GameObject root;
  private tk2dSprite sprite;
  private AudioSource audio;
  private tk2dSpriteAnimationClip clip;
  /// <summary>
  /// Seconds of clip playback, advanced only by unpaused Move calls, with each step capped at 50
  /// ms.
  /// </summary>
  private float elapsed;
  /// <summary>
  /// The last pause flag, so the audio is paused or resumed only when the flag changes.
  /// </summary>
  private bool paused;
  /// <summary>
  /// Set only after BindPooled returns, so Dispose calls ForgetPooled only for a body that was
  /// registered.
  /// </summary>
  private bool registered;
  private readonly string description;
  private static AudioClip fallbackCloth;

  internal override string Source => description;

  /// <summary>
  /// Index of the clip frame last applied. The -1 forces the first Move to set a frame even when it
  /// computes frame 0.
  /// </summary>
  private int frame = -1;

  internal NativeRescueVisual(LocalSession s, PlayerSlot p, Vector3 at)
  {
    this.s = s;
    player = p;
    identity = new(s, p);
    try
    {
      var source = p.Hero.GetComponent<tk2dSprite>();
      if (!source || !source.Collection) throw new InvalidOperationException("No está disponible el sprite nativo de esta Hornet.");
      var animator = p.Hero.GetComponent<tk2dSpriteAnimator>();
      clip = FindClip(animator);
      // The body is a separate object, not parented under HeroController, so the actor's
      // scale and renderer state cannot propagate into this draw.
      root = new($"Cyrorix.SilkRescue.P{p.Index + 1}");
      // Kept inactive until registration and audio setup finish, so a partly built body is never
      // shown.
      root.SetActive(false);
      root.layer = source.gameObject.layer;
      root.transform.position = at;
      // lossyScale copies the actor's world scale once, and later changes to the actor are not
      // followed.
      root.transform.localScale = source.transform.lossyScale;
      sprite = root.AddComponent<tk2dSprite>();
      sprite.SetSprite(source.Collection, source.spriteId);
      sprite.FlipX = source.FlipX;
      sprite.color = source.color;
      var sourceRenderer = source.GetComponent<Renderer>();
      var targetRenderer = sprite.GetComponent<Renderer>();
      // One sorting order above the actor, so the copy draws in front of it on the same sorting
      // layer.
      if (sourceRenderer && targetRenderer) { targetRenderer.sortingLayerID = sourceRenderer.sortingLayerID; targetRenderer.sortingOrder = sourceRenderer.sortingOrder + 1; }
      identity.Require();
      // Registered while still inactive, before DontDestroyOnLoad makes the body persistent.
      s.BindPooled(root, p, false, false);
      registered = true;
      identity.Require();
      var audioReport = PrepareActivation(p, animator);
      description = "animation=" + (clip?.name ?? "native body frame (bind loop unavailable)")
        + "; audio=" + audioReport;
      s.ReportFlow("rescue", "native presentation " + description, p.Index + 1);
      identity.Require();
      // Made persistent and activated only after every step that can throw, and the sound starts
      // together with it.
      UnityEngine.Object.DontDestroyOnLoad(root);
      root.SetActive(true);
      if (audio) audio.Play();
      // A zero delta leaves elapsed at 0, so when a clip was found this applies clip frame 0 at
      // the start position.
      Move(at, 0f, false);
    }
    catch
    {
      Dispose();
      throw;
    }
  }

  /// <summary>
  /// Any Bind state is eligible, but a Bind → Loop cycle is the preferred visual clip.
  /// </summary>
  internal static bool BindName(string name)
  {
    // Matches whole words split on space, underscore or hyphen, ignoring case: "Bind_Loop" and
    // "Binding" pass, while "Rebind" does not.
    if (string.IsNullOrEmpty(name)) return false;
    foreach (var part in name.Split([' ', '_', '-'], StringSplitOptions.RemoveEmptyEntries))
      if (string.Equals(part, "Bind", StringComparison.OrdinalIgnoreCase) || string.Equals(part, "Binding", StringComparison.OrdinalIgnoreCase)) return true;
    return false;
  }

  /// <summary>
  /// Directional loops are worth less than a standalone Bind→Loop row.
  /// </summary>
  internal static int LoopScore(string name)
  {
    // A name needs a Bind word and a Loop word to score. Exactly two parts, such as "Bind Loop",
    // scores 2, "Bind Loop Up" scores 1, and "Bind" alone scores 0.
    if (!BindName(name)) return 0;
    var parts = name.Split([' ', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
    bool hasLoop = false;
    foreach (var part in parts)
      if (string.Equals(part, "Loop", StringComparison.OrdinalIgnoreCase)) hasLoop = true;
    if (!hasLoop) return 0;
    return parts.Length == 2 ? 2 : 1;
  }

  internal static bool ClothName(string name)
  {
    // Uses substring tests on the lowercased name, with rejections checked first: "silk_grunt" is
    // refused although it contains "silk", and "rebinding" passes through "bind".
    if (string.IsNullOrWhiteSpace(name)) return false;
    var value = name.ToLowerInvariant();
    foreach (var rejected in new[] { "voice", "vocal", "grunt", "effort", "gasp" }) if (value.Contains(rejected)) return false;
    foreach (var accepted in new[] { "cloth", "silk", "thread", "weave", "bind" }) if (value.Contains(accepted)) return true;
    return false;
  }

  /// <summary>
  /// Only looping clips with frames and a finite positive fps compete, and the highest LoopScore
  /// wins. Another clip with the same positive score marks a tie, which a later higher score
  /// clears. A tie returns null, so the body keeps its copied frame.
  /// </summary>
  private static tk2dSpriteAnimationClip FindClip(tk2dSpriteAnimator animator)
  {
    if (!animator || !animator.Library || animator.Library.clips == null) return null;
    tk2dSpriteAnimationClip best = null;
    int bestScore = 0;
    bool tied = false;
    foreach (var candidate in animator.Library.clips)
    {
      if (candidate == null || candidate.frames == null || candidate.frames.Length == 0 || !PartyMath.Finite(candidate.fps) || candidate.fps <= 0 || (candidate.wrapMode != tk2dSpriteAnimationClip.WrapMode.Loop && candidate.wrapMode != tk2dSpriteAnimationClip.WrapMode.LoopSection)) continue;
      int score = LoopScore(candidate.name);
      if (score > bestScore) { best = candidate; bestScore = score; tied = false; }
      else if (score > 0 && score == bestScore && candidate != best) tied = true;
    }
    return tied ? null : best;
  }

  internal static int FrameAt(double seconds, float fps, int count, int loopStart)
  {
    // Non-finite or negative time, a non-positive fps, or an empty clip all give frame 0.
    if (!PartyMath.Finite(seconds) || !PartyMath.Finite(fps) || seconds < 0 || fps <= 0 || count <= 0) return 0;
    // loopStart is clamped into the clip, and frames past the end wrap into the section starting
    // at loopStart. Example: 1.0 s at 12 fps over 8 frames with loopStart 3 gives raw frame 12,
    // which maps to 3 + (12 - 3) % 5 = 7.
    loopStart = Math.Max(0, Math.Min(count - 1, loopStart));
    double frame = Math.Floor(seconds * fps);
    return frame < count ? (int)frame : loopStart + (int)((frame - loopStart) % (count - loopStart));
  }

  internal override void Move(Vector3 position, float delta, bool pause)
  {
    // Returns with no effect once Dispose has cleared root, or when the player's identity is no
    // longer current.
    if (!identity.Current || !root || !sprite) return;
    root.transform.position = position;
    if (audio && pause != paused) { if (pause) audio.Pause(); else audio.UnPause(); }
    paused = pause;
    // Pausing holds both the sound and the animation time.
    if (pause) return;
    if (clip == null) return;
    if (PartyMath.Finite(delta) && delta > 0) elapsed += Mathf.Min(delta, .05f);
    int frame = FrameAt(elapsed, clip.fps, clip.frames.Length, clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.LoopSection ? clip.loopStart : 0);
    // The sprite is set only when the frame index changes, so FrameChanged runs once for each new
    // frame.
    if (frame == this.frame) return;
    this.frame = frame;
    var target = clip.frames[frame];
    // A frame with no collection or an out-of-range sprite id is skipped and the previous sprite
    // stays. The index is still recorded, so that frame is not retried until the index changes.
    if (target == null || !target.spriteCollection || target.spriteId < 0 || target.spriteId >= target.spriteCollection.inst.spriteDefinitions.Length) return;
    sprite.SetSprite(target.spriteCollection, target.spriteId);
    s.Appearance.FrameChanged(player, sprite);
  }

  /// <summary>
  /// Searches every PlayMakerFSM under the hero, inactive ones included, for a state with these
  /// three traits: it plays a Bind clip, the target resolves to this player, and the clip exists in
  /// the animator. In such a state, the first audio action with a cloth-named clip and a source
  /// supplies the clip, mixer and gain. Without an animator, no states are searched.
  /// </summary>
  private string PrepareActivation(PlayerSlot p, tk2dSpriteAnimator animator)
  {
    AudioClip clipToPlay = null;
    AudioSource sourceClip = null;
    float gain = 1f;
    var fsms = animator ? p.Hero.GetComponentsInChildren<PlayMakerFSM>(true) : Array.Empty<PlayMakerFSM>();
    foreach (var fsm in fsms)
    {
      if (!fsm || fsm.FsmStates == null) continue;
      foreach (var state in fsm.FsmStates)
      {
        if (state?.Actions == null) continue;
        bool hasBind = false;
        foreach (var action in state.Actions)
        {
          FsmOwnerDefault ownerValue = null;
          string target = null;
          if (action is Tk2dPlayAnimation v1) { ownerValue = v1.gameObject; target = v1.clipName?.Value; }
          else if (action is Tk2dPlayAnimationV2 v2) { ownerValue = v2.gameObject; target = v2.clipName?.Value; }
          if (ownerValue == null || !BindName(target)) continue;
          var owner = fsm.Fsm.GetOwnerDefaultTarget(ownerValue);
          if (owner && s.Resolve(owner) == p && animator.GetClipByName(target) != null) { hasBind = true; break; }
        }
        if (!hasBind) continue;
        foreach (var action in state.Actions)
          if (TryAudio(fsm, action, out var found, out var source, out float foundGain) && ClothName(found.name))
          { clipToPlay = found; sourceClip = source; gain = foundGain; break; }
        if (clipToPlay && sourceClip) break;
      }
      if (clipToPlay && sourceClip) break;
    }
    // A missing edge is a content capability loss, never an exception: retain the native dash
    // silk source as a last resort.
    if (!clipToPlay || !sourceClip)
    {
      var heroAudio = p.Hero.GetComponent<HeroAudioController>();
      sourceClip = heroAudio ? SilkAudio.Get(heroAudio) : null;
      clipToPlay = sourceClip ? sourceClip.clip : null;
      gain = 1f;
    }
    // The dash silk source counts as native only if its clip name also passes ClothName. Otherwise
    // the generated clip is used.
    bool native = clipToPlay && sourceClip && ClothName(clipToPlay.name);
    if (!native)
    {
      // Created once and shared by all instances. HideAndDontSave keeps it out of scenes until
      // ReleaseAudio destroys it.
      if (!fallbackCloth)
      {
        // 11,520 mono frames at 24 kHz: 0.48s.
        fallbackCloth = AudioClip.Create("Cyrorix cloth rescue", 11_520, 1, 24_000, false);
        var samples = RescueClothSound.Samples();
        bool loaded = fallbackCloth.SetData(samples, 0);
        // A failed load destroys the clip and throws, and the constructor's catch then disposes
        // the body.
        if (!loaded) { UnityEngine.Object.Destroy(fallbackCloth); fallbackCloth = null; throw new InvalidOperationException("Rescue cloth samples could not be loaded."); }
        fallbackCloth.hideFlags = HideFlags.HideAndDontSave;
      }
      clipToPlay = fallbackCloth;
    }
    audio = root.AddComponent<AudioSource>();
    audio.playOnAwake = false;
    audio.loop = false;
    // Only a native cue takes the source's mixer group, so the generated clip always uses the
    // cinematic volume below.
    if (native) audio.outputAudioMixerGroup = sourceClip.outputAudioMixerGroup;
    audio.spatialBlend = 0f;
    audio.pitch = 1f;
    audio.mute = false;
    // Without a mixer group, fall back to the game's implicit cinematic volume.
    float splitVolume = audio.outputAudioMixerGroup ? 1f : s.Manager.GetImplicitCinematicVolume();
    // Volume is half of the gain times the clamped split volume. Example: a native gain of 0.8
    // routed to a mixer gives 0.5 × 0.8 × 1 = 0.4. The generated clip with a cinematic volume of
    // 0.6 gives 0.5 × 1 × 0.6 = 0.3.
    audio.volume = .5f * (native ? gain : 1f) * Mathf.Clamp01(splitVolume);
    audio.clip = clipToPlay;
    return (native ? "native " : "original fallback (native cloth unavailable) ") + clipToPlay.name + " gain="
      + audio.volume + " 2D mixer=" + (audio.outputAudioMixerGroup ? audio.outputAudioMixerGroup.name : "game SFX volume");
  }

  /// <summary>
  /// Reads HeroAudioController's instance field named dashSilk, the second choice for the cloth
  /// sound.
  /// </summary>
  private static readonly FieldAccess.InstanceField<HeroAudioController, AudioSource> SilkAudio = FieldAccess.Instance<HeroAudioController, AudioSource>("dashSilk");

  /// <summary>
  /// Finite one-shot node at the final position. It is a separate object, so Dispose cannot
  /// stop an already-started cloth sound.
  /// </summary>
  internal override void Arrived(Vector3 at)
  {
    // Leaves nothing behind after Dispose, when the identity is stale, or when no clip was
    // assigned.
    if (!identity.Current || !audio || !audio.clip) return;
    var endpoint = new GameObject($"Cyrorix.RescueClothEnd.P{player.Index + 1}") { transform = { position = at } };
    var cue = endpoint.AddComponent<AudioSource>();
    cue.playOnAwake = false;
    cue.loop = false;
    cue.clip = audio.clip;
    cue.outputAudioMixerGroup = audio.outputAudioMixerGroup;
    cue.volume = audio.volume;
    cue.pitch = audio.pitch;
    cue.mute = audio.mute;
    cue.spatialBlend = audio.spatialBlend;
    cue.minDistance = audio.minDistance;
    cue.maxDistance = audio.maxDistance;
    cue.rolloffMode = audio.rolloffMode;
    cue.Play();
    // The node lives for the clip length divided by the absolute pitch, with both values floored
    // at 0.1. For example, a 0.48 s clip at pitch 1 is destroyed after 0.48 s.
    UnityEngine.Object.Destroy(endpoint, Mathf.Max(.1f, cue.clip.length / Mathf.Max(.1f, Mathf.Abs(cue.pitch))));
  }

  /// <summary>
  /// Maps the supported PlayMaker audio actions to a clip, an AudioSource and a volume.
  /// Owner-default actions resolve their source from the FSM's target object. AudioPlayRandomSingle
  /// supplies no volume here, so its gain stays 1. The result is true only when both a clip and a
  /// source are found.
  /// </summary>
  private static bool TryAudio(PlayMakerFSM fsm, FsmStateAction action, out AudioClip clip, out AudioSource source, out float gain)
  {
    clip = null; source = null; gain = 1f;
    FsmFloat volume = null;
    if (action is AudioPlayerOneShotSingle player1)
    { clip = player1.audioClip?.Value as AudioClip; source = player1.audioPlayer?.Value ? player1.audioPlayer.Value.GetComponent<AudioSource>() : null; volume = player1.volume; }
    else if (action is AudioPlayerOneShotSingleV2 player2)
    { clip = player2.audioClip?.Value as AudioClip; source = player2.audioPlayer?.Value ? player2.audioPlayer.Value.GetComponent<AudioSource>() : null; volume = player2.volume; }
    else
    {
      FsmOwnerDefault owner = null;
      if (action is AudioPlay common) { clip = common.oneShotClip?.Value as AudioClip; owner = common.gameObject; volume = common.volume; }
      else if (action is AudioPlaySimple simple) { clip = simple.oneShotClip?.Value as AudioClip; owner = simple.gameObject; volume = simple.volume; }
      else if (action is AudioPlaySimpleV2 simpleV2) { clip = simpleV2.oneShotClip?.Value as AudioClip; owner = simpleV2.gameObject; volume = simpleV2.volume; }
      else if (action is AudioPlayV2 commonV2) { clip = commonV2.oneShotClip?.Value as AudioClip; owner = commonV2.gameObject; volume = commonV2.volume; }
      else if (action is AudioPlayRandomSingle random) { clip = random.audioClip?.Value as AudioClip; source = random.gameObject?.Value ? random.gameObject.Value.GetComponent<AudioSource>() : null; }
      if (owner != null) { var target = fsm.Fsm.GetOwnerDefaultTarget(owner); source = target ? target.GetComponent<AudioSource>() : null; }
    }
    // An action without its own clip falls back to the clip already set on its source.
    if (!clip && source) clip = source.clip;
    // Gain is clamped to 0–1 and is taken only from a volume that is set and finite.
    if (volume != null && !volume.IsNone && PartyMath.Finite(volume.Value)) gain = Mathf.Clamp01(volume.Value);
    return clip && source;
  }

  internal static void ReleaseAudio()
  {
    // The next instance that needs the generated clip builds it again.
    if (fallbackCloth) UnityEngine.Object.Destroy(fallbackCloth);
    fallbackCloth = null;
  }

  public override void Dispose()
  {
    var instance = root;
    // Fields are cleared first, so later Move and Arrived calls return early and a second Dispose
    // finds nothing to do.
    root = null; sprite = null; clip = null; audio = null;
    if (instance == null || !instance) return;
    // The finally block destroys the object even if ForgetPooled throws, and clears registered
    // either way.
    try { if (registered) s.ForgetPooled(instance); } finally { registered = false; UnityEngine.Object.Destroy(instance); }
  }
}
